/*
 * Runs engine components directly, as a scene or a caller would, through frames stepped one at a
 * time with EngineLoop. Each test gets its own PlayerPrefs file and a reset scene, and it records
 * every log message so that assertions can look for exact lines. The character spawn tests build a
 * camera and mesh colliders. The skill slice tests fill a SkillSlicePlayer's serialized fields by
 * reflection from a trace built in code, then step it by time. The atlas tests open the package
 * under tests/Data/Assets and load atlases, sprites and panels from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AOT.Boot;
using HotUpdate.Gameplay;
using HotUpdate.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Xunit;
using YooAsset;
using Object = UnityEngine.Object;

namespace HotUpdate.Tests
{
    /// <summary>J26–J28: the parts no script starts, run the way an engine scene or caller would.</summary>
    public sealed class EngineRunJobTests : IDisposable
    {
        /// <summary>
        /// A unique temp path for each test instance, so parallel or repeated runs never share
        /// saved prefs.
        /// </summary>
        private readonly string _prefs = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly List<string> _log = new List<string>();

        public EngineRunJobTests()
        {
            // Points the prefs store at this test's own file before anything reads it.
            Environment.SetEnvironmentVariable("STANDIN_PLAYERPREFS", _prefs);
            // Clears objects left behind by a previous test so that lookups such as Spawned see
            // only this test's objects.
            EngineLoop.ResetScene();
            Application.logMessageReceived += OnLog;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineLoop.ResetScene();
            // Reopens the art package with its default content, undoing a test's YooAssets.Destroy
            // or its OpenArt(TestAssets).
            Host.Boot.OpenArt();
            File.Delete(_prefs);
        }

        private void OnLog(string condition, string stackTrace, LogType type) => _log.Add(condition);

        /// <summary>tests/Data/Assets: the test's own package content (atlases, a probe prefab).</summary>
        private static string TestAssets
        {
            get
            {
                // Walks up from the output folder until it finds the directory holding
                // HotUpdate.slnx, then returns tests/Data/Assets under it.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "HotUpdate.slnx"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "tests", "Data", "Assets");
            }
        }

        /// <summary>Hands a serialized field its value, as the engine's serialization does.</summary>
        private static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame();
        }

        private static void Until(Func<bool> done, int max = 10)
        {
            // Steps at most max frames, stopping early once done holds, then asserts that it
            // holds.
            for (int i = 0; i < max && !done(); i++) EngineLoop.RunFrame();
            Assert.True(done());
        }

        // ---- J26 character spawn ----

        private static void Collider(string name, float y, Transform parent = null)
        {
            // A flat 2 × 2 quad at height y. Triangles 0,2,1 and 0,3,2 are wound so their normal
            // is +y: (v2 − v0) × (v1 − v0) = (2,0,2) × (2,0,0) = (0,4,0).
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(0, y, 0);
            go.AddComponent<MeshCollider>().sharedMesh = new Mesh
            {
                vertices = new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(1, 0, 1), new Vector3(-1, 0, 1) },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
            };
        }

        /// <summary>
        /// Every live object named CaoCao_Runtime, active or not, so a test can see whether the
        /// spawn made exactly one.
        /// </summary>
        private static GameObject[] Spawned() =>
            Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Where(g => g.name == "CaoCao_Runtime").ToArray();

        [Fact]
        public void J26_SpawnStandsCaoCaoOnTheGroundFacingTheCameraAndReplacesTheLastOne()
        {
            Host.Boot.OpenArt();
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.transform.position = new Vector3(4, 3, 3);
            // The tile at y 0.5 sits under a Ground parent; the roof at y 3 does not. The spawn
            // lands at 0.5, on the tile.
            Collider("Tile", 0.5f, new GameObject("Ground").transform);
            Collider("Roof", 3f);
            var spawner = new GameObject("Spawner").AddComponent<CharacterSpawner>();
            // The bound resource version appears in the success log as res=7.
            spawner.Bind(new BootContext { ResVersion = "7" });
            spawner.Spawn();
            // Two frames let the spawn finish before its result is checked.
            Frames(2);

            var first = Assert.Single(Spawned());
            Assert.Equal(0.5f, first.transform.position.y, 4);
            var bb = first.transform.Find("Billboard");
            // The camera moved from (4, 3, 3) to its pose (0, 1.2, -2.2) first; the billboard at (0, 1.5, 0) turns away from it about the vertical only.
            Assert.True((bb.forward - new Vector3(0, 0, 1)).magnitude < 1e-4f, "billboard forward " + bb.forward);
            Assert.True((bb.up - Vector3.up).magnitude < 1e-4f);
            Assert.True((cam.transform.position - new Vector3(0, 1.2f, -2.2f)).magnitude < 1e-4f);
            Assert.Equal(50f, cam.GetComponent<Camera>().fieldOfView);
            Assert.Contains("[CharacterSpawner] spawned ok res=7", _log);

            // Spawning again destroys the first character (it compares equal to null afterwards)
            // and leaves exactly one new one.
            spawner.Spawn();
            Frames(2);
            Assert.True(first == null);
            Assert.NotSame(first, Assert.Single(Spawned()));
        }

        [Fact]
        public void J26_WithoutPackageArtTheSpawnLogsAndMakesNothing()
        {
            // With the package gone, the prefab cannot be loaded, so the spawn only logs and
            // creates nothing.
            YooAssets.Destroy();
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            var spawner = new GameObject("Spawner").AddComponent<CharacterSpawner>();
            spawner.Spawn();
            Frames(2);
            Assert.Contains("[CharacterSpawner] CaoCao prefab not found", _log);
            Assert.Empty(Spawned());
        }

        // ---- J27 skill slice ----

        private sealed class Slice
        {
            public SkillSlicePlayer Player;
            public SkillSlicePlayer.View[] Views;
            public SkillSlicePlayer.Pool[] Pools;
            public AudioClip[] Clips;
            public AudioSource[] Voices;
        }

        /// <summary>What a scene would hold: views for ids 0, 1, 100, 101, five effect pools, five clips and two voices.</summary>
        private static Slice Build(JObject trace, bool autoPlay)
        {
            // The root stays inactive while fields are assigned, so the player's start-up runs
            // only at SetActive(true), when every field is already set.
            var root = new GameObject("SkillSlice");
            root.SetActive(false);
            var s = new Slice { Player = root.AddComponent<SkillSlicePlayer>() };
            // Ids 0 and 1 are the player's units and 100 and 101 the enemies. Each unit has a
            // muzzle one unit up, an animator with an int Motion parameter, and a text label.
            s.Views = new[] { 0, 1, 100, 101 }.Select(id =>
            {
                var go = new GameObject("Unit" + id);
                go.transform.SetParent(root.transform, false);
                var muzzle = new GameObject("Muzzle").transform;
                muzzle.SetParent(go.transform, false);
                muzzle.localPosition = Vector3.up;
                var animator = go.AddComponent<Animator>();
                animator.parameters = new[] { new AnimatorControllerParameter { name = "Motion", type = AnimatorControllerParameterType.Int } };
                return new SkillSlicePlayer.View { id = id, root = go.transform, muzzle = muzzle, animator = animator, label = go.AddComponent<TextMesh>() };
            }).ToArray();
            // Five effect pools of two particle systems each, all placed under the root.
            s.Pools = Enumerable.Range(0, 5).Select(k => new SkillSlicePlayer.Pool
            {
                instances = Enumerable.Range(0, 2).Select(i =>
                {
                    var fx = new GameObject("Fx" + k + "_" + i);
                    fx.transform.SetParent(root.transform, false);
                    return fx.AddComponent<ParticleSystem>();
                }).ToArray(),
            }).ToArray();
            s.Clips = Enumerable.Range(0, 5).Select(k => new AudioClip { name = "Sfx" + k }).ToArray();
            s.Voices = Enumerable.Range(0, 2).Select(i => root.AddComponent<AudioSource>()).ToArray();
            // Turned off so that only the player starts sounds.
            foreach (var v in s.Voices) v.playOnAwake = false;
            // The trace reaches the player as JSON text, as a serialized TextAsset would.
            Set(s.Player, "_trace", new TextAsset(trace.ToString()));
            Set(s.Player, "_views", s.Views);
            Set(s.Player, "_effects", s.Pools);
            Set(s.Player, "_clips", s.Clips);
            Set(s.Player, "_voices", s.Voices);
            Set(s.Player, "_autoPlay", autoPlay);
            root.SetActive(true);
            return s;
        }

        /// <summary>FireCat (1) casts a projectile through a shield onto a Hornlet (100); RockBall (0) fells the other (101).</summary>
        private static JObject Trace()
        {
            var events = new JArray();
            // Numbers each event with its position in the list as seq and merges the given fields
            // into it.
            void E(int tick, string kind, object fields)
            {
                var e = new JObject { ["seq"] = events.Count, ["tick"] = tick, ["kind"] = kind };
                e.Merge(JObject.FromObject(fields));
                events.Add(e);
            }
            E(0, "cast_start", new { source = 1, cast = 1, skill = "FireBolt", release = 4, end = 8 });
            E(2, "move", new { target = 100, z = 7000 });
            E(4, "release", new { source = 1, cast = 1 });
            E(4, "projectile", new { source = 1, target = 100, cast = 1, arrival = 8 });
            E(5, "shield", new { source = 100, target = 100, shield = 1000, expires = 30 });
            // The Hornlet's shield absorbs part of the hit: hp goes from 3000 to 2000 and the
            // shield to 0.
            E(8, "hit", new { source = 1, target = 100, amount = 2000, hp = 2000, shield = 0 });
            E(8, "cast_end", new { source = 1, cast = 1 });
            E(9, "hit", new { source = 100, target = 1, amount = 500, hp = 3500, shield = 0 });
            E(10, "cast_start", new { source = 0, cast = 2, skill = "Boulder", release = 12, end = 16 });
            E(12, "release", new { source = 0, cast = 2 });
            E(12, "hit", new { source = 0, target = 101, amount = 2000, hp = 0, shield = 0 });
            E(12, "death", new { target = 101 });
            E(14, "shield", new { source = 1, target = 1, shield = 800, expires = 16 });
            E(16, "shield_expired", new { target = 1 });
            E(16, "cast_end", new { source = 0, cast = 2 });
            E(18, "battle_end", new { won = true });
            // Ids of 100 and above get maxHp 3000, the rest 4000. Units 100 and 101 start below or
            // at that value and end as the final list shows.
            object Unit(int id, int hp, int lane, int z) => new { id, hp, maxHp = id >= 100 ? 3000 : 4000, shield = 0, lane, z };
            return new JObject
            {
                ["schema"] = 1, ["kind"] = "isolated_skill_slice", ["tickMs"] = 50, ["won"] = true,
                ["initial"] = JArray.FromObject(new[] { Unit(0, 4000, 0, 0), Unit(1, 4000, 1, 0), Unit(100, 3000, 1, 8000), Unit(101, 2000, 0, 9000) }),
                ["events"] = events,
                ["final"] = JArray.FromObject(new[] { Unit(0, 4000, 0, 0), Unit(1, 3500, 1, 0), Unit(100, 2000, 1, 7000), Unit(101, 0, 0, 9000) }),
            };
        }

        [Fact]
        public void J27_SkillSlicePlaysItsTraceWithEffectsSoundsPauseAndDoubleSpeed()
        {
            // With autoPlay, activation already plays tick 0: one event, one charge and one sound,
            // on voice 0 with clip 0 and effect pool 0.
            var s = Build(Trace(), true);
            var p = s.Player;
            Assert.Equal((1, 1, 1), (p.ConsumedEvents, p.ActiveCharges, p.PlayedSounds));
            Assert.True(s.Pools[0].instances[0].isPlaying);
            Assert.True(s.Voices[0].isPlaying && s.Voices[0].clip == s.Clips[0]);

            // With 50 ms per tick, 0.1 s reaches tick 2. The cast runs from tick 0 to 8, so the
            // attack is at 2 / 8 = 0.25, and trace z 7000 puts the view at z 7.
            p.Advance(0.1f); // tick 2: FireCat winds up, the Hornlet walks
            var attack = s.Views[1].animator.GetCurrentAnimatorStateInfo(0);
            Assert.True(attack.IsName("Attack") && Math.Abs(attack.normalizedTime - 0.25f) < 1e-3f);
            Assert.True(s.Views[2].animator.GetCurrentAnimatorStateInfo(0).IsName("Walk"));
            Assert.Equal(1, s.Views[2].animator.GetInteger("Motion"));
            Assert.Equal(7f, s.Views[2].root.localPosition.z, 4);

            p.Advance(0.1f); // tick 4: release ends the charge and its sound, the bolt flies
            Assert.Equal((0, 1), (p.ActiveCharges, p.ActiveShots));
            Assert.False(s.Voices[0].isPlaying);
            Assert.True(s.Voices[1].isPlaying && s.Voices[1].clip == s.Clips[1]);
            p.Advance(0.05f); // tick 5: the shield goes up
            Assert.Equal(1, p.ActiveShields);

            // Pausing freezes particles and stops every voice. Advancing 0.5 s then consumes
            // nothing, and the clock stays at 0.25 = 5 ticks × 0.05.
            p.SetPlayback(true, 1);
            Assert.Contains(s.Pools[4].instances, fx => fx.isPaused);
            Assert.DoesNotContain(s.Voices, v => v.isPlaying);
            int consumed = p.ConsumedEvents;
            p.Advance(0.5f);
            Frames(2);
            Assert.Equal((consumed, 0.25f), (p.ConsumedEvents, (float)Math.Round(p.Clock, 4)));

            // At double speed, 0.05 s of real time adds 0.1 to the clock: 0.25 + 0.1 = 0.35.
            p.SetPlayback(false, 2);
            Assert.True(s.Voices[0].isPlaying);
            p.Advance(0.05f);
            Assert.Equal(0.35f, p.Clock, 4);
            // At most 40 more steps, which is enough to reach battle_end at tick 18.
            for (int i = 0; i < 40 && !p.Finished; i++) p.Advance(0.05f);

            Assert.True(p.Finished && p.Won && p.FinalStateMatches);
            // Every event is consumed and six sounds have played. No charge, shot or shield
            // remains, and every effect has stopped.
            Assert.Equal((p.EventCount, 6), (p.ConsumedEvents, p.PlayedSounds));
            Assert.Equal((0, 0, 0), (p.ActiveCharges, p.ActiveShots, p.ActiveShields));
            Assert.DoesNotContain(s.Pools.SelectMany(q => q.instances), fx => fx.isPlaying);
            // View 3 is unit 101, which the trace kills, so its object is hidden.
            Assert.False(s.Views[3].root.gameObject.activeSelf);
            // The label shows hp in thousands: 2000 of 3000 is 2/3.
            Assert.Equal("Hornlet  2/3", s.Views[2].label.text);
        }

        [Fact]
        public void J27_AnUnorderedTraceOrAnotherTickLengthIsRefused()
        {
            var swapped = Trace();
            var events = (JArray)swapped["events"];
            // Moving the move event after release puts seq and tick out of order. The backwards
            // case gives release tick 1, earlier than the move's tick 2.
            var second = events[1];
            second.Remove();
            events.Insert(2, second);
            var backwards = Trace();
            backwards["events"][2]["tick"] = 1;
            var slow = Trace();
            slow["tickMs"] = 100;
            var stranger = Trace();
            stranger["events"][1]["target"] = 102;
            // These three are refused as soon as Restart reads the trace.
            foreach (var (trace, reason) in new[] { (swapped, "Unordered trace"), (backwards, "Unordered trace"), (slow, "Unsupported skill trace") })
                Assert.Equal(reason, Assert.Throws<InvalidOperationException>(() => Build(trace, false).Player.Restart()).Message);
            var player = Build(stranger, false).Player;
            player.Restart();
            // An unknown entity passes Restart and fails only when its event is reached at tick 2.
            Assert.Equal("Missing trace entity 102", Assert.Throws<InvalidOperationException>(() => player.Advance(0.1f)).Message);
        }

        // ---- J28 UI atlases ----

        private static Image Img(GameObject panel, string name) => panel.transform.Find(name).GetComponent<Image>();

        [Fact]
        public void J28_AtlasLoaderLoadsAtlasesAndSpritesAndTheLatestImageRequestWins()
        {
            var package = Host.Boot.OpenArt(TestAssets);
            var loader = new GameObject("Atlases").AddComponent<UiAtlasLoader>();
            // With the test package, the key Home resolves to the atlas UI_HomeAtlas, which holds
            // 2 sprites.
            loader.Init(package, false);
            SpriteAtlas home = null;
            loader.StartCoroutine(loader.LoadAtlasAsync("Home", a => home = a));
            Until(() => home != null);
            Assert.Equal(("UI_HomeAtlas", 2), (home.name, home.spriteCount));

            var image = new GameObject("Img_Icon").AddComponent<Image>();
            Sprite older = null;
            loader.StartCoroutine(loader.SetSpriteAsync(image, "Home/Top_Bar", "bar", s => older = s));
            // Two requests for the same image: the later one wins, and the earlier one never sets
            // its sprite, so older stays null.
            loader.StartCoroutine(loader.SetSpriteAsync(image, "Home", "icon_ball"));
            Frames(3);
            Assert.Equal("icon_ball(Clone)", image.sprite.name); // GetSprite hands out copies, as the engine does
            Assert.Null(older);
            Sprite bar = null;
            // The atlas is already loaded, so the callback runs inside the coroutine's first step,
            // before any frame.
            loader.StartCoroutine(loader.LoadSpriteAsync("Home/Top_Bar", "bar", s => bar = s));
            Assert.Equal("bar(Clone)", bar.name);

            // Both variables start non-null, so seeing null afterwards proves that the failure
            // callbacks ran and handed out null.
            Sprite missing = home.GetSprite("icon_coin");
            bool missingDone = false, shopDone = false;
            SpriteAtlas shop = home;
            loader.StartCoroutine(loader.LoadSpriteAsync("Home", "nothing", s => { missing = s; missingDone = true; }));
            loader.StartCoroutine(loader.LoadAtlasAsync("Shop", a => { shop = a; shopDone = true; }));
            Until(() => missingDone && shopDone);
            Assert.True(missing == null && shop == null);
            Assert.Contains("[UIAtlas] Sprite unavailable: Home/nothing", _log);
            // An atlas key maps to Assets/Bundles/UI/Atlas/UI_<key>Atlas.spriteatlas; a missing
            // atlas or sprite logs once and yields null.
            Assert.Contains("[UIAtlas] Atlas unavailable: Assets/Bundles/UI/Atlas/UI_ShopAtlas.spriteatlas", _log);
        }

        [Fact]
        public void J28_TheLoaderAnswersTheEnginesLateBindingRequests()
        {
            var package = Host.Boot.OpenArt(TestAssets);
            new GameObject("Atlases").AddComponent<UiAtlasLoader>().Init(package, false);
            var asked = new List<string>();
            // Records each late-binding request the engine raises for a sprite atlas.
            SpriteAtlasManager.atlasRequested += (name, _) => asked.Add(name);
            var handle = package.LoadAssetAsync<GameObject>("UI_AtlasProbe");
            Frames(1);
            var prefab = handle.GetAssetObject<GameObject>();
            // Loading the prefab raises no request; only instantiating it does.
            Assert.Empty(asked);

            var panel = Object.Instantiate(prefab);
            // Requests arrive in order, one per atlas the prefab uses. The key Home/Top_Bar
            // appears as UI_Home_sTop_uBarAtlas.
            Assert.Equal(new[] { "UI_HomeAtlas", "UI_Home_sTop_uBarAtlas", "OtherAtlas" }, asked);
            Assert.Null(Img(panel, "Img_Coin").sprite);
            Until(() => Img(panel, "Img_Coin").sprite != null && Img(panel, "Img_Bar").sprite != null);
            Assert.Equal(("icon_coin(Clone)", "bar(Clone)"), (Img(panel, "Img_Coin").sprite.name, Img(panel, "Img_Bar").sprite.name));
            Frames(2);
            // No package atlas answers OtherAtlas, so its image stays empty even after more
            // frames.
            Assert.Null(Img(panel, "Img_Other").sprite);

            // Once bound, another copy gets its sprites at once without asking again.
            var again = Object.Instantiate(prefab);
            Assert.Equal("icon_coin(Clone)", Img(again, "Img_Coin").sprite.name);
            // The second copy adds a single request to the three from the first copy.
            Assert.Equal(4, asked.Count);
        }

        [Fact]
        public void J28_OpenAsyncHandsOutThePanelOnlyAfterItsAtlasesArrive()
        {
            var package = Host.Boot.OpenArt(TestAssets);
            var ui = new GameObject("UIRoot").AddComponent<UiManager>();
            ui.Init(ui.transform, new UiPrefabLoader(package));
            GameObject opened = null;
            Sprite coin = null, bar = null;
            // The callback reads the sprites at the moment the panel is handed out, so any
            // non-null value proves the atlases were bound before then.
            ui.StartCoroutine(ui.OpenAsync("UI_AtlasProbe", go =>
            {
                opened = go;
                coin = Img(go, "Img_Coin").sprite;
                bar = Img(go, "Img_Bar").sprite;
            }));
            Until(() => opened != null);
            Assert.Equal("UI_AtlasProbe", opened.name);
            // The opened panel is placed under the UI root the manager was given.
            Assert.Same(ui.transform, opened.transform.parent);
            Assert.Equal(("icon_coin(Clone)", "bar(Clone)"), (coin?.name, bar?.name));
        }
    }
}
