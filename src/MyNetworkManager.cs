/*
 * Boots FishNet networking in a Unity scene. On start it loads the networked prefab addresses from
 * Addressables, registers them with FishNet and installs the server's spawn handler, then sets
 * _isNetworkReady. That flag gates both the server's RoomManager spawn and any StartMatch call. It
 * also subscribes to client and server connection events, and on a headless build it starts a
 * server on a port read from the command line. A successful client connection leads through the
 * loading screen into the lobby, while a stop either shows an error or tears down local instances.
 * EnterBattlefield loads the map and battle UI before asking the server, by broadcast, to spawn
 * this client's Player.
 */
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine.AddressableAssets;
using TMPro;

// ==========================================
// 1. 核心网络调度总机
// ==========================================
public class MyNetworkManager : MonoBehaviour
{
    /// <summary>
    /// PreRegisterPrefabs loads and registers these addresses for both server and client before the
    /// ready flag is set; Spawn and the RoomManager spawn draw on them.
    /// </summary>
    [Header("网络资源资产清单")]
    private List<string> networkedPrefabs = new List<string>() { "Player", "RoomManager" }; 
    
    [Header("场景与 UI 资源地址 (Addressables)")]
    public string uiAddress = "UIManager"; 
    public string defaultMapAddress = "Map"; // 默认战区地形地址

    /// <summary>
    /// These hold objects created by Addressables.InstantiateAsync in EnterBattlefield, kept so
    /// ExecuteLocalTeardown can release them through Addressables.
    /// </summary>
    private GameObject _currentMapInstance; 
    private GameObject _currentUIInstance;  

    [Header("UI 面板管线引用")]
    public LoadingScreenUI loadingScreen; 
    public GameObject lobbyUIPanel;       
    public GameObject errorPopupPanel;    
    public TextMeshProUGUI errorMsgText;  

    /// <summary>
    /// True only from StartMatch until the first Started or Stopped client event, so a Stopped
    /// event can be told apart as a failed attempt (error popup) or a drop after success
    /// (teardown).
    /// </summary>
    private bool _isConnectingAttempt = false;
    /// <summary>
    /// Set once, at the end of InitializeBaseSystems; both HandleServerConnectionState and
    /// StartMatch poll it with WaitUntil so neither spawns nor connects before registration ends.
    /// </summary>
    private bool _isNetworkReady = false;

    void Start()
    {
        // Not awaited, so the subscriptions and headless server start below can run before
        // registration finishes; the ready flag covers that gap.
        InitializeBaseSystems().Forget(); 

        if (InstanceFinder.ClientManager != null)
            InstanceFinder.ClientManager.OnClientConnectionState += HandleConnectionStateChanged;

        if (InstanceFinder.ServerManager != null)
            InstanceFinder.ServerManager.OnServerConnectionState += HandleServerConnectionState;

        if (lobbyUIPanel != null) lobbyUIPanel.SetActive(false);

        // 专用服务器端开局引流
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null &&
            !InstanceFinder.ServerManager.Started)
        {
            // 解析 K8s 传入的动态端口，兜底 7777
            ushort targetPort = 7777;
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Every argument is scanned, so if "-port" repeats the last valid value wins. For
                // example "-port 9000" gives 9000, while "-port 70000", "-port abc" or a trailing
                // "-port" all fail the bounds or ushort parse and leave 7777.
                if (args[i] == "-port" && i + 1 < args.Length && ushort.TryParse(args[i + 1], out ushort p))
                {
                    targetPort = p;
                }
            }

