/*
 * Holds and drives one canvas cover. A Tarp keeps the corners, rotations, cloth, wear clock,
 * colour and nailed flag, polls its health every frame, and tears or re-fades the cloth as health
 * drops. Each corner has a TarpKnot: clicking it unties the cover and the other button steps its
 * colour, both only while the cover is not nailed. KnotNails runs a hammer-nailing session through
 * two Harmony prefixes that are called each frame the hammer is used, while Tick ends the session
 * once those calls stop. NailedKnotPointPatch keeps nailed knots from being looked at with empty
 * hands.
 */
namespace CalneNia {
    using BepInEx.Configuration;
    using HarmonyLib;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    internal sealed class Tarp : MonoBehaviour {
        internal bool onShip;
        internal Vector3[] corners, coverShape;
        internal Quaternion[] turns;
        internal TarpShapes.Layout layout;
        internal Cloth cloth;
        internal GameObject[] knots;
        internal double startClock;
        internal float startHealth = Rules.TarpFullHealth;
        internal bool torn, nailed;
        internal float shown = -1f, sky;
        internal Material material;
        internal Texture2D texture;
        internal string colour = "";
        internal Bounds coverBounds;
        internal bool skyKnown;
        private bool capped;
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy. Records and Clear read it.
        /// </summary>
        internal static readonly List<Tarp> All = new List<Tarp>();
        internal static readonly List<Tarp> Made = new List<Tarp>();
        /// <summary>
        /// A torn cover has no health; otherwise health is computed from startHealth and the time
        /// since startClock, and the wearing setting is passed in.
        /// </summary>
        internal float Health => torn ? 0f : Rules.TarpHealth(startHealth, startClock, Tarps.Now, Settings.TarpWearing);
        // keep what the cover has decayed to, and start the clock from here
        internal void Rebase(bool wasWearing) {
            // The decay so far is folded into startHealth using the setting that was in force, so
            // a later change of the setting does not reach back in time. A torn cover stays at
            // zero through its flag.
            if (!torn) startHealth = Rules.TarpHealth(startHealth, startClock, Tarps.Now, wasWearing);
            startClock = Tarps.Now;
        }
        internal void Caps() { // sets each cloth point's max distance from the layout, once
            // Runs only once the cloth's coefficient count matches layout.cap; until then Update
            // calls it again every frame.
            if (capped || !cloth || cloth.coefficients.Length != layout.cap.Length) return;
            cloth.coefficients = layout.cap.Select(m => new ClothSkinningCoefficient { maxDistance = m, collisionSphereDistance = 0f }).ToArray();
            capped = true;
        }
        void Update() {
            if (!capped) Caps();
            float health = Health;
            // The cloth is re-faded only after health has moved 0.25 from what is shown: if shown
            // is 80, a health of 79.8 is ignored and 79.7 is applied. Because shown starts at -1,
            // the first frame always fades.
            if (health <= 0f && !torn) TarpCloth.Tear(this);
            else if (Mathf.Abs(health - shown) >= 0.25f) TarpCloth.Fade(this, health);
        }
        internal void SetCover(Vector3[] shape) {
            coverShape = shape;
            // The bounds start as a point at the first vertex and grow to enclose every point.
            coverBounds = new Bounds(shape[0], Vector3.zero);
            foreach (Vector3 p in shape) coverBounds.Encapsulate(p);
        }
        IEnumerator Start() {
            // measure the sky over a cover on a ship
            if (onShip && !skyKnown) {
                TarpRain.CastSky(this);
                // Ship rain is set up only when CastSky managed to fill in the sky.
                if (skyKnown) TarpRain.ShipRain(transform.parent);
            }
            yield return new WaitForSeconds(2f);
            // once the cloth has settled, its shape is the cover
            if (!torn && cloth && cloth.vertices.Length == layout.points.Length) {
                SetCover(cloth.vertices);
                TarpCover.RecheckUnder(this);
            }
        }
        void Awake() => All.Add(this);
        void OnDestroy() {
            All.Remove(this);
            // Each tarp owns its material and texture, and both are destroyed with it.
            if (material) Destroy(material);
            if (texture) Destroy(texture);
        }
    }

    // Points a pack's outline at the mesh of its visible child.
    internal sealed class PackLook : MonoBehaviour {
        internal string child = "canvas pack look";
        void Update() {
            // Checks every frame until the named child exists, then points the outline at it and
            // switches itself off.
            cakeslice.Outline outline = GetComponent<cakeslice.Outline>();
            Transform look = transform.Find(child);
            if (!outline || !look) return;
            outline.meshFilter = look.GetComponent<MeshFilter>();
            outline.meshRenderer = look.GetComponent<MeshRenderer>();
            enabled = false; // one is enough
        }
    }

