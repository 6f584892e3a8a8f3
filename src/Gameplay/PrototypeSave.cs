/*
 * Holds a player's save data and the mails inside it as plain serializable fields with starting
 * defaults. Mail claimability is worked out from its flags, its expiry time and its reward. The
 * save derives its highest playable stage from its clearedStages array. BattleSnapshot builds a
 * fresh save around given stage, level and formation values, choosing a schema number from the
 * stage count and filling in only the fields that schema calls for.
 */
using System;

namespace HotUpdate.Gameplay
{
    [Serializable]
    public sealed class PrototypeMail
    {
        public string mailId, title, body;
        public long sentAt, expiresAt;
        public bool read, claimed, expired;
        public StageReward reward;
        /// <summary>
        /// True only when a reward exists and at least one of its four amounts is positive, so a
        /// reward of all zeros counts as no attachment.
        /// </summary>
        public bool HasAttachment => reward != null && (reward.coins > 0 || reward.candy > 0 || reward.balls > 0 || reward.tickets > 0);
        /// <summary>
        /// The time check is strict, so a mail whose expiresAt equals now can no longer be claimed.
        /// </summary>
        public bool CanClaim(long now) => !claimed && !expired && now < expiresAt && HasAttachment;
    }

    [Serializable]
    public sealed class PrototypeSave
    {
        public int schema = 1;
        public int revision;
        public int coins, candy, tickets, shots;
        public int balls = 20;
        public bool cleared, goalClaimed;
        public string pendingShot, lastShot, pendingBattle, lastBattle;
        public int pendingAim, lastCandy, lastCoins;
        public long ballRecoveryUnix;
        public bool captureTutorialDone;
        public int captureCount, duplicateStreak;
        public int level = 1;
        public int[] stages = { 1, 1, 0 };
        public int[] shards = new int[3];
        public int[] formation = { 0, 1, -1, -1, -1, -1 };
        public int[] campLayout;
        public int[] decorations;
        public int restPet;
        public int campInteractions;
        public int dailyDay, signinDays;
        public int[] dailyProgress, dailyClaimed, signinClaimed;
        public int[] shopBought;   // 三档商店购买次数
        public PrototypeMail[] mails;   // v7 邮件
        public int[] chests;            // v8 三种宝箱数量
        public int chestDailyClaimed;   // 今日是否已领宝箱
        public int[] challengeBadges;   // v10 5 项挑战徽章达成
        public int[] challengeBestMs;   // 各挑战最佳用时（毫秒）
        public int storyRankAt;         // v11 通关时的排名
        public int[] challengeRankAt;   // 各挑战完成时的排名
        public int[] friendIds, friendIn, friendOut, friendBlocked, giftSent, giftFrom; // v12 好友 / 申请 / 屏蔽 / 赠礼
        public int fishPlayed, fishBest;        // v13 钓鱼小游戏：次数与最佳成绩
        public string pendingFish;
        public int treasurePlayed;              // v14 寻宝小游戏（最多 3 次）
        public int[] treasureSeen;              // 已开过的宝藏索引

        public int UnlockedStage
        {
            get
            {
                // Starts at stage 1 and steps forward while the stage before it is marked 1. For
                // example, {1,1,0,0,0} gives 3. The result never exceeds the array length, so five
                // cleared stages still return 5.
                int unlocked = 1;
                while (unlocked < clearedStages.Length && clearedStages[unlocked - 1] == 1) unlocked++;
                return unlocked;
            }
        }

        public static PrototypeSave BattleSnapshot(int level, int[] stages, int[] formation)
        {
            // Only 9, 3 or 1 can result, so the checks for schema 4 through 8 below pass only when
            // schema is 9.
            int schema = stages.Length >= 10 ? 9 : stages.Length == 5 ? 3 : 1;
            // The caller's stages and formation arrays are stored as the same references, not
            // copies.
            PrototypeSave save = new PrototypeSave { schema = schema, level = level, stages = stages, shards = new int[stages.Length], formation = formation };
            if (schema >= 9) save.clearedStages = new int[20];
            if (schema >= 4)
            {
                save.campLayout = new[] { -1, -1, -1 };
                save.decorations = new int[3];
                // Index of the first stage entry above zero, or 0 when there is none, because
                // FindIndex returns -1 in that case.
                save.restPet = Math.Max(0, Array.FindIndex(stages, t => t > 0));
            }
            if (schema >= 5) { save.dailyDay = 1; save.signinDays = 1; save.dailyProgress = new int[3]; save.dailyClaimed = new int[3]; save.signinClaimed = new int[7]; }
            if (schema >= 6) save.shopBought = new int[3];
            if (schema >= 7) save.mails = new PrototypeMail[0];
            if (schema >= 8) save.chests = new int[3];
            return save;
        }

        /// <summary>
        /// Used when no snapshot replaces it. This length caps UnlockedStage at 5.
        /// </summary>
        public int[] clearedStages = new int[5];
        public int selectedStage = 1;
    }
}
