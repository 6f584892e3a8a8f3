/*
 * Defines the serializable data tree for tunable game content, from economy and pinball numbers to
 * pets, enemies, stages, challenges and side modes, plus helpers that read it. Valid enforces
 * array sizes, id-equals-index layouts and many exact values, and Stage, SkillDescription, Damage
 * and Growth index arrays without checks, relying on those layouts. Optional sections (camp,
 * daily, shop, mail, rewards, challenges, friends, fishing, treasure) are skipped when absent but
 * must match exactly when present. battleRules chooses between one fixed lane and configured
 * tower-defense lanes, which changes both Lanes and SkillDescription.
 */
using System;
using UnityEngine;

namespace HotUpdate.Gameplay
{
    /// <summary>
    /// Of these fields, Valid checks only levelCap (must be 20) and recoverySeconds (must be
    /// positive); levelGrowth and evolveGrowth feed Growth.
    /// </summary>
    [Serializable] public sealed class EconomyConfig
    {
        public int initialBalls, ballCap, recoverySeconds, ticketEvery, duplicateShards, levelCap, trainCost, evolveLevel,
            evolveShards, evolveCoins, goalBalls;
        public float levelGrowth, evolveGrowth;
    }
    [Serializable] public sealed class PinballConfig
    {
        /// <summary>
        /// candy and coins must each hold exactly five entries for Valid to accept the config.
        /// </summary>
        public int maxAim, aimStep; public int[] candy, coins;
        public float gravity, wallBounce, pegBounce, pegRadius, pegSeparation, bumperSpeed;
    }
    /// <summary>
    /// cycle holds five element ids forming a ring: Damage treats each entry as beating the next
    /// one, and the last entry wraps round to the first.
    /// </summary>
    [Serializable] public sealed class ElementConfig { public int[] cycle; public float advantage, disadvantage; }
    [Serializable] public sealed class CaptureConfig
    {
        public string name;
        public int tutorialPet, duplicateLimit;
        /// <summary>
        /// One weight per pet, each 1..1000, required whenever the roster has five or more pets.
        /// </summary>
        public int[] weights;
    }
    [Serializable] public sealed class DecorationConfig
    {
        public int id; public int coins;
        public string name, description;
    }
    [Serializable] public sealed class CampConfig
    {
        public int restUnlockStage, buildUnlockStage, slots;
        public DecorationConfig[] decorations;
    }
    [Serializable] public sealed class DailyTaskConfig
    {
        public int id, target;
        public string title;
        public StageReward reward;
    }
    [Serializable] public sealed class DailyConfig
    {
        public int utcOffsetSeconds;
        public DailyTaskConfig[] tasks;
        public StageReward[] signin;
    }
    [Serializable] public sealed class GoodsConfig
    {
        public int id, coins, dailyLimit, unlockStage;
        public string name, description;
        public StageReward reward;
    }
    [Serializable] public sealed class ShopConfig { public GoodsConfig[] goods; }
    [Serializable] public sealed class InitialMailConfig
    {
        public string mailId, title, body;
        public StageReward reward;
    }
    [Serializable] public sealed class MailConfig
    {
        public int lifetimeSeconds;
        public InitialMailConfig[] initial;
    }
    [Serializable] public sealed class AbilityConfig
    {
        public string name, kind, target;
        public float range, cooldown, duration, t2Duration, t1, t2, bossControlScale;
        public int radius, t2Radius, targets, t2Targets;
        /// <summary>
        /// Tier 2 selects the t2 variant of each stat; any other tier, including 0 or 3, falls back
        /// to the tier-1 field.
        /// </summary>
        public float Value(int tier) { return tier == 2 ? t2 : t1; }
        public float Duration(int tier) { return tier == 2 ? t2Duration : duration; }
        public int Radius(int tier) { return tier == 2 ? t2Radius : radius; }
        public int Targets(int tier) { return tier == 2 ? t2Targets : targets; }
    }
    [Serializable] public sealed class PetConfig
    {
        public int id, element;
        public string name, role, skill;
        public float hp, attack, range, cooldown, heal, healCooldown;
        public AbilityConfig ability;
    }
    [Serializable] public sealed class EnemyConfig
    {
        public int id, leak;
        public string name;
        public bool boss;
        public float hp, hpStep, attack, speed, defense, cooldown;
    }
    [Serializable] public sealed class StageReward { public int coins, candy, balls, tickets; }
    /// <summary>
    /// shardsPet defaults to -1 so that a reward without shards passes ValidChestReward, which
    /// demands -1 when shards is 0.
    /// </summary>
    [Serializable] public sealed class ChestReward { public int coins, candy, balls, tickets, shards, shardsPet = -1; }
    [Serializable] public sealed class ChestChoice
    {
        public string name;
        public ChestReward reward;
    }
    [Serializable] public sealed class ChestConfig
    {
        public int id;
        public string name, kind, description;
        public ChestReward contents;
        public ChestChoice[] choices;
        /// <summary>
        /// Only the exact string choice counts here; Valid also accepts fixed and rejects any other
        /// kind.
        /// </summary>
        public bool IsChoice { get { return kind == "choice"; } }
    }
    [Serializable] public sealed class ChestDropConfig
    {
        public int stageId, chest;
    }
    [Serializable] public sealed class RewardsConfig
    {
        public int dailyChest;
        public ChestConfig[] chests;
        public ChestDropConfig[] stageDrops;
    }
    [Serializable] public sealed class StageConfig
    {
        public int id, recommendedLevel, element, durability;
        public string code, name, hint, chapter;
        public bool elementsEnabled;
        public float hpScale, attackScale, waveGap, spawnGap, timeout;
        public int[] enemyIds;
        public int lanes;
        public int[] enemyLanes;
        public StageReward reward;
    }
    [Serializable] public sealed class FriendConfig
    {
        public int limit, requestLimit, blockLimit, sendLimit, receiveLimit;
        public StageReward gift;
    }
    [Serializable] public sealed class FishTier
    {
        public int minScore;
        public StageReward reward;
    }
    [Serializable] public sealed class FishConfig
    {
        public int unlockStage, ballCost, dailyLimit, duration, grace, fishCount, windowMs;
        public FishTier[] tiers;
    }
    [Serializable] public sealed class TreasureBand
    {
        public int minClears;
        public StageReward reward;
    }
    [Serializable] public sealed class TreasureConfig
    {
        public int unlockStage, dailyLimit;
        public string[] events;
        public TreasureBand[] bands;
    }
    [Serializable] public sealed class ChallengeConfig
    {
        public int id, allyElement, element, durability, recommendedLevel;
        public int shardsPet, shards, lanes;
        public string code, name, hint, badge, obtain, chapter;
        public bool elementsEnabled;
        public float hpScale, attackScale, waveGap, spawnGap, timeout;
        public int[] enemyIds;
        public int[] enemyLanes;
        public StageReward reward;
        /// <summary>
        /// Copies the challenge's fields into a stage, and a missing chapter gets a default label.
        /// The enemy id array, lane array and reward object are shared, not cloned, so changing
        /// them through the stage also changes the challenge.
        /// </summary>
        public StageConfig ToStage()
        {
            return new StageConfig
            {
                id = id, recommendedLevel = recommendedLevel, element = element, durability = durability,
                code = code, name = name, hint = hint,
                chapter = string.IsNullOrEmpty(chapter) ? "属性挑战" : chapter,
                elementsEnabled = elementsEnabled, hpScale = hpScale, attackScale = attackScale,
                waveGap = waveGap, spawnGap = spawnGap, timeout = timeout, enemyIds = enemyIds,
                lanes = lanes, enemyLanes = enemyLanes, reward = reward
            };
        }
    }

