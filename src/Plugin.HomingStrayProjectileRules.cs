/*
 * After a Stray throws while the mode is active, the launch postfix turns the thrown projectile
 * and its homing-orb replacements straight at the current target and gives each orb the thrower's
 * target handle and target. It also gives every ProjectileSpread child the same handle and target.
 * Portal-routed throws and projectiles already away from the shoot position are left alone. A
 * second postfix runs when a ProjectileSpread starts and copies its handle and target down to the
 * replacement orbs beneath it. This keeps the lock when an orb becomes a split-shot child after
 * the launch.
 */
using HarmonyLib;

namespace UltraMisery
{
    [HarmonyPatch(typeof(ZombieProjectiles), "ThrowProjectile")]
    internal static class StrayHomingLaunchPatch
    {
        /// <summary>
        /// Pure rule: true only when the mode is active and the thrower is a Stray.
        /// </summary>
        internal static bool Applies(bool active, EnemyType type) => active && type == EnemyType.Stray;

        static void Postfix(
            EnemyIdentifier ___eid,
            UnityEngine.GameObject ___currentProjectile,
            ULTRAKILL.Enemy.TargetHandle ___targetHandle,
            UnityEngine.Transform ___shootPos)
        {
            // Portal-routed throws and projectiles already moved away from the
            // shoot position keep their native aim.
            if (!___eid || !Applies(UltraMiseryState.IsActive, ___eid.enemyType) || !___currentProjectile)
                return;
            // A target handle that holds any portal means the throw is routed through a portal.
            bool locked = ___targetHandle != null && ___targetHandle.portals.Count > 0;
            // The squared threshold 0.01 means the projectile is left alone once it sits more than
            // 0.1 units from the shoot position.
            if (locked || !___shootPos ||
                (___currentProjectile.transform.position - ___shootPos.position).sqrMagnitude > 0.01f)
                return;

            var replacements = ___currentProjectile
                .GetComponentsInChildren<UltraMiseryHomingOrbReplacement>(true);
            // Without a replacement orb the projectile is a native one and is not re-aimed.
            if (replacements.Length == 0) return;
            UnityEngine.Vector3 position;
            // A live handle target is aimed through the portal target tracker: its head position
            // for a player, its tracked position otherwise. Without a live handle, the
            // identifier's own valid target is aimed at its head.
            if (___targetHandle != null && DroneTargetRules.IsLive(___targetHandle.target))
            {
                var targetData = MonoSingleton<ULTRAKILL.Portal.PortalManagerV2>.Instance
                    .TargetTracker.CalculateData(___targetHandle);
                position = targetData.target.isPlayer ? targetData.headPosition : targetData.position;
            }
            else if (___eid.target != null && ___eid.target.isValid)
                position = ___eid.target.headPosition;
            else return;
            UnityEngine.Vector3 toTarget = position - ___currentProjectile.transform.position;
            // LookRotation needs a non-zero direction, so a target within 0.01 units (squared
            // 0.0001) leaves the rotation unchanged.
            if (toTarget.sqrMagnitude < 0.0001f) return;
            UnityEngine.Quaternion rotation = UnityEngine.Quaternion.LookRotation(toTarget);
            // The parent is rotated as well as each orb, so the whole launched object faces the
            // target.
            ___currentProjectile.transform.rotation = rotation;
            foreach (var replacement in replacements)
            {
                var projectile = replacement.GetComponent<Projectile>();
                // Parried orbs belong to the player; their native passes or
                // explicit lock settings remain in charge.
                if (projectile && !projectile.parried && !projectile.playerBullet && !projectile.decorative)
                {
                    projectile.transform.rotation = rotation;
                    // Each eligible orb gets the same rotation, a zero predictive homing
                    // multiplier and the thrower's handle and target.
                    projectile.predictiveHomingMultiplier = 0f;
                    projectile.targetHandle = ___targetHandle;
                    projectile.target = ___eid.target;
                }
            }
            // Split projectiles are controlled by ProjectileSpread rather than
            // the parent launch.
            foreach (var spread in ___currentProjectile
                .GetComponentsInChildren<ProjectileSpread>(true))
            {
                // These values are what the ProjectileSpread Start postfix below passes on to the
                // orbs under each spread.
                spread.targetHandle = ___targetHandle;
                spread.target = ___eid.target;
            }
        }
    }

    // AimProjectileAtTarget sets the parent target before this child Start.
    // Preserve that lock when the orb becomes a split-shot spread child.
    [HarmonyPatch(typeof(ProjectileSpread), "Start")]
    internal static class HomingSpreadTargetInheritancePatch
    {
        /// <summary>
        /// Runs after the native Start, so it overrides whatever targets the orbs had from that
        /// Start.
        /// </summary>
        static void Postfix(ProjectileSpread __instance)
        {
            if (!UltraMiseryState.IsActive) return;
            foreach (var replacement in __instance
                .GetComponentsInChildren<UltraMiseryHomingOrbReplacement>(true))
            {
                var projectile = replacement.GetComponent<Projectile>();
                // Unlike the launch patch, decorative orbs are not excluded here; only parried and
                // player-owned orbs are skipped.
                if (projectile && !projectile.parried && !projectile.playerBullet)
                {
                    // A null handle or target on the spread leaves that orb field unchanged
                    // instead of clearing it.
                    if (__instance.targetHandle != null)
                        projectile.targetHandle = __instance.targetHandle;
                    if (__instance.target != null)
                        projectile.target = __instance.target;
                }
            }
        }
    }
}
