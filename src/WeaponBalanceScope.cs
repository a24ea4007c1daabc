/*
 * Per-thread flags the weapon balance patches share; ThreadStatic gives each thread its own copy,
 * starting false.
 */
namespace UltraMisery;

using HarmonyLib;
using System;
using System.Reflection.Emit;
using UnityEngine;

static class WeaponBalanceScope
{
    [ThreadStatic] internal static bool Piercer;
    [ThreadStatic] internal static bool CoreOrRocket;
    [ThreadStatic] internal static bool PunchedCoin;
    [ThreadStatic] internal static bool Nailgun;
}
