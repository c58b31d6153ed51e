/*
 * After each patched ItemRigidbody step, and only while WoodPallets is carrying, passes that
 * rigidbody to WoodPallets.AfterStep.
 */
using HarmonyLib;

namespace CalneNia
{
    internal static class PalletCarryStepPatch
    {
        internal static void Postfix(ItemRigidbody __instance)
        {
            if (WoodPallets.Carrying)
                WoodPallets.AfterStep(__instance);
        }
    }
}
