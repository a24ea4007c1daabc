using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UltraMisery;
using ULTRAKILL.Cheats;

namespace UltraMisery
{
    internal static class AiTargetRecoveryRules
    {
        private sealed class Watch
        {
            internal EnemyIdentifier Target;
            internal EnemyIdentifier Replacement;
            internal float LastDamage;
            internal float NextCheck;
            internal float HoldUntil;
            /// <summary>
            /// -1 means the path has not been seen failing; any value of zero or more is the time
            /// the failure began.
            /// </summary>
            internal float FailedSince = -1f;
            /// <summary>
            /// Maps a former target to the time until which it is skipped as a candidate; expired
            /// or dead entries are pruned only when a new target is picked.
            /// </summary>
            internal readonly Dictionary<EnemyIdentifier, float> Avoid = new Dictionary<EnemyIdentifier, float>();
        }

        /// <summary>
        /// Keyed weakly by enemy, so a watch goes away with its owner and needs no clean-up on
        /// death or scene unload.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EnemyIdentifier, Watch> Watches =
            new System.Runtime.CompilerServices.ConditionalWeakTable<EnemyIdentifier, Watch>();

        internal static bool TimedOut(float now, float lastDamage, float failedSince)
        {
            // Stalled after 12 s with no damage to the current target, or after 6 s of an
            // unreachable path with no damage for 6 s as well. Example: lastDamage 10, failedSince
            // 11, now 17 gives 6 s of failed pathing and 7 s since damage, so it times out;
            // at now 16 it does not, because the path has failed for only 5 s.
            return now - lastDamage >= 12f || (failedSince >= 0f && now - failedSince >= 6f && now - lastDamage >= 6f);
        }

        private static bool Alive(EnemyIdentifier e)
        {
            return e && !e.dead && e.gameObject.activeInHierarchy;
        }

        internal static bool Avoided(EnemyIdentifier owner, EnemyIdentifier candidate)
        {
            Watch watch; float until;
            return Watches.TryGetValue(owner, out watch)
                && candidate
                && watch.Avoid.TryGetValue(candidate, out until)
                && Time.time < until;
        }

        internal static void Damage(EnemyIdentifier owner, EnemyIdentifier victim, float amount)
        {
            Watch watch;
            if (amount <= 0f || !owner || !victim || !Watches.TryGetValue(owner, out watch) || watch.Target != victim)
                return;
            watch.LastDamage = Time.time;
            watch.FailedSince = -1f;
        }

