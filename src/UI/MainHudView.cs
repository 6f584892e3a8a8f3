/*
 * Binds the main HUD prefab's named children once through Bind, then refreshes them from gameplay
 * save state through SetPrototypeState and the small setters. Text nodes are found by path, or
 * failing that by name anywhere below the HUD, and any missing node is skipped. Reconnect clicks
 * raise OnReconnectClicked. Every other button whose name has a Btn_ prefix raises
 * OnHomeActionClicked with the rest of its name. Bind also attaches a HomeCampPresenter to the
 * CampWorld child when it lacks one.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HotUpdate.UI
{
    /// <summary>Binds the labels, badges and buttons of the UI_MainHUD prefab.</summary>
    public sealed class MainHudView : MonoBehaviour
    {
        public const string PrefabName = "UI_MainHUD";
        public event Action OnReconnectClicked;
        public event Action<string> OnHomeActionClicked;

        TextMeshProUGUI _status, _pid;
        GameObject _reconnectPanel;
        TextMeshProUGUI _reconnectText;
        Button _reconnectBtn;

        public void Bind()
        {
            var camp = transform.Find("CampWorld");
            if (camp != null && camp.GetComponent<HomeCampPresenter>() == null)
                camp.gameObject.AddComponent<HomeCampPresenter>();
            _status = FindTmp("Txt_Status");
            _pid = FindTmp("Txt_Pid");
            var panel = transform.Find("Panel_Reconnect");
            _reconnectPanel = panel != null ? panel.gameObject : null;
            _reconnectText = FindTmp("Txt_Reconnect");
            var btn = transform.Find("Panel_Reconnect/Btn_Reconnect");
            _reconnectBtn = btn != null ? btn.GetComponent<Button>() : null;
            if (_reconnectBtn != null)
            {
                // Listeners are cleared before being added, so calling Bind again does not double
                // the handlers.
                _reconnectBtn.onClick.RemoveAllListeners();
                _reconnectBtn.onClick.AddListener(() => OnReconnectClicked?.Invoke());
            }
            ShowReconnect(false);
            foreach (var button in GetComponentsInChildren<Button>(true))
            {
                if (button == _reconnectBtn || button.name == "Btn_Explorer") continue;
                // Btn_Nav is checked before Btn_ because both prefixes match it: "Btn_NavShop"
                // yields "Shop" and "Btn_Bag" yields "Bag". Names without either prefix get no
                // handler.
                var action = button.name.StartsWith("Btn_Nav", StringComparison.Ordinal)
                    ? button.name.Substring(7)
                    : button.name.StartsWith("Btn_", StringComparison.Ordinal) ? button.name.Substring(4) : null;
                if (action == null) continue;
                button.onClick.RemoveAllListeners();
                // action is a per-iteration local, so each lambda keeps its own button's action.
                button.onClick.AddListener(() => OnHomeActionClicked?.Invoke(action));
            }
        }

        public void SetStatus(string text)
        {
            if (_status != null) _status.text = text ?? string.Empty;
        }

        public void SetPid(long pid)
        {
            // A pid of zero or below shows a dash placeholder.
            if (_pid != null) _pid.text = pid > 0 ? $"pid={pid}" : "pid=-";
        }

        /// <summary>
        /// Later branches overwrite texts set earlier. Schema 2 and up replaces the adventure hint
        /// with the current stage's hint. Schema 5 and up with a claimed guide goal replaces the
        /// task caption and text with daily ones.
        /// </summary>
        public void SetPrototypeState(Gameplay.PrototypeSave state, Gameplay.PrototypeConfig config = null,
            long serverNow = 0)
        {
            SetText("Txt_Level", "Lv. " + state.level);
            SetText("Txt_Coin", state.coins.ToString("N0"));
            SetText("Txt_Diamond", "0");
            SetText("Txt_Pinballs", state.balls.ToString());
            SetText("Txt_TaskCaption", "教学目标");
            SetText("Txt_Task", GuideTask(state, config));
            SetText("Txt_AdventureHint", state.cleared ? "首通已完成 · 可重复挑战" : "首通另获糖果 40 · 不消耗体力");
            if (config != null && state.schema >= 2)
            {
                var stage = config.Stage(state.UnlockedStage);
                // Stage ids are 1-based; clearedStages holds 1 at index id - 1 for a cleared
                // stage.
                var cleared = state.clearedStages[stage.id - 1] == 1;
                SetText("Txt_Chapter", config.chapter);
                SetText("Txt_Stage", stage.code + " · " + stage.name);
                SetText("Txt_Reward_coin", cleared ? "已领取" : stage.reward.coins.ToString());
                SetText("Txt_Reward_pinball", cleared ? "已领取" : stage.reward.balls.ToString());
                SetText("Txt_AdventureHint", cleared ? "本轮五关已完成 · 可免费重试" : "首通另获糖果 " + stage.reward.candy + " · 不消耗体力");
            }
            // Every Dot_ badge is turned off first, then only those whose condition holds are
            // turned back on; a badge whose data is null stays off.
            foreach (var dot in GetComponentsInChildren<Transform>(true))
                if (dot.name.StartsWith("Dot_", StringComparison.Ordinal)) dot.gameObject.SetActive(false);
            if (state.mails != null)
                foreach (var dot in GetComponentsInChildren<Transform>(true))
                    if (dot.name == "Dot_Mail")
                        dot.gameObject.SetActive(Array.Exists(state.mails,
                            m => !m.expired && serverNow < m.expiresAt && (!m.read || (!m.claimed && m.HasAttachment))));
            if (config?.rewards?.chests != null && state.chests != null)
                foreach (var dot in GetComponentsInChildren<Transform>(true))
                    if (dot.name == "Dot_Rewards")
                        dot.gameObject.SetActive(state.chestDailyClaimed == 0 || Array.Exists(state.chests, n => n > 0));
            if (state.schema >= 5)
            {
                if (config?.daily != null)
                {
                    var claimable = 0;
                    // Only the first three daily tasks are checked; a task counts as claimable
                    // when it is unclaimed and its progress has reached its target.
                    for (var i = 0; i < 3; i++)
                        if (state.dailyClaimed[i] == 0 && state.dailyProgress[i] >= config.daily.tasks[i].target)
                            claimable++;
                    var newSignin = false;
                    // Any unclaimed day among the first signinDays lights the sign-in badge.
                    for (var i = 0; i < state.signinDays; i++) if (state.signinClaimed[i] == 0) newSignin = true;
                    foreach (var dot in GetComponentsInChildren<Transform>(true))
                    {
                        // The tasks badge also shows once the tutorial stage is cleared but its
                        // goal reward is not yet claimed.
                        if (dot.name == "Dot_Tasks") dot.gameObject.SetActive(claimable > 0 || state.cleared && !state.goalClaimed);
                        else if (dot.name == "Dot_Daily") dot.gameObject.SetActive(newSignin);
                    }
                    if (state.goalClaimed)
                    {
                        SetText("Txt_TaskCaption", "每日目标");
                        SetText("Txt_Task", claimable > 0 ? claimable + "项奖励可领取" : "查看今日任务进度");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first tutorial step that matches in priority order, so an earlier condition
        /// hides every later one.
        /// </summary>
        public static string GuideTask(Gameplay.PrototypeSave state, Gameplay.PrototypeConfig config = null)
        {
            if (state.goalClaimed) return "教学目标已完成";
            if (state.cleared) return "领取首通目标奖励";
            if (state.shots == 0) return "发射第一枚弹珠";
            if (!state.captureTutorialDone && state.tickets > 0) return "用捕捉券获得芽芽";
            if (state.level < 2)
            {
                // The training cost is trainCost times level, or 30 per level without config; at
                // level 1 with no config, fewer than 30 candy means more must be collected.
                var need = (config?.economy?.trainCost ?? 30) * state.level;
                if (state.candy < need) return state.balls <= 0 ? "领取免费补给，再收集训练糖果" : "发射弹珠，补足训练糖果";
                return "用糖果做一次共享训练";
            }
            return "布阵并完成教学关 1-1";
        }

        void SetText(string name, string value)
        {
            var target = FindTmp(name);
            if (target != null) target.text = value;
        }

        public void ShowReconnect(bool visible, string message = null)
        {
            if (_reconnectPanel != null) _reconnectPanel.SetActive(visible);
            if (visible && _reconnectText != null && !string.IsNullOrEmpty(message))
                _reconnectText.text = message;
        }

        /// <summary>
        /// An exact child path is tried first. Only when it does not resolve is every
        /// TextMeshProUGUI below, including inactive ones, matched by object name. A path that
        /// resolves to an object without the component returns null.
        /// </summary>
        TextMeshProUGUI FindTmp(string path)
        {
            var t = transform.Find(path);
            if (t == null)
            {
                foreach (var tmp in GetComponentsInChildren<TextMeshProUGUI>(true))
                    if (tmp.name == path) return tmp;
                return null;
            }
            return t.GetComponent<TextMeshProUGUI>();
        }
    }
}
