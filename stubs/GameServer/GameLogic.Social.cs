// Stand-in for the game server: mail (read, claim, claim all, expiry), chests (daily chest, opening
// fixed and choice chests) and the six rank boards over all accounts.
using System.Linq;
using HotUpdate.Gameplay;

namespace GameServer
{
    public sealed partial class Account
    {
        /// <summary>Rank score and time last seen per board (0–5, then 6–11), to stamp the time a score changed.</summary>
        internal readonly int[] RankSeen = new int[12];
    }

    public sealed partial class GameLogic
    {
        [Refresh]
        void RefreshMail(Account a, long now)
        {
            foreach (var m in a.State.mails) if (now >= m.expiresAt) m.expired = true;
        }

        static PrototypeMail FindMail(PrototypeSave s, string id) => id == null ? null : s.mails.FirstOrDefault(m => m.mailId == id);

        /// <summary>Claims one mail into the state and the running total: "claimed", or why not (a claim-all status).</summary>
        static string ClaimMail(Ctx c, string id, StageReward total)
        {
            var m = FindMail(c.S, id);
            if (m == null) return "not_found";
            if (m.claimed) return "already_claimed";
            if (m.expired) return "expired";
            if (!m.HasAttachment) return "no_attachment";
            var r = Grant(c.S, m.reward);
            m.claimed = m.read = true;
            total.coins += r.coins; total.candy += r.candy; total.balls += r.balls; total.tickets += r.tickets;
            return "claimed";
        }

        [Command("mail.read")]
        string MailRead(Ctx c)
        {
            var m = FindMail(c.S, c.Cmd.mailId);
            if (m == null) return "mail_not_found";
            m.read = true; c.Result.mailId = m.mailId;
            return null;
        }

        [Command("mail.claim")]
        string MailClaim(Ctx c)
        {
            var total = new StageReward();
            var status = ClaimMail(c, c.Cmd.mailId, total);
            if (status != "claimed") return "mail_" + status;
            var r = c.Result; r.mailId = c.Cmd.mailId; r.claimedCount = 1; r.reward = total;
            return null;
        }

        [Command("mail.claimAll")]
        string MailClaimAll(Ctx c)
        {
            var ids = c.Cmd.mailIds;
            if (ids == null || ids.Length == 0 || ids.Length > 20) return "mail_not_found";
            var total = new StageReward();
            var r = c.Result;
            r.entries = ids.Select(id => new MailClaimEntry { mailId = id, status = ClaimMail(c, id, total) }).ToArray();
            r.claimedCount = r.entries.Count(e => e.status == "claimed"); r.reward = total;
            return null;
        }

        [Command("chest.claimDaily")]
        string ChestClaimDaily(Ctx c)
        {
            var s = c.S; int chest = Config.rewards.dailyChest;
            if (s.chestDailyClaimed == 1) return "chest_claimed";
            s.chestDailyClaimed = 1; s.chests[chest]++;
            var r = c.Result; r.chest = chest; r.count = 1; r.remaining = s.chests[chest];
            return null;
        }

        [Command("chest.open")]
        string ChestOpen(Ctx c)
        {
            var s = c.S; int id = c.Cmd.chest, choice = c.Cmd.choice;
            var types = Config.rewards?.chests;
            if (types == null || id < 0 || id >= types.Length) return "invalid_chest";
            if (s.chests[id] < 1) return "chest_missing";
            var type = types[id];
            if (type.IsChoice && (choice < 0 || choice >= type.choices.Length)) return "invalid_choice";
            var got = type.IsChoice ? type.choices[choice].reward : type.contents;
            if (got.shards > 0 && got.shardsPet >= s.shards.Length) return "invalid_chest";
            if (got.coins + got.candy + got.balls + got.tickets + got.shards <= 0) return "invalid_chest";
            s.chests[id]--;
            Grant(s, new StageReward { coins = got.coins, candy = got.candy, balls = got.balls, tickets = got.tickets });
            if (got.shards > 0) s.shards[got.shardsPet] += got.shards;
            var r = c.Result; r.chest = id; r.kind = type.kind; r.choice = type.IsChoice ? choice : 0; r.remaining = s.chests[id];
            r.chestReward = Clone(got);
            return null;
        }

        /// <summary>Board 0: stages cleared (more is better); boards 1–5: that challenge's best time in ms (less is better).</summary>
        static int RankScore(PrototypeSave s, int board) => board == 0 ? ClearedCount(s) : s.challengeBestMs[board - 1];
        static int RankAt(PrototypeSave s, int board) => board == 0 ? s.storyRankAt : s.challengeRankAt[board - 1];

        /// <summary>Stamps the time a rank score changed, unless the command that changed it stamped it already.</summary>
        [Refresh]
        void RefreshRankTimes(Account a, long now)
        {
            var s = a.State;
            for (int b = 0; b < 6; b++)
            {
                int score = RankScore(s, b), at = RankAt(s, b);
                if (score > 0 && score != a.RankSeen[b] && at == a.RankSeen[b + 6])
                {
                    at = (int)now;
                    if (b == 0) s.storyRankAt = at; else s.challengeRankAt[b - 1] = at;
                }
                a.RankSeen[b] = score; a.RankSeen[b + 6] = at;
            }
        }

        [Command("rank.list", Revision = false)]
        string RankList(Ctx c)
        {
            int board = c.Cmd.stageId;
            if (board < 0 || board > 5) return "invalid_board";
            // Ties go to the earlier time (unrecorded last), then the lower pid; places are 1, 2, 3, … with no ties.
            var rows = _accounts.Values.Select(a => (a, score: RankScore(a.State, board), at: RankAt(a.State, board))).Where(x => x.score > 0)
                .OrderBy(x => board == 0 ? -x.score : x.score).ThenBy(x => x.at > 0 ? x.at : int.MaxValue).ThenBy(x => x.a.Pid).ToList();
            int self = rows.FindIndex(x => x.a == c.A);
            c.Reply.rank = new RankBoard
            {
                board = board, total = rows.Count, selfPlace = self + 1,
                selfScore = self >= 0 ? rows[self].score : 0, selfAt = self >= 0 ? rows[self].at : 0,
                entries = rows.Take(20).Select((x, i) => new RankEntry { pid = x.a.Pid, name = x.a.Name, score = x.score, at = x.at, place = i + 1 }).ToArray()
            };
            return null;
        }
    }
}
