/*
 * Drives the client side of a server-checked prototype game: it binds to the signed-in profile,
 * loads account state through a PrototypeApi, opens each UI screen through the UiManager, wires
 * its buttons and redraws its text from the latest reply. A tap usually goes through Execute,
 * which sends a command stamped with the current state revision. The reply then passes through
 * Apply, which rebuilds _game and the config, and RefreshCurrent redraws the HUD and the open
 * page. When a reply cannot be used, _needsSync is raised and Synchronize replays the server's
 * view before any more input is taken. _busy, _needsSync and _locked together form the Blocked
 * gate that nearly every handler checks, and each coroutine compares its captured _api with the
 * current one after every yield so that replies meant for a previous profile are dropped. Update
 * plays the pinball path, steps the battle at a fixed rate and polls the server, and it does
 * nothing until Bind has supplied a profile source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AOT.Boot;
using YooAsset;
using HotUpdate.Net;
using HotUpdate.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HotUpdate.Gameplay
{
    /// <summary>
    /// The MonoBehaviour keeps all screen, pinball, battle, fishing and social state in fields, so
    /// every refresh method reads the same shared state and not values passed in as arguments.
    /// </summary>
    public sealed class PrototypeFlow : MonoBehaviour
    {
        /// <summary>
        /// RankTabs and RankTitles are both indexed by board number 0 to 5. RankScore treats board
        /// 0 as a clear count and every other board as a time in milliseconds, so the two arrays
        /// must keep that board order.
        /// </summary>
        private static readonly string[] RankTabs = { "主线", "火", "草", "岩", "电", "水" };
        private static readonly string[] RankTitles = { "主线进度", "火试炼", "草试炼", "岩试炼", "电试炼", "水试炼" };
        /// <summary>
        /// FriendTabs follows the tab order that CurrentFriends maps to the friend book lists:
        /// friends, incoming, outgoing, then blocked.
        /// </summary>
        private static readonly string[] FriendTabs = { "好友", "收到", "发出", "屏蔽" };
        /// <summary>
        /// _profile returns the pid of the current session, or 0 when there is none. _boundProfile
        /// is the pid whose data is loaded, and AttachProfile compares the two to notice a login or
        /// an account switch.
        /// </summary>
        private UiManager _manager; private MainHudView _hud; private MainMenuMusic _menuMusic; private ConfirmDialogView _dialog; private Func<long> _profile; private long _boundProfile;
        private Func<SessionData> _session; private Action _reauthenticate;
        /// <summary>
        /// Wrapped pages are cached by screen key, without the UI_Prototype prefix, so each loaded
        /// prefab is indexed by Panel only once.
        /// </summary>
        private readonly Dictionary<string, Panel> _panels = new Dictionary<string, Panel>();
        private string _httpBase; private PrototypeApi _api; private PrototypeReply _reply; private PrototypeConfig _config;
        /// <summary>
        /// _busy is true while a request is in flight. _needsSync means local state must not be
        /// acted on until a replay succeeds. _shotReady and _battleReady are realtime stamps, set
        /// in Apply, before which the finish commands are held back.
        /// </summary>
        private bool _busy, _needsSync; private double _shotReady, _battleReady; private UiPrefabLoader _worldLoader;
        private Panel _page; private GameObject _arena; private EnemyCombatPresentation _enemyFeedback;
        /// <summary>
        /// Home and each combat trace load increment _battleLoadVersion. A trace that arrives after
        /// the player has left, or after a newer load has started, sees a different number and is
        /// thrown away.
        /// </summary>
        private BattleSkillPresentation _skillFeedback; private int _battleLoadVersion;
	/// <summary>
	/// Arena view arrays are filled once, on the first arena load in StartBattle. Hero, projectile,
	/// skill and shield arrays are indexed by pet id, and enemy arrays by enemy slot index; any
	/// entry can be null when the prefab lacks that child.
	/// </summary>
	private Transform[] _heroViews, _enemyViews, _projectiles, _skillViews, _shieldViews; private Animator[] _heroAnimators, _heroT2Animators;
	private Transform[] _heroT1Visuals, _heroT2Visuals;
        private float[] _heroPulse, _heroSkillPulse; private Transform[][] _enemyTypes;
        private Animator[][] _enemyAnimators; private PrototypeBattle.Enemy[] _enemyModels;
        private int[] _enemyStrikes;
        /// <summary>
        /// Both values are -1 when no drag is running. _dragSlot is also -1 when the drag started
        /// from the roster and not from a formation slot.
        /// </summary>
        private int _dragPet = -1, _dragSlot = -1;
        /// <summary>
        /// _shot is non-null only while the pinball path is being animated. _shotId is kept after
        /// playback so that Synchronize can match it against the server's lastShot.
        /// </summary>
        private PrototypeGame _game; private PrototypeBattle _battle; private PinballResult _shot; private string _shotId, _shotMessage = "调整方向，观察弹珠落入的奖励区";
        /// <summary>
        /// _battleAccumulator holds scaled time that is still shorter than one
        /// PrototypeBattle.Step, so the fixed-step loop in Update never loses fractional frame
        /// time.
        /// </summary>
        private float _shotTime, _battleAccumulator;
        private float _recoveryPoll;
        /// <summary>
        /// _decorItem, _decorSlot and _chestChoice use -1 for no selection. _speed toggles between
        /// 1 and 2 on the battle page.
        /// </summary>
        private int _aim, _selected, _speed = 1, _restSelected = 0, _bagTab = 0, _shopTab = 0, _mailPage = 0, _decorItem = -1, _decorSlot = -1, _chestChoice = -1;
        private string _mailSelected;
        /// <summary>
        /// _caughtFish and _caughtAt are parallel arrays, and only their first _caught entries are
        /// valid. Their capacity of 8 matches the eight fish buttons wired on the fishing page.
        /// </summary>
        private int _stageTab = 0, _challenge = 0, _rankBoard = 0, _friendTab = 0, _caught = 0; private readonly int[] _caughtFish = new int[8], _caughtAt = new int[8];
        private long _friendPid;
        private int _homeDots = -1;
        private FriendBook _friends; private RankBoard _rank;
        /// <summary>
        /// _receivedAt is the realtime at which the last reply arrived. Together with _serverUnix
        /// it lets ServerNow and the reset countdowns run the server clock forward between replies.
        /// </summary>
        private double _receivedAt, _restGreetingUntil;
        private long _serverUnix;
        private float _campRefresh;
        /// <summary>
        /// _opening prevents overlapping prefab loads. _settled stops a finished battle from being
        /// reported twice. _abandonRequested stays set so that a later FinishBattle call still
        /// sends battle.abandon and not battle.finish.
        /// </summary>
        private bool _opening, _paused, _settled, _locked, _abandonRequested;
        /// <summary>
        /// Blocked is the input gate. It is true while locked by the host, while a request is
        /// running, or while state is waiting on a replay.
        /// </summary>
        private bool Blocked => _locked || _busy || _needsSync;

        /// <summary>
        /// Unlike Blocked, IsBusy ignores _locked, so outside callers see only network activity and
        /// pending resync.
        /// </summary>
        public bool IsBusy => _busy || _needsSync;
        public PrototypeGame Game => _game;
        public PrototypeBattle Battle => _battle;
        public bool IsShooting => _shot != null;
        /// <summary>
        /// The value is the GameObject name of the open page, such as UI_PrototypeBattle, or the
        /// string Home when no page is open.
        /// </summary>
        public string Page => _page != null ? _page.Go.name : "Home";
        /// <summary>
        /// Menu music is requested for every page except battle and pinball, which matches the
        /// check Open makes when it switches pages.
        /// </summary>
        public void BindMusic(MainMenuMusic music) { _menuMusic = music; _menuMusic?.SetInMenu(Page != "UI_PrototypeBattle" && Page != "UI_PrototypePinball"); }

        /// <summary>
        /// Bind must run before Update does any work, because Update returns while _profile is
        /// null. When the context has no HTTP base a built-in default is used, and the arena loader
        /// reads from a fixed bundle folder of the context's package.
        /// </summary>
        public void Bind(BootContext ctx, UiManager manager, MainHudView hud, ConfirmDialogView dialog,
            Func<SessionData> session, Action reauthenticate = null)
        {
            _manager = manager; _hud = hud; _dialog = dialog; _session = session;
            // The profile source reads the pid from the session on every call, so a later login is
            // noticed by AttachProfile without calling Bind again.
            _profile = () => session()?.Pid ?? 0; _reauthenticate = reauthenticate;
            _httpBase = string.IsNullOrEmpty(ctx?.HttpBase) ? "https://game.example:15888" : ctx.HttpBase;
            _worldLoader = new UiPrefabLoader(ctx?.Package, "Assets/Bundles/Scenes/Prototype");
            // Saved client preferences are applied before the first profile attach, so audio and
            // quality settings are in effect before any screen opens.
            PrototypeClientPrefs.Apply();
            AttachProfile();
        }

        /// <summary>
        /// Runs from Bind, from Handle and on every Update frame, but does nothing until a positive
        /// pid differs from _boundProfile. On a switch it returns to the HUD, drops per-account UI
        /// state and the old game, and builds a new PrototypeApi. Coroutines still holding the
        /// previous api then exit at their next api check. A pid of 0 or less, meaning no session,
        /// leaves the current binding untouched.
        /// </summary>
        private void AttachProfile()
        {
            var pid = _profile?.Invoke() ?? 0;
            if (pid <= 0 || pid == _boundProfile) return;
            Home();
            _boundProfile = pid; _mailPage = 0; _mailSelected = null;
            _game = null; _homeDots = -1;
            // _busy is cleared even if a request for the old profile is still running, because
            // that coroutine will see a different _api and stop without touching state.
            _reply = null; _needsSync = true; _busy = false;
            // _needsSync was just set, so Blocked stays true until this first replay lands and no
            // command can run against the empty state.
            _api = new PrototypeApi(_httpBase, pid, _session, _reauthenticate); StartCoroutine(Synchronize());
        }

        /// <summary>
        /// Maps a server error code to the message shown to the player. Any code not listed,
        /// including null from a transport failure, falls to the generic connection message. The
        /// evolve entry builds its text from the current config, so it reads _config whenever that
        /// code is passed.
        /// </summary>
        private string Reason(string code) => code switch
        {
            "service_not_ready" => "游戏服务暂不可用，请稍后重试。",
            "insufficient_balls" => "弹珠不足。每10分钟自然恢复一枚，也可领取每日任务、签到和免费补给。",
            "mail_not_found" => "这封邮件已不可用，请刷新后重试。",
            "mail_expired" => "邮件已到期，附件无法领取。",
            "mail_already_claimed" => "这封邮件的附件已经领取。",
            "mail_no_attachment" => "这封通知没有奖励附件。",
            "invalid_chest" => "这个宝箱不可用，请重新打开页面。",
            "chest_missing" => "这个宝箱已经打开了，去领取其他奖励吧。",
            "chest_claimed" => "今天的每日宝箱已经领取，明天零点刷新。",
            "invalid_choice" => "请选择一个自选奖励后再打开。",
            "insufficient_candy" => "糖果不足，前往弹珠台收集更多糖果。",
            "insufficient_tickets" => "捕捉券不足，首次及每十次发射可获得捕捉券。",
            "evolve_requirements" => "进化需要 T1 伙伴、训练 Lv." + _config.economy.evolveLevel + "、对应碎片" + _config.economy.evolveShards + "及金币" + _config.economy.evolveCoins + "。",
            "goal_claimed" => "教学目标奖励已经领取。",
            "goal_incomplete" => "请先完成教学关卡1-1。",
            "stale_revision" => "账户状态已更新，请根据当前余额重新操作。",
            "activity_not_ready" => "服务端正在确认挑战进度，请稍后重试。",
            "pending_activity" => "请先完成正在进行的弹珠、挑战或钓鱼。",
            "fish_locked" => "通过 1-1 后才能钓鱼。",
            "fish_limit" => "今天的钓鱼次数已用完，明天零点刷新。",
            "invalid_fish_tap" => "这次收杆的时间对不上，请在倒计时内再试。",
            "fish_expired" => "这局已经超时，请放弃后重新开始。",
            "activity_missing" => "这场操作已经结束，请重新开始。",
            "unauthorized" => "登录暂时无法恢复，请稍后重试或重新进入游戏。",
            "maintenance" => "服务器维护中，请稍后重连。",
            "challenge_locked" => "通过 1-1 后才能进入属性试炼。",
            "need_element" => "还没有这个元素的伙伴。用捕捉券在伙伴池结识一只即可参加，不需要付费。",
            "invalid_challenge" => "这场试炼暂时不可用，请返回后重试。",
            "invalid_board" => "这块排行榜暂时不可用，请返回后重试。",
            "friend_self" => "这是你自己的编号。",
            "friend_missing" => "没有找到这个玩家编号。",
            "friend_unavailable" => "这位探险家的营地暂时无法查看。",
            "friend_blocked" => "对方暂不接受互访。",
            "friend_exists" => "你们已经是好友了。",
            "friend_pending" => "申请已经发出，等待对方接受。",
            "friend_full" => "好友、申请或屏蔽名单已满。",
            "friend_request_missing" => "这则申请已经不在了，请刷新后再试。",
            "friend_required" => "成为好友后才能查看营地、赠礼或寻宝。",
            "treasure_locked" => "通过 1-1 后才能在好友营地寻宝。",
            "treasure_limit" => "今天的寻宝次数已用完，明天零点刷新。",
            "treasure_seen" => "今天已经找过这位好友的营地。",
            "friend_not_blocked" => "这位探险家不在屏蔽名单里。",
            "gift_sent" => "今天已经给这位好友送过礼了。",
            "gift_pair" => "同一对好友每天只能送出一个方向。",
            "gift_send_limit" => "今天的赠出次数已用完，明天零点刷新。",
            "gift_receive_limit" => "对方今天收到的赠礼已达上限。",
            "stage_locked" => "请先通过前一关，再挑战这一关。",
            "empty_formation" => "请在本关开放的路线部署伙伴。",
            "invalid_formation" => "站位不可用，请选择已拥有的伙伴和本关开放的路线。",
            "invalid_stage" => "当前关卡不可用，请重新选关。",
            "camp_build_locked" => "通过1-5后开放建造台。",
            "camp_rest_locked" => "通过1-3后开放伙伴休息区。",
            "insufficient_coins" => "金币不足，前往弹珠台或领取关卡首通奖励。",
            "camp_slot_occupied" => "这个位置已有装饰，请先收回仓库。",
            "camp_slot_empty" => "这个位置已经空了。",
            "invalid_decoration" or "invalid_camp_slot" => "装饰或位置不可用，请重新选择。",
            "daily_expired" => "每日任务已重置，请查看新的今日进度。",
            "task_incomplete" => "任务尚未完成，请先完成对应玩法。",
            "reward_claimed" => "这份奖励已经领取。",
            "signin_locked" => "累计登录天数不足，之后登录可继续解锁。",
            "invalid_task" or "invalid_signin" => "这份奖励不可用，请重新打开页面。",
            "shop_expired" => "商店限购已经刷新，请按新库存重新确认。",
            "shop_limit" => "今天的这份补给已经领完或买完，明天零点刷新。",
            "goods_locked" => "请先通过商品上标注的关卡。",
            "invalid_goods" => "商品暂不可用，请重新打开商店。",
            _ => "暂时无法连接游戏服务，请检查网络后重试。"
        };

        /// <summary>
        /// Stores the whole reply as the new truth. Config is replaced only when the reply carries
        /// one, so replies without config keep the earlier copy. _game is rebuilt from the state on
        /// every reply, so references to the old PrototypeGame go stale.
        /// </summary>
        private void Apply(PrototypeReply r)
        {
            _reply = r;
            if (r.config != null) _config = r.config;
            _game = new PrototypeGame(r.state);
            var now = Time.realtimeSinceStartupAsDouble;
            _receivedAt = now; _serverUnix = r.serverTime;
            // Turns the server's readyAt into local realtime, plus one second of margin. For
            // example, with readyAt 1005, serverTime 1000 and now 50.0 the shot is ready at 56.0.
            // A readyAt already in the past clamps to now plus 1.
            if (r.shot != null && !string.IsNullOrEmpty(r.shot.id)) _shotReady = now + Math.Max(0, r.shot.readyAt - r.serverTime) + 1;
            if (r.battle != null && !string.IsNullOrEmpty(r.battle.id)) _battleReady = now + Math.Max(0, r.battle.readyAt - r.serverTime) + 1;
        }

        /// <summary>
        /// The HUD is redrawn even with no page open. On a page, every button is first set from
        /// Blocked alone, and the per-page refresh then narrows this with its own conditions. The
        /// battle page has no case here, so its buttons keep only this blanket state.
        /// </summary>
        private void RefreshCurrent()
        {
            RefreshHome();
            if (_page == null || _game == null) return;
            foreach (var b in _page.Go.GetComponentsInChildren<Button>(true)) b.interactable = !Blocked;
            switch (_page.Go.name)
            {
                case "UI_PrototypeStages": RefreshStages(); break;
                case "UI_PrototypePinball": RefreshPinball(); break;
                case "UI_PrototypeCapture": RefreshCapture(); break;
                case "UI_PrototypePets": RefreshPets(); break;
                case "UI_PrototypeFormation": RefreshFormation(); break;
                case "UI_PrototypeCamp": RefreshCamp(); break;
                case "UI_PrototypeBuild": RefreshBuild(); break;
                case "UI_PrototypeTasks": RefreshTasks(); break;
                case "UI_PrototypeSignin": RefreshSignin(); break;
                case "UI_PrototypeBag": RefreshBag(); break;
                case "UI_PrototypeShop": RefreshShop(); break;
                case "UI_PrototypeMail": RefreshMail(); break;
                case "UI_PrototypeChest": RefreshChest(); break;
                case "UI_PrototypeChallenges": RefreshChallenges(); break;
                case "UI_PrototypeRank": RefreshRank(); break;
                case "UI_PrototypeFriends": RefreshFriends(); break;
                case "UI_PrototypeFishing": RefreshFishing(); break;
                case "UI_PrototypeSettings": RefreshSettings(); break;
            }
        }

        /// <summary>
        /// Handles replies that never arrived, where r is null. Raising _needsSync keeps Blocked
        /// true so no command is built on unconfirmed state. Confirming the dialog runs Synchronize
        /// again, and any HUD key routed through Handle also starts a replay.
        /// </summary>
        private void Failed(string error)
        {
            UiSfx.Play(UiSound.Deny);
            _needsSync = true; RefreshCurrent();
            _dialog.Show("连接待恢复", Reason(error) + "\n未确认的操作已保留，点击确定重试。", () => StartCoroutine(Synchronize()), null);
        }

        /// <summary>
        /// Replays the server's latest state and, if the last command was applied but its reply was
        /// lost, shows the result dialog that Execute's callback would have shown. It then settles
        /// shot and battle bookkeeping and resumes any pending pinball, battle or fishing activity,
        /// in that order of preference.
        /// </summary>
        private IEnumerator Synchronize()
        {
            if (_busy || _locked || _api == null) yield break;
            var api = _api; _busy = true; RefreshCurrent();
            PrototypeReply r = null; string error = null;
            yield return api.Replay((value, failure) => { r = value; error = failure; });
            // A reply for a profile that has since been replaced is dropped without clearing
            // _busy, because AttachProfile already reset the flags for the new api.
            if (api != _api) yield break;
            _busy = false;
            if (r == null) { Failed(error); yield break; }
            Apply(r); _needsSync = false; RefreshCurrent();
            // The replayed flag means the server is repeating the outcome of a command the client
            // never saw confirmed. Each branch below reproduces that command's usual success
            // presentation.
            if (r.ok && r.replayed && r.action == "capture") ShowCaptureResult(r.result);
            if (r.ok && r.replayed && (r.action == "daily.claim" || r.action == "signin.claim" || r.action == "goal.claim" || r.action == "shop.buy")) ShowReward(r);
            if (r.ok && r.replayed && (r.action == "camp.place" || r.action == "camp.store"))
            {
                // Clears the slot preview, as the Build page's own place and store callbacks do,
                // so the replayed result is not shown over a stale preview.
                _decorSlot = -1; RefreshCurrent();
                _dialog.Show("营地已更新", _config.camp.decorations[r.result.item].name + (r.action == "camp.store" ? "已收回仓库。" : "已放置到位置" + (r.result.slot + 1) + "。\n本次消耗金币 " + r.result.chargedCoins));
            }
            if (r.ok && r.replayed && (r.action == "mail.claim" || r.action == "mail.claimAll")) ShowMailReward(r);
            if (r.ok && r.replayed && (r.action == "chest.claimDaily" || r.action == "chest.open")) ShowChestResult(r);
            // If the server reports our shot as the last finished one and nothing is pending, the
            // finish went through even though its reply was lost, so the confirmed rewards are
            // shown here.
            if (!string.IsNullOrEmpty(_shotId) && r.state.lastShot == _shotId && string.IsNullOrEmpty(r.state.pendingShot))
            {
                _shotMessage = "弹珠奖励已确认：糖果 +" + r.state.lastCandy + "、金币 +" + r.state.lastCoins; RefreshPinball();
            }
            // A locally finished battle either has a server result with the same id, which is
            // shown, or is still pending on the server. In the second case _settled is cleared so
            // that FinishBattle sends the finish again on the next frame.
            if (_battle != null && _battle.Finished && r.lastBattleResult?.id == _battle.Id) ShowBattleResult(r.lastBattleResult);
            else if (_battle != null && _battle.Finished && r.state.pendingBattle == _battle.Id) _settled = false;
            // A pending shot with no local playback reopens pinball and restarts the path from the
            // replayed shot. The page name is checked after Open because Open can fail to load or
            // refuse while blocked.
            if (!string.IsNullOrEmpty(r.state.pendingShot) && _shot == null)
            {
                yield return Open("Pinball");
                if (api != _api || _page == null || _page.Go.name != "UI_PrototypePinball") yield break;
                _shotId = r.shot.id; _shot = r.shot.ToPresentation(); _shotTime = 0;
                _shotMessage = "已恢复上次弹珠，继续播放与结算…"; RefreshPinball();
            }
            else if (!string.IsNullOrEmpty(r.state.pendingBattle) && _battle == null) yield return StartBattle();
            else if (!string.IsNullOrEmpty(r.state.pendingFish) && (_page == null || _page.Go.name != "UI_PrototypeFishing"))
            { _caught = 0; yield return Open("Fishing"); }
        }

        /// <summary>
        /// Sends one game command and waits for the reply. The command carries
        /// _game.State.revision, the state version the player saw. Every reply, ok or not, goes
        /// through Apply so that local state mirrors the server. done runs only on success and
        /// after the result sound, so callbacks can read the refreshed _game.
        /// </summary>
        private IEnumerator Execute(string action, Action<PrototypeReply> done = null, int aim = 0, int pet = 0, int slot = 0, string activity = null, int stageId = 0, int item = 0, int day = 0, string mailId = null, string[] mailIds = null, int chest = 0, int choice = 0, int target = 0, int[] tapFish = null, int[] taps = null)
        {
            // Blocked also covers a request already in flight, so at most one command runs at a
            // time, and a tap during a request is ignored rather than queued.
            if (Blocked || _game == null) yield break;
            var api = _api;
            var cmd = api.Command(action, _game.State.revision, aim, pet, slot, activity, stageId, item, day, mailId, mailIds, chest, choice, target, tapFish, taps);
            _busy = true; RefreshCurrent();
            PrototypeReply r = null; string error = null;
            yield return api.Send(cmd, (value, failure) => { r = value; error = failure; });
            // As in Synchronize, a reply for a replaced api is dropped before it can touch state.
            if (api != _api) yield break;
            _busy = false;
            if (r == null) { Failed(error); yield break; }
            Apply(r); RefreshCurrent();
            if (!r.ok)
            {
                // A refused finish or abandon, or a refusal while a shot or battle is still
                // pending, leaves the activity open on the server. _needsSync is therefore raised
                // and the dialog's confirm replays and resumes it. Other refusals only explain the
                // error.
                if (action == "battle.finish" || action == "battle.abandon" || action == "shot.finish")
                { _needsSync = true; RefreshCurrent(); _dialog.Show("操作待确认", Reason(r.error), () => StartCoroutine(Synchronize()), null); }
                else if (!string.IsNullOrEmpty(r.state.pendingShot) || !string.IsNullOrEmpty(r.state.pendingBattle))
                { _needsSync = true; RefreshCurrent(); _dialog.Show("恢复进行中的冒险", Reason(r.error), () => StartCoroutine(Synchronize()), null); }
                else _dialog.Show("操作未完成", Reason(r.error));
                UiSfx.Play(UiSound.Deny);
                yield break;
            }
            var result = ResultSound(action);
            if (result.HasValue) UiSfx.Play(result.Value);
            done?.Invoke(r);
        }

        /// <summary>
        /// Picks the success sound for an action. Actions not listed return null and play nothing,
        /// which lets Execute skip the sound.
        /// </summary>
        private static UiSound? ResultSound(string action) => action switch
        {
            "capture" or "goal.claim" or "daily.claim" or "signin.claim" or "mail.claim" or "mail.claimAll"
                or "chest.claimDaily" or "chest.open" or "friend.gift" or "friend.treasure" => UiSound.Claim,
            "train" or "evolve" or "shop.buy" or "camp.place" or "camp.store" or "camp.interact"
                or "friend.accept" or "friend.request" => UiSound.Confirm,
            "deploy" or "undeploy" or "autoDeploy" => UiSound.Toggle,
            _ => null
        };

        /// <summary>
        /// Routes a HUD key to a screen. It returns false only for keys it does not know, so the
        /// caller can handle them. Every known key is reported as handled, even when it is ignored
        /// because a page is loading, a request is running or the host has locked input.
        /// </summary>
        public bool Handle(string key)
        {
            if (key != "Pinball" && key != "Pinballs" && key != "Energy" && key != "Pets" && key != "Adventure" && key != "Battle" &&
                key != "Home" && key != "Camp" && key != "Tasks" && key != "Daily" && key != "Bag" && key != "Shop" && key != "Profile" &&
                key != "Coin" && key != "Diamond" && key != "Mail" && key != "Rewards" && key != "Settings" && key != "Events" && key != "Rank" && key != "Friends") return false;
            if (_locked || _opening || _busy) return true;
            // Attaching first means a key pressed right after login starts the first sync instead
            // of reporting that the player is not connected.
            AttachProfile();
            // While a resync is owed, any key retries it instead of navigating, so the player
            // cannot act on state the server has not confirmed.
            if (_needsSync) { StartCoroutine(Synchronize()); return true; }
            if (_game == null) { _dialog.Show("正在连接", "登录完成后即可开始冒险，请稍候或使用重连按钮。"); return true; }
            UiSfx.Play(key == "Home" ? UiSound.Back : UiSound.Navigate);
            switch (key)
            {
                case "Home": Home(); break;
                // The rest area selection starts from the server's rest pet each time the camp is
                // entered from the HUD.
                case "Camp": _restSelected = _game.State.restPet; StartCoroutine(Open("Camp")); break;
                case "Pinball": case "Pinballs": case "Energy": StartCoroutine(Open("Pinball")); break;
                case "Pets": StartCoroutine(Open("Pets")); break;
                case "Adventure": case "Battle": StartCoroutine(Open("Stages")); break;
                case "Tasks": StartCoroutine(Open("Tasks")); break;
                case "Daily": StartCoroutine(Open("Signin")); break;
                case "Mail":
                    // Features are gated on the save schema number; a state below the listed
                    // schema gets an update message in place of the screen.
                    if (_game.State.schema < 7) { _dialog.Show("邮件", "邮件服务正在更新，请稍后重新进入。"); break; }
                    StartCoroutine(Open("Mail")); break;
                case "Rewards":
                    if (_game.State.schema < 8) { _dialog.Show("宝箱", "宝箱服务正在更新，请稍后重新进入。"); break; }
                    _chestChoice = -1; StartCoroutine(Open("Chest")); break;
                case "Bag": _bagTab = 0; StartCoroutine(Open("Bag")); break;
                case "Shop": _shopTab = 0; StartCoroutine(Open("Shop")); break;
                case "Coin": _shopTab = 1; StartCoroutine(Open("Shop")); break;
                case "Settings": StartCoroutine(Open("Settings")); break;
                case "Events":
                    // Challenges need both schema 10 and exactly five configured challenges,
                    // matching the five challenge rows that Open wires.
                    if (_game.State.schema < 10 || _config.challenges == null || _config.challenges.Length != 5) { _dialog.Show("属性挑战", "挑战服务正在更新，请稍后重新进入。"); break; }
                    StartCoroutine(Open("Challenges")); break;
                case "Rank":
                    if (_game.State.schema < 11) { _dialog.Show("冒险排行", "排行服务正在更新，请稍后重新进入。"); break; }
                    _rankBoard = 0; _rank = null; StartCoroutine(Open("Rank")); break;
                case "Friends":
                    if (_game.State.schema < 12) { _dialog.Show("好友", "好友服务正在更新，请稍后重新进入。"); break; }
                    _friendTab = 0; _friendPid = 0; _friends = null; StartCoroutine(Open("Friends")); break;
                // Profile, Diamond and any other known key without its own case open a resource
                // summary dialog. A pet counts as owned when its stage entry is above 0.
                default: _dialog.Show(key == "Profile" ? "探险家档案" : "资源背包", "共享训练 Lv." + _game.State.level + "\n金币 " + _game.State.coins + " · 糖果 " + _game.State.candy + "\n弹珠 " + _game.State.balls + " · 捕捉券 " + _game.State.tickets + "\n伙伴 " + _game.State.stages.Count(s => s > 0) + "/" + _config.pets.Length); break;
            }
            return true;
        }

        /// <summary>
        /// Locking disables the open page's buttons at once. Unlocking does not enable them again;
        /// the next RefreshCurrent does that.
        /// </summary>
        public void SetLocked(bool locked) { _locked = locked; if (_locked && _page != null) foreach (var b in _page.Go.GetComponentsInChildren<Button>(true)) b.interactable = false; }
        /// <summary>
        /// Pushes state to the HUD, then counts active Dot_ badge nodes. The notify sound plays
        /// only when the count rises while the HUD is shown, so going from 2 to 3 plays and going
        /// from 3 to 2 is silent. The -1 set on profile attach makes the first count after login
        /// silent.
        /// </summary>
        private void RefreshHome() { if (_game == null) return; _hud.SetPrototypeState(_game.State, _config, ServerNow); var dots = _hud.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("Dot_", StringComparison.Ordinal) && t.gameObject.activeSelf); if (_homeDots >= 0 && dots > _homeDots && _hud.gameObject.activeInHierarchy) UiSfx.Play(UiSound.Notify); _homeDots = dots; }
        /// <summary>
        /// Drops local shot and battle presentation without telling the server. Any pending
        /// activity is picked up again by the next Synchronize. The version bump cancels a combat
        /// trace load that is still running.
        /// </summary>
        private void Home()
        {
            _battleLoadVersion++;
            if (_page != null) _page.Go.SetActive(false);
            _page = null; _shot = null; _battle = null; _decorSlot = -1; _decorItem = -1;
            if (_arena != null) _arena.SetActive(false);
            if (_hud != null) _hud.gameObject.SetActive(true);
            _menuMusic?.SetInMenu(true); RefreshHome();
        }
        /// <summary>
        /// Loads or reuses the UI_Prototype page for a screen key, hides the previous page and the
        /// HUD, and then wires the page's buttons again. Wire clears old listeners first, so
        /// reopening a cached page does not stack handlers. The arena object is shown only for the
        /// Battle screen.
        /// </summary>
        private IEnumerator Open(string screen)
        {
            if (_opening || Blocked || _game == null) yield break;
            _opening = true; GameObject loaded = null;
            yield return _manager.OpenAsync("UI_Prototype" + screen, go => loaded = go);
            _opening = false;
            if (loaded == null) { _dialog.Show("资源加载失败", "页面尚未加载成功，请返回营地重试。"); yield break; }
            if (_page != null && _page.Go != loaded) _page.Go.SetActive(false);
            if (_arena != null) _arena.SetActive(screen == "Battle");
            if (!_panels.TryGetValue(screen, out var panel)) { panel = new Panel(loaded); _panels.Add(screen, panel); }
            _page = panel; _page.Go.SetActive(true); _hud.gameObject.SetActive(false); _menuMusic?.SetInMenu(screen != "Battle" && screen != "Pinball");
            if (screen == "Settings")
                panel.Wire("Close", () => { if (!Blocked) Home(); });
            else if (screen != "Battle")
                panel.Wire("Back", () => { if (!Blocked && _shot == null && string.IsNullOrEmpty(_game.State.pendingShot) && string.IsNullOrEmpty(_game.State.pendingFish)) Home(); });
            if (screen == "Mail")
            {
                // Rich text is switched off for every mail text, so markup inside server-supplied
                // titles and bodies is shown as typed.
                foreach (var text in loaded.GetComponentsInChildren<TextMeshProUGUI>(true)) text.richText = false;
                // Five rows per page. SelectMail maps a row number to an index in the mail list
                // using _mailPage.
                for (int row = 0; row < 5; row++) { var rowIndex = row; panel.Wire("Mail" + row, () => SelectMail(rowIndex)); }
                panel.Wire("MailPrev", () => { if (!Blocked) { _mailPage--; RefreshMail(); } });
                panel.Wire("MailNext", () => { if (!Blocked) { _mailPage++; RefreshMail(); } });
                // CanClaim is evaluated against the extrapolated server clock, so a mail that has
                // just expired is not sent for claiming.
                panel.Wire("ClaimMail", () => { var m = SelectedMail; if (!Blocked && m != null && m.CanClaim(ServerNow)) StartCoroutine(Execute("mail.claim", ShowMailReward, mailId: m.mailId)); });
                panel.Wire("ClaimAllMail", () =>
                {
                    if (Blocked) return;
                    // Claim-all sends at most 20 claimable ids, the same cap RefreshMail shows on
                    // the button label.
                    var ids = _game.State.mails.Where(m => m.CanClaim(ServerNow)).Take(20).Select(m => m.mailId).ToArray();
                    if (ids.Length > 0) StartCoroutine(Execute("mail.claimAll", ShowMailReward, mailIds: ids));
                });
                RefreshMail();
            }
            else if (screen == "Chest")
            {
                panel.Wire("ClaimDailyChest", () => { if (!Blocked) StartCoroutine(Execute("chest.claimDaily", ShowChestResult)); });
                for (int chest = 0; chest < _config.rewards.chests.Length; chest++) { var chestIndex = chest; panel.Wire("OpenChest" + chest, () => OpenChest(chestIndex)); }
                // The choice buttons are counted from the second chest type's choice list, and
                // RefreshChest uses the same count when it shows or hides them.
                for (int i = 0; i < _config.rewards.chests[1].choices.Length; i++) { var choice = i; panel.Wire("ChestChoice" + i, () => { _chestChoice = choice; RefreshChest(); }); }
                panel.Wire("GoStages", () => StartCoroutine(Open("Stages")));
                RefreshChest();
            }
            else if (screen == "Challenges")
            {
                // Five challenge rows. The selected row is sent as challenge id _challenge + 1 by
                // StartChallenge.
                for (int row = 0; row < 5; row++) { var rowIndex = row; panel.Wire("Challenge" + row, () => { _challenge = rowIndex; RefreshChallenges(); }); }
                panel.Wire("Start", () => StartCoroutine(StartChallenge()));
                panel.Wire("Capture", () => StartCoroutine(Open("Capture")));
                // Fishing needs save schema 13 and a fishing config; otherwise the update message
                // is shown instead of the page.
                panel.Wire("Fish", () => { if (!Blocked) { if (_game.State.schema < 13 || _config.fishing == null) _dialog.Show("小镇钓鱼", "钓鱼服务正在更新，请稍后重新进入。"); else StartCoroutine(Open("Fishing")); } });
                RefreshChallenges();
            }
            else if (screen == "Fishing")
            {
                // The catch list is cleared before fish.begin, so taps from an earlier round are
                // never sent with the new one.
                panel.Wire("Start", () => { if (!Blocked) { _caught = 0; StartCoroutine(Execute("fish.begin")); } });
                // Finish sends the caught spot indices together with their millisecond offsets
                // from the round start. The server scores them, as ShowFishResult reports.
                panel.Wire("Finish", () => { if (!Blocked && !string.IsNullOrEmpty(_game.State.pendingFish)) StartCoroutine(Execute("fish.finish", ShowFishResult, activity: _game.State.pendingFish, taps: CaughtIds(), tapFish: CaughtTimes())); });
                panel.Wire("Abandon", () => { if (Blocked || string.IsNullOrEmpty(_game.State.pendingFish)) return; _dialog.Show("放弃这局", "放弃后不返还弹珠，也不发奖励。", () => StartCoroutine(Execute("fish.abandon", ShowFishResult, activity: _game.State.pendingFish))); });
                for (int i = 0; i < 8; i++) { var index = i; panel.Wire("Fish" + i, () => CatchFish(index)); }
                RefreshFishing();
            }
            else if (screen == "Rank")
            {
                // Six boards. A tab reloads only when it differs from the board shown, so tapping
                // the current tab sends nothing.
                for (int board = 0; board < 6; board++) { var boardIndex = board; panel.Wire("RankTab" + board, () => { if (!Blocked && _rankBoard != boardIndex) StartCoroutine(LoadRank(boardIndex)); }); }
                // RefreshRank first shows the loading state, because the cached _rank is cleared
                // by Handle and LoadRank before the request returns.
                RefreshRank(); StartCoroutine(LoadRank(_rankBoard));
            }
            else if (screen == "Friends")
            {
                for (int tab = 0; tab < 4; tab++) { var tabIndex = tab; panel.Wire("FriendTab" + tab, () => { if (!Blocked) { _friendTab = tabIndex; RefreshFriends(); } }); }
                for (int row = 0; row < 8; row++) { var rowIndex = row; panel.Wire("FriendRow" + row, () => SelectFriend(rowIndex)); }
                panel.Wire("Lookup", () => { if (!Blocked && FriendTarget(out var pid)) StartCoroutine(FriendAct("friend.lookup", pid)); });
                // Each friend action sends the selected pid cast to int as the target. With no
                // selection (_friendPid 0) the button does nothing.
                panel.Wire("Request", () => { if (!Blocked && _friendPid > 0) StartCoroutine(FriendAct("friend.request", (int)_friendPid)); });
                panel.Wire("Accept", () => { if (!Blocked && _friendPid > 0) StartCoroutine(FriendAct("friend.accept", (int)_friendPid)); });
                panel.Wire("Decline", () => { if (!Blocked && _friendPid > 0) StartCoroutine(FriendAct("friend.decline", (int)_friendPid)); });
                panel.Wire("Cancel", () => { if (!Blocked && _friendPid > 0) StartCoroutine(FriendAct("friend.cancel", (int)_friendPid)); });
                panel.Wire("Remove", () => { if (!Blocked && _friendPid > 0) StartCoroutine(FriendAct("friend.remove", (int)_friendPid)); });
                panel.Wire("Block", () => { if (!Blocked && _friendPid > 0) StartCoroutine(FriendAct("friend.block", (int)_friendPid)); });
                panel.Wire("Unblock", () => { if (!Blocked && _friendPid > 0) StartCoroutine(FriendAct("friend.unblock", (int)_friendPid)); });
                panel.Wire("Gift", () => { if (!Blocked && _friendPid > 0) StartCoroutine(FriendAct("friend.gift", (int)_friendPid, true)); });
                panel.Wire("Visit", () => { if (!Blocked && _friendPid > 0) StartCoroutine(FriendAct("friend.visit", (int)_friendPid)); });
                panel.Wire("Treasure", () => { if (!Blocked && _friendPid > 0) { if (_game.State.schema < 14 || _config.treasure == null) _dialog.Show("营地寻宝", "寻宝服务正在更新，请稍后重新进入。"); else StartCoroutine(FriendAct("friend.treasure", (int)_friendPid)); } });
                // friend.list with target 0 loads the friend book when the page opens. Its reply
                // fills _friends through FriendAct.
                RefreshFriends(); StartCoroutine(FriendAct("friend.list", 0));
            }
            else if (screen == "Settings")
            {
                panel.Wire("ToggleMusic", () => { if (!Blocked) { PrototypeClientPrefs.Music = !PrototypeClientPrefs.Music; RefreshSettings(); } });
                panel.Wire("ToggleSfx", () => { if (!Blocked) { PrototypeClientPrefs.Sfx = !PrototypeClientPrefs.Sfx; RefreshSettings(); } });
                // Quality cycles through 0, 1 and 2 and wraps back to 0.
                panel.Wire("CycleQuality", () => { if (!Blocked) { PrototypeClientPrefs.Quality = (PrototypeClientPrefs.Quality + 1) % 3; RefreshSettings(); } });
                // Turning vibration on fires one pulse so the player feels the setting at once.
                panel.Wire("ToggleVibrate", () => { if (!Blocked && PrototypeClientPrefs.VibrateSupported) { PrototypeClientPrefs.Vibrate = !PrototypeClientPrefs.Vibrate; if (PrototypeClientPrefs.Vibrate) PrototypeClientPrefs.Pulse(); RefreshSettings(); } });
                // Resetting _boundProfile to 0 makes AttachProfile treat the next session, even
                // one with the same pid, as a new binding and sync it again.
                panel.Wire("Relogin", () => { if (Blocked) return; _dialog.Show("重新登录", "将重新连接本设备访客账号。\n云端进度不会被删除。", () => { Home(); _boundProfile = 0; _reauthenticate?.Invoke(); }, null, true); });
                panel.Wire("DeleteAccount", () => { if (!Blocked) _dialog.Show("删除账号", "P0 暂不开放删除账号。\n云端进度会继续保留。"); });
                RefreshSettings();
            }
            else if (screen == "Bag")
            {
                for (int tab = 0; tab < 4; tab++) { var tabIndex = tab; panel.Wire("BagTab" + tab, () => { _bagTab = tabIndex; RefreshBag(); }); }
                panel.Wire("UseTicket", () => StartCoroutine(Open("Capture")));
                panel.Wire("EarnTicket", () => StartCoroutine(Open("Pinball")));
                panel.Wire("BagToShop", () => { _shopTab = 0; StartCoroutine(Open("Shop")); });
                panel.Wire("EventToConsumables", () => { _bagTab = 0; RefreshBag(); });
                for (int pet = 0; pet < _config.pets.Length; pet++) { var id = pet; panel.Wire("BagPet" + pet, () => { _selected = id; StartCoroutine(Open("Pets")); }); }
                for (int decor = 0; decor < _config.camp.decorations.Length; decor++) { var item = decor; panel.Wire("BagDecor" + decor, () => OpenDecoration(item)); }
                RefreshBag();
            }
            else if (screen == "Shop")
            {
                for (int tab = 0; tab < 3; tab++) { var tabIndex = tab; panel.Wire("ShopTab" + tab, () => { _shopTab = tabIndex; RefreshShop(); }); }
                for (int i = 0; i < _config.shop.goods.Length; i++) { var item = i; panel.Wire("BuyGoods" + i, () => BuyGoods(item)); }
                for (int i = 0; i < _config.camp.decorations.Length; i++) { var item = i; panel.Wire("ShopDecor" + i, () => OpenDecoration(item)); }
                panel.Wire("ShopToBag", () => { _bagTab = 0; StartCoroutine(Open("Bag")); });
                panel.Wire("ShopToTasks", () => StartCoroutine(Open("Tasks")));
                RefreshShop();
            }
            else if (screen == "Tasks")
            {
                panel.Wire("ClaimGoal", () => StartCoroutine(Execute("goal.claim", ShowReward)));
                panel.Wire("GoGoal", () => StartCoroutine(Open("Stages")));
                // The daily claim carries the current dailyDay, so a claim made from a page opened
                // before the reset names the day it was shown for.
                for (int i = 0; i < 3; i++) { var task = i; panel.Wire("ClaimDaily" + i, () => StartCoroutine(Execute("daily.claim", ShowReward, day: _game.State.dailyDay, item: task))); panel.Wire("GoDaily" + i, () => GoDaily(task)); }
                panel.Wire("ToSignin", () => StartCoroutine(Open("Signin")));
                RefreshTasks();
            }
            else if (screen == "Signin")
            {
                // Seven sign-in days. Each button sends its day index as the item.
                for (int day = 0; day < 7; day++) { var which = day; panel.Wire("Signin" + day, () => StartCoroutine(Execute("signin.claim", ShowReward, item: which))); }
                panel.Wire("ToTasks", () => StartCoroutine(Open("Tasks")));
                RefreshSignin();
            }
            else if (screen == "Camp")
            {
                // The tent reuses the HUD Profile key, which opens the resource summary dialog.
                panel.Wire("Tent", () => Handle("Profile")); panel.Wire("BallTree", () => StartCoroutine(Open("Pinball"))); panel.Wire("Training", () => StartCoroutine(Open("Pets"))); panel.Wire("Construction", () => { _decorItem = -1; _decorSlot = -1; StartCoroutine(Open("Build")); });
                for (int i = 0; i < _config.pets.Length; i++) { var pet = i; panel.Wire("RestPet" + i, () => { _restSelected = pet; RefreshCamp(); }); }
                // After a successful interaction the bounce plays on the pet the server reports,
                // not on the local selection.
                panel.Wire("Interact", () => StartCoroutine(Execute("camp.interact", r => StartCoroutine(RestBounce(r.result.pet)), pet: _restSelected)));
                RefreshCamp();
            }
            else if (screen == "Build")
            {
                panel.Wire("Back", () => { _decorItem = -1; _decorSlot = -1; StartCoroutine(Open("Camp")); });
                for (int i = 0; i < _config.camp.decorations.Length; i++) { var item = i; panel.Wire("Decoration" + i, () => { _decorItem = item; _decorSlot = -1; RefreshBuild(); }); }
                for (int i = 0; i < _config.camp.slots; i++) { var slot = i; panel.Wire("CampSlot" + i, () => { _decorSlot = slot; RefreshBuild(); }); }
                panel.Wire("CancelPreview", () => { _decorSlot = -1; RefreshBuild(); });
                // Placing needs both an item and a slot. On success the slot preview is cleared
                // and the item stays selected for another placement.
                panel.Wire("Place", () => { if (_decorSlot >= 0 && _decorItem >= 0) StartCoroutine(Execute("camp.place", r => { _decorSlot = -1; RefreshBuild(); }, slot: _decorSlot, item: _decorItem)); });
                panel.Wire("Store", () => { if (_decorSlot >= 0) StartCoroutine(Execute("camp.store", r => { _decorSlot = -1; RefreshBuild(); }, slot: _decorSlot)); });
                RefreshBuild();
            }
            else if (screen == "Stages")
            {
                // The stage list opens on the tab holding the selected stage: stages 1 to 10 give
                // tab 0 and 11 to 20 give tab 1.
                _stageTab = (_game.State.selectedStage - 1) / 10;
                for (int id = 1; id <= _config.stages.Length; id++) { var stage = id; panel.Wire("Stage" + id, () => SelectStage(stage)); }
                for (int tab = 0; tab < 2; tab++) { var tabIndex = tab; panel.Wire("StageTab" + tab, () => { if (!Blocked) { _stageTab = tabIndex; RefreshStages(); } }); }
                RefreshStages();
            }
            else if (screen == "Pinball")
            {
                // Aim moves in config steps and is clamped in ChangeAim. Fire starts a shot with
                // the current aim.
                panel.Wire("AimLeft", () => ChangeAim(-_config.pinball.aimStep)); panel.Wire("AimRight", () => ChangeAim(_config.pinball.aimStep)); panel.Wire("Fire", Fire);
                panel.Wire("Capture", () => StartCoroutine(Open("Capture")));
                RefreshPinball();
            }
            else if (screen == "Capture")
            {
                panel.Wire("Back", () => StartCoroutine(Open("Pinball"))); panel.Wire("Capture", Capture);
                RefreshCapture();
            }
            else if (screen == "Pets")
            {
                for (int i = 0; i < _config.pets.Length; i++) { var id = i; panel.Wire("Pet" + i, () => { _selected = id; RefreshPets(); }); }
                panel.Wire("Train", Train); panel.Wire("Evolve", Evolve); panel.Wire("ToFormation", () => StartCoroutine(Open("Formation")));
                RefreshPets();
            }
            else if (screen == "Formation")
            {
                // The drag ghost is hidden and drag state reset on every open, so a drag cut off
                // when the page closed cannot leave a ghost behind.
                _page.Node("DragGhost").gameObject.SetActive(false); _dragPet = -1; _dragSlot = -1;
                for (int i = 0; i < _config.pets.Length; i++) { var id = i; panel.Wire("Pet" + i, () => { _selected = id; RefreshFormation(); }); }
                // Tapping a slot deploys the currently selected pet there; the server decides
                // whether the move is valid.
                for (int i = 0; i < 6; i++) { var slot = i; panel.Wire("Slot" + i, () => { if (!Blocked) StartCoroutine(Execute("deploy", slot: slot, pet: _selected)); }); }
                for (int i = 0; i < _config.pets.Length; i++) { var pet = i; BindDrag(panel.Button("Pet" + i), () => pet, -1); }
                // A slot's drag source is read from the formation when the drag starts, so an
                // empty slot (-1) cannot start a drag because CanBegin needs a pet of 0 or more.
                for (int i = 0; i < 6; i++) { var slot = i; BindDrag(panel.Button("Slot" + i), () => _game.State.formation[slot], slot); }
                // Finds the slot holding the selected pet, if any, and undeploys that slot.
                panel.Wire("RemovePet", () => { var slot = Array.IndexOf(_game.State.formation, _selected); if (!Blocked && slot >= 0) StartCoroutine(Execute("undeploy", slot: slot)); });
                panel.Wire("AutoDeploy", () => { if (!Blocked) StartCoroutine(Execute("autoDeploy")); });
                panel.Wire("ToStages", () => StartCoroutine(Open("Stages")));
                panel.Wire("StartBattle", () => StartCoroutine(StartBattle()));
                RefreshFormation();
            }
            else if (screen == "Battle")
            {
                panel.Node("Result").gameObject.SetActive(false);
                // Pause and speed change only local playback. Neither sends a command, and both
                // are refused once the battle is finished.
                panel.Wire("Pause", () => { if (!Blocked && !_battle.Finished) { _paused = !_paused; panel.Text("Pause", _paused ? "继续" : "暂停"); } });
                panel.Wire("Speed", () => { if (!Blocked && !_battle.Finished) { _speed = _speed == 1 ? 2 : 1; panel.Text("Speed", "速度 ×" + _speed); } });
                // Confirming marks the local battle as abandoned and asks FinishBattle to send
                // battle.abandon, whose result goes through ShowBattleResult.
                panel.Wire("Abandon", () => { if (!Blocked) _dialog.Show("结束防守？", "本次挑战将结束，不发放通关奖励。", () => { _battle.Abandon(); FinishBattle(true); }, null, true); });
                // Retry waits until the result is settled and the server no longer lists a pending
                // battle, so a new formation cannot be sent over an open battle.
                panel.Wire("Retry", () => { if (Blocked || !_settled || !string.IsNullOrEmpty(_game.State.pendingBattle)) return; _battle = null; StartCoroutine(Open("Formation")); });
                panel.Wire("Home", () => { if (!Blocked && string.IsNullOrEmpty(_game.State.pendingBattle)) Home(); });
                // Next stage is the current id plus one. SelectStage still checks that it exists
                // and is unlocked before sending.
                panel.Wire("NextStage", () => { if (Blocked || !string.IsNullOrEmpty(_game.State.pendingBattle) || _battle == null) return; var next = _battle.StageId + 1; _stageTab = (next - 1) / 10; _battle = null; SelectStage(next); });
                panel.Text("Pause", "暂停"); panel.Text("Speed", "速度 ×1");
            }
        }

        /// <summary>
        /// Clamps the aim to plus or minus maxAim. With maxAim 30 and step 5, aim 28 stepped right
        /// becomes 30, not 33.
        /// </summary>
        private void ChangeAim(int delta)
        {
            if (Blocked || _shot != null || !string.IsNullOrEmpty(_game.State.pendingShot)) return;
            _aim = Mathf.Clamp(_aim + delta, -_config.pinball.maxAim, _config.pinball.maxAim); RefreshPinball();
        }
        /// <summary>
        /// shot.begin returns the full ball path. Update then plays it frame by frame and starts
        /// FinishShot once the last point is reached.
        /// </summary>
        private void Fire()
        {
            if (Blocked || _shot != null || !string.IsNullOrEmpty(_game.State.pendingShot)) return;
            StartCoroutine(Execute("shot.begin", r => { _shotId = r.shot.id; _shot = r.shot.ToPresentation(); _shotTime = 0; _shotMessage = "弹珠运行中…"; RefreshPinball(); }, aim: _aim));
        }
        /// <summary>
        /// The same pending-shot guard as Fire, so a capture cannot be sent while a pinball result
        /// is unconfirmed.
        /// </summary>
        private void Capture()
        {
            if (Blocked || _shot != null || !string.IsNullOrEmpty(_game.State.pendingShot)) return;
            StartCoroutine(Execute("capture", r => ShowCaptureResult(r.result)));
        }
        private void Train() { if (!Blocked) StartCoroutine(Execute("train")); }
        /// <summary>
        /// A duplicate shows shards, taking the server's count when it is positive and the config
        /// default otherwise. The tutorial note takes precedence over the pity note. Confirming
        /// opens Pets with the captured pet selected.
        /// </summary>
        private void ShowCaptureResult(PrototypeResult result)
        {
            _selected = result.pet;
            var text = _config.pets[_selected].name + (result.duplicate ? "碎片 ×" + (result.shards > 0 ? result.shards : _config.economy.duplicateShards) : "已加入营地！");
            if (result.tutorial) text += "\n教学捕捉完成，普通池已开放。"; else if (result.pity) text += "\n本次触发未收集伙伴保底。";
            _dialog.Show(result.duplicate ? "获得进化碎片" : "新伙伴加入", text, () => StartCoroutine(Open("Pets")));
        }
        /// <summary>
        /// A goal claim whose reply has no reward payload gets a reward built from the config goal
        /// balls, so the dialog still lists what was given. Shop purchases add the coins charged.
        /// </summary>
        private void ShowReward(PrototypeReply reply)
        {
            var reward = reply.result?.reward;
            if (reply.action == "goal.claim" && reward == null) reward = new StageReward { balls = _config.economy.goalBalls };
            _dialog.Show(reply.action == "shop.buy" ? "补给已到账" : "奖励已领取", (reward == null ? "奖励已经发放到库存。" : DailyRewardText(reward)) + (reply.action == "shop.buy" ? "\n本次消耗金币 " + reply.result.chargedCoins : ""));
        }

        /// <summary>
        /// Lists only the reward fields above zero, joined with a dot separator. An all-zero reward
        /// gives an empty string.
        /// </summary>
        private static string DailyRewardText(StageReward reward)
        {
            var parts = new List<string>();
            if (reward.coins > 0) parts.Add("金币 " + reward.coins);
            if (reward.candy > 0) parts.Add("糖果 " + reward.candy);
            if (reward.balls > 0) parts.Add("弹珠 " + reward.balls);
            if (reward.tickets > 0) parts.Add("捕捉券 " + reward.tickets);
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Runs the server clock forward: the last serverTime plus the realtime seconds since that
        /// reply, clamped at zero and truncated. For example, serverTime 1000 received at 20.0 and
        /// read at 27.6 gives 1007.
        /// </summary>
        private long ServerNow => _serverUnix + (long)Math.Max(0, Time.realtimeSinceStartupAsDouble - _receivedAt);
        /// <summary>
        /// The selection is looked up by mail id, not by position, so it follows the mail across
        /// page changes and becomes null once the mail is gone from state.
        /// </summary>
        private PrototypeMail SelectedMail => _game?.State.mails?.FirstOrDefault(m => m.mailId == _mailSelected);

        /// <summary>
        /// Converts a row to a list index as page times 5 plus row; page 2, row 3 gives index 13.
        /// Rows past the end are ignored. The body scroll returns to the top, and an unread mail
        /// sends mail.read.
        /// </summary>
        private void SelectMail(int row)
        {
            if (Blocked) return;
            var i = _mailPage * 5 + row;
            var mails = _game.State.mails;
            if (i < 0 || i >= mails.Length) return;
            var m = mails[i]; _mailSelected = m.mailId;
            _page.Node("MailBodyScroll").GetComponent<ScrollRect>().verticalNormalizedPosition = 1f;
            RefreshMail();
            if (!m.read) StartCoroutine(Execute("mail.read", mailId: m.mailId));
        }

        /// <summary>
        /// Claimed wins over expired, and expired is true if either the server flag is set or the
        /// extrapolated clock has reached expiresAt.
        /// </summary>
        private string MailStatus(PrototypeMail m)
        {
            if (m.claimed) return "附件已领取";
            if (m.expired || ServerNow >= m.expiresAt) return "已到期";
            return m.HasAttachment ? "附件待领取" : "通知 · 无附件";
        }

        /// <summary>
        /// Page count is the list length divided by 5, rounded up, with at least one page: 11 mails
        /// give (11 + 4) / 5 = 3 pages, and 0 mails give 1. The current page is clamped so
        /// shrinking lists never leave it past the end.
        /// </summary>
        private void RefreshMail()
        {
            var mails = _game.State.mails ?? new PrototypeMail[0];
            int pages = Math.Max(1, (mails.Length + 4) / 5);
            _mailPage = Mathf.Clamp(_mailPage, 0, pages - 1);
            _page.Text("MailWallet", "金币 " + _game.State.coins + "　糖果 " + _game.State.candy + "　弹珠 " + _game.State.balls + "　券 " + _game.State.tickets);
            _page.Text("MailPage", (_mailPage + 1) + " / " + pages + " 页　共 " + mails.Length + " 封");
            _page.Node("Txt_MailEmpty").gameObject.SetActive(mails.Length == 0);
            for (int row = 0; row < 5; row++)
            {
                var index = _mailPage * 5 + row;
                var has = index < mails.Length;
                _page.Button("Mail" + row).gameObject.SetActive(has);
                if (!has) continue;
                var m = mails[index];
                _page.Text("MailTitle" + row, (_mailSelected == m.mailId ? "▶ " : "") + m.title);
                _page.Text("MailStatus" + row, (m.read ? "已读" : "未读") + " · " + MailStatus(m));
                _page.Button("Mail" + row).interactable = !Blocked;
            }
            _page.Button("MailPrev").interactable = !Blocked && _mailPage > 0;
            _page.Button("MailNext").interactable = !Blocked && _mailPage + 1 < pages;
            var selected = SelectedMail;
            _page.Text("MailDetailTitle", selected?.title ?? "请选择一封邮件");
            // Remaining hours round up with a minimum of 1: 5400 seconds left shows 2 hours, and
            // 60 seconds shows 1.
            _page.Text("MailDetailStatus", selected == null ? "点击上方邮件查看正文和附件" : MailStatus(selected) + " · " + (ServerNow >= selected.expiresAt || selected.expired ? "有效期已结束" : "剩余 " + Math.Max(1, (long)Math.Ceiling((selected.expiresAt - ServerNow) / 3600.0)) + " 小时"));
            _page.Text("MailBody", selected?.body ?? "营地来信和奖励补给会显示在这里。");
            _page.Text("MailAttachment", selected == null ? "" : selected.HasAttachment ? "附件：" + DailyRewardText(selected.reward) : "这封通知没有附件");
            _page.Text("ClaimMail", selected == null ? "领取附件" : selected.claimed ? "附件已领取" : selected.expired || ServerNow >= selected.expiresAt ? "邮件已到期" : !selected.HasAttachment ? "无附件" : "领取附件");
            _page.Button("ClaimMail").interactable = !Blocked && selected != null && selected.CanClaim(ServerNow);
            var claimable = mails.Count(m => m.CanClaim(ServerNow));
            _page.Text("ClaimAllMail", claimable == 0 ? "暂无可领取附件" : "一键领取 · " + Math.Min(20, claimable) + " 封");
            _page.Button("ClaimAllMail").interactable = !Blocked && claimable > 0;
        }

        /// <summary>
        /// Every entry whose status is not claimed is counted in the extra line as already claimed,
        /// expired or without a usable attachment.
        /// </summary>
        private void ShowMailReward(PrototypeReply reply)
        {
            var result = reply.result;
            var text = result.claimedCount > 0 ? "已领取 " + result.claimedCount + " 封附件\n" + DailyRewardText(result.reward) : "没有新的附件到账。";
            if (result.entries != null)
            {
                int failed = result.entries.Count(e => e.status != "claimed");
                if (failed > 0) text += "\n另有 " + failed + " 封已领取、到期或无可用附件。";
            }
            _dialog.Show("邮件领取结果", text);
        }

        /// <summary>
        /// Opens the build page with the item preselected and no slot, so the player still picks
        /// where to place it.
        /// </summary>
        private void OpenDecoration(int item)
        {
            _decorItem = item; _decorSlot = -1; StartCoroutine(Open("Build"));
        }
        /// <summary>
        /// Needs at least one chest of that type. A choice chest also needs a valid _chestChoice;
        /// otherwise the page is only redrawn and nothing is sent.
        /// </summary>
        private void OpenChest(int chest)
        {
            if (Blocked) return;
            var type = _config.rewards.chests[chest];
            if (_game.State.chests[chest] < 1) return;
            if (type.IsChoice)
            {
                if (_chestChoice < 0 || _chestChoice >= type.choices.Length) { RefreshChest(); return; }
                StartCoroutine(Execute("chest.open", ShowChestResult, chest: chest, choice: _chestChoice));
                return;
            }
            StartCoroutine(Execute("chest.open", ShowChestResult, chest: chest));
        }

        /// <summary>
        /// A null reward, or one with nothing positive, falls back to the generic text. Shards are
        /// listed only when shardsPet is a valid pet index.
        /// </summary>
        private string ChestRewardText(ChestReward reward)
        {
            var parts = new List<string>();
            if (reward == null) return "宝箱内容已发放到库存。";
            if (reward.coins > 0) parts.Add("金币 " + reward.coins);
            if (reward.candy > 0) parts.Add("糖果 " + reward.candy);
            if (reward.balls > 0) parts.Add("弹珠 " + reward.balls);
            if (reward.tickets > 0) parts.Add("捕捉券 " + reward.tickets);
            if (reward.shards > 0 && reward.shardsPet >= 0 && reward.shardsPet < _config.pets.Length)
                parts.Add(_config.pets[reward.shardsPet].name + "碎片 " + reward.shards);
            return parts.Count == 0 ? "宝箱内容已发放到库存。" : string.Join(" · ", parts);
        }

        /// <summary>
        /// A daily claim only adds the daily chest to inventory; its contents come later, when that
        /// chest is opened with chest.open.
        /// </summary>
        private void ShowChestResult(PrototypeReply reply)
        {
            var result = reply.result;
            if (reply.action == "chest.claimDaily")
            {
                var daily = _config.rewards.chests[_config.rewards.dailyChest];
                _dialog.Show("每日宝箱", "已放入 " + daily.name + " ×1\n打开宝箱后才会获得奖励。");
                return;
            }
            _dialog.Show("宝箱已打开", ChestRewardText(result?.chestReward) + (result != null && result.remaining > 0 ? "\n同类宝箱剩余 " + result.remaining + " 个" : ""));
        }

        /// <summary>
        /// Only redraws while Settings is open. Delete account stays disabled whatever the state,
        /// and relogin needs a reauthenticate callback from Bind.
        /// </summary>
        private void RefreshSettings()
        {
            if (_page == null || _page.Go.name != "UI_PrototypeSettings") return;
            _page.Text("ToggleMusic", PrototypeClientPrefs.Music ? "开启" : "关闭");
            _page.Text("ToggleSfx", PrototypeClientPrefs.Sfx ? "开启" : "关闭");
            _page.Text("CycleQuality", PrototypeClientPrefs.QualityLabel);
            _page.Text("ToggleVibrate", PrototypeClientPrefs.VibrateSupported ? (PrototypeClientPrefs.Vibrate ? "开启" : "关闭") : "不可用");
            _page.Button("ToggleMusic").interactable = !Blocked;
            _page.Button("ToggleSfx").interactable = !Blocked;
            _page.Button("CycleQuality").interactable = !Blocked;
            _page.Button("ToggleVibrate").interactable = !Blocked && PrototypeClientPrefs.VibrateSupported;
            _page.Button("Relogin").interactable = !Blocked && _reauthenticate != null;
            _page.Button("DeleteAccount").interactable = false;
            var session = _session?.Invoke();
            var account = string.IsNullOrEmpty(session?.Username) ? "设备访客" : session.Username;
            _page.Text("AccountInfo", "探险家 ID  " + (session?.Pid ?? 0) + "\n账号  " + account + "\n共享训练 Lv." + (_game?.State.level ?? 1) + " · 存档 schema " + (_game?.State.schema ?? 0) + "\n进度保存在云端，重新登录不会删除");
            _page.Text("VibrateInfo", PrototypeClientPrefs.VibrateSupported ? "振动反馈" : "振动反馈（当前平台不可用）");
        }
        /// <summary>
        /// Shows the daily chest, owned counts and the choice list. choiceType ends as the last
        /// choice chest type in config, and the choice buttons appear only while at least one chest
        /// of that type is owned.
        /// </summary>
        private void RefreshChest()
        {
            if (_page == null || _page.Go.name != "UI_PrototypeChest") return;
            var state = _game.State; var rewards = _config.rewards;
            var owned = state.chests.Sum();
            _page.Text("ChestWallet", "金币 " + state.coins + "　糖果 " + state.candy + "　弹珠 " + state.balls + "　券 " + state.tickets);
            var daily = rewards.chests[rewards.dailyChest];
            var claimed = state.chestDailyClaimed == 1;
            _page.Text("DailyInfo", "每日宝箱 · " + daily.name + "\n" + (claimed ? "今日已领取 · 明日零点刷新" : "今日可领取 1 个 · 打开后获得：" + ChestRewardText(daily.contents)));
            _page.Text("ClaimDailyChest", claimed ? "今日已领取" : "领取每日宝箱");
            _page.Button("ClaimDailyChest").interactable = !Blocked && !claimed;
            _page.Text("ChestSummary", "已拥有 " + owned + " 个宝箱 · 首通关卡掉落\n" + string.Join("、", _config.rewards.stageDrops.Select(d => _config.Stage(d.stageId).code)) + " · 重复挑战不再掉落");
            int choiceType = -1;
            for (int chest = 0; chest < rewards.chests.Length; chest++)
            {
                var type = rewards.chests[chest]; var count = state.chests[chest]; if (type.IsChoice) choiceType = chest;
                _page.Text("ChestName" + chest, type.name + " ×" + count);
                _page.Text("ChestInfo" + chest, (type.IsChoice ? "自选箱 · 打开前选择一种奖励" : "固定内容 · " + ChestRewardText(type.contents)) + "\n" + type.description);
                _page.Text("OpenChest" + chest, count < 1 ? "暂未获得" : type.IsChoice ? "打开并自选" : "打开宝箱");
                _page.Button("OpenChest" + chest).interactable = !Blocked && count > 0;
                _page.Node("ChestPicture" + chest).gameObject.SetActive(count > 0);
            }
            var choices = choiceType >= 0 && state.chests[choiceType] > 0 ? rewards.chests[choiceType].choices : null;
            // With no choice chest owned the pending pick is dropped, so a later chest of that
            // type starts unselected.
            if (choices == null) _chestChoice = -1;
            for (int i = 0; i < _config.rewards.chests[1].choices.Length; i++)
            {
                var show = choices != null && i < choices.Length;
                _page.Button("ChestChoice" + i).gameObject.SetActive(show);
                if (show) { _page.Text("ChestChoice" + i, (_chestChoice == i ? "✓ " : "") + choices[i].name); _page.Button("ChestChoice" + i).interactable = !Blocked; }
            }
            _page.Text("ChestChoiceInfo", choices == null ? "固定内容宝箱打开后直接发放。" : _chestChoice >= 0 ? "已选择：" + choices[_chestChoice].name + " · 打开后立即发放" : "自选箱：先选择一种碎片，再打开宝箱");
            _page.Button("GoStages").interactable = !Blocked;
            _page.Node("ChestChoiceGroup").gameObject.SetActive(choices != null);
        }

        /// <summary>
        /// Free goods are claimed at once. Paid goods first show the cost, the projected balance
        /// and the remaining daily count. The day is captured at the tap, so a confirmation
        /// accepted after midnight still names the day that was shown.
        /// </summary>
        private void BuyGoods(int item)
        {
            if (Blocked) return;
            var goods = _config.shop.goods[item];
            var day = _game.State.dailyDay;
            if (goods.coins == 0) { StartCoroutine(Execute("shop.buy", ShowReward, item: item, day: day)); return; }
            _dialog.Show("确认购买", goods.name + "\n获得：" + DailyRewardText(goods.reward) + "\n消耗金币 " + goods.coins + " · 购买后剩余 " + (_game.State.coins - goods.coins) + "\n今日剩余 " + (goods.dailyLimit - _game.State.shopBought[item]) + " 次", () => StartCoroutine(Execute("shop.buy", ShowReward, item: item, day: day)), null, true);
        }

        /// <summary>
        /// Shows the tab chosen by _bagTab. A decoration's status comes from its position in
        /// campLayout, where -1 means it sits in storage.
        /// </summary>
        private void RefreshBag()
        {
            var state = _game.State;
            _page.Text("BagWallet", "金币 " + state.coins + " · 糖果 " + state.candy + " · 弹珠 " + state.balls);
            var tabs = new[] { "消耗品", "伙伴材料", "装饰", "活动道具" };
            for (int i = 0; i < tabs.Length; i++) { _page.Node("BagGroup" + i).gameObject.SetActive(i == _bagTab); _page.Text("BagTab" + i, (_bagTab == i ? "✓ " : "") + tabs[i]); }
            _page.Text("Tickets", "伙伴捕捉券 ×" + state.tickets);
            _page.Text("TicketInfo", "用途：每次捕捉消耗1张\n来源：首次发射、每" + _config.economy.ticketEvery + "次发射、商店限购\n永久有效 · 使用时前往伙伴池查看概率");
            _page.Button("UseTicket").interactable = !Blocked && state.tickets > 0;
            for (int i = 0; i < _config.pets.Length; i++) { _page.Text("BagPetName" + i, _config.pets[i].name + "碎片 ×" + state.shards[i]); _page.Text("BagPetInfo" + i, "重复捕捉获得 · 永久有效\nT2进化需" + _config.economy.evolveShards + "碎片、训练Lv." + _config.economy.evolveLevel + "及金币" + _config.economy.evolveCoins); }
            for (int decor = 0; decor < _config.camp.decorations.Length; decor++)
            {
                var layoutIndex = Array.IndexOf(state.campLayout, decor);
                _page.Text("BagDecorName" + decor, _config.camp.decorations[decor].name + " ×" + state.decorations[decor]);
                _page.Text("BagDecorInfo" + decor, state.decorations[decor] == 0 ? "尚未拥有 · 建造台购买\n永久有效 · 通过1-5开放" : layoutIndex < 0 ? "在仓库 · 可免费放置\n永久有效 · 收回后保留拥有记录" : "已放置在位置" + (layoutIndex + 1) + " · 可免费移动\n永久有效 · 收回后保留拥有记录");
                _page.Button("BagDecor" + decor).interactable = !Blocked && CampUnlocked(_config.camp.buildUnlockStage);
            }
        }

        /// <summary>
        /// The reset countdown uses the same clock extrapolation as ServerNow. When it reaches 0
        /// every purchase is disabled until Update's reset sync brings the new day. For example,
        /// 3725 seconds left shows 1 hour 2 minutes.
        /// </summary>
        private void RefreshShop()
        {
            var state = _game.State;
            _page.Text("ShopWallet", "金币 " + state.coins + " · 糖果 " + state.candy + " · 弹珠 " + state.balls);
            var tabs = new[] { "免费补给", "金币商品", "营地装饰" };
            for (int i = 0; i < tabs.Length; i++) { _page.Node("ShopGroup" + i).gameObject.SetActive(i == _shopTab); _page.Text("ShopTab" + i, (_shopTab == i ? "✓ " : "") + tabs[i]); }
            var remaining = Math.Max(0L, _reply.daily.resetAt - _serverUnix - (long)(Time.realtimeSinceStartupAsDouble - _receivedAt));
            _page.Text("ShopReset", remaining == 0 ? "正在确认今日库存…" : "限购刷新：" + (remaining / 3600) + "小时" + (remaining % 3600 / 60) + "分 · UTC+8零点");
            for (int i = 0; i < _config.shop.goods.Length; i++)
            {
                var goods = _config.shop.goods[i];
                var unlocked = goods.unlockStage == 0 || CampUnlocked(goods.unlockStage);
                var sold = state.shopBought[i] >= goods.dailyLimit;
                _page.Text("GoodsName" + i, goods.name);
                _page.Text("GoodsInfo" + i, DailyRewardText(goods.reward) + " · " + (goods.coins == 0 ? "免费" : "金币 " + goods.coins) + "\n" + goods.description + "\n" + (!unlocked ? "通过1-" + goods.unlockStage + "开放" : "今日剩余 " + (goods.dailyLimit - state.shopBought[i]) + " / " + goods.dailyLimit + " 次"));
                // The first goods entry gets the claimed label when sold out; every other entry
                // gets the sold-out label.
                _page.Text("BuyGoods" + i, !unlocked ? "未解锁" : sold ? (i == 0 ? "今日已领取" : "今日已售罄") : state.coins < goods.coins ? "金币不足" : goods.coins == 0 ? "领取免费补给" : "购买 · 金币 " + goods.coins);
                _page.Button("BuyGoods" + i).interactable = !Blocked && remaining > 0 && unlocked && !sold && state.coins >= goods.coins;
            }
            for (int i = 0; i < _config.camp.decorations.Length; i++)
            {
                var layoutIndex = Array.IndexOf(state.campLayout, i);
                var unlocked = CampUnlocked(_config.camp.buildUnlockStage);
                _page.Text("ShopDecorName" + i, _config.camp.decorations[i].name);
                _page.Text("ShopDecorInfo" + i, (state.decorations[i] == 0 ? "金币 " + _config.camp.decorations[i].coins : layoutIndex < 0 ? "已拥有 · 在仓库" : "已放置在位置" + (layoutIndex + 1)) + "\n" + (unlocked ? "前往建造台预览后确认放置" : "通过1-5开放建造台"));
                _page.Button("ShopDecor" + i).interactable = !Blocked && unlocked;
            }
        }

        /// <summary>
        /// Task 0 leads to pinball, and task 2 leads to the camp once the rest area is unlocked.
        /// Every other case, including task 2 while locked, leads to the stage list.
        /// </summary>
        private void GoDaily(int task)
        {
            if (task == 0) StartCoroutine(Open("Pinball"));
            else if (task == 2 && CampUnlocked(_config.camp.restUnlockStage)) { _restSelected = _game.State.restPet; StartCoroutine(Open("Camp")); }
            else StartCoroutine(Open("Stages"));
        }
        /// <summary>
        /// Daily claims are disabled once the reset countdown hits 0, so a claim cannot be sent for
        /// a day the server has already closed.
        /// </summary>
        private void RefreshTasks()
        {
            var state = _game.State;
            var remaining = Math.Max(0L, _reply.daily.resetAt - _serverUnix - (long)(Time.realtimeSinceStartupAsDouble - _receivedAt));
            _page.Text("TaskSummary", "每日目标 · 已领取 " + state.dailyClaimed.Sum() + " / 3\n" + (remaining == 0 ? "正在确认新一天的进度…" : "距重置 " + (remaining / 3600) + "小时" + (remaining % 3600 / 60) + "分 · UTC+8"));
            _page.Text("GoalInfo", "首次通过1-1 · 弹珠 " + _config.economy.goalBalls + "\n" + (state.goalClaimed ? "奖励已领取" : state.cleared ? "目标已完成，可以领取" : "发射弹珠、培养伙伴并守住营地"));
            _page.Text("ClaimGoal", state.goalClaimed ? "已领取" : state.cleared ? "领取奖励" : "未完成");
            _page.Button("ClaimGoal").interactable = !Blocked && state.cleared && !state.goalClaimed;
            _page.Button("GoGoal").interactable = !Blocked && !state.goalClaimed;
            for (int i = 0; i < 3; i++)
            {
                var task = _config.daily.tasks[i]; var claimed = state.dailyClaimed[i] == 1; var done = state.dailyProgress[i] >= task.target;
                _page.Text("DailyName" + i, task.title);
                _page.Text("DailyInfo" + i, "进度 " + state.dailyProgress[i] + " / " + task.target + " · " + DailyRewardText(task.reward) + "\n" + (i == 2 ? !CampUnlocked(_config.camp.restUnlockStage) ? "通过1-3开放伙伴休息区" : "在营地与已拥有伙伴打招呼" : i == 1 ? "正常结束计数 · 主动离开不计入" : "弹珠落入奖励区并结算后计入"));
                _page.Text("ClaimDaily" + i, claimed ? "已领取" : done ? "领取奖励" : "未完成");
                _page.Button("ClaimDaily" + i).interactable = !Blocked && !claimed && done && remaining > 0;
                _page.Button("GoDaily" + i).interactable = !Blocked && !claimed;
            }
        }
        /// <summary>
        /// A day is claimable when its index is below signinDays and it is not yet claimed; with
        /// signinDays 3, days 0, 1 and 2 qualify.
        /// </summary>
        private void RefreshSignin()
        {
            var state = _game.State;
            _page.Text("SigninSummary", "累计登录 " + state.signinDays + " / 7 天 · 已领取 " + state.signinClaimed.Sum() + " / 7\n漏登不重置 · 每天首次进入计一次");
            for (int day = 0; day < 7; day++)
            {
                var unlocked = day < state.signinDays; var claimed = state.signinClaimed[day] == 1;
                _page.Text("SigninReward" + day, DailyRewardText(_config.daily.signin[day]));
                _page.Text("Signin" + day, claimed ? "已领取" : unlocked ? "领取奖励" : "未解锁");
                _page.Button("Signin" + day).interactable = !Blocked && unlocked && !claimed;
            }
        }
        /// <summary>
        /// Stage numbers are 1-based, so stage 5 reads clearedStages[4].
        /// </summary>
        private bool CampUnlocked(int stage) => _game.State.clearedStages[stage - 1] == 1;
        /// <summary>
        /// The ball countdown is recoverySeconds minus the time since ballRecoveryUnix. With 600
        /// seconds and 125 elapsed it shows 7 minutes 55 seconds. At the cap it reports paused, and
        /// at 0 it shows a confirming message until a later sync moves the recovery stamp.
        /// </summary>
        private void RefreshCamp()
        {
            var state = _game.State; var camp = _config.camp;
            _page.Text("CampSummary", "小镇营地 · 已通关 " + state.clearedStages.Count(c => c == 1) + " / " + _config.stages.Length + "\n金币 " + state.coins + " · 弹珠 " + state.balls + " / " + _config.economy.ballCap);
            var now = Math.Max(0L, _serverUnix + (long)(Time.realtimeSinceStartupAsDouble - _receivedAt));
            var elapsed = Math.Max(0L, now - state.ballRecoveryUnix);
            var remain = Math.Max(0L, _config.economy.recoverySeconds - elapsed);
            var countdown = state.balls >= _config.economy.ballCap ? "库存充足 · 自然恢复暂停" : remain == 0 ? "正在确认恢复库存…" : "下枚弹珠 " + (remain / 60) + "分" + (remain % 60).ToString("00") + "秒";
            _page.Text("BallTreeInfo", (state.cleared ? "已开放 · " + countdown : "通过1-1开放") + "\n每" + (_config.economy.recoverySeconds / 60) + "分钟1枚 · 上限" + _config.economy.ballCap + "枚");
            _page.Button("BallTree").interactable = !Blocked && state.cleared;
            _page.Text("TrainingInfo", state.shots > 0 ? "共享训练 Lv." + state.level + "\n培养与进化所有伙伴" : "完成首次发射后开放");
            _page.Button("Training").interactable = !Blocked && state.shots > 0;
            var buildUnlocked = CampUnlocked(camp.buildUnlockStage);
            var restUnlocked = CampUnlocked(camp.restUnlockStage);
            _page.Text("ConstructionInfo", buildUnlocked ? "已开放 · " + state.campLayout.Count(i => i >= 0) + " / " + camp.slots + "处装饰\n预览、放置与收回" : "通过1-5开放\n三处固定装饰位置");
            _page.Button("Construction").interactable = !Blocked && buildUnlocked;
            _page.Text("RestTitle", restUnlocked ? "伙伴休息区 · 选择一只伙伴互动" : "伙伴休息区 · 通过1-3开放");
            for (int i = 0; i < _config.pets.Length; i++)
            {
                _page.Button("RestPet" + i).interactable = !Blocked && restUnlocked && state.stages[i] > 0;
                _page.Text("RestName" + i, (_restSelected == i ? "✓ " : "") + _config.pets[i].name + (state.stages[i] == 0 ? "\n未获得" : ""));
            }
            // For three seconds after an interaction the greeting names state.restPet, the pet the
            // server last recorded, rather than the local selection.
            _page.Text("RestMessage", restUnlocked ? (Time.realtimeSinceStartupAsDouble < _restGreetingUntil ? _config.pets[state.restPet].name + "开心地向你打招呼！" : "和" + _config.pets[_restSelected].name + "打个招呼吧") + "\n累计互动 " + state.campInteractions + " 次 · 互动不产出资源" : "通过1-3后，已拥有伙伴可在这里休息\n互动不产出资源");
            _page.Button("Interact").interactable = !Blocked && restUnlocked && state.stages[_restSelected] > 0;
        }
        /// <summary>
        /// Plays one full sine cycle over 0.7 seconds of unscaled time, scaling the portrait up to
        /// 16 percent larger and smaller, then restores scale 1 so an interrupted frame cannot
        /// leave it distorted.
        /// </summary>
        private IEnumerator RestBounce(int pet)
        {
            var panel = _panels["Camp"]; var portrait = panel.Node("RestPortrait" + pet);
            float t = 0; _restGreetingUntil = Time.realtimeSinceStartupAsDouble + 3;
            panel.Text("RestMessage", _config.pets[pet].name + "开心地向你打招呼！\n累计互动 " + _game.State.campInteractions + " 次 · 互动不产出资源");
            while (t < .7f) { t += Time.unscaledDeltaTime; portrait.localScale = Vector3.one * (1 + .16f * Mathf.Sin(t / .7f * Mathf.PI * 2)); yield return null; }
            portrait.localScale = Vector3.one;
        }

        /// <summary>
        /// Draws each slot with its placed item or, while previewing, the selected item at 60
        /// percent alpha. Cost is 0 when no item is selected or the item is already owned. blocked
        /// marks a chosen slot held by a different decoration, which must be stored first.
        /// </summary>
        private void RefreshBuild()
        {
            var state = _game.State; var camp = _config.camp;
            bool unlocked = CampUnlocked(camp.buildUnlockStage);
            _page.Text("BuildWallet", "金币 " + state.coins + " · 已拥有 " + state.decorations.Count(n => n > 0) + " / " + camp.decorations.Length);
            for (int item = 0; item < camp.decorations.Length; item++)
            {
                var decoration = camp.decorations[item]; var layoutIndex = Array.IndexOf(state.campLayout, item);
                _page.Text("DecorationName" + item, (_decorItem == item ? "✓ " : "") + decoration.name);
                _page.Text("DecorationInfo" + item, state.decorations[item] == 0 ? "金币 " + decoration.coins : layoutIndex < 0 ? "已拥有 · 在仓库" : "已放置 · 位置" + (layoutIndex + 1));
                _page.Button("Decoration" + item).interactable = !Blocked && unlocked;
            }
            bool previewing = _decorItem >= 0 && _decorSlot >= 0;
            int cost = _decorItem < 0 || state.decorations[_decorItem] == 1 ? 0 : camp.decorations[_decorItem].coins;
            bool blocked = _decorSlot >= 0 && state.campLayout[_decorSlot] >= 0 && state.campLayout[_decorSlot] != _decorItem;
            for (int slot = 0; slot < camp.slots; slot++)
            {
                var placed = state.campLayout[slot]; bool preview = previewing && _decorSlot == slot && !blocked;
                int shown = preview ? _decorItem : placed;
                for (int i = 0; i < camp.decorations.Length; i++)
                {
                    var picture = _page.Node("SlotPicture" + slot + "_" + i);
                    picture.gameObject.SetActive(shown == i);
                    picture.GetComponent<Image>().color = new Color(1, 1, 1, preview ? .6f : 1);
                }
                _page.Text("CampSlotName" + slot, (_decorSlot == slot ? "✓ " : "") + "位置 " + (slot + 1));
                _page.Text("CampSlotInfo" + slot, shown < 0 ? "空位" : camp.decorations[shown].name + (preview ? "\n预览中" : ""));
                _page.Button("CampSlot" + slot).interactable = !Blocked && unlocked;
            }
            _page.Text("Preview", !unlocked ? "通过1-5后开放建造台" : _decorItem < 0 ? "先选择一件装饰，再选择营地位置" : _decorSlot < 0 ? camp.decorations[_decorItem].description + "\n选择一个空位预览，确认前不扣金币" : blocked ? "该位置已有装饰，请先收回仓库" : "预览：" + camp.decorations[_decorItem].name + " → 位置" + (_decorSlot + 1) + "\n" + (cost == 0 ? "已拥有装饰 · 移动与放置免费" : "确认购买时消耗金币 " + cost + (state.coins < cost ? " · 当前不足" : "")));
            _page.Text("Place", cost > 0 ? "确认购买 · 金币 " + cost : "确认放置 · 免费");
            _page.Button("Place").interactable = !Blocked && unlocked && previewing && !blocked && state.coins >= cost;
            _page.Button("CancelPreview").interactable = !Blocked && _decorSlot >= 0;
            // Store needs an occupied chosen slot; the preview item does not matter.
            _page.Button("Store").interactable = !Blocked && unlocked && _decorSlot >= 0 && state.campLayout[_decorSlot] >= 0;
        }
        /// <summary>
        /// Shows odds as percentages with one decimal, so a probability of 0.125 shows as 12.5.
        /// Rows come from the server's capture entries, so their text is set only for pets the
        /// server lists.
        /// </summary>
        private void RefreshCapture()
        {
            if (_page == null || _page.Go.name != "UI_PrototypeCapture") return;
            var state = _game.State; var status = _reply.capture; var config = _config.capture;
            _page.Text("Pool", config.name + " · 收集 " + state.stages.Count(s => s > 0) + " / " + _config.pets.Length + "\n" + (status.tutorial ? "教学捕捉：本次固定获得" + _config.pets[config.tutorialPet].name : status.completed ? "已集齐 · 保底暂停，重复转碎片" : status.pityReady ? "本次保证获得未收集伙伴" : "普通池开放 · 连续重复 " + status.duplicateStreak + " / " + config.duplicateLimit));
            foreach (var entry in status.entries)
            {
                int id = entry.pet; var pet = _config.pets[id];
                _page.Text("CaptureName" + id, pet.name + " · " + PrototypeConfig.ElementName(pet.element) + "元素 · " + pet.role);
                _page.Text("CaptureOdds" + id, "普通 " + (entry.baseProbability * 100).ToString("0.#") + "% · 本次 " + (entry.probability * 100).ToString("0.#") + "%\n" + (state.stages[id] > 0 ? "已拥有 T" + state.stages[id] + " · 碎片 " + state.shards[id] : "未收集"));
            }
            _page.Text("Capture", "使用捕捉券 ×1 · 持有 " + state.tickets);
            _page.Button("Capture").interactable = !Blocked && state.tickets > 0;
            var source = string.IsNullOrEmpty(_reply.lastCaptureResult?.id) ? "" : "\n最近获得：" + _config.pets[_reply.lastCaptureResult.pet].name + (_reply.lastCaptureResult.duplicate ? "碎片" : "（新伙伴）");
            _page.Text("Pity", "连续" + config.duplicateLimit + "次重复后，下次保证未收集伙伴\n重复转换" + _config.economy.duplicateShards + "碎片 · 集齐后保底暂停\n教学捕捉独立计数 · 普通累计 " + status.count + " 次" + source);
        }
        /// <summary>
        /// The pet is captured at the tap, so the success dialog names the pet that evolved even if
        /// the selection changes while the request runs.
        /// </summary>
        private void Evolve()
        {
            if (Blocked) return; var pet = _selected;
            StartCoroutine(Execute("evolve", r => _dialog.Show("进化成功", _config.pets[pet].name + "已达到 T2，生命、攻击和战斗外观得到强化。\n" + _config.SkillDescription(pet, 2)), pet: pet));
        }
        /// <summary>
        /// Every control is disabled during playback or while a shot is pending, and Fire also
        /// needs at least one ball.
        /// </summary>
        private void RefreshPinball()
        {
            if (_page == null || _page.Go.name != "UI_PrototypePinball") return;
            var state = _game.State; _page.Text("Wallet", "弹珠 " + state.balls + "　糖果 " + state.candy + "　金币 " + state.coins);
            _page.Text("Aim", "方向 " + _aim + "°"); _page.Text("ShotResult", _shotMessage);
            var economy = _config.economy; _page.Text("CaptureProgress", "捕捉券 " + state.tickets + "　·　累计发射 " + state.shots + " 次\n首次发射赠券，此后每" + economy.ticketEvery + "次获得一张\n弹珠每" + economy.recoverySeconds / 60 + "分钟恢复1枚，上限" + economy.ballCap);
            for (int i = 0; i < _config.pinball.candy.Length; i++) _page.Text("Bin" + i, "糖果 " + _config.pinball.candy[i] + "\n金币 " + _config.pinball.coins[i]);
            foreach (var name in new[] { "Back", "Fire", "AimLeft", "AimRight", "Capture" }) _page.Button(name).interactable = !Blocked && _shot == null && string.IsNullOrEmpty(state.pendingShot);
            _page.Button("Fire").interactable &= state.balls > 0;
        }

        private static string RewardText(StageReward r) => "金币 " + r.coins + " · 糖果 " + r.candy + " · 弹珠 " + r.balls;
        /// <summary>
        /// Ignores ids outside the stage list or past UnlockedStage. A successful stage.select
        /// opens Formation for that stage.
        /// </summary>
        private void SelectStage(int id)
        {
            if (Blocked || id < 1 || id > _config.stages.Length || id > _game.State.UnlockedStage) return;
            _stageTab = (id - 1) / 10;
            StartCoroutine(Execute("stage.select", r => StartCoroutine(Open("Formation")), stageId: id));
        }
        /// <summary>
        /// Stage lists longer than 10 get a second tab. With 15 stages tab 1 covers stages 11 to 15
        /// and shows a count out of 5. Buttons outside the current tab are hidden.
        /// </summary>
        private void RefreshStages()
        {
            var state = _game.State; int tabs = _config.stages.Length > 10 ? 2 : 1; _stageTab = Mathf.Clamp(_stageTab, 0, tabs - 1);
            _page.Text("Progress", _config.chapter + " · 已通关 " + state.clearedStages.Count(c => c == 1) + " / " + _config.stages.Length);
            for (int tab = 0; tab < 2; tab++)
            {
                if (tab >= tabs) { _page.Button("StageTab" + tab).gameObject.SetActive(false); continue; }
                int first = tab * 10 + 1, last = Mathf.Min(_config.stages.Length, tab * 10 + 10), cleared = 0;
                for (int id = first; id <= last; id++) if (state.clearedStages[id - 1] == 1) cleared++;
                _page.Text("StageTab" + tab, (tab == _stageTab ? "✓ " : "") + _config.Stage(first).chapter + "　" + cleared + " / " + (last - first + 1));
                _page.Button("StageTab" + tab).interactable = !Blocked;
            }
            for (int id = 1; id <= _config.stages.Length; id++)
            {
                bool visible = (id - 1) / 10 == _stageTab; _page.Button("Stage" + id).gameObject.SetActive(visible);
                if (!visible) continue;
                var stage = _config.Stage(id); bool cleared = state.clearedStages[id - 1] == 1, unlocked = id <= state.UnlockedStage;
                _page.Text("StageName" + id, stage.code + "　" + stage.name + (cleared ? "　已通关" : unlocked ? "　可挑战" : "　未解锁"));
                _page.Text("StageInfo" + id, unlocked ? _config.Lanes(id) + "条路线 · " + PrototypeConfig.ElementName(stage.element) + "元素 · 建议 Lv." + stage.recommendedLevel + " · 首通 " + RewardText(stage.reward) : "通过 " + _config.Stage(id - 1).code + " 后解锁");
                _page.Button("Stage" + id).interactable = !Blocked && unlocked;
            }
            _page.Text("Rules", "火 → 草 → 岩 → 电 → 水 → 火\n克制 ×" + _config.elements.advantage + "，被克制 ×" + _config.elements.disadvantage + "\n1-3开放双路线，1-5起三路线 · 主线不消耗体力");
        }
        /// <summary>
        /// Training costs trainCost times the current level; with trainCost 10 at level 4 it needs
        /// 40 candy. Evolve is offered only to pets at tier 1.
        /// </summary>
        private void RefreshPets()
        {
            var state = _game.State;
            _page.Text("Wallet", "共享训练 Lv." + state.level + "　糖果 " + state.candy + "　金币 " + state.coins);
            for (int i = 0; i < _config.pets.Length; i++)
            {
                var pet = _config.pets[i]; bool owned = state.stages[i] > 0;
                _page.Text("PetName" + i, (_selected == i ? "✓ " : "") + pet.name + (owned ? " · T" + state.stages[i] : " · 未获得"));
                _page.Text("PetInfo" + i, PrototypeConfig.ElementName(pet.element) + "元素 · " + pet.role + "\n生命 " + Mathf.CeilToInt(pet.hp * _config.Growth(state, i)) + " · 攻击 " + Mathf.RoundToInt(pet.attack * _config.Growth(state, i)) + "\n" + (owned ? "碎片 " + state.shards[i] + "/" + _config.economy.evolveShards : "使用捕捉券结识"));
            }
            _page.Text("Selection", _config.battleRules == BattleRules.TowerDefense ? (state.stages[_selected] == 2 ? "已进化：" : "T2预览：") + _config.SkillDescription(_selected, 2) : "已选择：" + _config.pets[_selected].name + " · 所有伙伴共享训练等级");
            _page.Text("Train", state.level >= _config.economy.levelCap ? "训练已满级" : "训练（糖果 " + _config.economy.trainCost * state.level + "）");
            _page.Button("Train").interactable = !Blocked && state.level < _config.economy.levelCap && state.candy >= _config.economy.trainCost * state.level;
            _page.Button("Evolve").interactable = !Blocked && state.stages[_selected] == 1;
        }
        /// <summary>
        /// Slot i belongs to lane i / 2, with even slots in front and odd slots behind. Only the
        /// first Lanes times 2 slots are open for the stage, but pets saved in closed slots are
        /// still listed. An unowned selection falls back to pet 0.
        /// </summary>
        private void RefreshFormation()
        {
            var state = _game.State; var stage = _config.Stage(state.selectedStage);
            _page.Text("Title", stage.code + " · " + stage.name);
            _page.Text("StageInfo", "敌人：" + PrototypeConfig.ElementName(stage.element) + "元素 · " + string.Join(" / ", stage.enemyIds.Distinct().Select(id => _config.enemies[id].name)) + "\n" + stage.hint + "\n" + (state.clearedStages[stage.id - 1] == 1 ? "首通奖励已领取 · 可免费重试" : "首通：" + RewardText(stage.reward)));
            if (state.stages[_selected] == 0) _selected = 0;
            for (int i = 0; i < _config.pets.Length; i++) { _page.Text("PetName" + i, (_selected == i ? "✓ " : "") + _config.pets[i].name + (state.stages[i] == 0 ? "\n未获得" : "\n" + _config.pets[i].role)); _page.Button("Pet" + i).interactable = !Blocked && state.stages[i] > 0; }
            for (int i = 0; i < 6; i++)
            {
                int pet = state.formation[i]; bool open = i < _config.Lanes(stage.id) * 2;
                _page.Button("Slot" + i).interactable = !Blocked && open; _page.Text("Slot" + i, open ? LaneName(i / 2) + (i % 2 == 0 ? "前排\n" : "后排\n") + (pet < 0 ? "空位" : _config.pets[pet].name) : "本关未开放" + (pet < 0 ? "" : "\n已保存：" + _config.pets[pet].name));
            }
            _page.Text("Selection", "已选择：" + _config.pets[_selected].name + " · " + _config.pets[_selected].role);
            // A lane counts as empty when both its slots are -1. Starting a battle needs at least
            // one pet in an open slot.
            int lanes = _config.Lanes(stage.id), empty = Enumerable.Range(0, lanes).Count(lane => state.formation[lane * 2] < 0 && state.formation[lane * 2 + 1] < 0);
            _page.Text("Instructions", "本关开放" + lanes + "条路线 · 拖动伙伴部署/交换，拖回列表撤下\n" + (empty > 0 ? empty + "条路线尚未防守，敌人可直接突破！" : "各路线已有伙伴 · 前排阻挡，后排输出/支援"));
            _page.Button("RemovePet").interactable = !Blocked && _config.battleRules == BattleRules.TowerDefense && Array.IndexOf(state.formation, _selected) >= 0;
            _page.Button("StartBattle").interactable = !Blocked && state.formation.Take(lanes * 2).Any(p => p >= 0);
        }

        /// <summary>
        /// Lane 0 and lane 1 have their own names, and every index above 1 shares the last name.
        /// </summary>
        private static string LaneName(int lane) => lane switch { 0 => "中路", 1 => "左路", _ => "右路" };

        /// <summary>
        /// Hooks a button's drag handle. The pet source is read when the drag begins, and slot is
        /// -1 for roster buttons. On release the open slots are hit-tested first; a drop from a
        /// slot onto the roster area undeploys; any other drop only redraws. Drag state is cleared
        /// before the Blocked check, so the ghost is hidden even when the drop is refused.
        /// </summary>
        private void BindDrag(Button button, Func<int> pet, int slot)
        {
            var handle = button.GetComponent<FormationDragHandle>();
            handle.CanBegin = () => !Blocked && _config.battleRules == BattleRules.TowerDefense && button.interactable && pet() >= 0;
            handle.Begin = data =>
            {
                _dragPet = pet(); _dragSlot = slot; _selected = _dragPet;
                var ghost = _page.Node("DragGhost");
                ghost.GetComponent<Image>().sprite = _page.Node("Portrait" + _dragPet).GetComponent<Image>().sprite;
                ghost.gameObject.SetActive(true);
                MoveDrag(data);
            };
            handle.Move = MoveDrag;
            handle.End = data =>
            {
                var sourceSlot = _dragSlot; var moved = _dragPet;
                _page.Node("DragGhost").gameObject.SetActive(false); _dragPet = -1; _dragSlot = -1;
                if (Blocked || moved < 0) return;
                for (int slot = 0; slot < _config.Lanes(_game.State.selectedStage) * 2; slot++)
                    if (RectTransformUtility.RectangleContainsScreenPoint(_page.Button("Slot" + slot).GetComponent<RectTransform>(), data.position, data.pressEventCamera))
                    { StartCoroutine(Execute("deploy", slot: slot, pet: moved)); return; }
                if (sourceSlot >= 0 && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_page.Node("RosterDropArea"), data.position, data.pressEventCamera))
                { StartCoroutine(Execute("undeploy", slot: sourceSlot)); return; }
                RefreshFormation();
            };
        }
        /// <summary>
        /// Moves the ghost to the pointer in the page's local space, and does nothing when no drag
        /// is active.
        /// </summary>
        private void MoveDrag(PointerEventData data)
        {
            if (_dragPet < 0) return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_page.Go.GetComponent<RectTransform>(), data.position, data.pressEventCamera, out var local))
                ((RectTransform)_page.Node("DragGhost")).anchoredPosition = local;
        }
        /// <summary>
        /// A formation counts as set when any slot holds a pet; null or all -1 does not.
        /// </summary>
        private static bool HasFormation(int[] formation) => formation != null && formation.Any(p => p >= 0);
        private static bool HasStages(int[] stages) => stages != null && stages.Length > 0;
        /// <summary>
        /// Starts or resumes a battle. Local formation, stages and stage id are copied before any
        /// await, because replies during loading replace _game. The arena prefab is loaded and
        /// indexed once. A new battle sends battle.begin, and the run is then built from the server
        /// snapshot, with local copies used only where the snapshot is empty.
        /// </summary>
        private IEnumerator StartBattle()
        {
            bool resume = !string.IsNullOrEmpty(_game.State.pendingBattle);
            // Resuming skips the formation check, because the server already holds the team for
            // the pending battle.
            if (_opening || Blocked || (!resume && !_game.State.formation.Any(p => p >= 0))) yield break;
            var api = _api;
            var localFormation = _game.State.formation == null ? null : (int[])_game.State.formation.Clone();
            var localStages = _game.State.stages == null ? null : (int[])_game.State.stages.Clone();
            var localStageId = _game.State.selectedStage;
            if (_arena == null)
            {
                _opening = true; GameObject prefab = null;
                yield return _worldLoader.LoadAsync("PrototypeArena", go => prefab = go);
                _opening = false;
                if (api != _api) yield break;
                if (prefab == null) { _dialog.Show("战场加载失败", "请返回营地后重试。"); yield break; }
                // The arena is parented to this object and kept inactive; Open shows it only when
                // the Battle screen becomes the page.
                _arena = Instantiate(prefab, transform); _arena.name = "PrototypeArena_Runtime"; _arena.SetActive(false);
                _enemyFeedback = _arena.GetComponentInChildren<EnemyCombatPresentation>(true);
                _skillFeedback = _arena.GetComponentInChildren<BattleSkillPresentation>(true);
                int heroCount = _config?.pets?.Length ?? PrototypeGame.Pets.Length;
                _heroViews = Enumerable.Range(0, heroCount).Select(i => _arena.transform.Find("Heroes/Hero" + i)).ToArray();
                _enemyViews = Enumerable.Range(0, PrototypeBattle.TotalEnemies).Select(i => _arena.transform.Find("Enemies/Enemy" + i)).ToArray();
                _projectiles = Enumerable.Range(0, heroCount).Select(i => _arena.transform.Find("Projectiles/Shot" + i)).ToArray();
                _skillViews = Enumerable.Range(0, heroCount).Select(i => _arena.transform.Find("SkillEffects/Skill" + i)).ToArray();
                _shieldViews = Enumerable.Range(0, heroCount).Select(i => _arena.transform.Find("SkillEffects/Shield" + i)).ToArray();
                _heroT1Visuals = _heroViews.Select(v => v == null ? null : v.Find("Visual")).ToArray();
                _heroT2Visuals = _heroViews.Select(v => v == null ? null : v.Find("VisualT2")).ToArray();
                _heroAnimators = _heroViews.Select((v,k) => v == null ? null : (_heroT1Visuals[k] ?? v).GetComponentInChildren<Animator>(true)).ToArray();
                _heroT2Animators = _heroT2Visuals.Select(v => v == null ? null : v.GetComponentInChildren<Animator>(true)).ToArray();
                _heroPulse = new float[heroCount]; _heroSkillPulse = new float[heroCount];
                int enemyTypes = _config?.enemies?.Length ?? 5;
                // Each enemy slot holds one child per enemy type. RefreshBattle activates only the
                // child matching the enemy's current type.
                _enemyTypes = _enemyViews.Select(v => Enumerable.Range(0, enemyTypes).Select(t => v == null ? null : v.Find("Type" + t)).ToArray()).ToArray();
                _enemyAnimators = _enemyTypes.Select(types => types.Select(t => t == null ? null : t.GetComponentInChildren<Animator>(true)).ToArray()).ToArray();
                _enemyModels = new PrototypeBattle.Enemy[_enemyViews.Length]; _enemyStrikes = new int[_enemyViews.Length];
            }
            if (string.IsNullOrEmpty(_game.State.pendingBattle))
            {
                yield return Execute("battle.begin");
                // After begin, the battle continues only if the server now reports a pending
                // battle and nothing blocks input.
                if (api != _api || Blocked || string.IsNullOrEmpty(_game.State.pendingBattle)) yield break;
            }
            var remote = _reply.battle;
            if (remote == null || remote.snapshot == null)
            {
                _dialog.Show("战斗数据缺失", "服务器没有返回本次战斗的队伍快照，请返回关卡重新进入。", () => StartCoroutine(Open("Formation")));
                yield break;
            }
            var authoritativeStages = remote.snapshot.stages;
            var source = HasStages(authoritativeStages) ? authoritativeStages : HasStages(localStages) ? localStages : _game.State.stages;
            // The stage array is padded to at least the pet count with zeros. With 5 pets and 3
            // stages from the source the result is [s0, s1, s2, 0, 0].
            var stageSnapshot = new int[Mathf.Max(_config?.pets?.Length ?? PrototypeGame.Pets.Length, source?.Length ?? 0)];
            for (int i = 0; i < stageSnapshot.Length; i++) stageSnapshot[i] = source != null && i < source.Length ? source[i] : 0;
            var authoritativeFormation = remote.snapshot.formation;
            if (!HasFormation(authoritativeFormation)) authoritativeFormation = HasFormation(localFormation) ? localFormation : _game.State.formation;
            var formationSnapshot = Enumerable.Repeat(-1, 6).ToArray();
            if (authoritativeFormation != null)
            {
                int petCount = _config?.pets?.Length ?? PrototypeGame.Pets.Length;
                // Ids outside the pet range become -1, and entries beyond six slots are dropped.
                for (int i = 0; i < Mathf.Min(authoritativeFormation.Length, formationSnapshot.Length); i++)
                    formationSnapshot[i] = authoritativeFormation[i] >= 0 && authoritativeFormation[i] < petCount ? authoritativeFormation[i] : -1;
            }
            var snapshot = PrototypeSave.BattleSnapshot(remote.snapshot.level, stageSnapshot, formationSnapshot);
            // Legacy snapshots run without a config and on stage 1. Otherwise the snapshot's own
            // config wins over the current one.
            var battleConfig = remote.snapshot.legacy ? null : remote.snapshot.config ?? _config;
            int battleStageId = remote.snapshot.legacy ? 1 : remote.snapshot.stageId > 0 ? remote.snapshot.stageId : localStageId;
            StageConfig challengeStage = null;
            int challengeId = remote.snapshot.challengeId;
            if (challengeId > 0)
            {
                // Challenge ids are 1-based, so id 3 uses challenges[2]. A missing table or an id
                // beyond it ends the start with a dialog returning home.
                if (battleConfig?.challenges == null || challengeId > battleConfig.challenges.Length) { _dialog.Show("试炼数据缺失", "请返回营地后重新进入。", () => Home()); yield break; }
                challengeStage = battleConfig.challenges[challengeId - 1].ToStage();
            }
            CombatEvent[] traceEvents = null;
            // Rules version 3 replays a server-computed combat trace. The trace loads under a
            // fresh load version and is discarded if the api or version changed while it was
            // downloading.
            if (remote.snapshot.rulesVersion == 3)
            {
                if (_skillFeedback == null) { _dialog.Show("战斗资源未就绪", "技能表现资源尚未加载，请更新资源后重试。"); yield break; }
                var loadVersion = ++_battleLoadVersion;
                string traceError = null;
                _opening = true;
                yield return api.LoadCombat(remote, (events, error) => { traceEvents = events; traceError = error; });
                _opening = false;
                if (api != _api || loadVersion != _battleLoadVersion) yield break;
                if (traceEvents == null) { _dialog.Show("战斗数据加载失败", Reason(traceError) + "，返回关卡后可继续本场战斗。"); yield break; }
            }
            _enemyFeedback?.ResetPlayback(); _skillFeedback?.ResetPlayback();
            // Challenge battles pass the challenge id and stage in place of the stage id. Playback
            // state is reset for every new run.
            _battle = new PrototypeBattle(remote.id, new PrototypeGame(snapshot), battleConfig, challengeStage != null ? challengeId : battleStageId, challengeStage); _battleAccumulator = 0;
            _speed = 1; _paused = false; _settled = false; _abandonRequested = false; if (traceEvents != null) _battle.LoadTrace(remote.trace, traceEvents);
            yield return Open("Battle"); RefreshBattle(); DrainBattleFeedback(_battle.Time);
        }
        /// <summary>
        /// Places hero and enemy views from the battle model. Authoritative, trace-driven battles
        /// time animators through the skill presentation using battle time plus the unspent
        /// accumulator, which is frozen once finished. Local battles set animator speed from pause
        /// and speed and fire Attack triggers when a pulse value rises.
        /// </summary>
        private void RefreshBattle()
        {
            if (_battle == null || _page == null || _page.Go.name != "UI_PrototypeBattle") return;
            var stage = _battle.Stage ?? _config.Stage(_battle.StageId);
            _page.Text("BattleTitle", stage.code + " · " + stage.name);
            _page.Text("BattleInfo", "第 " + _battle.Wave + " 波 / 3　·　" + PrototypeConfig.ElementName(stage.element) + "元素敌人\n防线 " + _battle.Durability + " / " + stage.durability + "　·　击退 " + _battle.Defeated + "/9　·　" + Mathf.FloorToInt(_battle.Time) + "秒");
            var markers = _arena == null ? null : _arena.transform.Find("DeploymentMarkers");
            for (int slot = 0; slot < 6; slot++) { var marker = markers == null ? null : markers.Find("Slot" + slot); if (marker != null) marker.gameObject.SetActive(slot < _battle.LaneCount * 2); }
            _page.Text("Party", string.Join("\n", _battle.Heroes.Select(h => LaneName(h.Lane) + " " + _config.pets[h.Pet].name + "　" + (h.Hp > 0 ? Mathf.CeilToInt(h.Hp) + "/" + Mathf.CeilToInt(h.MaxHp) : "倒下") + (h.Shield > 0 ? " 盾" + Mathf.CeilToInt(h.Shield) : "") + " 技能" + h.SkillCasts)));
            for (int i = 0; i < _heroViews.Length; i++)
            {
                var hero = _battle.Heroes.FirstOrDefault(h => h.Pet == i);
                if (_heroViews[i] != null)
                {
                    _heroViews[i].gameObject.SetActive(hero != null && hero.Hp > 0);
                    if (_skillViews[i] != null) _skillViews[i].gameObject.SetActive(hero != null && hero.Hp > 0 && hero.SkillPulse > 0);
                    if (_shieldViews[i] != null) _shieldViews[i].gameObject.SetActive(hero != null && hero.Hp > 0 && hero.Shield > 0);
                    // Projectiles appear only in local battles, for heroes whose range is above 2.
                    // Without a config the range falls back by pet id.
                    bool ranged = !_battle.Authoritative && hero != null && hero.Hp > 0 && (_battle.Config?.pets[hero.Pet].range ?? (hero.Pet == 0 ? 2 : 8)) > 2;
                    if (_projectiles[i] != null) _projectiles[i].gameObject.SetActive(ranged && hero.Pulse > 0);
                    if (hero != null)
                    {
                        // A tier 2 hero swaps to its T2 visual when the prefab has one; otherwise
                        // the crest marks the tier on the T1 visual.
                        bool ultimate = hero.Tier == 2 && _heroT2Visuals[i] != null;
                        if (_heroT2Visuals[i] != null)
                        {
                            if (_heroT1Visuals[i] != null) _heroT1Visuals[i].gameObject.SetActive(!ultimate);
                            _heroT2Visuals[i].gameObject.SetActive(ultimate);
                        }
                        var animator = ultimate ? _heroT2Animators[i] : _heroAnimators[i];
                        float scale = hero.Tier == 2 ? 1.2f : 1f;
                        var crest = _heroViews[i].Find("T2Crest");
                        if (crest != null) crest.gameObject.SetActive(hero.Tier == 2 && !ultimate);
                        if (animator != null)
                        {
                            if (_battle.Authoritative) _skillFeedback.Animate(animator, true, i, _battle.Time + (_battle.Finished ? 0f : _battleAccumulator), hero.CastStart, hero.CastRelease, hero.CastEnd, false);
                            else { animator.speed = _paused || _battle.Finished ? 0 : _speed; if (hero.Pulse > _heroPulse[i] || hero.SkillPulse > _heroSkillPulse[i]) animator.SetTrigger("Attack"); }
                            _heroPulse[i] = hero.Pulse; _heroSkillPulse[i] = hero.SkillPulse;
                            _heroViews[i].localPosition = new Vector3(PrototypeBattle.LaneX(hero.Lane), 0, hero.Z); _heroViews[i].localScale = Vector3.one * scale;
                        }
                        else { _heroViews[i].localPosition = new Vector3(PrototypeBattle.LaneX(hero.Lane), .04f * Mathf.Sin(_battle.Time * 4 + i), hero.Z); _heroViews[i].localScale = Vector3.one * scale * (1 + hero.Pulse * .25f); }
                        // The projectile moves from the hero toward its target as Pulse falls from
                        // 0.25 to 0.
                        if (_projectiles[i] != null) _projectiles[i].localPosition = new Vector3(PrototypeBattle.LaneX(hero.Lane), .85f, Mathf.Lerp(hero.Z, hero.TargetZ, 1 - hero.Pulse / .25f));
                        // The skill ring grows as SkillPulse decays: width 1.2 at a pulse of 0.6
                        // and 2.4 at 0.
                        if (_skillViews[i] != null) { _skillViews[i].localPosition = new Vector3(PrototypeBattle.LaneX(hero.SkillTargetLane), .1f, hero.SkillTargetZ); _skillViews[i].localScale = new Vector3(1.2f + (.6f - hero.SkillPulse) * 2f, .08f, 1.2f + (.6f - hero.SkillPulse) * 2f); }
                        if (_shieldViews[i] != null) _shieldViews[i].localPosition = new Vector3(PrototypeBattle.LaneX(hero.Lane), .1f, hero.Z);
                    }
                }
            }
            for (int i = 0; i < _enemyViews.Length; i++)
            {
                var enemy = _battle.Enemies.FirstOrDefault(e => e.Index == i);
                if (_enemyViews[i] == null) continue;
                _enemyViews[i].gameObject.SetActive(enemy != null && (enemy.Alive || enemy.Pulse > 0));
                if (enemy == null) continue;
                var slow = _enemyViews[i].Find("SlowMark"); if (slow != null) slow.gameObject.SetActive(enemy.SlowSeconds > 0f);
                var types = _enemyTypes[i]; var active = enemy.Type < types.Length ? types[enemy.Type] : null;
                foreach (var type in types) if (type != null) type.gameObject.SetActive(type == active);
                // When a new enemy object takes this slot, the strike baseline is reset so its
                // existing strikes do not fire an Attack trigger.
                if (!ReferenceEquals(_enemyModels[i], enemy)) { _enemyModels[i] = enemy; _enemyStrikes[i] = enemy.Strikes; }
                // Bosses draw at 1.55 scale and type 3 at 1.2. Dead enemies shrink by Pulse times
                // 5, clamped to 0 to 1.
                float scale = enemy.Boss ? 1.55f : enemy.Type == 3 ? 1.2f : 1f, death = Mathf.Clamp01(enemy.Pulse * 5);
                // A fixed sideways offset per slot index, sine of index times 1.3 scaled by 0.38,
                // spreads enemies in the same lane.
                var x = PrototypeBattle.LaneX(enemy.Lane) + Mathf.Sin(i * 1.3f) * .38f;
                if (active != null)
                {
                    var animator = _enemyAnimators[i][enemy.Type];
                    if (animator != null)
                    {
                        if (_battle.Authoritative) _skillFeedback.Animate(animator, false, enemy.Type, _battle.Time + (_battle.Finished ? 0f : _battleAccumulator), enemy.CastStart, enemy.CastRelease, enemy.CastEnd, enemy.Alive && enemy.Moving);
                        else { animator.speed = _paused || _battle.Finished ? 0 : _speed; animator.SetInteger("Motion", enemy.Alive && enemy.Moving ? 1 : 0); if (enemy.Strikes > _enemyStrikes[i]) animator.SetTrigger("Attack"); }
                    }
                    _enemyStrikes[i] = enemy.Strikes; _enemyViews[i].localPosition = new Vector3(x, 0, enemy.Z); _enemyViews[i].localScale = Vector3.one * scale * (enemy.Alive ? 1 - enemy.Pulse * .25f : death);
                }
                else { _enemyViews[i].localPosition = new Vector3(x, Mathf.Abs(Mathf.Sin(_battle.Time * 6 + i)) * .12f, enemy.Z); _enemyViews[i].localScale = Vector3.one * scale * (enemy.Alive ? 1 - enemy.Pulse * .5f : death); }
            }
            // After placing the views, the skill presentation draws its effects at the same
            // display time, using CombatPoint for positions and CombatAlive for liveness.
            if (_battle.Authoritative) _skillFeedback.Render(_battle.Time + (_battle.Finished ? 0f : _battleAccumulator), CombatPoint, CombatAlive);
        }

        /// <summary>
        /// Entity ids below 100 are pet ids, and ids from 100 up are enemy indices plus 100, so
        /// entity 103 is enemy slot 3. The point sits at the view's SkillMuzzle child, or 0.8 units
        /// up when there is none. A vanished enemy returns the arena origin.
        /// </summary>
        private Vector3 CombatPoint(int entity)
        {
            Vector3 local; Transform visual;
            if (entity < 100)
            {
                var hero = _battle.Heroes.First(h => h.Pet == entity); local = new Vector3(PrototypeBattle.LaneX(hero.Lane), 0, hero.Z); visual = _heroViews[entity];
            }
            else
            {
                var enemy = _battle.Enemies.FirstOrDefault(e => e.Index == entity - 100); if (enemy == null) return _arena.transform.position; local = PrototypeBattle.EnemyPosition(enemy); visual = _enemyViews[entity - 100];
            }
            var muzzle = visual.Find("SkillMuzzle");
            return _arena.transform.TransformPoint(local) + (muzzle == null ? Vector3.up * .8f : visual.TransformVector(muzzle.localPosition));
        }

        /// <summary>
        /// Uses the same id split as CombatPoint: ids from 100 up test enemy Alive, and lower ids
        /// test hero Hp above 0.
        /// </summary>
        private bool CombatAlive(int entity) => entity >= 100
            ? _battle.Enemies.Any(e => e.Index == entity - 100 && e.Alive)
            : _battle.Heroes.Any(h => h.Pet == entity && h.Hp > 0);

        /// <summary>
        /// Empties both cue queues each step. In authoritative battles, enemy cues are skipped when
        /// displayTime runs 0.15 seconds or more ahead of battle time. A battle_end skill cue also
        /// resets enemy feedback.
        /// </summary>
        private void DrainBattleFeedback(float displayTime)
        {
            while (_battle.TryDequeueCue(out var cue))
            {
                if (_battle.Authoritative && displayTime - _battle.Time >= .15f) continue;
                _enemyFeedback?.Play(cue, !_battle.Authoritative || _skillFeedback?.ProfileCount != 10 || cue.Kind != PrototypeBattle.CueKind.EnemyHit || cue.Type >= 2);
            }
            while (_battle.TryDequeueSkillCue(out var cue))
            {
                _skillFeedback?.Play(cue, displayTime, CombatPoint, _battle.Config ?? _config);
                if (cue.kind == "battle_end") _enemyFeedback?.ResetPlayback();
            }
        }

        /// <summary>
        /// Returns the element just before the enemy's element in the cycle. With cycle [1, 2, 3,
        /// 4, 5] an enemy of 2 returns 1, and an enemy of 1 wraps to 5. An element not in the cycle
        /// returns 0.
        /// </summary>
        private int CounterElement(int enemy)
        {
            var cycle = _config.elements.cycle;
            for (int i = 0; i < cycle.Length; i++) if (cycle[(i + 1) % cycle.Length] == enemy) return cycle[i];
            return 0;
        }

        /// <summary>
        /// A round counts as live only when the reply's fish id matches the state's pending fish,
        /// so a stale fish payload is ignored.
        /// </summary>
        private bool FishLive => _reply?.fish != null && !string.IsNullOrEmpty(_reply.fish.id) && _game != null && _game.State.pendingFish == _reply.fish.id;
        /// <summary>
        /// Trims the fixed buffers to the _caught valid entries for sending.
        /// </summary>
        private int[] CaughtIds() { var ids = new int[_caught]; Array.Copy(_caughtFish, ids, _caught); return ids; }
        private int[] CaughtTimes() { var times = new int[_caught]; Array.Copy(_caughtAt, times, _caught); return times; }
        /// <summary>
        /// Records a tap on a spot if the round is live, the spot is not already caught and the
        /// time falls inside its window. Time is taken from ServerNow in whole seconds times 1000:
        /// start 100 and now 103 give 3000 ms, which fits a spot at 2500 with a window of 1000.
        /// Taps outside the window only update the status text.
        /// </summary>
        private void CatchFish(int index)
        {
            if (Blocked || !FishLive || _caught >= 8 || index < 0 || index >= _reply.fish.spots.Length) return;
            for (int i = 0; i < _caught; i++) if (_caughtFish[i] == index) return;
            var spot = _reply.fish.spots[index];
            int at = (int)Math.Max(0, (ServerNow - _reply.fish.startedAt) * 1000);
            if (at < spot.at || at > spot.at + spot.window) { _page.Text("FishStatus", at < spot.at ? "这只鱼还没咬钩" : "这只鱼已经游走了"); return; }
            _caughtFish[_caught] = index; _caughtAt[_caught] = at; _caught++;
            RefreshFishing();
        }
        /// <summary>
        /// Clears the catch list whatever the outcome. The claim sound plays only for positive
        /// coins or candy.
        /// </summary>
        private void ShowFishResult(PrototypeReply r)
        {
            _caught = 0;
            var score = r.result != null ? r.result.fishScore : 0;
            var reward = r.result?.reward;
            var text = reward != null && (reward.coins != 0 || reward.candy != 0) ? "金币 +" + reward.coins + (reward.candy > 0 ? "，糖果 +" + reward.candy : "") + "。" : "这次没有奖励。";
            if (reward != null && (reward.coins > 0 || reward.candy > 0)) UiSfx.Play(UiSound.Claim);
            _dialog.Show("钓鱼结算", "服务器确认 " + score + " 分。\n" + text);
            RefreshFishing();
        }
        /// <summary>
        /// Each fish button is enabled only inside its bite window and before it is caught. Start
        /// needs fewer than 5 plays today, at least one ball and stage 1 cleared.
        /// </summary>
        private void RefreshFishing()
        {
            if (_page == null || _page.Go.name != "UI_PrototypeFishing" || _game == null) return;
            var s = _game.State; bool live = FishLive;
            int left = live ? (int)Math.Max(0, _reply.fish.deadline - ServerNow) : 0;
            _page.Text("Summary", "今日 " + s.fishPlayed + "/5 · 最佳 " + s.fishBest + " 分 · 每局 1 枚弹珠");
            _page.Text("FishStatus", live ? "剩余 " + left + " 秒 · 已钓 " + _caught + " 只\n点中鱼影后收杆，积分由服务器计算" : s.fishPlayed >= 5 ? "今天的次数已用完，明天零点刷新。" : "点击开始。20 秒内点中鱼影，3 分起有金币。");
            _page.Button("Start").interactable = !Blocked && !live && s.fishPlayed < 5 && s.balls > 0 && s.clearedStages != null && s.clearedStages.Length > 0 && s.clearedStages[0] == 1;
            _page.Button("Finish").interactable = !Blocked && live;
            _page.Button("Abandon").interactable = !Blocked && live;
            for (int i = 0; i < 8; i++)
            {
                bool caught = false; for (int j = 0; j < _caught; j++) if (_caughtFish[j] == i) caught = true;
                var spot = live && _reply.fish.spots != null && i < _reply.fish.spots.Length ? _reply.fish.spots[i] : null;
                int at = live ? (int)Math.Max(0, (ServerNow - _reply.fish.startedAt) * 1000) : 0;
                bool visible = spot != null && at >= spot.at && at <= spot.at + spot.window && !caught;
                _page.Text("Fish" + i, spot == null ? "鱼影 " + (i + 1) : (caught ? "已钓到\n" : visible ? "咬钩了\n" : "等待\n") + (spot.at / 1000f).ToString("0.0") + " 秒 · " + spot.points + " 分");
                _page.Button("Fish" + i).interactable = !Blocked && visible;
            }
        }

        /// <summary>
        /// A challenge is playable when stage 1 is cleared and at least one owned pet matches its
        /// ally element. The listed team is cut at lanes times 2 names.
        /// </summary>
        private void RefreshChallenges()
        {
            if (_page == null || _page.Go.name != "UI_PrototypeChallenges" || _config.challenges == null) return;
            var state = _game.State; _challenge = Mathf.Clamp(_challenge, 0, _config.challenges.Length - 1);
            bool unlocked = state.clearedStages != null && state.clearedStages.Length > 0 && state.clearedStages[0] == 1;
            _page.Text("Summary", unlocked ? "通过 1-1 后开放。只上阵对应元素，首次通过获得徽章和碎片。" : "先通过 1-1，再来参加属性试炼。");
            for (int i = 0; i < _config.challenges.Length; i++)
            {
                var item = _config.challenges[i];
                int players = 0;
                for (int pet = 0; pet < _config.pets.Length; pet++) if (state.stages[pet] > 0 && _config.pets[pet].element == item.allyElement) players++;
                string status = !unlocked ? "通过 1-1 后开放" : players == 0 ? "还没有" + PrototypeConfig.ElementName(item.allyElement) + "元素伙伴" : state.challengeBadges != null && state.challengeBadges[i] == 1 ? "已获" + item.badge + (state.challengeBestMs[i] > 0 ? " · " + (state.challengeBestMs[i] / 1000f).ToString("0.0") + "秒" : "") : "可挑战";
                _page.Text("Challenge" + i, (_challenge == i ? "✓ " : "") + item.code + " · " + item.name);
                _page.Text("ChallengeState" + i, status);
            }
            var selected = _config.challenges[_challenge];
            var owned = new System.Collections.Generic.List<string>();
            for (int pet = 0; pet < _config.pets.Length && owned.Count < selected.lanes * 2; pet++) if (state.stages[pet] > 0 && _config.pets[pet].element == selected.allyElement) owned.Add(_config.pets[pet].name);
            string requirement = owned.Count == 0 ? selected.obtain : "上场：" + string.Join("、", owned);
            string best = state.challengeBestMs != null && state.challengeBestMs[_challenge] > 0 ? "个人纪录 " + (state.challengeBestMs[_challenge] / 1000f).ToString("0.0") + " 秒" : "尚无纪录";
            _page.Text("Detail", selected.hint + "\n敌人：" + PrototypeConfig.ElementName(selected.element) + "\n" + requirement + "\n首次奖励：" + _config.pets[selected.shardsPet].name + "碎片 " + selected.shards + " · " + selected.badge + "\n" + best);
            _page.Button("Start").interactable = !Blocked && unlocked && owned.Count > 0;
            _page.Text("Start", owned.Count > 0 ? "开始试炼" : "伙伴不足");
        }

        /// <summary>
        /// Board 0 shows a raw clear count. Other boards convert milliseconds to seconds with one
        /// decimal, so 12345 shows as 12.3.
        /// </summary>
        private static string RankScore(int board, int score) => board == 0 ? "通关 " + score : (score / 1000f).ToString("0.0") + "秒";
        /// <summary>
        /// Clears the cached board before requesting, and the board number travels as stageId.
        /// RefreshRank also ignores a cached result whose board differs from the selected one.
        /// </summary>
        private IEnumerator LoadRank(int board)
        {
            _rankBoard = board; _rank = null; RefreshRank();
            yield return Execute("rank.list", r => { _rank = r.rank; RefreshRank(); }, stageId: board);
        }
        /// <summary>
        /// Shows up to 20 rows and marks the row whose pid matches the bound profile.
        /// </summary>
        private void RefreshRank()
        {
            if (_page == null || _page.Go.name != "UI_PrototypeRank") return;
            for (int board = 0; board < RankTabs.Length; board++) _page.Text("RankTab" + board, (_rankBoard == board ? "✓ " : "") + RankTabs[board]);
            var rank = _rank != null && _rank.board == _rankBoard ? _rank : null;
            var entries = rank?.entries ?? new RankEntry[0];
            if (rank == null) _page.Text("Summary", "正在读取排行…");
            else
            {
                var mine = rank.selfPlace > 0 ? "我的排名：第 " + rank.selfPlace + " 名 · " + RankScore(rank.board, rank.selfScore) + (rank.selfAt > 0 ? "" : " · 时间未记录") : "我的排名：尚未上榜";
                _page.Text("Summary", RankTitles[rank.board] + " · 前 20 名 · 共 " + rank.total + " 人上榜\n" + mine);
            }
            _page.Node("Txt_RankEmpty").gameObject.SetActive(rank != null && rank.total == 0);
            for (int row = 0; row < 20; row++)
            {
                bool visible = row < entries.Length; _page.Node("RankRow" + row).gameObject.SetActive(visible); if (!visible) continue;
                var entry = entries[row];
                _page.Text("RankPlace" + row, entry.place.ToString());
                _page.Text("RankName" + row, (entry.pid == _boundProfile ? "你 · " : "") + entry.name);
                _page.Text("RankScore" + row, RankScore(_rankBoard, entry.score));
            }
        }

        /// <summary>
        /// Every friend action replaces the whole friend book from the reply and selects a returned
        /// card. A gift shows the configured coin amount. A treasure reply shows its flavour line
        /// when the event index is in range and a default line otherwise.
        /// </summary>
        private IEnumerator FriendAct(string action, int target, bool gift = false)
        {
            yield return Execute(action, r => { _friends = r.friends; if (r.friends?.card != null) _friendPid = r.friends.card.pid; RefreshFriends(); if (gift && _config.friends != null) _dialog.Show("赠礼已送达", "对方收到 " + _config.friends.gift.coins + " 金币。同一对好友每天只送出一个方向。"); if (action == "friend.treasure" && r.friends?.treasure?.reward != null && _config.treasure != null) { var index = r.friends.treasure.index; var flavour = index >= 0 && index < _config.treasure.events.Length ? _config.treasure.events[index] : "营地里的小发现"; var reward = r.friends.treasure.reward; _dialog.Show("寻宝结果", flavour + "\n金币 +" + reward.coins + (reward.candy > 0 ? "，糖果 +" + reward.candy : "") + "。奖励来自活动池，不会减少对方的营地。"); } }, target: target);
        }
        /// <summary>
        /// Accepts only a positive integer typed into the id field; anything else shows a prompt
        /// and sends nothing.
        /// </summary>
        private bool FriendTarget(out int pid)
        {
            pid = 0;
            var input = _page.Node("Input_Pid").GetComponent<TMP_InputField>();
            if (input == null || !int.TryParse(input.text, out pid) || pid <= 0) { _dialog.Show("查找好友", "请输入玩家编号。"); return false; }
            return true;
        }
        /// <summary>
        /// Ignores rows beyond the current tab's list and null cards.
        /// </summary>
        private void SelectFriend(int row)
        {
            var cards = CurrentFriends();
            if (row < 0 || row >= cards.Length || cards[row] == null) return;
            _friendPid = cards[row].pid;
            RefreshFriends();
        }
        /// <summary>
        /// Tab 0 and any unknown tab show the friends list. A missing book or list gives an empty
        /// array, never null.
        /// </summary>
        private FriendCard[] CurrentFriends()
        {
            if (_friends == null) return new FriendCard[0];
            var cards = _friendTab == 1 ? _friends.incoming : _friendTab == 2 ? _friends.outgoing : _friendTab == 3 ? _friends.blocked : _friends.friends;
            return cards ?? new FriendCard[0];
        }
        /// <summary>
        /// A looked-up card takes priority over a row on the current tab. Each action button is
        /// enabled only for the relation it applies to, and Block is enabled for any selected card
        /// that is not already blocked. The gift amount falls back to 20 without a friends config.
        /// </summary>
        private void RefreshFriends()
        {
            if (_page == null || _page.Go.name != "UI_PrototypeFriends") return;
            for (int tab = 0; tab < FriendTabs.Length; tab++) _page.Text("FriendTab" + tab, (_friendTab == tab ? "✓ " : "") + FriendTabs[tab]);
            var book = _friends; var gift = _config.friends != null ? _config.friends.gift.coins : 20;
            if (book == null) _page.Text("Summary", "正在读取好友…");
            else _page.Text("Summary", "我的编号 " + _boundProfile + " · 好友 " + (book.friends?.Length ?? 0) + "/" + book.limit + "\n今日送出 " + book.sent + "/" + book.sendLimit + " · 收到 " + book.received + "/" + book.receiveLimit + (_game != null && _game.State.schema >= 14 ? " · 寻宝 " + _game.State.treasurePlayed + "/3" : ""));
            var cards = CurrentFriends();
            _page.Text("FriendEmpty", _friendTab == 0 ? "还没有好友\n用编号查找后发送申请" : "这里还没有人");
            _page.Node("Txt_FriendEmpty").gameObject.SetActive(book != null && cards.Length == 0);
            for (int row = 0; row < 8; row++)
            {
                bool visible = row < cards.Length; _page.Node("Btn_FriendRow" + row).gameObject.SetActive(visible); if (!visible) continue;
                var card = cards[row];
                _page.Text("FriendName" + row, (card.pid == _friendPid ? "✓ " : "") + card.name + "  " + card.pid);
                _page.Text("FriendMeta" + row, FriendRelation(card.relation));
            }
            FriendCard selected = book != null && book.card != null && book.card.pid == _friendPid ? book.card : null;
            if (selected == null) foreach (var card in cards) if (card != null && card.pid == _friendPid) selected = card;
            if (selected == null) { _page.Text("DetailName", "选择一位探险家"); _page.Text("DetailBody", "输入编号可以查找。成为好友后可以查看阵容和营地，每天只能向同一位好友送出一个方向的 " + gift + " 金币。"); }
            else { _page.Text("DetailName", selected.name + " · 编号 " + selected.pid); _page.Text("DetailBody", FriendDetail(selected, gift)); }
            var relation = selected == null ? "" : selected.relation;
            FriendAllow("Request", relation == "none"); FriendAllow("Accept", relation == "incoming"); FriendAllow("Decline", relation == "incoming"); FriendAllow("Cancel", relation == "outgoing");
            FriendAllow("Remove", relation == "friend"); FriendAllow("Block", selected != null && relation != "blocked"); FriendAllow("Unblock", relation == "blocked");
            FriendAllow("Gift", relation == "friend"); FriendAllow("Visit", relation == "friend"); FriendAllow("Treasure", relation == "friend");
        }
        private void FriendAllow(string name, bool on) => _page.Button(name).interactable = !Blocked && on;
        /// <summary>
        /// A formation is shown only when it has exactly 6 entries and a camp only with exactly 3.
        /// Out-of-range ids are left out of the names.
        /// </summary>
        private string FriendDetail(FriendCard card, int gift)
        {
            if (card.formation == null || card.formation.Length != 6) return FriendRelation(card.relation) + "\n成为好友后可以查看阵容，并每天互送 " + gift + " 金币。";
            var names = new System.Collections.Generic.List<string>(); foreach (var pet in card.formation) if (pet >= 0 && pet < _config.pets.Length) names.Add(_config.pets[pet].name);
            string lineup = names.Count == 0 ? "阵容空着" : "阵容 " + string.Join("、", names);
            if (card.camp == null || card.camp.Length != 3) return lineup + "\n点击看营地后显示布置。";
            var decorations = new System.Collections.Generic.List<string>();
            if (_config.camp != null) foreach (var item in card.camp) if (item >= 0 && item < _config.camp.decorations.Length) decorations.Add(_config.camp.decorations[item].name);
            return lineup + "\n营地 " + (decorations.Count == 0 ? "还没有摆放装饰" : string.Join("、", decorations));
        }
        private static string FriendRelation(string relation) => relation switch { "friend" => "好友", "incoming" => "待接受", "outgoing" => "已申请", "blocked" => "已屏蔽", _ => "未添加" };

        /// <summary>
        /// Sends the 1-based challenge id and enters the battle flow only if the server then
        /// reports a pending battle.
        /// </summary>
        private IEnumerator StartChallenge()
        {
            if (Blocked || _config.challenges == null) yield break;
            yield return Execute("challenge.begin", stageId: _challenge + 1);
            if (_game == null || string.IsNullOrEmpty(_game.State.pendingBattle)) yield break;
            yield return StartBattle();
        }

        /// <summary>
        /// Collects hints for a lost stage: no owned pet of the counter element, owned ones left
        /// out of the team, level below the recommended one, and lanes with no pet. With no hint it
        /// suggests free retries.
        /// </summary>
        private string FailureAdvice(StageConfig stage)
        {
            var advice = new System.Collections.Generic.List<string>();
            var save = _game.State;
            if (stage.elementsEnabled && stage.element != 0)
            {
                int counter = CounterElement(stage.element);
                var helpers = _config.pets.Where(p => p.element == counter && p.id < save.stages.Length && save.stages[p.id] > 0).ToArray();
                string need = PrototypeConfig.ElementName(counter), enemy = PrototypeConfig.ElementName(stage.element);
                if (helpers.Length == 0) advice.Add("还没有" + need + "伙伴，" + need + "克制" + enemy);
                else if (helpers.All(p => Array.IndexOf(save.formation, p.id) < 0)) advice.Add("上阵" + string.Join("或", helpers.Select(p => p.name)) + "，" + need + "克制" + enemy);
            }
            if (save.level < stage.recommendedLevel) advice.Add("当前训练 Lv." + save.level + "，建议 Lv." + stage.recommendedLevel);
            int lanes = _config.Lanes(stage.id);
            var empty = Enumerable.Range(0, lanes).Where(lane => save.formation[lane * 2] < 0 && save.formation[lane * 2 + 1] < 0).Select(LaneName).ToArray();
            if (empty.Length > 0) advice.Add(string.Join("、", empty) + "还没有伙伴");
            return advice.Count == 0 ? "可调整前后排后免费重试" : string.Join("；", advice);
        }

        /// <summary>
        /// Shows the settlement panel only while the battle page is open and marks the battle
        /// settled, so FinishBattle will not resend. Challenge results hide the next-stage button.
        /// Stage results show it only after a win on a stage that is not the last.
        /// </summary>
        private void ShowBattleResult(PrototypeResult result)
        {
            if (_page == null || _page.Go.name != "UI_PrototypeBattle") return;
            _settled = true;
            if (result.won) UiSfx.Play(result.firstClear ? UiSound.Reward : UiSound.Victory);
            _page.Node("Result").gameObject.SetActive(true);
            _page.Text("ResultTitle", result.won ? "守护成功！" : "防守结束");
            if (result.challengeId > 0)
            {
                var item = _config.challenges[result.challengeId - 1];
                string best = result.bestMs > 0 ? "纪录 " + (result.bestMs / 1000f).ToString("0.0") + " 秒" : "尚无纪录";
                string award = result.firstClear ? "首次通过：" + _config.pets[item.shardsPet].name + "碎片 +" + result.shards + "，获得" + item.badge : result.won ? (result.improved ? "刷新了个人纪录。" : "未超过个人纪录。") + "徽章已领取" : "本次未获得徽章。可换同元素伙伴或提高训练等级后再试";
                _page.Text("ResultInfo", item.code + " · " + item.name + "\n" + (result.won ? "剩余耐久 " + result.durability : item.hint) + "\n" + award + "\n" + best);
                _page.Node("Btn_NextStage").gameObject.SetActive(false);
            }
            else
            {
                int id = result.stageId > 0 ? result.stageId : 1; var stage = _battle?.Stage ?? _config.Stage(id);
                _page.Text("ResultInfo", stage.code + " · " + stage.name + "\n" + (result.won ? "剩余耐久 " + result.durability : stage.hint) + "\n" + (result.firstClear ? "首通：" + RewardText(result.reward ?? stage.reward) : result.won ? "首通奖励已领取 · 本次为重复挑战" : "本次未获得通关奖励") + (result.won ? "" : "\n建议：" + FailureAdvice(stage)));
                _page.Node("Btn_NextStage").gameObject.SetActive(result.won && id < _config.stages.Length);
                _page.Button("NextStage").interactable = !Blocked && id < _game.State.UnlockedStage;
                _page.Text("NextStage", id < _config.stages.Length ? "下一关 " + _config.Stage(id + 1).code : "本轮关卡已完成");
            }
            var report = result.stats == null || result.stats.Length == 0 ? "旧版挑战：保留原规则与奖励" : string.Join("\n", result.stats.Select(h => _config.pets[h.pet].name + " 伤害" + Mathf.RoundToInt(h.damage) + " 治疗" + Mathf.RoundToInt(h.healing) + " 护盾" + Mathf.RoundToInt(h.absorbed) + " 技能" + h.skills));
            // Leaks are read per lane 0 to 2, and only lanes with at least one leak are named.
            if (!result.won && result.leaks != null && result.leaks.Sum() > 0) report += "\n" + string.Join(" · ", Enumerable.Range(0, 3).Where(l => result.leaks[l] > 0).Select(l => LaneName(l) + "突破" + result.leaks[l] + "次")) + "，请调整对应路线";
            _page.Text("BattleReport", report);
        }

        /// <summary>
        /// Runs each frame once the battle is finished. A normal finish waits until _battleReady,
        /// while an abandon is sent at once. _settled is set before sending, so the report goes out
        /// once unless Synchronize finds the battle still pending and clears the flag.
        /// </summary>
        private void FinishBattle(bool abandon = false)
        {
            if (abandon) { _abandonRequested = true; _skillFeedback?.ResetPlayback(); _enemyFeedback?.ResetPlayback(); }
            if (_settled || Blocked || (!_abandonRequested && Time.realtimeSinceStartupAsDouble < _battleReady)) return;
            _settled = true;
            StartCoroutine(Execute(_abandonRequested ? "battle.abandon" : "battle.finish", r => ShowBattleResult(r.result), activity: _battle.Id));
        }
        /// <summary>
        /// Waits in realtime until the shot is ready, then reports it unless the profile changed or
        /// the server no longer lists a pending shot. The ticket note follows the rule shown on the
        /// page: with ticketEvery 10, shots 1, 10 and 20 mention a ticket.
        /// </summary>
        private IEnumerator FinishShot()
        {
            var api = _api; _shotMessage = "正在确认弹珠奖励…"; RefreshPinball();
            while (Time.realtimeSinceStartupAsDouble < _shotReady) yield return null;
            if (api != _api || _game == null || string.IsNullOrEmpty(_game.State.pendingShot)) yield break;
            yield return Execute("shot.finish", r =>
            {
                _shotMessage = "获得糖果 +" + r.state.lastCandy + "、金币 +" + r.state.lastCoins + (r.state.shots == 1 ? "，首发捕捉券 +1！" : r.state.shots % _config.economy.ticketEvery == 0 ? "，捕捉券 +1！" : "");
                RefreshPinball();
            }, activity: _shotId);
        }

        /// <summary>
        /// Each frame, in this order: check the profile binding, refresh clock text once a second,
        /// sync at the daily reset, poll every 30 seconds while idle, advance pinball playback,
        /// then step the battle. Locked or unsynced state stops it after the binding check.
        /// </summary>
        private void Update()
        {
            if (_profile == null) return;
            AttachProfile();
            if (_game == null || _locked || _needsSync) return;
            _campRefresh += Time.unscaledDeltaTime;
            if (_campRefresh >= 1)
            {
                _campRefresh = 0;
                if (_page == null) RefreshHome();
                if (_page?.Go.name == "UI_PrototypeCamp") RefreshCamp();
                else if (_page?.Go.name == "UI_PrototypeTasks") RefreshTasks();
                else if (_page?.Go.name == "UI_PrototypeShop") RefreshShop();
                else if (_page?.Go.name == "UI_PrototypeMail") RefreshMail();
                else if (_page?.Go.name == "UI_PrototypeChest") RefreshChest();
                else if (_page?.Go.name == "UI_PrototypeFishing") RefreshFishing();
            }
            // A sync is started when the extrapolated server time reaches the daily reset. It is
            // skipped during a shot or battle so local playback is not disturbed.
            if (!Blocked && _shot == null && _battle == null && _reply.daily.resetAt <= _serverUnix + (long)(Time.realtimeSinceStartupAsDouble - _receivedAt))
            { StartCoroutine(Synchronize()); return; }
            _recoveryPoll += Time.unscaledDeltaTime;
            // The 30-second poll keeps ball recovery and other server-side timers current, but not
            // while a shot is pending.
            if (_recoveryPoll >= 30 && !Blocked && _shot == null && _battle == null && string.IsNullOrEmpty(_game.State.pendingShot))
            {
                _recoveryPoll = 0;
                StartCoroutine(Synchronize());
            }
            if (_shot != null)
            {
                _shotTime += Time.deltaTime;
                // The path index is elapsed time divided by the pinball step, held at the last
                // point; ball coordinates are scaled by fixed factors into the page's anchored
                // space.
                int frame = Mathf.Min((int)(_shotTime / PrototypePinball.Step), _shot.Path.Count - 1);
                var p = _shot.Path[frame];
                ((RectTransform)_page.Node("Ball")).anchoredPosition = new Vector2(p.x * 880f, p.y * 960f);
                // Reaching the last point ends playback, and FinishShot reports the shot once the
                // server's ready time has passed.
                if (frame == _shot.Path.Count - 1) { _shot = null; RefreshPinball(); StartCoroutine(FinishShot()); }
            }
            if (_battle != null && _page != null && _page.Go.name == "UI_PrototypeBattle")
            {
                _enemyFeedback?.SetPlayback(_paused, _speed);
                _skillFeedback?.SetPlayback(_paused, _speed);
                if (!_paused && !_battle.Finished)
                {
                    _battleAccumulator += Time.deltaTime * _speed;
                    // Runs as many fixed ticks as the scaled time allows. With a step of 0.05,
                    // speed 2 and a 0.04 frame, 0.08 is added, one tick runs and 0.03 carries
                    // over.
                    while (_battleAccumulator >= PrototypeBattle.Step) { _battleAccumulator -= PrototypeBattle.Step; _battle.Tick(); DrainBattleFeedback(_battle.Time + _battleAccumulator); }
                }
                // The finish check repeats every frame, and FinishBattle returns early until the
                // battle can be reported.
                RefreshBattle(); if (_battle.Finished) FinishBattle();
            }
        }
        /// <summary>
        /// The arena loader is released with this component.
        /// </summary>
        private void OnDestroy() => _worldLoader?.Dispose();
        /// <summary>
        /// Wraps a loaded page and indexes its texts, buttons and transforms by GameObject name.
        /// Names must be unique within a page, since ToDictionary rejects duplicate keys, and
        /// TMP_SubMeshUI children are left out of the node map.
        /// </summary>
        private sealed class Panel
        {
            public readonly GameObject Go; private readonly Dictionary<string, TextMeshProUGUI> _texts; private readonly Dictionary<string, Button> _buttons; private readonly Dictionary<string, Transform> _nodes;
            public Panel(GameObject go) { Go = go; _texts = go.GetComponentsInChildren<TextMeshProUGUI>(true).ToDictionary(t => t.name); _buttons = go.GetComponentsInChildren<Button>(true).ToDictionary(t => t.name); _nodes = go.GetComponentsInChildren<Transform>(true).Where(t => t.GetComponent(typeof(TMP_SubMeshUI)) == null).ToDictionary(t => t.name); }
            /// <summary>
            /// Texts and buttons are looked up with the Txt_ and Btn_ prefixes added, while Node
            /// uses the raw name. A missing name throws KeyNotFoundException.
            /// </summary>
            public void Text(string name, string value) => _texts["Txt_" + name].text = value;
            public Button Button(string name) => _buttons["Btn_" + name];
            public Transform Node(string name) => _nodes[name];
            /// <summary>
            /// Replaces any existing listeners with one that plays the button's own sound and then
            /// runs the callback, so wiring the page again on each open does not pile up handlers.
            /// </summary>
            public void Wire(string name, Action callback) { var button = Button(name); var sound = UiSfx.ForButton(name); button.onClick.RemoveAllListeners(); button.onClick.AddListener(() => { UiSfx.Play(sound); callback(); }); }
        }
    }
}
