/*
 * Drives one networked player character: the owning client reads keyboard and mouse each frame,
 * moves its CharacterController locally and asks the server through ServerRpcs to change the
 * synchronized move, weapon, aim and gun-in-hand values. Those SyncVars return to every copy,
 * where change callbacks fire animator triggers, weapon model visibility and weapon-data switches,
 * while non-owners only mirror the synced move and weapon state into their animator. Animation
 * events close the loop by requesting the next weapon state when equip, holster and reload clips
 * end. Death and respawn switch which colliders are active and briefly hide the model across the
 * respawn teleport.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using Cysharp.Threading.Tasks;

public class PlayerController : NetworkBehaviour
{
    #region 组件引用
    [Header("核心组件引用")]
    public CharacterController cc;
    /// <summary>
    /// Enabled on non-owned copies so a remote body can be collided with; the owner moves with cc
    /// instead and keeps this off.
    /// </summary>
    public CapsuleCollider proxyCollider;

    [Tooltip("请把头、上半身、下半身这三个挂了Hitbox的碰撞体全拖进来！")]
    public Collider[] bodyHitboxes;

    public Animator anim;
    public WeaponManager weaponManager;
    public UIManager uIManager;
    public AudioController audioController;
    public SkinnedMeshRenderer skinnedMeshRenderer;
    #endregion

    #region 配置参数
    [Header("移动配置")]
    public float walkSpeed = 5f;
    public float runSpeed = 10f;
    /// <summary>
    /// Used as a Slerp factor times deltaTime, so at 60 fps 50/60 ≈ 0.83 of the remaining turn
    /// happens per frame; since Slerp clamps t at 1, values above the frame rate snap instantly.
    /// </summary>
    public float rotateSpeed = 50f;
    #endregion

    #region 网络变量 (SyncVars)
    /// <summary>
    /// Written only on the server by RpcSetMoveState; non-owners map it back to the animator Speed
    /// value.
    /// </summary>
    public readonly FishNet.Object.Synchronizing.SyncVar<MoveState> currentMoveState = new FishNet.Object.Synchronizing.SyncVar<MoveState>(MoveState.Idle);
    /// <summary>
    /// Cycle: RpcSwitchWeapon sets GunArming, the equip clip end sets Armed, Alpha1 sets Holstering
    /// and its clip end sets Unarmed, R or an empty magazine sets Reloading and its clip end
    /// returns to Armed.
    /// </summary>
    public readonly FishNet.Object.Synchronizing.SyncVar<WeaponState> currentWeaponState = new FishNet.Object.Synchronizing.SyncVar<WeaponState>(WeaponState.Unarmed);
    /// <summary>
    /// Cleared by RpcSwitchWeapon and set by the SetWeaponVisible animation event;
    /// OnGunOnhandChanged applies it to the model on every copy.
    /// </summary>
    public readonly FishNet.Object.Synchronizing.SyncVar<bool> gunOnhand = new FishNet.Object.Synchronizing.SyncVar<bool>();
    /// <summary>
    /// Stored signed, from -180 to 180, while yaw keeps Unity's 0 to 360 form; see HandleMovement.
    /// </summary>
    public readonly FishNet.Object.Synchronizing.SyncVar<float> aimPitch = new FishNet.Object.Synchronizing.SyncVar<float>();
    public readonly FishNet.Object.Synchronizing.SyncVar<float> aimYaw = new FishNet.Object.Synchronizing.SyncVar<float>();
    /// <summary>
    /// Slot 0 is chosen with Alpha2 and slot 1 with Alpha3.
    /// </summary>
    public readonly FishNet.Object.Synchronizing.SyncVar<int> activeWeaponIndex = new FishNet.Object.Synchronizing.SyncVar<int>(0);
    #endregion

    #region 私有状态与缓存
    private Camera mainCamera;
    /// <summary>
    /// Owner-only vertical speed in units per second: -0.5 while grounded, otherwise reduced by
    /// 9.81 each second.
    /// </summary>
    private float verticalVelocity;

    // 这里的状态全部只在拥有者本地使用！绝不通过网络传输
    private bool isCurrentlyAiming;
    /// <summary>
    /// Set by ForceCancelAim and cleared only once the right mouse button is up, so holding the
    /// button cannot bring a sniper back into aim.
    /// </summary>
    private bool _forceUnAim;

    //处理外部逻辑拦截的
    public event System.Action OnFireInput;
    public event System.Action OnReloadRequest;
    public event System.Action<bool> OnAimInput;
    #endregion

    /// <summary>
    /// Subscribing here, before the network start callbacks, puts the SyncVar handlers in place
    /// when initial values arrive; OnDestroy removes the same handlers, and a missing PlayerHealth
    /// is tolerated in both.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        currentWeaponState.OnChange += OnWeaponStateChanged;
        gunOnhand.OnChange += OnGunOnhandChanged;
        activeWeaponIndex.OnChange += OnActiveWeaponIndexChanged;

        PlayerHealth hp = GetComponent<PlayerHealth>();
        if (hp != null) hp.isDead.OnChange += OnDeathStateChanged;
    }

    private void OnDestroy()
    {
        currentWeaponState.OnChange -= OnWeaponStateChanged;
        gunOnhand.OnChange -= OnGunOnhandChanged;
        activeWeaponIndex.OnChange -= OnActiveWeaponIndexChanged;

        PlayerHealth hp = GetComponent<PlayerHealth>();
        if (hp != null) hp.isDead.OnChange -= OnDeathStateChanged;
    }

    #region 生命周期
    public override void OnStartServer()
    {
        base.OnStartServer();
        // Server-only spawn spread of up to 2 units on the ground plane: a unit-disc point of
        // (0.5, -0.3) becomes an offset of 1 along x and -0.6 along z, with height unchanged.
        Vector2 rand = Random.insideUnitCircle * 2f;
        transform.position += new Vector3(rand.x, 0, rand.y);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        mainCamera = Camera.main;
        audioController = GetComponent<AudioController>();
        PlayerHealth hp = GetComponent<PlayerHealth>();

        if (base.IsOwner)
        {
            // 本地幽灵态切换
            if (cc) cc.enabled = true;
            if (proxyCollider) proxyCollider.enabled = false;

            // True when this owner also runs the server; only then do its own hitboxes stay
            // enabled.
            bool isHost = base.IsServerInitialized;
            foreach (var hb in bodyHitboxes)
            {
                if (hb) hb.enabled = isHost;
            }

            // Needs Camera.main to exist; if no child named CameraTarget is found, cam.target is
            // set to null.
            PureOrbitCamera cam = mainCamera.GetComponent<PureOrbitCamera>();
            if (cam)
            {
                cam.target = transform.Find("CameraTarget");
                cam.LockCursor(true);
            }

            // 查找并绑定 UI
            GameObject uiObj = GameObject.Find("UIManager");
            if (uiObj) uIManager = uiObj.GetComponent<UIManager>();

            // Binds the UI once, to whichever weapon is current at client start.
            if (uIManager != null && weaponManager != null && weaponManager.currentWeapon != null)
            {
                uIManager.BindToWeapon(weaponManager.currentWeapon);
            }

            // Damage feedback is wired only when all three exist; OnStopClient unsubscribes under
            // the same condition, so the two checks must stay matched.
            if (hp != null && uIManager != null && audioController != null)
            {
                hp.OnTakeDamageLocal += uIManager.PlayDamageVisual;
                hp.OnTakeDamageLocal += audioController.PlayDamageAudio;
            }
        }
        else
        {
            // 远端主机视角
            if (cc) cc.enabled = false;
            if (proxyCollider) proxyCollider.enabled = true;
            foreach (var hb in bodyHitboxes)
            {
                if (hb) hb.enabled = true;
            }
        }

        // Applies the gunOnhand value present at start on every copy, owner or not.
        UpdateWeaponVisibility(gunOnhand.Value);
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        PlayerHealth hp = GetComponent<PlayerHealth>();
        if (base.IsOwner && hp != null && uIManager != null && audioController != null)
        {
            hp.OnTakeDamageLocal -= uIManager.PlayDamageVisual;
            hp.OnTakeDamageLocal -= audioController.PlayDamageAudio;
        }
    }
    #endregion

    #region Update 核心逻辑

    private void Update()
    {
        // PlayerHealth is looked up every frame; while isDead is true neither owner input nor
        // remote animation runs.
        PlayerHealth hp = GetComponent<PlayerHealth>();
        if (hp != null && hp.isDead.Value) return;

        if (base.IsOwner)
        {
            HandleMovement();
            HandleWeaponInput();
            HandleFireInput();
            HandleAimingInput();
        }
        else
        {
            UpdateRemoteAnimation();
        }
    }

    #region 扁平化函数

    // 移动、转向、动画
    private void HandleMovement()
    {
        // With the menu open, both axes and run read as off, so the player comes to Idle and that
        // state is still sent to the server.
        float h = CustomNetworkHUD.IsMenuOpen ? 0f : Input.GetAxis("Horizontal");
        float v = CustomNetworkHUD.IsMenuOpen ? 0f : Input.GetAxis("Vertical");
        bool isRun = !CustomNetworkHUD.IsMenuOpen && Input.GetKey(KeyCode.LeftShift);

        // Camera axes are flattened onto the ground plane so looking up or down does not slow
        // walking; normalizing moveDir keeps diagonal input as fast as straight input.
        Vector3 camFwd = Vector3.ProjectOnPlane(mainCamera.transform.forward, Vector3.up).normalized;
        Vector3 camRight = Vector3.ProjectOnPlane(mainCamera.transform.right, Vector3.up).normalized;
        Vector3 moveDir = (camFwd * v + camRight * h).normalized;

        // 拔枪驻足时的转身逻辑 (Local)
        if (currentWeaponState.Value == WeaponState.Armed)
        {
            // While Armed the body turns toward the flattened camera forward with a fixed factor
            // of 25 per second instead of rotateSpeed, and the aim angles are sent in every frame
            // of this state.
            if (camFwd.sqrMagnitude > 0.001f)
            {
                Quaternion targetRot = Quaternion.LookRotation(camFwd);
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, 25f * Time.deltaTime);
            }

            float pitch = mainCamera.transform.eulerAngles.x;
            float yaw = mainCamera.transform.eulerAngles.y;
            // eulerAngles.x reads looking up 30 degrees as 330, which becomes -30 here.
            if (pitch > 180f) pitch -= 360f;

            // ＜通知服务器方向数据＞
            RpcSetAimData(pitch, yaw);
        }
        else if (moveDir.magnitude > 0.1f)
        {
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(moveDir), rotateSpeed * Time.deltaTime);
        }

        // 发送移动状态给服务器
        MoveState targetMoveState = (moveDir.magnitude > 0.1f) ? (isRun ? MoveState.Run : MoveState.Walk) : MoveState.Idle;
        // Compared with the local copy of the synced value, so only a change is requested; until
        // the server's new value arrives, the old value is compared and the request can repeat.
        if (targetMoveState != currentMoveState.Value) RpcSetMoveState(targetMoveState);

        // 本地动画处理
        if (anim)
        {
            // 0.5 means walk and 1 run, the same values UpdateRemoteAnimation uses for remote
            // copies.
            float targetSpeed = moveDir.magnitude > 0.1f ? (isRun ? 1f : 0.5f) : 0f;
            float currentSpeed = anim.GetFloat("Speed");

            // The damped Speed snaps to 0 and footsteps stop only once it has fallen below 0.05;
            // otherwise SetFloat damps toward the target over 0.1 seconds.
            if (targetSpeed == 0f && currentSpeed < 0.05f)
            {
                anim.SetFloat("Speed", 0f);
                if (audioController != null) audioController.StopFootstep();
            }
            else
            {
                anim.SetFloat("Speed", targetSpeed, 0.1f, Time.deltaTime);
            }
        }

        // 重力和位移
        if (cc.isGrounded) verticalVelocity = -0.5f;
        else verticalVelocity -= 9.81f * Time.deltaTime;

        // Movement multiplier by weapon state: walking while Armed gives 5 × 0.8 = 4 units per
        // second, and running while Reloading gives 10 × 0.6 = 6; Unarmed keeps 1.
        float penalty = 1f;
        switch (currentWeaponState.Value)
        {
            case WeaponState.GunArming:
            case WeaponState.Holstering:
            case WeaponState.Reloading:
                penalty = 0.6f;
                break;
            case WeaponState.Armed:
                penalty = 0.8f;
                break;
        }

        Vector3 finalMove = moveDir * (isRun ? runSpeed : walkSpeed) * penalty + Vector3.up * verticalVelocity;
        // Skipped while cc is disabled.
        if (cc != null && cc.enabled) cc.Move(finalMove * Time.deltaTime);
    }

    // 拔枪、收枪、换弹、切枪
    private void HandleWeaponInput()
    {
        if (CustomNetworkHUD.IsMenuOpen) return;

        // Keys are read only in Armed, Unarmed and Reloading; during GunArming or Holstering
        // everything here waits for the clip-end event to move the state on.
        if (currentWeaponState.Value != WeaponState.Armed && currentWeaponState.Value != WeaponState.Unarmed && currentWeaponState.Value != WeaponState.Reloading) return;

        if (Input.GetKeyDown(KeyCode.Alpha1))
        {
            // Alpha1 holsters from Armed and can interrupt a reload; from Unarmed it does nothing,
            // and the return skips the other keys this frame.
            if (currentWeaponState.Value == WeaponState.Armed || currentWeaponState.Value == WeaponState.Reloading)
            {
                RpcSetWeaponState(WeaponState.Holstering);
                return;
            }
        }

        if (Input.GetKeyDown(KeyCode.Alpha2))
        {
            // Choosing the slot that is already active is ignored unless Unarmed, which draws it
            // again; a switch while Armed or Reloading is also accepted because RpcSwitchWeapon
            // forces GunArming.
            if (currentWeaponState.Value == WeaponState.Unarmed || activeWeaponIndex.Value != 0) RpcSwitchWeapon(0);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha3))
        {
            if (currentWeaponState.Value == WeaponState.Unarmed || activeWeaponIndex.Value != 1) RpcSwitchWeapon(1);
        }
        else if (Input.GetKeyDown(KeyCode.R))
        {
            if (currentWeaponState.Value == WeaponState.Armed && weaponManager != null && weaponManager.currentWeapon != null)
            {
                Weapon w = weaponManager.currentWeapon;
                // Manual reload needs a magazine that is not full and some reserve ammo: 30 of 30,
                // or 0 in reserve, sends nothing.
                if (w.currentAmmo.Value < w.maxMagazineAmmo && w.totalReserveAmmo.Value > 0)
                {
                    RpcSetWeaponState(WeaponState.Reloading);
                }
            }
        }
    }

    // 射击输入
    private void HandleFireInput()
    {
        if (CustomNetworkHUD.IsMenuOpen) return;

        // Holding the button raises OnFireInput every frame while Armed; with an empty magazine it
        // requests a reload if reserve ammo remains and never raises the event.
        if (currentWeaponState.Value == WeaponState.Armed && Input.GetMouseButton(0))
        {
            if (weaponManager.currentWeapon != null && weaponManager.currentWeapon.currentAmmo.Value <= 0)
            {
                if (weaponManager.currentWeapon.totalReserveAmmo.Value > 0)
                {
                    RpcSetWeaponState(WeaponState.Reloading);
                }
                return;
            }

            OnFireInput?.Invoke();
        }
    }

    // 瞄准状态判断与发布
    private void HandleAimingInput()
    {
        // Without a weaponManager aiming is allowed; canAim and _forceUnAim only restrict sniper
        // weapons, and other bullet types ignore both.
        bool canAim = weaponManager == null || weaponManager.IsWeaponReadyToFire();
        bool isSniper = weaponManager != null && weaponManager.currentWeapon != null && weaponManager.currentWeapon.bullettype == Bullettype.Sniper;
        // 强制收镜（狙击开火）一直保持到松开右键
        if (!Input.GetMouseButton(1)) _forceUnAim = false;

        bool sniperAimAllowed = isSniper ? (canAim && !_forceUnAim) : true;

        // 非菜单打开 && 已持枪状态 && 点击右键 && 允许瞄准
        bool newAimState = !CustomNetworkHUD.IsMenuOpen && currentWeaponState.Value == WeaponState.Armed && Input.GetMouseButton(1) && sniperAimAllowed;

        // Raised only when the state changes, true as aiming starts and false as it ends.
        if (newAimState != isCurrentlyAiming)
        {
            isCurrentlyAiming = newAimState;
            OnAimInput?.Invoke(newAimState);
        }
    }
    #endregion
    /// <summary>
    /// Takes effect at the owner's next HandleAimingInput, only for sniper weapons, and lasts until
    /// the right button is released.
    /// </summary>
    public void ForceCancelAim()
    {
        _forceUnAim = true;
    }

    #endregion

    #region SyncVar 回调
    /// <summary>
    /// Fires in both the server and client passes, and asServer is passed through. On the server,
    /// RpcSwitchWeapon also calls SwitchWeaponData with true itself, so a changed index reaches it
    /// twice there and an unchanged index only once.
    /// </summary>
    private void OnActiveWeaponIndexChanged(int oldVal, int newVal, bool asServer)
    {
        if (weaponManager != null) weaponManager.SwitchWeaponData(newVal, asServer);
    }

    private void OnWeaponStateChanged(WeaponState old, WeaponState next, bool asServer)
    {
        // Triggers are set only in the client pass; on a host the server pass returns early, so
        // each trigger fires once. Armed plays no trigger, and IsArmed stays true through
        // Holstering.
        if (asServer || !anim) return;

        if (next == WeaponState.GunArming) anim.SetTrigger("EquipRifle");
        else if (next == WeaponState.Holstering) anim.SetTrigger("HolsterGun");
        else if (next == WeaponState.Reloading) anim.SetTrigger("Reload");

        anim.SetBool("IsArmed", next != WeaponState.Unarmed);
    }

    private void OnGunOnhandChanged(bool prev, bool next, bool asServer) => UpdateWeaponVisibility(next);
    #endregion

    #region 视觉执行
    private void UpdateWeaponVisibility(bool visible)
    {
        if (weaponManager == null) return;

        weaponManager.SetWeaponModelActive(visible);

        // The model toggles on every copy, the UI only for the owner.
        if (base.IsOwner && uIManager) uIManager.UpdateWeaponVisibility(visible);
    }

    private void UpdateRemoteAnimation()
    {
        if (!anim) return;

        // Non-owners have no input, so the synced MoveState is mapped back to Speed: Walk 0.5, Run
        // 1, Idle 0, damped over 0.1 seconds.
        float targetSpeed = (currentMoveState.Value == MoveState.Walk) ? 0.5f : (currentMoveState.Value == MoveState.Run ? 1f : 0f);
        anim.SetFloat("Speed", targetSpeed, 0.1f, Time.deltaTime);
        anim.SetBool("IsArmed", currentWeaponState.Value != WeaponState.Unarmed);
    }
    #endregion

    #region 动画事件
    public void SetWeaponVisible(int onHand)
    {
        // Animation events fire on every copy, but only the owner forwards them, so the server
        // receives one request; onHand 1 shows the gun and any other value hides it.
        if (base.IsOwner) RpcSetGunPosition(onHand == 1);
    }

    /// <summary>
    /// Clip-end events move the weapon state forward through the server; other copies follow
    /// through the synced value.
    /// </summary>
    public void OnEquipRifleEnd()
    {
        if (base.IsOwner) RpcSetWeaponState(WeaponState.Armed);
    }

    public void OnHolsterEnd()
    {
        if (base.IsOwner) RpcSetWeaponState(WeaponState.Unarmed);
    }

    public void OnReloadEnd()
    {
        if (base.IsOwner)
        {
            RpcSetWeaponState(WeaponState.Armed);
            // Reload completion reaches subscribers only through this event; this class changes no
            // ammo itself.
            OnReloadRequest?.Invoke();
        }
    }
    #endregion

    #region 死亡与重生反应
    private void OnDeathStateChanged(bool prev, bool next, bool asServer)
    {
        // On a host this handler runs twice per change: the server pass only switches the server's
        // colliders, including cc, and returns, then the client pass handles visuals and the local
        // colliders.
        if (asServer)
        {
            // 主机/服务器视角：切断碰撞 (双核切换)
            if (cc) cc.enabled = !next;
            if (proxyCollider) proxyCollider.enabled = !next;

            foreach (var hb in bodyHitboxes)
            {
                if (hb) hb.enabled = !next;
            }
            return;
        }

        if (next)
        {
            if (anim) anim.SetTrigger("Die");

            // The owner clears its aim UI and its aim flag without raising OnAimInput, shows the
            // body mesh and the gun if gunOnhand is set, and turns camera aiming off.
            if (base.IsOwner)
            {
                if (uIManager)
                {
                    uIManager.UpdateWeaponVisibility(false);
                    uIManager.WeaponAimingVisibility(false);
                    uIManager.SniperAimingVisibility(false);
                }

                isCurrentlyAiming = false;

                if (skinnedMeshRenderer) skinnedMeshRenderer.enabled = true;
                if (gunOnhand.Value && weaponManager != null) weaponManager.SetWeaponModelActive(true);

                if (mainCamera != null)
                {
                    PureOrbitCamera cam = mainCamera.GetComponent<PureOrbitCamera>();
                    if (cam) cam.SetAiming(false);
                }
            }

            if (cc) cc.enabled = false;
            if (proxyCollider) proxyCollider.enabled = false;
            foreach (var hb in bodyHitboxes)
            {
                if (hb) hb.enabled = false;
            }

            // Colliders are already off, so the ray cannot hit this player; starting 0.1 above the
            // pivot and reaching 2 units down, it puts the body onto ground found below.
            if (Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit hitInfo, 2f))
            {
                transform.position = hitInfo.point;
            }
        }
        else
        {
            if (anim)
            {
                // Clears any Die trigger still pending before Respawn is set.
                anim.ResetTrigger("Die");
                anim.SetTrigger("Respawn");
            }

            if (base.IsOwner)
            {
                PlayerTeamSetup teamSetup = GetComponent<PlayerTeamSetup>();
                if (teamSetup != null) teamSetup.PerformRespawn();

                if (uIManager) uIManager.UpdateHealthVisibility(true);

                // Hitboxes follow the same host-only rule as at client start.
                bool isHost = base.IsServerInitialized;
                foreach (var hb in bodyHitboxes)
                {
                    if (hb) hb.enabled = isHost;
                }
            }
            else
            {
                // Remote copies return to the proxy collider and enabled hitboxes, the same setup
                // as OnStartClient.
                if (cc) cc.enabled = false;
                if (proxyCollider) proxyCollider.enabled = true;
                foreach (var hb in bodyHitboxes)
                {
                    if (hb) hb.enabled = true;
                }
            }

            // Not awaited; it hides the mesh and gun for 150 ms around the respawn move.
            MaskTeleportVisualsAsync().Forget();
        }
    }

    private async UniTaskVoid MaskTeleportVisualsAsync()
    {
        if (skinnedMeshRenderer) skinnedMeshRenderer.enabled = false;
        if (weaponManager != null) weaponManager.SetWeaponModelActive(false);

        await UniTask.Delay(150);

        // The object can be destroyed or deactivated during the delay; Unity's == null check
        // reports a destroyed component.
        if (this == null || !gameObject.activeInHierarchy) return;

        if (skinnedMeshRenderer) skinnedMeshRenderer.enabled = true;
        // Restores the gun from the current gunOnhand value instead of forcing it on, so an
        // unarmed player keeps it hidden.
        UpdateWeaponVisibility(gunOnhand.Value);
    }
    #endregion

    #region 网络通信
    /// <summary>
    /// These run on the server and write SyncVars there; FishNet ServerRpcs require ownership by
    /// default, so calls from non-owners are not accepted.
    /// </summary>
    [ServerRpc] void RpcSetGunPosition(bool on) => gunOnhand.Value = on;
    [ServerRpc] void RpcSetMoveState(MoveState s) => currentMoveState.Value = s;
    [ServerRpc] void RpcSetWeaponState(WeaponState s) => currentWeaponState.Value = s;
    [ServerRpc] void RpcSetAimData(float p, float y) { aimPitch.Value = p; aimYaw.Value = y; }

    [ServerRpc] void RpcSwitchWeapon(int index)
    {
        // Every switch hides the gun and sets GunArming, so the equip clip plays, and
        // SetWeaponVisible and OnEquipRifleEnd later show the gun and set Armed.
        activeWeaponIndex.Value = index;
        if (weaponManager != null) weaponManager.SwitchWeaponData(index, true);
        gunOnhand.Value = false;
        currentWeaponState.Value = WeaponState.GunArming;
    }
    #endregion
}
