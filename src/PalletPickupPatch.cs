/*
 * Prefix that tells WoodPallets an item is being picked up, before the stock code runs.
 */
using HarmonyLib;

namespace CalneNia
{
    internal static class PalletPickupPatch
    {
        internal static void Prefix(ShipItem __instance)
        {
            if (WoodPallets.Registered)
                WoodPallets.PickedUp(__instance);
        }
    }
}
