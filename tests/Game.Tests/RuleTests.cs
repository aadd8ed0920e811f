/*
 * Loads the game's scene and classes into the test process and checks one rule per test. The
 * static constructor builds MainScene once and loads the Player and UIManager prefabs. Frames
 * advances the engine loop by hand, and Call runs a server RPC through Rpc.ServerReceive as if a
 * chosen connection had sent it. Room, Player and Conn make fresh objects on top of the one shared
 * scene. Tests destroy what they made and step a frame so the destruction goes through before the
 * next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The rules the jobs rest on, through the project's own classes in this process: the scene and
/// prefabs of MainScene, server RPCs run as the server runs a client's call.
/// </summary>
[Collection("ports")]
public class RuleTests
{
    /// <summary>
    /// These are loaded once in the static constructor; tests only instantiate copies of them.
    /// </summary>
    static readonly GameObject PlayerPrefab, HudPrefab;
    static readonly string Home = Directory.CreateTempSubdirectory("rules-home").FullName;

    static RuleTests()
    {
        // HOME must point at the temporary folder before the scene is built. The Hud test then
        // finds .playerprefs there.
        Environment.SetEnvironmentVariable("HOME", Home);
        MainScene.Build("127.0.0.1");
        EngineLoop.LoadScene();
        var player = Addressables.LoadAssetAsync<GameObject>("Player");
        var hud = Addressables.LoadAssetAsync<GameObject>("UIManager");
        // The two asset loads get three frames to finish, and Result is read only after those
        // frames.
        Frames(3);
        PlayerPrefab = player.Result;
        HudPrefab = hud.Result;
    }

    /// <summary>Runs frames; the test runner's own SynchronizationContext comes back after them.</summary>
    static void Frames(int n)
    {
        var runner = System.Threading.SynchronizationContext.Current;
        for (int i = 0; i < n; i++) EngineLoop.Step();
        System.Threading.SynchronizationContext.SetSynchronizationContext(runner);
    }

    /// <summary>
    /// This assigns into Clients, so a second Conn with the same id replaces the first. Room clears
    /// Clients, so ids start over in each room test.
    /// </summary>
    static NetworkConnection Conn(int id) => InstanceFinder.ServerManager.Clients[id] = new NetworkConnection(id);

    /// <summary>A client's ServerRpc as the server runs it: ownership checked, trailing connection set to the caller.</summary>
    static void Call(NetworkBehaviour b, string rpc, NetworkConnection caller, params object[] args) => Rpc.ServerReceive(b, rpc, args, caller);

    static RoomManager Room()
    {
        InstanceFinder.ServerManager.Clients.Clear();
        var go = new GameObject("Room");
        go.AddComponent<NetworkObject>();
        var room = go.AddComponent<RoomManager>();
        room.OnStartServer();
        return room;
    }

    static GameObject Player(Vector3 at, int slot, NetworkConnection owner = null)
    {
        var p = Object.Instantiate(PlayerPrefab, at, Quaternion.identity);
        // The slot sets the team: 0–4 blue, 5–9 red. The Fire test relies on this with a shooter
        // at 0, a teammate at 1 and an enemy at 5.
        p.GetComponent<PlayerTeamSetup>().assignedSlotIndex.Value = slot;
        p.GetComponent<NetworkObject>().Owner = owner;
        return p;
    }

    [Fact]
    public void RoomManager_SeatsFollowTheCallerMoveAndStayWithTheirHolder()
    {
        var room = Room();
        NetworkConnection a = Conn(1), b = Conn(2);
        Call(room, "CmdJoinSlot", a, 0, "Player_1", null);
        // Slot 0 is already held, so b's join there is refused.
        Call(room, "CmdJoinSlot", b, 0, "Player_2", null);
        // b gives a's name, yet the seat stays with the connection holding it. Slot 6 stays empty
        // and slot 0 keeps Player_1 at state 1.
        Call(room, "CmdJoinSlot", b, 6, "Player_1", null);
        Assert.Equal(("Player_1", 1), (room.playerSlots[0], room.playerStates[0]));
        Assert.Equal("", room.playerSlots[6]);
        // The join to 7 moves a and frees slot 0. Slot 10 is past the last seat (9), so that join
        // is ignored and a stays at 7.
        Call(room, "CmdJoinSlot", a, 7, "Player_1", null);
        Call(room, "CmdJoinSlot", a, 10, "Player_1", null);
        Assert.Equal(("", 0), (room.playerSlots[0], room.playerStates[0]));
        Assert.Equal(("Player_1", 1), (room.playerSlots[7], room.playerStates[7]));
    }

    [Fact]
    public void RoomManager_StartNeedsAReadyCallerAndAReadySeatOnEachTeam()
    {
        var room = Room();
        NetworkConnection a = Conn(1), b = Conn(2), c = Conn(3);
        Call(room, "CmdJoinSlot", a, 0, "Player_1", null);
        Call(room, "CmdJoinSlot", b, 5, "Player_2", null);
        Call(room, "CmdJoinSlot", c, 1, "Player_3", null);
        Call(room, "CmdToggleReady", a, "Player_1", null);
        // Ready toggles, so the second call takes slot 0 back to state 1.
        Call(room, "CmdToggleReady", a, "Player_1", null);
        Assert.Equal(1, room.playerStates[0]);
        Call(room, "CmdToggleReady", a, "Player_1", null);
        // c naming Player_2 does not ready b's seat. Red therefore has no ready seat, and a's
        // start fails.
        Call(room, "CmdToggleReady", c, "Player_2", null);
        Call(room, "CmdStartGame", a, (object)null);
        Assert.False(room.isGameStarted.Value);
        Call(room, "CmdToggleReady", b, "Player_2", null);
        // Both teams now have a ready seat, but the caller c is not ready, so this start fails
        // while b's succeeds.
        Call(room, "CmdStartGame", c, (object)null);
        Assert.False(room.isGameStarted.Value);
        Call(room, "CmdStartGame", b, (object)null);
        Assert.True(room.isGameStarted.Value);
        // Ready seats go to state 3 at start, and c's unready seat stays at 1. Readying is ignored
        // once the game runs; only joining in progress brings c to 3.
        Assert.Equal(new[] { 3, 1, 3 }, new[] { room.playerStates[0], room.playerStates[1], room.playerStates[5] });
        Call(room, "CmdToggleReady", c, "Player_3", null);
        Assert.Equal(1, room.playerStates[1]);
        Call(room, "CmdJoinInProgress", c, "Player_3", null);
        Assert.Equal(3, room.playerStates[1]);
    }

    [Fact]
    public void RoomManager_LeaverFreesTheSeatAndTheLastLeaverUnfreezes()
    {
        var room = Room();
        NetworkConnection a = Conn(1), b = Conn(2);
        Call(room, "CmdJoinSlot", a, 0, "Player_1", null);
        Call(room, "CmdJoinSlot", b, 5, "Player_2", null);
        Call(room, "CmdToggleReady", a, "Player_1", null);
        Call(room, "CmdToggleReady", b, "Player_2", null);
        Call(room, "CmdStartGame", a, (object)null);
        // The handler is private, so it is invoked by reflection with Stopped, as a disconnect
        // would call it.
        var leave = typeof(RoomManager).GetMethod("HandleRemoteConnectionState", BindingFlags.Instance | BindingFlags.NonPublic);
        leave.Invoke(room, new object[] { a, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped) });
        Assert.Equal(("", 0), (room.playerSlots[0], room.playerStates[0]));
        // The game keeps running while one player is left, and ends when the last one leaves.
        Assert.True(room.isGameStarted.Value);
        leave.Invoke(room, new object[] { b, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped) });
        Assert.False(room.isGameStarted.Value);
    }

    [Fact]
    public void Hitbox_MultipliesDamageAndHealthIgnoresInvincibleAndDeadThenRespawnsFull()
    {
        var p = Player(new Vector3(0, 0, 50), 5);
        var health = p.GetComponent<PlayerHealth>();
        var boxes = p.GetComponentsInChildren<Hitbox>();
        var rifle = p.GetComponent<WeaponManager>().currentWeapon;
        // Hits land on the loop, where the respawn's awaits resume, as on the server.
        void Hit(int part, int damage) { EngineLoop.Post(() => boxes[part].TakeHit(damage, 2)); Frames(1); }
        Hit(0, 20);
        Hit(2, 25);
        // boxes[0] turns 20 into 60 and boxes[2] turns 25 into 12, so 100 − 60 − 12 = 28.
        Assert.Equal(100 - 60 - 12, health.currentHealth.Value);
        health.isInvincible.Value = true;
        Hit(1, 20);
        // While invincible, the hit changes nothing.
        Assert.Equal(28, health.currentHealth.Value);
        health.isInvincible.Value = false;
        (rifle.currentAmmo.Value, rifle.totalReserveAmmo.Value) = (3, 7);
        // 60 damage on 28 health stops at 0 and marks the player dead. The next hit on the dead
        // player is ignored.
        Hit(0, 20);
        Assert.Equal((0, true), (health.currentHealth.Value, health.isDead.Value));
        Hit(1, 20);
        Assert.Equal(0, health.currentHealth.Value);
        // After 185 frames the respawn has run: full health, alive and invincible. The magazine
        // and reserve, set to 3 and 7 above, are back to 30 and 360. Another 185 frames end the
        // invincibility.
        Frames(185);
        Assert.Equal((100, false, true), (health.currentHealth.Value, health.isDead.Value, health.isInvincible.Value));
        Assert.Equal((30, 360), (rifle.currentAmmo.Value, rifle.totalReserveAmmo.Value));
        Frames(185);
        Assert.False(health.isInvincible.Value);
        Object.Destroy(p);
        // Destroy takes effect only when a frame runs, so each test that destroys ends with one
        // frame.
        Frames(1);
    }

    [Fact]
    public void RefillAmmo_MovesWhatTheMagazineLacksFromReserveOnlyForTheOwner()
    {
        var owner = Conn(1);
        var p = Player(new Vector3(0, 0, 60), 0, owner);
        var wm = p.GetComponent<WeaponManager>();
        var w = wm.currentWeapon;
        (w.currentAmmo.Value, w.totalReserveAmmo.Value) = (3, 10);
        // A magazine of 3 out of 30 lacks 27, but the reserve holds only 10. All 10 move, giving
        // (13, 0).
        Call(wm, "RpcRefillAmmo", owner);
        Assert.Equal((13, 0), (w.currentAmmo.Value, w.totalReserveAmmo.Value));
        (w.currentAmmo.Value, w.totalReserveAmmo.Value) = (12, 100);
        // Conn(2) does not own this player, so its call changes nothing.
        Call(wm, "RpcRefillAmmo", Conn(2));
        Assert.Equal((12, 100), (w.currentAmmo.Value, w.totalReserveAmmo.Value));
        Call(wm, "RpcRefillAmmo", owner);
        Call(wm, "RpcRefillAmmo", owner);
        // The first owner call moves 18 (12 → 30, 100 → 82). The second finds a full magazine and
        // moves nothing.
        Assert.Equal((30, 82), (w.currentAmmo.Value, w.totalReserveAmmo.Value));
        Object.Destroy(p);
        Frames(1);
    }

    [Fact]
    public void Fire_ServerSkipsTeammatesAndHurtsTheEnemyBehindThem()
    {
        var owner = Conn(1);
        // All three stand on x = 20 along z: shooter at 0, teammate at 3, enemy at 6. The ray
        // starts behind the shooter at z = −1 and runs forward through all of them.
        var shooter = Player(new Vector3(20, 0, 0), 0, owner);
        var mate = Player(new Vector3(20, 0, 3), 1);
        var enemy = Player(new Vector3(20, 0, 6), 5);
        // A collider on a layer outside the hit mask stops the server's ray no more than the client's.
        var glass = new GameObject("Glass");
        glass.AddComponent<BoxCollider>().size = new Vector3(2, 2, 1);
        // The glass stands between teammate and enemy at z = 4.5 on the default layer.
        glass.transform.position = new Vector3(20, 1, 4.5f);
        var wm = shooter.GetComponent<WeaponManager>();
        wm.currentWeapon.currentAmmo.Value = 30;
        Call(wm, "RpcFire", owner, new Vector3(20, 1.2f, -1), Vector3.forward, Vector3.zero, Vector3.zero);
        Assert.Equal(29, wm.currentWeapon.currentAmmo.Value);
        // Neither the shooter's own body nor the teammate takes damage. The enemy loses the
        // rifle's 20, and the magazine loses one round.
        Assert.Equal(new[] { 100, 100, 80 }, new[] { shooter, mate, enemy }.Select(g => g.GetComponent<PlayerHealth>().currentHealth.Value));
        foreach (var g in new[] { shooter, mate, enemy, glass }) Object.Destroy(g);
        Frames(1);
    }

    [Fact]
    public void KillFeed_NamesSlotsByTeamAndOthersAsWorldOrUnknown()
    {
        var hud = Object.Instantiate(HudPrefab);
        // Slot 3 becomes blue 04 and slot 7 becomes red 03: the number is the slot within its team
        // plus one (7 − 5 + 1 = 3).
        KillFeedManager.Instance.ShowKill(3, 7);
        // Killer −1 gives the grey world label. Victim 12, outside 0–9, gives the unknown-target
        // text without colour.
        KillFeedManager.Instance.ShowKill(-1, 12);
        var items = hud.GetComponentsInChildren<KillFeedItem>();
        Assert.Equal(("<color=#2A52BE>蓝队_04</color>", "<color=#B22222>红队_03</color>"), (items[0].killerText.text, items[0].victimText.text));
        Assert.Equal(("<color=#808080>世界环境</color>", "未知目标"), (items[1].killerText.text, items[1].victimText.text));
        Object.Destroy(hud);
        Frames(1);
    }

    [Fact]
    public void Chat_EscapesOnlyTheOpeningBracket()
    {
        var escape = typeof(PlayerChat).GetMethod("EscapeRichText", BindingFlags.Static | BindingFlags.NonPublic);
        // Only '<' is wrapped in noparse, '>' is left as it is, and null gives an empty string.
        Assert.Equal("a<noparse><</noparse>b>c", escape.Invoke(null, new object[] { "a<b>c" }));
        Assert.Equal("", escape.Invoke(null, new object[] { null }));
    }

    [Fact]
    public void Volume_SliderValueBecomesDecibelsClampedAtMinus80()
    {
        var bgm = Object.FindFirstObjectByType<BGMController>();
        float Master(float v) { bgm.SetMasterVolumeReal(v); BGMController.GlobalMainMixer.GetFloat("MasterVolume", out float db); return db; }
        // 20·log10(0.5) ≈ −6.02 and 20·log10(1) = 0. Zero would be −∞ and is held at −80. The
        // third argument compares to two decimal places.
        Assert.Equal(-6.02f, Master(0.5f), 2);
        Assert.Equal(0f, Master(1f), 2);
        Assert.Equal(-80f, Master(0f), 2);
    }

    [Fact]
    public void PanelStack_ShowsOnlyTheTopAndRestoresBelowOnPop()
    {
        var stack = new GameObject("Stack").AddComponent<UIPanelStack>();
        GameObject a = new GameObject("A"), b = new GameObject("B");
        stack.PushPanel(a);
        stack.PushPanel(b);
        // Pushing the panel already on top is ignored, so the count stays 2.
        stack.PushPanel(b);
        Assert.Equal((false, true, 2), (a.activeSelf, b.activeSelf, stack.GetStackCount()));
        // Pop hides b and shows a again.
        stack.PopPanel();
        Assert.Equal((true, false), (a.activeSelf, b.activeSelf));
        stack.PopPanel();
        // Popping an empty stack does nothing.
        stack.PopPanel();
        stack.PushPanel(a);
        stack.PushPanel(b);
        // ClearStack hides every panel it held and empties the stack.
        stack.ClearStack();
        Assert.Equal((false, false, 0), (a.activeSelf, b.activeSelf, stack.GetStackCount()));
        // Instance is set back to the scene HUD's stack so that later tests do not use the one
        // made here.
        UIPanelStack.Instance = Object.FindFirstObjectByType<CustomNetworkHUD>().GetComponent<UIPanelStack>();
    }

    [Fact]
    public void AmmoHud_TurnsRedAtTwentyPercentOfTheMagazineAndAtLeastOne()
    {
        var hud = Object.Instantiate(HudPrefab);
        var ui = hud.GetComponent<UIManager>();
        var p = Player(new Vector3(0, 0, 70), 0);
        var rifle = p.GetComponent<WeaponManager>().weaponInventory[0];
        var ammo = hud.transform.Find("AmmoText").GetComponent<TextMeshProUGUI>();
        ui.BindToWeapon(rifle);
        Color At(int current) { ui.UpdateAmmoUI(current); return ammo.color; }
        // 20% of the 30-round magazine is 6: the text is red at 6 and white from 7 up.
        Assert.Equal((Color.red, Color.white), (At(6), At(7)));
        rifle.maxMagazineAmmo = 4;
        // For a 4-round magazine 20% is 0.8, so the limit rises to 1: red at 1, white at 2.
        Assert.Equal((Color.red, Color.white), (At(1), At(2)));
        Object.Destroy(hud);
        Object.Destroy(p);
        Frames(1);
    }

    [Fact]
    public void LoadingScreen_ClampsProgressToTheBar()
    {
        var go = new GameObject("Loading");
        var loading = go.AddComponent<LoadingScreenUI>();
        loading.progressBarFill = go.AddComponent<UnityEngine.UI.Image>();
        loading.percentageText = new GameObject("Percent").AddComponent<TextMeshProUGUI>();
        loading.UpdateProgress(1.7f, "x");
        // The bar is read after 120 frames. An input of 1.7 shows as 100% with the fill at most 1,
        // and −2 shows as 0%.
        Frames(120);
        Assert.Equal(("100%", true), (loading.percentageText.text, loading.progressBarFill.fillAmount <= 1f));
        loading.UpdateProgress(-2f, "y");
        Frames(120);
        Assert.Equal("0%", loading.percentageText.text);
        Object.Destroy(go);
    }

    [Fact]
    public void Hud_RoomsMapToPortsAndSettingsAreWrittenOnlyAfterAChange()
    {
        var hud = Object.FindFirstObjectByType<CustomNetworkHUD>();
        ushort PortOf(int room) { hud.SelectAndJoinRoom(room); return InstanceFinder.TransportManager.Transport.GetPort(); }
        // Room 1 joins 7770 and room 2 joins 7771. Room 5, beyond those two, also lands on 7771.
        Assert.Equal(new ushort[] { 7770, 7771, 7771 }, new[] { PortOf(1), PortOf(2), PortOf(5) });
        // This stops the connection that the joins started, so no client is left trying to
        // connect.
        InstanceFinder.ClientManager.StopConnection();
        string prefs = Path.Combine(Home, ".playerprefs");
        hud.SetSFXVolume(0.3f);
        // A changed SFX volume makes saveData write it to .playerprefs in the temporary home.
        hud.saveData();
        Assert.Contains("SavedSFXVolume\tf\t0.3", File.ReadAllText(prefs));
        File.Delete(prefs);
        // With no change since the last save, saveData writes nothing, so the deleted file is not
        // created again.
        hud.saveData();
        Assert.False(File.Exists(prefs));
    }
}
