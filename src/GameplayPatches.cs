using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraMisery;

/// <summary>
/// Corpse handling for the flying enemy plus its permanent-rage upkeep while the mod is active.
/// </summary>
internal static class MaliciousFaceRules
{
    internal static void RemoveCorpse(MaliciousFace face)
    {
        // Renderers and colliders are switched off at once, because Destroy only takes effect at
        // the end of the frame.
        foreach (var r in face.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var c in face.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        Object.Destroy(face.gameObject);
    }

    internal static void EnsureNativeRage(MaliciousFace face)
    {
        if (!UltraMiseryState.IsActive || !face) return;
        var eid = face.GetComponent<EnemyIdentifier>();
        if (!eid || eid.dead) return;
        // Reuses the existing marker component, so repeated calls never stack a second copy.
        var effect = eid.GetComponent<UltraMiseryForcedEnrage>() ?? eid.gameObject.AddComponent<UltraMiseryForcedEnrage>();
        effect.EnsureAudioPolicy(eid);
        if (!face.isEnraged)
        {
            // A generic enrage presentation left over without the native one is cleared first, so
            // Enrage does not layer on top of it.
            if (effect.GenericEnrageApplied && !effect.NativeEnrageApplied) effect.CleanupPresentation();
            face.Enrage();
        }
        // Both flags follow the face's real state, so they stay false if Enrage did not take.
        effect.NativeEnrageApplied = face.isEnraged;
        effect.DirectEnrageApplied = face.isEnraged;
        effect.MaintainPresentation(eid);
        // Native Enrage only changes cached values. This updates the active player buff.
        eid.UpdateBuffs(false, false);
    }
}

[HarmonyPatch(typeof(MaliciousFace), "ProcessDeath")]
internal static class MaliciousFaceCorpseRemovalPatch
{
    private static void Postfix(MaliciousFace __instance) { if (UltraMiseryState.IsActive) MaliciousFaceRules.RemoveCorpse(__instance); }
}

// The native method manually spawns Core Eject fragments and clears their corpse.
[HarmonyPatch(typeof(MaliciousFace), "BreakCorpse")]
internal static class MaliciousFaceCorpseFragmentsPatch
{
    /// <summary>
    /// Marking the corpse as broken and skipping the native method means no fragments spawn and the
    /// corpse is only removed.
    /// </summary>
    private static bool Prefix(MaliciousFace __instance, ref bool ___spiderCorpseBroken)
    {
        if (!UltraMiseryState.IsActive) return true;
        ___spiderCorpseBroken = true;
        MaliciousFaceRules.RemoveCorpse(__instance);
        return false;
    }
}

// Keep the native face and effects in sync once Start has run.
[HarmonyPatch(typeof(MaliciousFace), "Start")]
internal static class MaliciousFaceSpawnRagePatch
{
    private static void Postfix(MaliciousFace __instance) => MaliciousFaceRules.EnsureNativeRage(__instance);
}

// Circuit-breaker recovery can call UnEnrage and replace the native face with
// Screamer. Preserve both the native state and its visual/audio presentation.
[HarmonyPatch(typeof(MaliciousFace), "UnEnrage")]
internal static class MaliciousFacePermanentRagePatch
{
    /// <summary>
    /// Returning false skips UnEnrage whenever the rule asks to keep the rage.
    /// </summary>
    private static bool Prefix(MaliciousFace __instance) => !EnemyRules.ShouldPreventNativeUnEnrage(__instance);
}
