/*
 * After a VisionQuery with one of the listed names is built, wraps its predicate so that, while
 * the mode is active, target checks follow the owner's state and ObstructedAttackRules.Observe
 * instead of the original rule.
 */
using HarmonyLib;
using ULTRAKILL.Enemy;
using System.Reflection;

namespace UltraMisery;
[HarmonyPatch(typeof(VisionQuery))]
[HarmonyPatch(MethodType.Constructor)]
[HarmonyPatch(new System.Type[]{typeof(string),typeof(VisionQuery.TargetPredicate)})]
internal static class OmniscientEnemyQueryPatch {
    private static void Postfix(VisionQuery __instance) {
        string queryName = __instance.Name;
        if (queryName != "Target" && queryName != "Nearest" && !queryName.EndsWith("Sight")
            && queryName != "GuttertankTarget" && queryName != "MannequinShoot" && queryName != "SisyphusVision")
            return;
        // The delegate target is either the EnemyScript itself or a compiler-generated closure
        // object. For a closure, its instance fields are searched for the first non-null field of
        // a type derived from EnemyScript.
        object source = __instance.predicate.Target;
        EnemyScript script = source as EnemyScript;
        if (!script && source != null && source.GetType().IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)) {
            foreach (FieldInfo found in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                if (!typeof(EnemyScript).IsAssignableFrom(found.FieldType)) continue;
                script = found.GetValue(source) as EnemyScript;
                if (script) break;
            }
        }
        if (!script) return;
        VisionQuery.TargetPredicate original=__instance.predicate;
        var owner=script.GetComponent<EnemyIdentifier>();
        __instance.predicate=candidate => {
            // Captured original predicate, used whenever the mode is inactive.
            if (!UltraMiseryState.IsActive) return original(candidate);
            // Rejects when the owner is gone or dead or lacks a valid target, or when the
            // candidate's target object is missing or inactive.
            if (!owner || owner.dead || owner.target == null || !owner.target.isValid
                || candidate.target == null || !candidate.target.GameObject
                || !candidate.target.GameObject.activeInHierarchy) return false;
            if (candidate.target.isEnemy && (!candidate.target.EID || candidate.target.EID.dead)) return false;
            if (!EnemyScript.CheckTarget(candidate,owner)) return false;
            bool blocked=candidate.IsObstructed(script.VisionSourcePosition,LayerMaskDefaults.Get(LMD.Environment),false);
            // The obstruction result is handed to Observe, which decides the rejection, rather
            // than rejecting blocked candidates directly.
            if(ObstructedAttackRules.Observe(owner,blocked))return false;
            return true;
        };
    }
}
