// Wood pallets (JOBS F1-F7 and the pallet part of A5): a pallet and big crates on a floor, a hand
// that picks up, aims and alt-clicks through the game's keys.
using CalneNia;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CalneNia.Tests
{
    /// <summary>
    /// Each fact builds its own scene through Host.Start and the helpers below it. It then drives
    /// the pallet logic only by aiming the hand, tapping keys and running engine frames, and reads
    /// the outcome from item state, WoodPallets and PalletCut queries, and Host.Log lines.
    /// </summary>
    public class PalletTests
    {
        /// <summary>
        /// Use is bound to Activate and picks things up. Alt is bound to AltActivate and snaps,
        /// nails and cuts. Throw is bound to Interact, which the facts tap to let go of what the
        /// hand holds; Loaded asserts an empty hand right after such a tap.
        /// </summary>
        private const KeyCode Use = KeyCode.F, Alt = KeyCode.R, Throw = KeyCode.G;

        [Fact]
        public void TheWoodPalletRegistersAsItem645()
        {
            Host.Start();
            // Host.Prefabs hands back the directory after registration has run, so slot 645
            // already holds the pallet template here.
            PrefabsDirectory prefabs = Host.Prefabs();
            GameObject pallet = prefabs.directory[645];
            Assert.Equal("645 wood pallet", pallet.name);
            Assert.NotNull(pallet.GetComponent<PalletMark>());
            // The template carries a PalletMark but no Good component, so the pallet itself is not
            // a trade good.
            Assert.Null(pallet.GetComponent<Good>());
            // The collider must match the three Rules pallet dimensions exactly, not just
            // approximately.
            Assert.Equal(new Vector3(Rules.PalletWidth, Rules.PalletHeight, Rules.PalletDepth), pallet.GetComponent<BoxCollider>().size);
            // The half-pallet mesh exists right after registration. Its depth must equal
            // Rules.HalfDepth to three decimal places, which is the precision argument of this
            // overload.
            Assert.Equal(Rules.HalfDepth, WoodPallets.HalfMesh.bounds.size.z, 3);
            Assert.True(WoodPallets.Registered);
            Assert.Contains("Info: Registered wood pallet (645).", Host.Log);
        }

        [Fact]
        public void APalletSlotHeldByAnotherModStaysTheirsAndDisablesPallets()
        {
            Host.Start();
            // Slot 217 gets an inactive lumber object with a material, a ShipItem and a
            // SaveablePrefab, so that the taken slot 645 is the only thing wrong with this
            // directory.
            GameObject lumber = new GameObject("217 lumber");
            lumber.SetActive(false);
            lumber.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            lumber.AddComponent<ShipItem>();
            lumber.AddComponent<SaveablePrefab>();
            PrefabsDirectory prefabs = new GameObject("prefabs").AddComponent<PrefabsDirectory>();
            // With 700 entries, index 645 fits without the array having to grow.
            prefabs.directory = new GameObject[700];
            prefabs.directory[217] = lumber;
            // Slot 645 is occupied before any frame runs, so registration meets it already taken.
            GameObject theirs = prefabs.directory[645] = new GameObject("their item");
            // Registration runs during these two frames, after the directory component exists.
            EngineLoop.Frames(2);
            // Assert.Same checks identity: the other object must stay in the slot rather than be
            // replaced by an equal-looking one.
            Assert.Same(theirs, prefabs.directory[645]);
            Assert.False(WoodPallets.Registered);
            Assert.Contains("Error: Prefab slot 645 is used by another mod; wood pallets are disabled.", Host.Log);
        }

        [Fact]
        public void AnAltClickedCrateSnapsIntoTheFreeSlotShownByThePreview()
        {
            GoPointer hand = World();
            ShipItem pallet = Pallet(Vector3.zero);
            ShipItemCrate crate = Crate(new Vector3(2f, 0f, 0f));
            // One frame runs before the hand acts, so the freshly created pallet and crate have
            // been through an update.
            EngineLoop.Frame();

            PickUp(hand, crate);
            // The hand stands 1.6 m up and 1.2 m in front (-z) of the pallet and looks at a point
            // 0.4 m above its centre. With a crate in hand, the preview and the snap both read
            // this look.
            Aim(hand, new Vector3(0f, 1.6f, -1.2f), new Vector3(0f, 0.4f, 0f));
            // The preview is worked out during this frame. GhostFrame equal to Time.frameCount
            // shows the ghost was set now and not in an earlier frame.
            EngineLoop.Frame();
            Assert.Equal(pallet, WoodPallets.GhostPallet);
            Assert.Equal(0, WoodPallets.GhostSlot);
            Assert.Equal(Time.frameCount, WoodPallets.GhostFrame);

            // The alt tap puts the crate where the preview showed it. The crate leaves the hand,
            // is attached, is recorded in slot 0 as a StandardCrate and appears in the pallet's
            // SnappedCrates.
            Host.Tap(Alt);
            Assert.Null(hand.GetHeldItem());
            Assert.True(crate.itemRigidbodyC.attached);
            Assert.Equal(0, WoodPallets.SlotOf(pallet, crate, Rules.PalletLoad.StandardCrate));
            Assert.Contains(crate, pallet.GetComponent<PalletMark>().SnappedCrates);
            Assert.Equal(UISounds.Click, UISoundPlayer.instance.lastSound);
            Assert.Contains("Info: Wood pallet: crate put in slot 0 (StandardCrate).", Host.Log);
            // The engine loop collects errors over the whole sequence, and none may appear.
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ACrateStaysInTheHandWhenNoPalletSlotTakesIt()
        {
            GoPointer hand = World();
            ShipItem pallet = Pallet(Vector3.zero);
            // The second pallet, 4 m along z, is left unnailed; the last refusal depends on that.
            ShipItem loose = Pallet(new Vector3(0f, 0f, 4f), nailed: false);
            ShipItemCrate first = Crate(new Vector3(2f, 0f, 0f)), second = Crate(new Vector3(-2f, 0f, 0f));
            // small is a different load kind. third is a standard crate that stays around for the
            // refusals.
            ShipItemCrate small = Crate(new Vector3(2f, 0f, -3f), "small crate"), third = Crate(new Vector3(-2f, 0f, -3f));
            EngineLoop.Frame();
            // first takes slot 0, which leaves one free slot on the nailed pallet.
            Snap(hand, first);
            // Another kind of load, and a pallet out of reach.
            Refused(hand, small, pallet, new Vector3(0f, 1.6f, -1.2f));
            // Interact drops the refused crate so that the next one can be picked up.
            Host.Tap(Throw);
            // From (0, 1.6, -3.2) the hand stands 2 m further back than the usual -1.2, so the
            // same free slot is out of reach for a matching crate.
            Refused(hand, third, pallet, new Vector3(0f, 1.6f, -3.2f));
            Host.Tap(Throw);
            // A full pallet, and one that is not nailed down.
            Snap(hand, second);
            // With first and second in its two slots, the nailed pallet has no room left. Refused
            // picks up only when the hand holds something else, so third stays in hand and is
            // tried at the loose pallet next.
            Refused(hand, third, pallet, new Vector3(0f, 1.6f, -1.2f));
            Refused(hand, third, loose, new Vector3(0f, 1.6f, -1.2f));
            Host.Tap(Throw);

            // Picking a snapped crate back up takes it off its slot.
            PickUp(hand, second);
            // itemRigidbodyC.attached is the flag that snapping sets, and picking the crate up
            // clears it.
            Assert.False(second.itemRigidbodyC.attached);
            Assert.Contains("Info: Wood pallet: crate taken off its slot.", Host.Log);
        }

        [Fact]
        public void OtherBigCargoSnapsTooAndAHalfPalletTakesAStandardCrateTurned()
        {
            GoPointer hand = World();
            Pallet(Vector3.zero);
            // Crate<ShipItem> builds the large package as a plain ShipItem, not a ShipItemCrate,
            // so big cargo that is not a crate is covered too.
            ShipItem package = Crate<ShipItem>(new Vector3(2f, 0f, 0f), "large package");
            // half: true loads the pallet from a save record whose health is Rules.HalfMark. The
            // assertion below expects that to shrink its collider depth to HalfDepth.
            ShipItem half = Pallet(new Vector3(0f, 0f, 4f), half: true);
            ShipItemCrate crate = Crate(new Vector3(-2f, 0f, 0f)), large = Crate(new Vector3(-2f, 0f, -3f), "large crate");
            EngineLoop.Frame();
            Assert.Equal(Rules.HalfDepth, half.GetComponent<BoxCollider>().size.z, 3);
            Snap(hand, package);
            // A large package is expected centred on top of the pallet at (0, PalletHeight, 0) and
            // logged as slot 0. Standard crates, by contrast, sit at local x of -0.36 and +0.36.
            Assert.True(Vector3.Distance(new Vector3(0f, Rules.PalletHeight, 0f), package.transform.position) < 1e-3f);
            Assert.Contains("Info: Wood pallet: crate put in slot 0 (LargePackage).", Host.Log);

            // The hand stands 2.8 m beyond the half pallet, at z 6.8, and looks back toward it.
            // The large crate is refused there.
            Refused(hand, large, half, new Vector3(0f, 1.6f, 2.8f));
            Host.Tap(Throw);
            // The half pallet is passed to Snap, so the aim is centred on it rather than on the
            // origin.
            Snap(hand, crate, half);
            // The standard crate is expected centred on the half pallet at (0, PalletHeight, 4).
            Assert.True(Vector3.Distance(new Vector3(0f, Rules.PalletHeight, 4f), crate.transform.position) < 1e-3f);
            // The crate's forward must point along +x to within 0.1°, so its 1.27 m length runs
            // across x, the side the half pallet keeps at full size.
            Assert.True(Vector3.Angle(Vector3.right, crate.transform.forward) < 0.1f);
        }

        [Fact]
        public void TheHammerNailsSnappedCratesAndPalletsAboveGroundButNoLooseCrateOnAPallet()
        {
            GoPointer hand = World();
            ShipItem pallet = Pallet(Vector3.zero);
            // The raised pallet stands 1.5 m up and is not nailed, and the hammer is expected to
            // nail it.
            ShipItem raised = Pallet(new Vector3(4f, 1.5f, 0f), nailed: false);
            ShipItemCrate snapped = Crate(new Vector3(2f, 0f, 0f));
            ShipItemCrate loose = Crate(new Vector3(-2f, 0f, 0f));
            // The high crate stands 1.5 m up but on no pallet, and it was never snapped.
            ShipItemCrate high = Crate(new Vector3(-4f, 1.5f, 0f));
            ShipItem hammer = Tool<ShipItemHammer>(new Vector3(0f, 0f, -3f));
            EngineLoop.Frame();
            Snap(hand, snapped);
            // The loose crate is put down on the pallet's free half, off its slot.
            loose.transform.position = new Vector3(0.2f, Rules.PalletHeight, 0f);
            // The item and the body under itemRigidbodyC are positioned separately, so both are
            // moved to keep them together.
            loose.itemRigidbodyC.transform.position = loose.transform.position;
            EngineLoop.Frame();

            PickUp(hand, hammer);
            // Each target is hammered from 1.2 m above it and 1.2 m in front of it, aiming 0.2 m
            // above its base.
            foreach (ShipItem item in new ShipItem[] { snapped, loose, raised, high })
            {
                Aim(hand, item.transform.position + new Vector3(0f, 1.2f, -1.2f), item.transform.position + new Vector3(0f, 0.2f, 0f));
                Host.Tap(Alt);
            }
            // The expected split: the snapped crate and the raised pallet get nailed, while the
            // loose crate on the pallet's free half and the high crate on no pallet do not.
            Assert.True(snapped.nailed);
            Assert.False(loose.nailed);
            Assert.True(raised.nailed);
            Assert.False(high.nailed);
        }

        [Fact]
        public void APickedUpPalletCarriesItsNailedCrateAndLetsTheOtherGo()
        {
            GoPointer hand = World();
            // Loaded leaves an unnailed pallet at the origin. Its slot-0 crate is nailed and its
            // slot-1 crate is not.
            ShipItem pallet = Loaded(hand, out ShipItemCrate nailed, out ShipItemCrate other);

            // The pallet is low, so it is picked up from a nearly level look 0.1 m above and 1.5 m
            // in front of its collider centre.
            PickUp(hand, pallet, new Vector3(0f, 0.1f, -1.5f));
            Assert.True(WoodPallets.Carrying);
            // Riders must list exactly one entry, and it must be the nailed crate.
            Assert.Equal(nailed, Assert.Single(WoodPallets.Riders(pallet)).crate);
            Assert.False(other.itemRigidbodyC.attached);
            Assert.Contains("Info: Wood pallet picked up with 1 crate(s); 1 not nailed let go.", Host.Log);

            // Aiming elsewhere moves the held pallet, and three frames let it and its rider
            // follow.
            Aim(hand, new Vector3(3f, 1f, 2f), new Vector3(3f, 0f, 4f));
            EngineLoop.Frames(3);
            Assert.True(Vector3.Distance(pallet.transform.position, Vector3.zero) > 1f);
            // After the move the nailed crate keeps slot 0, at local (-0.36, PalletHeight, 0) in
            // the pallet's frame. Its body is expected at the same place.
            Assert.True(Vector3.Distance(pallet.transform.TransformPoint(new Vector3(-0.36f, Rules.PalletHeight, 0f)), nailed.transform.position) < 1e-3f);
            Assert.True(Vector3.Distance(nailed.transform.position, nailed.itemRigidbodyC.transform.position) < 1e-3f);
            // The unnailed crate stays at world (0.36, PalletHeight, 0), where slot 1 was before
            // the pallet left.
            Assert.True(Vector3.Distance(new Vector3(0.36f, Rules.PalletHeight, 0f), other.transform.position) < 1e-3f);
        }

        [Fact]
        public void WithNailingNotNeededAPickedUpPalletCarriesEveryCrate()
        {
            GoPointer hand = World();
            // With CargoNailToMove off, the unnailed crate is expected to ride as well.
            Settings.CargoNailToMove.Value = false;
            ShipItem pallet = Loaded(hand, out _, out ShipItemCrate other);
            PickUp(hand, pallet, new Vector3(0f, 0.1f, -1.5f));
            Assert.Equal(2, WoodPallets.Riders(pallet).Count);
            Assert.True(other.itemRigidbodyC.attached);
            Assert.Contains("Info: Wood pallet picked up with 2 crate(s).", Host.Log);
        }

        [Fact]
        public void RemovingAPalletReleasesWhatItCarriesAndWhatSitsInItsSlots()
        {
            GoPointer hand = World();
            ShipItem carrying = Loaded(hand, out ShipItemCrate rider, out _);
            PickUp(hand, carrying, new Vector3(0f, 0.1f, -1.5f));
            // While the crate rides, every collider under its body is a trigger, inactive ones
            // included because of the true argument.
            Assert.All(rider.itemRigidbodyC.GetComponentsInChildren<Collider>(true), c => Assert.True(c.isTrigger));
            carrying.DestroyItem();
            // Its colliders are solid again, so it does not fall through what it lands on.
            Assert.DoesNotContain(rider.itemRigidbodyC.GetComponentsInChildren<Collider>(true), c => c.isTrigger);
            // Destroying the pallet also clears the rider's nail, its attachment and its riding
            // state.
            Assert.False(rider.nailed);
            Assert.False(rider.itemRigidbodyC.attached);
            Assert.False(WoodPallets.Riding(rider));

            // A second, standing pallet at z 4 covers the case where nothing is being carried.
            ShipItem standing = Pallet(new Vector3(0f, 0f, 4f));
            ShipItemCrate snapped = Crate(new Vector3(2f, 0f, 4f));
            EngineLoop.Frame();
            Snap(hand, snapped, standing);
            // Destroying a pallet that is standing still detaches the crate in its slot as well.
            standing.DestroyItem();
            Assert.False(snapped.itemRigidbodyC.attached);
        }

        [Fact]
        public void APalletHoldsLoadedCratesAgainRopesAFullNailedLoadAndLetsGoCratesLeftBehind()
        {
            GoPointer hand = World();
            ShipItem pallet = Pallet(Vector3.zero);
            // Crates standing in both slots, not attached, as a loaded save leaves them.
            ShipItemCrate left = Crate(new Vector3(-0.36f, Rules.PalletHeight, 0f));
            // The right crate stands at the slot-1 spot, mirroring the left one at -0.36.
            ShipItemCrate right = Crate(new Vector3(0.36f, Rules.PalletHeight, 0f));
            ShipItem hammer = Tool<ShipItemHammer>(new Vector3(0f, 0f, -3f));
            // The ropes child is looked up by WoodPallets.RopesName on the fresh pallet, so it
            // must already exist as a child because it is read below.
            Transform ropes = pallet.transform.Find(WoodPallets.RopesName);
            // After 40 frames both crates that stand at their slot spots are expected attached,
            // and the ropes still hidden.
            EngineLoop.Frames(40);
            Assert.True(left.itemRigidbodyC.attached && right.itemRigidbodyC.attached);
            Assert.Contains("Info: Wood pallet: 2 crate(s) held in their slots again.", Host.Log);
            Assert.False(ropes.gameObject.activeSelf);

            PickUp(hand, hammer);
            foreach (ShipItem crate in new ShipItem[] { left, right })
            {
                // Each crate is nailed from 1.6 m above it and 1.2 m in front of it, aiming 0.8 m
                // above its base.
                Aim(hand, crate.transform.position + new Vector3(0f, 1.6f, -1.2f), crate.transform.position + new Vector3(0f, 0.8f, 0f));
                Host.Tap(Alt);
            }
            // After 31 more frames a full, nailed load shows the ropes, with the mesh built for a
            // StandardCrate load.
            EngineLoop.Frames(31);
            Assert.True(ropes.gameObject.activeSelf);
            Assert.Equal("wood pallet ropes StandardCrate", ropes.GetComponent<MeshFilter>().sharedMesh.name);
            // Drops the hammer so that Snap below can pick up the next crate.
            Host.Tap(Throw);

            // Unnailed pallets hold crates too when the setting says so; one that is pushed away
            // lets go of the crate it leaves behind.
            Settings.PalletNailToSnap.Value = false;
            // This pallet is unnailed, so it takes the crate only because PalletNailToSnap is now
            // off.
            ShipItem pushed = Pallet(new Vector3(0f, 0f, 4f), nailed: false);
            ShipItemCrate behind = Crate(new Vector3(2f, 0f, 4f));
            EngineLoop.Frame();
            Snap(hand, behind, pushed);
            // World set gravity to zero. A velocity of 2 m/s along x sets the pallet moving, and
            // the crate, which is not nailed, is expected to be let go rather than carried.
            pushed.itemRigidbodyC.GetBody().velocity = new Vector3(2f, 0f, 0f);
            EngineLoop.Frames(31);
            Assert.False(behind.itemRigidbodyC.attached);
            Assert.Contains("Info: Wood pallet moved: 1 crate(s) not nailed let go.", Host.Log);
        }

        [Fact]
        public void TheAxeCutsAPalletIntoTwoHalvesAndAHalfIntoFivePlanks()
        {
            GoPointer hand = World();
            // The pallet is unnailed and empty, the only state in which
            // TheAxeRefusesANailedOrLoadedPallet lets the axe cut.
            ShipItem pallet = Pallet(Vector3.zero, nailed: false);
            ShipItem axe = Tool<ShipItemAxe>(new Vector3(0f, 0f, -3f));
            EngineLoop.Frame();
            PickUp(hand, axe);
            // The axe aims at a point 0.125 m up at the pallet's centre, from 0.6 m up and 1.5 m
            // in front.
            Aim(hand, new Vector3(0f, 0.6f, -1.5f), new Vector3(0f, 0.125f, 0f));
            // Prompt runs a frame and reads the controls line. "\ncut" is an empty first line
            // followed by "cut".
            Assert.Equal("\ncut", Prompt(hand));

            Host.Tap(Alt);
            // Assert.False on a Unity object passes once the object is destroyed, because
            // UnityEngine.Object converts to false after destruction.
            Assert.False(pallet);
            // LastPieces holds the pieces of the most recent cut: the two halves here, and the
            // planks further down.
            Assert.Equal(2, PalletCut.LastPieces.Count);
            Assert.All(PalletCut.LastPieces, half =>
            {
                Assert.True(WoodPallets.IsHalf(half));
                // Each half carries the Rules half value and half mass, not the full pallet's.
                Assert.Equal(Rules.HalfValue, half.value);
                Assert.Equal(Rules.HalfMass, half.mass);
            });
            Assert.Equal(UISounds.saw, UISoundPlayer.instance.lastSound);
            Assert.Contains("Info: Wood pallet cut into two half pallets.", Host.Log);

            ShipItem cut = PalletCut.LastPieces[0];
            // The half's collider centre is turned into a world point so the axe aims at its
            // middle wherever the piece landed.
            Vector3 centre = cut.transform.TransformPoint(cut.GetComponent<BoxCollider>().center);
            Aim(hand, centre + new Vector3(0f, 0.5f, -1.5f), centre);
            Host.Tap(Alt);
            Assert.False(cut);
            // The half becomes Rules.HalfPlanks pieces, which the log line gives as five.
            Assert.Equal(Rules.HalfPlanks, PalletCut.LastPieces.Count);
            Assert.All(PalletCut.LastPieces, plank => Assert.True(WoodPlanks.IsPlank(plank)));
            Assert.Contains("Info: Half pallet cut into 5 wood planks.", Host.Log);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void APalletAboardTakesACrateOntoItsBoatAndCarriesItThere()
        {
            GoPointer hand = World();
            // Boat returns the turned deck and hands out the walk collider lying far below it.
            Transform deck = Boat(out Transform walk);
            ShipItem pallet = Pallet(Vector3.zero);
            // The pallet boards before the crate is snapped, so the crate can take over the
            // pallet's boat when it snaps.
            Board(pallet, deck);
            ShipItemCrate crate = Crate(new Vector3(2f, 0f, 0f));
            ShipItem hammer = Tool<ShipItemHammer>(new Vector3(0f, 0f, -3f));
            EngineLoop.Frame();
            Snap(hand, crate);
            // On snapping, the crate's currentActualBoat becomes the deck.
            Assert.Equal(deck, crate.currentActualBoat);
            PickUp(hand, hammer);
            // The hammer aims at slot 0, at x -0.36, as in Loaded.
            Aim(hand, new Vector3(-0.36f, 1.6f, -1.2f), new Vector3(-0.36f, 0.8f, 0f));
            Host.Tap(Alt);
            Assert.True(crate.nailed);
            // As in Loaded, the pallet is unnailed and the hammer dropped before the pallet is
            // picked up.
            Unnail(hand, pallet);
            Host.Tap(Throw);

            PickUp(hand, pallet, new Vector3(0f, 0.1f, -1.5f));
            Aim(hand, new Vector3(3f, 1f, 2f), new Vector3(3f, 0f, 4f));
            EngineLoop.Frames(3);
            // While carried aboard, the crate stays at slot 0 in the pallet's frame.
            Assert.True(Vector3.Distance(pallet.transform.TransformPoint(new Vector3(-0.36f, Rules.PalletHeight, 0f)), crate.transform.position) < 1e-3f);
            // The expected body place takes the crate's position in the deck's frame and maps it
            // into the walk collider's frame 50 m below.
            Vector3 body = walk.TransformPoint(deck.InverseTransformPoint(crate.transform.position));
            Assert.True(Vector3.Distance(body, crate.itemRigidbodyC.transform.position) < 1e-3f);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void APalletCutAboardLeavesItsHalvesAboard()
        {
            GoPointer hand = World();
            Transform deck = Boat(out Transform walk);
            ShipItem pallet = Pallet(Vector3.zero, nailed: false);
            Board(pallet, deck);
            ShipItem axe = Tool<ShipItemAxe>(new Vector3(0f, 0f, -3f));
            EngineLoop.Frame();
            PickUp(hand, axe);
            Aim(hand, new Vector3(0f, 0.6f, -1.5f), new Vector3(0f, 0.125f, 0f));
            Host.Tap(Alt);
            // Two frames pass after the cut before the halves are checked aboard.
            EngineLoop.Frames(2);
            Assert.False(pallet);
            Assert.Contains("Info: Wood pallet cut into two half pallets aboard.", Host.Log);
            Assert.All(PalletCut.LastPieces, half =>
            {
                // Each half is on the deck, and its body sits at the walk-frame counterpart of its
                // deck-local position.
                Assert.Equal(deck, half.currentActualBoat);
                Vector3 body = walk.TransformPoint(deck.InverseTransformPoint(half.transform.position));
                Assert.True(Vector3.Distance(body, half.itemRigidbodyC.transform.position) < 1e-3f);
            });
            // The first half lies at world (0, 0, -0.325), on the -z side of where the whole
            // pallet stood.
            Assert.True(Vector3.Distance(new Vector3(0f, 0f, -0.325f), PalletCut.LastPieces[0].transform.position) < 1e-3f);
        }

        [Fact]
        public void TheAxeRefusesANailedOrLoadedPallet()
        {
            GoPointer hand = World();
            // Pallet nails by default, so this pallet at x 4 is nailed.
            ShipItem nailed = Pallet(new Vector3(4f, 0f, 0f));
            // Loaded leaves its pallet unnailed but holding both crates, so only the load can
            // block the cut.
            ShipItem pallet = Loaded(hand, out _, out _);
            ShipItem axe = Tool<ShipItemAxe>(new Vector3(0f, 0f, -3f));
            EngineLoop.Frame();
            PickUp(hand, axe);
            Aim(hand, new Vector3(4f, 0.2f, -1.5f), new Vector3(4f, 0.125f, 0f));
            // Aimed at the nailed pallet, the controls line is empty, so no cut is offered.
            Assert.Equal("", Prompt(hand));
            Host.Tap(Alt);
            Assert.True(nailed);
            // The alt tap still runs: it leaves the pallet whole and shows NailedNotice.
            Assert.Equal(PalletCut.NailedNotice, Host.Notice());

            Aim(hand, new Vector3(0f, 0.2f, -1.5f), new Vector3(0f, 0.125f, 0f));
            Assert.Equal("", Prompt(hand));
            Host.Tap(Alt);
            Assert.True(pallet);
            // The loaded pallet survives too and shows LoadedNotice instead.
            Assert.Equal(PalletCut.LoadedNotice, Host.Notice());
        }

        // A floor, a save manager, the sounds, the game playing and a hand with its targeter and
        // look prompt.
        private static GoPointer World()
        {
            Host.Start();
            // The prefabs register first so that Pallet can copy slot 645.
            Host.Prefabs();
            GameState.playing = true;
            new GameObject("save").AddComponent<SaveLoadManager>();
            new GameObject("sounds").AddComponent<UISoundPlayer>();
            // Through reflection, the notification UI's non-public text field gets a TextMesh, so
            // notices shown during a fact have somewhere to go.
            AccessTools.Field(typeof(NotificationUi), "text").SetValue(new GameObject("notices").AddComponent<NotificationUi>(),
                new GameObject("notice").AddComponent<TextMesh>());
            // Zero gravity keeps the items at 1.5 m up where they are put, and keeps everything
            // else resting where it is placed.
            Physics.gravity = Vector3.zero;
            // The floor is on layer 8, centred at y -0.5 with height 1, so its top is at y 0 where
            // pallets and crates stand.
            GameObject floor = new GameObject("floor") { layer = 8 };
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
            GameInput.Bind(InputName.Activate, Use);
            GameInput.Bind(InputName.AltActivate, Alt);
            GameInput.Bind(InputName.Interact, Throw);
            // The test host's hand with its look prompt; its targeter shows the ghost in a material.
            GoPointer hand = Host.Eye(Vector3.zero, Vector3.forward);
            // Reflection sets the targeter's non-public targeterMaterial.
            Traverse.Create(hand.GetTargeter()).Field("targeterMaterial").SetValue(new Material(Shader.Find("Standard")));
            return hand;
        }

        // A bought pallet from the directory, nailed down.
        // (A half pallet comes back from a save record.)
        private static ShipItem Pallet(Vector3 at, bool nailed = true, bool half = false)
        {
            // The pallet is copied from directory slot 645 at the given place, with no rotation.
            ShipItem pallet = Object.Instantiate(PrefabsDirectory.instance.directory[645], at, Quaternion.identity).GetComponent<ShipItem>();
            pallet.sold = true;
            pallet.nailed = nailed;
            if (half)
                pallet.GetComponent<SaveablePrefab>().Load(new SavePrefabData
                    { prefabIndex = 645, instanceId = 645, parent = -1, position = at, rotation = Quaternion.identity, health = Rules.HalfMark, sold = true, nailed = nailed });
            return pallet;
        }

        // A bought big crate (a standard one by default, 0.71 x 1.029 x 1.27) standing on the floor.
        private static ShipItemCrate Crate(Vector3 at, string size = "standard crate") => Crate<ShipItemCrate>(at, size);

        private static T Crate<T>(Vector3 at, string size) where T : ShipItem
        {
            // Rules.LoadOf turns the size text into a load kind, and LoadSize gives that kind's
            // box.
            Vector3 box = Rules.LoadSize(Rules.LoadOf(size));
            GameObject crate = new GameObject("crate");
            crate.transform.position = at;
            Mesh mesh = new Mesh { name = size };
            // Two corner vertices are enough for RecalculateBounds. They span the box from y 0 up
            // to box.y, so the bounds' base lies at the item's position.
            mesh.vertices = new[] { new Vector3(-box.x / 2f, 0f, -box.z / 2f), new Vector3(box.x / 2f, box.y, box.z / 2f) };
            mesh.RecalculateBounds();
            crate.AddComponent<MeshFilter>().sharedMesh = mesh;
            crate.AddComponent<MeshRenderer>();
            BoxCollider collider = crate.AddComponent<BoxCollider>();
            collider.size = box;
            // The collider is raised by half the height, so the crate stands on its position
            // instead of being centred on it.
            collider.center = new Vector3(0f, box.y / 2f, 0f);
            // The Good's sizeDescription carries the same size text that chose the load kind and
            // named the mesh.
            crate.AddComponent<Good>().sizeDescription = size;
            // The save index is tied to the load kind by adding its enum value to 50.
            crate.AddComponent<SaveablePrefab>().prefabIndex = 50 + (int)Rules.LoadOf(size);
            T item = crate.AddComponent<T>();
            item.sold = true;
            // Each crate is bought and marked big.
            item.big = true;
            return item;
        }

        // A boat turned on the water: its deck (the items' frame) and the walk collider far below,
        // where the bodies of the items aboard are.
        private static Transform Boat(out Transform walk)
        {
            GameObject boat = new GameObject("boat");
            // The boat is placed 1 m along z and turned 30° about the vertical, so deck-frame and
            // world coordinates differ.
            boat.transform.SetPositionAndRotation(new Vector3(0f, 0f, 1f), Quaternion.Euler(0f, 30f, 0f));
            GameObject deck = new GameObject("deck");
            deck.transform.SetParent(boat.transform, false);
            GameObject embark = new GameObject("embark");
            embark.transform.SetParent(deck.transform, false);
            // The embark trigger under the deck is the collider that Board passes to EnterBoat.
            embark.AddComponent<BoxCollider>().isTrigger = true;
            walk = new GameObject("walk col").transform;
            // The walk collider lies 50 m below the boat, so the bodies of items aboard sit well
            // apart from the items themselves.
            walk.position = new Vector3(0f, -50f, 0f);
            embark.AddComponent<BoatEmbarkCollider>().walkCollider = walk;
            return deck.transform;
        }

        /// <summary>
        /// Invokes ShipItem's non-public EnterBoat with the first collider under the deck, which is
        /// the embark trigger.
        /// </summary>
        private static void Board(ShipItem item, Transform deck) =>
            AccessTools.Method(typeof(ShipItem), "EnterBoat").Invoke(item, new object[] { deck.GetComponentInChildren<Collider>() });

        // A nailed pallet with a crate in each slot, the first nailed with the hammer; then the
        // pallet is un-nailed with the hammer and the hand is empty.
        private static ShipItem Loaded(GoPointer hand, out ShipItemCrate nailed, out ShipItemCrate other)
        {
            ShipItem pallet = Pallet(Vector3.zero);
            nailed = Crate(new Vector3(2f, 0f, 0f));
            other = Crate(new Vector3(-2f, 0f, 0f));
            ShipItem hammer = Tool<ShipItemHammer>(new Vector3(0f, 0f, -3f));
            EngineLoop.Frame();
            // The first crate snapped takes slot 0 and the second takes slot 1.
            Snap(hand, nailed);
            Snap(hand, other);
            PickUp(hand, hammer);
            // The hammer aims at slot 0 at local x -0.36, so only the first crate gets nailed.
            Aim(hand, new Vector3(-0.36f, 1.6f, -1.2f), new Vector3(-0.36f, 0.8f, 0f));
            Host.Tap(Alt);
            Assert.True(nailed.nailed);
            Unnail(hand, pallet);
            Host.Tap(Throw);
            // After Interact the hand must be empty, so callers start with a free hand.
            Assert.Null(hand.GetHeldItem());
            return pallet;
        }

        // The held hammer, aimed low at the pallet's front between its slots, un-nails it.
        private static void Unnail(GoPointer hand, ShipItem pallet)
        {
            // The look starts 0.2 m up and 1.5 m in front and aims at 0.125 m up on the pallet's
            // centre line, x 0, between the slots. It lands on the pallet's own wood rather than
            // on a crate.
            Aim(hand, pallet.transform.position + new Vector3(0f, 0.2f, -1.5f), pallet.transform.position + new Vector3(0f, 0.125f, 0f));
            Host.Tap(Alt);
            Assert.False(pallet.nailed);
        }

        // The look prompt's controls line for what the hand points at, as the pointer shows it.
        private static string Prompt(GoPointer hand)
        {
            // One frame runs so the pointer refreshes its text for the current aim before it is
            // read.
            EngineLoop.Frame();
            return Host.Text(hand, "controlsText");
        }

        // Alt-clicking the held crate at a pallet that does not take it leaves it in the hand.
        private static void Refused(GoPointer hand, ShipItem crate, ShipItem pallet, Vector3 from)
        {
            // The crate is picked up only if it is not already in hand, so one crate can be
            // refused at several pallets in a row.
            if (hand.GetHeldItem() != crate) PickUp(hand, crate);
            // The aim goes from the given offset to 0.4 m above the pallet's position.
            Aim(hand, pallet.transform.position + from, pallet.transform.position + new Vector3(0f, 0.4f, 0f));
            Host.Tap(Alt);
            Assert.Equal(crate, hand.GetHeldItem());
            Assert.False(crate.itemRigidbodyC.attached);
        }

        private static T Tool<T>(Vector3 at) where T : ShipItem
        {
            GameObject tool = new GameObject(typeof(T).Name);
            tool.transform.position = at;
            // The small box collider gives PickUp a centre to aim at.
            tool.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.4f);
            T item = tool.AddComponent<T>();
            item.sold = true;
            return item;
        }

        // Picks the crate up and alt-clicks it into the pallet (by default the one at the origin).
        private static void Snap(GoPointer hand, ShipItem crate, ShipItem pallet = null)
        {
            // A null pallet converts to false, so the aim falls back to the pallet at the origin.
            Vector3 at = pallet ? pallet.transform.position : Vector3.zero;
            PickUp(hand, crate);
            // This is the same look as in AnAltClickedCrateSnapsIntoTheFreeSlotShownByThePreview:
            // 1.6 m up, 1.2 m in front, 0.4 m above the pallet.
            Aim(hand, at + new Vector3(0f, 1.6f, -1.2f), at + new Vector3(0f, 0.4f, 0f));
            Host.Tap(Alt);
            Assert.True(crate.itemRigidbodyC.attached);
        }

        /// <summary>
        /// Quaternion.LookRotation takes at minus from, so from and at must differ.
        /// </summary>
        private static void Aim(GoPointer hand, Vector3 from, Vector3 at) =>
            hand.transform.SetPositionAndRotation(from, Quaternion.LookRotation(at - from));

        private static void PickUp(GoPointer hand, ShipItem item, Vector3? from = null)
        {
            // The item needs a BoxCollider, and its centre in world space is the aim point.
            Vector3 centre = item.transform.TransformPoint(item.GetComponent<BoxCollider>().center);
            // Without an offset, the hand looks from 1.1 m above and 1.2 m in front (-z) of that
            // centre.
            Aim(hand, centre + (from ?? new Vector3(0f, 1.1f, -1.2f)), centre);
            Host.Tap(Use);
            Assert.Equal(item, hand.GetHeldItem());
        }
    }
}
