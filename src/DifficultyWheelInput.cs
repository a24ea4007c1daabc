/*
 * Replays mouse-wheel input from the Input System into a ScrollRect, but only when the ScrollRect
 * did not already receive OnScroll that frame. The pointer must also be over its viewport, and the
 * topmost UI hit must belong to its hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UltraMisery;
internal sealed class DifficultyWheelInput : MonoBehaviour {
    private readonly List<RaycastResult> hits=new();
    private ScrollRect scroll;Canvas canvas;
    internal int LastScrollFrame=-1;
    /// <summary>
    /// Adds at most one instance per ScrollRect, found above the given button. It does nothing when
    /// there is no ScrollRect.
    /// </summary>
    internal static void Ensure(Transform button) {
        ScrollRect scrollRect=button.GetComponentInParent<ScrollRect>();
        if(!scrollRect||scrollRect.GetComponent<DifficultyWheelInput>())return;
        var input=scrollRect.gameObject.AddComponent<DifficultyWheelInput>();
        input.scroll=scrollRect;input.canvas=scrollRect.GetComponentInParent<Canvas>();
    }
    private void LateUpdate() {
        if(!scroll||!scroll.IsActive()||!scroll.viewport
            ||LastScrollFrame==Time.frameCount||Mouse.current==null
            ||!EventSystem.current)return;
        // The raw reading is divided by 120, so a reading of 120 becomes a delta of 1.
        Vector2 raw=Mouse.current.scroll.ReadValue()/120f;
        if(Mathf.Approximately(raw.y,0f))return;
        Vector2 pointerPosition=Mouse.current.position.ReadValue();
        // Screen-space overlay canvases need a null camera for the hit test.
        Camera eventCamera=canvas&&canvas.renderMode!=RenderMode.ScreenSpaceOverlay?canvas.worldCamera:null;
        if(!RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport,pointerPosition,eventCamera))return;
        var eventData=new PointerEventData(EventSystem.current){position=pointerPosition,scrollDelta=raw};
        hits.Clear();EventSystem.current.RaycastAll(eventData,hits);
        // Stops when another UI element outside the scroll view is topmost under the pointer.
        if(hits.Count>0&&!hits[0].gameObject.transform.IsChildOf(scroll.transform))return;
        scroll.OnScroll(eventData);
    }
}
