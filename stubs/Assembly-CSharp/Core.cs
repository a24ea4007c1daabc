// Stand-in for the game's own classes (Assembly-CSharp): singletons, managers, enums and helpers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance;

    public static bool TryGetInstance(out T instance)
    {
        instance = Instance;
        return instance;
    }

    protected void Awake()
    {
        if (Instance == null) Instance = (T)this;
    }
}

public enum EnemyType
{
    Cerberus,
    Drone,
    HideousMass,
    Filth,
    MaliciousFace,
    Mindflayer,
    Streetcleaner,
    Schism,
    Soldier,
    Stray,
    Swordsmachine,
    V2,
    Virtue,
    Gabriel,
    Wicked,
    Stalker,
    Sisyphus,
    FleshPrison,
    MinosPrime,
    Minos,
    Turret,
    Idol,
    Ferryman,
    SisyphusPrime,
    Mandalore,
    Gabriel2,
    Leviathan,
    Gutterman,
    Guttertank,
    Mannequin,
    Minotaur,
    V2Second,
    CancerousRodent,
    VeryCancerousRodent,
    BigJohnator,
    FleshPanopticon,
    Deathcatcher,
    Power,
    Centaur,
    Providence,
    MortarTank,
    Flies,
    Seraph,
    Reaper,
    MirrorReaper,
    RadianceB,
    UKSkeleton,
    SisyphusDestroyer
}

public enum AffectedSubjects { All, PlayerOnly, EnemiesOnly }

public enum BeamType { Revolver, Railgun, MaliciousFace, Enemy }

public enum EnviroDamageType { Normal, Outsourced }

public enum HomingType { None, Gentle }

public enum ItemType { Soap }

public enum LMD { Environment }

public enum VoxelCheckingShape { Sphere }

public enum ProxySearchMode { AnyProxy }

public enum TargetType { Player, Enemy }

public enum FlameSource { Streetcleaner }

public static class LayerMaskDefaults
{
    // What the run registered for each default, else no layers.
    public static readonly Dictionary<LMD, LayerMask> Masks = new Dictionary<LMD, LayerMask>();

    public static LayerMask Get(LMD lmd) => Masks.TryGetValue(lmd, out LayerMask mask) ? mask : default;
}

public class AssetHelper
{
    // What the run registered for each address, else null.
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    public static GameObject LoadPrefab(string address) => Prefabs.TryGetValue(address, out GameObject prefab) ? prefab : null;
}

public static class RigidbodyExtensions
{
    // What the run set as the direction of gravity; the game's own points down.
    public static Vector3 GravityDirection = Vector3.down;

    public static Vector3 GetGravityDirection(this Rigidbody rb) => GravityDirection;
}

public class SceneHelper : MonoSingleton<SceneHelper>
{
    public static string CurrentScene;
    public static string LastScene;
    public static string PendingScene;
    public static bool IsPlayingCustom;

    /// <summary>
    /// Loads no scene and returns null in this stub, unlike the game's, which starts loading the
    /// named scene.
    /// </summary>
    public static Coroutine LoadSceneAsync(string sceneName, bool noBlocker = false) => default;
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public static bool forceRadiance;
    public static bool forceSand;
}

public class CheatsController : MonoSingleton<CheatsController>
{
    public bool cheatsEnabled;
}

public class GameStateManager : MonoSingleton<GameStateManager>
{
    public bool PlayerInputLocked { get; set; }
}

public class DefaultReferenceManager : MonoSingleton<DefaultReferenceManager>
{
    public GameObject enrageEffect;
    // What the run registered for each type, else null.
    public Dictionary<EnemyType, GameObject> enemyPrefabs = new Dictionary<EnemyType, GameObject>();

    public GameObject GetEnemyPrefab(EnemyType type) => enemyPrefabs.TryGetValue(type, out GameObject prefab) ? prefab : null;
}

public class ObjectTracker : MonoSingleton<ObjectTracker>
{
    /// <summary>
    /// Always null here, even while a grenade exists; the game's returns a tracked grenade.
    /// </summary>
    public Grenade GetGrenade() => default;
}

public class PlayerTracker : MonoSingleton<PlayerTracker>
{
}

public class EnemyTracker : MonoSingleton<EnemyTracker>
{
    public List<EnemyIdentifier> currentEnemies = new List<EnemyIdentifier>();

    public List<EnemyIdentifier> GetCurrentEnemies() => currentEnemies;
}

public class PortalTraversalV2
{
}

public class UltrakillEvent
{
    public GameObject[] toActivateObjects;
    public UnityEvent onActivate;
}

public class SandboxNavmesh : MonoSingleton<SandboxNavmesh>
{
}

public class SandboxSaver : MonoBehaviour
{
}

public class StainVoxelManager : MonoSingleton<StainVoxelManager>
{
    public static Vector3 WorldToVoxelPosition(Vector3 position) => default;

    public bool HasProxiesAt(Vector3 position, int radius, VoxelCheckingShape shape, ProxySearchMode mode, bool includeDisabled) => default;
}

public class UnderwaterController : MonoSingleton<UnderwaterController>
{
    public bool inWater;
}

public class PostProcessV2_Handler : MonoBehaviour
{
    public void WickedEffect(bool on) { }
}

namespace Logic
{
    public class MapVarManager : MonoSingleton<MapVarManager>
    {
        public void ResetStores() { }
    }
}
