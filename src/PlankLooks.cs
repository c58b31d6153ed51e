/*
 * Keeps the look and grouping of planks and poles across pickup, saving and loading, and swaps in
 * a plank's hull hint as its look text. Loading reads the saved texture and colour from the two
 * extra values, applies the look, then restores the group. Saving writes both back.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia {
  internal static class PlankPickupPatch {
    internal static void Postfix(ShipItem __instance) { if (WoodPlanks.IsPlank(__instance)) __instance.amount = 0f; }
  }
  internal static class PlankLoadPatch {
    internal static void Postfix(SaveablePrefab __instance, SavePrefabData data) {
      var item = __instance.GetComponent<ShipItem>();
      if (WoodPlanks.IsPlank(item)) {
        // Stored values are passed on before ApplyLook so the look uses them. Without save data
        // the item still gets its look, but no group is read.
        if (data != null) PlankLooks.Loaded(item, data.extraValue0, data.extraValue1);
        WoodPlanks.ApplyLook(item);
        if (data != null) PoleCarry.ReadGroup(item, data);
      } else if (WoodPoles.IsPole(item)) {
        if (data != null) PlankLooks.Loaded(item, data.extraValue0, data.extraValue1);
        WoodPoles.ApplyLength(item);
        if (data != null) PoleCarry.ReadGroup(item, data);
      } else if (WoodPallets.IsHalf(item)) WoodPallets.ApplyHalf(item);
    }
  }
  [HarmonyPatch(typeof(SaveablePrefab), nameof(SaveablePrefab.PrepareSaveData))]
  internal static class PlankSavePatch {
    private static void Postfix(SaveablePrefab __instance, SavePrefabData __result) {
      if (__result == null) return;
      int texture, colour;
      // Only the prefab at index 641 is read for a PlankMark, and only 643 for a PoleHeldLook. Any
      // other prefab, or one lacking the component, leaves the result untouched.
      if (__instance.prefabIndex == WoodPlanks.PlankIndex) {
        var mark = __instance.GetComponent<PlankMark>();
        if (!mark) return;
        texture = mark.texture;
        colour = mark.colour;
      } else if (__instance.prefabIndex == WoodPoles.PoleIndex) {
        var mark = __instance.GetComponent<PoleHeldLook>();
        if (!mark) return;
        texture = mark.texture;
        colour = mark.colour;
      } else return;
      // The group is written even when the look is the default one.
      PoleCarry.WriteGroup(__instance, __result);
      // A texture and colour both at zero leave the extra values as they were.
      if (texture == 0 && colour == 0) return;
      __result.extraValue0 = texture;
      __result.extraValue1 = colour;
    }
  }
  internal static class PlankStepPatch {
    internal static void Postfix(GoPointerButton __instance, GoPointer activatingPointer) {
      if (__instance is ShipItem item && activatingPointer && !activatingPointer.GetHeldItem()) PlankLooks.Step(item);
    }
  }
  [HarmonyPatch(typeof(ShipItem), nameof(ShipItem.UpdateLookText))]
  internal static class PlankLookTextPatch {
    private static void Postfix(ShipItem __instance) {
      if (!WoodPlanks.IsPlank(__instance)) return;
      string hint = WoodPlanks.HullHint(__instance);
      if (hint == null) return;
      __instance.lookText = hint;
      // The description is cleared so that only the hint shows.
      __instance.description = "";
    }
  }
}
