/*
 * Checks the awareness, audio and homing-orb transpilers on hand-built instruction lists.
 * Transpile invokes each patch's static Transpiler by reflection and renders the output as opcode
 * strings, with the declaring type and member name where the operand is a member. Each transpiler
 * rewrites its expected call or field read. Given too many or too few sites, or the wrong kind of
 * site, it throws InvalidOperationException.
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

/// <summary>The awareness and homing-orb transpilers, on instruction lists holding their sites.</summary>
[Collection(PluginCollection.Name)]
public sealed class EnemyRulesTranspilerTests
{
    // The homing hooks log through the started plug-in.
    public EnemyRulesTranspilerTests(PluginFixture fixture) { }

    /// <summary>
    /// Transpilers that take one parameter get only the list; those that take two also get the
    /// original method, which some use to pick their site. For example, a lone Physics.Raycast call
    /// comes back as "call EnemyAwarenessRules.ScannerObstructed".
    /// </summary>
    private static string[] Transpile(Type patch, MethodBase original, params CodeInstruction[] body)
    {
        MethodInfo transpiler = AccessTools.Method(patch, "Transpiler");
        object[] args = transpiler.GetParameters().Length == 1 ? new object[] { body.ToList() } : new object[] { body.ToList(), original };
        return ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, args))
            .Select(i => i.opcode + (i.operand is MemberInfo member ? " " + member.DeclaringType.Name + "." + member.Name : "")).ToArray();
    }

    private static CodeInstruction Op(OpCode code, MemberInfo member) => new CodeInstruction(code, member);

    /// <summary>
    /// Picks the single generic Object.Instantiate overload with the given parameter count and
    /// closes it over GameObject.
    /// </summary>
    private static CodeInstruction Spawn(int arguments) => Op(OpCodes.Call, typeof(UnityEngine.Object).GetMethods()
        .Single(m => m.Name == "Instantiate" && m.IsGenericMethod && m.GetParameters().Length == arguments).MakeGenericMethod(typeof(GameObject)));

    [Fact]
    public void SightAndAudioCallsAreRedirectedAtTheirOneSite()
    {
        // The scanner's transpiler rewrites the instruction in place, so each list gets its own.
        CodeInstruction Raycast() => Op(OpCodes.Call, AccessTools.Method(typeof(Physics), "Raycast", new[] { typeof(Ray), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) }));
        // One Raycast is rewritten; two Raycasts make the scanner patch throw.
        Assert.Equal(new[] { "call EnemyAwarenessRules.ScannerObstructed" }, Transpile(typeof(OmniscientEnemyScannerPatch), null, Raycast()));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(OmniscientEnemyScannerPatch), null, Raycast(), Raycast()));

        CodeInstruction stop = Op(OpCodes.Callvirt, AccessTools.Method(typeof(AudioSource), "Stop"));
        // AudioSource.Stop becomes a static call to StopAudioIfPresent; an empty list throws.
        Assert.Equal(new[] { "call AttackRecoveryRules.StopAudioIfPresent" }, Transpile(typeof(MaliciousFaceMissingChargeAudioPatch), null, stop));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(MaliciousFaceMissingChargeAudioPatch), null));
    }

    [Fact]
    public void GroundAndClingingReadsAreGatedOnlyWhereExpected()
    {
        // A gated read is followed by ldarg.0 and this call, so the read value and the instance go
        // to AttackGround together.
        const string gate = "call EnemyAwarenessRules.AttackGround";
        CodeInstruction grounded = Op(OpCodes.Ldfld, AccessTools.Field(typeof(Enemy), "grounded"));
        // A Ferryman gates only the third of its three ground reads.
        Assert.Equal(new[] { "ldfld Enemy.grounded", "ldfld Enemy.grounded", "ldfld Enemy.grounded", "ldarg.0", gate },
            Transpile(typeof(AirborneAttackDecisionPatch), AccessTools.Method(typeof(Ferryman), "Update"), grounded, grounded, grounded));
        // Turret.Update is not one of this patch's targets, so the patch throws.
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(AirborneAttackDecisionPatch), AccessTools.Method(typeof(Turret), "Update"), grounded));

        // The Mannequin's clinging read is gated the same way; a grounded read in its place
        // throws.
        Assert.Equal(new[] { "ldfld Mannequin.clinging", "ldarg.0", gate },
            Transpile(typeof(AirborneMannequinAttackPatch), null, Op(OpCodes.Ldfld, AccessTools.Field(typeof(Mannequin), "clinging"))));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(AirborneMannequinAttackPatch), null, grounded));
    }

    [Fact]
    public void EnemyShotsAreSpawnedThroughTheHomingOrbRules()
    {
        // In ZombieProjectiles.ThrowProjectile the three-parameter Instantiate becomes ldarg.0
        // plus the owned-shot spawner.
        MethodBase throwing = AccessTools.Method(typeof(ZombieProjectiles), "ThrowProjectile");
        Assert.Equal(new[] { "ldarg.0", "call HomingOrbRules.InstantiateOwnedEnemyShot" }, Transpile(typeof(EnemyHomingOrbSpawnPatch), throwing, Spawn(3)));
        // A four-parameter Instantiate is not the expected site there, so it throws.
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(EnemyHomingOrbSpawnPatch), throwing, Spawn(4)));

        // The Swordsmachine patch expects exactly two four-parameter spawns and rewrites both; a
        // single one throws.
        Assert.Equal(new[] { "ldarg.0", "call HomingOrbRules.InstantiateSwordsmachinePellet", "ldarg.0", "call HomingOrbRules.InstantiateSwordsmachinePellet" },
            Transpile(typeof(SwordsmachineHomingShotgunPatch), null, Spawn(4), Spawn(4)));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(SwordsmachineHomingShotgunPatch), null, Spawn(4)));
    }
}
