/*
 * Runs the client's startup path end to end through xUnit facts. Each fact drives a started game
 * through fixture helpers and checks the resulting logs, on-screen texts, node states and
 * server-side records. The facts cover boot and network binding, guest sign-in across a server
 * outage, the socket hello and its timed reconnects, the maintenance lockout and the home HUD.
 * They also cover the camp guide, music and button sounds, persisted settings with re-login, the
 * confirm dialog and the UI manager. Several facts stop and start the fixture's server mid-run,
 * and Restart checks what survives a relaunch.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HotUpdate.Gameplay;
using HotUpdate.UI;
using UnityEngine;
using Xunit;

namespace HotUpdate.Tests
{
    /// <summary>J1–J7, J25, J30: the start, sign-in, socket, maintenance, home HUD, camp guide, sound, settings, dialog and UI manager.</summary>
    public sealed class StartJobTests : GameFixture
    {
        [Fact]
        public void J1_BootLogsAndBindsTheNetwork()
        {
            // The configured app version, resource version and CDN root must reappear verbatim in
            // the two boot log lines asserted below.
            Start(c => { c.AppVersion = "2.3.4"; c.ResVersion = "17"; c.CdnRoot = "https://cdn.example/res"; });
            // Waits for both the bootstrap component and the network status to reach the auth
            // step, so both boot log lines exist before Log is read.
            WaitFor(() => Find<GameplayBootstrap>() != null && Net.Status == "auth…");
            Assert.Contains("[HotUpdate.Entry] Start app=2.3.4 res=17", Log);
            Assert.Contains("[HotUpdate] Bootstrap ready. CDN=https://cdn.example/res", Log);
            Assert.Equal("HotUpdateRoot", Net.gameObject.name);
            // The HTTP base and the socket template both embed the fixture's Port; the {pid} and
            // {token} placeholders stay unfilled in the template.
            Assert.Equal("https://api.example:" + Port, Net.HttpBase);
            Assert.Equal("wss://api.example:" + Port + "/ws?pid={pid}&token={token}", Ctx.WsUrlTemplate);
        }

        [Fact]
        public void J2_GuestSignInWithTheServerDownThenBackKeepsThePid()
        {
            // Stopping the server before Start makes the first guest sign-in fail, so the failure
            // texts on both the status line and the reconnect panel can be checked.
            StopServer();
            Start();
            WaitText("Txt_Status", "登录服务连接失败，请重试");
            WaitText("Txt_Reconnect", "登录服务暂不可用，请重试。");
            // The server comes back first, then the reconnect button triggers the attempt that
            // must now succeed.
            StartServer();
            Click("Btn_Reconnect");
            WaitText("Txt_Status", "已连接");
            var pid = Net.Session.Pid;
            Assert.Equal("pid=" + pid, Text("Txt_Pid"));
            // Seen is searched for an intermediate snapshot that showed the signing-in status
            // together with the pid, not only the final connected state.
            Assert.Contains(Seen, s => s.Contains("Txt_Status: 登录成功，正在连接…") && s.Contains("Txt_Pid: pid=" + pid));
            Assert.False(Node("Panel_Reconnect").activeSelf);
            // The guest account name is built from the device id kept in PlayerPrefs.
            Assert.Equal("guest_" + PlayerPrefs.GetString("aigame.device_id"), Me.Username);
            // The password can't be told from the username.
            Assert.Null(Server.Logic.Login(Me.Username, "pw_" + PlayerPrefs.GetString("aigame.device_id"), out _));
            // Showing the same pid after Restart means the guest identity survives a relaunch on
            // this device.
            Restart();
            Assert.Equal("pid=" + pid, Text("Txt_Pid"));
        }

        [Fact]
        public void J3_SocketSaysHelloAndReconnectsAfterAnOutage()
        {
            // The versions set here are matched below against what the server recorded in the
            // socket hello.
            Home(c => { c.AppVersion = "2.3.4"; c.ResVersion = "17"; });
            var pid = Net.Session.Pid;
            // Hellos can hold records from other sessions, so they are filtered by this session's
            // pid and the latest is used.
            WaitFor(() => Server.Hellos.Any(h => h.SessionPid == pid));
            var hello = Server.Hellos.Last(h => h.SessionPid == pid);
            Assert.Equal((pid, "2.3.4", "17"), (hello.Pid, hello.App, hello.Res));
            Assert.Equal("已连接", Text("Txt_Status"));
            StopServer();
            WaitText("Txt_Reconnect", "正在重连…（第 1 次）");
            // Timing starts at the first retry to measure the delay before the second one.
            var first = Stopwatch.StartNew();
            Assert.Contains(Seen, s => Regex.IsMatch(s, "Txt_Reconnect: 网络已断开（.+），正在重连…"));
            WaitText("Txt_Reconnect", "正在重连…（第 2 次）", 10);
            // The second try should come about 2 s after the first; 1.8 s leaves slack for frame
            // timing.
            Assert.True(first.Elapsed.TotalSeconds > 1.8, "retried after " + first.Elapsed.TotalSeconds + " s, not 2 s");
            var second = Stopwatch.StartNew();
            StartServer();
            Click("Btn_Reconnect");
            WaitText("Txt_Status", "已连接", 10);
            // The next automatic try is 4 s after the second failure; the button connects before it.
            Assert.True(second.Elapsed.TotalSeconds < 3.5, "reconnected only after " + second.Elapsed.TotalSeconds + " s");
            Assert.False(Node("Panel_Reconnect").activeSelf);
            // The restored socket must send a fresh hello carrying the same pid.
            WaitFor(() => Server.Hellos.Any(h => h.Pid == pid));
        }

        [Fact]
        public void J4_MaintenanceShowsItsNoticeAndLocksTheClient()
        {
            Home();
            Server.BroadcastMaintenance("停机维护至 18:00");
            WaitText("Txt_Title", "维护公告");
            Assert.Equal("停机维护至 18:00", Text("Txt_Message"));
            Assert.Equal("服务器维护中", Text("Txt_Status"));
            // The maintenance notice makes the client drop its socket, so the server ends with no
            // open sockets.
            WaitFor(() => Server.SocketCount == 0, 10);
            // The hello count is recorded so that any later reconnect would show up as an extra
            // hello.
            var hellos = Server.Hellos.Count;
            Click("Btn_Ok");
            Click("Btn_Settings");
            Click("Btn_NavPets");
            // The 2.5 s covers the 2 s first-retry delay seen in J3, so a reconnect attempt would
            // appear as a new socket or hello; navigation must also stay on the main HUD with no
            // dialog.
            RunFor(2.5);
            Assert.Equal(("UI_MainHUD", (string)null), (PageName, Host.Console.Dialog()?.name));
            Assert.Equal((0, hellos), (Server.SocketCount, Server.Hellos.Count));
            Assert.False(Node("Panel_Reconnect").activeSelf);
        }

        [Fact]
        public void J5_HomeHudShowsTheServerStateAndRoutesItsButtons()
        {
            // A configured notice is shown as a dialog first and must be dismissed before the HUD
            // fields are read.
            Home(c => c.Notice = "今晚 20:00 更新");
            WaitText("Txt_Title", "公告");
            Assert.Equal("今晚 20:00 更新", Text("Txt_Message"));
            Click("Btn_Ok");
            var s = Me.State;
            // The stage shown on the HUD is looked up from the server config by the player's
            // unlocked stage.
            var stage = Server.Logic.Config.Stage(s.UnlockedStage);
            Assert.Equal("Lv. " + s.level, Text("Txt_Level"));
            // "N0" formats with group separators and no decimals under the current culture, for
            // example 12345 as "12,345" in an English culture.
            Assert.Equal(s.coins.ToString("N0"), Text("Txt_Coin"));
            Assert.Equal(s.balls.ToString(), Text("Txt_Pinballs"));
            Assert.Equal("发射第一枚弹珠", Text("Txt_Task"));
            Assert.Equal(Server.Logic.Config.chapter, Text("Txt_Chapter"));
            Assert.Equal(stage.code + " · " + stage.name, Text("Txt_Stage"));
            // Dots are expected on mail, rewards and daily but not on tasks.
            Assert.Equal((true, true, true, false), (Node("Dot_Mail").activeSelf, Node("Dot_Rewards").activeSelf, Node("Dot_Daily").activeSelf, Node("Dot_Tasks").activeSelf));
            Assert.True(Ctx.MainUiReady);
            // The home camp scene is unavailable in the test; the HUD still reports ready and only
            // a log line records it.
            Assert.Contains(Log, l => l.Contains("[HomeCamp] Scene unavailable"));
            // The diamond button opens the resource bag dialog, whose message lists coins and
            // candy.
            Click("Btn_Diamond");
            WaitText("Txt_Title", "资源背包");
            Assert.Contains("金币 " + s.coins + " · 糖果 " + s.candy, Text("Txt_Message"));
            Click("Btn_Close");
            Click("Btn_NavPets");
            WaitFor(() => PageName == "UI_PrototypePets");
            Click("Btn_Back");
            WaitFor(() => PageName == "UI_MainHUD");
        }

        [Fact]
        public void J6_CampGuideWalksAndTalksWithoutRepeating()
        {
            Start();
            WaitFor(() => Find<HomeExplorerPresenter>() != null);
            var presenter = Find<HomeExplorerPresenter>();
            // Hidden while its boot loads the guide, then shown again: the guide still boots.
            Assert.False(presenter.Ready);
            // The presenter is toggled off and on while Ready is still false.
            presenter.gameObject.SetActive(false);
            presenter.gameObject.SetActive(true);
            WaitFor(() => presenter.Ready);
            var guide = Find<ExplorerPuppet>().transform;
            var animator = guide.GetComponent<Animator>();
            var start = guide.position;
            // Running time at 4× lets the guide's walk happen inside the 10 s wait.
            Time.timeScale = 4f;
            bool swung = false, walked = false;
            // The |= latches keep swung and walked true once seen in any poll, and the
            // non-short-circuit & evaluates every term each poll so both latches keep updating;
            // only the distance moved beyond 0.2 is checked live.
            WaitFor(() => (swung |= guide.Find("LegL").localEulerAngles.x != 0f) & (walked |= animator.GetInteger("Motion") == 1)
                & (start - guide.position).magnitude > 0.2f, 10);
            // With time frozen, two frames let the guide settle into idle: Motion back to 0 and
            // the leg angle reset.
            Time.timeScale = 0f;
            Frame();
            Frame();
            Assert.Equal((0, 0f), (animator.GetInteger("Motion"), guide.Find("LegR").localEulerAngles.x));
            Time.timeScale = 1f;
            string last = null;
            // Across 30 clicks each talk line must differ from the one just before it.
            for (int i = 0; i < 30; i++)
            {
                Click("Btn_Explorer");
                Assert.NotEqual(last, Text("Txt_ExplorerTalk"));
                last = Text("Txt_ExplorerTalk");
            }
            // Timing starts at the last click; the bubble must hide between 3.3 s and 8 s later.
            var shown = Stopwatch.StartNew();
            WaitFor(() => !Node("Panel_ExplorerTalk").activeSelf, 8);
            Assert.InRange(shown.Elapsed.TotalSeconds, 3.3, 8);
        }

        [Fact]
        public void J7_MenuMusicFollowsThePageAndButtonsPlayTheirSounds()
        {
            Home();
            WaitFor(() => Find<MainMenuMusic>() != null && Find<UiSfx>() != null);
            var music = Find<MainMenuMusic>().Source;
            var sfx = Find<UiSfx>().Source;
            Assert.True(music.isPlaying);
            Click("Btn_NavPinball");
            WaitFor(() => PageName == "UI_PrototypePinball");
            // Opening the pinball page stops the menu music and plays the navigate sound.
            Assert.Equal((false, "UiNavigate"), (music.isPlaying, sfx.lastOneShot.name));
            Click("Btn_Back");
            // No wait is used here, so going back resumes the music and plays the close sound
            // within the click itself.
            Assert.Equal((true, "UiClose"), (music.isPlaying, sfx.lastOneShot.name));
            Click("Btn_Settings");
            WaitFor(() => PageName == "UI_PrototypeSettings");
            Click("Btn_ToggleMusic");
            Assert.Equal((false, "UiToggle"), (music.isPlaying, sfx.lastOneShot.name));
            Click("Btn_ToggleSfx");
            // Once sound effects are off, cycling quality and closing the page must add no
            // one-shots, so the count is compared before and after.
            var played = sfx.oneShotCount;
            Click("Btn_CycleQuality");
            Click("Btn_Close");
            Assert.Equal(played, sfx.oneShotCount);
        }

        [Fact]
        public void J25_SettingsAreKeptAppliedAndReloginKeepsTheAccount()
        {
            Home();
            var pid = Net.Session.Pid;
            Click("Btn_Settings");
            WaitFor(() => PageName == "UI_PrototypeSettings");
            // Defaults: music and sound effects on, standard quality at quality level 3.
            Assert.Equal(("开启", "开启", "标准", 3), (Text("Txt_ToggleMusic"), Text("Txt_ToggleSfx"), Text("Txt_CycleQuality"), QualitySettings.GetQualityLevel()));
            Assert.Equal(("不可用", "振动反馈（当前平台不可用）"), (Text("Txt_ToggleVibrate"), Text("Txt_VibrateInfo")));
            Assert.Contains("[Btn_ToggleVibrate] (disabled)", Screen);
            Assert.StartsWith("探险家 ID  " + pid + "\n账号  guest_" + PlayerPrefs.GetString("aigame.device_id"), Text("Txt_AccountInfo"));
            Click("Btn_ToggleMusic");
            Click("Btn_ToggleSfx");
            // The three clicks turn music and sound effects off and step quality from 3 to 5; the
            // listener volume drops to 0 at once.
            Click("Btn_CycleQuality");
            Assert.Equal(0f, AudioListener.volume);
            // Restart checks that all three settings were stored and are applied again at launch.
            Restart();
            Assert.Equal((0f, 5), (AudioListener.volume, QualitySettings.GetQualityLevel()));
            Click("Btn_Settings");
            WaitFor(() => PageName == "UI_PrototypeSettings");
            Assert.Equal(("关闭", "关闭", "精细"), (Text("Txt_ToggleMusic"), Text("Txt_ToggleSfx"), Text("Txt_CycleQuality")));
            // The code keeps account deletion closed: its button is never interactable.
            Assert.Contains("[Btn_DeleteAccount] (disabled)", Screen);
            // The 30 s resync refreshes the open Settings page, which keeps both closed.
            var poll = typeof(PrototypeFlow).GetField("_recoveryPoll", BindingFlags.Instance | BindingFlags.NonPublic);
            // Setting the private countdown to 30 makes the resync due; the wait ends when the
            // field has moved below 30 and the flow is idle again.
            poll.SetValue(Flow, 30f);
            WaitFor(() => (float)poll.GetValue(Flow) < 30 && !Flow.IsBusy);
            Assert.Contains("[Btn_DeleteAccount] (disabled)", Screen);
            Assert.Contains("[Btn_ToggleVibrate] (disabled)", Screen);
            // The authed log lines for this pid are counted so that exactly one more proves the
            // re-login kept the same account.
            var logins = Log.Count(l => l.StartsWith("[GameNet] authed pid=" + pid + " user="));
            Click("Btn_Relogin");
            WaitText("Txt_Title", "重新登录");
            Click("Btn_Ok");
            WaitFor(() => Log.Count(l => l.StartsWith("[GameNet] authed pid=" + pid + " user=")) == logins + 1);
            WaitFor(() => Flow.Game != null && !Flow.IsBusy && Text("Txt_Status") == "已连接");
            Assert.Equal(("UI_MainHUD", "pid=" + pid), (PageName, Text("Txt_Pid")));
        }

        [Fact]
        public void J30_ConfirmDialogAndUiManager()
        {
            Home();
            var ui = UiManager.Instance;
            var dialog = ui.Get(ConfirmDialogView.PrefabName).GetComponent<ConfirmDialogView>();
            var ok = (RectTransform)Node("Btn_Ok").transform;
            var calls = new List<string>();
            // Showing with both callbacks and the final flag adds a Cancel button and moves Ok to
            // the 0.72 anchor.
            dialog.Show("标题一", "内容一", () => calls.Add("ok"), () => calls.Add("cancel"), true);
            var saved = dialog.CaptureState();
            Assert.Equal(0.72f, ok.anchorMin.x);
            // Showing without a cancel callback hides Cancel and centres Ok at 0.5.
            dialog.Show("标题二", "内容二", () => calls.Add("ok2"));
            Assert.Equal((false, 0.5f), (Node("Btn_Cancel").activeSelf, ok.anchorMin.x));
            // Closing here invokes neither callback, which is why "ok2" never appears in calls.
            Click("Btn_Close");
            Assert.Null(Host.Console.Dialog());
            // Each pass restores the saved state and then clicks one button: Close and Cancel both
            // run the cancel callback and Ok runs ok, giving cancel, cancel, ok.
            foreach (var button in new[] { "Btn_Close", "Btn_Cancel", "Btn_Ok" })
            {
                dialog.RestoreState(saved);
                Assert.Equal(("标题一", "内容一", 0.72f), (Text("Txt_Title"), Text("Txt_Message"), ok.anchorMin.x));
                Click(button);
                Assert.Null(Host.Console.Dialog());
            }
            Assert.Equal(new[] { "cancel", "cancel", "ok" }, calls);
            // Capturing the closed state and restoring it keeps the dialog closed.
            dialog.RestoreState(dialog.CaptureState());
            Assert.Null(Host.Console.Dialog());
            // A callback that shows a follow-up on the same dialog keeps it shown.
            dialog.Show("标题三", "内容三", () => dialog.RestoreState(saved));
            Click("Btn_Ok");
            Assert.Equal("标题一", Host.Console.Dialog() != null ? Text("Txt_Title") : null);

            GameObject a = null, b = null, missing = null;
            bool missingDone = false;
            // Two concurrent opens of the same page must share one instance, while an unknown page
            // name yields null.
            ui.StartCoroutine(ui.OpenAsync("UI_PrototypeBag", g => a = g));
            ui.StartCoroutine(ui.OpenAsync("UI_PrototypeBag", g => b = g));
            ui.StartCoroutine(ui.OpenAsync("UI_Nowhere", g => { missing = g; missingDone = true; }));
            WaitFor(() => a != null && b != null && missingDone);
            Assert.Same(a, b);
            Assert.Null(missing);
            Assert.Single(ui.GetComponentsInChildren<Transform>(true), t => t.name == "UI_PrototypeBag");
            // A plain Close hides the page but keeps it cached for Get.
            ui.Close("UI_PrototypeBag");
            Assert.Equal((false, a), (a.activeSelf, ui.Get("UI_PrototypeBag")));
            // Reopening a cached page runs the callback at once, so b is checked without waiting.
            ui.StartCoroutine(ui.OpenAsync("UI_PrototypeBag", g => b = g));
            Assert.Equal((true, a), (a.activeSelf, b));
            // Closing with true drops the page from the manager; the object is destroyed by the
            // next frame, where Unity's overloaded == reports it as null.
            ui.Close("UI_PrototypeBag", true);
            Assert.Null(ui.Get("UI_PrototypeBag"));
            Frame();
            Assert.True(a == null);
            b = null;
            // A fresh open after destruction must load a new instance.
            ui.StartCoroutine(ui.OpenAsync("UI_PrototypeBag", g => b = g));
            WaitFor(() => b != null);
            Assert.NotSame(a, b);
        }
    }
}
