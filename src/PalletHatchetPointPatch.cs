/*
 * Lets a sold axe treat a cuttable pallet as a valid click target when the stock check said no; a
 * true stock result is never changed.
 */
using HarmonyLib;

namespace CalneNia
{
    [HarmonyPatch(typeof(ShipItemAxe), nameof(ShipItemAxe.AllowOnItemClick))]
    internal static class PalletHatchetPointPatch
    {
        private static void Postfix(ShipItemAxe __instance, GoPointerButton lookedAtButton, ref bool __result)
        {
            if (!__result && WoodPallets.Registered && __instance.sold && PalletCut.Cuttable(lookedAtButton as ShipItem))
                __result = true;
        }
    }
}
