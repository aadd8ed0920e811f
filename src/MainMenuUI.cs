/*
 * Handles the main menu buttons. Start pushes the room panel, each room button connects to the
 * configured server on its own port, and Exit stops a running server before quitting. Connecting
 * sets the transport port, clears the panel stack and then hands the join to the network manager's
 * StartMatch as a client without awaiting it.
 */
using UnityEngine;
using FishNet;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;

public class MainMenuUI : MonoBehaviour
{
    [Header("UI 面板引用")]
    public GameObject mainMenuPanel;      // 拖入 MainMenuPanel
    public GameObject roomSelectionPanel; // 拖入 RoomSelectionPanel

    [Header("网络管家引用")]
    public MyNetworkManager networkManager; // 【重要】拖入场景里的网络管家

    [Header("服务器公网IP")]
    [Tooltip("如果是本地测试，可以改为 localhost 或 127.0.0.1")]
    public string serverIP = "203.0.113.10";

    public void OnClickStart()
    {
        if (roomSelectionPanel) UIPanelStack.Instance.PushPanel(roomSelectionPanel);
    }

    /// <summary>
    /// Room 1 uses port 7777 and Room 2 uses port 7778. The port is the only thing that tells the
    /// rooms apart here.
    /// </summary>
    public void OnClickRoom1()
    {
        ConnectToServer(7777);
    }

    public void OnClickRoom2()
    {
        ConnectToServer(7778);
    }

    private void ConnectToServer(ushort port)
    {
        Debug.Log($"正在通过网络管家连接服务器 {serverIP}:{port} ...");
        
        // 【核心标准动作】：不要自己硬写 LoadNetworkScene，全权委托给网络管家！
        if (networkManager != null)
        {
            // 1. 确保 Transport 端口匹配（防止玩家连错房间）
            // Set before StartMatch so the connection attempt uses the chosen room's port.
            InstanceFinder.TransportManager.Transport.SetPort(port);

            // 2. 安全保险：重置全局菜单状态
            UIPanelStack.Instance.ClearStack();

            // 3. 【让管家去接管一切！】：调用封装好的标准连接方法
            networkManager.StartMatch(isHost: false, ip: serverIP, mapToLoad: networkManager.defaultMapAddress).Forget();
        }
        else
        {
            // Without a manager, nothing connects and the transport port is left unchanged.
            Debug.LogError("MainMenuUI 找不到 MyNetworkManager！请在 Inspector 里赋值。");
        }
    }

    public void OnClickExitGame()
    {
        // 如果作为房主在玩，明确关闭网络服务器
        if (InstanceFinder.IsServerStarted)
        {
            InstanceFinder.ServerManager.StopConnection(true); // 如果是 Host，强行断开并关闭 Server
        }
        
        // 最终退出游戏进程
        Application.Quit();
    }
}
