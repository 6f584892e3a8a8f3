/*
 * Tests for the offline prototype game, which keeps its save in PlayerPrefs across two slots and
 * runs on a test-controlled clock. Each test builds a `PrototypeGame` over a `PrototypeLocalStore`
 * and reads the `_now` field as its clock. Reopening a game or reading the store shows what was
 * persisted. Scenarios are either grown from a fresh save or seeded by writing a crafted
 * `PrototypeSave` under a new profile. The last test damages the newest slot and checks that
 * loading falls back to the other slot and writes it again.
 */
using System;
using System.IO;
using HotUpdate.Gameplay;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// Every test shares the engine's static scene and PlayerPrefs, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HotUpdate.Tests
{
    /// <summary>J29: the offline prototype game over its two-slot checksummed local save.</summary>
    public sealed class OfflineRulesTests : IDisposable
    {
        private readonly string _prefs = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".json");
        private string _profile = "p";
        /// <summary>
        /// The clock the game reads; tests move it forward by hand. The lambda in `Open` reads the
        /// field, so a game that is already open also sees each change.
        /// </summary>
        private long _now = 100000;

        public OfflineRulesTests() { Environment.SetEnvironmentVariable("STANDIN_PLAYERPREFS", _prefs); }

        public void Dispose() { File.Delete(_prefs); }

        /// <summary>
        /// The base key that the test expects the store's two slots to use. It is followed by ".0"
        /// or ".1".
        /// </summary>
        private string Key => "AIGame.G0.v1." + _profile;

        /// <summary>
        /// Each call builds a new game from whatever the store holds now, much as a new session
        /// would.
        /// </summary>
        private PrototypeGame Open() { return new PrototypeGame(new PrototypeLocalStore(_profile), () => _now); }

        /// <summary>A new profile whose store holds the save an earlier session left.</summary>
        private PrototypeGame Seed(Action<PrototypeSave> change)
        {
            // A profile not used before starts with empty slots, so the written save is the only
            // one the store can load.
            _profile = Guid.NewGuid().ToString("N");
            var save = new PrototypeSave { revision = 4, ballRecoveryUnix = _now };
            change(save);
            new PrototypeLocalStore(_profile).Write(save);
            return Open();
        }

        [Fact]
        public void FreshSaveIsStampedOnceAndShotsPayTheDeterministicPinball()
        {
            var game = Open();
            // A fresh save starts at revision 1 with 20 balls and is stamped with the current
            // time.
            Assert.Equal((1, 20, 100000L), (game.State.revision, game.State.balls, game.State.ballRecoveryUnix));
            _now += 50;
            game = Open();
            // Reopening 50 s later neither rewrites nor restamps the save.
            Assert.Equal((1, 100000L), (game.State.revision, game.State.ballRecoveryUnix));

            Assert.False(game.BeginShot("s1", 36, out var reason));
            Assert.Equal("发射方向无效。", reason);
            Assert.True(game.BeginShot("s1", 12, out _));
            Assert.False(game.BeginShot("s2", 0, out reason));
            Assert.Equal("上一枚弹珠尚未结算。", reason);
            Assert.False(game.CompleteShot("s2"));
            Assert.True(game.CompleteShot("s1"));
            var pin = PrototypePinball.Simulate(12);
            var saved = Open().State;
            // A shot costs one ball, pays the deterministic rewards for direction 12, grants the
            // first ticket and clears the pending shot, all before any reopen.
            Assert.Equal((19, pin.Coins, pin.Candy, 1, 1, "s1", ""),
                (saved.balls, saved.coins, saved.candy, saved.shots, saved.tickets, saved.lastShot, saved.pendingShot ?? ""));
            // A completed shot id cannot be begun again.
            Assert.False(game.BeginShot("s1", 0, out reason));
            Assert.Equal("这次发射已经完成。", reason);

            // Tickets come on shot 1, then every tenth shot.
            for (int i = 2; i <= 10; i++)
            {
                Assert.Equal(1, game.State.tickets);
                Assert.True(game.BeginShot("s" + i, 0, out _));
                Assert.True(game.CompleteShot("s" + i));
            }
            Assert.Equal((10, 2), (game.State.shots, game.State.tickets));
        }

        [Fact]
        public void BallsRecoverOneEveryTenMinutesUpToThirty()
        {
            // The example from the comments: 25 balls and 1,900 s give 3 balls, 100 s carry over.
            var game = Seed(s => { s.balls = 25; s.ballRecoveryUnix = _now - 1900; });
            Assert.True(game.RefreshBalls());
            // 1,900 s is three full 600 s periods, so 25 becomes 28. The stamp moves forward 1,800
            // s, leaving 100 s counted toward the next ball.
            Assert.Equal((28, _now - 100), (game.State.balls, game.State.ballRecoveryUnix));
            _now += 499;
            // 100 + 499 = 599 s, one second short of a ball.
            Assert.False(game.RefreshBalls());
            _now += 1;
            Assert.True(game.RefreshBalls());
            Assert.Equal(29, game.State.balls);
            _now += 5000;
            Assert.True(game.RefreshBalls());
            // 5,000 s would earn 8 balls, but the count stops at 30. With a full stack the stamp
            // becomes the current time.
            Assert.Equal((30, _now), (game.State.balls, game.State.ballRecoveryUnix));
            Assert.False(game.RefreshBalls());
            // Leaving a full stack restarts the clock: time spent at 30 earns nothing.
            _now += 5000;
            Assert.True(game.BeginShot("a", 0, out _));
            // The shot drops the stack to 29 and restarts the clock from now.
            Assert.Equal((29, _now), (game.State.balls, game.State.ballRecoveryUnix));

            game = Seed(s => { s.balls = 0; s.ballRecoveryUnix = _now - 599; });
            Assert.False(game.BeginShot("b", 0, out var reason));
            Assert.StartsWith("弹珠不足", reason);
            _now += 1;
            // The 600th second recovers one ball, and this shot spends it at once.
            Assert.True(game.BeginShot("b", 0, out _));
            Assert.Equal(0, game.State.balls);
        }

        [Fact]
        public void CaptureTrainEvolveAndDeployFollowTheirCosts()
        {
            var game = Open();
            // A capture with no tickets returns -1.
            Assert.Equal(-1, game.Capture(out var reason));
            Assert.StartsWith("捕捉券不足", reason);
            Assert.False(game.Deploy(2, 0, out _));
            Assert.True(game.Deploy(1, 0, out _));
            Assert.Equal(new[] { 1, 0, -1, -1, -1, -1 }, game.State.formation);

            game = Seed(s => { s.tickets = 2; s.shots = 4; s.candy = 150; s.level = 4; s.coins = 500; s.shards = new[] { 40, 0, 0 }; });
            // Each capture uses one ticket and returns the slot it filled. Here they fill 2 and
            // then 1.
            Assert.Equal(2, game.Capture(out _));
            Assert.Equal(1, game.Capture(out _));
            Assert.Equal(new[] { 1, 1, 1 }, game.State.stages);
            Assert.Equal((40, 20, 0), (game.State.shards[0], game.State.shards[1], game.State.tickets));
            // A later schema's save has more slots than the Pets table: with all three owned, a capture gives shards.
            var later = Seed(s => { s.schema = 3; s.clearedStages = new int[5]; s.stages = new[] { 1, 1, 1, 0, 0 }; s.shards = new int[5]; s.tickets = 1; s.shots = 4; });
            // With all three pets owned and two extra slots, the capture returns 1 and adds 20
            // shards to slot 1.
            Assert.Equal((1, 20), (later.Capture(out _), later.State.shards[1]));
            Assert.True(game.Deploy(2, 1, out _));
            Assert.Equal(new[] { 0, 2, -1, -1, -1, -1 }, game.State.formation);
            Assert.False(game.Deploy(0, 2, out reason));
            Assert.Equal("教学关仅开放中央路线的前后两个站位。", reason);

            Assert.False(game.Evolve(0, out _));
            Assert.True(game.Train(out _));
            // Training at level 4 costs 120 candy: 150 - 120 = 30.
            Assert.Equal((30, 5), (game.State.candy, game.State.level));
            // At level 5 the next step costs 150 candy, but only 30 remain.
            Assert.False(game.Train(out reason));
            Assert.Equal("糖果不足，升级需要 150 糖果。", reason);
            Assert.True(game.Evolve(0, out _));
            // At level 5 the evolve spends all 40 shards and all 500 coins.
            Assert.Equal((2, 0, 0), (game.State.stages[0], game.State.shards[0], game.State.coins));
            Assert.False(game.Evolve(0, out _));
            // Level 20 is the cap, whatever the candy.
            Assert.False(Seed(s => s.level = 20).Train(out reason));
            Assert.Equal("已达到原型等级上限。", reason);
        }

        [Fact]
        public void TheFirstWonBattlePaysOnceAndUnlocksTheGoal()
        {
            var game = Open();
            Assert.False(game.ClaimGoal(out var reason));
            Assert.Equal("先完成教学关卡 1-1。", reason);
            var abandoned = new PrototypeBattle("b0", game);
            abandoned.Abandon();
            // Settling an abandoned battle succeeds but clears nothing.
            Assert.True(game.SettleBattle(abandoned));
            Assert.False(game.State.cleared);

            var battle = new PrototypeBattle("b1", game);
            // A battle still running cannot be settled.
            Assert.False(game.SettleBattle(battle));
            while (!battle.Finished) battle.Tick();
            Assert.True(battle.Won);
            Assert.True(game.SettleBattle(battle));
            // The same battle settles only once.
            Assert.False(game.SettleBattle(battle));
            var saved = Open().State;
            // The first win pays 80 coins and 40 candy, and takes the balls from 20 to 23.
            Assert.Equal((true, 80, 40, 23), (saved.cleared, saved.coins, saved.candy, saved.balls));

            var again = new PrototypeBattle("b2", game);
            while (!again.Finished) again.Tick();
            Assert.True(game.SettleBattle(again));
            // A second win settles but pays no coins.
            Assert.Equal(80, game.State.coins);
            Assert.True(game.ClaimGoal(out _));
            // The goal adds 5 balls, 23 to 28, and can be claimed only once.
            Assert.Equal(28, game.State.balls);
            Assert.False(game.ClaimGoal(out reason));
            Assert.Equal("教学目标已领取。", reason);
        }

        [Theory]
        [InlineData("garbage", 2)]
        [InlineData("checksum", 2)]
        [InlineData("revision", 2)]
        [InlineData("invalid", 2)]
        [InlineData("both", 1)]
        public void ADamagedSlotFallsBackToTheOtherAndIsRewritten(string damage, int revision)
        {
            // After one shot the save has had three revisions: 1 when fresh, 2 when the shot began
            // and 3 when it completed.
            var game = Open();
            Assert.True(game.BeginShot("s", 0, out _));
            Assert.True(game.CompleteShot("s"));
            // Revisions 1 and 3 sit in slot ".1", revision 2 (shot pending) in slot ".0".
            string newest = PlayerPrefs.GetString(Key + ".1", "");
            var envelope = JObject.Parse(newest);
            // Cutting the newest slot in half leaves text that cannot be parsed.
            if (damage == "garbage" || damage == "both") PlayerPrefs.SetString(Key + ".1", newest.Substring(0, newest.Length / 2));
            if (damage == "both") PlayerPrefs.SetString(Key + ".0", "{}");
            if (damage == "checksum")
            {
                var data = JObject.Parse((string)envelope["data"]);
                // The coins change but the envelope's checksum stays the same, so this slot is
                // rejected.
                data["coins"] = 99999;
                envelope["data"] = data.ToString(Newtonsoft.Json.Formatting.None);
            }
            if (damage == "revision") envelope["revision"] = 5;
            if (damage == "checksum" || damage == "revision") PlayerPrefs.SetString(Key + ".1", envelope.ToString());
            // This save writes a higher revision that holds a negative ball count.
            if (damage == "invalid") new PrototypeLocalStore(_profile).Write(new PrototypeSave { revision = 5, balls = -1 });

            game = Open();
            // Damage to slot ".1" falls back to revision 2 in ".0". With both slots damaged, a
            // fresh revision 1 is created.
            Assert.Equal(revision, game.State.revision);
            Assert.Equal(revision == 2 ? "s" : "", game.State.pendingShot ?? "");
            // The fallback save still has shot "s" pending, and it can be finished.
            if (revision == 2) Assert.True(game.CompleteShot("s"));
            // Whatever was loaded and changed is what the store now returns.
            Assert.Equal(game.State.revision, new PrototypeLocalStore(_profile).Read().revision);
        }
    }
}
