/*
 * Sets the add-on up in Awake: binds settings, loads the cargo stain material and applies every
 * Harmony patch in this assembly, removing all patches again if any step throws. The paint
 * compatibility hook has its own try block, so its failure only logs a warning. Update ticks
 * WoodPlanks and KnotNails every frame. Start waits two frames, then registers existing
 * BoatDamageWater objects and hooks WetOutline. OnDestroy removes the patches and unhooks the
 * outline.
 */
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    [BepInPlugin(Guid, "Tent and Plank", Version)]
    [BepInIncompatibility("BriviLin.EconomyOverhaul")]
    [BepInDependency("local.customshippaint", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "BriviLin.CalneNia";
        public const string Version = "1.1.9";
        internal const string Namespace = "CalneNia";

        /// <summary>
        /// Awake assigns these first, so code run while binding and patching can already log.
        /// </summary>
        internal static ManualLogSource Log; internal static Plugin Instance;
        private Harmony harmony;

        private void Awake()
        {
            Instance = this; Log = Logger;
            try
            {
                Settings.Bind(Config);
                CargoStainMaterial.Load();
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                try { CustomShipPaintCompat.Install(harmony, "planks and poles"); }
                catch (System.Exception ex) { Logger.LogWarning("Custom Ship Paint compatibility unavailable: " + ex.Message); }
                Logger.LogInfo("Tent and Plank " + Version + " loaded.");
            }
            catch (System.Exception ex)
            {
                // harmony is still null if Bind or Load threw, hence the null-conditional call.
                harmony?.UnpatchAll(harmony.Id);
                Logger.LogError("Tent and Plank could not initialize. No partial patch set retained. " + ex);
                // Once the component is disabled, Unity skips its Update and its Start coroutine.
                enabled = false;
            }
        }
        private void Update() { WoodPlanks.Tick(); KnotNails.Tick(); }
        private IEnumerator Start()
        {
            // The scan for BoatDamageWater runs two frames after Start begins, not in Start's
            // first frame.
            yield return null;
            yield return null;
            foreach (BoatDamageWater water in FindObjectsOfType<BoatDamageWater>()) BoatWater.Register(water);
            WetOutline.Hook();
        }
        private void OnDestroy() { harmony?.UnpatchAll(harmony.Id); WetOutline.Unhook(); }
    }
}
