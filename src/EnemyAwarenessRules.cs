/*
 * Gates read by the mode's patches. CanAttack needs the mode active and a living, enabled
 * EnemyIdentifier with a valid target.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraMisery;

internal static class EnemyAwarenessRules {
    internal static bool CanAttack(Component component) {
        if (!UltraMiseryState.IsActive || !component) return false;
        EnemyIdentifier enemy = component.GetComponent<EnemyIdentifier>();
        return enemy && !enemy.dead && enemy.enabled && enemy.target != null
               && enemy.target.isValid;
    }
    internal static bool AttackGround(bool grounded, Component component) =>
        grounded || CanAttack(component);
    /// <summary>
    /// While the mode is active it always reports no obstruction with a default hit. Otherwise it
    /// is a plain raycast.
    /// </summary>
    internal static bool ScannerObstructed(Ray ray, out RaycastHit hit, float distance, int mask) {
        hit = default;
        return !UltraMiseryState.IsActive && Physics.Raycast(ray, out hit, distance, mask);
    }
}
