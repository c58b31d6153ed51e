// Canvas tarps (JOBS G1-G10, the tarp parts of A2 and A5, J1): the pack registered and stocked,
// tarps tied, untied, recoloured, mended, nailed, worn, covering and cutting a ship's rain, as a
// player's hand drives them through the patched game.
using System.Linq;
using CalneNia;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CalneNia.Tests
{
    /// <summary>
    /// Each test builds its world through Up and then acts as the player would, pointing the hand
    /// at a spot with Host.Down and pressing keys with Host.Tap or Input. It then checks the tarp
    /// state, the notice text, the prompt text and the log. xUnit makes a new instance for every
    /// test, so the notice and controls fields belong to that test alone.
    /// </summary>
    public class TarpTests : System.IDisposable
    {
        /// <summary>
        /// Up binds these two keys to the game's Activate and AltActivate inputs. Use unties and
        /// picks up, and Alt ties, recolours, mends and hammers.
        /// </summary>
        private const KeyCode Use = KeyCode.F, Alt = KeyCode.G;
        /// <summary>
        /// The corners of a 2 m square lie on top of the ground that Up builds, because that box is
        /// centred at y -0.5 and is 1 m high. They are listed in order around the edge, so tying
        /// them in turn gives a four-cornered tarp.
        /// </summary>
        private static readonly Vector3[] Square = { new Vector3(0f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(2f, 0f, 2f), new Vector3(0f, 0f, 2f) };

        /// <summary>
        /// Up puts Brick first in the prefab directory's sail colours. The recolour test expects a
        /// tarp stepped to colour "1" to take it.
        /// </summary>
        private static readonly Color Brick = new Color(0.6f, 0.2f, 0.1f);
        /// <summary>
        /// These are the text meshes that Up puts into the private fields of NotificationUi and
        /// LookUI by reflection. Tests read the shown notice and the control prompt from them.
        /// </summary>
        private TextMesh notice, controls;

        [Fact]
        public void PackRegistersInItsSlot()
        {
            Host.Start();
            PrefabsDirectory prefabs = Host.Prefabs();
            Assert.True(Tarps.Registered);
            // The pack template must sit in the directory at exactly Tarps.PackIndex, and its name
            // must start with that index.
            GameObject pack = prefabs.directory[Tarps.PackIndex];
            Assert.Same(Tarps.PackTemplate, pack);
            Assert.Equal(Tarps.PackIndex + " canvas pack", pack.name);
            Assert.Equal(Rules.TarpFullHealth, pack.GetComponent<ShipItem>().health);
            // The pack has no Good component.
            Assert.Null(pack.GetComponent<Good>());
            Assert.Contains("Info: Registered canvas pack (" + Tarps.PackIndex + ").", Host.Log);
        }

        [Fact]
        public void ATakenSlotDisablesTarps()
        {
            Host.Start();
            // The test builds a directory of its own that is just long enough to reach PackIndex.
            // Slots 120 and 217 are filled, and the pack's slot is already held by a foreign
            // object.
            PrefabsDirectory prefabs = new GameObject("prefabs").AddComponent<PrefabsDirectory>();
            prefabs.directory = new GameObject[Tarps.PackIndex + 1];
            prefabs.directory[120] = Host.Prefab("120 item", false);
            prefabs.directory[217] = Host.Prefab("217 lumber", false);
            prefabs.directory[Tarps.PackIndex] = new GameObject("other mod");
            // Registration is checked after two frames. The foreign object must be left in place
            // and the tarps turned off.
            EngineLoop.Frames(2);
            Assert.False(Tarps.Registered);
            Assert.Equal("other mod", prefabs.directory[Tarps.PackIndex].name);
            Assert.Contains("Error: Prefab slot " + Tarps.PackIndex + " is used by another mod; canvas tarps are disabled.", Host.Log);
        }

        [Fact]
        public void ShopsStockPacksBesideTheirOwn()
        {
            Host.Start();
            PrefabsDirectory prefabs = Host.Prefabs();
            GameObject shop = new GameObject("shop");
            // The shop stays inactive while its trigger room and spawner are added. Unity runs
            // Awake and OnEnable only when the object becomes active, so ShopArea wakes with its
            // own stock already in place.
            shop.SetActive(false);
            BoxCollider room = shop.AddComponent<BoxCollider>();
            room.isTrigger = true;
            room.size = new Vector3(6f, 2f, 2f);
            GameObject own = new GameObject("spawner");
            own.transform.SetParent(shop.transform, false);
            // The shop's own stock is prefab 120. The assertions expect a canvas pack to be added
            // beside it.
            own.AddComponent<ShopItemSpawner>().itemPrefab = prefabs.directory[120];
            ShopArea area = shop.AddComponent<ShopArea>();
            shop.SetActive(true);
            EngineLoop.Frame();
            Assert.Contains(area.itemsForSale, Tarps.IsPack);
            Assert.Contains("Info: Canvas packs for sale at shop.", Host.Log);
        }

        [Fact]
        public void PackTiesATarpOnTheGroundCornerByCorner()
        {
            GoPointer hand = Up();
            ShipItem pack = Pack(hand);
            EngineLoop.Frame();
            // After one frame the held pack sits at PackHoldPatch.Hold, taken in the hand's local
            // space.
            Assert.Equal(hand.transform.TransformPoint(PackHoldPatch.Hold), pack.transform.position);
            Tie(hand, Square[0]);
            Assert.Equal("Canvas corner 1 tied; pick the next.", notice.text);
            Tie(hand, Square[1]);
            Tie(hand, Square[2]);
            // After three corners the notice offers two choices: a fourth corner, or the first
            // corner again to close a triangle.
            Assert.Equal("Canvas corner 3 tied; pick the fourth, or the first again for three.", notice.text);
            // Aimed at the fourth corner, the tarp shows as it would stand.
            Host.Down(hand, Square[3]);
            EngineLoop.Frame();
            MeshFilter preview = Object.FindObjectsOfType<MeshFilter>().Single(f => f.name == "canvas tarp preview");
            Assert.True(preview.gameObject.activeInHierarchy);
            // The preview mesh has 81 vertices when the hand is aimed at the fourth corner.
            Assert.Equal(9 * 9, preview.sharedMesh.vertexCount);
            Tie(hand, Square[3]);
            Tarp tarp = Assert.Single(Tarp.All);
            Assert.Equal(4, tarp.corners.Length);
            Assert.Equal(4, tarp.knots.Length);
            Assert.False(tarp.onShip);
            Assert.Equal("Canvas tarp tied (100%).", notice.text);
            Assert.Contains("Info: Canvas tarp tied: 4 corners ashore, health 100.", Host.Log);
            // Tying the last corner uses up the pack. The hand is left empty and the preview is
            // hidden.
            Assert.Null(hand.GetHeldItem());
            Assert.False(preview.gameObject.activeInHierarchy);
            // Unity destroys objects at the end of the frame, so the pack only compares false
            // after one more frame.
            EngineLoop.Frame();
            Assert.False(pack);
        }

        [Fact]
        public void TyingRefusesBadCornersAndDropsWhenThePackLeaves()
        {
            GoPointer hand = Up();
            // This is a plain item that is not nailed. It is 0.2 m high, so its top is at y 0.2,
            // where the next tie is aimed.
            Item(new Vector3(5f, 0.1f, 5f));
            ShipItem pack = Pack(hand);
            Tie(hand, new Vector3(5f, 0.2f, 5f));
            Assert.Equal("Tie the canvas to the deck, the ground or something nailed down.", notice.text);
            // With the hand 9 m above the ground, Alt is tapped with no Down. Nothing is in reach,
            // so a different refusal is shown.
            hand.transform.position = new Vector3(0f, 9f, 0f);
            Host.Tap(Alt);
            Assert.Equal("Nothing within reach to tie the canvas to.", notice.text);
            Tie(hand, Square[0]);
            // A corner 0.1 m from one that is already tied is refused.
            Tie(hand, Square[0] + new Vector3(0.1f, 0f, 0f));
            Assert.Equal("A corner is tied there already.", notice.text);
            Tie(hand, Square[1]);
            // Corners at x 0 and x 9 are 9 m apart. That is more than the 8 m in the notice, so
            // the whole tie is dropped and no tarp exists.
            Tie(hand, new Vector3(9f, 0f, 0f));
            Tie(hand, new Vector3(9f, 0f, 2f));
            Assert.Equal("A canvas tarp spans at most 8 m; start again.", notice.text);
            Assert.Empty(Tarp.All);
            // A new tie is begun. The pack is then dropped part way through, which cancels the tie
            // but leaves the pack in the world.
            Tie(hand, Square[0]);
            hand.DropItem();
            EngineLoop.Frame();
            Assert.Equal("Canvas tarp not tied: the pack left the hand.", notice.text);
            Assert.True(pack);
        }

        [Fact]
        public void ThreeCornersAndTheFirstAgainTieATriangle()
        {
            GoPointer hand = Up();
            Pack(hand);
            Tie(hand, Square[0]);
            Tie(hand, Square[1]);
            Tie(hand, Square[2]);
            // A point 0.1 m off the first corner counts as that corner, so three corners close the
            // tarp.
            Tie(hand, Square[0] + new Vector3(0.1f, 0f, 0.1f));
            Tarp tarp = Assert.Single(Tarp.All);
            Assert.Equal(3, tarp.corners.Length);
            // A triangular grid of 12 cells along its longest side (2.83 m).
            Assert.Equal(13 * 14 / 2, tarp.layout.points.Length);
            Assert.Equal("Canvas tarp tied (100%).", notice.text);
        }

        [Fact]
        public void ClickingAKnotUntiesTheTarpIntoAPack()
        {
            GoPointer hand = Up();
            Tarp tarp = Tied(hand);
            // Square[2] is the third corner tied, and the log names it as corner 3.
            Host.Down(hand, Square[2]);
            Host.Tap(Use);
            Assert.Empty(Tarp.All);
            Assert.Contains("Info: Canvas tarp untied at corner 3.", Host.Log);
            EngineLoop.Frame();
            Assert.False(tarp);
            // Untying gives back a sold pack at full health of 100.
            ShipItem pack = Object.FindObjectsOfType<ShipItem>().Single(i => Tarps.IsPack(i) && i.gameObject.activeInHierarchy);
            Assert.True(pack.sold);
            Assert.Equal(100f, pack.health);
        }

        [Fact]
        public void AltOnAKnotStepsItsColourAndTheSetting()
        {
            GoPointer hand = Up();
            Tarp tarp = Tied(hand);
            // A new tarp has the empty colour. One Alt on a knot steps it to "1" and also stores
            // choice 1 in the TarpColour setting.
            Assert.Equal("", tarp.colour);
            Host.Down(hand, Square[0]);
            Host.Tap(Alt);
            Assert.Equal("1", tarp.colour);
            Assert.Equal(Rules.TarpColourChoices[1], Settings.TarpColour.Value);
            Assert.Contains("Info: Canvas tarp recoloured: " + Rules.TarpColourChoices[1] + ".", Host.Log);
            // With colour "1" the tarp takes Brick, the first of the sail colours that Up set.
            Assert.Equal(Brick, tarp.material.color);
        }

        [Fact]
        public void KnotPromptsFollowTheHand()
        {
            GoPointer hand = Up();
            Tarp tarp = Tied(hand);
            Host.Down(hand, Square[0]);
            EngineLoop.Frame();
            // The knot prompt depends on what the hand holds. An empty hand gets Change, a pack
            // gets Repair, a hammer gets the nail prompts, and a pack on a nailed tarp gets
            // NailedRepair.
            Assert.Equal(TarpKnotHint.Change, controls.text);
            Pack(hand);
            EngineLoop.Frame();
            Assert.Equal(TarpKnotHint.Repair, controls.text);
            // The pack is put down out of the way.
            Host.Down(hand, new Vector3(10f, 0f, 10f));
            EngineLoop.Frames(2);
            hand.DropItem();
            Hammer(hand);
            Host.Down(hand, Square[0]);
            EngineLoop.Frame();
            Assert.Equal(KnotNails.Lock, controls.text);
            Input.Press(Alt);
            // Holding Alt for 125 frames finishes the nailing, and the prompt then turns to
            // Unlock.
            EngineLoop.Frames(125);
            Input.Release(Alt);
            EngineLoop.Frame();
            Assert.Equal(KnotNails.Unlock, controls.text);
            hand.DropItem();
            Pack(hand);
            EngineLoop.Frame();
            Assert.Equal(TarpKnotHint.NailedRepair, controls.text);
        }

        [Fact]
        public void PackMendsAWornTarp()
        {
            GoPointer hand = Up();
            // With wear on, health falls by 10 per day in these numbers: 3 days take 100 to 70.
            Settings.TarpWear.Value = true;
            Tarp tarp = Tied(hand);
            GameState.day += 3;
            Assert.Equal(70f, tarp.Health, 3);
            ShipItem pack = Pack(hand);
            Host.Down(hand, Square[1]);
            // Mending moves health from the pack to the tarp. The tarp goes from 70 to 100, which
            // costs 30, so the pack keeps 70.
            Host.Tap(Alt);
            Assert.Equal(100f, tarp.Health, 3);
            Assert.Equal("Canvas tarp mended to 100%; the pack has 70% left.", notice.text);
            Assert.Equal(70f, pack.health, 3);
            Host.Tap(Alt);
            Assert.Equal("This canvas tarp needs no mending.", notice.text);
            // Eight more days bring the tarp from 100 to 20. The pack's 70 lifts it to 90, and the
            // empty pack leaves the hand.
            GameState.day += 8;
            Host.Tap(Alt);
            Assert.Equal("Canvas tarp mended to 90%; the pack is used up.", notice.text);
            Assert.Null(hand.GetHeldItem());
            // Ten more days take 90 below zero, so the tarp tears on the next frame. A torn tarp
            // refuses mending.
            GameState.day += 10;
            EngineLoop.Frame();
            Assert.True(tarp.torn);
            Pack(hand);
            Host.Tap(Alt);
            Assert.Equal("This canvas is torn through; untie it and tie a new one.", notice.text);
        }

        [Fact]
        public void HammerHeldOnAKnotNailsTheTarpAndUnnailsItAtOnce()
        {
            GoPointer hand = Up();
            Tarp tarp = Tied(hand);
            ShipItemHammer hammer = Hammer(hand);
            float swing = hammer.heldRotationOffset;
            Host.Down(hand, Square[0]);
            Input.Press(Alt);
            // Holding Alt for 125 frames nails every knot. The hammer's swing offset must be back
            // at its starting value afterwards.
            EngineLoop.Frames(125);
            Input.Release(Alt);
            EngineLoop.Frame();
            Assert.True(tarp.nailed);
            Assert.Equal(swing, hammer.heldRotationOffset);
            Assert.Contains("Info: Canvas tarp nailed: all 4 knots.", Host.Log);
            // A nailed tarp's knots are out of an empty hand's reach.
            hand.DropItem();
            EngineLoop.Frame();
            // Once the hand is empty, neither Use nor Alt reaches a nailed knot. The tarp stays
            // tied and its colour stays unchanged.
            Host.Tap(Use);
            Host.Tap(Alt);
            Assert.Single(Tarp.All);
            Assert.Equal("", tarp.colour);
            hand.PickUpItem(hammer);
            // Un-nailing takes a single Alt tap with the hammer, with no hold.
            Host.Tap(Alt);
            Assert.False(tarp.nailed);
            Assert.Contains("Info: Canvas tarp un-nailed: its knots can be untied again.", Host.Log);
        }

        [Fact]
        public void AnUnfinishedHammerSessionEndsAndRestoresTheSwing()
        {
            GoPointer hand = Up();
            Tarp tarp = Tied(hand);
            ShipItemHammer hammer = Hammer(hand);
            float swing = hammer.heldRotationOffset;
            Host.Down(hand, Square[0]);
            Input.Press(Alt);
            EngineLoop.Frames(30);
            // After 30 frames of holding, the swing offset has moved. Three frames after release
            // it must be restored, with nothing nailed.
            Assert.NotEqual(swing, hammer.heldRotationOffset);
            Input.Release(Alt);
            EngineLoop.Frames(3);
            Assert.Equal(swing, hammer.heldRotationOffset);
            Assert.False(tarp.nailed);
        }

        [Fact]
        public void TarpsWearFadeRebaseAndTear()
        {
            GoPointer hand = Up();
            Settings.TarpWear.Value = true;
            Tarp tarp = Tied(hand);
            Color fresh = tarp.material.color;
            // Five days of wear take health to 50. The material colour changes as it wears.
            GameState.day += 5;
            EngineLoop.Frame();
            Assert.Equal(50f, tarp.Health, 3);
            Assert.NotEqual(fresh, tarp.material.color);
            // Wearing off keeps the wear so far, and the clock stands still.
            Settings.TarpWear.Value = false;
            GameState.day += 5;
            Assert.Equal(50f, tarp.Health, 3);
            Settings.TarpWear.Value = true;
            GameState.day += 5;
            EngineLoop.Frame();
            Assert.True(tarp.torn);
            Assert.Contains("Info: Canvas tarp worn through and torn; it covers nothing now.", Host.Log);
            // Untied, a torn tarp gives no pack back.
            Host.Down(hand, Square[0]);
            // Untying a torn tarp throws it away, and no active pack appears.
            Host.Tap(Use);
            Assert.Empty(Tarp.All);
            Assert.Equal("The torn canvas is thrown away.", notice.text);
            Assert.DoesNotContain(Object.FindObjectsOfType<ShipItem>(), i => Tarps.IsPack(i) && i.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ASettledTarpCoversTheCargoUnderItUntilItTears()
        {
            GoPointer hand = Up();
            // Gravity is off so the posts and cargo stay where they are placed. The save manager,
            // the sun at 8 and a new game set the game running.
            Physics.gravity = Vector3.zero;
            new GameObject("saves").AddComponent<SaveLoadManager>();
            new GameObject("sun").AddComponent<Sun>().globalTime = 8f;
            new GameObject("menu").AddComponent<StartMenu>().StartNewGame();
            Settings.WaterDamage.Value = true;
            Settings.CoverHint.Value = true;
            // Four nailed posts 2 m high hold the corners over the cargo.
            foreach (Vector3 corner in Square) Item(corner + new Vector3(0f, 1f, 0f), true, 2f).nailed = true;
            Tied(hand, new Vector3(0f, 2f, 0f));
            // The cargo is a copy of prefab 120, placed under the middle of the tarp. It gets a
            // unit-sized mesh and goods index 5 so it counts as cargo.
            GameObject copy = Object.Instantiate(PrefabsDirectory.instance.directory[120], new Vector3(1f, 0.5f, 1f), Quaternion.identity);
            copy.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "cargo", bounds = new Bounds(Vector3.zero, Vector3.one) };
            copy.GetComponent<Good>().index = 5;
            ShipItem cargo = copy.GetComponent<ShipItem>();
            cargo.sold = true;
            copy.SetActive(true);
            // After 10 frames the cover shown is still 0%. After 130 more frames the cloth has
            // settled and the cover reads 100%.
            EngineLoop.Frames(10);
            Assert.EndsWith("\nCover: 0%", cargo.description);
            EngineLoop.Frames(130);
            Assert.EndsWith("\nCover: 100%", cargo.description);
            // Torn, it covers nothing.
            Settings.TarpWear.Value = true;
            // Ten days at 10 per day wear the full 100 away. The tarp tears and the cover falls
            // back to 0%.
            GameState.day += 10;
            EngineLoop.Frames(5);
            Assert.True(Tarp.All.Single().torn);
            Assert.EndsWith("\nCover: 0%", cargo.description);
        }

        [Fact]
        public void ShipTarpsCutTheRainIntoTheHull()
        {
            GoPointer hand = Up();
            // Boat builds a deck whose floor top is at y 1 around x 10. A tarp tied there with a
            // shift of (10, 1, 0) lands on the ship and is parented to the deck.
            BoatDamage boat = Boat(out Transform deck);
            GameState.currentBoat = deck;
            Tarp tarp = Tied(hand, new Vector3(10f, 1f, 0f));
            Assert.True(tarp.onShip);
            Assert.Same(deck, tarp.transform.parent);
            EngineLoop.Frame();
            // The expected cut comes from Rules for a single tarp's rain. It must be above zero
            // and equal the boat's reduction after one frame.
            float cut = Rules.ShipTarpRain(new[] { Rules.TarpRain(4f, 1f) });
            Assert.True(cut > 0f);
            Assert.Equal(cut, boat.rainIntakeReduction, 4);
            Assert.Contains(Host.Log, l => l.StartsWith("Info: Canvas tarps on boat cut the rain into its hull by "));
            // The game refreshing the boat's parts puts the tarps' cut back once.
            boat.GetComponent<BoatCustomParts>().RefreshParts();
            Assert.Equal(cut, boat.rainIntakeReduction, 4);
            // Untied, its cut goes and its pack comes back aboard.
            Host.Down(hand, new Vector3(10f, 1f, 0f));
            // Untying on deck takes the boat's reduction to zero. The returned pack belongs to the
            // deck's boat.
            Host.Tap(Use);
            Assert.Equal(0f, boat.rainIntakeReduction, 4);
            ShipItem pack = Object.FindObjectsOfType<ShipItem>().Single(i => Tarps.IsPack(i) && i.gameObject.activeInHierarchy);
            Assert.Same(deck, pack.currentActualBoat);
        }

        [Fact]
        public void TarpsComeUntiedWhenTheirHolderIsUnnailedOrRemoved()
        {
            GoPointer hand = Up();
            // The post is a crate spanning y 0 to 0.2, so the first corner is aimed just above it.
            ShipItem post = Item(new Vector3(0f, 0.1f, 0f), true);
            post.nailed = true;
            // The second holder is a plain item that has been nailed. It is used for the removal
            // case below.
            ShipItem other = Item(new Vector3(4f, 0.1f, 0f));
            other.nailed = true;
            Pack(hand);
            Tie(hand, new Vector3(0f, 0.3f, 0f));
            Tie(hand, Square[1]);
            Tie(hand, Square[2]);
            Tie(hand, Square[3]);
            Assert.Single(Tarp.All);
            Hammer(hand);
            Host.Down(hand, new Vector3(0.15f, 0.3f, 0.15f));
            // A single hammer tap on the nailed post un-nails it. Every tarp tied to it is untied,
            // and the count appears in the log.
            Host.Tap(Alt);
            Assert.False(post.nailed);
            Assert.Empty(Tarp.All);
            Assert.Contains("Info: Hammer un-nailed " + post.name + ": 1 canvas tarp(s) untied from it.", Host.Log);
            // A nailed holder removed takes its tarp down with it.
            hand.DropItem();
            EngineLoop.Frame();
            // The pack given back by the untie is picked up again to tie a second tarp.
            ShipItem pack = Object.FindObjectsOfType<ShipItem>().First(i => Tarps.IsPack(i) && i.gameObject.activeInHierarchy);
            hand.PickUpItem(pack);
            Tie(hand, new Vector3(4f, 0.3f, 0f));
            Tie(hand, new Vector3(6f, 0f, 0f));
            Tie(hand, new Vector3(6f, 0f, 2f));
            Tie(hand, new Vector3(4f, 0f, 2f));
            Assert.Single(Tarp.All);
            // Destroying a nailed holder that a corner is tied to removes the tarp.
            other.DestroyItem();
            Assert.Empty(Tarp.All);
        }

        [Fact]
        public void NailedPolesUnderATarpHoldItUp()
        {
            GoPointer hand = Up();
            Tarp tarp = Tied(hand);
            // A pole lying across the tarp's middle (it runs from its origin along its back).
            ShipItem pole = Object.Instantiate(WoodPoles.Template, new Vector3(1f, 0.05f, 2f), Quaternion.identity).GetComponent<ShipItem>();
            pole.sold = true;
            Hammer(hand);
            Host.Down(hand, new Vector3(1f, 0.05f, 1f));
            // A hammer tap on the pole nails it. The tarp's cloth then gets one capsule collider,
            // parented to the pole.
            Host.Tap(Alt);
            Assert.True(pole.nailed);
            CapsuleCollider tent = Assert.Single(tarp.cloth.capsuleColliders);
            Assert.Same(pole.transform, tent.transform.parent);
            // Un-nailed by the hammer, it lets go of the cloth; nailed again, it holds it up.
            Host.Tap(Alt);
            Assert.False(pole.nailed);
            Assert.Empty(tarp.cloth.capsuleColliders);
            Host.Tap(Alt);
            Assert.Single(tarp.cloth.capsuleColliders);
            // Removed, it lets go of the cloth; the tarp, tied to the ground, stays.
            pole.DestroyItem();
            Assert.Empty(tarp.cloth.capsuleColliders);
            Assert.Single(Tarp.All);
        }

        [Fact]
        public void CarryingOffWhatACornerIsTiedToUntiesTheTarp()
        {
            GoPointer hand = Up();
            Physics.gravity = Vector3.zero;
            new GameObject("saves").AddComponent<SaveLoadManager>();
            // The pole is turned 90 degrees about y, so its length runs along x.
            ShipItem pole = Object.Instantiate(WoodPoles.Template, new Vector3(6f, 0.05f, 0f), Quaternion.Euler(0f, 90f, 0f)).GetComponent<ShipItem>();
            pole.sold = true;
            // A small thing nailed on the pole's upper side, a quarter along.
            Vector3 on = pole.transform.TransformPoint(new Vector3(0f, WoodPoles.Diameter(pole) / 2f, -WoodPoles.Length(pole) / 4f));
            ShipItem rider = Object.Instantiate(PrefabsDirectory.instance.directory[120], on, Quaternion.LookRotation(Vector3.down)).GetComponent<ShipItem>();
            // The rider's box is shrunk to 0.1 m. It is nailed to the pole, and one frame lets it
            // settle before the first corner is tied to it.
            rider.GetComponent<BoxCollider>().size = Vector3.one * 0.1f;
            rider.gameObject.SetActive(true);
            rider.sold = true;
            rider.nailed = true;
            EngineLoop.Frame();
            Pack(hand);
            Tie(hand, on);
            Tie(hand, on + new Vector3(0f, 0f, 2f));
            Tie(hand, on + new Vector3(-2f, 0f, 2f));
            Tie(hand, on + new Vector3(-2f, 0f, 0f));
            Assert.Single(Tarp.All);
            // Use is aimed three quarters along the pole, away from the rider. The pole is picked
            // up with the rider locked on, and the tarp tied to the rider comes untied.
            Host.Down(hand, pole.transform.TransformPoint(new Vector3(0f, 0f, -0.75f * WoodPoles.Length(pole))));
            Host.Tap(Use);
            Assert.Same(pole, hand.GetHeldItem());
            Assert.Empty(Tarp.All);
            Assert.Contains(Host.Log, l => l.Contains(" picked up with 1 locked thing(s) on it") && l.EndsWith("; 1 canvas tarp(s) untied."));
        }

        // --- set-up -------------------------------------------------------------------------

        // Whatever a message or coroutine threw, the engine only recorded.
        public void Dispose() => Assert.Empty(EngineLoop.Errors);

        // The plug-in up, its items registered, flat ground ashore, a notice box and a hand.
        private GoPointer Up()
        {
            // The prefabs are set before the sail colours are written into the directory. Game
            // flags, the day and the boat are all reset so each test starts dry and ashore.
            Host.Start();
            Host.Prefabs().sailColors = new[] { Brick, Color.white };
            GameState.playing = true;
            GameState.inCursorMenu = false;
            GameState.currentBoat = null;
            GameState.day = 0;
            GameInput.Bind(InputName.Activate, Use);
            GameInput.Bind(InputName.AltActivate, Alt);
            GameObject origin = new GameObject("origin");
            // The ground is parented under a FloatingOriginManager. Its 40 m box has its top at y
            // 0.
            origin.AddComponent<FloatingOriginManager>();
            GameObject ground = new GameObject("ground");
            ground.transform.SetParent(origin.transform, false);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
            GameObject box = new GameObject("notices");
            // The notice box and the eye are built while inactive. Their private text fields are
            // then set before Awake runs on activation.
            box.SetActive(false);
            NotificationUi ui = box.AddComponent<NotificationUi>();
            notice = box.AddComponent<TextMesh>();
            AccessTools.Field(typeof(NotificationUi), "text").SetValue(ui, notice);
            box.SetActive(true);
            GameObject eye = new GameObject("eye");
            eye.SetActive(false);
            GoPointer hand = eye.AddComponent<GoPointer>();
            LookUI look = eye.AddComponent<LookUI>();
            controls = new GameObject("controls").AddComponent<TextMesh>();
            AccessTools.Field(typeof(LookUI), "controlsText").SetValue(look, controls);
            eye.SetActive(true);
            return hand;
        }

        // A sold pack in the hand.
        private static ShipItem Pack(GoPointer hand)
        {
            // The pack is copied from the registered template at the hand's position and marked
            // sold before it is picked up.
            ShipItem pack = Object.Instantiate(Tarps.PackTemplate, hand.transform.position, Quaternion.identity).GetComponent<ShipItem>();
            pack.sold = true;
            hand.PickUpItem(pack);
            return pack;
        }

        private static ShipItemHammer Hammer(GoPointer hand)
        {
            GameObject tool = new GameObject("hammer");
            // The hammer is placed 0.5 m right of and 0.3 m ahead of the hand. Its swing offset of
            // -50 is the baseline the hammer tests check against.
            tool.transform.position = hand.transform.TransformPoint(new Vector3(0.5f, 0f, 0.3f));
            tool.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
            ShipItemHammer hammer = tool.AddComponent<ShipItemHammer>();
            hammer.sold = true;
            hammer.heldRotationOffset = -50f;
            hand.PickUpItem(hammer);
            return hammer;
        }

        // A crate (nailed, still in the hand's reach) or another item, 0.4 m wide.
        private static ShipItem Item(Vector3 at, bool crate = false, float high = 0.2f)
        {
            GameObject thing = new GameObject("crate");
            thing.transform.position = at;
            thing.AddComponent<BoxCollider>().size = new Vector3(0.4f, high, 0.4f);
            // A crate gets ShipItemCrate and any other item gets plain ShipItem, and both are
            // marked sold. The height defaults to 0.2 m.
            ShipItem item = crate ? thing.AddComponent<ShipItemCrate>() : thing.AddComponent<ShipItem>();
            item.sold = true;
            return item;
        }

        // A four-cornered tarp tied over Square, shifted by at.
        private Tarp Tied(GoPointer hand, Vector3 at = default)
        {
            Pack(hand);
            // The four corners are tied in Square order, each shifted by at. Tarp.All must then
            // hold exactly one tarp.
            foreach (Vector3 corner in Square) Tie(hand, corner + at);
            return Tarp.All.Single();
        }

        private static void Tie(GoPointer hand, Vector3 spot)
        {
            // Every corner is one aim followed by one Alt tap. Tap paths such as mending reuse the
            // same pattern.
            Host.Down(hand, spot);
            Host.Tap(Alt);
        }

        // A boat with a deck floor at y 1 around x 10, its walkway and hull damage.
        private static BoatDamage Boat(out Transform deck)
        {
            GameObject root = new GameObject("boat");
            // The boat root stays inactive while its Rigidbody, boat, damage and parts components
            // and the deck are added. All of them then wake together when it is activated.
            root.SetActive(false);
            root.AddComponent<Rigidbody>().isKinematic = true;
            root.AddComponent<PurchasableBoat>();
            BoatDamage damage = root.AddComponent<BoatDamage>();
            root.AddComponent<BoatCustomParts>();
            deck = new GameObject("deck").transform;
            deck.SetParent(root.transform, false);
            GameObject floor = new GameObject("floor");
            floor.transform.SetParent(deck, false);
            // The floor is 8 m square and 1 m high, centred at local (10, 0.5, 0), so its top is
            // at y 1.
            floor.transform.localPosition = new Vector3(10f, 0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(8f, 1f, 8f);
            GameObject walk = new GameObject("walk");
            walk.transform.position = new Vector3(0f, -50f, 0f);
            // The embark trigger carries the EmbarkColPlayer tag. Its walk collider is a transform
            // placed 50 m below, away from the ground and deck.
            GameObject link = new GameObject("embark") { tag = "EmbarkColPlayer" };
            link.transform.SetParent(deck, false);
            link.AddComponent<BoxCollider>().isTrigger = true;
            link.AddComponent<BoatEmbarkCollider>().walkCollider = walk.transform;
            root.SetActive(true);
            return damage;
        }
    }
}
