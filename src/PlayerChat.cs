/*
 * Handles per-player chat. The owning client polls Enter to open the input field or send its text,
 * and Tab to switch between all and team channels. Sending calls a server RPC that rate-limits the
 * sender, builds the name and team color from the player's slot rather than from client data,
 * escapes the text, and then either broadcasts it or sends it only to same-team connections. Each
 * receiving client appends the line through its scene UIManager, which is found by name and
 * cached.
 */
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
using TMPro;
using UnityEngine;

public class PlayerChat : NetworkBehaviour
{
    private enum ChatChannel { All = 0, Team = 1 }
    private ChatChannel _currentChannel = ChatChannel.All;

    private UIManager _uiManager;

    // 聊天防刷：服务器端当前允许发言的最早时间
    private float _serverNextChatTime = 0f;
    private const float ChatCooldown = 0.5f; // 0.5 秒冷却

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Only the owning client hides the input field and shows the starting channel hint. Copies
        // of other players' objects leave the UI alone.
        if (base.IsOwner)
        {
            UIManager ui = GetLocalUIManager();
            if (ui != null && ui.ChatInputField != null)
            {
                ui.ChatInputField.gameObject.SetActive(false);
                ui.UpdateChannelHint(_currentChannel == ChatChannel.Team);
            }
        }
    }

    private void Update()
    {
        if (!base.IsOwner) return;

        UIManager ui = GetLocalUIManager();
        if (ui == null || ui.ChatInputField == null) return;

        // 按下回车唤醒/发送 (兼容主键盘回车与小键盘回车)
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            // UIManager.HandleChatVisibility polls the same Enter key, so both scripts flip their
            // chat state on the same press.
            if (!ui.ChatInputField.gameObject.activeSelf)
            {
                // 唤醒输入框：同步客户端逻辑，打开光标
                ui.ChatInputField.gameObject.SetActive(true);
                ui.ChatInputField.ActivateInputField();
                CustomNetworkHUD.IsMenuOpen = true;
                UnityEngine.Cursor.lockState = CursorLockMode.None;
                UnityEngine.Cursor.visible = true;
            }
            else
            {
                // 发送消息并关闭输入框：解封光标
                SendChatMessage(ui);
            }
        }

        // 按下 Tab 切换频道
        // 当聊天框被选中时才允许切频道
        if (ui.ChatInputField.isFocused && Input.GetKeyDown(KeyCode.Tab))
        {
            _currentChannel = _currentChannel == ChatChannel.All ? ChatChannel.Team : ChatChannel.All;
            ui.UpdateChannelHint(_currentChannel == ChatChannel.Team);
        }
    }

    private void SendChatMessage(UIManager ui)
    {
        string rawMessage = ui.ChatInputField.text;
        // Blank or whitespace-only text is not sent, but the field is still cleared and closed
        // below.
        if (!string.IsNullOrWhiteSpace(rawMessage))
        {
            bool isTeamChat = _currentChannel == ChatChannel.Team;
            CmdRouteMessage(rawMessage, isTeamChat); // 发起服务器 RPC
        }

        // 发送后清空输入框并失活，还原鼠标状态
        ui.ChatInputField.text = "";
        ui.ChatInputField.gameObject.SetActive(false);
        CustomNetworkHUD.IsMenuOpen = false;
        UnityEngine.Cursor.lockState = CursorLockMode.Locked;
        UnityEngine.Cursor.visible = false;
    }

    // 查找本地 UI 管理器
    private UIManager GetLocalUIManager()
    {
        // Once a UIManager is found it is reused. While none exists, the scene search repeats on
        // every call, including every Update.
        if (_uiManager != null) return _uiManager;

        GameObject uiManagerObj = GameObject.Find("UIManager");
        if (uiManagerObj != null)
        {
            _uiManager = uiManagerObj.GetComponent<UIManager>();
        }
        return _uiManager;
    }

    // 向服务器发起聊天请求
    [ServerRpc]
    private void CmdRouteMessage(string rawMessage, bool isTeamChat, NetworkConnection conn = null)
    {
        // 1. 严格服务器端冷却校验 (防刷屏 / 防外挂发包)
        if (Time.time < _serverNextChatTime)
        {
            // 服务器冷却中，此包请求被服务器静默丢弃（拦截刷屏）
            return;
        }
        // The cooldown is kept per player object on the server. A message at 10.0 s sets the next
        // allowed time to 10.5 s, so a message at 10.3 s is dropped with no reply.
        _serverNextChatTime = Time.time + ChatCooldown;

        // 2. 阵营与玩家标识解析（绝不信任客户端发来的名字）
        bool isBlueTeam = true;
        string playerName = "Player_Unknown";

        PlayerTeamSetup teamSetup = GetComponent<PlayerTeamSetup>();
        if (teamSetup != null)
        {
            // Slots below 5 are blue, and the display id restarts at 1 for each team, so slot 6
            // becomes Player_2 on red. Without PlayerTeamSetup, the sender stays blue and unknown.
            int slot = teamSetup.assignedSlotIndex.Value;
            isBlueTeam = slot < 5;
            int displayId = isBlueTeam ? (slot + 1) : (slot - 4);
            playerName = $"Player_{displayId}"; // 服务器端锁死玩家姓名，防伪造！
        }

        string color = isBlueTeam ? "#2A52BE" : "#B22222";
        string channelTag = isTeamChat ? "<color=#00FF00>[队伍内]</color>" : "<color=#FFD700>[所有人]</color>";
        string formattedMsg = $"{channelTag} <color={color}>[{playerName}]</color>: {EscapeRichText(rawMessage)}";

        // 3. 广播分发
        if (!isTeamChat)
        {
            // 全体频道：直接发送给所有观察者
            RpcBroadcastMessage(formattedMsg);
        }
        else
        {
            // 队伍频道：遍历全服在线玩家，只下发到对应阵营的客户端
            foreach (NetworkConnection cliConn in base.ServerManager.Clients.Values)
            {
                // Connections without a first object are skipped. A connection whose object lacks
                // team data gets the message only when it is the sender, whose connection FishNet
                // passes in as conn.
                if (cliConn.FirstObject == null) continue;
                PlayerTeamSetup playerTeam = cliConn.FirstObject.GetComponent<PlayerTeamSetup>();
                if (playerTeam != null)
                {
                    bool pIsBlue = playerTeam.assignedSlotIndex.Value < 5;
                    if (isBlueTeam == pIsBlue)
                    {
                        TargetReceiveTeamMessage(cliConn, formattedMsg);
                    }
                }
                else if (cliConn == conn) // 兜底：万一此玩家无队伍数据，也发回给自己
                {
                    TargetReceiveTeamMessage(cliConn, formattedMsg);
                }
            }
        }
    }

    // 将玩家输入中的 '<' 作为纯文本显示，使其不会被 TMP 解析为富文本标签
    private static string EscapeRichText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Each '<' is wrapped in noparse, so "<b>hi" becomes "<noparse><</noparse>b>hi" and shows
        // literally. Null or empty input yields an empty string.
        return text.Replace("<", "<noparse><</noparse>");
    }

    // 服务器下发包广播（[ObserversRpc]的客户端执行部分）
    [ObserversRpc]
    private void RpcBroadcastMessage(string formattedMsg)
    {
        // Runs on every observing client, and each one uses its own local UIManager.
        UIManager ui = GetLocalUIManager();
        if (ui != null)
        {
            ui.AddChatMessage(formattedMsg);
        }
    }

    // 服务器下发定向包（[TargetRpc]的客户端执行部分）
    [TargetRpc]
    private void TargetReceiveTeamMessage(NetworkConnection conn, string formattedMsg)
    {
        // Runs only on the client of the connection passed in, which is the recipient chosen by
        // the team loop.
        UIManager ui = GetLocalUIManager();
        if (ui != null)
        {
            ui.AddChatMessage(formattedMsg);
        }
    }
}
