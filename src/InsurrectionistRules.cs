/*
 * While UltraMisery is active, Insurrectionist enemies (those with a Sisyphus component) get no
 * knockback from Enemy.KnockBack and no knockdown.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraMisery;

internal static class InsurrectionistRules
{
    internal static bool Applies(Component component)
    {
        return UltraMiseryState.IsActive && component && component.GetComponent<Sisyphus>();
    }
}

[HarmonyPatch(typeof(Sisyphus), "Knockdown")]
internal static class InsurrectionistNoKnockdownPatch
{
    private static bool Prefix(Sisyphus __instance)
    {
        // Keep the final death event valid without allowing its enemy-specific knockdown state.
        var enemy = __instance.GetComponent<Enemy>();
        // Knockdown still runs when the enemy's health is zero or less, so the death path through
        // it is kept.
        return !UltraMiseryState.IsActive || enemy && enemy.health <= 0f;
    }
}

[HarmonyPatch(typeof(Enemy), "KnockBack")]
internal static class InsurrectionistNoKnockbackPatch
{
    private static bool Prefix(Enemy __instance)
    {
        return !InsurrectionistRules.Applies(__instance);
    }
}
