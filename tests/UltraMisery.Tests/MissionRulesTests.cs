/*
 * Tests for mission rules. A SeeLoad prefix on SceneHelper.LoadSceneAsync records every requested
 * load, Host.LoadScene moves the host to a named scene, and tests check the recorded loads and the
 * log. Other tests cover rank capping, halved time ranks, style points, pickup removal and forced
 * player targeting in 7-3, and then the pure helpers MissionRestartRules, SecretExitRules and the
 * style-bonus canonical form. The static recorders, the pending scene and the custom-level flag
 * are reset in the constructor. Dispose puts back the scene name captured when the test was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UltraMisery.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace UltraMisery.Tests
{
    /// <summary>Secret missions, forbidden quotes, ranks, style bonuses, pickups and the 7-3 mark.</summary>
    public sealed class MissionRulesTests : PluginTest
    {
        /// <summary>
        /// Red S rank string that GameRatesKillsS hands back from GetRanks.
        /// </summary>
        private const string RedS = "<color=#FF0000>S</color>";
        private static readonly List<string> loads = new List<string>();
        private static readonly List<bool> ran = new List<bool>();
        private static readonly List<float> rankValues = new List<float>();
        private static string shownRank;
        private static int marked;
        /// <summary>
        /// Captured when the test is built so Dispose can restore it after scenes are changed.
        /// </summary>
        private readonly string scene = SceneHelper.CurrentScene;

        public MissionRulesTests(PluginFixture fixture) : base(fixture)
        {
            loads.Clear();
            ran.Clear();
            rankValues.Clear();
            shownRank = null;
            marked = 0;
            SceneHelper.PendingScene = null;
            SceneHelper.IsPlayingCustom = false;
            // Every test records scene loads; a load with noBlocker set gets a suffix.
            Spy(AccessTools.Method(typeof(SceneHelper), nameof(SceneHelper.LoadSceneAsync)), prefix: nameof(SeeLoad));
        }

        private static void SeeLoad(string sceneName, bool noBlocker) => loads.Add(sceneName + (noBlocker ? " (no blocker)" : ""));
        private static void SeeRun(bool __runOriginal) => ran.Add(__runOriginal);
        private static void SeeRankValue(float value) => rankValues.Add(value);
        private static void SeeRank(string rank) => shownRank = rank;
        private static void SeeMarked() => marked++;

        // Stand in for the game's own bodies where the plug-in changes what they return.
        private static bool GameRatesKillsS(ref string __result) { __result = RedS; return false; }

        /// <summary>
        /// The postfix records for each call whether the body ran, in call order.
        /// </summary>
        private void SpyRun(Type type, string method) => Spy(AccessTools.Method(type, method), postfix: nameof(SeeRun));

        /// <summary>
        /// Substring search across all log lines.
        /// </summary>
        private bool Logged(string text) => Log.Any(line => line.Contains(text));

        /// <summary>
        /// A tagged Player collider to pass to trigger methods.
        /// </summary>
        private static Collider Player()
        {
            var player = new GameObject("Player") { tag = "Player" };
            return player.AddComponent<BoxCollider>();
        }

        /// <summary>
        /// Time ranks fall from 300 to 120 and kill ranks rise from 10 to 40. The panel's Total
        /// rank child holds the FinalRank text.
        /// </summary>
        private static StatsManager Stats(out Image panel)
        {
            var stats = new GameObject("Stats").AddComponent<StatsManager>();
            stats.timeRanks = new[] { 300, 240, 180, 120 };
            stats.killRanks = new[] { 10, 20, 30, 40 };
            panel = new GameObject("Rank panel").AddComponent<Image>();
            var total = new GameObject("Total rank");
            total.transform.SetParent(panel.transform);
            stats.fr = new GameObject("Final rank").AddComponent<FinalRank>();
            stats.fr.totalRank = total.AddComponent<TMP_Text>();
            return stats;
        }

        [Fact]
        public void SecretLoadIsReplacedByMissionRestart()
        {
            Select(true);
            Host.LoadScene("Level 4-3");
            // The secret load is replaced, so the only recorded load is the restart of the last
            // mission.
            SceneHelper.LoadSceneAsync("Level 4-S", true);
            Assert.Equal(new[] { "Level 4-3" }, loads);
            Assert.Contains("UltraMisery: secret load Level 4-S replaced with mission restart Level 4-3", Log);
        }

        [Fact]
        public void ArrivingInSecretSceneRestartsLastMissionWithoutSetup()
        {
            Select(true);
            Host.LoadScene("Level 4-3");
            Host.LoadScene("Level 4-S");
            // Two frames let the restart request go out; no sanitizer is left in the secret scene.
            Frames(2);
            Assert.True(Logged("full mission restart requested: secret scene loaded: Level 4-S"));
            Assert.Equal(new[] { "Level 4-3" }, loads);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<UltraMiserySceneSanitizer>());
        }

        [Fact]
        public void SecretExitsRequestRestartInsteadOfRunning()
        {
            SpyRun(typeof(SecretMissionPit), "OnTriggerEnter");
            SpyRun(typeof(FinalPit), "OnTriggerEnter");
            SpyRun(typeof(FinalPit), "SendInfo");
            SpyRun(typeof(AbruptLevelChanger), nameof(AbruptLevelChanger.AbruptChangeLevel));
            Select(true);
            Host.LoadScene("Level 4-3");
            Collider player = Player();
            var pit = new GameObject("Final pit").AddComponent<FinalPit>();
            pit.targetLevelName = "Level 4-S";
            // The secret pit, the final pit into 4-S, SendInfo and the abrupt change to P-2 are
            // all skipped. The final pit into 5-1 runs.
            Call(new GameObject("Secret pit").AddComponent<SecretMissionPit>(), "OnTriggerEnter", player);
            Call(pit, "OnTriggerEnter", player);
            Call(pit, "SendInfo");
            new GameObject("Changer").AddComponent<AbruptLevelChanger>().AbruptChangeLevel("Level P-2");
            pit.targetLevelName = "Level 5-1";
            Call(pit, "OnTriggerEnter", player);
            Frames(2);
            Assert.Equal(new[] { false, false, false, false, true }, ran);
            Assert.True(Logged("full mission restart requested: secret mission entrance"));
            // Several secret exits together still produce a single restart load.
            Assert.Equal(new[] { "Level 4-3" }, loads);
        }

        [Fact]
        public void SelectingTheModeInsideSecretMissionRestarts()
        {
            Host.LoadScene("Level 1-4");
            // Selecting the mode while already in 1-S restarts the last regular mission, 1-4.
            Host.LoadScene("Level 1-S");
            Select(true);
            Assert.True(Logged("full mission restart requested: UltraMisery selected inside a secret mission"));
            Frames(2);
            Assert.Equal(new[] { "Level 1-4" }, loads);
        }

        [Fact]
        public void CheatsAllowOneSecretEntry()
        {
            Select(true);
            Host.LoadScene("Level 4-3");
            // With cheats on, the secret load goes through and grants one entry.
            SetCheats(true);
            SceneHelper.LoadSceneAsync("Level 4-S");
            SetCheats(false);
            // The first arrival uses that entry; the second arrival in 4-S restarts 4-3.
            Host.LoadScene("Level 4-S");
            Assert.False(Logged("full mission restart requested"));
            Host.LoadScene("Level 4-S");
            Frames(2);
            Assert.True(Logged("full mission restart requested: secret scene loaded: Level 4-S"));
            Assert.Equal(new[] { "Level 4-S", "Level 4-3" }, loads);
        }

        [Fact]
        public void ForbiddenQuoteRestartsInsteadOfShowing()
        {
            SpyRun(typeof(HudMessage), nameof(HudMessage.PlayMessage));
            Select(true);
            Host.LoadScene("Level 3-1");
            var quote = new GameObject("Quote").AddComponent<HudMessage>();
            // Curly quotes and bold tags are normalized before matching, as the logged form shows.
            quote.message = "\u201cYup, that\u2019s a <b>CAVITY</b>\u201d\n T. HAKITA";
            quote.PlayMessage();
            var other = new GameObject("Hint").AddComponent<HudMessage>();
            other.message = "YUP, THAT'S A FILLING";
            other.PlayMessage();
            Frames(2);
            // The forbidden quote is skipped and the plain hint is shown.
            Assert.Equal(new[] { false, true }, ran);
            Assert.True(Logged("full mission restart requested: out-of-bounds quote: \"Yup, that's a CAVITY\" T. HAKITA"));
            Assert.Equal(new[] { "Level 3-1" }, loads);
        }

        [Fact]
        public void TopRankNeedsRequiredBossesDead()
        {
            // GetRanks is forced to report S and the shown final rank is recorded.
            Spy(AccessTools.Method(typeof(StatsManager), nameof(StatsManager.GetRanks)), prefix: nameof(GameRatesKillsS));
            Spy(AccessTools.Method(typeof(FinalRank), nameof(FinalRank.SetRank)), prefix: nameof(SeeRank));
            Select(true);
            EnemyIdentifier[] bosses = null;
            // Two Swordsmachines in 1-3 must die before S is allowed.
            Host.LoadScene("Level 1-3", () => bosses = new[] { Enemy(EnemyType.Swordsmachine, Vector3.zero), Enemy(EnemyType.Swordsmachine, Vector3.one) });
            StatsManager stats = Stats(out Image panel);
            stats.rankScore = 12;
            // While they live, S is shown as orange A and rankScore drops from 12 to 11.
            Assert.Equal("<color=#FF6A00>A</color>", stats.GetRanks(stats.killRanks, 40f, false, true));
            Assert.Equal(11, stats.rankScore);
            stats.rankScore = 12;
            // The final rank turns rankScore to -1, shows a white underscore and colours the panel
            // green.
            stats.GetFinalRank();
            Assert.Equal(-1, stats.rankScore);
            Assert.Equal("<color=#FFFFFF>_</color>", shownRank);
            Assert.Equal(Color.green, panel.color);

            foreach (EnemyIdentifier boss in bosses)
            {
                boss.dead = true;
                boss.ProcessDeath();
            }
            // With both bosses dead, S is reported again.
            Assert.Equal(RedS, stats.GetRanks(stats.killRanks, 40f, false, true));
            // Now 12 survives the final rank, while 11 still becomes -1.
            stats.rankScore = 12;
            stats.GetFinalRank();
            Assert.Equal(12, stats.rankScore);
            stats.rankScore = 11;
            stats.GetFinalRank();
            Assert.Equal(-1, stats.rankScore);
        }

        [Fact]
        public void EitherRodentMeetsTheOneTwoRequirement()
        {
            Select(true);
            EnemyIdentifier rodent = null;
            // One dead VeryCancerousRodent is enough in 1-2 to keep rankScore at 12.
            Host.LoadScene("Level 1-2", () => rodent = Enemy(EnemyType.VeryCancerousRodent, Vector3.zero));
            StatsManager stats = Stats(out _);
            rodent.dead = true;
            rodent.ProcessDeath();
            stats.rankScore = 12;
            stats.GetFinalRank();
            Assert.Equal(12, stats.rankScore);
        }

        [Fact]
        public void LeavingTheBoundsCostsTheTopRank()
        {
            Select(true);
            Host.LoadScene("Level 0-1");
            StatsManager stats = Stats(out _);
            stats.rankScore = 12;
            stats.GetFinalRank();
            Assert.Equal(12, stats.rankScore);
            Collider player = Player();
            NewMovement.Instance = player.gameObject.AddComponent<NewMovement>();
            NewMovement.Instance.hp = 100;
            var bounds = new GameObject("Void").AddComponent<OutOfBounds>();
            // Two entries into the volume produce one log line; afterwards the final rank turns to
            // -1.
            Call(bounds, "OnTriggerEnter", player);
            Call(bounds, "OnTriggerEnter", player);
            Assert.Single(Log, line => line.Contains("player entered authored OutOfBounds volume without cheats") && line.EndsWith("Volume: Void"));
            stats.GetFinalRank();
            Assert.Equal(-1, stats.rankScore);
        }

        [Fact]
        public void TimeRanksAreJudgedOnHalfTheTime()
        {
            Spy(AccessTools.Method(typeof(StatsManager), nameof(StatsManager.GetRanks)), prefix: nameof(SeeRankValue));
            Select(true);
            StatsManager stats = Stats(out _);
            // With the mode on, a time of 400 is judged as 200, kill values are left alone, and
            // with the mode off the time is 400 again.
            stats.GetRanks(stats.timeRanks, 400f, true);
            stats.GetRanks(stats.killRanks, 400f, false);
            Select(false);
            stats.GetRanks(stats.timeRanks, 400f, true);
            Assert.Equal(new[] { 200f, 400f, 400f }, rankValues);
        }

        [Theory]
        [InlineData("ultrakill.friendlyfire", "", false)]
        [InlineData("ultrakill.friendly_fire", "", false)]
        [InlineData("ultrakill.kill", "+here comes the boom!", false)]
        [InlineData("ultrakill.enraged", "", false)]
        [InlineData("ultrakill.kill", "", true)]
        public void StyleBonusesAreRemoved(string pointID, string prefix, bool added)
        {
            SpyRun(typeof(StyleHUD), nameof(StyleHUD.AddPoints));
            Select(true);
            // Friendly-fire variants, a boom kill and the enraged bonus are dropped; a plain kill
            // is still added.
            new GameObject("Style").AddComponent<StyleHUD>().AddPoints(100, pointID, prefix: prefix);
            Assert.Equal(new[] { added }, ran);
        }

        [Fact]
        public void PickupsAreRemovedAtStart()
        {
            SpyRun(typeof(DualWieldPickup), "OnTriggerEnter");
            Select(true);
            Host.LoadScene("Level 1-1");
            Frames(2);
            // Created two frames after the level start: the soul orb and the Soap are destroyed,
            // and a soap item cannot be copied.
            var orb = new GameObject("Soul orb").AddComponent<Bonus>();
            var soap = new GameObject("Soap").AddComponent<Soap>();
            var item = new GameObject("Soap item").AddComponent<ItemIdentifier>();
            item.itemType = ItemType.Soap;
            Assert.Null(item.CreateCopy());
            Call(new GameObject("Dual wield").AddComponent<DualWieldPickup>(), "OnTriggerEnter", Player());
            Frames(1);
            Assert.False(orb);
            Assert.False(soap);
            // The original soap item is the only ItemIdentifier left, counting inactive ones, and
            // the dual-wield pickup's trigger is skipped.
            Assert.Equal(new[] { item }, UnityEngine.Object.FindObjectsOfType<ItemIdentifier>(true));
            Assert.Equal(new[] { false }, ran);
        }

        [Fact]
        public void SanitizerSweepsTheSceneEveryHalfSecond()
        {
            Select(true);
            Host.LoadScene("Level 1-1");
            Frames(2);
            Assert.Equal("UltraMisery Scene Sanitizer", UnityEngine.Object.FindObjectOfType<UltraMiserySceneSanitizer>().name);
            // Both are inactive and created after start, so only the periodic sweep can find them:
            // still present at 0.4 s, gone by 0.55 s.
            var soap = new GameObject("Bar of soap");
            soap.SetActive(false);
            soap.AddComponent<ItemIdentifier>().itemType = ItemType.Soap;
            var dual = new GameObject("Dual wield");
            dual.SetActive(false);
            dual.AddComponent<DualWieldPickup>();
            RunFor(0.4f);
            Assert.True(soap);
            RunFor(0.15f);
            Assert.False(soap);
            Assert.False(dual);
            Assert.Contains("Removed Soap pickup 'Bar of soap' from Level 1-1.", Log);
        }

        [Fact]
        public void SandboxKeepsSoap()
        {
            Select(true);
            // In the sandbox scene with a SandboxSaver, Soap and its copy outlive more than one
            // sweep.
            Host.LoadScene("uk_construct", () => new GameObject("Sandbox").AddComponent<SandboxSaver>());
            var soap = new GameObject("Soap").AddComponent<Soap>();
            ItemIdentifier copy = soap.gameObject.AddComponent<ItemIdentifier>().CreateCopy();
            RunFor(0.6f);
            Assert.True(soap);
            Assert.True(copy);
        }

        [Theory]
        [InlineData("Level 7-3", 0)]
        [InlineData("7-3 Finale", 28)]
        public void EveryEnemyHuntsThePlayerInSevenThree(string level, int levelNumber)
        {
            // Counts every PlayerMarkedForDeath call.
            Spy(AccessTools.Method(typeof(EnemyIdentifier), nameof(EnemyIdentifier.PlayerMarkedForDeath)), postfix: nameof(SeeMarked));
            Select(true);
            EnemyIdentifier enemy = null;
            Transform player = null;
            Host.LoadScene(level, () =>
            {
                // Both the scene name Level 7-3 and a levelNumber of 28 identify 7-3.
                new GameObject("Stats").AddComponent<StatsManager>().levelNumber = levelNumber;
                player = Player().transform;
                player.position = new Vector3(0, 0, 10);
                player.gameObject.AddComponent<PlayerTracker>();
                player.gameObject.AddComponent<NewMovement>();
                enemy = Enemy(EnemyType.Filth, Vector3.zero);
                // The enemy starts out ignoring the player and attacking other enemies; all three
                // flags must be cleared and its target must become the player.
                enemy.ignorePlayer = enemy.IgnorePlayer = enemy.AttackEnemies = true;
            });
            Frames(3);
            Assert.True(marked > 0);
            Assert.False(enemy.ignorePlayer);
            Assert.Equal((true, player.position), (enemy.target.isPlayer, enemy.target.position));
            Assert.False(enemy.IgnorePlayer);
            Assert.False(enemy.AttackEnemies);
            Assert.True(Logged("7-3 default player targeting enabled"));
        }

        [Fact]
        public void QuotesAreNormalizedAndMatchedPerLevel()
        {
            // Tags are removed, whitespace is collapsed and trimmed, letters are uppercased and
            // curly quotes become straight ones; blank text becomes empty.
            Assert.Equal("PIPE CLIP LIVES", MissionRestartRules.NormalizeMessage("<color=red>PIPE\n  CLIP</color> LIVES "));
            Assert.Equal("\"WHAT'S UPDOOR?\"", MissionRestartRules.NormalizeMessage("\u201cWHAT\u2018S UPDOOR?\u201d"));
            Assert.Equal("", MissionRestartRules.NormalizeMessage(" \n"));
            // Level names match regardless of case, and lines with or without quotes and a T.
            // HAKITA credit still match.
            Assert.True(MissionRestartRules.IsForbiddenQuote("level 0-2", "what's updoor?"));
            Assert.True(MissionRestartRules.IsForbiddenQuote("Level 2-4", "\"OFF THE BEATEN TRACK\" t. hakita"));
            Assert.True(MissionRestartRules.IsForbiddenQuote("Level 4-3", "THE FILTH IS GONE, BUT THE MEMORY REMAINS T. HAKITA"));
            Assert.True(MissionRestartRules.IsForbiddenQuote("Level 1-S", "LOOKS LIKE YOU'RE AT WIT'S END"));
            // Matching is exact and per level: the same words fail in another level or with extra
            // words.
            Assert.False(MissionRestartRules.IsForbiddenQuote("Level 0-2", "PIPE CLIP LIVES"));
            Assert.False(MissionRestartRules.IsForbiddenQuote("Level 0-1", "PIPE CLIP LIVES AGAIN"));
            Assert.False(MissionRestartRules.IsForbiddenQuote("Level 5-1", "PIPE CLIP LIVES"));
        }

        [Fact]
        public void MissionsAndRestartTargets()
        {
            // Numbered and E levels count as missions, including asset paths, but S, P and menu
            // scenes do not.
            Assert.True(MissionRestartRules.IsRegularMission("Level 4-3"));
            Assert.True(MissionRestartRules.IsRegularMission("level 0-e"));
            Assert.True(MissionRestartRules.IsRegularMission("Assets/Scenes/Level 7-1.unity"));
            Assert.False(MissionRestartRules.IsRegularMission("Level 1-S"));
            Assert.False(MissionRestartRules.IsRegularMission("Level P-1"));
            Assert.False(MissionRestartRules.IsRegularMission("Main Menu"));
            // A regular scene restarts itself with canonical casing. A secret scene restarts the
            // last mission, and when that is not a regular mission the target is Level 0-1.
            Assert.Equal("Level 4-3", MissionRestartRules.RestartTarget("level 4-3", "Level 1-1"));
            Assert.Equal("Level 1-1", MissionRestartRules.RestartTarget("Level 4-S", "Level 1-1"));
            Assert.Equal("Level 0-1", MissionRestartRules.RestartTarget("Level 4-S", "Level P-1"));
        }

        [Fact]
        public void SecretLoadsAreRejectedUnlessCheatsAllowedOneEntry()
        {
            // Arguments are read here as mode on, cheats on and scene: only mode on, cheats off
            // and a secret scene is rejected.
            Assert.True(MissionRestartRules.ShouldRejectLoad(true, false, "Level 4-S"));
            Assert.False(MissionRestartRules.ShouldRejectLoad(false, false, "Level 4-S"));
            Assert.False(MissionRestartRules.ShouldRejectLoad(true, true, "Level 4-S"));
            Assert.False(MissionRestartRules.ShouldRejectLoad(true, false, "Level 4-3"));
            // A tracked cheat load grants one entry. A later untracked load cancels it, and asking
            // for another scene also clears it.
            MissionRestartRules.TrackLoad(true, "level 4-s");
            Assert.True(MissionRestartRules.ConsumeAllowedEntry("Level 4-S"));
            Assert.False(MissionRestartRules.ConsumeAllowedEntry("Level 4-S"));
            MissionRestartRules.TrackLoad(true, "Level 4-S");
            MissionRestartRules.TrackLoad(false, "Level 4-S");
            Assert.False(MissionRestartRules.ConsumeAllowedEntry("Level 4-S"));
            MissionRestartRules.TrackLoad(true, "Level 4-S");
            Assert.False(MissionRestartRules.ConsumeAllowedEntry("Level 4-3"));
            Assert.False(MissionRestartRules.ConsumeAllowedEntry("Level 4-S"));
            // Loads of regular scenes grant nothing.
            MissionRestartRules.TrackLoad(true, "Level 4-3");
            Assert.False(MissionRestartRules.ConsumeAllowedEntry("Level 4-3"));
        }

        [Fact]
        public void SecretScenesAreNamedCanonically()
        {
            // Trims the name, strips the path and extension, and fixes the casing; null gives an
            // empty string.
            Assert.Equal("Level 4-S", SecretExitRules.CanonicalScene(" Assets\\Scenes\\level 4-s.unity"));
            Assert.Equal("", SecretExitRules.CanonicalScene(null));
            // S levels and P-1 or P-2 are secret destinations; E levels and P-0 are not.
            Assert.True(SecretExitRules.IsSecretDestination("Level P-2"));
            Assert.True(SecretExitRules.IsSecretDestination("level 0-s"));
            Assert.False(SecretExitRules.IsSecretDestination("Level 4-3"));
            Assert.False(SecretExitRules.IsSecretDestination("Level 0-E"));
            Assert.False(SecretExitRules.IsSecretDestination("Level P-0"));
        }

        [Fact]
        public void StyleBonusCanonicalFormKeepsCapitalsAndDigits()
        {
            MethodInfo canonicalize = AccessTools.Method(typeof(RemovedAutomaticStyleBonusesPatch), "Canonicalize");
            // Letters are uppercased, digits are kept and everything else is dropped.
            Assert.Equal("ULTRAKILLHERECOMESTHEBOOM2", canonicalize.Invoke(null, new object[] { "ultrakill.here_comes-the BOOM! 2" }));
        }

        public override void Dispose()
        {
            base.Dispose();
            // Restores the scene name captured when the test was built.
            SceneHelper.CurrentScene = scene;
        }
    }
}