    [Serializable] public sealed class PrototypeConfig
    {
        public int schema, battleRules;
        public string version, chapter;
        public EconomyConfig economy;
        public PinballConfig pinball;
        public ElementConfig elements;
        public CaptureConfig capture;
        public CampConfig camp;
        public DailyConfig daily;
        public ShopConfig shop;
        public MailConfig mail;
        public RewardsConfig rewards;
        public PetConfig[] pets;
        public EnemyConfig[] enemies;
        public StageConfig[] stages;
        public ChallengeConfig[] challenges;
        public FriendConfig friends;
        public FishConfig fishing;
        public TreasureConfig treasure;

        /// <summary>
        /// Stage ids are 1-based, so id 1 reads stages[0]. Valid guarantees stages[i].id == i + 1,
        /// and an id outside 1..stages.Length throws.
        /// </summary>
        public StageConfig Stage(int id) { return stages[id - 1]; }
        // 同屏阵地数量；固定战场仍为1路，协议2用配置化路线
        public int Lanes(int stageId)
        {
            return battleRules == BattleRules.TowerDefense ? Stage(stageId).lanes : 1;
        }
        /// <summary>
        /// Indexes pets by position, which Valid ties to pet id. Without tower-defense rules this
        /// returns the pet's plain skill text instead of building a description from the ability.
        /// </summary>
        public string SkillDescription(int pet, int tier)
        {
            if (battleRules != BattleRules.TowerDefense) return pets[pet].skill;
            AbilityConfig a = pets[pet].ability;
            float value = a.Value(tier);
            // burst and chain share the final branch, which shows the target count and the attack
            // multiplier. For slow, value is the remaining speed factor, so 0.7 is shown as a 30%
            // slowdown.
            string effect = a.kind == "shield" ? "自身护盾 " + value + "，持续" + a.Duration(tier) + "秒（刷新不叠加）"
                          : a.kind == "heal" ? "治疗" + (a.Radius(tier) > 0 ? "本路或相邻路线" : "本路") + "最虚弱伙伴 " + value
                          : a.kind == "slow" ? "本路敌人减速" + Mathf.RoundToInt((1f - value) * 100f) + "% · " + a.Duration(tier) + "秒，首领效果×" + a.bossControlScale
                          : "本路" + a.Targets(tier) + "个目标，攻击×" + value;
            return "T" + tier + " " + a.name + " · " + a.cooldown + "秒冷却\n" + effect;
        }
        /// <summary>
        /// Ids outside 0..5 are clamped, so -1 reads as the first name and 9 as the last instead of
        /// throwing.
        /// </summary>
        public static string ElementName(int id) { return new[] { "中性", "火", "草", "岩", "电", "水" }[Mathf.Clamp(id, 0, 5)]; }

        public static bool Valid(PrototypeConfig c)
        {
            // The core sections are mandatory: schema 1, a version, economy, pinball and elements,
            // then 3, 5 or 10 pets, exactly 5 enemies and 5 or 20 stages.
            if (c == null || c.schema != 1 || string.IsNullOrEmpty(c.version) || c.economy == null ||
                c.pinball == null || c.elements == null || c.pets == null ||
                (c.pets.Length != 3 && c.pets.Length != 5 && c.pets.Length != 10) ||
                c.enemies == null || c.enemies.Length != 5 || c.stages == null || (c.stages.Length != 5 && c.stages.Length != 20)) return false;
            // Capture settings are required only for the larger rosters, so with three pets
            // capture may be absent. The tutorial pet must be index 2.
            if (c.pets.Length >= 5)
            {
                if (c.capture == null || c.capture.weights == null || c.capture.weights.Length != c.pets.Length ||
                    c.capture.duplicateLimit < 1 || c.capture.tutorialPet != 2) return false;
                foreach (int w in c.capture.weights) if (w < 1 || w > 1000) return false;
            }
            // Camp is optional, but when present it needs exactly three slots and three
            // decorations with ids 0..2 in order and positive prices.
            if (c.camp != null)
            {
                if (c.camp.slots != 3 || c.camp.decorations == null || c.camp.decorations.Length != 3 ||
                    c.camp.restUnlockStage != 3 || c.camp.buildUnlockStage != 5) return false;
                for (int i = 0; i < 3; i++)
                {
                    DecorationConfig d = c.camp.decorations[i];
                    if (d == null || d.id != i || d.coins <= 0) return false;
                }
            }
            if (c.daily != null)
            {
                if (c.daily.utcOffsetSeconds != 28800 || c.daily.tasks == null || c.daily.tasks.Length != 3 || c.daily.signin == null || c.daily.signin.Length != 7) return false;
                for (int i = 0; i < 3; i++)
                {
                    DailyTaskConfig task = c.daily.tasks[i];
                    // Task ids must match their index. Task 0 needs a target of 3 and the other
                    // two need a target of 1.
                    if (task == null || task.id != i || task.target != (i == 0 ? 3 : 1) || !ValidReward(task.reward)) return false;
                }
                foreach (StageReward reward in c.daily.signin) if (!ValidReward(reward)) return false;
            }
            if (c.shop != null)
            {
                if (c.shop.goods == null || c.shop.goods.Length != 3) return false;
                for (int i = 0; i < 3; i++)
                {
                    GoodsConfig g = c.shop.goods[i];
                    if (g == null || g.id != i || g.coins < 0 || g.coins > 100000 || g.dailyLimit < 1 || g.dailyLimit > 100 ||
                        g.unlockStage < 0 || g.unlockStage > 5 || !ValidReward(g.reward) || g.reward.tickets < 0 || g.reward.tickets > 10000) return false;
                }
            }
            if (c.economy.levelCap != 20 || c.economy.recoverySeconds <= 0 || c.pinball.candy == null ||
                c.pinball.coins == null || c.pinball.candy.Length != 5 || c.pinball.coins.Length != 5 || c.elements.cycle == null || c.elements.cycle.Length != 5) return false;
            if (c.mail != null)
            {
                // Mail with lifetime 0 and no initial list is skipped. Otherwise it needs a
                // lifetime from one second to one year (31536000 s) and an initial list of at most
                // 100 entries.
                if (c.mail.lifetimeSeconds != 0 || c.mail.initial != null)
                {
                    if (c.mail.lifetimeSeconds < 1 || c.mail.lifetimeSeconds > 31536000 ||
                        c.mail.initial == null || c.mail.initial.Length > 100) return false;
                    System.Collections.Generic.HashSet<string> ids = new System.Collections.Generic.HashSet<string>();
                    // The HashSet rejects duplicate mail ids, because Add returns false on the
                    // second occurrence. Ids must also be non-empty and at most 64 characters
                    // long.
                    foreach (InitialMailConfig m in c.mail.initial)
                        if (m == null || string.IsNullOrEmpty(m.mailId) || m.mailId.Length > 64 || !ids.Add(m.mailId) ||
                            string.IsNullOrEmpty(m.title) || string.IsNullOrEmpty(m.body) || !ValidReward(m.reward) ||
                            m.reward.tickets < 0 || m.reward.tickets > 10000) return false;
                }
            }
            // Rewards are checked only if chests or stageDrops is set. A null stageDrops then
            // counts as an empty list, so chests alone are enough.
            if (c.rewards != null && (c.rewards.chests != null || c.rewards.stageDrops != null))
            {
                if (c.rewards.chests == null || c.rewards.chests.Length != 3 || c.rewards.dailyChest < 0 || c.rewards.dailyChest >= 3) return false;
                System.Collections.Generic.HashSet<int> dropped = new System.Collections.Generic.HashSet<int>();
                foreach (ChestDropConfig d in c.rewards.stageDrops ?? new ChestDropConfig[0])
                    if (d == null || d.stageId < 1 || d.stageId > c.stages.Length || d.chest < 0 || d.chest >= 3 || !dropped.Add(d.stageId)) return false;
                for (int i = 0; i < 3; i++)
                {
                    ChestConfig chest = c.rewards.chests[i];
                    if (chest == null || chest.id != i || string.IsNullOrEmpty(chest.name) || !ValidChestReward(chest.contents, c.pets.Length)) return false;
                    if (chest.kind == "fixed")
                    {
                        if (chest.choices != null && chest.choices.Length > 0) return false;
                    }
                    else if (chest.kind == "choice")
                    {
                        // A choice chest needs at least two choices and no more than one per pet.
                        // A fixed chest must carry no choices, and any other kind fails.
                        if (chest.choices == null || chest.choices.Length < 2 || chest.choices.Length > c.pets.Length) return false;
                        foreach (ChestChoice choice in chest.choices)
                            if (choice == null || string.IsNullOrEmpty(choice.name) || !ValidChestReward(choice.reward, c.pets.Length)) return false;
                    }
                    else return false;
                }
            }
            // Pets and enemies must sit at the index equal to their id, which lets other code
            // index them directly by id.
            for (int i = 0; i < c.pets.Length; i++) if (c.pets[i] == null || c.pets[i].id != i || c.pets[i].hp <= 0 || c.pets[i].cooldown <= 0) return false;
            for (int i = 0; i < c.enemies.Length; i++) if (c.enemies[i] == null || c.enemies[i].id != i || c.enemies[i].hp <= 0 || c.enemies[i].speed <= 0) return false;
            // These null checks run before the tower-defense and challenge blocks, which
            // dereference stages and pets without checking them again.
            for (int i = 0; i < c.stages.Length; i++)
            {
                StageConfig s = c.stages[i];
                // Each stage must list exactly PrototypeBattle.TotalEnemies enemy ids, and every
                // one of them must be a valid enemy index.
                if (s == null || s.id != i + 1 || s.enemyIds == null || s.enemyIds.Length != PrototypeBattle.TotalEnemies || s.reward == null || s.hpScale <= 0 || s.timeout <= 0 || string.IsNullOrEmpty(s.chapter)) return false;
                foreach (int id in s.enemyIds) if (id < 0 || id >= c.enemies.Length) return false;
            }
            // 旧补丁缺协议规则时按1路；协议2要求1~3路和合法行路线
            if (c.battleRules != 0 && c.battleRules != BattleRules.TowerDefense) return false;
            // Under tower-defense rules each stage has 1..3 lanes and assigns every enemy a lane
            // row below its lane count; with 2 lanes, for example, rows must be 0 or 1.
            if (c.battleRules == BattleRules.TowerDefense)
            {
                foreach (StageConfig s in c.stages)
                {
                    if (s.lanes < 1 || s.lanes > 3 || s.enemyLanes == null || s.enemyLanes.Length != PrototypeBattle.TotalEnemies) return false;
                    foreach (int row in s.enemyLanes) if (row < 0 || row >= s.lanes) return false;
                }
                foreach (PetConfig p in c.pets)
                {
                    AbilityConfig a = p.ability;
                    // Ability numbers are bounded: cooldown 0.05..120 s, range 0..12, tier values
                    // above 0 up to 10000, durations 0..30 s, radius 0..2 and 1..3 targets.
                    if (a == null || string.IsNullOrEmpty(a.name) || a.cooldown < .05f || a.cooldown > 120f ||
                        a.range < 0f || a.range > 12f || a.t1 <= 0f || a.t1 > 10000f || a.t2 <= 0f || a.t2 > 10000f ||
                        a.duration < 0f || a.duration > 30f || a.t2Duration < 0f || a.t2Duration > 30f ||
                        a.radius < 0 || a.radius > 2 || a.t2Radius < 0 || a.t2Radius > 2 ||
                        a.targets < 1 || a.targets > 3 || a.t2Targets < 1 || a.t2Targets > 3) return false;
                    if (a.kind != "shield" && a.kind != "heal" && a.kind != "burst" && a.kind != "chain" && a.kind != "slow") return false;
                    // The target string must match the kind: shield targets self, heal targets
                    // ally, and the three attacking kinds target enemy.
                    if (a.target != (a.kind == "shield" ? "self" : a.kind == "heal" ? "ally" : "enemy")) return false;
                    // Slow tier values are capped at 1 because SkillDescription shows 1 - value as
                    // the slowdown percent. bossControlScale must also lie in 0..1.
                    if (a.kind == "slow" && (a.t1 > 1f || a.t2 > 1f)) return false;
                    if (a.kind == "slow" && (a.bossControlScale < 0f || a.bossControlScale > 1f)) return false;
                }
            }
            if (c.challenges != null && c.challenges.Length > 0)
            {
                // An empty challenge array counts as none. Otherwise it needs exactly five
                // challenges with ids 1..5, one lane, every enemy in row 0, and distinct ally and
                // enemy elements within 1..5.
                if (c.challenges.Length != 5) return false;
                for (int i = 0; i < 5; i++)
                {
                    ChallengeConfig ch = c.challenges[i];
                    if (ch == null || ch.id != i + 1 || ch.lanes != 1 ||
                        ch.allyElement < 1 || ch.allyElement > 5 || ch.element < 1 || ch.element > 5 || ch.allyElement == ch.element) return false;
                    if (ch.enemyIds == null || ch.enemyIds.Length != PrototypeBattle.TotalEnemies || ch.enemyLanes == null || ch.enemyLanes.Length != PrototypeBattle.TotalEnemies ||
                        ch.hpScale <= 0 || ch.timeout <= 0 || ch.durability < 1) return false;
                    // Challenge shards must go to a pet whose element equals the challenge's ally
                    // element. The shard pet index is bounds-checked first because it is then used
                    // to read that pet.
                    if (ch.shards < 1 || ch.shards > 100 || ch.shardsPet < 0 || ch.shardsPet >= c.pets.Length ||
                        c.pets[ch.shardsPet].element != ch.allyElement) return false;
                    if (string.IsNullOrEmpty(ch.badge) || string.IsNullOrEmpty(ch.obtain) || string.IsNullOrEmpty(ch.code)) return false;
                    foreach (int id in ch.enemyIds) if (id < 0 || id >= c.enemies.Length) return false;
                    foreach (int row in ch.enemyLanes) if (row != 0) return false;
                }
            }
            // The friend, fishing and treasure sections are optional, but when present only one
            // exact set of numbers is accepted.
            if (c.friends != null)
            {
                FriendConfig f = c.friends;
                if (f.limit != 20 || f.requestLimit != 20 || f.blockLimit != 20 || f.sendLimit != 5 || f.receiveLimit != 5) return false;
                if (f.gift == null || f.gift.coins != 20 || f.gift.candy != 0 || f.gift.balls != 0 || f.gift.tickets != 0) return false;
            }
            if (c.fishing != null)
            {
                FishConfig f = c.fishing;
                if (f.unlockStage != 1 || f.ballCost != 1 || f.dailyLimit != 5 || f.duration != 20 || f.grace != 3 ||
                    f.fishCount != 8 || f.windowMs != 900 || f.tiers == null || f.tiers.Length != 3) return false;
                // Fishing tiers must be ordered by minScore 3, 5 and 8, with rewards of 10, 20 and
                // 30 coins. Only the top tier gives candy (5), and no tier gives balls or tickets.
                if (f.tiers[0] == null || f.tiers[1] == null || f.tiers[2] == null ||
                    f.tiers[0].minScore != 3 || f.tiers[1].minScore != 5 || f.tiers[2].minScore != 8) return false;
                if (f.tiers[0].reward == null || f.tiers[0].reward.coins != 10 || f.tiers[0].reward.candy != 0) return false;
                if (f.tiers[1].reward == null || f.tiers[1].reward.coins != 20 || f.tiers[1].reward.candy != 0) return false;
                if (f.tiers[2].reward == null || f.tiers[2].reward.coins != 30 || f.tiers[2].reward.candy != 5) return false;
                for (int i = 0; i < 3; i++)
                {
                    if (f.tiers[i].reward.balls != 0 || f.tiers[i].reward.tickets != 0) return false;
                }
            }
            if (c.treasure != null)
            {
                TreasureConfig t = c.treasure;
                if (t.unlockStage != 1 || t.dailyLimit != 3 || t.events == null || t.events.Length != 3 ||
                    t.bands == null || t.bands.Length != 3) return false;
                foreach (string e in t.events) if (string.IsNullOrEmpty(e)) return false;
                // Treasure bands follow the same reward pattern as the fishing tiers, keyed by 1,
                // 4 and 10 clears.
                if (t.bands[0] == null || t.bands[1] == null || t.bands[2] == null ||
                    t.bands[0].minClears != 1 || t.bands[1].minClears != 4 || t.bands[2].minClears != 10) return false;
                if (t.bands[0].reward == null || t.bands[0].reward.coins != 10 || t.bands[0].reward.candy != 0) return false;
                if (t.bands[1].reward == null || t.bands[1].reward.coins != 20 || t.bands[1].reward.candy != 0) return false;
                if (t.bands[2].reward == null || t.bands[2].reward.coins != 30 || t.bands[2].reward.candy != 5) return false;
                for (int i = 0; i < 3; i++)
                {
                    if (t.bands[i].reward.balls != 0 || t.bands[i].reward.tickets != 0) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Multiplies a linear level bonus by an evolution bonus when the pet's stage is 2. With
        /// levelGrowth 0.1, level 5 gives 1.4, and with evolveGrowth 1.5 an evolved pet gets 2.1.
        /// An unevolved pet at level 1 gets 1.
        /// </summary>
        public float Growth(PrototypeSave save, int pet) { return (1f + economy.levelGrowth * (save.level - 1)) * (save.stages[pet] == 2 ? economy.evolveGrowth : 1f); }
        /// <summary>
        /// Bounds coins, candy and balls to 0..10000 but leaves tickets unchecked, so shop goods
        /// and initial mail bound tickets themselves.
        /// </summary>
        private static bool ValidReward(StageReward r) { return r != null && r.coins >= 0 && r.coins <= 10000 && r.candy >= 0 && r.candy <= 10000 && r.balls >= 0 && r.balls <= 10000; }
        /// <summary>
        /// Shards and their target pet go together: with no shards, shardsPet must stay -1, and
        /// with shards it must be one of the configured pets.
        /// </summary>
        private static bool ValidChestReward(ChestReward r, int pets)
        {
            return r != null && r.coins >= 0 && r.coins <= 10000 && r.candy >= 0 && r.candy <= 10000 &&
                   r.balls >= 0 && r.balls <= 10000 && r.tickets >= 0 && r.tickets <= 10000 &&
                   r.shards >= 0 && r.shards <= 10000 && (r.shards == 0 ? r.shardsPet == -1 : r.shardsPet >= 0 && r.shardsPet < pets);
        }
        public float Damage(float attack, int source, int target, float defense)
        {
            // The multiplier m stays 1 if either side is neutral (element 0). Otherwise the loop
            // scans the ring: with cycle [1,2,3,4,5], source 1 against target 2 gets advantage,
            // source 2 against target 1 gets disadvantage, and unrelated pairs keep 1. The modulo
            // wraps the last entry to the first.
            float m = 1f; if (source != 0 && target != 0) for (int i = 0; i < elements.cycle.Length; i++)
            {
                int next = elements.cycle[(i + 1) % elements.cycle.Length];
                if (elements.cycle[i] == source && next == target) m = elements.advantage;
                if (elements.cycle[i] == target && next == source) m = elements.disadvantage;
            }
            // Defense is subtracted after the multiplier, and the result is floored with a minimum
            // of 1. Attack 10 with advantage 1.5 and defense 3 gives 12, while defense 20 still
            // gives 1.
            return Mathf.Max(1f, Mathf.Floor(attack * m - defense));
        }
    }
}
