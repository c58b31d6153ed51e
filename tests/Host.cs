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
    }
}
