// Stand-in for the game server: the core commands (pinball, capture, pets, formation, stages,
// tasks, sign-in, shop, camp) and the time-based refreshes (ball recovery, daily reset).
using System;
using System.Linq;
using HotUpdate.Gameplay;

namespace GameServer
{
    public sealed partial class GameLogic
    {
        [Refresh]
        void RefreshBalls(Account a, long now)
        {
            var s = a.State; var e = Config.economy;
            if (s.balls >= e.ballCap) return;
            long periods = (now - s.ballRecoveryUnix) / e.recoverySeconds;
            if (periods <= 0) return;
            int earned = (int)Math.Min(periods, e.ballCap - s.balls);
            s.balls += earned;
            s.ballRecoveryUnix = s.balls >= e.ballCap ? now : s.ballRecoveryUnix + earned * (long)e.recoverySeconds;
        }

        [Refresh]
        void RefreshDaily(Account a, long now)
        {
            long day = Day(now);
            if (day <= a.DayIndex) return;
            var s = a.State;
            s.dailyDay += (int)(day - a.DayIndex); a.DayIndex = day;
            s.signinDays = Math.Min(Config.daily.signin.Length, s.signinDays + 1);
            s.dailyProgress = new int[3]; s.dailyClaimed = new int[3]; s.shopBought = new int[3];
            s.chestDailyClaimed = 0; s.fishPlayed = 0; s.treasurePlayed = 0; s.treasureSeen = new int[0];
            s.giftSent = new int[0]; s.giftFrom = new int[0];
        }

        /// <summary>The capture pool as the capture page shows it: base and current odds per pet.</summary>
        CaptureStatus CaptureStatus(PrototypeSave s)
        {
            var cap = Config.capture; var w = cap.weights;
            bool tutorial = !s.captureTutorialDone, completed = s.stages.All(t => t > 0);
            bool pity = !tutorial && !completed && s.duplicateStreak >= cap.duplicateLimit;
            float total = w.Sum(), open = Enumerable.Range(0, w.Length).Where(p => s.stages[p] == 0).Sum(p => w[p]);
            return new CaptureStatus
            {
                tutorial = tutorial, completed = completed, pityReady = pity, count = s.captureCount, duplicateStreak = s.duplicateStreak,
                entries = Enumerable.Range(0, w.Length).Select(p => new CaptureProbability
                {
                    pet = p, baseProbability = w[p] / total,
                    probability = tutorial ? (p == cap.tutorialPet ? 1f : 0f) : pity ? (s.stages[p] == 0 ? w[p] / open : 0f) : w[p] / total
                }).ToArray()
            };
        }

        [Command("shot.begin")]
        string ShotBegin(Ctx c)
        {
            var s = c.S; int aim = c.Cmd.aim;
            if (aim < -Config.pinball.maxAim || aim > Config.pinball.maxAim) return "invalid_aim";
            if (Busy(s)) return "pending_activity";
            if (s.balls <= 0) return "insufficient_balls";
            var sim = PrototypePinball.Simulate(aim);
            SpendBall(s, c.Now);
            s.pendingShot = c.Cmd.requestId; s.pendingAim = aim;
            c.A.Shot = new RemoteShot
            {
                id = c.Cmd.requestId, path = sim.Path.ToArray(), bin = sim.Bin,
                candy = Config.pinball.candy[sim.Bin], coins = Config.pinball.coins[sim.Bin],
                readyAt = c.Now + (long)Math.Ceiling(sim.Path.Count * PrototypePinball.Step)
            };
            return null;
        }

        [Command("shot.finish")]
        string ShotFinish(Ctx c)
        {
            var s = c.S; var shot = c.A.Shot;
            if (!Open(s.pendingShot, c.Cmd.activityId, shot?.id)) return "activity_missing";
            if (c.Now < shot.readyAt) return "activity_not_ready";
            s.shots++;
            int tickets = s.shots == 1 || s.shots % Config.economy.ticketEvery == 0 ? 1 : 0;
            c.Result.reward = Grant(s, new StageReward { candy = shot.candy, coins = shot.coins, tickets = tickets });
            s.lastCandy = shot.candy; s.lastCoins = shot.coins; s.lastShot = shot.id; s.pendingShot = null;
            Progress(s, 0);
            c.A.Shot = null;
            return null;
        }

