/*
 * Halves a Drone-type enemy's totalSpeedModifier for the duration of Drone.FixedUpdate and Dodge.
 * The prefix saves the old value in __state, and the finalizer restores it even if the method
 * throws.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UltraMisery;
[HarmonyPatch]
internal static class DroneHalfMovementSpeedPatch {
    private static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Drone),"FixedUpdate",null);
        yield return AccessTools.Method(typeof(Drone),"Dodge",new[]{typeof(Vector3)});
    }
    private static void Prefix(EnemyIdentifier ___eid,out float? __state) {
        __state=null;
        if(!UltraMiseryState.IsActive||!___eid||___eid.enemyType!=EnemyType.Drone)return;
        __state=___eid.totalSpeedModifier;
        ___eid.totalSpeedModifier*=0.5f;
    }
    private static void Finalizer(EnemyIdentifier ___eid,float? __state) {
        if(___eid&&__state.HasValue)___eid.totalSpeedModifier=__state.Value;
    }
}
