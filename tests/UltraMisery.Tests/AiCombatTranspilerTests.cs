/*
 * Checks that the AI-combat Harmony transpilers rewrite field loads and calls at the expected
 * sites, and that the IL scans report which methods hold relevant calls or reads. Transpile calls
 * a patch class's static Transpiler through reflection on a hand-built instruction list. It then
 * flattens the output into a list of names, so each expectation reads as an instruction sequence.
 * Scan calls a named static scan method on one of the small private bodies in this class.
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

// The AI-combat transpilers and IL scans, which reject the stand-ins' plain bodies at start,
// run on instruction lists holding the sites they look for (the IL scans on the small bodies below).
public sealed class AiCombatTranspilerTests
{
    /// <summary>
    /// Call instructions come back as the called method's name and all other instructions as their
    /// opcode name, so an inserted call such as CollisionExclusionType shows up by name.
    /// </summary>
    private static string[] Transpile(Type patch, string original, params CodeInstruction[] body)
    {
        MethodInfo transpiler = AccessTools.Method(patch, "Transpiler");
        MethodBase method = original == null ? null : AccessTools.Method(original);
        // The target method is passed only to transpilers that take a second parameter; a null
        // original passes a null method.
        object[] args = transpiler.GetParameters().Length == 1 ? new object[] { body } : new object[] { body, method };
        // ToArray drains the output inside this helper, so an exception raised while the output is
        // produced reaches the caller's Assert.Throws. Every Call operand must be a MethodInfo or
        // the cast fails.
        return ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, args)).Select(i => i.opcode == OpCodes.Call ? ((MethodInfo)i.operand).Name : i.opcode.Name).ToArray();
    }

    private static CodeInstruction Load<T>(string field) => new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(T), field));
    private static CodeInstruction Callvirt(Type type, string method) => new CodeInstruction(OpCodes.Callvirt, AccessTools.Method(type, method));
    private static bool Scan(Type patch, string scan, string method) =>
        (bool)AccessTools.Method(patch, scan).Invoke(null, new object[] { AccessTools.Method(typeof(AiCombatTranspilerTests), method) });

    /// <summary>
    /// These three bodies feed the scans: Spawns calls Object.Instantiate, ReadsTargetPosition
    /// reads EnemyTarget.position, and Plain does neither, so it must be rejected by both scans.
    /// </summary>
    private static GameObject Spawns(GameObject prefab) => UnityEngine.Object.Instantiate(prefab);
    private static Vector3 ReadsTargetPosition(EnemyTarget target) => target.position;
    private static int Plain(int value) => value + 1;

    [Fact]
    public void SpeciesAndScannerGatesAreRewrittenAtTheirExactSites()
    {
        const string exclusion = "CollisionExclusionType";
        // Two safeEnemyType loads in Projectile:Collided get the exclusion call only after the
        // second load, while SwingCheck2:CheckEidCollision gets it only after the first. With a
        // single Projectile load the transpiler throws, because it insists on its site count.
        Assert.Equal(new[] { "ldfld", "ldfld", exclusion }, Transpile(typeof(AiSameSpeciesCollisionPatch), "Projectile:Collided",
            Load<Projectile>("safeEnemyType"), Load<Projectile>("safeEnemyType")));
        Assert.Equal(new[] { "ldfld", exclusion, "ldfld" }, Transpile(typeof(AiSameSpeciesCollisionPatch), "SwingCheck2:CheckEidCollision",
            Load<SwingCheck2>("type"), Load<SwingCheck2>("type")));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(AiSameSpeciesCollisionPatch), "Projectile:Collided", Load<Projectile>("safeEnemyType")));
        // The beam patch follows both loads, and one load is rejected; ContinuousBeam:FixedUpdate
        // is rejected with the one load the Nail case accepts.
        Assert.Equal(new[] { "ldfld", exclusion, "ldfld", exclusion }, Transpile(typeof(AiSameSpeciesBeamPatch), null,
            Load<RevolverBeam>("ignoreEnemyType"), Load<RevolverBeam>("ignoreEnemyType")));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(AiSameSpeciesBeamPatch), null, Load<RevolverBeam>("ignoreEnemyType")));
        Assert.Equal(new[] { "ldfld", exclusion }, Transpile(typeof(AiSameSpeciesOtherRangedPatch), "Nail:HitEnemy", Load<Nail>("safeEnemyType")));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(AiSameSpeciesOtherRangedPatch), "ContinuousBeam:FixedUpdate", Load<ContinuousBeam>("safeEnemyType")));
        // Here the ignoredByEnemies load is replaced outright by the IgnoredByEnemyScanner call,
        // and two such loads throw.
        Assert.Equal(new[] { "IgnoredByEnemyScanner" }, Transpile(typeof(AiCanTargetSupportEnemiesPatch), null, Load<EnemyIdentifier>("ignoredByEnemies")));
        Assert.Throws<InvalidOperationException>(() => Transpile(typeof(AiCanTargetSupportEnemiesPatch), null,
            Load<EnemyIdentifier>("ignoredByEnemies"), Load<EnemyIdentifier>("ignoredByEnemies")));
    }

    [Fact]
    public void IlScansPickMethodsThatSpawnOrReadTargetsAndRouteThemThroughTheRules()
    {
        Assert.True(Scan(typeof(EnemyAttackAttributionPatch), "ContainsRelevantCall", nameof(Spawns)));
        Assert.False(Scan(typeof(EnemyAttackAttributionPatch), "ContainsRelevantCall", nameof(Plain)));
        // After Instantiate, the spawned object is duplicated and passed with argument 0 to
        // TagSpawn, so the original result stays on the stack.
        Assert.Equal(new[] { "Instantiate", "dup", "ldarg.0", "TagSpawn" }, Transpile(typeof(EnemyAttackAttributionPatch), null,
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnityEngine.Object), "Instantiate", new[] { typeof(UnityEngine.Object) }))));
        Assert.True(Scan(typeof(LargeBossAttackPointsPatch), "HasRelevantRead", nameof(ReadsTargetPosition)));
        Assert.False(Scan(typeof(LargeBossAttackPointsPatch), "HasRelevantRead", nameof(Plain)));
        // Aim follows the position read and Approach follows GetNavPoint, each given argument 0.
        // The NavMeshAgent.SetDestination callvirt becomes argument 0 plus a static call to a
        // method named SetDestination.
        Assert.Equal(new[] { "ldfld", "ldarg.0", "Aim", "callvirt", "ldarg.0", "Approach", "ldarg.0", "SetDestination" },
            Transpile(typeof(LargeBossAttackPointsPatch), null, Load<ULTRAKILL.Enemy.TargetData>("position"),
                Callvirt(typeof(EnemyTarget), "GetNavPoint"), Callvirt(typeof(UnityEngine.AI.NavMeshAgent), "SetDestination")));
    }
}
