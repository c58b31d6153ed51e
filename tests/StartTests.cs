// Start-up and shutdown (JOBS A1, A3, A4): the plug-in as the loader runs it.
using System.Linq;
using BepInEx.Logging;
using CalneNia;
using UnityEngine;
using Xunit;

namespace CalneNia.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeBindsSettingsLoadsTheShaderPatchesAndLogs()
        {
            Plugin plugin = Host.Start();
            Assert.True(plugin.enabled);
            Assert.NotNull(Settings.WaterDamage);
            Assert.True(CargoStainMaterial.Shader);
            Assert.Equal(24, CargoStainMaterial.Noise.width);
            Assert.Contains(Host.Patched(), m => m.DeclaringType == typeof(PrefabsDirectory) && m.Name == "Start");
            Assert.Contains("Info: Tent and Plank 1.1.9 loaded.", Host.Log);
        }

        [Fact]
        public void AThrowingStepLeavesNoPatchAndDisablesThePlugin()
        {
            // A log listener that throws at the last step of Awake, after every patch is applied.
            System.EventHandler<LogEventArgs> fail = (s, e) => { if (e.Data.ToString().EndsWith("loaded.")) throw new System.InvalidOperationException("listener"); };
            Logger.LogEvent += fail;
            try
            {
                Plugin plugin = Host.Start();
                Assert.False(plugin.enabled);
                Assert.Empty(Host.Patched());
                Assert.Contains(Host.Log, l => l.StartsWith("Error: Tent and Plank could not initialize. No partial patch set retained."));
            }
            finally { Logger.LogEvent -= fail; }
        }

        [Fact]
        public void StartRegistersFloodWaterAfterTwoFramesAndHooksTheOutline()
        {
            Host.Reset();
            BoatDamage boat = new GameObject("boat").AddComponent<BoatDamage>();
            GameObject plane = new GameObject("flood");
            plane.transform.SetParent(boat.transform);
            BoatDamageWater water = plane.AddComponent<BoatDamageWater>();
            water.damage = boat;
            Camera camera = new GameObject("camera") { tag = "MainCamera" }.AddComponent<Camera>();
            cakeslice.OutlineEffect outline = camera.gameObject.AddComponent<cakeslice.OutlineEffect>();
            Color scene = outline.lineColor1;
            // The water has started before the plug-in loads, so only the deferred scan finds it.
            EngineLoop.Frame();

            Host.Load();
            EngineLoop.Frame();
            Assert.DoesNotContain(water, Waters());
            EngineLoop.Frames(2);
            Assert.Contains(water, Waters());

            // The hooked outline takes the wet colour on a frame that asks for it, and the plug-in's
            // OnDestroy gives the scene's colour back and removes every patch.
            World.Ready = true;
            WetOutline.Want(true);
            Camera.onPreCull(camera);
            Assert.Equal(Rules.WetOutlineColor, outline.lineColor1);
            Object.DestroyImmediate(BepInEx.Bootstrap.Chainloader.ManagerObject);
            Assert.Equal(scene, outline.lineColor1);
            Assert.Empty(Host.Patched());
        }

        private static System.Collections.Generic.List<BoatDamageWater> Waters()
            => (System.Collections.Generic.List<BoatDamageWater>)typeof(Plugin).Assembly.GetType("CalneNia.BoatWater")
                .GetField("waters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
    }
}
