/*
 * Owns the static AudioMixer that other audio components wait for, and plays background music.
 * InitializeMixerAsync loads the mixer from Addressables only while the static field is empty,
 * routes the music source to the first "BGM" group, and then applies the master, BGM and SFX
 * volumes saved in PlayerPrefs. Each volume setter turns a 0–1 slider value into decibels for an
 * exposed mixer parameter.
 */
using UnityEngine;
using UnityEngine.Audio;
using Cysharp.Threading.Tasks;
using UnityEngine.AddressableAssets;

public class BGMController : MonoBehaviour
{
    public AudioSource BGMAudioSource;
    
    [Header("动态加载的背景音乐片段")]
    public AudioClip MainMenuBGMClip; 
    public AudioClip PreGameBGMClip;

    public static AudioMixer GlobalMainMixer;

    public async UniTask InitializeMixerAsync()
    {
        if (GlobalMainMixer == null)
        {
            GlobalMainMixer = await Addressables.LoadAssetAsync<AudioMixer>("MainAudioMixer");
        }

        // When the source is not assigned, it is taken from this GameObject; PlayBGM and StopBGM
        // use the same fallback.
        if (BGMAudioSource == null) BGMAudioSource = GetComponent<AudioSource>();

        var mixerGroups = GlobalMainMixer.FindMatchingGroups("BGM");
        if (mixerGroups.Length > 0)
        {
            BGMAudioSource.outputAudioMixerGroup = mixerGroups[0];
        }

        // 直接读取玩家的存档进度，不刷屏日志
        float savedMaster = PlayerPrefs.GetFloat("SavedMasterVolume", 0.5f);
        SetMasterVolumeReal(savedMaster);

        float savedBGM = PlayerPrefs.GetFloat("SavedBGMVolume", 0.5f);
        SetBGMVolumeReal(savedBGM);

        float savedSFX = PlayerPrefs.GetFloat("SavedSFXVolume", 0.5f);
        SetSFXVolumeReal(savedSFX);
    }

    // ================= 让底层 C# 调用这三个真实的音量方法 =================
    public void SetMasterVolumeReal(float sliderValue)
    {
        // Calls made before the mixer has loaded are silently ignored.
        if (GlobalMainMixer == null) return;
        // Converts a linear slider value into decibels. For example, 0.5 gives log10(0.5)·20 ≈
        // -6.02 dB and 1 gives 0 dB. A value of 0 is clamped to 0.0001, giving -80 dB, which
        // avoids log10(0). Values above 1 are capped at 0 dB.
        float decibel = Mathf.Log10(Mathf.Clamp(sliderValue, 0.0001f, 1f)) * 20;
        GlobalMainMixer.SetFloat("MasterVolume", decibel);
    }

    public void SetBGMVolumeReal(float sliderValue)
    {
        if (GlobalMainMixer == null) return;
        float decibel = Mathf.Log10(Mathf.Clamp(sliderValue, 0.0001f, 1f)) * 20;
        GlobalMainMixer.SetFloat("BGMVolume", decibel);
    }

    public void SetSFXVolumeReal(float sliderValue)
    {
        if (GlobalMainMixer == null) return;
        float decibel = Mathf.Log10(Mathf.Clamp(sliderValue, 0.0001f, 1f)) * 20;
        GlobalMainMixer.SetFloat("SFXVolume", decibel);
    }
    // ====================================================================================

    public void PlayBGM(bool play)
    {
        if (BGMAudioSource == null) BGMAudioSource = GetComponent<AudioSource>();
        // true selects the main-menu clip and false the pre-game clip; Play restarts from the
        // beginning even if that clip is already playing.
        BGMAudioSource.clip = play ? MainMenuBGMClip : PreGameBGMClip;
        BGMAudioSource.Play();
    }

    public void StopBGM()
    {
        if (BGMAudioSource == null) BGMAudioSource = GetComponent<AudioSource>();
        BGMAudioSource.Stop();
    }
}
