/*
 * Stamps the current frame on a ScrollRect's DifficultyWheelInput after a real scroll event, so it
 * does not replay the wheel that frame.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltraMisery;
[HarmonyPatch(typeof(ScrollRect),"OnScroll")]
internal static class DifficultyWheelDeliveredPatch {
    private static void Postfix(ScrollRect __instance) {
        if(__instance.GetComponent<DifficultyWheelInput>() is {} input && input)
            input.LastScrollFrame=Time.frameCount;
    }
}
