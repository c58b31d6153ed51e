// The test host: does the loader's part (Chainloader.Load with a config folder of its own) and the
// game's part (a prefab directory holding the game's item 120 and lumber 217 prefabs), after
// clearing what an earlier test left in the engine, the loader and Harmony.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CalneNia;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalneNia.Tests
{
    internal static class Host
    {
        internal static readonly List<string> Log = new List<string>();

        static Host()
        {
            BepInEx.Logging.Logger.Console = false;
            BepInEx.Logging.Logger.LogEvent += (s, e) => Log.Add(e.Level + ": " + e.Data);
        }

        /// <summary>Clears the engine, the loader and every patch, then loads the plug-in.</summary>
        internal static Plugin Start()
        {
            Reset();
            return Load();
        }

        /// <summary>Loads the plug-in into the scene as it is.</summary>
        internal static Plugin Load()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "tent-and-plank-tests", Guid.NewGuid().ToString("N"));
            return Chainloader.Load<Plugin>();
        }

        internal static void Reset()
        {
            Chainloader.Reset();
            EngineLoop.Reset();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            // The game's own statics, as a fresh start of the game has them.
            GameState.playing = GameState.inCursorMenu = GameState.sleeping = GameState.recovering = false;
            GameState.currentlyLoading = GameState.loadingBoatLocalItems = GameState.justStarted = GameState.justWokeUp = false;
            GameState.currentBoat = null;
            GameState.modData = new Dictionary<string, string>();
            GameState.day = 0;
            GameState.rainIntensity = 0f;
            GameInput.wheel = 0f;
            ((System.Collections.IDictionary)AccessTools.Field(typeof(GameInput), "keys").GetValue(null)).Clear();
            SaveablePrefab.existingInstanceIds.Clear();
            PlayerGold.currency = new int[0];
            Port.ports = new Port[0];
            global::Settings.controlsTextEnabled = true;
            Log.Clear();
        }

        /// <summary>The methods that patches of this plug-in are on now.</summary>
        internal static List<System.Reflection.MethodBase> Patched()
            => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m)?.Owners.Contains(Plugin.Guid) == true).ToList();

        /// <summary>The game's prefab directory with its item (120) and lumber (217) prefabs, started.</summary>
        internal static PrefabsDirectory Prefabs()
        {
            PrefabsDirectory prefabs = new GameObject("prefabs").AddComponent<PrefabsDirectory>();
            prefabs.directory = new GameObject[218];
            prefabs.directory[120] = Prefab("120 item", true);
            prefabs.directory[217] = Prefab("217 lumber", false);
            EngineLoop.Frames(2);
            return prefabs;
        }

        /// <summary>A game prefab: an inactive item with mesh, collider, save part and, if asked, a good.</summary>
        internal static GameObject Prefab(string name, bool good)
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<ShipItem>();
            prefab.AddComponent<SaveablePrefab>();
            if (good) prefab.AddComponent<Good>();
            return prefab;
        }

        /// <summary>A key pressed for one frame and let go on the next.</summary>
        internal static void Tap(KeyCode key)
        {
            Input.Press(key);
            EngineLoop.Frame();
            Input.Release(key);
            EngineLoop.Frame();
        }

        /// <summary>The game's keys bound: Activate F, AltActivate G, Interact T, RotateLeft Z and RotateRight X.</summary>
        internal static void Keys()
        {
            GameInput.Bind(InputName.Activate, KeyCode.F);
            GameInput.Bind(InputName.AltActivate, KeyCode.G);
            GameInput.Bind(InputName.Interact, KeyCode.T);
            GameInput.Bind(InputName.RotateLeft, KeyCode.Z);
            GameInput.Bind(InputName.RotateRight, KeyCode.X);
        }

        /// <summary>The notice box: its text and its box.</summary>
        internal static void Notices()
        {
            NotificationUi notices = new GameObject("notifications").AddComponent<NotificationUi>();
            AccessTools.Field(typeof(NotificationUi), "text").SetValue(notices, Child(notices.gameObject, "text").AddComponent<TextMesh>());
            AccessTools.Field(typeof(NotificationUi), "UI").SetValue(notices, Child(notices.gameObject, "box"));
        }

        /// <summary>The plug-in started, a save manager, the notice box and the player's hand at eye height looking along +z (ThrowBack on C if asked).</summary>
        internal static GoPointer Hand(bool throwBack)
        {
            Start();
            // The engine's frame count starts again with each test, while the plug-in's statics
            // live on as through one game: the wheel's last lean and spin frames go back to never.
            foreach (string stamp in new[] { "leanFrame", "spinFrame" })
                AccessTools.Field(typeof(WoodPoles), stamp).SetValue(null, -1);
            Prefabs();
            GameState.playing = true;
            Keys();
            if (throwBack) GameInput.Bind(InputName.ThrowBack, KeyCode.C);
            // Nothing falls: loose items stay where they are put (the engine's bodies do not collide).
            Physics.gravity = Vector3.zero;
            new GameObject("save").AddComponent<SaveLoadManager>();
            Notices();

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

        /// <summary>A new object under the parent, placed at the parent's origin.</summary>
        internal static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>The text of the last notice.</summary>
        internal static string Notice() =>
            ((TextMesh)AccessTools.Field(typeof(NotificationUi), "text").GetValue(NotificationUi.instance)).text;

        /// <summary>The text of one of the hand's look prompt fields.</summary>
        internal static string Text(GoPointer hand, string field) =>
            ((TextMesh)AccessTools.Field(typeof(LookUI), field).GetValue(hand.lookUI)).text;

        /// <summary>One frame of wheel input.</summary>
        internal static void Wheel(float input)
        {
            GameInput.wheel = input;
            EngineLoop.Frame();
            GameInput.wheel = 0f;
        }

        /// <summary>A wall (no item) 0.1 m thick, 3 m wide and high, centred on the point.</summary>
        internal static void Wall(Vector3 centre)
        {
            GameObject wall = new GameObject("wall");
            wall.transform.position = centre;
            wall.AddComponent<BoxCollider>().size = new Vector3(0.1f, 3f, 3f);
        }

        /// <summary>A boat (at the origin) whose deck is the frame its items live in; its walk copy lies far below.</summary>
        internal static Transform Boat()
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

        /// <summary>A bought 2 m pole lying across the view 1 m ahead (1 m each side of the view).</summary>
        internal static ShipItem Lay(GoPointer hand)
        {
            ShipItem pole = UnityEngine.Object.Instantiate(WoodPoles.Template,
                hand.transform.position + Vector3.forward + Vector3.right, Quaternion.Euler(0f, 90f, 0f)).GetComponent<ShipItem>();
            pole.sold = true;
            EngineLoop.Frame();
            return pole;
        }

        /// <summary>A bought pole lying across the view 1 m ahead, picked up with the Activate key (F).</summary>
        internal static ShipItem Hold(GoPointer hand)
        {
            ShipItem pole = Lay(hand);
            Tap(KeyCode.F);
            Assert.Same(pole, hand.GetHeldItem());
            return pole;
        }

        /// <summary>The player's eye and hand at a place, looking along a direction, with the look prompt and the targeter.</summary>
        internal static GoPointer Eye(Vector3 at, Vector3 forward)
        {
            GameObject eye = new GameObject("eye") { tag = "MainCamera" };
            eye.SetActive(false);
            eye.transform.SetPositionAndRotation(at, Quaternion.LookRotation(forward));
            eye.AddComponent<Camera>();
            eye.AddComponent<GoPointerTargeter>();
            LookUI look = eye.AddComponent<LookUI>();
            foreach (string field in new[] { "controlsText", "hintText", "descriptionText", "textLicon", "textRIcon" })
                AccessTools.Field(typeof(LookUI), field).SetValue(look, Child(eye, field).AddComponent<TextMesh>());
            GoPointer pointer = eye.AddComponent<GoPointer>();
            eye.SetActive(true);
            EngineLoop.Frame();
            return pointer;
        }

        /// <summary>The eye 1.5 m above the spot, looking straight down.</summary>
        internal static void Down(GoPointer hand, Vector3 spot) =>
            hand.transform.SetPositionAndRotation(spot + Vector3.up * 1.5f, Quaternion.LookRotation(Vector3.down, Vector3.forward));

        /// <summary>Compares points as equal when they lie within the given distance.</summary>
        internal sealed class Near : IEqualityComparer<Vector3>
        {
            private readonly float within;
            internal Near(float within) => this.within = within;
            public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude <= within;
            public int GetHashCode(Vector3 v) => 0;
        }

        /// <summary>A price list that holds only the given good's price.</summary>
        internal static int[] Prices(int good, int price)
        {
            int[] prices = new int[good + 1];
            prices[good] = price;
            return prices;
        }

        /// <summary>The item's save id.</summary>
        internal static int Id(ShipItem item) => item.GetComponent<SaveablePrefab>().instanceId;
    }
}
