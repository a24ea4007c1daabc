/*
 * Redirects AI attacks aimed at one of seven large boss types from a raw target point to a point
 * that can be reached and hit. Context works out which boss an enemy or enemy projectile is after
 * and attaches an UltraMiseryBossGeometry to that boss, which lists its colliders and caches their
 * combined bounds. Aim returns the nearest visible, unarmoured hit on a damageable collider.
 * Approach returns the navmesh point around the bounds with the shortest complete path that does
 * not cross the boss. Both results sit in a per-attacker UltraMiseryBossTargetCache and are
 * recomputed only after a short delay.
 */
using UnityEngine;
using UnityEngine.AI;

namespace UltraMisery;

internal sealed class UltraMiseryBossGeometry : MonoBehaviour
{
    internal Collider[] Colliders;
    internal Bounds Bounds;
    internal float BoundsAfter;
    internal bool HasBounds;

    private void Awake()
    {
        // Colliders are collected once, including inactive children, so colliders that switch on
        // later are still checked; colliders added after Awake are not seen.
        Colliders = GetComponentsInChildren<Collider>(true);
    }
}

internal sealed class UltraMiseryBossTargetCache : MonoBehaviour
{
    internal EnemyIdentifier Boss;
    internal Vector3 Aim;
    internal Vector3 Approach;
    internal bool HasAim;
    internal bool HasApproach;
    internal float AimAfter;
    internal float ApproachAfter;
    internal readonly NavMeshPath Path = new();
}

internal static class LargeBossTargetRules
{
    private const float AimGeometryRefreshSeconds = 0.15f;
    private const float BossAimBoundsExpansion = 4f;
    private const float BossCentreBackupRangeSquared = 4f;
    private const float MinimumLineOfSightDistanceSquared = 0.001f;
    private const float BlockingHitDistance = 0.01f;
    private const float AimSurfaceOffset = 0.05f;
    private const float BossApproachBoundsExpansion = 4f;
    private const float ApproachRefreshSeconds = 0.5f;
    private const float BossApproachRadiusClearance = 0.6f;
    private const float BossApproachSampleDistance = 3f;

    internal static bool Supported(EnemyType type)
    {
        return type == EnemyType.Ferryman || type == EnemyType.MaliciousFace
            || type == EnemyType.MinosPrime || type == EnemyType.Sisyphus
            || type == EnemyType.SisyphusDestroyer || type == EnemyType.V2
            || type == EnemyType.V2Second;
    }

    private static bool Context(Component attacker, out EnemyIdentifier boss, out UltraMiseryBossGeometry geometry)
    {
        boss = null;
        geometry = null;
        if (!LifestealRules.AiCombatAllowed || !attacker)
        {
            return false;
        }

        if (attacker is Projectile shot)
        {
            if (shot.playerBullet || shot.friendly || shot.parried)
            {
                return false;
            }

            // A projectile whose target handle goes through any portal, or points at a non-enemy,
            // keeps its original course.
            if (shot.targetHandle != null)
            {
                if (shot.targetHandle.portals.Count != 0 || !shot.targetHandle.target.isEnemy)
                {
                    return false;
                }

                boss = shot.targetHandle.target.EID;
            }
            else if (shot.target != null && shot.target.isEnemy)
            {
                boss = shot.target.enemyIdentifier;
            }
        }
        else
        {
            // A non-projectile attacker must belong to a living enemy whose current target is
            // another enemy; that target becomes the candidate boss.
            EnemyIdentifier source = attacker.GetComponentInParent<EnemyIdentifier>();
            if (!source || source.dead || source.target == null || !source.target.isEnemy)
            {
                return false;
            }

            boss = source.target.enemyIdentifier;
        }

        if (!boss || boss.dead || !Supported(boss.enemyType))
        {
            return false;
        }

        geometry = boss.GetComponent<UltraMiseryBossGeometry>() ??
            boss.gameObject.AddComponent<UltraMiseryBossGeometry>();
        return true;
    }

    private static bool Damageable(Collider hit, EnemyIdentifier boss)
    {
        if (hit && hit.enabled && hit.gameObject.activeInHierarchy
            && (hit.CompareTag("Head") || hit.CompareTag("Body") || hit.CompareTag("Limb") || hit.CompareTag("EndLimb")))
        {
            // Only hit-zone tags count, and the collider must resolve to this boss, so colliders
            // belonging to another enemy are excluded.
            return FriendlyFireRules.GetEnemy(hit) == boss;
        }

        return false;
    }

