/*
 * Drives one player's weapon: hit-scan firing, ammo refills, aiming visuals and the Final IK
 * weights that pose the arms and spine. The owning client subscribes to PlayerController input
 * events, checks its own cooldown and ammo, and raycasts from the screen centre for immediate
 * effects. It then sends the camera ray to the server through RpcFire. The server rechecks
 * cooldown, ammo and ray origin, rewinds colliders to the shooter's tick, repeats the raycast,
 * applies damage through Hitbox and broadcasts effects. Every frame, Update blends IK weights from
 * the networked weapon state and moves the aim target proxy, from the camera for the owner and
 * from synced pitch and yaw for everyone else.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Managing.Timing;
using FishNet.Connection;
using RootMotion.FinalIK;
using UnityEngine;

/// <summary>
/// 武器管理器
/// 手动开关应用层 IK 模块，消除横向相机下玩家身体大幅度扭曲变形的 BUG
/// </summary>
public class WeaponManager : NetworkBehaviour
{
    public const float MIN_AIM_PITCH = -50f;
    public const float MAX_AIM_PITCH = 80f;

    [Header("Final IK 组件")]
    public FullBodyBipedIK fullBodyBipedIK;
    public AimIK aimIK;
    public AimController aimController;

    [Header("武器配置清单")]
    public Weapon[] weaponInventory;
    public Weapon currentWeapon;

    [Header("防身体扭曲设置")]
    public float maxAimAngle = 90f; // 身后和侧向开区都不会死板对正锁定，只有脊柱不折断之前就会优雅放弃
    public float angleSmoothSpeed = 10f;
    /// <summary>
    /// Fades toward 0 while the aim target lies beyond maxAimAngle from the body's forward, and it
    /// scales only the spine aim weight.
    /// </summary>
    private float angleWeightMultiplier = 1.0f;

    public Transform aimTargetProxy;
    [Header("瞄准追踪参数")]
    public float aimDistance = 15f;
    public float aimHeightOffset = 1.3f;
    public float ikWeightSmoothSpeed = 5.0f;

    [Header("射击层级过滤")]
    [Tooltip("子弹只能打中哪些层？请在这里只勾选 Map 和 HitBox！")]
    public LayerMask hitMask;
    [Tooltip("服务器判定：开火起点（射手的相机）离射手肩部的最远距离，超出则不认这一枪")]
    public float maxFireOriginDistance = 5f;

    private PlayerController _pc;
    private PlayerHealth _health;
    private float nextFireTime = 0f;
    private Camera mainCam;
    private float smoothPitch = 0f;
    /// <summary>
    /// Model scales recorded in Awake, indexed like weaponInventory; models are hidden by zero
    /// scale and restored from here.
    /// </summary>
    private Vector3[] _weaponScales;

    /// <summary>
    /// Shared by every instance and by both raycast paths; with 10 slots, any hits past the tenth
    /// along the ray are not seen.
    /// </summary>
    private static readonly RaycastHit[] hitBuffer = new RaycastHit[10];
    /// <summary>
    /// Server-side cooldown, kept apart from nextFireTime, which only the owning client advances.
    /// </summary>
    private float _serverNextFireTime = 0f;

    public override void Awake()
    {
        _pc = GetComponent<PlayerController>();
        _health = GetComponent<PlayerHealth>();
        mainCam = Camera.main;
        DisableAllIK(); // 确保刚加载时所有身体级别的 IK 引擎全部关闭，处于不扭曲的纯动画状态
        
        // Scales must be recorded before they are zeroed, otherwise SetWeaponModelActive would
        // restore a zero scale.
        _weaponScales = new Vector3[weaponInventory.Length];
        for (int i = 0; i < weaponInventory.Length; i++)
        {
            if (weaponInventory[i] != null && weaponInventory[i].weaponModel != null)
            {
                _weaponScales[i] = weaponInventory[i].weaponModel.transform.localScale;
                weaponInventory[i].weaponModel.transform.localScale = Vector3.zero;
            }
        }
        if (weaponInventory.Length > 0 && weaponInventory[0] != null)
        {
            // Makes slot 0 current and binds its hand and aim IK targets before any input arrives.
            SwitchWeaponData(0, false);
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (aimTargetProxy)
        {
            // Starts the proxy straight ahead at aim height, so the first IK blend does not begin
            // from an arbitrary point.
            aimTargetProxy.position = transform.position + transform.forward * aimDistance + Vector3.up * aimHeightOffset;
        }
        // Only the owner turns input into fire, reload and aim requests; other clients animate
        // from networked state.
        if (base.IsOwner)
        {
            _pc.OnFireInput += HandleFireRequest;
            _pc.OnReloadRequest += RpcRefillAmmo;
            _pc.OnAimInput += HandleAimingRequest;
        }
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // Mirrors the owner-only subscription in OnStartClient, so the handlers do not stay
        // attached after the client stops.
        if (base.IsOwner && _pc != null)
        {
            _pc.OnFireInput -= HandleFireRequest;
            _pc.OnReloadRequest -= RpcRefillAmmo;
            _pc.OnAimInput -= HandleAimingRequest;
        }
    }

    private void Update()
    {
        // Weights are blended before the proxy moves, so each frame's angle check uses the
        // previous frame's target position.
        UpdateIKWeights();
        UpdateAimTarget();
    }

    private void HandleFireRequest()
    {
        // This is a client-side gate only; RpcFire applies its own cooldown and ammo checks on the
        // server.
        if (currentWeapon == null || Time.time < nextFireTime || currentWeapon.currentAmmo.Value <= 0) return;
        nextFireTime = Time.time + currentWeapon.fireRate;

        if (_pc.anim)
        {
            _pc.anim.SetTrigger(_pc.currentMoveState.Value == MoveState.Standing ? "StandShoot" : "MovingShoot");
        }

        if (currentWeapon.bullettype == Bullettype.Sniper)
        {
            _pc.ForceCancelAim();
        }

        bool isCurrentlyAiming = false;
        if (mainCam != null)
        {
            PureOrbitCamera orbitCam = mainCam.GetComponent<PureOrbitCamera>();
            if (orbitCam != null)
            {
                orbitCam.ApplyRecoil(currentWeapon.recoilX, currentWeapon.recoilY, currentWeapon.snappiness, currentWeapon.returnSpeed);
                // Read after recoil is applied; while aiming, the last argument to the fire
                // effects below becomes false.
                isCurrentlyAiming = orbitCam.isAiming; 
            }
        }

        Ray fireRay = mainCam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        
        // 用来存 HUD 视觉表现
        Vector3 visualHitPos = Vector3.zero;
        Vector3 visualHitNormal = Vector3.zero;

        // Local prediction of the shot for immediate feedback; the server repeats the raycast and
        // decides the damage.
        int hitCount = Physics.RaycastNonAlloc(fireRay, hitBuffer, currentWeapon.fireRange, hitMask);
        bool isPlayerHit = false;

        if (hitCount > 0)
        {
            // RaycastNonAlloc returns hits in no set order, so they are sorted nearest first
            // before the first valid one is taken.
            Array.Sort(hitBuffer, 0, hitCount, RaycastHitComparer.Instance);
            PlayerTeamSetup myTeam = _pc != null ? _pc.GetComponent<PlayerTeamSetup>() : null;
            bool? isMyTeam0 = null;
            // Slots below 5 form one side and slots 5 and above the other; without a team
            // component, friendly filtering is off.
            if (myTeam != null) isMyTeam0 = myTeam.assignedSlotIndex.Value < 5;

            for (int i = 0; i < hitCount; i++)
            {
                if (hitBuffer[i].transform.root == transform.root) continue;

                PlayerTeamSetup hitTeam = hitBuffer[i].collider.GetComponentInParent<PlayerTeamSetup>();
                if (hitTeam != null && isMyTeam0.HasValue)
                {
                    // Friendly players are passed through, so the shot continues to whatever lies
                    // behind them.
                    if (isMyTeam0.Value == (hitTeam.assignedSlotIndex.Value < 5)) continue;
                }

                // The first remaining hit always ends the loop; the Player tag only chooses
                // between a player impact and a world impact. If nothing qualifies, the position
                // and normal stay zero.
                if (!hitBuffer[i].collider.CompareTag("Player"))
                {
                    visualHitPos = hitBuffer[i].point;
                    visualHitNormal = hitBuffer[i].normal;
                    isPlayerHit = false;
                    break;
                }
                else
                {
                    visualHitPos = hitBuffer[i].point;
                    visualHitNormal = hitBuffer[i].normal;
                    isPlayerHit = true;
                    break;
                }
            }
        }

        // 自己开火客户端立刻产生准星视觉爆发
        currentWeapon.PlayFireEffectsLocally(visualHitPos, visualHitNormal, isPlayerHit, !isCurrentlyAiming);

        if (_pc.uIManager != null)
        {
            _pc.uIManager.ExpandCrosshair(currentWeapon.recoilX, currentWeapon.recoilY);
        }

        // Sends the camera position and forward rather than the local result; the local point and
        // normal travel along as the impact the server falls back on.
        RpcFire(mainCam.transform.position, mainCam.transform.forward, visualHitPos, visualHitNormal);
    }

    private void HandleAimingRequest(bool isAiming)
    {
        // The aim FOV is set from the weapon before SetAiming, so the zoom uses this weapon's
        // value.
        PureOrbitCamera orbitCam = mainCam.GetComponent<PureOrbitCamera>();
        if (orbitCam && currentWeapon != null)
        {
            orbitCam.aimFOV = currentWeapon.weaponAimFOV;
            if (currentWeapon.bullettype == Bullettype.Sniper)
            {
                if (_pc.uIManager != null) _pc.uIManager.SniperAimingVisibility(isAiming);
            }
            else
            {
                if (_pc.uIManager != null) _pc.uIManager.WeaponAimingVisibility(isAiming);
            }
            // Hides the body mesh while aiming; the weapon model is also hidden, but only when a
            // gun is in hand.
            _pc.skinnedMeshRenderer.enabled = !isAiming;
            if(_pc.gunOnhand.Value)
            {
                SetWeaponModelActive(!isAiming);
            }
            orbitCam.SetAiming(isAiming);
            orbitCam.SetArmed(_pc.currentWeaponState.Value != WeaponState.Unarmed);
        }
    }

    private void UpdateIKWeights()
    {
        // --- 射击与持枪状态判定 ---
        if (!_pc || (_health != null && _health.isDead.Value)) { DisableAllIK(); return; }

        // Only Armed and Reloading keep IK running; any other state, or a dead player, clears
        // every weight and disables the components.
        WeaponState weaponState = _pc.currentWeaponState.Value;
        bool hasWeapon = weaponState == WeaponState.Armed;
        bool isReloading = weaponState == WeaponState.Reloading;

        if (!hasWeapon && !isReloading) { DisableAllIK(); return; }

        // --- 身体角度防崩锁 ---
        Vector3 dirToTarget = (aimTargetProxy.position - transform.position).normalized;
        // Example: with maxAimAngle 90 and a target 120 degrees off forward, the target multiplier
        // is 0; at 60 fps with speed 10, each frame closes a sixth of the remaining gap.
        float angle = Vector3.Angle(transform.forward, dirToTarget);
        float targetIKMul = (angle > maxAimAngle) ? 0f : 1f;
        angleWeightMultiplier = Mathf.Lerp(angleWeightMultiplier, targetIKMul, Time.deltaTime * angleSmoothSpeed);

        // 根据状态决定目标全局 IK 权重 (持枪瞄准生效，换弹时也必须关闭)
        float spineTargetWeight = hasWeapon ? (1.0f * angleWeightMultiplier) : 0f;
        // While reloading, body IK and the right hand stay on, but the spine and left hand blend
        // to 0, so the left hand follows the animation instead of its target.
        float fbIKTargetWeight = (hasWeapon || isReloading) ? 1f : 0f; // 持枪或换弹都开启双手闭合 IK
        float rightHandFBPos = (hasWeapon || isReloading) ? 1f : 0f;
        float leftHandFBPos = hasWeapon ? 1f : 0f;  // 单手状态：左手始终归零

        // --- 驱动 IK 模块，平滑渐变并【动态启用/禁用组件本身，彻底省去禁用后丢失权重导致回弹旋转的 BUG】 ---
        if (aimController)
        {
            // MoveTowards changes the weight linearly: at speed 5, a full blend from 0 to 1 takes
            // 0.2 seconds.
            aimController.weight = Mathf.MoveTowards(aimController.weight, spineTargetWeight, ikWeightSmoothSpeed * Time.deltaTime);
            if (aimIK)
            {
                // AimIK runs only while the weight is above 0.001, so it is off once the blend
                // reaches zero.
                aimIK.enabled = aimController.weight > 0.001f;
            }
        }

        if (fullBodyBipedIK)
        {
            if (!fullBodyBipedIK.enabled)
            {
                // Re-enabled on every active frame because DisableAllIK turns the component off.
                fullBodyBipedIK.enabled = true;
            }

            fullBodyBipedIK.solver.IKPositionWeight = Mathf.MoveTowards(fullBodyBipedIK.solver.IKPositionWeight, fbIKTargetWeight, ikWeightSmoothSpeed * Time.deltaTime);
            fullBodyBipedIK.solver.leftHandEffector.positionWeight = Mathf.MoveTowards(fullBodyBipedIK.solver.leftHandEffector.positionWeight, leftHandFBPos, ikWeightSmoothSpeed * Time.deltaTime);
            fullBodyBipedIK.solver.rightHandEffector.positionWeight = Mathf.MoveTowards(fullBodyBipedIK.solver.rightHandEffector.positionWeight, rightHandFBPos, ikWeightSmoothSpeed * Time.deltaTime);
        }
    }

    private void DisableAllIK()
    {
        // 将所有模块权重清零
        if (aimController) aimController.weight = 0f;
        if (fullBodyBipedIK)
        {
            fullBodyBipedIK.solver.IKPositionWeight = 0f;
            fullBodyBipedIK.solver.leftHandEffector.positionWeight = 0f;
            fullBodyBipedIK.solver.rightHandEffector.positionWeight = 0f;
            // Weights are zeroed before the component is disabled, so a later re-enable blends up
            // from zero instead of jumping back to old values.
            fullBodyBipedIK.enabled = false;
        }

        if (aimIK)
        {
            aimIK.enabled = false;
        }
    }

    /// <summary>
    /// Reflects only the owner's local cooldown, not the server's.
    /// </summary>
    public bool IsWeaponReadyToFire() => Time.time >= nextFireTime;

    /// <summary>
    /// 安全、幂等的武器切换 (支持服务器脱敏 asServer = true)
    /// </summary>
    public void SwitchWeaponData(int index, bool asServer)
    {
        // An out-of-range or empty slot leaves the current weapon unchanged.
        if (index < 0 || index >= weaponInventory.Length || weaponInventory[index] == null) return;
        currentWeapon = weaponInventory[index];

        // 在双端服务器容器安全下，剥离 aimController 的引用
        if (!asServer)
        {
            if (fullBodyBipedIK != null)
            {
                // The hand effectors follow the weapon's grip targets, and UpdateIKWeights then
                // blends them in.
                fullBodyBipedIK.solver.leftHandEffector.target = currentWeapon.leftHandIKTarget;
                fullBodyBipedIK.solver.rightHandEffector.target = currentWeapon.rightHandIKTarget;
            }
            if (aimIK != null && currentWeapon.aimTransform != null)
                aimIK.solver.transform = currentWeapon.aimTransform;

            // UIManager也只在【客户端视觉表现端与持有者】初始化，完全防柱重叠绑定
            if (_pc != null && _pc.uIManager != null && _pc.IsOwner)
            {
                _pc.uIManager.BindToWeapon(currentWeapon);
            }
        }
    }
    private void UpdateAimTarget()
    {
        // Nothing moves while unarmed, so the proxy keeps its last position.
        if (!aimTargetProxy || !currentWeapon || _pc.currentWeaponState.Value == WeaponState.Unarmed) return;
        if (IsOwner)
        {
            Ray ray = mainCam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            RaycastHit hit;
            // Uses the default raycast layers rather than hitMask, so the aim ray can stop on
            // layers the shot ignores.
            if (Physics.Raycast(ray, out hit, 100f))
            {
                Vector3 shoulderWorldPos = transform.position + Vector3.up * aimHeightOffset;
                // A hit closer than 2 m to the shoulder would bend the aim sharply; with the
                // camera 3 m from the shoulder, the target goes 5 m along the ray instead.
                if (Vector3.Distance(shoulderWorldPos, hit.point) > 2.0f) aimTargetProxy.position = hit.point;
                else
                {
                    float distCamToShoulder = Vector3.Distance(mainCam.transform.position, shoulderWorldPos);
                    aimTargetProxy.position = ray.GetPoint(distCamToShoulder + 2.0f);
                }
            }
            else aimTargetProxy.position = ray.GetPoint(aimDistance);
        }
        else
        {
            // Seeds the smoothed value from the first nonzero pitch, so it does not swing up from
            // 0.
            if (smoothPitch == 0f && _pc.aimPitch.Value != 0f) smoothPitch = _pc.aimPitch.Value;
            smoothPitch = Mathf.LerpAngle(smoothPitch, _pc.aimPitch.Value, Time.deltaTime * 10f);
            Quaternion aimDir = Quaternion.Euler(smoothPitch, _pc.aimYaw.Value, 0f);
            // Rebuilds the target from synced yaw and smoothed pitch, at aimDistance out from
            // shoulder height.
            aimTargetProxy.position = transform.position + (Vector3.up * aimHeightOffset) + aimDir * Vector3.forward * aimDistance;
        }
    }

    public void SetWeaponModelActive(bool active)
    {
        if (weaponInventory == null) return;

        for (int i = 0; i < weaponInventory.Length; i++)
        {
            if (weaponInventory[i] != null && weaponInventory[i].weaponModel != null)
            {
                // Every model is zeroed first, so at most one is visible afterwards.
                weaponInventory[i].weaponModel.transform.localScale = Vector3.zero;
            }
        }

        if (active && currentWeapon != null && currentWeapon.weaponModel != null)
        {
            // The slot index selects the matching scale recorded in Awake.
            int index = Array.IndexOf(weaponInventory, currentWeapon);
            if (index >= 0)
            {
                currentWeapon.weaponModel.transform.localScale = _weaponScales[index];
            }
        }
    }

    

    [ServerRpc]
public void RpcFire(Vector3 origin, Vector3 direction, Vector3 clientHitPos, Vector3 clientHitNorm)
{
    // The 0.05 s slack accepts slightly early requests: with fireRate 0.1 and a shot at 10.0, a
    // request at 10.06 passes.
    if (!currentWeapon || currentWeapon.currentAmmo.Value <= 0 || Time.time < _serverNextFireTime - 0.05f) return;
    // 起点由客户端给出，必须落在射手自己身边（相机轨道范围内）
    if (Vector3.Distance(origin, transform.position + Vector3.up * aimHeightOffset) > maxFireOriginDistance) return;
    // Cooldown and origin are checked before ammo is spent, so a rejected shot costs nothing.
    _serverNextFireTime = Time.time + currentWeapon.fireRate;

    // The tick of the packet that carried this call, turned into a precise tick for rewinding
    // colliders to what the shooter saw.
    uint clientTick = TimeManager.LastPacketTick.Value();
    PreciseTick rollbackTick = TimeManager.GetPreciseTick(clientTick);

    // 【判决回放】让时光倒流
    if (RollbackManager != null)
    {
        // Rewinds rollback colliders for this ray within fireRange; Return below must follow
        // before anything else reads them.
        RollbackManager.Rollback(gameObject.scene, origin, direction.normalized, 
                                 currentWeapon.fireRange, rollbackTick, 
                                 FishNet.Component.ColliderRollback.RollbackPhysicsType.Physics, false);
    }

    // Ammo is spent once the shot is accepted, whether or not it hits.
    currentWeapon.currentAmmo.Value--;

    // 服务器与客户端用同一个 hitMask，不在客户端看不见的层上挡下子弹
    int hitCount = Physics.RaycastNonAlloc(origin, direction, hitBuffer, currentWeapon.fireRange, hitMask);

    Vector3 finalHitPos = clientHitPos;
    Vector3 finalHitNorm = clientHitNorm;
    bool isPlayerHit = false;

    // A zero client hit position, which the client sends when its ray hit nothing, leaves the
    // limit at the full fireRange.
    float clientHitDist = currentWeapon.fireRange;
    if (clientHitPos != Vector3.zero)
    {
        clientHitDist = Vector3.Distance(origin, clientHitPos);
    }

    // Used for the friendly check and passed to TakeHit as the killer slot.
    int myPlayerIndex = _pc.GetComponent<PlayerTeamSetup>().assignedSlotIndex.Value;

    if (hitCount > 0)
    {
        Array.Sort(hitBuffer, 0, hitCount, RaycastHitComparer.Instance);

        for (int i = 0; i < hitCount; i++)
        {
            if (hitBuffer[i].transform.root == transform.root) continue;

            // A hit more than 0.5 m beyond the client's reported hit ends the loop and keeps the
            // client's position: with a client hit at 12 m, a server hit at 12.6 m stops it.
            Hitbox hitPart = hitBuffer[i].collider.GetComponent<Hitbox>();
            PlayerHealth playerH = hitBuffer[i].collider.GetComponentInParent<PlayerHealth>();

            // 空气墙容错
            if (hitBuffer[i].distance > clientHitDist + 0.5f) break;

            // 玩家身上没有命中盒的碰撞体跳过
            if (hitPart == null && playerH != null) continue;

            // 命中非玩家物体即停止
            if (hitPart == null && playerH == null)
            {
                // World geometry stops the shot and replaces the client's impact with the
                // server's.
                finalHitPos = hitBuffer[i].point;
                finalHitNorm = hitBuffer[i].normal;
                isPlayerHit = false;
                break;
            }

            // 友军判定
            PlayerTeamSetup hTeam = hitBuffer[i].collider.GetComponentInParent<PlayerTeamSetup>();
            if (hTeam != null)
            {
                bool mySide = myPlayerIndex < 5, tSide = hTeam.assignedSlotIndex.Value < 5;
                if (mySide == tSide) continue; // 排放友军
            }

            // The impact is taken from this hit only after the team check, so skipped friendlies
            // never set it.
            finalHitPos = hitBuffer[i].point;
            finalHitNorm = hitBuffer[i].normal;
            isPlayerHit = true;

            // 计算杀伤
            if (hitPart != null)
            {
                // The weapon's base damage is scaled by this Hitbox's multiplier.
                hitPart.TakeHit(currentWeapon.damage, myPlayerIndex);
            }
            break;
        }
    }

    // Colliders are restored before the effects are broadcast.
    if (RollbackManager != null) RollbackManager.Return();

    // Effects use the server result, or the client's point when the server found nothing closer.
    currentWeapon.ObserversPlayFireEffects(finalHitPos, finalHitNorm, isPlayerHit);
    // Plays the fire animation on other clients; the owner already triggered it locally.
    ObserversSyncFireAnim(_pc.currentMoveState.Value);
}

[ObserversRpc(ExcludeOwner = true)]
private void ObserversSyncFireAnim(MoveState state)
{
    if (_pc.anim != null)
    {
        // Same trigger choice as the owner's: Standing uses StandShoot, and any other move state
        // uses MovingShoot.
        string trigger = (state == MoveState.Standing) ? "StandShoot" : "MovingShoot";
        _pc.anim.SetTrigger(trigger);
    }
}


    [ServerRpc]
public void RpcRefillAmmo()
{
    if (!currentWeapon) return;

    // Example: a 30-round magazine with 12 loaded and 10 in reserve needs 18, moves 10, and ends
    // with 22 loaded and 0 in reserve.
    int currentMag = currentWeapon.currentAmmo.Value;
    int maxMag = currentWeapon.maxMagazineAmmo;
    int reserve = currentWeapon.totalReserveAmmo.Value;

    // 计算还差多少发满弹匣
    int ammoNeeded = maxMag - currentMag;
    if (ammoNeeded <= 0 || reserve <= 0) return; // 弹匣满了，或者后备子弹为0，换弹无意义

    // 正正经经的搬运：从后备仓库（totalReserve）拿走缺的数量，塞进弹匣（currentAmmo）
    int transferAmount = Mathf.Min(ammoNeeded, reserve);
    // 先扣后备再补弹匣：HUD 只订阅 currentAmmo，刷新时读到的后备弹药必须已是新值
    currentWeapon.totalReserveAmmo.Value -= transferAmount;
    currentWeapon.currentAmmo.Value += transferAmount;
}

    private class RaycastHitComparer : IComparer<RaycastHit>
    {
        public static readonly RaycastHitComparer Instance = new RaycastHitComparer();
        /// <summary>
        /// Orders hits by distance from the ray origin, nearest first.
        /// </summary>
        public int Compare(RaycastHit x, RaycastHit y) => x.distance.CompareTo(y.distance);
    }
}
