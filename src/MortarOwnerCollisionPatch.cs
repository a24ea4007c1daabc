/*
 * Keeps enemies that carry a MortarLauncher from being hit by their own shells and explosions
 * while the mode is active. The Projectile.Collided and Explosion.Collide prefixes skip the
 * original when the collider resolves to the owner and that owner has a MortarLauncher. Shots
 * reflected by an enemy are let through, and the projectile prefix also lets parried, friendly and
 * player shots through. UltraMiseryMortarClearance adds physics ignores between shell and owner
 * colliders and undoes exactly those pairs later.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace UltraMisery;

internal sealed class UltraMiseryMortarClearance : MonoBehaviour {
    private readonly List<(Collider, Collider)> changedPairs = new();
    private Projectile shot;
    private Collider[] shellColliders;

    /// <summary>
    /// Restores any earlier pairs first, then records only pairs that were not already ignored.
    /// Restore therefore never re-enables a pair that other code ignored.
    /// </summary>
    internal void Bind(EnemyIdentifier owner) {
        shot = GetComponent<Projectile>();
        shellColliders = GetComponentsInChildren<Collider>(true);
        Restore();
        Collider[] ownerColliders = owner.GetComponentsInChildren<Collider>(true);
        foreach (Collider shellCollider in shellColliders)
            foreach (Collider ownerCollider in ownerColliders)
                if (shellCollider && ownerCollider && shellCollider != ownerCollider && EarthmoverDefenceRules.HitsOwner(owner, ownerCollider)
                    && !Physics.GetIgnoreCollision(shellCollider, ownerCollider)) {
                    Physics.IgnoreCollision(shellCollider, ownerCollider, true);
                    changedPairs.Add((shellCollider, ownerCollider));
                }
    }
    private void Restore() {
        foreach ((Collider shellCollider, Collider ownerCollider) in changedPairs)
            if (shellCollider && ownerCollider) Physics.IgnoreCollision(shellCollider, ownerCollider, false);
        changedPairs.Clear();
    }
    /// <summary>
    /// Checked every frame: once the mode ends, the shot is gone, or it turns parried, friendly,
    /// player-fired or enemy-reflected, the ignores are undone and the component removes itself.
    /// </summary>
    private void Update() {
        var owner = GetComponent<UltraMiseryAttackOwner>();
        if (!UltraMiseryState.IsActive || !shot || shot.parried || shot.friendly || shot.playerBullet
            || owner && owner.ReflectedByEnemy) {
            Restore();
            Destroy(this);
        }
    }
    private void OnDestroy() => Restore();
}

[HarmonyPatch(typeof(Projectile), "Collided")]
internal static class MortarOwnerCollisionPatch {
    private static bool Prefix(Projectile __instance, Collider other) {
        if (!UltraMiseryState.IsActive || __instance.parried || __instance.friendly || __instance.playerBullet)
            return true;
        UltraMiseryAttackOwner attackOwner = __instance.GetComponentInParent<UltraMiseryAttackOwner>();
        if (attackOwner && attackOwner.ReflectedByEnemy) return true;
        EnemyIdentifier owner = LifestealRules.Resolve(__instance);
        if (!EarthmoverDefenceRules.HitsOwner(owner, other)) return true;
        // Returning false skips the original collision, which happens only when the owner carries
        // a MortarLauncher.
        return !owner.GetComponentInChildren<MortarLauncher>(true);
    }
}

[HarmonyPatch(typeof(Explosion), "Collide")]
internal static class MortarOwnerExplosionPatch {
    private static bool Prefix(Explosion __instance, Collider other) {
        if (!UltraMiseryState.IsActive) return true;
        UltraMiseryAttackOwner attackOwner = __instance.GetComponentInParent<UltraMiseryAttackOwner>();
        if (attackOwner && attackOwner.ReflectedByEnemy) return true;
        EnemyIdentifier owner = LifestealRules.Resolve(__instance);
        if (!EarthmoverDefenceRules.HitsOwner(owner, other)) return true;
        return !owner.GetComponentInChildren<MortarLauncher>(true);
    }
}
