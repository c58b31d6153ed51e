using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CalneNia
{
    // one cover's whole state
    internal sealed class Tarp : MonoBehaviour
    {
        /// <summary>
        /// Added in Awake, which Unity runs only once the object is first active, so an inactive
        /// cover may be only in Made.
        /// </summary>
        internal static readonly List<Tarp> All = new List<Tarp>();   // covers alive now
        internal static readonly List<Tarp> Made = new List<Tarp>();  // every cover made

        internal bool onShip;
        internal Vector3[] corners;        // where the spots are, local to the cover
        internal Quaternion[] turns;       // their twists
        internal TarpShapes.Layout layout;
        internal UnityEngine.Cloth cloth;
        internal GameObject[] knots; // one at each corner
        /// <summary>
        /// Health is worked out from startHealth and startClock when asked for, so the two must
        /// always change together.
        /// </summary>
        internal double startClock;        // clock time the cover last changed state
        internal float startHealth = 100f; // its wear then
        internal bool torn;
        internal Material material;
        internal Texture2D texture;
        internal Vector3[] coverShape; // the cloth as it sits
        internal Bounds coverBounds;   // around it
        internal float shown = -1f;      // the level on the cloth just now
        internal float sky = 0f;
        internal bool skyKnown;
        internal string colour = ""; // whose picture it is

        // What it is now: nothing once torn, otherwise worn down from its last state by the clock.
        internal float Health
        {
            // A torn cover stays at 0 whatever the clock says.
            get { return torn ? 0f : Rules.TarpHealth(startHealth, startClock, Tarps.Now, Settings.TarpWearing); }
        }

        // New state as on a clock that stops now -- the wear up to now is kept whatever wearing is set to later,
        // and nothing is kept while it was off.
        internal void Rebase(bool wasWearing)
        {
            // A torn cover keeps its health, and only its clock moves.
            if (!torn)
            {
                startHealth = Rules.TarpHealth(startHealth, startClock, Tarps.Now, wasWearing);
            }
            // This must run before the wearing setting changes, passing the old value.
            startClock = Tarps.Now;
        }
        private bool capped;

        // the caps on how far each vertex may move, once the cloth has its coefficients
        internal void Caps()
        {
            // The cloth may not have its coefficients yet; Update keeps calling until the counts
            // match, then never again.
            if (capped || !cloth || cloth.coefficients.Length != layout.cap.Length)
            {
                return;
            }
            // Every vertex gets collisionSphereDistance 0, and only maxDistance comes from the
            // layout.
            cloth.coefficients = layout.cap.Select(m => new ClothSkinningCoefficient { maxDistance = m, collisionSphereDistance = 0f }).ToArray();
            capped = true;
        }

        private void Update()
        {
            if (!capped)
            {
                Caps();
            }
            float now = Health;
            // The cover tears once at 0; after that, torn blocks a second tear.
            if (now <= 0f && !torn)
            {
                TarpCloth.Tear(this);
            }
            else if (Mathf.Abs(now - shown) >= 0.25f)
            {
                // It refades only on a change of 0.25 or more: with shown at 80, health 79.8 does
                // nothing and 79.75 refades. Starting shown at -1 makes the first frame fade at
                // any health from 0 up.
                TarpCloth.Fade(this, now);
            }
        }

        internal void SetCover(Vector3[] shape)
        {
            coverShape = shape;
            // The bounds start at the first vertex with no size, so they do not stretch to the
            // origin; shape needs at least one vertex.
            coverBounds = new Bounds(shape[0], Vector3.zero);
            foreach (Vector3 v in shape)
            {
                coverBounds.Encapsulate(v);
            }
        }

        private System.Collections.IEnumerator Start()
        {
            // A ship cover looks at the sky only once, and when that succeeds the ship's rain is
            // set again to include it.
            if (onShip && !skyKnown)
            {
                TarpRain.CastSky(this);
                if (skyKnown)
                {
                    TarpRain.ShipRain(transform.parent);
                }
            }
            yield return new WaitForSeconds(2f); // the cloth settles first; its settled shape is what counts
            // A cover torn during the wait, or one whose vertex count no longer matches the
            // layout, keeps its old cover shape.
            if (!torn && cloth && cloth.vertices.Length == layout.points.Length)
            {
                SetCover(cloth.vertices);
                TarpCover.RecheckUnder(this);
            }
        }

        private void Awake()
        {
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // The material and texture belong to this cover alone and are destroyed with it.
            if (material)
            {
                Destroy(material);
            }
            if (texture)
            {
                Destroy(texture);
            }
        }
    }

    internal sealed class PackLook : MonoBehaviour
    {
        internal string child = "canvas pack look"; // which look to mirror, by the child's name

        private void Update()
        {
            // This runs every frame until both the outline and the named child exist, then points
            // the outline at that child's mesh once and switches itself off.
            cakeslice.Outline outline = GetComponent<cakeslice.Outline>();
            Transform look = transform.Find(child);
            if (!outline || !look)
            {
                return;
            }
            outline.meshFilter = look.GetComponent<MeshFilter>();
            outline.meshRenderer = look.GetComponent<MeshRenderer>();
            enabled = false;
        }
    }

    // a corner's knot -- looking at it and pressing unties it
    internal sealed class TarpKnot : GoPointerButton
    {
        internal Tarp tarp;
        internal int corner;

        internal GoPointer By
        {
            // Null unless this knot is being looked at.
            get { return isLookedAt ? pointedAtBy : null; }
        }

        // release the corner
        public override void OnActivate(GoPointer activatingPointer)
        {
            Tarps.Untie(tarp, corner, activatingPointer, null);
        }

        // step the cover to the next colour
        public override void OnAltActivate(GoPointer activatingPointer)
        {
            TarpColours.Step(tarp);
        }
    }

    // the colour setting and its open list -- the picture the next cover shows
    internal static class TarpColours
    {
        private static bool open;

        internal static void Step(Tarp tarp)
        {
            // Both colour settings must be bound, or the press does nothing.
            if (!tarp || Settings.TarpColour == null || Settings.TarpColourCode == null)
            {
                return;
            }
            string shown;
            tarp.colour = Rules.NextTarpColour(tarp.colour, Settings.TarpColour.Value, Settings.TarpColourCode.Value, out shown);
            TarpCloth.Fade(tarp, tarp.Health);
            // The setting follows the cover's new colour and is written only when it changes.
            if (Settings.TarpColour.Value != shown)
            {
                Settings.TarpColour.Value = shown;
            }
            // The hex code is logged only for colours that start with '#'.
            Plugin.Log?.LogInfo("Canvas tarp recoloured: " + shown + (tarp.colour.StartsWith("#", StringComparison.Ordinal) ? " " + tarp.colour : "") + ".");
        }

        // an older canvas writes a bare colour name into the setting -- if that name is among the choices it becomes one
        internal static void ReadOld()
        {
            string saved = Settings.TarpColour.Value;
            string choice = Rules.TarpChoice(saved);
            // Written only when the name actually changes.
            if (choice != saved)
            {
                Settings.TarpColour.Value = choice;
            }
        }

        // the drawing in the plugin settings' own list -- a button with the choices under it, and a text box under those for a custom hex
        internal static void Draw(BepInEx.Configuration.ConfigEntryBase entry)
        {
            string choice = Rules.TarpChoice(Settings.TarpColour.Value);
            UnityEngine.GUILayout.BeginVertical();
            if (UnityEngine.GUILayout.Button(choice, UnityEngine.GUILayout.ExpandWidth(true)))
            {
                // The button toggles the list, and picking any choice closes it.
                open = !open;
            }
            if (open)
            {
                foreach (string name in Rules.TarpColourChoices)
                {
                    if (UnityEngine.GUILayout.Button(name, UnityEngine.GUILayout.ExpandWidth(true)))
                    {
                        open = false;
                        if (name != choice)
                        {
                            Settings.TarpColour.Value = name;
                        }
                    }
                }
            }
            if (choice == "Custom Color")
            {
                // Capped at 7 characters, room for '#' and six hex digits.
                string typed = UnityEngine.GUILayout.TextField(Settings.TarpColourCode.Value ?? "", 7, UnityEngine.GUILayout.ExpandWidth(true));
                if (typed != Settings.TarpColourCode.Value)
                {
                    Settings.TarpColourCode.Value = typed;
                }
            }
            UnityEngine.GUILayout.EndVertical();
        }
    }

    // looking at a corner says what either press does -- never while carrying something other than the pack
    internal static class TarpKnotHint
    {
        internal const string Change = "untie tarp\nchange color";
        internal const string Repair = "untie tarp\nrepair canvas";

        internal static void Postfix(LookUI __instance, GoPointerButton button, TextMesh ___controlsText)
        {
            TarpKnot knot = button as TarpKnot;
            if (knot == null || !global::Settings.controlsTextEnabled || !___controlsText)
            {
                return;
            }
            // the pointer looking at it answers with its own hand
            GoPointer by = knot.By;
            PickupableItem held = by ? by.GetHeldItem() : null;
            // With no pointer looking, the general pack check is used instead.
            bool pack = by ? Tarps.HoldsPack(by) : Tarps.HoldingPack;
            // Holding anything other than the pack shows no hint.
            if (held && !pack)
            {
                return;
            }
            showL(__instance);
            showR(__instance);
            ___controlsText.text = pack ? Repair : Change;
        }

        /// <summary>
        /// Private LookUI methods, bound once by name.
        /// </summary>
        private static readonly System.Action<LookUI> showL = AccessTools.MethodDelegate<System.Action<LookUI>>(AccessTools.Method(typeof(LookUI), "ShowLicon"));
        private static readonly System.Action<LookUI> showR = AccessTools.MethodDelegate<System.Action<LookUI>>(AccessTools.Method(typeof(LookUI), "ShowRicon"));
    }

    // a hull's parts refreshed -- the canvas' rain is set again for it
    [HarmonyPatch(typeof(BoatCustomParts), "RefreshParts")]
    internal static class TarpRainPartsPatch
    {
        private static void Postfix(BoatCustomParts __instance)
        {
            TarpRain.PartsRefreshed(__instance.GetComponent<BoatDamage>());
        }
    }

    // a strike that damages the hull -- the damage it did is passed on to the cargo
    [HarmonyPatch(typeof(BoatDamage), "Impact")]
    internal static class FragileImpactPatch
    {
        private static void Prefix(BoatDamage __instance, out float __state)
        {
            // Hull damage before the strike, kept for the postfix.
            __state = __instance.hullDamage;
        }

        private static void Postfix(BoatDamage __instance, float __state)
        {
            // Only the strike's own share is passed on: 0.20 before and 0.35 after pass 0.15, and
            // no change or a drop passes nothing.
            float done = __instance.hullDamage - __state;
            if (done > 0f)
            {
                CargoCondition.HullHit(__instance, done);
            }
        }
    }
}
