/*
 * Checks the game's pure rules without a running client: save and balance-file validation,
 * combat-trace checks, remote endpoint filtering, websocket URL filling, atlas naming, the pinball
 * simulation, battle ticks under lane and classic rules, element damage and skill text. Most tests
 * start from a baseline that passes (Save14, Config, Trace, Arena), apply one named change in a
 * switch, and assert the single expected outcome, so each case isolates one rule. Battle tests
 * advance PrototypeBattle only through Tick and then read its heroes, enemies, cues and counters.
 * Config rereads the balance file on every call, so one test's changes never reach another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HotUpdate.Gameplay;
using HotUpdate.Net;
using HotUpdate.UI;
using UnityEngine;
using Xunit;
using Hero = HotUpdate.Gameplay.PrototypeBattle.Hero;

namespace HotUpdate.Tests
{
    /// <summary>The pure rules the jobs rest on: validation, endpoints, atlas names, pinball, battle ticks, damage.</summary>
    public sealed class RulesTests
    {
        /// <summary>The game server stand-in's balance file, read fresh so each test may change it.</summary>
        private static PrototypeConfig Config()
        {
            // Walks up from the test binary's folder to the first ancestor that holds the solution
            // file; if no ancestor holds it, dir becomes null and the loop throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "HotUpdate.slnx"))) dir = dir.Parent;
            // Unity's JsonUtility fills the object, so any field missing from the JSON keeps its
            // default value.
            return JsonUtility.FromJson<PrototypeConfig>(File.ReadAllText(Path.Combine(dir.FullName, "stubs", "GameServer", "config.json")));
        }

        /// <summary>A schema-14 save with every block filled with neutral values.</summary>
        private static PrototypeSave Save14()
        {
            // The ten-entry array marks only the first three entries as 1, and the formation puts
            // 0 and 1 in the first two slots with -1 for empty ones. Several cases lean on this
            // shape: formation[2] = 3 deploys an entry marked 0, and formation[2] = 0 deploys the
            // same one twice.
            var s = PrototypeSave.BattleSnapshot(1, new[] { 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 }, new[] { 0, 1, -1, -1, -1, -1 });
            // Schema 14 makes validation check every later block; the schema15 case shows a higher
            // number is refused, and schema9WithoutLaterBlocks shows those blocks may be null at
            // 9.
            s.schema = 14;
            // Five entries in each, so indexes 0 to 4 are valid; challengeTooSlow puts 120001 in
            // the first best time and expects a refusal.
            s.challengeBadges = new int[5]; s.challengeBestMs = new int[5]; s.challengeRankAt = new int[5];
            // The seven social lists start empty and all point to one zero-length array; no case
            // writes into it, and cases that need entries assign a new array instead.
            s.friendIds = s.friendIn = s.friendOut = s.friendBlocked = s.giftSent = s.giftFrom = s.treasureSeen = new int[0];
            return s;
        }

        /// <summary>
        /// Every mail shares mailId "m" and sentAt 10, so Mail(10) expires at the moment it is sent
        /// and Mail(20) plus Mail(30) form a duplicate id; both are expected to be refused.
        /// </summary>
        private static PrototypeMail Mail(long expiresAt)
        {
            return new PrototypeMail { mailId = "m", title = "t", body = "b", sentAt = 10, expiresAt = expiresAt, reward = new StageReward() };
        }

        /// <summary>
        /// Only four cases stay valid: base, selectedUnlocked, decorationPlaced and
        /// schema9WithoutLaterBlocks; every other name breaks exactly one rule of the baseline.
        /// </summary>
        [Theory]
        [InlineData("base", true)]
        [InlineData("schema15", false)]
        [InlineData("negativeBalls", false)]
        [InlineData("clearedTwo", false)]
        [InlineData("selectedLocked", false)]
        [InlineData("selectedUnlocked", true)]
        [InlineData("fivePets", false)]
        [InlineData("unownedDeployed", false)]
        [InlineData("deployedTwice", false)]
        [InlineData("restUnowned", false)]
        [InlineData("decorationUnbought", false)]
        [InlineData("decorationPlaced", true)]
        [InlineData("dailyOver", false)]
        [InlineData("signinAhead", false)]
        [InlineData("shopOver", false)]
        [InlineData("mailExpiresAtSend", false)]
        [InlineData("mailTwice", false)]
        [InlineData("chestClaimedTwice", false)]
        [InlineData("challengeTooSlow", false)]
        [InlineData("storyRankWithoutClear", false)]
        [InlineData("challengeRankWithoutBest", false)]
        [InlineData("friendTwice", false)]
        [InlineData("sixGifts", false)]
        [InlineData("fishIdShort", false)]
        [InlineData("treasureUnseen", false)]
        [InlineData("schema9WithoutLaterBlocks", true)]
        public void SaveValidChecksEachSchemaBlock(string change, bool valid)
        {
            var s = Save14();
            switch (change)
            {
                case "schema15": s.schema = 15; break;
                case "negativeBalls": s.balls = -1; break;
                case "clearedTwo": s.clearedStages[3] = 2; break;
                // Selecting stage 2 on its own is refused, while selectedUnlocked shows the same
                // selection passes once clearedStages[0] is 1.
                case "selectedLocked": s.selectedStage = 2; break;
                case "selectedUnlocked": s.clearedStages[0] = 1; s.selectedStage = 2; break;
                case "fivePets": s.stages = new[] { 1, 1, 1, 0, 0 }; s.shards = new int[5]; break;
                case "unownedDeployed": s.formation[2] = 3; break;
                case "deployedTwice": s.formation[2] = 0; break;
                case "restUnowned": s.restPet = 4; break;
                // Placing decoration 0 while decorations[0] is still 0 fails; decorationPlaced
                // sets that entry to 1 first and then passes.
                case "decorationUnbought": s.campLayout[0] = 0; break;
                case "decorationPlaced": s.decorations[0] = 1; s.campLayout[1] = 0; break;
                case "dailyOver": s.dailyProgress[1] = 2; break;
                case "signinAhead": s.signinClaimed[1] = 1; break;
                case "shopOver": s.shopBought[2] = 101; break;
                case "mailExpiresAtSend": s.mails = new[] { Mail(10) }; break;
                case "mailTwice": s.mails = new[] { Mail(20), Mail(30) }; break;
                case "chestClaimedTwice": s.chestDailyClaimed = 2; break;
                case "challengeTooSlow": s.challengeBestMs[0] = 120001; break;
                case "storyRankWithoutClear": s.storyRankAt = 5; break;
                case "challengeRankWithoutBest": s.challengeRankAt[0] = 1; break;
                case "friendTwice": s.friendIds = new[] { 7, 7 }; break;
                case "sixGifts": s.giftSent = new[] { 1, 2, 3, 4, 5, 6 }; break;
                case "fishIdShort": s.pendingFish = "short"; break;
                case "treasureUnseen": s.treasurePlayed = 1; break;
                // Dropping to schema 9 and nulling the challenge, friend and treasure arrays is
                // still valid, so those blocks are only required at later schemas.
                case "schema9WithoutLaterBlocks": s.schema = 9; s.challengeBadges = s.challengeBestMs = s.challengeRankAt = s.friendIds = s.treasureSeen = null; break;
            }
            Assert.Equal(valid, PrototypeGame.Valid(s));
        }

        /// <summary>
        /// Each case changes one field of a freshly loaded balance file; base, optionalSectionsOff
        /// and mailOff are the only cases expected to pass.
        /// </summary>
        [Theory]
        [InlineData("base", true)]
        [InlineData("optionalSectionsOff", true)]
        [InlineData("fourPets", false)]
        [InlineData("tutorialPet", false)]
        [InlineData("freeDecoration", false)]
        [InlineData("dailyTarget", false)]
        [InlineData("goodsTickets", false)]
        [InlineData("mailOff", true)]
        [InlineData("mailWithoutLifetime", false)]
        [InlineData("choiceOfOne", false)]
        [InlineData("stageDroppedTwice", false)]
        [InlineData("stageId", false)]
        [InlineData("rules1", false)]
        [InlineData("enemyRowPastLanes", false)]
        [InlineData("slowAboveOne", false)]
        [InlineData("healOnEnemy", false)]
        [InlineData("challengeShardsOtherElement", false)]
        [InlineData("friendGift", false)]
        [InlineData("fishTierReward", false)]
        [InlineData("treasureBand", false)]
        public void ConfigValidChecksEverySection(string change, bool valid)
        {
            var c = Config();
            var ability = c.pets[0].ability;
            switch (change)
            {
                // All nine optional sections can be null at once and the file stays valid, so each
                // section is only checked when it is present.
                case "optionalSectionsOff": c.camp = null; c.daily = null; c.shop = null; c.mail = null; c.rewards = null; c.challenges = null; c.friends = null; c.fishing = null; c.treasure = null; break;
                case "fourPets": c.pets = c.pets.Take(4).ToArray(); break;
                case "tutorialPet": c.capture.tutorialPet = 1; break;
                case "freeDecoration": c.camp.decorations[1].coins = 0; break;
                case "dailyTarget": c.daily.tasks[0].target = 1; break;
                case "goodsTickets": c.shop.goods[0].reward.tickets = 10001; break;
                // A mail lifetime of 0 is accepted here only because initial mails are also
                // removed; mailWithoutLifetime keeps the initial mails and is refused.
                case "mailOff": c.mail.lifetimeSeconds = 0; c.mail.initial = null; break;
                case "mailWithoutLifetime": c.mail.lifetimeSeconds = 0; break;
                case "choiceOfOne": c.rewards.chests[0].kind = "choice"; c.rewards.chests[0].choices = new[] { new ChestChoice { name = "a", reward = new ChestReward() } }; break;
                case "stageDroppedTwice": c.rewards.stageDrops = new[] { new ChestDropConfig { stageId = 1 }, new ChestDropConfig { stageId = 1 } }; break;
                case "stageId": c.stages[3].id = 3; break;
                case "rules1": c.battleRules = 1; break;
                // A row equal to the lane count is refused, so an enemy row must stay below the
                // stage's number of lanes.
                case "enemyRowPastLanes": c.stages[0].enemyLanes[0] = c.stages[0].lanes; break;
                case "slowAboveOne": ability.kind = "slow"; ability.target = "enemy"; ability.t1 = 1.1f; ability.t2 = .5f; ability.bossControlScale = .5f; break;
                case "healOnEnemy": ability.kind = "heal"; ability.target = "enemy"; break;
                // Picks the first pet whose element differs from the challenge's ally element;
                // giving its shards as the challenge reward is expected to fail.
                case "challengeShardsOtherElement": c.challenges[0].shardsPet = Array.FindIndex(c.pets, p => p.element != c.challenges[0].allyElement); break;
                case "friendGift": c.friends.gift.coins = 21; break;
                case "fishTierReward": c.fishing.tiers[2].reward.candy = 4; break;
                case "treasureBand": c.treasure.bands[1].minClears = 5; break;
            }
            Assert.Equal(valid, PrototypeConfig.Valid(c));
        }

        /// <summary>A trace of one pet and nine enemies: spawn, a cast, its hit, the end.</summary>
        private static (CombatTraceManifest, CombatEvent[]) Trace()
        {
            // The trace id and all four hashes share one digest of "trace"; the upperHash case
            // shows that the manifest accepts only the lowercase form that Hash returns.
            string h = CombatTraceValidation.Hash("trace");
            // Ids below 100 become pets on team 0 with art equal to their id, and the rest become
            // enemies on team 1 at z 11000 with 50 hp. The petArt and enemyId cases show that
            // giving pet 0 art 1, or renaming enemy 108 to 109, breaks the manifest.
            CombatUnit Unit(int id) => id < 100
                ? new CombatUnit { id = id, art = id, slot = 0, tier = 1, hp = 100, maxHp = 100 }
                : new CombatUnit { id = id, team = 1, art = 0, z = 11000, hp = 50, maxHp = 50 };
            // One pet and nine enemies; the nineUnits case removes one enemy from both lists and
            // is refused.
            int[] ids = { 0, 100, 101, 102, 103, 104, 105, 106, 107, 108 };
            // lastTick 40 at 50 ms a tick is 2 s of battle, while tooLong sets 2400 (120 s) and is
            // refused. eventCount must match the four events, yet changing it leaves the manifest
            // itself valid.
            var m = new CombatTraceManifest
            {
                schema = 1, protocol = 1, logicVersion = 1, rulesVersion = 3, kind = "authoritative_battle", tickMs = 50,
                lastTick = 40, eventCount = 4, traceId = h, traceHash = h, gameplayHash = h, skillsHash = h, initialDurability = 10,
                initial = ids.Select(Unit).ToArray(), final = ids.Select(Unit).ToArray()
            };
            // The cases show the event rules: seq counts 0, 1, 2… with no gap, ticks never go
            // back, a hit's source must be a unit, a cast releases no earlier than its start tick
            // and ends strictly after release, and the list closes with battle_end exactly at
            // lastTick.
            var events = new[]
            {
                new CombatEvent { seq = 0, tick = 0, kind = "spawn", target = 100, source = 999 },
                new CombatEvent { seq = 1, tick = 20, kind = "cast_start", source = 0, release = 25, end = 30 },
                new CombatEvent { seq = 2, tick = 25, kind = "hit", source = 0, target = 100 },
                new CombatEvent { seq = 3, tick = 40, kind = "battle_end" }
            };
            return (m, events);
        }

        [Theory]
        [InlineData("base", true, true)]
        [InlineData("rulesVersion", false, false)]
        [InlineData("tooLong", false, false)]
        [InlineData("upperHash", false, false)]
        [InlineData("petArt", false, false)]
        [InlineData("enemyId", false, false)]
        [InlineData("duplicateId", false, false)]
        [InlineData("finalDuplicate", false, false)]
        [InlineData("nineUnits", false, false)]
        [InlineData("hpOverMax", false, false)]
        [InlineData("count", true, false)]
        [InlineData("seq", true, false)]
        [InlineData("backwards", true, false)]
        [InlineData("unknownKind", true, false)]
        [InlineData("unknownSource", true, false)]
        [InlineData("releaseBeforeCast", true, false)]
        [InlineData("endAtRelease", true, false)]
        [InlineData("notClosed", true, false)]
        [InlineData("closedEarly", true, false)]
        public void TraceManifestAndEventsAreChecked(string change, bool manifest, bool events)
        {
            var (m, e) = Trace();
            switch (change)
            {
                case "rulesVersion": m.rulesVersion = 2; break;
                case "tooLong": m.lastTick = 2400; break;
                case "upperHash": m.traceHash = m.traceHash.ToUpperInvariant(); break;
                case "petArt": m.initial[0].art = 1; break;
                case "enemyId": m.initial[9].id = 109; break;
                case "duplicateId": m.initial[9].id = 107; break;
                case "finalDuplicate": m.final[9].id = 107; break;
                case "nineUnits": m.initial = m.initial.Take(9).ToArray(); m.final = m.final.Take(9).ToArray(); break;
                case "hpOverMax": m.initial[1].hp = 51; break;
                case "count": m.eventCount = 5; break;
                case "seq": e[1].seq = 5; break;
                case "backwards": e[2].tick = 19; break;
                case "unknownKind": e[1].kind = "teleport"; break;
                case "unknownSource": e[2].source = 5; break;
                case "releaseBeforeCast": e[1].release = 19; break;
                case "endAtRelease": e[1].end = 25; break;
                case "notClosed": e[3].kind = "cast_end"; break;
                case "closedEarly": e[3].tick = 39; break;
            }
            // Events gets the manifest as well, and every case that breaks the manifest is
            // expected to fail Events too.
            Assert.Equal(manifest, CombatTraceValidation.Manifest(m));
            Assert.Equal(events, CombatTraceValidation.Events(m, e));
            // Pins Hash to a fixed lowercase hex digest of "abc", so any change to the hashing
            // shows up here.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", CombatTraceValidation.Hash("abc"));
        }

        /// <summary>
        /// A value is kept only when its scheme matches and its host and path pass the checks.
        /// Wrong scheme, a loopback IP, a localhost name, a missing scheme and some host and path
        /// pairs all give the fallback.
        /// </summary>
        [Theory]
        [InlineData("https://api.example:15888", "https", true)]
        [InlineData("wss://api.example/ws?pid={pid}&token={token}", "wss", true)]
        [InlineData("http://api.example", "https", false)]
        [InlineData("https://127.0.0.1:15888", "https", false)]
        [InlineData("https://play.localhost", "https", false)]
        [InlineData("https://portal.example/", "https", false)]
        [InlineData("https://portal.example:8443/", "https", true)]
        [InlineData("https://portal.example/api", "https", true)]
        [InlineData("wss://portal.example/ws", "wss", false)]
        [InlineData("api.example/ws", "wss", false)]
        public void OnlyRemoteEndpointsOfTheSchemeAreKept(string value, string scheme, bool kept)
        {
            // The result is either the input unchanged or the fallback; no rewriting happens in
            // between.
            Assert.Equal(kept ? value : "fallback", GameNet.ResolveRemoteEndpoint(value, scheme, "fallback"));
        }

        /// <summary>
        /// A null template uses the built-in default. The token is URI-escaped, so "a+b/c" becomes
        /// a%2Bb%2Fc, a null token becomes empty, and every {pid} is replaced, not only the first.
        /// </summary>
        [Theory]
        [InlineData(null, 7, "a+b/c", "wss://api.example:15888/ws?pid=7&token=a%2Bb%2Fc")]
        [InlineData("wss://h/ws?token={token}&p={pid}&q={pid}", 42, null, "wss://h/ws?token=&p=42&q=42")]
        public void WsUrlFillsPidAndEscapedToken(string template, long pid, string token, string expected)
        {
            Assert.Equal(expected, new SessionData { Pid = pid, Token = token }.BuildWsUrl(template));
        }

        /// <summary>
        /// The name is UI_, then the folder's segments joined by "_s", then Atlas, with "_" inside
        /// a segment escaped as "_u". For example, "Home/Top_Bar" gives UI_Home_sTop_uBarAtlas.
        /// Backslashes count as separators, outer separators are dropped, the bare root maps to
        /// UI___RootAtlas, and a ".." segment throws ArgumentException.
        /// </summary>
        [Theory]
        [InlineData("Home/Top_Bar", "UI_Home_sTop_uBarAtlas")]
        [InlineData("\\Home\\Sub\\", "UI_Home_sSubAtlas")]
        [InlineData("/", "UI___RootAtlas")]
        [InlineData("a/../b", null)]
        public void AtlasNamesEscapeTheFolder(string folder, string expected)
        {
            if (expected == null) Assert.Throws<ArgumentException>(() => UiAtlasPaths.GetAtlasName(folder));
            else Assert.Equal(expected, UiAtlasPaths.GetAtlasName(folder));
        }

        /// <summary>
        /// Only textures under the UI Texture folder map to an atlas, named after their containing
        /// folder; a file directly in that folder uses the root atlas, and a sibling folder named
        /// Textures throws.
        /// </summary>
        [Theory]
        [InlineData("Assets/Bundles/UI/Texture/Home/Top_Bar/icon.png", "UI_Home_sTop_uBarAtlas")]
        [InlineData("Assets\\Bundles\\UI\\Texture\\icon.png", "UI___RootAtlas")]
        [InlineData("Assets/Bundles/UI/Textures/icon.png", null)]
        public void TexturesMapToTheirFolderAtlas(string texture, string atlas)
        {
            if (atlas == null) Assert.Throws<ArgumentException>(() => UiAtlasPaths.GetAtlasPathForTexture(texture));
            else Assert.Equal("Assets/Bundles/UI/Atlas/" + atlas + ".spriteatlas", UiAtlasPaths.GetAtlasPathForTexture(texture));
        }

        [Fact]
        public void PinballStaysOnTheBoardAndPaysTheBinUnderItsLastPoint()
        {
            var bins = new HashSet<int>();
            // Tries every whole aim from -35 to 35 inclusive, 71 shots in all.
            for (int aim = -35; aim <= 35; aim++)
            {
                var r = PrototypePinball.Simulate(aim);
                var end = r.Path[r.Path.Count - 1];
                // Every shot starts from the same drop point whatever its aim.
                Assert.Equal(new Vector2(0.5f, 0.95f), r.Path[0]);
                // Each shot ends at or below y 0.035 within 601 recorded points.
                Assert.True(end.y <= 0.035f && r.Path.Count <= 601);
                foreach (var p in r.Path)
                {
                    Assert.True(p.x >= 0.025f && p.x <= 0.975f && p.y <= 0.98f);
                    // No recorded point comes within 0.054 of any peg's centre.
                    foreach (var peg in PrototypePinball.Pegs) Assert.True((p - peg).sqrMagnitude > 0.054f * 0.054f);
                }
                // Five equal-width bins: the bin is the floor of end.x × 5, clamped to 0–4, so an
                // end at x 0.62 gives 3.
                Assert.Equal(Math.Clamp((int)(end.x * 5f), 0, 4), r.Bin);
                // A shot pays the Candy and Coins entries of its bin's index.
                Assert.Equal((PrototypePinball.Candy[r.Bin], PrototypePinball.Coins[r.Bin]), (r.Candy, r.Coins));
                // Simulating the same aim twice yields the same path, so the simulation is
                // deterministic.
                Assert.Equal(r.Path, PrototypePinball.Simulate(aim).Path);
                bins.Add(r.Bin);
            }
            // The sweep must reach at least three different bins.
            Assert.True(bins.Count >= 3);
            // An aim of 90 gives the same path as 35, so aims past 35 behave as the edge value.
            Assert.Equal(PrototypePinball.Simulate(35).Path, PrototypePinball.Simulate(90).Path);
        }

        /// <summary>
        /// Stage 1 of the balance file on lane rules with plain numbers: enemies of 50 hp striking
        /// 20 per second at speed 2, three spawned <paramref name="gap"/> apart and the rest after
        /// 100 s, elements off; pets of 100 hp that deal nothing.
        /// </summary>
        private static PrototypeConfig Arena(int lanes, float gap, int[] rows)
        {
            // Lane rules mean battleRules 2. Every enemy and pet type is overwritten, so it does
            // not matter which ids a stage or formation uses, and enemyIds of all zeros makes
            // every enemy type 0.
            var c = Config();
            c.battleRules = 2;
            var s = c.stages[0];
            s.lanes = lanes; s.enemyLanes = rows; s.enemyIds = new int[9]; s.durability = 10;
            s.waveGap = 100; s.spawnGap = gap; s.hpScale = s.attackScale = 1; s.elementsEnabled = false; s.timeout = 120;
            foreach (var e in c.enemies) { e.hp = 50; e.hpStep = 0; e.attack = 20; e.speed = 2; e.cooldown = 1; e.leak = 1; e.boss = false; }
            foreach (var p in c.pets) { p.hp = 100; p.attack = 0; p.range = 1; p.cooldown = 1; p.ability = Ability("burst", 1); }
            return c;
        }

        private static AbilityConfig Ability(string kind, float value)
        {
            // Both tiers share one value, so tier makes no difference; the 100 s cooldown is far
            // longer than any of these runs.
            return new AbilityConfig { name = "技", kind = kind, cooldown = 100, range = 12, t1 = value, t2 = value, duration = 1, t2Duration = 1, targets = 1, t2Targets = 1, bossControlScale = .5f };
        }

        private static PrototypeBattle Battle(PrototypeConfig c, params int[] formation)
        {
            // All ten pets are marked 1, so any pet id may appear in the formation, whose six
            // slots take pet ids with -1 for empty.
            var save = PrototypeSave.BattleSnapshot(1, Enumerable.Repeat(1, 10).ToArray(), formation);
            return new PrototypeBattle("b", new PrototypeGame(save), c);
        }

        private static void RunUntil(PrototypeBattle b, Func<bool> done)
        {
            // Gives up after 3000 ticks, and the assertion then fails if the condition still does
            // not hold.
            for (int i = 0; i < 3000 && !done(); i++) b.Tick();
            Assert.True(done());
        }

        [Fact]
        public void LaneEnemiesWithNoGuardLeakUntilDurabilityIsGone()
        {
            var c = Arena(2, 1f, Enumerable.Repeat(1, 9).ToArray());
            c.stages[0].durability = 5;
            foreach (var e in c.enemies) e.leak = 2;
            // Slot 4 is lane 2, closed on a two-lane stage; the lane-0 pet never meets lane 1.
            var b = Battle(c, 0, -1, -1, -1, 4, -1);
            // Pet 4 in slot 4 is not deployed, so only pet 0 becomes a hero.
            Assert.Equal(new[] { 0 }, b.Heroes.Select(h => h.Pet));
            RunUntil(b, () => b.Finished);
            // Three leaks of 2 exhaust durability 5 (5 → 3 → 1 → 0) before the next wave at 100 s,
            // so the three early spawns end the battle with no enemy defeated.
            Assert.Equal((false, 0, 0), (b.Won, b.Durability, b.Defeated));
            Assert.Equal(new[] { 0, 3, 0 }, b.Leaks);
        }

        [Fact]
        public void LaneShieldAbsorbsStrikesBeforeHp()
        {
            var c = Arena(1, 100f, new int[9]);
            c.pets[0].ability = Ability("shield", 50);
            c.pets[0].ability.duration = 30;
            var b = Battle(c, 0, -1, -1, -1, -1, -1);
            var shielded = new List<bool>();
            RunUntil(b, () =>
            {
                while (b.TryDequeueCue(out var cue)) if (cue.Kind == PrototypeBattle.CueKind.EnemyAttack) shielded.Add(cue.Shield);
                return shielded.Count == 3;
            });
            Hero guard = b.Heroes[0];
            // The 50 shield takes 20 + 20, then the last 10 of the third strike, and the other 10
            // reaches hp: 100 → 90 with 50 absorbed. The third cue is false even though part of
            // that strike was shielded.
            Assert.Equal((90f, 0f, 50f), (guard.Hp, guard.Shield, guard.Absorbed));
            Assert.Equal(new[] { true, true, false }, shielded);
        }

        [Fact]
        public void LaneSlowIsWeakerOnABossAndWearsOff()
        {
            var rows = new int[9];
            rows[1] = 1;
            var c = Arena(2, .05f, rows);
            c.stages[0].enemyIds = new[] { 0, 1, 1, 1, 1, 1, 1, 1, 1 };
            c.enemies[0].boss = true;
            c.pets[0].ability = c.pets[1].ability = Ability("slow", .5f);
            var b = Battle(c, 0, -1, 1, -1, -1, -1);
            b.Tick();
            b.Tick();
            PrototypeBattle.Enemy boss = b.Enemies[0], minion = b.Enemies[1];
            // A 0.5 slow moves a minion at half speed; with bossControlScale 0.5 the boss loses
            // half as much, giving 1 − 0.5 × 0.5 = 0.75.
            Assert.Equal((.75f, .5f), (boss.SlowFactor, minion.SlowFactor));
            // Speed 2 over a 0.05 s tick is 0.1 a tick; the boss moved two slowed ticks, 2 ×
            // 0.075, from z 11.
            Assert.Equal(11 - 2 * .075f, boss.Z, 4);
            // The minion spawns 0.05 s later, so it has moved only one slowed tick of 0.05.
            Assert.Equal(11 - .05f, minion.Z, 4);
            for (int i = 0; i < 30; i++) b.Tick();
            float z = boss.Z;
            b.Tick();
            // After 32 ticks (1.6 s) the 1 s slow has ended, and the boss is back to a full 0.1 a
            // tick.
            Assert.Equal((1f, .1f), (boss.SlowFactor, (float)Math.Round(z - boss.Z, 4)));
        }

        [Fact]
        public void LaneHealWaitsForAHurtAllyAndRestoresOnlyWhatIsMissing()
        {
            var c = Arena(1, 100f, new int[9]);
            c.pets[1].ability = Ability("heal", 50);
            var b = Battle(c, 0, 1, -1, -1, -1, -1);
            Hero guard = b.Heroes[0], healer = b.Heroes[1];
            // Pet 0 in slot 0 and pet 1 in slot 1 share lane 0, so the healer waits until the
            // first 20 strike lands.
            RunUntil(b, () => guard.Hp < guard.MaxHp);
            Assert.Equal((80f, 0), (guard.Hp, healer.SkillCasts));
            b.Tick();
            // Heal 50 is capped at the missing 20, so Healing counts only what was restored.
            Assert.Equal((100f, 20f, 1), (guard.Hp, healer.Healing, healer.SkillCasts));
        }

        [Fact]
        public void ClassicEnemiesLeakOneEachAndTheBossFive()
        {
            // No config is passed, so the classic rules run with no pets deployed and every enemy
            // walks through.
            var b = new PrototypeBattle("c", new PrototypeGame(new PrototypeSave { formation = new[] { -1, -1, -1, -1, -1, -1 } }));
            int before = 0;
            while (!b.Finished) { before = b.Durability; b.Tick(); }
            // The last tick drops durability from 2 to 0, which one leak of 1 could not do, and
            // nine enemies spawn in all.
            Assert.Equal((2, 0, false, 9), (before, b.Durability, b.Won, b.Spawned));
        }

        [Fact]
        public void ClassicHealerMendsTheWeakestAllyUpToFullHp()
        {
            // Pets 0 and 2 are deployed; the save marks three entries in stages as 1.
            var b = new PrototypeBattle("c", new PrototypeGame(new PrototypeSave { stages = new[] { 1, 1, 1 }, formation = new[] { 0, 2, -1, -1, -1, -1 } }));
            Hero guard = b.Heroes[0], healer = b.Heroes[1];
            guard.Hp = 205;
            healer.Hp = 90;
            b.Tick();
            // The guard set to 205 is left alone, and the healer at 90 gets 12 back.
            Assert.Equal((205f, 102f), (guard.Hp, healer.Hp));
            RunUntil(b, () => healer.Hp > 102f);
            // The second heal adds only 8 (102 → 110), since the healer reaches its full hp.
            Assert.Equal((205f, 110f), (guard.Hp, healer.Hp));
            // The second heal lands about 1.5 s into the battle.
            Assert.InRange(b.Time, 1.5f, 1.65f);
        }

        /// <summary>
        /// Worked cases: 30 × 1.5 − 10 = 35 (1 beats 2); 30 × 0.75 = 22.5 floors to 22; 5 against 1
        /// wraps to 45; element 0 is neutral at 30; 10.7 floors to 10; and 5 × 1.5 − 20 is
        /// negative, so the minimum of 1 applies.
        /// </summary>
        [Theory]
        [InlineData(30f, 1, 2, 10f, 35f)]
        [InlineData(30f, 2, 1, 0f, 22f)]
        [InlineData(30f, 5, 1, 0f, 45f)]
        [InlineData(30f, 1, 5, 0f, 22f)]
        [InlineData(30f, 0, 2, 0f, 30f)]
        [InlineData(10.7f, 1, 3, 0f, 10f)]
        [InlineData(5f, 1, 2, 20f, 1f)]
        public void DamageFollowsTheElementRingFloorsAndHitsAtLeastOne(float attack, int source, int target, float defense, float expected)
        {
            // The cycle is a ring: each element beats the next, and 5 beats 1.
            var c = new PrototypeConfig { elements = new ElementConfig { cycle = new[] { 1, 2, 3, 4, 5 }, advantage = 1.5f, disadvantage = .75f } };
            Assert.Equal(expected, c.Damage(attack, source, target, defense));
        }

        [Theory]
        [InlineData(2, "shield", 1, "T1 技 · 8秒冷却\n自身护盾 50，持续3秒（刷新不叠加）")]
        [InlineData(2, "heal", 2, "T2 技 · 8秒冷却\n治疗本路或相邻路线最虚弱伙伴 60")]
        [InlineData(2, "heal", 1, "T1 技 · 8秒冷却\n治疗本路最虚弱伙伴 50")]
        [InlineData(2, "slow", 1, "T1 技 · 8秒冷却\n本路敌人减速30% · 3秒，首领效果×0.5")]
        [InlineData(2, "chain", 3, "T3 技 · 8秒冷却\n本路2个目标，攻击×50")]
        [InlineData(0, "burst", 1, "旧技能")]
        public void SkillDescriptionShowsTheTierValues(int rules, string kind, int tier, string expected)
        {
            // Rules 2 builds the text from the ability, while rules 0 returns the pet's old skill
            // string unchanged.
            var c = Config();
            c.battleRules = rules;
            c.pets[0].skill = "旧技能";
            // Tier 2 reads t2, t2Radius and t2Duration, so heal at tier 2 shows 60 and adds
            // adjacent lanes; tiers 1 and 3 read t1 and targets, and a slow t1 of 0.7 shows as 30%
            // slower.
            c.pets[0].ability = new AbilityConfig { name = "技", kind = kind, cooldown = 8, t1 = kind == "slow" ? .7f : 50, t2 = 60, duration = 3, t2Duration = 4, t2Radius = 1, targets = 2, t2Targets = 3, bossControlScale = .5f };
            Assert.Equal(expected, c.SkillDescription(0, tier));
        }
    }
}
