/*
 * Keeps the Healthbars mod from attaching bars to enemies that UltraMisery treats as unsafe, using
 * two sets of Harmony patches. Prefix guards on the Healthbar type's Start and Update read the
 * bar's enemy field and destroy the bar instead of running it. The spawn proxy finds Healthbars'
 * own postfix on EnemyIdentifier.Start, records its owner and ordering, and swaps it for
 * SafeHealthbarsEnemySpawned. That method filters the enemy and then calls the Healthbars method
 * by reflection. Uninstall reverses the swap, and each installer sets its flag only on success, so
 * later calls retry until then and do nothing afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltraMisery;

internal static class HealthbarsCompatibility
{
    private const string HealthbarsEnemyPatchTypeName = "Healthbars.Patches.EnemyPatch";
    private const string HealthbarTypeName = "Healthbar";
    /// <summary>
    /// Instance IDs of enemies already logged as skipped, so each enemy is logged once until Reset
    /// clears the set.
    /// </summary>
    private static readonly HashSet<int> LoggedSkippedEnemies = new();
    private static MethodInfo healthbarsEnemySpawned;
    private static MethodInfo enemyIdentifierStart;
    private static FieldInfo healthbarEnemyField;
    private static bool proxyInstalled;
    private static bool lifecycleGuardsInstalled;
    /// <summary>
    /// Ordering data copied from the Healthbars patch, so the proxy and the restored patch keep the
    /// same place among other postfixes; 400 matches Harmony's normal priority.
    /// </summary>
    private static string originalPatchOwner;
    private static int originalPatchPriority = 400;
    private static string[] originalPatchBefore = Array.Empty<string>();
    private static string[] originalPatchAfter = Array.Empty<string>();

    internal static void Install(Harmony harmony)
    {
        if (harmony == null)
        {
            return;
        }

        InstallLifecycleGuards(harmony);

        // If early discovery misses Healthbars, intercept the later EnemyIdentifier.Start patch before Harmony
        // compiles it into a startup-blocking dynamic method.
        InstallSpawnProxy(harmony);
    }

    internal static IEnumerator InstallAfterPluginStartup(Harmony harmony)
    {
        // Harmony can block while compiling many patches during Awake. Retry after the game's hooks are in place.
        yield return null;
        Install(harmony);
    }

    internal static void Reset()
    {
        LoggedSkippedEnemies.Clear();
    }

    internal static void Uninstall(Harmony harmony)
    {
        // Only undoes a swap that InstallSpawnProxy made. The lifecycle guards are left patched
        // and pass straight through while UltraMiseryState is inactive.
        if (!proxyInstalled || harmony == null || enemyIdentifierStart == null || healthbarsEnemySpawned == null)
        {
            return;
        }

        MethodInfo safePostfix = AccessTools.Method(typeof(HealthbarsCompatibility), nameof(SafeHealthbarsEnemySpawned));
        if (safePostfix != null)
        {
            harmony.Unpatch(enemyIdentifierStart, safePostfix);
        }

        HarmonyMethod originalPostfix = new HarmonyMethod(healthbarsEnemySpawned)
        {
            priority = originalPatchPriority,
            before = originalPatchBefore,
            after = originalPatchAfter
        };
        // The postfix is re-added under the recorded owner ID, falling back to "Healthbars" when
        // none was recorded, so Harmony attributes it to Healthbars again rather than to this
        // mod's instance.
        new Harmony(string.IsNullOrEmpty(originalPatchOwner) ? "Healthbars" : originalPatchOwner)
            .Patch(enemyIdentifierStart, postfix: originalPostfix);
        proxyInstalled = false;
    }

    private static void InstallSpawnProxy(Harmony harmony)
    {
        if (proxyInstalled)
        {
            return;
        }

        // Both methods are looked up by name at run time. If either is missing, nothing is patched
        // and proxyInstalled stays false, so a later Install tries again.
        Type healthbarsPatchType = AccessTools.TypeByName(HealthbarsEnemyPatchTypeName);
        enemyIdentifierStart = AccessTools.Method(typeof(EnemyIdentifier), nameof(EnemyIdentifier.Start));
        healthbarsEnemySpawned = healthbarsPatchType == null
            ? null
            : AccessTools.Method(healthbarsPatchType, "EnemySpawned");
        if (enemyIdentifierStart == null || healthbarsEnemySpawned == null)
        {
            return;
        }

        Patches existingPatches = Harmony.GetPatchInfo(enemyIdentifierStart);
        Patch healthbarsPatch = null;
        if (existingPatches != null)
        {
            foreach (Patch postfix in existingPatches.Postfixes)
            {
                if (postfix.PatchMethod == healthbarsEnemySpawned)
                {
                    healthbarsPatch = postfix;
                    break;
                }
            }
        }

        // Healthbars is already patching EnemyIdentifier.Start. Adding a new postfix requires Harmony to compile
        // every patch on that method, which can block the game long enough to crash. Change Healthbars' established
        // patch to our safe method instead, then restore it if our mod is disabled.
        if (healthbarsPatch == null)
        {
            // With no Healthbars postfix there is nothing to replace; the flag stays false so the
            // delayed retry from InstallAfterPluginStartup can still find it.
            return;
        }

        // Owner and ordering are read from the Patch object before it is removed. The safe postfix
        // below reuses them, and Uninstall restores them.
        originalPatchOwner = healthbarsPatch.owner;
        originalPatchPriority = healthbarsPatch.priority;
        originalPatchBefore = healthbarsPatch.before ?? Array.Empty<string>();
        originalPatchAfter = healthbarsPatch.after ?? Array.Empty<string>();
        harmony.Unpatch(enemyIdentifierStart, healthbarsEnemySpawned);

        HarmonyMethod safePostfix = new HarmonyMethod(
            AccessTools.Method(typeof(HealthbarsCompatibility), nameof(SafeHealthbarsEnemySpawned)))
        {
            priority = originalPatchPriority,
            before = originalPatchBefore,
            after = originalPatchAfter
        };
        harmony.Patch(enemyIdentifierStart, postfix: safePostfix);
        proxyInstalled = true;
        Plugin.Log.LogInfo("Healthbars compatibility enabled: unsafe support and incomplete enemies will not receive health bars.");
    }

    private static void InstallLifecycleGuards(Harmony harmony)
    {
        if (lifecycleGuardsInstalled)
        {
            return;
        }

        Type healthbarType = AccessTools.TypeByName(HealthbarTypeName);
        if (healthbarType == null)
        {
            return;
        }

        MethodInfo start = AccessTools.Method(healthbarType, "Start");
        MethodInfo update = AccessTools.Method(healthbarType, "Update");
        healthbarEnemyField = AccessTools.Field(healthbarType, "enemy");
        MethodInfo prefix = AccessTools.Method(typeof(HealthbarsCompatibility), nameof(HealthbarLifecyclePrefix));
        if (healthbarEnemyField == null || prefix == null || start == null || update == null)
        {
            Plugin.Log.LogWarning("Healthbars was found, but its lifecycle API was not compatible with UltraMisery's safety guard.");
            return;
        }

        HarmonyMethod guardPrefix = new HarmonyMethod(prefix) { priority = Priority.First };
        harmony.Patch(start, prefix: guardPrefix);
        harmony.Patch(update, prefix: guardPrefix);
        lifecycleGuardsInstalled = true;
    }

    private static void SafeHealthbarsEnemySpawned(EnemyIdentifier __instance)
    {
        if (!__instance || healthbarsEnemySpawned == null)
        {
            return;
        }

        if (UltraMiseryState.IsActive && !CanReceiveHealthbar(__instance))
        {
            LogSkippedEnemy(__instance);
            return;
        }

        try
        {
            // Static call with the enemy as the only argument. Any exception is caught and logged,
            // so a Healthbars failure is not thrown out of EnemyIdentifier.Start.
            healthbarsEnemySpawned.Invoke(null, new object[] { __instance });
        }
        catch (TargetInvocationException exception)
        {
            Exception inner = exception.InnerException ?? exception;
            Plugin.Log.LogWarning($"Healthbars rejected {__instance.enemyType}; skipped its bar: {inner.GetType().Name}: {inner.Message}");
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Healthbars rejected {__instance.enemyType}; skipped its bar: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private static bool HealthbarLifecyclePrefix(object __instance)
    {
        if (!UltraMiseryState.IsActive || __instance == null || healthbarEnemyField == null)
        {
            return true;
        }

        // The field is read by reflection. A null or non-EnemyIdentifier value gives null, which
        // CanReceiveHealthbar rejects, so the bar is removed.
        EnemyIdentifier enemy = healthbarEnemyField.GetValue(__instance) as EnemyIdentifier;
        if (CanReceiveHealthbar(enemy))
        {
            return true;
        }

        if (enemy)
        {
            LogSkippedEnemy(enemy);
        }

        // Current Healthbars builds crash attempting to instantiate their assigned healthbar prefab before the later
        // Start/Update hooks run, so both hooks finish the safe removal they would otherwise perform.
        if (__instance is Component component && component && component.gameObject)
        {
            UnityEngine.Object.Destroy(component.gameObject);
        }

        // False skips the original method, so the bar never runs its own Start or Update for this
        // enemy.
        return false;
    }

    private static bool CanReceiveHealthbar(EnemyIdentifier enemy)
    {
        // An enemy qualifies only when it is alive, not a puppet, in a valid loaded scene, not a
        // Hideous Mass or Stalker, and carries both an Enemy component and a Collider. A null
        // enemy fails the first check.
        return enemy && !enemy.dead && !enemy.puppet && enemy.gameObject
            && enemy.gameObject.scene.IsValid() && enemy.gameObject.scene.isLoaded
            && enemy.enemyType != EnemyType.HideousMass
            && enemy.enemyType != EnemyType.Stalker
            && enemy.GetComponent<Enemy>()
            && enemy.GetComponent<Collider>();
    }

    private static void LogSkippedEnemy(EnemyIdentifier enemy)
    {
        // HashSet.Add returns false for an ID seen before, so repeat skips of the same enemy stay
        // silent.
        if (LoggedSkippedEnemies.Add(enemy.GetInstanceID()))
        {
            Plugin.Log.LogDebug($"Skipped unsafe Healthbars attachment for {enemy.enemyType} '{enemy.name}'.");
        }
    }
}
