/*
 * Harmony patches on the game's item scrolling, pointer, look text, pickup, inventory, crate,
 * removal and nailing methods, which hand each event to WoodPoles, WoodPlanks, PoleCarry,
 * PoleBrace, DeftHands and the tarp helpers. Classes without a HarmonyPatch attribute need an
 * explicit target when patched. WoodPoles.KeepScroll is shared state: while it is set,
 * GetScrollAxis reads zero, and the pointer postfix clears it after each pointer update. A braced
 * pole put into an inventory slot keeps that state through its amount field, which is checked
 * again when the pole is picked up.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    [HarmonyPatch(typeof(PickupableItem), "OnScroll")]
    [HarmonyAfter("com.melterio.defthands")]
    internal static class PoleLeanScrollPatch
    {
        /// <summary>
        /// With &amp;&amp;, WoodPoles.Scroll is not called once an earlier prefix has skipped
        /// OnScroll; a false result from Scroll also skips OnScroll.
        /// </summary>
        private static bool Prefix(PickupableItem __instance, float input, bool __runOriginal)
        {
            return __runOriginal && WoodPoles.Scroll(__instance, input);
        }
    }

    internal static class PoleLeanPointerPatch
    {
        internal static void Prefix(GoPointer __instance)
        {
            if (WoodPoles.Registered) WoodPoles.LeanScroll(__instance);
        }

        internal static void Postfix()
        {
            // Clearing here limits any KeepScroll set during the pointer update to that single
            // update.
            WoodPoles.KeepScroll = false;
        }
    }

    [HarmonyPatch(typeof(GameInput), "GetScrollAxis")]
    internal static class PoleLeanWheelPatch
    {
        /// <summary>
        /// While KeepScroll is set, the original is skipped and the axis is forced to 0, so other
        /// scroll readers see no wheel input.
        /// </summary>
        private static bool Prefix(ref float __result)
        {
            if (!WoodPoles.KeepScroll) return true;
            __result = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(PickupableItemCollisionChecker), "Update")]
    internal static class RodUnblockedLookPatch
    {
        private static void Postfix(PickupableItemCollisionChecker __instance)
        {
            WoodPoles.UnblockedLook(__instance);
        }
    }

    internal static class RodUnblockedDropPatch
    {
        internal static void Prefix(GoPointer __instance)
        {
            if (WoodPoles.Registered || WoodPlanks.Registered) WoodPoles.UnblockedDrop(__instance);
        }
    }

    [HarmonyPatch(typeof(ShipItem), "UpdateLookText")]
    internal static class PoleLookTextPatch
    {
        private static void Postfix(ShipItem __instance)
        {
            // Poles always get size text, while planks get it only when no look text is set and
            // their shape is not plain.
            if (WoodPoles.IsPole(__instance))
            {
                __instance.description = WoodPoles.SizeText(__instance);
                return;
            }
            if (WoodPlanks.IsPlank(__instance) && __instance.lookText == "" && !Rules.PlankPlain(WoodPlanks.Shape(__instance)))
                __instance.description = WoodPlanks.SizeText(__instance);
        }
    }

    internal static class PolePickupPatch
    {
        internal static void Prefix(ShipItem __instance)
        {
            // Runs before the pickup itself so PoleCarry sees the item in its earlier state.
            if (WoodPoles.Registered) PoleCarry.PickedUp(__instance);
        }

        internal static void Postfix(ShipItem __instance)
        {
            if (WoodPlanks.IsPlank(__instance))
            {
                if (WoodPlanks.EndMode(__instance)) WoodPoles.ResetLean(__instance);
                return;
            }
            if (!WoodPoles.IsPole(__instance)) return;
            WoodPoles.ResetLean(__instance);
            // The brace and notice steps apply only to sold poles.
            if (__instance.sold) InventoryBrace.TakenOut(__instance);
            if (__instance.sold && !global::Settings.controlsTextEnabled)
                Notice.Show(WoodPoles.PickupNotice(__instance));
        }
    }

    internal static class PoleDeftPickupPatch
    {
        internal static void Postfix(PickupableItem item)
        {
            ShipItem pole = item as ShipItem;
            if (pole is object && WoodPoles.IsRod(pole) && pole.sold) DeftHands.Hold(pole);
        }
    }

    internal static class InventoryBrace
    {
        /// <summary>
        /// The amount field doubles as a flag: a value of at least Mark on a pole means it was
        /// braced when put away.
        /// </summary>
        internal const float Mark = 1f;

        internal static void PutAway(ShipItem item)
        {
            // Only the currently braced item gets the mark; other items keep their amount.
            if (item && PoleBrace.Braced == item) item.amount = InventoryBrace.Mark;
        }

        internal static void TakenOut(ShipItem pole)
        {
            // Poles below Mark were not braced when stored. Setting amount to 0 before bracing
            // clears the mark, so a later pickup does not brace the pole again.
            if (!WoodPoles.IsPole(pole) || pole.amount < InventoryBrace.Mark) return;
            pole.amount = 0f;
            PoleBrace.Brace(pole);
            PoleBrace.Laid();
            if (PoleBrace.Braced == pole) Plugin.Log?.LogInfo("Wood pole taken out of the inventory braced.");
        }
    }

    [HarmonyPatch(typeof(GPButtonInventorySlot), "InsertItem")]
    internal static class PoleInventoryBracePatch
    {
        private static void Prefix(ShipItem item)
        {
            if (WoodPoles.Registered) InventoryBrace.PutAway(item);
        }
    }

    [HarmonyPatch(typeof(CrateInventory), "WithdrawItem")]
    internal static class PoleCrateWithdrawPatch
    {
        private static void Prefix(ShipItem item)
        {
            if (WoodPoles.IsPole(item)) PoleCarry.WithdrawnFromCrate(item);
        }
    }

    internal static class PoleRemovePatch
    {
        internal static void Prefix(ShipItem __instance, bool __runOriginal)
        {
            // Does nothing when an earlier prefix has cancelled the removal.
            if (!__runOriginal) return;
            if (PoleCarry.Active) PoleCarry.Removed(__instance);
            // Nailed items are untied from tarps; a moved pole passes true here, while the nail
            // patch passes false.
            if (WaterEntry.Tarps.Registered && __instance.nailed)
            {
                WaterEntry.Tarps.UntieFrom(__instance);
                if (WoodPoles.IsPole(__instance)) WaterEntry.TarpCloth.PoleMoved(__instance, true);
            }
        }
    }

    [HarmonyPatch(typeof(ShipItemHammer), "NailItem")]
    internal static class PoleNailPatch
    {
        private static void Postfix(ShipItem item)
        {
            if (item && item.nailed && WoodPoles.IsPole(item)) WaterEntry.TarpCloth.PoleMoved(item, false);
        }
    }
}
