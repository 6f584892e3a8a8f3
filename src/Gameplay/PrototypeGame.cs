/*
 * Holds the offline prototype's player save and the rules that change it. PrototypeLocalStore
 * keeps two checksummed PlayerPrefs slots chosen by revision parity, and Read returns the newest
 * slot that passes both its checksum and Valid. PrototypeGame either wraps a server-validated
 * snapshot, where local changes throw, or loads from a store. In the store case every action goes
 * through Commit, which copies State, applies the change, bumps the revision, revalidates and
 * writes. PrototypePinball deterministically simulates one shot from an aim angle to a bin, and
 * CompleteShot credits that bin's candy and coins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HotUpdate.Gameplay
{
    /// <summary>原型宠物：名称、属性、定位与基础数值。</summary>
    public sealed class PrototypePet
    {
        public readonly string Name, Element, Role;
        public readonly int Hp, Attack;
        public PrototypePet(string name, string element, string role, int hp, int attack)
        { Name = name; Element = element; Role = role; Hp = hp; Attack = attack; }
    }

    /// <summary>双通道保存；校验失败时保留另一份最新完整状态。</summary>
    public sealed class PrototypeLocalStore : IPrototypeStore
    {
        /// <summary>
        /// Slots are stored under this key with ".0" and ".1" appended.
        /// </summary>
        private readonly string _key;
        public PrototypeLocalStore(string profile) { _key = "AIGame.G0.v1." + profile; }
        /// <summary>
        /// 32-bit FNV-1a over the UTF-16 characters, formatted as 8 uppercase hex digits. Read
        /// compares it with the stored checksum to skip torn or edited slots.
        /// </summary>
        private static string Checksum(string data)
        {
            uint hash = 2166136261;
            foreach (char ch in data) { hash ^= ch; hash *= 16777619; }
            return hash.ToString("X8");
        }
        /// <summary>
        /// Tries both slots and skips any that is empty, unparsable, has a bad checksum, a revision
        /// that disagrees with its envelope, or fails Valid; exceptions are swallowed. The highest
        /// remaining revision wins, and null means neither slot was usable.
        /// </summary>
        public PrototypeSave Read()
        {
            PrototypeSave newest = null;
            for (int i = 0; i < 2; i++)
                try
                {
                    string text = PlayerPrefs.GetString(_key + "." + i, "");
                    if (string.IsNullOrEmpty(text)) continue;
                    Envelope envelope = JsonUtility.FromJson<Envelope>(text);
                    if (envelope == null || envelope.data == null || Checksum(envelope.data) != envelope.checksum) continue;
                    PrototypeSave state = JsonUtility.FromJson<PrototypeSave>(envelope.data);
                    if (state == null || state.revision != envelope.revision || !PrototypeGame.Valid(state)) continue;
                    if (newest == null || state.revision > newest.revision) newest = state;
                }
                catch (Exception) { }
            return newest;
        }
        public void Write(PrototypeSave state)
        {
            string data = JsonUtility.ToJson(state);
            Envelope envelope = new Envelope { data = data, checksum = Checksum(data), revision = state.revision };
            // Consecutive revisions land in different slots, for example 7 in slot 1 and 8 in slot
            // 0. An interrupted write therefore leaves the previous revision readable in the other
            // slot.
            PlayerPrefs.SetString(_key + "." + (state.revision % 2), JsonUtility.ToJson(envelope));
            PlayerPrefs.Save();
        }
        [Serializable] private sealed class Envelope { public string data, checksum; public int revision; }
    }

    public sealed class PrototypeGame
    {
        /// <summary>三只原型宠物；首次发射获得捕捉券，之后更强力量由碎片与进化驱动。</summary>
        public static readonly PrototypePet[] Pets =
        {
            new PrototypePet("岩团团", "岩", "守护", 210, 12),
            new PrototypePet("火喵", "火", "输出", 95, 24),
            new PrototypePet("芽芽", "草", "支援", 110, 6)
        };
        /// <summary>
        /// Null in online mode, which makes every Commit throw.
        /// </summary>
        private readonly IPrototypeStore _store;
        /// <summary>
        /// Returns Unix seconds; it can be injected so that ball recovery can be driven in tests.
        /// </summary>
        private readonly Func<long> _clock;

        public PrototypeSave State { get; private set; }

        /// <summary>联网构造：只接受服务器校验过的权威快照，不依赖本地保存。</summary>
        public PrototypeGame(PrototypeSave authoritative)
        {
            // The online constructor accepts only a valid snapshot and never reads or writes local
            // storage.
            if (!Valid(authoritative)) throw new InvalidOperationException("服务端存档无效。");
            State = authoritative;
            _clock = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public PrototypeGame(IPrototypeStore store, Func<long> clock = null)
        {
            _store = store;
            _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Falls back to a new save when neither slot is usable; that save must still pass
            // Valid, or the constructor throws.
            State = store.Read() ?? new PrototypeSave();
            if (!Valid(State)) throw new InvalidOperationException("原型存档版本或内容无效。");
            // The first local load starts the ball recovery clock at the current time, and at
            // least 1 so the check never fires again. This commit also writes the save.
            if (State.ballRecoveryUnix <= 0) Commit(s => s.ballRecoveryUnix = Math.Max(1, _clock()));
        }

        /// <summary>
        /// Rejects a null list, one over its cap, or any non-positive or repeated id; an empty list
        /// is accepted.
        /// </summary>
        private static bool FriendList(int[] ids, int cap)
        {
            if (ids == null || ids.Length > cap) return false;
            HashSet<int> seen = new HashSet<int>();
            foreach (int id in ids)
                if (id <= 0 || !seen.Add(id)) return false;
            return true;
        }

        /// <summary>
        /// The checks build up by schema: each section applies to its schema and to every later
        /// one, so a schema-14 save must pass all of them.
        /// </summary>
        public static bool Valid(PrototypeSave s)
        {
            if (s == null || s.schema < 1 || s.schema > 14 || s.level < 1 || s.level > 20 ||
                s.balls < 0 || s.candy < 0 || s.coins < 0 || s.tickets < 0 || s.shots < 0 ||
                s.captureCount < 0 || s.duplicateStreak < 0) return false;
            // The story has 20 stages from schema 9, and 5 before.
            int stageCap = s.schema >= 9 ? 20 : 5;
            if (s.schema >= 2)
            {
                if (s.clearedStages == null || s.clearedStages.Length != stageCap || s.selectedStage < 1 ||
                    s.selectedStage > stageCap) return false;
                foreach (int cleared in s.clearedStages)
                    if (cleared != 0 && cleared != 1) return false;
                if (s.selectedStage > s.UnlockedStage) return false;
            }
            // The pet slot count is 10 from schema 9, 5 from schema 3, and 3 before.
            int cap = s.schema >= 9 ? 10 : s.schema >= 3 ? 5 : 3;
            if (s.stages == null || s.shards == null || s.formation == null || s.stages.Length != cap || s.shards.Length != cap ||
                s.formation.Length != 6) return false;
            HashSet<int> placed = new HashSet<int>();
            for (int p = 0; p < cap; p++)
                if (s.stages[p] < 0 || s.stages[p] > 2 || s.shards[p] < 0) return false;
            foreach (int slot in s.formation)
            {
                if (slot < -1 || slot >= cap) return false;
                // Formation entries are -1 for empty or refer to an owned pet (stage not 0), each
                // pet at most once.
                if (slot >= 0 && (s.stages[slot] == 0 || !placed.Add(slot))) return false;
            }
            if (s.schema >= 4)
            {
                // The resting pet must be an owned pet within the slot range.
                if (s.campLayout?.Length != 3 || s.decorations?.Length != 3 ||
                    s.restPet < 0 || s.restPet >= cap || s.stages[s.restPet] == 0 || s.campInteractions < 0)
                    return false;
                placed.Clear();
                foreach (int deco in s.decorations)
                    if (deco != 0 && deco != 1) return false;
                foreach (int slot in s.campLayout)
                {
                    if (slot < -1 || slot >= 3) return false;
                    // Camp layout follows the formation rule: -1 or an owned decoration, each used
                    // once.
                    if (slot >= 0 && (s.decorations[slot] == 0 || !placed.Add(slot))) return false;
                }
            }
            if (s.schema >= 5)
            {
                if (s.dailyDay < 0 || s.signinDays < 1 || s.signinDays > 7 ||
                    s.dailyProgress?.Length != 3 || s.dailyClaimed?.Length != 3 || s.signinClaimed?.Length != 7) return false;
                for (int i = 0; i < 3; i++)
                {
                    // The first daily task counts up to 3, the other two up to 1.
                    int max = i == 0 ? 3 : 1;
                    if (s.dailyProgress[i] < 0 || s.dailyProgress[i] > max || s.dailyClaimed[i] < 0 || s.dailyClaimed[i] > 1) return false;
                }
                for (int i = 0; i < 7; i++)
                    if (s.signinClaimed[i] < 0 || s.signinClaimed[i] > 1 || (i >= s.signinDays && s.signinClaimed[i] == 1)) return false;
            }
            if (s.schema >= 6)
            {
                if (s.shopBought?.Length != 3) return false;
                foreach (int bought in s.shopBought)
                    if (bought < 0 || bought > 100) return false;
            }
            if (s.schema >= 7)
            {
                // Up to 100 mails with unique ids of at most 64 characters and an expiry after
                // sending. Each reward amount is at most 10000.
                if (s.mails == null || s.mails.Length > 100) return false;
                HashSet<string> ids = new HashSet<string>();
                foreach (PrototypeMail mail in s.mails)
                {
                    if (mail == null || string.IsNullOrEmpty(mail.mailId) || mail.mailId.Length > 64 || !ids.Add(mail.mailId)
                        || string.IsNullOrEmpty(mail.title) || string.IsNullOrEmpty(mail.body) || mail.sentAt <= 0
                        || mail.expiresAt <= mail.sentAt || mail.reward == null) return false;
                    StageReward reward = mail.reward;
                    if (reward.coins < 0 || reward.coins > 10000 || reward.candy < 0 || reward.candy > 10000 ||
                        reward.balls < 0 || reward.balls > 10000 || reward.tickets < 0 || reward.tickets > 10000) return false;
                }
            }
            if (s.schema >= 8)
            {
                if (s.chests?.Length != 3 || s.chestDailyClaimed < 0 || s.chestDailyClaimed > 1) return false;
                foreach (int count in s.chests)
                    if (count < 0 || count > 100000) return false;
            }
            if (s.schema >= 10)
            {
                if (s.challengeBadges?.Length != 5 || s.challengeBestMs?.Length != 5) return false;
                for (int i = 0; i < 5; i++)
                    if ((s.challengeBadges[i] != 0 && s.challengeBadges[i] != 1) || s.challengeBestMs[i] < 0 || s.challengeBestMs[i] > 120000) return false;
            }
            if (s.schema >= 11)
            {
                // Rank timestamps are allowed only after progress. storyRankAt needs a cleared
                // stage, and each challenge rank needs a recorded best time.
                if (s.storyRankAt < 0 || s.challengeRankAt == null || s.challengeRankAt.Length != 5) return false;
                bool storyCleared = false;
                if (s.clearedStages != null) foreach (int cleared in s.clearedStages) if (cleared == 1) storyCleared = true;
                if (!storyCleared && s.storyRankAt != 0) return false;
                for (int i = 0; i < 5; i++)
                    if (s.challengeRankAt[i] < 0 || (s.challengeBestMs[i] == 0 && s.challengeRankAt[i] != 0)) return false;
            }
            if (s.schema >= 12)
            {
                // The friend and request lists are capped at 20 and the gift lists at 5, all
                // without duplicates.
                if (!FriendList(s.friendIds, 20) || !FriendList(s.friendIn, 20) || !FriendList(s.friendOut, 20) ||
                    !FriendList(s.friendBlocked, 20) || !FriendList(s.giftSent, 5) || !FriendList(s.giftFrom, 5)) return false;
            }
            if (s.schema >= 13)
            {
                if (s.fishPlayed < 0 || s.fishPlayed > 5 || s.fishBest < 0 || s.fishBest > 16) return false;
                // An open fishing session id, when present, must be 16..64 characters long.
                if (!string.IsNullOrEmpty(s.pendingFish) && (s.pendingFish.Length < 16 || s.pendingFish.Length > 64)) return false;
            }
            // treasureSeen holds one distinct positive id per treasure play, at most 3.
            if (s.schema >= 14 && (s.treasurePlayed < 0 || s.treasurePlayed > 3 ||
                s.treasureSeen == null || s.treasureSeen.Length != s.treasurePlayed || !FriendList(s.treasureSeen, 3))) return false;
            return true;
        }

        private void Commit(Action<PrototypeSave> change)
        {
            // 联网模式（_store 为空）不允许本地提交，状态只能由服务端更新。
            if (_store == null) throw new InvalidOperationException("联网存档必须通过服务端操作更新。");
            // A JSON round trip gives a deep copy. A throwing change or failed validation leaves
            // State and the stored save untouched.
            PrototypeSave next = JsonUtility.FromJson<PrototypeSave>(JsonUtility.ToJson(State));
            change(next);
            // Revision grows by one per commit, which alternates the storage slot.
            next.revision++;
            if (!Valid(next)) throw new InvalidOperationException("操作会产生无效存档。");
            // The save is written before State is replaced, so memory never runs ahead of storage.
            _store.Write(next);
            State = next;
        }

        /// <summary>
        /// Allows one pending shot at a time, and refuses an id equal to the last completed shot.
        /// </summary>
        public bool BeginShot(string id, int aim, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(id) || aim < -35 || aim > 35) { reason = "发射方向无效。"; return false; }
            // Recovered balls are credited first, so they count toward this shot.
            RefreshBalls();
            if (!string.IsNullOrEmpty(State.pendingShot)) { reason = "上一枚弹珠尚未结算。"; return false; }
            if (State.lastShot == id) { reason = "这次发射已经完成。"; return false; }
            if (State.balls <= 0) { reason = "弹珠不足，每10分钟恢复一枚；也可挑战教学关或领取教学目标。"; return false; }
            // Leaving the cap of 30 restarts the recovery clock, because the clock is not advanced
            // while the count is full. Example: a shot at full count at time T gives the next ball
            // at T+600.
            bool leavingCap = State.balls == 30;
            Commit(s => { s.balls--; if (leavingCap) s.ballRecoveryUnix = _clock(); s.pendingShot = id; s.pendingAim = aim; });
            return true;
        }

        /// <summary>结算自然恢复；每10分钟一枚，上限30且不会溢出。</summary>
        public bool RefreshBalls()
        {
            // Earns one ball per full 600 s since ballRecoveryUnix, up to the cap of 30.
            if (State.balls >= 30) return false;
            const long periodSeconds = 600;
            long now = _clock(), elapsed = now - State.ballRecoveryUnix;
            if (elapsed < periodSeconds) return false;
            // Example: 20 balls and 1900 s elapsed earn 3 balls, and the clock moves forward 1800
            // s so 100 s carry over. With 28 balls, 2 are earned and the clock resets to now.
            int earned = (int)Math.Min(elapsed / periodSeconds, 30 - State.balls);
            Commit(s => { s.balls += earned; s.ballRecoveryUnix = s.balls >= 30 ? now : s.ballRecoveryUnix + earned * periodSeconds; });
            return true;
        }

        /// <summary>
        /// Only the pending shot id settles. The result depends only on the stored aim, so settling
        /// again gives the same rewards.
        /// </summary>
        public bool CompleteShot(string id)
        {
            if (string.IsNullOrEmpty(id) || State.pendingShot != id) return false;
            PinballResult result = PrototypePinball.Simulate(State.pendingAim);
            Commit(s =>
            {
                s.coins += result.Coins;
                s.candy += result.Candy;
                s.shots++;
                // Tickets come on the 1st shot and on every 10th shot: 1, 10, 20, and so on.
                if (s.shots == 1 || s.shots % 10 == 0) s.tickets++;
                s.lastCandy = result.Candy;
                s.lastCoins = result.Coins;
                s.lastShot = id;
                s.pendingShot = null;
            });
            return true;
        }

        public int Capture(out string reason)
        {
            reason = null;
            // Returns the pet index, or -1 with a reason.
            if (State.tickets < 1) { reason = "捕捉券不足：首次发射赠送一张，此后每十次发射获得一张。"; return -1; }
            // Only the Pets table's slots are searched, as later schemas' saves hold more slots.
            int unowned = Array.FindIndex(State.stages, 0, Pets.Length, p => p == 0);
            // When the first three pets are all owned, the pet is chosen from the shot count and
            // receives 20 shards instead. Example: 7 shots give pet 1.
            int pet = unowned >= 0 ? unowned : State.shots % Pets.Length;
            Commit(s =>
            {
                s.tickets--;
                if (s.stages[pet] == 0) s.stages[pet] = 1;
                else s.shards[pet] += 20;
            });
            return pet;
        }

        public bool Train(out string reason)
        {
            reason = null;
            if (State.level >= 20) { reason = "已达到原型等级上限。"; return false; }
            // Example: going from level 4 to 5 costs 120 candy.
            int cost = 30 * State.level;
            if (State.candy < cost) { reason = $"糖果不足，升级需要 {cost} 糖果。"; return false; }
            Commit(s => { s.candy -= cost; s.level++; });
            return true;
        }

        public bool Evolve(int pet, out string reason)
        {
            reason = null;
            // Only the first three pets can evolve, and only from stage 1 to stage 2.
            if (pet < 0 || pet >= 3 || State.stages[pet] != 1 || State.level < 5 || State.shards[pet] < 40 || State.coins < 500)
            { reason = "进化需要 T1 伙伴、训练 Lv.5、对应碎片 40 和金币 500。"; return false; }
            Commit(s => { s.shards[pet] -= 40; s.coins -= 500; s.stages[pet] = 2; });
            return true;
        }

        public bool Deploy(int pet, int slot, out string reason)
        {
            reason = null;
            // Only pets 0..2 that are owned, and only formation slots 0 and 1.
            if (pet < 0 || pet > 2 || State.stages[pet] == 0 || slot < 0 || slot > 1)
            { reason = "教学关仅开放中央路线的前后两个站位。"; return false; }
            Commit(s =>
            {
                // If the pet already stands elsewhere, that slot takes the displaced occupant,
                // which may be -1. Example: [0,1,…] with Deploy(1,0) gives [1,0,…].
                int previous = Array.IndexOf(s.formation, pet);
                int displaced = s.formation[slot];
                if (previous >= 0) s.formation[previous] = displaced;
                s.formation[slot] = pet;
            });
            return true;
        }

        /// <summary>
        /// Puts pets 0 and 1 in the front two slots. Valid requires both to be owned, or Commit
        /// throws.
        /// </summary>
        public void AutoDeploy() { Commit(s => s.formation = new[] { 0, 1, -1, -1, -1, -1 }); }

        public bool SettleBattle(PrototypeBattle battle)
        {
            // Each battle id settles once, and the clear rewards are granted only on the first
            // win.
            if (battle == null || !battle.Finished || State.lastBattle == battle.Id) return false;
            Commit(s =>
            {
                s.lastBattle = battle.Id;
                if (battle.Won && !s.cleared) { s.cleared = true; s.coins += 80; s.candy += 40; s.balls += 3; }
            });
            return true;
        }

        public bool ClaimGoal(out string reason)
        {
            reason = null;
            // The tutorial goal pays 5 balls once, after the tutorial stage is cleared.
            if (!State.cleared || State.goalClaimed) { reason = State.goalClaimed ? "教学目标已领取。" : "先完成教学关卡 1-1。"; return false; }
            Commit(s => { s.goalClaimed = true; s.balls += 5; });
            return true;
        }

        /// <summary>
        /// Multiplier of +5 % per level above 1, times 1.25 at stage 2. Example: level 5 at stage 2
        /// gives 1.2 × 1.25 = 1.5.
        /// </summary>
        public float Growth(int pet) { return (1f + 0.05f * (State.level - 1)) * (State.stages[pet] == 2 ? 1.25f : 1f); }
    }

    /// <summary>原型弹珠结算结果：落袋馈赠与逐步轨迹（供表现层回放）。</summary>
    public sealed class PinballResult { public int Candy, Coins, Bin; public readonly List<Vector2> Path = new List<Vector2>(); }

    /// <summary>确定性原型弹珠结算：固定帧步长、钉子与袋位。</summary>
    public static class PrototypePinball
    {
        /// <summary>
        /// One simulation step is one sixtieth of a second.
        /// </summary>
        public const float Step = 1f / 60f;

        /// <summary>钉子坐标由公式确定性生成（带左右交错偏移）。</summary>
        private static Vector2[] MakePegs()
        {
            List<Vector2> pegs = new List<Vector2>();
            // 4 rows of 5 pegs. Rows descend by 0.16 from y 0.72, and odd rows shift right by
            // 0.025. Example: row 1, column 0 is at (0.145, 0.56).
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 5; c++)
                    pegs.Add(new Vector2(0.12f + c * 0.19f + (r % 2 == 0 ? 0f : 0.025f), 0.72f - r * 0.16f));
            return pegs.ToArray();
        }

        public static readonly Vector2[] Pegs = MakePegs();

        /// <summary>各袋糖果奖励。</summary>
        public static readonly int[] Candy = { 10, 20, 40, 20, 10 };

        /// <summary>各袋金币奖励。</summary>
        public static readonly int[] Coins = { 80, 40, 20, 40, 80 };

        /// <summary>
        /// Simulates one shot on a unit board, starting at the top centre. The same aim always
        /// gives the same path and bin.
        /// </summary>
        public static PinballResult Simulate(int aim)
        {
            PinballResult result = new PinballResult();
            Vector2 pos = new Vector2(0.5f, 0.95f);
            int clampedAim = Mathf.Clamp(aim, -35, 35);
            // Example: aim 30° gives a horizontal speed of sin 30° × 0.95 = 0.475, with a fixed
            // initial downward speed of 0.35.
            Vector2 vel = new Vector2(Mathf.Sin(clampedAim * Mathf.Deg2Rad) * 0.95f, -0.35f);
            result.Path.Add(pos);

            // Capped at 600 steps, which is 10 simulated seconds.
            for (int step = 0; step < 600; step++)
            {
                vel.y -= 0.019166667f;
                pos += vel * Step;

                // Side walls hold the ball inside 0.025..0.975 and bounce it with 15 % speed loss.
                if (pos.x < 0.025f) { pos.x = 0.025f; vel.x = Mathf.Abs(vel.x) * 0.85f; }
                if (pos.x > 0.975f) { pos.x = 0.975f; vel.x = -Mathf.Abs(vel.x) * 0.85f; }

                foreach (Vector2 peg in Pegs)
                {
                    Vector2 d = pos - peg;
                    // A hit means the ball is within 0.055 of a peg. The ball is pushed out to
                    // 0.056, and an exact centre hit uses a fixed normal instead.
                    if (d.sqrMagnitude >= 0.003025f) continue;
                    Vector2 n = d.sqrMagnitude < 1e-6f ? new Vector2(0.4f, 1f).normalized : d.normalized;
                    pos = peg + n * 0.056f;
                    // The ball reflects only when moving into the peg, keeping 78 % of its speed.
                    if (Vector2.Dot(vel, n) < 0) vel = Vector2.Reflect(vel, n) * 0.78f;
                    // A ball sitting on top of a peg with almost no sideways speed is pushed
                    // toward the aimed side, to the right for aim 0, so it cannot stall there.
                    if (n.y > 0.8f && Mathf.Abs(vel.x) < 0.06f) vel.x = aim < 0 ? -0.18f : 0.18f;
                }
                if (pos.y > 0.98f) { pos.y = 0.98f; vel.y = -Mathf.Abs(vel.y); }
                result.Path.Add(pos);
                // The shot ends once the ball reaches the bottom edge.
                if (pos.y <= 0.035f) break;
            }
            // Five equal-width bins. Example: x 0.5 falls in bin 2, the centre; the clamp keeps x
            // at 1.0 in bin 4.
            result.Bin = Mathf.Clamp((int)(pos.x * 5f), 0, 4);
            result.Candy = Candy[result.Bin];
            result.Coins = Coins[result.Bin];
            return result;
        }
    }
}
