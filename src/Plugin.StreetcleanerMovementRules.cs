/*
 * Makes the Streetcleaner walk on its NavMeshAgent without sliding while the mode is active. A
 * GetSpeed postfix raises acceleration so speed changes take effect quickly. A FixedUpdate postfix
 * then sets the agent velocity each physics step: the desired velocity while a path remains, zero
 * once it is reached. CanGrip gathers the conditions under which the FixedUpdate postfix may set
 * that velocity.
 */
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AI;

namespace UltraMisery
{
    internal static class StreetcleanerMovementRules
    {
        /// <summary>
        /// Velocity may be set only when every condition holds: active, alive, not dodging,
        /// grounded, on the navmesh, not traversing a link and not physics-driven.
        /// </summary>
        internal static bool CanGrip(bool active, bool dead, bool dodging,
            bool grounded, bool navigating, bool traversing, bool physicsDriven)
            => active && !dead && !dodging && grounded && navigating && !traversing &&
                !physicsDriven;
    }

    // Raise actual acceleration, not only displayed speed.
    [HarmonyPatch(typeof(Streetcleaner), "GetSpeed")]
    internal static class StreetcleanerResponsiveWalkingPatch
    {
        static void Postfix(ref EnemyMovementData __result)
        {
            // Acceleration becomes at least 20 times speed; for speed 10 that is 200, and a higher
            // native value is kept.
            if (UltraMiseryState.IsActive)
                __result.acceleration = Mathf.Max(__result.acceleration,
                    __result.speed * 20f);
        }
    }

    // Route grounded walking through the NavMeshAgent: follow its desired
    // velocity and stop once the path is reached, so the Streetcleaner does
    // not glide on residual velocity.
    [HarmonyPatch(typeof(Streetcleaner), "FixedUpdate")]
    internal static class StreetcleanerNoGroundGlidePatch
    {
        static void Postfix(Enemy ___mach, NavMeshAgent ___nma, Rigidbody ___rb,
            bool ___dead, bool ___dodging)
        {
            if (!___mach || !___nma || !___rb) return;
            bool navigating = ___nma.enabled && ___nma.isOnNavMesh;
            // Traversal covers both portal links and off-mesh links; a non-kinematic rigidbody
            // counts as physics-driven.
            if (!StreetcleanerMovementRules.CanGrip(
                UltraMiseryState.IsActive, ___dead, ___dodging,
                ___mach.gc && ___mach.gc.onGround, navigating,
                ___mach.isTraversingPortalLink ||
                    (navigating && ___nma.isOnOffMeshLink),
                !___rb.isKinematic)) return;
            // While the path is pending, remainingDistance is not yet usable, so the velocity is
            // left unchanged for this step.
            if (___nma.pathPending) return;
            // A 0.05 margin counts the agent as arrived slightly before the stopping distance:
            // with stoppingDistance 1 it stops at 1.05 remaining.
            bool hasArrived = ___nma.isStopped || !___nma.hasPath ||
                ___nma.remainingDistance <= ___nma.stoppingDistance + 0.05f;
            ___nma.velocity = hasArrived ? Vector3.zero : ___nma.desiredVelocity;
        }
    }
}
