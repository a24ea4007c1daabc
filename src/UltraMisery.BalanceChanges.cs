/*
 * Applies gameplay balance changes through Harmony patches, each of which checks
 * WeaponBalanceRules.Active when it runs, so turning UltraMiseryState on or off takes effect
 * without re-patching. Weapon recharge, resource caps, damage multipliers, shotgun and hammer fire
 * gating, chainsaw limits, magnet limits and grounded movement on oil are all adjusted this way.
 * Per-object state lives in ConditionalWeakTable entries or in WeaponReloadState components added
 * to weapon objects, and the prefixes and finalizers pass values to each other through Harmony's
 * __state. The transpilers count the IL patterns they rewrite and throw InvalidOperationException
 * on an unexpected count, so patching fails instead of silently doing nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace UltraMisery
{
    [HarmonyPatch(typeof(Drone), nameof(Drone.UnEnrage))]
    internal static class VirtuePermanentNativeRagePatch
    {
        /// <summary>
        /// Returning false skips the original UnEnrage, so while VirtueEnrageRules.Applies is true
        /// the drone keeps its rage; otherwise the native method runs.
        /// </summary>
        static bool Prefix(Drone __instance) => !VirtueEnrageRules.Applies(__instance);
    }

    internal static class WeaponPatchReflection
    {
        /// <summary>
        /// With no argument types, all public and non-public, instance and static methods are
        /// searched by name, and Single throws if there is no match or more than one overload, so
        /// overloaded names must pass types. With types, an exact-signature GetMethod is used and a
        /// null result becomes MissingMethodException, so a missing target fails patching
        /// immediately.
        /// </summary>
        internal static MethodInfo Method(Type type, string name, params Type[] arguments)
        {
            var method = arguments is null || arguments.Length == 0
                ? type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Single(m => m.Name == name)
                : type.GetMethod(
                    name,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
                    null,
                    arguments,
                    null
                );
            if (method is null) throw new MissingMethodException(type.FullName, name);
            return method;
        }
    }

    internal static class WeaponBalanceRules
    {
        /// <summary>
        /// Read on every call, so every helper below follows the current mode rather than the mode
        /// at patch time.
        /// </summary>
        internal static bool Active => UltraMiseryState.IsActive;
        /// <summary>
        /// Half and Twice take and return one float so that ScaleLoads can splice them by name
        /// right after a field load, replacing the value on the stack.
        /// </summary>
        internal static float Half(float value) => Active ? value * 0.5f : value;
        internal static float Twice(float value) => Active ? value * 2f : value;

        /// <summary>
        /// The player is hurt for 1000000 only when a NewMovement instance exists and is not
        /// already dead, so repeated calls during one death do nothing further.
        /// </summary>
        internal static void KillPlayer()
        {
            var player = MonoSingleton<NewMovement>.Instance;
            if (player && !player.dead)
                player.GetHurt(1000000, false, 1f, false, false, 0f, true);
        }

        internal static bool Underwater =>
            MonoSingleton<UnderwaterController>.Instance &&
            MonoSingleton<UnderwaterController>.Instance.inWater;

        /// <summary>
        /// Stands in for Mathf.MoveTowards(current, target, delta) inside WeaponCharges.Charge,
        /// where field is the name of the field that receives the result. The step or target is
        /// adjusted per field and then the same MoveTowards runs, so fields that are not listed, or
        /// any field while inactive, behave natively. For example, rev0charge with delta 0.1 moves
        /// 0.05 per call.
        /// </summary>
        internal static float ChargeStep(
            float current,
            float target,
            float delta,
            string field
        )
        {
            if (Active)
            {
                switch (field)
                {
                    case "rev0charge":
                    case "rev1charge":
                    case "rev2charge":
                    case "shoAltNadeCharge":
                    case "shoSawCharge":
                    case "raicharge":
                    case "rocketCannonballCharge":
                        delta *= 0.5f;
                        break;
                    case "rocketFreezeTime":
                        // A target of 0 means this timer is running down, which goes twice as
                        // fast; any other target is approached at half speed.
                        delta *= target == 0f ? 2f : 0.5f;
                        break;
                    case "naiAmmo":
                        target = 25f;
                        delta *= 1.5f;
                        break;
                    case "naiSaws":
                        target = 5f;
                        delta *= 1.5f;
                        break;
                    case "naiHeatsinks":
                        target = 1f;
                        break;
                    case "naiZapperRecharge":
                        // Two-thirds recharge speed is 1.5x slower.
                        delta /= 1.5f;
                        break;
                    case "naiMagnetCharge":
                        // Lowers the goal by two, floored at zero; for example a target of 3
                        // becomes 1, and a target of 1 becomes 0.
                        target = Mathf.Max(0f, target - 2f);
                        break;
                }
            }
            return Mathf.MoveTowards(current, target, delta);
        }

        /// <summary>
        /// Clamps resources after recharging or resetting, because MoveTowards only takes a value
        /// toward its target one step at a time and a reset can set values above these limits. The
        /// magnet charge limit is max(0, 1 - magnets.Count): 1 with no magnets out and 0 with one
        /// or more, so a new magnet cannot be charged while one exists.
        /// </summary>
        internal static void Cap(WeaponCharges wc)
        {
            if (!Active) return;
            wc.naiAmmo = Mathf.Min(wc.naiAmmo, 25f);
            wc.naiSaws = Mathf.Min(wc.naiSaws, 5f);
            wc.naiHeatsinks = Mathf.Min(wc.naiHeatsinks, 1f);
            wc.naiMagnetCharge = Mathf.Min(
                wc.naiMagnetCharge,
                Mathf.Max(0, 1 - wc.magnets.Count)
            );
        }

        /// <summary>
        /// Passes every instruction through and, after each ldfld of the named field, adds a call
        /// to the named one-argument WeaponBalanceRules helper such as Half or Twice, which
        /// replaces the loaded value. The method is an iterator, so the layout check runs only
        /// after all instructions have been enumerated. It throws if nothing matched or, when
        /// expected is zero or more, if the count differs; for example, expected 2 with three loads
        /// throws with "/ 3".
        /// </summary>
        internal static IEnumerable<CodeInstruction> ScaleLoads(
            IEnumerable<CodeInstruction> instructions,
            string field,
            string helper,
            int expected = -1
        )
        {
            var count = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (
                    instruction.opcode == OpCodes.Ldfld &&
                    instruction.operand is FieldInfo loaded &&
                    loaded.Name == field
                )
                {
                    yield return new CodeInstruction(
                        OpCodes.Call,
                        WeaponPatchReflection.Method(typeof(WeaponBalanceRules), helper)
                    );
                    count++;
                }
            }
            if (count == 0 || (expected > -1 && count != expected))
                throw new InvalidOperationException(
                    "Weapon field layout changed: " + field + " / " + count
                );
        }
    }

    /// <summary>
    /// Begin returns 2 only when this tick is on oil and the previous tick's planar halving was
    /// applied, so that halving is undone before FixedUpdate runs. Trace: first oil tick returns 1
    /// and then the finalizer halves; the next oil tick returns 2 and the finalizer halves again;
    /// the first tick off oil returns 1 and leaves the last halving in place.
    /// </summary>
    internal sealed class OilMovementState
    {
        internal bool Applied;
        internal float Begin(bool onOil)
        {
            var scale = onOil && Applied ? 2f : 1f;
            Applied = onOil;
            return scale;
        }
    }

    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.FixedUpdate))]
    internal static class OilMovementBalancePatch
    {
        /// <summary>
        /// Keyed weakly, so an entry is released together with its NewMovement.
        /// </summary>
        static readonly ConditionalWeakTable<NewMovement, OilMovementState> States =
            new ConditionalWeakTable<NewMovement, OilMovementState>();

        /// <summary>
        /// Scales only the part of the velocity perpendicular to gravity and keeps the vertical
        /// part. For example, velocity (4, -2, 0) with gravity (0, -1, 0) and scale 0.5 gives (4,
        /// -2, 0) + (4, 0, 0) * -0.5 = (2, -2, 0).
        /// </summary>
        internal static Vector3 ScalePlanar(Vector3 velocity, Vector3 gravity, float scale) =>
            velocity + Vector3.ProjectOnPlane(velocity, gravity) * (scale - 1f);

        static void Prefix(NewMovement __instance, out bool __state)
        {
            // Starts false so that failing any of the conditions counts as off oil, which clears
            // Applied in Begin and skips the finalizer.
            __state = false;
            var state = States.GetOrCreateValue(__instance);
            StainVoxelManager stainManager;
            if (
                WeaponBalanceRules.Active &&
                __instance.activated &&
                !__instance.dead &&
                !__instance.jumping &&
                __instance.rb &&
                __instance.gc != null &&
                __instance.gc.onGround &&
                MonoSingleton<StainVoxelManager>.TryGetInstance(out stainManager)
            )
            {
                // Probes for stain proxies in a three-voxel sphere at a point a fixed distance
                // along the gravity direction from the player.
                var ground = StainVoxelManager.WorldToVoxelPosition(
                    __instance.transform.position + __instance.rb.GetGravityDirection() *
                    1.8333334f
                );
                __state = stainManager.HasProxiesAt(
                    ground,
                    3,
                    VoxelCheckingShape.Sphere,
                    ProxySearchMode.AnyProxy,
                    true
                );
            }
            // Called every tick, including off oil, so that Applied always reflects the previous
            // tick.
            float scale = state.Begin(__state);
            if (scale != 1f)
                __instance.rb.velocity = ScalePlanar(
                    __instance.rb.velocity,
                    __instance.rb.GetGravityDirection(),
                    scale
                );
        }

        /// <summary>
        /// As a finalizer it runs even when FixedUpdate throws, so each halving is matched by the
        /// doubling that Begin returns on the next oil tick.
        /// </summary>
        static void Finalizer(NewMovement __instance, bool __state)
        {
            if (__state && __instance.rb)
                __instance.rb.velocity = ScalePlanar(
                    __instance.rb.velocity,
                    __instance.rb.GetGravityDirection(),
                    0.5f
                );
        }
    }

    /// <summary>
    /// The property is patched through its compiled getter name. For example, a capacity of 10
    /// becomes 15 while active.
    /// </summary>
    [HarmonyPatch(typeof(Magnet), "get_maxWeightFinal")]
    internal static class MagnetLoadBalancePatch
    {
        internal static float Capacity(float value) => WeaponBalanceRules.Active ? value * 1.5f : value;

        static void Postfix(ref float __result) => __result = Capacity(__result);
    }

    [HarmonyPatch(typeof(TimeBomb), nameof(TimeBomb.StartCountdown))]
    internal static class MagnetLifetimeBalancePatch
    {
        /// <summary>
        /// Halves the timer only for a countdown that has not started and belongs to a magnet
        /// harpoon; for example, 10 becomes 5.
        /// </summary>
        internal static float Lifetime(float timer, bool activated, bool magnet) =>
            WeaponBalanceRules.Active && !activated && magnet ? timer * 0.5f : timer;

        static void Prefix(TimeBomb __instance, bool ___activated)
        {
            // A countdown that has already started is left alone, so calling StartCountdown again
            // does not halve the timer a second time.
            if (!WeaponBalanceRules.Active || ___activated) return;
            var harpoon = __instance.GetComponent<Harpoon>();
            __instance.timer = Lifetime(
                __instance.timer,
                ___activated,
                harpoon && harpoon.GetComponentInChildren<Magnet>(true)
            );
        }
    }

    [HarmonyPatch(typeof(WeaponCharges), nameof(WeaponCharges.Charge))]
    internal static class WeaponResourceBalancePatch
    {
        /// <summary>
        /// Each call to the three-float Mathf.MoveTowards that is directly followed by stfld
        /// becomes ldstr of that field's name plus a call to ChargeStep, which takes the three
        /// original arguments and then that name. A MoveTowards call not followed by stfld is left
        /// unchanged. Fewer than 15 rewrites throws.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var count = 0;
            for (var i = 0; i < code.Count; i++)
            {
                var call = code[i];
                if (!call.Calls(
                    WeaponPatchReflection.Method(
                        typeof(Mathf),
                        nameof(Mathf.MoveTowards),
                        new[] { typeof(float), typeof(float), typeof(float) }
                    )
                ))
                {
                    yield return call;
                    continue;
                }

                FieldInfo field = i + 1 < code.Count && code[i + 1].opcode == OpCodes.Stfld
                    ? code[i + 1].operand as FieldInfo
                    : null;
                if (field is null)
                {
                    yield return call;
                    continue;
                }

                // Moving the labels keeps any branch that targeted the removed call pointing at
                // the replacement code.
                yield return new CodeInstruction(OpCodes.Ldstr, field.Name).MoveLabelsFrom(call);
                yield return new CodeInstruction(
                    OpCodes.Call,
                    WeaponPatchReflection.Method(
                        typeof(WeaponBalanceRules),
                        nameof(WeaponBalanceRules.ChargeStep)
                    )
                );
                count++;
            }
            if (count < 15)
                throw new InvalidOperationException(
                    "WeaponCharges recharge layout changed: " + count
                );
        }

        /// <summary>
        /// Runs after every recharge, so the limits hold even when ChargeStep moved a value past
        /// them.
        /// </summary>
        static void Postfix(WeaponCharges __instance) => WeaponBalanceRules.Cap(__instance);
    }

    [HarmonyPatch]
    internal static class WeaponResourceResetPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Found by name alone, so MaxCharges must have a single overload.
            yield return WeaponPatchReflection.Method(typeof(WeaponCharges), "MaxCharges");
            yield return WeaponPatchReflection.Method(typeof(WeaponCharges), nameof(WeaponCharges.ResetNailgunAmmo));
        }

        static void Postfix(WeaponCharges __instance) => WeaponBalanceRules.Cap(__instance);
    }

    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.DeliverDamage))]
    internal static class PlayerWeaponDamageBalancePatch
    {
        /// <summary>
        /// Lowers the damage multiplier while active. The WeaponBalanceScope flags set by the
        /// surrounding patches are combined with components on sourceWeapon, and a nailgun source
        /// takes precedence, giving 1/12, over any piercer source, giving 0.5. For example, a
        /// multiplier of 1 from a nailgun becomes about 0.083. A null hitter is treated as an empty
        /// string.
        /// </summary>
        static void Prefix(EnemyIdentifier __instance, GameObject sourceWeapon, ref float multiplier)
        {
            if (!WeaponBalanceRules.Active) return;
            var piercer = WeaponBalanceScope.Piercer || WeaponBalanceScope.CoreOrRocket || WeaponBalanceScope.PunchedCoin;
            var nailgun = WeaponBalanceScope.Nailgun;
            if (sourceWeapon)
            {
                if (sourceWeapon.GetComponent<Railcannon>()) piercer = true;
                if (sourceWeapon.GetComponent<Nailgun>()) nailgun = true;
                if (sourceWeapon.GetComponent<Shotgun>() || sourceWeapon.GetComponent<ShotgunHammer>())
                    piercer |= !(__instance.hitter ?? "").StartsWith("chainsaw", StringComparison.Ordinal);
                if (
                    sourceWeapon.GetComponent<RocketLauncher>() &&
                    !(__instance.hitter ?? "").Contains("fire") &&
                    !(__instance.hitter ?? "").Contains("napalm") &&
                    !(__instance.hitter ?? "").Contains("gasoline")
                ) piercer = true;
            }
            // An unmatched source keeps its multiplier unchanged.
            multiplier *= nailgun ? 1f / 12f : piercer ? 0.5f : 1f;
        }
    }
    [HarmonyPatch(typeof(RevolverBeam), nameof(RevolverBeam.ExecuteHits))]
    internal static class PiercerDamageBalancePatch
    {
        /// <summary>
        /// Saves the current Piercer flag and sets it for the whole of ExecuteHits when the beam
        /// carries one of the marked components, so each DeliverDamage during those hits is halved.
        /// The saved value is ORed in, so an outer scope that is already set stays set.
        /// </summary>
        static void Prefix(RevolverBeam __instance, out bool __state)
        {
            __state = WeaponBalanceScope.Piercer;
            WeaponBalanceScope.Piercer = __state ||
                __instance.GetComponent<UltraMiseryPiercerCharge>() ||
                __instance.GetComponent<BalancedRailShot>() ||
                __instance.GetComponent<BalancedWeaponBeam>();
        }

        /// <summary>
        /// A finalizer restores the flag even when ExecuteHits throws, so the scope never outlives
        /// the call.
        /// </summary>
        static void Finalizer(bool __state) => WeaponBalanceScope.Piercer = __state;
    }

    /// <summary>
    /// A per-weapon component whose Until and SecondaryUntil fields are Time.time deadlines.
    /// OriginalAnimatorSpeed holds the speed from before slowing, and Slowed marks that it must be
    /// restored.
    /// </summary>
    internal sealed class WeaponReloadState : MonoBehaviour
    {
        internal float Until, SecondaryUntil;
        internal float OriginalAnimatorSpeed = 1f;
        internal bool Slowed;

        internal void RestoreAnimation()
        {
            // Guarded by Slowed, so repeated calls restore the speed at most once per slowdown.
            if (!Slowed) return;
            var animator = GetComponentInChildren<Animator>(true);
            if (animator) animator.speed = OriginalAnimatorSpeed;
            Slowed = false;
        }

        void Update()
        {
            // Leaving the mode clears both deadlines immediately; inside it, the animation is
            // restored once Until has passed.
            if (!WeaponBalanceRules.Active)
            {
                Until = SecondaryUntil = 0f;
                RestoreAnimation();
            }
            else if (Time.time >= Until)
                RestoreAnimation();
        }
    }

    /// <summary>
    /// Holds one SharedShotgunRecovery for all shotguns and one ShotgunPrimaryRecovery per Shotgun
    /// instance. Ready and SharedReady report true whenever the mode is inactive.
    /// </summary>
    internal static class ShotgunBalance
    {
        internal const float PrimaryCooldown = 1f;
        internal static readonly SharedShotgunRecovery Shared = new SharedShotgunRecovery();
        static readonly ConditionalWeakTable<Shotgun, ShotgunPrimaryRecovery> Primaries = new ConditionalWeakTable<Shotgun, ShotgunPrimaryRecovery>();
        internal static ShotgunPrimaryRecovery Primary(Shotgun gun) => Primaries.GetOrCreateValue(gun);
        internal static bool SharedReady =>
            !WeaponBalanceRules.Active || Shared.Ready(Time.time);

        internal static WeaponReloadState State(Component c)
        {
            // Adds the component the first time it is needed, so later calls on the same object
            // return the same state.
            return c.GetComponent<WeaponReloadState>() ?? c.gameObject.AddComponent<WeaponReloadState>();
        }

        internal static bool Ready(Component c)
        {
            return !WeaponBalanceRules.Active || Time.time >= State(c).Until;
        }
    }

    /// <summary>
    /// Fired arms a deadline one cooldown away; Complete returns true once that deadline passes and
    /// then disarms; Cancel disarms without completing. For example, Fired(10) followed by
    /// Complete(10.5) gives false, then Complete(11) gives true, then Complete(11.2) gives false.
    /// </summary>
    internal sealed class ShotgunPrimaryRecovery
    {
        bool pending;
        float until;
        internal void Fired(float now) { pending = true; until = now + ShotgunBalance.PrimaryCooldown; }
        internal void Cancel() { pending = false; }
        internal bool Complete(float now)
        {
            if (!pending || now < until) return false;
            pending = false;
            return true;
        }
    }

    /// <summary>
    /// TryFire succeeds only after the deadline and sets a new one, so at most one primary shot per
    /// cooldown is admitted across all shotguns. The deadline starts at 0, so the first call is
    /// admitted.
    /// </summary>
    internal sealed class SharedShotgunRecovery
    {
        float until;
        internal void Reset() { until = 0; }
        internal bool Ready(float now) => now >= until;
        internal bool TryFire(float now)
        {
            if (!Ready(now)) return false;
            until = now + ShotgunBalance.PrimaryCooldown;
            return true;
        }
    }

    /// <summary>
    /// Carries the original spread and the overpump decision from Prefix to Postfix and Finalizer.
    /// </summary>
    internal sealed class ShotgunShotState
    {
        internal float Spread;
        internal bool Overpumped;
    }

    [HarmonyPatch(typeof(Shotgun), nameof(Shotgun.Shoot))]
    internal static class ShotgunPrimaryBalancePatch
    {
        internal static float Spread(float value) => WeaponBalanceRules.Active ? value * 0.25f : value;
        /// <summary>
        /// Lethal when variation is 1 and the primary charge is 3 or higher.
        /// </summary>
        internal static bool LethalOverpump(int variation, int charge) =>
            WeaponBalanceRules.Active && variation == 1 && charge >= 3;

        /// <summary>
        /// Runs before the transpiled gate in Shoot, so the spread is reduced and the overpump flag
        /// is recorded even for a shot the gate refuses.
        /// </summary>
        static void Prefix(Shotgun __instance, out ShotgunShotState __state)
        {
            __state = new ShotgunShotState
            {
                Spread = __instance.spread,
                Overpumped = LethalOverpump(__instance.variation, __instance.primaryCharge),
            };
            __instance.spread = Spread(__instance.spread);
        }

        /// <summary>
        /// Requires that the original ran and that primaryCharge reads 0 afterward. For example,
        /// charge 3 with a refused shot stays 3 and the player lives.
        /// </summary>
        internal static bool CompletedOverpump(bool overpumped, bool ranOriginal, int remainingCharge) =>
            overpumped && ranOriginal && remainingCharge == 0;

        [HarmonyPriority(Priority.Last)]
        static void Postfix(Shotgun __instance, ShotgunShotState __state, bool __runOriginal)
        {
            if (__state != null && CompletedOverpump(__state.Overpumped, __runOriginal, __instance.primaryCharge))
                WeaponBalanceRules.KillPlayer();
        }
        
        /// <summary>
        /// Restores the saved spread even when Shoot throws, so the quartering never compounds
        /// across shots.
        /// </summary>
        static void Finalizer(Shotgun __instance, ShotgunShotState __state)
        {
            if (__state != null) __instance.spread = __state.Spread;
        }
    }

    [HarmonyPatch(typeof(Shotgun), nameof(Shotgun.Shoot))]
    internal static class ShotgunFireRecoveryPatch
    {
        /// <summary>
        /// Admits every shot while inactive. Otherwise the shared cooldown must allow it; an
        /// admitted shot also arms this gun's delayed ReadyGun. Each decision is passed to the
        /// trace.
        /// </summary>
        internal static bool TryBeginPrimary(Shotgun gun)
        {
            if (!WeaponBalanceRules.Active)
            {
                ShotgunRuntimeTrace.Decision(gun, true);
                return true;
            }
            var now = Time.time;
            if (!ShotgunBalance.Shared.TryFire(now))
            {
                ShotgunRuntimeTrace.Decision(gun, false);
                return false;
            }
            ShotgunBalance.Primary(gun).Fired(now);
            ShotgunRuntimeTrace.Decision(gun, true);
            return true;
        }

        /// <summary>
        /// Prepends ldarg.0, a call to TryBeginPrimary, brtrue to a label put on the original first
        /// instruction, and ret, so a refused shot leaves Shoot before any native code runs. The
        /// bare ret relies on Shoot returning nothing. The label is added through reflection on the
        /// CodeInstruction labels field.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator
        )
        {
            var code = instructions.ToList();
            var admitted = generator.DefineLabel();
            var labels = (System.Collections.IList)typeof(CodeInstruction)
                .GetField("labels")
                .GetValue(code[0]);
            labels.Add(admitted);
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(
                OpCodes.Call,
                WeaponPatchReflection.Method(typeof(ShotgunFireRecoveryPatch), nameof(TryBeginPrimary))
            );
            yield return new CodeInstruction(OpCodes.Brtrue, admitted);
            yield return new CodeInstruction(OpCodes.Ret);
            foreach (var instruction in code) yield return instruction;
        }
    }

    [HarmonyPatch]
    internal static class ShotgunSecondaryRecoveryBalancePatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return WeaponPatchReflection.Method(typeof(Shotgun), nameof(Shotgun.ShootSinks));
            yield return WeaponPatchReflection.Method(typeof(Shotgun), nameof(Shotgun.ShootSaw), new[] { typeof(bool) });
            yield return WeaponPatchReflection.Method(typeof(Shotgun), nameof(Shotgun.Pump));
        }

        /// <summary>
        /// Secondary fire and pumping discard a pending primary recovery, so Update does not call
        /// ReadyGun afterward.
        /// </summary>
        static void Prefix(Shotgun __instance) => ShotgunBalance.Primary(__instance).Cancel();
    }

    [HarmonyPatch]
    internal static class ShotgunEquipBalancePatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return WeaponPatchReflection.Method(typeof(Shotgun), nameof(Shotgun.Start));
            yield return WeaponPatchReflection.Method(typeof(Shotgun), nameof(Shotgun.OnEnable));
        }

        /// <summary>
        /// While active, equipping or enabling discards any pending recovery, sets the private
        /// sinceEquipped to 0.25 and calls ReadyGun at once.
        /// </summary>
        static void Postfix(Shotgun __instance, ref float ___sinceEquipped)
        {
            if (!WeaponBalanceRules.Active) return;
            ShotgunBalance.Primary(__instance).Cancel();
            ___sinceEquipped = 0.25f;
            __instance.ReadyGun();
        }
    }

    // Firing requires both the universal recovery and the primary pump gate.
    [HarmonyPatch(typeof(Shotgun), nameof(Shotgun.Update))]
    internal static class ShotgunSecondaryGateBalancePatch
    {
        /// <summary>
        /// While inactive, any pending recovery is discarded so that a stale ReadyGun cannot fire
        /// once the mode returns; while active, ReadyGun is called on the single tick on which
        /// Complete reports that the deadline has passed.
        /// </summary>
        static void Prefix(Shotgun __instance)
        {
            var primary = ShotgunBalance.Primary(__instance);
            if (!WeaponBalanceRules.Active) { primary.Cancel(); return; }
            if (primary.Complete(Time.time)) __instance.ReadyGun();
        }

        /// <summary>
        /// Doubles the 0.5 constant compared with sinceLastCore, so that check uses 1.0.
        /// </summary>
        internal static float CoreInterval(float value) => WeaponBalanceRules.Active ? value * 2f : value;

        internal static bool SharedGunReady(bool native)
        {
            var ready = native && ShotgunBalance.SharedReady;
            ShotgunRuntimeTrace.Input(native, ready);
            return ready;
        }

        /// <summary>
        /// Inserts SharedGunReady only after the first ldfld of gunReady, and CoreInterval after
        /// the 0.5 constant whose instruction two places earlier refers to sinceLastCore. The
        /// increment sits last in the condition, so only gunReady loads are counted. Anything other
        /// than one interval match and three gunReady reads throws.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var count = 0;
            var readyReads = 0;
            for (var i = 0; i < code.Count; i++)
            {
                yield return code[i];
                if (
                    code[i].opcode == OpCodes.Ldfld &&
                    code[i].operand is FieldInfo ready &&
                    ready.Name == "gunReady" &&
                    ++readyReads == 1
                )
                    yield return new CodeInstruction(
                        OpCodes.Call,
                        WeaponPatchReflection.Method(
                            typeof(ShotgunSecondaryGateBalancePatch),
                            nameof(SharedGunReady)
                        )
                    );
                if (
                    code[i].LoadsConstant(0.5) &&
                    i >= 2 &&
                    code[i - 2].operand is FieldInfo field &&
                    field.Name == "sinceLastCore"
                )
                {
                    yield return new CodeInstruction(
                        OpCodes.Call,
                        WeaponPatchReflection.Method(
                            typeof(ShotgunSecondaryGateBalancePatch),
                            nameof(CoreInterval)
                        )
                    );
                    count++;
                }
            }
            if (count != 1 || readyReads != 3)
                throw new InvalidOperationException(
                    "Shotgun input layout changed: " + count + "/" + readyReads
                );
        }
    }

    [HarmonyPatch(typeof(ShotgunHammer), "ImpactEffects")]
    internal static class HammerOverpumpBalancePatch
    {
        /// <summary>
        /// The overpump state is read before ImpactEffects runs, and the player is killed afterward
        /// whenever it was lethal; the remaining charge is not checked here.
        /// </summary>
        static void Prefix(ShotgunHammer __instance, out bool __state)
        {
            __state = ShotgunPrimaryBalancePatch.LethalOverpump(__instance.variation, __instance.primaryCharge);
        }

        static void Postfix(bool __state)
        {
            if (__state) WeaponBalanceRules.KillPlayer();
        }
    }

    [HarmonyPatch(typeof(ShotgunHammer), "DeliverDamage")]
    internal static class HammerEnemyHitOverheatBalancePatch
    {
        /// <summary>
        /// Writes 7.5 into the slot for this variant; for example, variation 2 sets
        /// shoaltcooldowns[2] = 7.5. The variant must index within the array.
        /// </summary>
        internal static void ApplyCooldown(float[] cooldowns, int variant, bool hitLivingEnemy)
        {
            if (WeaponBalanceRules.Active && hitLivingEnemy)
                cooldowns[variant] = 7.5f;
        }

        /// <summary>
        /// Evaluated before DeliverDamage because the hit may kill the enemy; Unity's bool
        /// conversion also treats a destroyed enemy as absent.
        /// </summary>
        static void Prefix(EnemyIdentifier ___hitEnemy, out bool __state)
        {
            __state = WeaponBalanceRules.Active && ___hitEnemy && !___hitEnemy.dead;
        }

        static void Postfix(ShotgunHammer __instance, bool __state)
        {
            if (__state)
            {
                var cooldowns = MonoSingleton<WeaponCharges>.Instance.shoaltcooldowns;
                ApplyCooldown(cooldowns, __instance.variation, true);
            }
        }
    }

    [HarmonyPatch(typeof(ShotgunHammer), nameof(ShotgunHammer.OnDisable))]
    internal static class HammerUnequipBalancePatch
    {
        /// <summary>
        /// Uses GetComponent rather than ShotgunBalance.State, so unequipping never adds a
        /// component; a slowed animator gets its original speed back.
        /// </summary>
        static void Postfix(ShotgunHammer __instance)
        {
            var state = __instance.GetComponent<WeaponReloadState>();
            if (state) state.RestoreAnimation();
        }
    }

    // Scale the native recovery decrement while retaining its app-authored clamp.
    [HarmonyPatch(typeof(ShotgunHammer), nameof(ShotgunHammer.Update))]
    internal static class HammerRecoveryBalancePatch
    {
        internal static float RecoveryStep(float current, float target, float delta) =>
            Mathf.MoveTowards(current, target, WeaponBalanceRules.Active ? delta * 0.5f : delta);

        /// <summary>
        /// Rewrites in place the one MoveTowards call whose next instruction refers to
        /// hammerCooldown, so its labels stay; the opcode becomes Call because the helper is
        /// static. After every ldfld of gunReady it adds ldarg.0 and a call to Ready. Only the
        /// MoveTowards rewrite is counted, and it must happen exactly once.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var count = 0;
            for (var i = 0; i < code.Count; i++)
            {
                var c = code[i];
                if (
                    c.operand is MethodInfo method &&
                    method.Name == "MoveTowards" &&
                    i + 1 < code.Count &&
                    code[i + 1].operand is FieldInfo field &&
                    field.Name == "hammerCooldown"
                )
                {
                    c.opcode = OpCodes.Call;
                    c.operand = WeaponPatchReflection.Method(
                        typeof(HammerRecoveryBalancePatch),
                        nameof(RecoveryStep)
                    );
                    count++;
                }
                yield return c;
                if (
                    c.opcode == OpCodes.Ldfld &&
                    c.operand is FieldInfo ready &&
                    ready.Name == "gunReady"
                )
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(
                        OpCodes.Call,
                        WeaponPatchReflection.Method(
                            typeof(HammerRecoveryBalancePatch), nameof(Ready)
                        )
                    );
                }
            }
            if (count != 1)
                throw new InvalidOperationException(
                    "Hammer recovery timer changed: " + count
                );
        }

        /// <summary>
        /// While active, a gun that is natively ready still waits for SecondaryUntil. The first
        /// call adds a WeaponReloadState whose deadline of 0 leaves the gun ready.
        /// </summary>
        internal static bool Ready(bool native, ShotgunHammer gun) =>
            native && (!WeaponBalanceRules.Active || Time.time >= ShotgunBalance.State(gun).SecondaryUntil);
    }

    [HarmonyPatch(typeof(ShotgunHammer), nameof(ShotgunHammer.ShootSaw), new[] { typeof(bool) })]
    internal static class HammerSecondaryRecoveryBalancePatch
    {
        // When the bool argument is true nothing changes; otherwise the hammer animator runs at
        // half its original speed and the next use waits for the whole slowed clip. For example, a
        // 0.5 s SawingShot clip at speed 0.5 blocks for 1 s; without that clip 0.2 s is used.
        static void Postfix(ShotgunHammer __instance, System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            if (!WeaponBalanceRules.Active) return;
            if (__originalMethod.Name == nameof(ShotgunHammer.ShootSaw) && (bool)__args[0]) return;
            var state = ShotgunBalance.State(__instance);
            var animator = __instance.GetComponentInChildren<Animator>(true);
            if (!animator) return;

            var clip = animator.runtimeAnimatorController.animationClips
                .FirstOrDefault(c => c.name == "SawingShot");
            // The original speed is saved only when not already slowed, so repeated shots keep
            // half of the original instead of compounding to a quarter.
            if (!state.Slowed) state.OriginalAnimatorSpeed = animator.speed;
            state.Slowed = true;
            animator.speed = state.OriginalAnimatorSpeed * 0.5f;
            // Mathf.Max keeps the divisor at least 0.01 when the animator speed is zero.
            state.SecondaryUntil = Time.time + (clip ? clip.length : 0.2f) / Mathf.Max(0.01f, animator.speed);
            // Setting Until as well lets WeaponReloadState.Update restore the animation when the
            // block ends.
            state.Until = state.SecondaryUntil;
        }
    }

    [HarmonyPatch]
    internal static class ChainsawDurabilityBalancePatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return WeaponPatchReflection.Method(typeof(Shotgun), nameof(Shotgun.Update));
            yield return WeaponPatchReflection.Method(typeof(ShotgunHammer), nameof(ShotgunHammer.Update));
        }

        /// <summary>
        /// While active, a native limit of 60 becomes 9 and any other value, such as 40, becomes 6.
        /// </summary>
        internal static int Limit(int value) =>
            !WeaponBalanceRules.Active ? value : value == 60 ? 9 : 6;

        /// <summary>
        /// Harmony runs this once per target method, so each Update must contain exactly one 60 or
        /// 40 constant that directly follows an instruction referring to chainsawNonlethalHits.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var count = 0;
            for (var i = 0; i < code.Count; i++)
            {
                yield return code[i];
                if (
                    (code[i].LoadsConstant(60) || code[i].LoadsConstant(40)) &&
                    i > 0 &&
                    code[i - 1].operand is FieldInfo field &&
                    field.Name == "chainsawNonlethalHits"
                )
                {
                    yield return new CodeInstruction(
                        OpCodes.Call,
                        WeaponPatchReflection.Method(typeof(ChainsawDurabilityBalancePatch), nameof(Limit))
                    );
                    count++;
                }
            }
            if (count != 1)
                throw new InvalidOperationException(
                    "Chainsaw durability layout changed: " + count
                );
        }
    }

    [HarmonyPatch(typeof(Nailgun), nameof(Nailgun.ShootMagnet))]
    internal static class SingleMagnetBalancePatch
    {
        /// <summary>
        /// While active, a new magnet is skipped whenever any entry in magnets is still a live
        /// object, so only one magnet can exist at a time.
        /// </summary>
        static bool Prefix() => !WeaponBalanceRules.Active || !MonoSingleton<WeaponCharges>.Instance.magnets.Any(m => m);
    }
}
