/*
 * Each test drives the client through its pages by clicking named buttons and waiting on the
 * current page name, then checks the texts on screen against Me.State, the server's copy of the
 * account. Prepare edits that server state and reboots so the client reads it; Saved snapshots the
 * state first so rewards can be checked as differences. The constructor zeroes
 * Server.Logic.BattleWaitScale and Dispose restores it. PlayOut raises Time.timeScale and waits
 * for the result panel, and Report rebuilds the expected per-pet battle report from the server's
 * result.
 */
using System;
using System.Linq;
using HotUpdate.Gameplay;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace HotUpdate.Tests
{
    /// <summary>J14–J16: stage battles, element challenges and fishing through their pages; the trace checks and the resume they rest on.</summary>
    public sealed class BattleJobTests : GameFixture
    {
        /// <summary>
        /// Holds the BattleWaitScale found at construction so Dispose can put it back for the tests
        /// that run after this one.
        /// </summary>
        private readonly float _waitScale;

        public BattleJobTests()
        {
            _waitScale = Server.Logic.BattleWaitScale;
            // xUnit creates a new instance for each test, so this zeroing and the restore in
            // Dispose bracket every single test.
            Server.Logic.BattleWaitScale = 0;
        }

        public override void Dispose()
        {
            Server.Logic.BattleWaitScale = _waitScale;
            base.Dispose();
        }

        [Fact]
        public void J14_StageWonPausesSpeedsUpAndPaysTheFirstClear()
        {
            Home();
            var before = Saved();
            OpenStage(1);
            StartBattle();
            // The game runs at eight times speed while paused, which shows that pausing stops
            // battle time even when game time moves fast.
            Time.timeScale = 8;
            Click("Btn_Pause");
            Assert.Equal("继续", Text("Txt_Pause"));
            var paused = Flow.Battle.Time;
            RunFor(0.3);
            Assert.Equal(paused, Flow.Battle.Time);
            Click("Btn_Pause");
            Click("Btn_Speed");
            Assert.Equal(("暂停", "速度 ×2"), (Text("Txt_Pause"), Text("Txt_Speed")));
            // Battle time is compared with game time rather than with the 0.4 given to RunFor. For
            // example, if game time moves 3.2 s, battle time must move between 6.08 and 6.72 s to
            // pass the ×2 check.
            float battle0 = Flow.Battle.Time, game0 = Time.time;
            RunFor(0.4);
            Assert.InRange((Flow.Battle.Time - battle0) / (Time.time - game0), 1.9f, 2.1f);
            var result = PlayOut("守护成功！");
            Assert.Equal("1-1 · 营地外的小路\n剩余耐久 5\n首通：金币 80 · 糖果 40 · 弹珠 3", Text("Txt_ResultInfo"));
            Assert.Contains("防线 5 / 5　·　击退 9/9", Text("Txt_BattleInfo"));
            Assert.Equal(Report(result), Text("Txt_BattleReport"));
            var s = Me.State;
            // Index 0 of clearedStages is stage 1. The null pendingBattle shows that the server
            // closed the battle after paying the reward.
            Assert.Equal((before.coins + 80, before.candy + 40, before.balls + 3, 1, 1, (string)null),
                (s.coins, s.candy, s.balls, s.clearedStages[0], s.dailyProgress[1], s.pendingBattle));
            Assert.Equal("下一关 1-2", Text("Txt_NextStage"));
            Click("Btn_NextStage");
            // The next-stage button returns to the formation page with stage 2 selected, not
            // straight into a battle.
            WaitFor(() => PageName == "UI_PrototypeFormation" && Me.State.selectedStage == 2);
        }

        [Fact]
        public void J14_StageLostShowsLeaksAndAdviceWithoutReward()
        {
            // Stages 1 to 19 are marked cleared, the level is set to 1, and only the first
            // formation slot is filled (-1 marks an empty slot). The advice line checked below
            // names exactly this: level 1 against a suggested 19, and empty left and right lanes.
            Prepare(s => { for (int i = 0; i < 19; i++) s.clearedStages[i] = 1; s.cleared = true; s.level = 1; s.formation = new[] { 1, -1, -1, -1, -1, -1 }; });
            var before = Saved();
            Click("Btn_NavAdventure");
            WaitFor(() => PageName == "UI_PrototypeStages");
            Click("Btn_StageTab1");
            Click("Btn_Stage20");
            WaitFor(() => PageName == "UI_PrototypeFormation");
            StartBattle();
            Click("Btn_Speed");
            var result = PlayOut("防守结束");
            Assert.Equal("2-10 · 森林之王\n森林之王登场，拿出最强阵容！\n本次未获得通关奖励\n建议：上阵岩团团，岩克制电；当前训练 Lv.1，建议 Lv.19；左路、右路还没有伙伴", Text("Txt_ResultInfo"));
            // Each of the first three lanes must have leaked at least once; the report suffix
            // below lists them as middle, left and right.
            Assert.All(result.leaks.Take(3), l => Assert.True(l > 0));
            Assert.Equal(Report(result) + "\n中路突破" + result.leaks[0] + "次 · 左路突破" + result.leaks[1] + "次 · 右路突破" + result.leaks[2] + "次，请调整对应路线", Text("Txt_BattleReport"));
            Assert.False(Node("Btn_NextStage").activeSelf);
            var s = Me.State;
            // Index 19 of clearedStages (stage 20) stays 0. Coins, candy and chests[1] are
            // unchanged because a loss pays nothing.
            Assert.Equal((before.coins, before.candy, 0, before.chests[1], (string)null), (s.coins, s.candy, s.clearedStages[19], s.chests[1], s.pendingBattle));
            Click("Btn_Retry");
            WaitFor(() => PageName == "UI_PrototypeFormation");
        }

        [Fact]
        public void J14_AbandonEndsTheBattleWithNoReward()
        {
            Home();
            var before = Saved();
            OpenStage(1);
            StartBattle();
            Click("Btn_Abandon");
            Assert.Equal("结束防守？", Text("Txt_Title"));
            // Confirming the dialog ends the battle; its result then goes through PlayOut like any
            // other finished battle.
            Click("Btn_Ok");
            var result = PlayOut("防守结束");
            Assert.Equal("1-1 · 营地外的小路\n守住中路，前排挡住软泥怪。\n本次未获得通关奖励\n建议：可调整前后排后免费重试", Text("Txt_ResultInfo"));
            var s = Me.State;
            Assert.Equal((false, before.coins, before.candy, 0, 0, (string)null), (result.won, s.coins, s.candy, s.clearedStages[0], s.dailyProgress[1], s.pendingBattle));
            Click("Btn_Home");
            WaitFor(() => PageName == "UI_MainHUD");
        }

        [Fact]
        public void J15_FireChallengeWinsItsBadgeShardsAndBestTime()
        {
            Prepare(s => { s.clearedStages[0] = 1; s.cleared = true; s.level = 6; });
            var before = Saved();
            Click("Btn_Events");
            WaitFor(() => PageName == "UI_PrototypeChallenges");
            Assert.Equal("可挑战", Text("Txt_ChallengeState0"));
            Assert.Contains("上场：火喵", Text("Txt_Detail"));
            Click("Btn_Start");
            WaitFor(() => PageName == "UI_PrototypeBattle");
            Assert.Equal("试炼-火 · 火之试炼", Text("Txt_BattleTitle"));
            var result = PlayOut("守护成功！");
            // The text names shards and the badge only, but the state check below also expects
            // coins to rise by 60.
            Assert.Equal("试炼-火 · 火之试炼\n剩余耐久 " + result.durability + "\n首次通过：火喵碎片 +20，获得火焰徽章\n纪录 27.8 秒", Text("Txt_ResultInfo"));
            Assert.False(Node("Btn_NextStage").activeSelf);
            var s = Me.State;
            // The 27.8 s record is stored in milliseconds, so it appears as 27800.
            Assert.Equal((1, 27800, before.shards[1] + 20, before.coins + 60, (string)null),
                (s.challengeBadges[0], s.challengeBestMs[0], s.shards[1], s.coins, s.pendingBattle));
            Click("Btn_Home");
            Click("Btn_Events");
            // The challenge list is reopened to show that the badge and the record persist and
            // appear on the page.
            WaitText("Txt_ChallengeState0", "已获火焰徽章 · 27.8秒");
            Assert.Contains("个人纪录 27.8 秒", Text("Txt_Detail"));
        }

        [Fact]
        public void J16_FishingAbandonedGivesNothingAndFinishedScoresTheTapsInTheirWindows()
        {
            Prepare(s => { s.clearedStages[0] = 1; s.cleared = true; });
            var before = Saved();
            Click("Btn_Events");
            WaitFor(() => PageName == "UI_PrototypeChallenges");
            Click("Btn_Fish");
            WaitFor(() => PageName == "UI_PrototypeFishing");
            Click("Btn_Start");
            // Btn_Abandon is clicked only after it becomes interactable.
            WaitFor(() => Node("Btn_Abandon").GetComponent<UnityEngine.UI.Button>().interactable);
            Click("Btn_Abandon");
            Assert.Equal("放弃这局", Text("Txt_Title"));
            Click("Btn_Ok");
            WaitText("Txt_Title", "钓鱼结算");
            Assert.Equal("服务器确认 0 分。\n这次没有奖励。", Text("Txt_Message"));
            // An abandoned round still uses one ball and counts as one play, even though it pays
            // nothing.
            Assert.Equal((before.coins, before.balls - 1, 1, (string)null), (Me.State.coins, Me.State.balls, Me.State.fishPlayed, Me.State.pendingFish));
            Click("Btn_Ok");
            // The generator is replaced before Btn_Start, so the server rolls the new round from
            // this seed.
            Server.Logic.Rng = new System.Random(108); // first fish bite at 1, 2 and 3 s
            Click("Btn_Start");
            WaitFor(() => Me.Fish != null && !Flow.IsBusy);
            var spots = Me.Fish.spots;
            int[] caught = null;
            // Every poll taps all eight spots through Host.Console. A spot counts as caught once
            // its text starts with 已钓到. Polling ends at three catches or after the given limit of
            // 20.
            WaitFor(() =>
            {
                for (int i = 0; i < 8; i++) Host.Console.Click("Btn_Fish" + i);
                caught = Enumerable.Range(0, 8).Where(i => Text("Txt_Fish" + i).StartsWith("已钓到", StringComparison.Ordinal)).ToArray();
                return caught.Length >= 3;
            }, 20);
            Click("Btn_Finish");
            WaitText("Txt_Title", "钓鱼结算");
            // The expected score is recomputed from the points of the caught spots, so the message
            // checks that the server scored the same taps.
            int score = caught.Sum(i => spots[i].points);
            // This takes the last tier whose minScore the score reaches. For tiers at 0, 10 and
            // 20, a score of 15 picks the tier at 10.
            var reward = Server.Logic.Config.fishing.tiers.Last(t => score >= t.minScore).reward;
            Assert.Equal("服务器确认 " + score + " 分。\n金币 +" + reward.coins + (reward.candy > 0 ? "，糖果 +" + reward.candy : "") + "。", Text("Txt_Message"));
            var s = Me.State;
            // Two rounds cost two balls. fishBest equals this round's score because the earlier
            // abandoned round scored 0.
            Assert.Equal((before.coins + reward.coins, before.balls - 2, 2, score, (string)null), (s.coins, s.balls, s.fishPlayed, s.fishBest, s.pendingFish));
        }

        [Theory]
        [InlineData("hash")]
        [InlineData("cursor")]
        [InlineData("count")]
        public void TracePageThatFailsItsChecksIsRefusedAndTheBattleStaysPending(string fault)
        {
            Home();
            int tampered = 0;
            // Only replies to requests whose body contains "battle.events" are altered. The
            // payload hash is computed over the payload plus a space, or the cursor or total is
            // raised by one, so each case breaks a different trace check.
            Server.ReplyFilter = (body, json) =>
            {
                if (!body.Contains("\"battle.events\"")) return json;
                var reply = JObject.Parse(json); var page = (JObject)reply["page"];
                if (fault == "hash") page["sha256"] = CombatTraceValidation.Hash((string)page["payload"] + " ");
                else if (fault == "cursor") page["cursor"] = (int)page["cursor"] + 1;
                else page["total"] = (int)page["total"] + 1;
                tampered++;
                return reply.ToString(Formatting.None);
            };
            OpenStage(1);
            Click("Btn_StartBattle");
            WaitText("Txt_Title", "战斗数据加载失败");
            Assert.Contains("返回关卡后可继续本场战斗", Text("Txt_Message"));
            var pending = Me.State.pendingBattle;
            // A tampered count of 1 shows that the refused page was not requested again. The
            // client has fallen back to formation with no battle running, while the server still
            // holds the same pending battle id.
            Assert.Equal((1, "UI_PrototypeFormation", pending, (PrototypeBattle)null), (tampered, PageName, Me.Battle?.id, Flow.Battle));
            Assert.NotNull(pending);
            Server.ReplyFilter = null;
            Click("Btn_Ok");
            // With the filter removed, starting again must resume the pending battle rather than
            // create a new one.
            Click("Btn_StartBattle");
            WaitFor(() => PageName == "UI_PrototypeBattle" && Flow.Battle?.Id == pending);
        }

        [Fact]
        public void PendingBattleResumesOnTheNextStart()
        {
            Home();
            OpenStage(1);
            StartBattle();
            var id = Me.State.pendingBattle;
            Assert.Equal(id, Flow.Battle.Id);
            // After a reboot, the client must reopen the battle page on the same pending id
            // without any clicks.
            Restart();
            WaitFor(() => PageName == "UI_PrototypeBattle" && Flow.Battle?.Id == id);
            var result = PlayOut("守护成功！");
            Assert.Equal((id, true, (string)null, 1), (result.id, result.won, Me.State.pendingBattle, Me.State.clearedStages[0]));
        }

        /// <summary>Boots, changes the server state, and boots again so the client reads it.</summary>
        private void Prepare(Action<PrototypeSave> edit)
        {
            Home();
            // The edit is applied to the server's record for the logged-in player id, so the
            // client shows it only after Restart.
            Server.Logic.Edit(Net.Session.Pid, edit);
            Restart();
        }

        /// <summary>A copy of the server state (commands change the account's state in place).</summary>
        private static PrototypeSave Saved() => JsonConvert.DeserializeObject<PrototypeSave>(JsonConvert.SerializeObject(Me.State));

        private void OpenStage(int id)
        {
            Click("Btn_NavAdventure");
            WaitFor(() => PageName == "UI_PrototypeStages");
            Click("Btn_Stage" + id);
            WaitFor(() => PageName == "UI_PrototypeFormation");
        }

        private void StartBattle()
        {
            Click("Btn_StartBattle");
            WaitFor(() => PageName == "UI_PrototypeBattle" && Flow.Battle != null);
        }

        /// <summary>Plays the battle fast until the result panel shows that title; the server's result.</summary>
        private PrototypeResult PlayOut(string title)
        {
            Time.timeScale = 16;
            // The wait also requires the flow not to be busy, so the server's result has arrived
            // before LastBattleResult is read.
            WaitFor(() => !string.IsNullOrEmpty(Text("Txt_ResultTitle")) && !Flow.IsBusy, 30);
            Assert.Equal(title, Text("Txt_ResultTitle"));
            return Me.LastBattleResult;
        }

        /// <summary>
        /// The report has one line per stats entry. Mathf.RoundToInt rounds halves to even, so a
        /// damage of 12.5 shows as 12 and 13.5 shows as 14.
        /// </summary>
        private static string Report(PrototypeResult r) =>
            string.Join("\n", r.stats.Select(h => Server.Logic.Config.pets[h.pet].name + " 伤害" + Mathf.RoundToInt(h.damage) + " 治疗" + Mathf.RoundToInt(h.healing) + " 护盾" + Mathf.RoundToInt(h.absorbed) + " 技能" + h.skills));
    }
}
