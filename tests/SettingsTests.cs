// Settings, keys and other plug-ins (JOBS A6-A8, L1, L2, L4): the settings' drawers in the
// configuration manager, changes reaching live pieces, the key bindings, the Custom Ship Paint and
// Deft Hands companions loaded by the loader, and other mods' prefab slots and cancelled removals.
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CalneNia;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Tracker = global::DeftHands.Patches.HeldItemTracker;

namespace CalneNia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TheDrawersStoreWhatIsPicked()
        {
            Host.Start();
            GUILayout.ToolbarPick = 1;
            Draw(Settings.WaterDamageSpeedOption);
            Assert.Equal(Settings.WaterSpeed.Half, Settings.WaterDamageSpeedOption.Value);
            // "2.5x" on the drying toolbar, then the toggle back to the water speed.
            GUILayout.ToolbarPick = 3;
            Draw(Settings.DryingSpeedOption);
            Assert.Equal(Settings.DryingSpeedChoice.TwoAndHalf, Settings.DryingSpeedOption.Value);
            GUILayout.Clicked.Add("As water damage speed");
            Draw(Settings.DryingSpeedOption);
            Assert.Equal(Settings.DryingSpeedChoice.AsWaterDamage, Settings.DryingSpeedOption.Value);
            // The plank slider stores its stepped percent and switches to fixed; the fee button goes back.
            GUILayout.SliderValue = 1.26f;
            Draw(Settings.PlanksNeeded);
            Assert.Equal(1.5f, Settings.PlankRepairPercent.Value);
            Assert.Equal(Settings.PlankCount.FixedHalfPercent, Settings.PlanksNeeded.Value);
            GUILayout.Clicked.Add("Fixing fee equivalent");
            Draw(Settings.PlanksNeeded);
            Assert.Equal(Settings.PlankCount.FeeEquivalent, Settings.PlanksNeeded.Value);
            // The pole weight slider snaps to its half-pound step and labels it.
            GUILayout.SliderValue = 1.2f;
            Draw(Settings.PoleWeight);
            Assert.Equal(1f, Settings.PoleWeight.Value);
            Assert.Contains("1 lb/m", GUILayout.Drawn);
            // A drop-down opens on its top button and stores the entry clicked.
            Pick(Settings.PlankTexture, "Dhow hull");
            Assert.Equal("Dhow hull", Settings.PlankTexture.Value);
            // The custom colour shows a hex field that keeps seven characters.
            Pick(Settings.TarpColour, "Custom Color");
            GUILayout.Typed = "#336699FF";
            Draw(Settings.TarpColour);
            Assert.Equal("Custom Color", Settings.TarpColour.Value);
            Assert.Equal("#336699", Settings.TarpColourCode.Value);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void AnUntouchedRedrawStoresNothing()
        {
            Plugin plugin = Host.Start();
            int changes = 0;
            plugin.Config.SettingChanged += (s, e) => changes++;
            foreach (ConfigEntryBase entry in plugin.Config.Entries.Where(e => e.Description.Tags.Any(t => t.GetType().Name == "ConfigurationManagerAttributes"
                && AccessTools.Field(t.GetType(), "CustomDrawer").GetValue(t) != null)).ToList())
                Draw(entry);
            Assert.Equal(0, changes);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void AChangedSettingReachesLivePiecesAtOnce()
        {
            Host.Start();
            PrefabsDirectory prefabs = Host.Prefabs();
            ShipItem pole = Object.Instantiate(WoodPoles.Template).GetComponent<ShipItem>();
            ShipItem bundle = Object.Instantiate(WoodPoles.BundleTemplate).GetComponent<ShipItem>();
            ShipItem cargo = Object.Instantiate(prefabs.directory[120]).GetComponent<ShipItem>();
            cargo.GetComponent<Good>().index = 1;
            cargo.gameObject.SetActive(true);
            EngineLoop.Frame();
            Settings.PoleWeight.Value = 1f;
            Assert.Equal(Rules.PoleMass(WoodPoles.Length(pole), WoodPoles.DiameterSteps(pole), 1f), pole.mass);
            Assert.Equal(Rules.PoleBundleWeight(1f), bundle.mass);
            Assert.Equal(pole.mass, pole.itemRigidbodyC.GetBody().mass);
            Assert.Contains(Host.Log, l => l.StartsWith("Info: Wood weights: plank 5 lb, pole 1 lb/m;"));
            // A key change renames the hint keys, and the lantern share is pushed to the lanterns.
            Assert.Equal("Q/E", RodKeys.LengthPair(true));
            int stamp = RodKeys.Stamp(), lanterns = Lanterns.Version;
            Settings.PoleShorterKey.Value = new KeyboardShortcut(KeyCode.U, KeyCode.LeftControl);
            Assert.Equal(stamp + 1, RodKeys.Stamp());
            Assert.Equal("Q/LeftControl + U", RodKeys.LengthPair(true));
            Settings.LanternCoverOption.Value = 50;
            Assert.Equal(lanterns + 1, Lanterns.Version);
            // The water damage and hint toggles rewrite the cargo's hint.
            Assert.DoesNotContain("Water Damage", cargo.description);
            Settings.WaterDamage.Value = true;
            Assert.EndsWith("Water Damage: 0%", cargo.description);
            Settings.WaterDamageHint.Value = false;
            Assert.DoesNotContain("Water Damage", cargo.description);
            // Tarp wear counts only the days it was on: off for two days, on for one, off for two.
            GameState.day = 1;
            Tarp tarp = new GameObject("tarp").AddComponent<Tarp>();
            tarp.startClock = Tarps.Now;
            GameState.day = 3;
            Settings.TarpWear.Value = true;
            GameState.day = 4;
            Settings.TarpWear.Value = false;
            GameState.day = 6;
            Assert.Equal(100f - Rules.TarpWearPerDay, tarp.Health, 3);
            GameState.day = 0;
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void TheKeysComeFromTheSettingsWithTheirModifiers()
        {
            Forget();
            GoPointer hand = Hand();
            ShipItem pole = Host.Hold(hand);
            float length = WoodPoles.Length(pole);
            Host.Tap(KeyCode.Q);
            Assert.Equal(length + 0.1f, WoodPoles.Length(pole), 3);
            // A modifier must be held too, and None turns a key off.
            Settings.PoleLongerKey.Value = new KeyboardShortcut(KeyCode.U, KeyCode.LeftControl);
            Settings.PoleShorterKey.Value = KeyboardShortcut.Empty;
            Host.Tap(KeyCode.U);
            Host.Tap(KeyCode.Q);
            Host.Tap(KeyCode.E);
            Assert.Equal(length + 0.1f, WoodPoles.Length(pole), 3);
            Input.Press(KeyCode.LeftControl);
            Host.Tap(KeyCode.U);
            Assert.Equal(length + 0.2f, WoodPoles.Length(pole), 3);
            Assert.Equal("LeftControl + U/-", RodKeys.LengthPair(true));
            // The brace key as set; snap is Right Shift, not the Left Shift fallback.
            Settings.BraceKey.Value = new KeyboardShortcut(KeyCode.B);
            Host.Tap(KeyCode.H);
            Assert.Null(PoleBrace.Braced);
            Host.Tap(KeyCode.B);
            Assert.Same(pole, PoleBrace.Braced);
            Input.Press(KeyCode.LeftShift);
            Assert.False(RodKeys.SnapHeld());
            Input.Press(KeyCode.RightShift);
            Assert.True(RodKeys.SnapHeld());
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void PaintedBoatsLeaveThePlanksWoodAsItIs()
        {
            Forget();
            try
            {
                GoPointer hand = Hand(typeof(CustomShipPaint.Plugin));
                Assert.Contains("Info: Custom Ship Paint compatibility: planks and poles keep the game's paint.", Host.Log);
                Texture grain = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "dhow small paint" };
                (MeshRenderer hull, Collider deck) = Boat("BOAT dhow small", grain);
                // The player turns a bought plank to the dhow's hull wood, then it comes aboard.
                Settings.PlankTexture.Value = "Dhow hull";
                ShipItem plank = Object.Instantiate(WoodPlanks.PlankTemplate, hand.transform.position + Vector3.forward, Quaternion.identity).GetComponent<ShipItem>();
                plank.sold = true;
                EngineLoop.Frame();
                Host.Tap(KeyCode.G);
                MeshRenderer renderer = plank.GetComponent<MeshRenderer>();
                Material wood = renderer.sharedMaterial;
                Assert.Equal("dhow hull (plank 1)", wood.name);
                AccessTools.Method(typeof(ShipItem), "EnterBoat").Invoke(plank, new object[] { deck });
                EngineLoop.Frames(2);
                // The boat is painted; the plank keeps its own material and the hull's own grain.
                Assert.EndsWith(" (override)", hull.sharedMaterial.name);
                Assert.NotSame(grain, hull.sharedMaterial.mainTexture);
                Assert.Same(wood, renderer.sharedMaterial);
                Assert.Same(grain, wood.mainTexture);
                Assert.Empty(EngineLoop.Errors);
            }
            finally { Forget(); }
        }

        [Fact]
        public void APaintPluginWithoutItsScansOnlyWarns()
        {
            Forget();
            try
            {
                Host.Start();
                Assert.Null(CustomShipPaintCompat.Swapped);
                Assert.DoesNotContain(Host.Log, l => l.Contains("Custom Ship Paint"));
                Host.Reset();
                Chainloader.Load<ChangedPaint>();
                Host.Load();
                Assert.Null(CustomShipPaintCompat.Swapped);
                Assert.Contains("Warning: Custom Ship Paint compatibility unavailable: its scans or maps changed; planks and poles show its paint.", Host.Log);
                Assert.Contains("Info: Tent and Plank 1.1.9 loaded.", Host.Log);
                Assert.DoesNotContain(Host.Patched(), m => m.DeclaringType == typeof(ChangedPaint));
            }
            finally { Forget(); }
        }

        [Fact]
        public void DeftHandsTracksAPickedUpOrBracedRodAndItsAnglesWrap()
        {
            Forget();
            try
            {
                GoPointer hand = Hand(typeof(global::DeftHands.Plugin));
                ShipItem pole = Host.Hold(hand);
                Assert.Same(pole, Tracker.CurrentItem);
                Assert.False(Tracker.CurrentFlag);
                // Leaning and tilting go on past 90 degrees and wrap at 180: two turns of 96.
                Input.Press(KeyCode.Z);
                GameInput.wheel = 3.2f;
                EngineLoop.Frames(2);
                Input.Release(KeyCode.Z);
                Assert.Equal(-168f, WoodPoles.Lean(pole), 3);
                GameInput.wheel = 80f;
                EngineLoop.Frames(2);
                GameInput.wheel = 0f;
                Assert.Equal(-168f, pole.heldRotationOffset, 3);
                // Deft Hands lets go; a drop made inside the pointer's update (not the player's
                // throw key) is refused for a braced pole, and the pole is handed back to it.
                Tracker.SetCurrentItem(null, false);
                Host.Tap(KeyCode.H);
                Assert.Same(pole, PoleBrace.Braced);
                Assert.Null(Tracker.CurrentItem);
                Harmony other = new Harmony("other.mod");
                try
                {
                    other.Patch(AccessTools.Method(typeof(GoPointer), "LateUpdate"), prefix: new HarmonyMethod(typeof(SettingsTests), nameof(DropInUpdate)) { priority = Priority.Low });
                    EngineLoop.Frame();
                }
                finally { other.UnpatchAll("other.mod"); }
                Assert.Same(pole, hand.GetHeldItem());
                Assert.Same(pole, Tracker.CurrentItem);
                Assert.Empty(EngineLoop.Errors);
            }
            finally { Forget(); }
        }

        [Fact]
        public void ADeftHandsWithoutItsTrackerStillWrapsButWarns()
        {
            Forget();
            try
            {
                GoPointer hand = Hand(typeof(TrackerlessHands));
                ShipItem pole = Host.Hold(hand);
                Assert.Equal(WoodPoles.NoTiltLimit, WoodPoles.LeanLimit);
                Assert.Contains("Warning: Deft Hands: its HeldItemTracker.SetCurrentItem is gone; the braced pole is not handed back to it after a push.", Host.Log);
                Assert.Same(pole, hand.GetHeldItem());
                Assert.Empty(EngineLoop.Errors);
            }
            finally { Forget(); }
        }

        [Fact]
        public void AnotherModsSlotIsLeftAloneAndItsCancelledRemovalReleasesNothing()
        {
            Host.Start();
            new GameObject("save").AddComponent<SaveLoadManager>();
            PrefabsDirectory prefabs = new GameObject("prefabs").AddComponent<PrefabsDirectory>();
            prefabs.directory = new GameObject[646];
            prefabs.directory[120] = Host.Prefab("120 item", true);
            prefabs.directory[217] = Host.Prefab("217 lumber", false);
            GameObject theirs = prefabs.directory[643] = Host.Prefab("643 their item", false);
            EngineLoop.Frames(2);
            Assert.False(WoodPoles.Registered);
            Assert.Same(theirs, prefabs.directory[643]);
            Assert.Contains("Error: Prefab slot 643 is used by another mod; wood poles are disabled.", Host.Log);
            Assert.True(WoodPallets.Registered && WoodPlanks.Registered);

            // A crate fixed in a pallet's slot stays fixed while another mod cancels the pallet's removal.
            ShipItem pallet = Object.Instantiate(WoodPallets.Template, new Vector3(0f, 0f, 5f), Quaternion.identity).GetComponent<ShipItem>();
            ShipItem crate = Object.Instantiate(prefabs.directory[120]).GetComponent<ShipItem>();
            crate.gameObject.SetActive(true);
            crate.big = true;
            crate.GetComponent<Good>().sizeDescription = "standard crate";
            pallet.sold = crate.sold = true;
            EngineLoop.Frames(2);
            crate.transform.position = pallet.transform.TransformPoint(WoodPallets.SlotPose(crate, Rules.PalletLoad.StandardCrate, 0, false).position);
            crate.itemRigidbodyC.attached = true;
            Harmony other = new Harmony("other.mod");
            try
            {
                other.Patch(AccessTools.Method(typeof(ShipItem), "DestroyItem"), prefix: new HarmonyMethod(typeof(SettingsTests), nameof(Cancel)));
                pallet.DestroyItem();
                Assert.True(crate.itemRigidbodyC.attached);
            }
            finally { other.UnpatchAll("other.mod"); }
            pallet.DestroyItem();
            Assert.False(crate.itemRigidbodyC.attached);
            Assert.Empty(EngineLoop.Errors);
        }

        // ---- shared set-up ----

        private static bool Cancel() => false;

        private static void DropInUpdate(GoPointer __instance) => __instance.DropItem();

        /// <summary>A paint plug-in whose scans and maps are not those the plug-in knows.</summary>
        [BepInPlugin("local.customshippaint", "Custom Ship Paint", "2.0.0")]
        private sealed class ChangedPaint : BaseUnityPlugin
        {
            public void Scan() { }
        }

        /// <summary>A Deft Hands whose assembly has no held-item tracker.</summary>
        [BepInPlugin("com.melterio.defthands", "Deft Hands", "2.0.0")]
        private sealed class TrackerlessHands : BaseUnityPlugin
        {
        }

        /// <summary>What one game session learns about its companions, the boats' hull materials
        /// and the snap key's entry, forgotten so that the next load looks again.</summary>
        private static void Forget()
        {
            CustomShipPaintCompat.Swapped = null;
            CustomShipPaintCompat.Before = null;
            foreach (string name in new[] { "looked", "installed", "setCurrent" })
                AccessTools.Field(typeof(CalneNia.DeftHands), name).SetValue(null, AccessTools.Field(typeof(CalneNia.DeftHands), name).FieldType == typeof(bool) ? (object)false : null);
            foreach (string name in new[] { "hulls", "paints" }) AccessTools.Field(typeof(PlankLooks), name).SetValue(null, null);
            AccessTools.Field(typeof(PlankLooks), "triedFrame").SetValue(null, -601);
            AccessTools.Field(typeof(PlankLooks), "lastFound").SetValue(null, -1);
            foreach (string name in new[] { "painted", "own" }) ((System.Collections.IDictionary)AccessTools.Field(typeof(PlankLooks), name).GetValue(null)).Clear();
            Tracker.SetCurrentItem(null, false);
            AccessTools.Field(typeof(RodKeys), "snapHooked").SetValue(null, false);
        }

        /// <summary>A game boat whose main hull carries the grain, with its painted twin, and the
        /// deck's embark collider that items board through.</summary>
        private static (MeshRenderer, Collider) Boat(string name, Texture grain)
        {
            GameObject boat = new GameObject(name);
            boat.transform.position = new Vector3(30f, 0f, 0f);
            Material hull = new Material(Shader.Find("Standard")) { name = "dhow hull", mainTexture = grain };
            Material painted = new Material(Shader.Find("Standard")) { name = "dhow hull painted" };
            painted.mainTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = grain.name + Rules.PaintCopy };
            GameObject side = new GameObject("hull");
            side.transform.SetParent(boat.transform, false);
            MeshRenderer renderer = side.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = hull;
            BoatCustomColors colours = boat.AddComponent<BoatCustomColors>();
            colours.mainHulls = new[] { renderer };
            colours.paintedMainHullMat = painted;
            AccessTools.Field(typeof(BoatCustomColors), "initialMainHullMat").SetValue(colours, hull);
            GameObject deck = new GameObject("deck");
            deck.transform.SetParent(boat.transform, false);
            GameObject embark = new GameObject("embark");
            embark.transform.SetParent(deck.transform, false);
            BoxCollider collider = embark.AddComponent<BoxCollider>();
            embark.AddComponent<BoatEmbarkCollider>().walkCollider = new GameObject("walk deck") { tag = "EmbarkColPlayer" }.transform;
            return (renderer, collider);
        }

        /// <summary>The configuration manager's part: one OnGUI pass that draws the entry with
        /// the custom drawer its ConfigurationManagerAttributes tag names.</summary>
        private static void Draw(ConfigEntryBase entry)
        {
            object tag = entry.Description.Tags.First(t => t.GetType().Name == "ConfigurationManagerAttributes");
            System.Action<ConfigEntryBase> drawer = (System.Action<ConfigEntryBase>)AccessTools.Field(tag.GetType(), "CustomDrawer").GetValue(tag);
            Manager manager = new GameObject("configuration manager").AddComponent<Manager>();
            manager.draw = () => drawer(entry);
            GUILayout.Drawn.Clear();
            EngineLoop.Frame();
            Object.DestroyImmediate(manager.gameObject);
        }

        /// <summary>Opens a drop-down on its top button, then clicks one of its entries.</summary>
        private static void Pick(ConfigEntryBase entry, string choice)
        {
            Draw(entry);
            GUILayout.Clicked.Add(GUILayout.Drawn[0]);
            Draw(entry);
            GUILayout.Clicked.Add(choice);
            Draw(entry);
        }

        private sealed class Manager : MonoBehaviour
        {
            internal System.Action draw;
            private void OnGUI() => draw?.Invoke();
        }

        /// <summary>The plug-in loaded after the given companions, the prefabs registered, and the
        /// player's hand at eye height looking along +z, with the game's keys bound.</summary>
        private static GoPointer Hand(params System.Type[] companions)
        {
            Host.Reset();
            foreach (System.Type companion in companions) Chainloader.Load(companion);
            Host.Load();
            Host.Prefabs();
            GameState.playing = true;
            GameState.inCursorMenu = false;
            Host.Keys();
            GameInput.wheel = 0f;
            GameObject eye = new GameObject("hand") { tag = "MainCamera" };
            eye.transform.position = new Vector3(0f, 1.6f, 0f);
            eye.AddComponent<Camera>();
            GameObject ui = new GameObject("look ui");
            ui.transform.SetParent(eye.transform, false);
            LookUI look = ui.AddComponent<LookUI>();
            foreach (string name in new[] { "controlsText", "hintText", "descriptionText", "textLicon", "textRIcon" })
            {
                GameObject text = new GameObject(name);
                text.transform.SetParent(ui.transform, false);
                AccessTools.Field(typeof(LookUI), name).SetValue(look, text.AddComponent<TextMesh>());
            }
            GameObject aim = new GameObject("targeter");
            aim.transform.SetParent(eye.transform, false);
            aim.AddComponent<GoPointerTargeter>();
            GoPointer hand = eye.AddComponent<GoPointer>();
            EngineLoop.Frame();
            return hand;
        }
    }
}
