using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Crest;
using HarmonyLib;
using UnityEngine;

namespace CalneNia;

/// <summary>
/// Brace a carried pole against whatever is in reach and push the boat off it, the way the
/// game's own push buttons do.
/// </summary>
internal static class PoleBrace
{
    // Where the hand holds the pole, relative to the eye.
    internal const float GripRight = 0.3f;
    internal const float GripDown = 0.45f;
    internal const float GripAhead = 0.35f;
    /// <summary>How far the butt reaches behind the grip.</summary>
    internal const float Behind = 0.4f;

    internal const float Radius = 0.02f;
    /// <summary>Held off the contact a hair.</summary>
    internal const float TipGap = 0.01f;
    /// <summary>How fast the brace has to be closing on the contact to push without the key.</summary>
    internal const float FenderSpeed = 0.05f;
    /// <summary>How far the aim has to turn away from a contact for it to give up.</summary>
    internal const float LetGoAngle = 30f;
    /// <summary>How long lowering or raising the pole takes.</summary>
    internal const float LaySeconds = 1f;

    /// <summary>The tilt clamp, in degrees each way.</summary>
    internal const float MaxTilt = 80f;
    internal const float Jump = 2f;
    /// <summary>The dock push multiplier used until a dock's own has been read.</summary>
    internal const float GameDockPush = -0.55f;

    /// <summary>
    /// Read by name, so a renamed game field fails here when the class first loads.
    /// </summary>
    private static readonly AccessTools.FieldRef<DockPushCol, float> dockPushMult =
        AccessTools.FieldRefAccess<DockPushCol, float>("pushForceMult");

    /// <summary>The push multiplier of the last dock push seen.</summary>
    internal static float DockPush { get; private set; } = GameDockPush;

    /// <summary>Reads the multiplier a dock push used. <i>Patch: postfix of
    /// <see cref="DockPushCol.ExtraFixedUpdate"/>.</i></summary>
    internal static void DockSeen(DockPushCol col)
    {
        if (col) DockPush = dockPushMult(col);
    }

    /// <summary>
    /// Compared as an object as well as by Unity's null test, so a destroyed pole is still seen and
    /// released.
    /// </summary>
    internal static ShipItem Braced;

    /// <summary>What the pole is braced against: first contact along it. Null without one.</summary>
    internal static Collider ContactCol;
    internal static Rigidbody ContactBoat;
    private static Vector3 contactLocal;

    /// <summary>The force over the last step, for the ruler.</summary>
    internal static Vector3 LastForce, LastAxis, LastButt;
    internal static float LastSpeed, LastClosing;
    internal static Rigidbody LastForceOn;
    internal static bool LastFender;
    /// <summary>Drives the push without the key, for testing.</summary>
    internal static bool TestPush;
    /// <summary>The eye the pose and the push are read from. Unset, the pointer's own transform.</summary>
    internal static System.Func<Transform> TestEye;
    /// <summary>
    /// Set when a skipped drop handed the pole back; Release then holds it again once the brace
    /// ends.
    /// </summary>
    internal static bool HandedBack;

    /// <summary>Whether the copy's body was moved in world coordinates rather than on the boat.</summary>
    private static bool worldBody;
    private static Vector3 lastBody, lastHand;
    private static bool hasLast;
    /// <summary>
    /// Counts the steps the body was placed outright instead of moved, for the ruler.
    /// </summary>
    internal static int Placed;

    /// <summary>Where and whether the pole stood against the contact when it was last drawn.</summary>
    internal static Vector3 DrawnAt;
    internal static bool DrawnPlanted;
    private static bool planted;
    internal static bool InPointer;

    /// <summary>The copy's floater, which the brace turns off.</summary>
    internal static Behaviour Floater(ItemRigidbody copy) =>
        copy ? floater(copy) : null;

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
    /// Cached per boat; an entry whose button was destroyed is looked up again.
    /// </summary>
    private static readonly Dictionary<Rigidbody, GPButtonBoatPushCol> parts = new();

    /// <summary>How far the pole is lowered into the brace, and whether it is being raised.</summary>
    internal static float Lay { get; private set; }
    internal static bool Raising { get; private set; }

    /// <summary>Where that contact is right now, wherever it has moved to.</summary>
    internal static Vector3 ContactPoint =>
        ContactCol ? ContactCol.transform.TransformPoint(contactLocal) : default;

    /// <summary>The push button the brace is lit on.</summary>
    internal static GoPointerButton Lit { get; private set; }

