// Stand-in for the Unity engine (UnityEngine.dll): UnityEngine.SceneManagement (scenes, the
// active scene, loading with sceneLoaded) and UnityEngine.AI (a navmesh that covers every point,
// with straight, complete paths).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal Scene(int handle) => this.handle = handle;

        public int handle { get; }
        public string name => SceneManager.Name(handle);
        public bool isLoaded => SceneManager.IsLoaded(handle);
        /// <summary>
        /// Every scene reports -1 here; Unity gives the scene's index in the build settings, and -1
        /// only for a scene that is not in the build.
        /// </summary>
        public int buildIndex => -1;
        public bool IsValid() => handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return GameObject.All.Where(g => g && g.transform.parent == null && g.scene.handle == h).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static readonly HashSet<int> Loaded = new HashSet<int>();
        private static int nextHandle = 1;
        private static Scene active = Create("Bootstrap");
        private static Scene dontDestroyOnLoad;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static string Name(int handle) => Names.TryGetValue(handle, out string name) ? name : "";
        internal static bool IsLoaded(int handle) => Loaded.Contains(handle);

        private static Scene Create(string name)
        {
            var scene = new Scene(nextHandle++);
            Names[scene.handle] = name;
            Loaded.Add(scene.handle);
            return scene;
        }

        public static int sceneCount => Loaded.Count(h => h != dontDestroyOnLoad.handle);

        public static Scene GetActiveScene() => active;

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded)
                return false;
            active = scene;
            return true;
        }

        /// <summary>Loads an empty scene of that name: Single unloads every other scene and its objects first.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode, null);

        /// <summary>
        /// Loads a scene whose objects the host's content call builds (with that scene active) before
        /// sceneLoaded fires, as a loaded Unity scene's objects are awake by then.
        /// </summary>
        internal static void Load(string sceneName, LoadSceneMode mode, Action content)
        {
            // The whole load, unloading included, finishes inside this call and sceneLoaded fires
            // before it returns, unlike Unity, where LoadScene completes on the next frame.
            if (mode == LoadSceneMode.Single)
                foreach (int handle in Loaded.Where(h => h != dontDestroyOnLoad.handle).ToArray())
                    UnloadScene(new Scene(handle));
            Scene scene = Create(sceneName);
            Scene previous = active;
            active = scene;
            content?.Invoke();
            if (mode != LoadSceneMode.Single)
                active = previous;
            sceneLoaded?.Invoke(scene, mode);
        }

        public static void UnloadScene(Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
                Object.DestroyNow(root);
            Loaded.Remove(scene.handle);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // A child object is silently left in its scene here; Unity also moves only root
            // objects, but reports an error for any other.
            if (go.transform.parent == null)
                go.sceneValue = scene;
        }

        internal static void MoveToDontDestroyOnLoad(GameObject go)
        {
            if (!dontDestroyOnLoad.IsValid())
                dontDestroyOnLoad = Create("DontDestroyOnLoad");
            go.sceneValue = dontDestroyOnLoad;
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = 0f, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    /// <summary>
    /// The agent only records a destination: nothing in this stub moves the transform, unlike
    /// Unity, where an agent steers its object along the path every frame.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        private Vector3? destinationValue;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool isOnOffMeshLink => false;
        public bool pathPending => false;
        public bool hasPath => destinationValue.HasValue;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;

        public Vector3 destination
        {
            get => destinationValue ?? transform.position;
            set => SetDestination(value);
        }

        public float remainingDistance => destinationValue.HasValue ? Vector3.Distance(transform.position, destinationValue.Value) : 0f;

        /// <summary>Straight toward the destination at full speed, zero once within the stopping distance.</summary>
        public Vector3 desiredVelocity =>
            !destinationValue.HasValue || isStopped || remainingDistance <= stoppingDistance
                ? Vector3.zero
                : (destinationValue.Value - transform.position).normalized * speed;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
                return false;
            destinationValue = target;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);
    }
}
