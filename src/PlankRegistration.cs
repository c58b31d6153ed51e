/*
 * Harmony hooks that register the plank, tarp, pole and pallet prefabs with the prefab directory
 * before its patched method runs, and add plank and tarp stock and vendors once a shop area has
 * woken.
 */
using HarmonyLib;

namespace CalneNia {
  internal static class PlankRegistrationPatch {
    internal static void Prefix(PrefabsDirectory __instance) {
      WoodPlanks.Register(__instance);
      WaterEntry.Tarps.Register(__instance);
      WoodPoles.Register(__instance);
      WoodPallets.Register(__instance);
    }
  }

  [HarmonyPatch(typeof(ShopArea), "Awake")]
  internal static class PlankStockPatch {
    private static void Postfix(ShopArea __instance) {
      WoodPlanks.AddStock(__instance);
      WaterEntry.Tarps.AddStock(__instance);
      WoodVendors.Build(__instance);
    }
  }
}
