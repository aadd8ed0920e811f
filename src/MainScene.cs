/*
 * Builds the whole game in code before the frame loop starts: Main reads the command line, Build
 * registers every addressable prefab and asset and lays out the scene objects, and then the scene
 * is loaded, console commands are read and the loop runs. Build makes one network manager object
 * that carries the menu, HUD, music and networking components, plus a camera and a canvas of
 * panels, and hands each component its panels, texts and handlers by direct assignment. The
 * prefabs (map, room manager, briefing, HUD and player) are made with CreatePrefab, so they and
 * their children stay out of the scene until something instantiates them by address. Components
 * added while Scene.Loaded is false get no Awake or OnEnable, so Build runs first and all of its
 * wiring is done before EngineLoop.LoadScene.
 */
using System;
using System.Linq;
using System.Reflection;
using FishNet.Component.Transforming;
using FishNet.Object;
using RootMotion.FinalIK;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// 启动入口：Unity 把场景与预制体存为资产，这里用代码以最朴素的形式摆出主场景、注册 Addressables 资源，然后运行帧循环。
/// 参数：-nographics（专用服务器）、-port N（由 MyNetworkManager 读取）、-ip ADDRESS（菜单的 serverIP）。
/// </summary>
public static class MainScene
{
    /// <summary>
    /// Layer numbers are used as bit positions in the masks built below; the player root's
    /// PlayerLayer is in neither mask, so only the hitbox children can be hit.
    /// </summary>
    public const int MapLayer = 8, HitBoxLayer = 9, PlayerLayer = 10;

