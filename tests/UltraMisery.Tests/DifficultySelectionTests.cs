/*
 * Tests how the difficulty menu gains an ULTRAMISERY copy of a difficulty button and where that
 * copy is placed. They also cover how pressing the copy or another button switches the mode and
 * the difficulty title, and how mouse-wheel notches reach the scroll list. Each test builds a
 * small UI tree from Panel and Button, advances time with RunFor or Frames, then finds the copies
 * by their UltraMiseryDifficultyMarker. The wheel test swaps in a fresh Mouse and records
 * ScrollRect.OnScroll deltas in the static scrolled list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace UltraMisery.Tests
{
    /// <summary>The ULTRAMISERY button in the difficulty menu, selecting it, and the wheel over the list.</summary>
    public sealed class DifficultySelectionTests : PluginTest
    {
        /// <summary>
        /// Static so the SeeScroll postfix can reach it; it collects every ScrollRect.OnScroll
        /// delta once the spy is installed, and is cleared just before the notches are sent.
        /// </summary>
        private static readonly List<Vector2> scrolled = new List<Vector2>();

        public DifficultySelectionTests(PluginFixture fixture) : base(fixture) { }

        /// <summary>
        /// A bare object with a RectTransform; SetParent with false keeps its local values, and a
        /// null parent leaves it at the scene root.
        /// </summary>
        private static RectTransform Panel(string name, Transform parent = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>A menu button of the given difficulty with a "Description" and a "Name" label.</summary>
        private static DifficultySelectButton Button(Transform parent, int difficulty, float height = 40f)
        {
            // Every button is 200 wide at anchored y 100, so the placement theory can measure the
            // clone's offset from its source.
            RectTransform rect = Panel("Button " + difficulty, parent);
            rect.sizeDelta = new Vector2(200f, height);
            rect.anchoredPosition = new Vector2(0f, 100f);
            // Each label's text equals its name, so a test can tell the label the clone rewrote
            // (Name) from the one it kept (Description).
            foreach (string label in new[] { "Description", "Name" })
                Panel(label, rect).gameObject.AddComponent<TMP_Text>().text = label;
            var button = rect.gameObject.AddComponent<DifficultySelectButton>();
            button.difficulty = difficulty;
            return button;
        }

        /// <summary>
        /// The true argument includes inactive objects, so a clone that exists but is hidden still
        /// counts.
        /// </summary>
        private static UltraMiseryDifficultyMarker[] Clones() => Object.FindObjectsOfType<UltraMiseryDifficultyMarker>(true);

        [Fact]
        public void MenuGetsOneUltraMiseryButtonOnceItsParentSettled()
        {
            // The Header and Footer siblings make the index check meaningful: the clone must land
            // directly after Button 5, not at the end of the list.
            RectTransform list = Panel("Difficulties", Panel("Canvas"));
            Panel("Header", list);
            Button(list, 4);
            DifficultySelectButton source = Button(list, 5);
            Panel("Footer", list);

            // No clone may exist after the first 0.6 s; within 3 more seconds exactly one must.
            RunFor(0.6f);
            Assert.Empty(Clones());
            RunFor(3f);

            Transform clone = Assert.Single(Clones()).transform;
            Assert.Equal("UltraMisery", clone.name);
            // The clone keeps difficulty 5, and only its Name label reads ULTRAMISERY.
            Assert.Equal(5, clone.GetComponent<DifficultySelectButton>().difficulty);
            Assert.Equal("ULTRAMISERY", clone.Find("Name").GetComponent<TMP_Text>().text);
            Assert.Equal("Description", clone.Find("Description").GetComponent<TMP_Text>().text);
            Assert.Equal(source.transform.GetSiblingIndex() + 1, clone.GetSiblingIndex());
            Assert.Contains("Reconciled visible ULTRAMISERY difficulty button beside Canvas/Difficulties/Button 5.", Log);
        }

        /// <summary>
        /// A 40-high difficulty-5 source puts the clone 60 below it. A 70-high difficulty-4 source
        /// puts it 78 below. Under a LayoutGroup the anchored position is equal to the source's
        /// (step 0).
        /// </summary>
        [Theory]
        [InlineData(5, false, 40f, 60f)]
        [InlineData(4, false, 70f, 78f)]
        [InlineData(5, true, 70f, 0f)]
        public void CloneIsMovedBelowItsSourceUnlessALayoutGroupPlacesIt(int difficulty, bool layoutGroup, float height, float step)
        {
            RectTransform list = Panel("Difficulties");
            if (layoutGroup)
                list.gameObject.AddComponent<LayoutGroup>();
            var source = (RectTransform)Button(list, difficulty, height).transform;

            RunFor(1.5f);

            var clone = (RectTransform)Assert.Single(Clones()).transform;
            // Even when copied from a difficulty-4 button, the clone carries difficulty 5.
            Assert.Equal(5, clone.GetComponent<DifficultySelectButton>().difficulty);
            Assert.Equal(source.anchoredPosition + Vector2.down * step, clone.anchoredPosition);
        }

        [Fact]
        public void TheCloneSelectsTheModeAndAnyOtherButtonDeselectsIt()
        {
            DifficultySelectButton brutal = Button(Panel("Difficulties"), 5);
            RunFor(1.5f);
            var clone = Assert.Single(Clones()).GetComponent<DifficultySelectButton>();
            var title = new GameObject("Title").AddComponent<DifficultyTitle>();
            var text = title.gameObject.AddComponent<TMP_Text>();
            // Check is private, so it is reached by reflection.
            MethodInfo check = AccessTools.Method(typeof(DifficultyTitle), "Check");

            // Each button is pressed twice, and the log filter at the end expects one line per
            // button, so a repeated press adds no second "selected" line.
            clone.SetDifficulty();
            clone.SetDifficulty();
            Assert.True(UltraMiseryState.IsActive);
            // With lines set, the title wraps the name in dashes; without it, the title is the
            // bare name.
            title.lines = true;
            check.Invoke(title, null);
            Assert.Equal("-- ULTRAMISERY --", text.text);
            title.lines = false;
            check.Invoke(title, null);
            Assert.Equal("ULTRAMISERY", text.text);

            brutal.SetDifficulty();
            brutal.SetDifficulty();
            Assert.False(UltraMiseryState.IsActive);
            // Once another difficulty is selected, the text set here must pass through Check
            // unchanged.
            text.text = "BRUTAL";
            check.Invoke(title, null);
            Assert.Equal("BRUTAL", text.text);
            Assert.Equal(new[] { "ULTRAMISERY selected; UKMD-based rules enabled.", "A different difficulty was selected; UltraMisery rules disabled." },
                Log.Where(line => line.Contains("selected")));
        }

        private static void SeeScroll(PointerEventData data) => scrolled.Add(data.scrollDelta);

        /// <summary>The event system's part when it does deliver: the notch reaches the list during Update.</summary>
        private sealed class Delivery : MonoBehaviour
        {
            internal ScrollRect Target;
            internal bool Deliver;

            /// <summary>
            /// Runs once per frame while Deliver is set, so one Notch (a single frame) yields
            /// exactly one delivered upward scroll.
            /// </summary>
            private void Update()
            {
                if (Deliver)
                    Target.OnScroll(new PointerEventData(EventSystem.current) { scrollDelta = Vector2.up });
            }
        }

        /// <summary>
        /// Holds the raw wheel value for one frame, then clears it so the next notch starts from
        /// zero; raw 120 is expected as one notch up and -240 as two down.
        /// </summary>
        private static void Notch(float rawY)
        {
            Mouse.current.scroll.value = new Vector2(0f, rawY);
            Frames(1);
            Mouse.current.scroll.value = Vector2.zero;
        }

        [Fact]
        public void WheelNotchesTheEventSystemMissedReachTheListOnce()
        {
            // A Canvas, a ScrollRect whose 400 by 300 viewport carries an Image, and a
            // difficulty-5 button in its content.
            var scroll = Panel("Scroll View", Panel("Canvas").gameObject.AddComponent<Canvas>().transform).gameObject.AddComponent<ScrollRect>();
            scroll.viewport = Panel("Viewport", scroll.transform);
            scroll.viewport.sizeDelta = new Vector2(400f, 300f);
            scroll.viewport.gameObject.AddComponent<Image>();
            Button(Panel("Content", scroll.viewport), 5);
            var delivery = new GameObject("EventSystem").AddComponent<EventSystem>().gameObject.AddComponent<Delivery>();
            delivery.Target = scroll;
            Mouse mouse = Mouse.current;
            // A fresh Mouse makes the wheel and position values the test's own; the finally block
            // restores the previous one.
            Mouse.current = new Mouse();
            try
            {
                RunFor(1.5f);
                // By now the plug-in must have attached DifficultyWheelInput to the scroll list.
                Assert.True(scroll.GetComponent<DifficultyWheelInput>());
                Spy(AccessTools.Method(typeof(ScrollRect), nameof(ScrollRect.OnScroll)), postfix: nameof(SeeScroll));
                // Clearing after installing the spy drops any scroll seen during setup.
                scrolled.Clear();

                // With Deliver off the event system misses these notches, so the plug-in must pass
                // them on: one up, then two down.
                Notch(120f);
                Notch(-240f);
                // While Delivery hands this notch over itself, the plug-in must not add another,
                // so only one up is expected.
                delivery.Deliver = true;
                Notch(120f);
                delivery.Deliver = false;
                // With the pointer at (1000, 0), the last notch must not reach the list at all.
                Mouse.current.position.value = new Vector2(1000f, 0f);
                Notch(120f);

                Assert.Equal(new[] { Vector2.up, Vector2.down * 2f, Vector2.up }, scrolled);
            }
            finally
            {
                Mouse.current = mouse;
            }
        }
    }
}
