/*
 * A networked weapon component. The server seeds the synced magazine and reserve ammo when the
 * object starts. Each client builds object pools for impact effects and tracers, then routes its
 * audio into the mixer's SFX group once that mixer exists. PlayFireEffectsLocally plays the firing
 * visuals and sound, and the observers RPC repeats it on clients other than the owner. Pooled
 * effects and tracers go back to their pools after a delay, unless they were destroyed or
 * deactivated in the meantime.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Synchronizing;
using System.Collections;
using UnityEngine.Pool;
using Cysharp.Threading.Tasks;

public class Weapon : NetworkBehaviour
{
    [Header("武器核心战斗属性")]
    public Bullettype bullettype;

    [Header("动画 IK 骨骼约束挂载点")]
    public Transform leftHandIKTarget;
    public Transform rightHandIKTarget;
    public Transform aimTransform;

    [Header("视觉模型与特效预制体引用")]
    public GameObject weaponModel;
    public Transform muzzlePoint;
    public ParticleSystem muzzleFlash;
    public GameObject hitEffectPrefab;
    public GameObject fleshHitEffectPrefab;
    public TrailRenderer tracerPrefab;

    [Header("音频播放器配置")]
    public AudioSource audioSource;
    public AudioClip shootClip;

    private ObjectPool<GameObject> _envHitPool;
    private ObjectPool<GameObject> _fleshHitPool;
    private ObjectPool<TrailRenderer> _tracerPool;

    public override void OnStartServer()
    {
        base.OnStartServer();
        // 只有当弹药为 0（未被初始化）时，才赋予满弹药和备弹
        if (currentAmmo.Value == 0)
        {
            currentAmmo.Value = maxMagazineAmmo;
            totalReserveAmmo.Value = startingReserveAmmo;
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        InitClientPools();
        InitClientAudioAsync().Forget();
    }

    private void InitClientPools()
    {
        // A pool is built only when its prefab is assigned; a missing prefab leaves the pool null,
        // and the effect and tracer code checks for that before use. With collectionCheck on,
        // releasing an object that is already in the pool throws, and releases beyond maxSize
        // destroy the object instead.
        if (hitEffectPrefab != null)
        {
            _envHitPool = new ObjectPool<GameObject>(
                createFunc: () => Instantiate(hitEffectPrefab), 
                actionOnGet: obj => obj.SetActive(true), 
                actionOnRelease: obj => obj.SetActive(false),
                actionOnDestroy: obj => Destroy(obj),
                collectionCheck: true,
                defaultCapacity: 20,
                maxSize: 50);
        }

        if (fleshHitEffectPrefab != null)
        {
            _fleshHitPool = new ObjectPool<GameObject>(
                createFunc: () => Instantiate(fleshHitEffectPrefab), 
                actionOnGet: obj => obj.SetActive(true), 
                actionOnRelease: obj => obj.SetActive(false),
                actionOnDestroy: obj => Destroy(obj),
                collectionCheck: true,
                defaultCapacity: 10,
                maxSize: 30);
        }
        
        if (tracerPrefab != null)
        {
            _tracerPool = new ObjectPool<TrailRenderer>(
                createFunc: () => Instantiate(tracerPrefab),
                actionOnGet: tr => { tr.gameObject.SetActive(true); tr.Clear(); },
                actionOnRelease: tr => tr.gameObject.SetActive(false),
                actionOnDestroy: tr => Destroy(tr.gameObject),
                collectionCheck: true,
                defaultCapacity: 10,
                maxSize: 30);
        }
    }

    private async UniTaskVoid InitClientAudioAsync()
    {
        if (audioSource == null) audioSource = GetComponent<AudioSource>();
        if (audioSource != null)
        {
            // Polls every Update until the global mixer exists; if no group matches "SFX", the
            // source keeps its current output.
            await UniTask.WaitUntil(() => BGMController.GlobalMainMixer != null, PlayerLoopTiming.Update);
            var sfxGroup = BGMController.GlobalMainMixer.FindMatchingGroups("SFX");
            if (sfxGroup.Length > 0) audioSource.outputAudioMixerGroup = sfxGroup[0];
        }
    }

    public void PlayFireEffectsLocally(Vector3 hitPos, Vector3 hitNorm, bool isFlesh = false, bool playMuzzleFlash = true)
    {
        if (playMuzzleFlash && muzzleFlash != null) muzzleFlash.Play();
        if (audioSource != null && shootClip != null) audioSource.PlayOneShot(shootClip, 0.8f);

        if (tracerPrefab != null && muzzlePoint != null) CreateTracer(hitPos);

        // A zero hit position means nothing was hit: no impact effect is spawned, and the tracer
        // flies the full fireRange instead.
        if (hitPos != Vector3.zero)
        {
            ObjectPool<GameObject> pool = isFlesh ? _fleshHitPool : _envHitPool;
            if (pool != null)
            {
                var spawnedEffect = pool.Get();
                spawnedEffect.transform.position = hitPos;
                spawnedEffect.transform.rotation = Quaternion.LookRotation(hitNorm);
                // Impact effects are returned to the pool they came from after 1000 ms.
                ReturnToPoolAsync(spawnedEffect, pool, 1000).Forget();
            }
        }
    }

    /// <summary>
    /// The owner is excluded because it already plays these effects locally.
    /// </summary>
    [ObserversRpc(ExcludeOwner = true)]
    public void ObserversPlayFireEffects(Vector3 hitPos, Vector3 hitNorm, bool isFlesh)
    {
        PlayFireEffectsLocally(hitPos, hitNorm, isFlesh, true);
    }

    private void CreateTracer(Vector3 hitPos)
    {
        if (_tracerPool == null || muzzlePoint == null) return;
        // With fireRange 50 and a muzzle at (0,1,0) facing +z, a miss aims the tracer at (0,1,50).
        Vector3 targetPos = hitPos == Vector3.zero ? muzzlePoint.position + muzzlePoint.forward * fireRange : hitPos;
        var tracer = _tracerPool.Get();
        tracer.transform.position = muzzlePoint.position;
        // Seeding the trail at the muzzle makes the first drawn segment start there, before the
        // first movement step.
        tracer.AddPosition(muzzlePoint.position);
        StartCoroutine(MoveTracer(tracer, targetPos));
    }

    private IEnumerator MoveTracer(TrailRenderer tracer, Vector3 target)
    {
        float speed = 150f;
        // At 150 units per second and 60 fps, each step moves 2.5 units, so a 50-unit flight takes
        // about 20 frames. The loop stops early if the tracer is destroyed or deactivated.
        while (tracer != null && tracer.gameObject.activeSelf && Vector3.Distance(tracer.transform.position, target) > 0.1f)
        {
            tracer.transform.position = Vector3.MoveTowards(tracer.transform.position, target, speed * Time.deltaTime);
            yield return null;
        }
        // Waiting tracer.time, converted to milliseconds (0.2 s becomes 200 ms), lets the trail
        // fade out before it is released.
        if (tracer != null && tracer.gameObject.activeSelf) ReturnTracerToPoolAsync(tracer, (int)(tracer.time * 1000)).Forget();
    }

    private async UniTaskVoid ReturnToPoolAsync(GameObject obj, ObjectPool<GameObject> pool, int delayMs)
    {
        await UniTask.Delay(delayMs);
        // These checks skip objects that were destroyed or already released, which avoids the
        // double-release exception from collectionCheck.
        if (obj == null || !obj.activeSelf || pool == null) return;
        pool.Release(obj);
    }

    private async UniTaskVoid ReturnTracerToPoolAsync(TrailRenderer tr, int delayMs)
    {
        await UniTask.Delay(delayMs);
        if (tr == null || !tr.gameObject.activeSelf || _tracerPool == null) return;
        _tracerPool.Release(tr);
    }

    [Header("后坐力配置 (摄像机跳动幅度)")]
    public float recoilX = 2f;
    public float recoilY = 0.5f;
    public float snappiness = 15f;
    public float returnSpeed = 5f;

    [Header("弹药配置 (全网同步状态)")]
    public readonly SyncVar<int> currentAmmo = new SyncVar<int>();
    [Tooltip("弹匣最大物理容量（步枪30，大狙5等）")]
    public int maxMagazineAmmo = 30;
    public readonly SyncVar<int> totalReserveAmmo = new SyncVar<int>();
    [Tooltip("开局或复活时，系统配发的备用弹药总量")]
    public int startingReserveAmmo = 360;
    public float fireRange = 50f;
    public float fireRate = 0.1f;
    public int damage = 20;

    [Header("瞄准与视野配置")]
    [Tooltip("开镜时的专属视野范围（FOV越小，画面放大倍数越高。步枪推荐35，大狙推荐15或10）")]
    public float weaponAimFOV = 35f;
}