    private static bool BoundsFor(UltraMiseryBossGeometry geometry, EnemyIdentifier boss, out Bounds bounds)
    {
        // Within the 0.15 second window the cached bounds and found flag are returned as they are,
        // so a boss with no damageable collider also stays rejected until the refresh.
        if (Time.time < geometry.BoundsAfter)
        {
            bounds = geometry.Bounds;
            return geometry.HasBounds;
        }

        bounds = default;
        bool found = false;
        foreach (Collider hit in geometry.Colliders)
        {
            if (Damageable(hit, boss))
            {
                if (!found)
                {
                    bounds = hit.bounds;
                }
                else
                {
                    bounds.Encapsulate(hit.bounds);
                }

                found = true;
            }
        }

        geometry.Bounds = bounds;
        geometry.HasBounds = found;
        geometry.BoundsAfter = Time.time + AimGeometryRefreshSeconds;
        return found;
    }

    private static UltraMiseryBossTargetCache Cache(Component attacker, EnemyIdentifier boss)
    {
        var cache = attacker.GetComponent<UltraMiseryBossTargetCache>() ??
            attacker.gameObject.AddComponent<UltraMiseryBossTargetCache>();
        // Switching bosses clears both cached results and their timers, so the next Aim or
        // Approach recalculates at once.
        if (cache.Boss != boss)
        {
            cache.Boss = boss;
            cache.HasAim = cache.HasApproach = false;
            cache.AimAfter = cache.ApproachAfter = 0f;
        }

        return cache;
    }

