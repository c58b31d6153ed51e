/*
 * Extends the look prompt for ship items. A plank with a hull hint hides all controls. A held
 * hatchet over a cuttable item shows cut, an empty hand over an unbundleable item shows unbundle,
 * and otherwise a steppable item offers a colour change. Private LookUI members are reached
 * through delegates and a field reference built once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CalneNia {
  internal static class PlankLookUIPatch {
    private static readonly Action<LookUI> hideIcons
      = AccessTools.MethodDelegate<Action<LookUI>>(AccessTools.Method(typeof(LookUI), "HideIcons"));
    private static readonly Action<LookUI> showL
      = AccessTools.MethodDelegate<Action<LookUI>>(AccessTools.Method(typeof(LookUI), "ShowLicon"));
    private static readonly Action<LookUI> showR
      = AccessTools.MethodDelegate<Action<LookUI>>(AccessTools.Method(typeof(LookUI), "ShowRicon"));
    private static class LookPointer {
      internal static readonly AccessTools.FieldRef<LookUI, GoPointer> Of
        = AccessTools.FieldRefAccess<LookUI, GoPointer>("pointer");
    }

    internal static void Postfix(LookUI __instance, GoPointerButton button, TextMesh ___controlsText, TextMesh ___hintText) {
      // Nothing changes before WoodPlanks is registered or when the button is not a ShipItem.
      if (!(button is ShipItem item) || !WoodPlanks.Registered) return;
      if (WoodPlanks.IsPlank(item) && WoodPlanks.HullHint(item) != null) {
        ___controlsText.text = "";
        ___hintText.text = "";
        hideIcons(__instance);
        return;
      }
      GoPointer hand = LookPointer.Of(__instance);
      // Each branch returns, so only the first matching prompt shows, checked in the order cut,
      // unbundle, colour.
      if (global::Settings.controlsTextEnabled && hand && PalletCut.Hatchet(hand.GetHeldItem() as ShipItem) && PalletCut.Cuttable(item)
          && PalletCut.BlockReason(item) == null) {
        hideIcons(__instance);
        showR(__instance);
        ___controlsText.text = "\ncut";
        return;
      }
      if (global::Settings.controlsTextEnabled && WoodPlanks.Unbundleable(item) && hand && !hand.GetHeldItem()
          && WoodPlanks.BlockReason(item) == null) {
        showL(__instance);
        showR(__instance);
        // A nailed item leaves the pick-up line blank and shows only unbundle.
        ___controlsText.text = item.nailed ? "\nunbundle" : "pick up\nunbundle";
        return;
      }
      if (global::Settings.controlsTextEnabled && hand && !hand.GetHeldItem() && PlankLooks.Steppable(item)) {
        showL(__instance);
        showR(__instance);
        ___controlsText.text = PlankLooks.Hint;
      }
    }
  }
}