    internal sealed class TarpKnot : GoPointerButton {
        internal Tarp tarp;
        internal int corner;
        /// <summary>
        /// Null unless the knot is being looked at.
        /// </summary>
        internal GoPointer By => isLookedAt ? pointedAtBy : null;
        internal bool Nailed => tarp && tarp.nailed;
        internal void Unlook() { isLookedAt = false; pointedAtBy = null; }
        public override void OnActivate(GoPointer activatingPointer) {
            if (!Nailed) Tarps.Untie(tarp, corner, activatingPointer);
        }
        public override void OnAltActivate(GoPointer activatingPointer) {
            if (!Nailed) TarpColours.Step(tarp);
        }
    }

    // Nailing a cover down with the hammer: using it on one of the cover's knots for two
    // seconds nails the cover; using it on a nailed cover takes the nails out at once.
    // The hammer's swing offset is restored when it ends.
    internal static class KnotNails {
        /// <summary>
        /// These strings become the prompt text that TarpKnotHint shows while a hammer is held.
        /// </summary>
        internal const string Lock = "\nlock";
        internal const string Unlock = "\nunlock";
        private static ShipItemHammer hammer;
        private static Tarp tarp;
        private static float timer, startOffset;
        private static bool back;
        private static int frame;
        private static TarpKnot Pointed(ShipItemHammer h) {
            return h && h.sold && h.held ? Tarps.PointedKnot(h.held) : null;
        }
        /// <summary>
        /// Returns true to let the game's own hammer action run and false to consume it.
        /// </summary>
        internal static bool Start(ShipItemHammer h) {
            TarpKnot k = Pointed(h);
            if (!k || !k.tarp) return true; // not this cover's knot: the game's own hammer
            if (k.tarp.nailed) { // a nailed cover is un-nailed at once
                End();
                k.tarp.nailed = false;
                if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUISound(UISounds.door_stuff_snap, 1f, 0.7f);
                Plugin.Log?.LogInfo("Canvas tarp un-nailed: its knots can be untied again.");
                return false;
            }
            // A new session starts only when the cover or the hammer changes; repeated calls on
            // the same pair keep the timer running.
            if (tarp != k.tarp || hammer != h) {
                End();
                hammer = h;
                tarp = k.tarp;
                startOffset = h.heldRotationOffset;
                timer = 0f;
                back = false;
            }
            // Stamps the frame so Tick can tell whether the hammer is still being used.
            frame = Time.frameCount;
            return false;
        }
        internal static bool Held(ShipItemHammer h) {
            // With no session, or a different hammer, the game handles the hammer itself.
            if (ReferenceEquals(tarp, null) || hammer != h) return true;
            TarpKnot k = Pointed(h);
            if (!tarp || !k || k.tarp != tarp || tarp.nailed) { End(); return true; }
            frame = Time.frameCount;
            timer += Time.deltaTime;
            // swing the hammer back and forth between the two offsets
            if (h.heldRotationOffset < -95f) {
                back = true;
                if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUISound(UISounds.small_knock, 1f, 0.7f);
            }
            if (h.heldRotationOffset > -35f) back = false;
            h.heldRotationOffset += Time.deltaTime * Rules.KnotSwingSpeed * (back ? 1 : -1);
            // The cover is nailed after two seconds of holding the hammer on one of its knots.
            if (timer < Rules.KnotNailSeconds) return false;
            tarp.nailed = true;
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUISound(UISounds.door_stuff_snap, 1f, 0.6f);
            Plugin.Log?.LogInfo("Canvas tarp nailed: all " + (tarp.knots?.Length ?? 0) + " knots.");
            End();
            return false;
        }
        internal static void Tick() {
            // Start or Held stamps frame on every call, so a gap longer than one frame means the
            // hammer has stopped.
            if (!ReferenceEquals(tarp, null) && Time.frameCount - frame > 1) End(); // no longer held on the knot
        }
        private static void End() {
            // Puts the hammer back at the offset it had when the session began.
            if (hammer) hammer.heldRotationOffset = startOffset;
            hammer = null;
            tarp = null;
            timer = 0f;
            back = false;
        }
    }

    internal static class KnotNailPatch {
        /// <summary>
        /// While tarps are not registered, the prefix returns true and the hammer works as usual.
        /// </summary>
        internal static bool Prefix(ShipItemHammer __instance) { return !Tarps.Registered || KnotNails.Start(__instance); }
    }

    internal static class KnotNailHeldPatch {
        internal static bool Prefix(ShipItemHammer __instance) { return !Tarps.Registered || KnotNails.Held(__instance); }
    }

    // A nailed cover's knot cannot be looked at with empty hands.
    [HarmonyPatch(typeof(GoPointer), "DoRaycast")]
    internal static class NailedKnotPointPatch {
        static void Postfix(ref GoPointerButton ___pointedAtButton, PickupableItem ___heldItem, ref float ___currentLookDistance) {
            // Applies only when the hands are empty and the knot is nailed; the look distance is
            // cleared along with the button.
            if (!(___pointedAtButton is TarpKnot knot) || ___heldItem || !knot.Nailed) return;
            knot.Unlook();
            ___pointedAtButton = null;
            ___currentLookDistance = 0f;
        }
    }
}