        internal static void Apply(EnemyIdentifier owner)
        {
            // Dropping the watch when the mode is off, the enemies are blind, the owner is dead or
            // it has a support role makes a later re-entry start with fresh timers.
            if (!LifestealRules.AiCombatAllowed || BlindEnemies.Blind || owner.dead || AiCombatRules.SupportRole(owner)) { Watches.Remove(owner); return; }
            var watch = Watches.GetOrCreateValue(owner); float now = Time.time;
            // While the hold lasts, if the game has switched the owner back to a target it is
            // avoiding, it is forced onto the replacement again; without this the base targeting
            // would undo the switch every frame.
            if (Alive(watch.Replacement) && now < watch.HoldUntil && Avoided(owner, owner.target?.enemyIdentifier)) owner.target = new EnemyTarget(watch.Replacement.transform);
            EnemyIdentifier target = owner.target?.enemyIdentifier;
            if (!Alive(target)) { watch.Target = null; return; }
            // A new target restarts the stall clock, so time spent on an earlier target never
            // counts against this one.
            if (watch.Target != target) { watch.Target = target; watch.LastDamage = now; watch.FailedSince = -1f; }
            // The costly path and tracker checks run at most twice a second. The early return
            // skips them but still lets the target bookkeeping above run every frame.
            if (now < watch.NextCheck) return; watch.NextCheck = now + .5f;
            var agent = owner.GetComponent<NavMeshAgent>();
            // A stationary or unpathed agent, or one still computing, stopped or on a link, is not
            // treated as failing; only an incomplete or invalid path starts the failure clock, and
            // the clock keeps its first time while the failure lasts.
            if (owner.stationary || !agent || !agent.enabled || !agent.isOnNavMesh || agent.isOnOffMeshLink || agent.isStopped || agent.pathPending || agent.pathStatus == NavMeshPathStatus.PathComplete) watch.FailedSince = -1f;
            else if (watch.FailedSince < 0f) watch.FailedSince = now;
            if (!TimedOut(now, watch.LastDamage, watch.FailedSince))
                return;

            var tracker = MonoSingleton<EnemyTracker>.Instance;
            if (!tracker)
                return;
            EnemyIdentifier best = null; float bestDistance = float.PositiveInfinity;
            foreach (var enemy in tracker.GetCurrentEnemies())
            {
                // Candidates must be alive and must not be the owner, the stalled target, an enemy
                // ignored by others, or one still being avoided.
                if (!Alive(enemy) || enemy == owner || enemy == target || enemy.ignoredByEnemies || Avoided(owner, enemy)) continue;
                var distance = (enemy.transform.position - owner.transform.position).sqrMagnitude;
                // Distance is compared before the validity check, so the EnemyTarget allocation
                // only happens for enemies that are closer than the best so far.
                if (distance >= bestDistance || !new EnemyTarget(enemy.transform).isValid) continue;
                best = enemy; bestDistance = distance;
            }
            if (!best)
            {
                // With nobody to switch to, the search backs off to every 2 s instead of scanning
                // the whole tracker every half second.
                watch.NextCheck = now + 2f;
                return;
            }
            var expired = new List<EnemyIdentifier>();
            // Expired keys are collected first because removing them from the dictionary while
            // enumerating it would throw.
            foreach (var entry in watch.Avoid) if (!Alive(entry.Key) || entry.Value <= now) expired.Add(entry.Key);
            foreach (var enemy in expired) watch.Avoid.Remove(enemy);
            // The stalled target is banned for 20 s, the same span as the hold on the replacement,
            // so the owner does not flip straight back to it.
            watch.Avoid[target] = now + 20f;
            watch.Replacement = best; watch.HoldUntil = now + 20f;
            // Resetting LastDamage gives the new target a full timeout window before it can be
            // dropped as well.
            watch.Target = best; watch.LastDamage = now; watch.FailedSince = -1f;
            SupportEnemyCombatRules.EnsureVisionTarget(best);
            owner.target = new EnemyTarget(best.transform);
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.Update))]
    internal static class AiTargetRecoveryUpdatePatch
    {
        private static void Postfix(EnemyIdentifier __instance)
        {
            AiTargetRecoveryRules.Apply(__instance);
        }
    }

    internal static class AllEnemiesEnrageBridge
    {
        private const string PluginTypeName = "AllEnemiesEnragable.AllEnemiesEnragablePlugin";
        private static bool resolved;
        private static FieldInfo forceEnrageField;
        private static MethodInfo enrageEnemyMethod;

        /// <summary>
        /// Returns false and outputs false when the optional plugin or its field is absent, so
        /// callers can tell "unavailable" apart from "off".
        /// </summary>
        internal static bool TryGetForceEnrage(out bool value)
        {
            Resolve();
            if (forceEnrageField == null)
            {
                value = false;
                return false;
            }
            // The field is assumed to be a static bool; the cast throws if the other plugin
            // declares it differently.
            value = (bool)forceEnrageField.GetValue(null);
            return true;
        }

        internal static bool TrySetForceEnrage(bool value)
        {
            Resolve();
            if (forceEnrageField == null)
                return false;
            forceEnrageField.SetValue(null, value);
            return true;
        }

        internal static bool TryEnrageEnemy(EnemyIdentifier enemy)
        {
            Resolve();
            if (enrageEnemyMethod == null || !enemy || enemy.dead)
                return false;
            try
            {
                // Exceptions thrown inside the other plugin are caught and logged so a failed
                // enrage never reaches the caller.
                enrageEnemyMethod.Invoke(null, new object[] { enemy });
                return true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("All-enemy enrage failed for " + enemy.enemyType + ": " + error.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Resolution is attempted only once per session, even when it fails, so the warning is
        /// logged once and lookups are not repeated every call.
        /// </summary>
        private static void Resolve()
        {
            if (resolved)
                return;
            resolved = true;
            Type type = AccessTools.TypeByName(PluginTypeName);
            if (type == null)
            {
                Plugin.Log.LogWarning("AllEnemiesEnragable was not found; only enemies with native enrage support can be enraged.");
                return;
            }
            forceEnrageField = AccessTools.Field(type, "ForceEnrage");
            enrageEnemyMethod = AccessTools.Method(type, "EnrageEnemy", new Type[] { typeof(EnemyIdentifier) });
            if (forceEnrageField == null || enrageEnemyMethod == null)
            {
                Plugin.Log.LogWarning("AllEnemiesEnragable was found, but its force-enrage API was not compatible.");
                return;
            }
            Plugin.Log.LogInfo("Connected to AllEnemiesEnragable force-enrage API.");
        }
    }

    internal static class AngryCompatibility
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const string Name = "ULTRAMISERY";
        private static Type manager, difficulty, config;
        private static object entry;
        private static FieldInfo ukmdIndex;
        internal static void Install(Harmony harmony)
        {
            BepInEx.PluginInfo info;
            // Integration is skipped unless the level loader is installed; any reflection mismatch
            // inside is logged rather than thrown.
            if (!Chainloader.PluginInfos.TryGetValue("com.eternalUnion.angryLevelLoader", out info)) return;
            try
            {
                var assembly = info.Instance.GetType().Assembly;
                manager = assembly.GetType("AngryLevelLoader.Managers.AngryDifficultyManager", true);
                difficulty = assembly.GetType("AngryLevelLoader.Managers.AngryDifficulty", true);
                config = assembly.GetType("AngryLevelLoader.Managers.ConfigManager", true);
                harmony.Patch(manager.GetMethod("Init", All), postfix:Hook("Register"));
                harmony.Patch(difficulty.GetMethod("SetDifficulty", All), postfix:Hook("Apply"));
                harmony.Patch(difficulty.GetMethod("UnsetDifficulty", All), postfix:Hook("Unset"));
                harmony.Patch(manager.GetMethod("SetDifficultyFromPrefs", All), prefix:Hook("FromPrefs"));
                GuardUkmdRegistration(harmony);
                // If the loader's Init has already run before this patch was applied, the postfix
                // will never fire, so registration is done here directly.
                if ((bool)manager.GetField("_inited", All).GetValue(null)) Register();
                // Deferred by one frame so the loader's config field exists before the dropdown
                // values are added to it.
                Plugin.Instance.StartCoroutine(RefreshField());
            }
            catch (Exception exception) { Plugin.Log.LogError("Angry integration failed: " + exception); }
        }
        private static HarmonyMethod Hook(string method) { return new HarmonyMethod(typeof(AngryCompatibility).GetMethod(method, All)); }
        private static void GuardUkmdRegistration(Harmony harmony)
        {
            BepInEx.PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("com.whyis2plus2.UKMDUnlocker", out info)) return;
            var fix = info.Instance.GetType().Assembly.GetType("UKMDUnlocker.Compat.AngryFix");
            var target = fix?.GetNestedType("Patches", BindingFlags.NonPublic)?.GetMethod("AddUKMDToDifficultyList", All);
            ukmdIndex = fix?.GetField("ukmdIdx", All);
            if (target == null || ukmdIndex == null) { Plugin.Log.LogWarning("UKMD Unlocker registration guard unavailable for this version."); return; }
            harmony.Patch(target, prefix:Hook("KeepSingleUkmd"));
        }
        /// <summary>
        /// Returns the index of the first entry whose name field equals name, or -1 when none does.
        /// </summary>
        internal static int FindNamedEntry(System.Collections.IList list, FieldInfo nameField, string name)
        {
            for (int i = 0; i < list.Count; i++) if ((string)nameField.GetValue(list[i]) == name) return i;
            return -1;
        }
        /// <summary>
        /// Returning false skips the other mod's registration when a UKMD entry already exists, and
        /// points its stored index at that entry so the list gets no duplicate.
        /// </summary>
        private static bool KeepSingleUkmd()
        {
            var list = (System.Collections.IList)manager.GetField("difficulties", All).GetValue(null);
            int existing = FindNamedEntry(list, difficulty.GetField("name", All), "UKMD");
            if (existing < 0) return true;
            ukmdIndex.SetValue(null, existing); return false;
        }
        /// <summary>
        /// Idempotent: an existing entry of the same name is reused, so calling this from both
        /// Install and the Init postfix adds only one entry.
        /// </summary>
        private static void Register()
        {
            var list = (System.Collections.IList)manager.GetField("difficulties", All).GetValue(null);
            int existing = FindNamedEntry(list, difficulty.GetField("name", All), Name);
            if (existing >= 0) { entry = list[existing]; return; }
            // The 5 passed to the loader's difficulty constructor makes this entry use the UKMD
            // base, as the log line states.
            entry = Activator.CreateInstance(difficulty, Name, 5); list.Add(entry); Plugin.Log.LogInfo("Registered ULTRAMISERY in Angry Level Loader difficulty list (UKMD base).");
        }
        private static System.Collections.IEnumerator RefreshField()
        {
            yield return null;
            var field = config.GetField("difficultyField", All).GetValue(null);
            if (field == null) yield break;
            var internalField = field.GetType().GetField("internalDifficultyField", All).GetValue(field);
            var values = (IList)internalField.GetType().GetField("values", All).GetValue(internalField);
            if (!values.Contains(Name)) internalField.GetType().GetMethod("AddValue", All).Invoke(internalField, new object[] { Name });
            var ui = field.GetType().GetField("currentUi", All).GetValue(field);
            // Unity's overloaded truth test skips a destroyed UI object as well as a null one.
            if (ui is UnityEngine.Object unityObject && unityObject)
            {
                var dropdown = ui.GetType().GetField("difficultyList", All).GetValue(ui) as Dropdown;
                if (dropdown && !dropdown.options.Exists(o => o.text == Name)) dropdown.AddOptions(new List<string> { Name });
            }
        }
        /// <summary>
        /// Any other difficulty being set clears the selection, because the comparison is false for
        /// every entry but this one.
        /// </summary>
        private static void Apply(object __instance) { UltraMiseryState.SetSelected(ReferenceEquals(__instance, entry)); }
        private static void Unset(object __instance) { if (ReferenceEquals(__instance, entry)) UltraMiseryState.SetSelected(false); }
        /// <summary>
        /// While the mode is active, the loader's read from preferences is replaced by forcing this
        /// entry, so the saved difficulty cannot override it.
        /// </summary>
        private static bool FromPrefs()
        {
            if (!UltraMiseryState.IsActive || entry == null) return true;
            manager.GetMethod("ForceSetDifficulty", All).Invoke(null, new object[] { entry }); return false;
        }
    }

    internal static class AttackRecoveryRules
    {
        internal sealed class Timer
        {
            internal float Age;
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Component, Timer> Timers =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Component, Timer>();

        internal static void Reset(Component component)
        {
            Timers.Remove(component);
        }

        /// <summary>
        /// Age counts only while the animator is playing and scales with its speed, so a paused or
        /// slowed attack gets proportionally more real time. Example: at speed 0.5 the 8 s limit
        /// takes 16 s. An idle, inactive or mode-off component has its timer cleared.
        /// </summary>
        internal static bool Expired(Component component, bool busy, Animator animator)
        {
            if (!UltraMiseryState.IsActive || !busy || !component || !component.gameObject.activeInHierarchy)
            {
                Reset(component);
                return false;
            }
            var timer = Timers.GetOrCreateValue(component);
            if (animator && animator.enabled && animator.speed > 0f)
                timer.Age += Time.deltaTime * animator.speed;
            if (timer.Age < 8f)
                return false;
            Reset(component);
            return true;
        }

        internal static void StopAudioIfPresent(AudioSource source)
        {
            if (source || !UltraMiseryState.IsActive)
                source.Stop();
        }
    }

    [HarmonyPatch]
    internal static class FreshAirborneAttackAnimationPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZombieProjectiles), nameof(ZombieProjectiles.Swing));
            yield return AccessTools.Method(typeof(ZombieMelee), nameof(ZombieMelee.Swing));
            yield return AccessTools.Method(typeof(Turret), nameof(Turret.StartWindup));
        }

        /// <summary>
        /// The timer is reset whenever a new attack starts, so each swing or windup gets its own 8
        /// s budget.
        /// </summary>
        private static void Prefix(EnemyScript __instance, Animator ___anim)
        {
            if (!EnemyAwarenessRules.CanAttack(__instance))
                return;
            AttackRecoveryRules.Reset(__instance);
            var enemy = __instance.GetComponent<Enemy>();
            if (!enemy || enemy.grounded || !___anim)
                return;
            // Clearing the falling state lets an attack started in the air play its animation
            // instead of being overridden by the fall.
            ___anim.ResetTrigger("StartFalling");
            ___anim.SetBool("Falling", false);
        }
    }

    [HarmonyPatch(typeof(ZombieProjectiles), "Update")]
    internal static class ProjectileHuskAttackRecoveryPatch
    {
        private static void Postfix(ZombieProjectiles __instance, EnemyIdentifier ___eid, Animator ___anim)
        {
            if (!___eid || ___eid.dead)
            {
                AttackRecoveryRules.Reset(__instance);
                return;
            }
            if (!AttackRecoveryRules.Expired(__instance, __instance.swinging, ___anim))
                return;
            // The attack is ended in this order: the damage window closes first, then the attack
            // is cancelled, then the swing is closed.
            __instance.DamageEnd();
            __instance.CancelAttack();
            __instance.SwingEnd();
        }
    }

    [HarmonyPatch(typeof(ZombieMelee), "Update")]
    internal static class MeleeHuskAttackRecoveryPatch
    {
        private static void Postfix(ZombieMelee __instance, EnemyIdentifier ___eid, Animator ___anim, bool ___inAction)
        {
            if (!___eid || ___eid.dead)
            {
                AttackRecoveryRules.Reset(__instance);
                return;
            }
            if (!AttackRecoveryRules.Expired(__instance, ___inAction || __instance.damaging, ___anim))
                return;
            __instance.DamageEnd();
            __instance.CancelAttack();
            __instance.SwingEnd();
        }
    }

    [HarmonyPatch(typeof(MaliciousFace), "Update")]
    internal static class MaliciousFaceMissingChargeAudioPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var stop = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Stop), Type.EmptyTypes);
            int count = 0;
            foreach (var instruction in instructions)
            {
                // The one AudioSource.Stop call is redirected to the static helper; since it takes
                // the source as its argument, the stack stays the same and only the opcode changes
                // from callvirt to call.
                if (instruction.Calls(stop))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(AttackRecoveryRules), nameof(AttackRecoveryRules.StopAudioIfPresent));
                    count++;
                }
                yield return instruction;
            }
            // Exactly one replacement is expected; any other count means the game method has
            // changed, so patching fails loudly instead of hooking the wrong call.
            if (count != 1)
                throw new InvalidOperationException("Malicious Face charge-audio hook changed: " + count);
        }
    }

    [HarmonyPatch(typeof(SwordsMachine), "HeatSwordThrow")]
    internal static class SwordsmachineLostThrowTargetPatch
    {
        /// <summary>
        /// The throw is allowed if the current target is valid, or if a refresh finds a valid one;
        /// otherwise the sword is cooled and the action cancelled so the enemy does not throw at
        /// nothing.
        /// </summary>
        private static bool Prefix(SwordsMachine __instance, EnemyIdentifier ___eid, Animator ___anim)
        {
            if (!UltraMiseryState.IsActive || !___eid || ___eid.dead)
                return true;
            if (___eid.target != null && ___eid.target.isValid)
                return true;

            ___eid.UpdateTarget();
            if (___eid.target != null && ___eid.target.isValid)
                return true;

            __instance.DamageStop();
            __instance.CoolSword();
            __instance.StopAction();
            if (___anim)
                ___anim.SetTrigger("AnimationCancel");
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.PuppetSpawn))]
    internal static class BloodTreePuppetSpawnPatch
    {
        /// <summary>
        /// A sandified enemy is desandified before it becomes a puppet.
        /// </summary>
        private static void Prefix(EnemyIdentifier __instance)
        {
            if (!UltraMiseryState.IsActive || !__instance || !__instance.sandified)
                return;
            __instance.Desandify(false);
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.Sandify))]
    internal static class BloodTreePuppetSandifyPatch
    {
        /// <summary>
        /// While the mode is active, puppets cannot become sandified; if one already is, it is
        /// reverted instead.
        /// </summary>
        private static bool Prefix(EnemyIdentifier __instance)
        {
            if (!UltraMiseryState.IsActive || !__instance || !__instance.puppet)
                return true;
            if (__instance.sandified)
                __instance.Desandify(false);
            return false;
        }
    }

    internal sealed class UltraMiseryMassCannon : MonoBehaviour
    {
    }

    internal static class BossAiAreaDamageRules
    {
        private sealed class Contacts
        {
            internal readonly HashSet<int> Victims = new HashSet<int>();
        }

        /// <summary>
        /// Records each victim once per shockwave, so one slam damages an enemy only once however
        /// many colliders it touches.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PhysicalShockwave, Contacts> Hits = new System.Runtime.CompilerServices.ConditionalWeakTable<PhysicalShockwave, Contacts>();

        internal static bool SlamAllowed(bool aiCombat, EnemyType source)
        {
            return aiCombat && source == EnemyType.Cerberus;
        }

        internal static void DamageSlam(PhysicalShockwave wave, Collider col, EnemyIdentifier victim)
        {
            if (!SlamAllowed(LifestealRules.AiCombatAllowed, wave.enemyType) || !wave.enemy || !victim || victim.dead) return;
            EnemyIdentifier source = LifestealRules.Resolve(wave);
            if (!source || source == victim || source.enemyType != EnemyType.Cerberus || wave.damage <= 0) return;
            // Instance IDs are stored, not references, so dead victims keep no strong entry in the
            // set.
            if (!Hits.GetOrCreateValue(wave).Victims.Add(victim.GetInstanceID())) return;
            // The previous attacker is saved and restored in finally so nested or throwing damage
            // calls leave the attribution unchanged.
            EnemyIdentifier previous = LifestealRules.Attacker;
            try
            {
                LifestealRules.Attacker = source;
                victim.hitter = "enemy";
                // Slam damage is divided by 10 when applied to enemies.
                victim.DeliverDamage(col.gameObject, Vector3.zero, col.bounds.center, wave.damage / 10f, false);
            }
            finally { LifestealRules.Attacker = previous; }
        }
    }

    [HarmonyPatch(typeof(Explosion), "Collide")]
    internal static class MassCannonAiExplosionPatch
    {
        /// <summary>
        /// A mass-cannon explosion is briefly turned into a friendly-fire, hit-all blast with
        /// HideousMass no longer ignored, and it never hits its own source. The original fields go
        /// into __state for the finalizer.
        /// </summary>
        private static bool Prefix(Explosion __instance, Collider other, out State __state)
        {
            __state = new State();
            if (!LifestealRules.AiCombatAllowed || !__instance.GetComponentInParent<UltraMiseryMassCannon>())
                return true;
            var victim = FriendlyFireRules.GetEnemy(other);
            if (!victim)
                return true;
            var source = LifestealRules.Resolve(__instance);
            if (source && victim == source)
                return false;
            __state = new State
            {
                Changed = true,
                Enemy = __instance.enemy,
                FriendlyFire = __instance.friendlyFire,
                CanHit = __instance.canHit,
                Ignore = __instance.toIgnore
            };
            __instance.enemy = false;
            __instance.friendlyFire = true;
            __instance.canHit = AffectedSubjects.All;
            // The ignore list is copied before editing so the shared list held by the explosion is
            // not changed.
            __instance.toIgnore = __instance.toIgnore == null ? new List<EnemyType>() : new List<EnemyType>(__instance.toIgnore);
            __instance.toIgnore.RemoveAll(type => type == EnemyType.HideousMass);
            return true;
        }

        /// <summary>
        /// A finalizer runs even if Collide throws, so the explosion's fields are always restored
        /// after each collision.
        /// </summary>
        private static void Finalizer(Explosion __instance, State __state)
        {
            if (!__state.Changed || !__instance)
                return;
            __instance.enemy = __state.Enemy;
            __instance.friendlyFire = __state.FriendlyFire;
            __instance.canHit = __state.CanHit;
            __instance.toIgnore = __state.Ignore;
        }

        internal struct State
        {
            internal bool Changed;
            internal bool Enemy;
            internal bool FriendlyFire;
            internal AffectedSubjects CanHit;
            internal List<EnemyType> Ignore;
        }
    }

    internal static class BoundaryRules
    {
        private static int sceneHandle = -1;
        private static bool crossed;

        internal static bool InvalidRun
        {
            // The flag counts only for the scene it was recorded in; a scene change hides it until
            // the next crossing resets it.
            get { return sceneHandle == SceneManager.GetActiveScene().handle && crossed; }
        }

        internal static void Reset()
        {
            sceneHandle = SceneManager.GetActiveScene().handle;
            crossed = false;
        }

        internal static bool ShouldRecord(bool active, bool custom, bool sandbox, bool cheats, bool alive, bool playerVolume)
        {
            return active && !custom && !sandbox && !cheats && alive && playerVolume;
        }

        [HarmonyPatch(typeof(OutOfBounds), "OnTriggerEnter")]
        private static class AuthoredBoundaryPatch
        {
            private static void Prefix(OutOfBounds __instance, Collider other)
            {
                var movement = NewMovement.Instance;
                var cheats = CheatsController.Instance;
                if (!other || !other.CompareTag("Player") || !BoundaryRules.ShouldRecord(
                    UltraMiseryState.IsActive,
                    SceneHelper.IsPlayingCustom,
                    SandboxNavmesh.Instance,
                    cheats && cheats.cheatsEnabled,
                    movement && movement.hp > 0 && !movement.levelOver,
                    __instance.targets != AffectedSubjects.EnemiesOnly))
                    return;
                // The first crossing in a new scene resets the flag, and only the first crossing
                // per scene is logged.
                if (sceneHandle != SceneManager.GetActiveScene().handle) Reset();
                if (crossed) return;
                crossed = true;
                Plugin.Log.LogWarning("UltraMisery: player entered authored OutOfBounds volume without cheats; this run cannot receive P rank. Volume: " + __instance.name);
            }
        }
    }

    internal static class ChandelierRules
    {
        internal static bool IsChandelierLabel(string value)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf("chandelier", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool Matches(UnityEngine.Component hazard)
        {
            if (!UltraMiseryState.IsActive || !hazard)
                return false;
            var deathZone = hazard as DeathZone;
            if (deathZone != null && IsChandelierLabel(deathZone.deathType))
                return true;
            Transform transform = hazard.transform;
            // The hazard and up to three of its parents are checked by name, four levels in all.
            for (int depth = 0; transform && depth < 4; depth++, transform = transform.parent)
                if (IsChandelierLabel(transform.name))
                    return true;
            return false;
        }
    }

    [HarmonyPatch(typeof(DeathZone), nameof(DeathZone.GotHit))]
    internal static class ChandelierEnemyDeathImmunityPatch
    {
        private static bool Prefix(DeathZone __instance, Collider other)
        {
            // Non-enemy colliders keep the original behaviour; enemies are spared only by
            // chandelier zones.
            return !FriendlyFireRules.GetEnemy(other) || !ChandelierRules.Matches(__instance);
        }
    }

    [HarmonyPatch(typeof(HurtZone), "DamageEnemy")]
    internal static class ChandelierEnemyDamageImmunityPatch
    {
        private static bool Prefix(HurtZone __instance, ref bool __result)
        {
            if (!ChandelierRules.Matches(__instance))
                return true;
            // Reports the hurt zone's damage as handled, so the original method is skipped without
            // the caller acting as if it failed.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Explosion), "Collide")]
    internal static class ChandelierEnemyExplosionImmunityPatch
    {
        private static bool Prefix(Explosion __instance, Collider other)
        {
            return !FriendlyFireRules.GetEnemy(other) || !ChandelierRules.Matches(__instance);
        }
    }
}
