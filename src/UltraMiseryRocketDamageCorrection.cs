/*
 * Holds a per-object damage factor, defaulting to 1.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace UltraMisery;

internal sealed class UltraMiseryRocketDamageCorrection : MonoBehaviour
{
    internal float Factor = 1f;
}
