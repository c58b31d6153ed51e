// Prices, trade, missions and wood vendors (JOBS I1-I5, J2-J3): shops, the trade book, missions
// and island scenes as the game runs them, with the plug-in loaded and its prefabs registered.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CalneNia;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace CalneNia.Tests
{
    public class PriceTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private Sun sun;

        [Fact]
        public void AShopBuysDamagedCargoBackByItsCondition()
        {
            Begin();
            ShipItem wet = Wet(Cargo(5));
            ShipItem stock = Cargo(5);
            stock.sold = false;
            Shopkeeper keeper = Keeper(Island(-1, 5, 100));
            Assert.Equal(60, keeper.GetPrice(wet));
            // The shop's own unsold goods keep the game's price.
            Assert.Equal(100, keeper.GetPrice(stock));
        }

        [Fact]
        public void PlankBundleAndPalletPricesFollowKiciasLumberPrice()
        {
            Begin();
            IslandMarket kicia = Island(22, 47, 50);
            kicia.knownPrices = new PriceReport[23];
            kicia.knownPrices[22] = new PriceReport { buyPrices = Host.Prices(47, 37) };
            Shopkeeper there = Keeper(kicia), elsewhere = Keeper(Island(3, 47, 100));
            ShipItem bundle = Stock(WoodPlanks.BundleTemplate), pallet = Stock(WoodPallets.Template);
            // Kicia's known price (37) sets the lumber price everywhere: 10% and 20% at Kicia,
            // 12% and 24% elsewhere, rounded up.
            Assert.Equal(4, there.GetPrice(bundle));
            Assert.Equal(8, there.GetPrice(pallet));
            Assert.Equal(5, elsewhere.GetPrice(bundle));
            Assert.Equal(9, elsewhere.GetPrice(pallet));
            // With no known price Kicia's live price counts; with no Kicia the island's own.
            kicia.knownPrices[22].buyPrices[47] = 0;
            Assert.Equal(6, elsewhere.GetPrice(bundle));
            Object.DestroyImmediate(kicia.gameObject);
            Assert.Equal(12, elsewhere.GetPrice(bundle));
        }

        [Fact]
        public void TheTradeBookPaysForWarehouseGoodsByTheirCondition()
        {
            Begin();
            ShipItem wet = Wet(Cargo(5)), dry = Cargo(5);
            EconomyUI book = Market(5, 100, 2, wet, dry);
            book.SellGood();
            Assert.Equal(60, PlayerGold.currency[0]);
            // An undamaged crate is paid in full.
            book.SellGood();
            Assert.Equal(160, PlayerGold.currency[0]);
        }

        [Fact]
        public void MissionGoldAndReputationFollowTheDeliveredGoodsCondition()
        {
            Begin();
            ShipItem wet = Wet(Cargo(5));
            Mission mission = new Mission { goldReward = 100, repReward = 10 };
            typeof(Good).GetField("assignedMission", Private).SetValue(wet.GetComponent<Good>(), mission);
            wet.GetComponent<Good>().Deliver();
            Assert.Equal(60, PlayerGold.currency[0]);
            Assert.Equal(6, mission.reputationEarned);
            Assert.True(CargoCondition.Delivered(wet.GetComponent<SaveablePrefab>().instanceId));
            // Outside a delivery the mission pays its own price.
            Assert.Null(Delivery.Delivering);
            Assert.Equal(100, mission.GetDeliveryPrice());
        }

        [Fact]
        public void AWoodStallItemSoldByItsVendorLeavesTheSaleList()
        {
            Begin();
            Transform root = Scenery(1, "shipyardkeeper (11)");
            root.gameObject.AddComponent<IslandEconomy>();
            root.gameObject.AddComponent<IslandMarket>().goodPrices = Host.Prices(47, 37);
            Neighbour(root);
            new GameObject("shop area").AddComponent<ShopArea>();
            EngineLoop.Frame();
            ShopArea stall = root.Find(WoodVendors.AreaName).GetComponent<ShopArea>();
            Assert.Equal(29, stall.itemsForSale.Count);
            ShipItem pallet = stall.itemsForSale.First(WoodPallets.IsPallet);
            PlayerGold.currency[0] = 100;
            stall.GetShopkeeper().SellItem(pallet);
            Assert.DoesNotContain(pallet, stall.itemsForSale);
            Assert.True(pallet.sold);
            Assert.Equal(91, PlayerGold.currency[0]);
        }

        [Fact]
        public void WoodStallsAreBuiltAtTheirPortsWithACopiedKeeper()
        {
            Begin();
            foreach (var (scene, keeper, port) in new[] { (1, "shipyardkeeper (11)", "Gold Rock City"), (9, "shipyardkeeper", "Dragon Cliffs"), (15, "shopkeeper (shipyard)", "Fort Aestrin") })
            {
                Transform root = Scenery(scene, keeper);
                Shopkeeper near = Neighbour(root);
                new GameObject("shop area").AddComponent<ShopArea>();
                // A second shop area of the scene builds nothing more.
                new GameObject("shop area 2").AddComponent<ShopArea>();
                EngineLoop.Frame();

                Assert.Single(root.GetComponentsInChildren<ShopArea>(), a => a.name == WoodVendors.AreaName);
                ShopArea stall = root.Find(WoodVendors.AreaName).GetComponent<ShopArea>();
                Assert.Equal(3, stall.GetComponentsInChildren<BoxCollider>().Count(c => c.isTrigger));
                Shopkeeper vendor = stall.GetShopkeeper();
                Assert.Equal(WoodVendors.VendorName, vendor.name);
                Assert.NotNull(vendor.transform.Find("apron"));
                Assert.NotSame(near, vendor);
                Assert.Same(root, vendor.transform.parent);
                ShopItemSpawner[] slots = Slots(root);
                Assert.Equal(8, slots.Count(s => s.itemPrefab == WoodPallets.Template));
                Assert.Equal(12, slots.Count(s => s.itemPrefab == WoodPlanks.BundleTemplate));
                Assert.Equal(9, slots.Count(s => s.itemPrefab == WoodPoles.BundleTemplate));
                Assert.All(slots, s => Assert.False(s.availableAtNight));
                Assert.Equal(29, stall.itemsForSale.Count);
                Assert.Contains($"Info: Wood vendor at {port}: 8 pallets, 12 plank bundles, 9 pole bundles.", Host.Log);
            }
            Assert.Empty(EngineLoop.Errors);
            Assert.DoesNotContain(Host.Log, l => l.StartsWith("Error"));
        }

        [Fact]
        public void NoStallIsBuiltAwayFromTheNamedPortsOrWithoutAKeeperToCopy()
        {
            Begin();
            Transform elsewhere = Scenery(2, "shipyardkeeper (11)");
            Neighbour(elsewhere);
            new GameObject("shop area").AddComponent<ShopArea>();
            Transform lonely = Scenery(1, "shipyardkeeper (11)");
            new GameObject("shop area").AddComponent<ShopArea>();
            EngineLoop.Frame();
            Assert.Null(elsewhere.Find(WoodVendors.AreaName));
            Assert.Null(lonely.Find(WoodVendors.AreaName));
            Assert.Empty(Object.FindObjectsOfType<ShopItemSpawner>());
            Assert.Contains("Warning: Wood vendor at Gold Rock City: no shopkeeper to copy; the stock is not sold there.", Host.Log);
        }

        [Fact]
        public void KiciasStallIsServedByTheFurnitureStallsKeeper()
        {
            Begin();
            Transform root = Scenery(27, "shipyardkeeper (12)");
            GameObject furniture = new GameObject(WoodVendors.KiciaStall);
            furniture.transform.SetParent(root, false);
            ShopArea source = furniture.AddComponent<ShopArea>();
            EngineLoop.Frame();
            ShopArea stall = root.Find(WoodVendors.AreaName).GetComponent<ShopArea>();
            Assert.Null(stall.GetShopkeeper());
            Assert.Null(root.Find(WoodVendors.VendorName));
            ShopItemSpawner[] slots = Slots(root);
            Assert.Equal(8, slots.Count(s => s.itemPrefab == WoodPallets.Template));
            Assert.Equal(6, slots.Count(s => s.itemPrefab == WoodPoles.BundleTemplate));
            Assert.Equal(14, slots.Length);
            Assert.Contains("Info: Wood vendor at Kicia Bay: 8 pallets, the stall's own plank bundles, 6 pole bundles (the furniture stall's keeper).", Host.Log);

            // The game gives the furniture stall its keeper; the wood stall takes it on the next frame.
            Shopkeeper keeper = new GameObject("furniture keeper").AddComponent<Shopkeeper>();
            typeof(ShopArea).GetField("keeper", Private).SetValue(source, keeper);
            EngineLoop.Frame();
            Assert.Same(keeper, stall.GetShopkeeper());
            Assert.Empty(EngineLoop.Errors);
            Assert.DoesNotContain(Host.Log, l => l.StartsWith("Error"));
        }

        /// <summary>The plug-in loaded, its prefabs registered, a save manager, a sun at 8 and a new
        /// game with water damage on, one currency. No gravity: items rest where they are put.</summary>
        private void Begin()
        {
            Host.Start();
            Host.Prefabs();
            Physics.gravity = Vector3.zero;
            PlayerGold.currency = new int[1];
            new GameObject("saves").AddComponent<SaveLoadManager>();
            sun = new GameObject("sun").AddComponent<Sun>();
            sun.globalTime = 8f;
            new GameObject("menu").AddComponent<StartMenu>().StartNewGame();
            Settings.WaterDamage.Value = true;
        }

        /// <summary>A sold crate of the directory's item 120 with a 1 m box mesh, of the given good,
        /// standing in the open; it starts, takes its id and registers.</summary>
        private static ShipItem Cargo(int good)
        {
            GameObject copy = Object.Instantiate(PrefabsDirectory.instance.directory[120], new Vector3(0f, 0.5f, 0f), Quaternion.identity);
            copy.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "crate", bounds = new Bounds(Vector3.zero, Vector3.one) };
            copy.GetComponent<Good>().index = good;
            ShipItem item = copy.GetComponent<ShipItem>();
            item.sold = true;
            copy.SetActive(true);
            EngineLoop.Frames(3);
            return item;
        }

        /// <summary>Four hours of heavy rain on the crate: health 50, a factor of 0.6.</summary>
        private ShipItem Wet(ShipItem cargo)
        {
            GameState.rainIntensity = 8f;
            sun.globalTime += 4f;
            EngineLoop.Frame();
            GameState.rainIntensity = 0f;
            Assert.Equal(50f, CargoCondition.Health(cargo));
            return cargo;
        }

        /// <summary>An unsold copy of a registered template, as a shop shows it.</summary>
        private static ShipItem Stock(GameObject template)
        {
            GameObject copy = Object.Instantiate(template);
            copy.SetActive(true);
            return copy.GetComponent<ShipItem>();
        }

        /// <summary>An island's economy and market (its port, when given, and its warehouse) with the
        /// price of one good.</summary>
        private static IslandMarket Island(int port, int good, int price, bool warehouse = false)
        {
            GameObject island = new GameObject("island " + port);
            island.SetActive(false);
            if (port >= 0) island.AddComponent<Port>().portIndex = port;
            if (warehouse) new GameObject("warehouse").AddComponent<IslandMarketWarehouseArea>().transform.SetParent(island.transform, false);
            island.AddComponent<IslandEconomy>();
            IslandMarket market = island.AddComponent<IslandMarket>();
            market.goodPrices = Host.Prices(good, price);
            island.SetActive(true);
            return market;
        }

        private static Shopkeeper Keeper(IslandMarket market)
        {
            GameObject keeper = new GameObject("keeper");
            keeper.transform.SetParent(market.transform, false);
            return keeper.AddComponent<Shopkeeper>();
        }

        /// <summary>The trade book open at a market that pays the price for the good, where the
        /// player has that many units standing in the warehouse.</summary>
        private static EconomyUI Market(int good, int price, int units, params ShipItem[] stock)
        {
            IslandMarket market = Island(-1, good, price, true);
            IslandMarketWarehouseArea warehouse = market.GetComponentInChildren<IslandMarketWarehouseArea>();
            ((List<Good>)typeof(IslandMarketWarehouseArea).GetField("goodsInArea", Private).GetValue(warehouse))
                .AddRange(stock.Select(s => s.GetComponent<Good>()));
            market.currentPlayerGoods = new int[good + 1];
            market.currentPlayerGoods[good] = units;
            EconomyUI book = new GameObject("book").AddComponent<EconomyUI>();
            typeof(EconomyUI).GetField("currentIsland", Private).SetValue(book, market);
            book.currentSelectedGood = good;
            return book;
        }

        /// <summary>A new island scene of that build index: its scenery root holding the named
        /// shipyard keeper.</summary>
        private static Transform Scenery(int scene, string shipyard)
        {
            SceneManager.LoadScene(scene, LoadSceneMode.Additive);
            GameObject root = new GameObject("island scenery");
            root.AddComponent<IslandSceneryScene>();
            GameObject keeper = new GameObject(shipyard);
            keeper.transform.SetParent(root.transform, false);
            keeper.AddComponent<Shopkeeper>();
            return root.transform;
        }

        /// <summary>A stall keeper beside the shipyard, and one further off.</summary>
        private static Shopkeeper Neighbour(Transform root)
        {
            Shopkeeper far = new GameObject("shopkeeper (far)").AddComponent<Shopkeeper>();
            far.transform.SetParent(root, false);
            far.transform.localPosition = new Vector3(50f, 0f, 0f);
            Shopkeeper near = new GameObject("shopkeeper (tools)").AddComponent<Shopkeeper>();
            near.transform.SetParent(root, false);
            near.transform.localPosition = new Vector3(5f, 0f, 0f);
            new GameObject("apron").transform.SetParent(near.transform, false);
            return near;
        }

        private static ShopItemSpawner[] Slots(Transform root)
            => root.GetComponentsInChildren<ShopItemSpawner>().Where(s => s.name == WoodVendors.SlotName).ToArray();
    }
}
