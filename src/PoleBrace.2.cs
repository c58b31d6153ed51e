/*
 * Lets the player lower a held wood pole into a braced pose, feel ahead of the grip with a sphere
 * cast, and push their own boat or another boat off what the tip finds. A key press calls Brace;
 * then each physics step of the pole's item body runs Step in place of the game's update. In Step,
 * Lay ramps between carried and braced, Touch finds or keeps a contact, Pose places the kinematic
 * body and Push applies forces. Draw repeats Pose each frame for the visible model, and Highlight
 * outlines the push button at the contact. The remaining patches hold back throws and drops while
 * braced, mute the game's own push buttons while a pole is braced, and zero water drag on floating
 * poles.
 */
using BepInEx.Configuration;
using Crest;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneNia
{
    internal static class PoleBrace
    {
        /// <summary>
        /// Grip offsets from the eye along its right, down and forward axes, and how far the butt
        /// sits behind the grip; Step, Draw and Touch all measure the pole from this grip.
        /// </summary>
        internal const float GripRight = .30f, GripDown = .45f, GripAhead = .35f, Behind = .40f;
        /// <summary>
        /// Radius is the sphere cast's. TipGap keeps the tip that far short of the contact.
        /// FenderSpeed is the closing speed that counts as a bump, the slack on a held contact's
        /// distance, and the least length of the trigger box. LetGoAngle and MaxTilt are degrees,
        /// and LaySeconds is the time a full lowering or raising takes.
        /// </summary>
        internal const float Radius = .02f, TipGap = .01f, FenderSpeed = .05f, LetGoAngle = 30f, LaySeconds = 1f, MaxTilt = 80f;
        /// <summary>
        /// Jump is the hand travel in one step beyond which the body is placed rather than swept;
        /// GameDockPush is the dock multiplier used until a dock reports its own.
        /// </summary>
        internal const float Jump = 2f, GameDockPush = -.55f;

        /// <summary>
        /// With the default, which is negative, forces built on it point back along the pole, away
        /// from the contact.
        /// </summary>
        internal static float DockPush { get; private set; } = GameDockPush;
        /// <summary>
        /// Called from the dock postfix whenever a dock's fixed update runs, so the latest dock
        /// seen sets the multiplier.
        /// </summary>
        internal static void DockSeen(DockPushCol col)
        {
            if (col) DockPush = dockPushMult(col);
        }
        private static readonly AccessTools.FieldRef<DockPushCol, float> dockPushMult =
            AccessTools.FieldRefAccess<DockPushCol, float>("pushForceMult");

        /// <summary>
        /// The pole now braced, or null; ContactCol and ContactBoat are the surface under the tip
        /// and the boat body it belongs to, if any.
        /// </summary>
        internal static ShipItem Braced;
        internal static Collider ContactCol;
        internal static Rigidbody ContactBoat;
        /// <summary>
        /// The hit point in the contact collider's own space, so ContactPoint follows the collider
        /// as it moves.
        /// </summary>
        private static Vector3 contactLocal;
        /// <summary>
        /// Zero when carried and one when fully lowered; while Raising is set, the ramp runs back
        /// toward zero.
        /// </summary>
        internal static float Lay { get; private set; }
        internal static bool Raising { get; private set; }

        /// <summary>
        /// Results of the latest push, kept for other readers; TestPush, TestEye and TestKey stand
        /// in for the push key, the eye and the brace key when set.
        /// </summary>
        internal static Vector3 LastForce, LastAxis, LastButt;
        internal static float LastSpeed, LastClosing;
        internal static Rigidbody LastForceOn;
        internal static bool LastFender, TestPush;
        internal static Func<Transform> TestEye;
        internal static Func<bool> TestKey;
        /// <summary>
        /// Set when a drop was refused and the pole handed back, so that Release hands it back once
        /// more.
        /// </summary>
        internal static bool HandedBack;
        /// <summary>
        /// True while the body is posed in world space rather than in the boat's walk copy;
        /// ToWalkCopy reads it on release.
        /// </summary>
        private static bool worldBody;
        internal static Vector3 ContactPoint =>
            ContactCol ? ContactCol.transform.TransformPoint(contactLocal) : default;

        internal static readonly AccessTools.FieldRef<ItemRigidbody, BoxCollider> boxCol =
            AccessTools.FieldRefAccess<ItemRigidbody, BoxCollider>("boxCol");
        internal static readonly AccessTools.FieldRef<ItemRigidbody, bool> onBoat =
            AccessTools.FieldRefAccess<ItemRigidbody, bool>("onBoat");
        private static readonly AccessTools.FieldRef<ItemRigidbody, SimpleFloatingObject> floater =
            AccessTools.FieldRefAccess<ItemRigidbody, SimpleFloatingObject>("floater");
        /// <summary>
        /// A missing copy yields null instead of reading through it.
        /// </summary>
        internal static Behaviour Floater(ItemRigidbody copy)
            => copy ? floater(copy) : null;
        internal static readonly AccessTools.FieldRef<GoPointerButton, bool> isClicked =
            AccessTools.FieldRefAccess<GoPointerButton, bool>("isClicked");
        private static readonly AccessTools.FieldRef<GoPointer, float> throwPower =
            AccessTools.FieldRefAccess<GoPointer, float>("currentThrowPower");

        /// <summary>
        /// Runs every frame from the pointer postfix, and releases a stale brace before it checks
        /// the held item.
        /// </summary>
        internal static void Keys(GoPointer pointer, ShipItem held)
        {
            // Braced is object catches a reference that Unity may report as destroyed, and !Braced
            // then detects that destroyed case.
            if (Braced is object && (!Braced || !Braced.held)) Release();
            if (!pointer || !WoodPoles.IsPole(held) || !held.sold || held.nailed
                || !GameState.playing || GameState.inCursorMenu) return;
            // The first press braces a new pole; later presses on the same pole flip between
            // lowering and raising.
            if (KeyDown())
            {
                if (Braced == held) Raising = !Raising;
                else Brace(held);
            }
        }

        /// <summary>
        /// Falls back to H when no setting exists, and every modifier of the shortcut must be held
        /// on the frame the main key goes down.
        /// </summary>
        internal static bool KeyDown()
        {
            if (TestKey != null) return TestKey();
            var k = Settings.BraceKey?.Value ?? new KeyboardShortcut(KeyCode.H);
            return k.MainKey != KeyCode.None && Input.GetKeyDown(k.MainKey)
                && System.Linq.Enumerable.All(k.Modifiers, Input.GetKey);
        }

        /// <summary>
        /// Jumps straight to fully lowered and skips the ramp.
        /// </summary>
        internal static void Laid()
        {
            if (!Braced) return;
            Lay = 1f;
            Raising = false;
        }

        /// <summary>
        /// Snaps the body to the carried pose, so the lowering ramp in Pose starts from where the
        /// pole already hangs. Clearing hasLast makes the first Move sweep instead of comparing
        /// against an old hand position.
        /// </summary>
        internal static void Brace(ShipItem pole)
        {
            if (Braced is object) Release();
            var copy = pole ? pole.itemRigidbodyC : null;
            var body = copy ? copy.GetBody() : null;
            if (!body || !pole.held || !pole.sold || pole.nailed) return;
            Braced = pole;
            // Off while braced. Release turns it back on, and the wall aim and drop patches act
            // only while it is on.
            pole.wallAttachment = false;
            hasLast = false;
            Lay = 0f;
            Raising = false;
            HandedBack = false;
            // Uses the same Aboard test that ToBody uses to pick walk copy or world space.
            worldBody = !Aboard(pole, copy);
            (Vector3 p, Quaternion r) = Staff(pole);
            (Vector3 bp, Quaternion br) = ToBody(pole, copy, p, r);
            copy.transform.SetPositionAndRotation(bp, br);
            body.position = bp;
            body.rotation = br;
            PoleCarry.Hook();
        }

        internal static void Raise()
        {
            if (Braced) Raising = true;
        }

        /// <summary>
        /// Clears all brace state first, so it also runs for a null or destroyed pole. Only a
        /// living pole is carried back to the walk copy, re-enabled for walls and given its length
        /// again.
        /// </summary>
        internal static void Release()
        {
            var was = Braced;
            Braced = null;
            ContactCol = null;
            ContactBoat = null;
            LastForce = Vector3.zero;
            LastForceOn = null;
            planted = false;
            Lay = 0f;
            Raising = false;
            Unlight();
            if (!was) return;
            ToWalkCopy(was);
            was.wallAttachment = true;
            // A drop was refused earlier, so the pole is handed back once more and the flag is
            // cleared.
            if (HandedBack)
            {
                HandedBack = false;
                DeftHands.Hold(was);
            }
            WoodPoles.SetLength(was, WoodPoles.Length(was));
        }

        /// <summary>
        /// DeltaAngle folds the offset into -180..180 before the test, so 300 reads as -60 and is
        /// left alone, while 100 is written back as 80.
        /// </summary>
        internal static void HoldTilt()
        {
            var brace = Braced;
            if (!brace) return;
            float tilt = Mathf.DeltaAngle(0f, brace.heldRotationOffset);
            if (Mathf.Abs(tilt) > MaxTilt)
                brace.heldRotationOffset = Mathf.Clamp(tilt, -MaxTilt, MaxTilt);
        }

        // Carries a body left in world space back into the walk copy of the boat it stands on.
        private static void ToWalkCopy(ShipItem pole)
        {
            // Acts only on a body that the last Step left in world space on a boat. The pose is
            // expressed in the real boat's frame, then rebuilt through the walk copy's transform.
            var copy = pole.itemRigidbodyC;
            if (!worldBody || !copy || !onBoat(copy)
                || !pole.currentWalkCol || !pole.currentActualBoat) return;
            var from = pole.currentActualBoat;
            var aboard = pole.currentWalkCol;
            var tr = copy.transform;
            Vector3 pos = aboard.TransformPoint(from.InverseTransformPoint(tr.position));
            Quaternion rot = aboard.rotation * (Quaternion.Inverse(from.rotation) * tr.rotation);
            tr.SetPositionAndRotation(pos, rot);
            var body = copy.GetBody();
            if (body)
            {
                body.position = pos;
                body.rotation = rot;
            }
        }

        /// <summary>
        /// The same fold and clamp as HoldTilt, without writing it back.
        /// </summary>
        internal static float Tilt(ShipItem pole)
            => Mathf.Clamp(Mathf.DeltaAngle(0f, pole.heldRotationOffset), -MaxTilt, MaxTilt);

        /// <summary>
        /// The normal carried pose, worked out from the pole's length and lean in the holder's
        /// space.
        /// </summary>
        internal static (Vector3 pos, Quaternion rot) Staff(ShipItem pole)
        {
            WoodPoles.HeldLocal(WoodPoles.Length(pole), WoodPoles.Lean(pole), out Vector3 lp, out Quaternion lr);
            return (pole.transform.TransformPoint(lp), pole.transform.rotation * lr);
        }

        /// <summary>
        /// Replaces the item body's step while braced. True means the pose was set here and the
        /// game's step is skipped; false lets the game's step run. A lost pole is released. A
        /// paused, sleeping or recovering game keeps the brace but marks the body as out of world
        /// space.
        /// </summary>
        internal static bool Step(ItemRigidbody copy)
        {
            var pole = Braced;
            var body = copy ? copy.GetBody() : null;
            if (!pole || !pole.held || pole.nailed || !body) { Release(); return false; }
            if (!GameState.playing || GameState.sleeping || GameState.recovering)
            {
                worldBody = false;
                return false;
            }
            var float1 = floater(copy);
            // Switched off each step, since the floater would otherwise act on a body that the
            // brace drives.
            if (float1 && float1.enabled) float1.enabled = false;
            // With a 0.02 second step and LaySeconds of 1, Lay moves 0.02 per step, so lowering
            // takes 50 steps; when raising reaches zero, the pole is released.
            Lay = Mathf.Clamp01(Lay + (Raising ? -1 : 1) * Time.fixedDeltaTime / LaySeconds);
            if (Raising && Lay <= 0f) { Release(); return false; }
            Transform eye = TestEye?.Invoke() ?? pole.held.transform;
            BoxCollider box = boxCol(copy);
            float reach = PoleCarry.Reach(pole);
            body.mass = PoleCarry.Mass(pole);
            // Only a fully lowered pole looks for contact; during the ramp any contact is dropped.
            bool braced = Lay >= 1f && !Raising;
            if (braced)
            {
                Aim(pole, eye, out Vector3 grip0, out Vector3 axis0, out _);
                // Casts only the length ahead of the grip, because Behind of the pole lies behind
                // it.
                Touch(grip0, axis0, reach - Behind);
            }
            else
            {
                if (ContactCol is object) ContactCol = null;
                if (ContactBoat is object) ContactBoat = null;
                planted = false;
            }
            var (p, r, grip, axis) = Pose(pole, eye, Lay, braced);
            LastButt = p;
            // Recomputed each step, because the player can step on or off a boat while braced.
            worldBody = !Aboard(pole, copy);
            // The box becomes a trigger that runs from butt to tip, so it senses what it meets
            // without shoving it.
            if (box)
            {
                box.enabled = true;
                box.isTrigger = true;
                float d = WoodPoles.Diameter(pole);
                box.size = new Vector3(d, d, Mathf.Max(FenderSpeed, reach));
                box.center = new Vector3(0f, 0f, -reach / 2f);
            }
            (Vector3 at, Quaternion turn) = ToBody(pole, copy, p, r);
            // Kinematic, so only Move positions it during the brace.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.isKinematic = true;
            // The hand goes through ToBody like the body does, so Move compares both in one frame.
            Move(body, at, turn, ToBody(pole, copy, grip, r).pos);
            // Runs after placement, with the grip and the axis that Pose may have bent toward the
            // contact.
            if (braced) Push(eye, grip, axis);
            else
            {
                LastForce = Vector3.zero;
                if (LastForceOn is object) LastForceOn = null;
                LastFender = false;
            }
            return true;
        }

        private static void Aim(ShipItem pole, Transform eye,
            out Vector3 grip, out Vector3 axis, out Vector3 up)
        {
            // The eye's rotation, tilted by the clamped hold tilt, gives the pole axis and its up.
            var turn = eye.rotation * Quaternion.Euler(Tilt(pole), 0f, 0f);
            axis = turn * Vector3.forward;
            up = turn * Vector3.up;
            // The grip sits right of, below and ahead of the eye.
            grip = eye.position + eye.right * GripRight - eye.up * GripDown + eye.forward * GripAhead;
        }

        /// <summary>
        /// Returns the butt pose. When aimed, the butt sits Behind back from the grip along the
        /// axis. With a contact, the axis is re-aimed from the grip to the contact and the butt
        /// placed so the tip stops TipGap short of it.
        /// </summary>
        private static (Vector3 pos, Quaternion rot, Vector3 grip, Vector3 axis) Pose(
            ShipItem pole, Transform eye, float lay, bool braced)
        {
            Aim(pole, eye, out Vector3 grip, out Vector3 axis, out Vector3 up);
            Vector3 pos = grip - axis * Behind;
            if (braced && ContactCol)
            {
                Vector3 contact = ContactPoint;
                axis = (contact - grip).normalized;
                pos = contact - axis * (PoleCarry.Reach(pole) + TipGap);
            }
            // Body forward points back along the pole, so local minus z runs from butt to tip,
            // matching the box centre set in Step.
            Quaternion rot = Quaternion.LookRotation(-axis, up);
            // While ramping, the pose blends from carried to aimed by the eased lay. The carried
            // rotation is swung through a slerped pole direction, then slerped toward a look along
            // it. At t 0 this gives the carried pose exactly; at t 1 it gives the aimed pose,
            // because mine equals the axis.
            if (!braced)
            {
                (Vector3 carriedPos, Quaternion carriedRot) = Staff(pole);
                float t = (float)Rules.Eased(lay);
                Vector3 shipped = carriedRot * Vector3.back, mine = rot * Vector3.back;
                Vector3 between = Vector3.Slerp(shipped, mine, t);
                Quaternion turned = Quaternion.FromToRotation(shipped, between) * carriedRot;
                pos = Vector3.Lerp(carriedPos, pos, t);
                rot = Quaternion.Slerp(turned, Quaternion.LookRotation(-between, rot * Vector3.up), t);
            }
            return (pos, rot, grip, axis);
        }

        /// <summary>
        /// Counts as aboard only when the item is flagged on a boat and that boat is the player's
        /// current one.
        /// </summary>
        private static bool Aboard(ShipItem pole, ItemRigidbody copy)
            => pole.currentWalkCol && pole.currentActualBoat
                && onBoat(copy) && GameState.currentBoat == pole.currentActualBoat;

        // A world pose, moved into the walk copy of the boat when the item is aboard.
        private static (Vector3 pos, Quaternion rot) ToBody(
            ShipItem pole, ItemRigidbody copy, Vector3 p, Quaternion r)
        {
            // The same change of frame as ToWalkCopy: into the real boat's local space, then out
            // through the walk copy.
            if (Aboard(pole, copy))
                return (pole.currentWalkCol.TransformPoint(
                            pole.currentActualBoat.InverseTransformPoint(p)),
                    pole.currentWalkCol.rotation * (Quaternion.Inverse(pole.currentActualBoat.rotation) * r));
            return (p, r);
        }

        /// <summary>
        /// Body target and hand from the previous Move, both in body space. Placed counts
        /// teleports, and DrawnAt and DrawnPlanted record the drawn tip contact.
        /// </summary>
        private static Vector3 lastBody, lastHand;
        private static bool hasLast;
        internal static int Placed;
        internal static Vector3 DrawnAt;
        internal static bool DrawnPlanted;
        /// <summary>
        /// Set by Push when it acted this step; Touch keeps a contact only while this stays true.
        /// </summary>
        private static bool planted;

        /// <summary>
        /// Example: the hand moved 3 since the last step while the body stayed at its last target.
        /// Both tests read 3, above a Jump of 2, so the body is set directly instead of being swept
        /// there by MovePosition.
        /// </summary>
        private static void Move(Rigidbody body, Vector3 at, Quaternion turn, Vector3 hand)
        {
            // A hand jump of more than Jump that the body did not share is placed, not swept.
            if (hasLast
                && (hand - lastHand).magnitude > Jump
                && (body.position - lastBody - (hand - lastHand)).magnitude > Jump)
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
            // Stores the target rather than the body's reported position as the next base.
            lastBody = at;
            lastHand = hand;
            hasLast = true;
        }

        /// <summary>
        /// An unplanted contact is dropped each step and sought again. A planted one is kept while
        /// it stays live, within reach plus FenderSpeed, and within LetGoAngle of the aim.
        /// </summary>
        private static void Touch(Vector3 grip, Vector3 axis, float reach)
        {
            if (ContactCol && !planted)
            {
                ContactCol = null;
                ContactBoat = null;
            }
            if (ContactCol)
            {
                Vector3 span = ContactPoint - grip;
                if (ContactCol.enabled && ContactCol.gameObject.activeInHierarchy
                    && span.magnitude <= reach + FenderSpeed
                    && Vector3.Angle(span, axis) <= LetGoAngle) return;
                ContactCol = null;
                ContactBoat = null;
            }
            if (reach <= 0f) return;
            RaycastHit hit = default;
            float first = float.MaxValue;
            // Casts on every layer and ignores triggers, so the pole's own box is skipped too.
            // Hits at distance zero begin inside the sphere and are passed over; the nearest
            // remaining hit wins.
            foreach (var h in Physics.SphereCastAll(grip, Radius, axis, reach, ~0,
                         QueryTriggerInteraction.Ignore))
            {
                if (h.distance > 0f && h.distance < first && !Skip(h.collider))
                {
                    first = h.distance;
                    hit = h;
                }
            }
            if (!hit.collider) return;
            ContactCol = hit.collider;
            contactLocal = hit.collider.transform.InverseTransformPoint(hit.point);
            ContactBoat = Boat(hit.collider);
        }

        /// <summary>
        /// Skips layer 12, anything under an item or item body, the player's character, and
        /// everything under the current boat's parent, so the pole cannot brace on the boat the
        /// player is in.
        /// </summary>
        private static bool Skip(Collider c)
        {
            if (c.gameObject.layer == 12) return true;
            if (c.GetComponentInParent<ShipItem>()) return true;
            if (c.GetComponentInParent<ItemRigidbody>()) return true;
            if (Refs.charController && c.transform.IsChildOf(Refs.charController.transform)) return true;
            var carrier = GameState.currentBoat ? GameState.currentBoat.parent : null;
            return carrier && c.transform.IsChildOf(carrier);
        }

        /// <summary>
        /// A collider counts as a boat when its attached body carries a purchasable boat or has a
        /// boat push part below it.
        /// </summary>
        internal static Rigidbody Boat(Collider c)
        {
            var body = c ? c.attachedRigidbody : null;
            return body && (body.GetComponent<PurchasableBoat>() || BoatPart(body)) ? body : null;
        }

        private static readonly Dictionary<Rigidbody, GPButtonBoatPushCol> parts
            = new Dictionary<Rigidbody, GPButtonBoatPushCol>();
        /// <summary>
        /// Caches the push part per body, inactive children included. A destroyed cached part is
        /// looked up again, but a body with none caches null and is never searched again.
        /// </summary>
        internal static GPButtonBoatPushCol BoatPart(Rigidbody boat)
        {
            if (!boat) return null;
            if (!parts.TryGetValue(boat, out var part) || (part is object && !part))
                parts[boat] = part = boat.GetComponentInChildren<GPButtonBoatPushCol>(true);
            return part;
        }

        /// <summary>
        /// Clears the step's results first, so a step with no push reports nothing and leaves the
        /// contact unplanted.
        /// </summary>
        private static void Push(Transform eye, Vector3 grip, Vector3 axis)
        {
            LastForce = Vector3.zero;
            LastForceOn = null;
            LastFender = false;
            planted = false;
            if (!ContactCol) return;
            Vector3 at = ContactPoint;
            var body = GameState.currentBoat
                ? GameState.currentBoat.parent.GetComponent<Rigidbody>() : null;
            // Closing speed along the pole: hand velocity minus contact velocity.
            float closing = Vector3.Dot(
                (body ? body.GetPointVelocity(grip) : Vector3.zero)
                    - (ContactBoat ? ContactBoat.GetPointVelocity(at) : Vector3.zero), axis);
            // Positive means the hand is gaining on the contact. Example: the own boat moves 1
            // along the axis at the grip and the contact is still, so closing is 1, above
            // FenderSpeed, and the bump counts as a fender.
            LastClosing = closing;
            bool deliberate = TestPush
                || (!GameState.inCursorMenu && GameInput.GetKey(InputName.PushBoat));
            // A deliberate push takes precedence, so LastFender marks only unasked pushes.
            bool fender = closing > FenderSpeed;
            if (!deliberate && !fender) return;
            LastFender = fender && !deliberate;
            planted = true;
            if (body)
            {
                // Touching one's own boat applies no force, yet the contact stays planted.
                if (ContactBoat == (object)body) return;
                LastAxis = axis;
                LastSpeed = body.velocity.magnitude;
                Vector3 force;
                // Example: with the default DockPush and a 1000 mass boat moving at 0.5, the speed
                // floor of 1 gives 1.25 × -0.55 × 1000 = -687.5 along the axis, back from the
                // contact; faster boats get proportionally less.
                if (deliberate)
                    force = 1.25f * DockPush * body.mass * axis
                        / Mathf.Max(1f, body.velocity.magnitude);
                else
                {
                    // On the pair's reduced mass.
                    float m = ContactBoat ? body.mass * ContactBoat.mass
                        / (body.mass + ContactBoat.mass) : body.mass;
                    // Example: masses 1000 and 3000 give a reduced mass of 750. At closing 2 the
                    // force is 2.385 × -0.55 × 750 / 2, about -491.9 along the axis; the contact
                    // boat takes the opposite force at the contact.
                    force = 2.385f * DockPush * m * axis / Mathf.Max(1f, closing);
                }
                body.AddForceAtPosition(force, eye.position);
                LastForce = force;
                LastForceOn = body;
                if (ContactBoat) ContactBoat.AddForceAtPosition(-force, at);
            }
            else if (ContactBoat)
            {
                // Ashore, the contact boat is shoved the way its push button would, using that
                // part's own multipliers, or 3, 1, -2 and the boat's mass when it has none.
                // Nothing happens while swimming or off the ground.
                if (PlayerSwimming.swimming
                    || (Refs.charController && !Refs.charController.isGrounded)) return;
                var push = BoatPart(ContactBoat);
                float forward = push ? Fields.Get<float>(push, "pushForceMult") : 3f;
                float up = push ? Fields.Get<float>(push, "upForceMult") : 1f;
                float low = push ? Fields.Get<float>(push, "verticalOffset") : -2f;
                float mass = push ? Fields.Get<float>(push, "baseMass") : ContactBoat.mass;
                LastAxis = axis;
                LastSpeed = ContactBoat.velocity.magnitude;
                Vector3 vector = 1.25f * (forward * mass * axis + up * mass * Vector3.up)
                    / Mathf.Max(1f, ContactBoat.velocity.magnitude);
                // Applied at the contact's horizontal spot but at eye height plus the vertical
                // offset.
                ContactBoat.AddForceAtPosition(vector,
                    new Vector3(at.x, eye.position.y + low, at.z));
                LastForce = vector;
                LastForceOn = ContactBoat;
            }
        }

        private static readonly
            AccessTools.FieldRef<GoPointerButton, bool> outlined
            = AccessTools.FieldRefAccess<GoPointerButton, bool>("overrideEnableOutline");
        internal static GoPointerButton Lit { get; private set; }

        /// <summary>
        /// Runs every frame from the pointer postfix and outlines the push target at the contact: a
        /// boat's push part, or a dock push collider above the hit. Moving to a new target clears
        /// the old outline, and a planted pole flashes its target instead of holding the outline
        /// on.
        /// </summary>
        internal static void Highlight()
        {
            GoPointerButton at = null;
            if (Braced && ContactCol)
                at = ContactBoat
                    ? (GoPointerButton)BoatPart(ContactBoat)
                    : ContactCol.GetComponentInParent<DockPushCol>();
            if (Lit && Lit != at) outlined(Lit) = false;
            Lit = at;
            if (!at) return;
            if (planted)
            {
                outlined(at) = false;
                at.FlashOutline(.1f);
            }
            else outlined(at) = true;
        }

        private static void Unlight()
        {
            if (Lit) outlined(Lit) = false;
            Lit = null;
        }

        /// <summary>
        /// Poses the visible look child with the same Pose that Step uses, without touching the
        /// body; with no hand or no look child, nothing is drawn.
        /// </summary>
        internal static void Draw()
        {
            var pole = Braced;
            if (!pole || !pole.held) return;
            Transform look = pole.transform.Find("wood pole held look");
            if (!look) return;
            Transform eye = TestEye?.Invoke() ?? pole.held.transform;
            // Between fixed steps the lay runs on by the time since the last one.
            bool braced = Lay >= 1f && !Raising;
            // Example: 0.012 seconds into a 0.02 step while lowering from Lay 0.5 gives 0.512;
            // when not playing, fx is 0.
            float fx = GameState.playing ? Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime) : 0f;
            float lay = braced ? 1f : Mathf.Clamp01(Lay + (Raising ? -1 : 1) * fx / LaySeconds);
            (Vector3 drawn, Quaternion rot, _, _) = Pose(pole, eye, lay, braced);
            look.SetPositionAndRotation(drawn, rot);
            // A drawn contact point is reported only for a planted pole with a live contact.
            DrawnPlanted = planted && ContactCol;
            if (DrawnPlanted) DrawnAt = ContactPoint;
        }

        // While braced, throw power only builds with the throw key held.
        internal static bool InPointer;
        /// <summary>
        /// Called before the pointer's update. InPointer stays true until that update's postfix or
        /// finalizer, so AllowsDrop refuses only drops made inside it.
        /// </summary>
        internal static void BeforePointer(GoPointer pointer)
        {
            InPointer = true;
            if (Braced && Braced.held == pointer
                && !GameInput.GetKey(InputName.ThrowObject))
                throwPower(pointer) = 0f;
        }

        /// <summary>
        /// Allows a drop outside the pointer update, for any other pointer, with no brace, or on
        /// the frame the throw key comes up.
        /// </summary>
        internal static bool AllowsDrop(GoPointer pointer)
            => !InPointer || !Braced || Braced.held != pointer
                || GameInput.GetKeyUp(InputName.ThrowObject);
    }

    /// <summary>
    /// Prefix on the item body's step; the original runs unless this body is the braced pole's and
    /// Step handled it.
    /// </summary>
    internal static class PoleBraceStepPatch
    {
        internal static bool Prefix(ItemRigidbody __instance)
            => !PoleBrace.Braced || PoleBrace.Braced.itemRigidbodyC != __instance
                || !PoleBrace.Step(__instance);
    }

    /// <summary>
    /// After the game updates an item's mass, the floater's water drag is zeroed for poles and
    /// bundles.
    /// </summary>
    [HarmonyPatch(typeof(ItemRigidbody), "UpdateMass")]
    internal static class RodFloatPatch
    {
        private static readonly AccessTools.FieldRef<ItemRigidbody, SimpleFloatingObject> floater =
            AccessTools.FieldRefAccess<ItemRigidbody, SimpleFloatingObject>("floater");
        private static readonly AccessTools.FieldRef<SimpleFloatingObject, float> dragUp =
            AccessTools.FieldRefAccess<SimpleFloatingObject, float>("_dragInWaterUp");
        private static readonly AccessTools.FieldRef<SimpleFloatingObject, float> dragRight =
            AccessTools.FieldRefAccess<SimpleFloatingObject, float>("_dragInWaterRight");
        private static readonly AccessTools.FieldRef<SimpleFloatingObject, float> dragForward =
            AccessTools.FieldRefAccess<SimpleFloatingObject, float>("_dragInWaterForward");

        private static void Postfix(ItemRigidbody __instance)
        {
            var pole = __instance.GetShipItem();
            if (!WoodPoles.IsPole(pole) && !WoodPoles.IsBundle(pole)) return;
            var float1 = floater(__instance);
            if (!float1) return;
            dragUp(float1) = 0f;
            dragRight(float1) = 0f;
            dragForward(float1) = 0f;
        }
    }

    internal static class PoleBracePointerPatch
    {
        internal static void Prefix(GoPointer __instance) => PoleBrace.BeforePointer(__instance);
        internal static void Postfix() => PoleBrace.InPointer = false;
        /// <summary>
        /// Clears InPointer even when the pointer update throws, then passes the exception on
        /// unchanged.
        /// </summary>
        internal static Exception Finalizer(Exception __exception)
        {
            PoleBrace.InPointer = false;
            return __exception;
        }
    }

    // A braced pole is dropped only when the throw key is released.
    internal static class PoleBraceDropPatch
    {
        /// <summary>
        /// __state records a refused drop, and the original runs only when the drop is allowed.
        /// </summary>
        internal static bool Prefix(GoPointer __instance, out bool __state)
        {
            __state = !PoleBrace.AllowsDrop(__instance);
            return !__state;
        }

        /// <summary>
        /// After a refused drop, the pole is handed back at once and HandedBack is set, so that
        /// Release repeats the hand back later.
        /// </summary>
        internal static void Postfix(bool __state)
        {
            if (__state && PoleBrace.Braced)
            {
                DeftHands.Hold(PoleBrace.Braced);
                PoleBrace.HandedBack = true;
            }
        }
    }

    [HarmonyPatch(typeof(GPButtonBoatPushCol), "ExtraFixedUpdate")]
    internal static class PoleBraceBoatPushPatch
    {
        /// <summary>
        /// Skips the button's own fixed update while a pole is braced and the button is clicked.
        /// </summary>
        private static bool Prefix(GPButtonBoatPushCol __instance)
            => !PoleBrace.Braced || !PoleBrace.isClicked(__instance);
    }

    [HarmonyPatch(typeof(DockPushCol), "ExtraFixedUpdate")]
    internal static class PoleBraceDockPushPatch
    {
        private static bool Prefix(DockPushCol __instance)
            => !PoleBrace.Braced || !PoleBrace.isClicked(__instance);
        /// <summary>
        /// A Harmony postfix still runs when the prefix skips the original, so the dock's
        /// multiplier is recorded either way.
        /// </summary>
        private static void Postfix(DockPushCol __instance) => PoleBrace.DockSeen(__instance);
    }

    internal static class PoleKeysPatch
    {
        /// <summary>
        /// Runs after the pointer's update, only once poles are registered, and in a fixed order:
        /// pole keys, tables, held item, brace tilt clamp, outline, then text.
        /// </summary>
        internal static void Postfix(GoPointer __instance)
        {
            if (!WoodPoles.Registered) return;
            WoodPoles.Keys(__instance);
            WoodPlanks.Tables(__instance);
            WoodPoles.SeeHeld(__instance);
            PoleBrace.HoldTilt();
            PoleBrace.Highlight();
            PoleText.Update(__instance);
        }
    }

    [HarmonyPatch(typeof(ShipItem), nameof(ShipItem.OnDrop))]
    internal static class PoleDropPatch
    {
        /// <summary>
        /// Only items that are still wall attached go through pole drop handling.
        /// </summary>
        private static void Postfix(ShipItem __instance)
        {
            if (WoodPoles.Registered && __instance.wallAttachment)
            {
                WoodPoles.OnPoleDrop(__instance);
                WoodPoles.Attached(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(ShipItem), "Update")]
    [HarmonyAfter("com.melterio.defthands")]
    internal static class PoleOnPolePatch
    {
        /// <summary>
        /// Each frame, a held, sold, wall-attached item aims along the holder's forward ray and
        /// leans on a wall. Brace clears that flag, so this stops while braced, and HarmonyAfter
        /// orders this postfix after the named owner's patches.
        /// </summary>
        private static void Postfix(ShipItem __instance)
        {
            if (__instance.held && __instance.wallAttachment && WoodPoles.Registered && __instance.sold)
            {
                WoodPoles.AimAtPole(__instance, new Ray(__instance.held.transform.position,
                    __instance.held.transform.forward));
                WoodPoles.LeanOnWall(__instance);
            }
        }
    }
}
