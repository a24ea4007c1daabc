/*
 * Finds out through a getter in an optional level-loader plugin whether a custom level is being
 * played. While it is, this code discards forced loadouts and map weapon choices and blocks one
 * named cheat-screen object in one specific level. Install sets the delegate and Shutdown clears
 * it; with no delegate, Custom is false.
 */
namespace UltraMisery.LevelOverrides;

using HarmonyLib;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using System;
using System.Reflection;
using UnityEngine;

static class Integration
{
    internal static void Install()
    {
        // Cleared first, so a missing plugin or a failed lookup leaves Custom false.
        Rules.InCustomLevel = null;
        if (!Chainloader.PluginInfos.TryGetValue("com.eternalUnion.angryLevelLoader",
            out var angry)) return;

        try
        {
            // With throwOnError true, a missing type throws; a missing property throws when
            // GetMethod is read. Both land in the catch below, which leaves the delegate null.
            var type = angry.Instance.GetType().Assembly.GetType(
                "AngryLevelLoader.Managers.AngrySceneManager", true);
            var getter = type.GetProperty("isInCustomLevel",
                BindingFlags.Public | BindingFlags.Static).GetMethod;
            Rules.InCustomLevel = (Func<bool>)Delegate.CreateDelegate(
                typeof(Func<bool>), getter);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError("Custom level override initialization failed: " + exception);
        }
    }

    internal static void BeforeSceneStart()
    {
        if (!Rules.Custom) return;

        // Passing true includes inactive objects, so disabled setters are cleared as well.
        foreach (var gunSetter in UnityEngine.Object.FindObjectsOfType<GunSetter>(true))
            gunSetter.forcedLoadout = null;
        foreach (var fistControl in UnityEngine.Object.FindObjectsOfType<FistControl>(true))
            fistControl.forcedLoadout = null;
    }

    internal static void Shutdown()
    {
        Rules.InCustomLevel = null;
    }
}

static class Rules
{
    internal static Func<bool> InCustomLevel;
    internal const string ChristmasLevel =
        "MapAuthor2011.ChristmasGifttotheChristmasUltra-killCommunity."
        + "....SohappeytofinallybebackhomeForchristmasGiftswinter ";
    internal static bool Custom => InCustomLevel != null && InCustomLevel();
    /// <summary>
    /// All three must match exactly by ordinal comparison, including the trailing space in the
    /// level name.
    /// </summary>
    internal static bool BlocksCheatEvent(bool custom, string level,
        string objectName)
        => custom
        && string.Equals(level, ChristmasLevel, StringComparison.Ordinal)
        && string.Equals(objectName, "Port to RUDE", StringComparison.Ordinal);
}

[HarmonyPatch(typeof(PlayerLoadout), nameof(PlayerLoadout.SetLoadout))]
static class MapLoadoutPatch
{
    /// <summary>
    /// Returning false skips SetLoadout entirely in custom levels.
    /// </summary>
    static bool Prefix() => !Rules.Custom;
}

[HarmonyPatch(typeof(PlayerLoadoutTarget), nameof(PlayerLoadoutTarget.CommitLoadout))]
static class SpawnLoadoutPatch
{
    static void Prefix(ref ForcedLoadout loadout)
    {
        // The commit still runs, but with no forced loadout.
        if (Rules.Custom) loadout = null;
    }
}

[HarmonyPatch]
static class SavedGunsPatch
{
   static MethodBase[] TargetMethods() => new MethodBase[]
    {
        typeof(GunSetter).GetMethod("ResetWeapons", BindingFlags.Instance | BindingFlags.Public),
        typeof(GunSetter).GetMethod("CheckWeapon", BindingFlags.Instance | BindingFlags.NonPublic)
    };

    /// <summary>
    /// Priority.Last runs this prefix after the other prefixes, so a loadout they set is still
    /// cleared.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Prefix(GunSetter __instance)
    {
        if (Rules.Custom) __instance.forcedLoadout = null;
    }
}

[HarmonyPatch(typeof(FistControl), nameof(FistControl.ResetFists))]
static class SavedArmsPatch
{
    [HarmonyPriority(Priority.Last)]
    static void Prefix(FistControl __instance)
    {
        if (Rules.Custom) __instance.forcedLoadout = null;
    }
}

[HarmonyPatch(typeof(GunSetter), nameof(GunSetter.ForceWeapon))]
static class MapWeaponSelectionPatch
{
    static bool Prefix() => !Rules.Custom;
}

[HarmonyPatch(typeof(OnCheatsEnable), nameof(OnCheatsEnable.Update))]
static class ChristmasCheatScreenPatch
{
    /// <summary>
    /// Returning false skips Update for the matching object only.
    /// </summary>
    static bool Prefix(OnCheatsEnable __instance)
        => !Rules.BlocksCheatEvent(Rules.Custom, SceneHelper.CurrentScene,
            __instance.gameObject.name);
}
