/*
 * Before Drone's Update, FixedUpdate, SightCheck and Shoot, clears the cached target handle,
 * target data and last dimensional target. It does so when the cached target is no longer live, or
 * when the drone's own enemy now targets a different enemy.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using ULTRAKILL.Enemy;
using UnityEngine;

namespace UltraMisery;

internal static class DroneTargetRules {
    /// <summary>
    /// Not live when the target is null or a destroyed Unity object, when its body is missing or
    /// inactive, when it is a support target while AiCombatAllowed is false, or when it is an enemy
    /// whose identifier is missing or dead.
    /// </summary>
    internal static bool IsLive(ITarget target) {
        // A destroyed Unity object is non-null in C# but false under Unity's bool conversion.
        if (target == null || target is Object unityTarget && !unityTarget) return false;
        GameObject body = target.GameObject;
        if (!body || !body.activeInHierarchy) return false;
        if (target is UltraMiserySupportTarget && !LifestealRules.AiCombatAllowed) return false;
        return !target.isEnemy || (target.EID && !target.EID.dead);
    }
}

[HarmonyPatch]
internal static class DroneStaleTargetPatch {
    private static IEnumerable<MethodBase> TargetMethods() {
        foreach (string name in new[]{"Update","FixedUpdate","SightCheck","Shoot"})
            yield return AccessTools.Method(typeof(Drone),name);
    }
    private static void Prefix(EnemyIdentifier ___eid,ref TargetHandle ___droneTargetHandle,ref TargetData ___droneTargetData,ref Vector3 ___lastDimensionalTarget) {
        if (!UltraMiseryState.IsActive || ___droneTargetHandle == null) return;
        bool ownEnemyRetargeted = ___eid && ___eid.target != null
            && ___eid.target.isEnemy && ___droneTargetHandle.target != null
            && ___droneTargetHandle.target.EID != ___eid.target.enemyIdentifier;
        if (!ownEnemyRetargeted && DroneTargetRules.IsLive(___droneTargetHandle.target)) return;
        ___droneTargetHandle = null;
        ___droneTargetData = default;
        ___lastDimensionalTarget = Vector3.zero;
    }
}
