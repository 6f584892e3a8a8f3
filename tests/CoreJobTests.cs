/*
 * Drives the game client through its UI and checks both what the screen shows and the account
 * state on the test server. Each UI test reaches the home screen first, through Home or through
 * HomeWith, which edits the account on the server and restarts so the client reads the change. It
 * then clicks through pages with Open, Act and Claim, each of which waits until the flow is no
 * longer busy. Server.ReplyFilter rewrites each reply body or, by returning null, drops it, which
 * lets a test make a reply go missing or arrive forged. The last three tests skip the UI: they
 * build a PrototypeApi for a freshly registered account and run its coroutines on a bare Runner
 * component, waiting on a completion callback in Call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameServer;
using HotUpdate.Gameplay;
using HotUpdate.Net;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace HotUpdate.Tests
{
    /// <summary>J8–J13, J17–J19, J22: state sync, pinball, capture, pets, formation, stages, tasks, bag, shop and camp; then PrototypeApi's receipts and pending command.</summary>
    public sealed class CoreJobTests : GameFixture
    {
        /// <summary>
        /// Reads the config the server logic itself uses, so every expected text below is built
        /// from the same numbers the server pays out.
        /// </summary>
        private static PrototypeConfig Config => Server.Logic.Config;
        /// <summary>
        /// Pets are indexed by id; an id outside the config's array throws rather than returning a
        /// name.
        /// </summary>
        private static string PetName(int pet) => Config.pets[pet].name;

        [Fact]
        public void J8_ALostReplyIsKeptAndReplayedOnRestartOrOnConfirm()
        {
            Home();
            var pid = Net.Session.Pid;
            // Returning null drops only the sign-in claim's reply. The server still applies the
            // claim, which is why signinClaimed[0] is already 1 while the client waits.
            Server.ReplyFilter = (body, json) => body.Contains("\"signin.claim\"") ? null : json;
            Open("Btn_Daily", "UI_PrototypeSignin");
            Click("Btn_Signin0");
            WaitText("Txt_Title", "连接待恢复");
            Assert.EndsWith("\n未确认的操作已保留，点击确定重试。", Text("Txt_Message"));
            // While a command is unconfirmed, the client stops the player leaving the dialog
            // through Back.
            Assert.Contains("[Btn_Back] (disabled)", Screen);
            // The unconfirmed command is stored in PlayerPrefs, which is what lets it survive the
            // restart below.
            Assert.Contains("\"signin.claim\"", Pending(pid));
            Assert.Equal(1, Me.State.signinClaimed[0]);
            Server.ReplyFilter = null;
            // With the filter cleared, the restart sends the stored command again. Coins end at
            // 100 rather than 200, so the claim pays once, and the stored command is then erased.
            Restart();
            WaitText("Txt_Title", "奖励已领取");
            Assert.Equal("金币 100", Text("Txt_Message"));
            Assert.Equal((100, ""), (Me.State.coins, Pending(pid)));
            Click("Btn_Ok");

            // Same loss on a shop purchase, but this time it is recovered by pressing OK in the
            // dialog instead of by restarting.
            Server.ReplyFilter = (body, json) => body.Contains("\"shop.buy\"") ? null : json;
            Open("Btn_NavShop", "UI_PrototypeShop");
            Click("Btn_BuyGoods0");
            WaitText("Txt_Title", "连接待恢复");
            Server.ReplyFilter = null;
            Click("Btn_Ok");
            WaitText("Txt_Title", "补给已到账");
            // The free supply in slot 0 costs no coins; the dialog reports the spend as 0.
            Assert.Equal("弹珠 5\n本次消耗金币 0", Text("Txt_Message"));
            Assert.Equal((25, 1, ""), (Me.State.balls, Me.State.shopBought[0], Pending(pid)));
            Assert.Equal("今日已领取", Text("Txt_BuyGoods0"));
        }

        [Fact]
        public void J9_PinballAimsFiresPlaysTheServerPathAndPays()
        {
            Home();
            Open("Btn_NavPinball", "UI_PrototypePinball");
            // Two steps right and one left leave a net single step, which the label shows as 5°.
            Assert.Equal("方向 0°", Text("Txt_Aim"));
            Click("Btn_AimRight");
            Click("Btn_AimRight");
            Click("Btn_AimLeft");
            Assert.Equal("方向 5°", Text("Txt_Aim"));
            var balls = Me.State.balls;
            var ball = (RectTransform)Node("Ball").transform;
            var start = (ball.anchoredPosition.x, ball.anchoredPosition.y);
            Click("Btn_Fire");
            WaitText("Txt_ShotResult", "弹珠运行中…");
            var shot = Me.Shot;
            // While the ball is in flight, the account holds the aim and the shot id, and Fire
            // stays disabled until the shot settles.
            Assert.Equal((5, shot.id), (Me.State.pendingAim, Me.State.pendingShot));
            Assert.Contains("[Btn_Fire] (disabled)", Screen);
            // Path points are normalized and are scaled by 880 × 960 into the ball's anchored
            // position. The start is added because the ball is sampled there before it moves.
            var path = shot.path.Select(p => (p.x * 880f, p.y * 960f)).Append(start).ToHashSet();
            var seen = new HashSet<(float, float)>();
            // Samples the ball's position on every wait step until the result text appears, with a
            // limit of 15.
            WaitFor(() => { seen.Add((ball.anchoredPosition.x, ball.anchoredPosition.y)); return Text("Txt_ShotResult").StartsWith("获得", StringComparison.Ordinal); }, 15);
            Assert.Subset(path, seen);
            // Requiring more than 10 distinct positions shows the ball being animated along the
            // path rather than being set straight to its end.
            Assert.True(seen.Count > 10, "the ball showed " + seen.Count + " points");
            var last = shot.path[shot.path.Length - 1];
            Assert.Equal((last.x * 880f, last.y * 960f), (ball.anchoredPosition.x, ball.anchoredPosition.y));
            Assert.Equal("获得糖果 +" + shot.candy + "、金币 +" + shot.coins + "，首发捕捉券 +1！", Text("Txt_ShotResult"));
            var s = Me.State;
            // One ball is spent and the first shot adds a capture ticket. The candy and coins
            // match the server's shot, and pendingShot is cleared once the result is shown.
            Assert.Equal((balls - 1, 1, 1, shot.candy, shot.coins, (string)null), (s.balls, s.shots, s.tickets, s.candy, s.coins, s.pendingShot));
            Assert.StartsWith("弹珠 " + (balls - 1) + "　", Text("Txt_Wallet"));
            Assert.DoesNotContain("[Btn_Fire] (disabled)", Screen);
        }

        [Fact]
        public void J10_CaptureGivesTheTutorialPetThenADuplicatesShards()
        {
            // Gives 2 tickets and marks every pet except the tutorial one as owned. The tutorial
            // capture therefore completes the collection, and the second capture must be a
            // duplicate.
            HomeWith(s => { s.tickets = 2; for (int i = 0; i < s.stages.Length; i++) if (i != Config.capture.tutorialPet) s.stages[i] = 1; });
            var tutorial = Config.capture.tutorialPet;
            Open("Btn_NavPinball", "UI_PrototypePinball");
            Open("Btn_Capture", "UI_PrototypeCapture");
            Assert.EndsWith("教学捕捉：本次固定获得" + PetName(tutorial), Text("Txt_Pool"));
            Assert.Equal("使用捕捉券 ×1 · 持有 2", Text("Txt_Capture"));
            Act("Btn_Capture");
            Assert.Equal(("新伙伴加入", PetName(tutorial) + "已加入营地！\n教学捕捉完成，普通池已开放。"), (Text("Txt_Title"), Text("Txt_Message")));
            Assert.Equal(1, Me.State.stages[tutorial]);
            Click("Btn_Close");
            Assert.EndsWith("已集齐 · 保底暂停，重复转碎片", Text("Txt_Pool"));
            // With every pet owned, the second capture turns into shards and spends the last
            // ticket, which then disables Capture.
            Act("Btn_Capture");
            var pet = Me.LastCaptureResult.pet;
            Assert.Equal(("获得进化碎片", PetName(pet) + "碎片 ×" + Config.economy.duplicateShards), (Text("Txt_Title"), Text("Txt_Message")));
            Assert.Equal((Config.economy.duplicateShards, 0), (Me.State.shards[pet], Me.State.tickets));
            Assert.Contains("[Btn_Capture] (disabled)", Screen);
            Open("Btn_Ok", "UI_PrototypePets");
            Assert.StartsWith("✓ " + PetName(pet), Text("Txt_PetName" + pet));
        }

        [Fact]
        public void J11_TrainingCostsCandyTimesLevelAndEvolveSaysWhatItNeeds()
        {
            // Training cost grows with the level: Lv.1→2 costs trainCost and Lv.2→3 costs 2 ×
            // trainCost. Two trainings therefore leave 100 − 3 × trainCost candy at level 3.
            HomeWith(s => s.candy = 100);
            var cost = Config.economy.trainCost;
            Open("Btn_NavPets", "UI_PrototypePets");
            Assert.Equal("训练（糖果 " + cost + "）", Text("Txt_Train"));
            Act("Btn_Train");
            Assert.StartsWith("共享训练 Lv.2　糖果 " + (100 - cost) + "　", Text("Txt_Wallet"));
            Assert.Equal("训练（糖果 " + cost * 2 + "）", Text("Txt_Train"));
            Act("Btn_Train");
            Assert.Equal((3, 100 - cost * 3), (Me.State.level, Me.State.candy));
            Assert.Contains("[Btn_Train] (disabled)", Screen);
            Click("Btn_Pet1");
            Assert.StartsWith("✓ " + PetName(1) + " · T1", Text("Txt_PetName1"));
            // Evolving a T1 pet without meeting the requirements fails with a message listing the
            // requirements, and the pet's stage stays at 1.
            Act("Btn_Evolve");
            var e = Config.economy;
            Assert.Equal(("操作未完成", "进化需要 T1 伙伴、训练 Lv." + e.evolveLevel + "、对应碎片" + e.evolveShards + "及金币" + e.evolveCoins + "。"), (Text("Txt_Title"), Text("Txt_Message")));
            Assert.Equal(1, Me.State.stages[1]);
        }

        [Fact]
        public void J12_FormationByTapDragAndBackToTheRoster()
        {
            Home();
            Open("Btn_NavPets", "UI_PrototypePets");
            Open("Btn_ToFormation", "UI_PrototypeFormation");
            // Stage 1 opens only slots 0 and 1 (middle lane front and back); slots 2–5 are shown
            // closed and are disabled.
            var stage = Config.Stage(1);
            Assert.Equal(stage.code + " · " + stage.name, Text("Txt_Title"));
            Assert.Equal(("中路前排\n" + PetName(0), "中路后排\n" + PetName(1)), (Text("Txt_Slot0"), Text("Txt_Slot1")));
            for (int slot = 2; slot < 6; slot++)
            {
                Assert.Equal("本关未开放", Text("Txt_Slot" + slot));
                Assert.Contains("[Btn_Slot" + slot + "] (disabled)", Screen);
            }
            // Tapping pet 1 and then slot 0 swaps the two pets. Pet 1 moves to the front and pet
            // 0, which held that slot, moves to slot 1.
            Click("Btn_Pet1");
            Act("Btn_Slot0");
            Assert.Equal(new[] { 1, 0, -1, -1, -1, -1 }, Me.State.formation);
            Assert.Equal("中路前排\n" + PetName(1), Text("Txt_Slot0"));
            // Dragging pet 0 onto slot 0 swaps them back. The drag sends a command, so the test
            // waits for the flow to go idle before it reads the formation.
            Assert.True(Host.Console.Drag("Btn_Pet0", "Btn_Slot0"));
            WaitFor(() => !Flow.IsBusy);
            Assert.Equal(new[] { 0, 1, -1, -1, -1, -1 }, Me.State.formation);
            // Dragging a slot onto the roster area empties that slot, and the drag ghost is hidden
            // after the drop.
            Assert.True(Host.Console.Drag("Btn_Slot1", "RosterDropArea"));
            WaitFor(() => !Flow.IsBusy);
            Assert.Equal(new[] { 0, -1, -1, -1, -1, -1 }, Me.State.formation);
            Assert.Equal(("中路后排\n空位", false), (Text("Txt_Slot1"), Node("DragGhost").activeSelf));
            Click("Btn_Pet0");
            // Removing the last placed pet leaves every slot at −1. The instructions then warn
            // about the one undefended route, and Start is disabled.
            Act("Btn_RemovePet");
            Assert.All(Me.State.formation, p => Assert.Equal(-1, p));
            Assert.StartsWith("本关开放1条路线 · ", Text("Txt_Instructions"));
            Assert.EndsWith("1条路线尚未防守，敌人可直接突破！", Text("Txt_Instructions"));
            Assert.Contains("[Btn_StartBattle] (disabled)", Screen);
            // Auto deploy fills exactly the two slots this stage opens and leaves the closed ones
            // empty.
            Act("Btn_AutoDeploy");
            Assert.True(Me.State.formation.Take(2).All(p => p >= 0) && Me.State.formation.Skip(2).All(p => p < 0));
            Assert.DoesNotContain("[Btn_StartBattle] (disabled)", Screen);
        }

        [Fact]
        public void J13_StageTabsLockedStagesAndSelectingOpensTheFormation()
        {
            // Marks the first ten stages as cleared. The button ids are 1-based, so
            // clearedStages[0..9] covers stages 1–10, the whole first chapter.
            HomeWith(s => { s.cleared = true; for (int i = 0; i < 10; i++) s.clearedStages[i] = 1; });
            Open("Btn_NavAdventure", "UI_PrototypeStages");
            Assert.Equal(Config.chapter + " · 已通关 10 / 20", Text("Txt_Progress"));
            Assert.Equal("✓ " + Config.Stage(1).chapter + "　10 / 10", Text("Txt_StageTab0"));
            // Each tab shows only its own chapter's buttons: stage 10 belongs to tab 0 and stage
            // 11 to tab 1.
            Assert.Equal((true, false), (Node("Btn_Stage10").activeSelf, Node("Btn_Stage11").activeSelf));
            Click("Btn_StageTab1");
            Assert.Equal((false, true), (Node("Btn_Stage10").activeSelf, Node("Btn_Stage11").activeSelf));
            // Stage 11 is playable because stage 10 is cleared; stage 12 stays locked until stage
            // 11 is passed.
            Assert.EndsWith("　可挑战", Text("Txt_StageName11"));
            Assert.Equal(Config.Stage(12).code + "　" + Config.Stage(12).name + "　未解锁", Text("Txt_StageName12"));
            Assert.Equal("通过 " + Config.Stage(11).code + " 后解锁", Text("Txt_StageInfo12"));
            Assert.Contains("[Btn_Stage12] (disabled)", Screen);
            Assert.DoesNotContain("[Btn_Stage11] (disabled)", Screen);
            Open("Btn_Stage11", "UI_PrototypeFormation");
            Assert.Equal(Config.Stage(11).code + " · " + Config.Stage(11).name, Text("Txt_Title"));
            // Choosing a stage records it as selectedStage, and the formation then shows slot 4
            // (right lane front), which this stage opens.
            Assert.Equal((11, "右路前排\n空位"), (Me.State.selectedStage, Text("Txt_Slot4")));
        }

        [Fact]
        public void J17_GoalDailyTaskAndSigninClaimsAndGoToButtons()
        {
            // The cleared first stage completes the goal, and progress 3 completes daily task 0.
            // Daily task 1 stays unfinished, so its claim stays disabled.
            HomeWith(s => { s.cleared = true; s.clearedStages[0] = 1; s.dailyProgress[0] = 3; });
            Open("Btn_Tasks", "UI_PrototypeTasks");
            // Each Go button leads to the page where that task is done; Back returns to the HUD
            // before the next check.
            Open("Btn_GoDaily0", "UI_PrototypePinball");
            Open("Btn_Back", "UI_MainHUD");
            Open("Btn_Tasks", "UI_PrototypeTasks");
            Open("Btn_GoGoal", "UI_PrototypeStages");
            Open("Btn_Back", "UI_MainHUD");
            Open("Btn_Tasks", "UI_PrototypeTasks");
            Claim("Btn_ClaimGoal", "弹珠 " + Config.economy.goalBalls);
            Assert.Equal("已领取", Text("Txt_ClaimGoal"));
            Assert.EndsWith("\n奖励已领取", Text("Txt_GoalInfo"));
            Claim("Btn_ClaimDaily0", "金币 60 · 糖果 30");
            Assert.Equal(("已领取", "未完成"), (Text("Txt_ClaimDaily0"), Text("Txt_ClaimDaily1")));
            Assert.Contains("[Btn_ClaimDaily1] (disabled)", Screen);
            Open("Btn_ToSignin", "UI_PrototypeSignin");
            Claim("Btn_Signin0", "金币 100");
            Assert.Equal(("已领取", "未解锁"), (Text("Txt_Signin0"), Text("Txt_Signin1")));
            Assert.Contains("[Btn_Signin1] (disabled)", Screen);
            var s = Me.State;
            // Coins 160 = 60 from daily task 0 + 100 from sign-in day 0. Candy 30 comes only from
            // the daily task.
            Assert.Equal((true, 1, 1, 160, 30, 25), (s.goalClaimed, s.dailyClaimed[0], s.signinClaimed[0], s.coins, s.candy, s.balls));
        }

        [Fact]
        public void J18_BagTabsShowTheHoldingsAndLinkToTheirPages()
        {
            // One ticket and five cleared stages give the bag something to show and the links
            // something to open.
            HomeWith(s => { s.tickets = 1; s.cleared = true; for (int i = 0; i < 5; i++) s.clearedStages[i] = 1; });
            Open("Btn_NavBag", "UI_PrototypeBag");
            Assert.Equal(("✓ 消耗品", "伙伴捕捉券 ×1"), (Text("Txt_BagTab0"), Text("Txt_Tickets")));
            for (int tab = 1; tab < 4; tab++)
            {
                Click("Btn_BagTab" + tab);
                // Exactly the selected tab's group is active and the other three are hidden.
                Assert.Equal(Enumerable.Range(0, 4).Select(i => i == tab), Enumerable.Range(0, 4).Select(i => Node("BagGroup" + i).activeSelf));
            }
            // The link on the event tab switches back to the consumables group.
            Click("Btn_EventToConsumables");
            Assert.True(Node("BagGroup0").activeSelf);
            Click("Btn_BagTab1");
            Assert.Equal(PetName(0) + "碎片 ×0", Text("Txt_BagPetName0"));
            Click("Btn_BagTab2");
            Assert.Equal(Config.camp.decorations[0].name + " ×0", Text("Txt_BagDecorName0"));
            Assert.StartsWith("尚未拥有 · 建造台购买", Text("Txt_BagDecorInfo0"));
            BagLink(0, "Btn_UseTicket", "UI_PrototypeCapture");
            BagLink(0, "Btn_EarnTicket", "UI_PrototypePinball");
            BagLink(0, "Btn_BagToShop", "UI_PrototypeShop");
            // Arriving from the bag opens the shop on its free supply tab.
            Assert.Equal("✓ 免费补给", Text("Txt_ShopTab0"));
            BagLink(1, "Btn_BagPet3", "UI_PrototypePets");
            // The pet page opens with pet 3 selected even though it is not owned.
            Assert.Equal("✓ " + PetName(3) + " · 未获得", Text("Txt_PetName3"));
            BagLink(2, "Btn_BagDecor1", "UI_PrototypeBuild");
            Assert.Equal("✓ " + Config.camp.decorations[1].name, Text("Txt_DecorationName1"));
        }

        [Fact]
        public void J19_FreeSupplyAtOnceCoinGoodsAfterTheConfirmUpToTheDailyLimit()
        {
            // 650 coins allow three purchases at 200 each, with 50 left over.
            HomeWith(s => s.coins = 650);
            Open("Btn_NavShop", "UI_PrototypeShop");
            Assert.StartsWith("限购刷新：", Text("Txt_ShopReset"));
            Assert.Equal("领取免费补给", Text("Txt_BuyGoods0"));
            Claim("Btn_BuyGoods0", "弹珠 5\n本次消耗金币 0", "补给已到账");
            Assert.Equal("今日已领取", Text("Txt_BuyGoods0"));
            Assert.Contains("[Btn_BuyGoods0] (disabled)", Screen);
            Click("Btn_ShopTab1");
            // Goods 2 is locked and its button disabled; goods 1 shows its price.
            Assert.Equal(("未解锁", "购买 · 金币 200"), (Text("Txt_BuyGoods2"), Text("Txt_BuyGoods1")));
            Assert.Contains("[Btn_BuyGoods2] (disabled)", Screen);
            Click("Btn_BuyGoods1");
            Assert.Equal("确认购买", Text("Txt_Title"));
            // The confirm dialog works out the balance before buying: 650 − 200 = 450, with 3
            // purchases left today.
            Assert.EndsWith("\n消耗金币 200 · 购买后剩余 450\n今日剩余 3 次", Text("Txt_Message"));
            Click("Btn_Cancel");
            // Waits a little after Cancel to show that no request was sent: the coins and the
            // purchase count are unchanged.
            RunFor(0.3);
            Assert.Equal((650, 0), (Me.State.coins, Me.State.shopBought[1]));
            // Each round goes through the confirm dialog and spends 200, so after three rounds
            // coins are 650 − 600 = 50 and candy is 3 × 80 = 240. The counter drops 2, 1, 0.
            for (int bought = 1; bought <= 3; bought++)
            {
                Click("Btn_BuyGoods1");
                Claim("Btn_Ok", "糖果 80\n本次消耗金币 200", "补给已到账");
                Assert.EndsWith("今日剩余 " + (3 - bought) + " / 3 次", Text("Txt_GoodsInfo1"));
            }
            Assert.Equal((50, 240, 3), (Me.State.coins, Me.State.candy, Me.State.shopBought[1]));
            Assert.Equal("今日已售罄", Text("Txt_BuyGoods1"));
            Assert.Contains("[Btn_BuyGoods1] (disabled)", Screen);
        }

        [Fact]
        public void J22_RestPetGreetsAndADecorationIsBoughtPlacedThenStored()
        {
            HomeWith(s => { s.coins = 1000; s.cleared = true; for (int i = 0; i < 5; i++) s.clearedStages[i] = 1; });
            Open("Btn_NavCamp", "UI_PrototypeCamp");
            // Selecting rest pet 1 before interacting makes it the greeter and records it as
            // restPet.
            Click("Btn_RestPet1");
            Assert.Equal("✓ " + PetName(1), Text("Txt_RestName1"));
            var portrait = Node("RestPortrait1").transform;
            Act("Btn_Interact");
            Assert.Equal(PetName(1) + "开心地向你打招呼！\n累计互动 1 次 · 互动不产出资源", Text("Txt_RestMessage"));
            bool bounced = false;
            // bounced latches as soon as the portrait's scale leaves 1. The wait ends only after
            // the scale returns to 1, so the bounce has both played and finished.
            WaitFor(() => (bounced |= portrait.localScale.x != 1f) && portrait.localScale.x == 1f, 5);
            // The interaction counts once toward daily task 2 but gives no resources.
            Assert.Equal((1, 1, 1), (Me.State.restPet, Me.State.campInteractions, Me.State.dailyProgress[2]));

            var bench = Config.camp.decorations[0];
            Open("Btn_Construction", "UI_PrototypeBuild");
            Click("Btn_Decoration0");
            Click("Btn_CampSlot1");
            // Before any purchase, the chosen slot previews the bench at 0.6 alpha and the coins
            // are still unchanged.
            Assert.Equal((bench.name + "\n预览中", true, .6f), (Text("Txt_CampSlotInfo1"), Node("SlotPicture1_0").activeSelf, Node("SlotPicture1_0").GetComponent<UnityEngine.UI.Image>().color.a));
            Assert.Equal("确认购买 · 金币 " + bench.coins, Text("Txt_Place"));
            Assert.Equal(1000, Me.State.coins);
            // Place buys and places in one command. Slot index 1 is shown to the player as
            // position 2, and campLayout[1] holds decoration id 0.
            Act("Btn_Place");
            Assert.Equal(("已放置 · 位置2", bench.name), (Text("Txt_DecorationInfo0"), Text("Txt_CampSlotInfo1")));
            Assert.Equal((1000 - bench.coins, 1, 0), (Me.State.coins, Me.State.decorations[0], Me.State.campLayout[1]));
            Click("Btn_CampSlot1");
            // Storing empties the slot (−1) but keeps the decoration owned, and no coins come
            // back.
            Act("Btn_Store");
            Assert.Equal(("已拥有 · 在仓库", "空位"), (Text("Txt_DecorationInfo0"), Text("Txt_CampSlotInfo1")));
            Assert.Equal((1000 - bench.coins, 1, -1), (Me.State.coins, Me.State.decorations[0], Me.State.campLayout[1]));
        }

        // ---- PrototypeApi: the pending command, renewal, missing endpoints and forged receipts ----

        [Fact]
        public void ApiKeepsTheCommandOn404RefusesASecondAndReplaysIt()
        {
            // The discarded third value is the first login token, which this test does not need.
            var (api, a, _) = Api();
            // With the gameplay endpoints returning 404, the send fails as service_not_ready, and
            // the command is logged and kept pending.
            Server.GameEndpointsMissing = true;
            Assert.Equal("service_not_ready", Call(d => api.Send(api.Command("signin.claim", a.State.revision), d)).Error);
            Assert.Contains(Log, l => l.StartsWith("[Error] [GameApi] Gameplay endpoint missing (HTTP 404): ", StringComparison.Ordinal));
            Assert.True(api.HasPending);
            Server.GameEndpointsMissing = false;
            // While one command is pending, another is refused with pending_request before it is
            // sent. Neither command has changed the account.
            Assert.Equal("pending_request", Call(d => api.Send(api.Command("shop.buy", a.State.revision, day: 1), d)).Error);
            Assert.Equal((0, 0), (a.State.signinClaimed[0], a.State.shopBought[0]));
            // Replay delivers the kept sign-in for the first time, so replayed is false and the
            // reward is 100 coins; nothing is pending afterwards.
            var (reply, error) = Call(api.Replay);
            Assert.Equal((null, true, "signin.claim", false, 100), (error, reply.ok, reply.action, reply.replayed, reply.result.reward.coins));
            Assert.False(api.HasPending);
            // With nothing pending, Replay still completes, but its reply has no action and is not
            // a replay.
            var read = Call(api.Replay).Reply;
            Assert.Equal(((string)null, false), (read.action, read.replayed));
            Assert.Equal(100, a.State.coins);
        }

        [Fact]
        public void ApiRenewsTheSessionOnceAfter401()
        {
            int renewals = 0;
            // Counts how many times the API asks for a new session.
            var (api, a, token) = Api(() => renewals++);
            // Revoking the account's tokens makes the next call fail with 401. The API renews once
            // and retries, and the claim succeeds with a new token.
            Server.Logic.RevokeTokens(a.Pid);
            var (reply, error) = Call(d => api.Send(api.Command("signin.claim", a.State.revision), d));
            Assert.Equal((null, true, 1), (error, reply.ok, renewals));
            Assert.NotEqual(token, _session.Token);
            Assert.Equal(1, a.State.signinClaimed[0]);
            // From now on each renewal revokes its own new token. The single retry fails too, so
            // the call ends as unauthorized after exactly one more renewal.
            _revokeOnRenew = true;
            Server.Logic.RevokeTokens(a.Pid);
            Assert.Equal("unauthorized", Call(api.Read).Error);
            Assert.Equal(2, renewals);
        }

        [Theory]
        [InlineData("result.reward.coins", "999999")]
        [InlineData("result.reward", "{\"coins\":0,\"candy\":0,\"balls\":0,\"tickets\":0}")]
        [InlineData("result.mailId", "\"starter\"")]
        [InlineData("result.id", "\"other\"")]
        [InlineData("configVersion", "\"forged\"")]
        public void ApiKeepsTheCommandPendingWhenTheReplyIsForged(string path, string value)
        {
            var (api, a, _) = Api();
            // Parses each reply and replaces the value at the given JSON path, so each case forges
            // one field: a reward, the mail id, the result id or the config version.
            Server.ReplyFilter = (body, json) => { var j = JObject.Parse(json); j.SelectToken(path).Replace(JToken.Parse(value)); return j.ToString(); };
            var command = api.Command("mail.claim", a.State.revision, mailId: "welcome");
            // The API rejects every forged variant as network_unavailable and keeps the command
            // pending rather than applying the reply.
            Assert.Equal((null, "network_unavailable"), Call(d => api.Send(command, d)));
            Assert.True(api.HasPending);
            Server.ReplyFilter = null;
            // The honest replay is recognized as a repeat of the same request (result.id equals
            // requestId), and the welcome mail pays its 100 coins and 5 balls once.
            var (reply, error) = Call(api.Replay);
            Assert.Equal((null, true, command.requestId, 100, 5), (error, reply.replayed, reply.result.id, reply.result.reward.coins, reply.result.reward.balls));
            Assert.False(api.HasPending);
            Assert.Equal(100, a.State.coins);
        }

        // ---- helpers ----

        private SessionData _session;
        /// <summary>
        /// When true, the renewal in Api revokes the token it just obtained, so the retried request
        /// fails again.
        /// </summary>
        private bool _revokeOnRenew;
        /// <summary>
        /// Hosts the API's coroutines; it is replaced on every Api call.
        /// </summary>
        private Runner _runner;

        /// <summary>
        /// An empty component whose only purpose is to run coroutines.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
        }

        /// <summary>An API for a fresh account registered on the server, with a session the renewal replaces by a new login.</summary>
        private (PrototypeApi, Account, string) Api(Action renewed = null)
        {
            // A unique name per call keeps each test's account apart from the others on the shared
            // server.
            var name = "api_" + Guid.NewGuid().ToString("N");
            var a = Server.Logic.Register(name, "pw", out var token, out _);
            _session = new SessionData { Pid = a.Pid, Token = token, Username = name };
            _runner = new GameObject("ApiRunner").AddComponent<Runner>();
            // The session provider reads the field on every call, so the session that renewal
            // writes into _session is picked up by the retry. Renewal logs in again with the same
            // name and password.
            var api = new PrototypeApi("https://api.example:" + Port, a.Pid, () => _session, () =>
            {
                renewed?.Invoke();
                Server.Logic.Login(name, "pw", out var fresh);
                if (_revokeOnRenew) Server.Logic.RevokeTokens(a.Pid);
                _session = new SessionData { Pid = a.Pid, Token = fresh, Username = name };
            });
            return (api, a, token);
        }

        private (PrototypeReply Reply, string Error) Call(Func<Action<PrototypeReply, string>, IEnumerator> start)
        {
            PrototypeReply reply = null; string error = null; bool done = false;
            // The coroutine's callback records the reply and the error and sets done; the wait
            // gives up after 25.
            _runner.StartCoroutine(start((r, e) => { reply = r; error = e; done = true; }));
            WaitFor(() => done, 25);
            return (reply, error);
        }

        /// <summary>Boots, changes the account on the server, and boots again so the client reads the change.</summary>
        private void HomeWith(Action<PrototypeSave> change)
        {
            Home();
            Server.Logic.Edit(Net.Session.Pid, change);
            Restart();
        }

        private void Open(string button, string page)
        {
            Click(button);
            // Waits for the target page and for the flow to go idle, so the page's own loading has
            // finished before the caller checks it.
            WaitFor(() => PageName == page && !Flow.IsBusy, 10, "page " + page);
        }

        /// <summary>Clicks a button that sends a command and waits for its reply.</summary>
        private void Act(string button)
        {
            Click(button);
            WaitFor(() => !Flow.IsBusy, 10, "the reply to " + button);
        }

        /// <summary>Clicks a claim and checks the reward dialog, then closes it.</summary>
        private void Claim(string button, string message, string title = "奖励已领取")
        {
            Act(button);
            Assert.Equal((title, message), (Text("Txt_Title"), Text("Txt_Message")));
            Click("Btn_Ok");
        }

        /// <summary>Goes back to the HUD, opens the bag on a tab and follows one of its links.</summary>
        private void BagLink(int tab, string link, string page)
        {
            // Backs out one page at a time, waiting for each page change, until the HUD is shown;
            // then it opens the bag.
            while (PageName != "UI_MainHUD")
            {
                var from = PageName;
                Click("Btn_Back");
                WaitFor(() => PageName != from, 10);
            }
            Open("Btn_NavBag", "UI_PrototypeBag");
            if (tab > 0) Click("Btn_BagTab" + tab);
            Open(link, page);
        }

        /// <summary>
        /// The pending command is stored under a key built from a fixed prefix, the escaped API
        /// base URL and the player id. An empty string means nothing is pending.
        /// </summary>
        private static string Pending(long pid) => PlayerPrefs.GetString("AIGame.G1.pending." + Uri.EscapeDataString("https://api.example:" + Port) + "." + pid, "");
    }
}
