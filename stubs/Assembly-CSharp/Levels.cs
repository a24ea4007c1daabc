// Stand-in for the game's own classes (Assembly-CSharp): levels, arenas, pickups and hazards.
using UnityEngine;

public class Arena : MonoBehaviour
{
    // What the run set as this arena's waves.
    public ActivateNextWave[] waves;

    private void Awake() { }
    public ActivateNextWave[] GetWaves() => waves;
}

public class ActivateArena : MonoBehaviour
{
    public bool activated;
    public bool forEnemy;
    public GameObject[] enemies;

    public void Activate() { }
}

public class ActivateNextWave : MonoBehaviour
{
    public bool activated;
    public int enemyCount;
    public GameObject[] nextEnemies;
    private int currentEnemy;

    private void FixedUpdate() { }
    private void SpawnEnemy() { }
    public void CountEnemies() { }
}

public class ActivateNextWaveHP : MonoBehaviour
{
    public EnemyIdentifier target;

    public void Update() { }
}

public class AbruptLevelChanger : MonoBehaviour
{
    public void AbruptChangeLevel(string levelname) { }
    public void NormalChangeLevel(string levelname) { }
    public void PositionChangeLevel(string levelname) { }
    public void GoToLevel(int missionNumber) { }
}

public class GetMissionName
{
    public static string GetSceneName(int missionNumber) => default;
}

public class FinalPit : MonoBehaviour
{
    public string targetLevelName;

    private void OnTriggerEnter(Collider other) { }
    private void OnTriggerStay(Collider other) { }
    private void SendInfo() { }
}

public class SecretMissionPit : MonoBehaviour
{
    public bool halfUnlock;

    private void OnTriggerEnter(Collider other) { }
}

public class CheckPoint : MonoBehaviour
{
    private void Start() { }
    public void ResetRoom() { }
}

public class CutsceneSkip : MonoBehaviour
{
    private bool waitingForInput;

    private void OnEnable() { }
    private void OnDisable() { }
    private void LateUpdate() { }
}

public class Bonus : MonoBehaviour
{
    private void Start() { }
}

public class Soap : MonoBehaviour
{
    private void Start() { }
}

public class ItemIdentifier : MonoBehaviour
{
    public ItemType itemType;

    public ItemIdentifier CreateCopy() => Instantiate(this);
}

public class DualWieldPickup : MonoBehaviour
{
    private void OnTriggerEnter(Collider other) { }
}

public class StatueActivator : MonoBehaviour
{
    private void Start() { }
}

public class HurtZone : MonoBehaviour
{
    public AffectedSubjects affected;
    public EnviroDamageType damageType;
    public GameObject sourceWeapon;

    /// <summary>
    /// Deals no damage and always returns false in this stub, unlike the game's, which hurts the
    /// enemy.
    /// </summary>
    public bool DamageEnemy(EnemyIdentifier eid) => default;
}

public class FireZone : MonoBehaviour
{
    public FlameSource source;
    public HurtCooldownCollection HurtCooldownCollection;

    private void OnTriggerStay(Collider other) { }
}

public class DeathZone : MonoBehaviour
{
    public string deathType;

    public void GotHit(Collider other) { }
}

public class OutOfBounds : MonoBehaviour
{
    public AffectedSubjects targets;

    private void OnTriggerEnter(Collider other) { }
}

public class OnCheatsEnable : MonoBehaviour
{
    public void Update() { }
}
