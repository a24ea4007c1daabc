/*
 * Frees Mannequins that get stuck partway through an attack. After each native Update, Tick
 * samples the animator's layer-0 state hash and normalized time into a per-enemy Watch, adding up
 * the time the action has run and the time it has made no progress. Once a supported action has
 * finished its clip or has stalled long enough, Tick cancels the action, refreshes the target and
 * schedules SlowUpdate. The Watch is dropped whenever no judgeable attack is running or StopAction
 * runs, so each attack is timed from zero.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace UltraMisery;

// Resets one stalled attack through Mannequin's own player lookup and timer procedure.
internal static class MannequinRecoveryRules
{
    /// <summary>
    /// A ConditionalWeakTable does not keep a Mannequin alive, so an entry goes away with its
    /// enemy.
    /// </summary>
    private static readonly ConditionalWeakTable<Mannequin, Watch> Watches = new();

    /// <summary>
    /// Age counts seconds since the watch was created, Stalled counts seconds since the state hash
    /// or normalized time last changed, and Progress and StateHash hold the previous frame's
    /// sample.
    /// </summary>
    internal sealed class Watch { internal float Age, Stalled, Progress; internal int StateHash; }

    internal static void Reset(Mannequin enemy) => Watches.Remove(enemy);

    /// <summary>
    /// For example, age 9, stalled 3.5, unfinished, melee gives true, while age 7 gives false
    /// whatever else holds; a transition always blocks recovery.
    /// </summary>
    internal static bool ShouldRecover(float age, float stalled, bool finished, bool transition, bool supportedAction) =>
        supportedAction && !transition && age >= 8f && (finished || stalled >= 3f);

    internal static void Tick(Mannequin enemy, EnemyIdentifier eid, Animator animator)
    {
        // In any of these cases no attack is running or the animator cannot advance, so a stall
        // cannot be judged and the timing restarts later.
        if (!UltraMiseryState.IsActive || !eid || eid.dead || !enemy.inAction || !animator || !animator.isActiveAndEnabled || animator.speed <= 0f)
        {
            Reset(enemy);
            return;
        }

        var watch = Watches.GetOrCreateValue(enemy);
        var state = animator.GetCurrentAnimatorStateInfo(0);
        // The clip counts as moving if it switched state or its normalized time moved by more than
        // 0.0001.
        var moving = state.fullPathHash != watch.StateHash || Mathf.Abs(state.normalizedTime - watch.Progress) > 0.0001f;
        watch.Age += Time.deltaTime;
        watch.Stalled = moving ? 0f : watch.Stalled + Time.deltaTime;
        watch.StateHash = state.fullPathHash;
        watch.Progress = state.normalizedTime;
        var supportedAction = enemy.mostRecentAction == "Melee Attack" || enemy.mostRecentAction == "Projectile Attack" ||
            (enemy.mostRecentAction == "Landing" && !enemy.jumping);
        // The native two-second landing lock may legitimately exceed three seconds.
        // Recover only after the action completes or runs implausibly long.
        if (!ShouldRecover(watch.Age, watch.Stalled, state.normalizedTime >= 1f, animator.IsInTransition(0), supportedAction))
            return;
        // The action name is read before the reset and cancel, so the log names the action that
        // stalled.
        var action = enemy.mostRecentAction;
        Reset(enemy);
        enemy.CancelActions(true);
        eid.UpdateTarget();
        // The public Mannequin method drains unbounded queued SlowUpdate coroutines.
        if (!enemy.IsInvoking(nameof(Mannequin.SlowUpdate))) enemy.Invoke(nameof(Mannequin.SlowUpdate), 0f);
        Plugin.Log.LogInfo($"Recovered stalled Mannequin {enemy.GetInstanceID()}: action={action}, targetValid={eid.target != null && eid.target.isValid}.");
    }
}

[HarmonyPatch(typeof(Mannequin), "Update")]
internal static class MannequinStalledAttackPatch
{
    /// <summary>
    /// Harmony fills ___eid and ___anim from the Mannequin's private fields, and the postfix
    /// samples the animator after the native Update has run.
    /// </summary>
    private static void Postfix(Mannequin __instance, EnemyIdentifier ___eid, Animator ___anim) =>
        MannequinRecoveryRules.Tick(__instance, ___eid, ___anim);
}

[HarmonyPatch(typeof(Mannequin), nameof(Mannequin.StopAction), [typeof(bool)])]
internal static class MannequinCompletedAttackPatch
{
    /// <summary>
    /// A normally ended action clears the watch, so its age is not carried into the next attack.
    /// </summary>
    private static void Postfix(Mannequin __instance) => MannequinRecoveryRules.Reset(__instance);
}
