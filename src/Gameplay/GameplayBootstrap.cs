/*
 * Starts the main game UI once the hot update completes and keeps it in step with network events.
 * Bind supplies the boot context and network before Start. Start wires the network handlers, then
 * EnsureUi opens the HUD, waits for the camp, marks the context ready, opens the dialog, adds
 * PrototypeFlow and loads audio. Handlers record state in _maintenanceLock, _maintenanceMessage
 * and _reconnectMessage, so events that arrive before the HUD exists are applied when it binds.
 * The lock is only ever set here, never cleared.
 */
using System.Collections.Generic;
using HotUpdate.Net;
using HotUpdate.UI;
using UnityEngine;

namespace HotUpdate.Gameplay
{
    /// <summary>
    /// Hot-update completion wiring: binds the boot context, subscribes to network events
    /// and prepares the main UI.
    /// </summary>
    public sealed class GameplayBootstrap : MonoBehaviour
    {
        private AOT.Boot.BootContext _ctx;
        private GameNet _net;
        private MainHudView _hud;
        private ConfirmDialogView _dialog;
        private PrototypeFlow _prototype;
        private UiPrefabLoader _musicLoader;
        private GameObject _musicInstance, _sfxInstance;
        /// <summary>
        /// Once set by OnMaintenance, this suppresses reconnect prompts, status updates and home
        /// navigation.
        /// </summary>
        private bool _maintenanceLock;
        private string _maintenanceMessage;
        /// <summary>
        /// Latest reconnect prompt text. Null means no prompt should show, and the value is
        /// replayed onto a HUD created later.
        /// </summary>
        private string _reconnectMessage;

        /// <summary>
        /// Must run before Start, because WireNet reads _net only once there.
        /// </summary>
        public void Bind(AOT.Boot.BootContext ctx, GameNet net)
        {
            _ctx = ctx;
            _net = net;
        }

        private void Start()
        {
            // Events are wired before loading begins, so anything that arrives during the async UI
            // load is recorded in fields.
            WireNet();
            StartCoroutine(EnsureUi());
        }

        private System.Collections.IEnumerator EnsureUi()
        {
            var root = new GameObject("UiRoot");
            Object.DontDestroyOnLoad(root);
            var ui = root.AddComponent<UiManager>();
            // With no context, the loader and theme receive null package and theme values.
            ui.Init(root.transform, new UiPrefabLoader(_ctx?.Package, UiPrefabLoader.PrefabFolder), _ctx?.UiTheme);
            GameObject hudGo = null;
            yield return ui.OpenAsync(MainHudView.PrefabName, go => hudGo = go);
            _hud = hudGo != null ? hudGo.GetComponent<MainHudView>() : null;
            // A HUD prefab without the component still gets one, so binding can continue.
            if (_hud == null && hudGo != null) _hud = hudGo.AddComponent<MainHudView>();
            // On failure the error is recorded and the coroutine ends, so MainUiReady, the dialog,
            // PrototypeFlow and audio are never set up.
            if (_hud == null)
            {
                if (_ctx != null) _ctx.MainUiError = "主界面资源加载失败，请检查 Art 资源包";
                yield break;
            }
            _hud?.Bind();
            // Replays state captured before the HUD existed. Maintenance text takes precedence
            // over the network status.
            _hud?.SetStatus(_maintenanceLock ? "服务器维护中" : FriendlyStatus(_net?.Status));
            _hud?.SetPid(_net?.Session?.Pid ?? 0);
            _hud?.ShowReconnect(!_maintenanceLock && _reconnectMessage != null, _reconnectMessage);
            if (_hud != null) _hud.OnReconnectClicked += () => _net?.RequestReconnect();
            if (_hud != null) _hud.OnHomeActionClicked += ShowHomeFeature;
            // hudGo is non-null here because _hud was found on it. Inactive children are searched
            // too.
            var campPresenter = hudGo.GetComponentInChildren<HomeCampPresenter>(true);
            // Real time is used so that time scale cannot stretch the 90 s camp deadline.
            float campDeadline = Time.realtimeSinceStartup + 90f;
            while (campPresenter != null && campPresenter.Loading && Time.realtimeSinceStartup < campDeadline)
                yield return null;
            if (campPresenter != null && campPresenter.Loading)
            {
                if (_ctx != null) _ctx.MainUiError = "营地加载超时，请重新进入游戏";
                yield break;
            }
            // Ready is reported only after the camp has finished loading.
            if (_ctx != null) _ctx.MainUiReady = true;
            Debug.Log("[UI] Main HUD ready");

            GameObject dialogGo = null;
            yield return ui.OpenAsync(ConfirmDialogView.PrefabName, go => dialogGo = go);
            if (dialogGo != null)
            {
                // The dialog is loaded hidden and appears only when Show is called.
                dialogGo.SetActive(false);
                _dialog = dialogGo.GetComponent<ConfirmDialogView>();
                if (_dialog == null) _dialog = dialogGo.AddComponent<ConfirmDialogView>();
                _dialog.Bind();
            }
            _prototype = gameObject.AddComponent<PrototypeFlow>();
            // Session and renewal are passed as delegates, so the flow reads the current session
            // each time rather than the one present at bind time.
            _prototype.Bind(_ctx, ui, _hud, _dialog, () => _net?.Session, () => _net?.RenewSession());
            // Applies a lock that may have arrived while the UI was loading.
            _prototype.SetLocked(_maintenanceLock);
            StartCoroutine(EnsureAudio());
            if (_maintenanceLock) _dialog?.Show("维护公告", _maintenanceMessage);
            else MaybeShowBootNotice();
        }

