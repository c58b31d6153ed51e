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
            GoPointer hand = Host.Hand(throwBack: true);
            ShipItem pole = Pick(hand);
            Host.Tap(KeyCode.Q);
            Assert.Equal(2.1f, WoodPoles.Length(pole), 3);
            Assert.Equal(2.1f, pole.health, 3);
            Assert.Equal(2.1f, pole.GetComponent<BoxCollider>().size.z, 2);
            Assert.Equal(4.2f, pole.mass, 3);
            Host.Tap(KeyCode.O);
            Assert.Equal(1, WoodPoles.DiameterSteps(pole));
            Assert.Equal(0.096f, WoodPoles.Diameter(pole), 4);
            Assert.Equal(2.1f, WoodPoles.Length(pole), 3);
            Assert.Equal(0.096f, pole.GetComponent<BoxCollider>().size.x, 3);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void SizeKeysStopAtTheLimitsAndRefuseWhileThingsRideThePole()
        {
            GoPointer hand = Host.Hand(throwBack: true);
            ShipItem pole = Pick(hand);
            // Held down, the shorter key repeats after 0.4 s until the shortest pole.
            Input.Press(KeyCode.E);
            EngineLoop.Frames(240);
            Input.Release(KeyCode.E);
            EngineLoop.Frame();
            Assert.Equal(0.2f, WoodPoles.Length(pole), 3);
            Assert.Equal("Wood pole 0.2 m (shortest)", Host.Notice());
            Host.Tap(KeyCode.L);
            Assert.Equal(0, WoodPoles.DiameterSteps(pole));
            Assert.Equal("Wood pole 8.0 cm across (thinnest)", Host.Notice());
            // A tap during which the wheel leaned the rod does not resize it.
            Input.Press(KeyCode.Q);
            Input.Press(KeyCode.Z);
            Host.Wheel(0.1f);
            Input.Release(KeyCode.Z);
            Input.Release(KeyCode.Q);
            EngineLoop.Frame();
            Assert.Equal(3f, WoodPoles.Lean(pole), 3);
            Assert.Equal(0.2f, WoodPoles.Length(pole), 3);

            // A lamp nailed on a pole's upper side rides it once it is picked up: its size is fixed.
            Host.Tap(KeyCode.T);
            Assert.Null(hand.GetHeldItem());
            ShipItem other = Host.Lay(hand);
            Nailed(other.transform.TransformPoint(new Vector3(0f, WoodPoles.Diameter(other) / 2f, -0.5f)), Vector3.down);
            Pick(hand, other);
            Assert.Same(other, hand.GetHeldItem());
            Assert.True(PoleCarry.Carries(other));
            Host.Tap(KeyCode.Q);
            Assert.Equal("Length fixed: things on the pole", Host.Notice());
            Host.Tap(KeyCode.O);
            Assert.Equal("Diameter fixed: things on the pole", Host.Notice());
            Assert.Equal(2f, other.health);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ARodDroppedAimingAtANailedPoleOnABoatLandsAttachedAtTheGhost()
        {
            GoPointer hand = Host.Hand(throwBack: true);
            ShipItem pole = Pick(hand);
            // The rod overlaps something: the game would keep it in the hand, outlined red.
            PickupableItemCollisionChecker checker = Host.Child(pole.gameObject, "checker").AddComponent<PickupableItemCollisionChecker>();
            checker.collisions = 1;
            Transform deck = Host.Boat();
            ShipItem beam = Beam(deck, hand.transform.position + Vector3.forward * 1.5f);
            EngineLoop.Frames(2);
            Assert.Same(beam, WoodPoles.AimedPole);
            Assert.False(pole.enableRedOutline);
            // The rod stands out of the beam's near face where the view meets it.
            Assert.Equal(new Vector3(0f, 1.6f, 1.46f), WoodPoles.AimedAt.position, new Host.Near(0.005f));
            Assert.True(Ghost(hand).GetComponent<MeshRenderer>().enabled);
            Assert.Equal(WoodPoles.AimedAt.position, Ghost(hand).transform.position, new Host.Near(1e-4f));
            Assert.Same(pole.GetComponent<MeshFilter>().sharedMesh, Ghost(hand).GetComponent<MeshFilter>().sharedMesh);

            Host.Tap(KeyCode.T);
            Assert.Null(hand.GetHeldItem());
            Assert.True(pole.itemRigidbodyC.attached);
            Assert.Same(deck, pole.currentActualBoat);
            Assert.Equal(WoodPoles.AimedAt.position, pole.transform.position, new Host.Near(1e-4f));
            Assert.Equal(WoodPoles.AimedAt.rotation, pole.transform.rotation);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TheSnapKeyFitsTheGhostToTheNailedPoleAndTheDropLandsThere()
        {
            GoPointer hand = Host.Hand(throwBack: true);
            ShipItem pole = Pick(hand);
            Transform deck = Host.Boat();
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
            Assert.Equal(aimed + Vector3.up * 0.03f, WoodPoles.AimedAt.position, new Host.Near(0.001f));
            Host.Tap(KeyCode.T);
            Input.Release(KeyCode.RightShift);
            Assert.True(pole.itemRigidbodyC.attached);
            Assert.Equal(WoodPoles.AimedAt.position, pole.transform.position, new Host.Near(1e-4f));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void APointedRodOnAWallIsResizedAndKeepsRestingOnIt()
        {
            // Tilted fully, the rod is put against a wall to its right: it lies along the wall.
            GoPointer hand = Host.Hand(throwBack: true);
            ShipItem pole = Pick(hand);
            Host.Wheel(75f);
            Assert.Equal(90f, pole.heldRotationOffset);
            Host.Wall(new Vector3(2.05f, 1.6f, 1f));
            Host.Tap(KeyCode.T);
            Assert.True(pole.itemRigidbodyC.attached);
            Assert.Equal(0f, Vector3.Dot(pole.transform.forward, Vector3.right), 3);
            Assert.Equal(2f - 0.04f, pole.transform.position.x, 3);

            // With an empty hand, the keys resize the rod the view is on; it stays on the wall.
            hand.transform.rotation = Quaternion.LookRotation(pole.transform.TransformPoint(new Vector3(0f, 0f, -1f)) - hand.transform.position);
            EngineLoop.Frame();
            Assert.Same(pole, WoodPoles.Pointed(hand));
            Host.Tap(KeyCode.Q);
            Assert.Equal(2.1f, WoodPoles.Length(pole), 3);
            Host.Tap(KeyCode.O);
            Assert.Equal(1, WoodPoles.DiameterSteps(pole));
            Assert.Equal(2f - 0.048f, pole.transform.position.x, 3);
            Assert.Equal(pole.transform.position, pole.itemRigidbodyC.transform.position);
            string controls = Host.Text(hand, "controlsText");
            Assert.Contains("length", controls);

            // A lamp nailed on its outer side: the size is fixed and no size hints are offered.
            Nailed(pole.transform.TransformPoint(new Vector3(0f, 0f, -0.5f)) + Vector3.left * WoodPoles.Diameter(pole) / 2f, Vector3.right);
            // The hint looks again for things on the rod a second later.
            EngineLoop.Frames(70);
            Host.Tap(KeyCode.Q);
            Assert.Equal("Length fixed: things on the pole", Host.Notice());
            Assert.Equal(2.1f, WoodPoles.Length(pole), 3);
            Assert.DoesNotContain("length", Host.Text(hand, "controlsText"));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TheWheelTiltsLeansAndSpinsTheHeldRod()
        {
            GoPointer hand = Host.Hand(throwBack: true);
            ShipItem pole = Pick(hand);
            Transform look = pole.transform.Find(WoodPoles.HeldLookName);
            // The wheel alone tilts: 1.2 degrees an input.
            Host.Wheel(2.5f);
            Assert.Equal(3f, pole.heldRotationOffset, 3);
            // With rotate-left held it leans, with rotate-right it spins; the game's scroll gets
            // nothing meanwhile, so the tilt stays.
            Input.Press(KeyCode.Z);
            Host.Wheel(0.1f);
            Input.Release(KeyCode.Z);
            Input.Press(KeyCode.X);
            Host.Wheel(-0.2f);
            Input.Release(KeyCode.X);
            Assert.Equal(3f, WoodPoles.Lean(pole), 3);
            Assert.Equal(-6f, WoodPoles.Spin(pole), 3);
            Assert.Equal(3f, pole.heldRotationOffset, 3);
            WoodPoles.HeldLocal(2f, 3f, -6f, out _, out Quaternion turn);
            Assert.Equal(turn, look.localRotation);
            // The lean stops at 90 degrees.
            Input.Press(KeyCode.Z);
            Host.Wheel(10f);
            Assert.Equal(90f, WoodPoles.Lean(pole), 3);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TheHeldPoleIsDrawnLowToTheRightOfTheHand()
        {
            GoPointer hand = Host.Hand(throwBack: true);
            ShipItem pole = Pick(hand);
            Transform look = pole.transform.Find(WoodPoles.HeldLookName);
            Assert.True(look.gameObject.activeSelf);
            Assert.False(pole.GetComponent<MeshRenderer>().enabled);
            Bounds drawn = World(look);
            Assert.Equal(1.6f, drawn.max.y, 3);
            Assert.True(drawn.min.x >= 0.3f - 1e-3f);
            Host.Tap(KeyCode.T);
            Assert.False(look.gameObject.activeSelf);
            Assert.True(pole.GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void ALooseRodIsLeftWhereItsHeldLookShowsItLiftedOutOfTheFloor()
        {
            GoPointer hand = Host.Hand(throwBack: true);
            ShipItem pole = Pick(hand);
            Transform look = pole.transform.Find(WoodPoles.HeldLookName);
            GameObject floor = new GameObject("floor");
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
            EngineLoop.Frame();
            Pose shown = new Pose(look.position, look.rotation);
            Assert.True(World(look).min.y < -0.2f);
            Host.Tap(KeyCode.T);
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
            GoPointer hand = Host.Hand(throwBack: true);
            global::Settings.controlsTextEnabled = false;
            ShipItem pole = Pick(hand);
            Assert.Equal("Wood pole 2.0 m (Q/E: length, O/L: diameter)", Host.Notice());
            global::Settings.controlsTextEnabled = true;
            EngineLoop.Frame();
            Assert.Equal("wood pole 2.0 m", PoleText.Text.text);
            Assert.True(PoleText.Text.transform.parent.gameObject.activeSelf);
            Host.Tap(KeyCode.O);
            Host.Wheel(2.5f);
            Assert.Equal("wood pole 2.0 m x 9.6 cm, tilt +3 deg", PoleText.Text.text);
            string controls = Host.Text(hand, "controlsText");
            Assert.Contains("length", controls);
            Assert.Contains("diameter", controls);
            Assert.Equal(new[] { "Q/E", "O/L" }, RodHints.Boxes.Take(2).Select(b => b.text));
            Assert.True(RodHints.Boxes[0].gameObject.activeSelf);
            Host.Tap(KeyCode.T);
            Assert.False(PoleText.Text.transform.parent.gameObject.activeSelf);
            Assert.False(RodHints.Boxes[0].gameObject.activeSelf);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ThePolesLookTextShowsItsSize()
        {
            GoPointer hand = Host.Hand(throwBack: true);
            ShipItem pole = Pick(hand);
            Host.Tap(KeyCode.O);
            Host.Tap(KeyCode.T);
            hand.transform.rotation = Quaternion.LookRotation(pole.transform.TransformPoint(new Vector3(0f, 0f, -1f)) - hand.transform.position);
            EngineLoop.Frame();
            Assert.Equal("2.0 m x 9.6 cm", pole.description);
            Assert.Contains("2.0 m x 9.6 cm", Host.Text(hand, "descriptionText"));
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

        /// <summary>A bought pole lying across the view 1 m ahead, picked up with the Activate key.</summary>
        private static ShipItem Pick(GoPointer hand) => Pick(hand, Host.Lay(hand));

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
