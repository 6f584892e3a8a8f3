// Stand-in for the game server: the fishing round (begin, finish, abandon).
using System;
using System.Linq;
using HotUpdate.Gameplay;

namespace GameServer
{
    public sealed partial class GameLogic
    {
        /// <summary>One ball for a round of eight fish; each bites at a whole second of the round, inside its window.</summary>
        [Command("fish.begin")]
        string FishBegin(Ctx c)
        {
            var s = c.S; var f = Config.fishing;
            if (f == null || !Cleared(s, f.unlockStage)) return "fish_locked";
            if (Busy(s)) return "pending_activity";
            if (s.fishPlayed >= f.dailyLimit) return "fish_limit";
            if (s.balls < f.ballCost) return "insufficient_balls";
            for (int i = 0; i < f.ballCost; i++) SpendBall(s, c.Now);
            s.fishPlayed++; s.pendingFish = c.Cmd.requestId;
            // The client times taps in whole seconds, so every window holds one whole second.
            var seconds = Enumerable.Range(1, f.duration - 1).OrderBy(_ => Rng.Next()).Take(f.fishCount).OrderBy(k => k).ToList();
            c.A.Fish = new FishSession
            {
                id = c.Cmd.requestId, startedAt = c.Now, deadline = c.Now + f.duration,
                spots = seconds.Select(k => new FishSpot { at = k * 1000 - Rng.Next(Math.Min(f.windowMs, 1000) + 1), window = f.windowMs, points = Rng.Next(4) == 0 ? 2 : 1 }).ToArray()
            };
            return null;
        }

        static bool FishOpen(Ctx c) => Open(c.S.pendingFish, c.Cmd.activityId, c.A.Fish?.id);

        /// <summary>Scores the taps (spot indices in taps, round times in ms in tapFish) that fall inside their windows.</summary>
        [Command("fish.finish")]
        string FishFinish(Ctx c)
        {
            var s = c.S; var f = Config.fishing; var fish = c.A.Fish;
            if (!FishOpen(c)) return "activity_missing";
            if (c.Now > fish.deadline + f.grace) return "fish_expired";
            int[] spots = c.Cmd.taps ?? new int[0], times = c.Cmd.tapFish ?? new int[0];
            long late = (c.Now - fish.startedAt + 1) * 1000;
            if (spots.Length != times.Length || spots.Distinct().Count() != spots.Length || spots.Any(i => i < 0 || i >= fish.spots.Length) || times.Any(t => t < 0 || t > late))
                return "invalid_fish_tap";
            int score = spots.Select((i, k) => (spot: fish.spots[i], at: times[k])).Where(x => x.at >= x.spot.at && x.at <= x.spot.at + x.spot.window).Sum(x => x.spot.points);
            var tier = f.tiers.LastOrDefault(t => score >= t.minScore);
            var r = c.Result; r.id = fish.id; r.fishScore = score; r.reward = tier == null ? new StageReward() : Grant(s, tier.reward);
            s.fishBest = Math.Max(s.fishBest, score); s.pendingFish = null; c.A.Fish = null;
            return null;
        }

        [Command("fish.abandon")]
        string FishAbandon(Ctx c)
        {
            if (!FishOpen(c)) return "activity_missing";
            var r = c.Result; r.id = c.S.pendingFish; r.reward = new StageReward();
            c.S.pendingFish = null; c.A.Fish = null;
            return null;
        }
    }
}
