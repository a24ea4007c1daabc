// Stand-in for the Unity engine (UnityEngine.dll): the built-in components src touches —
// Animator, AudioSource, renderers and meshes, ParticleSystem, Camera, Canvas, RectTransform —
// holding their values only: no animation playback, audio, rendering or particles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    /// <summary>The states of a controller are named after its clips.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }

        public bool IsName(string name) => Animator.StringToHash(name) == fullPathHash;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private AnimatorStateInfo current;

        public float speed { get; set; } = 1f;
        public bool fireEvents { get; set; } = true;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>
        /// Hashes with its own formula, so the values need not equal Unity's.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name ?? "")
                    hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;
        public void SetBool(string name, bool value) => bools[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>
        /// Triggers live in the bool table and stay set until ResetTrigger, so GetBool sees them;
        /// in Unity a trigger is its own parameter type and a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) => bools[name] = true;
        public void ResetTrigger(string name) => bools[name] = false;

        /// <summary>
        /// Matches clip names on every layer, where Unity looks for a state with that hash in the
        /// given layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) =>
            runtimeAnimatorController != null && runtimeAnimatorController.animationClips.Any(c => c && StringToHash(c.name) == stateID);

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(stateName), layer, normalizedTime);

        /// <summary>
        /// Applies at once and ignores the layer, and negative infinity starts at 0, whereas Unity
        /// keeps an already-playing state at its current time.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f)
        {
            AnimationClip clip = runtimeAnimatorController?.animationClips.FirstOrDefault(c => c && StringToHash(c.name) == stateNameHash);
            current = new AnimatorStateInfo
            {
                fullPathHash = stateNameHash,
                normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime,
                length = clip ? clip.length : 0f
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => current;
        public bool IsInTransition(int layerIndex) => false;
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying holds until Stop, while Unity's turns false when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public int subMeshCount { get; set; } = 1;
        public bool isReadable { get; set; } = true;
        public int vertexCount => vertices.Length;

        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0)
                    return new Bounds(Vector3.zero, Vector3.zero);
                var bounds = new Bounds(vertices[0], Vector3.zero);
                foreach (Vector3 vertex in vertices)
                    bounds.Encapsulate(vertex);
                return bounds;
            }
        }

    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, float> Globals = new Dictionary<string, float>();

        public static void SetGlobalFloat(string name, float value) => Globals[name] = value;
    }

    public class Renderer : Component
    {
        private readonly Dictionary<string, float> properties = new Dictionary<string, float>();

        public bool enabled { get; set; } = true;
        public bool isPartOfStaticBatch { get; set; }

        /// <summary>The world bounds of the rendered mesh (scaled, without rotation), or a point at the transform.</summary>
        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = RenderedMesh;
                if (!mesh)
                    return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 scale = transform.lossyScale;
                var size = Vector3.Scale(local.size, scale);
                return new Bounds(transform.TransformPoint(local.center), new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)));
            }
        }

        internal virtual Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.floats.Clear();
            foreach (KeyValuePair<string, float> pair in this.properties)
                properties.floats[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            this.properties.Clear();
            foreach (KeyValuePair<string, float> pair in properties.floats)
                this.properties[pair.Key] = pair.Value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh RenderedMesh => sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class ParticleSystemRenderer : Renderer { }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public class ParticleSystem : Component
    {
        private bool loopValue = true;

        public bool isPlaying { get; private set; }

        public MainModule main => new MainModule(this);

        public void Play() => Play(true);
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            public bool loop
            {
                get => system.loopValue;
                set => system.loopValue = value;
            }
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns any camera found, tagged or not, while Unity takes the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        public static void ForceUpdateCanvases() { }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Maps to localPosition and ignores anchors, unlike Unity, where it is measured from the
        /// anchor reference point.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen space is world space here: the rect is placed at its position, unrotated and unscaled.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector3 position = rect.position;
            Rect local = rect.rect;
            return new Rect(position.x + local.x, position.y + local.y, local.width, local.height).Contains(screenPoint);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);
    }

    public static class Resources
    {
        /// <summary>
        /// Unity also returns loaded assets and prefabs, while this gives only what the object
        /// search finds, inactive ones included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

}