        [Command("capture")]
        string Capture(Ctx c)
        {
            var s = c.S; var cap = Config.capture; var status = CaptureStatus(s);
            if (s.tickets < 1) return "insufficient_tickets";
            // Draw from the status's current odds: the tutorial pet, the unowned pets on pity, else all.
            double roll = Rng.NextDouble(), sum = 0; int pet = -1;
            foreach (var e in status.entries) { sum += e.probability; if (pet < 0 && e.probability > 0 && roll < sum) pet = e.pet; }
            if (pet < 0) pet = status.entries.Last(e => e.probability > 0).pet;
            s.tickets--;
            var r = c.Result; r.pet = pet; r.tutorial = status.tutorial; r.pity = status.pityReady;
            if (status.tutorial) s.captureTutorialDone = true; else s.captureCount++;
            if (s.stages[pet] == 0) { s.stages[pet] = 1; if (!status.tutorial) s.duplicateStreak = 0; }
            else
            {
                r.duplicate = true; r.shards = Config.economy.duplicateShards;
                s.shards[pet] += r.shards;
                if (!status.completed) s.duplicateStreak++;
            }
            c.A.LastCaptureResult = r;
            return null;
        }

        [Command("train")]
        string Train(Ctx c)
        {
            var s = c.S; int cost = Config.economy.trainCost * s.level;
            if (s.level >= Config.economy.levelCap) return "level_max";
            if (s.candy < cost) return "insufficient_candy";
            s.candy -= cost; s.level++;
            return null;
        }

        [Command("evolve")]
        string Evolve(Ctx c)
        {
            var s = c.S; var e = Config.economy; int pet = c.Cmd.pet;
            if (pet < 0 || pet >= s.stages.Length || s.stages[pet] != 1 || s.level < e.evolveLevel || s.shards[pet] < e.evolveShards || s.coins < e.evolveCoins)
                return "evolve_requirements";
            s.shards[pet] -= e.evolveShards; s.coins -= e.evolveCoins; s.stages[pet] = 2;
            c.Result.pet = pet;
            return null;
        }

        int OpenSlots(PrototypeSave s) => Config.Lanes(s.selectedStage) * 2;

        [Command("deploy")]
        string Deploy(Ctx c)
        {
            var s = c.S; int pet = c.Cmd.pet, slot = c.Cmd.slot;
            if (!Owned(s, pet) || slot < 0 || slot >= OpenSlots(s)) return "invalid_formation";
            int previous = Array.IndexOf(s.formation, pet);
            if (previous >= 0) s.formation[previous] = s.formation[slot];
            s.formation[slot] = pet;
            return null;
        }

        [Command("undeploy")]
        string Undeploy(Ctx c)
        {
            var s = c.S; int slot = c.Cmd.slot;
            if (slot < 0 || slot >= s.formation.Length || s.formation[slot] < 0) return "invalid_formation";
            s.formation[slot] = -1;
            return null;
        }

        /// <summary>Fills the open slots: the sturdiest owned pets in front, the strongest hitters behind.</summary>
        [Command("autoDeploy")]
        string AutoDeploy(Ctx c)
        {
            var s = c.S; int open = OpenSlots(s);
            var owned = Enumerable.Range(0, s.stages.Length).Where(p => s.stages[p] > 0).ToList();
            var fronts = owned.OrderByDescending(p => Config.pets[p].hp * Config.Growth(s, p)).ThenBy(p => p).Take(open / 2).ToList();
            var backs = owned.Except(fronts).OrderByDescending(p => (Config.pets[p].attack + Config.pets[p].heal) * Config.Growth(s, p)).ThenBy(p => p).Take(open / 2).ToList();
            var formation = s.formation.Select((p, i) => i < open || fronts.Contains(p) || backs.Contains(p) ? -1 : p).ToArray();
            for (int lane = 0; lane < open / 2; lane++)
            {
                if (lane < fronts.Count) formation[lane * 2] = fronts[lane];
                if (lane < backs.Count) formation[lane * 2 + 1] = backs[lane];
            }
            s.formation = formation;
            return null;
        }

        [Command("stage.select")]
        string StageSelect(Ctx c)
        {
            var s = c.S; int id = c.Cmd.stageId;
            var error = StageError(s, id);
            if (error != null) return error;
            s.selectedStage = id;
            c.Result.stageId = id;
            return null;
        }

