/*
 * Ties decorative statues (StatueFake and MannequinPoses) to arena encounters while the mode is
 * active. Start prefixes register each decoration with StatueEncounterRules. Arena activation and
 * every next-wave enemy spawn ask those rules to activate statues. The next-wave FixedUpdate is
 * skipped while an awakening is pending, which holds the wave back. StatueSpawnRules supplies a
 * prefab for an awakened statue, and for a Power also a position and facing in front of the
 * decoration. A StatueActivator whose parent has no StatueFake below it is destroyed before its
 * Start runs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltraMisery
{
    /// <summary>
    /// Holds the next wave back while a statue awakening is still pending.
    /// </summary>
    [HarmonyPatch(typeof(ActivateNextWave), "FixedUpdate")]
    internal static class StatueAwakeningWaveWaitPatch
    {
        /// <summary>
        /// Returning false skips the native FixedUpdate for this frame; when the mode is inactive
        /// the native method always runs.
        /// </summary>
        private static bool Prefix(ActivateNextWave __instance)
            => !UltraMiseryState.IsActive || !StatueEncounterRules.HasPendingAwakening(__instance);
    }

    [HarmonyPatch(typeof(ActivateArena), "Activate")]
    internal static class DecorativeStatuesArenaActivationPatch
    {
        private static void Prefix(ActivateArena __instance)
        {
            // Only the first activation of an arena triggers statues, because an arena already
            // marked activated is skipped.
            if (UltraMiseryState.IsActive && !__instance.activated)
                StatueEncounterRules.ActivateForArena(__instance);
        }
    }

    [HarmonyPatch(typeof(ActivateNextWave), "SpawnEnemy")]
    internal static class DecorativeStatuesNextWaveActivationPatch
    {
        /// <summary>
        /// Passes the private current enemy index; this prefix has no active-mode check of its own.
        /// </summary>
        private static void Prefix(ActivateNextWave __instance, int ___currentEnemy)
            => StatueEncounterRules.ActivateForNextWave(__instance, ___currentEnemy);
    }

    [HarmonyPatch(typeof(StatueFake), "Start")]
    internal static class DecorativeCerberusCachePatch
    {
        /// <summary>
        /// As a prefix, registration happens before the native Start of the decoration runs.
        /// </summary>
        private static void Prefix(StatueFake __instance)
            => StatueEncounterRules.Register(__instance);
    }

    [HarmonyPatch(typeof(MannequinPoses), "Start")]
    internal static class DecorativeMannequinCachePatch
    {
        private static void Prefix(MannequinPoses __instance)
            => StatueEncounterRules.Register(__instance);
    }

    internal static class StatueSpawnRules
    {
        private static GameObject powerPrefab;
        private static float nextLoad;

        /// <summary>
        /// True for exactly two types, Power and Mannequin.
        /// </summary>
        internal static bool SpawnInFront(EnemyType type)
            => type == EnemyType.Power || type == EnemyType.Mannequin;

        internal static GameObject Prefab(EnemyType type)
        {
            if (type == EnemyType.Power)
            {
                // The Power prefab is loaded once and cached. After a failed load, further
                // attempts wait 10 seconds of unscaled time and return null until then. For
                // example, a failure at t=3 means calls before t=13 return null without retrying.
                if (powerPrefab || Time.unscaledTime < nextLoad) return powerPrefab;
                nextLoad = Time.unscaledTime + 10f;
                try { powerPrefab = AssetHelper.LoadPrefab("Assets/Prefabs/Enemies/PowerWithSpawnEffect.prefab"); }
                catch (Exception error)
                { Plugin.Log.LogWarning("Power statue prefab load failed: " + error.Message); }
                return powerPrefab;
            }
            // Every other type comes from DefaultReferenceManager, or is null when that singleton
            // is absent.
            return MonoSingleton<DefaultReferenceManager>.Instance
                ? MonoSingleton<DefaultReferenceManager>.Instance.GetEnemyPrefab(type) : null;
        }

        internal static Vector3 PowerForward(Transform decoration)
        {
            // Walks up the parent chain to the first transform whose forward has a horizontal part
            // longer than 0.1 (squared 0.01). A decoration facing straight up or down therefore
            // takes its parent's facing. If none qualifies, world forward is used.
            for (var current = decoration; current; current = current.parent)
            {
                var forward = Vector3.ProjectOnPlane(current.forward, Vector3.up);
                if (forward.sqrMagnitude > .01f) return forward.normalized;
            }
            return Vector3.forward;
        }

        internal static Quaternion PowerRotation(Transform decoration)
            => Quaternion.LookRotation(PowerForward(decoration), Vector3.up);

        internal static Vector3 PowerPosition(MonoBehaviour decoration)
        {
            // Mesh statues measure their Body; other decorations use their first child Renderer;
            // with neither, a 1-unit box at the decoration's position stands in.
            var body = decoration is UltraMiseryMeshStatue mesh ? mesh.Body
                : decoration.GetComponentInChildren<Renderer>();
            var forward = PowerForward(decoration.transform);
            var bounds = body ? body.bounds : new Bounds(decoration.transform.position, Vector3.one);
            // The box half-extents projected onto the horizontal forward give the distance from
            // the centre to the box edge in that direction. For forward (1,0,0) and extents x=1.5,
            // the spawn point lands 1.5+2 = 3.5 units ahead of the bottom centre.
            float forwardRadius = Mathf.Abs(forward.x) * bounds.extents.x +
                Mathf.Abs(forward.z) * bounds.extents.z;
            var position = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z) +
                forward * (forwardRadius + 2f);
            // The ray starts 4 units above and reaches 12 units down, finding environment ground
            // from 4 above to 8 below the point. Triggers are ignored, and the height is kept when
            // nothing is hit.
            if (Physics.Raycast(position + Vector3.up * 4f, Vector3.down, out var hit, 12f,
                LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                position.y = hit.point.y;
            return position;
        }
    }

    [HarmonyPatch(typeof(StatueActivator), "Start")]
    internal static class ConvertedStatueActivatorPatch
    {
        /// <summary>
        /// Returning true runs the native Start. An activator with no parent, or whose parent has
        /// no StatueFake below it, is destroyed and its Start skipped.
        /// </summary>
        private static bool Prefix(StatueActivator __instance)
        {
            if (!UltraMiseryState.IsActive) return true;
            var parent = __instance.transform.parent;
            if (parent && parent.GetComponentInChildren<StatueFake>()) return true;
            UnityEngine.Object.Destroy(__instance);
            return false;
        }
    }
}
