/*
 * Stops enemies from damaging each other while SuppressEnemyDamage holds, using Harmony prefixes
 * on many damage entry points. Most prefixes skip the original only when the source is enemy-made
 * and GetEnemy finds an enemy behind the struck collider. The two central gates, DeliverDamage and
 * GetHurt, look instead for any of three signals: an open attack scope, an attacker in
 * LifestealRules.Attacker, or an enemy hitter marker. Area attacks that do not tell their victims
 * apart open a scope in Prefix and close it in Finalizer.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace UltraMisery;

internal static class FriendlyFireRules
{
    /// <summary>
    /// A per-thread nesting count, so scopes can nest and only the outermost exit brings it back to
    /// zero.
    /// </summary>
    [ThreadStatic] static int enemyAttackScopeDepth;

    internal static bool SuppressEnemyDamage => UltraMiseryState.IsActive && !LifestealRules.AiCombatAllowed;

    internal static EnemyIdentifier GetEnemy(Collider collider)
    {
        if (!collider) return null;
        // Walks from the collider up through its parents, and the nearest level that holds either
        // component wins; null means there is no enemy above it.
        for (var current = collider.transform; current; current = current.parent)
        {
            var identifier = current.GetComponent<EnemyIdentifierIdentifier>();
            // On the same object, an EnemyIdentifierIdentifier with an eid takes priority over an
            // EnemyIdentifier.
            if (identifier && identifier.eid) return identifier.eid;
            var enemy = current.GetComponent<EnemyIdentifier>();
            if (enemy) return enemy;
        }
        return null;
    }

    internal static void EnterEnemyAttackScope() { enemyAttackScopeDepth++; }

    internal static void ExitEnemyAttackScope()
    {
        // Clamped, so an unmatched exit leaves the counter at zero instead of making it negative.
        if (enemyAttackScopeDepth > 0) enemyAttackScopeDepth--;
    }

    internal static bool IsEnemyAttackScope => enemyAttackScopeDepth > 0;

    internal static bool IsAttributedEnemyHit(EnemyIdentifier victim)
    {
        var attacker = LifestealRules.Attacker;
        return attacker && victim && attacker != victim;
    }

    internal static bool IsEnemyDamageMarker(string hitter)
    {
        return string.Equals(hitter, "enemy", StringComparison.OrdinalIgnoreCase)
            || string.Equals(hitter, "ffexplosion", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool HasEnemyOwner(Component component, EnemyIdentifier victim = null)
    {
        if (!component) return false;
        // GetComponentInParent also checks the component's own object, so the owner is the nearest
        // enemy at or above it.
        var owner = component.GetComponentInParent<EnemyIdentifier>();
        return owner && owner != victim;
    }
}

[HarmonyPatch(typeof(Projectile), "Collided")]
internal static class EnemyProjectileFriendlyFirePatch
{
    static bool Prefix(Projectile __instance, Collider other)
    {
        // Player bullets and parried projectiles always pass, and only enemy shots landing on an
        // enemy are dropped.
        return !FriendlyFireRules.SuppressEnemyDamage || __instance.playerBullet || __instance.parried ||
               !FriendlyFireRules.GetEnemy(other);
    }
}

[HarmonyPatch(typeof(Explosion), "Collide")]
internal static class EnemyExplosionFriendlyFirePatch
{
    static bool Prefix(Explosion __instance, Collider other)
    {
        // Blocked only when the explosion is enemy or friendly-fire flagged and lands on an enemy.
        return !FriendlyFireRules.SuppressEnemyDamage || (!__instance.enemy && !__instance.friendlyFire) ||
               !FriendlyFireRules.GetEnemy(other);
    }
}

[HarmonyPatch(typeof(EnemyIdentifier), "FallOnEnemy")]
internal static class EnemyFallFriendlyFirePatch
{
    static bool Prefix(EnemyIdentifier eid) => !FriendlyFireRules.SuppressEnemyDamage || !eid;
}

[HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
internal static class EnemyDamageEntryFriendlyFirePatch
{
    static bool Prefix(EnemyIdentifier __instance)
    {
        if (!FriendlyFireRules.SuppressEnemyDamage || !__instance)
            return true;

        // Any one of the three signals is enough to treat the hit as enemy-made.
        if (!FriendlyFireRules.IsEnemyAttackScope &&
            !FriendlyFireRules.IsAttributedEnemyHit(__instance) &&
            !FriendlyFireRules.IsEnemyDamageMarker(__instance.hitter))
            return true;

        // Do not mutate the victim's health, IFrames, death state, hurt sound,
        // UntouchedIcon, or freeze profile.
        __instance.hitterAttributes.Clear();
        // Clearing hitter keeps a leftover enemy marker from making a later call read as an enemy
        // hit.
        __instance.hitter = string.Empty;
        return false;
    }
}

[HarmonyPatch(typeof(Enemy), "GetHurt")]
internal static class EnemyBodyFriendlyFirePatch
{
    static bool Prefix(Enemy __instance)
    {
        if (!FriendlyFireRules.SuppressEnemyDamage)
            return true;

        var identifier = __instance.GetComponent<EnemyIdentifier>();
        // identifier may be null here, in which case IsAttributedEnemyHit returns false and the
        // marker check is skipped.
        return !FriendlyFireRules.IsAttributedEnemyHit(identifier) &&
               !FriendlyFireRules.IsEnemyAttackScope &&
               !(identifier && FriendlyFireRules.IsEnemyDamageMarker(identifier.hitter));
    }
}

[HarmonyPatch(typeof(SwingCheck2), "CheckEidCollision")]
internal static class EnemyMeleeFriendlyFirePatch
{
    static bool Prefix(SwingCheck2 __instance, EnemyIdentifier enid)
    {
        // Self-hits, and swings with no owner or no target, go through.
        return !FriendlyFireRules.SuppressEnemyDamage || !__instance.eid || !enid || __instance.eid == enid;
    }
}

[HarmonyPatch(typeof(PhysicalShockwave), "CheckCollision")]
internal static class EnemyShockwaveFriendlyFirePatch
{
    /// <summary>
    /// Unlike the other gates, this ignores AiCombatAllowed, so shockwaves that hit enemies are
    /// rerouted whenever the mod is active.
    /// </summary>
    internal static bool Suppress(bool active, bool enemyVictim) => active && enemyVictim;

    static bool Prefix(PhysicalShockwave __instance, Collider col)
    {
        var victim = col ? FriendlyFireRules.GetEnemy(col) : null;
        if (!Suppress(UltraMiseryState.IsActive, victim))
            return true;

        // The slam damage is handed to BossAiAreaDamageRules instead, and the original collision
        // check is skipped.
        BossAiAreaDamageRules.DamageSlam(__instance, col, victim);
        return false;
    }
}

[HarmonyPatch(typeof(Drone), "HandleCollisionWithEnemy")]
internal static class CrashingDroneFriendlyFirePatch
{
    static bool Prefix() => !FriendlyFireRules.SuppressEnemyDamage;
}

[HarmonyPatch(typeof(VirtueInsignia), "OnTriggerEnter")]
internal static class VirtueInsigniaFriendlyFirePatch
{
    static bool Prefix(VirtueInsignia __instance, Collider other)
    {
        return !FriendlyFireRules.SuppressEnemyDamage || !FriendlyFireRules.GetEnemy(other);
    }
}

[HarmonyPatch(typeof(MassSpear), "HurtEnemy")]
internal static class MassSpearFriendlyFirePatch
{
    static void Prefix(bool ___deflected, out bool __state)
    {
        // Only a free spear can hurt enemies. Deflected spears already target
        // enemies by design, so this marker does not disturb that path.
        __state = FriendlyFireRules.SuppressEnemyDamage && !___deflected;
        if (__state) FriendlyFireRules.EnterEnemyAttackScope();
    }

    /// <summary>
    /// Harmony runs a finalizer even when the original throws, so the scope opened in Prefix is
    /// closed, and __state pairs each exit with an entry.
    /// </summary>
    static void Finalizer(bool __state)
    {
        if (__state) FriendlyFireRules.ExitEnemyAttackScope();
    }
}

[HarmonyPatch(typeof(MinosPrime), "AirRaycastAttack")]
internal static class MinosPrimeAreaFriendlyFirePatch
{
    static void Prefix(out bool __state)
    {
        __state = FriendlyFireRules.SuppressEnemyDamage;
        // Any DeliverDamage or GetHurt call reached during the attack sees the scope and is
        // blocked.
        if (__state) FriendlyFireRules.EnterEnemyAttackScope();
    }

    static void Finalizer(bool __state)
    {
        if (__state) FriendlyFireRules.ExitEnemyAttackScope();
    }
}

[HarmonyPatch(typeof(SisyphusPrime), "DropAttackActivate")]
internal static class SisyphusPrimeAreaFriendlyFirePatch
{
    static void Prefix(out bool __state)
    {
        __state = FriendlyFireRules.SuppressEnemyDamage;
        if (__state) FriendlyFireRules.EnterEnemyAttackScope();
    }

    static void Finalizer(bool __state)
    {
        if (__state) FriendlyFireRules.ExitEnemyAttackScope();
    }
}

[HarmonyPatch(typeof(HurtZone), "DamageEnemy")]
internal static class EnemyOwnedHurtZoneFriendlyFirePatch
{
    static bool Prefix(HurtZone __instance, EnemyIdentifier eid, ref bool __result)
    {
        if (!FriendlyFireRules.SuppressEnemyDamage || !eid ||
            !FriendlyFireRules.HasEnemyOwner(__instance, eid))
            return true;

        // The damage is skipped, but the caller is told true.
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(FireZone), "OnTriggerStay")]
internal static class StreetcleanerFireFriendlyFirePatch
{
    static bool Prefix(FireZone __instance, Collider other)
    {
        // Only fire zones under a Streetcleaner are filtered, and other fire zones still reach the
        // original.
        return !FriendlyFireRules.SuppressEnemyDamage || !FriendlyFireRules.GetEnemy(other) ||
               !__instance.GetComponentInParent<Streetcleaner>();
    }
}
