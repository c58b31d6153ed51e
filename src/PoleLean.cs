/*
 * Extends held poles and planks: while a sold pole is held it aims, leans, snaps and draws every
 * frame. Scroll input is routed to leaning and muted where needed, drops and looks ignore
 * blocking, look text shows sizes, and pickups reset lean and restore bracing.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
[HarmonyPatch(typeof(ShipItem), "Update")]
[HarmonyAfter("com.melterio.defthands")]
static class PoleOnPolePatch
{
    static void Postfix(ShipItem __instance)
    {
        // Only sold, held, wall-attachable items are aimed, along the holder's forward ray.
        if (__instance.held && __instance.wallAttachment && WoodPoles.Registered && __instance.sold)
        {
            WoodPoles.AimAtPole(__instance, new Ray(__instance.held.transform.position,
                __instance.held.transform.forward));
            WoodPoles.LeanOnWall(__instance);
            WoodPoles.Snap(__instance);
            WoodPoles.DrawNow(__instance);
        }
    }
}

[HarmonyPatch(typeof(PickupableItem), "OnScroll")]
[HarmonyAfter("com.melterio.defthands")]
static class PoleLeanScrollPatch
{
    static bool Prefix(PickupableItem __instance, float input, bool __runOriginal)
    {
        // The item's own scroll runs only if no earlier prefix cancelled it and WoodPoles.Scroll
        // returns true.
        return __runOriginal && WoodPoles.Scroll(__instance, input);
    }
}

static class PoleLeanPointerPatch
{
    internal static void Prefix(GoPointer __instance)
    {
        if (WoodPoles.Registered)
            WoodPoles.LeanScroll(__instance);
    }
    internal static void Postfix()
    {
        // KeepScroll is cleared after every pointer update, so muting the wheel lasts for that
        // update only.
        WoodPoles.KeepScroll = false;
    }
}

[HarmonyPatch(typeof(GameInput), "GetScrollAxis")]
static class PoleLeanWheelPatch
{
    static bool Prefix(ref float __result)
    {
        // While KeepScroll is set, the wheel reads 0 for every caller and the game's own scroll
        // handling is skipped.
        if (!WoodPoles.KeepScroll) return true;
        __result = 0f;
        return false;
    }
}

[HarmonyPatch(typeof(PickupableItemCollisionChecker), "Update")]
static class RodUnblockedLookPatch
{
    static void Postfix(PickupableItemCollisionChecker __instance)
    {
        WoodPoles.UnblockedLook(__instance);
    }
}

static class RodUnblockedDropPatch
{
    internal static void Prefix(GoPointer __instance)
    {
        if (WoodPoles.Registered || WoodPlanks.Registered) WoodPoles.UnblockedDrop(__instance);
    }
}

// ──────── 支柱・棚板に向けて見たときの説明文 ────────
[HarmonyPatch(typeof(ShipItem), "UpdateLookText")]
static class PoleLookTextPatch
{
    static void Postfix(ShipItem __instance)
    {
        if (WoodPoles.IsPole(__instance))
            __instance.description = WoodPoles.SizeText(__instance);
        else if (WoodPlanks.IsPlank(__instance) && __instance.lookText == ""
            && !Rules.PlankPlain(WoodPlanks.Shape(__instance)))
            __instance.description = WoodPlanks.SizeText(__instance);
    }
}

// ──────── 持ち上げたときの状態初期化 ────────
static class PolePickupPatch
{
    internal static void Prefix(ShipItem __instance)
    {
        // Runs before pickup so carried things are handled while the item is still in its old
        // state.
        if (WoodPoles.Registered) PoleCarry.PickedUp(__instance);
    }

    internal static void Postfix(ShipItem __instance)
    {
        // Planks only reset lean in end mode and then skip the pole steps.
        if (WoodPlanks.IsPlank(__instance))
        {
            if (WoodPlanks.EndMode(__instance)) WoodPoles.ResetLean(__instance);
            return;
        }
        if (!WoodPoles.IsPole(__instance)) return;
        WoodPoles.ResetLean(__instance);
        if (__instance.sold) InventoryBrace.TakenOut(__instance);
        // The pickup notice stands in for the controls text when that is turned off.
        if (__instance.sold && !global::Settings.controlsTextEnabled)
            Notice.Show(WoodPoles.PickupNotice(__instance));
    }
}

static class PoleDeftPickupPatch
{
    internal static void Postfix(PickupableItem item)
    {
        // Any sold rod picked up through DeftHands is held by it at once.
        if (item is ShipItem si && WoodPoles.IsRod(si) && si.sold) DeftHands.Hold(si);
    }
}
}