        [Command("goal.claim")]
        string GoalClaim(Ctx c)
        {
            var s = c.S;
            if (s.goalClaimed) return "goal_claimed";
            if (!s.cleared) return "goal_incomplete";
            s.goalClaimed = true;
            c.Result.reward = Grant(s, new StageReward { balls = Config.economy.goalBalls });
            return null;
        }

        [Command("daily.claim")]
        string DailyClaim(Ctx c)
        {
            var s = c.S; int task = c.Cmd.item;
            if (c.Cmd.day != s.dailyDay) return "daily_expired";
            if (task < 0 || task >= Config.daily.tasks.Length) return "invalid_task";
            if (s.dailyClaimed[task] == 1) return "reward_claimed";
            if (s.dailyProgress[task] < Config.daily.tasks[task].target) return "task_incomplete";
            s.dailyClaimed[task] = 1;
            c.Result.item = task; c.Result.reward = Grant(s, Config.daily.tasks[task].reward);
            return null;
        }

        [Command("signin.claim")]
        string SigninClaim(Ctx c)
        {
            var s = c.S; int day = c.Cmd.item;
            if (day < 0 || day >= Config.daily.signin.Length) return "invalid_signin";
            if (day >= s.signinDays) return "signin_locked";
            if (s.signinClaimed[day] == 1) return "reward_claimed";
            s.signinClaimed[day] = 1;
            c.Result.item = day; c.Result.reward = Grant(s, Config.daily.signin[day]);
            return null;
        }

        [Command("shop.buy")]
        string ShopBuy(Ctx c)
        {
            var s = c.S; int item = c.Cmd.item;
            if (c.Cmd.day != s.dailyDay) return "shop_expired";
            if (item < 0 || item >= Config.shop.goods.Length) return "invalid_goods";
            var goods = Config.shop.goods[item];
            if (!Cleared(s, goods.unlockStage)) return "goods_locked";
            if (s.shopBought[item] >= goods.dailyLimit) return "shop_limit";
            if (s.coins < goods.coins) return "insufficient_coins";
            s.coins -= goods.coins; s.shopBought[item]++;
            var r = c.Result; r.item = item; r.chargedCoins = goods.coins; r.reward = Grant(s, goods.reward);
            return null;
        }

        [Command("camp.interact")]
        string CampInteract(Ctx c)
        {
            var s = c.S; int pet = c.Cmd.pet;
            if (!Cleared(s, Config.camp.restUnlockStage)) return "camp_rest_locked";
            if (!Owned(s, pet)) return "invalid_pet";
            s.restPet = pet; s.campInteractions++; Progress(s, 2);
            c.Result.pet = pet;
            return null;
        }

        [Command("camp.place")]
        string CampPlace(Ctx c)
        {
            var s = c.S; int item = c.Cmd.item, slot = c.Cmd.slot;
            if (!Cleared(s, Config.camp.buildUnlockStage)) return "camp_build_locked";
            if (item < 0 || item >= Config.camp.decorations.Length) return "invalid_decoration";
            if (slot < 0 || slot >= Config.camp.slots) return "invalid_camp_slot";
            if (s.campLayout[slot] >= 0 && s.campLayout[slot] != item) return "camp_slot_occupied";
            int price = s.decorations[item] == 1 ? 0 : Config.camp.decorations[item].coins;
            if (s.coins < price) return "insufficient_coins";
            s.coins -= price; s.decorations[item] = 1;
            int previous = Array.IndexOf(s.campLayout, item);
            if (previous >= 0) s.campLayout[previous] = -1;
            s.campLayout[slot] = item;
            var r = c.Result; r.item = item; r.slot = slot; r.chargedCoins = price;
            return null;
        }

        [Command("camp.store")]
        string CampStore(Ctx c)
        {
            var s = c.S; int slot = c.Cmd.slot;
            if (!Cleared(s, Config.camp.buildUnlockStage)) return "camp_build_locked";
            if (slot < 0 || slot >= Config.camp.slots) return "invalid_camp_slot";
            if (s.campLayout[slot] < 0) return "camp_slot_empty";
            var r = c.Result; r.item = s.campLayout[slot]; r.slot = slot;
            s.campLayout[slot] = -1;
            return null;
        }
    }
}
