// Bracing and punting with a pole (JOBS D1-D4): a bought pole picked up by the player's hand,
// braced with the brace key against a dock or a boat, punted off the sea bottom from a boat, and
// put into an inventory slot while braced.
using System.Linq;
using CalneNia;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CalneNia.Tests
{
    public class BraceTests
    {
        [Fact]
        public void TheBraceKeyLaysThePoleOnADockAndActivatePushesTheBoatOff()
        {
            GoPointer hand = Hand();
            Rigidbody boat = Boat(Vector3.zero, true);
            DockPushCol dock = Button<DockPushCol>("dock", new Vector3(0f, 1f, 2f), new Vector3(6f, 2f, 0.5f));
            AccessTools.Field(typeof(DockPushCol), "pushForceMult").SetValue(dock, -0.5f);
            ShipItem pole = Host.Hold(hand);
            BoatEmbarkCollider embark = boat.GetComponentInChildren<BoatEmbarkCollider>();
            AccessTools.Method(typeof(ShipItem), "EnterBoat").Invoke(pole, new object[] { embark.GetComponent<Collider>() });

            // H lowers the pole over a second onto the dock ahead, which is outlined. The pole's
            // body is laid on the boat's walk copy as the pole is over the boat.
            Host.Tap(KeyCode.H);
            Assert.Same(pole, PoleBrace.Braced);
            Assert.True(PoleBrace.Lay < 0.2f);
            EngineLoop.Frames(28);
            Assert.InRange(PoleBrace.Lay, 0.4f, 0.6f);
            Assert.Null(PoleBrace.ContactCol);
            EngineLoop.Frames(40);
            Assert.Equal(1f, PoleBrace.Lay);
            Assert.Same(dock.GetComponent<Collider>(), PoleBrace.ContactCol);
            Assert.Null(PoleBrace.ContactBoat);
            Assert.Same(dock, PoleBrace.Lit);
            Assert.True(Outlined(dock));
            Assert.Equal(Vector3.zero, boat.velocity);
            Assert.Equal(1.75f - PoleBrace.TipGap, (PoleBrace.LastButt + Vector3.forward * PoleCarry.Reach(pole)).z, 3);
            AssertNear(embark.walkCollider.TransformPoint(GameState.currentBoat.InverseTransformPoint(PoleBrace.LastButt)),
                pole.itemRigidbodyC.GetBody().position);

            // Holding Activate pushes the player's boat back from the dock with the game's dock
            // multiplier; the dock's own push, clicked now, is held off, so the boat's speed is the
            // pole's force alone. The outline flashes while it pushes.
            Input.Press(KeyCode.F);
            float from = Time.fixedTime;
            EngineLoop.Frames(12);
            int steps = Mathf.RoundToInt((Time.fixedTime - from) / Time.fixedDeltaTime);
            Assert.True(dock.isClicked);
            Assert.Equal(-0.5f, PoleBrace.DockPush);
            Assert.True(PoleBrace.LastAxis.z > 0.9f);
            AssertNear(1.25f * -0.5f * 1000f * PoleBrace.LastAxis, PoleBrace.LastForce);
            Assert.Same(boat, PoleBrace.LastForceOn);
            Assert.False(PoleBrace.LastFender);
            AssertNear(steps * Time.fixedDeltaTime * PoleBrace.LastForce / 1000f, boat.velocity);
            Assert.False(Outlined(dock));
            Assert.True(dock.outlineFlashUntil > Time.time);
            Input.Release(KeyCode.F);

            // H again raises the pole and lets it go.
            Host.Tap(KeyCode.H);
            EngineLoop.Frames(70);
            Assert.Null(PoleBrace.Braced);
            Assert.Null(PoleBrace.Lit);
            Assert.False(Outlined(dock));
            Assert.True(pole.wallAttachment);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void FromAshoreThePolePushesTheTouchedBoatAndAboardItFendsOffADrift()
        {
            // Standing ashore, the pole pushes the boat it touches with that boat's push values,
            // along the pole and up, at the contact and eye height plus the offset.
            GoPointer hand = Hand();
            Rigidbody other = Boat(new Vector3(0f, 0f, 3.2f), false);
            other.mass = 2000f;
            GPButtonBoatPushCol part = other.GetComponentInChildren<GPButtonBoatPushCol>();
            AccessTools.Field(typeof(GPButtonBoatPushCol), "pushForceMult").SetValue(part, 3f);
            AccessTools.Field(typeof(GPButtonBoatPushCol), "upForceMult").SetValue(part, 1f);
            AccessTools.Field(typeof(GPButtonBoatPushCol), "verticalOffset").SetValue(part, -2f);
            AccessTools.Field(typeof(GPButtonBoatPushCol), "baseMass").SetValue(part, 1500f);
            part.GetComponent<BoxCollider>().size = new Vector3(2f, 3.4f, 3f);
            ShipItem pole = Host.Hold(hand);
            Host.Tap(KeyCode.H);
            EngineLoop.Frames(70);
            Assert.Same(other, PoleBrace.ContactBoat);
            Assert.Same(part, PoleBrace.Lit);
            // The boat's own push button, clicked too, is held off.
            Input.Press(KeyCode.F);
            float from = Time.fixedTime;
            EngineLoop.Frames(3);
            int steps = Mathf.RoundToInt((Time.fixedTime - from) / Time.fixedDeltaTime);
            Assert.True(part.isClicked);
            AssertNear(1.25f * (3f * 1500f * PoleBrace.LastAxis + 1f * 1500f * Vector3.up), PoleBrace.LastForce);
            Assert.Same(other, PoleBrace.LastForceOn);
            AssertNear(steps * Time.fixedDeltaTime * PoleBrace.LastForce / 2000f, other.velocity);

            // Swimming, the pole pushes nothing.
            PlayerSwimming.swimming = true;
            EngineLoop.Frames(3);
            Assert.Null(PoleBrace.LastForceOn);
            PlayerSwimming.swimming = false;
            Input.Release(KeyCode.F);

            // Aboard a boat drifting onto a dock at 0.5 m/s, the pole braced on the dock fends it
            // off without a key: the boat's mass, the dock multiplier, over the closing speed
            // only once that is above 1.
            hand = Hand();
            Rigidbody boat = Boat(Vector3.zero, true);
            DockPushCol dock = Button<DockPushCol>("dock", new Vector3(0f, 1f, 2f), new Vector3(6f, 2f, 0.5f));
            AccessTools.Field(typeof(DockPushCol), "pushForceMult").SetValue(dock, -0.55f);
            pole = Host.Hold(hand);
            Host.Tap(KeyCode.H);
            EngineLoop.Frames(70);
            Assert.Same(dock.GetComponent<Collider>(), PoleBrace.ContactCol);
            Assert.Null(PoleBrace.LastForceOn);
            boat.velocity = new Vector3(0f, 0f, 0.5f);
            EngineLoop.Frames(2);
            Assert.True(PoleBrace.LastFender);
            Assert.True(PoleBrace.LastClosing > PoleBrace.FenderSpeed);
            AssertNear(2.385f * -0.55f * 1000f * PoleBrace.LastAxis, PoleBrace.LastForce);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void PuntModeStrokesForwardAndBackPushTheBoatOffTheBottom()
        {
            GoPointer hand = Hand();
            Rigidbody boat = Boat(Vector3.zero, true);
            Ground(0f);
            ShipItem pole = Host.Hold(hand);
            Host.Tap(KeyCode.P);
            Assert.Same(pole, PoleBrace.Punting);
            Assert.Equal(PoleBrace.PuntOn, Host.Notice());
            Assert.False(pole.wallAttachment);
            // The hint's boxes: punt forward, punt back (RotateRight, not ThrowBack on C), leave.
            EngineLoop.Frame();
            Assert.Equal(new[] { "Q", "X", "P" }, RodHints.Boxes.Take(3).Select(b => b.text));

            // The forward key strokes: the tip is on the bottom, so the boat is pushed ahead. The
            // pole is drawn hanging down to the bottom, its top leaned ahead.
            Input.Press(KeyCode.Q);
            EngineLoop.Frames(30);
            Assert.Equal(1, PoleBrace.Stroke);
            Assert.Equal(1.15f - PoleBrace.Radius, PoleBrace.Bottom, 2);
            AssertNear(1.25f * PoleBrace.DockPush * 1000f * -Vector3.forward, PoleBrace.LastForce);
            Assert.Same(boat, PoleBrace.LastForceOn);
            Assert.True(boat.velocity.z > 0f);
            Transform look = pole.transform.Find("wood pole held look");
            Assert.True(look.forward.y > 0.9f && look.forward.z > 0.1f, "leaned " + look.forward);
            Assert.Equal(PoleBrace.Radius, (look.position - look.forward * PoleCarry.Reach(pole)).y, 2);
            Input.Release(KeyCode.Q);
            EngineLoop.Frames(3);
            Assert.Equal(0, PoleBrace.Stroke);
            Assert.Equal(Vector3.zero, PoleBrace.LastForce);

            // The back key (RotateRight) strokes the other way.
            Input.Press(KeyCode.X);
            EngineLoop.Frames(3);
            Assert.Equal(-1, PoleBrace.Stroke);
            AssertNear(1.25f * PoleBrace.DockPush * 1000f * Vector3.forward, PoleBrace.LastForce);

            // A stroke lasts a second at most, even with its key held.
            EngineLoop.Frames(70);
            Assert.Equal(0, PoleBrace.Stroke);
            Assert.Equal(Vector3.zero, PoleBrace.LastForce);
            Input.Release(KeyCode.X);

            // P again leaves punt mode.
            Host.Tap(KeyCode.P);
            Assert.Null(PoleBrace.Punting);
            Assert.True(pole.wallAttachment);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void PuntWhileBracedRaisesThePoleFirstAndBraceWhilePuntingBracesAtOnce()
        {
            GoPointer hand = Hand();
            Boat(Vector3.zero, true);
            Ground(0f);
            ShipItem pole = Host.Hold(hand);
            Host.Tap(KeyCode.H);
            EngineLoop.Frames(70);
            Assert.Equal(1f, PoleBrace.Lay);

            Host.Tap(KeyCode.P);
            Assert.True(PoleBrace.Raising);
            Assert.Null(PoleBrace.Punting);
            EngineLoop.Frames(70);
            Assert.Null(PoleBrace.Braced);
            Assert.Same(pole, PoleBrace.Punting);
            Assert.Equal(PoleBrace.PuntOn, Host.Notice());

            Host.Tap(KeyCode.H);
            Assert.Null(PoleBrace.Punting);
            Assert.Same(pole, PoleBrace.Braced);
            Assert.False(PoleBrace.Raising);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void PuntingNeedsABoatUnderfootAndABottomInReach()
        {
            // Ashore, P only tells the player.
            GoPointer hand = Hand();
            ShipItem pole = Host.Hold(hand);
            Host.Tap(KeyCode.P);
            Assert.Null(PoleBrace.Punting);
            Assert.Equal(PoleBrace.PuntAboard, Host.Notice());

            // Aboard in deep water, a stroke finds no bottom and pushes nothing.
            hand = Hand();
            Rigidbody boat = Boat(Vector3.zero, true);
            Ground(-3f);
            pole = Host.Hold(hand);
            Host.Tap(KeyCode.P);
            Assert.Same(pole, PoleBrace.Punting);
            Input.Press(KeyCode.Q);
            EngineLoop.Frames(3);
            Assert.Equal(PoleBrace.TooDeep, Host.Notice());
            Assert.Equal(-1f, PoleBrace.Bottom);
            Assert.Equal(Vector3.zero, PoleBrace.LastForce);
            Assert.Equal(Vector3.zero, boat.velocity);
            Input.Release(KeyCode.Q);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ABracedPoleIsLetGoOnlyOnTheInteractRelease()
        {
            GoPointer hand = Hand();
            ShipItem pole = Host.Hold(hand);
            Host.Tap(KeyCode.H);
            EngineLoop.Frames(70);
            Assert.Same(pole, PoleBrace.Braced);

            // A drop from inside the pointer's update, here by another mod's patch on it, is
            // refused: the pole stays in hand, braced, and is marked handed back.
            Harmony other = new Harmony("tests.other-mod");
            other.Patch(AccessTools.Method(typeof(GoPointer), "LateUpdate"),
                prefix: new HarmonyMethod(typeof(BraceTests), nameof(DropInUpdate)) { priority = Priority.Low });
            try
            {
                dropNow = true;
                EngineLoop.Frame();
                Assert.False(dropNow);
                Assert.Same(pole, hand.GetHeldItem());
                Assert.Same(hand, pole.held);
                Assert.True(PoleBrace.HandedBack);
                EngineLoop.Frames(2);
                Assert.Same(pole, PoleBrace.Braced);
            }
            finally { other.UnpatchAll("tests.other-mod"); }

            // Holding Interact and letting it go drops the pole, which ends the brace.
            Input.Press(KeyCode.T);
            EngineLoop.Frames(5);
            Assert.Same(pole, hand.GetHeldItem());
            Input.Release(KeyCode.T);
            EngineLoop.Frames(2);
            Assert.Null(hand.GetHeldItem());
            Assert.Null(PoleBrace.Braced);
            Assert.False(PoleBrace.HandedBack);
            Assert.True(pole.wallAttachment);
            Assert.Empty(EngineLoop.Errors);
        }

        private static bool dropNow;

        private static void DropInUpdate(GoPointer __instance)
        {
            if (!dropNow) return;
            dropNow = false;
            __instance.DropItem();
        }

        [Fact]
        public void ABracedPolePutIntoTheInventoryComesOutBraced()
        {
            GoPointer hand = Hand();
            ShipItem pole = Host.Hold(hand);
            Host.Tap(KeyCode.H);
            EngineLoop.Frames(70);
            Assert.Equal(1f, PoleBrace.Lay);
            GPButtonInventorySlot slot = new GameObject("slot").AddComponent<GPButtonInventorySlot>();
            EngineLoop.Frame();

            slot.OnActivate(hand);
            Assert.Null(hand.GetHeldItem());
            Assert.Equal(1f, pole.amount);
            EngineLoop.Frames(2);
            Assert.Null(PoleBrace.Braced);

            slot.OnActivate(hand);
            Assert.Same(pole, hand.GetHeldItem());
            Assert.Equal(0f, pole.amount);
            Assert.Same(pole, PoleBrace.Braced);
            Assert.Equal(1f, PoleBrace.Lay);
            Assert.Contains("Info: Wood pole taken out of the inventory braced.", Host.Log);
            EngineLoop.Frames(2);
            Assert.Same(pole, PoleBrace.Braced);
            Assert.Equal(1f, PoleBrace.Lay);

            // An unbraced pole goes in and out unmarked and stays unbraced.
            Host.Tap(KeyCode.H);
            EngineLoop.Frames(70);
            Assert.Null(PoleBrace.Braced);
            slot.OnActivate(hand);
            Assert.Equal(0f, pole.amount);
            slot.OnActivate(hand);
            Assert.Null(PoleBrace.Braced);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>The plug-in loaded, the prefabs registered, and the player's hand (camera,
        /// targeter ghost, look prompt) at eye height looking along +z, with the game's keys bound.</summary>
        private static GoPointer Hand()
        {
            Host.Start();
            Host.Prefabs();
            GameState.playing = true;
            Host.Keys();
            GameInput.Bind(InputName.ThrowBack, KeyCode.C);
            Physics.gravity = Vector3.zero;
            PlayerSwimming.swimming = false;
            Host.Notices();

            GameObject eye = new GameObject("hand");
            eye.transform.position = new Vector3(0f, 1.6f, 0f);
            eye.AddComponent<Camera>().tag = "MainCamera";
            eye.tag = "MainCamera";
            GameObject ui = Host.Child(eye, "look ui");
            LookUI look = ui.AddComponent<LookUI>();
            foreach (string name in new[] { "controlsText", "hintText", "descriptionText", "textLicon", "textRIcon" })
                AccessTools.Field(typeof(LookUI), name).SetValue(look, Host.Child(ui, name).AddComponent<TextMesh>());
            GameObject aim = Host.Child(eye, "targeter");
            GoPointerTargeter targeter = aim.AddComponent<GoPointerTargeter>();
            GameObject ghost = Host.Child(aim, "ghost");
            AccessTools.Field(typeof(GoPointerTargeter), "targeter").SetValue(targeter, ghost);
            AccessTools.Field(typeof(GoPointerTargeter), "filter").SetValue(targeter, ghost.AddComponent<MeshFilter>());
            AccessTools.Field(typeof(GoPointerTargeter), "renderer").SetValue(targeter, ghost.AddComponent<MeshRenderer>());
            GoPointer hand = eye.AddComponent<GoPointer>();
            hand.lookUI = look;
            AccessTools.Field(typeof(LookUI), "pointer").SetValue(look, hand);
            EngineLoop.Frame();
            return hand;
        }

        /// <summary>A boat of 1000 kg at the given place: its deck (the boat's frame), a deck
        /// collider that embarks onto a still walk copy far away, and its push button on the hull.
        /// With <paramref name="aboard"/> the player stands on it.</summary>
        private static Rigidbody Boat(Vector3 at, bool aboard)
        {
            GameObject root = new GameObject("boat");
            root.transform.position = at;
            Rigidbody body = root.AddComponent<Rigidbody>();
            body.mass = 1000f;
            root.AddComponent<PurchasableBoat>();
            root.AddComponent<BoatDamage>();
            GameObject deck = Host.Child(root, "deck");
            GameObject embark = Host.Child(deck, "embark");
            embark.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            embark.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 3f);
            GameObject walk = new GameObject("walk") { tag = "EmbarkColPlayer" };
            walk.transform.position = at + new Vector3(0f, -100f, 0f);
            embark.AddComponent<BoatEmbarkCollider>().walkCollider = walk.transform;
            GameObject push = Host.Child(root, "push");
            push.transform.localPosition = new Vector3(0f, 0.65f, 0f);
            push.AddComponent<BoxCollider>().size = new Vector3(2f, 1.3f, 3f);
            push.AddComponent<GPButtonBoatPushCol>();
            if (aboard) GameState.currentBoat = deck.transform;
            return body;
        }

        private static T Button<T>(string name, Vector3 at, Vector3 size) where T : GoPointerButton
        {
            GameObject button = new GameObject(name);
            button.transform.position = at;
            button.AddComponent<BoxCollider>().size = size;
            return button.AddComponent<T>();
        }

        /// <summary>The sea bottom, its top at the given height.</summary>
        private static void Ground(float top)
        {
            GameObject ground = new GameObject("sea bottom");
            ground.transform.position = new Vector3(0f, top - 0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
        }

        private static bool Outlined(GoPointerButton button) =>
            (bool)AccessTools.Field(typeof(GoPointerButton), "overrideEnableOutline").GetValue(button);

        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).magnitude <= 0.01f * Mathf.Max(1f, expected.magnitude),
                "expected " + expected + " but got " + actual);
        }
    }
}