    /// <summary>Lights the push button of what the pole is against: outlined while resting,
    /// flashing while pushing.</summary>
    internal static void Highlight()
    {
        GoPointerButton col = null;
        if (Braced && ContactCol)
            col = ContactBoat ? BoatPart(ContactBoat) : ContactCol.GetComponentInParent<DockPushCol>();
        // Only the previously lit button is turned off, so a button lit by the game's own hover is
        // left alone while it stays lit here.
        if (Lit && Lit != col)
            outlined(Lit) = false;
        Lit = col;
        if (!col) return;

        // Pushing flashes instead of outlining, so the steady outline is cleared first.
        if (planted) { outlined(col) = false; col.FlashOutline(0.1f); }
        else outlined(col) = true;
    }

    private static readonly AccessTools.FieldRef<GoPointerButton, bool> outlined =
        AccessTools.FieldRefAccess<GoPointerButton, bool>("overrideEnableOutline");

    private static void Unlight()
    {
        if (Lit) outlined(Lit) = false;
        Lit = null;
    }

    internal static void Keys(GoPointer pointer, ShipItem held)
    {
        // A destroyed pole or one no longer held ends the brace before any key is read.
        if ((object)Braced != null && (!Braced || !Braced.held)) Release();
        if (!pointer || !WoodPoles.IsPole(held) || !held.sold || held.nailed
            || !GameState.playing || GameState.inCursorMenu) return;
        var shortcut = Settings.BraceKey?.Value ?? new KeyboardShortcut(KeyCode.H);
        // The main key must go down this frame while every modifier is held; a shortcut with no
        // main key never braces.
        if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey)) return;
        if (!shortcut.Modifiers.All(Input.GetKey)) return;

        // Pressing again on the braced pole toggles raising instead of bracing anew.
        if (Braced == held) { Raising = !Raising; return; }
        Brace(held);
    }

    internal static void Brace(ShipItem pole)
    {
        // Only one pole is braced at a time; the old one is released first.
        if ((object)Braced != null) Release();
        var copy = pole ? pole.itemRigidbodyC : null;
        var body = copy ? copy.GetBody() : null;
        if (!body || !pole.held || !pole.sold || pole.nailed) return;

        Braced = pole;
        pole.wallAttachment = false;
        hasLast = false;
        Lay = 0f;
        Raising = false;
        HandedBack = false;
        // Recorded at bracing so Release knows whether to move the copy back onto the walk
        // collider.
        worldBody = !Aboard(pole, copy);

        var staff = Staff(pole);
        var wrist = ToBody(pole, copy, staff.pos, staff.rot);
        // Transform and body are both set so the copy starts at the wrist without a one-step
        // slide.
        copy.transform.SetPositionAndRotation(wrist.pos, wrist.rot);
        body.position = wrist.pos;
        body.rotation = wrist.rot;

        PoleCarry.Hook();
    }

    /// <summary>Starts raising the pole out of the brace.</summary>
    internal static void Raise()
    {
        if (Braced) Raising = true;
    }

    /// <summary>Ends the brace and hands the pole back to the ordinary carry.</summary>
    internal static void Release()
    {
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
        // Holding again after the copy is back on the walk collider keeps the pole in hand instead
        // of dropped.
        if (HandedBack) { HandedBack = false; DeftHands.Hold(pole); }
        // Setting the length again restores the pole's normal look after the brace posed it.
        WoodPoles.SetLength(pole, WoodPoles.Length(pole));
    }

    /// <summary>Keeps the held tilt within <see cref="MaxTilt"/> either way.</summary>
    internal static void HoldTilt()
    {
        var pole = Braced;
        if (!pole) return;
        // DeltaAngle maps the offset into -180..180 first, so 350 reads as -10 and is left alone.
        float off = Mathf.DeltaAngle(0f, pole.heldRotationOffset);
        if (Mathf.Abs(off) > MaxTilt)
            pole.heldRotationOffset = Mathf.Clamp(off, -MaxTilt, MaxTilt);
    }

    /// <summary>Moves a copy that was moved in world coordinates back onto the walk collider
    /// of the boat it is on.</summary>
    private static void ToWalkCopy(ShipItem pole)
    {
        var copy = pole.itemRigidbodyC;
        var boat = pole.currentActualBoat;
        var col = pole.currentWalkCol;
        // Only a copy that was moved in world space and is still on a boat is moved; otherwise it
        // stays put.
        if (!worldBody || !copy || !onBoat(copy) || !col || !boat) return;
        var from = boat.InverseTransformPoint(copy.transform.position);
        var pos = col.TransformPoint(from);
        // Same relative pose, carried from the boat's frame into the walk collider's.
        var rot = col.rotation * (Quaternion.Inverse(boat.rotation) * copy.transform.rotation);
        copy.transform.SetPositionAndRotation(pos, rot);
        var body = copy.GetBody();
        if (body) { body.position = pos; body.rotation = rot; }
    }

    internal static float Tilt(ShipItem pole) =>
        Mathf.Clamp(Mathf.DeltaAngle(0f, pole.heldRotationOffset), -MaxTilt, MaxTilt);

    internal static (Vector3 pos, Quaternion rot) Staff(ShipItem pole)
    {
        WoodPoles.HeldLocal(WoodPoles.Length(pole), WoodPoles.Lean(pole),
                            out var p, out var r);
        return (pole.transform.TransformPoint(p), pole.transform.rotation * r);
    }

    // ── The carried pole is a body ─────────────────────────────────────────────

    /// <summary>Whether the copy is on the boat the player is on, so it is moved in the
    /// walk collider's frame.</summary>
    private static bool Aboard(ShipItem pole, ItemRigidbody copy) =>
        pole.currentWalkCol && pole.currentActualBoat && onBoat(copy)
        && GameState.currentBoat == pole.currentActualBoat;
    private static (Vector3 pos, Quaternion rot) ToBody(
        ShipItem pole, ItemRigidbody copy, Vector3 p, Quaternion r)
    {
        // Off the player's boat the pose is used in world coordinates unchanged.
        if (!Aboard(pole, copy)) return (p, r);
        return (pole.currentWalkCol.TransformPoint(pole.currentActualBoat.InverseTransformPoint(p)),
                pole.currentWalkCol.rotation
                    * (Quaternion.Inverse(pole.currentActualBoat.rotation) * r));
    }

    /// <summary>Moves the body each step; when the hand jumps further than the body followed,
    /// the body is placed there instead.</summary>
    private static void Move(Rigidbody body, Vector3 at, Quaternion turn, Vector3 hand)
    {
        // Both hand and body must jump more than Jump metres beyond each other, e.g. a 5 m
        // teleport with the body lagging 5 m, before it is placed instead of swept.
        if (hasLast && (hand - lastHand).magnitude > Jump
            && ((body.position - lastBody) - (hand - lastHand)).magnitude > Jump)
        { body.position = at; body.rotation = turn; Placed++; }
        else { body.MovePosition(at); body.MoveRotation(turn); }
        lastBody = at; lastHand = hand; hasLast = true;
    }

    internal static bool Step(ItemRigidbody copy)
    {
        var pole = Braced;
        var body = copy ? copy.GetBody() : null;
        if (!pole || !pole.held || pole.nailed || !body)
        {
            Release();
            return false;
        }
        if (!GameState.playing || GameState.sleeping || GameState.recovering)
        {
            // While paused, asleep or recovering the game's own step runs; Release later will not
            // move the copy back.
            worldBody = false;
            return false;
        }

        var floater = PoleBrace.floater(copy);
        // A floating copy would fight the kinematic pose, so its floater stays off while braced.
        if (floater && floater.enabled) floater.enabled = false;

        // Lowering and raising run on fixed ticks.
        Lay = Mathf.Clamp01(Lay + (Raising ? -1 : 1) * Time.fixedDeltaTime / PoleBrace.LaySeconds);
        // Fully raised ends the brace and returns to the ordinary carry.
        if (Raising && Lay <= 0f) { Release(); return false; }

        var eye = TestEye?.Invoke() ?? pole.held.transform;
        var box = boxCol(copy);
        float reach = PoleCarry.Reach(pole);
        body.mass = PoleCarry.Mass(pole);

        bool braced = Lay >= 1f && !Raising;
        if (braced)
        {
            // The contact is found again every step, wherever the boat has swung.
            Aim(pole, eye, out var grip, out var axis, out _);
            // Search length is the pole's reach less the part behind the grip.
            Touch(grip, axis, reach - Behind);
        }
        else
        {
            ContactCol = null;
            ContactBoat = null;
            // No contact while lowering or raising, so nothing pushes until fully down.
            planted = false;
        }
        var (butt, turn, grip2, axis2) = Pose(pole, eye, Lay, braced);
        LastButt = butt;
        worldBody = !Aboard(pole, copy);

        if (box)
        {
            box.enabled = true;
            // A trigger, so the pole itself never shoves what it touches; forces come only from
            // Push.
            box.isTrigger = true;
            box.size = new Vector3(0.08f, 0.08f, Mathf.Max(PoleBrace.FenderSpeed, reach));
            // Centred half the reach behind the butt, since the body faces back along the pole.
            box.center = new Vector3(0f, 0f, -reach / 2f);
        }

        var (at, rot) = ToBody(pole, copy, butt, turn);
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        // Kinematic so the pose drives the body and physics doesn't.
        body.isKinematic = true;
        Move(body, at, rot, ToBody(pole, copy, grip2, turn).pos);
        if (braced) Push(eye, grip2, axis2);
        else { LastForce = Vector3.zero; LastForceOn = null; LastFender = false; }
        return true;
    }

    /// <summary>The grip and the pole's axis under the tilted look.</summary>
    private static void Aim(
        ShipItem pole, Transform eye, out Vector3 grip, out Vector3 axis, out Vector3 up)
    {
        // Tilt pitches the look about the eye's right axis, within ±80°.
        var look = eye.rotation * Quaternion.Euler(Tilt(pole), 0f, 0f);
        axis = look * Vector3.forward;
        up = look * Vector3.up;
        grip = eye.position + eye.right * GripRight - eye.up * GripDown + eye.forward * GripAhead;
    }

    /// <summary>The pole's butt, rotation, grip and axis: carried at the wrist and eased
    /// toward the brace by <paramref name="lay"/>, or — with <paramref name="braced"/> —
    /// aimed from the grip at the contact.</summary>
    private static (Vector3 pos, Quaternion rot, Vector3 grip, Vector3 axis) Pose(
        ShipItem pole, Transform eye, float lay, bool braced)
    {
        float reach = PoleCarry.Reach(pole);
        Aim(pole, eye, out var grip, out var axis, out var up);
        var butt = grip - axis * PoleBrace.Behind;
        if (braced && ContactCol)
        {
            // Aimed at the contact, with the tip just off it.
            var end = ContactPoint;
            axis = (end - grip).normalized;
            // Placed so the tip ends TipGap short of the contact.
            butt = end - axis * (reach + PoleBrace.TipGap);
        }

        // The body looks back along the pole, from tip toward butt.
        var turn = Quaternion.LookRotation(-axis, up);
        if (!braced)
        {
            var (p, r) = Staff(pole);
            // Eased so lowering starts and ends slowly; at 0 this is the carried pose, at 1 the
            // braced one.
            float s = (float)Rules.Eased(lay);
            var a = r * Vector3.back;
            var b = turn * Vector3.back;
            var d = Vector3.Slerp(a, b, s);
            // The carry rotation is swung only enough to follow the eased direction, keeping its
            // roll.
            var tilt = Quaternion.FromToRotation(a, d) * r;
            butt = Vector3.Lerp(p, butt, s);
            turn = Quaternion.Slerp(tilt, Quaternion.LookRotation(-d, turn * Vector3.up), s);
        }

        return (butt, turn, grip, axis);
    }

    /// <summary>The first collider along the pole. A contact stands until the aim turns more
    /// than <see cref="PoleBrace.LetGoAngle"/> off it, it moves out of reach, or the collider
    /// goes.</summary>
    private static void Touch(Vector3 grip, Vector3 axis, float reach)
    {
        // A contact that was not pushed on last step is dropped and found afresh.
        if (ContactCol && !planted) { ContactCol = null; ContactBoat = null; }
        if (ContactCol)
        {
            var cpos = ContactPoint;
            bool here = ContactCol.enabled && ContactCol.gameObject.activeInHierarchy
                        && (cpos - grip).magnitude <= reach + PoleBrace.FenderSpeed
                        && Vector3.Angle(cpos - grip, axis) <= PoleBrace.LetGoAngle;
            if (here) return;
            ContactCol = null;
            ContactBoat = null;
        }
        // A pole shorter than what lies behind the grip finds nothing.
        if (reach <= 0f) return;

        var best = default(RaycastHit);
        float nearest = float.MaxValue;
        foreach (var hit in Physics.SphereCastAll(
            grip, PoleBrace.Radius, axis, reach, ~0, QueryTriggerInteraction.Ignore))
        {
            // Zero-distance hits start inside a collider and are passed over; the nearest kept hit
            // wins.
            if (hit.distance <= 0f || hit.distance >= nearest || Skip(hit.collider)) continue;
            nearest = hit.distance;
            best = hit;
        }
        if (!best.collider) return;

        ContactCol = best.collider;
        contactLocal = best.collider.transform.InverseTransformPoint(best.point);
        ContactBoat = Boat(best.collider);
    }

    /// <summary>Items, the player and the player's own boat are not braced against.</summary>
    private static bool Skip(Collider c)
    {
        // Layer 12 is skipped by number along with items.
        if (c.gameObject.layer == 12
            || c.GetComponentInParent<ShipItem>() || c.GetComponentInParent<ItemRigidbody>())
            return true;
        if (Refs.charController && c.transform.IsChildOf(Refs.charController.transform))
            return true;
        var root = GameState.currentBoat ? GameState.currentBoat.parent : null;
        // The player's own boat is skipped under the parent of the current boat.
        return root && c.transform.IsChildOf(root);
    }

    /// <summary>The boat a collider belongs to, or null for docks and the rest of the world.</summary>
    internal static Rigidbody Boat(Collider c) =>
        c && c.attachedRigidbody
        && (c.attachedRigidbody.GetComponent<PurchasableBoat>() || BoatPart(c.attachedRigidbody))
            ? c.attachedRigidbody : null;

    /// <summary>The boat's own push button, cached per boat.</summary>
    internal static GPButtonBoatPushCol BoatPart(Rigidbody boat)
    {
        if (!boat) return null;
        if (!parts.TryGetValue(boat, out var part) || ((object)part != null && !part))
            parts[boat] = part = boat.GetComponentInChildren<GPButtonBoatPushCol>(true);
        return part;
    }

    /// <summary>
    /// Pushes along the pole: from the player's boat against what the pole rests on, or,
    /// standing ashore, the other boat away, the way its own push button does.
    /// </summary>
    private static void Push(Transform eye, Vector3 grip, Vector3 axis)
    {
        LastForce = Vector3.zero;
        LastForceOn = null;
        LastFender = false;
        planted = false;
        if (!ContactCol) return;
        var tip = ContactPoint;

        // On a boat, the deck body is taken from the current boat's parent.
        var deck = GameState.currentBoat ? GameState.currentBoat.parent.GetComponent<Rigidbody>() : null;
        float closing = Vector3.Dot(
            (deck ? deck.GetPointVelocity(grip) : Vector3.zero)
            - (ContactBoat ? ContactBoat.GetPointVelocity(tip) : Vector3.zero), axis);
        LastClosing = closing;

        bool driving = TestPush || (!GameState.inCursorMenu && GameInput.GetKey(InputName.Interact));
        bool fender = closing > PoleBrace.FenderSpeed;
        // Without the key only a closing of more than 0.05 m/s pushes, as a fender.
        if (!driving && !fender) return;
        LastFender = fender && !driving;
        planted = true;

        if (deck)
        {
            // A pole braced on the player's own boat would push on itself, so nothing is applied.
            if (ContactBoat == deck) return;

            LastAxis = axis;
            LastSpeed = deck.velocity.magnitude;
            Vector3 force;
            if (driving)
                force = 1.25f * DockPush * deck.mass * axis / Mathf.Max(1f, deck.velocity.magnitude);
            else
            {
                float mass = ContactBoat
                    ? deck.mass * ContactBoat.mass / (deck.mass + ContactBoat.mass)
                    : deck.mass;
                force = 2.385f * DockPush * mass * axis / Mathf.Max(1f, closing);
            }
            deck.AddForceAtPosition(force, eye.position);
            LastForce = force;
            LastForceOn = deck;
            // The other boat takes the same force the other way at the contact.
            if (ContactBoat) ContactBoat.AddForceAtPosition(-force, tip);   // equal and opposite
            return;
        }

        if (!ContactBoat) return;
        // Swimming or falling, there is nothing to push from.
        if (PlayerSwimming.swimming
            || (Refs.charController && !Refs.charController.isGrounded)) return;

        // The boat's own push button's numbers.
        var part = BoatPart(ContactBoat);
        float pushMult = part ? Fields.Get<float>(part, "pushForceMult") : 3f;
        float upMult = part ? Fields.Get<float>(part, "upForceMult") : 1f;
        float height = part ? Fields.Get<float>(part, "verticalOffset") : -2f;
        float baseMass = part ? Fields.Get<float>(part, "baseMass") : ContactBoat.mass;
        LastAxis = axis;
        LastSpeed = ContactBoat.velocity.magnitude;
        var side = 1.25f * (pushMult * baseMass * axis + upMult * baseMass * Vector3.up)
                   / Mathf.Max(1f, ContactBoat.velocity.magnitude);
        // Applied at the contact's ground position, at the player's eye height plus the button's
        // offset.
        ContactBoat.AddForceAtPosition(side, new Vector3(tip.x, eye.position.y + height, tip.z));
        LastForce = side;
        LastForceOn = ContactBoat;
    }

    /// <summary>Poses the held look of the braced pole for this frame, between fixed ticks.</summary>
    internal static void Draw()
    {
        var pole = Braced;
        if (!pole || !pole.held) return;
        var look = pole.transform.Find("wood pole held look");
        if (!look) return;

        var eye = TestEye?.Invoke() ?? pole.held.transform;
        bool braced = Lay >= 1f && !Raising;
        // The draw looks ahead by the time since the last tick, at most one tick, so the lowering
        // moves smoothly between ticks.
        float ahead = GameState.playing
            ? Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime) : 0f;
        float lay = braced ? 1f : Mathf.Clamp01(Lay + (Raising ? -1 : 1) * ahead / PoleBrace.LaySeconds);
        var (butt, turn, _, _) = Pose(pole, eye, lay, braced);
        look.SetPositionAndRotation(butt, turn);
        // Only drawn as planted while the contact still exists.
        DrawnPlanted = planted && ContactCol;
        if (DrawnPlanted) DrawnAt = ContactPoint;
    }

    /// <summary>While braced, the throw only charges with its key held.</summary>
    internal static void BeforePointer(GoPointer pointer)
    {
        InPointer = true;
        if (Braced && Braced.held == pointer && !GameInput.GetKey(InputName.Throw))
            throwPower(pointer) = 0f;
    }

    /// <summary>A braced pole is only dropped by the pointer on letting go of the throw key.</summary>
    internal static bool AllowsDrop(GoPointer pointer) =>
        !InPointer || !Braced || Braced.held != pointer || GameInput.GetKeyUp(InputName.Throw);
}

