/*
 * Tests the weapon balance transpilers by building synthetic instruction lists with Body, running
 * each patch's Transpiler through reflection, and checking where helper calls or a gate prefix
 * were inserted. Patches given more or fewer sites than expected must throw
 * InvalidOperationException. The tests also call the rule helpers the rewritten code calls: first
 * they check for the plain value, then, after Select(true), for the altered one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace UltraMisery.Tests;

/// <summary>Weapon transpilers run on instruction lists holding their sites, and the rules the rewritten code calls.</summary>
public sealed class WeaponBalanceTranspilerTests : PluginTest
{
    public WeaponBalanceTranspilerTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>
    /// Looks up the patch's static method named Transpiler and passes the list first, then any
    /// extra arguments such as an ILGenerator. The result is copied into a list.
    /// </summary>
    private static List<CodeInstruction> Transpile(Type patch, List<CodeInstruction> code, params object[] more) =>
        ((IEnumerable<CodeInstruction>)AccessTools.Method(patch, "Transpiler").Invoke(null, more.Prepend(code).ToArray())).ToList();

    private static MethodInfo M(Type type, string name) => AccessTools.Method(type, name);

    private static CodeInstruction I(OpCode opcode, object operand = null) => new CodeInstruction(opcode, operand);

    private static CodeInstruction Load<T>(string field) => I(OpCodes.Ldfld, AccessTools.Field(typeof(T), field));

    /// <summary>A body: this, the given instructions repeated count times, return.</summary>
    private static List<CodeInstruction> Body(int count, Func<int, CodeInstruction[]> site) =>
        Enumerable.Range(0, count).SelectMany(site).Prepend(I(OpCodes.Ldarg_0)).Append(I(OpCodes.Ret)).ToList();

    [Fact]
    public void ScaleLoadsCallsTheHelperAfterEachLoadAndChecksTheCount()
    {
        List<CodeInstruction> Rate(int count) => Body(count, _ => new[] { Load<RocketLauncher>("rateOfFire") });
        List<CodeInstruction> rewritten = Transpile(typeof(RocketFireRateBalancePatch), Rate(1));
        // ldarg_0, ldfld and ret make three instructions. The single inserted call lands at index
        // 2, right after the load, giving four.
        Assert.True(rewritten.Count == 4 && rewritten[2].Calls(M(typeof(WeaponBalanceRules), nameof(WeaponBalanceRules.Twice))));
        // ScaleLoads itself does not limit the count: two loads in a four-instruction body gain
        // two calls, giving six.
        Assert.Equal(6, WeaponBalanceRules.ScaleLoads(Rate(2), "rateOfFire", nameof(WeaponBalanceRules.Half)).Count());
        // The rocket patch demands exactly one site, so two loads throw.
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(RocketFireRateBalancePatch), Rate(2)));
        // ToList enumerates the result, so the throw is reached even if ScaleLoads yields lazily.
        Assert.Throws<InvalidOperationException>(() => WeaponBalanceRules.ScaleLoads(Rate(1), "heatUp", nameof(WeaponBalanceRules.Half)).ToList());
        // Before Select(true), Twice returns its input unchanged.
        Assert.Equal(3f, WeaponBalanceRules.Twice(3f));
        Select(true);
        Assert.Equal((0.125f, 6f), (WeaponBalanceRules.Half(0.25f), WeaponBalanceRules.Twice(3f)));
    }

    [Fact]
    public void ChainsawDurabilityRewritesTheOneHitLimitOfEachUpdate()
    {
        List<CodeInstruction> Limits(params int[] limits) =>
            Body(limits.Length, i => new[] { Load<Shotgun>("chainsawNonlethalHits"), I(OpCodes.Ldc_I4_S, (sbyte)limits[i]), I(OpCodes.Clt) });
        foreach (int limit in new[] { 60, 40 })
            Assert.True(Transpile(typeof(ChainsawDurabilityBalancePatch), Limits(limit))[3].Calls(M(typeof(ChainsawDurabilityBalancePatch), "Limit")));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(ChainsawDurabilityBalancePatch), Limits(60, 40)));
        // A body with no sites throws as well, so exactly one site is required.
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(ChainsawDurabilityBalancePatch), Limits()));
        Assert.Equal((60, 40), (ChainsawDurabilityBalancePatch.Limit(60), ChainsawDurabilityBalancePatch.Limit(40)));
        Select(true);
        // The limits 60 and 40 become 9 and 6, which is 0.15 of each.
        Assert.Equal((9, 6), (ChainsawDurabilityBalancePatch.Limit(60), ChainsawDurabilityBalancePatch.Limit(40)));
    }

    [Fact]
    public void ShotgunShootGetsTheSharedGateBeforeWhateverItsBodyHolds()
    {
        // The transpiler takes this generator as its extra argument, and the label checked below
        // comes from it.
        ILGenerator il = new DynamicMethod("Shoot", typeof(void), new[] { typeof(Shotgun) }).GetILGenerator();
        List<CodeInstruction> body = Body(1, _ => new[] { Load<Shotgun>("spread"), I(OpCodes.Pop) });
        // The transpiler receives a copy of the list, so body keeps the original order for
        // comparison.
        List<CodeInstruction> rewritten = Transpile(typeof(ShotgunFireRecoveryPatch), body.ToList(), il);
        // The gate result is tested, and a false result returns before the original body runs.
        Assert.Equal(new[] { OpCodes.Ldarg_0, OpCodes.Call, OpCodes.Brtrue, OpCodes.Ret }, rewritten.Take(4).Select(i => i.opcode));
        Assert.True(rewritten[1].Calls(M(typeof(ShotgunFireRecoveryPatch), nameof(ShotgunFireRecoveryPatch.TryBeginPrimary))));
        Assert.Equal(body, rewritten.Skip(4));
        // The branch target is a single label added to the first original instruction.
        Assert.Equal(new[] { (Label)rewritten[2].operand }, body[0].labels);
    }

    [Theory]
    [InlineData("rev0charge", 0f, 10f, 1f, 0.5f)]
    [InlineData("rocketFreezeTime", 5f, 0f, 1f, 3f)]
    [InlineData("rocketFreezeTime", 0f, 5f, 1f, 0.5f)]
    [InlineData("naiAmmo", 24f, 100f, 2f, 25f)]
    [InlineData("naiSaws", 0f, 10f, 2f, 3f)]
    [InlineData("naiHeatsinks", 0f, 2f, 5f, 1f)]
    [InlineData("naiZapperRecharge", 0f, 10f, 3f, 2f)]
    [InlineData("naiMagnetCharge", 0f, 3f, 5f, 1f)]
    [InlineData("shotgunCharge", 0f, 10f, 1f, 1f)]
    public void ChargeStepRechargesEachResourceAtItsOwnRate(string field, float current, float target, float delta, float next)
    {
        Assert.Equal(Mathf.MoveTowards(current, target, delta), WeaponBalanceRules.ChargeStep(current, target, delta, field));
        Select(true);
        // Directions differ: rocketFreezeTime drains from 5 by 2 per step, to 3, but refills from
        // 0 only to 0.5. naiAmmo rises from 24 by 1.
        Assert.Equal(next, WeaponBalanceRules.ChargeStep(current, target, delta, field), 5);
    }

    [Fact]
    public void BonusesAboveOneAreInverted()
    {
        // Bonuses above 1 become their reciprocal, and values at or below 1 pass through.
        Assert.Equal((0.5f, 0.8f, 0.8f, 1f), (DamageBonusRules.InvertBonus(2f), DamageBonusRules.InvertBonus(1.25f), DamageBonusRules.InvertBonus(0.8f), DamageBonusRules.InvertBonus(1f)));
        // A hit deals 1 + weight * critical: a head (weight 1) drops from 2x to 0.5x, a limb (0.5) from 1.5x to 1/1.5x.
        Assert.Equal(0.5f, 1f + DamageBonusRules.InvertCritical(1f, 1f), 5);
        Assert.Equal(1f / 1.5f, 1f + 0.5f * DamageBonusRules.InvertCritical(1f, 0.5f), 5);
        // A zero critical gives 0, and a zero weight returns the critical unchanged.
        Assert.Equal((0f, 1f), (DamageBonusRules.InvertCritical(0f, 1f), DamageBonusRules.InvertCritical(1f, 0f)));
        Assert.Equal(2f, DamageBonusRules.Factor(2f));
        Select(true);
        // Factor passes 2 through until Select(true), then yields 0.5.
        Assert.Equal(0.5f, DamageBonusRules.Factor(2f));
    }
}
