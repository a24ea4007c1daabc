// Stand-in for the Unity engine's UI side: UnityEngine.UI, UnityEngine.EventSystems,
// UnityEngine.Events, TMPro (TextMeshPro), UnityEngine.InputSystem (a mouse whose readings the
// host sets) and UnityEngine.AddressableAssets. Values only; no layout or drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private readonly List<Object> persistentTargets = new List<Object>();

        public int GetPersistentEventCount() => persistentTargets.Count;
        public Object GetPersistentTarget(int index) => persistentTargets[index];

        /// <summary>Stands in for a listener wired up in the editor.</summary>
        public void AddPersistentTarget(Object target) => persistentTargets.Add(target);
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();

        /// <summary>
        /// Only listeners added at run time are called; the persistent targets are never invoked,
        /// unlike Unity, where Invoke also runs the calls wired up in the editor.
        /// </summary>
        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
                listener();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray())
                listener(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped here; Unity keeps it on the event data.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem currentValue;

        public static EventSystem current
        {
            get => currentValue ? currentValue : currentValue = FindObjectOfType<EventSystem>();
            set => currentValue = value;
        }

        /// <summary>Every active raycast-target graphic under the point, the last drawn (deepest, latest sibling) first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var order = new List<GameObject>();
            foreach (GameObject root in GameObject.All.Where(g => g && g.transform.parent == null).ToArray())
                Walk(root.transform, order);
            for (int i = order.Count - 1; i >= 0; i--)
            {
                GameObject go = order[i];
                var graphic = go.GetComponent<UI.Graphic>();
                if (graphic && graphic.isActiveAndEnabled && graphic.raycastTarget && go.transform is RectTransform rect
                    && RectTransformUtility.RectangleContainsScreenPoint(rect, eventData.position))
                    raycastResults.Add(new RaycastResult { gameObject = go });
            }
        }

        private static void Walk(Transform transform, List<GameObject> order)
        {
            if (!transform.gameObject.activeInHierarchy)
                return;
            order.Add(transform.gameObject);
            foreach (Transform child in transform.children)
                Walk(child, order);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public float fillAmount { get; set; } = 1f;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) => this.text = text;
            public string text { get; set; }
        }

        public List<OptionData> options { get; set; } = new List<OptionData>();
        /// <summary>
        /// The value is stored as given, with no clamp to the options and no refresh or change
        /// event, unlike Unity's Dropdown.
        /// </summary>
        public int value { get; set; }

        public void AddOptions(List<string> options) => this.options.AddRange(options.Select(o => new OptionData(o)));
    }

    public class LayoutGroup : UIBehaviour { }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }

        /// <summary>
        /// Scrolling does nothing in this stub, unlike Unity, where OnScroll moves the content by
        /// the scroll delta.
        /// </summary>
        public virtual void OnScroll(PointerEventData data) { }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
    }

}

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        /// <summary>What the device reads now; the host sets it.</summary>
        public Vector2 value { get; set; }

        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public InputAction(string name = null) => this.name = name;

        public string name { get; }
    }

    /// <summary>The pointer device; the host creates it and sets its readings.</summary>
    public class Mouse
    {
        public static Mouse current { get; set; }

        public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
        public Controls.Vector2Control scroll { get; } = new Controls.Vector2Control();
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference() { }
        public AssetReference(string guid) => AssetGUID = guid;
        public string AssetGUID { get; }
        public virtual string RuntimeKey => AssetGUID;
    }
}
