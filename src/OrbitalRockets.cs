/*
 * Several mode rules are installed as Harmony patches. They strip death drops from Providence and
 * Virtue drones, make a crashing Virtue explode at once, double the time allowance on rank checks
 * and drop some style bonuses. The final rank is kept only at rank score 12 on a valid run with
 * all required bosses beaten, and is otherwise set to -1. RequiredSecretBosses captures each
 * scene's relevant enemies once, keyed by instance ID, and updates them on spawn and death. Its
 * AllDefeated check also lowers an S kill grade to A.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using ULTRAKILL.Enemy;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace UltraMisery;

/// <summary>
/// RemoveDrop is applied at Start and again before Death and Explode. Because IsActive is checked
/// each time, drones that started while the mode was off still lose their drops.
/// </summary>
internal static class DroneDeathDropRules
{
    internal static void RemoveDrop(Drone drone)
    {
        if (!UltraMiseryState.IsActive || !drone) return;
        var enemy = drone.GetComponent<EnemyIdentifier>();
        if (enemy && (enemy.enemyType == EnemyType.Providence || enemy.enemyType == EnemyType.Virtue))
            drone.spawnOnDeath = Array.Empty<AssetReference>();
    }
}

[HarmonyPatch(typeof(Drone), "Start")]
internal static class ProvidenceNoDeathDropStartPatch
{
    static void Postfix(Drone __instance) => DroneDeathDropRules.RemoveDrop(__instance);
}

[HarmonyPatch(typeof(Drone), "Death")]
internal static class ProvidenceNoDeathDropDeathPatch
{
    static void Prefix(Drone __instance) => DroneDeathDropRules.RemoveDrop(__instance);

    /// <summary>
    /// For a Virtue that is crashing after Death, colliders and renderers are hidden and the
    /// pending Explode and CanInterruptCrash invokes are cancelled. The private canInterruptCrash
    /// field, injected by reference through Harmony's triple-underscore naming, is set before
    /// Explode is called at once. Cancelling first keeps the scheduled explosion from running a
    /// second time.
    /// </summary>
    static void Postfix(Drone __instance, ref bool ___canInterruptCrash)
    {
        if (!UltraMiseryState.IsActive || !__instance || !__instance.crashing) return;
        var enemy = __instance.GetComponent<EnemyIdentifier>();
        if (!enemy || enemy.enemyType != EnemyType.Virtue) return;
        foreach (var collider in __instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (var renderer in __instance.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        __instance.CancelInvoke("Explode");
        __instance.CancelInvoke("CanInterruptCrash");
        ___canInterruptCrash = true;
        __instance.Explode();
    }
}

[HarmonyPatch(typeof(Drone), nameof(Drone.Explode))]
internal static class ProvidenceNoDeathDropExplodePatch
{
    static void Prefix(Drone __instance) => DroneDeathDropRules.RemoveDrop(__instance);
}

internal static class RankTimeAllowance
{
    /// <summary>
    /// Only the time checked against the time ranks is halved, so each time allowance doubles:
    /// for example 300 seconds taken are checked as 150.
    /// </summary>
    internal static float ForEvaluation(float seconds, bool active, bool timeCategory) =>
        active && timeCategory ? seconds * 0.5f : seconds;
}

[HarmonyPatch(typeof(StatsManager), "GetRanks")]
internal static class DoubleRankTimeAllowancePatch
{
    static void Prefix(StatsManager __instance, int[] ranksToCheck, bool reverse, ref float value)
    {
        // Only the time check is adjusted: reverse must be set and ranksToCheck must be the
        // timeRanks array itself, compared by reference.
        value = RankTimeAllowance.ForEvaluation(value, UltraMiseryState.IsActive, reverse && ranksToCheck == __instance.timeRanks);
    }
}

[HarmonyPatch(typeof(StyleHUD), "AddPoints")]
internal static class RemovedAutomaticStyleBonusesPatch
{
    /// <summary>
    /// Each removal logs once per session.
    /// </summary>
    static bool loggedEnraged;
    static bool loggedHereComesTheBoom;

    /// <summary>
    /// Returning false skips AddPoints. Friendly fire is matched by exact id, ignoring case, and
    /// then again on the canonical text. Matching that joins id, localized name, prefix and postfix
    /// also catches a bonus whose id differs but whose shown text matches.
    /// </summary>
    static bool Prefix(StyleHUD __instance, string pointID, string prefix, string postfix)
    {
        if (!UltraMiseryState.IsActive) return true;
        if (string.Equals(pointID, "ultrakill.friendlyfire", StringComparison.OrdinalIgnoreCase)) return false;
        var localized = __instance ? __instance.GetLocalizedName(pointID ?? string.Empty) : string.Empty;
        var candidate = Canonicalize((pointID ?? string.Empty) + " " + (localized ?? string.Empty) + " " + (prefix ?? string.Empty) + " " + (postfix ?? string.Empty));
        if (candidate.Contains("FRIENDLYFIRE")) return false;
        if (candidate.Contains("HERECOMESTHEBOOM"))
        {
            if (!loggedHereComesTheBoom) { loggedHereComesTheBoom = true; Plugin.Log.LogInfo("Removed the +HERE COMES THE BOOM style bonus in UltraMisery."); }
            return false;
        }
        if (candidate.Contains("ENRAGED"))
        {
            if (!loggedEnraged) { loggedEnraged = true; Plugin.Log.LogInfo("Removed the +ENRAGED style bonus in UltraMisery."); }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Keeps only letters and digits, in upper case. For example "+here comes the boom!" becomes
    /// "HERECOMESTHEBOOM".
    /// </summary>
    static string Canonicalize(string value)
    {
        var result = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
            if (char.IsLetterOrDigit(character)) result.Append(char.ToUpperInvariant(character));
        return result.ToString();
    }
}

[HarmonyPatch(typeof(StatsManager), "GetFinalRank")]
internal static class POrNoRankPatch
{
    static void Postfix(StatsManager __instance)
    {
        if (!UltraMiseryState.IsActive) return;
        // The rank is left as it is only when rankScore is 12, the run is not marked invalid and
        // every required boss is defeated.
        if (__instance.rankScore == 12 && !BoundaryRules.InvalidRun && SecretBossRules.AreAllDefeated()) return;

        // Any other rank becomes -1. With a final-rank display present, the shown rank is replaced
        // by an underscore placeholder and the parent image is tinted green.
        __instance.rankScore = -1;
        if (!__instance.fr) return;
        __instance.fr.SetRank("<color=#FFFFFF>_</color>");
        var parent = __instance.fr.totalRank.transform.parent;
        if (parent)
        {
            var image = parent.GetComponent<UnityEngine.UI.Image>();
            if (image) image.color = Color.green;
        }
    }
}

internal static class SecretBossRules
{
    internal static bool AreAllDefeated() => RequiredSecretBosses.AllDefeated();
}

/// <summary>
/// Marks a tracked enemy with the key of its record in RequiredSecretBosses.
/// </summary>
internal sealed class UltraMiserySecretIdentity : MonoBehaviour
{
    public int Identity;
}

internal static class RequiredSecretBosses
{
    /// <summary>
    /// -1 is the sentinel, so the first EnsureScene call clears the state.
    /// </summary>
    static int sceneHandle = -1;
    static bool captured;
    /// <summary>
    /// Records keyed by enemy instance ID for the current scene only.
    /// </summary>
    static readonly Dictionary<int, Record> Records = new();

    sealed class Record { internal EnemyType Type; internal bool Defeated; }

    /// <summary>
    /// Number of kills of a type needed in a level. Example: Level 1-3 needs 2 Swordsmachine, and
    /// every type not listed needs 0.
    /// </summary>
    internal static int RequiredCount(string level, EnemyType type)
    {
        if (level == "Level 1-2" && (type == EnemyType.CancerousRodent || type == EnemyType.VeryCancerousRodent)) return 1;
        if (level == "Level 1-3" && type == EnemyType.Swordsmachine) return 2;
        if (level == "Level 4-3" && type == EnemyType.Mandalore) return 1;
        if (level == "Level 7-1" && type == EnemyType.BigJohnator) return 1;
        if (level == "Level 8-3" && type == EnemyType.FleshPrison) return 2;
        return 0;
    }

    static bool Relevant(EnemyIdentifier enemy) => enemy && RequiredCount(SceneHelper.CurrentScene, enemy.enemyType) > 0;

    /// <summary>
    /// Clears the capture flag and records whenever the active scene handle changes, so no state
    /// carries from one scene into the next.
    /// </summary>
    static void EnsureScene()
    {
        int handle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        if (handle == sceneHandle) return;
        sceneHandle = handle;
        captured = false;
        Records.Clear();
    }

    /// <summary>
    /// Runs on each EnemyIdentifier Start. It only refreshes the defeated state of an enemy already
    /// captured, and enemies spawned without a matching identity get no record.
    /// </summary>
    internal static void Register(EnemyIdentifier enemy)
    {
        if (!UltraMiseryState.IsActive || SceneHelper.IsPlayingCustom || !Relevant(enemy)) return;
        EnsureScene();
        // Enemies outside the active scene, such as in another loaded scene, are ignored.
        if (enemy.gameObject.scene.handle != sceneHandle) return;
        var identity = enemy.GetComponent<UltraMiserySecretIdentity>();
        if (identity && Records.TryGetValue(identity.Identity, out var record)) record.Defeated = enemy.dead;
    }

    /// <summary>
    /// Tags and records every relevant enemy in the active scene, inactive ones included, once per
    /// scene. The captured flag is set only once the scene is valid and loaded, so an early call is
    /// retried later.
    /// </summary>
    internal static void CaptureScene()
    {
        if (!UltraMiseryState.IsActive || SceneHelper.IsPlayingCustom) return;
        EnsureScene();
        if (captured) return;
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        if (!scene.IsValid() || !scene.isLoaded) return;
        captured = true;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var enemy in root.GetComponentsInChildren<EnemyIdentifier>(true))
            {
                if (!Relevant(enemy)) continue;
                var identity = enemy.GetComponent<UltraMiserySecretIdentity>();
                if (!identity) identity = enemy.gameObject.AddComponent<UltraMiserySecretIdentity>();
                // The key is always reset to this object's instance ID, even when the component
                // already existed.
                identity.Identity = enemy.GetInstanceID();
                Records[identity.Identity] = new Record { Type = enemy.enemyType, Defeated = enemy.dead };
            }
    }

    /// <summary>
    /// Updates the record of a tagged enemy in the current scene from its dead flag. It runs
    /// without checking the mode.
    /// </summary>
    internal static void RecordDeath(EnemyIdentifier enemy)
    {
        var identity = enemy ? enemy.GetComponent<UltraMiserySecretIdentity>() : null;
        if (identity && enemy.gameObject.scene.handle == sceneHandle && Records.TryGetValue(identity.Identity, out var record)) record.Defeated = enemy.dead;
    }

    /// <summary>
    /// Returns true when the mode is off or a custom level is playing, and false before the scene
    /// is captured. Any record not yet defeated fails at once. Otherwise defeated records are
    /// counted per type against RequiredCount. Example: Level 8-3 with two defeated FleshPrison
    /// records counts 2 against 2 and passes. A level needing a boss with no record captured counts
    /// 0 and fails.
    /// </summary>
    internal static bool AllDefeated()
    {
        if (!UltraMiseryState.IsActive || SceneHelper.IsPlayingCustom) return true;
        EnsureScene();
        if (!captured) return false;

        var defeatedByType = new Dictionary<EnemyType, int>();
        foreach (var record in Records.Values)
        {
            if (!record.Defeated) return false;
            // Either rodent counts as the one 1-2 rodent.
            var type = record.Type == EnemyType.VeryCancerousRodent ? EnemyType.CancerousRodent : record.Type;
            defeatedByType.TryGetValue(type, out var count);
            defeatedByType[type] = count + 1;
        }
        var types = new[] { EnemyType.CancerousRodent, EnemyType.Swordsmachine, EnemyType.Mandalore, EnemyType.BigJohnator, EnemyType.FleshPrison };
        foreach (var type in types)
        {
            defeatedByType.TryGetValue(type, out var count);
            if (count < RequiredCount(SceneHelper.CurrentScene, type)) return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "Start")]
    static class RegisterSpawnPatch
    {
        static void Postfix(EnemyIdentifier __instance) => RequiredSecretBosses.Register(__instance);
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "ProcessDeath")]
    static class RecordDeathPatch
    {
        static void Prefix(EnemyIdentifier __instance)
        {
            // Clears dontCountAsKills on tagged enemies before ProcessDeath runs, so their deaths
            // count as kills.
            if (UltraMiseryState.IsActive && !SceneHelper.IsPlayingCustom && __instance.GetComponent<UltraMiserySecretIdentity>()) __instance.dontCountAsKills = false;
        }

        static void Postfix(EnemyIdentifier __instance) => RequiredSecretBosses.RecordDeath(__instance);
    }

    [HarmonyPatch(typeof(StatsManager), "GetRanks")]
    static class RequireSecretKillsGradePatch
    {
        /// <summary>
        /// The S kill grade is lowered to A while required bosses remain, with one point taken from
        /// rankScore when this call adds to it. killRanks is compared by reference.
        /// </summary>
        static void Postfix(StatsManager __instance, int[] ranksToCheck, bool addToRankScore, ref string __result)
        {
            if (!UltraMiseryState.IsActive || ranksToCheck != __instance.killRanks || __result != "<color=#FF0000>S</color>" || RequiredSecretBosses.AllDefeated()) return;
            __result = "<color=#FF6A00>A</color>";
            if (addToRankScore) __instance.rankScore--;
        }
    }
}
