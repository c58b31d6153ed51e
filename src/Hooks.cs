/*
 * Declares the Harmony patches on game methods and forwards each one to the mod's patch helpers.
 * Where several helpers share a hook, they are called in the written order. Ordering against other
 * mods' patches is set with HarmonyAfter, HarmonyBefore and HarmonyPriority. Values pass from a
 * prefix to the postfix of the same class through Harmony's __state parameter, and bool prefixes
 * can keep the original method from running.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace CalneNia;

public enum PriceProfile { Staple, ConsumerGoods, Industrial, Precious, Luxury }

// ===== Harmony patches ========================================================

internal static class Hooks
{
    /// <summary>
    /// This prefix returns nothing, so the original ShowUI always runs.
    /// </summary>
    [HarmonyPatch(typeof(CrateSealUI), "ShowUI")]
    internal static class CrateSealUIShowUI
    {
        private static void Prefix() => UnbundleCratePatch.Prefix();
    }

    [HarmonyPatch(typeof(PrefabsDirectory), "Start")]
    internal static class PrefabsDirectoryStart
    {
        /// <summary>
        /// Gives the helper the directory before the directory's own Start runs.
        /// </summary>
        private static void Prefix(PrefabsDirectory __instance) => PlankRegistrationPatch.Prefix(__instance);
    }

    [HarmonyPatch(typeof(SaveablePrefab), "Load")]
    internal static class SaveablePrefabLoad
    {
        /// <summary>
        /// Plank data is restored first, then the cargo handler runs on the same loaded item.
        /// </summary>
        private static void Postfix(SaveablePrefab __instance, SavePrefabData data)
        {
            PlankLoadPatch.Postfix(__instance, data);
            CargoLoadPatch.Postfix(__instance);
        }
    }

    /// <summary>
    /// The type array picks the OnAltActivate overload that takes a GoPointer.
    /// </summary>
    [HarmonyPatch(typeof(GoPointerButton), "OnAltActivate", new[] { typeof(GoPointer) })]
    internal static class GoPointerButtonOnAltActivate
    {
        // Returning false skips the game's handler.
        private static bool Prefix(GoPointerButton __instance, GoPointer activatingPointer) =>
            TarpTiePatch.Prefix(__instance, activatingPointer);

        // Harmony runs postfixes even when a prefix skipped the original, so these three always
        // follow an alt-activate, in this order.
        private static void Postfix(GoPointerButton __instance, GoPointer activatingPointer)
        {
            UnbundlePatch.Postfix(__instance, activatingPointer);
            PalletItemSnapPatch.Postfix(__instance, activatingPointer);
            PlankStepPatch.Postfix(__instance, activatingPointer);
        }
    }

    [HarmonyPatch(typeof(ShipItem), "OnPickup")]
    internal static class ShipItemOnPickup
    {
        private static void Prefix(ShipItem __instance)
        {
            // The pole helper runs before the pallet helper, both before the item's own pickup
            // code.
            PolePickupPatch.Prefix(__instance);
            PalletPickupPatch.Prefix(__instance);
        }

        private static void Postfix(ShipItem __instance)
        {
            PlankPickupPatch.Postfix(__instance);
            PolePickupPatch.Postfix(__instance);
            CargoPickupPatch.Postfix(__instance);
        }
    }

    [HarmonyPatch(typeof(GoPointer), "PickUpItem")]
    internal static class GoPointerPickUpItem
    {
        private static void Prefix(PickupableItem item) => CoverPickupPatch.Prefix(item);

        // Runs after DefthandsKeys' own patch.
        [HarmonyAfter("com.melterio.defthands")]
        private static void Postfix(PickupableItem item) => PoleDeftPickupPatch.Postfix(item);

        /// <summary>
        /// A second postfix in the same class needs the attribute, because its name is not one
        /// Harmony recognises by convention.
        /// </summary>
        [HarmonyPostfix]
        private static void PostfixPack(GoPointer __instance, PickupableItem item) => PackHoldPatch.Postfix(__instance, item);
    }

    [HarmonyPatch(typeof(GoPointer), "LateUpdate")]
    internal static class GoPointerLateUpdate
    {
        // Runs after DefthandsKeys' own patch.
        [HarmonyPostfix, HarmonyAfter("com.melterio.defthands")]
        private static void PostfixKeys(GoPointer __instance) => PoleKeysPatch.Postfix(__instance);

        [HarmonyPostfix]
        private static void PostfixRest(GoPointer __instance)
        {
            PoleLeanPointerPatch.Postfix();
            PalletPointerPatch.Postfix(__instance);
            TarpAimPatch.Postfix(__instance);
        }

        private static void Prefix(GoPointer __instance)
        {
            PoleBracePointerPatch.Prefix(__instance);
            PoleLeanPointerPatch.Prefix(__instance);
            RodUnblockedDropPatch.Prefix(__instance);
        }

        /// <summary>
        /// Convention-named postfix; PoleBracePointerPatch pairs its prefix, postfix and finalizer
        /// around the same LateUpdate call.
        /// </summary>
        private static void Postfix() => PoleBracePointerPatch.Postfix();

        /// <summary>
        /// Harmony rethrows what a finalizer returns and suppresses the exception when it returns
        /// null, so the helper decides whether a LateUpdate exception propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception) => PoleBracePointerPatch.Finalizer(__exception);
    }

    [HarmonyPatch(typeof(GoPointer), "DropItem")]
    internal static class GoPointerDropItem
    {
        // __state carries the brace's flag and the cargo item between prefix and postfix.
        private static bool Prefix(GoPointer __instance, out State __state)
        {
            // The out state must be assigned before its fields can be passed on as out arguments.
            __state = default;
            // Only the brace helper's answer decides whether the original DropItem runs; the cargo
            // helper is called either way.
            bool run = PoleBraceDropPatch.Prefix(__instance, out __state.brace);
            CargoPlacementPatch.Prefix(__instance, out __state.cargo);
            return run;
        }

        private static void Postfix(State __state)
        {
            PoleBraceDropPatch.Postfix(__state.brace);
            CargoPlacementPatch.Postfix(__state.cargo);
        }

        /// <summary>
        /// Harmony hands this value from the prefix to the postfix of the same drop.
        /// </summary>
        internal struct State
        {
            internal bool brace;
            internal ShipItem cargo;
        }
    }

    [HarmonyPatch(typeof(ItemRigidbody), "FixedUpdate")]
    internal static class ItemRigidbodyFixedUpdate
    {
        /// <summary>
        /// A false result skips the item's FixedUpdate for that step, while the postfixes still
        /// run.
        /// </summary>
        private static bool Prefix(ItemRigidbody __instance) => PoleBraceStepPatch.Prefix(__instance);

        private static void Postfix(ItemRigidbody __instance)
        {
            PoleCarryStepPatch.Postfix(__instance);
            PalletCarryStepPatch.Postfix(__instance);
        }
    }

    [HarmonyPatch(typeof(ShipItem), "DestroyItem")]
    internal static class ShipItemDestroyItem
    {
        // Runs last among the prefixes, so it sees whether the original will run.
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void PrefixLast(ShipItem __instance, bool __runOriginal)
        {
            // Because this prefix runs last, __runOriginal already reflects every earlier prefix,
            // including those of other mods.
            PoleRemovePatch.Prefix(__instance, __runOriginal);
            PalletRemovePatch.Prefix(__instance, __runOriginal);
        }

        private static void Prefix(ShipItem __instance, out int __state)
        {
            // Its int state reaches Postfix together with whether the original ran.
            RetireCargoRecordPatch.Prefix(__instance, out __state);
            CoverRemovePatch.Prefix(__instance);
        }

        private static void Postfix(int __state, bool __runOriginal) => RetireCargoRecordPatch.Postfix(__state, __runOriginal);
    }

    // Runs first, before Commodore's patch on the same method.
    [HarmonyPatch(typeof(ShipItemHammer), "OnAltActivate", new Type[] { })]
    internal static class ShipItemHammerOnAltActivate
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyBefore("com.vessly.sailwind.nudge")]
        private static void PrefixFirst(ShipItemHammer __instance, out ShipItem __state) => TarpUnnailPatch.Prefix(__instance, out __state);

        // The && short-circuits: when the plank helper returns false, the knot helper is not
        // called and the original is skipped.
        private static bool Prefix(ShipItemHammer __instance, bool __runOriginal) =>
            PlankHammerPatch.Prefix(__instance, __runOriginal) && KnotNailPatch.Prefix(__instance);

        private static void Postfix(ShipItem __state) => TarpUnnailPatch.Postfix(__state);
    }

    [HarmonyPatch(typeof(ShipItemHammer), "OnAltHeld", new Type[] { })]
    internal static class ShipItemHammerOnAltHeld
    {
        // Same short-circuit as OnAltActivate: the knot helper runs only when the plank helper
        // returns true.
        private static bool Prefix(ShipItemHammer __instance) => PlankHammerHeldPatch.Prefix(__instance) && KnotNailHeldPatch.Prefix(__instance);
    }

    [HarmonyPatch(typeof(Shopkeeper), "GetPrice")]
    internal static class ShopkeeperGetPrice
    {
        private static void Postfix(Shopkeeper __instance, ShipItem item, ref int __result)
        {
            // The opened-cargo helper sees the price after ShopSaleValuePatch has changed it.
            ShopSaleValuePatch.Postfix(__instance, item, ref __result);
            OpenedCargoShopPatch.Postfix(item, ref __result);
        }
    }

    [HarmonyPatch(typeof(IslandMarketWarehouseArea), "IsGoodValid")]
    internal static class IslandMarketWarehouseAreaIsGoodValid
    {
        /// <summary>
        /// The helper can change whether the warehouse area accepts the good.
        /// </summary>
        private static void Postfix(Good good, ref bool __result) => OpenedCargoMarketPatch.Postfix(good, ref __result);
    }

    [HarmonyPatch(typeof(LookUI), "ShowLookText")]
    internal static class LookUIShowLookText
    {
        /// <summary>
        /// The triple-underscore parameters are Harmony's injection of LookUI's private
        /// controlsText and hintText fields. The four helpers run in this order after the game's
        /// own ShowLookText.
        /// </summary>
        private static void Postfix(LookUI __instance, GoPointerButton button, TextMesh ___controlsText, TextMesh ___hintText)
        {
            PlankLookUIPatch.Postfix(__instance, button, ___controlsText, ___hintText);
            RodPointedHintPatch.Postfix(__instance, button);
            NailedCargoControlsPatch.Postfix(__instance, button, ___controlsText);
            TarpKnotHint.Postfix(__instance, button, ___controlsText);
        }
    }
}
