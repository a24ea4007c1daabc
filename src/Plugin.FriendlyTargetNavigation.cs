using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace UltraMisery
{
    internal sealed class UltraMiseryNavigationCache : MonoBehaviour
    {
        internal float NextCheck;
        internal Vector3 Requested;
        internal Vector3 Resolved;
        internal bool HasResult;
        internal readonly NavMeshPath Path = new NavMeshPath();
    }

    // Portal-adjusted synthetic targets can lie outside the enemy's current
    // baked surface. Preserve the chosen direction/distance by resolving to a
    // nearby reachable point.
    [HarmonyPatch(typeof(Enemy), "SetDestination")]
    internal static class TargetNavigationPatch
    {
        static void Prefix(Enemy __instance, ref Vector3 position)
        {
            // Large bosses take their own approach point; other enemies use the
            // nearby-reachable target route below.
            var largeApproach = LargeBossTargetRules.Approach(position, __instance);
            if (largeApproach != position)
            {
                position = largeApproach;
                return;
            }
            if (!EnemyAwarenessRules.CanAttack(__instance) || !__instance.nma ||
                !__instance.nma.enabled || !__instance.nma.isOnNavMesh || __instance.stopped)
                return;
            var eid = __instance.GetComponent<EnemyIdentifier>();
            // Only destinations close to the current target are resolved.
            if ((position - eid.target.position).sqrMagnitude > 16f) return;
            var cache = __instance.GetComponent<UltraMiseryNavigationCache>() ??
                __instance.gameObject.AddComponent<UltraMiseryNavigationCache>();
            // For 0.5 s, a request within 1 unit of the cached one reuses the cached point, and
            // SamplePosition and CalculatePath are not called again.
            if (Time.time < cache.NextCheck)
            {
                if (cache.HasResult && (position - cache.Requested).sqrMagnitude < 1f)
                    position = cache.Resolved;
                return;
            }
            cache.NextCheck = Time.time + .5f; cache.Requested = position; cache.HasResult = false;
            // Searches radii of 1, 2, 4 and 8, taking the nearest ring that gives a complete path;
            // if none does, the original position is kept.
            for (int radius = 1; radius <= 8; radius *= 2)
            {
                if (NavMesh.SamplePosition(position, out var hit, radius, __instance.nma.areaMask) &&
                    __instance.nma.CalculatePath(hit.position, cache.Path) &&
                    cache.Path.status == NavMeshPathStatus.PathComplete)
                {
                    cache.Resolved = hit.position; cache.HasResult = true;
                    position = hit.position; break;
                }
            }
        }
    }
}
