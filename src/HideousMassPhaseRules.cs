/*
 * While UltraMisery is active, forces a living Hideous Mass into its final phase, once in Start
 * and again before every ChooseAction. EnterFinalPhase returns true when it takes over, and the
 * ChooseAction prefix turns that into skipping the game's own choice.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraMisery;

internal static class HideousMassPhaseRules
{
    internal static bool EnterFinalPhase(Mass mass, Animator animator, bool battleMode,
        bool inAction, bool inSemiAction)
    {
        if (!UltraMiseryState.IsActive || !mass || mass.isDead || mass.crazyMode || !animator)
        {
            return false;
        }

        // Mid-action the Mass is left alone, but true is still returned so ChooseAction stays
        // skipped.
        if (inAction || inSemiAction)
        {
            return true;
        }

        if (battleMode)
        {
            mass.ToScout();
        }
        else if (!animator.GetBool("Crazy"))
        {
            animator.SetBool("Crazy", true);
        }

        return true;
    }
}

[HarmonyPatch(typeof(Mass), "Start")]
internal static class HideousMassSpawnFinalPhasePatch
{
    private static void Postfix(Mass __instance, Animator ___anim, bool ___battleMode,
        bool ___inAction, bool ___inSemiAction)
    {
        HideousMassPhaseRules.EnterFinalPhase(__instance, ___anim, ___battleMode,
            ___inAction, ___inSemiAction);
    }
}

[HarmonyPatch(typeof(Mass), nameof(Mass.ChooseAction))]
internal static class HideousMassFinalPhasePriorityPatch
{
    private static bool Prefix(Mass __instance, Animator ___anim, bool ___battleMode,
        bool ___inAction, bool ___inSemiAction)
    {
        return !HideousMassPhaseRules.EnterFinalPhase(__instance, ___anim, ___battleMode,
            ___inAction, ___inSemiAction);
    }
}
