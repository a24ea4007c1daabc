/*
 * Tags beams from the revolver's charged shot with a marker component. While the mode is active,
 * it strips environment layers from a marked beam's pierce and enemy-trigger masks for the
 * duration of RevolverBeam.Shoot. The tagging works by rewriting Revolver.Shoot so that its
 * Instantiate calls go through Spawn.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
namespace UltraMisery;
internal sealed class UltraMiseryPiercerCharge : MonoBehaviour {}
[HarmonyPatch(typeof(Revolver), nameof(Revolver.Shoot))]
internal static class PiercerChargedSpawnPatch
{
    /// <summary>
    /// Always instantiates as before. The marker is added only in the mode, for variation 0, and
    /// when the prefab is the charged beam.
    /// </summary>
    internal static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, Revolver weapon)
    {
        var spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
        if (UltraMiseryState.IsActive && weapon.gunVariation == 0 && prefab == weapon.revolverBeamSuper)
            spawned.AddComponent<UltraMiseryPiercerCharge>();
        return spawned;
    }
    /// <summary>
    /// Each matching Instantiate call becomes ldarg.0 plus a call to Spawn, so the Revolver
    /// instance follows prefab, position and rotation on the stack as Spawn's fourth argument.
    /// Reusing the instruction object keeps any labels attached to it. Exactly three matches are
    /// required, otherwise patching throws.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object)
                && method.Name == nameof(UnityEngine.Object.Instantiate) && method.IsGenericMethod
                && method.GetGenericArguments()[0] == typeof(GameObject) && method.GetParameters().Length == 3
                && method.GetParameters()[1].ParameterType == typeof(Vector3)
                && method.GetParameters()[2].ParameterType == typeof(Quaternion))
            {
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, typeof(PiercerChargedSpawnPatch).GetMethod(
                    nameof(Spawn), BindingFlags.Static | BindingFlags.NonPublic));
                count++;
            }
            else yield return instruction;
        }
        if (count != 3) throw new InvalidOperationException("Revolver primary/charged/audio spawn layout changed: " + count);
    }
}
[HarmonyPatch(typeof(RevolverBeam), nameof(RevolverBeam.Shoot))]
internal static class PiercerWallbangPatch
{
    /// <summary>
    /// Saves both masks in __state only for marked beams, so a null state means nothing was
    /// changed.
    /// </summary>
    private static void Prefix(RevolverBeam __instance, ref LayerMask ___pierceLayerMask,
                               ref LayerMask ___ignoreEnemyTrigger, out int[] __state)
    {
        __state = null;
        if (!UltraMiseryState.IsActive || !__instance.GetComponent<UltraMiseryPiercerCharge>()) return;
        __state = new[] { (int)___pierceLayerMask, (int)___ignoreEnemyTrigger };
        int staticLayers = LayerMaskDefaults.Get(LMD.Environment);
        ___pierceLayerMask &= ~staticLayers;
        ___ignoreEnemyTrigger &= ~staticLayers;
    }
    /// <summary>
    /// Runs whether or not Shoot throws and puts back the saved masks.
    /// </summary>
    private static void Finalizer(ref LayerMask ___pierceLayerMask, ref LayerMask ___ignoreEnemyTrigger, int[] __state)
    {
        if (__state == null) return;
        ___pierceLayerMask = __state[0];
        ___ignoreEnemyTrigger = __state[1];
    }
}
