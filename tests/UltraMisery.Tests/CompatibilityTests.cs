/*
 * Integration tests that check the plugin against Healthbars, AllEnemiesEnragable,
 * AngryLevelLoader and UKMDUnlocker. Each test snapshots the static game and loader state in the
 * constructor and writes it back in Dispose. Harmony spies (SeeRun, SeeCommit) record into static
 * fields which originals ran, which were skipped, and what argument reached CommitLoadout. The
 * final theory tests Rules.BlocksCheatEvent directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AllEnemiesEnragable;
using AngryLevelLoader.Managers;
using HarmonyLib;
using UltraMisery.Example;
using UltraMisery.LevelOverrides;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace UltraMisery.Tests
{
    /// <summary>Runs a class's tests in the order they are declared.</summary>
    public sealed class DeclarationOrder : ITestCaseOrderer
    {
        /// <summary>
        /// Test cases are sorted by the metadata token of their reflected method. The cast assumes
        /// xunit's reflection-backed method info.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
    }

    /// <summary>
    /// The forced global buffs and the other plug-ins. The health-bar guards are
    /// checked first: the plug-in installs them once per process, so a restart does not bring them back.
    /// </summary>
    [TestCaseOrderer("UltraMisery.Tests.DeclarationOrder", "UltraMisery.Tests")]
    public sealed class CompatibilityTests : PluginTest
    {
        /// <summary>
        /// This list is static because Harmony spies must be static methods. The constructor clears
        /// it, so each test sees only its own "Type.Method" entries, prefixed with "skipped " when
        /// the original did not run.
        /// </summary>
        private static readonly List<string> ran = new List<string>();
        /// <summary>
        /// Holds the argument the CommitLoadout spy saw. The constructor does not reset it.
        /// </summary>
        private static ForcedLoadout committed;
        /// <summary>
        /// Postfixes on EnemyIdentifier.Start are inspected to see whose enemy-spawn hook is
        /// installed.
        /// </summary>
        private readonly MethodInfo enemyStart = AccessTools.Method(typeof(EnemyIdentifier), nameof(EnemyIdentifier.Start));
        /// <summary>
        /// The snapshot fields below hold every static value the tests overwrite, so Dispose can
        /// put them back.
        /// </summary>
        private readonly bool sand, radiance, enrage, inited, customLevel;
        private readonly List<AngryDifficulty> difficulties;
        private readonly AngryDifficulty current;
        private readonly int savedIndex, ukmdIdx;
        private readonly DifficultyField field;
        private readonly string scene;

        public CompatibilityTests(PluginFixture fixture) : base(fixture)
        {
            // One frame with the mode off, so flags a previous test left forced are given back first.
            Frames(1);
            (sand, radiance, enrage) = (OptionsManager.forceSand, OptionsManager.forceRadiance, AllEnemiesEnragablePlugin.ForceEnrage);
            (inited, difficulties, current) = (AngryDifficultyManager._inited, AngryDifficultyManager.difficulties, AngryDifficultyManager.current);
            (field, customLevel, scene) = (ConfigManager.difficultyField, AngrySceneManager.isInCustomLevel, SceneHelper.CurrentScene);
            (savedIndex, ukmdIdx) = (AngryDifficultyManager.savedIndex, UKMDUnlocker.Compat.AngryFix.ukmdIdx);
            // The constructor starts each test with an empty difficulty list, no current entry and
            // _inited false, so Init acts as a first run; the real list is kept in difficulties.
            AngryDifficultyManager.difficulties = new List<AngryDifficulty>();
            AngryDifficultyManager._inited = false;
            AngryDifficultyManager.current = null;
            ran.Clear();
        }

        /// <summary>
        /// Restoring after the extra frame means the snapshot wins over anything the plugin gives
        /// back during that frame.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Frames(1);
            (OptionsManager.forceSand, OptionsManager.forceRadiance, AllEnemiesEnragablePlugin.ForceEnrage) = (sand, radiance, enrage);
            (AngryDifficultyManager._inited, AngryDifficultyManager.difficulties, AngryDifficultyManager.current) = (inited, difficulties, current);
            (ConfigManager.difficultyField, AngrySceneManager.isInCustomLevel, SceneHelper.CurrentScene) = (field, customLevel, scene);
            (AngryDifficultyManager.savedIndex, UKMDUnlocker.Compat.AngryFix.ukmdIdx) = (savedIndex, ukmdIdx);
        }

        /// <summary>
        /// Harmony injects the original method and __runOriginal; in a postfix, false means a
        /// prefix skipped the original.
        /// </summary>
        private static void SeeRun(MethodBase __originalMethod, bool __runOriginal) =>
            ran.Add((__runOriginal ? "" : "skipped ") + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name);

        private static void SeeCommit(ForcedLoadout loadout) => committed = loadout;

        /// <summary>
        /// The enemy is built normally first and only then marked dead or puppet.
        /// </summary>
        private static EnemyIdentifier Unsuitable(EnemyType type, bool dead = false, bool puppet = false)
        {
            EnemyIdentifier eid = Enemy(type, Vector3.zero);
            (eid.dead, eid.puppet) = (dead, puppet);
            return eid;
        }

        /// <summary>
        /// DestroyImmediate removes the component at once, so it is already gone on the next frame.
        /// </summary>
        private static EnemyIdentifier Without<T>() where T : Component
        {
            EnemyIdentifier eid = Enemy(EnemyType.Filth, Vector3.zero);
            Object.DestroyImmediate(eid.GetComponent<T>());
            return eid;
        }

        /// <summary>
        /// In the first half, with the plugin's guards alone, the puppet bar skips Start and Update
        /// and is destroyed (a destroyed Unity object tests false), while the normal bar runs both.
        /// Both Starts are logged before either Update.
        /// </summary>
        [Fact]
        public void HealthbarsGetTheSafeProxyAndNoBarOnUnsuitableEnemies()
        {
            Select(true);
            Spy(AccessTools.Method(typeof(Healthbar), "Start"), postfix: nameof(SeeRun));
            Spy(AccessTools.Method(typeof(Healthbar), "Update"), postfix: nameof(SeeRun));
            var unsafeBar = new GameObject("Healthbar").AddComponent<Healthbar>();
            unsafeBar.enemy = Unsuitable(EnemyType.Filth, puppet: true);
            var bar = new GameObject("Healthbar").AddComponent<Healthbar>();
            bar.enemy = Enemy(EnemyType.Filth, Vector3.zero);
            Frames(1);
            Assert.Equal(new[] { "skipped Healthbar.Start", "Healthbar.Start", "skipped Healthbar.Update", "Healthbar.Update" }, ran);
            Assert.False(unsafeBar);
            Assert.True(bar);

            Patch[] restored = null;
            Healthbars.Plugin healthbars = null;
            try
            {
                // In the second half, after a restart with Healthbars loaded, only the plugin's
                // SafeHealthbarsEnemySpawned postfix is on EnemyIdentifier.Start, at Normal
                // priority, in place of Healthbars' EnemySpawned.
                Restart();
                healthbars = Host.Load<Healthbars.Plugin>();
                Frames(1);
                Patch proxy = Assert.Single(Harmony.GetPatchInfo(enemyStart).Postfixes, p => p.owner == Plugin.PluginGuid && p.PatchMethod.Name == "SafeHealthbarsEnemySpawned");
                Assert.Equal(Priority.Normal, proxy.priority);
                Assert.DoesNotContain(Harmony.GetPatchInfo(enemyStart).Postfixes, p => p.PatchMethod.Name == "EnemySpawned");
                Assert.Contains(Log, line => line.StartsWith("Healthbars compatibility enabled"));

                // A bar must appear only for the suitable Filth. Dead, puppet, HideousMass,
                // Stalker, and enemies missing Enemy or Collider get none, so the only bars are
                // the earlier one and this one.
                Select(true);
                EnemyIdentifier suitable = Enemy(EnemyType.Filth, Vector3.zero);
                Unsuitable(EnemyType.Filth, dead: true);
                Unsuitable(EnemyType.Filth, puppet: true);
                Unsuitable(EnemyType.HideousMass);
                Unsuitable(EnemyType.Stalker);
                Without<Enemy>();
                Without<Collider>();
                Frames(1);
                Assert.Equal(new[] { bar.enemy, suitable }, Object.FindObjectsOfType<Healthbar>().Select(b => b.enemy));
            }
            finally
            {
                // The callback runs inside the restart and snapshots the postfixes there. After
                // the plugin's teardown, Healthbars' own EnemySpawned must be back at Normal
                // priority.
                Restart(() =>
                {
                    restored = Harmony.GetPatchInfo(enemyStart).Postfixes.ToArray();
                    Host.Unload(healthbars);
                    new Harmony("Healthbars").UnpatchAll("Healthbars");
                });
            }
            Patch original = Assert.Single(restored, p => p.owner == "Healthbars");
            Assert.Equal((nameof(Healthbars.Patches.EnemyPatch.EnemySpawned), Priority.Normal), (original.PatchMethod.Name, original.priority));
        }

        /// <summary>
        /// Starting from (false, true, false), turning the mode on forces all three flags. Clearing
        /// two of them is undone after one frame, which shows they are forced every frame. Turning
        /// the mode off gives back (false, true, false).
        /// </summary>
        [Fact]
        public void ModeForcesSandRadianceAndEnrageEveryFrameAndRestoresThemAfter()
        {
            var plugin = Host.Load<AllEnemiesEnragablePlugin>();
            try
            {
                (OptionsManager.forceSand, OptionsManager.forceRadiance, AllEnemiesEnragablePlugin.ForceEnrage) = (false, true, false);
                Select(true);
                Frames(1);
                Assert.Contains("Forcing Sanded, Radiant, and universal Enrage internally without enabling cheats.", Log);
                (OptionsManager.forceSand, AllEnemiesEnragablePlugin.ForceEnrage) = (false, false);
                Frames(1);
                Assert.Equal((true, true, true), (OptionsManager.forceSand, OptionsManager.forceRadiance, AllEnemiesEnragablePlugin.ForceEnrage));

                Select(false);
                Frames(1);
                Assert.Equal((false, true, false), (OptionsManager.forceSand, OptionsManager.forceRadiance, AllEnemiesEnragablePlugin.ForceEnrage));
            }
            finally
            {
                Host.Unload(plugin);
            }
        }

        /// <summary>
        /// With (true, false, false) captured and the mode on for two frames, the flags read inside
        /// the restart callback must already equal the captured values.
        /// </summary>
        [Fact]
        public void CapturedFlagsAreRestoredWhenThePluginIsDestroyedWhileOn()
        {
            (OptionsManager.forceSand, OptionsManager.forceRadiance, AllEnemiesEnragablePlugin.ForceEnrage) = (true, false, false);
            Select(true);
            Frames(2);
            (bool, bool, bool) afterDestroy = default;
            Restart(() => afterDestroy = (OptionsManager.forceSand, OptionsManager.forceRadiance, AllEnemiesEnragablePlugin.ForceEnrage));
            Assert.Equal((true, false, false), afterDestroy);
        }

        /// <summary>
        /// Calling Init twice still leaves one ULTRAMISERY entry, with base difficulty 5. Selecting
        /// it turns the mode on, and selecting Standard or unsetting the entry turns it off.
        /// SetDifficultyFromPrefs then lands on whichever entry was last chosen.
        /// </summary>
        [Fact]
        public void LevelLoaderListsUltraMiseryOnceAndItsEntrySelectsTheMode()
        {
            var standard = new AngryDifficulty("Standard", 3);
            AngryDifficultyManager.difficulties.Add(standard);
            AngryDifficultyManager.savedIndex = 0;
            AngryDifficultyManager.Init();
            AngryDifficultyManager.Init();
            AngryDifficulty entry = Assert.Single(AngryDifficultyManager.difficulties, d => d.name == "ULTRAMISERY");
            Assert.Equal(5, entry.baseDifficulty);

            entry.SetDifficulty();
            Assert.True(UltraMiseryState.IsActive);
            AngryDifficultyManager.SetDifficultyFromPrefs();
            Assert.Same(entry, AngryDifficultyManager.current);
            Assert.True(UltraMiseryState.IsActive);
            standard.SetDifficulty();
            Assert.False(UltraMiseryState.IsActive);
            entry.SetDifficulty();
            entry.UnsetDifficulty();
            Assert.False(UltraMiseryState.IsActive);
            AngryDifficultyManager.SetDifficultyFromPrefs();
            Assert.Same(standard, AngryDifficultyManager.current);
        }

        /// <summary>
        /// With UKMDUnlocker loaded and Init run in the restart, the list reads UKMD then
        /// ULTRAMISERY. The difficulty field's values stay empty until a frame passes, and then
        /// both they and the dropdown show only ULTRAMISERY.
        /// </summary>
        [Fact]
        public void LevelLoaderInitialisedFirstGetsTheEntryTheDropdownValueAndOneUkmd()
        {
            var ui = new GameObject("Difficulty field").AddComponent<DifficultyFieldUi>();
            ui.difficultyList = ui.gameObject.AddComponent<Dropdown>();
            ConfigManager.difficultyField = new DifficultyField { currentUi = ui };
            var unlocker = Host.Load<UKMDUnlocker.Plugin>();
            try
            {
                Restart(AngryDifficultyManager.Init);
                Assert.Equal(new[] { "UKMD", "ULTRAMISERY" }, AngryDifficultyManager.difficulties.Select(d => d.name));
                Assert.Empty(ConfigManager.difficultyField.internalDifficultyField.values);
                Frames(1);
                Assert.Equal(new[] { "ULTRAMISERY" }, ConfigManager.difficultyField.internalDifficultyField.values);
                Assert.Equal(new[] { "ULTRAMISERY" }, ui.difficultyList.options.Select(o => o.text));

                // Resetting ukmdIdx to -1 and calling Init again must add no second UKMD and must
                // set ukmdIdx to 0.
                UKMDUnlocker.Compat.AngryFix.ukmdIdx = -1;
                AngryDifficultyManager.Init();
                Assert.Equal(new[] { "UKMD", "ULTRAMISERY" }, AngryDifficultyManager.difficulties.Select(d => d.name));
                Assert.Equal(0, UKMDUnlocker.Compat.AngryFix.ukmdIdx);
            }
            finally
            {
                Host.Unload(unlocker);
                new Harmony("com.whyis2plus2.UKMDUnlocker").UnpatchAll("com.whyis2plus2.UKMDUnlocker");
            }
        }

        [Fact]
        public void FindNamedEntryGivesTheFirstMatchOrMinusOne()
        {
            var list = new List<AngryDifficulty> { new AngryDifficulty("Standard", 3), new AngryDifficulty("UKMD", 5), new AngryDifficulty("UKMD", 5) };
            FieldInfo name = AccessTools.Field(typeof(AngryDifficulty), nameof(AngryDifficulty.name));
            // With UKMD at indices 1 and 2, the first match (1) is returned. The lowercase name
            // matches nothing and gives -1, so the comparison is case-sensitive.
            Assert.Equal(1, AngryCompatibility.FindNamedEntry(list, name, "UKMD"));
            Assert.Equal(-1, AngryCompatibility.FindNamedEntry(list, name, "ukmd"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CustomLevelsDropForcedLoadoutsAndTheChristmasCheatScreen(bool custom)
        {
            // On a custom level the forced loadouts are dropped when the scene loads, and dropped
            // again after ResetWeapons and ResetFists. A commit must reach the spy as null, and
            // SetLoadout, ForceWeapon and the cheat screen's Update are skipped. On a non-custom
            // level everything runs unchanged.
            AngrySceneManager.isInCustomLevel = custom;
            Select(true);
            GunSetter guns = null;
            FistControl fists = null;
            Host.LoadScene(Rules.ChristmasLevel, () =>
            {
                guns = new GameObject("Guns").AddComponent<GunSetter>();
                var arms = new GameObject("Arms");
                arms.SetActive(false);
                fists = arms.AddComponent<FistControl>();
                (guns.forcedLoadout, fists.forcedLoadout) = (new ForcedLoadout(), new ForcedLoadout());
                new GameObject("Port to RUDE").AddComponent<OnCheatsEnable>();
            });
            Assert.Equal((custom, custom), (guns.forcedLoadout == null, fists.forcedLoadout == null));
            (guns.forcedLoadout, fists.forcedLoadout) = (new ForcedLoadout(), new ForcedLoadout());
            guns.ResetWeapons();
            fists.ResetFists();
            Assert.Equal((custom, custom), (guns.forcedLoadout == null, fists.forcedLoadout == null));
            var loadout = new ForcedLoadout();
            Spy(AccessTools.Method(typeof(PlayerLoadoutTarget), nameof(PlayerLoadoutTarget.CommitLoadout)), prefix: nameof(SeeCommit));
            new PlayerLoadoutTarget().CommitLoadout(loadout);
            Assert.Same(custom ? null : loadout, committed);

            Spy(AccessTools.Method(typeof(PlayerLoadout), nameof(PlayerLoadout.SetLoadout)), postfix: nameof(SeeRun));
            Spy(AccessTools.Method(typeof(GunSetter), nameof(GunSetter.ForceWeapon)), postfix: nameof(SeeRun));
            Spy(AccessTools.Method(typeof(OnCheatsEnable), nameof(OnCheatsEnable.Update)), postfix: nameof(SeeRun));
            new PlayerLoadout().SetLoadout();
            guns.ForceWeapon();
            Frames(1);
            string skipped = custom ? "skipped " : "";
            Assert.Equal(new[] { skipped + "PlayerLoadout.SetLoadout", skipped + "GunSetter.ForceWeapon", skipped + "OnCheatsEnable.Update" }, ran);
        }

        /// <summary>
        /// Blocking needs a custom level, the exact level name (a trailing space fails) and the
        /// exact object name (a lowercase "p" fails).
        /// </summary>
        [Theory]
        [InlineData(true, Rules.ChristmasLevel, "Port to RUDE", true)]
        [InlineData(false, Rules.ChristmasLevel, "Port to RUDE", false)]
        [InlineData(true, Rules.ChristmasLevel + " ", "Port to RUDE", false)]
        [InlineData(true, Rules.ChristmasLevel, "port to RUDE", false)]
        public void OnlyTheChristmasLevelsCheatScreenIsBlocked(bool custom, string level, string objectName, bool blocked) =>
            Assert.Equal(blocked, Rules.BlocksCheatEvent(custom, level, objectName));
    }
}
