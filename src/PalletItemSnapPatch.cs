/*
 * Postfix for a GoPointerButton call that hands any non-crate ShipItem to WoodPallets.Snap after
 * the stock code has run. Crates are left to the crate prefix, so they are never snapped twice.
 */
using HarmonyLib;

namespace CalneNia
{
    // Alt-click any item other than a crate and it snaps onto a pallet.
    internal static class PalletItemSnapPatch
    {
        internal static void Postfix(GoPointerButton __instance, GoPointer activatingPointer)
        {
            if (!WoodPallets.Registered)
                return;

            var item = __instance as ShipItem;

            if (item != null && !(item is ShipItemCrate))
                WoodPallets.Snap(item, activatingPointer);
        }
    }
}
