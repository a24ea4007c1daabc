/*
 * Turns decorative statues (Cerberus StatueFake, MannequinPoses and mesh statues) into live
 * enemies when an encounter starts or the player comes near. CacheScene and the Register overloads
 * collect decorations, and the activation entry points choose which ones belong to a wave, either
 * by hierarchy or by lying within 32 units of an anchor point. ConvertDecoration sends Mannequins
 * through a queue that is drained nearest-first at a fixed interval. Other types go straight to
 * AwakenThenConvert, which plays an entrance and then calls CompleteConversion to reuse a nearby
 * authored enemy or spawn a prefab. Static sets shared by all paths track finished, in-flight and
 * per-wave pending conversions, and Reset clears them and bumps a generation counter so an old
 * drain coroutine stops.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraMisery;

static class StatueEncounterRules
{
    /// <summary>
    /// World-unit radius used both for anchor matching and for player proximity; it is always
    /// compared squared, 32 * 32 = 1024.
    /// </summary>
    const float EncounterRadius = 32f;
    /// <summary>
    /// Instance IDs of decorations whose conversion finished or was handed to the statue's own
    /// activation; every path checks this set, so a decoration converts at most once until Reset.
    /// </summary>
    static readonly HashSet<int> ConvertedDecorations = new HashSet<int>();
    /// <summary>
    /// Mannequin conversions waiting their turn in DrainMannequins.
    /// </summary>
    static readonly List<PendingMannequin> PendingMannequins = new List<PendingMannequin>();
    /// <summary>
    /// IDs of decorations with a conversion queued or running; ConvertDecoration relies on
    /// HashSet.Add returning false to reject a second request for the same decoration.
    /// </summary>
    static readonly HashSet<int> AwakeningDecorations = new HashSet<int>();
    /// <summary>
    /// Wave instance ID mapped to the number of queued or running awakenings; a wave with none has
    /// no key, which is what HasPendingAwakening tests.
    /// </summary>
    static readonly Dictionary<int, int> AwakeningWaves = new Dictionary<int, int>();
    /// <summary>
    /// Enemies already handed to a conversion, so FindAuthoredEnemy never gives one enemy to two
    /// statues.
    /// </summary>
    static readonly HashSet<int> ClaimedEnemies = new HashSet<int>();
    /// <summary>
    /// Waves currently inside ActivateDecorations; a nested call for the same wave returns at once.
    /// </summary>
    static readonly HashSet<int> ProcessingWaves = new HashSet<int>();
    static readonly List<StatueFake> CachedCerberusDecorations = new List<StatueFake>();
    static readonly List<UltraMiseryMeshStatue> CachedMeshDecorations = new List<UltraMiseryMeshStatue>();
    static readonly List<MannequinPoses> CachedMannequinDecorations = new List<MannequinPoses>();
    /// <summary>
    /// Earliest Time.time at which AwakenThenConvert may reveal the next Mannequin.
    /// </summary>
    static float nextActualMannequinActivation;
    /// <summary>
    /// 1 / 1.5 is about 0.667 seconds, so at most 1.5 Mannequins appear per second.
    /// </summary>
    internal const float MannequinActivationInterval = 1f / 1.5f;
    static bool mannequinQueueRunning;
    /// <summary>
    /// Reset increments this; DrainMannequins captures the value at start and stops once it
    /// differs, so a coroutine from before Reset neither keeps draining nor clears
    /// mannequinQueueRunning for a newer run.
    /// </summary>
    static int mannequinQueueGeneration;
    /// <summary>
    /// -1 means no scene handle is held; IsCacheable adopts the scene of the first valid decoration
    /// while it is -1.
    /// </summary>
    static int cachedSceneHandle = -1;

    /// <summary>
    /// Id and WaveId are captured when queued, so the counters can still be released after
    /// Decoration is destroyed.
    /// </summary>
    sealed class PendingMannequin
    {
        internal MonoBehaviour Decoration;
        internal Transform Wave;
        internal int Id;
        internal int WaveId;
    }

    /// <summary>
    /// Stays true from the moment a decoration in this wave is queued or starts awakening until its
    /// AwakenThenConvert finishes, because the count is keyed by the same wave transform ID.
    /// </summary>
    internal static bool HasPendingAwakening(ActivateNextWave wave) =>
        wave && AwakeningWaves.ContainsKey(wave.transform.GetInstanceID());

    /// <summary>
    /// Running AwakenThenConvert coroutines are not stopped here; they recheck
    /// UltraMiseryState.IsActive and the decoration after each wait.
    /// </summary>
    internal static void Reset()
    {
        nextActualMannequinActivation = 0f;
        PendingMannequins.Clear();
        mannequinQueueRunning = false;
        mannequinQueueGeneration++;
        ConvertedDecorations.Clear();
        AwakeningDecorations.Clear();
        AwakeningWaves.Clear();
        ClaimedEnemies.Clear();
        ProcessingWaves.Clear();
        CachedCerberusDecorations.Clear();
        CachedMeshDecorations.Clear();
        CachedMannequinDecorations.Clear();
        cachedSceneHandle = -1;
    }

    internal static void CacheScene(Scene scene)
    {
        // An inactive mode or an unloaded scene leaves the cache untouched.
        if(!UltraMiseryState.IsActive || !scene.IsValid() || !scene.isLoaded) return;
        cachedSceneHandle = scene.handle;
        MeshStatueDiscovery.Capture(scene);
        // FindObjectsOfTypeAll also returns inactive objects and assets; IsCacheable drops any
        // that lack a valid, loaded scene.
        foreach(StatueFake decoration in Resources.FindObjectsOfTypeAll<StatueFake>())
            Register(decoration);
        foreach(MannequinPoses decoration in Resources.FindObjectsOfTypeAll<MannequinPoses>())
            Register(decoration);
        Plugin.Log.LogDebug($"Cached {CachedCerberusDecorations.Count} decorative Cerberus and " +
            $"{CachedMannequinDecorations.Count} decorative Mannequins for {scene.name}.");
    }

    internal static void Register(UltraMiseryMeshStatue decoration)
    {
        if(IsCacheable(decoration) && !CachedMeshDecorations.Contains(decoration))
            CachedMeshDecorations.Add(decoration);
    }

    internal static void Register(StatueFake decoration)
    {
        if(IsCacheable(decoration) && !CachedCerberusDecorations.Contains(decoration))
            CachedCerberusDecorations.Add(decoration);
    }

    internal static void Register(MannequinPoses decoration)
    {
        // A MannequinPoses under an EnemyIdentifier belongs to a real enemy, not a decoration.
        if(decoration && decoration.GetComponentInParent<EnemyIdentifier>(true)) return;
        if(IsCacheable(decoration) && !CachedMannequinDecorations.Contains(decoration))
            CachedMannequinDecorations.Add(decoration);
    }

    internal static void ActivateForArena(ActivateArena arena)
    {
        if(!UltraMiseryState.IsActive || !arena || arena.forEnemy ||
            arena.enemies == null || arena.enemies.Length == 0) return;
        Transform wave = FindWave(arena.enemies);
        if(!wave) return;
        // Anchors are the authored enemy positions and every EnemyIdentifier under the wave; the
        // arena's own position is added so decorations near the trigger also qualify.
        List<Vector3> anchors = BuildAnchors(wave, arena.enemies);
        anchors.Add(arena.transform.position);
        ActivateDecorations(wave, anchors);
    }

    internal static void ActivateForNextWave(ActivateNextWave controller, int currentEnemy)
    {
        if(!UltraMiseryState.IsActive || !controller || controller.nextEnemies == null ||
            currentEnemy < 0 || currentEnemy >= controller.nextEnemies.Length) return;
        GameObject next = controller.nextEnemies[currentEnemy];
        if(!next) return;
        // The next entry is either the wave itself (it carries ActivateNextWave) or an enemy
        // inside it, whose parent is then taken as the wave.
        Transform wave = next.GetComponent<ActivateNextWave>()
            ? next.transform
            : next.transform.parent;
        if(!wave) return;
        ActivateDecorations(wave, BuildAnchors(wave, controller.nextEnemies));
    }

    // Covers a wave pre-activated by ActivateArena whose Animator start outran
    // the Harmony prefix. ProcessingWaves is the idempotency boundary; a
    // decoration already converted in this attempt is rejected, so the later
    // activation path cannot convert it a second time.
    internal static void ActivateForStartedEnemy(EnemyIdentifier enemy)
    {
        // Mesh decorations are not considered by ActivateDecorations, so with both other caches
        // empty there is nothing to match.
        if(!UltraMiseryState.IsActive || !enemy || enemy.dead ||
            !enemy.gameObject.activeInHierarchy ||
            (CachedCerberusDecorations.Count == 0 &&
             CachedMannequinDecorations.Count == 0)) return;
        ActivateNextWave wave = enemy.GetComponentInParent<ActivateNextWave>();
        if(!wave) return;
        // With a null authored list, anchors come only from the wave's EnemyIdentifiers, plus the
        // started enemy's own position.
        List<Vector3> anchors = BuildAnchors(wave.transform, null);
        anchors.Add(enemy.transform.position);
        ActivateDecorations(wave.transform, anchors);
    }

    static Transform FindWave(GameObject[] enemies)
    {
        // Returns the first usable entry's wave: the entry itself if it carries ActivateNextWave,
        // otherwise its parent; parentless entries without the component are skipped.
        foreach(GameObject enemy in enemies) {
            if(!enemy) continue;
            // ActivateArena.enemies can either be the authored wave child or its
            // initially inactive EnemyIdentifier.
            ActivateNextWave exact = enemy.GetComponent<ActivateNextWave>();
            if(exact) return exact.transform;
            if(enemy.transform.parent) return enemy.transform.parent;
        }
        return null;
    }

    static List<Vector3> BuildAnchors(Transform wave, GameObject[] authoredEnemies)
    {
        // Positions can repeat when an authored enemy is also a wave child, which only costs a
        // repeated distance test; with nothing found the wave's own position is the single anchor.
        List<Vector3> anchors = new List<Vector3>();
        if(authoredEnemies != null)
            foreach(GameObject enemy in authoredEnemies)
                if(enemy) anchors.Add(enemy.transform.position);
        if(wave) {
            foreach(EnemyIdentifier enemy in wave.GetComponentsInChildren<EnemyIdentifier>(true))
                if(enemy) anchors.Add(enemy.transform.position);
            if(anchors.Count == 0) anchors.Add(wave.position);
        }
        return anchors;
    }

    /// <summary>
    /// ActivateNearPlayer passes false, so a parent used as the encounter does not sweep in all its
    /// children and only distance to the anchors counts.
    /// </summary>
    static void ActivateDecorations(Transform wave, List<Vector3> anchors,
        bool includeHierarchy = true)
    {
        if(!wave || anchors == null || anchors.Count == 0) return;
        int waveId = wave.GetInstanceID();
        if(!ProcessingWaves.Add(waveId)) return;

        List<StatueFake> cerberus = new List<StatueFake>();
        // Iterates backwards so RemoveAt on destroyed entries does not skip the next item.
        for(int i = CachedCerberusDecorations.Count - 1; i >= 0; i--) {
            StatueFake decoration = CachedCerberusDecorations[i];
            if(!decoration) { CachedCerberusDecorations.RemoveAt(i); continue; }
            if(IsEncounterDecoration(decoration, wave, anchors, includeHierarchy))
                cerberus.Add(decoration);
        }
        List<MannequinPoses> mannequins = new List<MannequinPoses>();
        for(int i = CachedMannequinDecorations.Count - 1; i >= 0; i--) {
            MannequinPoses decoration = CachedMannequinDecorations[i];
            if(!decoration) { CachedMannequinDecorations.RemoveAt(i); continue; }
            if(IsEncounterDecoration(decoration, wave, anchors, includeHierarchy))
                mannequins.Add(decoration);
        }

        // The finally removes the wave from ProcessingWaves even on the early return when nothing
        // converted.
        try {
            int converted = 0;
            foreach(StatueFake decoration in cerberus)
                if(ConvertDecoration(decoration, EnemyType.Cerberus, wave)) converted++;
            foreach(MannequinPoses decoration in mannequins)
                if(ConvertDecoration(decoration, EnemyType.Mannequin, wave)) converted++;
            // converted counts awakenings started or queued, not enemies already spawned;
            // CountEnemies is called again by AwakenThenConvert after each enemy appears.
            if(converted == 0) return;
            ActivateNextWave controller = wave
                ? wave.GetComponent<ActivateNextWave>()
                : null;
            if(controller) controller.CountEnemies();
            Plugin.Log.LogInfo($"Activated {converted} decorative Cerberus/Mannequin statues in encounter {(wave ? wave.name : "standalone statue")}.");
        } finally {
            ProcessingWaves.Remove(waveId);
        }
    }

    static bool IsCacheable(MonoBehaviour decoration)
    {
        // Inactive mode, a destroyed object, or an asset without a loaded scene cannot be cached.
        if(!UltraMiseryState.IsActive || !decoration ||
            !decoration.gameObject.scene.IsValid() ||
            !decoration.gameObject.scene.isLoaded) return false;
        if(cachedSceneHandle < 0)
            cachedSceneHandle = decoration.gameObject.scene.handle;
        return true;
    }

    internal static void ActivateNearPlayer()
    {
        // In custom levels or sandbox ActivateAllPresentStatues returns at once, so the proximity
        // and sight pass below is then the only way Mannequins convert here.
        if(!UltraMiseryState.IsActive || !NewMovement.Instance) return;
        ActivateAllPresentStatues();
        Vector3 player = NewMovement.Instance.transform.position;
        List<MonoBehaviour> mannequins = new List<MonoBehaviour>();
        // Works on a copy because ActivateDecorations removes destroyed entries from
        // CachedMannequinDecorations while this loop runs.
        mannequins.AddRange(CachedMannequinDecorations);
        foreach(MonoBehaviour decoration in mannequins) {
            if(!decoration || !IsPresentDecoration(decoration) ||
                ConvertedDecorations.Contains(decoration.GetInstanceID())) continue;
            // EncounterRadius (32 units), compared squared as 1024.
            if(Vector3.SqrMagnitude(decoration.transform.position - player) > EncounterRadius * EncounterRadius)
                continue;
            // The sight line runs from one unit above the player to one unit above the statue; any
            // hit on the environment mask blocks it.
            Vector3 aimPoint = decoration.transform.position + Vector3.up;
            if(Physics.Linecast(
                player + Vector3.up,
                aimPoint,
                LayerMaskDefaults.Get(LMD.Environment),
                QueryTriggerInteraction.Ignore)) continue;
            // The parent becomes the encounter key for ProcessingWaves and CountEnemies; a root
            // decoration serves as its own.
            Transform encounter = decoration.transform.parent
                ? decoration.transform.parent
                : decoration.transform;
            ActivateDecorations(encounter, new List<Vector3>
            {
                decoration.transform.position
            }, false);
        }
    }

    internal static void ActivateAllPresentStatues()
    {
        // Converts every present cached decoration in the active scene with no distance or sight
        // test; custom levels and sandbox are excluded.
        if(!UltraMiseryState.IsActive || SceneHelper.IsPlayingCustom ||
            SandboxNavmesh.Instance) return;
        List<MonoBehaviour> cached = new List<MonoBehaviour>();
        cached.AddRange(CachedCerberusDecorations);
        cached.AddRange(CachedMannequinDecorations);
        cached.AddRange(CachedMeshDecorations);
        foreach(MonoBehaviour decoration in cached) {
            if(!decoration || decoration.gameObject.scene != SceneManager.GetActiveScene() ||
                !IsPresentDecoration(decoration)) continue;
            ActivateNextWave wave =
                decoration.GetComponentInParent<ActivateNextWave>();
            // The nearest ActivateNextWave ancestor wins, else the parent; a root decoration gets
            // a null root and its conversion tracks no wave.
            Transform root = wave ? wave.transform : decoration.transform.parent;
            EnemyType type;
            if(decoration is UltraMiseryMeshStatue mesh) type = mesh.Type;
            else if(decoration is MannequinPoses) type = EnemyType.Mannequin;
            else type = EnemyType.Cerberus;
            ConvertDecoration(decoration, type, root);
        }
    }

    static bool IsEncounterDecoration(MonoBehaviour decoration, Transform wave,
        List<Vector3> anchors, bool includeHierarchy)
    {
        // Rejects destroyed, unloaded, invisible and already converted decorations before any
        // geometry test.
        if(!decoration ||
            !decoration.gameObject.scene.IsValid() ||
            !decoration.gameObject.scene.isLoaded ||
            !IsPresentDecoration(decoration) ||
            ConvertedDecorations.Contains(decoration.GetInstanceID())) return false;
        if(includeHierarchy && (decoration.transform == wave ||
            decoration.transform.IsChildOf(wave))) return true;
        const float radius2 = EncounterRadius * EncounterRadius;
        // Example: an anchor at the origin accepts a decoration at (0, 0, 30), since 900 <= 1024,
        // but not one at (0, 0, 33), since 1089 > 1024.
        foreach(Vector3 anchor in anchors)
            if((decoration.transform.position - anchor).sqrMagnitude <= radius2) return true;
        return false;
    }

    /// <summary>
    /// Present means visible: the object and its first Animator are active, and at least one
    /// enabled, active, non-particle Renderer sits under that Animator.
    /// </summary>
    static bool IsPresentDecoration(MonoBehaviour decoration)
    {
        if(decoration is MannequinPoses && decoration.GetComponentInParent<EnemyIdentifier>(true))
            return false;
        if(!decoration || !decoration.gameObject.activeInHierarchy) return false;
        // Mesh decorations have no Animator; presence is their decorative body.
        if(decoration is UltraMiseryMeshStatue mesh) return mesh.HasBody;
        Animator animator = decoration.GetComponentInChildren<Animator>();
        if(!animator || !animator.gameObject.activeInHierarchy) return false;
        foreach(Renderer renderer in
            animator.GetComponentsInChildren<Renderer>())
            if(renderer && renderer.enabled &&
                renderer.gameObject.activeInHierarchy &&
                !(renderer is ParticleSystemRenderer)) return true;
        return false;
    }

    static bool ConvertDecoration(MonoBehaviour decoration, EnemyType type,
        Transform wave)
    {
        // Returns true once an awakening is queued or started, not when an enemy exists;
        // AwakeningDecorations.Add both tests and marks the decoration as in flight.
        if(!decoration || ConvertedDecorations.Contains(decoration.GetInstanceID()) ||
            !AwakeningDecorations.Add(decoration.GetInstanceID())) return false;
        float activateAt = Time.time;
        if(type == EnemyType.Mannequin)
        {
            int waveId = wave ? wave.GetInstanceID() : 0;
            PendingMannequins.Add(new PendingMannequin
            {
                Decoration = decoration,
                Wave = wave,
                Id = decoration.GetInstanceID(),
                WaveId = waveId
            });
            if(waveId != 0)
            {
                // TryGetValue leaves pending at 0 when the wave has no entry yet.
                AwakeningWaves.TryGetValue(waveId, out int pending);
                AwakeningWaves[waveId] = pending + 1;
            }
            // Only one drain coroutine runs at a time; later Mannequins simply join the list.
            if(!mannequinQueueRunning)
            {
                mannequinQueueRunning = true;
                Plugin.Instance.StartCoroutine(
                    DrainMannequins(mannequinQueueGeneration));
            }
            return true;
        }
        Plugin.Instance.StartCoroutine(
            AwakenThenConvert(decoration, type, wave, activateAt));
        return true;
    }

    /// <summary>
    /// Waits one frame so Mannequins queued in the same frame compete together, then each pass
    /// drops invalid entries, picks the one nearest the player (the origin when there is no
    /// player), starts its awakening and waits MannequinActivationInterval.
    /// </summary>
    static IEnumerator DrainMannequins(int generation)
    {
        yield return null;
        while(generation == mannequinQueueGeneration && PendingMannequins.Count > 0)
        {
            Vector3 player = NewMovement.Instance
                ? NewMovement.Instance.transform.position
                : Vector3.zero;
            int next = -1;
            float bestDistance = float.PositiveInfinity;
            for(int i = PendingMannequins.Count - 1; i >= 0; i--)
            {
                PendingMannequin pending = PendingMannequins[i];
                if(!UltraMiseryState.IsActive || !pending.Decoration ||
                    !IsPresentDecoration(pending.Decoration))
                {
                    // Dropping an entry releases both its wave count and its in-flight mark, so
                    // the decoration can be requested again later.
                    ReleaseQueuedWave(pending);
                    AwakeningDecorations.Remove(pending.Id);
                    PendingMannequins.RemoveAt(i);
                }
            }
            for(int i = 0; i < PendingMannequins.Count; i++)
            {
                float distance =
                    (PendingMannequins[i].Decoration.transform.position - player).sqrMagnitude;
                if(distance < bestDistance)
                {
                    bestDistance = distance;
                    next = i;
                }
            }
            // next stays -1 only when pruning emptied the list.
            if(next < 0) break;
            PendingMannequin pendingMannequin = PendingMannequins[next];
            PendingMannequins.RemoveAt(next);
            // The queued count is released just before AwakenThenConvert starts; that coroutine
            // runs synchronously up to its first yield and re-adds the count, so the wave never
            // looks idle in between.
            ReleaseQueuedWave(pendingMannequin);
            Plugin.Instance.StartCoroutine(AwakenThenConvert(
                pendingMannequin.Decoration, EnemyType.Mannequin,
                pendingMannequin.Wave, Time.time));
            yield return new WaitForSeconds(MannequinActivationInterval);
        }
        if(generation == mannequinQueueGeneration) mannequinQueueRunning = false;
    }

    static void ReleaseQueuedWave(PendingMannequin pending)
    {
        // Decrements, and removes the key at 1 or below, so a missing key always means nothing
        // pending.
        if(pending.WaveId == 0 ||
            !AwakeningWaves.TryGetValue(pending.WaveId, out int pendingCount))
            return;
        if(pendingCount <= 1) AwakeningWaves.Remove(pending.WaveId);
        else AwakeningWaves[pending.WaveId] = pendingCount - 1;
    }

    static IEnumerator AwakenThenConvert(MonoBehaviour decoration, EnemyType type,
        Transform wave, float activateAt)
    {
        // Registers this awakening in AwakeningWaves; the finally undoes that, clears the
        // in-flight mark and restores the Animator's fireEvents and the script's enabled state
        // captured below.
        int id = decoration.GetInstanceID();
        int waveId = wave ? wave.GetInstanceID() : 0;
        if(waveId != 0)
        {
            AwakeningWaves.TryGetValue(waveId, out int pending);
            AwakeningWaves[waveId] = pending + 1;
        }
        Animator animator = decoration.GetComponentInChildren<Animator>();
        bool events = animator && animator.fireEvents;
        bool scriptEnabled = decoration.enabled;
        try {
            float remaining = activateAt - Time.time;
            // Both callers pass the current Time.time, so this wait is skipped and only the next
            // one-frame yield delays the check.
            if(remaining > 0f) yield return new WaitForSeconds(remaining);
            yield return null; // Decoration can despawn during an activation delay.
            if(!decoration || !UltraMiseryState.IsActive || !IsPresentDecoration(decoration))
                yield break;
            if(type == EnemyType.Mannequin)
            {
                // Reveal actual enemy spawns one at a time so encounter
                // registration/completion counting retains its original order.
                while(Time.time < nextActualMannequinActivation)
                {
                    yield return new WaitForSeconds(nextActualMannequinActivation - Time.time);
                    if(!decoration || !UltraMiseryState.IsActive ||
                        !IsPresentDecoration(decoration)) yield break;
                }
                nextActualMannequinActivation = Time.time + MannequinActivationInterval;
            }
            StatueFake authoredStatue = decoration as StatueFake;
            // A StatueFake that is in level 0-5 or whose onComplete activates an enemy runs its
            // own Activate; it is marked converted first so no replacement is spawned, and the
            // coroutine waits until it deactivates or 20 seconds pass.
            if(authoredStatue && (IsZeroFive() || HasAuthoredEnemyActivation(authoredStatue.onComplete)))
            {
                ConvertedDecorations.Add(id);
                authoredStatue.enabled = true;
                if(animator) { animator.enabled = true; animator.fireEvents = true; }
                if(!authoredStatue.beingActivated) authoredStatue.Activate();
                float wait = 0f;
                while(authoredStatue && authoredStatue.gameObject.activeInHierarchy &&
                    wait < 20f) { wait += Time.deltaTime; yield return null; }
                yield break;
            }
            // A Cerberus with an Awaken state replays it with its script disabled and animation
            // events off, waiting at most 12 seconds through WaitForEntrance.
            if(type == EnemyType.Cerberus && animator &&
                animator.HasState(0, Animator.StringToHash("Awaken")))
            {
                // Replay the natural entrance on this decoration without its OnBecameVisible SlowUpdate.
                decoration.CancelInvoke();
                decoration.enabled = false;
                animator.enabled = true;
                animator.fireEvents = false;
                animator.speed = 1f;
                animator.Play("Awaken", 0, 0f);
                yield return null;
                yield return WaitForEntrance(animator, "Awaken");
            }
            // The decoration may have been destroyed, or the mode turned off, during the entrance.
            if(!decoration || !UltraMiseryState.IsActive) yield break;
            // CountEnemies runs only after a successful conversion so the wave includes the new
            // enemy.
            if(CompleteConversion(decoration, type, wave) && wave)
            {
                ActivateNextWave controller = wave.GetComponent<ActivateNextWave>();
                if(controller) controller.CountEnemies();
            }
        } finally {
            AwakeningDecorations.Remove(id);
            if(waveId != 0 && AwakeningWaves.TryGetValue(waveId, out int pending))
            {
                if(pending <= 1) AwakeningWaves.Remove(waveId);
                else AwakeningWaves[waveId] = pending - 1;
            }
            if(animator) animator.fireEvents = events;
            // The decoration is usually destroyed by CompleteConversion, so its state is restored
            // only if it still exists.
            if(decoration) decoration.enabled = scriptEnabled;
        }
    }

    static IEnumerator WaitForEntrance(Animator animator, string state)
    {
        // Ends when the Animator leaves the state, reaches normalizedTime 1 (one full play),
        // becomes inactive, or 12 seconds elapse.
        float elapsed = 0f;
        while(animator && animator.gameObject.activeInHierarchy && elapsed < 12f) {
            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
            if(!current.IsName(state) || current.normalizedTime >= 1f) yield break;
            elapsed += Time.deltaTime;
            yield return null;
        }
    }

    // Level 0-5's authored Cerberus statues keep their own activation.
    static bool IsZeroFive() => !SceneHelper.IsPlayingCustom &&
        (SceneHelper.CurrentScene == "Level 0-5" ||
         (StatsManager.Instance && StatsManager.Instance.levelNumber == 5));

    static bool HasAuthoredEnemyActivation(UltrakillEvent activation)
    {
        // True when any direct activation target, or any persistent onActivate listener's
        // GameObject (or a listener component's GameObject), contains an EnemyIdentifier, inactive
        // ones included; listeners added at runtime are not counted by GetPersistentEventCount.
        if(activation == null) return false;
        if(activation.toActivateObjects != null)
            foreach(GameObject target in activation.toActivateObjects)
                if(target && target.GetComponentInChildren<EnemyIdentifier>(true)) return true;
        if(activation.onActivate != null)
            for(int i = 0; i < activation.onActivate.GetPersistentEventCount(); i++) {
                UnityEngine.Object value = activation.onActivate.GetPersistentTarget(i);
                GameObject target = value as GameObject;
                if(value is Component component) target = component.gameObject;
                if(target && target.GetComponentInChildren<EnemyIdentifier>(true)) return true;
            }
        return false;
    }

    // Plays the Mannequin's Landing entrance while its scripts are disabled.
    static IEnumerator PlayMannequinEntrance(EnemyIdentifier enemy)
    {
        yield return null; // Allow native OnEnable pose/SlowUpdate initialisation.
        if(!enemy || enemy.dead) yield break;
        Mannequin mannequin = enemy.GetComponent<Mannequin>();
        Enemy body = enemy.GetComponent<Enemy>();
        Animator animator = enemy.GetComponentInChildren<Animator>();
        if(!mannequin || !body || !animator) yield break;
        if(!animator.HasState(0, Animator.StringToHash("Landing"))) yield break;
        // The original enabled states are restored in the finally only while the enemy lives;
        // SlowUpdate is invoked again because CancelInvoke cleared its pending call.
        bool mannequinEnabled = mannequin.enabled;
        bool bodyEnabled = body.enabled;
        try {
            mannequin.enabled = false;
            body.enabled = false;
            mannequin.CancelInvoke();
            animator.Play("Landing", 0, 0f);
            yield return null;
            yield return WaitForEntrance(animator, "Landing");
        } finally {
            if(enemy && !enemy.dead) {
                if(body) body.enabled = bodyEnabled;
                if(mannequin) {
                    mannequin.enabled = mannequinEnabled;
                    if(mannequinEnabled) mannequin.Invoke("SlowUpdate", 0f);
                }
            }
        }
    }

    static bool CompleteConversion(MonoBehaviour decoration, EnemyType type,
        Transform wave)
    {
        // A second completion for the same decoration is refused, so a decoration never yields two
        // enemies.
        if(!decoration || ConvertedDecorations.Contains(decoration.GetInstanceID())) return false;
        Vector3 spawnPosition = StatueSpawnRules.SpawnInFront(type)
            ? StatueSpawnRules.PowerPosition(decoration)
            : decoration.transform.position;
        Quaternion spawnRotation = type == EnemyType.Power
            ? StatueSpawnRules.PowerRotation(decoration.transform)
            : decoration.transform.rotation;
        // A Ferryman always spawns fresh; other types first look for an unclaimed authored enemy.
        EnemyIdentifier enemy = type == EnemyType.Ferryman ? null :
            FindAuthoredEnemy(decoration.transform, type, wave);
        if(!enemy)
        {
            // Level 0-5 Cerberus statues never get a spawned replacement.
            if(type == EnemyType.Cerberus && IsZeroFive()) return false;
            GameObject prefab = StatueSpawnRules.Prefab(type);
            if(!prefab) return false;
            GameObject clonedObject = UnityEngine.Object.Instantiate(
                prefab, spawnPosition, spawnRotation);
            enemy = clonedObject.GetComponentInChildren<EnemyIdentifier>(true);
            // An incomplete clone is destroyed and the statue stays, so a bad prefab never leaves
            // a half-built enemy.
            if(!IsCompleteEnemy(enemy, type))
            {
                UnityEngine.Object.Destroy(clonedObject);
                Plugin.Log.LogWarning($"Rejected incomplete decorative {type} replacement; original statue retained.");
                return false;
            }
            clonedObject.name = $"UltraMisery Awakened Decorative {type}";
        }
        ConvertedDecorations.Add(decoration.GetInstanceID());
        Plugin.Log.LogInfo($"Statue conversion spawned {type}: scene={decoration.gameObject.scene.name}, statue={decoration.name}, position={enemy.transform.position}.");
        // A wave at or below the decoration would be destroyed with it, so the wave moves up to
        // the decoration's parent; the same check keeps the enemy from becoming its own parent or
        // a child of its own descendant.
        if(wave && (wave == decoration.transform ||
            wave.IsChildOf(decoration.transform))) wave = decoration.transform.parent;
        if(wave && (wave == enemy.transform || wave.IsChildOf(enemy.transform)))
            wave = enemy.transform.parent;
        // An enemy nested inside the statue is moved out before the statue object is destroyed.
        if(enemy && enemy.transform.IsChildOf(decoration.transform))
            enemy.transform.SetParent(wave, true);
        // When the decoration sits on or under the enemy, only the component is removed;
        // otherwise, for types not spawned in front, the whole statue object is hidden and
        // destroyed, and spawn-in-front types keep their statue.
        if(enemy && (decoration.transform == enemy.transform ||
            decoration.transform.IsChildOf(enemy.transform)))
        {
            decoration.enabled = false;
            UnityEngine.Object.Destroy(decoration);
        }
        else if(!StatueSpawnRules.SpawnInFront(type))
        {
            MeshStatueDiscovery.RetireHeldOrb(decoration);
            decoration.transform.SetParent(null, true);
            // Deactivating hides the statue now, since Destroy only takes effect at the end of the
            // frame.
            decoration.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(decoration.gameObject);
        }
        if(!enemy) return false;
        ClaimedEnemies.Add(enemy.GetInstanceID());
        // Authored statue enemies may have been set to not count as kills or not die; these flags
        // are cleared so the enemy behaves normally.
        enemy.dontCountAsKills = false;
        enemy.enabled = true;
        Enemy body = enemy.GetComponent<Enemy>();
        body.enabled = true;
        body.dontDie = false;
        enemy.GetComponentInChildren<Animator>(true).enabled = true;
        // Points every hit-box identifier at this enemy so damage reaches it.
        foreach(EnemyIdentifierIdentifier identifier in enemy.GetComponentsInChildren<EnemyIdentifierIdentifier>(true))
            identifier.eid = enemy;
        if(type == EnemyType.Cerberus) enemy.GetComponent<StatueBoss>().enabled = true;
        if(type == EnemyType.Mannequin) enemy.GetComponent<Mannequin>().enabled = true;
        if(type == EnemyType.Power) enemy.GetComponent<Power>().enabled = true;
        if(type == EnemyType.Ferryman) enemy.GetComponent<Ferryman>().enabled = true;
        if(enemy.transform.parent != wave) enemy.transform.SetParent(wave, true);
        // spawnIn is held true through activation so a fresh spawn plays its effect, then cleared
        // for an enemy the tracker already listed; the spawn effect is switched off before
        // activation and back on afterwards so it starts again.
        bool alreadyCounted = MonoSingleton<EnemyTracker>.Instance &&
            MonoSingleton<EnemyTracker>.Instance.GetCurrentEnemies().Contains(enemy);
        enemy.spawnIn = true;
        if(enemy.spawnEffect) enemy.spawnEffect.SetActive(false);
        // Example: for wave > group > enemy the list is [enemy, group], activated group first,
        // then enemy; with a null or non-ancestor stopAt the walk reaches the scene root.
        ActivateHierarchy(enemy.transform, wave);
        if(enemy.spawnEffect && !enemy.spawnEffect.activeSelf)
            enemy.spawnEffect.SetActive(true);
        if(alreadyCounted) enemy.spawnIn = false;
        EnemyRules.EnsureApplied(enemy);
        if(type == EnemyType.Mannequin)
            Plugin.Instance.StartCoroutine(PlayMannequinEntrance(enemy));
        return true;
    }

    static EnemyIdentifier FindAuthoredEnemy(Transform decoration, EnemyType type,
        Transform wave)
    {
        // Order of search: an enemy on or above the statue, then an inactive one among the
        // parent's children within 0.75 units, then one under the wave within the same distance.
        EnemyIdentifier sameObject = decoration.GetComponentInParent<EnemyIdentifier>(true);
        if(IsCompleteEnemy(sameObject, type) &&
            !ClaimedEnemies.Contains(sameObject.GetInstanceID()))
            return sameObject;
        Transform group = decoration.parent;
        if(group)
        {
            EnemyIdentifier localEnemy = FindNearestEnemy(
                group.GetComponentsInChildren<EnemyIdentifier>(true), type,
                decoration.position, 0.75f);
            if(localEnemy) return localEnemy;
        }
        // Fall back only when there is a wave-level placement; otherwise an
        // unplaced statue would claim an unrelated enemy anywhere on the map.
        if(!wave) return null;
        return FindNearestEnemy(
            wave.GetComponentsInChildren<EnemyIdentifier>(true), type,
            decoration.position, 0.75f);
    }

    static EnemyIdentifier FindNearestEnemy(EnemyIdentifier[] enemies,
        EnemyType type, Vector3 position, float maxDistance)
    {
        // Only complete, inactive, unclaimed enemies within maxDistance qualify; with <=, a later
        // enemy at an equal distance replaces an earlier one.
        EnemyIdentifier best = null;
        float bestSqr = maxDistance * maxDistance;
        foreach(EnemyIdentifier enemy in enemies) {
            if(!IsCompleteEnemy(enemy, type) || enemy.gameObject.activeInHierarchy ||
                ClaimedEnemies.Contains(enemy.GetInstanceID())) continue;
            float sqr = (enemy.transform.position - position).sqrMagnitude;
            if(sqr <= bestSqr) { bestSqr = sqr; best = enemy; }
        }
        return best;
    }

    static void ActivateHierarchy(Transform target, Transform stopAt)
    {
        List<GameObject> ancestors = new List<GameObject>();
        // Collects the chain from target up to, but excluding, stopAt, then activates it top-down
        // so each child activates under an active parent.
        for(Transform t = target; t && t != stopAt; t = t.parent)
            ancestors.Add(t.gameObject);
        for(int i = ancestors.Count - 1; i >= 0; i--)
            ancestors[i].SetActive(true);
    }

    static bool IsCompleteEnemy(EnemyIdentifier enemy, EnemyType type)
    {
        // Complete means alive, of the given type with a positive-health Enemy, carrying the
        // type's behaviour component, and having an Animator, at least one
        // EnemyIdentifierIdentifier and at least one Collider, inactive children included.
        if(!enemy || enemy.enemyType != type || enemy.dead) return false;
        Enemy body = enemy.GetComponent<Enemy>();
        if(!body || body.health <= 0f) return false;
        if(type == EnemyType.Cerberus && !enemy.GetComponent<StatueBoss>()) return false;
        if(type == EnemyType.Mannequin && !enemy.GetComponent<Mannequin>()) return false;
        if(type == EnemyType.Power && !enemy.GetComponent<Power>()) return false;
        if(type == EnemyType.Ferryman && !enemy.GetComponent<Ferryman>()) return false;
        return enemy.GetComponentInChildren<Animator>(true) &&
            enemy.GetComponentsInChildren<EnemyIdentifierIdentifier>(true).Length > 0 &&
            enemy.GetComponentsInChildren<Collider>(true).Length > 0;
    }
}