        private System.Collections.IEnumerator EnsureAudio()
        {
            // A loader or instance that already exists means audio setup already began, which
            // prevents a second run.
            if (_musicInstance != null || _musicLoader != null) yield break;
            _musicLoader = new UiPrefabLoader(_ctx?.Package, MainMenuMusic.PrefabFolder);
            GameObject prefab = null;
            yield return _musicLoader.LoadAsync(MainMenuMusic.PrefabName, loaded => prefab = loaded);
            if (prefab == null) Debug.LogWarning($"[{MainMenuMusic.PrefabName}] Music prefab unavailable in the current Art package.");
            else
            {
                _musicInstance = Instantiate(prefab, transform, false);
                _musicInstance.name = MainMenuMusic.PrefabName;
                _prototype?.BindMusic(_musicInstance.GetComponent<MainMenuMusic>());
            }
            prefab = null;
            // The UI sound prefab is loaded from the music folder whether or not the music loaded.
            yield return _musicLoader.LoadAsync("UiSfx", loaded => prefab = loaded);
            if (prefab == null)
            {
                Debug.LogWarning("[UiSfx] UI sound prefab unavailable in the current Art package.");
                yield break;
            }
            _sfxInstance = Instantiate(prefab, transform, false);
            _sfxInstance.name = "UiSfx";
        }

        private void OnDestroy()
        {
            // Coroutines are stopped first so a pending load cannot go on and instantiate after
            // teardown.
            StopAllCoroutines();
            if (_musicInstance != null) Object.Destroy(_musicInstance);
            if (_sfxInstance != null) Object.Destroy(_sfxInstance);
            _musicLoader?.Dispose();
        }

        /// <summary>
        /// Maps raw network status strings by exact match or prefix, and returns unknown ones
        /// unchanged. For example, "ws reconnected" matches the connected case, while "ws
        /// reconnecting 3" falls to the prefix check. Null, empty and "idle" all map to the
        /// starting text.
        /// </summary>
        private static string FriendlyStatus(string status)
        {
            if (string.IsNullOrEmpty(status) || status == "idle") return "启动中…";
            if (status == "auth…") return "正在登录…";
            if (status.StartsWith("authed")) return "登录成功，正在连接…";
            if (status == "ws connected" || status == "ws reconnected") return "已连接";
            if (status.StartsWith("ws connecting")) return "正在连接游戏服务…";
            if (status.StartsWith("ws reconnecting")) return "正在恢复连接…";
            if (status.StartsWith("ws down") || status.StartsWith("ws fail")) return "游戏服务连接已断开";
            return status;
        }

