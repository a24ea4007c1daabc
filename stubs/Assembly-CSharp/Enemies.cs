// Stand-in for the game's own classes (Assembly-CSharp): enemies.
using System.Collections.Generic;
using ULTRAKILL.Enemy;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AI;
using UnityEngine.Events;

public class Drone : EnemyScript, IEnrage
{
    public bool crashing;
    public AssetReference[] spawnOnDeath;
    public bool isEnraged { get; set; }
    private EnemyIdentifier eid;
    private bool canInterruptCrash;
    private TargetHandle droneTargetHandle;
    private TargetData droneTargetData;
    private Vector3 lastDimensionalTarget;

    private void Start() { }
    private void OnEnable() { }
    private void Update() { }
    private void FixedUpdate() { }
    private void Dodge(Vector3 direction) { }
    private void SightCheck() { }
    private void Shoot() { }
    /// <summary>
    /// Always false here, so no shot is ever treated as blocked; the game's checks the line to the
    /// target.
    /// </summary>
    private bool ObstructionCheck(TargetData data) => default;
    private void HandleCollisionWithEnemy() { }
    private void Death() { }
    /// <summary>
    /// Does nothing in this stub, where the game's drone explodes.
    /// </summary>
    public void Explode() { }
    /// <summary>
    /// Only flips the flag in this stub; in the game, enraging also changes how the enemy fights
    /// and shows an effect.
    /// </summary>
    public void Enrage() => isEnraged = true;
    public void UnEnrage() => isEnraged = false;
}

public class Turret : EnemyScript
{
    private EnemyIdentifier eid;
    private Animator anim;
    private bool aiming;
    private bool inAction;
    private Transform barrelTip;
    private bool isBarrelPortalCrossed;
    private Quaternion shootRotation;

    private void Update() { }
    private void OnDisable() { }
    public void AimAt(Vector3 position, Vector3 direction, float distance, PortalTraversalV2[] traversals) { }
    public void Shoot() { }
    public void PreReAim() { }
    public void ReAim() { }
    public void StartWindup() { }
    public void StopAction() { }
    public void Interrupt() { }
    public void CancelAim(bool instant) { }
    /// <summary>
    /// Always false here, unlike the game's, which checks the line to the target.
    /// </summary>
    private bool IsTargetObstructed() => default;
}

public class ZombieProjectiles : EnemyScript
{
    public bool swinging;
    private EnemyIdentifier eid;
    private Animator anim;
    private GameObject currentProjectile;
    private TargetHandle targetHandle;
    private Transform shootPos;

    private void Update() { }
    private void SlowUpdate() { }
    public void Swing() { }
    public void SwingEnd() { }
    public void DamageEnd() { }
    public void CancelAttack() { }
    public void ThrowProjectile() { }
    public void ShootProjectile() { }
}

public class ZombieMelee : EnemyScript
{
    public bool damaging;
    private EnemyIdentifier eid;
    private Animator anim;
    private bool inAction;

    private void Update() { }
    public void Swing() { }
    public void SwingEnd() { }
    public void DamageEnd() { }
    public void CancelAttack() { }
}

public class Streetcleaner : EnemyScript
{
    public bool damaging;
    public bool canisterHit;
    public EnemyIdentifier eid;
    private bool dead;
    private bool dodging;
    private Enemy mach;
    private NavMeshAgent nma;
    private Rigidbody rb;
    private TargetHandle targetHandle;
    private Vector3 lastDimensionalTarget;

    /// <summary>
    /// Always the world origin here; the game's gives the point this enemy sees from.
    /// </summary>
    public override Vector3 VisionSourcePosition => default;

    private void Update() { }
    private void FixedUpdate() { }
    private void UpdateVision() { }
    private EnemyMovementData GetSpeed() => default;
    private void HandleCanisterHit() { }
    public void CanisterExplosion() { }
}

public class Guttertank : EnemyScript
{
    private TargetHandle targetHandle;
    private Vector3 lastDimensionalTarget;

    private void UpdateLineOfSightTimer() { }
}

public class Gutterman : EnemyScript, IEnrage
{
    public bool dead;
    public bool exploded;
    public bool eternalRage;
    public bool isEnraged { get; set; }
    private GameObject fallEffect;
    private GameObject fallingKillTrigger;
    private AudioSource currentEnrageEffect;

    private void Start() { }
    private void FixedUpdate() { }
    private void LateUpdate() { }
    private void AttackUpdate() { }
    private void SetFiring() { }
    private void Death() { }
    private void FallStart() { }
    private void FallOver() { }
    private void Explode() { }
    private void ShieldBreak() { }
    public void Enrage() => isEnraged = true;
    public void UnEnrage() => isEnraged = false;
}

