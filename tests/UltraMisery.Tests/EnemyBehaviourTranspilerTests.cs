/*
 * Checks the Gutterman aim transpiler by feeding it a bare list of call instructions and reading
 * back which method each call now targets. Rewrite invokes the transpiler by reflection with a
 * named Gutterman method as the original, so the same calls can be compared across FixedUpdate,
 * AttackUpdate and LateUpdate.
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

/// <summary>The Gutterman aim transpiler's rewriting rule, on instruction lists holding its call sites.</summary>
public sealed class EnemyBehaviourTranspilerTests
{
    /// <summary>
    /// The float and int overloads of Random.Range are kept apart, as only the float one is
    /// expected to be rewritten.
    /// </summary>
    private static readonly MethodInfo FloatRange = AccessTools.Method(typeof(UnityEngine.Random), "Range", new[] { typeof(float), typeof(float) });
    private static readonly MethodInfo IntRange = AccessTools.Method(typeof(UnityEngine.Random), "Range", new[] { typeof(int), typeof(int) });
    private static readonly MethodInfo RotateTowards = AccessTools.Method(typeof(Quaternion), "RotateTowards");
    private static readonly MethodInfo Lerp = AccessTools.Method(typeof(Quaternion), "Lerp");
    private static readonly MethodInfo MoveTowards = AccessTools.Method(typeof(Vector3), "MoveTowards");

    private static string[] Rewrite(string gutterman, params MethodInfo[] calls)
    {
        // One call instruction per method, with no other code around them.
        var instructions = calls.Select(call => new CodeInstruction(OpCodes.Call, call)).ToList();
        var result = (IEnumerable<CodeInstruction>)AccessTools.Method(typeof(GuttermanAccurateFastAimPatch), "Transpiler")
            .Invoke(null, new object[] { instructions, AccessTools.Method(typeof(Gutterman), gutterman) });
        // Each result is named as declaring type and method, such as GuttermanAimRules.Turn.
        return result.Select(i => ((MethodInfo)i.operand).DeclaringType.Name + "." + ((MethodInfo)i.operand).Name).ToArray();
    }

    [Fact]
    public void GuttermanAimCallsGoThroughTheModeRules()
    {
        // In FixedUpdate each float Range becomes Spread and the int Range stays, while
        // RotateTowards, Lerp and MoveTowards become Turn, Aim and Track.
        Assert.Equal(new[] { "GuttermanAimRules.Spread", "Random.Range", "GuttermanAimRules.Spread", "GuttermanAimRules.Turn",
            "GuttermanAimRules.Aim", "GuttermanAimRules.Track" },
            Rewrite("FixedUpdate", FloatRange, IntRange, FloatRange, RotateTowards, Lerp, MoveTowards));
        // Only FixedUpdate loses its random spread.
        Assert.Equal(new[] { "Random.Range", "GuttermanAimRules.Turn", "GuttermanAimRules.Aim" },
            Rewrite("AttackUpdate", FloatRange, RotateTowards, Lerp));
        // For LateUpdate the transpiler throws instead of returning a list.
        Assert.Throws<InvalidOperationException>(() => Rewrite("LateUpdate", RotateTowards, Lerp));
    }
}