    public static void Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        if (args.Contains("-nographics")) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        int ipIndex = Array.IndexOf(args, "-ip");
        // The value after -ip is taken only when -ip is not the last argument: args {"-ip"} gives
        // index 0, and 0 + 1 < 1 fails, so null is passed and the HUD and menu keep their own
        // serverIP values (see the end of Build).
        Build(ipIndex >= 0 && ipIndex + 1 < args.Length ? args[ipIndex + 1] : null);
        // The scene is loaded only after Build has finished, and Run comes last, once console
        // command reading has been set up.
        EngineLoop.LoadScene();
        Device.ReadCommands(Console.In);
        EngineLoop.Run();
    }

    /// <summary>Lays out the main scene and registers the addressable prefabs and assets.</summary>
    public static void Build(string serverIP)
    {
        // The assets are registered first, so every address exists before any component built
        // below could ask for it.
        RegisterAssets();

        // 网络管家
        var net = new GameObject("NetworkManager");
        // All menu-level components share this one object, and later lines pass references between
        // them directly rather than looking them up.
        net.AddComponent<FishNet.Managing.NetworkManager>();
        var manager = net.AddComponent<MyNetworkManager>();
        var hud = net.AddComponent<CustomNetworkHUD>();
        net.AddComponent<UIPanelStack>();
        var bgmSource = net.AddComponent<AudioSource>();
        // The music source loops and is handed to BGMController by field; both clips carry only a
        // name and a 120-second length.
        bgmSource.loop = true;
        var bgm = net.AddComponent<BGMController>();
        bgm.BGMAudioSource = bgmSource;
        bgm.MainMenuBGMClip = Clip("MainMenuBGM", 120f);
        bgm.PreGameBGMClip = Clip("PreGameBGM", 120f);
        var menu = net.AddComponent<MainMenuUI>();

        // The MainCamera tag is what Unity's Camera.main looks for.
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>().fieldOfView = 70f;
        // The mask is 1 << 8 = 256, so the orbit camera collides only with objects on MapLayer,
        // such as the map floor.
        camera.AddComponent<PureOrbitCamera>().collisionMask = 1 << MapLayer;

        // The canvas is a plain parent object that holds every panel.
        var canvas = new GameObject("Canvas").transform;

        // 主菜单
        var menuPanel = Obj("MenuPanel", canvas);
        Text(menuPanel.transform, "Title", "主菜单");
        var roomPanel = Obj("RoomSelectionPanel", canvas);
        // The menu buttons are split between two handlers: MainMenuUI takes start, exit-game and
        // the server rooms, and CustomNetworkHUD takes host, join, settings, exit and the local
        // rooms.
        Btn(menuPanel.transform, "StartButton", "开始游戏", menu.OnClickStart);
        Btn(menuPanel.transform, "HostButton", "创建房间", hud.StartHost);
        Btn(menuPanel.transform, "JoinButton", "加入房间", hud.OnClickJoinRoom);
        Btn(menuPanel.transform, "SettingsButton", "设置", hud.OpenSettingsFromMenu);
        Btn(menuPanel.transform, "ExitButton", "退出", hud.ExitGame);
        Btn(menuPanel.transform, "ExitGameButton", "退出游戏", menu.OnClickExitGame);
        // Each lambda passes a fixed room number, 1 or 2, to SelectAndJoinRoom.
        Btn(roomPanel.transform, "JoinRoom1Button", "房间 1", () => hud.SelectAndJoinRoom(1));
        Btn(roomPanel.transform, "JoinRoom2Button", "房间 2", () => hud.SelectAndJoinRoom(2));
        Btn(roomPanel.transform, "ServerRoom1Button", "服务器房间 1", menu.OnClickRoom1);
        Btn(roomPanel.transform, "ServerRoom2Button", "服务器房间 2", menu.OnClickRoom2);
        // MainMenuUI gets its panels and manager here; the HUD gets the same panels in the block
        // at the end of Build.
        menu.mainMenuPanel = menuPanel;
        menu.roomSelectionPanel = roomPanel;
        menu.networkManager = manager;

        // 加载界面
        var loadingPanel = Obj("LoadingPanel", canvas);
        var loading = loadingPanel.AddComponent<LoadingScreenUI>();
        // The loading bar is an Image on a child object, and the percentage label starts at "0%".
        loading.progressBarFill = Obj("ProgressBar", loadingPanel.transform).AddComponent<Image>();
        loading.percentageText = Text(loadingPanel.transform, "PercentText", "0%");
        loading.statusText = Text(loadingPanel.transform, "StatusText", "");

        // 大厅
        var lobbyPanel = Obj("LobbyPanel", canvas);
        var lobby = lobbyPanel.AddComponent<LobbyUI>();
        lobby.blueNames = new TextMeshProUGUI[5];
        lobby.redNames = new TextMeshProUGUI[5];
        // There are ten seats: i = 0–4 gives BlueSeat1–5 in blueNames[i], and i = 5–9 gives
        // RedSeat1–5 (i − 4) in redNames[i − 5]; for example, i = 7 gives RedSeat3 in redNames[2].
        for (int i = 0; i < 10; i++)
        {
            // The slot variable is a copy made on each pass. A for-loop variable is shared by
            // every lambda that captures it, so capturing i would make all ten seats pass 10.
            int slot = i;
            var seat = Btn(lobbyPanel.transform, i < 5 ? $"BlueSeat{i + 1}" : $"RedSeat{i - 4}", "", () => lobby.OnClickSelectSlot(slot));
            // Btn puts the Button on the label's own object, so GetComponent on the seat finds its
            // TextMeshProUGUI.
            if (i < 5) lobby.blueNames[i] = seat.GetComponent<TextMeshProUGUI>();
            else lobby.redNames[i - 5] = seat.GetComponent<TextMeshProUGUI>();
        }
        lobby.readyButton = Btn(lobbyPanel.transform, "ReadyButton", "准备就绪", lobby.OnClickReady);
        // The ready and start buttons keep their label references so that their text can be
        // changed separately from the button.
        lobby.readyButtonText = lobby.readyButton.GetComponent<TextMeshProUGUI>();
        lobby.startGameButton = Btn(lobbyPanel.transform, "StartGameButton", "开始游戏", lobby.OnClickStartOrJoin);
        lobby.startGameButtonText = lobby.startGameButton.GetComponent<TextMeshProUGUI>();
        Btn(lobbyPanel.transform, "ExitLobbyButton", "退出大厅", lobby.OnClickExitLobby);

        // 错误弹窗
        var errorPanel = Obj("ErrorPopupPanel", canvas);
        // MyNetworkManager holds both the error text and, from the block below, the popup panel;
        // the popup starts hidden, while the other panels are left active at build time.
        manager.errorMsgText = Text(errorPanel.transform, "ErrorText", "");
        Btn(errorPanel.transform, "OKButton", "确定", manager.OnClickAcknowledgeError);
        errorPanel.SetActive(false);

        // ESC 菜单
        var escPanel = Obj("ESCPanel", canvas);
        // The ESC buttons sit in their own group object, which the HUD receives separately from
        // the ESC panel.
        var escButtons = Obj("ESCButtonGroup", escPanel.transform);
        Btn(escButtons.transform, "ESCSettingsButton", "设置", hud.OpenSettingsFromESC);
        Btn(escButtons.transform, "ReturnToMenuButton", "返回主菜单", hud.OnClickReturnToMenu);
        Btn(escButtons.transform, "ESCExitButton", "退出游戏", hud.ExitGame);

        // 设置
        var settingsPanel = Obj("SettingsPanel", canvas);
        var background = Obj("SettingsPanelBackGround", settingsPanel.transform);
        // The opaque black background (alpha 1) is a child of the settings panel and is also
        // handed to the HUD as its own field.
        background.AddComponent<Image>().color = new Color(0f, 0f, 0f, 1f);
        hud.masterSlider = Slide(settingsPanel.transform, "MasterSlider", hud.SetMasterVolume);
        hud.bgmSlider = Slide(settingsPanel.transform, "BGMSlider", hud.SetBGMVolume);
        hud.sfxSlider = Slide(settingsPanel.transform, "SFXSlider", hud.SetSFXVolume);
        hud.sensitivitySlider = Slide(settingsPanel.transform, "SensitivitySlider", hud.SetSensitivity);
        // Only sensitivity gets a lower bound of 0.1; the three volume sliders keep Slider's
        // default range of 0 to 1.
        hud.sensitivitySlider.minValue = 0.1f;
        hud.resDropdown = Obj("ResolutionDropdown", settingsPanel.transform).AddComponent<TMP_Dropdown>();
        // SetResolution receives the option index: 0 is adaptive, 1 is 1280x720, 2 is 1920x1080
        // and 3 is 2560x1440.
        hud.resDropdown.options.AddRange(new[] { "自适应", "1280x720", "1920x1080", "2560x1440" });
        hud.resDropdown.onValueChanged.AddListener(hud.SetResolution);
        Btn(settingsPanel.transform, "CloseSettingsButton", "关闭", hud.CloseSettingsPanel);

        // These cross-references are set last because the panels they point to are created in
        // different sections above.
        manager.loadingScreen = loading;
        manager.lobbyUIPanel = lobbyPanel;
        manager.errorPopupPanel = errorPanel;
        hud.networkManager = manager;
        hud.menuPanel = menuPanel;
        hud.LoadingPanel = loadingPanel;
        hud.ESCPanel = escPanel;
        hud.roomSelectionPanel = roomPanel;
        hud.ESCbuttonGroup = escButtons;
        hud.SettingsPanel = settingsPanel;
        hud.SettingsPanelBackGround = background;
        // The chained assignment gives the HUD and the menu the same address; without -ip neither
        // is touched.
        if (serverIP != null) hud.serverIP = menu.serverIP = serverIP;
    }

    static void RegisterAssets()
    {
        // The mixer has BGM and SFX groups nested under Master and three exposed parameter names,
        // one for each volume slider built in Build.
        Addressables.Register("MainAudioMixer", new AudioMixer("MainAudioMixer",
            new[] { "Master", "Master/BGM", "Master/SFX" }, new[] { "MasterVolume", "BGMVolume", "SFXVolume" }));

        var roomManager = GameObject.CreatePrefab("RoomManager");
        // FishNet needs a NetworkObject on any prefab it spawns over the network.
        roomManager.AddComponent<NetworkObject>();
        roomManager.AddComponent<RoomManager>();
        Addressables.Register("RoomManager", roomManager);

        // 地图：地面与两队各五个出生点，蓝队面向红队
        var map = GameObject.CreatePrefab("Map");
        var mapManager = map.AddComponent<MapManager>();
        var floor = Obj("Floor", map.transform);
        floor.layer = MapLayer;
        // The 200×1×200 box is lowered by half its height (0.5), so its top face lies at y = 0,
        // where the spawn points stand; its MapLayer puts it in both the camera mask and the
        // weapon mask.
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        floor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<MeshRenderer>();
        mapManager.blueSpawns = new Transform[5];
        mapManager.redSpawns = new Transform[5];
        for (int i = 0; i < 5; i++)
        {
            mapManager.blueSpawns[i] = Obj($"BlueSpawn{i + 1}", map.transform).transform;
            // Blue spawns run along x = 0, 4, 8, 12, 16 at z = −3. Red spawns run along x = −0.5,
            // 3.5, …, 15.5 at z = 3 and are turned 180° about Y.
            mapManager.blueSpawns[i].localPosition = new Vector3(i * 4f, 0f, -3f);
            mapManager.redSpawns[i] = Obj($"RedSpawn{i + 1}", map.transform).transform;
            mapManager.redSpawns[i].localPosition = new Vector3(i * 4f - 0.5f, 0f, 3f);
            mapManager.redSpawns[i].localRotation = Quaternion.Euler(0f, 180f, 0f);
        }
        Addressables.Register("Map", map);

        var briefing = GameObject.CreatePrefab("BriefingPanel");
        briefing.AddComponent<CanvasGroup>();
        briefing.AddComponent<AutoFadeUI>();
        Text(briefing.transform, "BriefingText", "战术简报：消灭敌方队伍");
        Addressables.Register("BriefingPanel", briefing);

        // The HUD and player prefabs are built by their own methods and registered under the
        // addresses UIManager and Player.
        Addressables.Register("UIManager", BuildHUD());
        Addressables.Register("Player", BuildPlayer());
    }

    static GameObject BuildHUD()
    {
        // Fields passed to Set are written by name through reflection. A misspelt name gives a
        // null FieldInfo, and the call then throws, which stops Build.
        var root = GameObject.CreatePrefab("UIManager");
        var ui = root.AddComponent<UIManager>();
        var t = root.transform;
        Set(ui, "AimImage", Obj("Crosshair", t).AddComponent<Image>());
        var aimGun = Obj("AimGunCrosshair", t);
        Set(ui, "AimGunImage", aimGun.AddComponent<Image>());
        // The gun crosshair and the sniper scope start inactive, and the scope's Image is fully
        // transparent.
        aimGun.SetActive(false);
        var scope = Obj("SniperScope", t);
        scope.AddComponent<Image>().color = Color.clear;
        scope.SetActive(false);
        // This field receives the scope GameObject itself, not its Image.
        Set(ui, "SniperScopeImage", scope);
        Set(ui, "AmmoText", Text(t, "AmmoText", ""));
        Set(ui, "HealthText", Text(t, "HealthText", ""));
        var overlay = Obj("DamageOverlay", t).AddComponent<Image>();
        // The red damage overlay starts at alpha 0, so it is invisible while it stays active.
        overlay.color = new Color(1f, 0f, 0f, 0f);
        Set(ui, "damageOverlay", overlay);
        var invincible = Obj("InvincibilityPanel", t);
        Set(ui, "invincibilityProgressBar", Obj("InvincibilityBar", invincible.transform).AddComponent<Image>());
        invincible.SetActive(false);
        Set(ui, "invincibilityPanel", invincible);

        var chat = Obj("ChatPanel", t);
        ui.ChatPanel = chat;
        ui.chatCanvasGroup = chat.AddComponent<CanvasGroup>();
        // The chat panel stays active but starts fully transparent through its CanvasGroup alpha
        // of 0.
        ui.chatCanvasGroup.alpha = 0f;
        ui.ChatHistoryText = Text(chat.transform, "ChatHistory", "");
        ui.ChannelHintText = Text(chat.transform, "ChannelHint", "");
        ui.ChatInputField = Obj("ChatInput", chat.transform).AddComponent<TMP_InputField>();

        // The kill-feed item is its own out-of-scene prefab. Because KillFeedManager holds the
        // KillFeedItem component, Object.Instantiate on it clones the whole item object and
        // returns the copy's KillFeedItem.
        var item = GameObject.CreatePrefab("KillFeedItem");
        var feedItem = item.AddComponent<KillFeedItem>();
        feedItem.canvasGroup = item.AddComponent<CanvasGroup>();
        feedItem.killerText = Text(item.transform, "KillerText", "");
        feedItem.killIcon = Obj("KillIcon", item.transform).AddComponent<Image>();
        feedItem.victimText = Text(item.transform, "VictimText", "");
        var feed = Obj("KillFeed", t).AddComponent<KillFeedManager>();
        feed.itemPrefab = feedItem;
        feed.feedContainer = Obj("KillFeedContainer", feed.transform).transform;
        return root;
    }

    static GameObject BuildPlayer()
    {
        // The player prefab has a Player-tagged root on PlayerLayer. All of its components are
        // added first, and the references between them are assigned at the end.
        var root = GameObject.CreatePrefab("Player");
        root.tag = "Player";
        root.layer = PlayerLayer;
        var t = root.transform;
        root.AddComponent<NetworkObject>();
        root.AddComponent<NetworkTransform>();
        var cc = root.AddComponent<CharacterController>();
        // The CharacterController and the CapsuleCollider proxy share the center (0, 1, 0) and the
        // radius 0.4, so the proxy matches the controller's capsule.
        cc.center = new Vector3(0f, 1f, 0f);
        cc.radius = 0.4f;
        var proxy = root.AddComponent<CapsuleCollider>();
        proxy.center = cc.center;
        proxy.radius = 0.4f;
        var anim = root.AddComponent<Animator>();
        // Each event is a (time, function, int argument) tuple, where null means no argument; for
        // example, at 0.3 s EquipRifle calls SetWeaponVisible with 1 and HolsterGun calls it with
        // 0.
        anim.clips = new[]
        {
            Anim("EquipRifle", 0.6f, (0.1f, "TriggerEquipOrHolsterSound", null), (0.3f, "SetWeaponVisible", 1), (0.5f, "OnEquipRifleEnd", null)),
            Anim("HolsterGun", 0.6f, (0.1f, "TriggerEquipOrHolsterSound", null), (0.3f, "SetWeaponVisible", 0), (0.5f, "OnHolsterEnd", null)),
            Anim("Reload", 1.2f, (0.2f, "TriggerReloadSound", null), (1.0f, "OnReloadEnd", null)),
            Anim("Locomotion", 0.5f, (0.25f, "TriggerFootstep", null)),
        };
        // Index 3 is Locomotion, the only clip that loops while moving, and its single event at
        // 0.25 s triggers one footstep per 0.5 s cycle.
        anim.clips[3].loopWhileMoving = true;

        var pc = root.AddComponent<PlayerController>();
        root.AddComponent<PlayerHealth>();
        root.AddComponent<PlayerChat>();
        root.AddComponent<PlayerTeamSetup>();
        var visuals = root.AddComponent<PlayerVisuals>();
        var wm = root.AddComponent<WeaponManager>();
        var audio = root.AddComponent<AudioController>();
        audio.footstepClip = Clip("Footstep", 0.3f);
        audio.reloadClip = Clip("Reload", 1f);
        audio.holsterAndEquipClip = Clip("EquipHolster", 0.5f);
        audio.takeDamageClip = Clip("TakeDamage", 0.5f);
        // The IK and aim components live on the root, and WeaponManager receives each of them by
        // field.
        wm.fullBodyBipedIK = root.AddComponent<FullBodyBipedIK>();
        wm.aimIK = root.AddComponent<AimIK>();
        wm.aimController = root.AddComponent<AimController>();

        // No reference to CameraTarget is kept, so it can only be reached through the hierarchy by
        // its name.
        Obj("CameraTarget", t);
        wm.aimTargetProxy = Obj("AimTargetProxy", t).transform;
        var body = Obj("Body", t).AddComponent<SkinnedMeshRenderer>();
        body.sharedMaterials = new[] { new Material("PlayerRim", "_RimColor", "_RimPower", "_InvincibleGlow") };
        visuals.characterRenderer = body;

        // 命中盒：头 3.0，躯干 1.0，腿 0.5
        var health = root.GetComponent<PlayerHealth>();
        // The boxes are centred at heights 1.7, 1.2 and 0.45 on HitBoxLayer. The weapon mask
        // includes that layer but not PlayerLayer, so shots register on these boxes and not on the
        // root's movement colliders.
        pc.bodyHitboxes = new Collider[]
        {
            HitboxPart(t, "Head", health, 3.0f, new Vector3(0f, 1.7f, 0f), new Vector3(0.3f, 0.3f, 0.3f)),
            HitboxPart(t, "Torso", health, 1.0f, new Vector3(0f, 1.2f, 0f), new Vector3(0.5f, 0.7f, 0.3f)),
            HitboxPart(t, "Legs", health, 0.5f, new Vector3(0f, 0.45f, 0f), new Vector3(0.4f, 0.9f, 0.3f)),
        };

        // The sniper has a 5-round magazine and an aim FOV of 15, against the camera's 70; the
        // rifle, in slot 0, starts as the current weapon.
        var sniper = WeaponPart(t, "Sniper", Bullettype.Sniper, "SniperShot");
        sniper.maxMagazineAmmo = 5;
        sniper.weaponAimFOV = 15f;
        wm.weaponInventory = new[] { WeaponPart(t, "Rifle", Bullettype.Rifle, "RifleShot"), sniper };
        wm.currentWeapon = wm.weaponInventory[0];
        // The mask is (1 << 8) | (1 << 9) = 256 + 512 = 768: map geometry and hitboxes only.
        wm.hitMask = (1 << MapLayer) | (1 << HitBoxLayer);

        // The PlayerController references are assigned last, once every component they point to
        // exists.
        pc.cc = cc;
        pc.proxyCollider = proxy;
        pc.anim = anim;
        pc.weaponManager = wm;
        pc.audioController = audio;
        pc.skinnedMeshRenderer = body;
        return root;
    }

    static Collider HitboxPart(Transform parent, string name, PlayerHealth health, float multiplier, Vector3 position, Vector3 size)
    {
        // Each part is tagged Player like the root and holds the shared PlayerHealth with its
        // multiplier; the method returns the BoxCollider, not the Hitbox.
        var part = Obj(name, parent);
        part.tag = "Player";
        part.layer = HitBoxLayer;
        part.transform.localPosition = position;
        var box = part.AddComponent<BoxCollider>();
        box.size = size;
        var hitbox = part.AddComponent<Hitbox>();
        hitbox.mainHealth = health;
        hitbox.damageMultiplier = multiplier;
        return box;
    }

    static Weapon WeaponPart(Transform parent, string name, Bullettype type, string shot)
    {
        // Every weapon sits at the same local offset (0.3, 1.3, 0.3), and its aim transform is the
        // muzzle point itself.
        var go = Obj(name, parent);
        go.transform.localPosition = new Vector3(0.3f, 1.3f, 0.3f);
        var weapon = go.AddComponent<Weapon>();
        weapon.bullettype = type;
        weapon.audioSource = go.AddComponent<AudioSource>();
        weapon.shootClip = Clip(shot, 0.3f);
        weapon.weaponModel = Obj(name + "Model", go.transform);
        weapon.weaponModel.AddComponent<MeshRenderer>();
        weapon.muzzlePoint = Obj("Muzzle", go.transform).transform;
        weapon.muzzleFlash = Obj("MuzzleFlash", go.transform).AddComponent<ParticleSystem>();
        weapon.leftHandIKTarget = Obj("LeftHandIK", go.transform).transform;
        weapon.rightHandIKTarget = Obj("RightHandIK", go.transform).transform;
        weapon.aimTransform = weapon.muzzlePoint;
        // Each call makes new out-of-scene prefabs, so every weapon has its own hit, flesh-hit and
        // tracer prefabs.
        weapon.hitEffectPrefab = Effect("HitEffect");
        weapon.fleshHitEffectPrefab = Effect("FleshHitEffect");
        weapon.tracerPrefab = GameObject.CreatePrefab("Tracer").AddComponent<TrailRenderer>();
        return weapon;
    }

    static GameObject Effect(string name)
    {
        // CreatePrefab keeps this particle-only prefab out of the scene.
        var go = GameObject.CreatePrefab(name);
        go.AddComponent<ParticleSystem>();
        return go;
    }

    static GameObject Obj(string name, Transform parent)
    {
        var go = new GameObject(name);
        // With worldPositionStays set to false, the local transform stays at zero. Under a prefab
        // parent, the new object is taken off the scene roots, so it stays out of the scene with
        // that prefab.
        go.transform.SetParent(parent, false);
        return go;
    }

    static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var label = Obj(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    static Button Btn(Transform parent, string name, string label, UnityAction onClick)
    {
        // The Button goes on the label's own object, so a button and its TextMeshProUGUI always
        // share one GameObject.
        var button = Text(parent, name, label).gameObject.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }

    static Slider Slide(Transform parent, string name, UnityAction<float> onChange)
    {
        var slider = Obj(name, parent).AddComponent<Slider>();
        // Only the change callback is attached here; any range other than the default is set by
        // the caller.
        slider.onValueChanged.AddListener(onChange);
        return slider;
    }

    /// <summary>
    /// The clip carries only a name and a length in seconds.
    /// </summary>
    static AudioClip Clip(string name, float length) => new AudioClip { name = name, length = length };

    static AnimationClip Anim(string name, float length, params (float, string, int?)[] events)
    {
        var clip = new AnimationClip { name = name, length = length };
        // The events are appended in the order given, which is time order in every call above.
        clip.events.AddRange(events);
        return clip;
    }

    /// <summary>Sets an inspector field, private [SerializeField] ones too, as Unity's serializer does.</summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
}
