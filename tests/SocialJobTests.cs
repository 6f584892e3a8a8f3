/*
 * Drives the full client UI against a running game server for the mail, chest, rank and friend
 * jobs, plus forged replies that the client must refuse. Each test starts at Home, edits the
 * server-side save through Server.Logic.Edit, restarts or navigates so the client reloads, taps
 * buttons by node name and reads text nodes. Tap waits until Flow is idle before clicking, so
 * commands never overlap; Dialog waits for a titled popup and returns its message, and
 * Click("Btn_Ok") closes it. The second player acts through Post, as a separate HTTP client with a
 * bearer token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using HotUpdate.Gameplay;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace HotUpdate.Tests
{
    /// <summary>J20, J21, J23, J24: mail, chests, rank and friends, and the receipts they rest on.</summary>
    public sealed class SocialJobTests : GameFixture
    {
        [Fact]
        public void J20_MailPagesReadClaimAndClaimAll()
        {
            Home();
            var now = Server.Logic.Now;
            // Twenty 10-coin mails valid for an hour, plus one that expired a minute ago, placed
            // third among the extras so that it lands first on page two.
            var extra = Enumerable.Range(0, 20).Select(i => Mail("g" + i, "补给" + i, now, now + 3600, 10)).ToList();
            extra.Insert(2, Mail("old", "<color=red>过期补给</color>", now - 7200, now - 60, 50));
            Server.Logic.Edit(Me.Pid, s => s.mails = s.mails.Concat(extra).ToArray());
            // The restart makes the client load the edited save instead of its cached one.
            Restart();
            Open("Btn_Mail", "UI_PrototypeMail");
            // 24 mails at five per page make five pages; the first row is the unread starter mail
            // with an unclaimed attachment.
            Assert.Equal(("1 / 5 页　共 24 封", "未读 · 附件待领取"), (Text("Txt_MailPage"), Text("Txt_MailStatus0")));
            Assert.Equal("一键领取 · 20 封", Text("Txt_ClaimAllMail"));
            Tap("Btn_Mail0");
            // Opening a row marks it read through a server command, so the test waits for both the
            // state change and an idle flow.
            WaitFor(() => Me.State.mails[0].read && !Flow.IsBusy);
            Assert.Equal(("▶ 欢迎来到小镇营地", "已读 · 附件待领取"), (Text("Txt_MailTitle0"), Text("Txt_MailStatus0")));
            var coins = Me.State.coins;
            Tap("Btn_ClaimMail");
            Assert.StartsWith("已领取 1 封附件", Dialog("邮件领取结果"));
            Click("Btn_Ok");
            // The starter mail pays 100 coins, and its button then reads as claimed.
            Assert.Equal((coins + 100, true, "附件已领取"), (Me.State.coins, Me.State.mails[0].claimed, Text("Txt_ClaimMail")));
            Tap("Btn_Mail2");
            Assert.Equal(("无附件", "这封通知没有附件"), (Text("Txt_ClaimMail"), Text("Txt_MailAttachment")));
            // With no attachment, the claim button is disabled.
            Assert.Contains("[Btn_ClaimMail] (disabled)", Screen);
            Tap("Btn_MailNext");
            Assert.Equal("2 / 5 页　共 24 封", Text("Txt_MailPage"));
            Tap("Btn_Mail0");
            WaitFor(() => !Flow.IsBusy);
            Assert.Equal(("已读 · 已到期", "邮件已到期"), (Text("Txt_MailStatus0"), Text("Txt_ClaimMail")));
            Assert.StartsWith("已到期 · 有效期已结束", Text("Txt_MailDetailStatus"));
            // Server texts show as typed: the mail page takes no rich text.
            Assert.Equal(("<color=red>过期补给</color>", false), (Text("Txt_MailTitle0").Substring(2), Node("Txt_MailBody").GetComponent<TextMeshProUGUI>().richText));
            Assert.Contains("[Btn_ClaimMail] (disabled)", Screen);
            coins = Me.State.coins;
            Tap("Btn_ClaimAllMail");
            Assert.StartsWith("已领取 20 封附件", Dialog("邮件领取结果"));
            Click("Btn_Ok");
            // Claim-all takes at most 20: the starter mail and g0–g18; g19 and the expired one stay.
            var mails = Me.State.mails;
            // Coins rise by 190, ten for each g mail taken, and 21 mails end claimed.
            Assert.Equal((coins + 190, 21, false, false), (Me.State.coins, mails.Count(m => m.claimed), mails.Single(m => m.mailId == "g19").claimed, mails.Single(m => m.mailId == "old").claimed));
            // Only g19 is left to claim, since the expired mail is not counted.
            Assert.Equal("一键领取 · 1 封", Text("Txt_ClaimAllMail"));
        }

        [Fact]
        public void J21_DailyFixedAndChoiceChests()
        {
            Home();
            // One choice chest is given on the server; the fixed chest at index 0 starts at 0, so
            // it reads as not yet owned.
            Server.Logic.Edit(Me.Pid, s => s.chests[1] = 1);
            Restart();
            Open("Btn_Rewards", "UI_PrototypeChest");
            Assert.Equal(("领取每日宝箱", "暂未获得", "打开并自选"), (Text("Txt_ClaimDailyChest"), Text("Txt_OpenChest0"), Text("Txt_OpenChest1")));
            Tap("Btn_ClaimDailyChest");
            Assert.StartsWith("已放入 每日宝箱 ×1", Dialog("每日宝箱"));
            Click("Btn_Ok");
            // The daily claim adds one fixed chest and sets the daily counter, so the button is
            // disabled until the counter resets.
            Assert.Equal((1, 1, "今日已领取"), (Me.State.chestDailyClaimed, Me.State.chests[0], Text("Txt_ClaimDailyChest")));
            Assert.Contains("[Btn_ClaimDailyChest] (disabled)", Screen);
            var (coins, candy) = (Me.State.coins, Me.State.candy);
            Tap("Btn_OpenChest0");
            Assert.Equal("金币 50 · 糖果 30", Dialog("宝箱已打开"));
            Click("Btn_Ok");
            Assert.Equal((coins + 50, candy + 30, 0), (Me.State.coins, Me.State.candy, Me.State.chests[0]));
            // A choice chest sends nothing until a choice is made.
            Tap("Btn_OpenChest1");
            // Opening a choice chest with nothing picked sends no command: flow is not busy and
            // the chest count is unchanged.
            Assert.Equal((false, 1), (Flow.IsBusy, Me.State.chests[1]));
            Assert.Equal("自选箱：先选择一种碎片，再打开宝箱", Text("Txt_ChestChoiceInfo"));
            var pet = Server.Logic.Config.pets[1].name;
            // Choice 1 corresponds to pet 1, whose shards the chest then pays.
            Tap("Btn_ChestChoice1");
            Assert.Equal("已选择：" + pet + "碎片 · 打开后立即发放", Text("Txt_ChestChoiceInfo"));
            var shards = Me.State.shards[1];
            Tap("Btn_OpenChest1");
            Assert.Equal(pet + "碎片 10", Dialog("宝箱已打开"));
            // Opening the choice chest adds 10 shards, uses up the chest and hides the choice
            // group.
            Assert.Equal((shards + 10, 0, false), (Me.State.shards[1], Me.State.chests[1], Node("ChestChoiceGroup").activeSelf));
        }

        [Fact]
        public void J23_RankBoardsShowTopEntriesAndMyPlace()
        {
            Home();
            var rival = Server.Logic.Register("h14-rank-" + Guid.NewGuid().ToString("N"), "pw", out _, out _);
            // The rival clears every stage but has a slower first trial time (200 ms against 100
            // ms), so the two boards rank the players in opposite order.
            Server.Logic.Edit(rival.Pid, s => { Array.Fill(s.clearedStages, 1); s.challengeBestMs[0] = 200; });
            Server.Logic.Edit(Me.Pid, s => { for (int i = 0; i < 19; i++) s.clearedStages[i] = 1; s.challengeBestMs[0] = 100; });
            Open("Btn_Rank", "UI_PrototypeRank");
            WaitText("Txt_Summary", "主线进度 · 前 20 名");
            Assert.Equal("✓ 主线", Text("Txt_RankTab0"));
            var (rows, mine, theirs) = RankRows(rival.Name);
            Assert.True(theirs >= 0 && theirs < mine, "rival at " + theirs + ", me at " + mine);
            Assert.Equal(("通关 20", "通关 19"), (rows[theirs].Score, rows[mine].Score));
            Assert.EndsWith("我的排名：第 " + rows[mine].Place + " 名 · 通关 19", Text("Txt_Summary"));
            Tap("Btn_RankTab1");
            WaitText("Txt_Summary", "火试炼 · 前 20 名");
            (rows, mine, theirs) = RankRows(rival.Name);
            Assert.True(mine >= 0 && mine < theirs, "me at " + mine + ", rival at " + theirs);
            // Trial scores are shown in seconds, so 100 ms reads as 0.1秒.
            Assert.Equal(("0.1秒", "0.2秒"), (rows[mine].Score, rows[theirs].Score));
            Assert.EndsWith("我的排名：第 " + rows[mine].Place + " 名 · 0.1秒", Text("Txt_Summary"));
            Tap("Btn_RankTab5");
            WaitText("Txt_Summary", "水试炼 · 前 20 名");
            // Water is tab 5; with no time set there, the player is not ranked and no row carries
            // the "你 · " prefix.
            Assert.EndsWith("我的排名：尚未上榜", Text("Txt_Summary"));
            Assert.DoesNotContain(RankRows(rival.Name).Rows, r => r.Name.StartsWith("你 · ", StringComparison.Ordinal));
        }

        [Fact]
        public void J24_TwoAccountsBecomeFriendsGiftVisitHuntBlockAndUnblock()
        {
            Home();
            // The second account is registered over HTTP, the way a client would register.
            var other = Post("/register", new { username = "h14-friend-" + Guid.NewGuid().ToString("N"), password = "pw" });
            long pid = (long)other["pid"]; var token = (string)other["token"];
            var config = Server.Logic.Config;
            // Decoration 0 is bought and placed for the other player, so a visit has something to
            // show.
            Server.Logic.Edit(pid, s => { s.decorations[0] = 1; s.campLayout[0] = 0; });
            Server.Logic.Edit(Me.Pid, s => s.clearedStages[0] = 1);
            Open("Btn_Friends", "UI_PrototypeFriends");
            WaitText("Txt_Summary", "我的编号 " + Me.Pid + " · 好友 0/20");
            Host.Console.Type("Input_Pid", pid.ToString());
            Tap("Btn_Lookup");
            WaitText("Txt_DetailName", "编号 " + pid);
            Assert.StartsWith("未添加", Text("Txt_DetailBody"));
            Tap("Btn_Request");
            WaitText("Txt_DetailBody", "已申请");
            Assert.Equal(new[] { (int)pid }, Me.State.friendOut);
            // The other player accepts through the server's API.
            var accepted = Post("/game/command", new { requestId = Guid.NewGuid().ToString("N"), action = "friend.accept", revision = Server.Logic.Find(pid).State.revision, target = Me.Pid }, token);
            Assert.True((bool)accepted["ok"], accepted.ToString());
            // Leaving and reopening the page fetches the list again, with the accepted friendship.
            Tap("Btn_Back");
            Open("Btn_Friends", "UI_PrototypeFriends");
            WaitText("Txt_FriendMeta0", "好友");
            Assert.Contains("好友 1/20", Text("Txt_Summary"));
            Tap("Btn_FriendRow0");
            Assert.Equal("✓ " + Server.Logic.Find(pid).Name + "  " + pid, Text("Txt_FriendName0"));
            // The card lists the other player's formation, pets 0 and 1, and asks for a visit
            // before showing the camp layout.
            Assert.Equal("阵容 " + config.pets[0].name + "、" + config.pets[1].name + "\n点击看营地后显示布置。", Text("Txt_DetailBody"));
            var coins = Server.Logic.Find(pid).State.coins;
            Tap("Btn_Gift");
            // A gift sends 20 coins to the other player and counts toward the limit of five gifts
            // a day.
            Assert.StartsWith("对方收到 20 金币", Dialog("赠礼已送达"));
            Click("Btn_Ok");
            Assert.Equal(coins + 20, Server.Logic.Find(pid).State.coins);
            Assert.Contains("今日送出 1/5", Text("Txt_Summary"));
            Tap("Btn_Visit");
            WaitText("Txt_DetailBody", "营地 " + config.camp.decorations[0].name);
            coins = Me.State.coins;
            Tap("Btn_Treasure");
            Assert.Contains("金币 +10", Dialog("寻宝结果"));
            Click("Btn_Ok");
            Assert.Equal((coins + 10, 1), (Me.State.coins, Me.State.treasurePlayed));
            Tap("Btn_Block");
            WaitText("Txt_DetailBody", "已屏蔽");
            Assert.Equal(new[] { (int)pid }, Me.State.friendBlocked);
            // Blocking removes the friendship from both saves and disables gifting.
            Assert.Equal((0, 0), (Me.State.friendIds.Length, Server.Logic.Find(pid).State.friendIds.Length));
            Assert.Contains("[Btn_Gift] (disabled)", Screen);
            Tap("Btn_Unblock");
            WaitText("Txt_DetailBody", "未添加");
            Assert.Empty(Me.State.friendBlocked);
            // A request button without "(disabled)" shows that requesting is allowed again after
            // unblocking.
            Assert.Contains("[Btn_Request]\n", Screen);
        }

        /// <summary>A forged receipt is refused: the page keeps its old view, the command stays stored, and confirming replays it.</summary>
        [Theory]
        [InlineData("mail.claimAll", "Btn_Mail", "Btn_ClaimAllMail", "Txt_ClaimAllMail", "一键领取 · 2 封", "邮件领取结果")]
        [InlineData("chest.claimDaily", "Btn_Rewards", "Btn_ClaimDailyChest", "Txt_ClaimDailyChest", "领取每日宝箱", "每日宝箱")]
        [InlineData("rank.list", "Btn_Rank", null, "Txt_Summary", "正在读取排行…", null)]
        [InlineData("friend.list", "Btn_Friends", null, "Txt_Summary", "正在读取好友…", null)]
        public void ForgedSocialReceiptIsRefusedAndTheCommandStaysPending(string action, string open, string tap, string node, string stays, string replayed)
        {
            Home();
            // Only replies to the targeted action are rewritten; every other reply passes through
            // unchanged.
            Server.ReplyFilter = (body, json) => (string)JObject.Parse(body)["action"] == action ? Forge(action, JObject.Parse(json)) : json;
            Click(open);
            WaitFor(() => PageName != "UI_MainHUD");
            if (tap != null) Tap(tap);
            WaitText("Txt_Title", "连接待恢复");
            // The pending command is stored under a key built from the escaped HTTP base and the
            // player's pid.
            var key = "AIGame.G1.pending." + Uri.EscapeDataString(Net.HttpBase) + "." + Net.Session.Pid;
            Assert.Equal(action, JsonUtility.FromJson<PrototypeCommand>(PlayerPrefs.GetString(key)).action);
            // The page still shows its state from before the command, so nothing from the forged
            // reply was applied.
            Assert.Equal(stays, Text(node));
            Server.ReplyFilter = null;
            // With the filter removed, confirming resends the stored command; the key disappears
            // once the genuine reply is accepted.
            Click("Btn_Ok");
            WaitFor(() => !PlayerPrefs.HasKey(key) && !Flow.IsBusy);
            // After the replay, the client's revision matches the server's.
            Assert.Equal(Me.State.revision, Flow.Game.State.revision);
            if (replayed != null) WaitText("Txt_Title", replayed);
        }

        private static string Forge(string action, JObject reply)
        {
            switch (action)
            {
                // Each forgery changes one field that no longer matches what was asked: one extra
                // mail claimed, a second daily chest, another board, or a friend card nobody
                // looked up.
                case "mail.claimAll": reply["result"]["claimedCount"] = (int)reply["result"]["claimedCount"] + 1; break;
                case "chest.claimDaily": reply["result"]["count"] = 2; break;
                case "rank.list": reply["rank"]["board"] = 1; break;
                default: reply["friends"]["card"] = JObject.FromObject(new { pid = 1, name = "假名片", relation = "none" }); break;
            }
            return reply.ToString(Formatting.None);
        }

        private static PrototypeMail Mail(string id, string title, long sent, long expires, int coins) =>
            new PrototypeMail { mailId = id, title = title, body = title, sentAt = sent, expiresAt = expires, reward = new StageReward { coins = coins } };

        private void Open(string button, string page)
        {
            Tap(button);
            WaitFor(() => PageName == page && !Flow.IsBusy);
        }

        /// <summary>Waits until no command is in flight, then clicks as a player would.</summary>
        private void Tap(string name)
        {
            WaitFor(() => !Flow.IsBusy);
            Click(name);
        }

        private string Dialog(string title)
        {
            WaitText("Txt_Title", title);
            return Text("Txt_Message");
        }

        private static (List<(string Place, string Name, string Score)> Rows, int Mine, int Theirs) RankRows(string rival)
        {
            // Only visible rows among the twenty row nodes are read; a name that is not found
            // gives index -1.
            var rows = Enumerable.Range(0, 20).Where(i => Node("RankRow" + i).activeSelf)
                .Select(i => (Text("Txt_RankPlace" + i), Text("Txt_RankName" + i), Text("Txt_RankScore" + i))).ToList();
            return (rows, rows.FindIndex(r => r.Item2 == "你 · " + Me.Name), rows.FindIndex(r => r.Item2 == rival));
        }

        /// <summary>A request of the second player, through the server's HTTP API as the client makes it.</summary>
        private static JObject Post(string path, object body, string token = null)
        {
            using var http = new HttpClient(StandInNetwork.CreateHandler());
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.example:" + Port + path) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The async send runs on the thread pool and the test blocks on its result, then
            // parses the reply body as JSON.
            return JObject.Parse(Task.Run(async () => await (await http.SendAsync(request)).Content.ReadAsStringAsync()).GetAwaiter().GetResult());
        }
    }
}
