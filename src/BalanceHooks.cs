/*
 * Halves how far and fast player rockets travel and how hard they drop while the balance rules are
 * active, and stops the whiplash from catching rockets. It allows one rocket ride and one extra
 * mid-air jump per airtime, raises the wall-jump limit to five, and keeps living enemies from
 * being pulled as light targets. The ride and jump patches share an UltraMiseryMovementBudget
 * component on the player, whose flags reset on landing or death. Each transpiler counts the
 * places it rewrites and throws if the count is off, so a change in the game code fails when
 * patching rather than silently dropping a rule.
 */
namespace UltraMisery;

using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

[HarmonyPatch(typeof(Grenade), nameof(Grenade.FixedUpdate))]
static class RocketTravelBalancePatch
{
    /// <summary>
    /// Only player rockets (not enemy-fired or enemy-origin ones) get their original speed and
    /// downpull saved in __state; a null state tells the finalizer to do nothing.
    /// </summary>
    static void Prefix(Grenade __instance, out float[] __state, ref float ___downpull)
    {
        __state = null;
        if (!WeaponBalanceRules.Active || !__instance.rocket || __instance.enemy || __instance.originEnemy)
            return;

        __state = new float[] { __instance.rocketSpeed, ___downpull };
        // The halving lasts only for this call because the finalizer restores the field, so it
        // never compounds: 100 becomes 50 during the update and 100 again after.
        __instance.rocketSpeed *= 0.5f;
    }

    /// <summary>
    /// A finalizer runs even when FixedUpdate throws, so the saved speed is put back in that case
    /// too.
    /// </summary>
    static void Finalizer(Grenade __instance, float[] __state, ref float ___downpull)
    {
        if (__state == null) return;
        __instance.rocketSpeed = __state[0];

        // Only growth in downpull during the call is halved; with a saved 0.2 and a new 0.6 the
        // result is 0.4, while a decrease is kept as is.
        if (___downpull > __state[1])
            ___downpull = __state[1] + (___downpull - __state[1]) * 0.5f;
    }
}

[HarmonyPatch(typeof(HookArm), nameof(HookArm.FixedUpdate))]
static class RocketWhiplashBalancePatch
{
    /// <summary>
    /// Turning a rocket into null makes the hook's lookup find nothing, so the whiplash cannot
    /// latch onto rockets; other grenades pass through unchanged.
    /// </summary>
    internal static Grenade Filter(Grenade grenade)
    {
        return WeaponBalanceRules.Active && grenade && grenade.rocket
            ? null : grenade;
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (var instruction in instructions)
        {
            yield return instruction;
            // The Filter call is placed right after each GetGrenade call, so it consumes that
            // return value and leaves the filtered grenade on the stack.
            if (instruction.operand is MethodInfo method
                && method.DeclaringType == typeof(ObjectTracker)
                && method.Name == nameof(ObjectTracker.GetGrenade))
            {
                yield return new CodeInstruction(OpCodes.Call,
                    WeaponPatchReflection.Method(typeof(RocketWhiplashBalancePatch),
                        nameof(Filter)));
                count++;
            }
        }
        if (count < 1) throw new System.InvalidOperationException(
            "Hook rocket lookup changed");
    }
}

/// <summary>
/// Added to the player lazily by the ride and jump patches the first time they need it.
/// </summary>
sealed class UltraMiseryMovementBudget : UnityEngine.MonoBehaviour
{
    internal bool AirJumpUsed, RideUsed;

    void Update()
    {
        var movement = GetComponent<NewMovement>();
        // Touching ground resets the budget only when not riding a rocket, so standing on a ridden
        // rocket does not refund the ride or the jump.
        if (!WeaponBalanceRules.Active || movement.dead
            || movement.gc.onGround && !movement.ridingRocket)
        {
            AirJumpUsed = false;
            RideUsed = false;
        }
    }
}

[HarmonyPatch(typeof(Grenade), nameof(Grenade.PlayerRideStart))]
static class RocketRideBudgetBalancePatch
{
    static bool Prefix(Grenade __instance)
    {
        if (!WeaponBalanceRules.Active) return true;
        var movement = MonoSingleton<NewMovement>.Instance;
        // Returning false skips the original method, so restarting a ride already in progress
        // neither runs again nor spends the budget.
        if (__instance.playerRiding) return false;
        var budget = movement.GetComponent<UltraMiseryMovementBudget>()
            ?? movement.gameObject.AddComponent<UltraMiseryMovementBudget>();
        // At most one ride per airtime, until Update clears the flag.
        if (budget.RideUsed) return false;
        budget.RideUsed = true;
        return true;
    }
}

[HarmonyPatch(typeof(NewMovement), nameof(NewMovement.WallJump))]
static class FinalWallJumpSoundBalancePatch
{
    /// <summary>
    /// Reuses the same rewrite, so the first constant 3 after currentWallJumps in WallJump also
    /// becomes the limit, and it too must occur exactly once.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => ExtraJumpsBalancePatch.Transpiler(instructions);
}

