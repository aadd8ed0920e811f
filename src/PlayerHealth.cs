/*
 * Tracks a player's health and runs the death, kill-feed and respawn cycle. Only the server
 * changes the synced health, death and invincibility values. TakeDamage lowers health, and at zero
 * it marks the player dead, broadcasts the kill to every observer and starts an async routine.
 * That routine waits, restores health and ammo, clears death and grants a short invincibility
 * window. Every peer reacts to the death flag by switching animator triggers and the character
 * controller, while only the owning client listens to health and invincibility to drive its own
 * UI.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System;
using System.Threading; // 引入多线程支持
using Cysharp.Threading.Tasks; // 引入 UniTask

/// <summary>
/// 玩家生命值与死亡/重生管理器
/// </summary>
public class PlayerHealth : NetworkBehaviour
{
    // =================================================================
    // 组件缓存
    // =================================================================
    private CharacterController _characterController;
    private Animator _animator;
    private PlayerController _playerController;
    private WeaponManager _weaponManager;

    // =================================================================
    // 同步变量
    // =================================================================
    [Header("同步变量 (FishNet V4)")]
    public readonly SyncVar<int> currentHealth = new SyncVar<int>(100);
    public readonly SyncVar<bool> isDead = new SyncVar<bool>(false);
    public readonly SyncVar<bool> isInvincible = new SyncVar<bool>(false);

    // 事件定义
    public event Action OnDeath;
    public event Action OnTakeDamageLocal;

    public override void Awake()
    {
        _characterController = GetComponent<CharacterController>();
        _animator = GetComponent<Animator>();
        _playerController = GetComponent<PlayerController>();
        _weaponManager = GetComponent<WeaponManager>();
        // Subscribed here rather than in OnStartClient so that death and respawn visuals run on
        // every peer, not only the owner; OnDestroy removes it.
        isDead.OnChange += OnDeathStateChanged;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Health and invincibility callbacks only feed the local UI, so only the owner subscribes;
        // the first refresh shows the value already synced at start.
        if (base.IsOwner)
        {
            currentHealth.OnChange += OnHealthChanged;
            isInvincible.OnChange += OnInvincibleChanged; // 监听无敌状态变化
            UpdateHealthUI(currentHealth.Value);
        }
    }

    public override void OnStopClient() 
    { 
        base.OnStopClient(); 
        if (base.IsOwner) {
            currentHealth.OnChange -= OnHealthChanged;
            isInvincible.OnChange -= OnInvincibleChanged;
        } 
    }

    /// <summary>
    /// Shows the shield bar when invincibility turns on; its 3-second length matches the protection
    /// delay in RespawnRoutineAsync, so changing one means changing the other.
    /// </summary>
    private void OnInvincibleChanged(bool oldVal, bool newVal, bool asServer)
    {
        // These checks let the body run once per change on the owner: it is skipped on a dedicated
        // server, a host keeps only the server pass, and a pure client keeps only the client pass.
        if (base.IsServerOnlyInitialized || !base.IsOwner) return;
        if (base.IsServerStarted && !asServer) return;
        if (!base.IsServerStarted && asServer) return;
        
        //[核心反馈] 触发护盾 UI
        if (newVal && _playerController != null && _playerController.uIManager != null)
        {
            // 强行烧录 3 秒进度条
            _playerController.uIManager.ShowInvincibilityUI(3.0f); 
        }
    }

    private void OnHealthChanged(int oldHealth, int newHealth, bool asServer)
    {
        if (base.IsServerOnlyInitialized || !base.IsOwner) return;
        if (base.IsServerStarted && !asServer) return;
        if (!base.IsServerStarted && asServer) return;
        
        UpdateHealthUI(newHealth);
        if (newHealth < oldHealth) OnTakeDamageLocal?.Invoke();
    }

    private void UpdateHealthUI(int health)
    {
        if (_playerController != null && _playerController.uIManager != null)
            _playerController.uIManager.UpdateHealthDisplay(health);
    }

    [Server]
    public void TakeDamage(int damage, int killerSlotIndex = -1) 
    {
        if (isDead.Value || isInvincible.Value) return;

        // Example: health 30 and damage 45 give -15, which is clamped to 0. The player is then
        // marked dead before Die runs, so any later hit returns early.
        currentHealth.Value -= damage;
        if (currentHealth.Value <= 0) 
        {
            currentHealth.Value = 0;
            isDead.Value = true;
            Die(killerSlotIndex);
        }
    }

    /// <summary>
    /// 死亡处理
    /// </summary>
    [Server]
    private void Die(int killerSlotIndex) 
    {
        // 1. 触发本地死亡事件
        OnDeath?.Invoke();
        
        // 2. 解析受害者槽位
        int victimSlot = GetComponent<PlayerTeamSetup>().assignedSlotIndex.Value;

        // 3. 广播击杀信息进 Killfeed
        RpcBroadcastKill(killerSlotIndex, victimSlot);

        // 4. 启动 UniTask 协程引擎执行重生
        RespawnRoutineAsync(3.0f).Forget();
    }

    /// <summary>
    /// 击杀流水广播
    /// </summary>
    [ObserversRpc]
    private void RpcBroadcastKill(int killerSlot, int victimSlot)
    {
        // Runs on each observing client, and a missing kill feed just skips the entry. A killer
        // slot of -1 is passed through unchanged when TakeDamage was given no killer.
        if (KillFeedManager.Instance != null)
        {
            KillFeedManager.Instance.ShowKill(killerSlot, victimSlot);
        }
    }

    /// <summary>
    /// 【使用 UniTask 实现的重生引擎】
    /// </summary>
    [Server]
    private async UniTaskVoid RespawnRoutineAsync(float delay) 
    {
        // 1. 等待死亡仪式展示时长（对象销毁时中止）
        if (await UniTask.Delay(TimeSpan.FromSeconds(delay), cancellationToken: this.GetCancellationTokenOnDestroy()).SuppressCancellationThrow()) return;
        
        // 2. 复活状态重置与物质初始化
        ResetToSpawnState();
        currentHealth.Value = 100;
        isDead.Value = false;
        // Timeline with a delay of 3: death at 0 s, reset and respawn at 3 s, and hits are
        // accepted again at 6 s. If the object is destroyed during either wait, the routine stops
        // there.
        isInvincible.Value = true; // 进入 3 秒无敌
        
        // 3. 重生无敌保护
        if (!await UniTask.Delay(TimeSpan.FromSeconds(3.0f), cancellationToken: this.GetCancellationTokenOnDestroy()).SuppressCancellationThrow())
            isInvincible.Value = false;
    }

    /// <summary>
    /// Unarms the player and refills only the held weapon: reserve ammo goes back to its starting
    /// amount and the magazine is filled.
    /// </summary>
    [Server]
    private void ResetToSpawnState() 
    {
        if (_playerController != null) {
            _playerController.currentWeaponState.Value = WeaponState.Unarmed;
            _playerController.gunOnhand.Value = false;
        }
        if (_weaponManager != null && _weaponManager.currentWeapon != null) {
            Weapon gun = _weaponManager.currentWeapon;
            gun.totalReserveAmmo.Value = gun.startingReserveAmmo;
            gun.currentAmmo.Value = gun.maxMagazineAmmo;
        }
    }

    private void OnDeathStateChanged(bool oldVal, bool newVal, bool asServer)
    {
        // Ignores callbacks where the value did not change. On a host it fires once as server and
        // once as client; only the server pass is kept there.
        if (oldVal == newVal) return;
        if (base.IsServerStarted && !asServer) return;
        // On death the controller is switched off so the body no longer moves or collides, and the
        // owner hides its weapon and health UI.
        if (newVal) {
            if (_animator != null) {
                // Clearing the opposite trigger first keeps a pending Respawn from firing right
                // after Die; the respawn branch does the same the other way round.
                _animator.ResetTrigger("Respawn");
                _animator.SetTrigger("Die");
            }
            if (_characterController != null) _characterController.enabled = false;
            if (base.IsOwner && _playerController != null && _playerController.uIManager != null) {
                _playerController.uIManager.UpdateWeaponVisibility(false);
                _playerController.uIManager.UpdateHealthVisibility(false);
            }
        } else {
            if (_animator != null) {
                _animator.ResetTrigger("Die");
                _animator.SetTrigger("Respawn");
            }
            // The owner gets its controller back through PerformRespawn, which first moves it to
            // its spawn point; other peers just turn the controller back on.
            if (base.IsOwner) {
                PlayerTeamSetup teamSetup = GetComponent<PlayerTeamSetup>();
                if (teamSetup != null) teamSetup.PerformRespawn();

                if (_playerController != null && _playerController.uIManager != null) {
                    _playerController.uIManager.UpdateHealthVisibility(true);
                }
            } else {
                if (_characterController != null) _characterController.enabled = true;
            }
        }
    }

    private void OnDestroy()
    {
        isDead.OnChange -= OnDeathStateChanged;
    }
}
