/*
 * Tightens Minotaur ground movement while the mode is active. GetSpeed gets a floor on
 * acceleration, FixedUpdate is wrapped to cancel sideways drift while the forward move brakes and
 * to hold the NavMeshAgent still once it has arrived, and the stop-type methods clear leftover
 * horizontal speed.
 */
namespace UltraMisery;

using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

[HarmonyPatch(typeof(Minotaur), "GetSpeed")]
static class MinotaurResponsiveWalkingPatch
{
    static void Postfix(ref EnemyMovementData __result)
    {
        if (!UltraMiseryState.IsActive) return;
        // Acceleration is at least 20 times the speed: with speed 10 and acceleration 50 it
        // becomes 200, so full speed is reached in 0.05 s.
        __result.acceleration = Mathf.Max(__result.acceleration, __result.speed * 20f);
    }
}

[HarmonyPatch(typeof(Minotaur), "FixedUpdate")]
static class MinotaurNoGroundGlidePatch
{
    static void Prefix(Enemy ___mach, bool ___dead, bool ___moveForward,
        float ___ramTimer, float ___moveBreakSpeed, ref float ___moveSpeed)
    {
        // The prefix acts only when the Minotaur is grounded, moving forward, not ramming and
        // braking; the postfix below clears velocity under the same conditions.
        if (!UltraMiseryState.IsActive || ___dead || !___mach || !___mach.gc
            || !___mach.gc.onGround || !___moveForward || ___ramTimer > 0f
            || ___moveBreakSpeed <= 0f) return;
        // While it decelerates, sideways inertia is not targeted movement.
        ___moveSpeed = 0f;
    }

    static void Postfix(Enemy ___mach, NavMeshAgent ___nma, Rigidbody ___rb,
        bool ___dead, bool ___moveForward, float ___ramTimer, float ___moveBreakSpeed)
    {
        if (!UltraMiseryState.IsActive || ___dead || !___mach || !___mach.gc
            || !___mach.gc.onGround) return;
        if (___moveForward)
        {
            if (___ramTimer <= 0f && ___moveBreakSpeed > 0f && ___rb && !___rb.isKinematic)
                ___rb.velocity = new Vector3(0f, ___rb.velocity.y, 0f);
            return;
        }

        // Once the agent has arrived, keep it still.
        if (!___nma || !___nma.enabled || !___nma.isOnNavMesh
            || ___nma.isOnOffMeshLink || ___nma.pathPending) return;
        // Arrived means stopped, pathless, or within 0.05 beyond the stopping distance; otherwise
        // the agent's velocity is replaced with the velocity it wants.
        bool arrived = ___nma.isStopped || !___nma.hasPath
            || ___nma.remainingDistance <= ___nma.stoppingDistance + 0.05f;
        ___nma.velocity = arrived ? Vector3.zero : ___nma.desiredVelocity;
    }
}

// Every native event that explicitly decides the horns should be still can
// otherwise leave the NavMesh or physics recorded sideways speed in command.
[HarmonyPatch]
static class MinotaurCleanStopPatch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>
        TargetMethods()
    {
        foreach (var name in new[] { "StopMoving", "StopAction",
            "HammerSwingStop", "RamBonk" })
            yield return AccessTools.Method(typeof(Minotaur), name);
    }

    static void Postfix(Enemy ___mach, Rigidbody ___rb, NavMeshAgent ___nma,
        bool ___dead, bool ___moveForward)
    {
        // Clears horizontal physics and agent speed only for a living, grounded Minotaur that is
        // not in its forward move.
        if (!UltraMiseryState.IsActive || ___dead || ___moveForward
            || !___mach || !___mach.gc || !___mach.gc.onGround) return;
        if (___rb && !___rb.isKinematic)
            ___rb.velocity = new Vector3(0f, ___rb.velocity.y, 0f);
        if (___nma && ___nma.enabled && ___nma.isOnNavMesh)
            ___nma.velocity = Vector3.zero;
    }
}
