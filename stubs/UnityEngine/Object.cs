// Stand-in for the Unity engine (UnityEngine.dll): the object model — Object, GameObject,
// Component, Behaviour, MonoBehaviour — with Unity's null rule for destroyed objects,
// the messages, Destroy, Instantiate and the Find calls. No rendering, physics or game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId = 1;
        private int instanceId = nextInstanceId++;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }

        public int GetInstanceID() => instanceId;

        internal void NewIdentity() => instanceId = nextInstanceId++;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static implicit operator bool(Object o) => Alive(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null), bNull = ReferenceEquals(b, null);
            if (aNull && bNull)
                return true;
            if (bNull)
                return a.destroyed;
            if (aNull)
                return b.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroys at the end of the current frame, or after <paramref name="t"/> seconds.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!obj)
                return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
                return;
            // A Transform passed here takes its whole GameObject with it in this stub, unlike
            // Unity, which refuses to destroy a Transform component and logs an error.
            if (obj is GameObject go)
                go.DestroyHierarchy();
            else if (obj is Transform t)
                t.gameObject.DestroyHierarchy();
            else if (obj is Component c)
                c.gameObject.RemoveComponent(c);
            else
                obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // A child object makes its whole root hierarchy persist in this stub, unlike Unity,
            // which accepts only root objects or components on them and logs a warning otherwise.
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go)
                SceneManager.MoveToDontDestroyOnLoad(go.transform.root.gameObject);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, null, null, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)CloneObject(original, position, rotation, parent);

        public static Object Instantiate(Object original) => CloneObject(original, null, null, null);

        private static Object CloneObject(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (!original)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null)
            {
                // Objects that are neither GameObjects nor Components get a shallow
                // MemberwiseClone in this stub, so reference fields stay shared with the original,
                // unlike Unity, which copies their serialized data.
                Object copy = (Object)original.MemberwiseClone();
                copy.NewIdentity();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = GameObject.CloneHierarchy(source, parent, position, rotation);
            if (original is Component component)
                return clone.componentsByOriginal(component);
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || !go.scene.isLoaded || !includeInactive && !go.activeInHierarchy)
                    continue;
                if (type.IsInstanceOfType(go))
                    found.Add(go);
                foreach (Component component in go.components)
                    if (component && type.IsInstanceOfType(component))
                        found.Add(component);
            }
            return found.ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public override string name
        {
            get => owner != null ? owner.name : base.name;
            set { if (owner != null) owner.name = value; else base.name = value; }
        }

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        public bool CompareTag(string tag) => owner.CompareTag(tag);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => owner.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                if (owner != null && owner.activeInHierarchy && !destroyed)
                    Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && owner != null && owner.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (owner == null || !owner.activeInHierarchy)
                throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            return EngineLoop.StartCoroutine(this, routine);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo method = Messages.Find(GetType(), methodName);
            return StartCoroutine((IEnumerator)method.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
        public void Invoke(string methodName, float time) => EngineLoop.Invoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.Invoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
    }

    /// <summary>Finds and calls the messages (Awake, Start, Update, ...) a component declares, at any visibility.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out MethodInfo method))
                return method;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
            return Cache[(type, name)] = method;
        }

        internal static bool Has(Component component, string name) => Find(component.GetType(), name) != null;

        internal static void Send(Component component, string name)
        {
            MethodInfo method = Find(component.GetType(), name);
            if (method == null)
                return;
            try
            {
                object result = method.Invoke(component, null);
                // Only a Start that returns IEnumerator runs as a coroutine in this stub, unlike
                // Unity, where messages such as OnCollisionEnter may also be coroutines.
                if (result is IEnumerator routine && name == "Start" && component is MonoBehaviour mb)
                    EngineLoop.StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }
    }
}
