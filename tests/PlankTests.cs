// Wood planks (JOBS A5 plank part, A2 plank part, B1-B7, J1): the plank and bundle registered
// through the game's prefab directory, then handled as a player would with a pointer and keys.
using System.Linq;
using CalneNia;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CalneNia.Tests
{
    /// <summary>
    /// Most facts start from Up. The registration facts instead call Host.Start, followed by
    /// Directory, and check the log and directory slots.
    /// </summary>
    public class PlankTests
    {
        private const KeyCode Use = KeyCode.F, Alt = KeyCode.R, Throw = KeyCode.G;

        [Fact]
        public void PrefabsStartRegistersPlankAndBundleBesideThePoleAndPalletTemplates()
        {
            Host.Start();
            GameObject[] directory = Host.Prefabs().directory;

            // Registration leaves the directory with at least 646 entries, so index 645 fits.
            Assert.True(directory.Length >= 646);
            ShipItem plank = directory[641].GetComponent<ShipItem>();
            Assert.Equal("641 wood plank", plank.name);
            Assert.Equal(641, plank.GetComponent<SaveablePrefab>().prefabIndex);
            Assert.Equal("wood plank", plank.description);
            Assert.True(plank.wallAttachment);
            // A fresh plank's health holds Rules.PlankCode of the default shape, which is where
            // its shape and mode live.
            Assert.Equal(Rules.PlankCode(default), plank.health);
            Assert.NotNull(plank.GetComponent<PlankMark>());
            // The plank carries the held-look child named by WoodPoles.HeldLookName, the same name
            // the poles use.
            Assert.NotNull(plank.transform.Find(WoodPoles.HeldLookName));
            Mesh mesh = plank.GetComponent<MeshFilter>().sharedMesh;
            // The box collider must match the mesh bounds exactly.
            Assert.Equal(mesh.bounds.size, plank.GetComponent<BoxCollider>().size);
            // Mass comes from Rules.PlankMass of the default shape with 5f, the same call the
            // resize fact checks.
            Assert.Equal(Rules.PlankMass(default, 5f), plank.mass);

            ShipItem bundle = directory[642].GetComponent<ShipItem>();
            Assert.Equal("642 wood plank bundle", bundle.name);
            // The bundle is worth one plank's value times PlankBundleCount.
            Assert.Equal(WoodPlanks.PlankValue * Rules.PlankBundleCount, bundle.value);
            Assert.True(bundle.big);
            Assert.False(bundle.wallAttachment);
            // The shared Template builds the pole, its bundle and the pallet the same way.
            foreach (var (index, name) in new[] { (643, "643 wood pole"), (644, "644 wood pole bundle"), (645, "645 wood pallet") })
            {
                Assert.Equal(name, directory[index].name);
                Assert.Equal(index, directory[index].GetComponent<SaveablePrefab>().prefabIndex);
                // For each template, the box collider equals its mesh bounds.
                Assert.Equal(directory[index].GetComponent<MeshFilter>().sharedMesh.bounds.size, directory[index].GetComponent<BoxCollider>().size);
            }
            Assert.Contains("Info: Registered wood plank (641).", Host.Log);
            Assert.Contains("Info: Registered wood plank bundle (642).", Host.Log);
            Assert.True(WoodPlanks.Registered);
        }

        [Fact]
        public void RegistrationGivesWayToTakenSlotsAndMissingLumberAndDropsTheLumbersGood()
        {
            // Slot 641 held by another mod: no planks, but the poles still register.
            Host.Start();
            // Directory builds a fresh directory of 643 entries with lumber as a trade good and
            // slot 641 taken, then lets registration run for two frames.
            GameObject[] directory = Directory(lumberGood: true, at641: new GameObject("other mod"));
            Assert.False(WoodPlanks.Registered);
            Assert.Equal("other mod", directory[641].name);
            Assert.Contains("Error: Prefab slot 641 is used by another mod; wood planks are disabled.", Host.Log);
            // The poles still register without the planks.
            Assert.True(WoodPoles.Registered);

            // Slot 642 held: planks register, the bundle does not.
            Host.Start();
            // The same set-up, but with slot 642 taken instead.
            directory = Directory(lumberGood: true, at642: new GameObject("other bundle"));
            Assert.True(WoodPlanks.Registered);
            Assert.Equal("other bundle", directory[642].name);
            // Assert.False on BundleTemplate means no bundle template exists when slot 642 is
            // taken.
            Assert.False(WoodPlanks.BundleTemplate);
            Assert.Contains(Host.Log, l => l.StartsWith("Error: Prefab slot 642 is used by another mod"));
            // A lumber that is a trade good leaves no Good on the plank, so it is no cargo.
            Assert.Null(directory[641].GetComponent<Good>());

            Host.Start();
            // A third start leaves 642 free, so the bundle template exists and can be checked.
            Directory(lumberGood: true);
            // The bundle template also carries no Good, even though the lumber is a trade good.
            Assert.Null(WoodPlanks.BundleTemplate.GetComponent<Good>());

            // No lumber at all: planks stay off.
            Host.Start();
            // noLumber leaves slot 217 empty, so planks have nothing to be built from.
            Directory(lumberGood: false, noLumber: true);
            Assert.False(WoodPlanks.Registered);
            Assert.Contains("Error: Lumber prefab missing; wood planks are disabled.", Host.Log);
        }

        [Fact]
        public void BraceKeySwitchesAHeldPlankBetweenRepairAndPlacementMode()
        {
            Up();
            // The plank is 2 m ahead at eye height, and the eye looks straight at it, so Use picks
            // it up.
            ShipItem plank = Piece(641, new Vector3(0f, 1f, 2f));
            GoPointer hand = Host.Eye(new Vector3(0f, 1f, 0f), Vector3.forward);
            Host.Tap(Use);
            Assert.Same(plank, hand.GetHeldItem());

            // H switches to placement mode. The mode is also stored in health, read back through
            // PlankDecode, and the mesh is rebuilt under a name ending ", end, look 0".
            Host.Tap(KeyCode.H);
            Assert.True(WoodPlanks.EndMode(plank));
            Assert.True(Rules.PlankDecode(plank.health).end);
            Assert.EndsWith(", end, look 0", plank.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Contains("Info: Wood plank: placement mode.", Host.Log);
            // The hint names what the key does next, beside the size keys of placement mode.
            Assert.Contains("length\nwidth\nthickness\nrepair mode", Controls(hand));

            // A second H returns to repair mode, and the hint line then starts with placement
            // mode, where the key would go next.
            Host.Tap(KeyCode.H);
            Assert.False(WoodPlanks.EndMode(plank));
            Assert.Contains("Info: Wood plank: repair mode.", Host.Log);
            Assert.StartsWith("placement mode", Controls(hand));
        }

        [Fact]
        public void AModeSwitchIsRefusedWhileThingsRideThePlank()
        {
            Up();
            Floor();
            // Turned 90° about x, the plank lies flat with its top at 0.8 + PlankThickness, just
            // above the floor's top at 0.8.
            ShipItem plank = Piece(641, new Vector3(0f, 0.8f + Rules.PlankThickness / 2f, 1.5f), Quaternion.Euler(90f, 0f, 0f));
            // A copy of slot 120 rests on the plank's top, facing down.
            ShipItem thing = Piece(120, new Vector3(0.2f, 0.8f + Rules.PlankThickness, 1.5f), Quaternion.LookRotation(Vector3.down, Vector3.forward));
            // Both the item's collider and its body's collider shrink to 10 cm, so the item
            // touches only the plank.
            thing.GetComponent<BoxCollider>().size = thing.itemRigidbodyC.GetComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
            thing.nailed = true;
            // The eye looks down from 1.5 m at the plank.
            GoPointer hand = Host.Eye(new Vector3(0f, 1.5f, 0f), plank.transform.position - new Vector3(0f, 1.5f, 0f));
            Host.Tap(Use);
            Assert.Same(plank, hand.GetHeldItem());

            Host.Tap(KeyCode.H);
            // The refused switch leaves the plank in repair mode and shows the notice below.
            Assert.False(WoodPlanks.EndMode(plank));
            Assert.Equal("Size fixed: things on the plank", Host.Notice());
        }

        [Fact]
        public void SizeKeysReshapeAHeldPlankInPlacementModeWithItsCollidersMassAndFloating()
        {
            Up();
            ShipItem plank = Piece(641, new Vector3(0f, 1f, 2f));
            GoPointer hand = Host.Eye(new Vector3(0f, 1f, 0f), Vector3.forward);
            Host.Tap(Use);
            // H comes first, since the size keys act in placement mode.
            Host.Tap(KeyCode.H);
            Host.Tap(KeyCode.Q);
            Host.Tap(KeyCode.O);
            Host.Tap(KeyCode.I);

            Rules.PlankShape shape = WoodPlanks.Shape(plank);
            Assert.Equal(Rules.PlankLengthStepped(0, 1), shape.length);
            Assert.True(WoodPlanks.Length(plank) > Rules.PlankLength0);
            Assert.Equal(1, shape.thick);
            Assert.Equal(Rules.PlankWider(default, 1).grid, shape.grid);
            Mesh mesh = plank.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(mesh.bounds.size, plank.GetComponent<BoxCollider>().size);
            // The body's non-public boxCol follows the mesh bounds too, so the item collider and
            // the body collider match.
            Assert.Equal(mesh.bounds.size, Traverse.Create(plank.itemRigidbodyC).Field("boxCol").GetValue<BoxCollider>().size);
            Assert.Equal(Rules.PlankMass(shape, 5f), plank.mass);
            // The body's mass follows the item's mass.
            Assert.Equal(plank.mass, plank.itemRigidbodyC.GetBody().mass);
            Vector3 size = mesh.bounds.size;
            // The floating object's width is the largest of the three mesh dimensions.
            Assert.Equal(Mathf.Max(size.x, Mathf.Max(size.y, size.z)),
                Traverse.Create(plank.itemRigidbodyC.GetComponent<Crest.SimpleFloatingObject>()).Field("_objectWidth").GetValue<float>());

            // At a limit the key changes nothing and says so.
            Host.Tap(KeyCode.K);
            // Thickness went from 0 to 1 above. The first K takes it back to 0, and the second K
            // finds the limit, leaves it at 0 and shows "(thinnest)".
            Host.Tap(KeyCode.K);
            Assert.Equal(0, WoodPlanks.Shape(plank).thick);
            Assert.EndsWith(" m thick (thinnest)", Host.Notice());
        }

        [Fact]
        public void AResizedPlankReadsItsSizeWhenLookedAtAndPickupClearsItsProgress()
        {
            Up();
            Floor();
            ShipItem plank = Piece(641, new Vector3(0f, 0.9f, 1.5f));
            // SetShape takes length step 13, with every other measure at its default.
            WoodPlanks.SetShape(plank, new Rules.PlankShape { length = 13 });
            GoPointer hand = Host.Eye(new Vector3(0f, 1.5f, 0f), new Vector3(0f, -0.6f, 1.5f));
            // The description line shows SizeText, which starts with the formatted length for step
            // 13 followed by " x ".
            Assert.Equal(WoodPlanks.SizeText(plank), Host.Text(hand, "descriptionText"));
            Assert.StartsWith(WoodPoles.Format(Rules.PlankLength(13)) + " x ", WoodPlanks.SizeText(plank));

            // amount is the hammering progress that the hull facts watch grow; picking the plank
            // up resets 0.4 to 0.
            plank.amount = 0.4f;
            Host.Tap(Use);
            Assert.Same(plank, hand.GetHeldItem());
            Assert.Equal(0f, plank.amount);
        }

        [Fact]
        public void AltClickWithAnEmptyHandRecoloursALoosePlank()
        {
            PrefabsDirectory prefabs = Up();
            // The game's sail swatches and the lumber's wood texture, which the paint starts from.
            prefabs.sailColors = new[] { new Color(0.6f, 0.2f, 0.1f), new Color(0.1f, 0.2f, 0.6f) };
            // The lumber's material gets a 4 x 4 RGBA texture without mipmaps.
            prefabs.directory[217].GetComponent<MeshRenderer>().sharedMaterial.mainTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
            Floor();
            ShipItem plank = Piece(641, new Vector3(0f, 0.9f, 1.5f));
            GoPointer hand = Host.Eye(new Vector3(0f, 1.5f, 0f), new Vector3(0f, -0.6f, 1.5f));
            // With an empty hand at a loose plank, the controls line offers "pick up" and "change
            // color".
            Assert.Equal("pick up\nchange color", Host.Text(hand, "controlsText"));
            Material before = plank.GetComponent<MeshRenderer>().sharedMaterial;

            // Alt moves the colour index off 0 and gives the plank a new material named with
            // "painted". The PlankColour setting then holds something other than "Default".
            Host.Tap(Alt);
            PlankMark mark = plank.GetComponent<PlankMark>();
            Assert.NotEqual(0, mark.colour);
            Assert.NotSame(before, plank.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Contains("painted", plank.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.NotEqual("Default", Settings.PlankColour.Value);
            Assert.Contains(Host.Log, l => l.StartsWith("Info: Wood plank recoloured: "));
        }

        [Fact]
        public void ANailedPlankInPlacementModeIsATableUntilAWallItemIsHeld()
        {
            Up();
            ShipItem plank = Piece(641, new Vector3(0f, 1f, 2f));
            GoPointer hand = Host.Eye(new Vector3(0f, 1f, 0f), Vector3.forward);
            Host.Tap(Use);
            Host.Tap(KeyCode.H);
            // The plank is dropped and nailed while still in placement mode.
            hand.DropItem();
            plank.nailed = true;
            // The body's layer is remembered before the frame that turns the plank into a table.
            int layer = plank.itemRigidbodyC.gameObject.layer;
            EngineLoop.Frame();
            Assert.Equal(WoodPlanks.TableLayer, plank.itemRigidbodyC.gameObject.layer);

            // Holding another plank (a wall item) puts the table back on its own layer.
            ShipItem other = Piece(641, new Vector3(0f, 1f, 1f));
            // The other plank is picked up directly, not through the keys.
            hand.PickUpItem(other);
            EngineLoop.Frame();
            Assert.Equal(layer, plank.itemRigidbodyC.gameObject.layer);
        }

        [Fact]
        public void AltClickingABundleWithAnEmptyHandAsksAndTheConfirmLaysOutItsPlanks()
        {
            Up();
            Floor();
            // The CrateSealUI serves as the popup that asks before unbundling.
            CrateSealUI popup = new GameObject("crate seal ui").AddComponent<CrateSealUI>();
            ShipItem bundle = Piece(642, new Vector3(0f, 0.9f, 1.5f), Quaternion.Euler(90f, 0f, 0f));
            GoPointer hand = Host.Eye(new Vector3(0f, 1.5f, 0f), new Vector3(0f, -0.6f, 1.5f));
            // With an empty hand at a bundle, the controls line offers "pick up" and "unbundle".
            Assert.Equal("pick up\nunbundle", Host.Text(hand, "controlsText"));

            Host.Tap(Alt);
            Assert.True(Shown(popup));
            // The layout is read before confirming, because the bundle is gone afterwards.
            var layout = WoodPlanks.BundleLayout(bundle);
            // The player turns to the popup and confirms it.
            hand.transform.rotation = Quaternion.LookRotation(Vector3.up);
            // Use on the popup confirms it.
            Host.Tap(Use);

            Assert.False(Shown(popup));
            Assert.False(bundle);
            // Planks are found through the save manager's current prefabs with index 641. The p &&
            // test skips entries whose objects were destroyed.
            var planks = SaveLoadManager.instance.GetCurrentPrefabs().Where(p => p && p.prefabIndex == 641).Select(p => p.GetComponent<ShipItem>()).ToList();
            Assert.Equal(Rules.PlankBundleCount, planks.Count);
            // Each laid-out plank is already bought.
            Assert.All(planks, p => Assert.True(p.sold));
            // Each plank where it lay in the bundle.
            Assert.All(layout, pose => Assert.Contains(planks, p => Vector3.Distance(p.transform.position, pose.position) < 0.02f));
            // The log counts eight planks, matching PlankBundleCount.
            Assert.Contains("Info: Wood plank bundle unbundled into 8 planks.", Host.Log);
        }

        [Fact]
        public void ABundleUnbundledAboardIsRetiredAndItsPlanksBoardTheBoat()
        {
            Up();
            Boat(out Collider embark);
            CrateSealUI popup = new GameObject("crate seal ui").AddComponent<CrateSealUI>();
            ShipItem bundle = Piece(642, new Vector3(0f, 0.9f, 1.5f), Quaternion.Euler(90f, 0f, 0f));
            // The bundle boards through the non-public EnterBoat, given the embark trigger.
            AccessTools.Method(typeof(ShipItem), "EnterBoat").Invoke(bundle, new object[] { embark });
            GoPointer hand = Host.Eye(new Vector3(0f, 1.5f, -3f), Vector3.up);
            // OnAltActivate is called directly on the bundle, bypassing the pointer.
            bundle.OnAltActivate(hand);

            // Use is held down rather than tapped, so the in-between state can be checked.
            Input.Press(Use);
            EngineLoop.Frame();
            // Out of play until the planks are aboard, then gone.
            Assert.All(bundle.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            Assert.All(bundle.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            // After the release, two frames finish the unbundling.
            Input.Release(Use);
            EngineLoop.Frames(2);

            Assert.False(bundle);
            var planks = SaveLoadManager.instance.GetCurrentPrefabs().Where(p => p && p.prefabIndex == 641).Select(p => p.GetComponent<ShipItem>()).ToList();
            Assert.Equal(Rules.PlankBundleCount, planks.Count);
            // Every plank's boat is the deck, the parent of the embark collider.
            Assert.All(planks, p => Assert.Same(embark.transform.parent, p.currentActualBoat));
            Assert.Contains("Info: Wood plank bundle unbundled into 8 planks aboard.", Host.Log);
        }

        [Fact]
        public void APoleBundleUnbundlesIntoItsPolesThroughTheSamePopup()
        {
            Up();
            Floor();
            CrateSealUI popup = new GameObject("crate seal ui").AddComponent<CrateSealUI>();
            ShipItem bundle = Piece(644, new Vector3(0f, 0.9f, 1.5f));
            GoPointer hand = Host.Eye(new Vector3(0f, 1.5f, -3f), Vector3.up);
            bundle.OnAltActivate(hand);
            // The tap of Use confirms the popup that OnAltActivate opened.
            Host.Tap(Use);

            Assert.False(bundle);
            var poles = SaveLoadManager.instance.GetCurrentPrefabs().Where(p => p && p.prefabIndex == 643).Select(p => p.GetComponent<ShipItem>()).ToList();
            // The pole count must equal the length of WoodPoles.BundleLayout for the bundle
            // template.
            Assert.Equal(WoodPoles.BundleLayout(PrefabsDirectory.instance.directory[644].GetComponent<ShipItem>()).Count, poles.Count);
            Assert.All(poles, p => Assert.True(p.sold && WoodPoles.IsPole(p)));
            Assert.Contains(Host.Log, l => l.StartsWith("Info: Wood pole bundle unbundled into ") && l.EndsWith(" poles."));
        }

        [Fact]
        public void UnbundlingIsRefusedUnderALoadAndDroppedByTheCratesOwnPopupOrAGoneBundle()
        {
            Up();
            Floor();
            CrateSealUI popup = new GameObject("crate seal ui").AddComponent<CrateSealUI>();
            GoPointer hand = Host.Eye(new Vector3(0f, 1.5f, -3f), Vector3.up);
            ShipItem bundle = Piece(642, new Vector3(0f, 0.9f, 1.5f), Quaternion.Euler(90f, 0f, 0f));

            // A pole nailed upright on the bundle: the notice, and no popup.
            ShipItem load = Piece(643, new Vector3(0f, 0.9f + Rules.PlankThickness, 1.5f), Quaternion.LookRotation(Vector3.down, Vector3.forward));
            load.nailed = true;
            bundle.OnAltActivate(hand);
            Assert.False(Shown(popup));
            Assert.Equal(WoodPlanks.LoadedNotice, Host.Notice());
            // The pole is removed, and a frame passes before the next ask.
            load.DestroyItem();
            EngineLoop.Frame();

            // The crate's own popup opened over the ask seals the crate, not the bundle.
            bundle.OnAltActivate(hand);
            Assert.True(Shown(popup));
            // A ShipItemCrate is added to a slot-120 copy placed 3 m aside.
            ShipItemCrate crate = Piece(120, new Vector3(3f, 1f, 0f)).gameObject.AddComponent<ShipItemCrate>();
            crate.sold = true;
            // The crate's own alt opens its popup over the pending ask. Use then confirms the
            // crate's popup: the popup closes and the bundle is left whole.
            crate.OnAltActivate(hand);
            Host.Tap(Use);
            Assert.False(Shown(popup));
            Assert.True(bundle);
            Assert.DoesNotContain(Host.Log, l => l.Contains("unbundled"));

            // A bundle taken away while asked about closes the popup.
            bundle.OnAltActivate(hand);
            bundle.DestroyItem();
            // The bundle is destroyed while asked about, and after two frames the popup is closed.
            // A later Use unbundles nothing.
            EngineLoop.Frames(2);
            Assert.False(Shown(popup));
            Host.Tap(Use);
            Assert.DoesNotContain(Host.Log, l => l.Contains("unbundled"));
        }

        [Fact]
        public void HammeringAPlankIntoADamagedHullRepairsItAndUsesThePlankUp()
        {
            Up();
            // Boat gives a 5% damaged hull with capacity 240.
            BoatDamage hull = Boat(out Collider embark);
            ShipItem plank = Aboard(embark, new Vector3(0f, 1f, 1.5f));
            GoPointer hand = Host.Eye(new Vector3(0f, 1f, 0f), Vector3.forward);
            // The look text is HullHint(0, 0.05, 2), where 2 is the Boat helper's count of planks
            // per 1%.
            Assert.Equal(Rules.HullHint(0, 0.05, 2), plank.lookText);
            // The controls line stays empty with an empty hand at this plank.
            Assert.Equal("", Host.Text(hand, "controlsText"));

            // Sets HammerTime to 1 before the hammer is held.
            Settings.HammerTime.Value = 1;
            ShipItemHammer hammer = Hammer(hand);
            Input.Press(Alt);
            // With Alt held for 30 frames, progress lies between 0.3 and 0.7 and the hammer
            // swings, so its heldRotationOffset has changed.
            EngineLoop.Frames(30);
            Assert.InRange(plank.amount, 0.3f, 0.7f);
            Assert.NotEqual(0f, hammer.heldRotationOffset);
            EngineLoop.Frames(40);
            Input.Release(Alt);

            Assert.False(plank);
            // 0.05 minus 0.005 leaves 0.045, matching the log's 0.5% repaired and 4.50% left.
            Assert.Equal(0.045f, hull.hullDamage, 4);
            Assert.Contains("Info: Wood plank hammered in: hull repaired by 0.5%, 4.50% damage left.", Host.Log);
        }

        [Fact]
        public void HullRepairFollowsTheFixedShareAndTheCaulkingAndNeedsAnAttachedPlank()
        {
            Up();
            BoatDamage hull = Boat(out Collider embark);
            Settings.HammerTime.Value = 1;
            Settings.PlankRepairPercent.Value = 1f;
            // Each plank repairs a fixed 1%, via PlankRepairPercent and FixedHalfPercent.
            Settings.PlanksNeeded.Value = Settings.PlankCount.FixedHalfPercent;
            // Caulked: oakum for 1% of the capacity, so hammering takes half the time.
            hull.oakum = 2.4f;
            // The plank is set against the hull, aboard and attached.
            ShipItem plank = Aboard(embark, new Vector3(0f, 1f, 1.5f));
            GoPointer hand = Host.Eye(new Vector3(0f, 1f, 0f), Vector3.forward);
            // The look text ends with the 1% set above.
            Assert.EndsWith("\nHull repaired per plank: 1%", plank.lookText);
            Hammer(hand);
            Input.Press(Alt);
            // 36 held frames are enough here, where the uncaulked fact needed 30 plus 40.
            EngineLoop.Frames(36);
            Input.Release(Alt);
            Assert.False(plank);
            // 0.05 minus 0.01 leaves 0.04.
            Assert.Equal(0.04f, hull.hullDamage, 4);

            // A plank taken off the hull and put down lying aboard loses its hint and gets no
            // hammering.
            EngineLoop.Frame();
            // A second plank is set against the hull and still carries the hint.
            ShipItem loose = Aboard(embark, new Vector3(0f, 1f, 1.5f));
            Assert.EndsWith("\nHull repaired per plank: 1%", Host.Text(hand, "descriptionText"));
            // Throw drops the hammer, Use picks the plank up, and Throw drops it again, so the
            // plank lies loose.
            Host.Tap(Throw);
            Host.Tap(Use);
            Host.Tap(Throw);
            Assert.False(loose.itemRigidbodyC.attached);
            // The hand turns to the loose plank so the pointer reads it.
            hand.transform.rotation = Quaternion.LookRotation(loose.transform.position - hand.transform.position);
            EngineLoop.Frame();
            Assert.Same(loose, hand.GetPointedAtItem());
            Assert.DoesNotContain("Hull", Host.Text(hand, "descriptionText"));
            Hammer(hand);
            Input.Press(Alt);
            EngineLoop.Frames(10);
            Input.Release(Alt);
            Assert.Equal(0f, loose.amount);
            // After ten held frames the loose plank has no progress and no hull hint.
            Assert.Null(WoodPlanks.HullHint(loose));
        }

        [Fact]
        public void PluginUpdateEndsAnUnfinishedHammerSessionOnceTheHammerStops()
        {
            Up();
            Boat(out Collider embark);
            ShipItem plank = Aboard(embark, new Vector3(0f, 1f, 1.5f));
            GoPointer hand = Host.Eye(new Vector3(0f, 1f, 0f), Vector3.forward);
            ShipItemHammer hammer = Hammer(hand);
            // The hammer's resting offset is recorded before the session starts.
            float start = hammer.heldRotationOffset;
            Input.Press(Alt);
            EngineLoop.Frames(10);
            Assert.NotEqual(start, hammer.heldRotationOffset);
            Input.Release(Alt);
            // Within three frames of the release, the offset is back to its resting value. The
            // plank survives and keeps some progress.
            EngineLoop.Frames(3);

            Assert.Equal(start, hammer.heldRotationOffset);
            Assert.True(plank);
            Assert.True(plank.amount > 0f);
        }

        [Fact]
        public void LumberSlotsOfAWakingShopStockPlankBundles()
        {
            PrefabsDirectory prefabs = Up();
            GameObject shop = new GameObject("shop");
            // The shop is inactive while its slot is set up, so ShopArea wakes only when the shop
            // is switched on with the lumber spawner already in place.
            shop.SetActive(false);
            GameObject slot = new GameObject("slot");
            slot.transform.SetParent(shop.transform, false);
            ShopItemSpawner spawner = slot.AddComponent<ShopItemSpawner>();
            // The slot offers the lumber prefab from 217.
            spawner.itemPrefab = prefabs.directory[217];
            ShopArea area = shop.AddComponent<ShopArea>();
            shop.SetActive(true);
            EngineLoop.Frame();

            // Once the shop wakes, the spawner's prefab has been swapped for the bundle template,
            // and the only item for sale is a bundle.
            Assert.Same(WoodPlanks.BundleTemplate, spawner.itemPrefab);
            Assert.True(WoodPlanks.IsBundle(area.itemsForSale.Single()));
            Assert.Contains(Host.Log, l => l.StartsWith("Info: Wood plank bundles stocked in 1 lumber slot(s) of "));
        }

        // ---- set-up helpers ----

        /// <summary>A still boat whose hull is 5% damaged, capacity 240 (2 planks per 1% with no price).</summary>
        private static BoatDamage Boat(out Collider embark)
        {
            GameObject boat = new GameObject("boat");
            boat.AddComponent<Rigidbody>().isKinematic = true; // moored: it does not fall
            boat.AddComponent<PurchasableBoat>();
            BoatDamage damage = boat.AddComponent<BoatDamage>();
            // The hull is 5% damaged, with capacity 240.
            damage.hullDamage = 0.05f;
            damage.capacity = 240f;
            GameObject deck = new GameObject("deck");
            deck.transform.SetParent(boat.transform, false);
            GameObject embarkObject = new GameObject("embark");
            embarkObject.transform.SetParent(deck.transform, false);
            // The embark collider under the deck is a trigger, passed to EnterBoat by the facts
            // that board items.
            embark = embarkObject.AddComponent<BoxCollider>();
            ((BoxCollider)embark).isTrigger = true;
            // The walk collider is tagged EmbarkColPlayer.
            embarkObject.AddComponent<BoatEmbarkCollider>().walkCollider = new GameObject("walk col") { tag = "EmbarkColPlayer" }.transform;
            return damage;
        }

        /// <summary>A plank in repair mode set against the boat's hull: aboard and attached.</summary>
        private static ShipItem Aboard(Collider embark, Vector3 at)
        {
            ShipItem plank = Piece(641, at);
            AccessTools.Method(typeof(ShipItem), "EnterBoat").Invoke(plank, new object[] { embark });
            // The plank is marked attached by hand after boarding, then a frame runs before it is
            // used.
            plank.itemRigidbodyC.attached = true;
            EngineLoop.Frame();
            return plank;
        }

        /// <summary>A sold hammer taken into the hand.</summary>
        private static ShipItemHammer Hammer(GoPointer hand)
        {
            GameObject made = new GameObject("hammer");
            made.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.05f, 0.3f);
            // The hammer is placed 0.3 m below the eye, then taken straight into the hand.
            made.transform.position = hand.transform.position + Vector3.down * 0.3f;
            ShipItemHammer hammer = made.AddComponent<ShipItemHammer>();
            hammer.sold = true;
            hand.PickUpItem(hammer);
            EngineLoop.Frame();
            return hammer;
        }

        /// <summary>
        /// Reads the popup's non-public shown flag.
        /// </summary>
        private static bool Shown(CrateSealUI popup) => Traverse.Create(popup).Field("shown").GetValue<bool>();

        /// <summary>A still floor (not an item) with its top at y = 0.8.</summary>
        private static void Floor()
        {
            GameObject floor = new GameObject("floor");
            // Centred at y 0.3 with height 1, the floor's top is at y 0.8.
            floor.transform.position = new Vector3(0f, 0.3f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
        }

        /// <summary>The plug-in loaded, the prefabs registered, play running.</summary>
        private static PrefabsDirectory Up()
        {
            Host.Start();
            PrefabsDirectory prefabs = Host.Prefabs();
            GameState.playing = true;
            GameState.inCursorMenu = false;
            GameState.currentBoat = null;
            // Controls text is enabled so controlsText can be read.
            global::Settings.controlsTextEnabled = true;
            GameInput.Bind(InputName.Activate, Use);
            GameInput.Bind(InputName.AltActivate, Alt);
            GameInput.Bind(InputName.Interact, Throw);
            new GameObject("save manager").AddComponent<SaveLoadManager>();
            GameObject notices = new GameObject("notices");
            NotificationUi ui = notices.AddComponent<NotificationUi>();
            Traverse.Create(ui).Field("text").SetValue(new GameObject("notice text").AddComponent<TextMesh>());
            return prefabs;
        }

        /// <summary>A prefab directory like the host's, with the lumber a trade good or missing and
        /// slots 641 or 642 taken.</summary>
        private static GameObject[] Directory(bool lumberGood, bool noLumber = false, GameObject at641 = null, GameObject at642 = null)
        {
            PrefabsDirectory prefabs = new GameObject("prefabs").AddComponent<PrefabsDirectory>();
            // With only 643 entries, the array ends at index 642. Registration itself must make
            // room for 643 and beyond.
            prefabs.directory = new GameObject[643];
            // Slot 120 holds an item that is a trade good.
            prefabs.directory[120] = Prefab("120 item", true);
            if (!noLumber) prefabs.directory[217] = Prefab("217 lumber", lumberGood);
            prefabs.directory[641] = at641;
            prefabs.directory[642] = at642;
            // Two frames let registration see the finished directory.
            EngineLoop.Frames(2);
            return prefabs.directory;
        }

        /// <summary>A game prefab whose good, if any, is lumber (47).</summary>
        private static GameObject Prefab(string name, bool good)
        {
            GameObject prefab = Host.Prefab(name, good);
            // A trade-good prefab gets Good index 47, the lumber's.
            if (good) prefab.GetComponent<Good>().index = 47;
            return prefab;
        }

        /// <summary>A sold copy of a registered prefab, made as the game makes one, at a place.</summary>
        private static ShipItem Piece(int index, Vector3 at) => Piece(index, at, Quaternion.identity);

        private static ShipItem Piece(int index, Vector3 at, Quaternion turn)
        {
            GameObject made = Object.Instantiate(PrefabsDirectory.instance.directory[index], at, turn);
            // The copy is activated, because a copy of an inactive template would stay inactive.
            made.SetActive(true);
            ShipItem item = made.GetComponent<ShipItem>();
            item.sold = true;
            // Registering to save lets GetCurrentPrefabs find the item.
            made.GetComponent<SaveablePrefab>().RegisterToSave();
            EngineLoop.Frame();
            return item;
        }

        /// <summary>
        /// Joins the controls line and the hint line with a newline, the form the mode-switch fact
        /// checks.
        /// </summary>
        private static string Controls(GoPointer hand) => Host.Text(hand, "controlsText") + "\n" + Host.Text(hand, "hintText");
    }
}
