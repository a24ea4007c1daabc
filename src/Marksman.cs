/*
 * Changes how a ricocheting coin picks its target and aim point while WeaponBalanceRules.Active is
 * set. A transpiler on ReflectRevolver and Punchflection sends Vision.TrySee calls to See,
 * EnemyIdentifier.weakPoint reads to StrongPoint, and ToData calls to Data. See picks the visible
 * enemy with the most health, nearest on ties. StrongPoint picks the enemy's most armored hitbox
 * by tag, cached per patched call in a thread-static dictionary. Data moves the head position onto
 * that hitbox.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Enemy;

namespace UltraMisery;

internal static class MarksmanBalanceRules
{
    /// <summary>
    /// The cache is null outside a patched call while balance is on, and StrongPoint then caches
    /// nothing.
    /// </summary>
    [ThreadStatic] internal static Dictionary<EnemyIdentifier, GameObject> Points;

    /// <summary>
    /// For example, health 50 at distance 4 beats 50 at distance 9, but health 40 never beats 50.
    /// </summary>
    internal static bool Better(float hp, float distance, float bestHp, float bestDistance) => hp > bestHp || hp == bestHp && distance < bestDistance;

    internal static bool See(Vision vision, VisionQuery query, out TargetDataRef data)
    {
        // Queries other than the coin's enemy query go through unchanged.
        if (!WeaponBalanceRules.Active || query.Name != "CoinEnemy") return vision.TrySee(query, out data);
        float bestHp = float.NegativeInfinity, bestDistance = float.PositiveInfinity;
        EnemyIdentifier best = null;
        // This predicate never accepts a target; it only records the best candidate seen so far.
        var scan = new VisionQuery("UltraMiseryCoinScan", t =>
        {
            if (!query.predicate(t)) return false;
            // The squared distance keeps the same ordering without a square root.
            var d = (t.position - vision.sourcePos).sqrMagnitude;
            if (Better(t.target.EID.health, d, bestHp, bestDistance))
            {
                best = t.target.EID;
                bestHp = best.health;
                bestDistance = d;
            }
            return false;
        });
        vision.TrySee(scan, out data);
        if (!best) return false;
        // The second pass accepts only the chosen enemy, at its recorded distance plus a 0.001
        // tolerance, so data is filled from that sighting.
        var chosen = new VisionQuery("UltraMiseryCoinChosen", t => t.target.EID == best && query.predicate(t) &&
            (t.position - vision.sourcePos).sqrMagnitude <= bestDistance + 0.001f);
        return vision.TrySee(chosen, out data);
    }

    internal static GameObject StrongPoint(EnemyIdentifier enemy)
    {
        // Balance off returns the native weak point, and a missing enemy returns null.
        if (!WeaponBalanceRules.Active || !enemy) return enemy ? enemy.weakPoint : null;
        if (Points != null && Points.TryGetValue(enemy, out var cached)) return cached;
        GameObject best = null;
        var score = float.PositiveInfinity;
        foreach (var child in enemy.GetComponentsInChildren<EnemyIdentifierIdentifier>())
        {
            // Hitboxes of other enemies, inactive hitboxes and the native weak point itself are
            // skipped.
            if (child.eid != enemy || !child.gameObject.activeInHierarchy || child.gameObject == enemy.weakPoint) continue;
            var collider = child.GetComponent<Collider>();
            if (!collider || !collider.enabled) continue;
            var candidate = child.gameObject;
            // Scores are Armor 0, Head 0.5, Limb or EndLimb 2/3 and anything else 1, and the
            // lowest wins. With a head and armor present, armor is chosen. The strict less-than
            // keeps the first of equal scores, and null is returned if nothing qualifies.
            var candidateScore = candidate.CompareTag("Armor") ? 0f : candidate.CompareTag("Head") ? .5f : candidate.CompareTag("Limb") || candidate.CompareTag("EndLimb") ? 2f/3f : 1f;
            if (candidateScore < score) { best = candidate; score = candidateScore; }
        }
        if (Points != null) Points[enemy] = best;
        return best;
    }

    internal static TargetData Data(TargetDataRef source)
    {
        var result = source.ToData();
        if (WeaponBalanceRules.Active && source.target.Type == TargetType.Enemy)
        {
            var point = StrongPoint(source.target.EID);
            // The point is passed through the sighting's portal matrix. Without a point the native
            // head position stays.
            if (point) result.headPosition = source.portalMatrix.MultiplyPoint3x4(point.transform.position);
        }
        return result;
    }
}

// Coin has native noweakpoint logic. Add only its native Armor/Head/Limb/Core
// preference after both Vision scans and convert the chosen local point once.
[HarmonyPatch]
internal static class MarksmanTargetBalancePatch
{
    /// <summary>
    /// The outer cache is saved so nested calls restore it, and a fresh one is used only while
    /// balance is active.
    /// </summary>
    private static void Prefix(out Dictionary<EnemyIdentifier, GameObject> __state)
    {
        __state = MarksmanBalanceRules.Points;
        if (WeaponBalanceRules.Active) MarksmanBalanceRules.Points = [];
    }
    /// <summary>
    /// The finalizer runs even when the method throws, so the cache is always restored.
    /// </summary>
    private static void Finalizer(Dictionary<EnemyIdentifier, GameObject> __state) => MarksmanBalanceRules.Points = __state;

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return WeaponPatchReflection.Method(typeof(Coin), nameof(Coin.ReflectRevolver));
        yield return WeaponPatchReflection.Method(typeof(Coin), nameof(Coin.Punchflection));
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int sees = 0, points = 0;
        foreach (var instruction in instructions)
        {
            // A static Call to See takes the Vision instance as its first argument, so the stack
            // the instance call used fits unchanged.
            if (instruction.operand is System.Reflection.MethodInfo method && method.DeclaringType == typeof(Vision) && method.Name == nameof(Vision.TrySee))
            {
                // Keep the exact native `ref data.target` argument address.
                instruction.opcode = OpCodes.Call;
                instruction.operand = WeaponPatchReflection.Method(typeof(MarksmanBalanceRules), nameof(MarksmanBalanceRules.See));
                sees++;
            }
            else if (instruction.opcode == OpCodes.Ldfld && instruction.operand is System.Reflection.FieldInfo field && field.DeclaringType == typeof(EnemyIdentifier) && field.Name == "weakPoint")
            {
                // The ldfld consumed an EnemyIdentifier and pushed a GameObject, and StrongPoint
                // does the same.
                instruction.opcode = OpCodes.Call;
                instruction.operand = WeaponPatchReflection.Method(typeof(MarksmanBalanceRules), nameof(MarksmanBalanceRules.StrongPoint));
                points++;
            }
            else if (instruction.operand is System.Reflection.MethodInfo convert && convert.Name == nameof(TargetDataExtensions.ToData) && convert.ReturnType == typeof(TargetData))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = WeaponPatchReflection.Method(typeof(MarksmanBalanceRules), nameof(MarksmanBalanceRules.Data));
            }
            yield return instruction;
        }
        // This throws after every instruction has been yielded if no TrySee call or weakPoint read
        // was found.
        if (sees == 0 || points == 0) throw new InvalidOperationException("Coin targeting layout changed");
    }
}

// Direct Punchflection uses the rewritten strong point for aim and damage.
[HarmonyPatch(typeof(Coin), nameof(Coin.Punchflection))]
internal static class CoinPunchDamageBalancePatch
{
    /// <summary>
    /// The previous flag is saved and the flag is set for the call, and the finalizer restores it
    /// even on an exception.
    /// </summary>
    private static void Prefix(out bool __state) { __state = WeaponBalanceScope.PunchedCoin; WeaponBalanceScope.PunchedCoin = true; }
    private static void Finalizer(bool __state) => WeaponBalanceScope.PunchedCoin = __state;
}
