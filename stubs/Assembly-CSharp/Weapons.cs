// Stand-in for the game's own classes (Assembly-CSharp): player weapons, projectiles, beams and explosions.
using System.Collections.Generic;
using ULTRAKILL.Enemy;
using UnityEngine;

/// <summary>
/// Every method in this file has an empty body or returns default, so none of the game's firing,
/// movement, damage or explosion logic runs here.
/// </summary>
public class Projectile : MonoBehaviour
{
    public float speed;
    public float maxSpeed;
    public float turnSpeed;
    public float turningSpeedMultiplier;
    public float predictiveHomingMultiplier;
    public float stopTrackingAfterSeconds;
    public float damage;
    public float enemyDamageMultiplier;
    public bool friendly;
    public bool playerBullet;
    public bool parried;
    public bool decorative;
    public bool explosive;
    public bool bigExplosion;
    public bool unparryable;
    public bool undeflectable;
    public bool spreaded;
    public bool precheckForCollisions;
    public bool isTargetPlayer;
    public string bulletType;
    public string weaponType;
    public HomingType homingType;
    public EnemyType safeEnemyType;
    public GameObject sourceWeapon;
    public EnemyTarget target;
    public TargetHandle targetHandle;
    public List<ContinuousBeam> connectedBeams = new List<ContinuousBeam>();
    public List<EnemyIdentifier> alreadyHitEnemies = new List<EnemyIdentifier>();
    private bool active;
    private bool hittingPlayer;
    private Rigidbody rb;

    public void Start() { }
    private void Update() { }
    private void FixedUpdate() { }
    public void Collided(Collider other) { }
}

public class ProjectileSpread : MonoBehaviour
{
    public EnemyTarget target;
    public TargetHandle targetHandle;
    public List<EnemyIdentifier> hitEnemies = new List<EnemyIdentifier>();

    private void Start() { }
}

public class ContinuousBeam : MonoBehaviour
{
    public Transform endPoint;
    public Projectile projectile;
    public Projectile endProjectile;
    public EnemyType safeEnemyType;

    private void FixedUpdate() { }
    public void DetachAndTurnOff() { }
}

public class Explosion : MonoBehaviour
{
    public int damage;
    public float enemyDamageMultiplier;
    public float maxSize;
    public float speed;
    public bool enemy;
    public bool friendlyFire;
    public AffectedSubjects canHit;
    public EnemyIdentifier originEnemy;
    public GameObject sourceWeapon;
    public Vector3? playerProjectileForceDirection;
    public List<EnemyType> toIgnore = new List<EnemyType>();

    public void Collide(Collider other) { }
}

public class Grenade : MonoBehaviour
{
    public bool rocket;
    public bool enemy;
    public bool playerRiding;
    public float rocketSpeed;
    public GameObject explosion;
    public EnemyIdentifier originEnemy;
    private float downpull;

    public bool frozen { get; set; }

    public void FixedUpdate() { }
    public void Explode(bool big = false, bool harmless = false, bool super = false) { }
    private void GrenadeBeam() { }
    public void PlayerRideStart() { }
}

public class Cannonball : MonoBehaviour
{
    public GameObject sourceWeapon;

    private void Collide() { }
    public void Explode() { }
}

public class Nail : MonoBehaviour
{
    public float damage;
    public bool enemy;
    public bool chainsaw;
    public EnemyType safeEnemyType;

    private void Start() { }
    public void HitEnemy() { }
    private void DamageEnemy() { }
    private float GetFodderDamageMultiplier() => default;
    public void MagnetRelease() { }
}

public class Nailgun : MonoBehaviour
{
    public int variation;
    public bool altVersion;
    public float currentFireRate;
    public float heatUp;
    private float heatSinks;

    private void Update() { }
    private void FixedUpdate() { }
    private void Shoot() { }
    private void SuperSaw() { }
    private void BurstFire() { }
    public void ShootMagnet() { }
    private void ShootZapper() { }
}

