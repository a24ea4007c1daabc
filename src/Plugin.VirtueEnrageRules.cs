/*
 * Keeps Virtues natively enraged while the mode is active. The Start postfix adds a marker
 * component and then calls EnsureNativeRage; the OnEnable postfix calls it again. EnsureNativeRage
 * exits until the marker exists, so an OnEnable before the first Start does nothing. Each call
 * attaches UltraMiseryForcedEnrage, cancels a scheduled Enrage and enrages the drone if needed. It
 * then records the state on that component and refreshes the buffs when something changed.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraMisery
{
    internal sealed class UltraMiseryVirtueInitialized : MonoBehaviour { }

    internal static class VirtueEnrageRules
    {
        internal static bool Applies(Drone drone)
        {
            // Crashing drones, dead or puppeted enemies and non-Virtues are excluded.
            if (!UltraMiseryState.IsActive || !drone || drone.crashing) return false;
            var eid = drone.GetComponent<EnemyIdentifier>();
            return(eid && !eid.dead && !eid.puppet &&
                eid.enemyType == EnemyType.Virtue);
        }

        internal static void EnsureNativeRage(Drone drone)
        {
            if (!Applies(drone) || !drone.GetComponent<UltraMiseryVirtueInitialized>()) return;
            var eid = drone.GetComponent<EnemyIdentifier>();
            var forced = eid.GetComponent<UltraMiseryForcedEnrage>() ??
                eid.gameObject.AddComponent<UltraMiseryForcedEnrage>();
            forced.EnsureAudioPolicy(eid);
            // Any pending timed Enrage is cancelled so that enrage is applied here instead.
            drone.CancelInvoke("Enrage");
            // The first call that records the native enrage counts as a change even if the drone
            // was already enraged.
            bool changed = !forced.NativeEnrageApplied;
            if (!drone.isEnraged)
            {
                // Generic enrage presentation is cleaned up before the native Enrage is applied,
                // but only when the native one was never recorded.
                if (forced.GenericEnrageApplied && !forced.NativeEnrageApplied)
                    forced.CleanupPresentation();
                drone.Enrage(); changed = true;
            }
            // Both flags mirror drone.isEnraged after the attempt.
            forced.NativeEnrageApplied = drone.isEnraged;
            forced.DirectEnrageApplied = drone.isEnraged;
            forced.MaintainPresentation(eid);
            // Buffs are updated only when the enrage state or its record changed.
            if (changed) eid.UpdateBuffs();
        }
    }
    [HarmonyPatch(typeof(Drone), "Start")]
    internal static class VirtueSpawnNativeRagePatch
    {
        static void Postfix(Drone __instance)
        {
            if (!__instance.GetComponent<UltraMiseryVirtueInitialized>())
                __instance.gameObject.AddComponent<UltraMiseryVirtueInitialized>();
            VirtueEnrageRules.EnsureNativeRage(__instance);
        }
    }
    [HarmonyPatch(typeof(Drone), "OnEnable")]
    internal static class VirtueReactivationNativeRagePatch
    {
        static void Postfix(Drone __instance)
            => VirtueEnrageRules.EnsureNativeRage(__instance);
    }
}
