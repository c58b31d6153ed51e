// Wood poles and held rods (JOBS C1-C9 and the pole part of A5): a pole from the game's prefab
// directory, picked up by the player's hand and handled with the engine's keys and wheel.
using System.Linq;
using CalneNia;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CalneNia.Tests
{
    public class PoleTests
    {
        [Fact]
        public void PrefabsStartRegistersThePoleAndItsBundle()
        {
            Host.Start();
            PrefabsDirectory prefabs = Host.Prefabs();
            GameObject pole = prefabs.directory[643];
            Assert.Equal("643 wood pole", pole.name);
            Assert.Equal(2f, pole.GetComponent<ShipItem>().health);
            Assert.True(pole.GetComponent<ShipItem>().wallAttachment);
            Assert.NotNull(pole.GetComponent<PoleHeldLook>());
            Assert.Equal("644 wood pole bundle", prefabs.directory[644].name);
            Assert.True(WoodPoles.Registered);
            Assert.Contains("Info: Registered wood pole (643).", Host.Log);
            Assert.Contains("Info: Registered wood pole bundle (644).", Host.Log);
        }

        [Fact]
        public void ASlotHeldByAnotherModDisablesOnlyThatItem()
        {
            // Another mod's bundle in 644: the pole still registers, the bundle does not.
            Host.Start();
            PrefabsDirectory prefabs = Prefabs(644);
            Assert.True(WoodPoles.Registered);
            Assert.Equal("other mod 644", prefabs.directory[644].name);
            Assert.Contains("Error: Prefab slot 644 is used by another mod; wood pole bundles are disabled (no poles in shops).", Host.Log);

            // Another mod's item in 643: no poles, and the other items still register.
            Host.Start();
            prefabs = Prefabs(643);
            Assert.False(WoodPoles.Registered);
            Assert.Equal("other mod 643", prefabs.directory[643].name);
            Assert.Contains("Error: Prefab slot 643 is used by another mod; wood poles are disabled.", Host.Log);
            Assert.True(WoodPallets.Registered);

            // Without the game's lumber there is no wood for the pole.
            Host.Start();
            Prefabs(644, lumber: false);
            Assert.False(WoodPoles.Registered);
            Assert.Contains("Error: Lumber or painting prefab missing; wood poles are disabled.", Host.Log);
        }

        [Fact]
        public void LengthAndDiameterKeysResizeTheHeldPole()
        {
            GoPointer hand = Hand();
            ShipItem pole = Pick(hand);
            Tap(KeyCode.Q);
            Assert.Equal(2.1f, WoodPoles.Length(pole), 3);
            Assert.Equal(2.1f, pole.health, 3);
            Assert.Equal(2.1f, pole.GetComponent<BoxCollider>().size.z, 2);
            Assert.Equal(4.2f, pole.mass, 3);
            Tap(KeyCode.O);
            Assert.Equal(1, WoodPoles.DiameterSteps(pole));
            Assert.Equal(0.096f, WoodPoles.Diameter(pole), 4);
            Assert.Equal(2.1f, WoodPoles.Length(pole), 3);
            Assert.Equal(0.096f, pole.GetComponent<BoxCollider>().size.x, 3);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void SizeKeysStopAtTheLimitsAndRefuseWhileThingsRideThePole()
        {
            GoPointer hand = Hand();
            ShipItem pole = Pick(hand);
            // Held down, the shorter key repeats after 0.4 s until the shortest pole.
            Input.Press(KeyCode.E);
            EngineLoop.Frames(240);
            Input.Release(KeyCode.E);
            EngineLoop.Frame();
            Assert.Equal(0.2f, WoodPoles.Length(pole), 3);
            Assert.Equal("Wood pole 0.2 m (shortest)", Notice());
            Tap(KeyCode.L);
            Assert.Equal(0, WoodPoles.DiameterSteps(pole));
            Assert.Equal("Wood pole 8.0 cm across (thinnest)", Notice());
            // A tap during which the wheel leaned the rod does not resize it.
            Input.Press(KeyCode.Q);
            Input.Press(KeyCode.Z);
            Wheel(0.1f);
            Input.Release(KeyCode.Z);
            Input.Release(KeyCode.Q);
            EngineLoop.Frame();
            Assert.Equal(3f, WoodPoles.Lean(pole), 3);
            Assert.Equal(0.2f, WoodPoles.Length(pole), 3);

            // A lamp nailed on a pole's upper side rides it once it is picked up: its size is fixed.
            Tap(KeyCode.T);
            Assert.Null(hand.GetHeldItem());
            ShipItem other = Lay(hand);
            Nailed(other.transform.TransformPoint(new Vector3(0f, WoodPoles.Diameter(other) / 2f, -0.5f)), Vector3.down);
            Pick(hand, other);
            Assert.Same(other, hand.GetHeldItem());
            Assert.True(PoleCarry.Carries(other));
            Tap(KeyCode.Q);
            Assert.Equal("Length fixed: things on the pole", Notice());
            Tap(KeyCode.O);
            Assert.Equal("Diameter fixed: things on the pole", Notice());
            Assert.Equal(2f, other.health);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ARodDroppedAimingAtANailedPoleOnABoatLandsAttachedAtTheGhost()
        {
            GoPointer hand = Hand();
            ShipItem pole = Pick(hand);
            // The rod overlaps something: the game would keep it in the hand, outlined red.
            PickupableItemCollisionChecker checker = Child(pole.gameObject, "checker").AddComponent<PickupableItemCollisionChecker>();
            checker.collisions = 1;
            Transform deck = Boat();
            ShipItem beam = Beam(deck, hand.transform.position + Vector3.forward * 1.5f);
            EngineLoop.Frames(2);
            Assert.Same(beam, WoodPoles.AimedPole);
            Assert.False(pole.enableRedOutline);
            // The rod stands out of the beam's near face where the view meets it.
            Assert.Equal(new Vector3(0f, 1.6f, 1.46f), WoodPoles.AimedAt.position, new Near(0.005f));
            Assert.True(Ghost(hand).GetComponent<MeshRenderer>().enabled);
            Assert.Equal(WoodPoles.AimedAt.position, Ghost(hand).transform.position, new Near(1e-4f));
            Assert.Same(pole.GetComponent<MeshFilter>().sharedMesh, Ghost(hand).GetComponent<MeshFilter>().sharedMesh);

            Tap(KeyCode.T);
            Assert.Null(hand.GetHeldItem());
            Assert.True(pole.itemRigidbodyC.attached);
            Assert.Same(deck, pole.currentActualBoat);
            Assert.Equal(WoodPoles.AimedAt.position, pole.transform.position, new Near(1e-4f));
            Assert.Equal(WoodPoles.AimedAt.rotation, pole.transform.rotation);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TheSnapKeyFitsTheGhostToTheNailedPoleAndTheDropLandsThere()
        {
            GoPointer hand = Hand();
            ShipItem pole = Pick(hand);
            Transform deck = Boat();
            // The view meets the beam 3 cm below its axis.
            ShipItem beam = Beam(deck, hand.transform.position + Vector3.forward * 1.5f + Vector3.up * 0.03f);
            EngineLoop.Frame();
            Vector3 aimed = WoodPoles.AimedAt.position;
            Input.Press(KeyCode.RightShift);
            EngineLoop.Frames(2);
            Assert.Same(beam, WoodPoles.SnappedTo);
            Assert.Equal(Time.frameCount, WoodPoles.SnappedFrame);
            // A post square on the beam's face, set flush with it: on the beam's axis.
            Assert.Equal(Rules.SnapFrameSquare, WoodPoles.SnapKind);
            Assert.Equal(aimed + Vector3.up * 0.03f, WoodPoles.AimedAt.position, new Near(0.001f));
            Tap(KeyCode.T);
            Input.Release(KeyCode.RightShift);
            Assert.True(pole.itemRigidbodyC.attached);
            Assert.Equal(WoodPoles.AimedAt.position, pole.transform.position, new Near(1e-4f));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void APointedRodOnAWallIsResizedAndKeepsRestingOnIt()
        {
            // Tilted fully, the rod is put against a wall to its right: it lies along the wall.
            GoPointer hand = Hand();
            ShipItem pole = Pick(hand);
            Wheel(75f);
            Assert.Equal(90f, pole.heldRotationOffset);
            Wall(new Vector3(2.05f, 1.6f, 1f));
            Tap(KeyCode.T);
            Assert.True(pole.itemRigidbodyC.attached);
            Assert.Equal(0f, Vector3.Dot(pole.transform.forward, Vector3.right), 3);
            Assert.Equal(2f - 0.04f, pole.transform.position.x, 3);

            // With an empty hand, the keys resize the rod the view is on; it stays on the wall.
            hand.transform.rotation = Quaternion.LookRotation(pole.transform.TransformPoint(new Vector3(0f, 0f, -1f)) - hand.transform.position);
            EngineLoop.Frame();
            Assert.Same(pole, WoodPoles.Pointed(hand));
            Tap(KeyCode.Q);
            Assert.Equal(2.1f, WoodPoles.Length(pole), 3);
            Tap(KeyCode.O);
            Assert.Equal(1, WoodPoles.DiameterSteps(pole));
            Assert.Equal(2f - 0.048f, pole.transform.position.x, 3);
            Assert.Equal(pole.transform.position, pole.itemRigidbodyC.transform.position);
            string controls = Text(hand, "controlsText");
            Assert.Contains("length", controls);

            // A lamp nailed on its outer side: the size is fixed and no size hints are offered.
            Nailed(pole.transform.TransformPoint(new Vector3(0f, 0f, -0.5f)) + Vector3.left * WoodPoles.Diameter(pole) / 2f, Vector3.right);
            // The hint looks again for things on the rod a second later.
            EngineLoop.Frames(70);
            Tap(KeyCode.Q);
            Assert.Equal("Length fixed: things on the pole", Notice());
            Assert.Equal(2.1f, WoodPoles.Length(pole), 3);
            Assert.DoesNotContain("length", Text(hand, "controlsText"));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TheWheelTiltsLeansAndSpinsTheHeldRod()
        {
            GoPointer hand = Hand();
            ShipItem pole = Pick(hand);
            Transform look = pole.transform.Find(WoodPoles.HeldLookName);
            // The wheel alone tilts: 1.2 degrees an input.
            Wheel(2.5f);
            Assert.Equal(3f, pole.heldRotationOffset, 3);
            // With rotate-left held it leans, with rotate-right it spins; the game's scroll gets
            // nothing meanwhile, so the tilt stays.
            Input.Press(KeyCode.Z);
            Wheel(0.1f);
            Input.Release(KeyCode.Z);
            Input.Press(KeyCode.X);
            Wheel(-0.2f);
            Input.Release(KeyCode.X);
            Assert.Equal(3f, WoodPoles.Lean(pole), 3);
            Assert.Equal(-6f, WoodPoles.Spin(pole), 3);
            Assert.Equal(3f, pole.heldRotationOffset, 3);
            WoodPoles.HeldLocal(2f, 3f, -6f, out _, out Quaternion turn);
            Assert.Equal(turn, look.localRotation);
            // The lean stops at 90 degrees.
            Input.Press(KeyCode.Z);
            Wheel(10f);
            Assert.Equal(90f, WoodPoles.Lean(pole), 3);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TheHeldPoleIsDrawnLowToTheRightOfTheHand()
        {
            GoPointer hand = Hand();
            ShipItem pole = Pick(hand);
            Transform look = pole.transform.Find(WoodPoles.HeldLookName);
            Assert.True(look.gameObject.activeSelf);
            Assert.False(pole.GetComponent<MeshRenderer>().enabled);
            Bounds drawn = World(look);
            Assert.Equal(1.6f, drawn.max.y, 3);
            Assert.True(drawn.min.x >= 0.3f - 1e-3f);
            Tap(KeyCode.T);
            Assert.False(look.gameObject.activeSelf);
            Assert.True(pole.GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void ALooseRodIsLeftWhereItsHeldLookShowsItLiftedOutOfTheFloor()
        {
            GoPointer hand = Hand();
            ShipItem pole = Pick(hand);
            Transform look = pole.transform.Find(WoodPoles.HeldLookName);
            GameObject floor = new GameObject("floor");
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
            EngineLoop.Frame();
            Pose shown = new Pose(look.position, look.rotation);
            Assert.True(World(look).min.y < -0.2f);
            Tap(KeyCode.T);
            Assert.False(pole.itemRigidbodyC.attached);
            Assert.Equal(shown.rotation, pole.transform.rotation);
            Assert.Equal(shown.position.x, pole.transform.position.x, 4);
            Assert.Equal(shown.position.z, pole.transform.position.z, 4);
            Assert.Equal(0f, World(pole.transform).min.y, 2);
            Assert.Equal(Vector3.zero, look.localPosition);
            Assert.Equal(Quaternion.identity, look.localRotation);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TheReadoutAndHintsShowTheHeldPolesSizeAndKeys()
        {
            GoPointer hand = Hand();
            global::Settings.controlsTextEnabled = false;
            ShipItem pole = Pick(hand);
            Assert.Equal("Wood pole 2.0 m (Q/E: length, O/L: diameter)", Notice());
            global::Settings.controlsTextEnabled = true;
            EngineLoop.Frame();
            Assert.Equal("wood pole 2.0 m", PoleText.Text.text);
            Assert.True(PoleText.Text.transform.parent.gameObject.activeSelf);
            Tap(KeyCode.O);
            Wheel(2.5f);
            Assert.Equal("wood pole 2.0 m x 9.6 cm, tilt +3 deg", PoleText.Text.text);
            string controls = Text(hand, "controlsText");
            Assert.Contains("length", controls);
            Assert.Contains("diameter", controls);
            Assert.Equal(new[] { "Q/E", "O/L" }, RodHints.Boxes.Take(2).Select(b => b.text));
            Assert.True(RodHints.Boxes[0].gameObject.activeSelf);
            Tap(KeyCode.T);
            Assert.False(PoleText.Text.transform.parent.gameObject.activeSelf);
            Assert.False(RodHints.Boxes[0].gameObject.activeSelf);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ThePolesLookTextShowsItsSize()
        {
            GoPointer hand = Hand();
            ShipItem pole = Pick(hand);
            Tap(KeyCode.O);
            Tap(KeyCode.T);
            hand.transform.rotation = Quaternion.LookRotation(pole.transform.TransformPoint(new Vector3(0f, 0f, -1f)) - hand.transform.position);
            EngineLoop.Frame();
            Assert.Equal("2.0 m x 9.6 cm", pole.description);
            Assert.Contains("2.0 m x 9.6 cm", Text(hand, "descriptionText"));
        }

        /// <summary>The plug-in loaded, the prefabs registered, and the player's hand (camera,
        /// targeter ghost, look prompt) at eye height looking along +z, with the game's keys bound.</summary>
        private static GoPointer Hand()
        {
            Host.Start();
            // The engine's frame count starts again with each test, while the plug-in's statics
            // live on as through one game: the wheel's last lean and spin frames go back to never.
            foreach (string stamp in new[] { "leanFrame", "spinFrame" })
                AccessTools.Field(typeof(WoodPoles), stamp).SetValue(null, -1);
            Host.Prefabs();
            GameState.playing = true;
            GameInput.Bind(InputName.Activate, KeyCode.F);
            GameInput.Bind(InputName.AltActivate, KeyCode.G);
            GameInput.Bind(InputName.Interact, KeyCode.T);
            GameInput.Bind(InputName.RotateLeft, KeyCode.Z);
            GameInput.Bind(InputName.RotateRight, KeyCode.X);
            GameInput.Bind(InputName.ThrowBack, KeyCode.C);
            // Nothing falls: loose items stay where they are put (the engine's bodies do not collide).
            Physics.gravity = Vector3.zero;
            new GameObject("save").AddComponent<SaveLoadManager>();
            NotificationUi notices = new GameObject("notifications").AddComponent<NotificationUi>();
            AccessTools.Field(typeof(NotificationUi), "text").SetValue(notices, Child(notices.gameObject, "text").AddComponent<TextMesh>());
            AccessTools.Field(typeof(NotificationUi), "UI").SetValue(notices, Child(notices.gameObject, "box"));

            GameObject eye = new GameObject("hand");
            eye.transform.position = new Vector3(0f, 1.6f, 0f);
            eye.AddComponent<Camera>().tag = "MainCamera";
            GameObject ui = Child(eye, "look ui");
            LookUI look = ui.AddComponent<LookUI>();
            foreach (string name in new[] { "controlsText", "hintText", "descriptionText", "textLicon", "textRIcon" })
                AccessTools.Field(typeof(LookUI), name).SetValue(look, Child(ui, name).AddComponent<TextMesh>());
            GoPointerTargeter targeter = eye.AddComponent<GoPointerTargeter>();
            GameObject ghost = new GameObject("ghost");
            AccessTools.Field(typeof(GoPointerTargeter), "targeter").SetValue(targeter, ghost);
            AccessTools.Field(typeof(GoPointerTargeter), "filter").SetValue(targeter, ghost.AddComponent<MeshFilter>());
            AccessTools.Field(typeof(GoPointerTargeter), "renderer").SetValue(targeter, ghost.AddComponent<MeshRenderer>());
            AccessTools.Field(typeof(GoPointerTargeter), "targeterMaterial").SetValue(targeter, new Material(Shader.Find("Standard")));
            GoPointer hand = eye.AddComponent<GoPointer>();
            hand.lookUI = look;
            AccessTools.Field(typeof(LookUI), "pointer").SetValue(look, hand);
            EngineLoop.Frame();
            return hand;
        }

        /// <summary>A prefab directory as Host.Prefabs makes it, with another mod's prefab in a slot.</summary>
        private static PrefabsDirectory Prefabs(int taken, bool lumber = true)
        {
            PrefabsDirectory prefabs = new GameObject("prefabs").AddComponent<PrefabsDirectory>();
            prefabs.directory = new GameObject[650];
            prefabs.directory[120] = Host.Prefab("120 item", true);
            if (lumber) prefabs.directory[217] = Host.Prefab("217 lumber", false);
            prefabs.directory[taken] = Host.Prefab("other mod " + taken, false);
            EngineLoop.Frames(2);
            return prefabs;
        }

        /// <summary>A boat (at the origin) whose deck is the frame its items live in; its walk copy
        /// lies far below.</summary>
        private static Transform Boat()
        {
            GameObject boat = new GameObject("boat");
            boat.AddComponent<Rigidbody>().isKinematic = true;
            boat.AddComponent<PurchasableBoat>();
            GameObject deck = Child(boat, "deck");
            GameObject embark = Child(deck, "embark");
            embark.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            embark.AddComponent<BoxCollider>().size = new Vector3(8f, 0.1f, 8f);
            GameObject walk = new GameObject("walk") { tag = "EmbarkColPlayer" };
            walk.transform.position = new Vector3(0f, -50f, 0f);
            embark.AddComponent<BoatEmbarkCollider>().walkCollider = walk.transform;
            return deck.transform;
        }

        /// <summary>A bought pole nailed across the view on the boat, centred on the given point.</summary>
        private static ShipItem Beam(Transform deck, Vector3 centre)
        {
            ShipItem beam = Object.Instantiate(WoodPoles.Template, centre + Vector3.right, Quaternion.Euler(0f, 90f, 0f)).GetComponent<ShipItem>();
            beam.sold = true;
            beam.nailed = true;
            AccessTools.Method(typeof(ShipItem), "EnterBoat").Invoke(beam, new object[] { deck.GetComponentInChildren<BoatEmbarkCollider>().GetComponent<Collider>() });
            EngineLoop.Frame();
            return beam;
        }

        private static GameObject Ghost(GoPointer hand) =>
            (GameObject)AccessTools.Field(typeof(GoPointerTargeter), "targeter").GetValue(hand.GetTargeter());

        private sealed class Near : System.Collections.Generic.IEqualityComparer<Vector3>
        {
            private readonly float within;
            internal Near(float within) => this.within = within;
            public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude <= within;
            public int GetHashCode(Vector3 v) => 0;
        }

        /// <summary>A wall (no item) 0.1 m thick, 3 m wide and high, centred on the point.</summary>
        private static void Wall(Vector3 centre)
        {
            GameObject wall = new GameObject("wall");
            wall.transform.position = centre;
            wall.AddComponent<BoxCollider>().size = new Vector3(0.1f, 3f, 3f);
        }

        /// <summary>One frame of wheel input.</summary>
        private static void Wheel(float input)
        {
            GameInput.wheel = input;
            EngineLoop.Frame();
            GameInput.wheel = 0f;
        }

        /// <summary>The world bounds of the mesh drawn at the transform.</summary>
        private static Bounds World(Transform at)
        {
            Bounds local = at.GetComponent<MeshFilter>().sharedMesh.bounds;
            Bounds world = new Bounds(at.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(at.TransformPoint(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return world;
        }

        private static string Text(GoPointer hand, string field) =>
            ((TextMesh)AccessTools.Field(typeof(LookUI), field).GetValue(hand.lookUI)).text;

        /// <summary>A key pressed for one frame and let go on the next.</summary>
        private static void Tap(KeyCode key)
        {
            Input.Press(key);
            EngineLoop.Frame();
            Input.Release(key);
            EngineLoop.Frame();
        }

        /// <summary>The text of the last notice.</summary>
        private static string Notice() =>
            ((TextMesh)AccessTools.Field(typeof(NotificationUi), "text").GetValue(NotificationUi.instance)).text;

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>A bought pole lying across the view 1 m ahead, picked up with the Activate key.</summary>
        private static ShipItem Pick(GoPointer hand) => Pick(hand, Lay(hand));

        /// <summary>A bought pole lying across the view 1 m ahead (it runs from its origin along
        /// its back, so 1 m each side of the view).</summary>
        private static ShipItem Lay(GoPointer hand)
        {
            ShipItem pole = Object.Instantiate(WoodPoles.Template,
                hand.transform.position + Vector3.forward + Vector3.right, Quaternion.Euler(0f, 90f, 0f)).GetComponent<ShipItem>();
            pole.sold = true;
            EngineLoop.Frame();
            return pole;
        }

        /// <summary>A small bought item (a lamp) nailed at the point, facing into what it is nailed
        /// on as a wall item faces its wall.</summary>
        private static ShipItem Nailed(Vector3 at, Vector3 facing)
        {
            ShipItem lamp = Object.Instantiate(PrefabsDirectory.instance.directory[120], at, Quaternion.LookRotation(facing)).GetComponent<ShipItem>();
            lamp.GetComponent<BoxCollider>().size = Vector3.one * 0.1f;
            lamp.gameObject.SetActive(true);
            lamp.sold = true;
            lamp.nailed = true;
            EngineLoop.Frame();
            return lamp;
        }

        /// <summary>The item the view is on, picked up with the Activate key.</summary>
        private static ShipItem Pick(GoPointer hand, ShipItem item)
        {
            Input.Press(KeyCode.F);
            EngineLoop.Frame();
            Input.Release(KeyCode.F);
            return item;
        }
    }
}
