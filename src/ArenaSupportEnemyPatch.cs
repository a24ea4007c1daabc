/*
 * Adds support enemies of the Flies, Seraph and Mannequin types to arena waves while UltraMisery
 * is active, outside custom levels and sandbox. Three Harmony prefixes cover Arena.Awake,
 * ActivateArena.Activate and ActivateNextWave.SpawnEnemy, and all of them go through
 * EnsureEnemyType. EnsureEnemyType reuses an existing enemy of the type, or instantiates its
 * prefab inactive under the wave at a spot found by probing rings around anchor enemies. Each wave
 * gets one reserved-position list, shared across the three EnsureEnemyType calls, which keeps
 * injected enemies apart. The file also holds the mortar owner rules and a marker that follows an
 * anchor at half scale.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace UltraMisery;

internal static class EarthmoverDefenceRules {
    /// <summary>
    /// True for a MortarTank, for anything with a MortarLauncher among its descendants (inactive
    /// ones included), or when this transform or any ancestor has a name starting with "Centaur" in
    /// any letter case.
    /// </summary>
    internal static bool IsDefence(EnemyIdentifier enemy) {
        if (!enemy) return false;
        if (enemy.enemyType == EnemyType.MortarTank || enemy.GetComponentInChildren<MortarLauncher>(true)) return true;
        for (Transform current = enemy.transform; current; current = current.parent)
            if (current.name.StartsWith("Centaur", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    /// <summary>
    /// True only when both are present and the collider resolves, through
    /// FriendlyFireRules.GetEnemy, to the owner itself.
    /// </summary>
    internal static bool HitsOwner(EnemyIdentifier owner, Collider other) =>
        owner && other && FriendlyFireRules.GetEnemy(other) == owner;
}

/// <summary>
/// Detaches itself from the hierarchy and tracks the bound anchor's position every LateUpdate at a
/// fixed half scale. It destroys its own GameObject once the anchor is gone.
/// </summary>
internal sealed class UltraMiseryDefenceRageSize : MonoBehaviour {
    private Transform anchor;
    internal void Bind(Transform target) {
        anchor = target;
        // Detaching with worldPositionStays rewrites localScale to keep the old world scale, so
        // the fixed 0.5 scale is set right after.
        transform.SetParent(null, true);
        transform.localScale = Vector3.one * 0.5f;
        // Runs one follow step at once so the object snaps to the anchor in the bind frame. With a
        // null target it destroys itself here.
        LateUpdate();
    }
    private void LateUpdate() {
        if (!anchor) { Destroy(gameObject); return; }
        transform.position = anchor.position;
        transform.localScale = Vector3.one * 0.5f;
    }
}

[HarmonyPatch(typeof(Arena), "Awake")]
internal static class ArenaSupportEnemyPatch {
    /// <summary>
    /// Runs before the original Awake, so injected enemies already sit under each wave when Awake
    /// executes.
    /// </summary>
    private static void Prefix(Arena __instance) {
        if (!UltraMiseryState.IsActive || SceneHelper.IsPlayingCustom
            || MonoSingleton<SandboxNavmesh>.Instance) return;
        try {
            ActivateNextWave[] waves = __instance.GetWaves();
            if (waves == null || waves.Length == 0) return;
            foreach (ActivateNextWave activation in waves) {
                if (!activation || activation.transform.childCount == 0
                    || IsInfinitePuppetSpawnerWave(activation.transform)) continue;
                Transform wave = activation.transform;
                // Shared by the three calls, so each new enemy keeps at least 2.5 units
                // horizontally from those placed before it and from existing support enemies.
                var reserved = new List<Vector3>();
                EnsureEnemyType(wave, EnemyType.Flies, reserved);
                EnsureEnemyType(wave, EnemyType.Seraph, reserved);
                EnsureEnemyType(wave, EnemyType.Mannequin, reserved);
                UltraMiseryEnrageAudioGate.Bind(wave, __instance.GetInstanceID());
            }
        } catch (Exception exception) {
            Plugin.Log.LogError($"Arena support-enemy injection failed: {exception}");
        }
    }

    /// <summary>
    /// Scans every descendant, inactive ones included. It returns the first enemy of the requested
    /// type without spawning, and only support enemies seen before that match are added to
    /// reserved. Returns null when the prefab is missing or no placement passes.
    /// </summary>
    internal static GameObject EnsureEnemyType(Transform wave, EnemyType type, List<Vector3> reserved) {
        foreach (EnemyIdentifier existing in wave.GetComponentsInChildren<EnemyIdentifier>(true)) {
            if (IsSupportEnemy(existing.enemyType))
                Reserve(existing.transform.position, reserved);
            if (existing.enemyType == type) return existing.gameObject;
        }
        GameObject prefab = MonoSingleton<DefaultReferenceManager>.Instance.GetEnemyPrefab(type);
        if (!prefab) {
            Plugin.Log.LogWarning($"Could not find the {type} prefab for arena injection.");
            return null;
        }
        if (!TryFindPlacement(wave, reserved, out Vector3 position, out Quaternion rotation)) {
            Plugin.Log.LogWarning($"No safe reachable placement was found for {type} in arena wave {wave.name}; skipped injection.");
            return null;
        }
        // Parented to the wave and then deactivated, so the new enemy stays dormant as one of the
        // wave's children.
        GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation, wave);
        spawned.name = $"UltraMisery Injected {type}";
        spawned.SetActive(false);
        // Reserved so later calls that share this list avoid the spot.
        Reserve(position, reserved);
        Plugin.Log.LogDebug($"Injected {type} into arena wave {wave.name} at {position}.");
        return spawned;
    }

    private static bool IsSupportEnemy(EnemyType type) =>
        type == EnemyType.Flies || type == EnemyType.Seraph || type == EnemyType.Mannequin;

    /// <summary>
    /// True when an EnemySpawnRadius sits on the wave, a descendant or an ancestor, or when the
    /// wave's name contains "SuicideTree".
    /// </summary>
    internal static bool IsInfinitePuppetSpawnerWave(Transform wave) =>
        wave && (
            wave.GetComponentInChildren<EnemySpawnRadius>(true)
            || wave.GetComponentInParent<EnemySpawnRadius>(true)
            || wave.name.IndexOf("SuicideTree", StringComparison.OrdinalIgnoreCase) >= 0);
    /// <summary>
    /// A wave counts as a boss encounter if any descendant carries a BossHealthBar or any enemy has
    /// one of the listed types.
    /// </summary>
    internal static bool IsBossEncounter(Transform wave) {
        if (wave.GetComponentInChildren<BossHealthBar>(true)) return true;
        foreach (EnemyIdentifier enemy in wave.GetComponentsInChildren<EnemyIdentifier>(true))
            switch (enemy.enemyType) {
                case EnemyType.Minotaur: case EnemyType.Leviathan: case EnemyType.Gutterman:
                case EnemyType.Guttertank: case EnemyType.Ferryman: case EnemyType.Idol:
                case EnemyType.Stray: case EnemyType.Schism: case EnemyType.Soldier:
                case EnemyType.V2: case EnemyType.Swordsmachine: return true;
            }
        return false;
    }

    /// <summary>
    /// Anchors are the wave's non-support enemies, or its direct children if it has none. The first
    /// pass requires navmesh and tries 32 probes per anchor: 8 directions 45 degrees apart on rings
    /// of radius 0.9, 1.8, 2.7 and 3.6. For example, probe 10 gives angle 2 × 45° = 90° and radius
    /// 0.9 + 1 × 0.9 = 1.8, which is 1.8 units along +z. The second pass tries each anchor's own
    /// position without requiring navmesh. The rotation is copied from the anchor that succeeded.
    /// </summary>
    private static bool TryFindPlacement(Transform wave, List<Vector3> reserved, out Vector3 position, out Quaternion rotation) {
        var anchors = new List<Transform>();
        foreach (EnemyIdentifier enemy in wave.GetComponentsInChildren<EnemyIdentifier>(true))
            if (enemy && !IsSupportEnemy(enemy.enemyType)) anchors.Add(enemy.transform);
        if (anchors.Count == 0) foreach (Transform child in wave) anchors.Add(child);
        if (anchors.Count == 0) { position = default; rotation = Quaternion.identity; return false; }

        int firstAnchor = 0;
        for (int attempt = 0; attempt < anchors.Count; ++attempt) {
            // firstAnchor is 0, so anchors are visited in list order.
            Transform anchor = anchors[(firstAnchor + attempt) % anchors.Count];
            if (!anchor) continue;
            for (int probeIndex = 0; probeIndex < 32; ++probeIndex) {
                float angle = (probeIndex % 8) * (Mathf.PI * 0.25f);
                Vector2 radial = new(Mathf.Cos(angle), Mathf.Sin(angle));
                float radius = 0.9f + (probeIndex / 8) * 0.9f;
                Vector3 probe = anchor.position + new Vector3(radial.x, 0f, radial.y) * radius;
                if (!TryProjectToReachableGround(probe, anchor.position, reserved, true, out position)) continue;
                rotation = anchor.rotation;
                return true;
            }
        }
        for (int attempt = 0; attempt < anchors.Count; ++attempt) {
            Transform anchor = anchors[(firstAnchor + attempt) % anchors.Count];
            if (anchor && TryProjectToReachableGround(anchor.position, anchor.position, reserved, false, out position)) {
                rotation = anchor.rotation;
                return true;
            }
        }
        position = default;
        rotation = Quaternion.identity;
        return false;
    }
    /// <summary>
    /// Casts from 12 units above the probe straight down for 32 units against environment geometry,
    /// so it finds ground between 12 above and 20 below the probe. Ground is snapped to navmesh
    /// within 2 units. The result must stay within 4.5 units horizontally of the anchor, leave a
    /// 0.5-radius sphere free of environment, and sit at least 2.5 units horizontally from every
    /// reserved point.
    /// </summary>
    private static bool TryProjectToReachableGround(Vector3 probe, Vector3 anchor, List<Vector3> reserved,
        bool requireNavMesh, out Vector3 position) {
        int mask = LayerMaskDefaults.Get(LMD.Environment);
        if (!Physics.Raycast(probe + Vector3.up * 12f, Vector3.down, out RaycastHit ground, 32f, mask, QueryTriggerInteraction.Ignore)) {
            position = default;
            return false;
        }
        Vector3 spawnBase = ground.point;
        if (NavMesh.SamplePosition(spawnBase + Vector3.up * 0.25f, out NavMeshHit navigationHit, 2f, NavMesh.AllAreas)) {
            Vector3 sourceHead = spawnBase + Vector3.up * 0.75f;
            Vector3 pathHead = navigationHit.position + Vector3.up * 0.75f;
            // Rejects a navmesh snap whose head-height line from the ground hit is blocked, so the
            // spawn is not moved through a wall. Points within 0.1 units are not checked.
            if (Vector3.Distance(sourceHead, pathHead) > 0.1f
                && Physics.Linecast(sourceHead, pathHead, mask, QueryTriggerInteraction.Ignore)) {
                position = default;
                return false;
            }
            spawnBase = navigationHit.position;
        } else if (requireNavMesh) {
            position = default;
            return false;
        }
        Vector2 horizontalOffset = new(spawnBase.x - anchor.x, spawnBase.z - anchor.z);
        // A navmesh snap can push a probe outward. For example, a 3.6 ring probe snapped 1.5
        // further out lands 5.1 away and fails here.
        if (horizontalOffset.sqrMagnitude > 4.5f * 4.5f) {
            position = default;
            return false;
        }

        // Lifted 1.35 units above the ground. On the two failures below, position is already set,
        // but callers ignore it when false is returned.
        position = spawnBase + Vector3.up * 1.35f;
        if (Physics.CheckSphere(position, 0.5f, mask, QueryTriggerInteraction.Ignore)) return false;
        if (reserved != null)
            foreach (Vector3 occupied in reserved) {
                Vector2 delta = new(position.x - occupied.x, position.z - occupied.z);
                if (delta.sqrMagnitude < 2.5f * 2.5f) return false;
            }
        return true;
    }

    private static void Reserve(Vector3 position, List<Vector3> reserved) {
        if (reserved != null) reserved.Add(position);
    }
}

[HarmonyPatch(typeof(ActivateArena), "Activate")]
internal static class ManualArenaSupportEnemyPatch {
    /// <summary>
    /// Skips triggers that are already activated, flagged forEnemy, or have no enemies. The wave is
    /// taken as the parent of the first non-null listed enemy.
    /// </summary>
    private static void Prefix(ActivateArena __instance) {
        if (!UltraMiseryState.IsActive || SceneHelper.IsPlayingCustom
            || MonoSingleton<SandboxNavmesh>.Instance || __instance.activated
            || __instance.forEnemy || __instance.enemies == null
            || __instance.enemies.Length == 0) return;
        try {
            GameObject sample = null;
            foreach (GameObject enemy in __instance.enemies) if (enemy) { sample = enemy; break; }
            if (!sample || !sample.transform.parent) return;
            Transform wave = sample.transform.parent;
            if (ArenaSupportEnemyPatch.IsInfinitePuppetSpawnerWave(wave)) return;
            var reserved = new List<Vector3>();
            GameObject flies = ArenaSupportEnemyPatch.EnsureEnemyType(wave, EnemyType.Flies, reserved);
            GameObject seraph = ArenaSupportEnemyPatch.EnsureEnemyType(wave, EnemyType.Seraph, reserved);
            GameObject mannequin = ArenaSupportEnemyPatch.EnsureEnemyType(wave, EnemyType.Mannequin, reserved);
            // Adds injected enemies to the trigger's list, so the original Activate, which runs
            // after this prefix, includes them.
            AppendIfMissing(__instance, flies);
            AppendIfMissing(__instance, seraph);
            AppendIfMissing(__instance, mannequin);
            Arena parent = wave.GetComponentInParent<Arena>();
            // Uses the enclosing Arena's instance ID when there is one, matching the ID bound by
            // the Arena.Awake prefix. Otherwise it uses this trigger's ID.
            int encounter = parent ? parent.GetInstanceID() : __instance.GetInstanceID();
            foreach (GameObject enemy in __instance.enemies) if (enemy) UltraMiseryEnrageAudioGate.Bind(enemy.transform, encounter);
            ActivateNextWave observer = wave.GetComponent<ActivateNextWave>();
            // Called after injection, so any new children exist when the wave's ActivateNextWave
            // counts enemies.
            if (observer) observer.CountEnemies();
        } catch (Exception exception) {
            Plugin.Log.LogError($"Manual encounter support-enemy injection failed: {exception}");
        }
    }

    /// <summary>
    /// Ignores null and duplicates. Array.Resize puts a new, one-longer array into the field.
    /// </summary>
    private static void AppendIfMissing(ActivateArena arena, GameObject enemy) {
        if (!enemy) return;
        foreach (GameObject existing in arena.enemies)
            if (existing == enemy) return;
        int oldLength = arena.enemies.Length;
        Array.Resize(ref arena.enemies, oldLength + 1);
        arena.enemies[oldLength] = enemy;
    }
}

[HarmonyPatch(typeof(ActivateNextWave), "SpawnEnemy")]
internal static class ManualSubwaveSupportEnemyPatch {
    /// <summary>
    /// Acts only when the private currentEnemy counter is 0, the start of a spawn sequence. Each
    /// distinct parent of nextEnemies is treated as a wave, and waves that are already activated or
    /// are spawner waves are skipped.
    /// </summary>
    private static void Prefix(ActivateNextWave __instance, int ___currentEnemy) {
        if (!UltraMiseryState.IsActive || SceneHelper.IsPlayingCustom
            || MonoSingleton<SandboxNavmesh>.Instance || ___currentEnemy != 0
            || __instance.nextEnemies == null) return;
        try {
            var all = new List<GameObject>(__instance.nextEnemies);
            var edited = new HashSet<Transform>();
            foreach (GameObject enemy in __instance.nextEnemies)
                if (enemy && enemy.transform.parent) edited.Add(enemy.transform.parent);
            foreach (Transform wave in edited) {
                ActivateNextWave activation = wave.GetComponent<ActivateNextWave>();
                if (!activation || activation.activated || ArenaSupportEnemyPatch.IsInfinitePuppetSpawnerWave(wave)) continue;
                var reserved = new List<Vector3>();
                foreach (EnemyType supportType in new[]{EnemyType.Flies, EnemyType.Seraph, EnemyType.Mannequin}) {
                    int before = wave.childCount;
                    GameObject added = ArenaSupportEnemyPatch.EnsureEnemyType(wave, supportType, reserved);
                    // Only a fresh instantiation adds a child. For example, 5 children before and
                    // 6 after add 1 to every ActivateNextWave's enemyCount on the wave, while
                    // reusing an existing enemy adds 0.
                    int createdCandidates = wave.childCount - before;
                    foreach (ActivateNextWave component in wave.GetComponents<ActivateNextWave>())
                        component.enemyCount += createdCandidates;
                    if (added && !all.Contains(added)) all.Add(added);
                }
                Arena parent = wave.GetComponentInParent<Arena>();
                UltraMiseryEnrageAudioGate.Bind(wave, parent ? parent.GetInstanceID() : __instance.GetInstanceID());
            }
            // The original order is kept, with injected enemies appended at the end.
            __instance.nextEnemies = all.ToArray();
        } catch (Exception exception) {
            Plugin.Log.LogError($"Manual subwave support injection failed: {exception}");
        }
    }
}
