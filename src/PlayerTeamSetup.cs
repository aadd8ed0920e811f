/*
 * Gives each player a spawn slot and moves the owner's character to that slot's spawn point. At
 * start the server picks the slot once from the room's slot names. The synced index then reaches
 * the owner, whose change callback teleports it, and PerformRespawn repeats the same teleport
 * after each respawn.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using Cysharp.Threading.Tasks; // 引入 UniTask

public class PlayerTeamSetup : NetworkBehaviour
{
    /// <summary>
    /// Slots 0 to 4 are blue and 5 to 9 are red; -1 means no slot, and then no teleport is started.
    /// </summary>
    public readonly SyncVar<int> assignedSlotIndex = new SyncVar<int>(-1);

    public override void Awake()
    {
        assignedSlotIndex.OnChange += OnSlotIndexChanged;
    }

    private void OnDestroy()
    {
        assignedSlotIndex.OnChange -= OnSlotIndexChanged;
    }

    private void OnSlotIndexChanged(int oldVal, int newVal, bool asServer) 
    {
        if (newVal != -1 && base.IsOwner) 
        {
            // 调用异步传送方法
            ExecutePhysicalTeleport(newVal).Forget();
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        AssignSlotFromServer();
    }

    [Server]
    private void AssignSlotFromServer()
    {
        RoomManager roomManager = FindObjectOfType<RoomManager>();
        if (roomManager == null) return; 

        // Matches this connection's name against the first ten room slots; the first match wins,
        // and if nothing matches the index stays -1.
        string targetRoleName = $"Player_{base.OwnerId}"; 
        for (int i = 0; i < 10; i++)
        {
            if (roomManager.playerSlots[i] == targetRoleName) 
            {
                assignedSlotIndex.Value = i;
                return; 
            }
        }
    }

    /// <summary>
    /// [复活时的重定位方法]
    /// </summary>
    public void PerformRespawn() 
    {
        if (assignedSlotIndex.Value != -1) ExecutePhysicalTeleport(assignedSlotIndex.Value).Forget();
    }

    /// <summary>
    /// [坐标空投引擎]：使用 UniTask 抹平微小物理差
    /// </summary>
    private async UniTaskVoid ExecutePhysicalTeleport(int slotIndex) 
    {
        // 1. 异步获取本地 MapManager 的坐标表
        MapManager map = FindObjectOfType<MapManager>();
        // Polls every frame until a MapManager exists, or until this player is destroyed.
        while (map == null) {
            map = FindObjectOfType<MapManager>();
            await UniTask.Yield(this.GetCancellationTokenOnDestroy());
        }

        // Example: slot 7 is red, so it maps to redSpawns[2].
        Transform targetPoint = (slotIndex < 5) ? map.blueSpawns[slotIndex] : map.redSpawns[slotIndex - 5];
        if (targetPoint == null) return;

        // 2. 暂时设置 CC 为不可用
        CharacterController cc = GetComponent<CharacterController>();
        // The controller stays disabled while the transform is written directly, and it is
        // re-enabled only after the second frame's write.
        if (cc != null) cc.enabled = false;

        // 3. 【核心物理逻辑】：连续 2 帧写入坐标
        for (int i = 0; i < 2; i++) 
        {
            transform.position = targetPoint.position;
            transform.rotation = targetPoint.rotation;
            
            // 等待下一帧（玩家被销毁则中止）
            await UniTask.Yield(this.GetCancellationTokenOnDestroy()); 
        }

        // 4. 动作完成，恢复物理检测
        if (cc != null) cc.enabled = true;

        // 5. 通知网络同步当前物理状态
        var netTransform = GetComponent<FishNet.Component.Transforming.NetworkTransform>();
        // Marks the jump as a teleport for the network transform once the final position is in
        // place.
        if (netTransform != null) netTransform.Teleport();
        
        Debug.Log($"[坐标校准完成] 玩家 {base.OwnerId} 已空投至基地阵列 {slotIndex}");
    }
}
