/*
 * Harmony patches that route game events into the mod's plank, pole, pallet, tarp and vendor code.
 * Classes carrying a HarmonyPatch attribute name their own target. The others only expose internal
 * Prefix or Postfix methods and carry no target here. Bool prefixes return the mod's decision on
 * whether the game's own method runs, since returning false skips it. The look-text and look-UI
 * patches act together: when a plank has a hull hint, the text shows only that hint and no button
 * prompts are shown.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    static class PlankRegistrationPatch
    {
        internal static void Prefix(PrefabsDirectory __instance)
        {
            // As a prefix, this registers the mod's prefabs before the directory's own method
            // runs.
            WoodPlanks.Register(__instance);
            WaterEntry.Tarps.Register(__instance);
            WoodPoles.Register(__instance);
            WoodPallets.Register(__instance);
        }
    }

    // stock and vendors, in ShopArea.Awake.
    [HarmonyPatch(typeof(ShopArea), "Awake")]
    static class PlankStockPatch
    {
        static void Postfix(ShopArea __instance)
        {
            // Runs after the shop's Awake, so stock and vendors are added to a shop that is
            // already set up.
            WoodPlanks.AddStock(__instance);
            WaterEntry.Tarps.AddStock(__instance);
            WoodVendors.Build(__instance);
        }
    }

    // Takes the banding off a bundle by hand.
    static class UnbundlePatch
    {
        internal static void Postfix(GoPointerButton __instance, GoPointer activatingPointer)
        {
            // The bundle prompt opens only for a pointer whose hand is empty, on an item the plank
            // code reports as unbundleable.
            if (__instance is ShipItem item && activatingPointer && activatingPointer.GetHeldItem() == null && WoodPlanks.Unbundleable(item))
            {
                WoodPlanks.Ask(item);
            }
        }
    }

    [HarmonyPatch(typeof(CrateSealUI), "Update")]
    static class UnbundlePopupPatch
    {
        static bool Prefix(CrateSealUI __instance)
        {
            // The plank code decides whether the seal popup's own Update still runs. This lets the
            // same popup serve for unbundling.
            return WoodPlanks.PopupUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(CrateSealUI), "Activate")]
    static class UnbundleConfirmPatch
    {
        static bool Prefix(CrateSealUI __instance)
        {
            return WoodPlanks.PopupConfirm(__instance);
        }
    }

    // Closing by any other route must drop a lingering ask.
    [HarmonyPatch(typeof(CrateSealUI), "HideUI")]
    static class UnbundleClosePatch
    {
        static void Postfix()
        {
            // As a postfix, this clears the pending unbundle however the popup was hidden, so a
            // later crate seal can't act on a stale bundle.
            WoodPlanks.PopupClosed();
        }
    }

    static class UnbundleCratePatch
    {
        internal static void Prefix()
        {
            WoodPlanks.PopupClosed();
        }
    }

    static class PlankHammerPatch
    {
        internal static bool Prefix(ShipItemHammer __instance, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix has already skipped the method. The &&
            // then keeps it skipped without calling HammerStart.
            return __runOriginal && WoodPlanks.HammerStart(__instance);
        }
    }

    [HarmonyPatch(typeof(ShipItemHammer), "OnAltHeld", new Type[] { })]
    static class PlankHammerHeldPatch
    {
        static bool Prefix(ShipItemHammer __instance)
        {
            return WoodPlanks.HammerHeld(__instance);
        }
    }

    static class PlankPickupPatch
    {
        internal static void Postfix(ShipItem __instance)
        {
            if (WoodPlanks.IsPlank(__instance))
            {
                // Picking up any plank sets its amount to zero.
                __instance.amount = 0f;
            }
        }
    }

    static class PlankLoadPatch
    {
        internal static void Postfix(SaveablePrefab __instance)
        {
            var item = __instance.GetComponent<ShipItem>();
            // Only the first matching kind is restored on load: plank look, then pole length, then
            // pallet half.
            if (WoodPlanks.IsPlank(item))
            {
                WoodPlanks.ApplyLook(item);
            }
            else if (WoodPoles.IsPole(item))
            {
                WoodPoles.ApplyLength(item);
            }
            else if (WoodPallets.IsHalf(item))
            {
                WoodPallets.ApplyHalf(item);
            }
        }
    }

    // the hull hint replaces the look text
    [HarmonyPatch(typeof(ShipItem), "UpdateLookText")]
    static class PlankLookTextPatch
    {
        static void Postfix(ShipItem __instance)
        {
            if (!WoodPlanks.IsPlank(__instance))
            {
                return;
            }
            var hint = WoodPlanks.HullHint(__instance);
            if (hint != null)
            {
                __instance.lookText = hint;
                // The description is cleared so the hint is the only text shown.
                __instance.description = "";
            }
        }
    }

    // what this side does with the trigger buttons: on a plank with a hull
    // hint neither is offered.
    static class PlankLookUIPatch
    {
        /// <summary>
        /// Delegates to LookUI's own methods and a pointer field, resolved once by name through
        /// AccessTools.
        /// </summary>
        static readonly Action<LookUI> hideIcons = AccessTools.MethodDelegate<Action<LookUI>>(AccessTools.Method(typeof(LookUI), "HideIcons"));
        static readonly Action<LookUI> showL = AccessTools.MethodDelegate<Action<LookUI>>(AccessTools.Method(typeof(LookUI), "ShowLicon"));
        static readonly Action<LookUI> showR = AccessTools.MethodDelegate<Action<LookUI>>(AccessTools.Method(typeof(LookUI), "ShowRicon"));
        static class LookPointer
        {
            internal static readonly AccessTools.FieldRef<LookUI, GoPointer> Of = AccessTools.FieldRefAccess<LookUI, GoPointer>("pointer");
        }

        internal static void Postfix(LookUI __instance, GoPointerButton button, TextMesh ___controlsText, TextMesh ___hintText)
        {
            // Nothing here runs until the plank code is registered, and only for ship items.
            if (!(button is ShipItem item) || !WoodPlanks.Registered)
            {
                return;
            }
            if (WoodPlanks.IsPlank(item) && WoodPlanks.HullHint(item) != null)
            {
                ___controlsText.text = "";
                ___hintText.text = "";
                hideIcons(__instance);
                return;
            }
            // holding a hatchet over a cuttable pallet offers the cut.
            var pointer = LookPointer.Of(__instance);
            // A cut offer needs the controls text setting on, a held hatchet, a cuttable pallet
            // and no reason blocking the cut. It shows only the right icon.
            if (global::Settings.controlsTextEnabled && pointer && PalletCut.Hatchet(pointer.GetHeldItem() as ShipItem) && PalletCut.Cuttable(item) && PalletCut.BlockReason(item) == null)
            {
                hideIcons(__instance);
                showR(__instance);
                ___controlsText.text = "\ncut";
                return;
            }
            if (global::Settings.controlsTextEnabled && WoodPlanks.Unbundleable(item) && pointer && pointer.GetHeldItem() == null && WoodPlanks.BlockReason(item) == null)
            {
                showL(__instance);
                showR(__instance);
                // A nailed bundle shows only "unbundle" on the second line. A loose one also
                // offers pick up on the first.
                ___controlsText.text = item.nailed ? "\nunbundle" : "pick up\nunbundle";
            }
        }
    }
}
