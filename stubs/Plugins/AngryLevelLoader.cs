// Stand-in for the level-loader plug-in (GUID com.eternalUnion.angryLevelLoader), a hard
// dependency of UltraMisery: its difficulty list and manager, the config field whose dropdown
// lists the difficulties, and the custom-level flag. Only what src reaches by reflection.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace AngryLevelLoader
{
    [BepInPlugin("com.eternalUnion.angryLevelLoader", "AngryLevelLoader", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => Managers.ConfigManager.Initialize();
    }
}

namespace AngryLevelLoader.Managers
{
    public class AngryDifficulty
    {
        public string name;
        public int baseDifficulty;

        public AngryDifficulty(string name, int baseDifficulty)
        {
            this.name = name;
            this.baseDifficulty = baseDifficulty;
        }

        public void SetDifficulty()
        {
            if (AngryDifficultyManager.current != null && AngryDifficultyManager.current != this)
                AngryDifficultyManager.current.UnsetDifficulty();
            AngryDifficultyManager.current = this;
        }

        public void UnsetDifficulty()
        {
            if (AngryDifficultyManager.current == this)
                AngryDifficultyManager.current = null;
        }
    }

    public static class AngryDifficultyManager
    {
        public static bool _inited;
        public static List<AngryDifficulty> difficulties = new List<AngryDifficulty>();
        public static AngryDifficulty current;
        /// <summary>The index saved in the player's preferences.</summary>
        public static int savedIndex;

        public static void Init()
        {
            if (_inited)
                return;
            _inited = true;
        }

        public static void SetDifficultyFromPrefs()
        {
            if (savedIndex >= 0 && savedIndex < difficulties.Count)
                ForceSetDifficulty(difficulties[savedIndex]);
        }

        public static void ForceSetDifficulty(AngryDifficulty difficulty) => difficulty.SetDifficulty();
    }

    public class StringListField
    {
        public List<string> values = new List<string>();

        public void AddValue(string value) => values.Add(value);
    }

    public class DifficultyFieldUi : MonoBehaviour
    {
        public Dropdown difficultyList;
    }

    public class DifficultyField
    {
        public StringListField internalDifficultyField = new StringListField();
        public DifficultyFieldUi currentUi;
    }

    public static class ConfigManager
    {
        public static DifficultyField difficultyField;

        internal static void Initialize() => difficultyField = new DifficultyField();
    }

    public static class AngrySceneManager
    {
        public static bool isInCustomLevel { get; set; }
    }
}