        /// <summary>Bottom-navigation entries open their routed page; unfinished features show a placeholder notice.</summary>
        private void ShowHomeFeature(string key)
        {
            if (_maintenanceLock || _dialog == null) return;
            // Home is routed to the flow as Camp. Any key the flow handles stops here.
            if (_prototype != null && _prototype.Handle(key == "Home" ? "Camp" : key))
                return;
            // If the flow did not handle Home, the open dialog is simply closed.
            if (key == "Home") { _dialog.Hide(); return; }
            string title = key switch
            {
                "Profile" => "探险家档案",
                "Coin" => "金币",
                "Diamond" => "钻石",
                "Energy" => "冒险体力",
                "Tasks" => "今日目标",
                "Settings" => "设置",
                "Events" => "小镇活动",
                "Daily" => "每日签到",
                "Rank" => "冒险排行",
                "Friends" => "好友",
                "Mail" => "小镇邮件",
                "Rewards" => "宝箱奖励",
                "Bag" => "背包",
                "Adventure" or "Battle" => "开始冒险",
                "Shop" => "小镇商店",
                "Pets" => "伙伴图鉴",
                "Pinball" => "弹珠乐园",
                _ => null,
            };
            // Unmapped keys do nothing. Mapped keys show the same placeholder text under their own
            // title.
            if (title == null) return;
            _dialog.Show(title,
                "这片新天地正在建设中，\n期待与你一起开启新的旅程！");
        }

        private void WireNet()
        {
            // Without a network object no handlers are attached, and the HUD keeps the status set
            // when it was bound.
            if (_net == null) return;
            // Once locked, status changes leave the maintenance status alone.
            _net.OnStatus += s => { if (!_maintenanceLock) _hud?.SetStatus(FriendlyStatus(s)); };
            _net.OnLoginFailed += error =>
            {
                if (_maintenanceLock) return;
                _reconnectMessage = "登录服务暂不可用，请重试。";
                _hud?.ShowReconnect(true, _reconnectMessage);
            };
            _net.OnAuthed += session =>
            {
                // Not gated by the maintenance lock. A null session shows pid 0.
                _hud?.SetPid(session != null ? session.Pid : 0);
            };
            _net.OnWsReady += () =>
            {
                if (_maintenanceLock) return;
                // Clearing the message keeps a HUD bound later from showing a stale prompt.
                _reconnectMessage = null;
                _hud?.ShowReconnect(false);
                _hud?.SetStatus("已连接");
            };
            _net.OnWsDisconnected += reason =>
            {
                if (_maintenanceLock) return;
                _reconnectMessage = $"网络已断开（{reason}），正在重连…";
                _hud?.ShowReconnect(true, _reconnectMessage);
            };
            _net.OnReconnecting += attempt =>
            {
                if (_maintenanceLock) return;
                _reconnectMessage = $"正在重连…（第 {attempt} 次）";
                _hud?.ShowReconnect(true, _reconnectMessage);
            };
            _net.OnMaintenance += msg =>
            {
                // Setting the lock first makes the other handlers and ShowHomeFeature stop
                // reacting. An empty message is replaced by the default maintenance text.
                _maintenanceLock = true;
                _prototype?.SetLocked(true);
                _maintenanceMessage = string.IsNullOrEmpty(msg) ? "服务器维护中，请稍后再试。" : msg;
                _hud?.ShowReconnect(false);
                _hud?.SetStatus("服务器维护中");
                _dialog?.Show("维护公告", _maintenanceMessage);
            };
            _net.OnWsMessage += TryHandleProtocol;
        }

        /// <summary>Shows the optional boot notice carried by the boot context.</summary>
        private void MaybeShowBootNotice()
        {
            if (_ctx == null || string.IsNullOrEmpty(_ctx.Notice)) return;
            _dialog?.Show("公告", _ctx.Notice);
        }

        private void TryHandleProtocol(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            // A plain text search rather than a JSON parse. It accepts the op field with either no
            // space or one space after the colon.
            if (json.IndexOf("\"op\":\"maintenance\"", System.StringComparison.Ordinal) >= 0 ||
                json.IndexOf("\"op\": \"maintenance\"", System.StringComparison.Ordinal) >= 0)
            {
                string msg = ExtractJsonString(json, "message");
                _net?.NotifyMaintenance(msg);
            }
        }

        /// <summary>
        /// Finds the first quoted key, then the colon after it, then returns the text between the
        /// next pair of quotes without unescaping. Example: {"op":"maintenance","message":"back
        /// soon"} with key message gives "back soon". Returns null if the key, the colon or either
        /// quote is absent.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            string needle = "\"" + key + "\"";
            int i = json.IndexOf(needle, System.StringComparison.Ordinal);
            if (i < 0) return null;
            i = json.IndexOf(':', i);
            if (i < 0) return null;
            i = json.IndexOf('"', i + 1);
            if (i < 0) return null;
            int j = json.IndexOf('"', i + 1);
            return j < 0 ? null : json.Substring(i + 1, j - i - 1);
        }
    }
}
