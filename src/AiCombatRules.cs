using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace UltraMisery {
    internal static class AiCombatRules {
        /// <summary>
        /// AI combat needs all three: the mod active, cheats enabled, and the
        /// enemies-attack-each-other setting.
        /// </summary>
        internal static bool AllowsAiCombat(bool active, bool cheatsEnabled, bool enemiesAttackEachOther) =>
            active && cheatsEnabled && enemiesAttackEachOther;
        /// <summary>
        /// While AI combat is allowed, -1 matches no real EnemyType, so same-type exclusion checks
        /// never match.
        /// </summary>
        internal static EnemyType CollisionExclusionType(EnemyType original) =>
            LifestealRules.AiCombatAllowed ? (EnemyType)(-1) : original;

        /// <summary>
        /// Support enemies and Virtues are excluded from the target rewrites below.
        /// </summary>
        internal static bool SupportRole(EnemyIdentifier eid) =>
            SupportEnemyCombatRules.IsSupport(eid) || eid.enemyType == EnemyType.Virtue;
    }

    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.AttackEnemies), MethodType.Getter)]
    [HarmonyPriority(Priority.Last)]
    internal static class StrictAiCombatTargetGatePatch {
        static void Postfix(EnemyIdentifier __instance, ref bool __result) {
            // AttackEnemies has no caller argument, and it is explicitly written for tracked bullets.
            // Let the active profile make exactly those projectiles target visible enemies.
            if (!UltraMiseryState.IsActive || AiCombatRules.SupportRole(__instance)) return;
            // Blind enemies still disables enemy targeting while AI combat is on.
            __result = LifestealRules.AiCombatAllowed && !ULTRAKILL.Cheats.BlindEnemies.Blind;
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.Update))]
    internal static class RefreshAiCombatGatePatch {
        static void Prefix(EnemyIdentifier __instance) {
            if (!UltraMiseryState.IsActive || __instance.dead) return;
            bool combat = LifestealRules.AiCombatAllowed;
            // Written every frame, so friendly-fire immunity always follows the current combat
            // setting.
            __instance.immuneToFriendlyFire = !combat;
            if (AiCombatRules.SupportRole(__instance)) return; // LOS utility uses dedicated filters
            // Clear a player target while AI combat is on and an enemy target while it is off;
            // empty targets stay as they are.
            if (__instance.target != null &&
                (combat && __instance.target.isPlayer || !combat && __instance.target.isEnemy)) {
                __instance.target = null;
                __instance.UpdateTarget();
            }
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.IgnorePlayer), MethodType.Getter)]
    [HarmonyPriority(Priority.Last)]
    internal static class AiCombatIgnorePlayerPatch {
        static void Postfix(ref bool __result) {
            // DroneFlesh/FleshDrone derive their own target from this getter; Drone.UpdateBuff
            // separately restores the target saved by each mind-control effect.
            if (LifestealRules.AiCombatAllowed) __result = true;
        }
    }

    // Direct species gate: an enemy is "friendly" to itself only. Projectile owner filtering
    // remains separate and keeps the resolved source from hitting itself.
    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.IsTypeFriendly))]
    internal static class AiSameSpeciesTargetPatch {
        static void Postfix(EnemyIdentifier __instance, EnemyIdentifier owner, ref bool __result) {
            // Returns true only for the enemy itself, so every other enemy, same species included,
            // counts as hostile.
            if (LifestealRules.AiCombatAllowed) __result = __instance == owner;
        }
    }

    [HarmonyPatch]
    internal static class AiHurtExceptionsPatch {
        // Object-specific Cerberus/ThrownSword exceptions run before DeliverDamage. They need no
        // API change when wound/parry immunity is lifted; the universal risk did.
        static IEnumerable<MethodBase> TargetMethods() => typeof(EnemyIdentifier).GetMethods(
            BindingFlags.Static | BindingFlags.Public).Where(m => m.Name == "CheckHurtException");
        /// <summary>
        /// Clears any hurt exception while AI combat is allowed, so those exceptions no longer
        /// block enemy damage.
        /// </summary>
        static void Postfix(ref bool __result) { if (LifestealRules.AiCombatAllowed) __result = false; }
    }

    [HarmonyPatch]
    internal static class AiSameSpeciesCollisionPatch {
        static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(Projectile), nameof(Projectile.Collided));
            yield return AccessTools.Method(typeof(SwingCheck2), "CheckEidCollision");
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            bool projectile = __originalMethod.DeclaringType == typeof(Projectile);
            // Projectile.Collided is patched at the second load of safeEnemyType, SwingCheck2 at
            // the first load of type.
            var field = AccessTools.Field(__originalMethod.DeclaringType, projectile ? "safeEnemyType" : "type");
            int index = 0, replaced = 0;
            foreach (var instruction in instructions) {
                yield return instruction;
                // index only advances on matching loads, so the comparison picks out exactly one
                // occurrence.
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field) && index++ == (projectile ? 1 : 0)) {
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                        typeof(AiCombatRules), nameof(AiCombatRules.CollisionExclusionType)));
                    replaced++;
                }
            }
            // Patching fails loudly if the target load was not found exactly once, instead of
            // silently leaving the species gate in place.
            if (replaced != 1) throw new InvalidOperationException("AI species collision hook changed: " + __originalMethod);
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Collided))]
    internal static class AiProjectileNoSelfHitPatch {
        static bool Prefix(Projectile __instance, Collider other) {
            if (!LifestealRules.AiCombatAllowed) return true;
            var enemy = FriendlyFireRules.GetEnemy(other);
            // Parried projectiles can legitimately return to their old owner and player rockets
            // explode beside the player. Only block a fresh enemy projectile on its resolved owner.
            if (__instance.parried || __instance.playerBullet) return true;
            // Explicit owner metadata wins; without it, the resolved owner is used.
            var attribution = __instance.GetComponentInParent<UltraMiseryAttackOwner>();
            // Hits on non-enemy colliders always proceed; only a hit on the owner is skipped.
            var attacker = attribution && attribution.Owner ? attribution.Owner : LifestealRules.Resolve(__instance);
            return !enemy || enemy != attacker;
        }
    }

    // Beam data is list-bound; the player target must remain independent of these species lists.
    [HarmonyPatch]
    internal static class AiSameSpeciesBeamPatch {
        static IEnumerable<MethodBase> TargetMethods() =>
            typeof(RevolverBeam).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly).Where(m => m.Name == "PiercingShotCheck" || m.Name == "ExecuteHits");
        static void Prefix(RevolverBeam __instance) {
            // Deflected beams and beam types other than Enemy and MaliciousFace keep their stock
            // hit lists.
            if (!LifestealRules.AiCombatAllowed || __instance.deflected ||
                (__instance.beamType != BeamType.Enemy && __instance.beamType != BeamType.MaliciousFace)) return;
            var enemy = LifestealRules.Resolve(__instance);
            // Add the resolved owner to the beam's hit list so it never hits itself.
            if (enemy && !__instance.hitEids.Contains(enemy)) __instance.hitEids.Add(enemy);
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var field = AccessTools.Field(typeof(RevolverBeam), nameof(RevolverBeam.ignoreEnemyType));
            int replaced = 0;
            foreach (var instruction in instructions) {
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field)) {
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                        typeof(AiCombatRules), nameof(AiCombatRules.CollisionExclusionType)));
                    replaced++;
                }
            }
            // Both ignoreEnemyType loads in each patched method must be rewritten; any other count
            // aborts patching.
            if (replaced != 2) throw new InvalidOperationException("Enemy hitscan species gate changed: " + replaced);
        }
    }

    // Last gate on the shared enemy hit path: never let an attributed AI attacker damage itself.
    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    internal static class AiAttributedSelfDamageGuardPatch {
        static bool Prefix(EnemyIdentifier __instance) =>
            !LifestealRules.AiCombatAllowed || !LifestealRules.Attacker || LifestealRules.Attacker != __instance;
    }

    [HarmonyPatch]
    internal static class AiSameSpeciesOtherRangedPatch {
        // These native hitscan lists store only EnemyType. PiercingShotCheck is inherited by the
        // revolver primary; ContinuousBeam is distinct and also lacks a player target override.
        static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(ContinuousBeam), "FixedUpdate");
            yield return AccessTools.Method(typeof(Nail), nameof(Nail.HitEnemy));
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            var field = AccessTools.Field(__originalMethod.DeclaringType, "safeEnemyType");
            int count = 0;
            foreach (var instruction in instructions) {
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field)) {
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                        typeof(AiCombatRules), nameof(AiCombatRules.CollisionExclusionType)));
                    count++;
                }
            }
            // Nail.HitEnemy must have one safeEnemyType load and ContinuousBeam.FixedUpdate two.
            if (count != (__originalMethod.DeclaringType == typeof(Nail) ? 1 : 2))
                throw new InvalidOperationException("Ranged species gate changed: " + __originalMethod);
        }
    }

    // Keep the owner exclusion for melee checks; other enemies go through the friendly-fire bypass.
    [HarmonyPatch(typeof(SwingCheck2), "CheckEidCollision")]
    internal static class AiMeleeNoSelfHitPatch {
        static bool Prefix(SwingCheck2 __instance, EnemyIdentifier enid) {
            if (!LifestealRules.AiCombatAllowed) return true;
            if (__instance.eid == enid) return false;
            // Lifts the attacker's immunity flag before the stock check, because the check reads
            // it for friendly hits.
            if (__instance.eid) __instance.eid.immuneToFriendlyFire = false;
            return true;
        }
    }
}
