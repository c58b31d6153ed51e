/*
 * Drives a held wooden pole in two modes, bracing and punting, from key input through per-step
 * physics to per-frame drawing. Keys() switches modes: bracing lowers a kinematic rigidbody copy
 * of the pole over LaySeconds in Step(), sphere-casts along the aim for a contact, and Push()
 * applies forces to the player's boat, the touched boat, or both. Punting casts straight down for
 * a bottom instead, turns forward and back key presses into strokes, and PuntStep() pushes through
 * the same Push(). Draw() and DrawPunt() place the visible "wood pole held look" child, while
 * static fields carry the contact, Lay and the last force between these calls and to other code.
 * Starting either mode from Keys() or StartPunt() ends the other first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Crest;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    // A held pole laid out ahead of the player and braced against a dock or a
    // boat to push off, or punted off the bottom in shallow water.
    internal static class PoleBrace
    {
        /// <summary>
        /// The butt sits Behind back from the grip along the pole, so the distance from grip to tip
        /// is PoleCarry.Reach minus Behind, the reach every cast here uses.
        /// </summary>
        internal const float GripRight = 0.3f; // where it's gripped, in front of the right shoulder,
        internal const float GripDown = 0.45f;
        internal const float GripAhead = 0.35f; // this far ahead of the eye,
        internal const float Behind = 0.4f; // and the butt this far behind the grip.
        internal const float Radius = 0.02f; // Sphere-cast radius for finding contacts.
        /// <summary>
        /// Pose() stops the tip this far short of the contact point along the pole.
        /// </summary>
        internal const float TipGap = 0.01f; // held at the hull, not through it
        internal const float FenderSpeed = 0.05f; // Closing speed above which the pole fends off on its own.
        internal const float LetGoAngle = 30f; // Any further off the grip's line lets it go.
        /// <summary>
        /// Lay changes by fixedDeltaTime / LaySeconds each step: with a 0.02 s step it moves 0.02
        /// per step, so a full lowering takes 50 steps.
        /// </summary>
        internal const float LaySeconds = 1f;
        /// <summary>
        /// Limit in degrees on the held rotation offset used as the brace pitch, enforced by
        /// HoldTilt() and Tilt().
        /// </summary>
        internal const float MaxTilt = 80f;
        /// <summary>
        /// Distance beyond which Move() treats a hand movement as a jump and places the body
        /// outright.
        /// </summary>
        internal const float Jump = 2f;
        /// <summary>
        /// Used until DockSeen() reads the game's value; its negative sign makes Push() forces
        /// point back from the contact along the aim axis.
        /// </summary>
        internal const float GameDockPush = -0.55f; // DockPushCol's pushForceMult
        /// <summary>
        /// Forward stroke key; the back stroke uses the game's RotateRight input.
        /// </summary>
        internal const KeyCode PuntForwardKey = KeyCode.Q;
        internal const string PuntOn = "Punting mode";
        internal const string TooDeep = "Too deep to punt";
        internal const string PuntAboard = "Punting only from a boat";

        /// <summary>
        /// The braced pole, set by Brace() and cleared only by Release().
        /// </summary>
        internal static ShipItem Braced;
        /// <summary>
        /// The punting pole, set by StartPunt() and cleared only by EndPunt().
        /// </summary>
        internal static ShipItem Punting;
        internal static ItemRigidbody PuntBody;
        internal static int Stroke;              // +1 forward key, -1 back key, 0 none
        internal static float Bottom = -1f;     // distance down to the bottom, < 0 if nothing solid near enough
        /// <summary>
        /// The collider the tip is on, set by FindBottom() or Touch() and read by Push(); null when
        /// nothing was found.
        /// </summary>
        internal static UnityEngine.Collider ContactCol;
        internal static UnityEngine.Rigidbody ContactBoat; // The boat's rigidbody it's on, null for a dock or other ground.
        // Where on ContactCol the contact is, not where the pole was aimed.
        private static UnityEngine.Vector3 contactLocal;
        internal static UnityEngine.Vector3 LastForce;         // What Push() added this fixed step, to that rigidbody
        internal static UnityEngine.Vector3 LastAxis;          // The axis and the body's speed when it was added
        /// <summary>
        /// The butt position Step() computed last, in world space before it is mapped onto the walk
        /// copy.
        /// </summary>
        internal static UnityEngine.Vector3 LastButt;
        internal static float LastSpeed;
        /// <summary>
        /// Closing speed along the axis from the last Push() that had a contact; positive when the
        /// player's boat moves toward the contact faster than the contact moves along the axis.
        /// </summary>
        internal static float LastClosing;
        internal static UnityEngine.Rigidbody LastForceOn;
        internal static bool LastFender; // That force was a fender resting against it, not the held push
        // Counts as the push key being held.
        internal static bool TestPush;
        /// <summary>
        /// Recomputed from contactLocal on every read, so the point follows the collider as it
        /// moves; the zero vector when there is no contact.
        /// </summary>
        internal static UnityEngine.Vector3 ContactPoint => ContactCol
            ? ContactCol.transform.TransformPoint(contactLocal) : default;
        internal static UnityEngine.Behaviour Floater(ItemRigidbody copy) =>
            copy ? floater(copy) : null;
        internal static System.Func<UnityEngine.Transform> TestEye; // null in the game, where it's held
        internal static System.Func<bool> TestKey; // null in the game, the key below
        internal static System.Func<bool> TestPuntKey; // null in the game, the punt key below
        internal static System.Func<int> TestStroke; // null in the game, the movement keys below

        /// <summary>
        /// Step() ramps it in fixed steps and Draw() extends it between them.
        /// </summary>
        internal static float Lay { get; private set; }               // >0 lowered, 1 fully laid
        internal static bool Raising { get; private set; }             // coming back up
        internal static int Placed;                                     // Placements that jumped instead of moving, a test can see
        internal static UnityEngine.Vector3 DrawnAt;                   // The contact point when last drawn planted
        internal static bool DrawnPlanted;                             // And whether it was planted then

        /// <summary>
        /// A pole queued to start punting once the current brace has been raised and released;
        /// Keys() starts it when Braced is null again and drops it if another item is held.
        /// </summary>
        private static ShipItem puntNext;
        /// <summary>
        /// Time.time at which the current stroke began.
        /// </summary>
        private static float strokeAt;
        /// <summary>
        /// The lean the last stroke had reached when it ended, passed to Rules.PuntLeanNow together
        /// with the time since strokeEnd.
        /// </summary>
        private static float endLean;
        /// <summary>
        /// Time the last stroke ended; -10 puts it far in the past before any stroke.
        /// </summary>
        private static float strokeEnd = -10f;
        /// <summary>
        /// True after a Push() that had a contact and either pushed or fended this step; Touch()
        /// keeps a contact only while it is true, and Highlight() flashes on it.
        /// </summary>
        private static bool planted;
        /// <summary>
        /// Set by BeforePointer(); AllowsDrop() restricts dropping only while it is true.
        /// </summary>
        internal static bool InPointer;

        /// <summary>
        /// Private game fields are read and written by name through Harmony field refs, each bound
        /// once here.
        /// </summary>
        internal static readonly AccessTools.FieldRef<ItemRigidbody, BoxCollider> boxCol =
            AccessTools.FieldRefAccess<ItemRigidbody, BoxCollider>("boxCol");
        internal static readonly AccessTools.FieldRef<ItemRigidbody, bool> onBoat =
            AccessTools.FieldRefAccess<ItemRigidbody, bool>("onBoat");
        private static readonly AccessTools.FieldRef<ItemRigidbody, SimpleFloatingObject> floater =
            AccessTools.FieldRefAccess<ItemRigidbody, SimpleFloatingObject>("floater");
        internal static readonly AccessTools.FieldRef<GoPointerButton, bool> isClicked =
            AccessTools.FieldRefAccess<GoPointerButton, bool>("isClicked");
        private static readonly AccessTools.FieldRef<GoPointer, float> throwPower =
            AccessTools.FieldRefAccess<GoPointer, float>("currentThrowPower");
        /// <summary>
        /// The multiplier Push() scales boat-on-dock and fender forces by; it starts at
        /// GameDockPush and follows the game's DockPushCol once DockSeen() reads one.
        /// </summary>
        internal static float DockPush { get; private set; } = GameDockPush;
        private static readonly AccessTools.FieldRef<DockPushCol, float> dockPushMult =
            AccessTools.FieldRefAccess<DockPushCol, float>("pushForceMult");
        // Takes the game's own dock push multiplier.
        internal static void DockSeen(DockPushCol col)
        {
            // A null or destroyed collider leaves the last value in place.
            if (col) DockPush = dockPushMult(col);
        }

        private static readonly AccessTools.FieldRef<GoPointerButton, bool> outlined =
            AccessTools.FieldRefAccess<GoPointerButton, bool>("overrideEnableOutline");

        /// <summary>
        /// Reused hit buffers for the sphere casts; FindBottom() and Touch() double one whenever a
        /// cast fills it and cast again, so no hit is cut off.
        /// </summary>
        private static RaycastHit[] bottomHits = new RaycastHit[32];
        private static RaycastHit[] touchHits = new RaycastHit[32];

        /// <summary>
        /// Which side the punt grip is on, scaling GripRight; Rules.PuntSide updates it only while
        /// the player has a current boat, otherwise the last value holds.
        /// </summary>
        internal static float Side { get; private set; } = 1f;

        /// <summary>
        /// Each boat rigidbody's push button, looked up once by BoatPart().
        /// </summary>
        private static readonly Dictionary<UnityEngine.Rigidbody, GPButtonBoatPushCol> parts =
            new Dictionary<UnityEngine.Rigidbody, GPButtonBoatPushCol>();

        /// <summary>
        /// Places the visible punting pole from PuntPose() at Time.time; with no held-look child
        /// there is nothing to move.
        /// </summary>
        private static void DrawPunt()
        {
            var pole = Punting;
            if (!pole || !pole.held) return;
            var look = pole.transform.Find(WoodPoles.HeldLookName);
            if (!look) return;
            var hands = TestEye?.Invoke() ?? pole.held.transform;
            var (at, turn) = PuntPose(pole, hands, Time.time);
            look.SetPositionAndRotation(at, turn);
        }

        // Brace and punt keys for the held pole.
        internal static void Keys(GoPointer pointer, ShipItem held)
        {
            // The (object) tests check for a real reference, while the Unity null test also
            // catches destroyed objects. A pole that was destroyed, no longer held or nailed ends
            // its mode here, before any key is read.
            if ((object)Braced != null && (!Braced || !Braced.held)) Release();
            if ((object)Punting != null && (!Punting || !Punting.held || Punting.nailed)) EndPunt();
            // A queued punt belongs only to the item it was queued for.
            if ((object)puntNext != null && (!puntNext || puntNext != held)) puntNext = null;
            // Nothing below runs without a pointer and a sold, un-nailed pole, during play and
            // outside the cursor menu.
            if (!pointer || !WoodPoles.IsPole(held) ||
                !held.sold || held.nailed || !GameState.playing ||
                GameState.inCursorMenu) return;
            // The queued punt starts once Release() has cleared Braced, which happens when Step()
            // finishes raising the pole.
            if ((object)puntNext != null && (object)Braced == null)
            {
                puntNext = null;
                StartPunt(held);
            }
            // Brace key: while punting it switches straight to a brace; on a braced pole it
            // toggles between raising and lowering again and cancels a queued punt.
            if (KeyDown())
            {
                if (Punting == held) { EndPunt(); Brace(held); return; }
                if (Braced == held) { Raising = !Raising; puntNext = null; }
                else Brace(held);
            }
            else if (PuntKeyDown())
            {
                // Punt key: it ends punting; while braced it raises the pole and queues the punt
                // for when the pole is up; otherwise it starts punting at once.
                if (Punting == held) EndPunt();
                else if (Braced == held) { Raising = true; puntNext = held; }
                else StartPunt(held);
            }
            // Stroke keys are read only while this pole punts.
            if (Punting == held) StrokeKeys();
        }

        // The brace key, from the config.
        internal static bool KeyDown()
        {
            if (TestKey != null) return TestKey();
            // Without a config entry the brace key is H; every configured modifier must be held
            // too, though extra held keys don't block it.
            var shortcut = Settings.BraceKey?.Value ?? new KeyboardShortcut(KeyCode.H);
            return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) &&
                shortcut.Modifiers.All(k => Input.GetKey(k));
        }

        internal static bool PuntKeyDown() => TestPuntKey?.Invoke()
            ?? (RodKeys.Down(RodKeys.PuntKey));

        internal static void StartPunt(ShipItem pole)
        {
            // Same requirements as Keys(), checked again for callers from elsewhere.
            if (!pole || !pole.held || !pole.sold || pole.nailed || !WoodPoles.IsPole(pole)) return;
            // Punting needs a current boat and no swimming; otherwise only the notice shows.
            if (!GameState.currentBoat || PlayerSwimming.swimming)
            { Notice.Show(PuntAboard); return; }
            if ((object)Braced != null) Release();
            Punting = pole;
            PuntBody = pole.itemRigidbodyC;
            // wallAttachment stays off while punting and is restored by EndPunt().
            pole.wallAttachment = false;
            Stroke = 0;
            strokeEnd = -10f;
            endLean = 0f;
            Bottom = -1f;
            // The keys already held when it goes up aren't a stroke of theirs.
            forwardWas = backWas = true;
            PoleCarry.Hook();
            Notice.Show(PuntOn);
        }

        /// <summary>
        /// Clears all punt and contact state before touching the pole, so a destroyed pole still
        /// leaves the statics reset; a live pole gets wallAttachment back and its held look
        /// returned to the carried pose.
        /// </summary>
        internal static void EndPunt()
        {
            var pole = Punting;
            Punting = null;
            PuntBody = null;
            Stroke = 0;
            Bottom = -1f;
            ContactCol = null;
            ContactBoat = null;
            planted = false;
            LastForce = default;
            LastForceOn = null;
            LastFender = false;
            if (!pole) return;
            pole.wallAttachment = true;
            var look = pole.transform.Find(WoodPoles.HeldLookName);
            if (look)
                WoodPoles.HeldPose(look, WoodPoles.Length(pole), WoodPoles.Lean(pole), WoodPoles.Spin(pole));
        }

        private static bool PuntAboardNow => GameState.currentBoat && !PlayerSwimming.swimming;

        private static bool forwardWas, backWas; // this frame's keys against last's
        internal static bool HandedBack; // From DeftHands, which restores it.

        // Whether the copy is placed in the world rather than on the boat's walk copy.
        private static bool worldBody;

        // Last placement, to tell a jump of the hand from a slide.
        private static Vector3 lastBody, lastHand;
        /// <summary>
        /// False means Move() has no earlier placement to compare against.
        /// </summary>
        private static bool hasLast;

        /// <summary>
        /// Turns key edges into strokes. A fresh press of the forward key (Q) or the back key
        /// (RotateRight) ends any running stroke and starts one with Stroke +1 or -1. A stroke ends
        /// when its own key is released or after 1 second: press Q at t=3.0 and hold, and Stroke
        /// stays 1 until t passes 4.0.
        /// </summary>
        private static void StrokeKeys()
        {
            int test = TestStroke != null ? TestStroke() : 0;
            bool forward = TestStroke != null ? test > 0 : Input.GetKey(PuntForwardKey);
            bool back = TestStroke != null ? test < 0 : GameInput.GetKey(InputName.RotateRight);
            bool forwardDown = forward && !forwardWas;
            bool backDown = back && !backWas;
            forwardWas = forward;
            backWas = back;
            float now = Time.time;
            if (forwardDown | backDown)
            {
                if (Stroke != 0) EndStroke(now);
                Stroke = forwardDown ? 1 : -1;
                strokeAt = now;
                // Stroke stays set even when not aboard or too deep; the notices only tell the
                // player. Whether it pushes is decided in PuntStep() by Rules.PuntPushes, which is
                // given both conditions.
                if (!PuntAboardNow) { Notice.Show(PuntAboard); return; }
                if (Bottom < 0f) { Notice.Show(TooDeep); return; }
            }
            else if (Stroke != 0)
            {
                if ((Stroke > 0 ? !forward : !back) || now - strokeAt > 1f) EndStroke(now);
            }
        }

        /// <summary>
        /// Records the lean the stroke had reached, so PuntPose() continues from it through endLean
        /// and the time since strokeEnd.
        /// </summary>
        private static void EndStroke(float now)
        {
            endLean = Rules.PuntLeanNow(Stroke, now - strokeAt, 0f, 0f);
            Stroke = 0;
            strokeEnd = now;
        }

        /// <summary>
        /// Runs once per physics step while punting. It refreshes Bottom down to the grip-to-tip
        /// reach and then pushes along the level heading, against the stroke. With axis
        /// -Stroke*forward and the default negative DockPush, a forward stroke (Stroke 1) gives a
        /// force along +forward.
        /// </summary>
        internal static void PuntStep()
        {
            var pole = Punting;
            if (!pole || !pole.held || !GameState.playing || GameState.sleeping || GameState.recovering)
            {
                Unpushed();
                return;
            }
            var eye = TestEye?.Invoke() ?? pole.held.transform;
            Level(eye, out var forward, out var right);
            var grip = PuntGrip(eye, forward, right);
            // Bottom is refreshed even when no push follows, so StrokeKeys() and PuntPose() see
            // the current depth.
            Bottom = FindBottom(grip, PoleCarry.Reach(pole) - Behind);
            if (GameState.inCursorMenu || !Rules.PuntPushes(Stroke, Time.time - strokeAt, Bottom >= 0f, PuntAboardNow))
            {
                Unpushed();
                return;
            }
            // With punt true, Push() treats the pole as pushing and never as a fender.
            Push(eye, grip, -Stroke * forward, true);
        }

        /// <summary>
        /// Clears the last-force record; the guards skip writes to fields that are already clear.
        /// </summary>
        private static void Unpushed()
        {
            if (LastForce != Vector3.zero) LastForce = Vector3.zero;
            if ((object)LastForceOn != null) LastForceOn = null;
            LastFender = false;
        }

        // The eye's heading on the level, and its right.
        private static void Level(Transform eye, out Vector3 forward, out Vector3 right)
        {
            forward = eye.forward;
            forward.y = 0f;
            // Looking almost straight up or down leaves almost no level forward, so the eye's up,
            // flattened, gives the heading instead; world forward is the last resort.
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = eye.up;
                forward.y = 0f;
            }
            if (forward.sqrMagnitude < 1e-08f) forward = Vector3.forward;
            forward.Normalize();
            // Right is forward turned 90 degrees clockwise seen from above: forward (0,0,1) gives
            // (1,0,0), and forward (1,0,0) gives (0,0,-1).
            right = new Vector3(forward.z, 0f, -forward.x);
        }

        internal static Vector3 PuntGrip(Transform eye)
        {
            Level(eye, out var forward, out var right);
            return PuntGrip(eye, forward, right);
        }

        /// <summary>
        /// Unlike Aim(), this grip uses the level heading and world down, so looking up or down
        /// doesn't move it; the sideways offset follows Side.
        /// </summary>
        private static Vector3 PuntGrip(Transform eye, Vector3 forward, Vector3 right) =>
            eye.position + right * (GripRight * PuntSide(eye, forward)) + forward * GripAhead - Vector3.up * GripDown;

        private static float PuntSide(Transform eye, Vector3 forward)
        {
            var boat = GameState.currentBoat ? GameState.currentBoat.parent : null;
            if (boat)
                Side = Rules.PuntSide(Vector3.Dot(eye.position - boat.position, boat.right),
                    Vector3.Dot(forward, boat.forward), Side);
            return Side;
        }

        // Distance straight down to the nearest solid thing that isn't a boat, < 0 if none.
        private static float FindBottom(Vector3 from, float reach)
        {
            // Casts a sphere of Radius straight down and keeps the nearest hit that is neither
            // skipped nor a boat; hits at distance 0, which already overlapped at the start, are
            // ignored. Hits at 1.2 on the player's own boat and 2.5 on sand give 2.5.
            int best = -1;
            float nearest = float.MaxValue;
            if (reach > 0f)
            {
                int count = Physics.SphereCastNonAlloc(from, Radius, Vector3.down, bottomHits, reach, -1, QueryTriggerInteraction.Ignore);
                while (count == bottomHits.Length)
                {
                    bottomHits = new RaycastHit[count * 2];
                    count = Physics.SphereCastNonAlloc(from, Radius, Vector3.down, bottomHits, reach, -1, QueryTriggerInteraction.Ignore);
                }
                for (int i = 0; i < count; i++)
                {
                    var col = bottomHits[i].collider;
                    float distance = bottomHits[i].distance;
                    if (distance > 0f && distance < nearest && !Skip(col) && !Boat(col))
                    {
                        nearest = distance;
                        best = i;
                    }
                }
            }
            if (best < 0)
            {
                // Without a bottom the contact is dropped too, so Push() finds nothing.
                if ((object)ContactCol != null) ContactCol = null;
                return -1f;
            }
            var hit = bottomHits[best].collider;
            if ((object)ContactCol != hit) ContactCol = hit;
            // A bottom is never a boat here, so the contact boat is cleared.
            if ((object)ContactBoat != null) ContactBoat = null;
            // Stored in the collider's local space so ContactPoint follows the collider.
            contactLocal = hit.transform.InverseTransformPoint(bottomHits[best].point);
            return nearest;
        }

        internal static (Vector3, Quaternion) PuntPose(ShipItem pole, Transform eye, float now)
        {
            Level(eye, out var forward, out var right);
            var grip = PuntGrip(eye, forward, right);
            // The pole hangs along down, tilted about the level right axis by the lean from
            // Rules.PuntLeanNow.
            var down = Quaternion.AngleAxis(Rules.PuntLeanNow(Stroke, now - strokeAt, endLean, now - strokeEnd), right) * Vector3.down;
            float reach = PoleCarry.Reach(pole);
            float tip = Rules.PuntTip(Bottom, reach - Behind, -down.y);
            // tip is the grip-to-tip distance from Rules.PuntTip, and the position returned is
            // reach back from that tip point: adding down*reach to it gives grip + down*tip. The
            // rotation faces -down, up the pole, with forward as its up hint.
            return (grip + down * (tip - reach), Quaternion.LookRotation(-down, forward));
        }

        internal static void Laid()
        {
            // Skips the lowering ramp: a braced pole counts as fully laid at once and any raise is
            // cancelled.
            if (Braced)
            {
                Lay = 1f;
                Raising = false;
            }
        }

        internal static void Brace(ShipItem pole)
        {
            if ((object)Braced != null) Release();
            // Needs the pole's rigidbody copy. It starts at Lay 0 and snaps the copy to the
            // carried pose, mapped onto the walk copy when aboard, so Step() lowers it from where
            // it is held.
            var copy = pole ? pole.itemRigidbodyC : null;
            var body = copy ? copy.GetBody() : null;
            if (!body || !pole.held || !pole.sold || pole.nailed) return;
            Braced = pole;
            pole.wallAttachment = false;
            hasLast = false;
            Lay = 0f;
            Raising = false;
            HandedBack = false;
            // Step() recomputes this every step; Release() reads it to move the copy back.
            worldBody = !Aboard(pole, copy);
            var (staffAt, staffTurn) = Staff(pole);
            var (at, turn) = ToBody(pole, copy, staffAt, staffTurn);
            copy.transform.SetPositionAndRotation(at, turn);
            body.position = at;
            body.rotation = turn;
            PoleCarry.Hook();
        }

        internal static void Raise()
        {
            if (Braced) Raising = true;
        }

        internal static void Release()
        {
            // Clears all brace state and the outline first, so even a destroyed pole leaves
            // nothing braced. It then moves a world-placed copy back onto the walk copy, hands the
            // pole to DeftHands when HandedBack was set, and reapplies the pole's length.
            var pole = Braced;
            Braced = null;
            ContactCol = null;
            ContactBoat = null;
            LastForce = Vector3.zero;
            LastForceOn = null;
            planted = false;
            Lay = 0f;
            Raising = false;
            Unlight();
            if (!pole) return;
            ToWalkCopy(pole);
            pole.wallAttachment = true;
            if (HandedBack)
            {
                HandedBack = false;
                DeftHands.Hold(pole);
            }
            WoodPoles.SetLength(pole, WoodPoles.Length(pole));
        }

        internal static void HoldTilt()
        {
            var pole = Braced;
            if (!pole) return;
            // DeltaAngle maps the offset into -180..180 before the clamp: 300 becomes -60 and is
            // left alone, while 100 is clamped to 80.
            float tilt = Mathf.DeltaAngle(0f, pole.heldRotationOffset);
            if (Mathf.Abs(tilt) > MaxTilt)
                pole.heldRotationOffset = Mathf.Clamp(tilt, -MaxTilt, MaxTilt);
        }

        // Moves a world-placed copy back onto the boat's walk copy.
        private static void ToWalkCopy(ShipItem pole)
        {
            var copy = pole.itemRigidbodyC;
            // The mapping is the same as in ToBody(): the world pose is taken into the actual
            // boat's local frame and out again through the walk collider. It runs only when the
            // copy was placed in the world and is still on a boat.
            if (!worldBody || !copy || !onBoat(copy) || !pole.currentWalkCol || !pole.currentActualBoat) return;
            var boat = pole.currentActualBoat;
            var walk = pole.currentWalkCol;
            var t = copy.transform;
            var at = walk.TransformPoint(boat.InverseTransformPoint(t.position));
            var turn = walk.rotation * (Quaternion.Inverse(boat.rotation) * t.rotation);
            t.SetPositionAndRotation(at, turn);
            var body = copy.GetBody();
            if (body)
            {
                body.position = at;
                body.rotation = turn;
            }
        }

        internal static float Tilt(ShipItem pole) =>
            Mathf.Clamp(Mathf.DeltaAngle(0f, pole.heldRotationOffset), -MaxTilt, MaxTilt);

        // Where the pole is when carried.
        internal static (Vector3, Quaternion) Staff(ShipItem pole)
        {
            // The carried pose comes from WoodPoles, with the position passed through
            // WoodPoles.Low.
            WoodPoles.HeldLocal(WoodPoles.Length(pole), WoodPoles.Lean(pole), WoodPoles.Spin(pole), out var local, out var localTurn);
            var turn = pole.transform.rotation * localTurn;
            return (WoodPoles.Low(pole, pole.transform.TransformPoint(local), turn), turn);
        }

        internal static bool Step(ItemRigidbody copy)
        {
            // Fixed-step driver for the braced copy. It returns false after releasing (pole gone,
            // not held, nailed or fully raised) and while play is paused by sleep, recovery or not
            // playing; it returns true when it placed the copy and handled the push.
            var pole = Braced;
            var body = copy ? copy.GetBody() : null;
            if (!pole || !pole.held || pole.nailed || !body)
            {
                Release();
                return false;
            }
            if (!GameState.playing || GameState.sleeping || GameState.recovering)
            {
                worldBody = false;
                return false;
            }
            var floats = floater(copy);
            // The floater is kept off so it doesn't act on the copy while the copy is moved
            // kinematically.
            if (floats && floats.enabled) floats.enabled = false;
            Lay = Mathf.Clamp01(Lay + (Raising ? -1 : 1) * Time.fixedDeltaTime / LaySeconds);
            if (Raising && Lay <= 0f)
            {
                Release();
                return false;
            }
            var eye = TestEye?.Invoke() ?? pole.held.transform;
            var box = boxCol(copy);
            float reach = PoleCarry.Reach(pole);
            body.mass = PoleCarry.Mass(pole);
            // Contact and push happen only when fully laid and not raising; while lowering or
            // raising, the contact is dropped.
            bool braced = Lay >= 1f && !Raising;
            if (braced)
            {
                Aim(pole, eye, out var aimGrip, out var aimAxis, out _);
                // Touch() searches along the plain aim, before Pose() bends the pole toward the
                // contact.
                Touch(aimGrip, aimAxis, reach - Behind);
            }
            else
            {
                if ((object)ContactCol != null) ContactCol = null;
                if ((object)ContactBoat != null) ContactBoat = null;
                planted = false;
            }
            var (butt, turn, grip, axis) = Pose(pole, eye, Lay, braced);
            LastButt = butt;
            worldBody = !Aboard(pole, copy);
            if (box)
            {
                // A trigger box sized to the pole: diameter square, reach long (FenderSpeed at
                // least) and centred half the reach along local -z. Pose's turn points local -z
                // along the axis, so the box spans from butt to tip.
                box.enabled = true;
                box.isTrigger = true;
                float diameter = WoodPoles.Diameter(pole);
                box.size = new Vector3(diameter, diameter, Mathf.Max(FenderSpeed, reach));
                box.center = new Vector3(0f, 0f, -reach / 2f);
            }
            var (at, bodyTurn) = ToBody(pole, copy, butt, turn);
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.isKinematic = true;
            // The grip, mapped the same way as the body, is the hand position Move() checks for
            // jumps.
            Move(body, at, bodyTurn, ToBody(pole, copy, grip, turn).Item1);
            if (braced)
            {
                Push(eye, grip, axis, false);
            }
            else
            {
                LastForce = Vector3.zero;
                if ((object)LastForceOn != null) LastForceOn = null;
                LastFender = false;
            }
            return true;
        }

        private static void Aim(ShipItem pole, Transform eye, out Vector3 grip, out Vector3 axis, out Vector3 up)
        {
            // The grip is offset along the eye's own axes, so unlike the punt grip it moves with
            // the view; the axis is the eye's forward pitched by Tilt() about its x axis.
            var turn = eye.rotation * Quaternion.Euler(Tilt(pole), 0f, 0f);
            axis = turn * Vector3.forward;
            up = turn * Vector3.up;
            grip = eye.position + eye.right * GripRight - eye.up * GripDown + eye.forward * GripAhead;
        }

        // The butt and turn of the pole, and the grip and axis it's aimed along.
        private static (Vector3, Quaternion, Vector3, Vector3) Pose(ShipItem pole, Transform eye, float lay, bool braced)
        {
            Aim(pole, eye, out var grip, out var axis, out var up);
            var butt = grip - axis * Behind;
            // On a contact the pole turns from the grip toward it and slides so that butt +
            // axis*(reach + TipGap) is the contact, leaving the tip TipGap short.
            if (braced && ContactCol)
            {
                var contact = ContactPoint;
                axis = (contact - grip).normalized;
                butt = contact - axis * (PoleCarry.Reach(pole) + TipGap);
            }
            var turn = Quaternion.LookRotation(-axis, up);
            // While lowering or raising, the pose blends from the carried pose at eased lay 0 to
            // the aimed pose at 1. The pole's back direction is slerped and the butt is lerped
            // between the two.
            if (!braced)
            {
                var (staffAt, staffTurn) = Staff(pole);
                float eased = (float)Rules.Eased(lay);
                var from = staffTurn * Vector3.back;
                var to = turn * Vector3.back;
                var between = Vector3.Slerp(from, to, eased);
                var bent = Quaternion.FromToRotation(from, between) * staffTurn;
                butt = Vector3.Lerp(staffAt, butt, eased);
                turn = Quaternion.Slerp(bent, Quaternion.LookRotation(-between, turn * Vector3.up), eased);
            }
            return (butt, turn, grip, axis);
        }

        private static bool Aboard(ShipItem pole, ItemRigidbody copy) =>
            pole.currentWalkCol && pole.currentActualBoat && onBoat(copy) &&
            GameState.currentBoat == pole.currentActualBoat;

        private static (Vector3, Quaternion) ToBody(ShipItem pole, ItemRigidbody copy, Vector3 p, Quaternion r)
        {
            // When aboard, the copy lives on the boat's walk copy, so a world pose is taken
            // relative to the actual boat and placed the same way on the walk collider; otherwise
            // the world pose is used as is.
            if (Aboard(pole, copy))
                return (pole.currentWalkCol.TransformPoint(pole.currentActualBoat.InverseTransformPoint(p)),
                    pole.currentWalkCol.rotation * (Quaternion.Inverse(pole.currentActualBoat.rotation) * r));
            return (p, r);
        }

        // Moves the copy, or places it outright when the hand jumped and the body didn't follow.
        private static void Move(UnityEngine.Rigidbody body, Vector3 at, Quaternion turn, Vector3 hand)
        {
            // Places the body outright only when the hand moved more than Jump since the last step
            // and the body's own move differs from it by more than Jump: a 5 m hand jump with the
            // body left where it was gives 5 > 2. Otherwise the body is moved kinematically.
            if (hasLast && (hand - lastHand).magnitude > Jump &&
                (body.position - lastBody - (hand - lastHand)).magnitude > Jump)
            {
                body.position = at;
                body.rotation = turn;
                Placed++;
            }
            else
            {
                body.MovePosition(at);
                body.MoveRotation(turn);
            }
            // The targets are recorded even after an outright placement, so the next step compares
            // against them.
            lastBody = at;
            lastHand = hand;
            hasLast = true;
        }

        // Keeps the contact while it's in reach and on the line, else finds the nearest one.
        private static void Touch(Vector3 grip, Vector3 axis, float reach)
        {
            // A contact survives only if the last Push() planted on it; otherwise it is dropped
            // and searched for again.
            if (ContactCol && !planted)
            {
                ContactCol = null;
                ContactBoat = null;
            }
            if (ContactCol)
            {
                var toContact = ContactPoint - grip;
                // The contact is kept while its collider is enabled and active, within reach plus
                // FenderSpeed, and within LetGoAngle of the aim; 35 degrees off the line lets it
                // go.
                if (ContactCol.enabled && ContactCol.gameObject.activeInHierarchy &&
                    toContact.magnitude <= reach + FenderSpeed && Vector3.Angle(toContact, axis) <= LetGoAngle)
                    return;
                ContactCol = null;
                ContactBoat = null;
            }
            if (reach <= 0f) return;
            var best = default(RaycastHit);
            float nearest = float.MaxValue;
            // Casts along the aim and keeps the nearest non-skipped hit, ignoring distance 0,
            // exactly as FindBottom() does.
            int count = Physics.SphereCastNonAlloc(grip, Radius, axis, touchHits, reach, -1, QueryTriggerInteraction.Ignore);
            while (count == touchHits.Length)
            {
                touchHits = new RaycastHit[count * 2];
                count = Physics.SphereCastNonAlloc(grip, Radius, axis, touchHits, reach, -1, QueryTriggerInteraction.Ignore);
            }
            for (int i = 0; i < count; i++)
            {
                var hit = touchHits[i];
                if (hit.distance > 0f && hit.distance < nearest && !Skip(hit.collider))
                {
                    nearest = hit.distance;
                    best = hit;
                }
            }
            if (!best.collider) return;
            ContactCol = best.collider;
            contactLocal = best.collider.transform.InverseTransformPoint(best.point);
            // ContactBoat stays null when the hit isn't on a boat.
            ContactBoat = Boat(best.collider);
        }

        // Items, the player and the player's own boat aren't anything to push on.
        private static bool Skip(UnityEngine.Collider c)
        {
            // Colliders on layer 12, anything under a ShipItem or ItemRigidbody, the player's
            // character, and anything under the player's current boat are all skipped.
            if (c.gameObject.layer == 12 || c.GetComponentInParent<ShipItem>() || c.GetComponentInParent<ItemRigidbody>())
                return true;
            if (Refs.charController && c.transform.IsChildOf(Refs.charController.transform))
                return true;
            var boat = GameState.currentBoat ? GameState.currentBoat.parent : null;
            return boat && c.transform.IsChildOf(boat);
        }

        internal static UnityEngine.Rigidbody Boat(UnityEngine.Collider c)
        {
            var body = c ? c.attachedRigidbody : null;
            // A rigidbody counts as a boat if it carries PurchasableBoat or has a
            // GPButtonBoatPushCol under it, inactive ones included.
            if (!body || !body.GetComponent<PurchasableBoat>() && !BoatPart(body)) return null;
            return body;
        }

        internal static GPButtonBoatPushCol BoatPart(UnityEngine.Rigidbody boat)
        {
            if (!boat) return null;
            // A destroyed cached button is looked up again; a boat with none caches null and isn't
            // searched again.
            if (!parts.TryGetValue(boat, out var part) || (object)part != null && !part)
                parts[boat] = part = boat.GetComponentInChildren<GPButtonBoatPushCol>(true);
            return part;
        }

        private static void Push(Transform eye, Vector3 grip, Vector3 axis, bool punt)
        {
            // Applies this step's force and records it in the Last fields. It acts when pushing
            // (punting, TestPush, or the Activate key outside the cursor menu), or as a fender
            // when not punting and closing exceeds FenderSpeed; either way the contact counts as
            // planted.
            LastForce = Vector3.zero;
            LastForceOn = null;
            LastFender = false;
            planted = false;
            if (!ContactCol) return;
            var contact = ContactPoint;
            var boat = GameState.currentBoat ? GameState.currentBoat.parent.GetComponent<UnityEngine.Rigidbody>() : null;
            // This is the relative velocity along the axis: if the player's boat moves 0.3 along
            // the axis at the grip and the contact is still, closing is 0.3 > 0.05, so the pole
            // fends.
            float closing = Vector3.Dot(
                (boat ? boat.GetPointVelocity(grip) : Vector3.zero) -
                (ContactBoat ? ContactBoat.GetPointVelocity(contact) : Vector3.zero), axis);
            LastClosing = closing;
            bool pushing = punt || TestPush || !GameState.inCursorMenu && GameInput.GetKey(InputName.Activate);
            bool fender = !punt && closing > FenderSpeed;
            if (!pushing && !fender) return;
            LastFender = fender && !pushing;
            planted = true;
            if (boat)
            {
                // A contact on the player's own boat is planted but gets no force.
                if (ContactBoat == boat) return;
                LastAxis = axis;
                LastSpeed = boat.velocity.magnitude;
                Vector3 force;
                if (pushing)
                {
                    // Scaled by the boat's mass and divided by its speed once that is over 1: with
                    // mass 1000, speed 0.5 and DockPush -0.55, the force is 687.5 against the
                    // axis.
                    force = Rules.PolePush * DockPush * boat.mass * axis / Mathf.Max(1f, boat.velocity.magnitude);
                }
                else
                {
                    // A fender uses the pair's reduced mass when touching another boat (1000 and
                    // 3000 give 750) and is divided by the closing speed once that is over 1.
                    float mass = ContactBoat ? boat.mass * ContactBoat.mass / (boat.mass + ContactBoat.mass) : boat.mass;
                    force = 2.385f * DockPush * mass * axis / Mathf.Max(1f, closing);
                }
                boat.AddForceAtPosition(force, eye.position);
                LastForce = force;
                LastForceOn = boat;
                // The touched boat gets the equal and opposite force at the contact.
                if (ContactBoat) ContactBoat.AddForceAtPosition(-force, contact);
            }
            else if (ContactBoat)
            {
                // From off a boat, the player pushes a touched boat only while standing on the
                // ground and not swimming.
                if (PlayerSwimming.swimming || Refs.charController && !Refs.charController.isGrounded) return;
                var part = BoatPart(ContactBoat);
                // The boat button's fields are read by name; a boat without a button uses 3, 1, -2
                // and its own mass.
                float pushMult = part ? Fields.Get<float>(part, "pushForceMult") : 3f;
                float upMult = part ? Fields.Get<float>(part, "upForceMult") : 1f;
                float offset = part ? Fields.Get<float>(part, "verticalOffset") : -2f;
                float mass = part ? Fields.Get<float>(part, "baseMass") : ContactBoat.mass;
                LastAxis = axis;
                LastSpeed = ContactBoat.velocity.magnitude;
                // With the default values, mass 2000 and speed 0.5, the force is 7500 along the
                // axis plus 2500 up.
                var force = Rules.PolePush * (pushMult * mass * axis + upMult * mass * Vector3.up) /
                    Mathf.Max(1f, ContactBoat.velocity.magnitude);
                // Applied at the contact's horizontal position, at eye height plus the offset. A
                // contact that is neither the player's boat nor another boat only gets planted.
                ContactBoat.AddForceAtPosition(force, new Vector3(contact.x, eye.position.y + offset, contact.z));
                LastForce = force;
                LastForceOn = ContactBoat;
            }
        }

        internal static GoPointerButton Lit { get; private set; }

        // Outlines the dock or boat button the pole is braced on, flashing while it pushes.
        internal static void Highlight()
        {
            GoPointerButton button = null;
            // Only one button stays outlined: when the contact changes, the previous button loses
            // its outline.
            if (Braced && ContactCol)
            {
                if (!ContactBoat) button = ContactCol.GetComponentInParent<DockPushCol>();
                else button = BoatPart(ContactBoat);
            }
            if (Lit && Lit != button) outlined(Lit) = false;
            Lit = button;
            if (!button) return;
            // While planted the steady outline gives way to a short flash, renewed every call.
            if (planted)
            {
                outlined(button) = false;
                button.FlashOutline(0.1f);
                return;
            }
            outlined(button) = true;
        }

        private static void Unlight()
        {
            if (Lit) outlined(Lit) = false;
            Lit = null;
        }

        internal static void Draw()
        {
            // Places the visible braced pole every frame. Between fixed steps Lay is extended by
            // the time since the last step, capped at one step: with a 0.02 s step, lowering from
            // Lay 0.5 draws 0.51 after 0.01 s.
            if ((object)Punting != null) DrawPunt();
            var pole = Braced;
            if (!pole || !pole.held) return;
            var look = pole.transform.Find(WoodPoles.HeldLookName);
            if (!look) return;
            var eye = TestEye?.Invoke() ?? pole.held.transform;
            bool braced = Lay >= 1f && !Raising;
            float since = GameState.playing ? Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime) : 0f;
            float lay = braced ? 1f : Mathf.Clamp01(Lay + (Raising ? -1 : 1) * since / LaySeconds);
            var (at, turn, _, _) = Pose(pole, eye, lay, braced);
            look.SetPositionAndRotation(at, turn);
            // Records whether the pole was drawn planted and where, for other code to read.
            DrawnPlanted = planted && ContactCol;
            if (DrawnPlanted) DrawnAt = ContactPoint;
        }

        // No throw builds up while braced unless the drop key is held.
        internal static void BeforePointer(GoPointer pointer)
        {
            // Marks the pointer's update as running, so AllowsDrop() applies its rule.
            InPointer = true;
            if (Braced && Braced.held == pointer && !GameInput.GetKey(InputName.Interact))
                throwPower(pointer) = 0f;
        }

        /// <summary>
        /// Drops are allowed outside that update, or when this pointer doesn't hold the braced
        /// pole; otherwise only on the frame the Interact key is released.
        /// </summary>
        internal static bool AllowsDrop(GoPointer pointer) =>
            !InPointer || !Braced || !(Braced.held == pointer) || GameInput.GetKeyUp(InputName.Interact);
    }
}
