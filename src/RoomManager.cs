/*
 * Runs a networked 10-seat lobby on the server. Seats and their states live in synced lists, and
 * every client reads them. Clients request seat moves, ready toggles, match start and joining a
 * match in progress through ownership-free ServerRpcs. Each request checks that the seat name
 * matches the caller's connection, "Player_" followed by the ClientId. Server disconnect events
 * free the departing player's seat and reset the started flag once the lobby is empty.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;

public class RoomManager : NetworkBehaviour
{
    /// <summary>
    /// Both lists hold 10 parallel entries per seat. States are 0 empty, 1 seated, 2 ready, 3 in
    /// game. Seats 0 to 4 form the blue side and seats 5 to 9 the red side.
    /// </summary>
    public readonly SyncList<string> playerSlots = new SyncList<string>();
    public readonly SyncList<int> playerStates = new SyncList<int>();
    public readonly SyncVar<bool> isGameStarted = new SyncVar<bool>(false);

    public override void OnStartServer()
    {
        base.OnStartServer();
        // 服务端初始化时清空旧数据
        playerSlots.Clear();
        playerStates.Clear();
        // Every seat index is filled here, so later code can index 0 to 9 without bounds checks.
        for (int i = 0; i < 10; i++) { playerSlots.Add(""); playerStates.Add(0); }
        
        // 监听服务器的断开事件
        FishNet.InstanceFinder.ServerManager.OnRemoteConnectionState += HandleRemoteConnectionState;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // 确保 ServerManager 存在再取消订阅
        if (FishNet.InstanceFinder.ServerManager != null)
        {
            FishNet.InstanceFinder.ServerManager.OnRemoteConnectionState -= HandleRemoteConnectionState;
        }
    }

    // 监听客户端断开，自动释放座位
    private void HandleRemoteConnectionState(NetworkConnection conn, RemoteConnectionStateArgs args)
    {
        if (args.ConnectionState == FishNet.Transporting.RemoteConnectionState.Stopped)
        {
            // 玩家退出了，释放他占用的座位
            string playerName = $"Player_{conn.ClientId}";
            // Counts the seats still occupied after the leaver is removed.
            int activeCount = 0;
            
            for (int i = 0; i < 10; i++)
            {
                if (playerSlots[i] == playerName)
                {
                    playerSlots[i] = "";
                    playerStates[i] = 0;
                }

                // 顺便清算下当前大厅还剩几个人
                if (!string.IsNullOrEmpty(playerSlots[i])) activeCount++;
            }

            // 【重要】如果是最后一个人也跑了 (activeCount == 0)，而此时房间标记还是"开打中"
            // 那么这个房间会变成"幽灵坟场"，下一个玩家进来死活点不了准备！
            // 所以必须把它解冻！
            if (activeCount == 0 && isGameStarted.Value)
            {
                isGameStarted.Value = false; // 房间解冻，恢复待机
            }
        }
    }

    // ==================== 所有的 RPC 请求 ====================

    // 座位名必须与发起者的连接对应
    private static bool IsCallerName(string playerName, NetworkConnection conn)
    {
        return conn != null && playerName == $"Player_{conn.ClientId}";
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdJoinSlot(int index, string playerName, FishNet.Connection.NetworkConnection conn = null)
    {
        if (!IsCallerName(playerName, conn)) return;
        // The target seat must be in range and empty. The caller's old seat, if any, is then
        // cleared, so the move never leaves them holding two seats.
        if (index >= 0 && index < 10 && string.IsNullOrEmpty(playerSlots[index]))
        {
            for (int i = 0; i < 10; i++) 
            { 
                if (playerSlots[i] == playerName) 
                { 
                    playerSlots[i] = ""; 
                    playerStates[i] = 0; 
                } 
            }
            playerSlots[index] = playerName; playerStates[index] = 1;
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdToggleReady(string playerName, FishNet.Connection.NetworkConnection conn = null)
    {
        if (isGameStarted.Value) return;
        if (!IsCallerName(playerName, conn)) return;
        // Flips the caller's first matching seat: state 1 becomes 2, and any other state becomes
        // 1.
        for (int i = 0; i < 10; i++) { if (playerSlots[i] == playerName) { playerStates[i] = (playerStates[i] == 1) ? 2 : 1; break; } }
    }

    // 使用服务器自带的 conn 来定位发起者
    [ServerRpc(RequireOwnership = false)]
    public void CmdStartGame(FishNet.Connection.NetworkConnection conn = null)
    {
        if (isGameStarted.Value) return;

        string playerName = $"Player_{conn.ClientId}";
        int mySlotIndex = -1;
        for (int i = 0; i < 10; i++) 
            if (playerSlots[i] == playerName) mySlotIndex = i;
        
        // Only a player who is seated and ready (state 2) may start the match.
        if (mySlotIndex == -1 || playerStates[mySlotIndex] != 2) return;

        bool hasBlueReady = false, hasRedReady = false;
        for (int i = 0; i < 10; i++)
        {
            if (playerStates[i] == 2)
            {
                // Needs at least one ready seat on each side. For example, ready seats 2 and 7
                // allow a start, while ready seats 2 and 4 do not.
                if (i < 5) hasBlueReady = true;
                else hasRedReady = true;
            }
        }

        if (hasBlueReady && hasRedReady)
        {
            isGameStarted.Value = true; 
            foreach (var c in base.ServerManager.Clients.Values)
            {
                string pName = $"Player_{c.ClientId}";
                for (int i = 0; i < 10; i++)
                {
                    // Only seats that are ready and belong to a currently connected client move to
                    // state 3 and receive the enter-game call. Players who are seated but not
                    // ready stay at state 1.
                    if (playerSlots[i] == pName && playerStates[i] == 2) 
                    {
                        playerStates[i] = 3; // 💡 3 代表进入 Gaming
                        TargetEnterGame(c);  // 只通知已准备的玩家
                    }
                }
            }
        }
    }

    // 💡 中途加入也需要定位发起者
    [ServerRpc(RequireOwnership = false)]
    public void CmdJoinInProgress(string playerName, FishNet.Connection.NetworkConnection conn = null)
    {
        if (!IsCallerName(playerName, conn)) return;
        // Unlike CmdStartGame, there is no started check here. A caller without a seat is ignored.
        for (int i = 0; i < 10; i++)
        {
            if (playerSlots[i] == playerName) 
            { 
                playerStates[i] = 3; 
                TargetEnterGame(conn); // 专门发给刚刚进来的这个新手
                break; 
            }
        }
    }

    [TargetRpc]
    private void TargetEnterGame(NetworkConnection conn)
    {
        // Runs on the targeted client and switches its lobby UI straight into battle, if that UI
        // exists in the scene.
        LobbyUI ui = FindObjectOfType<LobbyUI>();
        if (ui != null) ui.EnterBattleDirectly();
    }
}
