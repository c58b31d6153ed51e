/*
 * Replaces the stock chop with PalletCut.Cut for still pallets, while moving pallets and other
 * items chop normally. The last-priority finalizer always calls Finish, which does nothing unless
 * Cut left a pending record.
 */
using HarmonyLib;

namespace CalneNia
{
    [HarmonyPatch(typeof(ShipItemAxe), "ChopItem")]
    internal static class PalletHatchetCutPatch
    {
        private static bool Prefix(ShipItem item)
        {
            if (!WoodPallets.Registered || !WoodPallets.IsPallet(item) || PalletCut.Moving(item))
                return true;

            PalletCut.Cut(item);
            return false;
        }

        [HarmonyPriority(Priority.Last)]
        private static void Finalizer()
        {
            PalletCut.Finish();
        }
    }
}