public class Shotgun : MonoBehaviour
{
    public int variation;
    public int primaryCharge;
    public float spread;
    public bool gunReady;
    public float sinceLastCore;
    public int chainsawNonlethalHits;
    private float sinceEquipped;

    public void Start() { }
    public void OnEnable() { }
    public void Update() { }
    public void Shoot() { }
    public void ShootSinks() { }
    public void ShootSaw(bool overpump) { }
    public void Pump() { }
    public void ReadyGun() { }
}

public class ShotgunHammer : MonoBehaviour
{
    public int variation;
    public int primaryCharge;
    public bool gunReady;
    public float hammerCooldown;
    public int chainsawNonlethalHits;
    private EnemyIdentifier hitEnemy;

    public void Update() { }
    public void OnDisable() { }
    private void Impact() { }
    private void ImpactEffects() { }
    private void DeliverDamage() { }
    private void ThrowNade() { }
    public void ShootSaw(bool overpump) { }
}

public class Revolver : MonoBehaviour
{
    public int gunVariation;
    public GameObject revolverBeamSuper;

    public void Shoot() { }
    private void ThrowCoin() { }
    private void Punch() { }
}

public class RevolverBeam : MonoBehaviour
{
    public BeamType beamType;
    public bool deflected;
    public bool isRocketBeam;
    public EnemyType ignoreEnemyType;
    public GameObject sourceWeapon;
    public List<EnemyIdentifier> hitEids = new List<EnemyIdentifier>();
    private LayerMask pierceLayerMask;
    private LayerMask ignoreEnemyTrigger;

    public void Shoot() { }
    private void PiercingShotCheck() { }
    public void ExecuteHits() { }
    private void HitSomething(PhysicsCastResult hit) { }
}

public struct PhysicsCastResult
{
    public Transform transform;
}

public class Railcannon : MonoBehaviour
{
    public int variation;

    private void Shoot() { }
}

public class RocketLauncher : MonoBehaviour
{
    public float rateOfFire;

    private void Shoot() { }
    private void ShootCannonball() { }
    private void ShootNapalm() { }
}

public class Punch : MonoBehaviour
{
    private void PunchStart() { }
    private void ActiveFrame() { }
    private void BlastCheck() { }
    private bool TryParryProjectile(Transform target) => default;
}

public class Coin : MonoBehaviour
{
    private GameObject altBeam;

    public void ReflectRevolver() { }
    public void Punchflection() { }
    private bool ExplosiveReflectCheck(TargetDataRef data) => default;
}

public class Chainsaw : MonoBehaviour
{
}

public class Harpoon : MonoBehaviour
{
    public bool drill;
    public int drillHits;
    public GameObject sourceWeapon;
    private bool stopped;
    private bool drilling;
    private float drillCooldown;
    private EnemyIdentifierIdentifier target;

    private void FixedUpdate() { }
    public void Punched() { }
}

public class Magnet : MonoBehaviour
{
    public float maxWeightFinal { get; set; }
}

public class TimeBomb : MonoBehaviour
{
    public float timer;
    private bool activated;

    public void StartCountdown() { }
}

public class Zapper : MonoBehaviour
{
    public bool attached;
    public EnemyIdentifier attachedEnemy;
    public GameObject sourceWeapon;
    private bool broken;

    private void OnEnable() { }
    private void OnDisable() { }
    private void Update() { }
    private void Zap() { }
    private void Break() { }
}

public class WeaponCharges : MonoSingleton<WeaponCharges>
{
    public float rev0charge;
    public float rev1charge;
    public float rev2charge;
    public float shoAltNadeCharge;
    public float shoSawCharge;
    public float[] shoaltcooldowns = new float[3];
    public float naiAmmo;
    public float naiSaws;
    public float naiHeatsinks;
    public float naiZapperRecharge;
    public float naiMagnetCharge;
    public List<Magnet> magnets = new List<Magnet>();
    public float raicharge;
    public float rocketCannonballCharge;
    public float rocketFreezeTime;

    public void Charge() { }
    public void MaxCharges() { }
    public void ResetNailgunAmmo() { }
}
