/*
 * Keeps held poles and planks looking and reading right, and hands a held pole to a companion
 * plugin. The pole and plank components register their ShipItem in WoodPoles.Live or
 * WoodPlanks.Live while they exist and, in LateUpdate, swap the plain mesh for the held-look child
 * only when the held state flips. PoleText builds one floating TextMesh copied from the LookUI
 * hint text, places it in front of the main camera each frame, and rebuilds its string only when
 * something it shows has changed. DeftHands finds the companion plugin once through the
 * Chainloader and calls its tracker method by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    /// <summary>
    /// Added to a pole: while it is held, it hides the normal pole and shows its "held" look.
    /// </summary>
    internal sealed class PoleHeldLook : MonoBehaviour
    {
        public int texture, colour;
        private ShipItem item;
        private MeshRenderer root;
        private GameObject look;
        private bool shown;

        private void Awake()
        {
            // A missing ShipItem leaves the component out of the live set, and LateUpdate then
            // treats the pole as never held.
            this.item = GetComponent<ShipItem>();
            this.root = GetComponent<MeshRenderer>();
            this.look = transform.Find(WoodPoles.HeldLookName)?.gameObject;
            if (item)
                WoodPoles.Live.Add(item);
        }

        private void OnDestroy() => WoodPoles.Live.Remove(item);

        private void LateUpdate()
        {
            bool held = item && item.held;
            // shown starts false, so nothing is touched until the pole is first held, and
            // afterwards only on a change.
            if (held == this.shown)
                return;
            this.shown = held;
            // Look and mesh are toggled together so only one of them shows; either may be missing,
            // and each is changed only if found.
            if (look)
                look.SetActive(held);
            if (root)
                root.enabled = !held;
        }
    }

    /// <summary>
    /// Added to a plank: while it shows its held look, it hides its own plank and shows the look, drawn low first.
    /// </summary>
    internal sealed class PlankMark : MonoBehaviour
    {
        public int texture, colour;
        private ShipItem item;
        private MeshRenderer root;
        private GameObject look;
        private bool shown;

        private void Awake()
        {
            this.item = GetComponent<ShipItem>();
            this.root = GetComponent<MeshRenderer>();
            this.look = transform.Find(WoodPoles.HeldLookName)?.gameObject;
            if (item)
                WoodPlanks.Live.Add(item);
        }

        private void OnDestroy() => WoodPlanks.Live.Remove(item);

        private void LateUpdate()
        {
            // Unlike the pole, the held state comes from WoodPoles.ShowsHeldLook rather than
            // ShipItem.held.
            bool held = WoodPoles.ShowsHeldLook(item);
            if (held == this.shown)
                return;
            this.shown = held;
            if (look)
            {
                // DrawLow runs before the look is turned on, so it is in place when first drawn.
                if (held)
                    WoodPoles.DrawLow(item);
                look.SetActive(held);
            }
            if (root)
                root.enabled = !held;
        }
    }

    /// <summary>
    /// Shows the held pole's or plank's size, weight and angle on a line floating in front of the eye, styled like the game's hint text.
    /// </summary>
    internal static class PoleText
    {
        /// <summary>
        /// Reads LookUI's private hintText field, the source Make copies.
        /// </summary>
        private static readonly AccessTools.FieldRef<LookUI, TextMesh> hintText = AccessTools.FieldRefAccess<LookUI, TextMesh>("hintText");

        internal static TextMesh Text;
        private static Transform root;
        /// <summary>The pointer that last opened the readout, so another hand's leftovers are not picked out instead.</summary>
        private static GoPointer owner;

        /// <summary>How far ahead of the eye the text floats.</summary>
        internal const float Ahead = 0.75f;
        internal const float Down = 0.25f;
        internal const float Below = 0.12f;

        internal static void Update(GoPointer pointer)
        {
            ShipItem rod = pointer ? pointer.GetHeldItem() as ShipItem : null;
            Camera cam = Camera.main;
            // Any failed check hides the line, but only if this pointer opened it or none did, so
            // an empty hand does not hide the other hand's readout.
            if (!rod || !WoodPoles.IsRod(rod) || !rod.sold || !cam || !pointer.lookUI || !GameState.playing || GameState.inCursorMenu || GameState.sleeping)
            {
                if (pointer == owner || !owner)
                {
                    owner = null;
                    if (root)
                        root.gameObject.SetActive(false);
                }
                return;
            }

            // Built on first use and again if it was destroyed; while the hint text is absent
            // nothing shows this frame and the next call retries.
            if (!root || !Text)
            {
                if (!Make(pointer.lookUI))
                    return;
            }

            if ((object)owner != (object)pointer)
                owner = pointer;

            Transform head = cam.transform;
            // Puts the root 0.75 ahead of the camera and 0.37 below it; LookAt then points the
            // root's forward at the eye each frame.
            root.position = head.position + head.forward * Ahead - Vector3.up * 0.37f;
            root.LookAt(head);

            bool plank = WoodPlanks.IsPlank(rod);
            bool weightShown = Settings.RodWeightShown;
            var angled = WoodPoles.Angle(rod, out char kind, out int angle);
            // Compares the rod reference, plank flag, health, weight setting, angle and font flag
            // with those of the last build; mass counts only while the weight is shown.
            if (lineText == null || (object)rod != (object)lineFor || plank != linePlank || rod.health != lineHealth || weightShown != lineWeight || (weightShown && rod.mass != lineMass)
                || angled != lineAngled || kind != lineKind || angle != lineAngle || degreeSign != lineDegree)
            {
                lineText = (plank ? "wood plank " + WoodPlanks.SizeText(rod) : "wood pole " + WoodPoles.SizeText(rod)) + WeightText(rod) + WoodPoles.AngleText(rod, degreeSign);
                lineFor = rod;
                linePlank = plank;
                lineHealth = rod.health;
                lineWeight = weightShown;
                lineMass = rod.mass;
                lineAngled = angled;
                lineKind = kind;
                lineAngle = angle;
                lineDegree = degreeSign;
            }

            // A reference test: when the cached string was not rebuilt, TextMesh.text is not
            // assigned again.
            if ((object)shownText != lineText)
            {
                Text.text = lineText;
                shownText = lineText;
            }

            if (!root.gameObject.activeSelf)
                root.gameObject.SetActive(true);
        }

        /// <summary>Built once and rebuilt only when the rod or what the line shows of it changes.</summary>
        private static string lineText, shownText;
        private static ShipItem lineFor;
        private static float lineHealth, lineMass;
        private static char lineKind;
        private static int lineAngle;
        private static bool linePlank, lineWeight, lineAngled, lineDegree;

        /// <summary>
        /// Empty when the weight setting is off or the rod is null, so it adds nothing to the line.
        /// </summary>
        internal static string WeightText(ShipItem rod)
            => Settings.RodWeightShown && rod ? Rules.WeightText(rod.mass) : "";

        /// <summary>Copied off the vanilla action readout, so the line matches its font and size.</summary>
        private static bool Make(LookUI look)
        {
            TextMesh model = hintText(look);
            if (!model)
                return false;

            // Any old root is destroyed first so only one readout exists.
            if (root)
                UnityEngine.Object.Destroy(root.gameObject);
            root = new GameObject("CalneNia pole length").transform;
            // Kept across scene loads, so the copy survives them.
            UnityEngine.Object.DontDestroyOnLoad(root.gameObject);
            GameObject made = UnityEngine.Object.Instantiate(model.gameObject, root, false);
            foreach (Transform child in made.transform)
                UnityEngine.Object.Destroy(child.gameObject);
            // Strips the clone's children and every component but the transform, text mesh and its
            // rendering parts.
            foreach (Component c in made.GetComponents<Component>())
            {
                if (c is Transform || c is TextMesh || c is MeshRenderer || c is MeshFilter)
                    continue;
                UnityEngine.Object.Destroy(c);
            }

            made.transform.localPosition = Vector3.zero;
            // Keeps the hint text's rotation relative to the LookUI, so once the root faces the
            // eye the copy is turned as the hint is within its UI.
            made.transform.localRotation = Quaternion.Inverse(look.transform.rotation) * model.transform.rotation;
            // The fresh root has unit scale, so copying the world scale gives the clone the hint's
            // size.
            made.transform.localScale = model.transform.lossyScale;
            Text = made.GetComponent<TextMesh>();
            // Clears the shown string so the next Update writes into the new mesh.
            shownText = null;
            // Checked on the copied font; AngleText receives this flag to choose how the angle is
            // written.
            degreeSign = Text && Text.font && Text.font.HasCharacter('°');
            return Text;
        }

        /// <summary>Whether the copied font has a degree sign.</summary>
        private static bool degreeSign;
    }

    internal static class DeftHands
    {
        internal const string Guid = "com.melterio.defthands";

        private static bool looked, installed;
        private static MethodInfo setCurrent;

        internal static bool Installed
        {
            get
            {
                Look();
                return installed;
            }
        }

        private static void Look()
        {
            if (looked)
                return;
            // Set before the lookup, so a failure is not retried and later calls return at once.
            looked = true;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || !info.Instance)
                    return;
                // Counts as installed once the plugin instance exists, even when the tracker
                // method is not found.
                installed = true;
                Type tracker = info.Instance.GetType().Assembly.GetType("DeftHands.Patches.HeldItemTracker");
                setCurrent = AccessTools.Method(tracker, "SetCurrentItem", new[] { typeof(PickupableItem), typeof(bool) });
                if (setCurrent == null)
                    Plugin.Log?.LogWarning("Deft Hands: its HeldItemTracker.SetCurrentItem is gone; the braced pole is not handed back to it after a push.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Deft Hands could not be looked up: " + ex.Message);
            }
        }

        /// <summary>Hands the held pole to Deft Hands as its current item; does nothing when Deft Hands is not installed.</summary>
        internal static void Hold(ShipItem pole)
        {
            if (!pole || !pole.held || !Installed || setCurrent == null)
                return;
            try
            {
                setCurrent.Invoke(null, new object[] { pole, false });
            }
            catch (Exception ex)
            {
                // Dropping the method makes later calls return early instead of failing each time;
                // InnerException is read because reflection wraps the thrown exception.
                setCurrent = null;
                Plugin.Log?.LogWarning("The pole could not be handed to Deft Hands: " + (ex.InnerException ?? ex).Message);
            }
        }
    }
}
