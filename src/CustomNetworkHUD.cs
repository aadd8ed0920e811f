/*
 * Runs the lobby HUD: starting or joining a FishNet match, the ESC pause menu, and a settings page
 * whose values persist through PlayerPrefs. Panels are shown through the UIPanelStack singleton,
 * which is cleared and reseeded whenever the HUD switches between menu and game. Two static flags,
 * IsMenuOpen and AllowESCPopup, are shared with other components and gate ESC handling in Update.
 * Settings setters write PlayerPrefs and mark the settings dirty. Closing the settings panel
 * flushes them to disk. Start restores the saved values once audio is initialised.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using FishNet;               
using FishNet.Transporting; 
using Cysharp.Threading.Tasks;
using TMPro;

public class CustomNetworkHUD : MonoBehaviour
{
    [Header("--- 网络基础配置 ---")]
    public string serverIP = "localhost";
    public ushort port = 7770;
    public string selectedMap = "Map";

    [Header("--- 核心面板引用 ---")]
    public GameObject menuPanel;
    public GameObject LoadingPanel;
    public GameObject ESCPanel;

    [Header("--- 战区与导航 ---")]
    public GameObject roomSelectionPanel;
    public MyNetworkManager networkManager;
    public GameObject ESCbuttonGroup;
    public GameObject SettingsPanel;
    public GameObject SettingsPanelBackGround;

    [Header("--- 旧版兼容性槽位 (可选) ---")]
    public GameObject settingsSubPanel;
    public GameObject escMainButtons;

    [Header("--- 音量三剑客 (UI 绑定) ---")]
    [Tooltip("主音量滑块：控制所有声音的总闸")]
    public Slider masterSlider;
    
    [Tooltip("背景音乐滑块：控制大厅与环境音乐")]
    public Slider bgmSlider;

    [Tooltip("音效滑块：控制枪声、脚步及 UI 反馈")]
    public Slider sfxSlider;
    
    [Tooltip("鼠标灵敏度滑块")]
    public Slider sensitivitySlider;

    [Tooltip("分辨率切换下拉框")]
    public TMP_Dropdown resDropdown;

    /// <summary>
    /// Time of the last accepted ESC press, compared with EscCooldown so that presses less than 0.2
    /// s apart are ignored.
    /// </summary>
    private float _lastEscTime;
    private const float EscCooldown = 0.2f;
    /// <summary>
    /// Set by every settings setter and by SetResolution. saveData clears it after calling
    /// PlayerPrefs.Save, so a close with no changes writes nothing.
    /// </summary>
    private bool _isSettingsDirty = false; // 标记设置是否有未保存的改动

    public static bool IsMenuOpen = false;
    /// <summary>
    /// Stays false until another component enables it. BackToMainPanel sets it false again, so ESC
    /// does nothing in the main menu.
    /// </summary>
    public static bool AllowESCPopup = false;

    private void Awake()
    {
        if(networkManager==null) networkManager=GetComponent<MyNetworkManager>();

        // Each panel except the main menu starts hidden, whatever state it was saved in within the
        // scene.
        if (LoadingPanel && LoadingPanel.activeSelf) LoadingPanel.SetActive(false);
        if (ESCPanel && ESCPanel.activeSelf) ESCPanel.SetActive(false);
        if (roomSelectionPanel && roomSelectionPanel.activeSelf) roomSelectionPanel.SetActive(false);
        if (SettingsPanel && SettingsPanel.activeSelf) SettingsPanel.SetActive(false);
    }

    private async void Start()
    {
        BGMController bgm = FindFirstObjectByType<BGMController>();
        if (bgm != null)
        {
            // The mixer is initialised before playback so the music starts with the mixer
            // parameters already applied.
            await bgm.InitializeMixerAsync();
            
            // 确保 AudioMixer 的参数已经完美植入后，再触发音乐播放！
            bgm.PlayBGM(true);
        }
        // 初始化 UI 栈
        UIPanelStack.Instance.ClearStack();
        // The stack is emptied and reseeded with only the main menu, so the main menu is the
        // single open panel.
        if (menuPanel != null)
            UIPanelStack.Instance.PushPanel(menuPanel);

        // 强制等待 3 帧让 UI 树彻底排布稳定
        await Cysharp.Threading.Tasks.UniTask.DelayFrame(3);

        // 恢复数值进滑块
        if (masterSlider != null) masterSlider.value = PlayerPrefs.GetFloat("SavedMasterVolume", 0.5f);
        // Each slider falls back to 0.5 when no value has been saved yet.
        if (bgmSlider != null) bgmSlider.value = PlayerPrefs.GetFloat("SavedBGMVolume", 0.5f);
        if (sensitivitySlider != null) sensitivitySlider.value = PlayerPrefs.GetFloat("SavedSensitivity", 0.5f);
        if (sfxSlider != null) sfxSlider.value = PlayerPrefs.GetFloat("SavedSFXVolume", 0.5f);
        
        int savedResIndex = PlayerPrefs.GetInt("SavedResIndex", 0);
        if (resDropdown != null) resDropdown.value = savedResIndex;

        // Applies the saved index directly. Because of this, SetResolution also runs at startup
        // and marks the settings dirty.
        SetResolution(savedResIndex);
    }

    private void Update()
    {
        OnOpenESC();
    }

    // --- 大厅与联网逻辑 ---
    public void StartHost()
    {
        if (networkManager != null)
        {
            // The host always listens on the configured port field and connects to "localhost".
            InstanceFinder.TransportManager.Transport.SetPort(this.port);
            UIPanelStack.Instance.ClearStack();

            if (LoadingPanel) LoadingPanel.SetActive(true);
            networkManager.StartMatch(true,"localhost",selectedMap).Forget();
        }
    }

    public void OnClickJoinRoom()
    {
        if (roomSelectionPanel) UIPanelStack.Instance.PushPanel(roomSelectionPanel);
    }

    public void SelectAndJoinRoom(int roomIndex)
    {
        if (networkManager != null)
        {
            // Room 1 maps to port 7770; every other index, including 0, maps to 7771.
            ushort targetPort = (roomIndex == 1) ? (ushort)7770 : (ushort)7771;
            InstanceFinder.TransportManager.Transport.SetPort(targetPort);
            if (roomSelectionPanel) roomSelectionPanel.SetActive(false); 
            if (LoadingPanel) LoadingPanel.SetActive(true);
            networkManager.StartMatch(false,serverIP,selectedMap).Forget();
        }
    }

    public void ExitGame()
    {
        // A running server is stopped first so its clients are disconnected before the application
        // quits.
        if (InstanceFinder.IsServerStarted) InstanceFinder.ServerManager.StopConnection(true);
        Application.Quit();
    }

    // --- 导航与系统按钮 ---
    public void OnClickReturnToMenu() {
        ESCPanel.SetActive(false);
        if (InstanceFinder.IsServerStarted) InstanceFinder.ServerManager.StopConnection(true);
        if (InstanceFinder.IsClientStarted) InstanceFinder.ClientManager.StopConnection();
    }

    public void BackToMainPanel()
    {
        if (LoadingPanel) LoadingPanel.SetActive(false);
        if (ESCPanel) ESCPanel.SetActive(false);
        if (roomSelectionPanel) roomSelectionPanel.SetActive(false); 
        if (SettingsPanel) SettingsPanel.SetActive(false);
        
        UIPanelStack.Instance.ClearStack();
        if (menuPanel) UIPanelStack.Instance.PushPanel(menuPanel);
        
        BGMController bgm = FindFirstObjectByType<BGMController>();
        if (bgm != null) bgm.PlayBGM(true);
        
        // Re-blocks the ESC popup until something outside this class enables it again.
        AllowESCPopup = false;
    }

    public void OnOpenESC() {
        // Called every frame from Update. It acts only on the frame Escape goes down and only
        // while AllowESCPopup is true.
        if (Input.GetKeyDown(KeyCode.Escape)&&AllowESCPopup) {
            if (Time.time - _lastEscTime < EscCooldown) return;
            _lastEscTime = Time.time;

            // The first press replaces the whole stack with the ESC panel and frees the cursor.
            // Later presses pop one panel each, for example settings first and then the ESC panel.
            if (!IsMenuOpen) {
                UIPanelStack.Instance.ClearStack();
                UIPanelStack.Instance.PushPanel(ESCPanel);
                IsMenuOpen = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            } else {
                UIPanelStack.Instance.PopPanel();
                // The cursor is relocked and the menu marked closed only after the last panel has
                // been popped.
                if (UIPanelStack.Instance.GetStackCount() == 0) {
                    IsMenuOpen = false;
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }
        }
    }

    // --- 设置页逻辑 ---
    public void OpenSettingsFromMenu()
    {
        UIPanelStack.Instance.PushPanel(SettingsPanel);
        if (SettingsPanelBackGround != null)
        {
            var img = SettingsPanelBackGround.GetComponent<Image>();
            Color temp = img.color;
            // Gives the background about 39% opacity (100 of 255) when settings are opened from
            // the main menu.
            temp.a = 100f / 255f;
            img.color = temp;
        }
    }

    public void OpenSettingsFromESC()
    {
        UIPanelStack.Instance.PushPanel(SettingsPanel);
        if (SettingsPanelBackGround != null)
        {
            var img = SettingsPanelBackGround.GetComponent<Image>();
            if (img != null)
            {
                Color temp = img.color;
                // When settings are opened from the ESC menu the background is made fully
                // transparent, leaving the scene behind it visible.
                temp.a = 0f;
                img.color = temp;
            }
        }
    }

    public void CloseSettingsPanel()
    {
        UIPanelStack.Instance.PopPanel();
        // Closing the panel is the only point in this class that flushes pending changes to disk.
        saveData();
    }

    public void saveData()
    {
        if (_isSettingsDirty)
        {
            PlayerPrefs.Save();
            _isSettingsDirty = false;
        }
    }

    public async void SetResolution(int index)
    {
        // 切分辨率时等 150 毫秒，防止闪退
        await UniTask.Delay(150);

        switch (index)
        {
            // Index 0 takes the monitor's current resolution in borderless full-screen. Indices 1
            // to 3 are fixed windowed sizes. Any other index leaves the screen unchanged but is
            // still saved.
            case 0: // 自适应
                Resolution nowRes = Screen.currentResolution;
                Screen.SetResolution(nowRes.width, nowRes.height, FullScreenMode.FullScreenWindow);
                break;
            case 1: // 720p
                Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
                break;
            case 2: // 1080p
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                break;
            case 3: // 2K
                Screen.SetResolution(2560, 1440, FullScreenMode.Windowed);
                break;
        }

        // 全部完成后再保存进度
        PlayerPrefs.SetInt("SavedResIndex", index);
        _isSettingsDirty = true;
        
        // 等待一帧，让渲染与 UI 刷新
        await UniTask.NextFrame();
    }


    public void SetMasterVolume(float sliderValue)
    {
        PlayerPrefs.SetFloat("SavedMasterVolume", sliderValue);
        _isSettingsDirty = true;
        // The BGMController is looked up on every slider change, and the volume change is skipped
        // if none exists in the scene.
        BGMController bgm = FindFirstObjectByType<BGMController>();
        if (bgm != null) bgm.SetMasterVolumeReal(sliderValue);
    }

    public void SetBGMVolume(float sliderValue)
    {
        PlayerPrefs.SetFloat("SavedBGMVolume", sliderValue);
        _isSettingsDirty = true;
        BGMController bgm = FindFirstObjectByType<BGMController>();
        if (bgm != null) bgm.SetBGMVolumeReal(sliderValue);
    }

    public void SetSFXVolume(float sliderValue)
    {
        PlayerPrefs.SetFloat("SavedSFXVolume", sliderValue);
        _isSettingsDirty = true;
        BGMController bgm = FindFirstObjectByType<BGMController>();
        if (bgm != null) bgm.SetSFXVolumeReal(sliderValue);
    }

    public void SetSensitivity(float sliderValue)
    {
        PlayerPrefs.SetFloat("SavedSensitivity", sliderValue);
        _isSettingsDirty = true;
        // Only the first PureOrbitCamera found receives the new sensitivity. If none exists, the
        // value is still saved for later.
        PureOrbitCamera cam = FindFirstObjectByType<PureOrbitCamera>();
        if (cam != null) cam.userSensitivity = sliderValue;
    }
}
