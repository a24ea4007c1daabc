/*
 * Harmony patches that retarget enemy attacks at other enemies while AI combat is allowed. Target
 * and Aim form the shared core: Target yields a live enemy's current enemy target or null, and Aim
 * picks a body point on that target for turrets to hit. The sentry patches use these to rewrite
 * aim and shot rotation, and they keep a per-turret burst flag in a weak table; Update and
 * OnDisable clear that flag. Minotaur RamStart arms its native ram hitboxes and attaches a sweep
 * component whose FixedUpdate feeds overlapping enemies into the native melee hit method.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

namespace UltraMisery {
    internal static class AiAttackCorrections {
        /// <summary>
        /// A reference wrapper, so the flag can be changed in place on the table entry.
        /// </summary>
        private sealed class Burst { public bool Active; }
        /// <summary>
        /// The table holds turret keys weakly, so an entry disappears with its turret and is never
        /// removed by hand.
        /// </summary>
        private static readonly ConditionalWeakTable<Turret, Burst> Bursts = new();
        /// <summary>
        /// GetOrCreateValue makes an entry on first use, so even clearing the flag on a turret that
        /// never burst adds an entry.
        /// </summary>
        internal static void SetBurst(Turret sentry, bool active) => Bursts.GetOrCreateValue(sentry).Active = active;
        /// <summary>
        /// This reads false whenever the mode is inactive, even if a flag is still set; TryGetValue
        /// adds no entries.
        /// </summary>
        internal static bool InBurst(Turret sentry) => UltraMiseryState.IsActive && Bursts.TryGetValue(sentry, out var state) && state.Active;

        /// <summary>
        /// Returns null for a missing or dead shooter, a player target or an invalid target, so
        /// every caller then leaves the stock behaviour untouched.
        /// </summary>
        internal static EnemyIdentifier Target(Component shooter) {
            if (!LifestealRules.AiCombatAllowed || !shooter) return null;
            var owner = shooter.GetComponent<EnemyIdentifier>();
            var target = owner && !owner.dead ? owner.target : null;
            if (target == null || !target.isValid || !target.isEnemy) return null;
            return target.enemyIdentifier;
        }

        /// <summary>
        /// Prefers the chest transform, then overrideCenter, then the root transform, and adjusts
        /// the point through LargeBossTargetRules.Aim; callers pass only a non-null target from
        /// Target.
        /// </summary>
        internal static Vector3 Aim(EnemyIdentifier target, Component shooter) {
            var enemy = target.GetComponent<Enemy>();
            var position = enemy && enemy.chest ? enemy.chest.transform.position :
                target.overrideCenter ? target.overrideCenter.position : target.transform.position;
            return LargeBossTargetRules.Aim(position, shooter);
        }
    }

    [HarmonyPatch(typeof(Streetcleaner), "Update")]
    internal static class StreetcleanerResumeNavigationPatch {
        static void Prefix(EnemyIdentifier ___eid, NavMeshAgent ___nma, bool ___dead, bool ___dodging) {
            // Only lifts the stop on an agent that is enabled, on the NavMesh and not crossing an
            // off-mesh link.
            if (!UltraMiseryState.IsActive || ___dead || ___dodging || !___eid ||
                ___eid.target == null || !___eid.target.isValid) return;
            // Preserve motor ownership. Do not turn steering, animation or locomotion on.
            if (___nma && ___nma.enabled && ___nma.isOnNavMesh && !___nma.isOnOffMeshLink) ___nma.isStopped = false;
        }
    }

    [HarmonyPatch(typeof(Guttertank), "UpdateLineOfSightTimer")]
    internal static class GuttertankDirectTargetRecoveryPatch {
        /// <summary>
        /// Runs before the timer update, so the stock line-of-sight code reads the zeroed value.
        /// </summary>
        static void Prefix(ULTRAKILL.Enemy.TargetHandle ___targetHandle, ref Vector3 ___lastDimensionalTarget) {
            // A direct target needs no portal-indirection metadata; clear any stale value.
            if (UltraMiseryState.IsActive && ___targetHandle != null && ___targetHandle.portals.Count == 0 &&
                DroneTargetRules.IsLive(___targetHandle.target)) ___lastDimensionalTarget = Vector3.zero;
        }
    }

    [HarmonyPatch(typeof(Streetcleaner), "UpdateVision")]
    internal static class StreetcleanerDirectTargetRecoveryPatch {
        /// <summary>
        /// Runs after vision has updated, so it overrides any value written during that update.
        /// </summary>
        static void Postfix(ULTRAKILL.Enemy.TargetHandle ___targetHandle, ref Vector3 ___lastDimensionalTarget) {
            if (UltraMiseryState.IsActive && ___targetHandle != null && ___targetHandle.portals.Count == 0 &&
                DroneTargetRules.IsLive(___targetHandle.target)) ___lastDimensionalTarget = Vector3.zero;
        }
    }

    [HarmonyPatch(typeof(Streetcleaner), "VisionSourcePosition", MethodType.Getter)]
    internal static class StreetcleanerVisionSafetyPatch {
        // Without a chest transform, use the Streetcleaner body; otherwise the stock path runs.
        static bool Prefix(Streetcleaner __instance, Enemy ___mach, ref Vector3 __result) {
            if (!UltraMiseryState.IsActive || (___mach && ___mach.chest)) return true;
            // Places the vision point one unit above the Streetcleaner's origin.
            __result = __instance.transform.position + Vector3.up;
            return false;
        }
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.AimAt))]
    internal static class SentryBodyAimPatch {
        /// <summary>
        /// Rewrites AimAt's ref arguments from the turret's vision point; portal-traversing aims
        /// keep stock values. For example, a target at (0,2,10) seen from (0,2,0) gives direction
        /// (0,0,1) and distance 10.
        /// </summary>
        static void Prefix(Turret __instance, ref Vector3 position, ref Vector3 direction, ref float distance,
            PortalTraversalV2[] traversals) {
            var target = AiAttackCorrections.Target(__instance);
            if (!target || (traversals != null && traversals.Length > 0)) return;
            position = AiAttackCorrections.Aim(target, __instance);
            var delta = position - __instance.VisionSourcePosition;
            direction = delta.normalized;
            distance = delta.magnitude;
        }
    }

    [HarmonyPatch(typeof(Turret), "Shoot")]
    internal static class SentryShotAimPatch {
        /// <summary>
        /// The origin is the turret's position at barrel-tip height. For example, origin (0,1.5,0)
        /// and an aim point (3,1.5,4) give the direction (3,0,4). The sqrMagnitude guard keeps a
        /// near-zero vector away from LookRotation.
        /// </summary>
        static void Prefix(Turret __instance, bool ___isBarrelPortalCrossed, Transform ___barrelTip,
            ref Quaternion ___shootRotation) {
            var target = AiAttackCorrections.Target(__instance);
            if (!target || ___isBarrelPortalCrossed || !___barrelTip) return;
            var origin = __instance.transform.position;
            origin.y = ___barrelTip.position.y;
            var direction = AiAttackCorrections.Aim(target, __instance) - origin;
            if (direction.sqrMagnitude > 0.001f) ___shootRotation = Quaternion.LookRotation(direction);
        }
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.StopAction))]
    internal static class SentryKeepFiringStancePatch {
        /// <summary>
        /// Skips stock StopAction only while a burst is on and a living target remains.
        /// </summary>
        static bool Prefix(Turret __instance) =>
            !AiAttackCorrections.InBurst(__instance) || !SentryEndlessBurstPatch.HasLivingTarget(__instance);
    }

    [HarmonyPatch(typeof(Turret), "Update")]
    internal static class SentryContinueAcrossTargetsPatch {
        /// <summary>
        /// Ends the burst as soon as no living target is left, canceling the aim and releasing
        /// inAction. Otherwise it holds the firing stance each frame.
        /// </summary>
        static void Postfix(Turret __instance, bool ___aiming, Animator ___anim, ref bool ___inAction) {
            if (!AiAttackCorrections.InBurst(__instance)) return;
            if (!SentryEndlessBurstPatch.HasLivingTarget(__instance)) {
                AiAttackCorrections.SetBurst(__instance, false);
                __instance.CancelAim(false);
                ___inAction = false;
                return;
            }
            ___inAction = true;
            if (___anim) ___anim.SetBool("Aiming", true);
            // Restart the stock aim/reset cycle only once when drained.
            if (!___aiming && !__instance.IsInvoking("PreReAim") && !__instance.IsInvoking("ReAim"))
                __instance.Invoke("PreReAim", 0.25f);
        }
    }

    [HarmonyPatch(typeof(Turret), "OnDisable")]
    internal static class SentryResetBurstPatch {
        /// <summary>
        /// A re-enabled turret starts without a burst.
        /// </summary>
        static void Postfix(Turret __instance) => AiAttackCorrections.SetBurst(__instance, false);
    }

    [HarmonyPatch(typeof(Minotaur), "RamStart")]
    internal static class MinotaurRamEnemyHitboxesPatch {
        /// <summary>
        /// Does nothing unless AI combat is allowed. It reuses any sweep component already on the
        /// Minotaur, so repeated rams do not add duplicates.
        /// </summary>
        static void Postfix(Minotaur __instance, EnemyIdentifier ___eid, GameObject ___ramStuff) {
            if (!LifestealRules.AiCombatAllowed || !___ramStuff || !___eid) return;
            // Keep the native SwingCheck2 colliders active and sweep their box across the
            // movement segment each FixedUpdate.
            var sweep = __instance.GetComponent<UltraMiseryRamSweep>() ??
                __instance.gameObject.AddComponent<UltraMiseryRamSweep>();
            sweep.Begin(__instance, ___eid, ___ramStuff);
            // Write the owner EID and its type into every ram check.
            foreach (var check in ___ramStuff.GetComponentsInChildren<SwingCheck2>(true)) {
                check.eid = ___eid;
                // With AI combat allowed, the CheckEidCollision transpiler replaces this type with
                // CollisionExclusionType, so same-species enemies can still be hit.
                check.type = ___eid.enemyType;
                check.startActive = true;
                check.DamageStart();
            }
        }
    }

    // Combining BoxCollider.bounds at the current and previous body positions sweeps the
    // authored ram box across each physics step.
    internal sealed class UltraMiseryRamSweep : MonoBehaviour {
        /// <summary>
        /// Reflection handle to SwingCheck2's non-public per-enemy hit method. It is invoked with
        /// the enemy and the collider that was hit.
        /// </summary>
        static readonly System.Reflection.MethodInfo HitEnemy = AccessTools.Method(
            typeof(SwingCheck2), "CheckEidCollision");
        Minotaur minotaur; EnemyIdentifier owner; SwingCheck2[] checks;
        /// <summary>
        /// The buffer holds 64 slots and is reused; OverlapBoxNonAlloc reports at most that many
        /// colliders per box per step.
        /// </summary>
        Collider[] boxes; readonly Collider[] overlaps = new Collider[64]; Vector3 previous;
        /// <summary>
        /// Hitbox arrays are built only on the first Begin and reused on later rams. Resetting
        /// previous stops the first step from sweeping over stale movement.
        /// </summary>
        internal void Begin(Minotaur source, EnemyIdentifier eid, GameObject ram) {
            minotaur = source; owner = eid;
            if (checks == null) {
                checks = ram.GetComponentsInChildren<SwingCheck2>(true);
                boxes = new Collider[checks.Length];
                for (int i = 0; i < checks.Length; i++) boxes[i] = checks[i].GetComponent<Collider>();
                if (checks.Length == 0) Plugin.Log.LogWarning("Minotaur ram has no native SwingCheck2 hitbox; inspect this prefab.");
            }
            previous = transform.position;
        }
        void FixedUpdate() {
            if (!minotaur || !owner || owner.dead || !LifestealRules.AiCombatAllowed || minotaur.ramTimer <= 0f) {
                // While idle, previous keeps tracking the body, so the next active step sweeps
                // only that step's movement.
                previous = transform.position; return;
            }
            var movement = transform.position - previous; previous = transform.position;
            // ramTimer is checked again inside the loops, so hits stop within the step once the
            // ram ends.
            for (int c = 0; c < checks.Length && minotaur.ramTimer > 0f; c++) {
                var check = checks[c]; var box = boxes[c];
                if (!check || !box || !box.enabled || !box.gameObject.activeInHierarchy) continue;
                var bounds = box.bounds;
                // Encapsulates the box shifted back by this step's movement. A box at z 5 of size
                // 2, moved +3 on z, gives z 1 to 6: center 3.5, size 5. The result is
                // world-axis-aligned.
                bounds.Encapsulate(new Bounds(bounds.center - movement, bounds.size));
                // Collide includes trigger colliders in the overlap.
                int count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, overlaps,
                    Quaternion.identity, 5120, QueryTriggerInteraction.Collide);
                for (int i = 0; i < count && minotaur.ramTimer > 0f; i++) {
                    // Clears the slot so the reused buffer drops its collider reference.
                    var other = overlaps[i]; overlaps[i] = null;
                    var enemy = FriendlyFireRules.GetEnemy(other);
                    if (!enemy || enemy == owner || enemy.dead) continue;
                    // Environment geometry between the box center and the collider center blocks
                    // the hit.
                    if (Physics.Linecast(box.bounds.center, other.bounds.center, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore)) continue;
                    // Invoke the unchanged native melee pipeline for every overlapping enemy.
                    HitEnemy.Invoke(check, new object[] { enemy, other });
                }
            }
        }
    }
}
