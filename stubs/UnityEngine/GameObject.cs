// Stand-in for the Unity engine (UnityEngine.dll): GameObject and Transform — name, tag, layer,
// active state, scene, parent/child hierarchy with positions, components and their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        private Dictionary<Component, Component> cloneMap;
        private static bool cloning;
        internal Scene sceneValue;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneValue = SceneManager.GetActiveScene();
            All.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.parent != null ? transform.root.gameObject.sceneValue : sceneValue;
        public GameObject gameObject => this;

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed)
                return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            if (activeInHierarchy != wasActive)
                OnHierarchyActiveChanged(!wasActive);
        }

        internal void SetActiveFromParent(bool nowActive) => OnHierarchyActiveChanged(nowActive);

        private void OnHierarchyActiveChanged(bool nowActive)
        {
            if (cloning)
                return;
            foreach (Component component in components.ToArray())
            {
                if (nowActive)
                {
                    Wake(component);
                    if (component is Behaviour b && b.enabled && !component.destroyed)
                        Messages.Send(component, "OnEnable");
                }
                else
                {
                    if (component is Behaviour b && b.enabled)
                        Messages.Send(component, "OnDisable");
                    if (component is MonoBehaviour mb)
                        EngineLoop.StopCoroutines(mb);
                }
            }
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelfValue)
                    child.gameObject.OnHierarchyActiveChanged(nowActive);
        }

        private static void Wake(Component component)
        {
            if (EngineLoop.Awoken.Add(component))
                Messages.Send(component, "Awake");
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (destroyed)
                throw new InvalidOperationException("Cannot add a component to a destroyed GameObject.");
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy)
            {
                Wake(component);
                if (component is Behaviour b && b.enabled && !component.destroyed && activeInHierarchy)
                    Messages.Send(component, "OnEnable");
            }
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (component.destroyed)
                return;
            if (activeInHierarchy && component is Behaviour b && b.enabled)
                Messages.Send(component, "OnDisable");
            Retire(component);
            components.Remove(component);
        }

        /// <summary>OnDestroy (for an awoken component), then its coroutines and invokes stop.</summary>
        private static void Retire(Component component)
        {
            if (EngineLoop.Awoken.Contains(component))
                Messages.Send(component, "OnDestroy");
            if (component is MonoBehaviour mb)
            {
                EngineLoop.StopCoroutines(mb);
                EngineLoop.CancelInvoke(mb, null);
            }
            component.destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            if (destroyed)
                return;
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyHierarchy();
            bool active = activeInHierarchy;
            Component[] own = components.Where(c => !(c is Transform)).ToArray();
            foreach (Component component in own)
                if (active && component is Behaviour b && b.enabled)
                    Messages.Send(component, "OnDisable");
            foreach (Component component in own)
                Retire(component);
            transform.destroyed = true;
            transform.SetParent(null, false);
            destroyed = true;
            All.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectChildren(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children)
                CollectChildren(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        /// <summary>
        /// Only an exact name match among active objects is found. Unity's GameObject.Find reads a
        /// name containing '/' as a hierarchy path, which this stub does not.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);

        internal Component componentsByOriginal(Component original) => cloneMap != null && cloneMap.TryGetValue(original, out Component c) ? c : null;

        /// <summary>Copies a hierarchy with its components; references inside the copied hierarchy are pointed at the copies.</summary>
        internal static GameObject CloneHierarchy(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var objects = new Dictionary<Object, Object>();
            cloning = true;
            GameObject clone;
            try
            {
                clone = CopyShallow(source, objects);
            }
            finally
            {
                cloning = false;
            }
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in objects)
                if (pair.Value is Component copy)
                    RemapFields(copy, objects);
            cloning = true;
            clone.transform.SetParent(parent, false);
            cloning = false;
            if (parent == null)
                clone.sceneValue = SceneManager.GetActiveScene();
            if (position.HasValue)
                clone.transform.position = position.Value;
            else if (parent == null)
                clone.transform.position = source.transform.position;
            if (rotation.HasValue)
                clone.transform.rotation = rotation.Value;
            clone.cloneMap = objects.Where(p => p.Key is Component).ToDictionary(p => (Component)p.Key, p => (Component)p.Value);
            clone.AwakeNew();
            return clone;
        }

        private static GameObject CopyShallow(GameObject source, Dictionary<Object, Object> objects)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                tag = source.tag,
                layer = source.layer
            };
            if (source.transform is RectTransform sourceRect && copy.transform is RectTransform copyRect)
            {
                // Apart from local position, rotation and scale, a cloned RectTransform gets only
                // sizeDelta and pivot. Unity's Instantiate copies all of its layout settings,
                // anchors included.
                copyRect.sizeDelta = sourceRect.sizeDelta;
                copyRect.pivot = sourceRect.pivot;
            }
            copy.activeSelfValue = source.activeSelfValue;
            objects[source] = copy;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            objects[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform || component.destroyed)
                    continue;
                // MemberwiseClone copies every instance field, private and non-serialized ones
                // included, and the copy shares any reference that is not a Unity Object, array or
                // List. Unity's Instantiate copies only serialized fields and leaves the rest as
                // the new component's own initialization sets them.
                var duplicate = (Component)CloneMember(component);
                duplicate.NewIdentity();
                copy.Attach(duplicate);
                objects[component] = duplicate;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyShallow(child.gameObject, objects);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object CloneMember(object source) => MemberwiseCloneMethod.Invoke(source, null);

        private static void RemapFields(Component copy, Dictionary<Object, Object> objects)
        {
            for (Type type = copy.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(copy);
                    if (value is Object o && objects.TryGetValue(o, out Object mapped))
                        field.SetValue(copy, mapped);
                    else if (value is Array array)
                    {
                        var arrayCopy = (Array)array.Clone();
                        for (int i = 0; i < arrayCopy.Length; i++)
                            if (arrayCopy.GetValue(i) is Object item && objects.TryGetValue(item, out Object mappedItem))
                                arrayCopy.SetValue(mappedItem, i);
                        field.SetValue(copy, arrayCopy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var listCopy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list)
                            listCopy.Add(item is Object unityItem && objects.TryGetValue(unityItem, out Object mappedItem) ? mappedItem : item);
                        field.SetValue(copy, listCopy);
                    }
                }
            }
        }

        private void AwakeNew()
        {
            if (activeInHierarchy)
                OnHierarchyActiveChanged(true);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(scale.x == 0 ? 0 : local.x / scale.x, scale.y == 0 ? 0 : local.y / scale.y, scale.z == 0 ? 0 : local.z / scale.z);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentValue)
                return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentValue?.children.Remove(this);
            if (parentValue != null && parent == null)
                gameObject.sceneValue = parentValue.root.gameObject.sceneValue;
            parentValue = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            if (!destroyed && gameObject.activeInHierarchy != wasActive)
                gameObject.SetActiveFromParent(!wasActive);
        }

        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentValue == null)
                return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Math.Max(0, Math.Min(index, parentValue.children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentValue)
                if (t == parent)
                    return true;
            return false;
        }

        /// <summary>
        /// Only direct children are searched, by exact name. Unity's Transform.Find also takes a
        /// path such as a/b down through descendants.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

        public void LookAt(Vector3 worldPosition) => forward = worldPosition - position;

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }
}
