// Stand-in for the Custom Ship Paint companion plug-in, written from Tent and Plank's calls only:
// the plug-in under its GUID, its two scans (both return bool, both patchable) and the two maps
// Tent and Plank reads (_origOf: each texture it put in place -> the original it replaced;
// _origMats: each renderer it overrode -> that renderer's materials before). It paints the game's
// boats (every renderer under a BoatCustomColors, inactive ones included): Scan puts a painted
// copy (under the original's name) in place of every texture on their materials, ScanOverrides
// gives each renderer not yet overridden copies of its materials named "<material> (override)".
// Each returns whether it changed anything; Update runs both, once a frame. A host loads it with
// Chainloader.Load<CustomShipPaint.Plugin>().
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace CustomShipPaint
{
    [BepInPlugin("local.customshippaint", "Custom Ship Paint", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        private readonly Dictionary<Texture, Texture> _origOf = new Dictionary<Texture, Texture>();
        private readonly Dictionary<Renderer, Material[]> _origMats = new Dictionary<Renderer, Material[]>();

        private void Update()
        {
            Scan();
            ScanOverrides();
        }

        private static IEnumerable<Renderer> BoatRenderers()
            => FindObjectsOfType<BoatCustomColors>().SelectMany(b => b.GetComponentsInChildren<Renderer>(true)).Distinct();

        /// <summary>Puts a painted copy in place of every original texture on the boats' materials.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Scan()
        {
            bool swapped = false;
            foreach (Material m in BoatRenderers().SelectMany(r => r.sharedMaterials).Where(m => m).Distinct())
                foreach (string slot in m.GetTexturePropertyNames())
                {
                    Texture t = m.GetTexture(slot);
                    if (!t || _origOf.ContainsKey(t)) continue;
                    Texture painted = _origOf.FirstOrDefault(p => p.Value == t).Key;
                    if (!painted)
                    {
                        painted = Instantiate(t);
                        painted.name = t.name;
                        _origOf[painted] = t;
                    }
                    m.SetTexture(slot, painted);
                    swapped = true;
                }
            return swapped;
        }

        /// <summary>Gives each boat renderer not yet overridden its own copies of its materials.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ScanOverrides()
        {
            bool overridden = false;
            foreach (Renderer r in BoatRenderers())
            {
                if (_origMats.ContainsKey(r)) continue;
                Material[] before = r.sharedMaterials;
                _origMats[r] = before;
                r.sharedMaterials = before.Select(m => m ? new Material(m) { name = m.name + " (override)" } : m).ToArray();
                overridden = true;
            }
            return overridden;
        }
    }
}
