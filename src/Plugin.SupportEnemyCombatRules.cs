/*
 * Lets enemies fight Idols and Deathcatchers while LifestealRules.AiCombatAllowed holds.
 * Projectile, explosion and melee contact prefixes all pass through BreakOnEnemyContact, which
 * kills a support enemy outright on a damaging hit from another enemy. A transpiler routes
 * EnemyScanner's ignoredByEnemies reads to IgnoredByEnemyScanner. UltraMiserySupportTarget
 * registers Enemy-less supports with the portal target tracker so scanners can see them. The
 * DeliverDamage prefix marks a breakable victim in a thread-static field for the span of that
 * call, and the HitterCanKillIdol postfix reads it. UltraMiserySupportPriority retargets attackers
 * onto the support enemy that sustains their blessed or puppeted target, and Streetcleaner flames
 * are made to hurt enemies.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using ULTRAKILL.Enemy;
using ULTRAKILL.Portal;

namespace UltraMisery
{
    internal static class SupportEnemyCombatRules
    {
        /// <summary>
        /// Set by the DeliverDamage prefix and restored by its finalizer, so a nested DeliverDamage
        /// sees its own victim and the outer value returns afterwards.
        /// </summary>
        [ThreadStatic] internal static EnemyIdentifier BreakableVictim;

        // Only copy the small portal target proxy onto support enemies that
        // have no Enemy component of their own.
        internal static void EnsureVisionTarget(EnemyIdentifier eid)
        {
            // The proxy is added at most once and never to dead enemies or to those with an Enemy
            // component.
            if (UltraMiseryState.IsActive && eid && !eid.dead &&
                !eid.GetComponent<Enemy>() && !eid.GetComponent<UltraMiserySupportTarget>())
                eid.gameObject.AddComponent<UltraMiserySupportTarget>();
        }

        // Only Idols and Deathcatchers count as support enemies.
        internal static bool IsSupport(EnemyIdentifier eid) => eid &&
            (eid.enemyType == EnemyType.Idol || eid.enemyType == EnemyType.Deathcatcher);

        // Any other enemy's damaging contact breaks an Idol or Deathcatcher
        // while AI combat is allowed.
        internal static bool BreakOnEnemyContact(
            Component attack, Collider collider, float damage)
        {
            // Zero or negative damage never breaks anything, even during AI combat.
            if (!LifestealRules.AiCombatAllowed || damage <= 0f) return false;
            var victim = FriendlyFireRules.GetEnemy(collider);
            var attacker = LifestealRules.Resolve(attack);
            // A support enemy is not broken by its own attacks, and an unresolved attacker leaves
            // native handling in place.
            if (!IsSupport(victim) || victim.dead || !attacker || attacker == victim)
                return false;
            // Idol is checked first. A support-typed enemy with neither component returns false,
            // so the native contact proceeds.
            if (victim.TryGetComponent<Idol>(out var idol)) idol.Death();
            else if (victim.TryGetComponent<Deathcatcher>(out var caught))
                caught.Death();
            else return false;
            return true;
        }

        /// <summary>
        /// Null counts as ignored. Without AI combat the native flag decides; with it, the native
        /// flag is disregarded and only dead or inactive enemies are ignored.
        /// </summary>
        internal static bool IgnoredByEnemyScanner(EnemyIdentifier eid)
        {
            if (!eid) return true;
            if (!LifestealRules.AiCombatAllowed) return eid.ignoredByEnemies;
            return eid.dead || !eid.gameObject.activeInHierarchy;
        }
    }

    // An active enemy projectile that touches a support enemy breaks it and
    // is consumed; every other contact keeps native behavior.
    [HarmonyPatch(typeof(Projectile), "Collided")]
    internal static class AiSupportProjectileContactPatch
    {
        /// <summary>
        /// Inactive projectiles and non-breaking contacts run natively. A break destroys the
        /// projectile and skips the native Collided.
        /// </summary>
        static bool Prefix(Projectile __instance, Collider other, bool ___active)
        {
            if (!___active || !SupportEnemyCombatRules.BreakOnEnemyContact(
                __instance, other, __instance.damage * __instance.enemyDamageMultiplier))
                return true;
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    // Explosion.Collide has the same layer guard even for an enemy-owned
    // explosion. Player and ordinary enemy explosions retain native behavior.
    [HarmonyPatch(typeof(Explosion), "Collide")]
    internal static class AiSupportExplosionContactPatch
    {
        /// <summary>
        /// The explosion object is not destroyed; only the native Collide for this collider is
        /// skipped when a break happens.
        /// </summary>
        static bool Prefix(Explosion __instance, Collider other) =>
            !SupportEnemyCombatRules.BreakOnEnemyContact(
                __instance, other, __instance.damage * __instance.enemyDamageMultiplier);
    }

    // Damaging melee swings break support enemies as well.
    [HarmonyPatch(typeof(SwingCheck2), "CheckCollision")]
    internal static class AiSupportMeleeContactPatch
    {
        static bool Prefix(SwingCheck2 __instance, Collider other)
        {
            if (!__instance.damaging) return true;
            // The enemy-specific damage is used when it is positive, otherwise the swing's general
            // damage.
            int native = __instance.enemyDamage > 0 ? __instance.enemyDamage : __instance.damage;
            return !SupportEnemyCombatRules.BreakOnEnemyContact(__instance, other, native);
        }
    }

    // Lightweight portal target registration for support enemies without an
    // Enemy component.
    internal sealed class UltraMiserySupportTarget : MonoBehaviour, ULTRAKILL.Enemy.ITarget
    {
        /// <summary>
        /// Identifier, collider and rigidbody are read once in Awake and reused by the target
        /// properties.
        /// </summary>
        private EnemyIdentifier eid;
        private Collider hitbox;
        private Rigidbody body;
        /// <summary>
        /// Non-null exactly while this object is registered with the target tracker.
        /// </summary>
        private System.Threading.CancellationTokenSource registration;
        private UnityEngine.Vector3 center;
        private UnityEngine.Quaternion cachedRotation = UnityEngine.Quaternion.identity;
        private int cachedId;

        void Awake()
        {
            cachedId = GetInstanceID();
            eid = GetComponent<EnemyIdentifier>();
            // The collider on this object wins, else the first child collider; its bounds centre
            // becomes both the body and head position.
            hitbox = GetComponent<Collider>() ?? GetComponentInChildren<Collider>();
            body = GetComponent<Rigidbody>();
            UpdateCachedTransformData();
        }

        void Update()
        {
            // When any condition fails the target is unregistered, and it registers again on a
            // later Update once they all hold. This way, turning AI combat off removes it from the
            // tracker.
            if (!eid || eid.dead || !LifestealRules.AiCombatAllowed ||
                SupportEnemyCombatRules.IgnoredByEnemyScanner(eid)) { Unregister(); return; }
            if (registration != null) return;
            // Do not cache PortalManagerV2 in Awake/OnEnable: its SceneHelper
            // singleton may exist only after setup/revelation has already run.
            if (!MonoSingleton<PortalManagerV2>.TryGetInstance(out var manager)) return;
            // The tracker receives this token. Unregister cancels and disposes it and clears the
            // field, so a later Update can register again.
            registration = new System.Threading.CancellationTokenSource();
            manager.TargetTracker.RegisterTarget(this, registration.Token);
        }

        private void Unregister()
        {
            if (registration == null) return;
            registration.Cancel();
            registration.Dispose();
            registration = null;
        }

        void OnDisable() => Unregister();

        void OnDestroy() => Unregister();

        public int Id => cachedId;
        public TargetType Type => TargetType.Enemy;
        public EnemyIdentifier EID => eid;
        /// <summary>
        /// The `this` test uses Unity's destroyed-object check, so these return null after
        /// destruction instead of touching a dead object.
        /// </summary>
        public UnityEngine.GameObject GameObject => this ? gameObject : null;
        public Rigidbody Rigidbody => body;
        public Transform Transform => this ? transform : null;
        /// <summary>
        /// Both positions are the cached centre, which changes only when UpdateCachedTransformData
        /// runs.
        /// </summary>
        public UnityEngine.Vector3 Position => center;
        public UnityEngine.Vector3 HeadPosition => center;

        public void UpdateCachedTransformData()
        {
            if (!this) return;
            center = hitbox ? hitbox.bounds.center : transform.position;
            cachedRotation = transform.rotation;
        }

        public void SetData(ref TargetData data)
        {
            // All four position fields get the collider centre; velocity comes from the rigidbody,
            // or is zero when there is none.
            data.position = data.realPosition = data.headPosition = data.realHeadPosition = center;
            data.rotation = cachedRotation;
            data.velocity = body ? body.velocity : UnityEngine.Vector3.zero;
        }
    }

    // EnemyScanner reads ignoredByEnemies; route that read through
    // IgnoredByEnemyScanner so support enemies become targetable while AI
    // combat is allowed.
    [HarmonyPatch]
    internal static class AiCanTargetSupportEnemiesPatch
    {
        /// <summary>
        /// Harmony applies the transpiler separately to each method, so each must contain exactly
        /// one matching read.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyScanner), "CanBeTargeted");
            yield return AccessTools.Method(typeof(EnemyScanner), "Update");
        }
        /// <summary>
        /// Swapping `ldfld ignoredByEnemies` for a static call that takes the EnemyIdentifier
        /// leaves the stack unchanged: one object reference is consumed and one bool pushed.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            var ignored = AccessTools.Field(typeof(EnemyIdentifier), "ignoredByEnemies");
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, ignored))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(SupportEnemyCombatRules), nameof(SupportEnemyCombatRules.IgnoredByEnemyScanner));
                    count++;
                }
                yield return instruction;
            }
            // Because this is an iterator, the count is checked only after all instructions are
            // yielded. Zero or several matches make the patch throw instead of applying partly.
            if (count != 1) throw new InvalidOperationException(
                "Support target scanner hook changed: " + count);
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    internal static class AiSupportDamageScopePatch
    {
        static bool Prefix(EnemyIdentifier __instance, float multiplier,
            UnityEngine.GameObject sourceWeapon, out EnemyIdentifier __state)
        {
            // The previous victim is kept in Harmony state so the finalizer can restore it for
            // nested damage calls.
            __state = SupportEnemyCombatRules.BreakableVictim;
            var attacker = LifestealRules.Attacker;
            // A victim is breakable only when it is a live support enemy, the multiplier is
            // positive, there is no source weapon, and a known attacker other than the victim is
            // set.
            SupportEnemyCombatRules.BreakableVictim =
                LifestealRules.AiCombatAllowed && SupportEnemyCombatRules.IsSupport(__instance) &&
                !__instance.dead && multiplier > 0f && !(sourceWeapon) &&
                attacker && attacker != __instance ? __instance : null;
            // A breakable Deathcatcher dies outright instead of taking damage.
            if (SupportEnemyCombatRules.BreakableVictim == __instance &&
                __instance.enemyType == EnemyType.Deathcatcher &&
                __instance.TryGetComponent<Deathcatcher>(out var caught))
            {
                // Returning false skips the native DeliverDamage; the finalizer still runs and
                // restores the previous victim.
                caught.Death(); return false;
            }
            return true;
        }

        /// <summary>
        /// A finalizer runs whether the original ran, was skipped or threw, so BreakableVictim
        /// never keeps a stale value.
        /// </summary>
        static void Finalizer(EnemyIdentifier __state)
            => SupportEnemyCombatRules.BreakableVictim = __state;
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "HitterCanKillIdol")]
    internal static class AiCanBreakSupportEnemiesPatch
    {
        static void Postfix(EnemyIdentifier __instance, ref bool __result)
        {
            // The result is forced to true only for the victim flagged by the enclosing
            // DeliverDamage call.
            if (SupportEnemyCombatRules.BreakableVictim == __instance &&
                LifestealRules.AiCombatAllowed) __result = true;
        }
    }

    // When an attacker's target is blessed or puppeted, retarget it onto the
    // nearest Idol or Deathcatcher sustaining that shell.
    internal sealed class UltraMiserySupportPriority : MonoBehaviour
    {
        /// <summary>
        /// The scan below runs at most every 0.25 seconds; the chosen support enemy is remembered
        /// between calls.
        /// </summary>
        private float nextCheck;
        private EnemyIdentifier priority;
        /// <summary>
        /// The Deathcatcher's private caught-enemy list is read through reflection.
        /// </summary>
        private static readonly FieldInfo Puppets =
            AccessTools.Field(typeof(Deathcatcher), "deadCaughtEnemies");
        private static bool Alive(EnemyIdentifier enemy) =>
            enemy && !enemy.dead && enemy.gameObject.activeInHierarchy;
        internal void Apply(EnemyIdentifier attacker)
        {
            // The priority is cleared when AI combat is off, enemies are blinded, or the attacker
            // is dead or has a support role itself.
            if (!LifestealRules.AiCombatAllowed || ULTRAKILL.Cheats.BlindEnemies.Blind ||
                attacker.dead || AiCombatRules.SupportRole(attacker))
            {
                priority = null; return;
            }
            // An avoided priority is dropped on every call, not only at scan time.
            if (priority && AiTargetRecoveryRules.Avoided(attacker, priority)) priority = null;
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.25f;
                // A live priority is checked again as the shell; otherwise the attacker's current
                // enemy target is checked.
                var current = Alive(priority) ? priority : attacker.target?.enemyIdentifier;
                if (!Alive(priority)) priority = null;
                if (Alive(current) && (current.blessed || current.puppet) &&
                    MonoSingleton<EnemyTracker>.Instance)
                {
                    EnemyIdentifier nearestSupport = null; float distance = float.PositiveInfinity;
                    foreach (var enemy in MonoSingleton<EnemyTracker>.Instance.GetCurrentEnemies())
                    {
                        if (!Alive(enemy) || enemy == attacker || enemy == current ||
                            AiTargetRecoveryRules.Avoided(attacker, enemy)) continue;
                        bool compatible = false;
                        // An Idol matches when it targets the shell. An active Deathcatcher
                        // matches when one of its puppets is the shell or an ancestor of it.
                        if (current.blessed && enemy.TryGetComponent<Idol>(out var idol))
                            compatible = idol.target == current;
                        if (!compatible && current.puppet &&
                            enemy.TryGetComponent<Deathcatcher>(out var caught) && caught.active &&
                            Puppets.GetValue(caught) is List<CaughtEnemy> livePuppets)
                        {
                            foreach (var puppet in livePuppets)
                                if (puppet.puppet && (current.transform == puppet.puppet.transform ||
                                    current.transform.IsChildOf(puppet.puppet.transform)))
                                { compatible = true; break; }
                        }
                        // Squared distances are compared, which orders candidates the same as real
                        // distances.
                        float candidateDistance =
                            (enemy.transform.position - attacker.transform.position).sqrMagnitude;
                        // Keep the nearest compatible support enemy.
                        if (compatible && candidateDistance < distance)
                        { nearestSupport = enemy; distance = candidateDistance; }
                    }
                    // When no compatible support is found, the previous priority is kept if it is
                    // still alive.
                    if (nearestSupport) priority = nearestSupport;
                }
            }
            // Every call, not only scan calls, puts the attacker back on its priority, adding the
            // vision proxy first so the target can be tracked.
            if (Alive(priority) && attacker.target?.enemyIdentifier != priority)
            {
                SupportEnemyCombatRules.EnsureVisionTarget(priority);
                attacker.target = new EnemyTarget(priority.transform);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "UpdateTarget")]
    internal static class SupportPriorityTargetPatch
    {
        static void Postfix(EnemyIdentifier __instance)
        {
            if (!UltraMiseryState.IsActive || __instance.dead || AiCombatRules.SupportRole(__instance))
                return;
            var priority = __instance.GetComponent<UltraMiserySupportPriority>();
            // The component is created only during AI combat. An existing one still runs Apply so
            // that it can clear its priority.
            if (!priority && !LifestealRules.AiCombatAllowed) return;
            (priority ?? __instance.gameObject.AddComponent<UltraMiserySupportPriority>()).Apply(__instance);
        }
    }

    // Streetcleaner flames hurt other enemies while AI combat is allowed,
    // paced by FireZone's own hurt cooldown collection.
    [HarmonyPatch(typeof(FireZone), "OnTriggerStay")]
    internal static class StreetcleanerAiFirePatch
    {
        static bool Prefix(FireZone __instance, Collider other)
        {
            // Only Streetcleaner flames change during AI combat, and non-enemy colliders keep the
            // native path.
            if (!LifestealRules.AiCombatAllowed || __instance.source != FlameSource.Streetcleaner)
                return true;
            var victim = FriendlyFireRules.GetEnemy(other);
            if (!victim) return true;
            var caster = __instance.GetComponentInParent<Streetcleaner>();
            // Returning false here stops native handling of this enemy contact when the caster is
            // missing, dead, not damaging, the victim itself, or the victim is dead.
            if (!caster || !caster.damaging || !caster.eid || caster.eid.dead ||
                caster.eid == victim || victim.dead) return false;
            // The cooldown collection is created lazily, and a hit inside the cooldown does
            // nothing.
            __instance.HurtCooldownCollection ??= new HurtCooldownCollection();
            if (!__instance.HurtCooldownCollection.TryHurtCheckEnemy(victim, true)) return false;
            // Attribute the flame to the Streetcleaner while it breaks a support
            // enemy or deals fire damage.
            var previous = LifestealRules.Attacker;
            LifestealRules.Attacker = caster.eid;
            try
            {
                // The flat 1 only meets the positive-damage rule. When no break happens, fire
                // damage is dealt using the caster's damage modifier.
                if (!SupportEnemyCombatRules.BreakOnEnemyContact(__instance, other, 1f))
                {
                    victim.hitter = "fire";
                    victim.DeliverDamage(other.gameObject, Vector3.zero,
                        other.ClosestPoint(__instance.transform.position),
                        caster.eid.totalDamageModifier, false, 0f, null, false, false);
                }
            }
            finally { LifestealRules.Attacker = previous; }
            // The native OnTriggerStay is always skipped for enemy victims under AI combat.
            return false;
        }
    }
}
