/*
 * Sets up and plays this object's sound effects: footsteps and weapon foley go through two 3D
 * sources, and damage feedback goes through a 2D source so it has no direction. Awake creates any
 * missing source and sets its range and spatial blend. Start then waits, without blocking, until
 * BGMController has loaded the shared mixer, and routes all three sources to the first "SFX"
 * group. Until that routing happens, sounds still play, but through each source's default output.
 * The public trigger methods each play a one-shot clip at a fixed volume and do nothing when their
 * clip is unassigned.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using UnityEngine.Audio;

public class AudioController : MonoBehaviour
{
    [Header("脚步声系统")]
    public AudioSource audioSource; 
    public AudioClip footstepClip;  

    [Header("武器动作系统 (Foley)")]
    public AudioSource foleySource; // 专门播放装弹/切枪极近场声音
    public AudioClip reloadClip;          
    public AudioClip holsterAndEquipClip; 

    [Header("本地反馈系统 (纯 2D)")]
    public AudioClip takeDamageClip;
    private AudioSource local2DSource; // 专门用于挨打时播放的 2D 源

    void Awake()
    {
        // A source assigned in the inspector is kept but has its settings overwritten here;
        // otherwise a new AudioSource is added to this GameObject.
        if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.loop = false;
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 1f; // 脚步 3D
        audioSource.maxDistance = 20f;

        if (foleySource == null) foleySource = gameObject.AddComponent<AudioSource>();
        foleySource.loop = false;
        foleySource.playOnAwake = false;
        foleySource.spatialBlend = 1f; 
        foleySource.maxDistance = 12f; 

        // This field is private and unserialized, so it starts null and a separate AudioSource is
        // always added for it.
        if (local2DSource == null) local2DSource = gameObject.AddComponent<AudioSource>();
        local2DSource.playOnAwake = false;
        local2DSource.spatialBlend = 0f; // 100% 纯 2D 声音，消灭一切方位错觉
    }

    /// <summary>
    /// If the mixer never loads, this keeps waiting and the sources are never routed; if no group
    /// matches "SFX", they keep their default output.
    /// </summary>
    async void Start()
    {
        // 等待全局引擎总线加载出来
        await UniTask.WaitUntil(() => BGMController.GlobalMainMixer != null);
        var mixerGroups = BGMController.GlobalMainMixer.FindMatchingGroups("SFX");
        if (mixerGroups.Length > 0)
        {
            audioSource.outputAudioMixerGroup = mixerGroups[0];
            foleySource.outputAudioMixerGroup = mixerGroups[0];
            local2DSource.outputAudioMixerGroup = mixerGroups[0]; // 把本地 2D 源也接入主总线
        }
    }

    // ================= 纯本地反馈接口 =================
    public void PlayDamageAudio()
    {
        if (local2DSource != null && takeDamageClip != null)
        {
            // Pitch varies randomly by up to 10% either way, so repeated hits do not sound
            // identical; the clip plays at 0.8 volume.
            local2DSource.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
            local2DSource.PlayOneShot(takeDamageClip, 0.8f);
        }
    }

    // ================= 脚步系统接口 =================
    public void TriggerFootstep()
    {
        if (footstepClip == null) return;
        // Footsteps get a narrower ±5% pitch variation, on the 3D source that reaches out to 20
        // units.
        audioSource.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
        audioSource.PlayOneShot(footstepClip, 0.8f);
    }

    public void StopFootstep()
    {
        // Only the footstep source is stopped; foley and damage sounds on the other sources keep
        // playing.
        if (audioSource != null && audioSource.isPlaying)
        {
            audioSource.Stop();
        }
    }

    // ================= 武器动作接口 =================
    public void TriggerReloadSound()
    {
        if (reloadClip == null) return;
        // Pitch is reset to 1 each time so weapon sounds always play at their recorded pitch; the
        // reload clip plays at 0.1 volume and the equip/holster clip at 0.3.
        foleySource.pitch = 1.0f;
        foleySource.PlayOneShot(reloadClip, 0.1f); 
    }

    public void TriggerEquipOrHolsterSound()
    {
        if (holsterAndEquipClip == null) return;
        foleySource.pitch = 1.0f;
        foleySource.PlayOneShot(holsterAndEquipClip, 0.3f);
    }
}
