/*
 * Moves a projectile back to where its physics step began when Collided, called during that
 * projectile's own FixedUpdate, leaves it active, not hitting the player and unmoved. The
 * FixedUpdate patch publishes the running projectile and its start position in thread-static
 * fields, and the Collided patch reads them.
 */
using HarmonyLib;
using System;
using UnityEngine;
namespace UltraMisery;
internal static class ProjectileCollisionProgressRules
{
    [ThreadStatic] internal static Projectile Current;
    [ThreadStatic] internal static Vector3 StepStart;
    internal static bool ShouldRestore(bool inPrecheck, bool active, bool hittingPlayer, bool unchanged)
        => inPrecheck && active && !hittingPlayer && unchanged;
    /// <summary>
    /// Outer values saved by the FixedUpdate prefix and restored by its finalizer even on
    /// exceptions, so nested FixedUpdate calls leave the outer scope intact.
    /// </summary>
    internal struct Scope { internal Projectile Previous; internal Vector3 PreviousStart; }
}
[HarmonyPatch(typeof(Projectile), "FixedUpdate")]
internal static class ProjectilePrecheckScopePatch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Projectile __instance, out ProjectileCollisionProgressRules.Scope __state)
    {
        __state = new() { Previous = ProjectileCollisionProgressRules.Current, PreviousStart = ProjectileCollisionProgressRules.StepStart };
        // Stays null unless the mode is active and precheckForCollisions is set, and a null value
        // disables the rewind.
        ProjectileCollisionProgressRules.Current = UltraMiseryState.IsActive && __instance.precheckForCollisions ? __instance : null;
        ProjectileCollisionProgressRules.StepStart = __instance.transform.position;
    }
    private static void Finalizer(ProjectileCollisionProgressRules.Scope __state)
    {
        ProjectileCollisionProgressRules.Current = __state.Previous;
        ProjectileCollisionProgressRules.StepStart = __state.PreviousStart;
    }
}

[HarmonyPatch(typeof(Projectile), "Collided")]
internal static class ProjectileIgnoredHitProgressPatch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Projectile __instance, out Vector3 __state) => __state = __instance.transform.position;
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Projectile __instance, bool ___active, bool ___hittingPlayer, Vector3 __state)
    {
        if (!__instance) return;
        // Counts as unmoved when the displacement is under 1e-4 units (1e-8 squared). This postfix
        // runs last, so moves made by other postfixes count.
        bool unchanged = (__instance.transform.position - __state).sqrMagnitude < 1e-8f;
        if (!ProjectileCollisionProgressRules.ShouldRestore(ProjectileCollisionProgressRules.Current == __instance,
            ___active, ___hittingPlayer, unchanged)) return;
        __instance.transform.position = ProjectileCollisionProgressRules.StepStart;
    }
}