[HarmonyPatch(typeof(NewMovement), "HandleInputs")]
static class ExtraJumpsBalancePatch
{
    /// <summary>
    /// Takes the constant 3 the game pushed and swaps it out, so with the rules active a comparison
    /// against 3 becomes a comparison against 5.
    /// </summary>
    internal static int WallLimit(int original)
        => WeaponBalanceRules.Active ? 5 : original;

    internal static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        int count = 0;
        for (int i = 0; i < code.Count; i++)
        {
            yield return code[i];
            // A 3 loaded right after an instruction that uses the currentWallJumps field is taken
            // to be the wall-jump limit.
            if (code[i].LoadsConstant(3) && i > 0
                && code[i - 1].operand is FieldInfo field
                && field.Name == "currentWallJumps")
            {
                yield return new CodeInstruction(OpCodes.Call,
                    WeaponPatchReflection.Method(typeof(ExtraJumpsBalancePatch),
                        nameof(WallLimit)));
                count++;
            }
        }
        if (count != 1)
            throw new System.InvalidOperationException(
                "Wall jump limit changed: " + count);
    }

    /// <summary>
    /// Runs after the original input handling and grants one jump only in the air, outside jump
    /// cooldown, with no fake fall, with unlocked input, and when jump was pressed this frame.
    /// </summary>
    static void Postfix(NewMovement __instance, bool ___jumpCooldown)
    {
        if (!WeaponBalanceRules.Active || __instance.dead
            || __instance.gc.onGround || ___jumpCooldown
            || __instance.fakeFallRequests > 0
            || GameStateManager.Instance.PlayerInputLocked)
            return;
        if (!MonoSingleton<InputManager>.Instance.InputSource.Jump
            .WasPerformedThisFrame) return;

        var budget = __instance.GetComponent<UltraMiseryMovementBudget>()
            ?? __instance.gameObject.AddComponent<UltraMiseryMovementBudget>();
        if (budget.AirJumpUsed) return;
        __instance.Jump();
        // The flag is set after Jump, so the extra jump is spent only once it has been made.
        budget.AirJumpUsed = true;
    }
}

[HarmonyPatch(typeof(HookArm), nameof(HookArm.FixedUpdate))]
static class WhiplashEnemyPullBalancePatch
{
    /// <summary>
    /// With native true, rules active and a living enemy, the result is false; a dead enemy or
    /// inactive rules leave the native value unchanged.
    /// </summary>
    internal static bool LightTarget(bool native, bool active, bool livingEnemy)
        => native && !(active && livingEnemy);

    internal static bool Classify(bool native, EnemyIdentifier enemy)
        => LightTarget(native, WeaponBalanceRules.Active,
            enemy && !enemy.dead);

    static void Prefix(EnemyIdentifier ___caughtEid, ref bool ___lightTarget,
        ref GroundCheckEnemy ___enemyGroundCheck,
        ref UnityEngine.Rigidbody ___enemyRigidbody)
    {
        // Undoes a light-target state that is already set but that Classify rejects, for example
        // when a living enemy was caught as light before the rules became active.
        if (!___lightTarget || Classify(true, ___caughtEid)) return;
        // The ground check's forced-off state is stopped before the reference is dropped, so the
        // enemy is not left in that state.
        if (___enemyGroundCheck) ___enemyGroundCheck.StopForceOff();
        ___enemyGroundCheck = null;
        ___enemyRigidbody = null;
        ___lightTarget = false;
    }

    static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var caughtEidField = typeof(HookArm).GetField("caughtEid",
            BindingFlags.Instance | BindingFlags.NonPublic);
        // Fails at patch time if the field is missing, since the injected load could not be built
        // without it.
        if (caughtEidField == null)
            throw new System.MissingFieldException(typeof(HookArm).FullName, "caughtEid");
        int assignments = 0;
        foreach (var instruction in instructions)
        {
            // Before each store to lightTarget, this.caughtEid is pushed and Classify turns the
            // value about to be stored into the adjusted one, which the stfld then writes.
            if (instruction.opcode == OpCodes.Stfld
                && instruction.operand is FieldInfo field
                && field.DeclaringType == typeof(HookArm)
                && field.Name == "lightTarget")
            {
                // Keep a branch target on the loaded HookArm instance.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction);
                yield return new CodeInstruction(OpCodes.Ldfld, caughtEidField);
                yield return new CodeInstruction(OpCodes.Call,
                    WeaponPatchReflection.Method(typeof(WhiplashEnemyPullBalancePatch),
                        nameof(Classify)));
                assignments++;
            }
            yield return instruction;
        }
        // Exactly four stores are expected; any other count means the classification code has
        // changed.
        if (assignments != 4) throw new System.InvalidOperationException(
            "Whiplash target classification changed: " + assignments);
    }
}
