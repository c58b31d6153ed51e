/*
 * Harmony prefix on the crate alt-activate. When pallet support is registered and WoodPallets.Snap
 * reports success, returning false skips the stock crate action; in every other case the stock
 * action runs.
 */
using HarmonyLib;

namespace CalneNia
{
    // Alt-click a crate and it snaps onto a pallet instead of running the stock action.
    [HarmonyPatch(typeof(ShipItemCrate), nameof(ShipItemCrate.OnAltActivate), typeof(GoPointer))]
    internal static class PalletCrateSnapPatch
    {
        private static bool Prefix(ShipItemCrate __instance, GoPointer activatingPointer)
        {
            return !WoodPallets.Registered || !WoodPallets.Snap(__instance, activatingPointer);
        }
    }
}
