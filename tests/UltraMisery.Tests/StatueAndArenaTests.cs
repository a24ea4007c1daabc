/*
 * Drives the started plug-in through scenes built from game objects, to test how decorative
 * statues and bodies wake into enemies and how arena waves gain support enemies. The constructor
 * resets the static counters and spies on ActivateNextWave.CountEnemies,
 * ActivateNextWave.FixedUpdate and StatueFake.Activate, so a test can see how often they ran and
 * whether the plug-in skipped a wave's FixedUpdate. The helpers build enemies, prefabs,
 * decorations and waves, and each test then runs frames or time and checks the scene and the
 * recorded log. Dispose destroys the prefabs it made, drops their asset entries and restores the
 * scene globals before the base cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UltraMisery.Example;
using UnityEngine;
using Xunit;

namespace UltraMisery.Tests
{
    /// <summary>Decorative statues that wake, and support enemies in arena waves.</summary>
    public sealed class StatueAndArenaTests : PluginTest
    {
        /// <summary>
        /// Address under which the Power prefab is registered in AssetHelper.Prefabs; Power is not
        /// among the types given to EnemyPrefabs in that test.
        /// </summary>
        private const string PowerAddress = "Assets/Prefabs/Enemies/PowerWithSpawnEffect.prefab";
        /// <summary>
        /// Complete adds the script for types listed here and none for others, such as Filth; the
        /// decoration-body test also uses it to check that each woken clone carries its type's
        /// script.
        /// </summary>
        private static readonly Dictionary<EnemyType, Type> Scripts = new Dictionary<EnemyType, Type>
        {
            [EnemyType.Cerberus] = typeof(StatueBoss), [EnemyType.Mannequin] = typeof(Mannequin),
            [EnemyType.Power] = typeof(Power), [EnemyType.Ferryman] = typeof(Ferryman)
        };
        // The decoration prefabs' body meshes, kept for the run: the plug-in keeps the signatures it loaded.
        private static readonly Dictionary<string, Mesh> Bodies = new Dictionary<string, Mesh>
        {
            ["StatuePower"] = Shape("StatuePower", 8), ["Statue"] = Shape("Cerberus", 9),
            ["MannequinPoser"] = Shape("MannequinPoser", 10), ["StatueFerryman"] = Shape("Ferryman", 11)
        };

        /// <summary>
        /// Static because the spy methods are static; counts CountEnemies calls made after the
        /// plug-in's patches.
        /// </summary>
        private static int counted;
        private static int activated;
        /// <summary>
        /// Null until a wave's FixedUpdate runs; afterwards it holds that call's __runOriginal, so
        /// false means the plug-in skipped the original on the latest check.
        /// </summary>
        private static bool? waveRan;
        /// <summary>
        /// Every object made by Prefab, destroyed in Dispose because DontDestroyOnLoad keeps them
        /// alive across scene loads.
        /// </summary>
        private readonly List<GameObject> prefabs = new List<GameObject>();
        /// <summary>
        /// Taken after the base constructor has loaded the test scene, and restored in Dispose
        /// because Play and the arena tests change these globals.
        /// </summary>
        private readonly string scene = SceneHelper.CurrentScene;
        private readonly bool custom = SceneHelper.IsPlayingCustom;

        /// <summary>
        /// The counters are reset before spying because they are shared static fields; the default
        /// priority runs the spies after the plug-in's patches, so they see what the plug-in left.
        /// </summary>
        public StatueAndArenaTests(PluginFixture fixture) : base(fixture)
        {
            counted = activated = 0;
            waveRan = null;
            Spy(AccessTools.Method(typeof(ActivateNextWave), "CountEnemies"), postfix: nameof(Counted));
            Spy(AccessTools.Method(typeof(ActivateNextWave), "FixedUpdate"), postfix: nameof(WaveChecked));
            Spy(AccessTools.Method(typeof(StatueFake), "Activate"), postfix: nameof(Activated));
        }

        private static void Counted() => counted++;
        /// <summary>
        /// Harmony fills __runOriginal with false when a prefix has skipped the original method.
        /// </summary>
        private static void WaveChecked(bool __runOriginal) => waveRan = __runOriginal;
        private static void Activated() => activated++;

        /// <summary>
        /// A substring match over any recorded line, so a test can check just the start of a
        /// message.
        /// </summary>
        private bool Logged(string text) => Log.Any(line => line.Contains(text));

        /// <summary>
        /// Vertex i sits at (i % 2, i / 2 % 2, i / 4), so i = 5 gives (1, 0, 1); the meshes differ
        /// only in name and vertex count, with one triangle each.
        /// </summary>
        private static Mesh Shape(string name, int corners) => new Mesh
        {
            name = name,
            vertices = Enumerable.Range(0, corners).Select(i => new Vector3(i % 2, i / 2 % 2, i / 4)).ToArray(),
            triangles = new[] { 0, 1, 2 }
        };

        /// <summary>
        /// Each state name becomes a clip one second long.
        /// </summary>
        private static RuntimeAnimatorController Controller(string[] states) => new RuntimeAnimatorController
        {
            animationClips = states.Select(s => new AnimationClip { name = s, length = 1f }).ToArray()
        };

        /// <summary>
        /// SetParent with worldPositionStays false and then a world position means the given
        /// position is in world space whatever the parent.
        /// </summary>
        private static GameObject Child(string name, Transform parent, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            return go;
        }

        /// <summary>A complete enemy: identifier, body, its type's script, and a model with an animator, a hitbox and a collider.</summary>
        private static EnemyIdentifier Complete(EnemyType type, Vector3 position, Transform parent, bool active, params string[] states)
        {
            GameObject go = Child(type.ToString(), parent, position);
            go.SetActive(false);
            if (Scripts.TryGetValue(type, out Type script))
                go.AddComponent(script);
            go.AddComponent<Enemy>().health = 10f;
            var eid = go.AddComponent<EnemyIdentifier>();
            eid.enemyType = type;
            // The model child carries the hitbox, collider and animator, while the body and
            // identifier stay on the root.
            GameObject model = Child("Model", go.transform, position);
            model.AddComponent<BoxCollider>();
            model.AddComponent<EnemyIdentifierIdentifier>();
            model.AddComponent<Animator>().runtimeAnimatorController = Controller(states);
            go.SetActive(active);
            return eid;
        }

        /// <summary>A prefab as the game hands it out: kept out of the scene and never live itself.</summary>
        private GameObject Prefab(GameObject go)
        {
            // Inactive so it never runs, and kept out of scene unloads so it survives
            // Host.LoadScene; recorded for Dispose.
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            prefabs.Add(go);
            return go;
        }

        private void EnemyPrefabs(params EnemyType[] types)
        {
            // Each prefab is an inactive complete enemy with a single "Landing" state, which the
            // mannequin test later expects on woken clones.
            var references = new GameObject("References").AddComponent<DefaultReferenceManager>();
            foreach (EnemyType type in types)
                references.enemyPrefabs[type] = Prefab(Complete(type, Vector3.zero, null, false, "Landing").gameObject);
        }

        /// <summary>A decoration with a visible animated model (the animator's states named by its clips).</summary>
        private static T Decoration<T>(string name, Vector3 position, Transform parent, params string[] states) where T : MonoBehaviour
        {
            GameObject go = Child(name, parent, position);
            var decoration = go.AddComponent<T>();
            GameObject model = Child("Model", go.transform, position);
            // The renderer on the model makes the decoration visible.
            model.AddComponent<Renderer>();
            model.AddComponent<Animator>().runtimeAnimatorController = Controller(states);
            return decoration;
        }

        private static Renderer Body(string name, Mesh mesh, Transform parent, Vector3 position)
        {
            GameObject go = Child(name, parent, position);
            // A copy with the same name, vertices and triangles, so the scene body matches the
            // registered prefab's mesh without sharing the same Mesh object.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh.name, vertices = mesh.vertices, triangles = mesh.triangles };
            return go.AddComponent<Renderer>();
        }

        private static void Player(Vector3 position) => Child("Player", null, position).AddComponent<NewMovement>();

        /// <summary>
        /// Passing true includes inactive objects; returns null when nothing has the name.
        /// </summary>
        private static GameObject Named(string name) => UnityEngine.Object.FindObjectsOfType<Transform>(true)
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        /// <summary>Selects the mode, then loads a scene whose objects content builds, so the plug-in caches them on load.</summary>
        private static void Play(string scene, Action content)
        {
            Select(true);
            Host.LoadScene(scene, content);
        }

        /// <summary>The player, and a visible Cerberus statue in a wave with an inactive Cerberus the given distance away.</summary>
        private (StatueFake Statue, EnemyIdentifier Cerberus) CerberusEncounter(string scene, float distance, params string[] states)
        {
            StatueFake statue = null;
            EnemyIdentifier cerberus = null;
            // The locals are filled inside the content callback, which runs during the scene load.
            Play(scene, () =>
            {
                // Gives the plug-in a Cerberus to clone when no authored one pairs with the
                // statue.
                EnemyPrefabs(EnemyType.Cerberus);
                Player(Vector3.zero);
                var wave = new GameObject("Wave").AddComponent<ActivateNextWave>();
                statue = Decoration<StatueFake>("Statue", new Vector3(5, 0, 0), wave.transform, states);
                // Statue at (5, 0, 0) and Cerberus at (5, 0, distance), so distance is exactly
                // their separation.
                cerberus = Complete(EnemyType.Cerberus, new Vector3(5, 0, distance), wave.transform, false);
                // The first test expects the conversion to clear this flag.
                cerberus.dontCountAsKills = true;
            });
            return (statue, cerberus);
        }

        [Fact]
        public void VisibleCerberusStatuePlaysAwakenThenActivatesItsAuthoredCerberus()
        {
            (StatueFake statue, EnemyIdentifier cerberus) = CerberusEncounter("Test Scene", 0.5f, "Awaken");

            // Half a second in, the statue is still playing Awaken, its Cerberus is still inactive
            // and the wave's check is skipped.
            RunFor(0.5f);
            Frames(2);
            Assert.True(statue.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Awaken"));
            Assert.False(cerberus.gameObject.activeSelf);
            Assert.False(waveRan); // the wave waits for the pending awakening
            // Runs a further 12.5 seconds, long enough for the awakening to finish.
            Host.RunFor(12.5f, 0.1f);

            Assert.True(cerberus.gameObject.activeInHierarchy);
            Assert.False(cerberus.dontCountAsKills);
            // A destroyed Unity object compares as false, so this asserts that the statue is gone.
            Assert.False(statue);
            Assert.True(counted > 0);
            Assert.True(waveRan);
            // The logged position is the paired Cerberus's, (5, 0, 0.5), not the statue's.
            Assert.True(Logged("Statue conversion spawned Cerberus: scene=Test Scene, statue=Statue, position=(5.00, 0.00, 0.50)."));
        }

        /// <summary>
        /// In this scene the statue's own Activate runs once and the plug-in converts nothing.
        /// </summary>
        [Fact]
        public void InLevelZeroFiveTheStatueRunsItsOwnActivation()
        {
            (StatueFake statue, EnemyIdentifier cerberus) = CerberusEncounter("Level 0-5", 0.5f, "Awaken");

            RunFor(0.6f);

            Assert.Equal(1, activated);
            Assert.True(statue.enabled);
            Assert.False(cerberus.gameObject.activeSelf);
            Assert.False(waveRan);
            Assert.False(Logged("Statue conversion spawned"));
        }

        /// <summary>Only an inactive Cerberus within 0.75 units is the statue's; otherwise a prefab clone takes its place.</summary>
        [Theory]
        [InlineData(0.7f, true)]
        [InlineData(0.8f, false)]
        public void StatuePairsWithAnAuthoredCerberusWithinThreeQuartersOfAUnit(float distance, bool paired)
        {
            (StatueFake statue, EnemyIdentifier cerberus) = CerberusEncounter("Test Scene", distance);

            // 0.7 lies inside and 0.8 outside the 0.75 pairing distance.
            RunFor(0.6f);

            Assert.False(statue);
            Assert.True(cerberus.gameObject.activeSelf); // paired, or woken with the wave's other Cerberus
            GameObject clone = Named("UltraMisery Awakened Decorative Cerberus");
            Assert.Equal(paired, clone == null);
            Assert.True(paired || clone.activeInHierarchy);
            // Unpaired, the log gives the statue's own position (5, 0, 0), where the clone takes
            // its place.
            Assert.True(Logged($"statue=Statue, position={(paired ? cerberus.transform.position : new Vector3(5, 0, 0))}."));
        }

        [Fact]
        public void StatueActivatorIsRemovedUnlessItsParentHoldsAnActiveStatueFake()
        {
            // Three activators: one beside an active statue, one beside an inactive statue and one
            // with no statue at all.
            var withStatue = new GameObject("With statue");
            Decoration<StatueFake>("Statue", Vector3.zero, withStatue.transform);
            var kept = Child("Activator", withStatue.transform, Vector3.zero).AddComponent<StatueActivator>();
            var withHidden = new GameObject("With hidden statue");
            Decoration<StatueFake>("Statue", Vector3.zero, withHidden.transform).gameObject.SetActive(false);
            var hidden = Child("Activator", withHidden.transform, Vector3.zero).AddComponent<StatueActivator>();
            var alone = Child("Activator", new GameObject("Alone").transform, Vector3.zero).AddComponent<StatueActivator>();
            Select(true);

            Frames(2);

            // Only the activator next to an active StatueFake survives the plug-in's pass.
            Assert.True(kept);
            Assert.False(hidden);
            Assert.False(alone);
        }

        [Fact]
        public void MannequinPosersWakeOnePerIntervalNearestFirstInFrontOfTheirDecoration()
        {
            // The decorations are created in the order Far, Near, Mid, so the release order cannot
            // simply follow creation order.
            Play("Test Scene", () =>
            {
                EnemyPrefabs(EnemyType.Mannequin);
                Player(Vector3.zero);
                Decoration<MannequinPoses>("Far", new Vector3(10, 0, 0), null);
                Decoration<MannequinPoses>("Near", new Vector3(4, 0, 0), null);
                Decoration<MannequinPoses>("Mid", new Vector3(7, 0, 0), null);
            });

            var released = new List<(string Name, float Time)>();
            // At most 240 frames, stopping once all three have been released.
            for (int i = 0; i < 240 && released.Count < 3; i++)
            {
                Frames(1);
                // Skip takes only the lines logged since the last frame; the name sits between
                // "statue=" and the next comma, and it is stamped with that frame's Time.time.
                foreach (string line in Log.Where(l => l.StartsWith("Statue conversion spawned Mannequin")).Skip(released.Count).ToArray())
                    released.Add((line.Split("statue=")[1].Split(',')[0], Time.time));
            }
            Frames(2);

            Assert.Equal(new[] { "Near", "Mid", "Far" }, released.Select(r => r.Name));
            for (int i = 1; i < released.Count; i++)
                Assert.InRange(released[i].Time - released[i - 1].Time, StatueEncounterRules.MannequinActivationInterval - 0.01f, 0.72f);
            EnemyIdentifier[] woken = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>()
                .Where(e => e.name == "UltraMisery Awakened Decorative Mannequin").ToArray();
            Assert.Equal(new[] { 4f, 7f, 10f }, woken.Select(e => e.transform.position.x).OrderBy(x => x));
            Assert.All(woken, e =>
            {
                Assert.Equal(2f, e.transform.position.z, 3);
                Assert.True(e.GetComponent<Mannequin>() && !e.dead);
                Assert.True(e.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Landing"));
            });
        }

        [Fact]
        public void PlainMeshRenderersOfDecorationBodiesAreRecognisedAndWake()
        {
            foreach (KeyValuePair<string, Mesh> body in Bodies)
            {
                var prefab = new GameObject(body.Key);
                prefab.AddComponent<MeshFilter>().sharedMesh = body.Value;
                prefab.AddComponent<Renderer>();
                // Registers each body prefab at the decoration address built from its key, for the
                // plug-in to load the mesh signatures it compares.
                AssetHelper.Prefabs["Assets/Prefabs/Levels/Decorations/" + body.Key + ".prefab"] = Prefab(prefab);
            }
            AssetHelper.Prefabs[PowerAddress] = Prefab(Complete(EnemyType.Power, Vector3.zero, null, false).gameObject);
            Renderer power = null, cerberus = null, ferryman = null;
            Play("Test Scene", () =>
            {
                EnemyPrefabs(EnemyType.Cerberus, EnemyType.Mannequin, EnemyType.Ferryman);
                Player(Vector3.zero);
                power = Body("PowerStatue", Bodies["StatuePower"], null, new Vector3(0, 0, 10));
                cerberus = Body("CerberusStatue", Bodies["Statue"], null, new Vector3(10, 0, 0));
                Body("MannequinStatue", Bodies["MannequinPoser"], null, new Vector3(-10, 0, 0));
                ferryman = Body("FerrymanStatue", Bodies["StatueFerryman"], null, new Vector3(0, 0, -10));
                Body("UnderEnemy", Bodies["Statue"], Complete(EnemyType.Cerberus, new Vector3(20, 0, 0), null, true).transform, new Vector3(20, 0, 0));
                Body("UnderStatueFake", Bodies["Statue"], new GameObject("Fake").AddComponent<StatueFake>().transform, new Vector3(30, 0, 0));
                Body("UnderPoses", Bodies["MannequinPoser"], new GameObject("Poses").AddComponent<MannequinPoses>().transform, new Vector3(40, 0, 0));
            });

            Assert.True(Logged("Recognized decorative Power body: scene=Test Scene, object=PowerStatue"));
            Assert.True(Logged("Recognized decorative Cerberus body: scene=Test Scene, object=CerberusStatue"));
            Assert.True(Logged("Recognized decorative Mannequin body: scene=Test Scene, object=MannequinStatue"));
            Assert.True(Logged("Recognized decorative Ferryman body: scene=Test Scene, object=FerrymanStatue"));
            Assert.False(Logged("object=Under"));
            RunFor(1f);

            foreach (EnemyType type in new[] { EnemyType.Power, EnemyType.Cerberus, EnemyType.Mannequin, EnemyType.Ferryman })
            {
                GameObject woken = Named("UltraMisery Awakened Decorative " + type);
                Assert.True(woken && woken.activeInHierarchy && woken.GetComponent(Scripts[type]), type.ToString());
            }
            // Power spawns in front of its statue, so the body stays, while the Cerberus and
            // Ferryman bodies are replaced.
            Assert.True(power); // a Power spawns in front of its statue
            Assert.False(cerberus);
            Assert.False(ferryman);
        }

        [Fact]
        public void SpawnInFrontHoldsForPowerAndMannequinOnly()
        {
            Assert.True(StatueSpawnRules.SpawnInFront(EnemyType.Power));
            Assert.True(StatueSpawnRules.SpawnInFront(EnemyType.Mannequin));
            Assert.False(StatueSpawnRules.SpawnInFront(EnemyType.Cerberus));
        }

        // ---- Arena support enemies ----

        private static readonly string[] Injected = { "UltraMisery Injected Flies", "UltraMisery Injected Seraph", "UltraMisery Injected Mannequin" };

        private void Ground()
        {
            // Registers layer 8 as the environment mask; the 200 × 200 box centred at y = -0.5 and
            // 1 unit high has its top face at y = 0.
            LayerMaskDefaults.Masks[LMD.Environment] = 1 << 8;
            GameObject ground = Child("Ground", null, new Vector3(0, -0.5f, 0));
            ground.layer = 8;
            ground.AddComponent<BoxCollider>().size = new Vector3(200, 1, 200);
        }

        /// <summary>
        /// Each position gets an inactive Filth as a child of the wave.
        /// </summary>
        private static ActivateNextWave Wave(string name, Transform parent, params Vector3[] enemies)
        {
            var wave = Child(name, parent, Vector3.zero).AddComponent<ActivateNextWave>();
            foreach (Vector3 position in enemies)
                Complete(EnemyType.Filth, position, wave.transform, false);
            return wave;
        }

        /// <summary>
        /// Includes inactive children and keeps hierarchy order, which the tests compare against
        /// Injected.
        /// </summary>
        private static string[] InjectedIn(Transform wave) =>
            wave.GetComponentsInChildren<EnemyIdentifier>(true).Select(e => e.name).Where(n => n.StartsWith("UltraMisery Injected")).ToArray();

        /// <summary>Builds an arena inactive, so its Awake runs when it is switched on with its waves in place.</summary>
        private static Arena BuildArena(Func<Transform, ActivateNextWave[]> waves)
        {
            // The arena object starts inactive so that its Awake sees the assigned waves once it
            // is activated.
            var go = new GameObject("Arena");
            go.SetActive(false);
            var arena = go.AddComponent<Arena>();
            arena.waves = waves(go.transform);
            return arena;
        }

        [Fact]
        public void ArenaWavesGainInactiveSupportEnemiesNearTheirEnemies()
        {
            Ground();
            EnemyPrefabs(EnemyType.Flies, EnemyType.Seraph, EnemyType.Mannequin);
            var anchor = new Vector3(3, 0, 3);
            ActivateNextWave wave = null, radius = null, tree = null;
            Arena arena = BuildArena(root => new[]
            {
                wave = Wave("Wave 1", root, anchor),
                radius = Wave("Spawner Wave", root, anchor),
                tree = Wave("SuicideTree Wave", root, anchor),
                Wave("Empty Wave", root)
            });
            // The spawner marks this wave, and the "SuicideTree" name marks the next one, so
            // neither should get support enemies.
            radius.gameObject.AddComponent<EnemySpawnRadius>();
            Select(true);

            arena.gameObject.SetActive(true);

            // Only the plain wave gets all three, in the order Flies, Seraph, Mannequin.
            Assert.Equal(Injected, InjectedIn(wave.transform));
            Assert.Empty(InjectedIn(radius.transform));
            Assert.Empty(InjectedIn(tree.transform));
            foreach (string name in Injected)
            {
                Transform added = wave.transform.Find(name);
                Assert.False(added.gameObject.activeSelf);
                // Each added enemy starts inactive, between 0.8 and 4.5 units from the Filth in
                // the horizontal plane.
                Assert.InRange(new Vector2(added.position.x - anchor.x, added.position.z - anchor.z).magnitude, 0.8f, 4.5f);
            }
        }

        /// <summary>Injected support enemies stand at least 2.5 units apart, and an existing one keeps its spot and its type.</summary>
        [Theory]
        [InlineData("mode off")]
        [InlineData("custom level")]
        [InlineData("sandbox")]
        public void ArenaWavesAreLeftAloneOutsideTheModeInCustomLevelsAndInSandbox(string where)
        {
            Ground();
            EnemyPrefabs(EnemyType.Flies, EnemyType.Seraph, EnemyType.Mannequin);
            ActivateNextWave wave = null;
            Arena arena = BuildArena(root => new[] { wave = Wave("Wave", root, Vector3.zero) });
            // Only the "mode off" case leaves the mode deselected; the other two turn it on and
            // block injection by other means.
            Select(where != "mode off");
            SceneHelper.IsPlayingCustom = where == "custom level";
            if (where == "sandbox")
                new GameObject("Sandbox").AddComponent<SandboxNavmesh>();

            arena.gameObject.SetActive(true);

            Assert.Empty(InjectedIn(wave.transform));
        }

        [Fact]
        public void PlacementKeepsSupportEnemiesTwoAndAHalfUnitsApart()
        {
            Ground();
            EnemyPrefabs(EnemyType.Flies, EnemyType.Seraph, EnemyType.Mannequin);
            ActivateNextWave wave = null;
            Arena arena = BuildArena(root => new[] { wave = Wave("Wave", root, Vector3.zero) });
            Complete(EnemyType.Flies, new Vector3(0.9f, 1.35f, 0), wave.transform, false);
            Select(true);

            arena.gameObject.SetActive(true);

            Assert.Equal(Injected.Skip(1), InjectedIn(wave.transform));
            Vector3[] support = wave.GetComponentsInChildren<EnemyIdentifier>(true)
                .Where(e => e.enemyType != EnemyType.Filth).Select(e => e.transform.position).ToArray();
            // Two new support enemies plus the existing Flies; height is ignored, and every pair
            // must be at least 2.5 apart horizontally.
            Assert.Equal(3, support.Length);
            foreach (Vector3 a in support)
                foreach (Vector3 b in support.Where(b => b != a))
                    Assert.True(new Vector2(a.x - b.x, a.z - b.z).magnitude >= 2.5f, $"{a} {b}");
        }

        [Fact]
        public void ActivateArenaSpawnsAndCountsTheInjectedEnemies()
        {
            Ground();
            EnemyPrefabs(EnemyType.Flies, EnemyType.Seraph, EnemyType.Mannequin);
            ActivateNextWave wave = Wave("Wave", null, Vector3.zero);
            var trigger = new GameObject("Trigger").AddComponent<ActivateArena>();
            // Child 0 is the wave's only Filth.
            trigger.enemies = new[] { wave.transform.GetChild(0).gameObject };
            Select(true);

            trigger.Activate();

            // The trigger's list grows from the Filth to the Filth plus the three injected
            // enemies.
            Assert.Equal(new[] { "Filth" }.Concat(Injected), trigger.enemies.Select(e => e.name));
            Assert.True(counted > 0);
        }

        [Fact]
        public void FirstSpawnOfASubwaveAddsTheInjectedEnemiesToItsCount()
        {
            Ground();
            EnemyPrefabs(EnemyType.Flies, EnemyType.Seraph, EnemyType.Mannequin);
            ActivateNextWave next = Wave("Next Wave", null, Vector3.zero);
            // With 1 counted enemy plus three injected, the count becomes 4.
            next.enemyCount = 1;
            var controller = new GameObject("Previous Wave").AddComponent<ActivateNextWave>();
            controller.nextEnemies = new[] { next.transform.GetChild(0).gameObject };
            Select(true);

            // Invoke with a delay of 0 queues SpawnEnemy, and the next frame runs it.
            controller.Invoke("SpawnEnemy", 0f);
            Frames(1);

            Assert.Equal(new[] { "Filth" }.Concat(Injected), controller.nextEnemies.Select(e => e.name));
            Assert.Equal(4, next.enemyCount);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithoutAPrefabOrASpotAWarningIsLoggedAndNothingAdded(bool ground)
        {
            if (ground)
                Ground();
            // No Seraph prefab is registered, so a warning for it is expected in both cases.
            EnemyPrefabs(EnemyType.Flies, EnemyType.Mannequin);
            ActivateNextWave wave = null;
            Arena arena = BuildArena(root => new[] { wave = Wave("Wave", root, Vector3.zero) });
            Select(true);

            arena.gameObject.SetActive(true);

            // With ground, Flies and Mannequin are placed; without it, no spot is found and
            // nothing is added.
            Assert.Equal(ground ? new[] { Injected[0], Injected[2] } : new string[0], InjectedIn(wave.transform));
            Assert.True(Logged("Could not find the Seraph prefab for arena injection."));
            Assert.Equal(!ground, Logged("No safe reachable placement was found for Flies in arena wave Wave; skipped injection."));
        }

        [Fact]
        public void InfinitePuppetSpawnerWavesAreRecognised()
        {
            // Plain stays unmarked; the others count by an EnemySpawnRadius in a child, one in an
            // ancestor, or by a suicidetree name.
            var plain = new GameObject("Wave");
            var withSpawner = new GameObject("Wave");
            Child("Spawner", withSpawner.transform, Vector3.zero).AddComponent<EnemySpawnRadius>();
            var underSpawner = Child("Wave", new GameObject("Spawner").AddComponent<EnemySpawnRadius>().transform, Vector3.zero);

            Assert.False(ArenaSupportEnemyPatch.IsInfinitePuppetSpawnerWave(plain.transform));
            Assert.True(ArenaSupportEnemyPatch.IsInfinitePuppetSpawnerWave(withSpawner.transform));
            Assert.True(ArenaSupportEnemyPatch.IsInfinitePuppetSpawnerWave(underSpawner.transform));
            Assert.True(ArenaSupportEnemyPatch.IsInfinitePuppetSpawnerWave(new GameObject("suicidetree (3)").transform));
        }

        public override void Dispose()
        {
            // Destroying the prefabs first means any AssetHelper entry that pointed at them now
            // compares as false and is removed below.
            foreach (GameObject prefab in prefabs)
                UnityEngine.Object.DestroyImmediate(prefab);
            foreach (string address in AssetHelper.Prefabs.Keys.ToArray())
                if (!AssetHelper.Prefabs[address])
                    AssetHelper.Prefabs.Remove(address);
            LayerMaskDefaults.Masks.Remove(LMD.Environment);
            SceneHelper.CurrentScene = scene;
            SceneHelper.IsPlayingCustom = custom;
            // The base cleanup runs last, unhooking the log, removing the spies and turning off
            // the mode and cheats.
            base.Dispose();
        }
    }
}
