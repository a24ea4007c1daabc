/*
 * Keeps replacement homing orbs, marked by UltraMiseryHomingOrbReplacement, moving after launch,
 * and removes any that stop. The Start postfix makes an unowned replacement non-kinematic, sets
 * its speed and records its launch position in the marker. The Update postfix measures progress
 * from that stored position each frame and resets the timer on movement or when the orb is not
 * trackable. It destroys an orb that stays put for 2 seconds.
 */
using HarmonyLib;
using ULTRAKILL.Enemy;
using UnityEngine;

namespace UltraMisery;

internal static class HomingOrbMotionRules
{
    private const float MaximumStallSeconds = 2f;
    private const int MaximumMotionReportsPerScene = 10;
    private static int reported;
    private static int scene = -1;

    internal static bool CanTrack(bool active, bool decorative, bool hittingPlayer,
        bool undeflectable, bool held, bool launched) =>
        active && !decorative && !hittingPlayer && !undeflectable && !held && launched;

    internal static bool Expired(float seconds) => seconds >= MaximumStallSeconds;

    internal static void Report(Projectile shot, string reason)
    {
        // The counter restarts whenever a shot from a different scene handle reports, so each
        // scene gets its own ten warnings.
        var current = shot.gameObject.scene.handle;
        if (scene != current)
        {
            scene = current;
            reported = 0;
        }

        // Post-increment means reports 0 to 9 are logged; the eleventh and later ones in the same
        // scene are dropped.
        if (reported++ >= MaximumMotionReportsPerScene)
        {
            return;
        }

        Plugin.Log.LogWarning($"Homing orb motion: {reason}; object={shot.name}, position={shot.transform.position}, targetHandle={shot.targetHandle != null}.");
    }
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Start))]
internal static class HomingOrbLaunchPatch
{
    private const float PlayerHomingProjectileSpeed = 10f;

    private static void Postfix(Projectile __instance, Rigidbody ___rb, ref float ___maxSpeed)
    {
        // Orbs inside an EnemyIdentifier hierarchy count as held by an enemy and are left alone,
        // as are decorative orbs and orbs without a Rigidbody.
        if (!UltraMiseryState.IsActive || !___rb || __instance.decorative
            || !__instance.TryGetComponent(out UltraMiseryHomingOrbReplacement marker)
            || __instance.GetComponentInParent<EnemyIdentifier>())
        {
            return;
        }

        if (___rb.isKinematic)
        {
            HomingOrbMotionRules.Report(__instance, "corrected kinematic replacement at launch");
            ___rb.isKinematic = false;
        }

        __instance.speed = PlayerHomingProjectileSpeed;
        ___maxSpeed = PlayerHomingProjectileSpeed;
        if (__instance.targetHandle == null && (__instance.target == null || !__instance.target.isValid))
        {
            HomingOrbMotionRules.Report(__instance, "replacement launched without a valid target");
        }

        marker.ProgressPosition = __instance.transform.position;
        marker.StalledFor = 0f;
        marker.Launched = true;
    }
}

[HarmonyPatch(typeof(Projectile), "Update")]
internal static class HomingOrbStallCleanupPatch
{
    private const float MinimumProjectileProgressSquared = 0.01f;

    private static void Postfix(Projectile __instance, bool ___active, bool ___hittingPlayer)
    {
        if (!UltraMiseryState.IsActive
            || !__instance.TryGetComponent(out UltraMiseryHomingOrbReplacement marker))
        {
            return;
        }

        bool owned = __instance.GetComponentInParent<EnemyIdentifier>();
        if (!HomingOrbMotionRules.CanTrack(___active, __instance.decorative,
            ___hittingPlayer, __instance.undeflectable, owned, marker.Launched))
        {
            marker.StalledFor = 0f;
            marker.ProgressPosition = __instance.transform.position;
            return;
        }

        float distanceSquared = (__instance.transform.position - marker.ProgressPosition).sqrMagnitude;
        // 0.01 squared is 0.1 units. Moving more than that from the stored point counts as
        // progress and restarts the timer.
        if (distanceSquared > MinimumProjectileProgressSquared)
        {
            marker.ProgressPosition = __instance.transform.position;
            marker.StalledFor = 0f;
            return;
        }

        // For example, at 60 frames per second an orb that stays within 0.1 units reaches the 2
        // second limit after about 120 frames.
        marker.StalledFor += Time.deltaTime;
        if (!HomingOrbMotionRules.Expired(marker.StalledFor))
        {
            return;
        }

        HomingOrbMotionRules.Report(__instance, "removed launched orb stalled for 2 seconds");
        // Deactivating first takes the orb out of play at once, since Destroy only removes it
        // after the current frame's updates.
        __instance.gameObject.SetActive(false);
        Object.Destroy(__instance.gameObject);
    }
}
