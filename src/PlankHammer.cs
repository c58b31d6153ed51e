/*
 * Harmony prefixes that give WoodPlanks first say over hammer use. The start hook gives way when
 * an earlier prefix has already cancelled the original method.
 */
using HarmonyLib;

namespace CalneNia {
  internal static class PlankHammerPatch {
    internal static bool Prefix(ShipItemHammer __instance, bool __runOriginal)
      => __runOriginal && WoodPlanks.HammerStart(__instance);
  }
  internal static class PlankHammerHeldPatch {
    internal static bool Prefix(ShipItemHammer __instance) => WoodPlanks.HammerHeld(__instance);
  }
}
