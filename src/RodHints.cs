/*
 * Writes control-hint lines for poles and planks and puts a key label beside each line. Make
 * clones five TextMesh boxes from the look UI's right icon text, once per LookUI. Show (rod being
 * held) and ShowPointed (rod under the pointer) fill the controls text, set each box's key and
 * move it onto its line. Hide turns the boxes off. Show caches its lines by a flag bitmask, a key
 * stamp and the punt-back name, so it rebuilds them only on change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    // Control hint lines for poles and planks, with key boxes cloned from the stock icon text.
    internal static class RodHints
    {
        /// <summary>
        /// Private LookUI fields read by reflection: the controls text, the left and right icon
        /// texts the boxes are modelled on, the right mouse icon and the UI's pointer.
        /// </summary>
        private static readonly AccessTools.FieldRef<LookUI, TextMesh> controlsText
            = AccessTools.FieldRefAccess<LookUI, TextMesh>("controlsText");

        private static readonly AccessTools.FieldRef<LookUI, TextMesh> textLicon
            = AccessTools.FieldRefAccess<LookUI, TextMesh>("textLicon");

        private static readonly AccessTools.FieldRef<LookUI, TextMesh> textRIcon
            = AccessTools.FieldRefAccess<LookUI, TextMesh>("textRIcon");

        private static readonly AccessTools.FieldRef<LookUI, Renderer> mouseRIcon
            = AccessTools.FieldRefAccess<LookUI, Renderer>("mouseRIcon");

        private static readonly AccessTools.FieldRef<LookUI, GoPointer> uiPointer
            = AccessTools.FieldRefAccess<LookUI, GoPointer>("pointer");

        /// <summary>
        /// The LookUI the current boxes belong to; a different LookUI makes Make build a new set.
        /// </summary>
        private static LookUI owner;
        private static TextMesh[] boxes;
        private static string[] boxKeys;
        /// <summary>
        /// lastLine is the position of the last hint line, and lineStep is the offset between
        /// neighbouring lines, measured from the left to the right icon text.
        /// </summary>
        private static Vector3 lastLine;
        private static Vector3 lineStep;

        /// <summary>
        /// Cache key for Show; -1 means nothing has been built yet, so the first call always
        /// builds.
        /// </summary>
        private static int shownState = -1;
        private static int shownStamp = -1;
        private static string shownBack;
        private static string shownText;
        private static List<(string, string)> shownLines;

        /// <summary>
        /// Result of the once-a-second ThingsOn check, with the rod it was made for and the
        /// unscaled time it expires.
        /// </summary>
        private static ShipItem fixedFor;
        private static float fixedUntil;
        private static bool fixedOn;

        internal static TextMesh[] Boxes
        {
            get { return boxes; }
        }

        internal static string BraceKey()
        {
            return RodKeys.BraceName();
        }

        internal static void Show(LookUI ui, PickupableItem item)
        {
            var rod = item as ShipItem;

            // Hints appear only when control text is enabled, and only for sold, unnailed poles or
            // planks.
            if (!global::Settings.controlsTextEnabled || !rod || !rod.sold || rod.nailed || (!WoodPoles.IsPole(rod) && !WoodPlanks.IsPlank(rod)))
                return;

            var pole = WoodPoles.IsPole(rod);
            var punting = pole && ReferenceEquals(PoleBrace.Punting, rod);
            bool endMode = WoodPlanks.EndMode(rod);
            bool held = PoleCarry.Carries(rod);
            // The snap line is offered for poles and end-mode planks, unless the rod is the one
            // being punted or braced.
            bool snapped = (pole || endMode) && !punting && !ReferenceEquals(PoleBrace.Braced, rod);
            // Packs the five flags into bits 1, 2, 4, 8 and 16. A held, snapped pole that is not
            // punting gives 1|8|16 = 25, so any flag change alters the cache key.
            int state = (pole ? 1 : 0) | (punting ? 2 : 0) | (endMode ? 4 : 0) | (held ? 8 : 0) | (snapped ? 16 : 0);
            int stamp = RodKeys.Stamp();
            // The punt-back key name joins the cache key only while punting; otherwise it is null.
            string back = punting ? RodKeys.PuntBackName() : null;

            if (state != shownState || stamp != shownStamp || back != shownBack)
            {
                shownState = state;
                shownStamp = stamp;
                shownBack = back;
                // While punting, punt lines replace all others. Each line is a (key, text) pair:
                // the text goes into the controls text and the key into a box.
                shownLines = punting
                    ? Rules.PuntHintLines(RodKeys.PuntForwardName, back, RodKeys.PuntName())
                    : Rules.RodHintLines(pole, endMode, held, BraceKey(), RodKeys.LengthPair(pole),
                                         RodKeys.WidthPair(pole), RodKeys.ThickPair(), RodKeys.PuntName(),
                                         snapped ? RodKeys.SnapName() : null);

                shownText = string.Join("\n", shownLines.Select(l => l.Item2));
            }

            var text = controlsText(ui);

            // Without the controls text or the boxes, nothing is written and the stock text stays.
            if (!text || !Make(ui))
                return;

            text.text = shownText;

            var lines = shownLines;

            // Only five boxes exist, so lines past the fifth get no key. Box i lands on line i
            // counted from the top, because the last line sits at lastLine: with 3 lines, box 0 is
            // at lastLine - 2·lineStep and box 2 is at lastLine.
            for (int i = 0; i < boxes.Length; ++i)
            {
                bool on = i < lines.Count;

                if (on)
                    Key(i, lines[i].Item1);

                if (on)
                    boxes[i].transform.localPosition = lastLine - lineStep * (lines.Count - 1 - i);

                if (boxes[i].gameObject.activeSelf != on)
                    boxes[i].gameObject.SetActive(on);
            }
        }

        internal static void ShowPointed(LookUI ui, GoPointerButton button)
        {
            var rod = button as ShipItem;

            // Only the rod that WoodPoles reports as pointed by this UI's own pointer gets size
            // hints.
            if (!global::Settings.controlsTextEnabled || !rod || rod != WoodPoles.Pointed(uiPointer(ui)))
                return;

            // Whether anything stands on the pointed rod is rechecked at most once a second.
            if (ReferenceEquals(rod, fixedFor) && Time.unscaledTime < fixedUntil)
            {
                if (fixedOn)
                    return;
            }
            else
            {
                // A new rod or an expired window starts a fresh one-second window and queries
                // ThingsOn again.
                fixedFor = rod;
                fixedUntil = Time.unscaledTime + 1f;
                fixedOn = PoleCarry.ThingsOn(rod);
            }

            // A rod with things on it gets no size lines.
            if (fixedOn)
                return;

            var pole = WoodPoles.IsPole(rod);
            var sizeLines = Rules.RodSizeLines(pole, RodKeys.LengthPair(pole), RodKeys.WidthPair(pole), RodKeys.ThickPair());
            var text = controlsText(ui);

            if (!text || !Make(ui))
                return;

            // PointedControlLines merges the size lines into the current controls text and sets
            // shown to the number of boxed lines. Box i takes sizeLines[i]'s key and sits on line
            // i of the extended text, counted from the top.
            var extended = Rules.PointedControlLines(text.text, sizeLines, out int shown);

            text.text = string.Join("\n", extended);

            for (int i = 0; i < boxes.Length; ++i)
            {
                bool on = i < shown;

                if (on)
                    Key(i, sizeLines[i].Item1);

                if (on)
                    boxes[i].transform.localPosition = lastLine - lineStep * (extended.Count - 1 - i);

                if (boxes[i].gameObject.activeSelf != on)
                    boxes[i].gameObject.SetActive(on);
            }
        }

        internal static void Hide(LookUI ui)
        {
            // Hides only boxes owned by this LookUI; destroyed boxes fail the Unity null check and
            // are skipped.
            if (ReferenceEquals(ui, owner) && boxes != null)
                foreach (var box in boxes)
                    if (box && box.gameObject.activeSelf)
                        box.gameObject.SetActive(false);
        }

        private static void Key(int i, string key)
        {
            // boxKeys mirrors what each box shows, so a box's text is written only when its key
            // changes.
            if (boxKeys[i] != key)
            {
                boxKeys[i] = key;
                boxes[i].text = key;
            }
        }

        private static bool Alive()
        {
            // Any destroyed box makes this false, and Make then rebuilds the whole set.
            for (int i = 0; i < boxes.Length; ++i)
                if (!boxes[i])
                    return false;

            return true;
        }

        // Clones five key boxes off the stock right icon text, spaced by the gap between the two icon texts.
        private static bool Make(LookUI ui)
        {
            // The existing set is reused while the same LookUI owns it and every box still exists.
            if (ReferenceEquals(owner, ui) && boxes != null && Alive())
                return true;

            var left = textLicon(ui);
            var right = textRIcon(ui);

            // Both icon texts are needed: the right one is cloned, and the pair fixes the line
            // spacing.
            if (!left || !right)
                return false;

            lastLine = right.transform.localPosition;
            lineStep = right.transform.localPosition - left.transform.localPosition;

            // The mouse icon sits under the cloned text; its renderer is turned off in the clones.
            var mouse = mouseRIcon(ui);
            // mouseSlot is the relative path from the right icon text to the mouse icon. It is set
            // only when the icon is a true descendant, so it can be found again inside each clone.
            string mouseSlot = mouse && mouse.transform != right.transform && mouse.transform.IsChildOf(right.transform)
                ? PathIn(right.transform, mouse.transform) : null;

            boxes = new TextMesh[5];
            boxKeys = new string[5];

            for (int i = 0; i < boxes.Length; ++i)
            {
                // Clones go under the right icon text's parent with its local transform kept, and
                // rotation and scale are copied again explicitly.
                var clone = UnityEngine.Object.Instantiate(right.gameObject, right.transform.parent, false);

                clone.name = "EconomyOverhaul key box " + i;
                clone.transform.localRotation = right.transform.localRotation;
                clone.transform.localScale = right.transform.localScale;

                var icon = mouseSlot != null ? clone.transform.Find(mouseSlot) : null;

                if (icon && icon.GetComponent<Renderer>())
                    icon.GetComponent<Renderer>().enabled = false;

                // Each clone starts hidden until Show or ShowPointed gives it a key and a
                // position.
                clone.SetActive(false);
                boxes[i] = clone.GetComponent<TextMesh>();
            }

            // owner is set only after all five boxes exist.
            owner = ui;

            return true;
        }

        // Slash-separated child names from the root down to the target.
        private static string PathIn(Transform root, Transform t)
        {
            var names = new List<string>();

            // Walks up from t and inserts each name at the front. It stops at root, which is
            // excluded, or when the chain ends, and includes t itself. For root→A→B with t = B,
            // the result is "A/B".
            for (var p = t; p && p != root; p = p.parent)
                names.Insert(0, p.name);

            return string.Join("/", names);
        }
    }
}
