/*
 * Turns on a harder enemy mode with Harmony patches and per-enemy Unity components, and most of
 * its rules check UltraMiseryState.IsActive. Sight and aim checks are rerouted through
 * EnemyAwarenessRules, ground-check reads in attack code are filtered through AttackGround, and
 * mines owned by turrets or ferrymen cannot be parried. EnemyRules.EnsureApplied tags each enemy
 * with UltraMiseryApplied and queues it with the plugin; that component then reapplies buffs every
 * 0.25 s and enrage every 0.5 s. Enrage prefers each enemy's own enrage code and falls back to a
 * generic path, and UltraMiseryForcedEnrage owns the rage effect. UltraMiseryEnrageAudioGate lets
 * one enemy per encounter key play rage audio.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraMisery
{
/// <summary>
/// Swaps the one four-argument Physics.Raycast call in EnemyScanner.Update for
/// EnemyAwarenessRules.ScannerObstructed. The replacement consumes the arguments already pushed for
/// the raycast, so it must accept the same ones and return a bool.
/// </summary>
[HarmonyPatch(typeof(EnemyScanner), "Update")]
static class OmniscientEnemyScannerPatch
{
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var raycast = AccessTools.Method(typeof(Physics), nameof(Physics.Raycast), new[] { typeof(Ray), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
        int count = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(raycast))
            {
                // Call is set explicitly because the replacement is a static method, whatever
                // opcode the matched instruction had.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(EnemyAwarenessRules), nameof(EnemyAwarenessRules.ScannerObstructed));
                count++;
            }
            yield return instruction;
        }
        // Runs after every instruction has been yielded, while Harmony enumerates the patch. A
        // target with zero or several matching raycasts fails patching instead of being left
        // half-changed.
        if (count != 1) throw new InvalidOperationException("EnemyScanner sight hook changed: " + count);
    }
}

[HarmonyPatch(typeof(Turret), "IsTargetObstructed")]
static class OmniscientSentryAimPatch
{
    /// <summary>
    /// Returning false skips the original method, so the forced false result reports the target as
    /// unobstructed. The original check still runs when EnemyAwarenessRules.CanAttack refuses or
    /// ObstructedAttackRules says the enemy is approaching.
    /// </summary>
    static bool Prefix(Turret __instance, ref bool __result)
    {
        if (!EnemyAwarenessRules.CanAttack(__instance)) return true;
        if (ObstructedAttackRules.Approaching(__instance.GetComponent<EnemyIdentifier>())) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch]
static class AirborneAttackDecisionPatch
{
    /// <summary>
    /// Each pair is resolved by name only through AccessTools.Method. Every listed method receives
    /// the same transpiler below.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var target in new[]
        {
            (typeof(ZombieProjectiles), "Update"),
            (typeof(ZombieProjectiles), "SlowUpdate"),
            (typeof(ZombieMelee), "Update"),
            (typeof(Turret), "Update"),
            (typeof(Gutterman), "AttackUpdate"),
            (typeof(Gutterman), "SetFiring"),
            (typeof(StatueBoss), "AttackCheck"),
            (typeof(Ferryman), "Update"),
            (typeof(Minotaur), "SlowUpdate"),
            (typeof(Sisyphus), "FixedUpdate")
        }) yield return AccessTools.Method(target.Item1, target.Item2);
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
    {
        int ordinal = 0, patched = 0;
        foreach (var instruction in instructions)
        {
            // The original field load is emitted first, so the ground flag is already on the stack
            // when the injected instructions run.
            yield return instruction;
            bool groundRead = instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && instruction.operand is System.Reflection.FieldInfo field &&
                ((field.DeclaringType == typeof(Enemy) && field.Name == "grounded") || (field.DeclaringType == typeof(GroundCheckEnemy) && field.Name == "onGround"));
            if (!groundRead) continue;
            // ordinal counts every grounded/onGround read in the method, including reads that are
            // left unpatched. current is its zero-based position.
            int current = ordinal++;
            Type owner = __originalMethod.DeclaringType;
            // Picks which reads get filtered. Ferryman: only the third read. Turret: every read
            // except the first. Sisyphus: only the fifth read. Every other target: all reads. For
            // example, a Turret with four reads patches positions 1, 2 and 3, so patched ends at
            // 3.
            if (owner == typeof(Ferryman) && current != 2 || owner == typeof(Turret) && current == 0 || owner == typeof(Sisyphus) && current != 4) continue;
            // Pushes the enemy instance after the flag. AttackGround receives both values, and its
            // result takes the flag's place for the code that follows.
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, typeof(EnemyAwarenessRules).GetMethod("AttackGround", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            patched++;
        }
        Type declaringType = __originalMethod.DeclaringType;
        // Total ground reads each layout must contain: Turret 4, Ferryman 3, Sisyphus 8,
        // Gutterman.AttackUpdate 2, and 1 for every other target, including Gutterman.SetFiring.
        int expected = declaringType == typeof(Turret) ? 4 : declaringType == typeof(Ferryman) ? 3 : declaringType == typeof(Sisyphus) ? 8 : declaringType == typeof(Gutterman) && __originalMethod.Name == "AttackUpdate" ? 2 : 1;
        // Compares the total read count, not the patched count. A method whose reads moved or
        // changed number fails patching, as does one where no read was patched.
        if (patched == 0 || ordinal != expected) throw new InvalidOperationException($"Airborne attack hook layout changed: {__originalMethod}: {ordinal}");
    }
}

[HarmonyPatch(typeof(Mannequin), "SlowUpdate")]
static class AirborneMannequinAttackPatch
{
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (var instruction in instructions)
        {
            yield return instruction;
            // Matches only reads of Mannequin.clinging. The flag is then passed through
            // AttackGround, like the ground reads in the other attack patches.
            if (instruction.opcode != System.Reflection.Emit.OpCodes.Ldfld || instruction.operand is not System.Reflection.FieldInfo field ||
                field.DeclaringType != typeof(Mannequin) || field.Name != "clinging") continue;
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                typeof(EnemyAwarenessRules).GetMethod("AttackGround", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            count++;
        }
        if (count != 1) throw new InvalidOperationException("Mannequin airborne firing branch changed: " + count);
    }
}

static class EnemyMineRules
{
    /// <summary>
    /// Only active-mode mines owned by a Turret or a Ferryman are blocked. Every other owner type
    /// stays parryable.
    /// </summary>
    internal static bool Blocked(bool active, EnemyType owner) =>
        active && (owner == EnemyType.Turret || owner == EnemyType.Ferryman);
    internal static bool Blocked(Landmine mine)
    {
        if (mine == null) return false;
        // originEnemy is used when set; otherwise LifestealRules.Resolve supplies the owner. The
        // Unity object truth test treats a missing or destroyed owner as not blocked.
        EnemyIdentifier owner = mine.originEnemy ? mine.originEnemy : LifestealRules.Resolve(mine);
        return owner && Blocked(UltraMiseryState.IsActive, owner.enemyType);
    }
}

[HarmonyPatch(typeof(Landmine), "Parry")]
static class EnemyMineParryBalancePatch
{
    /// <summary>
    /// Returning false skips Landmine.Parry entirely for blocked mines.
    /// </summary>
    static bool Prefix(Landmine __instance) => !EnemyMineRules.Blocked(__instance);
}

[HarmonyPatch(typeof(Landmine), "Activate")]
static class EnemyMineParryZoneBalancePatch
{
    /// <summary>
    /// Harmony fills ___parryZone from the private parryZone field. The zone is turned off after
    /// Activate has run, so a blocked mine shows no parry zone.
    /// </summary>
    static void Postfix(Landmine __instance, GameObject ___parryZone)
    {
        if (EnemyMineRules.Blocked(__instance) && ___parryZone) ___parryZone.SetActive(false);
    }
}

[HarmonyPatch(typeof(Punch), "TryParryProjectile")]
static class EnemyMinePunchBalancePatch
{
    static bool Prefix(Transform target, ref bool __result)
    {
        // A target without a Landmine yields null, Blocked returns false, and the original punch
        // parry runs unchanged.
        if (!target || !EnemyMineRules.Blocked(target.GetComponent<Landmine>())) return true;
        // The original is skipped and reports that no projectile was parried.
        __result = false;
        return false;
    }
}

static class UltraMiseryEnrageAudioGate
{
    /// <summary>
    /// Encounter keys whose rage audio has already been claimed. A key is either an instance ID or
    /// a scene handle.
    /// </summary>
    static readonly HashSet<int> PlayedEncounterKeys = new HashSet<int>();
    /// <summary>
    /// Maps an EnemyIdentifier instance ID to the encounter key set by BindScene or Bind. These
    /// bindings take priority in TryClaim.
    /// </summary>
    static readonly Dictionary<int, int> ExplicitEncounterKeys = new Dictionary<int, int>();

    /// <summary>
    /// Binds every enemy under each Arena (inactive ones included) to that arena's ID. Enemies
    /// listed on ActivateArena objects are bound to their enclosing Arena, or to the activator if
    /// there is none. Later writes overwrite earlier ones, so an activator pass can change a key
    /// set in the arena pass.
    /// </summary>
    internal static void BindScene(Scene scene)
    {
        foreach (var root in scene.GetRootGameObjects())
        {
            foreach (var arena in root.GetComponentsInChildren<Arena>(true)) Bind(arena.transform, arena.GetInstanceID());
            foreach (var activator in root.GetComponentsInChildren<ActivateArena>(true))
            {
                // Activators marked forEnemy are skipped, so their enemy lists keep whatever key
                // the arena pass gave them.
                if (activator.forEnemy || activator.enemies == null) continue;
                foreach (var enemyObject in activator.enemies)
                {
                    if (!enemyObject) continue;
                    var arena = enemyObject.GetComponentInParent<Arena>();
                    Bind(enemyObject.transform, arena ? arena.GetInstanceID() : activator.GetInstanceID());
                }
            }
        }
    }

    internal static void Bind(Transform group, int key)
    {
        if (!group) return;
        foreach (var enemy in group.GetComponentsInChildren<EnemyIdentifier>(true))
            ExplicitEncounterKeys[enemy.GetInstanceID()] = key;
    }

    /// <summary>
    /// Clears both the claimed keys and the bindings, so claims and instance-ID mappings start
    /// fresh.
    /// </summary>
    internal static void Reset()
    {
        PlayedEncounterKeys.Clear();
        ExplicitEncounterKeys.Clear();
    }

    /// <summary>
    /// Returns true only for the first enemy to claim a key, because HashSet.Add returns false for
    /// a duplicate. Lookup order: explicit binding, then the Arena above an enclosing
    /// ActivateNextWave (or that wave object itself), then the transform parent, then the scene
    /// handle. For example, two unbound enemies under the same parent get true and then false.
    /// </summary>
    internal static bool TryClaim(EnemyIdentifier enemy)
    {
        if (!enemy) return false;
        if (ExplicitEncounterKeys.TryGetValue(enemy.GetInstanceID(), out int boundKey))
            return PlayedEncounterKeys.Add(boundKey);
        var activation = enemy.GetComponentInParent<ActivateNextWave>();
        int arena, key;
        if (activation)
        {
            var arenaBehaviour = activation.GetComponentInParent<Arena>();
            arena = arenaBehaviour ? arenaBehaviour.GetInstanceID() : activation.GetInstanceID();
        }
        else
        {
            key = enemy.transform.parent ? enemy.transform.parent.GetInstanceID() : enemy.gameObject.scene.handle;
            return PlayedEncounterKeys.Add(key);
        }
        return PlayedEncounterKeys.Add(arena);
    }
}

/// <summary>
/// Per-enemy component that holds enrage state flags and owns the rage effect object and its audio.
/// </summary>
sealed class UltraMiseryForcedEnrage : MonoBehaviour
{
    EnemyIdentifier enemy;
    GameObject rageEffect;
    /// <summary>
    /// Ensures UpdateBuffs runs at most once per component.
    /// </summary>
    bool modifiersInitialized;
    /// <summary>
    /// Records whether the one-time start pass has run for the current effect. That pass covers
    /// audio and non-looping particles. The flag resets when the effect is lost or cleaned up.
    /// </summary>
    bool presentationStarted;
    /// <summary>
    /// Makes CleanupPresentation idempotent. MaintainPresentation clears it again.
    /// </summary>
    bool presentationCleaned;
    /// <summary>
    /// Set once the audio gate has been consulted, so each enemy uses at most one claim.
    /// </summary>
    bool audioPolicyAssigned;
    bool allowRageAudio;
    bool rageAudioPlayed;
    internal bool DirectEnrageApplied { get; set; }
    internal bool NativeEnrageApplied { get; set; }
    internal bool GenericEnrageApplied { get; private set; }

    void Awake()
    {
        enemy = GetComponent<EnemyIdentifier>();
    }

    /// <summary>
    /// Can be called every refresh. Only the first call asks the gate, and later calls just rebind
    /// the enemy.
    /// </summary>
    internal void EnsureAudioPolicy(EnemyIdentifier target)
    {
        enemy = target;
        if (audioPolicyAssigned) return;
        audioPolicyAssigned = true;
        allowRageAudio = UltraMiseryEnrageAudioGate.TryClaim(enemy);
    }

    /// <summary>
    /// Applies the same audio policy to a source that is not part of rageEffect. When audio is
    /// allowed and not yet played, the source is started and marked played, even if it was disabled
    /// or had no clip.
    /// </summary>
    internal void HandleStandaloneRageAudio(AudioSource audio)
    {
        if (!audio) return;
        if (allowRageAudio && !rageAudioPlayed)
        {
            if (audio.enabled && audio.clip && !audio.isPlaying) audio.Play();
            rageAudioPlayed = true;
        }
        else if (audio.isPlaying) audio.Stop();
    }

    internal void ApplyGenericEnrage(EnemyIdentifier target)
    {
        enemy = target;
        GenericEnrageApplied = true;
        MaintainGenericEnrage();
    }

    /// <summary>
    /// Reapplies the enraged look on every refresh. It flags simplifiers, reuses an existing
    /// EnrageEffect under the enemy or instantiates the default one, then keeps the effect active
    /// and its particles running.
    /// </summary>
    internal void MaintainPresentation(EnemyIdentifier target)
    {
        enemy = target;
        if (!UltraMiseryState.IsActive || !enemy || enemy.dead) return;
        presentationCleaned = false;
        EnsureAudioPolicy(enemy);
        foreach (var simplifier in enemy.GetComponentsInChildren<EnemySimplifier>(true))
            simplifier.enraged = true;
        // A destroyed or missing effect resets presentationStarted, so the start pass runs again
        // for its replacement.
        if (!rageEffect)
        {
            presentationStarted = false;
            var enrage = enemy.GetComponentInChildren<EnrageEffect>(true);
            if (enrage) rageEffect = enrage.gameObject;
        }
        if (!rageEffect && MonoSingleton<DefaultReferenceManager>.Instance &&
            MonoSingleton<DefaultReferenceManager>.Instance.enrageEffect)
        {
            // The effect is anchored at the weak point when there is one, otherwise at the enemy
            // root.
            Transform parent = enemy.weakPoint ? enemy.weakPoint.transform : enemy.transform;
            float scale = CalculateEffectScale(enemy);
            rageEffect = UnityEngine.Object.Instantiate(
                MonoSingleton<DefaultReferenceManager>.Instance.enrageEffect, parent.position, Quaternion.identity);
            rageEffect.name = "UltraMisery Authentic Rage Effect";
            // worldPositionStays keeps the effect at the spawn position it was given.
            rageEffect.transform.SetParent(parent, true);
            // Multiplies the prefab's own scale by CalculateEffectScale.
            rageEffect.transform.localScale *= scale;
            MakePresentationNonInteractive(rageEffect);
            var enrage = rageEffect.GetComponentInChildren<EnrageEffect>(true);
            if (enrage) enrage.activated = true;
        }
        if (rageEffect)
        {
            // The defence-size helper is added only once per effect, and only for enemies
            // EarthmoverDefenceRules identifies.
            if (EarthmoverDefenceRules.IsDefence(enemy) && !rageEffect.GetComponent<UltraMiseryDefenceRageSize>())
                rageEffect.AddComponent<UltraMiseryDefenceRageSize>().Bind(enemy.weakPoint ? enemy.weakPoint.transform : enemy.transform);
            if (!rageEffect.activeSelf) rageEffect.SetActive(true);
            foreach (var particle in rageEffect.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!particle.gameObject.activeSelf) particle.gameObject.SetActive(true);
                // Particles that are already playing are left alone. After the first pass,
                // non-looping particles are not restarted, so one-shot bursts do not replay on
                // each refresh.
                if (particle.isPlaying || (presentationStarted && !particle.main.loop)) continue;
                particle.Play(true);
            }
            if (!presentationStarted)
            {
                foreach (var audio in rageEffect.GetComponentsInChildren<AudioSource>(true))
                {
                    if (allowRageAudio && !rageAudioPlayed)
                    {
                        if (audio.enabled && audio.clip && !audio.isPlaying) audio.Play();
                    }
                    else if (audio.isPlaying) audio.Stop();
                }
                // Marked played after the loop, so every audio source on the effect can start in
                // the same first pass.
                if (allowRageAudio && !rageAudioPlayed) rageAudioPlayed = true;
                presentationStarted = true;
            }
            else if (!allowRageAudio)
                foreach (var audio in rageEffect.GetComponentsInChildren<AudioSource>(true))
                    if (audio.isPlaying) audio.Stop();
        }
    }

    internal void CleanupPresentation()
    {
        // Repeated calls after cleanup do nothing until MaintainPresentation clears the flag.
        if (presentationCleaned) return;
        presentationCleaned = true;
        presentationStarted = false;
        if (rageEffect)
        {
            foreach (var enrage in rageEffect.GetComponentsInChildren<EnrageEffect>(true))
                enrage.noParticle = true;
            foreach (var particle in rageEffect.GetComponentsInChildren<ParticleSystem>(true))
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var audio in rageEffect.GetComponentsInChildren<AudioSource>(true)) audio.Stop();
            // Deactivated before Destroy because Unity defers destruction to the end of the frame,
            // so the effect disappears immediately.
            rageEffect.SetActive(false);
            UnityEngine.Object.Destroy(rageEffect);
            rageEffect = null;
        }
        if (enemy)
            foreach (var simplifier in enemy.GetComponentsInChildren<EnemySimplifier>(true))
                simplifier.enraged = false;
    }

    void OnDisable()
    {
        // A living enemy that is only temporarily disabled keeps its effect. Cleanup happens only
        // once the enemy is gone or dead.
        if (!enemy || enemy.dead) CleanupPresentation();
    }

    void OnDestroy()
    {
        CleanupPresentation();
    }

    /// <summary>
    /// Does nothing unless the generic fallback was chosen. It then keeps the presentation up and
    /// performs the one-time modifier refresh.
    /// </summary>
    internal void MaintainGenericEnrage()
    {
        if (!GenericEnrageApplied || !UltraMiseryState.IsActive || !enemy || enemy.dead) return;
        MaintainPresentation(enemy);
        EnsureModifierRefresh(enemy);
    }

    internal void EnsureModifierRefresh(EnemyIdentifier target)
    {
        enemy = target;
        if (modifiersInitialized || !enemy || enemy.dead) return;
        modifiersInitialized = true;
        enemy.UpdateBuffs(false, false);
    }

    /// <summary>
    /// Merges the bounds of all renderers, inactive ones included, and scales from their extents.
    /// Examples: magnitude 5 gives 1.75, 1 gives 0.35 clamped up to 0.5, and 20 gives 7 clamped
    /// down to 4. With no renderers the scale is 1.
    /// </summary>
    static float CalculateEffectScale(EnemyIdentifier target)
    {
        var renderers = target.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) return 1f;
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        return Mathf.Clamp(bounds.extents.magnitude * 0.35f, 0.5f, 4f);
    }

    internal static void MakePresentationNonInteractive(GameObject presentation)
    {
        if (!presentation) return;
        foreach (var transform in presentation.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = 2;
        foreach (var collider in presentation.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        foreach (var body in presentation.GetComponentsInChildren<Rigidbody>(true))
        {
            body.detectCollisions = false;
            body.isKinematic = true;
        }
    }
}

sealed class UltraMiseryApplied : MonoBehaviour
{
    EnemyIdentifier enemy;
    /// <summary>
    /// Both timers start at zero, so the first active Update runs both refreshes at once.
    /// </summary>
    float nextBuffRefresh;
    float nextEnrageRefresh;

    void Awake()
    {
        enemy = GetComponent<EnemyIdentifier>();
    }

    void Update()
    {
        if (!UltraMiseryState.IsActive || !enemy || enemy.dead || enemy.puppet) return;
        // Applied every frame rather than on the 0.25 s cadence.
        enemy.immuneToFriendlyFire = FriendlyFireRules.SuppressEnemyDamage;
        if (Time.time >= nextBuffRefresh)
        {
            nextBuffRefresh = Time.time + 0.25f;
            EnemyRules.MaintainForcedBuffs(enemy);
        }
        if (Time.time >= nextEnrageRefresh)
        {
            nextEnrageRefresh = Time.time + 0.5f;
            EnemyRules.RefreshEnrage(enemy);
        }
    }
}

static class EnemyRules
{
    /// <summary>
    /// Coroutine that waits one frame, then rechecks the mode and enemy state, since the enemy may
    /// have died or the mode may have turned off in between.
    /// </summary>
    internal static System.Collections.IEnumerator ApplyAfterEnemyStart(EnemyIdentifier enemy)
    {
        yield return null;
        if (!UltraMiseryState.IsActive || !enemy || enemy.dead || enemy.puppet) yield break;
        MaintainForcedBuffs(enemy);
        // These two types are made to count as kills while the mode is active.
        if (enemy.enemyType == EnemyType.UKSkeleton || enemy.enemyType == EnemyType.RadianceB) enemy.dontCountAsKills = false;
        RefreshEnrage(enemy);
        var drone = enemy.GetComponent<Drone>();
        if (drone) DroneDeathDropRules.RemoveDrop(drone);
    }

    /// <summary>
    /// Each buff is applied only when its flag is unset, so calling this every 0.25 s does not
    /// reapply buffs the enemy already has.
    /// </summary>
    internal static void MaintainForcedBuffs(EnemyIdentifier enemy)
    {
        if (!UltraMiseryState.IsActive || !enemy || enemy.dead || enemy.puppet) return;
        enemy.immuneToFriendlyFire = FriendlyFireRules.SuppressEnemyDamage;
        if (!enemy.sandified) enemy.Sandify(false);
        if (!enemy.speedBuff) enemy.SpeedBuff();
        if (!enemy.healthBuff) enemy.HealthBuff();
        if (!enemy.damageBuff) enemy.DamageBuff();
    }

    /// <summary>
    /// Enrage order: Virtue via its own rule and return; MaliciousFace; every IEnrage behaviour
    /// until one succeeds; Power and GabrielBase on every refresh; Mass, MinosPrime and
    /// SisyphusPrime once. If none of these marked the enemy native, the generic fallback is used.
    /// </summary>
    internal static void RefreshEnrage(EnemyIdentifier enemy)
    {
        if (!enemy || enemy.dead || enemy.puppet) return;
        // Virtues return before any marker is created, so they get no presentation or audio gating
        // from this path.
        if (enemy.enemyType == EnemyType.Virtue)
        {
            VirtueEnrageRules.EnsureNativeRage(enemy.GetComponent<Drone>());
            return;
        }
        var marker = enemy.GetComponent<UltraMiseryForcedEnrage>();
        if (!marker) marker = enemy.gameObject.AddComponent<UltraMiseryForcedEnrage>();
        marker.EnsureAudioPolicy(enemy);
        var maliciousFace = enemy.GetComponent<MaliciousFace>();
        // Reruns when native enrage has not been recorded yet or the face's own enrage has
        // dropped.
        if (maliciousFace && (!marker.NativeEnrageApplied || !maliciousFace.isEnraged))
            MaliciousFaceRules.EnsureNativeRage(maliciousFace);
        bool native = marker.NativeEnrageApplied;
        if (!marker.NativeEnrageApplied)
        {
            // The search includes inactive children. If no IEnrage is found, or every one throws,
            // the flag stays false and the search repeats on the next refresh.
            foreach (var behaviour in enemy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!(behaviour is IEnrage enrage)) continue;
                try
                {
                    var gutterman = behaviour as Gutterman;
                    // eternalRage is set before Enrage is called, on every matching behaviour.
                    if (gutterman) gutterman.eternalRage = true;
                    var swords = behaviour as SwordsMachine;
                    if (swords) swords.eternalRage = true;
                    if (!enrage.isEnraged) enrage.Enrage();
                    native = true;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Native enrage failed for {enemy.enemyType}: {e.Message}"); }
            }
            marker.NativeEnrageApplied = native;
        }
        var gutter = enemy.GetComponent<Gutterman>();
        if (gutter)
        {
            // currentEnrageEffect is private, so Traverse reads it. A null source is ignored by
            // HandleStandaloneRageAudio.
            var currentRageAudio = Traverse.Create(gutter).Field("currentEnrageEffect").GetValue<AudioSource>();
            marker.HandleStandaloneRageAudio(currentRageAudio);
        }
        // Power and GabrielBase are rechecked every refresh, and each calls EnrageNow only while
        // not enraged.
        var power = enemy.GetComponent<Power>();
        if (power)
        {
            if (!power.enraged) power.EnrageNow();
            marker.DirectEnrageApplied = true;
            marker.NativeEnrageApplied = true;
            native = true;
        }
        var gabriel = enemy.GetComponent<GabrielBase>();
        if (gabriel)
        {
            if (!gabriel.enraged) { gabriel.enraged = true; gabriel.EnrageNow(); }
            marker.DirectEnrageApplied = true;
            marker.NativeEnrageApplied = true;
            native = true;
        }
        // Mass, MinosPrime and SisyphusPrime run once, because DirectEnrageApplied gates them.
        // MinosPrime and SisyphusPrime call Enrage without first checking state.
        if (!marker.DirectEnrageApplied)
        {
            var mass = enemy.GetComponent<Mass>();
            if (mass)
            {
                if (!mass.currentEnrageEffect) mass.Enrage();
                marker.DirectEnrageApplied = true;
                marker.NativeEnrageApplied = true;
                native = true;
            }
            var minosPrime = enemy.GetComponent<MinosPrime>();
            if (minosPrime)
            {
                minosPrime.Enrage();
                marker.DirectEnrageApplied = true;
                marker.NativeEnrageApplied = true;
                native = true;
            }
            var sisyPrime = enemy.GetComponent<SisyphusPrime>();
            if (sisyPrime) { sisyPrime.Enrage(); marker.DirectEnrageApplied = true; marker.NativeEnrageApplied = true; native = true; }
        }
        else native = true;
        // Chooses the generic fallback only when every native path failed. On later refreshes it
        // is maintained rather than reapplied.
        if (!native) marker.ApplyGenericEnrage(enemy);
        else if (marker.GenericEnrageApplied) marker.MaintainGenericEnrage();
        // Presentation and the one-time modifier refresh cover every non-Virtue enemy, whether its
        // enrage is native or generic.
        marker.MaintainPresentation(enemy);
        marker.EnsureModifierRefresh(enemy);
    }

    /// <summary>
    /// The owning enemy is found with GetComponentInParent, so source may be a child behaviour.
    /// Returns true only for a living enemy whose marker recorded native enrage.
    /// </summary>
    internal static bool ShouldPreventNativeUnEnrage(Component source)
    {
        if (!UltraMiseryState.IsActive || !source) return false;
        var enemy = source.GetComponentInParent<EnemyIdentifier>();
        if (!enemy || enemy.dead) return false;
        var marker = enemy.GetComponent<UltraMiseryForcedEnrage>();
        return marker && marker.NativeEnrageApplied;
    }

    internal static bool ShouldPreventDuplicateNativeEnrage(Component source)
    {
        if (!UltraMiseryState.IsActive || !source) return false;
        var enemy = source.GetComponentInParent<EnemyIdentifier>();
        if (!enemy || enemy.dead) return false;
        var marker = enemy.GetComponent<UltraMiseryForcedEnrage>();
        return marker && marker.NativeEnrageApplied;
    }

    /// <summary>
    /// The first three rules run before the guard, so they apply even when the mode is off or the
    /// enemy was already handled. The UltraMiseryApplied check stops an enemy from being queued
    /// twice.
    /// </summary>
    internal static void EnsureApplied(EnemyIdentifier enemy)
    {
        FireImmunityRules.Clear(enemy);
        SupportEnemyCombatRules.EnsureVisionTarget(enemy);
        MarkedForDeathRules.ApplyToEnemy(enemy);
        if (!UltraMiseryState.IsActive || !enemy || enemy.dead || enemy.puppet ||
            enemy.GetComponent<UltraMiseryApplied>()) return;
        enemy.gameObject.AddComponent<UltraMiseryApplied>();
        Plugin.Instance.QueueEnemyRules(enemy);
    }
}

[HarmonyPatch(typeof(EnemyIdentifier), "UpdateModifiers")]
static class UniversalEnrageModifierPatch
{
    /// <summary>
    /// Applies only to generic-enraged enemies without native enrage, nudging each total by one
    /// percent. For example, a speed modifier of 1.5 becomes 1.515.
    /// </summary>
    static void Postfix(EnemyIdentifier __instance)
    {
        if (!UltraMiseryState.IsActive || !__instance) return;
        var marker = __instance.GetComponent<UltraMiseryForcedEnrage>();
        if (!marker || !marker.GenericEnrageApplied || marker.NativeEnrageApplied) return;
        __instance.totalSpeedModifier *= 1.01f;
        __instance.totalDamageModifier *= 1.01f;
    }
}

[HarmonyPatch]
static class NativeEnragePersistencePatch
{
    /// <summary>
    /// Covers the UnEnrage methods of six enemy types, all handled by the one prefix below.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(V2), nameof(V2.UnEnrage));
        yield return AccessTools.Method(typeof(Mindflayer), nameof(Mindflayer.UnEnrage));
        yield return AccessTools.Method(typeof(SpiderBody), nameof(SpiderBody.UnEnrage));
        yield return AccessTools.Method(typeof(StatueBoss), nameof(StatueBoss.UnEnrage));
        yield return AccessTools.Method(typeof(Gutterman), nameof(Gutterman.UnEnrage));
        yield return AccessTools.Method(typeof(SwordsMachine), nameof(SwordsMachine.UnEnrage));
    }

    /// <summary>
    /// __instance is typed object because the targets belong to unrelated classes. Returning false
    /// skips UnEnrage, so native enrage persists.
    /// </summary>
    static bool Prefix(object __instance) => !EnemyRules.ShouldPreventNativeUnEnrage(__instance as Component);
}
}
