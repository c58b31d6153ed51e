// Cargo condition (JOBS H1-H9, the condition factor of I1, I3, I4): cargo goods as the game
// registers, loads, floods, rains on, covers, knocks, shows and sells them, with the plug-in loaded.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CalneNia;
using UnityEngine;
using Xunit;

namespace CalneNia.Tests
{
    /// <summary>
    /// Drives the cargo-condition plug-in through whole game scenes and checks the health, cover,
    /// impact damage, outline colours, hint lines, materials and trade outcomes it produces. Each
    /// test first calls Begin, which resets the engine, statics, settings and save manager and
    /// starts a new game. The builders Boat, Cargo, Roof, Item, Lantern, Bottle, Keeper and Market
    /// then assemble the scene. Time moves either through Hours, which jumps the shared sun clock
    /// and runs one frame, or through EngineLoop frames. The default water rules take 12.5 health
    /// per flooded or rained-on hour, so most expected values are multiples of that.
    /// </summary>
    public class CargoTests
    {
        /// <summary>
        /// Flags for reaching private instance fields and methods by reflection, such as
        /// ShipItem.EnterBoat and the private fields of LookUI and EconomyUI.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Set by Begin for each test; the first test saves mod data and reloads the game through
        /// it.
        /// </summary>
        private SaveLoadManager saves;
        /// <summary>
        /// Set by Begin at globalTime 8; Hours moves this clock, so Begin must run before any Hours
        /// call.
        /// </summary>
        private Sun sun;

        [Fact]
        public void CargoIsTrackedWhenItRegistersOrLoadsAndNeverTakesAnIdOfGoneCargo()
        {
            // Begin runs first so that the record table and Active list hold only this test's
            // cargo.
            Begin();
            // Seeding makes the game's id roll repeatable, so reseeding with 7 later makes it roll
            // this crate's id again.
            Random.InitState(7);
            ShipItem first = Cargo(5, new Vector3(0f, 0.5f, 0f));
            int id = Host.Id(first);
            Assert.Contains(first.GetComponent<CargoCondition>(), CargoCondition.Active);
            Assert.Equal(5, World.Cargo[id].good);
            // The test expects good 45 never to get a CargoCondition component, while good 5 does.
            Assert.Null(Cargo(45, new Vector3(4f, 0.5f, 0f)).GetComponent<CargoCondition>());

            // The game rolls the id of the destroyed crate again; the plug-in rolls on.
            first.DestroyItem();
            // The destruction only reaches the plug-in on a frame, and only then is the id listed
            // in World.Removed.
            EngineLoop.Frame();
            Assert.Contains(id, World.Removed);
            Random.InitState(7);
            ShipItem second = Cargo(5, new Vector3(0f, 0.5f, 0f));
            // The game rolls the same id, but the plug-in must hand out a new one so the new crate
            // never takes over the gone crate's record.
            Assert.NotEqual(id, Host.Id(second));
            Assert.True(World.Cargo.ContainsKey(Host.Id(second)));

            // Saved wet, the scene goes, and a loaded copy takes its record back.
            GameState.rainIntensity = 8f;
            // At the default water speed, one hour of rain at intensity 8 gives 100 - 12.5 = 87.5,
            // which must survive the save and load below.
            Hours(1f);
            GameState.rainIntensity = 0f;
            // The prefab's save data is taken before the object is destroyed, because it is needed
            // later to load the copy.
            SavePrefabData data = second.GetComponent<SaveablePrefab>().PrepareSaveData();
            saves.SaveModData();
            Object.DestroyImmediate(second.gameObject);
            // Loading reads the mod data saved above; the copy loaded next must get the wet record
            // back rather than starting at 100.
            saves.LoadGame();
            GameObject copy = Object.Instantiate(PrefabsDirectory.instance.directory[120]);
            // The good index is set before SetActive, so the copy registers as cargo of good 5
            // when it starts.
            copy.GetComponent<Good>().index = 5;
            copy.SetActive(true);
            copy.GetComponent<SaveablePrefab>().Load(data);
            Assert.Equal(87.5f, CargoCondition.Health(copy.GetComponent<ShipItem>()));
            Assert.Contains(copy.GetComponent<CargoCondition>(), CargoCondition.Active);
        }

