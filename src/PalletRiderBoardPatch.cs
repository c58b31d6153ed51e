/*
 * While WoodPallets is carrying, any item it reports as riding skips the stock ExtraFixedUpdate;
 * every other item runs it as usual.
 */
using HarmonyLib;

namespace CalneNia
{
    [HarmonyLib.HarmonyPatch(typeof(ShipItem), "ExtraFixedUpdate")]
    internal static class PalletRiderBoardPatch
    {
        private static bool Prefix(ShipItem __instance)
        {
            return !WoodPallets.Carrying || !WoodPallets.Riding(__instance);
        }
    }
}