public class Mannequin : EnemyScript
{
    public bool inAction;
    public bool jumping;
    public string mostRecentAction;
    private bool clinging;
    private EnemyIdentifier eid;
    private Animator anim;

    private void Update() { }
    public void SlowUpdate() { }
    public void StopAction(bool changeAction) { }
    public void CancelActions(bool changeAction) { }
}

public class MannequinPoses : MonoBehaviour
{
    private void Start() { }
}

public class Minotaur : EnemyScript
{
    public float ramTimer;
    private EnemyIdentifier eid;
    private Enemy mach;
    private NavMeshAgent nma;
    private Rigidbody rb;
    private bool dead;
    private bool moveForward;
    private float moveSpeed;
    private float moveBreakSpeed;
    private GameObject ramStuff;

    private void FixedUpdate() { }
    private void SlowUpdate() { }
    private EnemyMovementData GetSpeed() => default;
    private void RamStart() { }
    private void RamBonk() { }
    private void StopMoving() { }
    private void StopAction() { }
    private void HammerSwingStop() { }
}

public class MirrorReaper : EnemyScript
{
    private EnemyIdentifier eid;
    private Animator anim;
    private float attacksSinceModeChange;
    private float cooldown;

    private void PickRangedAttack() { }
    private void ProjectileBarrage() { }
}

public class SwordsMachine : EnemyScript, IEnrage
{
    public bool eternalRage;
    public bool isEnraged { get; set; }
    private EnemyIdentifier eid;
    private Animator anim;
    private bool inPhaseChange;

    public void Enrage() => isEnraged = true;
    public void UnEnrage() => isEnraged = false;
    public void Knockdown() { }
    private void Down() { }
    private void KnockdownEnd() { }
    public void SetSpeed() { }
    private void HeatSwordThrow() { }
    public void DamageStop() { }
    public void CoolSword() { }
    public void StopAction() { }
}

public class Mass : EnemyScript
{
    public bool isDead;
    public bool crazyMode;
    public GameObject currentEnrageEffect;
    private Animator anim;
    private bool battleMode;
    private bool inAction;
    private bool inSemiAction;

    private void Start() { }
    public void ChooseAction() { }
    public void ToScout() { }
    public void Enrage() { }
}

public class Mindflayer : EnemyScript, IEnrage
{
    public ContinuousBeam tempBeam;
    public bool isEnraged { get; set; }

    public void Enrage() => isEnraged = true;
    public void UnEnrage() => isEnraged = false;
    private void DeathExplosion() { }
}

public class MinosPrime : EnemyScript
{
    public void Enrage() { }
    private void AirRaycastAttack() { }
}

public class SisyphusPrime : EnemyScript
{
    public void Enrage() { }
    private void DropAttackActivate() { }
}

public class Sisyphus : EnemyScript
{
    private void FixedUpdate() { }
    private void Knockdown() { }
}

public class SpiderBody : EnemyScript, IEnrage
{
    public bool isEnraged { get; set; }

    public void Enrage() => isEnraged = true;
    public void UnEnrage() => isEnraged = false;
}

public class MaliciousFace : EnemyScript, IEnrage
{
    public bool isEnraged { get; set; }
    private bool spiderCorpseBroken;

    private void Start() { }
    private void Update() { }
    private void ShootProj() { }
    private void ProcessDeath() { }
    private void BreakCorpse() { }
    public void Enrage() => isEnraged = true;
    public void UnEnrage() => isEnraged = false;
}

public class StatueBoss : EnemyScript, IEnrage
{
    public bool isEnraged { get; set; }

    public void Start() { }
    private void AttackCheck() { }
    public void Enrage() => isEnraged = true;
    public void UnEnrage() => isEnraged = false;
}

public class StatueFake : MonoBehaviour
{
    public bool beingActivated;
    public UltrakillEvent onComplete;

    private void Start() { }
    public void Activate() { }
}

public class V2 : EnemyScript, IEnrage
{
    public bool inIntro;
    public bool isEnraged { get; set; }

    private void Start() { }
    public void Enrage() => isEnraged = true;
    public void UnEnrage() => isEnraged = false;
}

public class Power : EnemyScript
{
    public bool enraged;
    private TargetHandle targetHandle;

    public void EnrageNow() { }
    private void StartDamage(bool first) { }
}