            // The port has to be on the transport before StartConnection binds it.
            InstanceFinder.TransportManager.Transport.SetPort(targetPort);
            // 强制启动监听，无需等任何事件触发
            InstanceFinder.ServerManager.StartConnection();
        }
    }

    /// <summary>
    /// Runs on every server state change; only Started leads to spawning RoomManager, with no
    /// owning connection, once prefabs are registered.
    /// </summary>
    private async void HandleServerConnectionState(ServerConnectionStateArgs args)
    {
        // 当服务器真正进入 "监听中" 状态时，确认底噪组件已就绪
        if (args.ConnectionState == LocalConnectionState.Started)
        {
            // 门卫：如果预加载系统没做完，在这耐心等着
            await UniTask.WaitUntil(() => _isNetworkReady);
        
            NetworkSpawnTool.Spawn("RoomManager", null).Forget();
        }
    }

    /// <summary>
    /// Prefabs are registered before the broadcast handler is installed, and the flag is set last
    /// so anything waiting on it sees both steps done.
    /// </summary>
    private async UniTaskVoid InitializeBaseSystems()
    {
        await NetworkSpawnTool.PreRegisterPrefabs(networkedPrefabs);
        NetworkSpawnTool.InitializeServerCallbacks();
        _isNetworkReady = true; // <--- 亮起绿灯
    }

    public async UniTaskVoid StartMatch(bool isHost, string ip = "localhost", string mapToLoad = "")
    {
        // 等待地形注册名单彻底登记完毕，确保场景解析正常
        await UniTask.WaitUntil(() => _isNetworkReady);
        
        // --- 添加 loadingScreen 判空 ---
        if (loadingScreen != null)
        {
            loadingScreen.gameObject.SetActive(true);
            loadingScreen.UpdateProgress(0.5f, "正在建立服务器连接...");
        }
        _isConnectingAttempt = true;

        // A host starts the server and then a local client on "localhost". That client's Started
        // event drives the lobby transition exactly as for a remote join.
        if (isHost)
        {
            InstanceFinder.ServerManager.StartConnection();
            InstanceFinder.ClientManager.StartConnection("localhost"); 
        }
        else
        {
            InstanceFinder.ClientManager.StartConnection(ip); 
        }
    }

    private void HandleConnectionStateChanged(ClientConnectionStateArgs args)
    {
        if (args.ConnectionState == LocalConnectionState.Started)
        {
            // Clearing the flag here means any later Stopped event counts as a disconnect and
            // takes the teardown branch, not the error branch.
            _isConnectingAttempt = false; 
            TransitionToLobbyAsync().Forget();
        }
        else if (args.ConnectionState == LocalConnectionState.Stopped)
        {
            if (_isConnectingAttempt)
            {
                _isConnectingAttempt = false;
                DevLog.Error("无法建立连接：服务器未开启或网络超时。");
                ShowConnectionError("连接超时！服务器未响应，请检查网络或房主是否建房。");
            }
            else 
            {
                ExecuteLocalTeardown(); 
            }
        }
    }

    /// <summary>
    /// Progress goes 0.5 (StartMatch), then 0.85, then 1.0. The wait on fillAmount &gt;= 0.99 keeps
    /// the screen up until the bar is visibly full, and is skipped if there is no fill image. The
    /// lobby panel still opens when there is no loading screen.
    /// </summary>
    private async UniTaskVoid TransitionToLobbyAsync()
    {
        // --- 添加 loadingScreen 判空 ---
        if (loadingScreen != null)
        {
            loadingScreen.UpdateProgress(0.85f, "正在验证身份并同步战区数据...");
            await UniTask.Delay(System.TimeSpan.FromSeconds(0.5f)); 
            
            loadingScreen.UpdateProgress(1.0f, "连接成功，正在初始化大厅...");
            
            if (loadingScreen.progressBarFill != null)
            {
                await UniTask.WaitUntil(() => loadingScreen.progressBarFill.fillAmount >= 0.99f);
            }

            await UniTask.Delay(System.TimeSpan.FromSeconds(0.2f));
            loadingScreen.gameObject.SetActive(false);
        }

        BGMController localBGM = Object.FindFirstObjectByType<BGMController>();
        if (localBGM != null)
        {
            localBGM.PlayBGM(false); 
        }

        if (lobbyUIPanel != null) lobbyUIPanel.SetActive(true);
    }

    /// <summary>
    /// The cursor is unlocked and shown so the popup can be clicked even if gameplay had locked it.
    /// </summary>
    private void ShowConnectionError(string message)
    {
        if (errorPopupPanel != null)
        {
            errorPopupPanel.SetActive(true);
            if (errorMsgText != null) errorMsgText.text = message;
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// The error branch did not tear down on its own, so dismissing the popup is what resets local
    /// state and returns to the main panel.
    /// </summary>
    public void OnClickAcknowledgeError()
    {
        if (errorPopupPanel != null) errorPopupPanel.SetActive(false);
        ExecuteLocalTeardown(); 
    }

    /// <summary>
    /// Resets state shared with the HUD and gameplay: it releases the map and battle UI, unlocks
    /// the cursor, clears CustomNetworkHUD.IsMenuOpen and puts timeScale back to 1. It then calls
    /// BackToMainPanel on a CustomNetworkHUD on this same GameObject, if one is attached.
    /// </summary>
    private void ExecuteLocalTeardown()
    {
        if (_currentMapInstance != null) Addressables.ReleaseInstance(_currentMapInstance);
        if (_currentUIInstance != null) Addressables.ReleaseInstance(_currentUIInstance);

        _currentMapInstance = null;
        _currentUIInstance = null;

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        CustomNetworkHUD.IsMenuOpen = false; 
        Time.timeScale = 1f; 

        if (lobbyUIPanel != null) lobbyUIPanel.SetActive(false);
        
        CustomNetworkHUD hud = GetComponent<CustomNetworkHUD>();
        if (hud != null) hud.BackToMainPanel();          
    }

    public async UniTaskVoid EnterBattlefield(string mapToLoad)
    {
        // 1. 切断 Lobby 广播
        BGMController localBGM = Object.FindFirstObjectByType<BGMController>();
        if (localBGM != null)
        {
            localBGM.StopBGM(); 
        }

        // Taken before any loading, so the minimum display time covers the whole load. For
        // example, a 0.3 s load waits 0.7 s more, and a 1.4 s load adds no wait.
        float loadStartTime = Time.time;

        if (string.IsNullOrEmpty(mapToLoad)) 
        {
            mapToLoad = defaultMapAddress;
        }

        if (loadingScreen != null)
        {
            loadingScreen.gameObject.SetActive(true);
            loadingScreen.UpdateProgress(0.1f, "正在部署战区地形..."); 
        }

        // The map and UI are awaited one after the other, so the UI is only created once the map
        // exists.
        _currentMapInstance = await Addressables.InstantiateAsync(mapToLoad).ToUniTask();

        if (loadingScreen != null)
        {
            loadingScreen.UpdateProgress(0.8f, "正在激活战斗 HUD..."); 
        }
        _currentUIInstance = await Addressables.InstantiateAsync(uiAddress).ToUniTask(); 
        // InstantiateAsync names the copy with a "(Clone)" suffix; this sets a fixed name whatever
        // uiAddress holds.
        _currentUIInstance.name = "UIManager"; 

        if (loadingScreen != null)
        {
            loadingScreen.UpdateProgress(1.0f, "部署完成，准备空降！");
            
            // 无论玩家是第几次进来，强制让加载界面最少在屏幕上留 1 秒
            float elapsedTime = Time.time - loadStartTime;
            float minimumDisplayTime = 1f;
            
            if (elapsedTime < minimumDisplayTime)
            {
                // 剩余需要强制等待的时间 = 总时间 - 已经过去的时间
                await UniTask.Delay(System.TimeSpan.FromSeconds(minimumDisplayTime - elapsedTime)); 
            }
            
            // 滚动条平滑充满动画拦截
            if (loadingScreen.progressBarFill != null)
            {
                await UniTask.WaitUntil(() => loadingScreen.progressBarFill.fillAmount >= 0.99f);
            }

            await UniTask.Delay(System.TimeSpan.FromSeconds(0.2f)); 
            loadingScreen.gameObject.SetActive(false);
        }

        // The Player request goes out only after the map, UI and loading screen steps have all
        // completed, one player-loop step later.
        await UniTask.Yield();
        // 只有资源全部加载完毕，才向服务器正式申请生成飞机！
        NetworkSpawnTool.ClientRequestSpawn("Player");
    }
}

// ==========================================
// 2. 全地图单机降级算力执行层 (NetworkSpawnTool)
// ==========================================
public static class NetworkSpawnTool
{
    /// <summary>
    /// This is the only payload of the spawn broadcast. The server handler accepts just the
    /// "Player" address and ignores anything else.
    /// </summary>
    public struct SpawnRequestMsg : FishNet.Broadcast.IBroadcast
    {
        public string address;
    }

    /// <summary>
    /// Loads run one address at a time. A prefab without a NetworkObject is logged and skipped, and
    /// a null load is skipped silently, so the remaining addresses still register.
    /// </summary>
    public static async UniTask PreRegisterPrefabs(List<string> addresses)
    {
        foreach (string address in addresses)
        {
            GameObject prefab = await Addressables.LoadAssetAsync<GameObject>(address);
            if (prefab != null)
            {
                NetworkObject nob = prefab.GetComponent<NetworkObject>();
                if (nob != null)
                {
                    InstanceFinder.NetworkManager.SpawnablePrefabs.AddObject(nob, asServer: true, asClient: true);
                }
                else
                {
                    DevLog.Error($"[注册失败] {address} 身上没有挂载 NetworkObject 组件！");
                }
            }
        }
    }

    /// <summary>
    /// The handler must be in place before any client sends a spawn request; it is registered only
    /// when a ServerManager exists.
    /// </summary>
    public static void InitializeServerCallbacks()
    {
        if (InstanceFinder.ServerManager != null)
            InstanceFinder.ServerManager.RegisterBroadcast<SpawnRequestMsg>(OnReceiveSpawnRequest);
    }

    // 正在为其生成 Player 的连接，生成完成前的重复申请一律不理
    private static readonly HashSet<int> _playerSpawnsPending = new HashSet<int>();

    /// <summary>
    /// There are three guards: the address must be "Player", the connection must own no object yet,
    /// and HashSet.Add must succeed. For example, if two requests from client 3 arrive while the
    /// first Spawn is still loading, the second finds the id already pending and is dropped. The id
    /// is removed once Spawn returns.
    /// </summary>
    private static async void OnReceiveSpawnRequest(NetworkConnection conn, SpawnRequestMsg msg, Channel channel)
    {
        // 客户端只能申请自己的 Player，且每个连接只拥有一个
        if (msg.address != "Player" || conn.FirstObject != null || !_playerSpawnsPending.Add(conn.ClientId)) return;
        await Spawn(msg.address, conn);
        _playerSpawnsPending.Remove(conn.ClientId);
    }

    /// <summary>
    /// Requests are sent only when the client has started; otherwise they are logged and dropped,
    /// with no retry.
    /// </summary>
    public static void ClientRequestSpawn(string address)
    {
        if (InstanceFinder.ClientManager != null && InstanceFinder.ClientManager.Started)
        {
            SpawnRequestMsg msg = new SpawnRequestMsg { address = address };
            InstanceFinder.ClientManager.Broadcast(msg);
        }
        else
        {
            DevLog.Error("客户端未连接，无法发送生成申请！");
        }
    }

    // 增加 NetworkObject 判空保护机制
    public static async UniTask<GameObject> Spawn(string address, NetworkConnection owner, Transform parent = null)
    {
        // Every spawn starts at world position (0, 1, 0) with no rotation, before any parenting.
        GameObject obj = await Addressables.InstantiateAsync(address,
            new Vector3(0.0f, 1f, 0.0f),
            Quaternion.identity).ToUniTask();
        
        // 1. 兜底检查：如果资产加载实例化直接失败
        if (obj == null)
        {
            DevLog.Error($"[NetworkSpawnTool] 加载或实例化 Addressable 失败: {address}");
            return null; // 必须有返回值的安全隔离
        }
        
        // 2. 核心安全检查：检查该物体是否具备 FishNet 的身份证 (NetworkObject)
        NetworkObject nob = obj.GetComponent<NetworkObject>();
        if (nob == null)
        {
            DevLog.Error($"[NetworkSpawnTool] 预制体 {address} 缺少 NetworkObject 组件，无法参与网络通信");
            
            // 为防止泄漏，把这单纯的本机容器引擎实体清理销毁掉
            Addressables.ReleaseInstance(obj);
            return null;
        }
        
        // 3. 只有身份证检查通过，才敢调用网络生成
        InstanceFinder.ServerManager.Spawn(obj, owner);
        
        if (parent != null)
        {
            // 不要用本地 GetComponent，必须由 FishNet 在网络身份证下挂载父级！
            NetworkObject parentNob = parent.GetComponentInParent<NetworkObject>(true);
            if (parentNob != null)
            {
                // FishNet 核心指令：向引擎注册父物体，它内部会自动发出 Rpc_Parent 数据包并解析 parentHashCode
                nob.SetParent(parentNob);
                
                // 为了极致的绝对安全（防止对象按照预制体树形结构算出一个错位的坐标），强制归零本地转换
                obj.transform.localPosition = Vector3.zero;
                obj.transform.localRotation = Quaternion.identity;
            }
            else
            {
                DevLog.Warning($"[NetworkSpawnTool] 父物体 {parent.name} 没有网络身份证，无法建立父子寄生关系");
            }
        }

        return obj; // 成功时正常返回网络生成实体
    }
}
