/*
 * Switches a set of gameplay rules on and off with a selected difficulty flag and keeps them in
 * force through frame polling and scene loads. Awake registers Harmony patches and compatibility
 * hooks and subscribes to scene loads. Update forces the game's sand, radiance and enrage flags
 * while the mode is active, and restores the saved values once it is not. Update also sweeps
 * enemies and the difficulty UI every half second. Both a mode change and a scene load reset the
 * shared rule helpers. OnDestroy undoes the subscription, the forced flags and the patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraMisery;

internal static class UltraMiseryState
{
    /// <summary>
    /// Only SetSelected changes this flag.
    /// </summary>
    internal static bool IsActive { get; private set; }

    internal static void SetSelected(bool selected)
    {
        // Selecting the current value again returns here, so the resets below run only on a real
        // change.
        if (IsActive == selected)
            return;

        IsActive = selected;
        ShotgunBalance.Shared.Reset();
        ShotgunRuntimeTrace.Reset("mode " + selected);
        UltraMiseryEnrageAudioGate.Reset();
        StatueEncounterRules.Reset();
        HealthbarsCompatibility.Reset();
        if (selected)
        {
            // Enabling mid-scene gets no scene-load event, and OnSceneLoaded caches only while
            // active, so the current scene is cached here instead.
            StatueEncounterRules.CacheScene(SceneManager.GetActiveScene());
            // If the rules reject the current scene, a restart is requested with this reason.
            if (MissionRestartRules.ShouldRejectLoad(true, MissionRestartRules.CheatsEnabled, SceneHelper.CurrentScene))
                MissionRestartRules.Request("UltraMisery selected inside a secret mission");
        }
        // Log is null until Awake runs, hence the null-conditional call.
        Plugin.Log?.LogInfo(selected
            ? "ULTRAMISERY selected; UKMD-based rules enabled."
            : "A different difficulty was selected; UltraMisery rules disabled.");
    }
}

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("com.eternalUnion.angryLevelLoader", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "example.ultrakill.ultramisery";
    public const string PluginName = "UltraMisery";
    public const string PluginVersion = "0.2.8";

    internal static Plugin Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; }

    private Harmony harmony;
    /// <summary>
    /// Set once the original flag values have been saved. capturedForceEnrage records whether
    /// reading the enrage flag succeeded, so a restore writes enrage back only when there is a
    /// saved value.
    /// </summary>
    private bool forcingGlobalBuffs;
    private bool previousForceSand;
    private bool previousForceRadiance;
    private bool previousForceEnrage;
    private bool capturedForceEnrage;
    private float nextEnemySweep;
    private float nextDifficultyUiSweep;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        harmony = new Harmony(PluginGuid);
        UltraMisery.LevelOverrides.Integration.Install();
        PatchAllSafely();
        AngryCompatibility.Install(harmony);
        HealthbarsCompatibility.Install(harmony);
        StartCoroutine(HealthbarsCompatibility.InstallAfterPluginStartup(harmony));

        SceneManager.sceneLoaded += OnSceneLoaded;
        Logger.LogInfo("UltraMisery 0.2.8 loaded. Rules are active while UltraMisery is selected.");
        Logger.LogInfo("Shotgun primary balance: shared 1-second gate inside primary fire; no equip delay.");
        Logger.LogInfo("Shotgun runtime trace build 028-trace1: observing actual pellet spawns and both clocks.");
    }

    private void Update()
    {
        MarkedForDeathRules.Tick();
        // Unscaled time keeps this half-second throttle running when the game's time scale is
        // zero.
        if (Time.unscaledTime >= nextDifficultyUiSweep)
        {
            nextDifficultyUiSweep = Time.unscaledTime + .5f;
            DifficultySelectionUi.ReconcileVisibleButton();
        }

        if (UltraMiseryState.IsActive)
        {
            // Originals are saved only on the first active frame. Saving on later frames would
            // capture the forced true values, and a restore would then leave them on.
            if (!forcingGlobalBuffs)
            {
                previousForceSand = OptionsManager.forceSand;
                previousForceRadiance = OptionsManager.forceRadiance;
                capturedForceEnrage = AllEnemiesEnrageBridge.TryGetForceEnrage(out previousForceEnrage);
                forcingGlobalBuffs = true;
                Logger.LogInfo("Forcing Sanded, Radiant, and universal Enrage internally without enabling cheats.");
            }
            // These flags are set again every frame, so a change made elsewhere lasts at most one
            // frame.
            OptionsManager.forceSand = true;
            OptionsManager.forceRadiance = true;
            AllEnemiesEnrageBridge.TrySetForceEnrage(true);
            if (Time.unscaledTime >= nextEnemySweep)
            {
                nextEnemySweep = Time.unscaledTime + .5f;
                StatueEncounterRules.ActivateNearPlayer();
                // Enemies spawned between sweeps are handled on the next sweep, about 0.5 s later
                // at most.
                foreach (EnemyIdentifier enemy in FindObjectsOfType<EnemyIdentifier>())
                    EnemyRules.EnsureApplied(enemy);
            }
        }
        else if (forcingGlobalBuffs)
        {
            RestoreGlobalBuffFlags();
            // Zeroing the timer makes the first frame after reactivation sweep at once.
            nextEnemySweep = 0f;
        }
    }

    private void PatchAllSafely()
    {
        int patched = 0;
        int failed = 0;
        // Only classes that declare HarmonyPatch themselves are patched, since inherit is false.
        // Each class has its own try, so one failure does not stop the others, and the counts are
        // logged.
        foreach (Type type in GetType().Assembly.GetTypes())
        {
            if (!Attribute.IsDefined(type, typeof(HarmonyPatch), false))
                continue;
            try
            {
                harmony.CreateClassProcessor(type).Patch();
                patched++;
            }
            catch (Exception exception)
            {
                failed++;
                Logger.LogError($"Patch class {type.FullName} failed: {exception}");
            }
        }
        Logger.LogInfo($"UltraMisery patch registration finished: {patched} succeeded, {failed} failed.");
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        UltraMisery.LevelOverrides.Integration.Shutdown();
        // This returns at once when nothing is being forced, so shutdown can call it
        // unconditionally.
        RestoreGlobalBuffFlags();
        HealthbarsCompatibility.Uninstall(harmony);
        harmony?.UnpatchAll(harmony.Id);
    }

    private void RestoreGlobalBuffFlags()
    {
        if (!forcingGlobalBuffs)
            return;

        OptionsManager.forceSand = previousForceSand;
        OptionsManager.forceRadiance = previousForceRadiance;
        if (capturedForceEnrage)
            AllEnemiesEnrageBridge.TrySetForceEnrage(previousForceEnrage);
        capturedForceEnrage = false;
        forcingGlobalBuffs = false;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        UltraMisery.LevelOverrides.Integration.BeforeSceneStart();
        // Only Single loads clear the shotgun gate; additive loads keep it, while the trace resets
        // on every load.
        if (mode == LoadSceneMode.Single)
            ShotgunBalance.Shared.Reset();
        ShotgunRuntimeTrace.Reset("scene " + scene.name + ", " + mode);
        bool missionRestart = MissionRestartRules.OnSceneLoaded(scene, mode);
        MarkedForDeathRules.Reset();
        BoundaryRules.Reset();
        UltraMiseryEnrageAudioGate.Reset();
        StatueEncounterRules.Reset();
        HealthbarsCompatibility.Reset();
        DifficultySelectionUi.ResetReconciliation();
        nextDifficultyUiSweep = 0f;
        // When a mission restart is reported, the per-scene setup is skipped.
        if (UltraMiseryState.IsActive && !missionRestart)
        {
            RequiredSecretBosses.CaptureScene();
            UltraMiseryEnrageAudioGate.BindScene(scene);
            StatueEncounterRules.CacheScene(scene);
            StartCoroutine(SceneRules.ApplyAfterLoad(scene));
        }
    }

    internal void QueueEnemyRules(EnemyIdentifier enemy)
    {
        // Enemy rules are applied later, in a coroutine owned by this component.
        StartCoroutine(EnemyRules.ApplyAfterEnemyStart(enemy));
    }
}
