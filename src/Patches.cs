/*
 * Harmony patches that change how enemies behave while UltraMiseryState.IsActive is true; when it
 * is false, nearly every patch lets the game's own method run unchanged. Most patches are prefixes
 * that return false to skip a method (knockdowns, death explosions, shield breaks, fire, oil and
 * hazard damage) or postfixes that overwrite fields the original has just set (Gabriel's phase,
 * Swordsmachine recovery speed, sentry bursts). Shared decisions live in small static rule
 * classes: EnvironmentalImmunityRules decides fall immunity for three falling patches,
 * FireImmunityRules finds an enemy's owner and strips fire and oil, and FleshPrisonAiRules picks
 * and checks targets for the Flesh Prison patches. Patches that change a field for one call save
 * the old value in Harmony's __state and restore it in a finalizer, which runs even if the
 * original throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using ULTRAKILL.Cheats;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UltraMisery
{
    /// <summary>
    /// Guards the enrage method of each listed boss type. The prefix returns false, skipping the
    /// game's enrage, whenever EnemyRules.ShouldPreventDuplicateNativeEnrage reports that this
    /// instance should not enrage again.
    /// </summary>
    [HarmonyPatch]
    internal static class NativeEnrageDuplicateActivationPatch
    {
        /// <summary>
        /// Harmony applies the single Prefix below to every method yielded here. V2 is looked up
        /// with Type.EmptyTypes to pick its parameterless Enrage overload. Power and GabrielBase
        /// are hooked at EnrageNow rather than Enrage.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(V2), nameof(V2.Enrage), Type.EmptyTypes);
            yield return AccessTools.Method(typeof(Mindflayer), nameof(Mindflayer.Enrage));
            yield return AccessTools.Method(typeof(SpiderBody), nameof(SpiderBody.Enrage));
            yield return AccessTools.Method(typeof(StatueBoss), nameof(StatueBoss.Enrage));
            yield return AccessTools.Method(typeof(Gutterman), nameof(Gutterman.Enrage));
            yield return AccessTools.Method(typeof(SwordsMachine), nameof(SwordsMachine.Enrage));
            yield return AccessTools.Method(typeof(Mass), nameof(Mass.Enrage));
            yield return AccessTools.Method(typeof(Power), nameof(Power.EnrageNow));
            yield return AccessTools.Method(typeof(GabrielBase), nameof(GabrielBase.EnrageNow));
            yield return AccessTools.Method(typeof(MinosPrime), nameof(MinosPrime.Enrage));
            yield return AccessTools.Method(typeof(SisyphusPrime), nameof(SisyphusPrime.Enrage));
        }

        /// <summary>
        /// The instance is cast with "as", so anything that is not a Component reaches the rule as
        /// null. Returning true lets the native enrage run.
        /// </summary>
        private static bool Prefix(object __instance) =>
            !EnemyRules.ShouldPreventDuplicateNativeEnrage(__instance as Component);
    }

    /// <summary>
    /// Runs after EnemyIdentifier.Start has finished. EnemyRules.EnsureApplied is called before
    /// statue encounters are activated, so that activation sees an enemy that already has its rules
    /// applied.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.Start))]
    internal static class EnemyIdentifierStartPatch
    {
        private static void Postfix(EnemyIdentifier __instance)
        {
            EnemyRules.EnsureApplied(__instance);
            StatueEncounterRules.ActivateForStartedEnemy(__instance);
        }
    }

    /// <summary>
    /// The prefix runs before ProcessDeath, so a forced-enrage component's presentation is cleaned
    /// up while the enemy object is still intact.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.ProcessDeath))]
    internal static class ForcedEnrageDeathCleanupPatch
    {
        private static void Prefix(EnemyIdentifier __instance)
        {
            // Unity's overloaded bool treats a destroyed object as false as well as a null one.
            if (!__instance)
                return;
            UltraMiseryForcedEnrage enrage = __instance.GetComponent<UltraMiseryForcedEnrage>();
            if (enrage)
                enrage.CleanupPresentation();
        }
    }

    /// <summary>
    /// While the mode is active, this replaces ScreenDistortionController.Update. Distortion fields
    /// under an enemy are ignored, so the screen noise and the post-process effect reflect only the
    /// fields that are not owned by an enemy.
    /// </summary>
    [HarmonyPatch(typeof(ScreenDistortionController), nameof(ScreenDistortionController.Update))]
    internal static class EnemyScreenStaticPatch
    {
        /// <summary>
        /// True only when both flags are set. For example, Suppress(true, false) is false, so a
        /// field with no enemy parent is still counted.
        /// </summary>
        internal static bool Suppress(bool ultraMisery, bool enemyOwned) =>
            ultraMisery && enemyOwned;

        /// <summary>
        /// ___pp and ___lastCount are the controller's private fields, injected by Harmony.
        /// lastCount is passed by ref so the new count persists between frames.
        /// </summary>
        private static bool Prefix(ScreenDistortionController __instance, PostProcessV2_Handler ___pp, ref int ___lastCount)
        {
            if (!UltraMiseryState.IsActive || !___pp)
                return true;
            int visibleFields = 0;
            float strength = 0f;
            // The loop runs backwards so that RemoveAt on a destroyed field does not shift and
            // skip the next entry.
            for (int i = __instance.fields.Count - 1; i >= 0; i--)
            {
                ScreenDistortionField field = __instance.fields[i];
                if (!field)
                {
                    __instance.fields.RemoveAt(i);
                    continue;
                }
                // The EnemyIdentifier found in the parents converts to bool. A field under any
                // enemy is skipped: it neither counts as visible nor adds strength.
                if (Suppress(true, field.GetComponentInParent<EnemyIdentifier>()))
                    continue;
                visibleFields++;
                // The strength sent to the shader is the largest among visible fields, not their
                // sum. With no visible fields it stays 0, which clears the noise.
                strength = Mathf.Max(strength, field.currentStrength);
            }
            // WickedEffect is only called when the count changes. Going from 2 to 1 calls it again
            // with true, and dropping to 0 turns it off.
            if (___lastCount != visibleFields)
            {
                ___pp.WickedEffect(visibleFields > 0);
                ___lastCount = visibleFields;
            }
            Shader.SetGlobalFloat("_RandomNoiseStrength", strength);
            // Returning false skips the native Update entirely, including its own counting over
            // the same list.
            return false;
        }
    }

    /// <summary>
    /// While active, an explosion whose playerProjectileForceDirection is set skips Collide for any
    /// collider under an Idol or a Deathcatcher. All other explosions and colliders fall through to
    /// the native method.
    /// </summary>
    [HarmonyPatch(typeof(Explosion), nameof(Explosion.Collide))]
    internal static class IdolAndDeathcatcherNoKnuckleblastPatch
    {
        private static bool Prefix(Explosion __instance, Collider other)
        {
            if (!UltraMiseryState.IsActive || __instance.playerProjectileForceDirection == null || !other)
                return true;
            return !other.GetComponentInParent<Idol>() && !other.GetComponentInParent<Deathcatcher>();
        }
    }

    /// <summary>
    /// Skips the native canister-hit handling completely while active.
    /// </summary>
    [HarmonyPatch(typeof(Streetcleaner), "HandleCanisterHit")]
    internal static class StreetcleanerNoCanisterHitPatch
    {
        private static bool Prefix() => !UltraMiseryState.IsActive;
    }

    /// <summary>
    /// Instead of exploding, the canister hit flag is reset to false, so the Streetcleaner is left
    /// as if no canister had been hit.
    /// </summary>
    [HarmonyPatch(typeof(Streetcleaner), nameof(Streetcleaner.CanisterExplosion))]
    internal static class StreetcleanerNoCanisterExplosionPatch
    {
        private static bool Prefix(Streetcleaner __instance)
        {
            if (!UltraMiseryState.IsActive)
                return true;
            __instance.canisterHit = false;
            return false;
        }
    }

    /// <summary>
    /// Replaces the Mindflayer's death explosion while active. Drillers attached to it are
    /// destroyed, its beam is detached and turned off, and the Mindflayer object is destroyed with
    /// no explosion.
    /// </summary>
    [HarmonyPatch(typeof(Mindflayer), "DeathExplosion")]
    internal static class MindflayerNoExplosionPatch
    {
        private static bool Prefix(Mindflayer __instance)
        {
            if (!UltraMiseryState.IsActive)
                return true;
            EnemyIdentifier eid = __instance.GetComponent<EnemyIdentifier>();
            if (eid)
            {
                // The list is walked in reverse and each entry is null-checked, because some
                // drillers may already be destroyed.
                for (int i = eid.drillers.Count - 1; i >= 0; i--)
                    if (eid.drillers[i])
                        Object.Destroy(eid.drillers[i].gameObject);
            }
            if (__instance.tempBeam)
                __instance.tempBeam.DetachAndTurnOff();
            Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    /// <summary>
    /// Replaces the Gutterman's explosion with a plain destroy while active. Native Explode is
    /// always skipped.
    /// </summary>
    [HarmonyPatch(typeof(Gutterman), "Explode")]
    internal static class GuttermanNoExplosionPatch
    {
        private static bool Prefix(Gutterman __instance)
        {
            if (!UltraMiseryState.IsActive)
                return true;
            // The exploded flag makes repeated calls destroy the object only once.
            if (!__instance.exploded)
            {
                __instance.exploded = true;
                Object.Destroy(__instance.gameObject);
            }
            return false;
        }
    }

    /// <summary>
    /// Skips ShieldBreak while active, so the native break never runs.
    /// </summary>
    [HarmonyPatch(typeof(Gutterman), "ShieldBreak")]
    internal static class GuttermanUnbreakableShieldPatch
    {
        private static bool Prefix() => !UltraMiseryState.IsActive;
    }

    /// <summary>
    /// Postfix on the frozen property getter. For protected enemy rockets it forces the result to
    /// false after the native getter has computed it.
    /// </summary>
    [HarmonyPatch(typeof(Grenade), nameof(Grenade.frozen), MethodType.Getter)]
    internal static class GuttertankRocketFreezePatch
    {
        private static void Postfix(Grenade __instance, ref bool __result)
        {
            if (UltraMiseryState.IsActive && IsProtectedEnemyRocket(__instance))
                __result = false;
        }

        /// <summary>
        /// Only rockets qualify. The owner comes from originEnemy, or else from
        /// LifestealRules.Resolve. A rocket is protected if its owner's type is listed in
        /// ProtectedOwnerType, or if the owner or any ancestor transform has a name beginning with
        /// "CentaurRocketLauncher", ignoring case. For example, an owner under
        /// "centaurrocketlauncher (1)" matches.
        /// </summary>
        internal static bool IsProtectedEnemyRocket(Grenade grenade)
        {
            if (!grenade || !grenade.rocket)
                return false;
            EnemyIdentifier owner = grenade.originEnemy
                ? grenade.originEnemy
                : LifestealRules.Resolve(grenade);
            if (!owner)
                return false;
            if (ProtectedOwnerType(owner.enemyType))
                return true;
            // The walk starts at the owner's own transform and stops after the root, whose parent
            // is null.
            for (Transform current = owner.transform; current; current = current.parent)
            {
                if (current.name.StartsWith("CentaurRocketLauncher", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Exactly three enemy types count as protected owners.
        /// </summary>
        internal static bool ProtectedOwnerType(EnemyType type) =>
            type == EnemyType.Centaur || type == EnemyType.Gabriel2 || type == EnemyType.Guttertank;
    }

    /// <summary>
    /// Stops the player from starting a ride on a protected enemy rocket. Other grenades, and all
    /// grenades when the mode is off, keep the native behaviour.
    /// </summary>
    [HarmonyPatch(typeof(Grenade), nameof(Grenade.PlayerRideStart))]
    internal static class GuttertankRocketRidePatch
    {
        private static bool Prefix(Grenade __instance) =>
            !UltraMiseryState.IsActive || !GuttertankRocketFreezePatch.IsProtectedEnemyRocket(__instance);
    }

    /// <summary>
    /// Skips Turret.Interrupt while active, so the sentry cannot be interrupted.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.Interrupt))]
    internal static class SentryNoInterruptPatch
    {
        private static bool Prefix() => !UltraMiseryState.IsActive;
    }

    /// <summary>
    /// After each Shoot, keeps the sentry firing in bursts for as long as it has a living target.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.Shoot))]
    internal static class SentryEndlessBurstPatch
    {
        /// <summary>
        /// Returns false when the sentry has no identifier or is dead. If AI combat is allowed and
        /// the current target is missing, invalid or a dead enemy, UpdateTarget is called once and
        /// the result is checked again. A player target counts unless the player singleton exists
        /// and is dead; if the singleton is missing, the target still counts.
        /// </summary>
        internal static bool HasLivingTarget(Turret sentry)
        {
            EnemyIdentifier eid = sentry.GetComponent<EnemyIdentifier>();
            if (!eid || eid.dead)
                return false;
            // Retargeting only happens when LifestealRules.AiCombatAllowed. Otherwise a stale
            // target simply makes this method return false.
            if (LifestealRules.AiCombatAllowed && (eid.target == null || !eid.target.isValid ||
                (eid.target.isEnemy && (!eid.target.enemyIdentifier || eid.target.enemyIdentifier.dead))))
                eid.UpdateTarget();
            if (eid.target == null || !eid.target.isValid)
                return false;
            if (eid.target.isEnemy && (!eid.target.enemyIdentifier || eid.target.enemyIdentifier.dead))
                return false;
            return !eid.target.isPlayer || !MonoSingleton<NewMovement>.Instance || !MonoSingleton<NewMovement>.Instance.dead;
        }

        private static void Postfix(Turret __instance, Animator ___anim, ref bool ___inAction)
        {
            if (!UltraMiseryState.IsActive)
                return;
            // Drop the native re-aim so the sentry keeps firing instead of ending its cycle.
            __instance.CancelInvoke(nameof(Turret.PreReAim));
            __instance.CancelInvoke(nameof(Turret.ReAim));
            // With a living target, the burst flag is set, inAction stays true and the aim
            // animation is held, so the sentry never leaves its attack. Without a target, nothing
            // is rescheduled after the cancels above.
            if (HasLivingTarget(__instance))
            {
                AiAttackCorrections.SetBurst(__instance, true);
                ___inAction = true;
                if (___anim)
                    ___anim.SetBool("Aiming", true);
                // PreReAim is rescheduled 0.25 seconds later. That call passes through the guard
                // patch below, so each new cycle re-checks the target first.
                __instance.Invoke(nameof(Turret.PreReAim), 0.25f);
            }
        }
    }

    /// <summary>
    /// Any native Turret method that reaches shooting, re-aiming or windup cancels the aim
    /// immediately when no living enemy/player target exists.
    /// </summary>
    [HarmonyPatch]
    internal static class SentryEndlessBurstTargetGuardPatch
    {
        /// <summary>
        /// These four methods share the guard Prefix below. Shoot is also patched by
        /// SentryEndlessBurstPatch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Turret), "PreReAim");
            yield return AccessTools.Method(typeof(Turret), "ReAim");
            yield return AccessTools.Method(typeof(Turret), nameof(Turret.Shoot));
            yield return AccessTools.Method(typeof(Turret), "StartWindup");
        }

        /// <summary>
        /// When there is no target, CancelAim(false) runs and the original is skipped. Harmony
        /// still runs postfixes after a skipped original, so for Shoot the SentryEndlessBurstPatch
        /// postfix follows and makes its own target check.
        /// </summary>
        private static bool Prefix(Turret __instance)
        {
            if (!UltraMiseryState.IsActive || SentryEndlessBurstPatch.HasLivingTarget(__instance))
                return true;
            __instance.CancelAim(false);
            return false;
        }
    }

    /// <summary>
    /// Skips Knockdown while active.
    /// </summary>
    [HarmonyPatch(typeof(SwordsMachine), nameof(SwordsMachine.Knockdown))]
    internal static class SwordsmachineNoKnockdownPatch
    {
        private static bool Prefix() => !UltraMiseryState.IsActive;
    }

    /// <summary>
    /// Skips Down while active, so the Swordsmachine never goes down.
    /// </summary>
    [HarmonyPatch(typeof(SwordsMachine), "Down")]
    internal static class SwordsmachineNoDownPatch
    {
        private static bool Prefix() => !UltraMiseryState.IsActive;
    }

    /// <summary>
    /// Runs after every SetSpeed, so these values override whatever the native speed setup chose.
    /// </summary>
    [HarmonyPatch(typeof(SwordsMachine), nameof(SwordsMachine.SetSpeed))]
    internal static class SwordsmachineNearlyInstantRecoveryPatch
    {
        private static void Postfix(bool ___inPhaseChange, Animator ___anim)
        {
            if (!UltraMiseryState.IsActive || !___anim)
                return;
            // A large recovery multiplier makes the running cooldown finish almost at once.
            ___anim.SetFloat("RecoverySpeedMultiplier", 30f);
            // During a phase change the whole animator runs at 25 times normal rate. The
            // KnockdownEnd patch below calls SetSpeed again, so this is re-evaluated once the
            // knockdown ends.
            if (___inPhaseChange)
                ___anim.speed = 25f;
        }
    }

    [HarmonyPatch(typeof(SwordsMachine), "KnockdownEnd")]
    internal static class SwordsmachineRestoreSpeedAfterPhasePatch
    {
        /// <summary>
        /// Calling SetSpeed here also triggers the SetSpeed postfix above, which re-applies its
        /// multipliers.
        /// </summary>
        private static void Postfix(SwordsMachine __instance)
        {
            if (UltraMiseryState.IsActive)
                __instance.SetSpeed();
        }
    }

    /// <summary>
    /// Starts Gabriel directly in his second phase with no attack cooldown.
    /// </summary>
    [HarmonyPatch(typeof(GabrielBase), nameof(GabrielBase.Start))]
    internal static class GabrielStartsInSecondPhasePatch
    {
        /// <summary>
        /// Runs after Start, so these values replace whatever Start set up for the first phase.
        /// </summary>
        private static void Postfix(GabrielBase __instance)
        {
            if (!UltraMiseryState.IsActive)
                return;
            __instance.secondPhase = true;
            __instance.juggled = false;
            __instance.attackCooldown = 0f;
            __instance.readyTaunt = false;
            // burstLength follows difficulty, with a minimum of 1. Difficulty 0 gives 1,
            // difficulty 3 gives 3, and any negative value gives 1.
            __instance.burstLength = __instance.difficulty > 0 ? __instance.difficulty : 1;
            GabrielVoice voice = __instance.GetComponent<GabrielVoice>();
            if (voice)
                voice.secondPhase = true;
        }
    }

    [HarmonyPatch(typeof(GabrielBase), "UpdateCooldowns")]
    internal static class GabrielContinuousAttackPatch
    {
        /// <summary>
        /// The cooldown is zeroed before UpdateCooldowns runs and again after it, so the native
        /// update never sees or leaves a nonzero cooldown.
        /// </summary>
        private static void Prefix(GabrielBase __instance)
        {
            if (UltraMiseryState.IsActive)
                __instance.attackCooldown = 0f;
        }

        private static void Postfix(GabrielBase __instance)
        {
            if (!UltraMiseryState.IsActive)
                return;
            __instance.attackCooldown = 0f;
            // A taunt is only voiced when readyTaunt is set, a GabrielVoice exists and its
            // AudioSource is not already playing. Otherwise readyTaunt stays set and is tried
            // again on a later call.
            if (!__instance.readyTaunt)
                return;
            GabrielVoice voice = __instance.GetComponent<GabrielVoice>();
            if (!voice)
                return;
            AudioSource source = voice.GetComponent<AudioSource>();
            if (source && source.isPlaying)
                return;
            // Sets GabrielVoice's private priority field to 0 through reflection before Taunt. If
            // no field by that name is found, the null-conditional skips the reset and the taunt
            // still plays.
            AccessTools.Field(typeof(GabrielVoice), "priority")?.SetValue(voice, 0);
            voice.Taunt();
            // Cleared so the same taunt is not triggered again on the next cooldown update.
            __instance.readyTaunt = false;
        }
    }

    /// <summary>
    /// Once Gabriel is in his second phase, the half-health juggle intermission is skipped
    /// and he enrages instead.
    /// </summary>
    [HarmonyPatch(typeof(GabrielBase), nameof(GabrielBase.JuggleStart))]
    internal static class GabrielNoHalfHealthIntermissionPatch
    {
        /// <summary>
        /// In the second phase, JuggleStart is replaced: the juggle and action state are cleared,
        /// the voice plays its phase-change line, Gabriel enrages, and the second-phase event
        /// fires. In the first phase, or when the mode is off, the native juggle runs.
        /// </summary>
        private static bool Prefix(GabrielBase __instance)
        {
            if (!UltraMiseryState.IsActive || !__instance.secondPhase)
                return true;
            __instance.juggled = false;
            __instance.inAction = false;
            __instance.attackCooldown = 0f;
            __instance.readyTaunt = false;
            __instance.burstLength = __instance.difficulty > 0 ? __instance.difficulty : 1;
            GabrielVoice voice = __instance.GetComponent<GabrielVoice>();
            if (voice)
                voice.PhaseChange();
            // EnrageNow is also patched by NativeEnrageDuplicateActivationPatch, so its prefix may
            // still skip this enrage.
            __instance.EnrageNow();
            __instance.onSecondPhaseStart?.Invoke("");
            return false;
        }
    }

    /// <summary>
    /// For a Flesh Panopticon target, ActivateNextWaveHP.Update is only allowed to run once that
    /// target is dead, so the next wave cannot start on a health threshold. Every other target uses
    /// the native logic.
    /// </summary>
    [HarmonyPatch(typeof(ActivateNextWaveHP), nameof(ActivateNextWaveHP.Update))]
    internal static class PanopticonMustDiePatch
    {
        private static bool Prefix(ActivateNextWaveHP __instance)
        {
            if (!UltraMiseryState.IsActive || !__instance.target ||
                __instance.target.enemyType != EnemyType.FleshPanopticon)
                return true;
            return __instance.target.dead;
        }
    }

    /// <summary>
    /// Runs after Start and only for the alternate-version Flesh Prison.
    /// </summary>
    [HarmonyPatch(typeof(FleshPrison), nameof(FleshPrison.Start))]
    internal static class PanopticonNoSisyphusBreakoutPatch
    {
        private static void Postfix(FleshPrison __instance)
        {
            if (!UltraMiseryState.IsActive || !__instance.altVersion)
                return;
            // Clear the first-heal event so the early breakout never fires.
            __instance.onFirstHeal = new UltrakillEvent();
            Plugin.Log.LogInfo("Disabled Flesh Panopticon's early Sisyphus breakout; full defeat is required.");
        }
    }

    [HarmonyPatch(typeof(StatueBoss), nameof(StatueBoss.Start))]
    internal static class CerberusGroupActivationPatch
    {
        /// <summary>
        /// When a statue boss starts inside an ActivateNextWave, every Cerberus under that wave,
        /// including inactive ones, is switched on and made to count as a kill.
        /// </summary>
        private static void Postfix(StatueBoss __instance)
        {
            if (!UltraMiseryState.IsActive)
                return;
            ActivateNextWave wave = __instance.GetComponentInParent<ActivateNextWave>();
            if (!wave)
                return;
            bool activated = false;
            foreach (EnemyIdentifier eid in wave.GetComponentsInChildren<EnemyIdentifier>(true))
            {
                if (eid.enemyType != EnemyType.Cerberus)
                    continue;
                // This flag is cleared for every Cerberus found, including those that were already
                // active.
                eid.dontCountAsKills = false;
                if (!eid.gameObject.activeSelf)
                {
                    eid.gameObject.SetActive(true);
                    activated = true;
                }
            }
            // The wave's enemy count is only recounted when at least one Cerberus was activated
            // here.
            if (activated)
                wave.CountEnemies();
        }
    }

    internal static class EnvironmentalImmunityRules
    {
        /// <summary>
        /// Returns true for any living enemy while active, except for a Minotaur in one case. It
        /// loses immunity when its own scene is the active scene and either that scene or
        /// SceneHelper.CurrentScene is named "Level 8-3". For example, a Minotaur in an active,
        /// loaded "Level 8-3" scene can die from a fall. An invalid or unloaded scene, or a custom
        /// level, always keeps immunity.
        /// </summary>
        internal static bool PreventFallDeath(Enemy enemy)
        {
            if (!UltraMiseryState.IsActive || !enemy)
                return false;
            EnemyIdentifier eid = enemy.GetComponent<EnemyIdentifier>();
            if (!eid || eid.dead)
                return false;
            if (eid.enemyType != EnemyType.Minotaur || SceneHelper.IsPlayingCustom)
                return true;
            Scene owner = enemy.gameObject.scene;
            if (!owner.IsValid() || !owner.isLoaded)
                return true;
            if (!string.Equals(owner.name, "Level 8-3", StringComparison.OrdinalIgnoreCase))
                return owner.handle != SceneManager.GetActiveScene().handle ||
                    !string.Equals(SceneHelper.CurrentScene, "Level 8-3", StringComparison.OrdinalIgnoreCase);
            return owner.handle != SceneManager.GetActiveScene().handle;
        }
    }

    [HarmonyPatch(typeof(Enemy), nameof(Enemy.ShouldSplat))]
    internal static class EnemyLandingImmunityPatch
    {
        /// <summary>
        /// Forces ShouldSplat to report false and skips the original, so an immune enemy never
        /// splats on landing.
        /// </summary>
        private static bool Prefix(Enemy __instance, ref bool __result)
        {
            if (!EnvironmentalImmunityRules.PreventFallDeath(__instance))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Enemy), "UpdateFallingState")]
    internal static class StatueLandingImmunityPatch
    {
        /// <summary>
        /// noFallDamage is forced to true only for the length of this call. __state stays null when
        /// immunity does not apply, which tells the finalizer to leave the field alone.
        /// </summary>
        private static void Prefix(Enemy __instance, out bool? __state)
        {
            __state = null;
            if (!EnvironmentalImmunityRules.PreventFallDeath(__instance))
                return;
            __state = __instance.noFallDamage;
            __instance.noFallDamage = true;
        }

        /// <summary>
        /// A Harmony finalizer runs even if UpdateFallingState throws, so the saved noFallDamage
        /// value is always put back.
        /// </summary>
        private static void Finalizer(Enemy __instance, bool? __state)
        {
            if (__instance && __state.HasValue)
                __instance.noFallDamage = __state.Value;
        }
    }

    [HarmonyPatch(typeof(Enemy), "UpdateFalling")]
    internal static class EnemyTerminalVelocityImmunityPatch
    {
        /// <summary>
        /// For immune enemies, maxFallSpeed is swapped to negative infinity for this call, the
        /// terminal-velocity timer is reset to 0, and any active terminal-velocity effect is
        /// destroyed. The original maxFallSpeed is saved in __state.
        /// </summary>
        private static void Prefix(Enemy __instance, ref float ___maxFallSpeed,
            ref float ___terminalVelocityTimer, out float? __state)
        {
            __state = null;
            if (!EnvironmentalImmunityRules.PreventFallDeath(__instance))
                return;
            __state = ___maxFallSpeed;
            ___maxFallSpeed = float.NegativeInfinity;
            ___terminalVelocityTimer = 0f;
            if (__instance.currentTerminalVelocityEffect)
                Object.Destroy(__instance.currentTerminalVelocityEffect);
        }

        /// <summary>
        /// Restores maxFallSpeed even if UpdateFalling throws. No restore happens when the prefix
        /// left __state null.
        /// </summary>
        private static void Finalizer(ref float ___maxFallSpeed, float? __state)
        {
            if (__state.HasValue)
                ___maxFallSpeed = __state.Value;
        }
    }

    [HarmonyPatch(typeof(HurtZone), nameof(HurtZone.DamageEnemy))]
    internal static class EnvironmentalHurtZoneImmunityPatch
    {
        /// <summary>
        /// While active, a hurt zone that has no source weapon, is not of the Outsourced damage
        /// type and cannot be resolved to an owner by LifestealRules skips its damage to a living
        /// enemy. In that case the method still returns true to its caller.
        /// </summary>
        private static bool Prefix(HurtZone __instance, EnemyIdentifier eid, ref bool __result)
        {
            if (!UltraMiseryState.IsActive || !eid || eid.dead)
                return true;
            if (__instance.sourceWeapon || __instance.damageType == EnviroDamageType.Outsourced ||
                LifestealRules.Resolve(__instance))
                return true;
            __result = true;
            return false;
        }
    }

    internal static class FireImmunityRules
    {
        /// <summary>
        /// Prefers the enemy recorded on the nearest EnemyIdentifierIdentifier in the parents. If
        /// that is missing or has no eid, it falls back to the nearest EnemyIdentifier in the
        /// parents. It can return null when neither exists.
        /// </summary>
        internal static EnemyIdentifier Owner(Component component)
        {
            EnemyIdentifierIdentifier identifier = component.GetComponentInParent<EnemyIdentifierIdentifier>();
            return identifier && identifier.eid ? identifier.eid : component.GetComponentInParent<EnemyIdentifier>();
        }

        /// <summary>
        /// Removes every fire and oil effect from an enemy. It returns early when the enemy was
        /// never oiled and has no burners.
        /// </summary>
        internal static void Clear(EnemyIdentifier enemy)
        {
            if (!UltraMiseryState.IsActive || !enemy)
                return;
            bool oiled = enemy.beenGasolined || enemy.isGasolined;
            if (!oiled && (enemy.burners == null || enemy.burners.Count == 0))
                return;

            // Cancels any pending Burn invoke so that fire damage already scheduled does not
            // arrive after the cleanup.
            enemy.CancelInvoke("Burn");
            foreach (Flammable flammable in enemy.GetComponentsInChildren<Flammable>(true))
            {
                // Flammables that belong to a different enemy nested under this one are left for
                // that enemy.
                if (Owner(flammable) != enemy)
                    continue;
                flammable.PutOut(false);
                flammable.burning = false;
                flammable.fuel = 0f;
            }
            enemy.burners?.Clear();
            enemy.beenGasolined = false;
            if (oiled)
            {
                // The oil shader amount is set to 0 on every renderer, but only when the enemy was
                // oiled.
                foreach (Renderer renderer in enemy.GetComponentsInChildren<Renderer>(true))
                {
                    // GetPropertyBlock fills a fresh block with the renderer's current overrides,
                    // so only _OiledAmount changes and other per-renderer properties are kept.
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(block);
                    block.SetFloat("_OiledAmount", 0f);
                    renderer.SetPropertyBlock(block);
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class EnemyNoOilOrBurnPatch
    {
        /// <summary>
        /// All three EnemyIdentifier methods that add fuel, start burning or apply burn damage
        /// share the Prefix below.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyIdentifier), nameof(EnemyIdentifier.AddFlammable));
            yield return AccessTools.Method(typeof(EnemyIdentifier), nameof(EnemyIdentifier.StartBurning));
            yield return AccessTools.Method(typeof(EnemyIdentifier), nameof(EnemyIdentifier.Burn));
        }

        /// <summary>
        /// Each patched call is skipped and replaced by a full FireImmunityRules.Clear on the
        /// enemy.
        /// </summary>
        private static bool Prefix(EnemyIdentifier __instance)
        {
            if (!UltraMiseryState.IsActive)
                return true;
            FireImmunityRules.Clear(__instance);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class EnemyNoIgnitionPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Flammable), nameof(Flammable.Burn));
            yield return AccessTools.Method(typeof(Flammable), nameof(Flammable.Pulse));
        }

        // Flammables owned by an enemy cannot be lit at all; any fire on them is put out.
        private static bool Prefix(Flammable __instance)
        {
            // A flammable with no enemy owner still burns normally.
            if (!UltraMiseryState.IsActive || !FireImmunityRules.Owner(__instance))
                return true;
            __instance.PutOut(false);
            __instance.burning = false;
            __instance.fuel = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(GasolineStain), nameof(GasolineStain.AttachTo))]
    internal static class EnemyNoOilStainPatch
    {
        /// <summary>
        /// An oil stain that would attach to an enemy's collider is destroyed instead. Stains that
        /// land on anything else attach as usual.
        /// </summary>
        private static bool Prefix(GasolineStain __instance, Collider other)
        {
            if (!UltraMiseryState.IsActive || !other || !FireImmunityRules.Owner(other))
                return true;
            Object.Destroy(__instance.gameObject);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.DeliverDamage))]
    internal static class EnemyNoFireDamagePatch
    {
        /// <summary>
        /// Fire damage to an enemy is dropped while active. The only exception is when AI combat is
        /// allowed and FriendlyFireRules attributes the hit to another enemy.
        /// </summary>
        private static bool Prefix(EnemyIdentifier __instance) =>
            !UltraMiseryState.IsActive || __instance.hitter != "fire" ||
            (LifestealRules.AiCombatAllowed && FriendlyFireRules.IsAttributedEnemyHit(__instance));
    }

    /// <summary>Blocks fire damage that reaches an enemy directly.</summary>
    [HarmonyPatch(typeof(Enemy), "GetHurt")]
    internal static class EnemyNoDirectFireDamagePatch
    {
        /// <summary>
        /// Applies the same rule as the DeliverDamage patch, reading the hitter from the enemy's
        /// EnemyIdentifier. When the mode is off, or there is no identifier, target is null and the
        /// original runs.
        /// </summary>
        private static bool Prefix(Enemy __instance)
        {
            EnemyIdentifier target = UltraMiseryState.IsActive
                ? __instance.GetComponent<EnemyIdentifier>() : null;
            return !target || target.hitter != "fire" ||
                (LifestealRules.AiCombatAllowed && FriendlyFireRules.IsAttributedEnemyHit(target));
        }
    }

    internal static class FleshPrisonAiRules
    {
        /// <summary>
        /// Applies only with AI combat on, enemies not blinded by the cheat, and a Flesh Prison or
        /// Flesh Panopticon.
        /// </summary>
        internal static bool Applies(bool aiCombat, bool blind, EnemyType type) =>
            aiCombat && !blind &&
            (type == EnemyType.FleshPrison || type == EnemyType.FleshPanopticon);

        internal static bool Active(EnemyIdentifier owner) =>
            owner && !owner.dead &&
            Applies(LifestealRules.AiCombatAllowed, BlindEnemies.Blind, owner.enemyType);

        /// <summary>
        /// A candidate must be alive, active in the hierarchy, and not the prison itself.
        /// </summary>
        internal static bool Candidate(bool alive, bool active, bool self) =>
            alive && active && !self;

        internal static bool Alive(EnemyIdentifier enemy) =>
            enemy && !enemy.dead && enemy.gameObject.activeInHierarchy;

        /// <summary>
        /// A valid target must be a valid enemy target whose identifier is alive, active and not
        /// the owner itself.
        /// </summary>
        internal static bool Valid(EnemyTarget target, EnemyIdentifier owner) =>
            target != null && target.isValid && target.isEnemy && Alive(target.enemyIdentifier) &&
            target.enemyIdentifier != owner;

        /// <summary>
        /// Picks the nearest tracked enemy other than the owner, by squared distance. Any enemy
        /// type can be chosen. Because the comparison is strict, the first enemy found wins a tie.
        /// </summary>
        internal static EnemyTarget Find(EnemyIdentifier owner, Vector3 from)
        {
            EnemyTracker tracker = MonoSingleton<EnemyTracker>.Instance;
            if (!tracker)
                return null;
            EnemyIdentifier best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (EnemyIdentifier enemy in tracker.GetCurrentEnemies())
            {
                if (!enemy || !Candidate(!enemy.dead,
                    enemy.gameObject.activeInHierarchy, enemy == owner))
                    continue;
                float distance = (enemy.transform.position - from).sqrMagnitude;
                if (distance >= bestDistance)
                    continue;
                best = enemy;
                bestDistance = distance;
            }
            if (!best)
                return null;
            // The chosen enemy is prepared as a vision target before it is wrapped in a new
            // EnemyTarget.
            SupportEnemyCombatRules.EnsureVisionTarget(best);
            return new EnemyTarget(best);
        }

        internal static bool EnsureTarget(EnemyIdentifier owner)
        {
            // The owner's current target is kept while it is valid and only replaced when it is
            // not. The return value says whether a valid target exists after the search.
            if (!Valid(owner.target, owner))
                owner.target = Find(owner, owner.transform.position);
            return Valid(owner.target, owner);
        }

        /// <summary>
        /// 0 means leave the prison alone, 1 means clear inAction, and 2 means schedule drones. For
        /// example, in action, not healing, with no burst and nothing scheduled gives 1; the same
        /// state while healing gives 2; not in action always gives 0.
        /// </summary>
        internal static int Recovery(bool action, bool healing, bool burst, bool scheduled)
        {
            if (!action || burst || scheduled)
                return 0;
            return healing ? 2 : 1;
        }
    }

    /// <summary>
    /// Keeps the Flesh Prison aimed at a living enemy and frees it from an action that is
    /// stuck with nothing scheduled.
    /// </summary>
    [HarmonyPatch(typeof(FleshPrison), "Update")]
    internal static class FleshPrisonTargetBalancePatch
    {
        /// <summary>
        /// Runs before every Flesh Prison Update while the AI rules apply and a target could be
        /// found. The ___ parameters are its private fields, injected by Harmony.
        /// </summary>
        private static void Prefix(FleshPrison __instance, EnemyIdentifier ___eid,
            ref bool ___inAction, bool ___healing, int ___currentProjectile, int ___projectileAmount)
        {
            if (!FleshPrisonAiRules.Active(___eid) ||
                !FleshPrisonAiRules.EnsureTarget(___eid))
                return;
            // The prison counts as waiting on an attack when any of these five methods is pending
            // as an invoke.
            bool delayedAttack = __instance.IsInvoking(nameof(FleshPrison.SpawnInsignia)) ||
                __instance.IsInvoking(nameof(FleshPrison.SpawnBlackHole)) ||
                __instance.IsInvoking(nameof(FleshPrison.HomingProjectileAttack)) ||
                __instance.IsInvoking(nameof(FleshPrison.SpawnFleshDrones)) ||
                __instance.IsInvoking(nameof(FleshPrison.HealFromDrone));
            // A burst is in progress while currentProjectile is below projectileAmount.
            int recovery = FleshPrisonAiRules.Recovery(___inAction,
                ___healing, ___currentProjectile < ___projectileAmount, delayedAttack);
            if (recovery == 1)
            {
                ___inAction = false;
            }
            else if (recovery == 2)
            {
                // A stuck heal is resolved by scheduling SpawnFleshDrones 0.1 seconds later. That
                // call is guarded by FleshPrisonDelayedAttackBalancePatch.
                __instance.Invoke(nameof(FleshPrison.SpawnFleshDrones), 0.1f);
            }
        }
    }

    [HarmonyPatch]
    internal static class FleshPrisonDelayedAttackBalancePatch
    {
        /// <summary>
        /// Covers three of the delayed attacks; HomingProjectileAttack and HealFromDrone are not
        /// guarded here.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return WeaponPatchReflection.Method(typeof(FleshPrison), "SpawnInsignia");
            yield return WeaponPatchReflection.Method(typeof(FleshPrison), "SpawnBlackHole");
            yield return WeaponPatchReflection.Method(typeof(FleshPrison), "SpawnFleshDrones");
        }

        // Without a valid target when the windup expires, postpone the delayed attack
        // instead of starting it.
        private static bool Prefix(FleshPrison __instance, EnemyIdentifier ___eid,
            System.Reflection.MethodBase __originalMethod)
        {
            if (!FleshPrisonAiRules.Active(___eid) ||
                FleshPrisonAiRules.EnsureTarget(___eid))
                return true;
            // The pending invoke of the same method is cancelled first, so there is only one retry
            // at a time. The method then retries every 0.25 seconds until a target appears or the
            // rules stop applying.
            __instance.CancelInvoke(__originalMethod.Name);
            __instance.Invoke(__originalMethod.Name, 0.25f);
            return false;
        }
    }

    /// <summary>Contacts collected for an AI black hole.</summary>
    internal sealed class BlackHoleAiContacts
    {
        internal bool Impact;
        /// <summary>
        /// Keyed by Collider, so each collider maps to one enemy; writing the same collider through
        /// the indexer replaces its entry rather than adding a second one.
        /// </summary>
        internal readonly Dictionary<Collider, EnemyIdentifier> Hits =
            new Dictionary<Collider, EnemyIdentifier>();
    }
}
