/*
 * Makes enemies in level 7-3 hunt the player as if the player were marked for death. Tick is
 * throttled to once per unscaled second and scans each active 7-3 scene once, including inactive
 * objects. ActivateAfterLoad runs it one frame after a load. Patches on UpdateTarget and on the
 * IgnorePlayer and AttackEnemies getters reapply the rule to enemies that appear later. The blind,
 * ignore-player and infighting cheats, and LifestealRules.AiCombatAllowed, each switch off part or
 * all of it.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using ULTRAKILL.Cheats;

namespace UltraMisery;

internal static class MarkedForDeathRules
{
    /// <summary>
    /// Holds the handle of the scene already scanned; -1 means no scan yet.
    /// </summary>
    private static int reportedScene = -1;
    /// <summary>
    /// Unscaled time keeps the throttle running while the time scale is zero.
    /// </summary>
    private static float nextCheck;

    internal static void Reset() { reportedScene = -1; nextCheck = 0f; }

    // Only its final scene uses the native level number 28.
    internal static bool IsSevenThree(Scene scene)
    {
        // Custom levels never count. Three checks follow: the active scene named 7-3 by
        // SceneHelper, the scene's own name, or a StatsManager in that scene with level number 28.
        if (SceneHelper.IsPlayingCustom || !scene.IsValid() || !scene.isLoaded) return false;
        var active = SceneManager.GetActiveScene();
        if (scene.handle == active.handle && string.Equals(SceneHelper.CurrentScene, "Level 7-3", System.StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(scene.name, "Level 7-3", System.StringComparison.OrdinalIgnoreCase)) return true;
        var stats = StatsManager.Instance;
        return stats && stats.gameObject.scene.handle == scene.handle && stats.levelNumber == 28;
    }

    internal static bool Applies(EnemyIdentifier enemy) =>
        UltraMiseryState.IsActive && enemy && !enemy.dead && IsSevenThree(enemy.gameObject.scene);

    internal static IEnumerator ActivateAfterLoad(Scene scene)
    {
        // Let the level's enemies and default placements execute first.
        yield return null;
        Tick();
    }

    internal static void Tick()
    {
        // For example, a Tick at 10.2 sets the next check to 11.2, and calls before then return at
        // once.
        if (!UltraMiseryState.IsActive || Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 1f;
        var scene = SceneManager.GetActiveScene();
        // reportedScene is set only after a 7-3 scan, so other scenes are checked again each
        // second.
        if (reportedScene == scene.handle || !IsSevenThree(scene)) return;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var enemy in root.GetComponentsInChildren<EnemyIdentifier>(true)) ApplyToEnemy(enemy);
        reportedScene = scene.handle;
        Plugin.Log.LogInfo("7-3 default player targeting enabled, including delayed waves and Puppets. Terminal interaction is optional.");
    }

    internal static void ApplyToEnemy(EnemyIdentifier enemy)
    {
        if (!Applies(enemy) || LifestealRules.AiCombatAllowed) return;
        enemy.PlayerMarkedForDeath();
        enemy.ignorePlayer = false;
        // The target is replaced only when it is missing, not the player, or invalid, so a valid
        // player target is kept.
        if (!BlindEnemies.Blind && !EnemyIgnorePlayer.Active && !EnemiesHateEnemies.Active && MonoSingleton<PlayerTracker>.Instance
            && (enemy.target == null || !enemy.target.isPlayer || !enemy.target.isValid))
            enemy.target = EnemyTarget.TrackPlayer();
    }
}

// Marked-for-Death is stored on a transient copy of SendMessageCache. Apply
// EnemyTarget's marked-player/ignore checks in the enemy's current live frame.
[HarmonyPatch(typeof(EnemyIdentifier), "UpdateTarget")]
internal static class SevenThreeMarkedTargetPatch
{
    /// <summary>
    /// Applying the rule both before and after UpdateTarget means the native method sees the marked
    /// state and any non-player pick is corrected afterward.
    /// </summary>
    private static void Prefix(EnemyIdentifier __instance) => MarkedForDeathRules.ApplyToEnemy(__instance);
    private static void Postfix(EnemyIdentifier __instance) => MarkedForDeathRules.ApplyToEnemy(__instance);
}

// The marked-player check is the first condition. Patch only player-focused queries.
[HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.IgnorePlayer), MethodType.Getter)]
internal static class SevenThreeIgnorePlayerPatch
{
    private static void Postfix(EnemyIdentifier __instance, ref bool __result)
    {
        // The marked-player rule overrides the native result unless the blind or ignore-player
        // cheat is on.
        if (MarkedForDeathRules.Applies(__instance) && !LifestealRules.AiCombatAllowed && !BlindEnemies.Blind && !EnemyIgnorePlayer.Active) __result = false;
    }
}

[HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.AttackEnemies), MethodType.Getter)]
internal static class SevenThreeAttackPlayerPatch
{
    private static void Postfix(EnemyIdentifier __instance, ref bool __result)
    {
        // Infighting is turned off so marked enemies keep hunting the player, unless the
        // infighting cheat is on.
        if (MarkedForDeathRules.Applies(__instance) && !LifestealRules.AiCombatAllowed && !EnemiesHateEnemies.Active)
            __result = false;
    }
}
