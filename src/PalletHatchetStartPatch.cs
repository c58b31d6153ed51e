/*
 * After the axe's parameterless alt-activate, PalletCut.Begin may store the pointed pallet as the
 * item to chop.
 */
using HarmonyLib;

namespace CalneNia
{
    [HarmonyPatch(typeof(ShipItemAxe), nameof(ShipItemAxe.OnAltActivate), new System.Type[] { })]
    internal static class PalletHatchetStartPatch
    {
        private static void Postfix(ShipItemAxe __instance)
        {
            if (WoodPallets.Registered)
                PalletCut.Begin(__instance);
        }
    }
}
