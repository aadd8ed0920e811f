/*
 * Draws a ten-seat lobby from RoomManager's synced seat names, seat states and started flag, and
 * turns button clicks into RoomManager commands. Update polls the scene until a RoomManager
 * exists, then subscribes to its three synced values. Each change reruns RefreshUI, which rewrites
 * every seat label and gathers the flags that UpdateControlButtons uses to set the buttons.
 * OnDestroy removes those subscriptions. The local player is found by the string "Player_" plus
 * the client id, and the click handlers send that same string.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet;
using FishNet.Object.Synchronizing;
using Cysharp.Threading.Tasks;

// 定义挂载到大厅 Canvas 组件上的用户界面脚本
public class LobbyUI : MonoBehaviour
{
    /// <summary>
    /// Seats 0-4 go to blueNames and seats 5-9 go to redNames[i - 5], so each array needs at least
    /// five entries.
    /// </summary>
    [Header("UI 板凳名单引用 (各5个座位)")]
    public TextMeshProUGUI[] blueNames;
    public TextMeshProUGUI[] redNames;

    [Header("战术控制按钮")]
    public Button readyButton;
    public TextMeshProUGUI readyButtonText;
    public Button startGameButton;
    public TextMeshProUGUI startGameButtonText;

    // 房间核心服务器脚本引用
    private RoomManager _roomManager;

    // 安全回调：列表数据同步变更（调用状态检查）
    private void OnPlayerSlotsChanged(SyncListOperation op, int index, string oldVal, string newVal, bool asServer) => RefreshUI();
    private void OnPlayerStatesChanged(SyncListOperation op, int index, int oldVal, int newVal, bool asServer) => RefreshUI();
    private void OnGameStartedChanged(bool oldVal, bool newVal, bool asServer) => RefreshUI();

    /// <summary>
    /// Unsubscribing stops the synced collections from calling back into this destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (_roomManager != null)
        {
            _roomManager.playerSlots.OnChange -= OnPlayerSlotsChanged;
            _roomManager.playerStates.OnChange -= OnPlayerStatesChanged;
            _roomManager.isGameStarted.OnChange -= OnGameStartedChanged;
        }
    }

    private void Update()
    {
        // 动态追踪场景内的 RoomManager 单例引用
        if (_roomManager == null)
        {
            // The scene search repeats every frame until a RoomManager is found. If that object is
            // later destroyed, Unity's null comparison makes this branch search and subscribe
            // again.
            _roomManager = FindObjectOfType<RoomManager>();
            if (_roomManager != null)
            {
                _roomManager.playerSlots.OnChange += OnPlayerSlotsChanged;
                _roomManager.playerStates.OnChange += OnPlayerStatesChanged;
                _roomManager.isGameStarted.OnChange += OnGameStartedChanged;
                // Draws the state that already existed before the handlers were attached.
                RefreshUI(); // 初始刷新
            }
        }
    }

    // 核心战术刷新逻辑
    private void RefreshUI()
    {
        // With no local connection there is no client id to match seats against, so nothing is
        // drawn.
        if (_roomManager == null || InstanceFinder.ClientManager.Connection == null) return;

        string myPlayerIdStr = $"Player_{InstanceFinder.ClientManager.Connection.ClientId}";
        bool anyBlueHuman = false;
        bool anyRedHuman = false;
        bool blueReadyCondition = false;
        bool redReadyCondition = false;

        bool iHaveSlotInLobby = false;
        int myCurrentState = 0;
        bool started = _roomManager.isGameStarted.Value;

        // Both synced lists must hold at least ten entries, or the indexing below throws.
        for (int i = 0; i < 10; i++)
        {
            string nameInSlot = _roomManager.playerSlots[i];
            int stateInSlot = _roomManager.playerStates[i];
            bool isEmpty = string.IsNullOrEmpty(nameInSlot);

            string teamColorHex = i < 5 ? "#2A52BE" : "#B22222";
            string teamLabel = i < 5 ? "蓝队" : "红队";
            // Seat numbers restart on the red side: for example, i = 7 gives red seat "03".
            string seatPos = i < 5 ? (i + 1).ToString("00") : (i - 4).ToString("00");

            string statusText = "";
            if (!isEmpty)
            {
                if (i < 5) anyBlueHuman = true;
                else anyRedHuman = true;

                if (stateInSlot == 1) statusText = " <color=yellow>[待命]</color>";
                else if (stateInSlot == 2) statusText = " <color=#00FF00>[就绪]</color>";
                else if (stateInSlot == 3) statusText = " <color=#FF4500>[游戏中]</color>";

                // A team counts as ready when any one of its seats is in state 2, not when every
                // seat is.
                if (i < 5 && stateInSlot == 2) blueReadyCondition = true;
                if (i >= 5 && stateInSlot == 2) redReadyCondition = true;

                // Seats are matched to the local player by exact string comparison with the id
                // built above.
                if (nameInSlot == myPlayerIdStr)
                {
                    myCurrentState = stateInSlot;
                    iHaveSlotInLobby = true;
                }
            }

            string finalSlotText;
            if (isEmpty)
            {
                finalSlotText = "<color=#FFFFFF80>待加入...</color>";
            }
            else
            {
                if (nameInSlot == myPlayerIdStr)
                    finalSlotText = $"<color=#FFFFFF>*</color><color={teamColorHex}>{teamLabel}{seatPos}</color> <size=80%>(我)</size>{statusText}";
                else
                    finalSlotText = $"<color={teamColorHex}>{teamLabel}{seatPos}</color>{statusText}";
            }

            if (i < 5)
            {
                // Unity's bool conversion skips labels that are unassigned or destroyed.
                if (blueNames[i]) blueNames[i].text = finalSlotText;
            }
            else
            {
                if (redNames[i - 5]) redNames[i - 5].text = finalSlotText;
            }
        }

        UpdateControlButtons(started, iHaveSlotInLobby, myCurrentState, blueReadyCondition, redReadyCondition, anyBlueHuman, anyRedHuman);
    }

    private void UpdateControlButtons(bool started, bool iHaveSlot, int myState, bool blueReady, bool redReady, bool anyBlue, bool anyRed)
    {
        if (readyButton != null)
        {
            // After the game starts, the ready button is hidden. Before that, only a seated player
            // can press it, and it reads as a cancel while their state is 2.
            readyButton.gameObject.SetActive(!started);
            readyButtonText.text = myState == 2 ? "取消准备" : "准备就绪";
            readyButton.interactable = iHaveSlot;
        }

        if (startGameButton != null)
        {
            if (started)
            {
                startGameButtonText.text = "进入战场";
                // For joining a game already in progress, the player needs a seat, must not
                // already be in state 3, and both teams must have at least one occupied seat.
                startGameButton.interactable = iHaveSlot && myState != 3 && anyBlue && anyRed;
            }
            else
            {
                startGameButtonText.text = "开始游戏";
                // Before the start, the button needs a ready seat on each team, and the local
                // player must be ready too.
                startGameButton.interactable = blueReady && redReady && (myState == 2);
            }
        }
    }

    public void OnClickSelectSlot(int index)
    {
        if (_roomManager == null) return;

        // Nothing changes locally here; the labels update only when the server changes the synced
        // lists.
        _roomManager.CmdJoinSlot(index, $"Player_{InstanceFinder.ClientManager.Connection.ClientId}");
    }

    public void OnClickReady()
    {
        if (_roomManager == null) return;

        _roomManager.CmdToggleReady($"Player_{InstanceFinder.ClientManager.Connection.ClientId}");
    }

    public void OnClickStartOrJoin()
    {
        if (_roomManager == null) return;

        if (_roomManager.isGameStarted.Value)
        {
            _roomManager.CmdJoinInProgress($"Player_{InstanceFinder.ClientManager.Connection.ClientId}", null);
            return;
        }

        _roomManager.CmdStartGame(null);
    }

    public void OnClickExitLobby()
    {
        // On a host, the server is stopped as well as the client.
        if (InstanceFinder.IsServerStarted)
        {
            InstanceFinder.ServerManager.StopConnection(true);
        }

        if (InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.StopConnection();
        }

        // Hides the lobby and frees the cursor so the menu can be used.
        gameObject.SetActive(false);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public void EnterBattleDirectly()
    {
        gameObject.SetActive(false);
        // Locks and hides the cursor for gameplay before the map load starts.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        MyNetworkManager networkManager = FindObjectOfType<MyNetworkManager>();
        if (networkManager != null)
        {
            // The load runs as a fire-and-forget UniTask, so any exception is not returned to this
            // method.
            networkManager.EnterBattlefield(networkManager.defaultMapAddress).Forget();
        }
    }
}
