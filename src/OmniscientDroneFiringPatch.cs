/*
 * For Drone-type enemies that can attack, replaces Drone.ObstructionCheck so the result depends
 * only on whether the handle's target is live, not on geometry. The original check runs instead
 * when ObstructedAttackRules.Approaching returns true.
 */
using HarmonyLib;

namespace UltraMisery;

[HarmonyPatch(typeof(Drone),"ObstructionCheck",new System.Type[]{typeof(ULTRAKILL.Enemy.TargetData)})]
internal static class OmniscientDroneFiringPatch {
    private static bool Prefix(Drone __instance,EnemyIdentifier ___eid,ULTRAKILL.Enemy.TargetData data,ref bool __result) {
        if(!EnemyAwarenessRules.CanAttack(__instance)||___eid.enemyType!=EnemyType.Drone)return true;
        if(ObstructedAttackRules.Approaching(___eid))return true;
        __result=data.handle!=null&&DroneTargetRules.IsLive(data.handle.target);
        return false;
    }
}
