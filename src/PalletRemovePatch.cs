/*
 * Reports an item's removal to WoodPallets, but only when no earlier prefix has already cancelled
 * the stock call.
 */
using HarmonyLib;

namespace CalneNia
{
    internal static class PalletRemovePatch
    {
        internal static void Prefix(ShipItem __instance, bool __runOriginal)
        {
            if (__runOriginal && WoodPallets.Registered)
                WoodPallets.Removed(__instance);
        }
    }
}
