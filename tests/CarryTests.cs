// Carrying what is nailed on a pole or plank, and floating wood (JOBS E1-E6): poles from the game's
// prefab directory with things nailed on them, picked up, carried, dropped and floated by the
// player's hand, the engine's steps and the ocean.
using System.Linq;
using CalneNia;
using Crest;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CalneNia.Tests
{
    public class CarryTests
    {
        [Fact]
        public void APoleIsPickedUpWithWhatIsNailedOnItAndLetsGoWhatIsOnlyAttached()
        {
            GoPointer hand = Host.Hand(throwBack: false);
            ShipItem pole = Host.Lay(hand);
            ShipItem lamp = OnTop(pole, 0.5f, nailed: true);
            ShipItem next = Behind(pole);
            ShipItem loose = OnTop(pole, 1.5f, nailed: false);
            // A lamp hook nailed under the pole, with a lamp hanging from it.
            ShipItem hook = Made<ShipItemLampHook>(pole.transform.TransformPoint(new Vector3(0f, -WoodPoles.Diameter(pole) / 2f, -1.2f)), Vector3.up);
            hook.nailed = true;
            ShipItem hanging = Made<ShipItem>(hook.transform.position + Vector3.down * 0.2f, Vector3.forward);
            hanging.gameObject.AddComponent<HangableItem>().ConnectJoint(hook.itemRigidbodyC.GetComponent<Collider>());
            Pick(hand, pole);

            PoleCarry.Load load = PoleCarry.Of(pole);
            Assert.Equal(4, load.things.Count);
            Assert.True(PoleCarry.Riding(lamp));
            Assert.True(PoleCarry.Riding(next));
            Assert.Same(hook, load.things.Single(t => t.item == hanging && t.hung).hook);
            Assert.False(PoleCarry.Riding(loose));
            Assert.False(loose.itemRigidbodyC.attached);
            // The pole nailed end to end lengthens the reach and adds its mass.
            Assert.Equal(4f, load.reach, 3);
            Assert.Equal(pole.mass + next.mass, load.mass, 3);
            Assert.Contains("Info: Wood pole picked up with 3 locked thing(s) on it, 1 hung on its hooks, 1 not locked let go, reach 4.0 m.", Host.Log);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void APoleWithNothingLockedOnItIsCarriedAlone()
        {
            GoPointer hand = Host.Hand(throwBack: false);
            ShipItem pole = Host.Lay(hand);
            ShipItem loose = OnTop(pole, 0.5f, nailed: false);
            Pick(hand, pole);
            Assert.Null(PoleCarry.Of(pole));
            Assert.False(PoleCarry.Active);
            Assert.False(loose.itemRigidbodyC.attached);
            Assert.Contains("Info: Wood pole picked up: 1 thing(s) on it not locked, let go.", Host.Log);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TheCarriedGroupFollowsThePoleStepByStepAndFrameByFrameAndChangesBoatWithIt()
        {
            GoPointer hand = Host.Hand(throwBack: false);
            ShipItem pole = Host.Lay(hand);
            ShipItem lamp = OnTop(pole, 0.5f, nailed: true);
            ShipItem next = Behind(pole);
            Pick(hand, pole);
            PoleCarry.Thing thing = PoleCarry.Of(pole).things.Single(t => t.item == lamp);

            // The hand turns: before the frame is drawn, the lamp sits at its place on the pole.
            hand.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
            Transform frame = pole.transform.Find(WoodPoles.HeldLookName);
            EngineLoop.Frame();
            Assert.Equal(frame.TransformPoint(thing.at), lamp.transform.position, new Host.Near(1e-4f));
            // The next fixed steps lay the lamp's body there too.
            EngineLoop.Frames(2);
            Assert.Equal(frame.TransformPoint(thing.at), lamp.itemRigidbodyC.transform.position, new Host.Near(1e-4f));
            // While held, the riders' bodies are triggers, and the pole's box and body take the
            // group's reach and mass.
            Assert.All(lamp.itemRigidbodyC.GetComponentsInChildren<Collider>(true), c => Assert.True(c.isTrigger));
            Assert.Equal(4f, pole.itemRigidbodyC.GetComponent<BoxCollider>().size.z, 3);
            Assert.Equal(-2f, pole.itemRigidbodyC.GetComponent<BoxCollider>().center.z, 3);
            Assert.Equal(PoleCarry.Of(pole).mass, pole.itemRigidbodyC.GetBody().mass, 3);

            // The pole boards a boat: its riders go with it at the next step.
            Transform deck = Host.Boat();
            AccessTools.Method(typeof(ShipItem), "EnterBoat").Invoke(pole, new object[] { deck.GetComponentInChildren<BoatEmbarkCollider>().GetComponent<Collider>() });
            EngineLoop.Frames(2);
            Assert.Same(deck, lamp.currentActualBoat);
            Assert.Same(deck, next.currentActualBoat);
            Assert.Equal(frame.TransformPoint(thing.at), lamp.transform.position, new Host.Near(1e-4f));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void AimingALoadedPoleShowsTheGhostsOfItsRidersWhereTheyWouldLand()
        {
            GoPointer hand = Host.Hand(throwBack: false);
            ShipItem pole = Host.Lay(hand);
            ShipItem lamp = OnTop(pole, 0.5f, nailed: true);
            Pick(hand, pole);
            PoleCarry.Thing thing = PoleCarry.Of(pole).things.Single();
            // A wall ahead of the held pole: the game aims it there and shows the targeter.
            Host.Wall(new Vector3(2.05f, 1.6f, 1f));
            EngineLoop.Frames(2);

            GoPointerTargeter targeter = hand.GetTargeter();
            Vector3 at = (Vector3)AccessTools.Field(typeof(GoPointerTargeter), "activePos").GetValue(targeter);
            Quaternion turn = (Quaternion)AccessTools.Field(typeof(GoPointerTargeter), "activeRot").GetValue(targeter);
            Assert.Equal(Time.frameCount, PoleGhost.ShownFrame);
            var shown = Assert.Single(PoleGhost.Shown);
            Assert.Same(lamp, shown.Key);
            Assert.Equal(at + turn * thing.at, shown.Value.position, new Host.Near(1e-4f));
            Assert.Equal(1, PoleGhost.Parts);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ADroppedGroupFloatsWithTheHandsUpSideAndTakesInWhatIsAttachedOntoIt()
        {
            GoPointer hand = Host.Hand(throwBack: false);
            ShipItem pole = Host.Lay(hand);
            OnTop(pole, 0.5f, nailed: true);
            Pick(hand, pole);
            // Turned a quarter about its axis in the hand, and let go.
            Host.Wheel(75f);
            Host.Tap(KeyCode.T);
            PoleCarry.Load load = PoleCarry.Of(pole);
            Assert.NotNull(load);
            Assert.Equal(1f, Mathf.Abs(load.up.x));
            Assert.Equal(0f, RodFloatPatch.righting(RodFloatPatch.floater(pole.itemRigidbodyC)));
            Assert.Contains(Host.Log, l => l.StartsWith("Info: Wood pole dropped with 1 thing(s) on it: it floats with (" + load.up.x.ToString("F0")));

            // A lamp attached to the block right over the loose pole becomes part of the group.
            Vector3 axis = Block(hand, pole, 1f, out Vector3 face);
            ShipItem hung = Lamp(axis + face * 0.5f, -face);
            hung.wallAttachment = true;
            hand.transform.rotation = Quaternion.LookRotation(hung.transform.position - hand.transform.position);
            EngineLoop.Frame();
            Pick(hand, hung);
            Assert.Same(hung, hand.GetHeldItem());
            EngineLoop.Frames(2);
            Host.Tap(KeyCode.T);
            Assert.True(hung.itemRigidbodyC.attached);
            Assert.Same(pole, PoleCarry.BaseOf(hung));
            Assert.Equal(2, load.things.Count);
            Assert.Contains(Host.Log, l => l.Contains(" attached onto a loose group: it rides with it (2 thing(s) on its base)."));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void AGroupAttachedToAWallEndsThereWithItsThingsStillNailed()
        {
            GoPointer hand = Host.Hand(throwBack: false);
            ShipItem pole = Host.Lay(hand);
            ShipItem lamp = OnTop(pole, 0.5f, nailed: true);
            ShipItem next = Behind(pole);
            Pick(hand, pole);
            PoleCarry.Thing thing = PoleCarry.Of(pole).things.Single(t => t.item == lamp);
            Host.Wall(new Vector3(2.05f, 1.6f, 1f));
            EngineLoop.Frames(2);
            Host.Tap(KeyCode.T);
            EngineLoop.Frames(2);
            Assert.True(pole.itemRigidbodyC.attached);
            // The riders were laid out at the pole's new place before the group ended.
            Assert.Null(PoleCarry.Of(pole));
            Assert.False(PoleCarry.Riding(lamp));
            Assert.True(lamp.nailed);
            Assert.True(next.nailed);
            Assert.Equal(pole.transform.TransformPoint(thing.at), lamp.transform.position, new Host.Near(1e-4f));
            // The pole's box is back to its own length.
            Assert.Equal(2f, pole.itemRigidbodyC.GetComponent<BoxCollider>().size.z, 3);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ALoadedPoleAttachedOntoALooseGroupBringsItsOwnThingsIntoIt()
        {
            GoPointer hand = Host.Hand(throwBack: false);
            ShipItem pole = Host.Lay(hand);
            OnTop(pole, 0.5f, nailed: true);
            Pick(hand, pole);
            Host.Tap(KeyCode.T);
            Vector3 axis = Block(hand, pole, 1.5f, out Vector3 face);

            // A second pole held out from it, with a lamp nailed on its side.
            ShipItem post = Object.Instantiate(WoodPoles.Template, axis + face * 0.35f, Quaternion.LookRotation(-face, pole.transform.forward)).GetComponent<ShipItem>();
            post.sold = true;
            EngineLoop.Frame();
            ShipItem lamp = Lamp(post.transform.TransformPoint(new Vector3(0f, WoodPoles.Diameter(post) / 2f, -1f)), -post.transform.up);
            lamp.nailed = true;
            lamp.itemRigidbodyC.attached = true;
            hand.transform.rotation = Quaternion.LookRotation(post.transform.TransformPoint(new Vector3(0f, 0f, -1.5f)) - hand.transform.position);
            EngineLoop.Frame();
            Pick(hand, post);
            Assert.True(PoleCarry.Carries(post));
            EngineLoop.Frames(2);
            Host.Tap(KeyCode.T);
            Assert.True(post.itemRigidbodyC.attached);
            Assert.Same(pole, PoleCarry.BaseOf(post));
            Assert.Same(pole, PoleCarry.BaseOf(lamp));
            Assert.Null(PoleCarry.Of(post));
            Assert.Contains("Info: Wood pole attached onto a loose group: it rides with it, with the 1 thing(s) it carried (3 thing(s) on its base).", Host.Log);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void APoleStowedOrDestroyedLetsItsLoadGo()
        {
            GoPointer hand = Host.Hand(throwBack: false);
            ShipItem pole = Host.Lay(hand);
            ShipItem lamp = OnTop(pole, 0.5f, nailed: true);
            Pick(hand, pole);
            // A loaded pole that is destroyed in the hand lets go at once.
            pole.DestroyItem();
            Assert.False(PoleCarry.Active);
            Assert.False(lamp.nailed);
            Assert.False(lamp.itemRigidbodyC.attached);
            Assert.Contains("Info: A wood pole was removed or put away: 1 thing(s) on it let go.", Host.Log);

            // Into an inventory slot: the next step lets the lamp go.
            Host.Log.Clear();
            EngineLoop.Frame();
            pole = Host.Lay(hand);
            lamp = OnTop(pole, 0.5f, nailed: true);
            Pick(hand, pole);
            Assert.True(PoleCarry.Carries(pole));
            GPButtonInventorySlot slot = new GameObject("slot").AddComponent<GPButtonInventorySlot>();
            slot.InsertItem(pole);
            EngineLoop.Frames(2);
            Assert.False(PoleCarry.Active);
            Assert.False(lamp.nailed);
            Assert.False(lamp.itemRigidbodyC.attached);
            Assert.Contains("Info: A wood pole was removed or put away: 1 thing(s) on it let go.", Host.Log);

            // A pole taken out of a crate is picked up in the same frame: it carries nothing.
            pole = Host.Lay(hand);
            lamp = OnTop(pole, 0.5f, nailed: true);
            CrateInventory crate = new GameObject("crate").AddComponent<CrateInventory>();
            crate.InsertItem(pole);
            crate.WithdrawItem(pole);
            hand.PickUpItem(pole);
            Assert.False(PoleCarry.Carries(pole));
            Assert.True(lamp.nailed);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void WoodFloatsWhereItsLiftFromTheWaterHeightBearsItsWeight()
        {
            Host.Hand(throwBack: false);
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            new GameObject("ocean").AddComponent<OceanRenderer>();
            ShipItem pole = Object.Instantiate(WoodPoles.Template, new Vector3(0f, -0.5f, 5f), Quaternion.identity).GetComponent<ShipItem>();
            pole.sold = true;
            SimpleFloatingObject floater = RodFloatPatch.floater(pole.itemRigidbodyC);
            floater._buoyancyCoeff = 20f;
            pole.itemRigidbodyC.UpdateMass();
            Assert.NotNull(pole.itemRigidbodyC.GetComponent<RodHeave>());
            Assert.Equal(8f, RodFloatPatch.righting(floater));
            EngineLoop.Frames(600);
            // Three float points share the lift; it grows with the cube of the depth, so the pole
            // rests where 20 d^3 = 9.81, and the vertical drag has stilled it.
            Rigidbody body = pole.itemRigidbodyC.GetBody();
            Assert.Equal(-(float)System.Math.Pow(9.81 / 20, 1.0 / 3), body.position.y, 2);
            Assert.Equal(0f, body.velocity.y, 2);
            Assert.True((bool)AccessTools.Field(typeof(SimpleFloatingObject), "_inWater").GetValue(floater));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ADroppedGroupTippedInTheWaterRightsItselfOntoTheSideItWasDroppedWith()
        {
            // Two poles nailed end to end: the group's weight lies on its axis.
            GoPointer hand = Host.Hand(throwBack: false);
            ShipItem pole = Host.Lay(hand);
            Behind(pole);
            Pick(hand, pole);
            Host.Wheel(75f);
            Host.Tap(KeyCode.T);
            Vector3 up = PoleCarry.Of(pole).up;
            Rigidbody body = pole.itemRigidbodyC.GetBody();
            SimpleFloatingObject floater = RodFloatPatch.floater(pole.itemRigidbodyC);
            floater._buoyancyCoeff = 20f;
            floater._dragInWaterRotational = 0.1f;
            // The sea rises over it, and a wave tips it 40 degrees about its axis.
            new GameObject("ocean").AddComponent<OceanRenderer>().transform.position = body.position + Vector3.up * 0.5f;
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            body.rotation = Quaternion.AngleAxis(40f, pole.transform.forward) * body.rotation;
            Assert.True(Vector3.Dot(body.rotation * up, Vector3.up) < 0.8f);
            EngineLoop.Frames(600);
            Assert.True(Vector3.Dot(body.rotation * up, Vector3.up) > 0.99f);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>A small block (no item) beside the loose pole, off to the side as the hand sees
        /// it, that the pole pierces so that its face lies 1 cm over the pole's side; returns the
        /// point on the pole's axis the given length back from its origin, and the face's normal.</summary>
        private static Vector3 Block(GoPointer hand, ShipItem pole, float back, out Vector3 face)
        {
            Vector3 axis = pole.transform.TransformPoint(new Vector3(0f, 0f, -back));
            face = Vector3.Cross(pole.transform.forward, hand.transform.position - axis).normalized;
            GameObject block = new GameObject("block");
            block.transform.SetPositionAndRotation(axis + face * (WoodPoles.Diameter(pole) / 2f + 0.01f - 0.05f), Quaternion.LookRotation(face));
            block.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.1f);
            return axis;
        }

        /// <summary>A second bought pole nailed on the end of the first, straight along it.</summary>
        private static ShipItem Behind(ShipItem pole)
        {
            ShipItem next = Object.Instantiate(WoodPoles.Template,
                pole.transform.TransformPoint(new Vector3(0f, 0f, -2f)), pole.transform.rotation).GetComponent<ShipItem>();
            next.sold = true;
            next.nailed = true;
            EngineLoop.Frame();
            return next;
        }

        /// <summary>A lamp on the pole's upper side, the given length back from its origin, nailed
        /// or only attached as a wall item.</summary>
        private static ShipItem OnTop(ShipItem pole, float back, bool nailed)
        {
            ShipItem lamp = Lamp(pole.transform.TransformPoint(new Vector3(0f, WoodPoles.Diameter(pole) / 2f, -back)), Vector3.down);
            lamp.nailed = nailed;
            lamp.wallAttachment = !nailed;
            lamp.itemRigidbodyC.attached = true;
            EngineLoop.Frame();
            return lamp;
        }

        /// <summary>A small bought item (the game's item 120) at the point, facing the given way.</summary>
        private static ShipItem Lamp(Vector3 at, Vector3 facing)
        {
            ShipItem lamp = Object.Instantiate(PrefabsDirectory.instance.directory[120], at, Quaternion.LookRotation(facing)).GetComponent<ShipItem>();
            lamp.GetComponent<BoxCollider>().size = Vector3.one * 0.1f;
            lamp.gameObject.SetActive(true);
            lamp.sold = true;
            EngineLoop.Frame();
            return lamp;
        }

        /// <summary>A small bought item of the given kind at the point, facing the given way.</summary>
        private static T Made<T>(Vector3 at, Vector3 facing) where T : ShipItem
        {
            GameObject thing = new GameObject(typeof(T).Name);
            thing.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
            thing.transform.SetPositionAndRotation(at, Quaternion.LookRotation(facing));
            thing.AddComponent<SaveablePrefab>();
            T item = thing.AddComponent<T>();
            item.sold = true;
            EngineLoop.Frame();
            return item;
        }

        /// <summary>The item the view is on, picked up with the Activate key.</summary>
        private static void Pick(GoPointer hand, ShipItem item)
        {
            Input.Press(KeyCode.F);
            EngineLoop.Frame();
            Input.Release(KeyCode.F);
            Assert.Same(item, hand.GetHeldItem());
        }
    }
}