        [Fact]
        public void FloodWaterAndRainWetCargoAndDryWeatherDriesItAtTheSetSpeeds()
        {
            Begin();
            // Half water speed halves the 12.5 per hour loss to 6.25, and double drying speed
            // doubles the drying gain.
            Settings.WaterDamageSpeedOption.Value = Settings.WaterSpeed.Half;
            Settings.DryingSpeedOption.Value = Settings.DryingSpeedChoice.Double;
            // The flood mesh is not readable: its triangles come from the plug-in's table.
            Transform deck = Boat(Vector3.zero, out _, out GameObject flood, unreadable: true);
            // The 1 m crate sits with its base on the deck, so the default 0.3 m flood reaches 30%
            // of its height.
            ShipItem cargo = Cargo(5, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck);

            Hours(2f);
            // Two flooded hours at half speed: 2 x 6.25 = 12.5, so the health is 87.5.
            Assert.Equal(87.5f, CargoCondition.Health(cargo), 3);
            flood.SetActive(false);
            // The flood is off, so from here only the rain wets the cargo: another two hours at
            // 6.25 bring the health to 75.
            GameState.rainIntensity = 8f;
            Hours(2f);
            Assert.Equal(75f, CargoCondition.Health(cargo), 3);
            GameState.rainIntensity = 0f;
            Hours(1f);
            // One dry hour at double speed adds 2 x 1.4457831 = 2.89, which gives about 77.89.
            Assert.Equal(75f + 2f * 1.4457831f, CargoCondition.Health(cargo), 3);
            // The hint shows 100 - 77.89 = 22.1, rounded down to 22%.
            Assert.EndsWith("\nWater Damage: 22%", cargo.description);
            // Drying stops at 80.
            Hours(1f);
            // A second dry hour would reach about 80.78, but the health is held at 80.
            Assert.Equal(80f, CargoCondition.Health(cargo));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void CargoStaysAsItIsWhereTheWaterRulesSaySo()
        {
            Begin();
            Vector3 at = new Vector3(50f, 0f, 0f);
            // This hull's flood stands 0.3 m over its deck, so its cargo loses 12.5 in the hour.
            Transform deck = Boat(at, out _, out _);
            ShipItem cargo = Cargo(5, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck);
            // A hull in the same place with its own, lower flood.
            Transform other = Boat(at, out _, out _, level: -1f);
            ShipItem neighbour = Cargo(5, other.TransformPoint(new Vector3(0f, 0.5f, 0f)), other);
            // An unreadable water mesh the table does not know gives no water.
            Transform unknown = Boat(new Vector3(60f, 0f, 0f), out _, out _, unreadable: true, grid: 3);
            ShipItem unsampled = Cargo(5, unknown.TransformPoint(new Vector3(0f, 0.5f, 0f)), unknown);
            // Water shallower than 14% of the cargo's height wets nothing.
            Transform shallow = Boat(new Vector3(70f, 0f, 0f), out _, out _, level: 0.1f);
            ShipItem dry = Cargo(5, shallow.TransformPoint(new Vector3(0f, 0.5f, 0f)), shallow);
            Hours(1f);
            Assert.Equal(87.5f, CargoCondition.Health(cargo));
            Assert.Equal(100f, CargoCondition.Health(neighbour));
            Assert.Equal(100f, CargoCondition.Health(unsampled));
            Assert.Equal(100f, CargoCondition.Health(dry));
            Assert.Contains(Host.Log, l => l.StartsWith("Warning: Unrecognized unreadable boat-water mesh: flood 3."));

            // Waking up holds water damage for ten seconds; the hours slept in it are skipped.
            GameState.justWokeUp = true;
            // Both this hour and the next fall within the ten-second hold after waking, so the
            // health stays at 87.5.
            Hours(1f);
            GameState.justWokeUp = false;
            Hours(1f);
            Assert.Equal(87.5f, CargoCondition.Health(cargo));
            // Ten seconds of frame time end the hold, so the next flooded hour costs 12.5 again.
            EngineLoop.Frame(10f);
            Hours(1f);
            Assert.Equal(75f, CargoCondition.Health(cargo));

            // Water damage switched off: the flood does nothing more and the hint goes.
            Settings.WaterDamage.Value = false;
            Hours(1f);
            Assert.Equal(75f, CargoCondition.Health(cargo));
            Assert.DoesNotContain("Water Damage", cargo.description);
        }

        [Fact]
        public void ALitLanternNearbyDriesCoveredCargo()
        {
            Begin();
            Transform deck = Boat(Vector3.zero, out _, out GameObject flood);
            // The board hangs 2 m over the deck and covers the cargo; since it is no item, the
            // cover comes from plain colliders.
            Roof(deck.TransformPoint(new Vector3(0f, 2f, 0f)));
            ShipItem cargo = Cargo(5, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck);
            Hours(2f);
            flood.SetActive(false);
            // Two flooded hours at default speed give 75; the covered cargo then gains nothing in
            // a dry hour without a light nearby.
            Hours(1f);
            Assert.Equal(75f, CargoCondition.Health(cargo), 3);

            // The lantern is 1.5 m from the cargo, well within its light range of 10 m, but it
            // stays unlit until SetLight.
            ShipItemLight lantern = Lantern(deck.TransformPoint(new Vector3(1.5f, 0.5f, 0f)));
            lantern.SetLight(true);
            Hours(1f);
            // A lit lantern dries covered cargo at 0.3 of the base drying rate: 75 + 0.3 x
            // 1.4457831 = about 75.43.
            Assert.Equal(75f + 0.3f * 1.4457831f, CargoCondition.Health(cargo), 3);
        }

        [Fact]
        public void CratesDroppedOverCargoCoverItAndPickingOrChoppingThemUncoversIt()
        {
            Begin();
            Settings.CoverHint.Value = true;
            // The axe is in the scene before the cargo, so it acts first in a frame.
            ShipItemAxe axe = Item<ShipItemAxe>(new Vector3(0.6f, 1.6f, -1f), 0.2f);
            ShipItem cargo = Cargo(5, new Vector3(0f, 0.5f, 0f));
            // This line only appears because CoverHint is on.
            Assert.EndsWith("\nCover: 0%", cargo.description);

            // The crate comes to rest a little above the cargo (a ray starting inside a collider
            // does not meet it).
            ShipItem crate = Item<ShipItem>(new Vector3(5f, 1.6f, 0f), 1f);
            // Without a Good component the axe would not chop this crate.
            crate.gameObject.AddComponent<Good>(); // a good, which the axe chops
            GoPointer hand = new GameObject("hand").AddComponent<GoPointer>();
            hand.transform.position = new Vector3(5f, 1.6f, -1f);
            hand.PickUpItem(crate);
            hand.transform.position = new Vector3(0f, 1.6f, -1f);
            // Several frames carry the held crate to its spot over the cargo before the drop.
            EngineLoop.Frames(5);
            hand.DropItem();
            // After 30 frames the crate has come to rest, cover is measured at 100%, and the
            // watcher added for the drop is removed again.
            EngineLoop.Frames(30);
            Assert.EndsWith("\nCover: 100%", cargo.description);
            Assert.Null(crate.GetComponent<CoverDropWatcher>());

            // Picking the crate up removes the cover within two frames.
            hand.PickUpItem(crate);
            EngineLoop.Frames(2);
            Assert.EndsWith("\nCover: 0%", cargo.description);

            hand.DropItem();
            EngineLoop.Frames(30);
            hand.PickUpItem(axe);
            // Input is only read while the game counts as playing.
            GameState.playing = true;
            GameInput.Bind(InputName.AltActivate, KeyCode.F);
            Input.Press(KeyCode.F);
            EngineLoop.Frames(3);
            Input.Release(KeyCode.F);
            // The Unity bool test on a destroyed object returns false, which shows the chop
            // destroyed the crate; the cover must drop back to 0%.
            Assert.False(crate);
            Assert.EndsWith("\nCover: 0%", cargo.description);
        }

        [Fact]
        public void OpeningAHatchOverCargoBelowDeckUncoversIt()
        {
            Begin();
            Settings.CoverHint.Value = true;
            // The flood level of -1 keeps this cargo dry, so only the cover changes.
            Transform deck = Boat(new Vector3(30f, 0f, 10f), out _, out _, level: -1f);
            GameObject door = new GameObject("hatch");
            door.transform.SetParent(deck, false);
            door.transform.localPosition = new Vector3(0f, 2f, 0f);
            door.AddComponent<BoxCollider>().size = new Vector3(1.5f, 0.1f, 1.5f);
            // The trapdoor is tied to this deck, and its 1.5 x 1.5 m collider 2 m above the cargo
            // gives full cover as soon as the cargo registers.
            door.AddComponent<GPButtonTrapdoor>().importedActualBoat = deck;
            ShipItem cargo = Cargo(5, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck);
            Assert.EndsWith("\nCover: 100%", cargo.description);

            GoPointer hand = new GameObject("hand").AddComponent<GoPointer>();
            // The hand stands 2 m in front of the hatch at the hatch's height, so it points
            // straight at it.
            hand.transform.position = deck.TransformPoint(new Vector3(0f, 2f, -2f));
            GameState.playing = true;
            GameInput.Bind(InputName.Activate, KeyCode.E);
            EngineLoop.Frame();
            Input.Press(KeyCode.E);
            EngineLoop.Frames(4);
            // Activating the hatch opens it, and the cargo below is uncovered within four frames.
            Assert.EndsWith("\nCover: 0%", cargo.description);
        }

        [Fact]
        public void WettingCargoOutlinesDeepBlueAndDryingCargoYellow()
        {
            Begin();
            // The outline effect is looked up through the camera tagged MainCamera, and white is
            // its resting colour.
            Camera camera = new GameObject("camera") { tag = "MainCamera" }.AddComponent<Camera>();
            cakeslice.OutlineEffect effect = camera.gameObject.AddComponent<cakeslice.OutlineEffect>();
            effect.lineColor1 = Color.white;
            Transform deck = Boat(Vector3.zero, out _, out GameObject flood);
            ShipItem cargo = Cargo(5, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck);
            cargo.gameObject.AddComponent<cakeslice.Outline>();

            Hours(2f);
            // While the cargo is getting wetter, the shared line colour is set to the wet colour.
            Assert.Equal(Rules.WetOutlineColor, effect.lineColor1);
            flood.SetActive(false);
            Hours(1f);
            // A dry hour turns the colour to the drying colour.
            Assert.Equal(Rules.DryingOutlineColor, effect.lineColor1);
            EngineLoop.Frame();
            // A frame with no change in water restores the colour that was there before.
            Assert.Equal(Color.white, effect.lineColor1);
        }

        [Fact]
        public void PointingAtNailedCargoShowsItsHintLinesWithoutPickUp()
        {
            Begin();
            Settings.CoverHint.Value = true;
            Settings.FragileCargo.Value = true;
            // Good 20 counts as fragile, which is why a Cargo Damage line appears once
            // FragileCargo is on.
            ShipItem cargo = Cargo(20, new Vector3(0f, 0.5f, 0f));
            cargo.nailed = true;
            GoPointer hand = new GameObject("hand").AddComponent<GoPointer>();
            hand.transform.position = new Vector3(0f, 0.5f, -2f);
            GameObject ui = new GameObject("look");
            ui.transform.SetParent(hand.transform, false);
            LookUI look = ui.AddComponent<LookUI>();
            // LookUI reads these text fields privately, so they are injected through Text.
            TextMesh description = Text(look, "descriptionText"), controls = Text(look, "controlsText");
            hand.lookUI = look;

            EngineLoop.Frame();
            Assert.Same(cargo, hand.GetPointedAtItem());
            // The hint lines show on the pointed-at item even though it is nailed and cannot be
            // picked up: water, then cover, then cargo damage.
            Assert.EndsWith("\nWater Damage: 0%\nCover: 0%\nCargo Damage: 0%", description.text);
            // A nailed item offers no pick-up control, so the controls text stays empty.
            Assert.Equal("", controls.text);
        }

        [Fact]
        public void HullImpactsDamageFragileCargoAboardThatHullOnly()
        {
            Begin();
            Transform deck = Boat(Vector3.zero, out BoatDamage hull, out GameObject flood);
            // The flood is turned off so that only impacts change the cargo.
            flood.SetActive(false);
            ShipItem fragile = Cargo(20, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck);
            // Good 5 is not fragile, so it stays at 0 even on the struck hull.
            ShipItem sturdy = Cargo(5, deck.TransformPoint(new Vector3(0f, 0.5f, 1.5f)), deck);
            Transform other = Boat(Vector3.zero, out _, out _, level: -1f);
            ShipItem away = Cargo(20, other.TransformPoint(new Vector3(0f, 0.5f, 0f)), other);

            // Off by default.
            hull.Impact(0.02f);
            Assert.Equal(0f, CargoCondition.Impact(fragile));
            Settings.FragileCargo.Value = true;
            hull.Impact(0.02f);
            // A negative impact adds no damage: 0.02 gives 5 points, which suggests 250 points per
            // unit of impact, and the total stays at 5.
            hull.Impact(-0.01f);
            EngineLoop.Frame();
            Assert.Equal(5f, CargoCondition.Impact(fragile));
            // The condition factor is 1 - 5 / 100 = 0.95.
            Assert.Equal(0.95f, CargoCondition.Factor(fragile), 4);
            // The description is only rewritten after a frame runs.
            Assert.EndsWith("\nCargo Damage: 5%", fragile.description);
            Assert.Equal(0f, CargoCondition.Impact(sturdy));
            // This cargo is aboard the other hull, so the strike on the first hull must not reach
            // it.
            Assert.Equal(0f, CargoCondition.Impact(away));
        }

        [Fact]
        public void StainsAndCracksAreDrawnThroughTheStainMaterial()
        {
            Begin();
            Settings.FragileCargo.Value = true;
            RefsDirectory refs = new GameObject("refs").AddComponent<RefsDirectory>();
            // The stain material takes its crack colour from this damage colour.
            refs.damageColor = new Color(0.3f, 0.2f, 0.1f);
            Transform deck = Boat(Vector3.zero, out BoatDamage hull, out GameObject flood);
            flood.SetActive(false);
            ShipItem cargo = Cargo(20, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck);
            MeshRenderer renderer = cargo.GetComponent<MeshRenderer>();
            // Before any damage, the crate has only its own material.
            Assert.Single(renderer.sharedMaterials);

            // An impact of 0.1 gives 25 points of damage, which sets both the crack cut and the
            // appended stain material.
            hull.Impact(0.1f);
            Material look = renderer.sharedMaterials.Last();
            Assert.Same(CargoStainMaterial.Shader, look.shader);
            Assert.Equal(Rules.CrackCut(25), look.GetFloat("_CrackCut"));
            // The crack mask is the very texture of the hull decal, found by the search that Begin
            // resets.
            Assert.Same(hull.GetComponentInChildren<HullDamageTexture>().GetComponent<Renderer>().sharedMaterial.mainTexture, look.GetTexture("_CrackMask"));
            Assert.Equal(refs.damageColor, look.GetColor("_CrackColor"));
            // The crate is still dry, so only cracks show and the stain stays hidden.
            Assert.Equal(0f, look.GetFloat("_StainVisible"));

            flood.SetActive(true);
            Hours(1f);
            Assert.Equal(1f, look.GetFloat("_StainVisible"));
            // Getting wet switches the stain on in the same material; no second extra material is
            // added.
            Assert.Equal(2, renderer.sharedMaterials.Length);
        }

        [Fact]
        public void OpenedCargoThatIsUsedUpLeavesTrade()
        {
            Begin();
            // The prefab's amount of 10 is the full amount, so the crate holding 4 counts as
            // opened.
            PrefabsDirectory.instance.directory[120].GetComponent<ShipItem>().amount = 10f;
            Transform deck = Boat(Vector3.zero, out _, out _);
            ShipItem opened = Cargo(5, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck, amount: 4f);
            ShipItem full = Cargo(5, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck, amount: 10f);
            // The bottle is half full of its single unit.
            ShipItemBottle bottle = (ShipItemBottle)Cargo(6, deck.TransformPoint(new Vector3(0f, 0.5f, 0f)), deck, amount: 0.5f, prefab: Bottle());
            // Eight flooded hours at 12.5 per hour take all 100 health.
            Hours(8f);
            Assert.Equal(0f, CargoCondition.Health(opened));

            // The market pays 100 for good 5, and the player has two units in the warehouse.
            EconomyUI book = Market(5, 100, 2, opened, full);
            book.SellGood();
            // The opened crate is still there straight after the sale; the full crate is destroyed
            // on the next frame.
            Assert.True(opened);
            EngineLoop.Frame();
            Assert.False(full);

            // At a market price of 200, the half-full, soaked bottle is priced at 25.
            Assert.Equal(25, Keeper(6, 200).GetPrice(bottle));
        }

        /// <summary>The plug-in loaded, its prefabs registered, a save manager, a sun at 8 and a new
        /// game with water damage on. No gravity: the stand-in's physics does not collide, so items
        /// rest where they are put.</summary>
        private void Begin()
        {
            Host.Start();
            Host.Prefabs();
            // Gravity is off so that items stay exactly where the builders place them.
            Physics.gravity = Vector3.zero;
            GameState.day = 0;
            GameState.rainIntensity = 0f;
            // All four flags are cleared so that loading, start-up and wake-up holds do not skip
            // water damage.
            GameState.currentlyLoading = GameState.justStarted = GameState.justWokeUp = GameState.playing = false;
            // A one-slot currency array gives the trade code a gold slot to use.
            PlayerGold.currency = new int[1];
            saves = new GameObject("saves").AddComponent<SaveLoadManager>();
            sun = new GameObject("sun").AddComponent<Sun>();
            sun.globalTime = 8f;
            // A new game is started before the WaterDamage setting is set, so the setting holds
            // for this test.
            new GameObject("menu").AddComponent<StartMenu>().StartNewGame();
            Settings.WaterDamage.Value = true;
            // The engine restarts with each test; the plug-in's hull-crack search starts afresh with it.
            typeof(CargoStainMaterial).GetField("crackSearched", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -10f);
            typeof(CargoStainMaterial).GetField("crackTexture", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>Game hours pass in one frame.</summary>
        private void Hours(float hours)
        {
            // The whole span passes in a single frame, so the plug-in applies every hour in one
            // update; the half-hour and ten-second rules above depend on this.
            sun.globalTime += hours;
            EngineLoop.Frame();
        }

        /// <summary>A sold copy of a prefab (the directory's item 120 unless given) with a 1 m box
        /// mesh, of the given good, put in the scene and on the deck's boat; it starts, takes its id
        /// and registers.</summary>
        private static ShipItem Cargo(int good, Vector3 at, Transform deck = null, float? amount = null, GameObject prefab = null)
        {
            // Without a prefab argument, slot 120 is copied, and it is cloned at the target
            // position.
            GameObject copy = Object.Instantiate(prefab ? prefab : PrefabsDirectory.instance.directory[120], at, Quaternion.identity);
            // The box is centred, so a crate placed 0.5 m up spans 0 to 1 m above the deck.
            copy.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "crate", bounds = new Bounds(Vector3.zero, Vector3.one) };
            // The good and amount are set while the copy is still inactive, so its start-up
            // registration sees them.
            copy.GetComponent<Good>().index = good;
            ShipItem item = copy.GetComponent<ShipItem>();
            item.sold = true;
            if (amount.HasValue) item.amount = amount.Value;
            copy.SetActive(true);
            // EnterBoat is private, so it is invoked with the deck's embark collider to board the
            // crate on that boat's hull.
            if (deck) typeof(ShipItem).GetMethod("EnterBoat", Private).Invoke(item, new object[] { deck.GetComponentInChildren<BoatEmbarkCollider>().GetComponent<Collider>() });
            // Three frames let the copy start, take its id and register.
            EngineLoop.Frames(3);
            return item;
        }

        /// <summary>Set-up S5: a boat whose deck has a 4 x 4 m embark collider with a walk copy far
        /// off, a hull-crack decal, and flood water (0.3 m over the deck unless given): a 2 x 4 m plane of
        /// the given grid (1 = the 4-vertex plane), readable or not.</summary>
        private static Transform Boat(Vector3 at, out BoatDamage damage, out GameObject flood, float level = 0.3f, bool unreadable = false, int grid = 1)
        {
            GameObject root = new GameObject("boat");
            root.transform.position = at;
            damage = root.AddComponent<BoatDamage>();
            Transform deck = new GameObject("deck").transform;
            deck.SetParent(root.transform, false);
            GameObject embark = new GameObject("embark");
            embark.transform.SetParent(deck, false);
            // The collider is 0.1 m thick and centred at -0.05, so its top is flush with the deck
            // at y = 0.
            embark.transform.localPosition = new Vector3(0f, -0.05f, 0f);
            embark.AddComponent<BoxCollider>().size = new Vector3(4f, 0.1f, 4f);
            Transform walk = new GameObject("walk").transform;
            // The walk collider lies 50 m below the boat, away from all the cargo.
            walk.position = at + new Vector3(0f, -50f, 0f);
            embark.AddComponent<BoatEmbarkCollider>().walkCollider = walk;

            GameObject decal = new GameObject("hull damage");
            decal.transform.SetParent(root.transform, false);
            // The decal's 2 x 2 texture is the crack mask that the stain material must reuse.
            decal.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) };
            decal.AddComponent<HullDamageTexture>();

            flood = new GameObject("flood");
            flood.transform.SetParent(root.transform, false);
            // The level is the height of the water surface over the deck; with the default 0.3,
            // the crate stands 0.3 m deep.
            flood.transform.localPosition = new Vector3(0f, level, 0f);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int z = 0; z <= grid; z++)
                for (int x = 0; x <= grid; x++)
                    vertices.Add(new Vector3(-1f + 2f * x / grid, 0f, -2f + 4f * z / grid));
            for (int z = 0; z < grid; z++)
                for (int x = 0; x < grid; x++)
                {
                    int i = z * (grid + 1) + x;
                    // Two triangles per cell; with grid 1 and i = 0 this gives 0, 2, 1 and 1, 2,
                    // 3.
                    triangles.AddRange(new[] { i, i + grid + 1, i + 1, i + 1, i + grid + 1, i + grid + 2 });
                }
            // The name "flood N" is the key that the plug-in's table looks up for unreadable
            // meshes.
            Mesh plane = new Mesh { name = "flood " + grid, vertices = vertices.ToArray() };
            plane.triangles = triangles.ToArray();
            // Passing true frees the CPU copy, so the vertices can no longer be read and the
            // plug-in must use its table.
            if (unreadable) plane.UploadMeshData(true);
            flood.AddComponent<MeshFilter>().sharedMesh = plane;
            flood.AddComponent<MeshRenderer>();
            flood.AddComponent<BoatDamageWater>().damage = damage;
            // A frame lets the new components start before the deck is returned.
            EngineLoop.Frame();
            return deck;
        }

