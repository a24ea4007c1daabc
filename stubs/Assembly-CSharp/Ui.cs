// Stand-in for the game's own classes (Assembly-CSharp): menus, HUD, ranks and screen effects.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class DifficultySelectButton : MonoBehaviour
{
    public int difficulty;

    public void SetDifficulty() { }
}

public class DifficultyTitle : MonoBehaviour
{
    public bool lines;

    private void Check() { }
}

public class HudMessage : MonoBehaviour
{
    public string message;
    public bool notOneTime;
    public bool deactivating;
    private bool activated;

    public void PlayMessage(bool hasToBeEnabled = false) { }
}

public class StyleHUD : MonoSingleton<StyleHUD>
{
    public string GetLocalizedName(string pointID) => default;
    public void AddPoints(int points, string pointID, GameObject sourceWeapon = null, EnemyIdentifier eid = null, int count = -1, string prefix = "", string postfix = "") { }
}

public class StatsManager : MonoSingleton<StatsManager>
{
    public int levelNumber;
    public int rankScore;
    public int[] timeRanks;
    public int[] killRanks;
    public FinalRank fr;

    /// <summary>
    /// Always null here, where the game's returns a rank.
    /// </summary>
    public string GetRanks(int[] ranksToCheck, float value, bool reverse, bool addToRankScore = false) => default;
    public void GetFinalRank() { }
}

public class FinalRank : MonoBehaviour
{
    public TMP_Text totalRank;

    public void SetRank(string rank) { }
}

public class ScreenDistortionController : MonoSingleton<ScreenDistortionController>
{
    public List<ScreenDistortionField> fields = new List<ScreenDistortionField>();
    private PostProcessV2_Handler pp;
    private int lastCount;

    public void Update() { }
}

public class ScreenDistortionField : MonoBehaviour
{
    public float currentStrength;
}
