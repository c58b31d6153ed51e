// Save and load (JOBS K1-K7): the plug-in's records kept in the game's mod data and its hooks on
// the game's prefab records, saved in one world and loaded into a fresh one.
using System.Collections.Generic;
using System.Linq;
using CalneNia;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace CalneNia.Tests
{
    public class SaveTests
    {
        private const string Slot = "BriviLin.CalneNia";
        private const KeyCode Use = KeyCode.F, Alt = KeyCode.R, Throw = KeyCode.G;
        private static readonly Vector3[] Square = { new Vector3(0f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(2f, 0f, 2f), new Vector3(0f, 0f, 2f) };

        [Fact]
        public void ANewGameAndALoadStartFromAFreshState()
        {
            GoPointer hand = World();
            Cargo();
            Transform deck = Boat(4, new Vector3(10f, 0f, 0f));
            Tarp tarp = Tied(hand, new Vector3(10f, 1f, 0f), deck);
            BoatDamage hull = deck.GetComponentInParent<BoatDamage>();
            Assert.True(hull.rainIntakeReduction > 0f);
            Assert.Single(CalneNia.World.Cargo);

            new GameObject("menu").AddComponent<StartMenu>().StartNewGame();
            EngineLoop.Frame();
            Assert.True(CalneNia.World.Ready);
            Assert.Empty(CalneNia.World.Cargo);
            Assert.False(tarp);
            Assert.Equal(0f, hull.rainIntakeReduction);

            // A load forgets what was retired before it.
            ShipItem sold = Cargo();
            int id = Host.Id(sold);
            sold.DestroyItem();
            Assert.Contains(id, CalneNia.World.Removed);
            SaveLoadManager.instance.LoadGame();
            Assert.True(CalneNia.World.Ready);
            Assert.False(CalneNia.World.Loading);
            Assert.Empty(CalneNia.World.Removed);
        }

        [Fact]
        public void SavingWritesCargoAndTarpsIntoTheModData()
        {
            GoPointer hand = World();
            ShipItem cargo = Cargo();
            Tied(hand, Vector3.zero);
            GameState.day += 3;
            SaveLoadManager.instance.SaveModData();

            SaveState saved = StateCodec.Read(GameState.modData[Slot]);
            Assert.Equal(1, saved.version);
            Assert.Equal(6 * 24 + 6.5, saved.savedHour);
            Assert.Equal(Host.Id(cargo), Assert.Single(saved.cargo).id);
            TarpState record = Assert.Single(saved.tarps);
            Assert.Equal(12, record.corners.Length);
            Assert.Equal(16, record.turns.Length);
            Assert.Equal(-1, record.ship);
            Assert.Equal(30f, record.wear, 3);
        }

        [Fact]
        public void AFailedSaveKeepsTheLastGoodCopyDatedToThisSave()
        {
            GoPointer hand = World();
            ShipItem cargo = Cargo();
            SaveLoadManager.instance.SaveModData();

            // Later a tarp on a boat the save system does not know makes the next save fail.
            Sun.sun.globalTime = 9f;
            Tied(hand, new Vector3(10f, 1f, 0f), Boat(0, new Vector3(10f, 0f, 0f)));
            SaveLoadManager.instance.SaveModData();

            Assert.Contains(Host.Log, l => l.StartsWith("Error: Tent and Plank data not saved (the save's previous copy is kept)."));
            SaveState kept = StateCodec.Read(GameState.modData[Slot]);
            Assert.Equal(3 * 24 + 9.0, kept.savedHour);
            Assert.Equal(Host.Id(cargo), Assert.Single(kept.cargo).id);
            Assert.Empty(kept.tarps);
        }

        [Fact]
        public void CargoComesBackAfterALoad()
        {
            World();
            ShipItem cargo = Cargo();
            int id = Host.Id(cargo);
            // Three hours with its foot in the sea, water damage on.
            Settings.WaterDamage.Value = true;
            new GameObject("sea").AddComponent<Crest.OceanRenderer>().transform.position = new Vector3(0f, 0.3f, 0f);
            for (int i = 0; i < 3; i++)
            {
                Sun.sun.globalTime += 1f;
                EngineLoop.Frame();
            }
            float health = CargoCondition.Health(cargo);
            Assert.True(health < 100f);

            Load(Save());
            Assert.True(CalneNia.World.Ready);
            ShipItem back = Loaded(120).Single();
            Assert.Equal(id, Host.Id(back));
            Assert.Same(CalneNia.World.Cargo[id], CargoRecords.Of(back));
            Assert.Equal(health, CargoCondition.Health(back));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void UnreadableDataBlocksSavingAndANewerRecordIsDropped()
        {
            World();
            ShipItem sold = Cargo();
            int id = Host.Id(sold);
            sold.DestroyItem();
            SaveFile file = Save();

            // Unreadable: a notice, the records off, and the slot kept as it is.
            SaveFile broken = Save();
            broken.mod[Slot] = "{\"version\":2}";
            Load(broken);
            Assert.True(CalneNia.World.SaveBlocked);
            Assert.False(CalneNia.World.Ready);
            Assert.Equal("Tent and Plank: save data unreadable; see BepInEx log.", Host.Notice());
            SaveLoadManager.instance.SaveModData();
            Assert.Equal("{\"version\":2}", GameState.modData[Slot]);

            // The game's save an hour older than the record: the record is dropped.
            Load(file);
            Assert.Contains(id, CalneNia.World.Removed);
            file.hour -= 1f;
            Load(file);
            Assert.False(CalneNia.World.SaveBlocked);
            Assert.Contains("Warning: Tent and Plank data older than the save; starting fresh.", Host.Log);
            Assert.Empty(CalneNia.World.Removed);
        }

        [Fact]
        public void DestroyedCargoRetiresItsRecord()
        {
            World();
            ShipItem cargo = Cargo();
            int id = Host.Id(cargo);
            cargo.DestroyItem();
            EngineLoop.Frame();

            Assert.Contains(id, CalneNia.World.Removed);
            Assert.False(CalneNia.World.Cargo.ContainsKey(id));
            SaveLoadManager.instance.SaveModData();
            Assert.Equal(id, Assert.Single(StateCodec.Read(GameState.modData[Slot]).removedCargo));
        }

        [Fact]
        public void RecordsAreKeptForParkedCargoAndWhileLoading()
        {
            World();
            // Parent -2 always keeps the record; -3 keeps it while the boat's cached items hold it.
            ShipItem stored = Cargo();
            Holder(stored, -2);
            ShipItem cached = Cargo();
            SaveableObject away = Holder(cached, -3);
            away.localItems = away.gameObject.AddComponent<BoatLocalItems>();
            away.localItems.cachedItems.Add(new SavePrefabData { instanceId = Host.Id(cached) });
            ShipItem gone = Cargo();
            Holder(gone, -3);
            ShipItem loading = Cargo();
            int[] ids = { Host.Id(stored), Host.Id(cached), Host.Id(gone), Host.Id(loading) };

            stored.DestroyItem();
            cached.DestroyItem();
            gone.DestroyItem();
            GameState.currentlyLoading = true;
            loading.DestroyItem();
            GameState.currentlyLoading = false;

            Assert.Equal(new[] { ids[2] }, CalneNia.World.Removed.ToArray());
            Assert.True(CalneNia.World.Cargo.ContainsKey(ids[0]));
            Assert.True(CalneNia.World.Cargo.ContainsKey(ids[1]));
            Assert.True(CalneNia.World.Cargo.ContainsKey(ids[3]));
        }

        [Fact]
        public void PlanksPolesAndPalletsKeepSizeLookAndHalves()
        {
            GoPointer hand = World();
            ShipItem plank = Piece(641, new Vector3(0f, 0.05f, 2f));
            ShipItem pole = Piece(643, new Vector3(-3f, 0.05f, 2f));
            ShipItem pallet = Piece(645, new Vector3(3f, 0.1f, 2f));
            // The plank's look is stepped with an empty hand, then it is set to placement and made
            // thicker in the hand; the pole is made longer.
            Aim(hand, plank);
            Host.Tap(Alt);
            Host.Tap(Use);
            Host.Tap(KeyCode.H);
            Host.Tap(KeyCode.I);
            Host.Tap(Throw);
            Aim(hand, pole);
            Host.Tap(Use);
            Host.Tap(KeyCode.Q);
            Host.Tap(Throw);
            // The axe cuts the pallet in two halves.
            Tool<ShipItemAxe>(hand);
            Aim(hand, pallet);
            Host.Tap(Alt);
            PlankMark mark = plank.GetComponent<PlankMark>();
            (float health, int texture, int colour, string mesh) plankWas = (plank.health, mark.texture, mark.colour, MeshName(plank));
            float length = WoodPoles.Length(pole);
            Assert.NotEqual(Rules.PlankCode(default), plank.health);
            Assert.NotEqual(0, mark.texture + mark.colour);
            Assert.NotEqual(2f, length);
            Assert.Equal(2, Loaded(645).Count(WoodPallets.IsHalf));

            Load(Save());
            ShipItem plankBack = Loaded(641).Single();
            PlankMark markBack = plankBack.GetComponent<PlankMark>();
            Assert.Equal(plankWas, (plankBack.health, markBack.texture, markBack.colour, MeshName(plankBack)));
            Assert.Equal(length, WoodPoles.Length(Loaded(643).Single()), 3);
            ShipItem[] halves = Loaded(645).ToArray();
            Assert.Equal(2, halves.Length);
            Assert.All(halves, h => Assert.Equal(375, h.value));
            Assert.All(halves, h => Assert.Same(WoodPallets.HalfMesh, h.GetComponent<MeshFilter>().sharedMesh));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void CarriedGroupsAreRebuiltAfterALoad()
        {
            GoPointer hand = World();
            ShipItem plank = Piece(641, new Vector3(0f, 0.05f, 2f));
            // A cup nailed on the plank's far face, its z axis into the face.
            BoxCollider board = plank.GetComponent<BoxCollider>();
            Vector3 face = plank.transform.TransformPoint(board.center + new Vector3(0f, 0f, board.size.z / 2f));
            ShipItem cup = Cargo(face, Quaternion.LookRotation(Vector3.back), 0.1f);
            cup.nailed = true;
            Aim(hand, plank);
            Host.Tap(Use);
            Assert.Single(PoleCarry.Of(plank).things);
            Host.Tap(Throw);
            EngineLoop.Frames(5);

            Load(Save());
            ShipItem plankBack = Loaded(641).Single();
            Assert.Single(PoleCarry.Of(plankBack).things);
            Assert.Contains("Info: Wood groups after the load: 1 rebuilt with 1 thing(s).", Host.Log);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TarpsComeBackInPlaceWithWearColourAndNails()
        {
            GoPointer hand = World();
            Transform deck = Boat(4, new Vector3(10f, 0f, 0f));
            Tarp onDeck = Tied(hand, new Vector3(10f, 1f, 0f), deck);
            // Colour stepped on a knot, nailed with the hammer held on a knot, and worn by days.
            Host.Down(hand, Square[0] + new Vector3(10f, 1f, 0f));
            Host.Tap(Alt);
            Tool<ShipItemHammer>(hand);
            Input.Press(Alt);
            EngineLoop.Frames(125);
            Input.Release(Alt);
            EngineLoop.Frame();
            hand.DropItem();
            // A three-cornered tarp ashore is kept apart from the four-cornered ones.
            Tarp ashore = Tied(hand, new Vector3(0f, 0f, 5f), null, 3);
            Vector3 ground = ashore.transform.TransformPoint(ashore.corners[1]);
            GameState.day += 2;
            // Another ship, and a tarp on a ship that will be gone.
            Boat(5, new Vector3(30f, 0f, 0f));
            Tied(hand, new Vector3(50f, 1f, 0f), Boat(6, new Vector3(50f, 0f, 0f)));
            Vector3[] corners = onDeck.corners;
            (string colour, bool nailed, float health) was = (onDeck.colour, onDeck.nailed, onDeck.Health);
            Assert.NotEqual("", was.colour);
            Assert.True(was.nailed);
            Assert.Equal(80f, was.health, 2);
            SaveFile file = Save();
            Assert.Equal(3, StateCodec.Read(file.mod[Slot]).otherTarps.Single().corners.Length / 3);

            // The boats come back elsewhere, ship 6 is gone, and the world is shifted by 100 m.
            file.boats = new[] { 4, 5 };
            file.shift = new Vector3(100f, 0f, 0f);
            Load(file);
            EngineLoop.Frames(150);
            Assert.Equal(2, Tarp.All.Count);
            ashore = Tarp.All.Single(t => !t.onShip);
            Assert.Equal(3, ashore.corners.Length);
            Assert.True(Vector3.Distance(ground + file.shift, ashore.transform.TransformPoint(ashore.corners[1])) < 1e-3f);
            Assert.Contains("Warning: A canvas tarp's ship (6) is gone; the tarp is dropped.", Host.Log);
            Tarp back = Tarp.All.Single(t => t.onShip);
            Assert.Equal("deck", back.transform.parent.name);
            Assert.Equal(4, back.GetComponentInParent<SaveableObject>().sceneIndex);
            Assert.Equal(was, (back.colour, back.nailed, back.Health));
            Assert.All(corners.Zip(back.corners), c => Assert.True(Vector3.Distance(c.First, c.Second) < 1e-3f));
            Assert.Empty(EngineLoop.Errors);
        }

        // ----- the game around the plug-in --------------------------------------------------

        private sealed class SaveFile
        {
            internal List<SavePrefabData> prefabs;
            internal Dictionary<string, string> mod;
            internal int day;
            internal float hour;
            internal int[] boats = new int[0];  // the scene indices of the boats in the save
            internal Vector3 shift;             // the floating origin's offset in the loaded scene
        }

        /// <summary>A started game: the plug-in loaded, the prefabs registered, the save system, the
        /// clock at day 3, 6.5 h, the ground, the notice box and the player's hand.</summary>
        private static GoPointer World()
        {
            Host.Start();
            PrefabsDirectory prefabs = Host.Prefabs();
            // The game's item 120 is good 5. Its prefabs are assets: they outlast the scene.
            prefabs.directory[120].GetComponent<Good>().index = 5;
            foreach (GameObject prefab in prefabs.directory.Where(p => p).Select(p => p.transform.root.gameObject).Append(prefabs.gameObject))
                Object.DontDestroyOnLoad(prefab);
            GoPointer hand = Game(new Dictionary<string, string>(), 3, 6.5f);
            new GameObject("menu").AddComponent<StartMenu>().StartNewGame();
            GameState.day = 3;
            // Tarps wear with the days.
            Settings.TarpWear.Value = true;
            return hand;
        }

        private static GoPointer Game(Dictionary<string, string> mod, int day, float hour)
        {
            GameState.playing = true;
            GameState.inCursorMenu = false;
            GameState.currentBoat = null;
            GameState.currentlyLoading = false;
            // The stand-in's bodies do not land on the ground: without gravity what is put down stays.
            Physics.gravity = Vector3.zero;
            GameState.modData = mod;
            GameState.day = day;
            GameInput.Bind(InputName.Activate, Use);
            GameInput.Bind(InputName.AltActivate, Alt);
            GameInput.Bind(InputName.Interact, Throw);
            GameObject game = new GameObject("game");
            game.AddComponent<SaveLoadManager>();
            game.AddComponent<FloatingOriginManager>();
            game.AddComponent<Sun>().globalTime = hour;
            game.AddComponent<UISoundPlayer>();
            GameObject ground = new GameObject("ground");
            ground.transform.SetParent(game.transform, false);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
            GameObject box = new GameObject("notification");
            NotificationUi ui = box.AddComponent<NotificationUi>();
            Traverse.Create(ui).Field("text").SetValue(box.AddComponent<TextMesh>());
            return Host.Eye(Vector3.zero, Vector3.forward);
        }

        /// <summary>The game's save: each current prefab's record, the mod data and the clock.</summary>
        private static SaveFile Save()
        {
            var file = new SaveFile { prefabs = SaveLoadManager.instance.GetCurrentPrefabs().Select(p => p.PrepareSaveData()).ToList() };
            SaveLoadManager.instance.SaveModData();
            file.mod = new Dictionary<string, string>(GameState.modData);
            file.day = GameState.day;
            file.hour = Sun.sun.globalTime;
            return file;
        }

        /// <summary>The save loaded into a fresh scene (its origin shifted): the boats (moved on),
        /// each prefab put back from its record while loading, then the mod data; a few frames let
        /// the load settle.</summary>
        private static void Load(SaveFile file)
        {
            SceneManager.LoadScene(1);
            Game(new Dictionary<string, string>(file.mod), file.day, file.hour);
            FloatingOriginManager.instance.outCurrentOffset = file.shift;
            foreach (int index in file.boats) Boat(index, new Vector3(-20f * index, 0f, 0f));
            GameState.currentlyLoading = true;
            foreach (SavePrefabData data in file.prefabs)
            {
                GameObject copy = Object.Instantiate(PrefabsDirectory.instance.directory[data.prefabIndex]);
                copy.SetActive(true);
                copy.GetComponent<SaveablePrefab>().Load(data);
            }
            SaveLoadManager.instance.LoadGame();
            EngineLoop.Frames(15);
        }

        private static IEnumerable<ShipItem> Loaded(int prefab) => SaveLoadManager.instance.GetCurrentPrefabs()
            .Where(p => p && p.prefabIndex == prefab).Select(p => p.GetComponent<ShipItem>()).ToList();

        /// <summary>A sold cargo item (good 5) of this size, started.</summary>
        private static ShipItem Cargo(Vector3? at = null, Quaternion turn = default, float size = 1f)
        {
            GameObject copy = Object.Instantiate(PrefabsDirectory.instance.directory[120], at ?? new Vector3(-5f, 0.5f, -5f), turn);
            // The box lies behind the item's origin, along its z axis.
            BoxCollider box = copy.GetComponent<BoxCollider>();
            box.size = Vector3.one * size;
            box.center = new Vector3(0f, 0f, -size / 2f);
            Mesh mesh = new Mesh { name = "cargo", vertices = new[] { box.center - box.size / 2f, box.center + box.size / 2f } };
            mesh.RecalculateBounds();
            copy.GetComponent<MeshFilter>().sharedMesh = mesh;
            copy.SetActive(true);
            ShipItem item = copy.GetComponent<ShipItem>();
            item.sold = true;
            EngineLoop.Frame();
            return item;
        }

        /// <summary>A sold copy of a registered prefab at a place, started.</summary>
        private static ShipItem Piece(int index, Vector3 at)
        {
            GameObject made = Object.Instantiate(PrefabsDirectory.instance.directory[index], at, Quaternion.identity);
            made.SetActive(true);
            ShipItem item = made.GetComponent<ShipItem>();
            item.sold = true;
            EngineLoop.Frame();
            return item;
        }

        private static string MeshName(ShipItem item) => item.GetComponent<MeshFilter>().sharedMesh.name;

        /// <summary>Puts the item under a saveable object of this scene index.</summary>
        private static SaveableObject Holder(ShipItem item, int index)
        {
            GameObject holder = new GameObject("holder " + index);
            SaveableObject owner = holder.AddComponent<SaveableObject>();
            owner.sceneIndex = index;
            item.currentActualBoat = holder.transform;
            EngineLoop.Frame();
            return owner;
        }

        /// <summary>A boat with its hull (saveable when index is not 0), its deck floor at y 1 around at.</summary>
        private static Transform Boat(int index, Vector3 at)
        {
            GameObject root = new GameObject("boat " + index);
            root.SetActive(false);
            root.transform.position = at;
            root.AddComponent<PurchasableBoat>();
            root.AddComponent<BoatDamage>();
            if (index != 0) root.AddComponent<SaveableObject>().sceneIndex = index;
            Transform deck = new GameObject("deck").transform;
            deck.SetParent(root.transform, false);
            GameObject floor = new GameObject("floor");
            floor.transform.SetParent(deck, false);
            floor.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(8f, 1f, 8f);
            GameObject walk = new GameObject("walk");
            walk.transform.position = at + new Vector3(0f, -50f, 0f);
            GameObject link = new GameObject("embark") { tag = "EmbarkColPlayer" };
            link.transform.SetParent(deck, false);
            Collider embark = link.AddComponent<BoxCollider>();
            embark.isTrigger = true;
            link.AddComponent<BoatEmbarkCollider>().walkCollider = walk.transform;
            root.SetActive(true);
            EngineLoop.Frame();
            return deck;
        }

        /// <summary>A tarp tied by the player with a pack over Square shifted by at (or its first three
        /// corners closed by the first again), standing on the deck when one is given.</summary>
        private static Tarp Tied(GoPointer hand, Vector3 at, Transform deck = null, int corners = 4)
        {
            GameState.currentBoat = deck;
            ShipItem pack = Object.Instantiate(Tarps.PackTemplate, hand.transform.position, Quaternion.identity).GetComponent<ShipItem>();
            pack.sold = true;
            hand.PickUpItem(pack);
            foreach (Vector3 corner in corners == 4 ? Square : Square.Take(3).Append(Square[0]))
            {
                Host.Down(hand, corner + at);
                Host.Tap(Alt);
            }
            GameState.currentBoat = null;
            return Tarp.All.Last();
        }

        /// <summary>A sold tool of this kind taken into the hand.</summary>
        private static void Tool<T>(GoPointer hand) where T : ShipItem
        {
            GameObject tool = new GameObject(typeof(T).Name);
            tool.transform.position = hand.transform.TransformPoint(new Vector3(0.5f, 0f, 0.3f));
            tool.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
            T item = tool.AddComponent<T>();
            item.sold = true;
            hand.PickUpItem(item);
        }

        /// <summary>The eye 1.2 m back and 1.6 m above the item, looking at it.</summary>
        private static void Aim(GoPointer hand, ShipItem item)
        {
            Vector3 spot = item.transform.position, from = spot + new Vector3(0f, 1.6f, -1.2f);
            hand.transform.SetPositionAndRotation(from, Quaternion.LookRotation(spot - from));
        }
    }
}
