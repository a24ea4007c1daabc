/*
 * Tracks pairs of enemies that target each other and damps their healing when combined health
 * stops falling. Scale, called per enemy, creates one Duel shared by both enemies' watches and
 * returns 1 until damping starts. Each watch samples the pair from LateUpdate, and NextSample caps
 * sampling at once per 0.25 s. A drop in combined health of at least Threshold restarts the
 * 15-second plateau; once damping is on, it stays on for the life of the Duel.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UltraMisery {
    // A direct AI exchange is closed only when A and B select each other by enemyIdentifier. The
    // watch performs four bounded reciprocal comparisons per second; smooth scaling ends after 30 s.
    internal sealed class UltraMiseryDuelWatch : MonoBehaviour {
        internal AiStalemateRules.Duel Duel;
        void LateUpdate() {
            if (Duel == null) return;
            // Dropping an invalid duel lets the next Scale call build a new one.
            if (!Duel.Valid) { Duel = null; return; }
            Duel.Sample();
        }
    }

    internal static class AiStalemateRules {
        internal static bool AllowsHitLifesteal(EnemyType attacker, EnemyType victim) =>
            attacker != victim;

        // Thirty-second linear taper after a fifteen-second low-water plateau in the combined
        // health of both closed attackers. Used equally by hit lifesteal and parry healing.
        internal static float HealingScale(float elapsed) =>
            Math.Max(0f, Math.Min(1f, 1f - Math.Max(0f, elapsed - 15f) / 30f));

        /// <summary>
        /// Under damping the result is HealingScale of the time since the last drop: 1 up to 15 s,
        /// 0.5 at 30 s and 0 from 45 s.
        /// </summary>
        internal static float Scale(EnemyIdentifier enemy) {
            if (!LifestealRules.AiCombatAllowed || !enemy || enemy.target == null || !enemy.target.isEnemy)
                return 1f;
            var other = enemy.target.enemyIdentifier;
            if (!other || other == enemy || other.dead || other.target == null ||
                other.target.enemyIdentifier != enemy) return 1f;
            var watch = enemy.GetComponent<UltraMiseryDuelWatch>() ?? enemy.gameObject.AddComponent<UltraMiseryDuelWatch>();
            if (watch.Duel != null && watch.Duel.Valid)
                return watch.Duel.Damping ? HealingScale(Time.time - watch.Duel.Since) : 1f;
            var otherWatch = other.GetComponent<UltraMiseryDuelWatch>() ?? other.gameObject.AddComponent<UltraMiseryDuelWatch>();
            var bodyA = enemy.GetComponent<Enemy>(); var bodyB = other.GetComponent<Enemy>();
            if (!bodyA || !bodyB) return 1f;
            var duel = new Duel { A = enemy, B = other, BodyA = bodyA, BodyB = bodyB, Since = Time.time,
                LowWater = bodyA.health + bodyB.health,
                Threshold = Mathf.Max(.01f, (LifestealRules.State(enemy).MaximumHealth +
                    LifestealRules.State(other).MaximumHealth) * .01f) };
            // Both watches share this one object, so they see the same state.
            watch.Duel = otherWatch.Duel = duel;
            return 1f;
        }

        internal sealed class Duel {
            internal EnemyIdentifier A, B; internal Enemy BodyA, BodyB;
            internal float Since, LowWater, Threshold, NextSample;
            internal bool Damping;
            internal bool Valid => LifestealRules.AiCombatAllowed && A && B && BodyA && BodyB && !A.dead &&
                !B.dead && A.target != null && B.target != null && A.target.enemyIdentifier == B &&
                B.target.enemyIdentifier == A;
            internal void Sample() {
                if (Time.time < NextSample) return; NextSample = Time.time + .25f;
                float healthTotal = BodyA.health + BodyB.health;
                // With LowWater at 250 and Threshold at 3, a total of 247 restarts the plateau and
                // 248 does not. Healing that raises the total never restarts it.
                if (!Damping && healthTotal <= LowWater - Threshold) { Since = Time.time; LowWater = healthTotal; }
                if (!Damping && Time.time - Since >= 15f) {
                    Damping = true;
                    Plugin.Log.LogInfo("AI stalemate: reducing lifesteal/parry healing equally for " +
                        A.enemyType + " #" + A.GetInstanceID() + " and " + B.enemyType + " #" + B.GetInstanceID() + " over 30 seconds.");
                }
            }
        }
    }
}
