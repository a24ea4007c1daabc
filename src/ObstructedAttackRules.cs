/*
 * Tracks, for each enemy, how long its attack has been reported blocked. After three seconds of
 * blocking it steers the enemy toward its target for up to six seconds from when blocking began,
 * then waits out a six-second cooldown. Observe updates this state from a blocked flag and
 * Approaching reads it. Route runs after every EnemyIdentifier Update and sets a navigation
 * destination at most twice a second while the enemy is approaching.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
namespace UltraMisery;
internal static class ObstructedAttackRules
{
    internal sealed class State { internal Transform Target; internal float BlockedSince = -1f, NextRoute, RetryAfter; internal bool Approaching; }
    /// <summary>
    /// The weak table keeps state for each enemy without keeping the enemy alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EnemyIdentifier, State> States = new();
    internal static bool Timeout(float since, float now) => since >= 0f && now - since >= 3f;
    internal static bool CanApproach(bool stationary, bool hasBody, bool agentEnabled, bool onMesh, bool traversing)
        => !stationary && hasBody && agentEnabled && onMesh && !traversing;
    internal static bool Approaching(EnemyIdentifier owner)
        => UltraMiseryState.IsActive && owner && States.TryGetValue(owner, out var s) && s.Approaching
           && Time.time - s.BlockedSince < 6f && owner.target != null && owner.target.isValid
           && owner.target.trackedTransform == s.Target;
    /// <summary>
    /// A changed target, an unblocked report or an enemy that cannot path resets everything,
    /// including the cooldown. For example, with blocking from t=10 the enemy does not approach
    /// until 13, approaches from 13 to 16, and at 16 or later gives up and waits until 22 before
    /// timing again.
    /// </summary>
    internal static bool Observe(EnemyIdentifier owner, bool blocked)
    {
        var s = States.GetOrCreateValue(owner);
        var agent = owner.GetComponent<NavMeshAgent>();
        bool canApproach = CanApproach(owner.stationary, owner.GetComponent<Enemy>() != null,
            agent && agent.enabled, agent && agent.enabled && agent.isOnNavMesh,
            agent && agent.enabled && agent.isOnNavMesh && agent.isOnOffMeshLink);
        var target = owner.target != null ? owner.target.trackedTransform : null;
        if (s.Target != target || !blocked || !canApproach) { s.Target = target; s.BlockedSince = -1f; s.Approaching = false; s.RetryAfter = 0f; }
        if (!blocked || !target || !canApproach || Time.time < s.RetryAfter) return false;
        if (s.BlockedSince >= 0f && Time.time - s.BlockedSince >= 6f) { s.Approaching = false; s.BlockedSince = -1f; s.RetryAfter = Time.time + 6f; return false; }
        if (s.BlockedSince < 0f) s.BlockedSince = Time.time;
        s.Approaching = Timeout(s.BlockedSince, Time.time);
        return s.Approaching;
    }
    internal static void Route(EnemyIdentifier owner)
    {
        if (!Approaching(owner) || owner.dead || owner.stationary) return;
        var s = States.GetOrCreateValue(owner);
        if (Time.time < s.NextRoute) return;
        // The throttle is set before the agent checks, so a failed check also waits half a second.
        s.NextRoute = Time.time + .5f;
        var agent = owner.GetComponent<NavMeshAgent>();
        Enemy enemy = owner.GetComponent<Enemy>();
        if (!enemy || !agent || !agent.enabled || !agent.isOnNavMesh || agent.isOnOffMeshLink) return;
        enemy.SetDestination(LargeBossTargetRules.Approach(owner.target.position, enemy));
    }
}
[HarmonyPatch(typeof(EnemyIdentifier), "Update")]
internal static class ObstructedEnemyApproachPatch
{
    private static void Postfix(EnemyIdentifier __instance)
    {
        ObstructedAttackRules.Route(__instance);
    }
}
