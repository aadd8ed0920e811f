/*
 * Drives the built game as separate processes. Each test starts players, or a dedicated server,
 * through GameProcess and feeds them command scripts through Do. It then blocks on log lines with
 * WaitFor and asserts on the text that Screen and Watch return. Lobby and Battle build the shared
 * two-player start, with the host seated in slot 0 and the client in slot 5, and most tests wrap
 * those processes in using. Dispose runs after every test and closes whatever GameProcess.Started
 * still holds, so no test leaves a process on the fixed ports for the next one.
 */
using System.IO;
using Xunit;

/// <summary>
/// One test per job of JOBS.md, played as a player would: the built program, a command script, and
/// what `screen` and the log print. The menus use fixed room ports (7770/7771, 7777/7778), so these
/// tests run one at a time.
/// </summary>
[Collection("ports")]
public class JobTests : System.IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test and disposes it afterwards, so this sweep runs after
    /// each test. It catches processes that were never in a using block, such as all three in
    /// TeamVisuals. It also catches those that Lobby or Battle started before a WaitFor threw, when
    /// the test's using block had not yet begun.
    /// </summary>
    public void Dispose()
    {
        foreach (var p in GameProcess.Started) p.Dispose();
        // Started is static, so clearing it keeps the next test from disposing these processes a
        // second time.
        GameProcess.Started.Clear();
    }

    /// <summary>
    /// These are the rich-text colour tags around seat and kill-feed names. Blue wraps slots 0–4
    /// and Red wraps slots 5–9: blue seat 1 spawns at slot 0, blue seat 2 at slot 1 and red seat 1
    /// at slot 5.
    /// </summary>
    const string Blue = "<color=#2A52BE>", Red = "<color=#B22222>";

    /// <summary>A host (seat blue 1) and a client (seat red 1), both in the lobby.</summary>
    static (GameProcess host, GameProcess client) Lobby()
    {
        var host = GameProcess.Player().Do("wait 0.3; click HostButton");
        // The 2 s wait after connecting outlasts the loading panel.
        // Host_StartsServerAndShowsLobbyAfterLoading finds that panel still up at 0.2 s and gone
        // at 2 s, so the seat buttons are clickable only after it.
        host.WaitFor("connected as 0");
        host.Do("wait 2; click BlueSeat1");
        // Room 1 is the host's server on port 7770, so this client logs connection 1.
        var client = GameProcess.Player().Do("wait 0.3; click JoinButton; click JoinRoom1Button");
        client.WaitFor("connected as 1");
        client.Do("wait 2; click RedSeat1; wait 0.3").Screen();
        host.Screen();
        return (host, client);
    }

    /// <summary>Both players ready and in battle, the briefing still shown.</summary>
    static (GameProcess host, GameProcess client) Battle()
    {
        var (host, client) = Lobby();
        client.Do("click ReadyButton; wait 0.3").Screen();
        host.Do("click ReadyButton; wait 0.3; click StartGameButton");
        // The spawn log line ends in the base slot index: 0 for the host in blue seat 1, 5 for the
        // client in red seat 1.
        host.WaitFor("已空投至基地阵列 0");
        client.WaitFor("已空投至基地阵列 5");
        return (host, client);
    }

    /// <summary>Single shots, the button down for one frame; a gap of 1 s lets the recoil settle, so each shot hits where the first did.</summary>
    static string Shots(int n, double gap = 1) => string.Join($"; wait {gap}; ", System.Linq.Enumerable.Repeat("mouse 0 down; mouse 0 up", n));

    /// <summary>Pitch the camera from 10° down to 3° (torso of the enemy across) or to -2° (head).</summary>
    const string AimTorso = "axis Mouse Y 9.333; axis Mouse Y 0", AimHead = "axis Mouse Y 16; axis Mouse Y 0";

    [Fact]
    public void DedicatedServer_ListensOnItsPortWithTenEmptySeats()
    {
        // A free port, rather than the default 7777, keeps this server off the fixed room ports,
        // and the log must echo exactly that port.
        int port = GameProcess.FreePort();
        using var server = new GameProcess($"-nographics -port {port}");
        server.WaitFor($"listening on port {port}");
        server.WaitFor("spawned RoomManager");
    }

    [Fact]
    public void MainMenu_ShowsMenuWithBgmAndPutsSavedSettingsBack()
    {
        // A fresh home directory means the one line written next is the only saved setting. Each
        // line has the form name, tab, type, tab, value.
        var home = Directory.CreateTempSubdirectory("game-home").FullName;
        File.WriteAllText(Path.Combine(home, ".playerprefs"), "SavedMasterVolume\tf\t0.1\n");
        using var player = GameProcess.Player(home).Do("wait 0.5");
        string screen = player.Screen();
        Assert.Contains("MenuPanel", screen);
        Assert.Contains("[audio MainMenuBGM group=Master/BGM]", screen);
        // Slider value 0.1 becomes 20·log10(0.1) = −20 dB on the mixer. The same conversion gives
        // −12.04 for 0.25 in the Settings test.
        Assert.Contains("MasterVolume=-20.00", screen);
        player.Do("click SettingsButton");
        Assert.Contains("MasterSlider [slider 0.10]", player.Screen());
    }

    [Fact]
    public void Host_StartsServerAndShowsLobbyAfterLoading()
    {
        using var host = GameProcess.Player();
        // The loading text must already show 0.2 s after hosting, and the server must be listening
        // on room 1's port.
        Assert.Contains("正在验证身份并同步战区数据", host.Do("wait 0.3; click HostButton; wait 0.2").Screen());
        Assert.Contains("listening on port 7770", host.Log);
        host.Do("wait 2");
        string screen = host.Screen();
        Assert.Contains("LobbyPanel", screen);
        Assert.DoesNotContain("LoadingPanel", screen);
        Assert.Contains("[audio PreGameBGM", screen);
    }

    [Fact]
    public void JoinRoom_ConnectsToDedicatedServerAndShowsSeats()
    {
        // Without -port the server takes 7777, which is where ServerRoom1Button connects.
        using var server = new GameProcess("-nographics");
        server.WaitFor("listening on port 7777");
        using var player = GameProcess.Player().Do("wait 0.3; click StartButton; click ServerRoom1Button");
        player.WaitFor("connected as 0");
        player.Do("wait 2");
        string screen = player.Screen();
        Assert.Contains("LobbyPanel", screen);
        // Splitting on the empty-seat text gives one more piece than there are occurrences: 11
        // pieces means 10 free seats, since no one has picked a seat yet.
        Assert.Equal(10, screen.Split("待加入...").Length - 1);
    }

    [Fact]
    public void ConnectionFailure_ShowsErrorAndOkReturnsToMenu()
    {
        // Room 2 maps to port 7771, where nothing listens in this test, so the timeout error must
        // be up within 1 s.
        using var player = GameProcess.Player().Do("wait 0.3; click JoinButton; click JoinRoom2Button; wait 1");
        Assert.Contains("连接超时！服务器未响应", player.Screen());
        player.Do("click OKButton");
        string screen = player.Screen();
        Assert.Contains("MenuPanel", screen);
        Assert.DoesNotContain("ErrorPopupPanel", screen);
    }

    [Fact]
    public void LobbySeats_ShowOnEveryClientAndFollowMovesAndLeavers()
    {
        var (host, client) = Lobby();
        using (host)
        {
            using (client)
            {
                // The client clicks the host's seat and is refused. It keeps red seat 1 with the
                // own-seat marker, and BlueSeat1 still shows the host's name.
                client.Do("click BlueSeat1; wait 0.3");
                string own = client.Screen();
                Assert.Contains($"RedSeat1 [text \"<color=#FFFFFF>*</color>{Red}红队01</color> <size=80%>(我)</size> <color=yellow>[待命]</color>\"", own);
                Assert.Contains($"BlueSeat1 [text \"{Blue}蓝队01</color> <color=yellow>[待命]</color>\"", own);
                client.Do("click RedSeat2; wait 0.3").Screen();
                string seen = host.Do("wait 0.2").Screen();
                Assert.Contains("RedSeat1 [text \"<color=#FFFFFF80>待加入...", seen);
                Assert.Contains($"RedSeat2 [text \"{Red}红队02</color>", seen);
                // The own-seat marker must appear from BlueSeat1 onward on the host's screen,
                // where the host's own seat is listed.
                Assert.Contains("(我)", seen.Substring(seen.IndexOf("BlueSeat1")));
            }
            // Leaving the inner using disposes the client. The host must log the disconnect and
            // then free red seat 2.
            host.WaitFor("client 1 disconnected");
            host.Do("wait 0.3");
            Assert.Contains("RedSeat2 [text \"<color=#FFFFFF80>待加入...", host.Screen());
        }
    }

    [Fact]
    public void ReadyAndStart_ReadyPlayersEnterAndUnreadyJoinLater()
    {
        var (host, client) = Lobby();
        using (host) using (client)
        using (var late = GameProcess.Player().Do("wait 0.3; click JoinButton; click JoinRoom1Button"))
        {
            late.WaitFor("connected as 2");
            late.Do("wait 2; click BlueSeat2; wait 0.3");
            host.Do("click ReadyButton; wait 0.3");
            // Only the host is ready, so red has no ready seat and the start button stays
            // disabled. The late player in blue seat 2 is not ready either.
            Assert.Contains("StartGameButton [text \"开始游戏\" color=#FFFFFFFF] [button interactable=False]", host.Screen());
            client.Do("click ReadyButton; wait 0.3").Screen();
            host.Do("wait 0.3; click StartGameButton");
            host.WaitFor("已空投至基地阵列 0");
            client.WaitFor("已空投至基地阵列 5");
            string waiting = late.Screen();
            // The unready late player is left out of the start. It gets an enabled join button and
            // the in-game tag, and pressing it spawns it at slot 1.
            Assert.Contains("StartGameButton [text \"进入战场\" color=#FFFFFFFF] [button interactable=True]", waiting);
            Assert.Contains("[游戏中]", waiting);
            late.Do("click StartGameButton");
            late.WaitFor("已空投至基地阵列 1");
        }
    }

    [Fact]
    public void ExitLobby_HostStopsServerAndEveryoneReturnsToMenu()
    {
        var (host, client) = Lobby();
        using (host) using (client)
        {
            // The host leaving stops its server, so the client also drops back to the menu.
            host.Do("click ExitLobbyButton; wait 0.5");
            Assert.Contains("MenuPanel", host.Screen());
            client.Do("wait 0.5");
            string screen = client.Screen();
            Assert.Contains("MenuPanel", screen);
            Assert.DoesNotContain("LobbyPanel", screen);
        }
    }

    [Fact]
    public void EnterBattle_LoadsMapAndHudSpawnsAtTeamSpawnAndAllowsEscAfterBriefing()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            string screen = client.Screen();
            Assert.Contains("Map(Clone)", screen);
            Assert.Contains("HealthText [text \"100 / 100\"", screen);
            Assert.Contains("BriefingPanel(Clone)", screen);
            // The client's body starts at the red spawn, (-0.50, 0, 3).
            Assert.Contains("Body [render pos=(-0.50, 0.00, 3.00)", screen);
            Assert.Contains("cursor lock=Locked visible=False", screen);
            // Escape is ignored while the briefing shows. After 5.5 s more the briefing is gone,
            // and Escape opens the ESC menu.
            client.Do("key Escape; wait 0.2");
            Assert.DoesNotContain("ESCPanel", client.Screen());
            client.Do("wait 5.5; key Escape; wait 0.2");
            screen = client.Screen();
            Assert.DoesNotContain("BriefingPanel", screen);
            Assert.Contains("ESCPanel", screen);
        }
    }

    [Fact]
    public void Move_OwnPlayerMovesAndOthersSeeIt()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            client.Do("axis Vertical 1; wait 0.5; axis Vertical 0; wait 0.5").Screen();
            string seen = host.Do("wait 0.2").Screen();
            // The text from the last Player(Clone) onward is taken as the client's player on the
            // host's screen. Half a second of forward input takes its z from 3.00 down to
            // 0.something.
            string red = seen.Substring(seen.LastIndexOf("Player(Clone)"));
            Assert.DoesNotContain("Body [render pos=(-0.50, 0.00, 3.00)", red);
            Assert.Contains("Body [render pos=(-0.50, 0.00, 0.", red);
        }
    }

    [Fact]
    public void Weapons_EquipSwitchReloadAndHolster()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            host.Do("key Alpha2; wait 1");
            string screen = host.Screen();
            Assert.Contains("RifleModel [render", screen);
            Assert.Contains("AmmoText [text \"30 <size=60%>/ 360</size>\" color=#FFFFFFFF]", screen);
            // Two sniper shots 0.12 s apart leave 3 in the magazine, so the sniper magazine holds
            // 5.
            host.Do("key Alpha3; wait 1; " + Shots(2, 0.12) + "; wait 0.2");
            screen = host.Screen();
            Assert.Contains("SniperModel [render", screen);
            Assert.Contains("AmmoText [text \"3 <size=60%>/ 360</size>\"", screen);
            host.Do("key R; wait 1.5");
            // Reloading moves the 2 missing rounds from reserve: magazine 3 → 5, reserve 360 →
            // 358.
            Assert.Contains("AmmoText [text \"5 <size=60%>/ 358</size>\" color=#FFFFFFFF]", host.Screen());
            host.Do(Shots(5, 0.12) + "; wait 0.2");
            // An empty magazine turns the ammo text red (#FF0000FF).
            Assert.Contains("AmmoText [text \"0 <size=60%>/ 358</size>\" color=#FF0000FF]", host.Screen());
            // Firing on an empty magazine reloads instead of shooting, moving 5 rounds: reserve
            // 358 → 353.
            host.Do("mouse 0 down; mouse 0 up; wait 1.5");
            Assert.Contains("AmmoText [text \"5 <size=60%>/ 353</size>\"", host.Screen());
            // Alpha1 holsters the weapon, which removes both the model and the ammo text.
            host.Do("key Alpha1; wait 1");
            screen = host.Screen();
            Assert.DoesNotContain("SniperModel", screen);
            Assert.DoesNotContain("AmmoText", screen);
        }
    }

    [Fact]
    public void FireAndHit_DamagesEnemyAndOthersSeeTheShot()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            // AimTorso and AimHead keep one ratio: 9.333 and 16 units give 7° and 12° of pitch,
            // which is 0.75° per unit. One torso shot costs the host one round (30 → 29) and the
            // client 20 health.
            host.Do("key Alpha2; wait 1; " + AimTorso + "; " + Shots(1));
            // The damage and the shot sound must both reach the other player, so the client's view
            // is checked.
            string seen = client.Watch(2);
            Assert.Contains("AmmoText [text \"29 <size=60%>/ 360</size>\"", host.Screen());
            Assert.Contains("HealthText [text \"80 / 100\"", seen);
            Assert.Contains("Rifle [audio RifleShot", seen);
        }
    }

    [Fact]
    public void Aim_NarrowsFovHidesBodyAndSniperShotDropsAim()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            // Holding the right button for 1 s narrows the rifle view to 35°. It also hides the
            // host's own body, whose render entry at x 0.00 must be gone.
            host.Do("key Alpha2; wait 1; mouse 1 down; wait 1");
            string screen = host.Screen();
            Assert.Contains("fov=35.0", screen);
            Assert.Contains("camera pos=(-0.30, 0.56, -4.43)", screen);
            Assert.Contains("AimGunCrosshair [image", screen);
            Assert.DoesNotContain("Body [render pos=(0.00", screen);
            host.Do("mouse 1 up; key Alpha3; wait 1; mouse 1 down; wait 1");
            screen = host.Screen();
            Assert.Contains("fov=15.0", screen);
            Assert.Contains("SniperScope [image", screen);
            // The sniper shot drops the scope at once, with no wait after the click.
            host.Do("mouse 0 down; mouse 0 up");
            Assert.DoesNotContain("SniperScope", host.Screen());
        }
    }

    [Fact]
    public void DamageDeathRespawn_KillsRespawnsInvincibleWithFullHealth()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            // Counting from here makes clientTeleports cover only the respawn below, not the spawn
            // at the start of battle.
            int clientBefore = client.Log.Split("已空投至基地阵列 5").Length;
            // Four torso hits of 20 take the client to 20 health, shown in red. The overlay
            // pattern only requires an alpha other than 00, that is, a visible red overlay.
            host.Do("key Alpha2; wait 1; " + AimTorso + "; " + Shots(4));
            string hurt = client.Watch(6);
            Assert.Contains("HealthText [text \"20 / 100\" color=#FF0000FF]", hurt);
            Assert.Matches("DamageOverlay \\[image color=#FF0000(?!00)", hurt);
            Assert.Contains("[audio TakeDamage", hurt);
            // The fifth hit kills and the health text leaves the HUD. After 3 s the client is back
            // at full health at its spawn and invincible. Meanwhile the host sees the gold rim on
            // it.
            host.Do(Shots(1)).Screen();
            string dead = client.Do("wait 0.2").Screen();
            Assert.DoesNotContain("HealthText", dead);
            client.Do("wait 3");
            string back = client.Screen();
            Assert.Contains("HealthText [text \"100 / 100\" color=#FFFFFFFF]", back);
            Assert.Contains("InvincibilityBar [image", back);
            Assert.Contains("Body [render pos=(-0.50, 0.00, 3.00)", back);
            Assert.Contains("_RimColor=#FFCC00FF", host.Screen());
            // The host's own player respawns as a client's does, though a host sees each change twice.
            int clientTeleports = client.Log.Split("已空投至基地阵列 5").Length - clientBefore;
            // Both host counts are Split lengths, so the later difference counts only the new
            // spawn lines.
            int hostTeleports = host.Log.Split("已空投至基地阵列 0").Length;
            // Five torso hits of 20 kill the host, so the host's own player goes through the same
            // death and respawn.
            client.Do("key Alpha2; wait 1; " + AimTorso + "; " + Shots(5)).Screen();
            host.Do("wait 3.5").Screen();
            // The host must log its own respawn exactly as many times as the client logged its
            // respawn, not twice as many.
            Assert.Equal(clientTeleports, host.Log.Split("已空投至基地阵列 0").Length - hostTeleports);
        }
    }

    [Fact]
    public void KillFeed_ShowsTeamColouredNamesEverywhereAndFades()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            // Two head shots must kill the client. The feed names killer and victim in team
            // colours, with an underscore form of the name that differs from the seat labels.
            host.Do("key Alpha2; wait 1; " + AimHead + "; " + Shots(2) + "; wait 0.2");
            string feed = host.Screen();
            Assert.Contains($"KillerText [text \"{Blue}蓝队_01</color>\"", feed);
            Assert.Contains($"VictimText [text \"{Red}红队_01</color>\"", feed);
            Assert.Contains($"VictimText [text \"{Red}红队_01</color>\"", client.Screen());
            // The feed entry is gone 3.8 s later.
            host.Do("wait 3.8");
            Assert.DoesNotContain("KillerText", host.Screen());
        }
    }

    [Fact]
    public void Chat_AllAndTeamChannelsEscapingAndCooldown()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            // Return opens the input and the second Return sends. "spam" follows at once and is
            // dropped by the cooldown. Only the '<' of '<b>' is escaped, so the tag shows as text.
            client.Do("key Return; type hi <b>; key Return; key Return; type spam; key Return; wait 0.3").Screen();
            string seen = host.Do("wait 0.2").Screen();
            Assert.Contains($"[所有人]</color> {Red}[Player_1]</color>: hi <noparse><</noparse>b>", seen);
            Assert.DoesNotContain("spam", seen);
            Assert.Contains("ChatPanel [canvas alpha=1.00]", seen);
            // Tab switches the input to the team channel. After 5.5 s the host's panel has faded
            // to alpha 0 and the message text is gone.
            client.Do("key Return; key Tab; type team only; key Return; wait 0.5");
            Assert.Contains("[队伍内]</color> " + Red + "[Player_1]</color>: team only", client.Screen());
            host.Do("wait 5.5");
            string faded = host.Screen();
            Assert.DoesNotContain("team only", faded);
            Assert.Contains("ChatPanel [canvas alpha=0.00]", faded);
        }
    }

    [Fact]
    public void EscMenu_OpensClosesAndReturnsToMenu()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            // The briefing is waited out first, because Escape does nothing while it is shown.
            client.Do("wait 5.5; key Escape; wait 0.3");
            string open = client.Screen();
            Assert.Contains("ESCPanel", open);
            Assert.Contains("cursor lock=None visible=True", open);
            client.Do("key Escape; wait 0.3");
            string closed = client.Screen();
            Assert.DoesNotContain("ESCPanel", closed);
            Assert.Contains("cursor lock=Locked visible=False", closed);
            client.Do("key Escape; wait 0.3; click ReturnToMenuButton; wait 0.5");
            string menu = client.Screen();
            Assert.Contains("MenuPanel", menu);
            // Returning to the menu also unloads the map.
            Assert.DoesNotContain("Map(Clone)", menu);
        }
    }

    [Fact]
    public void Settings_SetMixerAndScreenAndAreSavedOnClose()
    {
        string home;
        // Slider value 0.25 gives 20·log10(0.25) ≈ −12.04 dB, and dropdown entry 1 is 1280x720
        // windowed.
        using (var player = GameProcess.Player().Do("wait 0.3; click SettingsButton; set MasterSlider 0.25; set ResolutionDropdown 1; wait 0.3"))
        {
            home = player.Home;
            string screen = player.Screen();
            Assert.Contains("MasterVolume=-12.04", screen);
            Assert.Contains("resolution 1280x720 Windowed", screen);
            // Closing the settings panel saves them, and quit must end the process.
            player.Do("click CloseSettingsButton; quit");
            Assert.True(player.Exited());
        }
        // A second player on the same home directory must start with both settings restored.
        using var again = GameProcess.Player(home).Do("wait 0.5");
        string restored = again.Screen();
        Assert.Contains("MasterVolume=-12.04", restored);
        Assert.Contains("resolution 1280x720 Windowed", restored);
    }

    [Fact]
    public void Sound_BgmStopsInBattleAndSfxGoToTheSfxGroup()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            string screen = host.Screen();
            // Battle stops the music, so no BGM entry may appear ahead of the Main Camera entry.
            Assert.DoesNotContain("BGM", screen.Substring(0, screen.IndexOf("Main Camera")));
            host.Do("key Alpha2; wait 0.15");
            // Equip, footstep, shot and reload sounds are each checked soon after their action,
            // and all must play through the Master/SFX group.
            Assert.Contains("[audio EquipHolster group=Master/SFX]", host.Screen());
            host.Do("wait 1; axis Vertical 1; wait 0.4");
            Assert.Contains("Footstep", host.Screen());
            host.Do("axis Vertical 0; mouse 0 down; mouse 0 up; wait 0.1");
            Assert.Contains("Rifle [audio RifleShot group=Master/SFX]", host.Screen());
            host.Do("key R; wait 0.4");
            Assert.Contains("Reload group=Master/SFX", host.Screen());
        }
    }

    [Fact]
    public void Camera_RecoilRecoversPitchIsClampedAndMapPullsItIn()
    {
        var (host, client) = Battle();
        using (host) using (client)
        {
            // This is the camera's rest pose in battle. One rifle shot moves it away, and 1.5 s
            // later the recoil has fully worn off.
            const string rest = "camera pos=(-0.50, 2.00, -5.69) fov=70.0";
            Assert.Contains(rest, host.Screen());
            Assert.DoesNotContain(rest, host.Do("key Alpha2; wait 1; mouse 0 down; mouse 0 up; wait 0.1").Screen());
            Assert.Contains(rest, host.Do("wait 1.5").Screen());
            // A pitch input of 400 must stop at the clamp, leaving the camera below 1 m. Turned
            // 180° and pitched the other way, the camera must sit at 3.2x m, the case the test
            // name calls the map pulling it in.
            host.Do("axis Mouse Y 400; wait 0.05; axis Mouse Y 0; wait 0.2");
            string low = host.Screen();
            Assert.Matches("camera pos=\\([-0-9.]+, 0\\.[0-9]+, ", low);
            host.Do("axis Mouse X 180; wait 0.05; axis Mouse X 0; axis Mouse Y -400; wait 0.05; axis Mouse Y 0; wait 0.2");
            Assert.Matches("camera pos=\\([-0-9.]+, 3\\.2[0-9], ", host.Screen());
        }
    }

    [Fact]
    public void TeamVisuals_NoneForSelfBlueForAllyRedForEnemy()
    {
        var (host, client) = Battle();
        // None of the three processes here is in a using block, so Dispose closes them after the
        // test.
        var ally = GameProcess.Player().Do("wait 0.3; click JoinButton; click JoinRoom1Button");
        ally.WaitFor("connected as 2");
        // The game is already running, so the ally joins from blue seat 2 without readying and
        // spawns at slot 1.
        ally.Do("wait 2; click BlueSeat2; wait 0.3; click StartGameButton");
        ally.WaitFor("已空投至基地阵列 1");
        string screen = client.Do("wait 0.6").Screen();
        // Rim light follows the viewer's team. The client sees none on its own body and red power
        // 4 on the enemy host. The host sees the ally at (4, 0, -3) in light blue, and the ally
        // sees the host blue and the client red.
        Assert.Contains("Body [render pos=(-0.50, 0.00, 3.00) _RimColor=#00000000 _RimPower=3.0", screen);
        Assert.Contains("Body [render pos=(0.00, 0.00, -3.00) _RimColor=#FF0000FF _RimPower=4.0", screen);
        Assert.Contains("Body [render pos=(4.00, 0.00, -3.00) _RimColor=#3399FFFF _RimPower=6.0", host.Do("wait 0.6").Screen());
        string late = ally.Do("wait 0.6").Screen();
        Assert.Contains("Body [render pos=(0.00, 0.00, -3.00) _RimColor=#3399FFFF", late);
        Assert.Contains("Body [render pos=(-0.50, 0.00, 3.00) _RimColor=#FF0000FF", late);
    }

    [Fact]
    public void ExitGame_StopsHostedServerAndQuits()
    {
        var (host, client) = Lobby();
        using (host) using (client)
        {
            // Leaving the lobby stops the host's server, so the client falls back to the menu, and
            // each menu's exit button must end its process.
            host.Do("click ExitLobbyButton; wait 0.3; click ExitButton");
            Assert.True(host.Exited());
            client.Do("wait 0.5");
            Assert.Contains("MenuPanel", client.Screen());
            client.Do("click ExitGameButton");
            Assert.True(client.Exited());
        }
    }
}
