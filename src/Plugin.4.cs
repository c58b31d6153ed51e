/*
 * Binds settings, loads the cargo stain material and applies every Harmony patch in the assembly.
 * It then ticks wood planks each frame, and two frames after starting it registers boat water
 * objects and hooks the wet outline.
 */
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace CalneNia
{
    [BepInPlugin(Guid, "Tent and Plank", Version)]
    [BepInIncompatibility("BriviLin.EconomyOverhaul")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "BriviLin.CalneNia";
        public const string Version = "1.1.8";
        internal const string Namespace = "CalneNia";
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            try
            {
                Settings.Bind(Config);
                CargoStainMaterial.Load();
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Tent and Plank " + Version + " loaded.");
            }
            catch (System.Exception e)
            {
                // On any failure during setup, the patches applied so far are removed and the
                // component is disabled, which stops Update from ticking planks.
                harmony?.UnpatchSelf();
                Logger.LogError("Tent and Plank could not initialize. No partial patch set retained. " + e);
                enabled = false;
            }
        }

        private void Update()
        {
            WoodPlanks.Tick();
        }

        private IEnumerator Start()
        {
            // Two frames pass before the scene is searched for BoatDamageWater objects.
            yield return null;
            yield return null;
            foreach (BoatDamageWater water in FindObjectsOfType<BoatDamageWater>())
            {
                BoatWater.Register(water);
            }
            WetOutline.Hook();
        }

        private void OnDestroy()
        {
            // Teardown undoes both the patches and the outline hook.
            harmony?.UnpatchSelf();
            WetOutline.Unhook();
        }
    }
}
