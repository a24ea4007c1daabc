/*
 * Sharpens the Gutterman while the mod is active. A transpiler swaps its random spread, rotation,
 * lerp and move calls in three methods for GuttermanAimRules wrappers that zero the spread and
 * speed up turning and tracking, and a component raises the NavMeshAgent turn rate. The hazards
 * tied to its fall and death are tagged with a marker component, and three prefixes keep marked
 * hazards from hurting enemies.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace UltraMisery;

internal static class GuttermanAimRules
{
    internal static float Spread(float min, float max)
    {
        // Stands in for Random.Range(min, max) in FixedUpdate, and while the mod is active the
        // spread is always zero.
        return UltraMiseryState.IsActive ? 0f : Random.Range(min, max);
    }

    internal static Quaternion Turn(Quaternion from, Quaternion to, float degrees)
    {
        // Each wrapper keeps the parameters and return type of the call it replaces, so the stack
        // stays valid. Here the step grows 1.5 times, so 10 degrees becomes 15.
        return Quaternion.RotateTowards(from, to, degrees * (UltraMiseryState.IsActive ? 1.5f : 1f));
    }

    internal static Quaternion Aim(Quaternion from, Quaternion to, float amount)
    {
        // Eases the blend upward: an amount of 0.2 becomes 1 - 0.8^1.5, about 0.28, while 0 and 1
        // stay fixed. When the mod is inactive, the amount passes through unclamped.
        return Quaternion.Lerp(from, to, UltraMiseryState.IsActive ? 1f - Mathf.Pow(1f - Mathf.Clamp01(amount), 1.5f) : amount);
    }

    internal static Vector3 Track(Vector3 from, Vector3 to, float distance)
    {
        return Vector3.MoveTowards(from, to, distance * (UltraMiseryState.IsActive ? 1.5f : 1f));
    }
}

internal sealed class UltraMiseryGuttermanTurnRate : MonoBehaviour
{
    NavMeshAgent agent;
    float original;
    bool boosted;

    void Awake() { agent = GetComponent<NavMeshAgent>(); }

    void Update()
    {
        if (!agent) return;
        if (UltraMiseryState.IsActive && !boosted)
        {
            // original is captured only on the first active frame, so the boost is applied once
            // instead of compounding.
            original = agent.angularSpeed;
            agent.angularSpeed = original * 1.5f;
            boosted = true;
        }
        else if (!UltraMiseryState.IsActive) Restore();
    }

    void Restore()
    {
        if (agent && boosted) agent.angularSpeed = original;
        boosted = false;
    }

    /// <summary>
    /// Restoring on disable clears boosted, so re-enabling captures the speed afresh.
    /// </summary>
    void OnDisable() { Restore(); }
}

[HarmonyPatch(typeof(Gutterman), "Start")]
internal static class GuttermanTurnRateSetupPatch
{
    static void Postfix(Gutterman __instance)
    {
        if (!__instance.GetComponent<UltraMiseryGuttermanTurnRate>())
            __instance.gameObject.AddComponent<UltraMiseryGuttermanTurnRate>();
    }
}

// Match the exact Random.Range and Quaternion call sites instead of replacing
// their numeric literals, then verify the expected replacement count in the
// transpiler.
[HarmonyPatch]
internal static class GuttermanAccurateFastAimPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Gutterman), "FixedUpdate");
        yield return AccessTools.Method(typeof(Gutterman), "AttackUpdate");
        yield return AccessTools.Method(typeof(Gutterman), "LateUpdate");
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var replaced = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Call && instruction.operand is MethodInfo call)
            {
                // Random.Range is swapped only in FixedUpdate and only in its float form, while
                // the rotation, lerp and move calls are swapped in all three methods.
                var replacement = __originalMethod.Name == "FixedUpdate" && call.DeclaringType == typeof(Random) &&
                    call.Name == "Range" && call.ReturnType == typeof(float) ? nameof(GuttermanAimRules.Spread) :
                    call.DeclaringType == typeof(Quaternion) && call.Name == "RotateTowards" ? nameof(GuttermanAimRules.Turn) :
                    call.DeclaringType == typeof(Quaternion) && call.Name == "Lerp" ? nameof(GuttermanAimRules.Aim) :
                    call.DeclaringType == typeof(Vector3) && call.Name == "MoveTowards" ? nameof(GuttermanAimRules.Track) : null;
                if (replacement != null)
                {
                    // The wrappers are internal, so they are found with the NonPublic binding
                    // flag.
                    instruction.operand = typeof(GuttermanAimRules).GetMethod(replacement,
                        BindingFlags.Static | BindingFlags.NonPublic);
                    replaced++;
                }
            }
            yield return instruction;
        }

        // The count is checked after every instruction has been yielded, so a changed method makes
        // the patch throw instead of running partly replaced.
        var expected = __originalMethod.Name == "FixedUpdate" ? 5 : __originalMethod.Name == "AttackUpdate" ? 2 : 3;
        if (replaced != expected)
            throw new System.InvalidOperationException($"Gutterman aim IL changed: {__originalMethod} {replaced}");
    }
}

internal sealed class UltraMiseryGuttermanDeathHazard : MonoBehaviour { }

internal static class GuttermanDeathFallRules
{
    internal static bool BlocksEnemies(Component hazard)
    {
        // A hazard counts when it or one of its parents carries the marker.
        return UltraMiseryState.IsActive && hazard && hazard.GetComponentInParent<UltraMiseryGuttermanDeathHazard>();
    }

    internal static void Mark(GameObject hazard)
    {
        if (hazard && !hazard.GetComponent<UltraMiseryGuttermanDeathHazard>())
            hazard.AddComponent<UltraMiseryGuttermanDeathHazard>();
    }
}

[HarmonyPatch]
internal static class GuttermanDeathHazardSetupPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Gutterman), "Start");
        yield return AccessTools.Method(typeof(Gutterman), "Death");
        yield return AccessTools.Method(typeof(Gutterman), "FallStart");
        yield return AccessTools.Method(typeof(Gutterman), "FallOver");
    }

    /// <summary>
    /// Marks both hazard objects before each of the four methods runs, and Mark ignores null and
    /// never adds a second marker.
    /// </summary>
    static void Prefix(GameObject ___fallingKillTrigger, GameObject ___fallEffect)
    {
        if (!UltraMiseryState.IsActive) return;
        GuttermanDeathFallRules.Mark(___fallingKillTrigger);
        GuttermanDeathFallRules.Mark(___fallEffect);
    }
}

[HarmonyPatch(typeof(DeathZone), "GotHit")]
internal static class GuttermanDeathZoneNoEnemyHitPatch
{
    static bool Prefix(DeathZone __instance, Collider other)
    {
        // Non-enemy colliders still reach the original.
        return !GuttermanDeathFallRules.BlocksEnemies(__instance) || !FriendlyFireRules.GetEnemy(other);
    }
}

[HarmonyPatch(typeof(HurtZone), "DamageEnemy")]
internal static class GuttermanDeathHurtZoneNoEnemyHitPatch
{
    static bool Prefix(HurtZone __instance, ref bool __result)
    {
        if (!GuttermanDeathFallRules.BlocksEnemies(__instance)) return true;
        // Every enemy damage call from a marked zone is skipped and reported as true.
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Explosion), "Collide")]
internal static class GuttermanDeathImpactNoEnemyHitPatch
{
    static bool Prefix(Explosion __instance, Collider other)
    {
        return !GuttermanDeathFallRules.BlocksEnemies(__instance) || !FriendlyFireRules.GetEnemy(other);
    }
}
