// Stand-ins for the optional plug-ins that src looks for by name: the UKMD unlocker
// (com.whyis2plus2.UKMDUnlocker), the all-enemies enrage plug-in and the health-bar plug-in.
// Only the types and members src reaches, doing their plain work.
using AngryLevelLoader.Managers;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UKMDUnlocker
{
    [BepInPlugin("com.whyis2plus2.UKMDUnlocker", "UKMDUnlocker", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.whyis2plus2.UKMDUnlocker").CreateClassProcessor(typeof(Compat.AngryFix).GetNestedType("Patches", System.Reflection.BindingFlags.NonPublic)).Patch();
    }
}

namespace UKMDUnlocker.Compat
{
    public static class AngryFix
    {
        public static int ukmdIdx = -1;

        /// <summary>Adds the UKMD entry to the level loader's list whenever the loader initialises.</summary>
        [HarmonyPatch(typeof(AngryDifficultyManager), nameof(AngryDifficultyManager.Init))]
        private static class Patches
        {
            [HarmonyPostfix]
            private static void AddUKMDToDifficultyList()
            {
                AngryDifficultyManager.difficulties.Add(new AngryDifficulty("UKMD", 5));
                ukmdIdx = AngryDifficultyManager.difficulties.Count - 1;
            }
        }
    }
}

namespace AllEnemiesEnragable
{
    [BepInPlugin("AllEnemiesEnragable", "AllEnemiesEnragable", "1.0.0")]
    public class AllEnemiesEnragablePlugin : BaseUnityPlugin
    {
        public static bool ForceEnrage;

        public static void EnrageEnemy(EnemyIdentifier eid) { }
    }
}

namespace Healthbars
{
    [BepInPlugin("Healthbars", "Healthbars", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("Healthbars").CreateClassProcessor(typeof(Patches.EnemyPatch)).Patch();
    }
}

namespace Healthbars.Patches
{
    [HarmonyPatch(typeof(EnemyIdentifier), "Start")]
    public static class EnemyPatch
    {
        [HarmonyPostfix]
        public static void EnemySpawned(EnemyIdentifier __instance)
        {
            var bar = new GameObject("Healthbar").AddComponent<Healthbar>();
            bar.enemy = __instance;
        }
    }
}

/// <summary>The health-bar plug-in's bar, on its own object, following one enemy.</summary>
public class Healthbar : MonoBehaviour
{
    public EnemyIdentifier enemy;

    private void Start() { }

    private void Update() { }
}
