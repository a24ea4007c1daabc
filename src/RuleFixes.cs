/*
 * Changes combat rules while UltraMiseryState reports active. One group of Harmony patches tracks
 * enabled cutscenes and V2 bosses in their intro. While any of these remain, attack inputs read as
 * not pressed and weapon firing methods are skipped. Another group routes damage multipliers
 * through DamageBonusRules, either by changing arguments and results or by inserting calls into
 * the game's IL right after a multiplier is loaded. Each IL rewrite counts its insertions and
 * throws if the count differs from the expected one. The rest removes Gutterman corpses, drops
 * ground waves whose target is gone, and stops a Deathcatcher from reviving idols.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UltraMisery
{
    internal static class CutsceneAttackLockRules
    {
        /// <summary>
        /// Cutscenes seen enabling and not yet ended; entries leave only through End or the pruning
        /// in Locked.
        /// </summary>
        private static readonly HashSet<CutsceneSkip> Active = new HashSet<CutsceneSkip>();
        private static readonly HashSet<V2> V2Intros = new HashSet<V2>();

        /// <summary>
        /// Only a V2 that is in its intro when Start runs is tracked; it drops out once inIntro
        /// turns false.
        /// </summary>
        internal static void Track(V2 boss)
        {
            if (boss && boss.inIntro)
                V2Intros.Add(boss);
        }

        internal static void Begin(CutsceneSkip cutscene)
        {
            Active.Add(cutscene);
        }

        internal static void End(CutsceneSkip cutscene)
        {
            Active.Remove(cutscene);
        }

        internal static bool Locked
        {
            get
            {
                // No lock when the mode is off, in a custom level, when a sandbox navmesh instance
                // exists, or when there is no living player.
                if (!UltraMiseryState.IsActive || SceneHelper.IsPlayingCustom ||
                    MonoSingleton<SandboxNavmesh>.Instance)
                    return false;
                var player = MonoSingleton<NewMovement>.Instance;
                if (!player || player.dead)
                    return false;
                int scene = SceneManager.GetActiveScene().handle;
                // Prunes destroyed, disabled or other-scene entries before counting, so a cutscene
                // whose End never ran still stops locking once it is disabled or its scene is
                // gone.
                Active.RemoveWhere(item => !item || !item.isActiveAndEnabled ||
                    item.gameObject.scene.handle != scene);
                V2Intros.RemoveWhere(item => !item || !item.isActiveAndEnabled ||
                    !item.inIntro || item.gameObject.scene.handle != scene);
                return Active.Count != 0 || V2Intros.Count != 0;
            }
        }

        internal static bool IsAttack(string name)
        {
            return name == "PrimaryFire" || name == "SecondaryFire" ||
                   name == "Punch" || name == "Hook";
        }
    }

    [HarmonyPatch(typeof(V2), "Start")]
    internal static class V2IntroAttackLockPatch
    {
        private static void Postfix(V2 __instance)
        {
            CutsceneAttackLockRules.Track(__instance);
        }
    }

    [HarmonyPatch(typeof(CutsceneSkip), "OnEnable")]
    internal static class CutsceneAttackLockBeginPatch
    {
        private static void Prefix(CutsceneSkip __instance)
        {
            CutsceneAttackLockRules.Begin(__instance);
        }
    }

    [HarmonyPatch(typeof(CutsceneSkip), "OnDisable")]
    internal static class CutsceneAttackLockEndPatch
    {
        private static void Prefix(CutsceneSkip __instance)
        {
            CutsceneAttackLockRules.End(__instance);
        }
    }

    [HarmonyPatch(typeof(CutsceneSkip), "LateUpdate")]
    internal static class CutsceneAttackLockSkipPatch
    {
        private static void Prefix(bool ___waitingForInput, out bool __state)
        {
            // Harmony passes __state from this prefix to the postfix, so the postfix can compare
            // waitingForInput before and after LateUpdate.
            __state = ___waitingForInput;
        }

        private static void Postfix(CutsceneSkip __instance, bool ___waitingForInput,
            bool __state)
        {
            // A change from waiting to not waiting during this call ends the lock for that
            // cutscene even though it stays enabled.
            if (__state && !___waitingForInput)
                CutsceneAttackLockRules.End(__instance);
        }
    }

    [HarmonyPatch()]
    internal static class CutsceneAttackInputPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[]
                     {
                         "IsPressed", "WasPerformedThisFrame",
                         "WasCanceledThisFrame"
                     })
                yield return AccessTools.PropertyGetter(typeof(InputActionState), name);
        }

        private static void Postfix(InputActionState __instance, ref bool __result)
        {
            // IsAttack is checked before Locked, so the pruning inside Locked runs only for attack
            // actions that are reporting true.
            if (__result && CutsceneAttackLockRules.IsAttack(__instance.Action.name) &&
                CutsceneAttackLockRules.Locked)
                __result = false;
        }
    }

    [HarmonyPatch()]
    internal static class CutsceneWeaponEmissionPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Every declared instance method whose name is listed is patched, including all
            // overloads of that name; a listed name the type lacks adds nothing.
            foreach ((Type type, string[] names) in new[]
                     {
                         (typeof(Revolver), new[] { "Shoot", "ThrowCoin", "Punch" }),
                         (typeof(Shotgun), new[]
                          {
                              "Shoot", "ShootSinks", "ShootSaw"
                          }),
                         (typeof(ShotgunHammer), new[]
                          {
                              "Impact", "ThrowNade", "ShootSaw"
                          }),
                         (typeof(Nailgun), new[]
                          {
                              "Shoot", "ShootMagnet", "ShootZapper"
                          }),
                         (typeof(Railcannon), new[] { "Shoot" }),
                         (typeof(RocketLauncher), new[]
                          {
                              "Shoot", "ShootCannonball", "ShootNapalm"
                          }),
                         (typeof(Punch), new[] { "PunchStart" })
                     })
                foreach (MethodInfo method in type.GetMethods(
                             BindingFlags.Instance | BindingFlags.Public |
                             BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Array.IndexOf(names, method.Name) >= 0)
                        yield return method;
        }

        private static bool Prefix()
        {
            // Returning false skips the patched method, so no listed firing or punching action
            // runs while locked.
            return !CutsceneAttackLockRules.Locked;
        }
    }

    internal static class DamageBonusRules
    {
        /// <summary>
        /// Transpilers below emit calls to this method; Factor is internal, which reflection treats
        /// as NonPublic.
        /// </summary>
        internal static readonly MethodInfo FactorMethod =
            typeof(DamageBonusRules).GetMethod("Factor",
                BindingFlags.NonPublic | BindingFlags.Static);

        internal static float InvertBonus(float factor)
        {
            // 2 becomes 0.5 and 1.5 becomes about 0.667, while 1 and smaller values pass through;
            // since the result is at most 1, applying it twice gives the same value as once.
            return factor > 1f ? 1f / factor : factor;
        }

        internal static float InvertCritical(float critical, float limb)
        {
            // Returns c' with 1 + limb·c' equal to 1 / (1 + limb·critical): critical 1 and limb
            // 0.5 turn 1.5 into 1/1.5 ≈ 0.667, so c' ≈ -0.667; a non-positive critical or limb
            // weight is returned unchanged.
            if (critical <= 0f || limb <= 0f)
                return critical;
            return (1f / (1f + (limb * critical)) - 1f) / limb;
        }

        internal static float Factor(float value)
        {
            // Each inserted call takes the float just loaded on the stack and leaves the adjusted
            // one; with the mode off the value is unchanged, so the rewritten IL computes what it
            // would without the call.
            return UltraMiseryState.IsActive ? InvertBonus(value) : value;
        }
    }

    [HarmonyPatch()]
    internal static class InvertedEnemyLocationalBonusPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in new[]
                     {
                         typeof(Enemy), typeof(Zombie), typeof(Machine),
                         typeof(Statue)
                     })
                yield return AccessTools.DeclaredMethod(type, "GetHurt");
        }

        private static void Prefix(GameObject target, ref float critMultiplier)
        {
            if (!UltraMiseryState.IsActive || !target)
                return;
            // Head hits use weight 1, Limb and EndLimb 0.5, and any other tag 0, which leaves the
            // multiplier as it was.
            float limb = target.CompareTag("Head") ? 1f :
                target.CompareTag("Limb") || target.CompareTag("EndLimb") ? 0.5f :
                0f;
            critMultiplier = DamageBonusRules.InvertCritical(critMultiplier, limb);
        }
    }

    [HarmonyPatch(typeof(Nail), "GetFodderDamageMultiplier")]
    internal static class InvertedNailSpeciesBonusPatch
    {
        private static void Postfix(ref float __result)
        {
            // Passing the result through Factor turns a fodder multiplier of 2 into 0.5 while the
            // mode is on.
            __result = DamageBonusRules.Factor(__result);
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    internal static class InvertedEnemyWeaknessBonusPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Set after the weaknessMultipliers field is loaded, so the next float array read is
            // treated as that array's element.
            bool weaknessElement = false;
            int count = 0;
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i < code.Count; i++)
            {
                var instruction = code[i];
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldfld &&
                    instruction.operand is FieldInfo field &&
                    field.Name == "weaknessMultipliers")
                    weaknessElement = true;
                bool element = weaknessElement && instruction.opcode == OpCodes.Ldelem_R4;
                if (element)
                    weaknessElement = false;
                // Three kinds of site get a Factor call: that element, each load of
                // totalDamageTakenMultiplier, and a 1.5 constant directly before a multiply.
                bool suffix = element ||
                    (instruction.opcode == OpCodes.Ldfld &&
                     instruction.operand is FieldInfo damageField &&
                     damageField.Name == "totalDamageTakenMultiplier") ||
                    (instruction.opcode == OpCodes.Ldc_R4 &&
                     Equals(instruction.operand, 1.5f) &&
                     i + 1 < code.Count && code[i + 1].opcode == OpCodes.Mul);
                if (suffix)
                {
                    yield return new CodeInstruction(OpCodes.Call,
                        DamageBonusRules.FactorMethod);
                    count++;
                }
            }
            // Harmony reaches this when it enumerates the rewritten code, so any other total makes
            // patching throw rather than adjust the wrong values.
            if (count != 3)
                throw new InvalidOperationException(
                    "Enemy damage modifier IL changed: " + count);
        }
    }

    [HarmonyPatch]
    internal static class InvertedEnemyWeakSpotBonusPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Enemy), "CalculateDamage");
            yield return AccessTools.DeclaredMethod(typeof(Statue), "GetHurt");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            int count = 0;
            for (int i = 0; i < code.Count; i++)
            {
                yield return code[i];
                // Only a load of extraDamageMultiplier that is directly multiplied gets wrapped.
                if (code[i].opcode == OpCodes.Ldfld &&
                    code[i].operand is FieldInfo field &&
                    field.Name == "extraDamageMultiplier" && i + 1 < code.Count &&
                    code[i + 1].opcode == OpCodes.Mul)
                {
                    yield return new CodeInstruction(OpCodes.Call,
                        DamageBonusRules.FactorMethod);
                    count++;
                }
            }
            // Statue.GetHurt must hold three such sites and Enemy.CalculateDamage one.
            int expected = __originalMethod.DeclaringType == typeof(Statue) ? 3 : 1;
            if (count != expected)
                throw new InvalidOperationException("Weak-spot modifier IL changed: " +
                    __originalMethod + " " + count);
        }
    }

    [HarmonyPatch]
    internal static class InvertedAttackSpecificBonusPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Enemy), "HandleParrying");
            yield return AccessTools.DeclaredMethod(typeof(Zombie), "GetHurt");
            yield return AccessTools.DeclaredMethod(typeof(Machine), "GetHurt");
            yield return AccessTools.DeclaredMethod(typeof(Statue), "GetHurt");
            yield return AccessTools.Method(typeof(Explosion), "Collide");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            var owner = __originalMethod.DeclaringType;
            bool explosion = owner == typeof(Explosion);
            int count = 0;
            for (int i = 0; i < code.Count; i++)
            {
                yield return code[i];
                // Only an instruction whose value is the operand of the very next multiply is
                // considered.
                if (i + 1 >= code.Count || code[i + 1].opcode != OpCodes.Mul)
                    continue;
                // A 2 constant always counts; 1.5 counts everywhere except Zombie.GetHurt, whose
                // first 1.5 is wrapped by InvertedAirborneHuskBonusPatch instead.
                bool momentum = code[i].opcode == OpCodes.Ldc_R4 &&
                    (Equals(code[i].operand, 2f) ||
                     (owner != typeof(Zombie) && Equals(code[i].operand, 1.5f)));
                bool enemyOwned = explosion && code[i].opcode == OpCodes.Ldfld &&
                    code[i].operand is FieldInfo field &&
                    field.Name == "enemyDamageMultiplier";
                if (momentum || enemyOwned)
                {
                    yield return new CodeInstruction(OpCodes.Call,
                        DamageBonusRules.FactorMethod);
                    count++;
                }
            }
            // Explosion.Collide must yield four sites, Enemy.HandleParrying two, and each GetHurt
            // one.
            int expected = explosion ? 4 : owner == typeof(Enemy) ? 2 : 1;
            if (count != expected)
                throw new InvalidOperationException("Attack bonus IL changed: " +
                    __originalMethod + " " + count);
        }
    }

    [HarmonyPatch]
    internal static class InvertedAirborneHuskBonusPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(Enemy), "GetHurt");
            yield return AccessTools.DeclaredMethod(typeof(Zombie), "GetHurt");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            bool found = false;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                // Only the first 1.5 constant in each method is wrapped, whether or not a multiply
                // follows it.
                if (!found && instruction.opcode == OpCodes.Ldc_R4 &&
                    Equals(instruction.operand, 1.5f))
                {
                    yield return new CodeInstruction(OpCodes.Call,
                        DamageBonusRules.FactorMethod);
                    found = true;
                }
            }
            if (!found)
                throw new InvalidOperationException("Airborne husk modifier IL changed");
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "ProcessDeath")]
    internal static class RemoveGuttermanCorpsePatch
    {
        private static void Postfix(EnemyIdentifier __instance)
        {
            if (!UltraMiseryState.IsActive || !__instance.dead ||
                __instance.enemyType != EnemyType.Gutterman)
                return;
            // Disabling colliders and renderers, inactive children included, takes the corpse out
            // of view and collision at once, since Destroy only takes effect at the end of the
            // frame.
            foreach (var collider in
                     __instance.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var renderer in
                     __instance.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            UnityEngine.Object.Destroy(__instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(Gutterman), "Start")]
    internal static class RemovePreDeadGuttermanPatch
    {
        private static void Postfix(Gutterman __instance)
        {
            // A Gutterman that is already dead when it starts is removed outright.
            if (UltraMiseryState.IsActive && __instance.dead)
                UnityEngine.Object.Destroy(__instance.gameObject);
        }
    }

    /// <summary>
    /// Keeps a Gutterman's renderers and colliders off while its enemy is dead or missing; if the
    /// enemy is alive again, it restores their earlier states and removes itself.
    /// </summary>
    internal sealed class UltraMiseryHiddenGuttermanCorpse : MonoBehaviour
    {
        private Renderer[] renderers;
        private Collider[] colliders;
        private bool[] rendererStates;
        private bool[] colliderStates;
        private EnemyIdentifier enemy;

        private void Awake()
        {
            enemy = GetComponent<EnemyIdentifier>();
            renderers = GetComponentsInChildren<Renderer>(true);
            colliders = GetComponentsInChildren<Collider>(true);
            // Unity runs Awake during AddComponent on an active object, so these enabled states
            // are captured at the moment the component is added.
            rendererStates = Array.ConvertAll(renderers, item => item.enabled);
            colliderStates = Array.ConvertAll(colliders, item => item.enabled);
        }

        private void LateUpdate()
        {
            // A missing EnemyIdentifier falls to the else branch, so such an object stays hidden.
            if (enemy && !enemy.dead)
            {
                for (int i = 0; i < renderers.Length; i++)
                    if (renderers[i])
                        renderers[i].enabled = rendererStates[i];
                for (int i = 0; i < colliders.Length; i++)
                    if (colliders[i])
                        colliders[i].enabled = colliderStates[i];
                // Restoring uses the Awake snapshot, so parts changed since then return to how
                // they were when the component was added.
                Destroy(this);
            }
            else
            {
                foreach (var renderer in renderers)
                    if (renderer)
                        renderer.enabled = false;
                foreach (var collider in colliders)
                    if (collider)
                        collider.enabled = false;
            }
        }

        internal void HideNow()
        {
            foreach (var renderer in renderers)
                if (renderer)
                    renderer.enabled = false;
            foreach (var collider in colliders)
                if (collider)
                    collider.enabled = false;
        }
    }

    [HarmonyPatch(typeof(Gutterman), "Death")]
    internal static class HideGuttermanCorpsePatch
    {
        private static void Prefix(Gutterman __instance)
        {
            // Adding the component before Death runs makes its snapshot hold the states from
            // before death.
            if (UltraMiseryState.IsActive &&
                !__instance.GetComponent<UltraMiseryHiddenGuttermanCorpse>())
                __instance.gameObject.AddComponent<
                    UltraMiseryHiddenGuttermanCorpse>();
        }

        private static void Postfix(Gutterman __instance)
        {
            // Hides at once rather than waiting for LateUpdate, and adds the component if the
            // prefix did not.
            if (!UltraMiseryState.IsActive)
                return;
            (__instance.GetComponent<UltraMiseryHiddenGuttermanCorpse>() ??
             __instance.gameObject.AddComponent<
                 UltraMiseryHiddenGuttermanCorpse>()).HideNow();
        }
    }

    [HarmonyPatch()]
    internal static class GroundWaveMissingTargetPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "Update", "FixedUpdate", "TrackTick" })
                yield return AccessTools.Method(typeof(GroundWave), name);
        }

        private static bool Prefix(GroundWave __instance)
        {
            // The game's method runs only when the mode is off or the target still has a tracked
            // transform.
            if (!UltraMiseryState.IsActive || (__instance.target != null &&
                __instance.target.trackedTransform))
                return true;
            // CancelInvoke drops pending Invoke calls, and deactivating stops further updates
            // before the deferred Destroy; returning false skips the game's method.
            __instance.CancelInvoke();
            __instance.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    [HarmonyPatch(typeof(Deathcatcher), "Start")]
    internal static class DeathcatcherNoIdolRevivalSetupPatch
    {
        private static void Postfix(Deathcatcher __instance)
        {
            // Clears the idol revival flag after Start has set up this Deathcatcher.
            if (UltraMiseryState.IsActive)
                __instance.canRespawnIdols = false;
        }
    }

    [HarmonyPatch(typeof(Deathcatcher), "EnemyDeath")]
    internal static class DeathcatcherNoIdolRevivalPatch
    {
        private static bool Prefix(EnemyIdentifier eid)
        {
            // Skip only Idol (EnemyType 21); every other handling remains.
            return !UltraMiseryState.IsActive || !eid ||
                eid.enemyType != EnemyType.Idol;
        }
    }
}