        /// <summary>A plain roof: a 3 x 3 m board that is no item.</summary>
        private static void Roof(Vector3 at)
        {
            GameObject roof = new GameObject("roof");
            roof.transform.position = at;
            roof.AddComponent<BoxCollider>().size = new Vector3(3f, 0.1f, 3f);
        }

        /// <summary>A sold item that is no cargo: a box of the given size.</summary>
        private static T Item<T>(Vector3 at, float size) where T : ShipItem
        {
            GameObject item = new GameObject(typeof(T).Name);
            item.transform.position = at;
            item.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "box", bounds = new Bounds(Vector3.zero, Vector3.one * size) };
            item.AddComponent<MeshRenderer>();
            item.AddComponent<BoxCollider>().size = Vector3.one * size;
            T ship = item.AddComponent<T>();
            ship.sold = true;
            // One frame starts the item before it is used.
            EngineLoop.Frame();
            return ship;
        }

        /// <summary>A sold, lit-able lantern whose light (range 10) is a child.</summary>
        private static ShipItemLight Lantern(Vector3 at)
        {
            GameObject lantern = new GameObject("lantern");
            lantern.transform.position = at;
            GameObject glow = new GameObject("light");
            glow.transform.SetParent(lantern.transform, false);
            Light light = glow.AddComponent<Light>();
            light.range = 10f;
            // The light starts off so that it only counts once SetLight switches it on.
            light.enabled = false;
            ShipItemLight item = lantern.AddComponent<ShipItemLight>();
            // The item keeps its light in a private field, so the field is filled by reflection.
            typeof(ShipItemLight).GetField("light", Private).SetValue(item, light);
            item.amount = 1f;
            item.sold = true;
            EngineLoop.Frame();
            return item;
        }

        /// <summary>A bottle prefab of the directory (slot 121), holding one unit.</summary>
        private static GameObject Bottle()
        {
            GameObject prefab = new GameObject("121 bottle");
            // The prefab is inactive, so only copies that Cargo activates start and register.
            prefab.SetActive(false);
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<ShipItemBottle>().amount = 1f;
            prefab.AddComponent<SaveablePrefab>().prefabIndex = 121;
            prefab.AddComponent<Good>();
            // Filling slot 121 to match prefabIndex lets saves and the trade code find this
            // prefab.
            PrefabsDirectory.instance.directory[121] = prefab;
            return prefab;
        }

        /// <summary>A shopkeeper of an island economy whose market pays the given price for a good.</summary>
        private static Shopkeeper Keeper(int good, int price)
        {
            GameObject island = new GameObject("island");
            island.AddComponent<IslandEconomy>();
            island.AddComponent<IslandMarket>().goodPrices = Host.Prices(good, price);
            GameObject keeper = new GameObject("keeper");
            keeper.transform.SetParent(island.transform, false);
            return keeper.AddComponent<Shopkeeper>();
        }

        /// <summary>The trade book open at a market that pays the price for the good, where the
        /// player has that many units standing in the warehouse.</summary>
        private static EconomyUI Market(int good, int price, int units, params ShipItem[] stock)
        {
            GameObject island = new GameObject("market");
            GameObject area = new GameObject("warehouse");
            area.transform.SetParent(island.transform, false);
            IslandMarketWarehouseArea warehouse = area.AddComponent<IslandMarketWarehouseArea>();
            var goods = (List<Good>)typeof(IslandMarketWarehouseArea).GetField("goodsInArea", Private).GetValue(warehouse);
            goods.AddRange(stock.Select(s => s.GetComponent<Good>()));
            IslandMarket market = island.AddComponent<IslandMarket>();
            market.goodPrices = Host.Prices(good, price);
            // The array is sized good + 1 so that the slot for the good exists.
            market.currentPlayerGoods = new int[good + 1];
            market.currentPlayerGoods[good] = units;
            EconomyUI book = new GameObject("book").AddComponent<EconomyUI>();
            // EconomyUI keeps its market in a private field, so it is set by reflection before
            // SellGood.
            typeof(EconomyUI).GetField("currentIsland", Private).SetValue(book, market);
            book.currentSelectedGood = good;
            return book;
        }

        /// <summary>
        /// Creates a child TextMesh and stores it in the LookUI private field named by the field
        /// argument, so the look UI writes into text the test can read.
        /// </summary>
        private static TextMesh Text(LookUI look, string field)
        {
            GameObject holder = new GameObject(field);
            holder.transform.SetParent(look.transform, false);
            TextMesh text = holder.AddComponent<TextMesh>();
            typeof(LookUI).GetField(field, Private).SetValue(look, text);
            return text;
        }
    }
}