public class GabrielBase : EnemyScript
{
    public bool secondPhase;
    public bool juggled;
    public bool enraged;
    public bool inAction;
    public bool readyTaunt;
    public float attackCooldown;
    public int burstLength;
    public int difficulty;
    public UnityEvent<string> onSecondPhaseStart;

    public void Start() { }
    private void UpdateCooldowns() { }
    public void JuggleStart() { }
    public void EnrageNow() { }
}

public class GabrielVoice : MonoBehaviour
{
    public bool secondPhase;
    private int priority;

    public void Taunt() { }
    public void PhaseChange() { }
}

public class Geryon : EnemyScript
{
    public UnityEvent<string> onPhaseChange;
    private bool secondPhase;
    private GameObject currentEnrageEffect;

    private void Start() { }
    private bool IsInMaxHeat() => default;
}

public class Ferryman : EnemyScript
{
    private void Update() { }
}

public class FleshPrison : EnemyScript
{
    public bool altVersion;
    public UltrakillEvent onFirstHeal;
    private EnemyIdentifier eid;
    private bool inAction;
    private bool healing;
    private int currentProjectile;
    private int projectileAmount;

    public void Start() { }
    private void Update() { }
    public void SpawnInsignia() { }
    public void SpawnBlackHole() { }
    public void HomingProjectileAttack() { }
    public void SpawnFleshDrones() { }
    public void HealFromDrone() { }
}

public class Mandalore : EnemyScript
{
    private void FullBurst() { }
}

public class Deathcatcher : EnemyScript
{
    public bool active;
    public bool canRespawnIdols;
    private List<CaughtEnemy> deadCaughtEnemies = new List<CaughtEnemy>();

    private void Start() { }
    private void EnemyDeath(EnemyIdentifier eid) { }
    public void Death() { }
}

public class Idol : EnemyScript
{
    public EnemyIdentifier target;

    public void Death() { }
}

public class DroneFlesh : MonoBehaviour
{
}

public class LeviathanController : MonoBehaviour
{
}

public class EnemyShotgun : MonoBehaviour, IEnemyWeapon
{
    private void Fire() { }
}

public class EnemyRevolver : MonoBehaviour, IEnemyWeapon
{
}

public class EnemyNailgun : MonoBehaviour, IEnemyWeapon
{
}

public class MortarLauncher : MonoBehaviour
{
}

public class ThrownSword : MonoBehaviour
{
    public bool deflected;
}

public class SwingCheck2 : MonoBehaviour
{
    public EnemyIdentifier eid;
    public EnemyType type;
    public int damage;
    public int enemyDamage;
    public bool damaging;
    public bool startActive;
    public bool useRaycastCheck;
    public List<Collider> hitColliders = new List<Collider>();
    private List<EnemyIdentifier> hitEnemies = new List<EnemyIdentifier>();

    private LayerMask relevantLMask { get; set; }

    public void DamageStart() { }
    private void CheckCollision(Collider other) { }
    private void CheckEidCollision(EnemyIdentifier enid, Collider other) { }
}

public class PhysicalShockwave : MonoBehaviour
{
    public int damage;
    public bool enemy;
    public EnemyType enemyType;

    private void CheckCollision(Collider col) { }
}

public class MassSpear : MonoBehaviour
{
    private bool deflected;

    private void HurtEnemy() { }
}

public class VirtueInsignia : MonoBehaviour
{
    private void OnTriggerEnter(Collider other) { }
}

public class BlackHoleProjectile : MonoBehaviour
{
    public bool enemy;
    public EnemyTarget target;
    public GameObject lightningBolt2;
    private Rigidbody rb;
    private bool activated;
    private bool collapsing;

    private void FixedUpdate() { }
    private void OnTriggerEnter(Collider other) { }
    private void ShootTargetLightning() { }
    public void Explode() { }
}

public class BlackHoleTrigger : MonoBehaviour
{
    private void OnTriggerEnter(Collider other) { }
    private void OnTriggerExit(Collider other) { }
}

public class GroundWave : MonoBehaviour
{
    public float lifetime;
    public EnemyTarget target;

    private void Start() { }
    private void Update() { }
    private void FixedUpdate() { }
    private void TrackTick() { }
}

public class Landmine : MonoBehaviour
{
    public EnemyIdentifier originEnemy;
    private GameObject parryZone;

    public void Parry() { }
    public void Activate() { }
}

public class Breakable : MonoBehaviour
{
    public bool broken;
    public float durability;

    public void Break(float damage) { }
}

public class BossHealthBar : MonoBehaviour
{
    public bool secondaryBar;
}
