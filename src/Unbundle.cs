/*
 * Hooks that open an unbundle prompt when an unbundleable item is clicked with an empty hand. They
 * also hand the crate seal popup's update, confirm and close steps to WoodPlanks.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia {
  internal static class UnbundlePatch {
    internal static void Postfix(GoPointerButton __instance, GoPointer activatingPointer) {
      if (__instance is ShipItem item && activatingPointer && !activatingPointer.GetHeldItem()
          && WoodPlanks.Unbundleable(item)) WoodPlanks.Ask(item);
    }
  }

  [HarmonyPatch(typeof(CrateSealUI), "Update")]
  internal static class UnbundlePopupPatch {
    /// <summary>
    /// The popup's own Update runs only when WoodPlanks.PopupUpdate returns true, and the same
    /// holds for Activate below.
    /// </summary>
    private static bool Prefix(CrateSealUI __instance) => WoodPlanks.PopupUpdate(__instance);
  }
  [HarmonyPatch(typeof(CrateSealUI), "Activate")]
  internal static class UnbundleConfirmPatch {
    private static bool Prefix(CrateSealUI __instance) => WoodPlanks.PopupConfirm(__instance);
  }
  [HarmonyPatch(typeof(CrateSealUI), nameof(CrateSealUI.HideUI))]
  internal static class UnbundleClosePatch {
    private static void Postfix() => WoodPlanks.PopupClosed();
  }
  internal static class UnbundleCratePatch {
    internal static void Prefix() => WoodPlanks.PopupClosed();
  }

}
