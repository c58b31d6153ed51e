/*
 * After each patched GoPointer call, passes that pointer to WoodPallets.Ghost, but only while
 * pallet support is registered.
 */
using HarmonyLib;

namespace CalneNia
{
    internal static class PalletPointerPatch
    {
        internal static void Postfix(GoPointer __instance)
        {
            if (WoodPallets.Registered)
                WoodPallets.Ghost(__instance);
        }
    }
}
