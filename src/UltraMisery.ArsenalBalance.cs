/*
 * Applies Harmony patches that change weapon behaviour while WeaponBalanceRules.Active is set.
 * Prefixes and postfixes adjust fields directly. Transpilers insert calls to small static helpers
 * after chosen IL loads or calls, or swap such calls for those helpers; the transpilers defined
 * here throw if their match count differs from what they expect. Spawn patches tag created objects
 * with empty marker components, which later damage and collision patches read. Scope flags in
 * WeaponBalanceScope are saved in a prefix's __state and restored in a finalizer, so code running
 * in between sees them, and the flags are restored even when the method throws. SawConductionRules
 * keeps a set of live Zapper cables, filled by OnEnable and emptied by OnDisable and Break, which
 * the nailgun fire-rate helper queries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace UltraMisery
{
    /// <summary>
    /// The prefix caps heatSinks at 1 for variation 0 non-alt nailguns. The postfix runs the same
    /// cap again, so a value raised during Update is capped again before the frame ends.
    /// </summary>
    [HarmonyPatch(typeof(Nailgun), "Update")]
    static class NailgunHeatBalancePatch {
        static void Prefix(Nailgun __instance, ref float ___heatSinks)
        {
            if (WeaponBalanceRules.Active && __instance.variation == 0 && !__instance.altVersion) ___heatSinks = Mathf.Min(1f, ___heatSinks);
        }
        static void Postfix(Nailgun __instance, ref float ___heatSinks) => Prefix(__instance, ref ___heatSinks);
        /// <summary>
        /// Each time the method loads the matched constant, the gun instance is pushed and HeatRate
        /// is called, so the constant passes through HeatRate(value, this). Exactly one match is
        /// required.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var c in instructions) { yield return c; if (c.LoadsConstant(0.550000011920929)) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, WeaponPatchReflection.Method(typeof(NailgunHeatBalancePatch), nameof(HeatRate))); count++; } }
            if (count != 1) throw new InvalidOperationException("Nailgun heat rate layout changed: " + count);
        }
        /// <summary>
        /// Divides by 20 for variation 0 while rules are active, so a value of 2 becomes 0.1. Any
        /// other variation, or inactive rules, returns the value unchanged.
        /// </summary>
        internal static float HeatGain(float value, int variation, bool saw) => !WeaponBalanceRules.Active || variation != 0 ? value : value / 20f;
        /// <summary>
        /// Alt-version guns keep the original rate, and only the base nailgun goes through
        /// HeatGain.
        /// </summary>
        internal static float HeatRate(float value, Nailgun gun) => gun.altVersion ? value : HeatGain(value, gun.variation, false);
    }

    [HarmonyPatch(typeof(Nailgun), "Shoot")]
    static class OverheatSawHeatBalancePatch {
        /// <summary>
        /// Has the same float arguments as Mathf.MoveTowards, so it can replace that call in place.
        /// Only the step is scaled: with delta 1 under active rules, heat moves 0.05 toward the
        /// target per call.
        /// </summary>
        internal static float HeatStep(float current, float target, float delta) => Mathf.MoveTowards(current, target, NailgunHeatBalancePatch.HeatGain(delta, 0, true));
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions); int count = 0;
            // Matches only the MoveTowards call whose result is stored straight into the heatUp
            // field, and changes its target method. The arguments already on the stack stay valid.
            for (int i = 0; i < code.Count; i++) { var c = code[i]; if (c.Calls(WeaponPatchReflection.Method(typeof(Mathf), nameof(Mathf.MoveTowards), typeof(float), typeof(float), typeof(float))) && i + 1 < code.Count && code[i + 1].opcode == OpCodes.Stfld && code[i + 1].operand is FieldInfo f && f.Name == "heatUp") { c.operand = WeaponPatchReflection.Method(typeof(OverheatSawHeatBalancePatch), nameof(HeatStep)); count++; } yield return c; }
            if (count != 1) throw new InvalidOperationException("Saw heat gain layout changed: " + count);
        }
    }

    [HarmonyPatch]
    static class NailgunFireRateBalancePatch {
        /// <summary>
        /// Covers the shooting, fixed-update and super-saw paths, so every read of currentFireRate
        /// in them is rescaled.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return WeaponPatchReflection.Method(typeof(Nailgun), "Shoot");
            yield return WeaponPatchReflection.Method(typeof(Nailgun), "FixedUpdate");
            yield return WeaponPatchReflection.Method(typeof(Nailgun), "SuperSaw");
        }
        /// <summary>
        /// Example with value 0.3: inactive returns 0.3; variation 1 gives 0.15; variation 0
        /// non-saw gives 0.1; a saw gives 0.3, doubled to 0.6 when connected.
        /// </summary>
        internal static float CalculateInterval(float value, bool enabled, int variation, bool saw, bool connected)
        {
            if (!enabled) return value;
            float interval = variation == 1 ? value / 2f : variation == 0 && !saw ? value / 3f : value;
            return saw && connected ? interval * 2f : interval;
        }
        /// <summary>
        /// Connected is only queried when rules are active and the gun is an alt version. Otherwise
        /// the &amp;&amp; stops it from running, which avoids the cable scan.
        /// </summary>
        internal static float Interval(float value, Nailgun gun) => CalculateInterval(value, WeaponBalanceRules.Active, gun.variation, gun.altVersion, WeaponBalanceRules.Active && gun.altVersion && SawConductionRules.Connected);
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var c in instructions) {
                yield return c;
                // A call to Interval(value, this) is inserted after every load of currentFireRate.
                // Several matches per method are allowed, but a method with none throws.
                if (c.opcode == OpCodes.Ldfld && c.operand is FieldInfo f && f.Name == "currentFireRate") {
                    yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, WeaponPatchReflection.Method(typeof(NailgunFireRateBalancePatch), nameof(Interval))); count++;
                }
            }
            if (count == 0) throw new InvalidOperationException("Nailgun shot interval missing");
        }
    }

    static class SawConductionRules {
        /// <summary>
        /// Holds Zapper instances between enable and disable or break. Destroyed entries are pruned
        /// lazily in Connected.
        /// </summary>
        static readonly HashSet<Zapper> Cables = new HashSet<Zapper>();
        /// <summary>
        /// Reads the private broken flag on Zapper by reflection, because the field is not public.
        /// </summary>
        static readonly FieldInfo Broken = typeof(Zapper).GetField("broken", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static void Track(Zapper cable) => Cables.Add(cable);
        internal static void Remove(Zapper cable) => Cables.Remove(cable);
        /// <summary>
        /// A connection counts only if the cable is attached, not broken, and its target is alive.
        /// </summary>
        internal static bool ConnectionActive(bool attached, bool broken, bool livingTarget) => attached && !broken && livingTarget;
        internal static bool Connected {
            get {
                // Unity objects that have been destroyed compare as false, so this removes them
                // before they are dereferenced.
                Cables.RemoveWhere(c => !c);
                // Returns true on the first enabled cable whose source weapon has a Nailgun and
                // that is attached, unbroken and on an enabled, not-dead enemy. An empty set gives
                // false.
                foreach (var cable in Cables) if (cable.isActiveAndEnabled && cable.sourceWeapon && cable.sourceWeapon.GetComponent<Nailgun>()) { var target = cable.attachedEnemy; if (ConnectionActive(cable.attached, (bool)Broken.GetValue(cable), target && target.isActiveAndEnabled && !target.dead)) return true; }
                return false;
            }
        }
    }
    [HarmonyPatch(typeof(Zapper), "OnEnable")]
    static class SawConductionTrackBalancePatch { static void Postfix(Zapper __instance) => SawConductionRules.Track(__instance); }
    /// <summary>
    /// Removal runs on both disable and break, so a broken cable stops counting even if its object
    /// stays enabled.
    /// </summary>
    [HarmonyPatch]
    static class SawConductionRemoveBalancePatch {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return WeaponPatchReflection.Method(typeof(Zapper), "OnDisable");
            yield return WeaponPatchReflection.Method(typeof(Zapper), "Break");
        }
        static void Postfix(Zapper __instance) => SawConductionRules.Remove(__instance);
    }

    [HarmonyPatch(typeof(Zapper), "Update")]
    static class JumpstartChargeBalancePatch {
        /// <summary>
        /// While rules are active, an attached cable kills the player whenever the player is
        /// underwater.
        /// </summary>
        static void Prefix(Zapper __instance) { if (WeaponBalanceRules.Active && __instance.attached && WeaponBalanceRules.Underwater) WeaponBalanceRules.KillPlayer(); }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var c in instructions) {
                // The inserted call runs on the value at the top of the stack just before
                // MoveTowards, which is the max-delta argument. The labels move onto the inserted
                // call so branches that targeted MoveTowards still pass through it.
                if (c.Calls(WeaponPatchReflection.Method(typeof(Mathf), nameof(Mathf.MoveTowards), typeof(float), typeof(float), typeof(float)))) { yield return new CodeInstruction(OpCodes.Call, WeaponPatchReflection.Method(typeof(WeaponBalanceRules), nameof(WeaponBalanceRules.Half))).MoveLabelsFrom(c); count++; }
                yield return c;
            }
            if (count != 1) throw new InvalidOperationException("Jumpstart charge layout changed: " + count);
        }
    }
    [HarmonyPatch(typeof(Zapper), "Zap")]
    static class JumpstartDamageBalancePatch {
        /// <summary>
        /// Marks the whole Zap call as nailgun damage. The previous flag is kept in __state.
        /// </summary>
        static void Prefix(out bool __state) { __state = WeaponBalanceScope.Nailgun; WeaponBalanceScope.Nailgun = true; }
        /// <summary>
        /// Finalizers run even when Zap throws, so the scope flag never stays stuck on.
        /// </summary>
        static void Finalizer(bool __state) => WeaponBalanceScope.Nailgun = __state;
    }
    [HarmonyPatch(typeof(EnemyIdentifier), "Zap")]
    static class ConductedDamageBalancePatch {
        static readonly FieldInfo AfterShockSourceWeapon = typeof(EnemyIdentifier).GetField("afterShockSourceWeapon", BindingFlags.Instance | BindingFlags.NonPublic);
        static void Prefix(EnemyIdentifier sourceEid, GameObject sourceWeapon, out bool[] __state) {
            // Uses the explicit source weapon first, then falls back to the source enemy's private
            // afterShockSourceWeapon. A railcannon source sets CoreOrRocket and a nailgun source
            // sets Nailgun; other sources leave both flags as they were.
            __state = new[] { WeaponBalanceScope.CoreOrRocket, WeaponBalanceScope.Nailgun }; var weapon = sourceWeapon ? sourceWeapon : sourceEid ? (GameObject)AfterShockSourceWeapon.GetValue(sourceEid) : null; if (weapon && weapon.GetComponent<Railcannon>()) WeaponBalanceScope.CoreOrRocket = true; if (weapon && weapon.GetComponent<Nailgun>()) WeaponBalanceScope.Nailgun = true;
        }
        /// <summary>
        /// Restores both flags in the order they were saved, and only when the prefix produced a
        /// state array.
        /// </summary>
        static void Finalizer(bool[] __state) { if (__state != null) { WeaponBalanceScope.CoreOrRocket = __state[0]; WeaponBalanceScope.Nailgun = __state[1]; } }
    }
    [HarmonyPatch(typeof(Railcannon), "Shoot")]
    static class ElectricRailWaterBalancePatch { static void Prefix(Railcannon __instance) { if (WeaponBalanceRules.Active && __instance.variation == 0 && WeaponBalanceRules.Underwater) WeaponBalanceRules.KillPlayer(); } }

    /// <summary>
    /// A NextTick of 0 means no drill tick is scheduled. Any other value is the Time.time of the
    /// next allowed tick.
    /// </summary>
    sealed class SlowDrillClock : MonoBehaviour { internal float NextTick; }
    [HarmonyPatch(typeof(Harpoon), "FixedUpdate")]
    static class ScrewdriverDurationBalancePatch {
        /// <summary>
        /// Spreads drilling over 15 seconds, divided by the hit count. 3 hits gives 5 s per tick,
        /// and 0 hits is treated as 1, giving 15 s.
        /// </summary>
        internal static float Interval(int hits) => 15f / Math.Max(1, hits);
        /// <summary>
        /// Applies only to drills fired from a railcannon. In that case the original FixedUpdate
        /// runs only on scheduled ticks, and returning false skips it between ticks.
        /// </summary>
        static bool Prefix(Harpoon __instance, bool ___stopped, bool ___drilling, EnemyIdentifierIdentifier ___target, ref float ___drillCooldown) {
            if (!WeaponBalanceRules.Active || !__instance.drill || !__instance.sourceWeapon || !__instance.sourceWeapon.GetComponent<Railcannon>()) return true;
            var clock = __instance.GetComponent<SlowDrillClock>() ?? __instance.gameObject.AddComponent<SlowDrillClock>();
            // When the harpoon is not stuck, not drilling or has no target, the schedule is
            // cleared. The next drilling phase then starts a fresh full interval.
            if (!___stopped || !___drilling || !___target) { clock.NextTick = 0; return true; }
            float interval = Interval(__instance.drillHits);
            if (clock.NextTick == 0) clock.NextTick = Time.time + interval;
            if (Time.time < clock.NextTick) return false;
            // Adding to the old tick time, rather than to the current time, keeps ticks evenly
            // spaced even if a frame arrives late.
            clock.NextTick += interval;
            // Clearing drillCooldown lets the original method drill on this tick.
            ___drillCooldown = 0; return true;
        }
    }
    [HarmonyPatch(typeof(Nailgun), "BurstFire")]
    static class OverheatBurstRateBalancePatch {
        /// <summary>
        /// Under active rules the burst interval becomes a third, so 0.09 s would become 0.03 s.
        /// </summary>
        internal static float Interval(float value) => WeaponBalanceRules.Active ? value / 3f : value;
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var c in instructions) {
                yield return c;
                if (c.LoadsConstant(0.029999999329447746)) { yield return new CodeInstruction(OpCodes.Call, WeaponPatchReflection.Method(typeof(OverheatBurstRateBalancePatch), nameof(Interval))); count++; }
            }
            if (count != 1) throw new InvalidOperationException("Overheat burst interval changed: " + count);
        }
    }

    /// <summary>
    /// The marker components carry no behaviour. Later patches test for their presence to decide
    /// whether to apply balance rules.
    /// </summary>
    sealed class BalancedWeaponExplosion : MonoBehaviour { }
    sealed class BalancedOverheatSaw : MonoBehaviour { }
    sealed class BalancedRailShot : MonoBehaviour { internal bool Malicious; }
    sealed class BalancedWeaponBeam : MonoBehaviour { }
    sealed class BalancedMaliciousExplosion : MonoBehaviour { }
    [HarmonyPatch]
    static class WeaponSpawnBalancePatch {
        /// <summary>
        /// Covers every method that creates explosions, nails, beams or harpoons whose results need
        /// tagging.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return WeaponPatchReflection.Method(typeof(Grenade), "Explode");
            yield return WeaponPatchReflection.Method(typeof(Punch), "BlastCheck");
            yield return WeaponPatchReflection.Method(typeof(Nailgun), "SuperSaw");
            yield return WeaponPatchReflection.Method(typeof(Railcannon), "Shoot");
            yield return WeaponPatchReflection.Method(typeof(RevolverBeam), "HitSomething");
            yield return WeaponPatchReflection.Method(typeof(Cannonball), "Explode");
        }
        /// <summary>
        /// owner is the patched instance. Each rule below checks a different owner type or marker,
        /// so a single spawn can match several of them.
        /// </summary>
        internal static GameObject Spawned(GameObject obj, Component owner) {
            if (!WeaponBalanceRules.Active || !obj) return obj;
            // Only grenades with no enemy origin are tagged, so enemy-thrown grenades keep their
            // normal explosions.
            if (owner is Grenade grenade && !grenade.enemy && !grenade.originEnemy) foreach (var e in obj.GetComponentsInChildren<Explosion>(true)) e.gameObject.AddComponent<BalancedWeaponExplosion>();
            // Punch blasts are halved in both maximum size and growth speed.
            if (owner is Punch) foreach (var e in obj.GetComponentsInChildren<Explosion>(true)) { e.maxSize *= .5f; e.speed *= .5f; }
            if (owner is Nailgun && obj.GetComponent<Nail>()) obj.AddComponent<BalancedOverheatSaw>();
            // Railcannon beams and harpoons are tagged, and Malicious is recorded for variation 2.
            if (owner is Railcannon cannon && (obj.GetComponent<RevolverBeam>() || obj.GetComponent<Harpoon>())) obj.AddComponent<BalancedRailShot>().Malicious = cannon.variation == 2;
            var shotProperties = owner.GetComponent<BalancedRailShot>();
            // Explosions spawned by an already tagged rail shot, a boosted core beam or a
            // rocket-launched cannonball are marked as weapon explosions. A malicious shot adds a
            // second marker that MaliciousSplashCoreBalancePatch uses.
            if (shotProperties || owner.GetComponent<BalancedWeaponBeam>() || owner is Cannonball shell && shell.sourceWeapon && shell.sourceWeapon.GetComponent<RocketLauncher>()) foreach (var e in obj.GetComponentsInChildren<Explosion>(true)) { e.gameObject.AddComponent<BalancedWeaponExplosion>(); if (shotProperties && shotProperties.Malicious) e.gameObject.AddComponent<BalancedMaliciousExplosion>(); }
            return obj;
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var c in instructions) {
                yield return c;
                // Only the Instantiate overloads that return GameObject are wrapped. The returned
                // object, followed by this, is passed to Spawned, which returns the same object so
                // the original code continues unchanged.
                if (c.opcode == OpCodes.Call && c.operand is MethodInfo m && m.DeclaringType == typeof(UnityEngine.Object) && m.Name == nameof(UnityEngine.Object.Instantiate) && m.ReturnType == typeof(GameObject)) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, WeaponPatchReflection.Method(typeof(WeaponSpawnBalancePatch), nameof(Spawned))); count++; }
            }
            if (count == 0) throw new InvalidOperationException("Weapon spawn layout changed");
        }
    }
    [HarmonyPatch(typeof(Grenade), "GrenadeBeam")]
    static class BoostedCoreBeamBalancePatch {
        /// <summary>
        /// Tagging the beam lets its explosions be marked in HitSomething. It also makes
        /// BlocksGrenade treat the beam as a boosted core.
        /// </summary>
        internal static RevolverBeam Spawned(RevolverBeam beam, Grenade grenade) { if (WeaponBalanceRules.Active && !grenade.enemy && !grenade.originEnemy) beam.gameObject.AddComponent<BalancedWeaponBeam>(); return beam; }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var c in instructions) { yield return c; if (c.operand is MethodInfo m && m.DeclaringType == typeof(UnityEngine.Object) && m.Name == nameof(UnityEngine.Object.Instantiate) && m.ReturnType == typeof(RevolverBeam)) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, WeaponPatchReflection.Method(typeof(BoostedCoreBeamBalancePatch), nameof(Spawned))); count++; } }
            if (count != 1) throw new InvalidOperationException("Boosted core beam spawn changed: " + count);
        }
    }
    [HarmonyPatch(typeof(Explosion), "Collide")]
    static class WeaponExplosionDamageBalancePatch {
        /// <summary>
        /// Sets the scope to true only for marked explosions and false for all others, so unmarked
        /// explosions never inherit an outer CoreOrRocket flag.
        /// </summary>
        static void Prefix(Explosion __instance, out bool __state) { __state = WeaponBalanceScope.CoreOrRocket; WeaponBalanceScope.CoreOrRocket = __instance.GetComponent<BalancedWeaponExplosion>(); }
        static void Finalizer(bool __state) => WeaponBalanceScope.CoreOrRocket = __state;
    }
    sealed class NailDamageState { internal bool Scope; internal float Damage; }
    [HarmonyPatch(typeof(Nail), "DamageEnemy")]
    static class NailgunProjectileDamageBalancePatch {
        internal static bool PlayerNail(bool enemy, bool chainsaw) => !enemy && !chainsaw;
        /// <summary>
        /// Saves the scope and the nail's damage. Player nails, meaning nails that are neither
        /// enemy nails nor chainsaw, turn the nailgun scope on.
        /// </summary>
        static void Prefix(Nail __instance, out NailDamageState __state) { __state = new NailDamageState { Scope = WeaponBalanceScope.Nailgun, Damage = __instance.damage }; WeaponBalanceScope.Nailgun = __state.Scope || PlayerNail(__instance.enemy, __instance.chainsaw); }
        /// <summary>
        /// Restoring damage undoes any change made to nail.damage during the hit. The null check on
        /// the instance covers a nail destroyed by the hit.
        /// </summary>
        static void Finalizer(Nail __instance, NailDamageState __state) { if (__state == null) return; WeaponBalanceScope.Nailgun = __state.Scope; if (__instance) __instance.damage = __state.Damage; }
    }
    [HarmonyPatch]
    static class OverheatSawLifetimeBalancePatch {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return WeaponPatchReflection.Method(typeof(Nail), "Start");
            yield return WeaponPatchReflection.Method(typeof(Nail), "MagnetRelease");
        }
        internal static void Schedule(MonoBehaviour target, string method, float time) {
            // Only the two removal timers on tagged saws are halved, so a 5 s lifetime becomes 2.5
            // s. Other Invoke calls keep their time.
            if (WeaponBalanceRules.Active && target.GetComponent<BalancedOverheatSaw>() && (method == "RemoveTime" || method == "MasterRemoveTime")) time *= 0.5f;
            target.Invoke(method, time);
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var c in instructions) {
                // An instance Invoke(string, float) leaves this, the name and the time on the
                // stack, which matches the static Schedule parameters. The opcode becomes Call
                // because the target is now static.
                if (c.operand is MethodInfo { Name: "Invoke" } m && m.DeclaringType == typeof(MonoBehaviour)) { c.opcode = OpCodes.Call; c.operand = WeaponPatchReflection.Method(typeof(OverheatSawLifetimeBalancePatch), nameof(Schedule)); count++; }
                yield return c;
            }
            if (count == 0) throw new InvalidOperationException("Saw lifetime schedule missing");
        }
    }

    [HarmonyPatch]
    static class ChainsawArmInteractionBalancePatch {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return WeaponPatchReflection.Method(typeof(Punch), "ActiveFrame");
            yield return WeaponPatchReflection.Method(typeof(Punch), "TryParryProjectile");
        }
        internal static bool FindChainsaw(Component target, out Chainsaw saw) {
            // Under active rules the lookup always fails, so punches never find a chainsaw.
            if (WeaponBalanceRules.Active) { saw = null; return false; }
            return target.TryGetComponent(out saw);
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var c in instructions) {
                // TryGetComponent<Chainsaw>(out saw) is swapped for FindChainsaw. The component
                // and the out address already on the stack become its two arguments.
                if (c.operand is MethodInfo { Name: "TryGetComponent", IsGenericMethod: true } m && m.GetGenericArguments()[0] == typeof(Chainsaw)) { c.opcode = OpCodes.Call; c.operand = WeaponPatchReflection.Method(typeof(ChainsawArmInteractionBalancePatch), nameof(FindChainsaw)); count++; }
                yield return c;
            }
            if (count != 1) throw new InvalidOperationException("Chainsaw arm lookup changed: " + count);
        }
    }

    [HarmonyPatch(typeof(RevolverBeam), "ExecuteHits")]
    static class MaliciousCoreInteractionBalancePatch {
        /// <summary>
        /// Returns null instead of the grenade when the beam is blocked, so ExecuteHits behaves as
        /// if no core was hit.
        /// </summary>
        internal static Grenade GetGrenade(Component target, RevolverBeam beam) => BlocksGrenade(beam) ? null : target.GetComponentInParent<Grenade>();
        /// <summary>
        /// Example: a plain revolver beam with active rules is blocked. The same beam marked as
        /// boosted is not blocked, and a malicious beam is blocked whatever its type.
        /// </summary>
        internal static bool BlocksGrenadeType(BeamType type, bool boostedCore, bool malicious) => WeaponBalanceRules.Active && (malicious || type == BeamType.Revolver && !boostedCore);
        /// <summary>
        /// A beam counts as boosted if it came from a grenade beam, is a rocket beam, or came from
        /// a weapon with ShotgunHammer.
        /// </summary>
        internal static bool BlocksGrenade(RevolverBeam beam) => BlocksGrenadeType(beam.beamType, beam.GetComponent<BalancedWeaponBeam>() || beam.isRocketBeam || beam.sourceWeapon && beam.sourceWeapon.GetComponent<ShotgunHammer>(), IsMalicious(beam));
        /// <summary>
        /// A beam is malicious if its rail-shot tag says so, or if its source railcannon is
        /// variation 2.
        /// </summary>
        internal static bool IsMalicious(RevolverBeam beam) => WeaponBalanceRules.Active && (beam.GetComponent<BalancedRailShot>() is BalancedRailShot shot && shot.Malicious || beam.sourceWeapon && beam.sourceWeapon.GetComponent<Railcannon>() is Railcannon cannon && cannon.variation == 2);
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var c in instructions) {
                if (c.operand is MethodInfo { Name: "GetComponentInParent", IsGenericMethod: true } m && m.GetGenericArguments()[0] == typeof(Grenade)) {
                    // The original GetComponentInParent call is dropped. Its target is already on
                    // the stack, so this and the helper call are pushed in its place, and the
                    // labels move onto the first new instruction.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(c);
                    yield return new CodeInstruction(OpCodes.Call, WeaponPatchReflection.Method(typeof(MaliciousCoreInteractionBalancePatch), nameof(GetGrenade))); count++;
                } else yield return c;
            }
            if (count != 1) throw new InvalidOperationException("Malicious grenade lookup changed: " + count);
        }
    }
    [HarmonyPatch(typeof(RevolverBeam), "HitSomething")]
    static class MaliciousCoreImpactBalancePatch {
        /// <summary>
        /// Skips HitSomething entirely when a blocked beam strikes anything under a Grenade.
        /// </summary>
        static bool Prefix(RevolverBeam __instance, PhysicsCastResult hit) => !MaliciousCoreInteractionBalancePatch.BlocksGrenade(__instance) || !hit.transform.GetComponentInParent<Grenade>();
    }
    [HarmonyPatch(typeof(Coin), "ExplosiveReflectCheck")]
    static class CoinCoreTargetBalancePatch {
        static bool Prefix(ULTRAKILL.Enemy.TargetDataRef data, GameObject ___altBeam, ref bool __result) {
            if (!WeaponBalanceRules.Active) return true;
            // An alt beam that is missing a RevolverBeam, or that is not blocked, keeps the
            // original check. Without an alt beam, the grenade test below always applies.
            if (___altBeam) { var beam = ___altBeam.GetComponent<RevolverBeam>(); if (!beam || !MaliciousCoreInteractionBalancePatch.BlocksGrenade(beam)) return true; }
            var target = data.target.GameObject;
            if (!target || !target.GetComponentInParent<Grenade>()) return true;
            // Reports the core as an invalid reflection target and skips the original.
            __result = false; return false;
        }
    }
    [HarmonyPatch(typeof(Explosion), "Collide")]
    static class MaliciousSplashCoreBalancePatch {
        static bool Prefix(Explosion __instance, Collider other) {
            if (!WeaponBalanceRules.Active || !other.GetComponentInParent<Grenade>()) return true;
            // Under active rules, collision with a grenade is skipped for malicious-tagged
            // explosions and for explosions whose source railcannon is variation 2.
            return !__instance.GetComponent<BalancedMaliciousExplosion>() && (!__instance.sourceWeapon || !(__instance.sourceWeapon.GetComponent<Railcannon>() is Railcannon cannon) || cannon.variation != 2);
        }
    }
    [HarmonyPatch(typeof(Cannonball), "Collide")]
    static class CannonballDamageBalancePatch {
        /// <summary>
        /// CoreOrRocket is true only for cannonballs fired from a rocket launcher.
        /// </summary>
        static void Prefix(Cannonball __instance, out bool __state) { __state = WeaponBalanceScope.CoreOrRocket; WeaponBalanceScope.CoreOrRocket = __instance.sourceWeapon && __instance.sourceWeapon.GetComponent<RocketLauncher>(); }
        static void Finalizer(bool __state) => WeaponBalanceScope.CoreOrRocket = __state;
    }
    [HarmonyPatch(typeof(Harpoon), "Punched")]
    static class ScrewdriverPunchBalancePatch {
        static void Prefix(Harpoon __instance, out bool __state) { __state = WeaponBalanceScope.CoreOrRocket; WeaponBalanceScope.CoreOrRocket = __instance.GetComponent<BalancedRailShot>(); }
        static void Finalizer(bool __state) => WeaponBalanceScope.CoreOrRocket = __state;
        /// <summary>
        /// Clearing the clock after a punch makes the next drilling phase wait a full new interval.
        /// </summary>
        static void Postfix(Harpoon __instance) { var clock = __instance.GetComponent<SlowDrillClock>(); if (clock) clock.NextTick = 0; }
    }
    [HarmonyPatch(typeof(RocketLauncher), "Shoot")]
    static class RocketFireRateBalancePatch { static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => WeaponBalanceRules.ScaleLoads(instructions, "rateOfFire", nameof(WeaponBalanceRules.Twice), 1); }
}
