// Stand-in for the game's own classes (Assembly-CSharp): enemy identity, targeting, vision and the shared enemy body.
using System.Collections.Generic;
using ULTRAKILL.Enemy;
using UnityEngine;
using UnityEngine.AI;

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public bool dead;
    public float health;
    public float Health => health;
    public bool puppet;
    public bool blessed;
    public bool isBoss;
    public bool stationary;
    public bool ignoredByEnemies;
    public bool ignorePlayer;
    public bool immuneToFriendlyFire;
    public bool dontCountAsKills;
    public bool spawnIn;
    public GameObject spawnEffect;
    public GameObject weakPoint;
    public Transform overrideCenter;
    public EnemyTarget target;
    public string hitter;
    public List<string> hitterAttributes = new List<string>();
    public bool sandified;
    public bool speedBuff;
    public bool healthBuff;
    public bool damageBuff;
    public bool beenGasolined;
    public bool isGasolined;
    public List<Flammable> burners = new List<Flammable>();
    public List<Harpoon> drillers = new List<Harpoon>();
    public string[] weaknesses;
    public float[] weaknessMultipliers;
    public float totalDamageModifier = 1f;
    public float totalSpeedModifier = 1f;
    public float totalHealthModifier = 1f;
    public float totalDamageTakenMultiplier = 1f;
    private int difficulty;
    private bool getFireDamageMultiplier;
    private GameObject afterShockSourceWeapon;

    public bool AttackEnemies { get; set; }
    public bool IgnorePlayer { get; set; }

    private void Awake() { }
    public void Start() { }
    public void Update() { }
    public void UpdateTarget() { }
    public void UpdateModifiers() { }
    public void UpdateBuffs() { }
    public void UpdateBuffs(bool visualsOnly, bool ignorePrevious) { }
    public void SpeedBuff() { }
    public void HealthBuff() { }
    public void DamageBuff() { }
    public void Sandify(bool ignorePrevious = false) { }
    public void Desandify(bool visualOnly = false) { }
    public void PuppetSpawn() { }
    public void PlayerMarkedForDeath() { }
    public void ProcessDeath() { }
    public void AddFlammable() { }
    public void StartBurning() { }
    public void Burn() { }
    public bool IsTypeFriendly(EnemyIdentifier owner) => default;
    public bool HitterCanKillIdol() => default;
    public void FallOnEnemy(EnemyIdentifier eid) { }
    public void Zap(GameObject sourceWeapon = null, EnemyIdentifier sourceEid = null) { }

    /// <summary>
    /// Takes no health and kills nothing in this stub, unlike the game's, which applies the damage.
    /// </summary>
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier = 0f, GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false, bool fromExplosion = false) { }

    public static bool CheckHurtException(EnemyType attacker, EnemyType receiver, EnemyTarget target) => default;
    public static bool CheckHurtException(EnemyType attacker, EnemyType receiver, TargetHandle handle) => default;
}

public class EnemyIdentifierIdentifier : MonoBehaviour
{
    public EnemyIdentifier eid;
}

public class EnemyTarget
{
    public EnemyIdentifier enemyIdentifier;
    public Transform trackedTransform;
    public bool isPlayer;
    public bool isEnemy;
    public bool isValid;

    // As the game's constructors do, a new target records what it tracks: its transform and the enemy on it.
    public EnemyTarget(Transform trackedTransform)
    {
        this.trackedTransform = trackedTransform;
        enemyIdentifier = trackedTransform ? trackedTransform.GetComponent<EnemyIdentifier>() : null;
        isEnemy = enemyIdentifier;
        isValid = trackedTransform;
    }

    public EnemyTarget(EnemyIdentifier enemyIdentifier) : this(enemyIdentifier ? enemyIdentifier.transform : null) =>
        this.enemyIdentifier = enemyIdentifier;

    public Vector3 position => trackedTransform ? trackedTransform.position : default;
    public Vector3 headPosition => position;

    /// <summary>
    /// Always the zero vector here, not a point on the navmesh as in the game.
    /// </summary>
    public Vector3 GetNavPoint() => default;