[HarmonyPatch(typeof(ItemRigidbody), "FixedUpdate")]
internal static class PoleBraceStepPatch
{
    // The braced copy's step runs in place of its own.
    static bool Prefix(ItemRigidbody __instance) =>
        !PoleBrace.Braced || PoleBrace.Braced.itemRigidbodyC != __instance
        || !PoleBrace.Step(__instance);
}

[HarmonyPatch(typeof(GoPointer), "LateUpdate")]
internal static class PoleBracePointerPatch
{
    static void Prefix(GoPointer __instance) => PoleBrace.BeforePointer(__instance);

    static void Postfix() => PoleBrace.InPointer = false;

    /// <summary>
    /// Clears the flag even if the update throws, so a later drop is not blocked.
    /// </summary>
    static System.Exception Finalizer(System.Exception __exception)
    { PoleBrace.InPointer = false; return __exception; }
}

[HarmonyPatch(typeof(GoPointer), "DropItem")]
internal static class PoleBraceDropPatch
{
    // A drop the brace doesn't allow is skipped.
    static bool Prefix(GoPointer __instance, out bool __state)
        => !(__state = !PoleBrace.AllowsDrop(__instance));

    /// <summary>A skipped drop leaves the pole held.</summary>
    static void Postfix(bool __state)
    {
        if (!__state || !PoleBrace.Braced) return;
        DeftHands.Hold(PoleBrace.Braced);
        PoleBrace.HandedBack = true;
    }
}

[HarmonyPatch(typeof(GPButtonBoatPushCol), "ExtraFixedUpdate")]
internal static class PoleBraceBoatPushPatch
{
    // While braced, a clicked push button doesn't push; PoleBrace.Push does instead.
    static bool Prefix(GPButtonBoatPushCol __instance)
        => !PoleBrace.Braced || !PoleBrace.isClicked(__instance);
}

[HarmonyPatch(typeof(DockPushCol), "ExtraFixedUpdate")]
internal static class PoleBraceDockPushPatch
{
    static bool Prefix(DockPushCol __instance)
        => !PoleBrace.Braced || !PoleBrace.isClicked(__instance);

    /// <summary>Reads back the dock's push multiplier.</summary>
    static void Postfix(DockPushCol __instance) => PoleBrace.DockSeen(__instance);
}