    internal static Vector3 Aim(Vector3 original, Component attacker)
    {
        if (!Context(attacker, out EnemyIdentifier boss, out UltraMiseryBossGeometry geometry)
            || !BoundsFor(geometry, boss, out Bounds bounds))
        {
            return original;
        }

        Bounds expanded = bounds;
        expanded.Expand(BossAimBoundsExpansion);
        // Expand adds to the size, so 4 means 2 units beyond each face. An aim point outside that
        // box is still handled if it lies within 2 units (the square root of 4) of the boss's
        // origin.
        if (!expanded.Contains(original) && (original - boss.transform.position).sqrMagnitude > BossCentreBackupRangeSquared)
        {
            return original;
        }

        UltraMiseryBossTargetCache cache = Cache(attacker, boss);
        if (Time.time < cache.AimAfter)
        {
            // During the refresh window an attacker keeps its last aim, or the original point if
            // the last search found nothing.
            return cache.HasAim ? cache.Aim : original;
        }

        cache.AimAfter = Time.time + AimGeometryRefreshSeconds;
        cache.HasAim = false;
        Vector3 origin = attacker.transform.position + (attacker is Projectile ? Vector3.zero : Vector3.up);
        float nearest = float.PositiveInfinity;
        foreach (Collider hit in geometry.Colliders)
        {
            if (!Damageable(hit, boss))
            {
                continue;
            }

            Vector3 direction = hit.bounds.center - origin;
            if (direction.sqrMagnitude < MinimumLineOfSightDistanceSquared)
            {
                continue;
            }

            Ray ray = new(origin, direction.normalized);
            // Collider.Raycast tests only this collider. The length adds the collider's bounds
            // diagonal so a ray aimed at the centre still reaches its far side. Hits no closer
            // than the current best are skipped.
            if (!hit.Raycast(ray, out RaycastHit direct, direction.magnitude + hit.bounds.size.magnitude)
                || direct.distance >= nearest)
            {
                continue;
            }

            if (Physics.Linecast(origin, direct.point, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            bool cover = false;
            foreach (Collider armour in geometry.Colliders)
            {
                // Armor-tagged colliders of the boss that are hit more than 0.01 units before the
                // surface count as cover.
                if (armour && armour.enabled && armour.gameObject.activeInHierarchy && armour.CompareTag("Armor")
                    && armour.Raycast(ray, out RaycastHit covered, direct.distance)
                    && covered.distance < direct.distance - BlockingHitDistance)
                {
                    cover = true;
                    break;
                }
            }

            if (cover)
            {
                continue;
            }

            nearest = direct.distance;
            // The aim point sits 0.05 units past the surface along the ray, inside the collider
            // rather than on its skin.
            cache.Aim = direct.point + direction.normalized * AimSurfaceOffset;
            cache.HasAim = true;
        }

        return cache.HasAim ? cache.Aim : original;
    }

    internal static Vector3 Approach(Vector3 original, Component attacker)
    {
        if (!Context(attacker, out EnemyIdentifier boss, out UltraMiseryBossGeometry geometry)
            || !BoundsFor(geometry, boss, out Bounds bounds))
        {
            return original;
        }

        if (!attacker.TryGetComponent(out NavMeshAgent agent) || !agent.enabled
            || !agent.isOnNavMesh || agent.isOnOffMeshLink)
        {
            return original;
        }

        Bounds expanded = bounds;
        expanded.Expand(BossApproachBoundsExpansion);
        Vector3 flatTarget = original;
        // The original target is moved to the bounds' centre height, so only its horizontal
        // distance from the boss decides whether Approach takes over.
        flatTarget.y = bounds.center.y;
        if (!expanded.Contains(flatTarget))
        {
            return original;
        }

        UltraMiseryBossTargetCache cache = Cache(attacker, boss);
        if (Time.time < cache.ApproachAfter)
        {
            // When no approach point was found, the attacker's own position is returned, so the
            // agent holds still until the next refresh.
            return cache.HasApproach ? cache.Approach : attacker.transform.position;
        }

        cache.ApproachAfter = Time.time + ApproachRefreshSeconds;
        cache.HasApproach = false;
        float best = float.PositiveInfinity;
        for (int i = 0; i < 8; i++)
        {
            // The eight directions are 45 degrees apart, and wall is the distance from the centre
            // to the box side along each direction. For example, extents x 3 and z 5 give 3 at 0
            // degrees and 3 / 0.707 ≈ 4.24 at 45 degrees. Adding the agent radius plus 0.6 places
            // the sample just outside.
            float angle = i * Mathf.PI * 0.25f;
            Vector3 outward = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            float wall = Mathf.Min(bounds.extents.x / Mathf.Max(0.001f, Mathf.Abs(outward.x)),
                bounds.extents.z / Mathf.Max(0.001f, Mathf.Abs(outward.z)));
            Vector3 sample = bounds.center + outward * (wall + agent.radius + BossApproachRadiusClearance);
            // Samples are taken at the attacker's height and snapped to the navmesh within 3
            // units, in the agent's areas only.
            sample.y = attacker.transform.position.y;
            if (!NavMesh.SamplePosition(sample, out NavMeshHit hit, BossApproachSampleDistance, agent.areaMask))
            {
                continue;
            }

            Vector3 point = hit.position;
            point.y = bounds.center.y;
            expanded = bounds;
            // Expanding by twice the radius adds one radius per side. Points inside that box,
            // compared at centre height, are too close to the boss.
            expanded.Expand(agent.radius * 2f);
            if (expanded.Contains(point) || !agent.CalculatePath(hit.position, cache.Path)
                || cache.Path.status != NavMeshPathStatus.PathComplete)
            {
                continue;
            }

            Vector3[] corners = cache.Path.corners;
            float distance = 0f;
            bool crossesBoss = false;
            // Path length sums every corner-to-corner leg. Each leg is flattened and the path is
            // rejected if a leg starts outside the padded box and enters it before its end.
            for (int j = 1; j < corners.Length; j++)
            {
                distance += Vector3.Distance(corners[j - 1], corners[j]);
                Vector3 a = corners[j - 1];
                Vector3 b = corners[j];
                a.y = b.y = expanded.center.y;
                Vector3 segment = b - a;
                if (!expanded.Contains(a) && segment.sqrMagnitude > MinimumLineOfSightDistanceSquared
                    && expanded.IntersectRay(new Ray(a, segment.normalized), out float entry)
                    && entry < segment.magnitude)
                {
                    crossesBoss = true;
                    break;
                }
            }

            if (!crossesBoss && distance < best)
            {
                best = distance;
                cache.Approach = hit.position;
                cache.HasApproach = true;
            }
        }

        return cache.HasApproach ? cache.Approach : attacker.transform.position;
    }

    internal static bool SetDestination(NavMeshAgent agent, Vector3 position, Component attacker)
    {
        return agent.SetDestination(Approach(position, attacker));
    }
}
