/*
 * Adds one extra difficulty button to the difficulty menu by cloning an existing button and
 * tagging the clone with a marker component. ReconcileVisibleButton needs repeated calls. It
 * returns early while a marked button is shown. Otherwise it waits until the parent of a source
 * button has stayed the same for a set time, then clones. Two Harmony postfixes tie the marked
 * button to UltraMiseryState: one sets the selection flag on each button click, and one rewrites
 * the difficulty title while the state reports active.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UltraMisery
{
    /// <summary>
    /// Empty tag component; its presence on a button is how every lookup here tells the clone from
    /// the menu's own buttons.
    /// </summary>
    internal sealed class UltraMiseryDifficultyMarker : MonoBehaviour
    {
    }

    internal static class DifficultySelectionUi
    {
        /// <summary>
        /// Seconds the same parent must keep being found before cloning, e.g. first seen at 2.0 s
        /// means a clone can be made on a call at 2.75 s or later.
        /// </summary>
        private const float VisibleHierarchySettleSeconds = 0.75f;
        /// <summary>
        /// Instance ID of the parent being timed; 0 means no candidate is being timed.
        /// </summary>
        private static int candidateParentId;
        private static float candidateFirstSeenAt;

        internal static void ResetReconciliation()
        {
            candidateParentId = 0;
            candidateFirstSeenAt = 0f;
        }

        internal static void ReconcileVisibleButton()
        {
            var visible = FindVisibleButton();
            if (visible)
            {
                DifficultyWheelInput.Ensure(visible.transform);
                ResetReconciliation();
                return;
            }
            var source = FindVisibleSourceButton();
            if (!source || !source.transform.parent)
            {
                ResetReconciliation();
                return;
            }
            // Timing the parent rather than the button restarts the wait whenever the menu
            // hierarchy is swapped, so a clone only lands in a hierarchy that has stopped
            // changing.
            int parentId = source.transform.parent.GetInstanceID();
            if (candidateParentId != parentId)
            {
                candidateParentId = parentId;
                // Unscaled time keeps the wait counting even while Time.timeScale is 0.
                candidateFirstSeenAt = Time.unscaledTime;
                return;
            }
            if (Time.unscaledTime - candidateFirstSeenAt <
                VisibleHierarchySettleSeconds)
                return;
            // Hidden clones under other parents are destroyed first, so stale copies from earlier
            // menus do not pile up.
            RemoveObsoleteHiddenButtons(source.transform.parent);
            var clone = CreateButton(source);
            if (!clone)
                return;
            RebuildContainingLayouts(clone.transform as RectTransform);
            Plugin.Log.LogInfo("Reconciled visible ULTRAMISERY difficulty button beside " +
                GetHierarchyPath(source.transform) + ".");
            ResetReconciliation();
        }

        private static GameObject CreateButton(DifficultySelectButton source)
        {
            // The clone is kept inactive while its fields, marker and label are changed, then
            // switched on once everything is set.
            var clone = Object.Instantiate(source.gameObject,
                source.transform.parent);
            clone.SetActive(false);
            clone.name = "UltraMisery";
            var button = clone.GetComponent<DifficultySelectButton>();
            if (!button)
            {
                // Without a DifficultySelectButton there is nothing to mark, so the clone is
                // discarded; the candidate is not reset, so a later call tries again.
                Object.Destroy(clone);
                return null;
            }
            button.difficulty = 5;
            clone.AddComponent<UltraMiseryDifficultyMarker>();
            var texts = clone.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text label = null;
            // Prefers a text child named "Name", falls back to the first text found, and leaves
            // the label alone when there is none.
            foreach (var candidate in texts)
                if (candidate.transform.name == "Name")
                {
                    label = candidate;
                    break;
                }
            if (!label && texts.Length != 0)
                label = texts[0];
            if (label)
                label.text = "ULTRAMISERY";
            clone.transform.SetSiblingIndex(
                source.transform.GetSiblingIndex() + 1);
            var sourceRect = source.transform as RectTransform;
            var rect = clone.transform as RectTransform;
            if (sourceRect && rect &&
                !clone.transform.parent.GetComponent<LayoutGroup>())
            {
                // Only a parent without a LayoutGroup needs a manual offset: a 40-high source
                // gives max(60, 48) = 60 below it, a 70-high one gives 78.
                float step = Mathf.Max(60f, sourceRect.rect.height + 8f);
                rect.anchoredPosition = sourceRect.anchoredPosition +
                    Vector2.down * step;
            }
            clone.SetActive(true);
            DifficultyWheelInput.Ensure(clone.transform);
            RebuildContainingLayouts(rect);
            return clone;
        }

        private static UltraMiseryDifficultyMarker FindVisibleButton()
        {
            // FindObjectsOfType returns only active objects, so a clone inside a hidden menu does
            // not count as visible.
            foreach (var marker in
                     Object.FindObjectsOfType<UltraMiseryDifficultyMarker>())
                if (marker && marker.gameObject.activeInHierarchy)
                    return marker;
            return null;
        }

        private static void RemoveObsoleteHiddenButtons(Transform visibleParent)
        {
            // FindObjectsOfTypeAll also returns inactive objects, which is what lets hidden clones
            // be found here.
            foreach (var marker in
                     Resources.FindObjectsOfTypeAll<UltraMiseryDifficultyMarker>())
                if (marker && !marker.gameObject.activeInHierarchy &&
                    marker.transform.parent != visibleParent)
                    Object.Destroy(marker.gameObject);
        }

        private static DifficultySelectButton FindVisibleSourceButton()
        {
            // A difficulty 5 button is returned at once; otherwise the last active difficulty 4
            // button seen is used, and marked clones are skipped so a clone is never copied.
            DifficultySelectButton fallback = null;
            foreach (var button in Object.FindObjectsOfType<DifficultySelectButton>())
                if (button && button.gameObject.activeInHierarchy &&
                    !button.GetComponent<UltraMiseryDifficultyMarker>())
                {
                    if (button.difficulty == 5)
                        return button;
                    if (button.difficulty == 4)
                        fallback = button;
                }
            return fallback;
        }

        private static void RebuildContainingLayouts(RectTransform rect)
        {
            // Rebuilds the given rect and up to seven ancestors from the inside out; a null rect
            // rebuilds nothing.
            Canvas.ForceUpdateCanvases();
            Transform transform = rect;
            for (int i = 0; transform && i < 8;
                 i++, transform = transform.parent)
                if (transform is RectTransform containing)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(containing);
            Canvas.ForceUpdateCanvases();
        }

        private static string GetHierarchyPath(Transform transform)
        {
            // Builds a slash-separated path from the root, e.g. "Canvas/Menu/Button", or
            // "<missing>" for a null transform.
            string path = transform ? transform.name : "<missing>";
            for (var parent = transform ? transform.parent : null; parent;
                 parent = parent.parent)
                path = parent.name + "/" + path;
            return path;
        }
    }

    [HarmonyPatch(typeof(DifficultySelectButton), "SetDifficulty")]
    internal static class UltraMiseryDifficultySelectionPatch
    {
        private static void Postfix(DifficultySelectButton __instance)
        {
            // A click on any other button clears the flag, so the state follows the last button
            // pressed.
            UltraMiseryState.SetSelected(__instance &&
                __instance.GetComponent<UltraMiseryDifficultyMarker>() != null);
        }
    }

    [HarmonyPatch(typeof(DifficultyTitle), "Check")]
    internal static class UltraMiseryDifficultyTitlePatch
    {
        private static void Postfix(DifficultyTitle __instance)
        {
            if (!UltraMiseryState.IsActive || !__instance)
                return;
            var text = __instance.GetComponent<TMP_Text>();
            // Runs after the game's Check so its text is replaced; the lines flag picks the dashed
            // form.
            if (text)
                text.text = __instance.lines ? "-- ULTRAMISERY --" : "ULTRAMISERY";
        }
    }
}