    // A target on the player, or none without one.
    public static EnemyTarget TrackPlayer() =>
        NewMovement.Instance ? new EnemyTarget(NewMovement.Instance.transform) { isPlayer = true } : null;
}

public interface IEnrage
{
    bool isEnraged { get; }
    void Enrage();
    void UnEnrage();
}

public interface IEnemyWeapon
{
}

public class EnemyScript : MonoBehaviour
{
    public virtual Vector3 VisionSourcePosition => default;

    public static bool CheckTarget(TargetDataRef data, EnemyIdentifier owner) => default;
}

public class EnemyScanner
{
    private bool CanBeTargeted() => default;
    private void Update() { }
}

public class Vision
{
    public Vector3 sourcePos;

    /// <summary>
    /// Never sees anything here: the data stays default and the result is false, whereas the game's
    /// searches for a target.
    /// </summary>
    public bool TrySee(VisionQuery query, out TargetDataRef data)
    {
        data = default;
        return default;
    }
}

public class VisionQuery
{
    public delegate bool TargetPredicate(TargetDataRef data);

    public string Name;
    public TargetPredicate predicate;

    public VisionQuery(string name, TargetPredicate predicate)
    {
        Name = name;
        this.predicate = predicate;
    }
}

public struct EnemyMovementData
{
    public float speed;
    public float acceleration;
}

public class GroundCheckEnemy : MonoBehaviour
{
    public bool onGround;

    public void StopForceOff() { }
}

public class Enemy : MonoBehaviour
{
    public float health;
    public float originalHealth;
    public bool grounded;
    public bool parryable;
    public bool dontDie;
    public bool stopped;
    public bool noFallDamage;
    public bool isTraversingPortalLink;
    public GameObject chest;
    public GroundCheckEnemy gc;
    public NavMeshAgent nma;
    public GameObject currentTerminalVelocityEffect;
    public float extraDamageMultiplier;
    public List<GameObject> extraDamageZones = new List<GameObject>();
    private float maxFallSpeed;
    private float terminalVelocityTimer;

    private void Start() { }
    public bool IsZombie() => default;
    public bool IsStatue() => default;
    public void SetDestination(Vector3 position) { }
    public bool ShouldSplat() => default;
    private void UpdateFallingState() { }
    private void UpdateFalling() { }
    public void KnockBack(Vector3 force) { }
    public void GetHurt(GameObject target, Vector3 force, float multiplier, float critMultiplier, Vector3 hurtPos = default, GameObject sourceWeapon = null, bool fromExplosion = false) { }
    private float CalculateDamage() => default;
    private void HandleParrying() { }
}

public class Zombie : MonoBehaviour
{
    public void GetHurt(GameObject target, Vector3 force, float multiplier, float critMultiplier, GameObject sourceWeapon = null, bool fromExplosion = false) { }
}

public class Machine : MonoBehaviour
{
    public void GetHurt(GameObject target, Vector3 force, float multiplier, float critMultiplier, GameObject sourceWeapon = null, bool fromExplosion = false) { }
}

public class Statue : MonoBehaviour
{
    public float extraDamageMultiplier;

    public void GetHurt(GameObject target, Vector3 force, float multiplier, float critMultiplier, Vector3 hurtPos = default, GameObject sourceWeapon = null, bool fromExplosion = false) { }
}

public class EnemySimplifier : MonoBehaviour
{
    public bool enraged;
}

public class EnrageEffect : MonoBehaviour
{
    public bool activated;
    public bool noParticle;
}

public class EnemySpawnRadius : MonoBehaviour
{
}

public class CaughtEnemy
{
    public GameObject puppet;
}

public class HurtCooldownCollection
{
    public bool TryHurtCheckEnemy(EnemyIdentifier eid, bool autoUpdate) => default;
}

public class Flammable : MonoBehaviour
{
    public bool burning;
    public float fuel;

    public void Burn() { }
    public void Pulse() { }
    public void PutOut(bool getWet) { }
}

public class GasolineStain : MonoBehaviour
{
    public void AttachTo(Collider other) { }
}
