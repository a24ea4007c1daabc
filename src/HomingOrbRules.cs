/*
 * While the mode is active, hostile enemy shots are swapped for a stock homing projectile. The
 * patches below rewrite enemy firing methods so that their GameObject Instantiate calls go through
 * the static helpers here. The helpers fall back to a plain Instantiate when the mode is off, when
 * a shot is friendly, a player bullet or decorative, or when the homing prefab cannot be loaded.
 * CreateOrb copies damage and targeting from the replaced Projectile onto each orb and adds a
 * marker component that later helpers use to find replaced shots. A shared name set limits each
 * confirmation log to once per source.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ULTRAKILL.Enemy;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace UltraMisery;

internal static class HomingOrbRules
{
    /// <summary>
    /// Addressable key of the stock homing prefab; GetHomingPrefab only accepts it when its root
    /// carries a Projectile.
    /// </summary>
    const string HomingAddress = "Assets/Prefabs/Attacks and Projectiles/Projectile Homing.prefab";
    static GameObject homingPrefab;
    /// <summary>
    /// Unscaled time before which no new load is tried, so a failing load is not repeated every
    /// shot.
    /// </summary>
    static float retryAfter;

    /// <summary>
    /// Returns the cached prefab, or tries to load it at most once per ten unscaled seconds.
    /// Example: a load that fails at t=3 makes every call up to t=13 return null without retrying.
    /// Unscaled time keeps the throttle running while the time scale is changed.
    /// </summary>
    static GameObject GetHomingPrefab()
    {
        // Unity's overloaded bool check reads a destroyed cached prefab as false, which leads to a
        // reload.
        if (homingPrefab) return homingPrefab;
        if (Time.unscaledTime < retryAfter) return null;
        // The window is set before the attempt, so an exception still throttles the next try.
        retryAfter = Time.unscaledTime + 10f;
        try
        {
            var prefab = AssetHelper.LoadPrefab(HomingAddress);
            // Throwing sends a missing asset and an asset without a Projectile down the same
            // log-and-return-null path, so callers keep the stock shot.
            if (!prefab || !prefab.GetComponent<Projectile>()) throw new InvalidOperationException("Homing prefab is missing its root Projectile component.");
            homingPrefab = prefab;
            Plugin.Log.LogInfo($"Homing orb asset loaded: {HomingAddress}");
            return homingPrefab;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Homing orb asset load failed; retaining original shots: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Drone shots from a Providence-type enemy are instantiated unchanged. Every other drone goes
    /// through the owned replacement path.
    /// </summary>
    internal static GameObject InstantiateDroneShot(GameObject prefab, Vector3 position, Quaternion rotation, Drone shooter)
    {
        var enemy = shooter.GetComponent<EnemyIdentifier>();
        return enemy && enemy.enemyType == EnemyType.Providence
            ? UnityEngine.Object.Instantiate(prefab, position, rotation)
            : InstantiateOwnedEnemyShot(prefab, position, rotation, shooter);
    }

    /// <summary>
    /// Replaces the shot, then aims every marked orb in the new instance at the shooter's current
    /// target. Unmarked projectiles keep their own target. With no shooter or no EnemyIdentifier,
    /// the orbs keep the target copied from their source.
    /// </summary>
    internal static GameObject InstantiateOwnedEnemyShot(GameObject prefab, Vector3 position, Quaternion rotation, Component shooter)
    {
        var instance = InstantiateEnemyShot(prefab, position, rotation);
        var enemy = shooter ? shooter.GetComponent<EnemyIdentifier>() : null;
        if (enemy && UltraMiseryState.IsActive)
            foreach (var replacement in instance.GetComponentsInChildren<UltraMiseryHomingOrbReplacement>(true))
                replacement.GetComponent<Projectile>().target = enemy.target;
        return instance;
    }

    internal static GameObject InstantiateEnemyShot(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        // A null prefab also falls through to Instantiate, so it behaves as the unpatched call
        // did.
        if (!UltraMiseryState.IsActive || !prefab)
            return UnityEngine.Object.Instantiate(prefab, position, rotation);

        var directProjectile = prefab.GetComponent<Projectile>();
        var spread = prefab.GetComponentInChildren<ProjectileSpread>(true);
        if (!directProjectile && !spread)
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        // Friendly, player and decorative shots are left alone. So is a prefab that is already an
        // orb, which avoids wrapping an orb in another orb.
        if (directProjectile && (directProjectile.friendly || directProjectile.playerBullet || directProjectile.decorative || prefab.GetComponent<UltraMiseryHomingOrbReplacement>()))
            return UnityEngine.Object.Instantiate(prefab, position, rotation);

        var homing = GetHomingPrefab();
        if (!homing) return UnityEngine.Object.Instantiate(prefab, position, rotation);

        GameObject instance;
        // For a prefab with a root Projectile, the orb alone is returned and the firing prefab
        // itself is never instantiated.
        if (directProjectile)
        {
            instance = CreateOrb(homing, directProjectile, position, rotation);
        }
        else
        {
            // A spread prefab is instantiated whole. Each hostile child Projectile is then swapped
            // for an orb with the same world pose under the same parent.
            instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (var source in instance.GetComponentsInChildren<Projectile>(true))
            {
                if (source.friendly || source.playerBullet || source.decorative) continue;
                CreateOrb(homing, source, source.transform.position, source.transform.rotation)
                    .transform.SetParent(source.transform.parent, true);
                // Deactivating first stops the source from acting during the rest of the frame,
                // because Destroy is deferred. Detaching removes it from the spread's hierarchy
                // before it goes.
                source.gameObject.SetActive(false);
                source.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(source.gameObject);
            }
        }

        // HashSet.Add returns false for a name already seen, so each firing prefab logs once.
        if (reportedPrefabs.Add(prefab.name)) Plugin.Log.LogInfo($"Homing orb replacement confirmed for firing prefab '{prefab.name}'.");
        return instance;
    }

    internal static GameObject InstantiatePowerGreatsword(GameObject prefab, Vector3 position, Quaternion rotation, Power shooter)
    {
        // The prefab is always instantiated. The homing prefab is only fetched when the mode is
        // on, so when it is off the stock greatsword is returned untouched.
        var homing = UltraMiseryState.IsActive && prefab ? GetHomingPrefab() : null;
        var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
        if (!homing) return instance;

        var projectileReplacements = new Dictionary<Projectile, Projectile>();
        var beams = instance.GetComponentsInChildren<ContinuousBeam>(true);
        var enemy = shooter.GetComponent<EnemyIdentifier>();
        // Reads the shooter's private targetHandle by reflection, so the orbs get the Power's
        // handle instead of the one copied from the source.
        var handle = (TargetHandle)typeof(Power).GetField("targetHandle", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(shooter);
        foreach (var source in instance.GetComponentsInChildren<Projectile>(true))
        {
            if (source.friendly || source.playerBullet || source.decorative) continue;
            var replacement = CreateOrb(homing, source, source.transform.position, source.transform.rotation);
            replacement.transform.SetParent(source.transform.parent, true);
            var projectile = replacement.GetComponent<Projectile>();
            projectile.targetHandle = handle;
            if (enemy) projectile.target = enemy.target;
            // The orb takes a copy of the source's beam list, and the source's list is cleared so
            // the source no longer holds those beams when it is destroyed.
            projectile.connectedBeams = new List<ContinuousBeam>(source.connectedBeams);
            source.connectedBeams.Clear();
            projectileReplacements.Add(source, projectile);
        }

        // Rewires every beam that points at a replaced source: it is reparented when it lies under
        // the source, its end point is redirected or moved under the orb, and its projectile
        // references are retargeted. Example: an end point that is a child of the source is
        // reparented to the orb and keeps its world position.
        foreach (var beam in beams)
            foreach (var pair in projectileReplacements)
            {
                if (beam.transform.IsChildOf(pair.Key.transform)) beam.transform.SetParent(pair.Value.transform, true);
                if (beam.endPoint == pair.Key.transform) beam.endPoint = pair.Value.transform;
                else if (beam.endPoint && beam.endPoint.IsChildOf(pair.Key.transform)) beam.endPoint.SetParent(pair.Value.transform, true);
                if (beam.projectile == pair.Key) beam.projectile = pair.Value;
                if (beam.endProjectile == pair.Key) beam.endProjectile = pair.Value;
            }
        // Sources are destroyed only after rewiring, because the beam pass compares against their
        // transforms.
        foreach (var pair in projectileReplacements)
        {
            pair.Key.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(pair.Key.gameObject);
        }
        LifestealRules.TagSpawn(instance, shooter);
        // The log needs at least one replaced orb and fires once per session under a fixed label.
        if (projectileReplacements.Count > 0 && reportedPrefabs.Add("Power greatsword"))
            Plugin.Log.LogInfo($"Homing orb replacement confirmed for Power greatsword: {projectileReplacements.Count} orbs; linked beam preserved.");
        return instance;
    }

    /// <summary>
    /// Enemy types whose EnemyShotgun pellets become orbs.
    /// </summary>
    internal static bool UsesHomingShotgun(EnemyType type) =>
        type is EnemyType.Swordsmachine or EnemyType.V2 or EnemyType.V2Second;

    /// <summary>
    /// Called from the patched EnemyShotgun.Fire with the shotgun itself as the last argument.
    /// Pellets are replaced only while the mode is on and when the owning enemy is one of the
    /// shotgun types or has a SwordsMachine above it. Otherwise the call behaves exactly as the
    /// plain Instantiate with a parent did.
    /// </summary>
    internal static GameObject InstantiateSwordsmachinePellet(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent, EnemyShotgun shotgun)
    {
        var enemy = shotgun ? shotgun.GetComponentInParent<EnemyIdentifier>() : null;
        if (!UltraMiseryState.IsActive || !shotgun || ((!enemy || !UsesHomingShotgun(enemy.enemyType)) && !shotgun.GetComponentInParent<SwordsMachine>()))
            return UnityEngine.Object.Instantiate(prefab, position, rotation, parent);

        var basePellet = prefab ? prefab.GetComponent<Projectile>() : null;
        var homing = basePellet ? GetHomingPrefab() : null;
        if (!homing) return UnityEngine.Object.Instantiate(prefab, position, rotation, parent);

        // The orb is created at the requested world pose, and SetParent with true keeps that pose
        // under the given parent.
        var instance = CreateOrb(homing, basePellet, position, rotation);
        instance.transform.SetParent(parent, true);
        // The log key includes the enemy type, so each shotgun user logs once. An owner found only
        // through SwordsMachine gets a fixed label.
        var source = enemy ? enemy.enemyType.ToString() + " shotgun" : "Swordsmachine shotgun";
        if (reportedPrefabs.Add(source)) Plugin.Log.LogInfo($"Homing orb replacement confirmed for {source} pellets.");
        return instance;
    }

    /// <summary>
    /// Stands in for the single Projectile.speed store in the patched firing method, with the shot,
    /// the native speed and the firing object on the stack. The native speed is always written
    /// first, so unmarked shots keep it. Marked orbs are then forced to speed 10 and aimed at the
    /// knight's target.
    /// </summary>
    internal static void ConfigureDruidFullAuto(Projectile shot, float nativeSpeed, Mandalore knight)
    {
        shot.speed = nativeSpeed;
        if (!UltraMiseryState.IsActive || !shot.GetComponent<UltraMiseryHomingOrbReplacement>()) return;
        shot.speed = 10f;
        var enemy = knight.GetComponent<EnemyIdentifier>();
        if (enemy) shot.target = enemy.target;
    }

    /// <summary>
    /// Labels already logged, shared by every helper and keyed by prefab name or fixed source
    /// label.
    /// </summary>
    private static readonly HashSet<string> reportedPrefabs = new();

    /// <summary>
    /// Clones the stock homing prefab and marks the clone as a replacement. It then copies damage,
    /// weapon and targeting fields from the source. Finally it overrides the motion and behaviour
    /// flags so every orb flies the same way, whatever the source was.
    /// </summary>
    private static GameObject CreateOrb(GameObject stock, Projectile source, Vector3 position, Quaternion rotation)
    {
        var instance = UnityEngine.Object.Instantiate(stock, position, rotation);
        instance.name = "UltraMisery Homing Orb";
        instance.AddComponent<UltraMiseryHomingOrbReplacement>();
        var projectile = instance.GetComponent<Projectile>();
        projectile.damage = source.damage;
        projectile.enemyDamageMultiplier = source.enemyDamageMultiplier;
        projectile.sourceWeapon = source.sourceWeapon;
        projectile.safeEnemyType = source.safeEnemyType;
        projectile.targetHandle = source.targetHandle;
        projectile.target = source.target;
        projectile.spreaded = source.spreaded;
        projectile.isTargetPlayer = source.isTargetPlayer;
        projectile.bulletType = source.bulletType;
        projectile.weaponType = source.weaponType;
        // Uniform homing: gentle homing at speed 10, with a turn speed of 10 scaled by 0.7.
        projectile.homingType = HomingType.Gentle;
        projectile.speed = 10f;
        projectile.turnSpeed = 10f;
        projectile.turningSpeedMultiplier = 0.7f;
        projectile.stopTrackingAfterSeconds = 0f;
        // Explosions are switched off and parrying and deflecting allowed, whatever the source's
        // settings.
        projectile.explosive = false;
        projectile.bigExplosion = false;
        projectile.unparryable = false;
        projectile.undeflectable = false;
        // Activated explicitly, so the orb runs even if the stock asset is saved inactive.
        instance.SetActive(true);
        return instance;
    }
}

/// <summary>
/// Rewrites EnemyShotgun.Fire so that its pellet Instantiate calls go to
/// InstantiateSwordsmachinePellet.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(EnemyShotgun), "Fire")]
internal static class SwordsmachineHomingShotgunPatch
{
    static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        int replaced = 0;
        var replacement = WeaponPatchReflection.Method(typeof(HomingOrbRules), nameof(HomingOrbRules.InstantiateSwordsmachinePellet));
        foreach (var instruction in instructions)
        {
            // Matches only Instantiate<GameObject>(original, Vector3, Quaternion, Transform). Its
            // four arguments stay on the stack.
            if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object) && method.Name == nameof(UnityEngine.Object.Instantiate) && method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(GameObject))
            {
                var parameters = method.GetParameters();
                if (parameters.Length == 4 && parameters[1].ParameterType == typeof(Vector3) && parameters[2].ParameterType == typeof(Quaternion) && parameters[3].ParameterType == typeof(Transform))
                {
                    // The call instruction becomes ldarg.0, which pushes the shotgun as a fifth
                    // argument for the helper call that follows. Reusing the instruction object
                    // keeps any labels and blocks attached to it.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement);
                    replaced++;
                    continue;
                }
            }
            yield return instruction;
        }
        // Exactly two sites must be found. Any other count throws, so Harmony rejects the patch
        // instead of patching only part of the layout.
        if (replaced != 2)
            throw new InvalidOperationException($"Expected two EnemyShotgun pellet creation sites; found {replaced}.");
        Plugin.Log.LogInfo("Homing spawn hook: Swordsmachine and both V2 shotguns, center and spread pellets.");
    }
}

/// <summary>
/// Routes the Instantiate calls of the listed enemy firing methods through the helpers, with the
/// patched method's own instance passed as the shooter.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class EnemyHomingOrbSpawnPatch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return WeaponPatchReflection.Method(typeof(MaliciousFace), "ShootProj");
        yield return WeaponPatchReflection.Method(typeof(ZombieProjectiles), "ThrowProjectile");
        yield return WeaponPatchReflection.Method(typeof(ZombieProjectiles), "ShootProjectile");
        yield return WeaponPatchReflection.Method(typeof(Drone), "Shoot");
        yield return WeaponPatchReflection.Method(typeof(Mandalore), "FullBurst");
        yield return WeaponPatchReflection.Method(typeof(Power), "StartDamage", typeof(bool));
    }

    static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions,
        System.Reflection.MethodBase __originalMethod)
    {
        int replaced = 0;
        int speedWrites = 0;
        // Only Mandalore.FullBurst also has its speed store rewritten.
        bool druidFullAuto = __originalMethod.DeclaringType == typeof(Mandalore) && __originalMethod.Name == "FullBurst";
        bool powerGreatsword = __originalMethod.DeclaringType == typeof(Power);
        // Power gets the greatsword helper, which needs a Power shooter. Every other target except
        // Drone uses the owned-shot helper.
        var replacement = WeaponPatchReflection.Method(typeof(HomingOrbRules), powerGreatsword ? nameof(HomingOrbRules.InstantiatePowerGreatsword) : nameof(HomingOrbRules.InstantiateOwnedEnemyShot));
        foreach (var instruction in instructions)
        {
            // A stfld of Projectile.speed leaves the shot and the value on the stack. Pushing this
            // and calling ConfigureDruidFullAuto consumes all three in place of the store.
            if (druidFullAuto && instruction.opcode == System.Reflection.Emit.OpCodes.Stfld && Equals(instruction.operand, typeof(Projectile).GetField(nameof(Projectile.speed))))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;
                yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, WeaponPatchReflection.Method(typeof(HomingOrbRules), nameof(HomingOrbRules.ConfigureDruidFullAuto)));
                speedWrites++;
                continue;
            }
            if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object) && method.Name == nameof(UnityEngine.Object.Instantiate) && method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(GameObject))
            {
                var parameters = method.GetParameters();
                // Only the three-argument overload is matched: original, position and rotation.
                if (parameters.Length == 3 && parameters[1].ParameterType == typeof(Vector3) && parameters[2].ParameterType == typeof(Quaternion))
                {
                    // Drone gets its own helper because that helper checks the Providence type
                    // before replacing.
                    if (__originalMethod.DeclaringType == typeof(Drone))
                    {
                        instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
                        instruction.operand = null;
                        yield return instruction;
                        yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, WeaponPatchReflection.Method(typeof(HomingOrbRules), nameof(HomingOrbRules.InstantiateDroneShot)));
                        replaced++;
                        continue;
                    }
                    instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement);
                    replaced++;
                    continue;
                }
            }
            yield return instruction;
        }
        // A target with no Instantiate site fails the patch. FullBurst must have exactly one spawn
        // and one speed store, and Power exactly one spawn.
        if (replaced == 0)
            throw new InvalidOperationException($"No projectile instantiation found in {__originalMethod.DeclaringType.Name}.{__originalMethod.Name}.");
        if (druidFullAuto && (replaced != 1 || speedWrites != 1))
            throw new InvalidOperationException($"Druid full-auto firing layout changed: spawns={replaced}, speed assignments={speedWrites}.");
        if (powerGreatsword && replaced != 1)
            throw new InvalidOperationException($"Power greatsword firing layout changed: spawns={replaced}.");
        Plugin.Log.LogInfo($"Homing spawn hook: {__originalMethod.DeclaringType.Name}.{__originalMethod.Name}, {replaced} instantiation sites.");
    }
}
