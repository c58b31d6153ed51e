using HarmonyLib;
using UnityEngine;

namespace CalneNia;

/// <summary>A pole put down while attached to a wall.</summary>
[HarmonyPatch(typeof(ShipItem), "OnDrop")]
internal static class PoleDropPatch
{
    static void Postfix(ShipItem __instance)
    {
        // Only poles that were attached to a wall are passed on.
        if (WoodPoles.Registered && __instance.wallAttachment)
            WoodPoles.OnPoleDrop(__instance);
    }
}

[HarmonyPatch(typeof(GoPointer), "LateUpdate")]
[HarmonyAfter("com.melterio.defthands")]
internal static class PoleKeysPatch
{
    // Keys, the held look, tilt, highlight and text, after the pointer's own update.
    static void Postfix(GoPointer __instance)
    {
        if (!WoodPoles.Registered) return;
        WoodPoles.Keys(__instance);
        WoodPoles.SeeHeld(__instance);
        // Tilt is clamped before highlight and text read the pole.
        PoleBrace.HoldTilt();
        PoleBrace.Highlight();
        PoleText.Update(__instance);
    }
}

/// <summary>
/// A held pole aims along the pointer and leans on the wall.
/// </summary>
[HarmonyPatch(typeof(ShipItem), "Update")]
[HarmonyAfter("com.melterio.defthands")]
internal static class PoleOnPolePatch
{
    static void Postfix(ShipItem __instance)
    {
        // The ray runs from the pointer along its forward direction.
        if (__instance.held && __instance.wallAttachment && WoodPoles.Registered &&
            __instance.sold)
        { WoodPoles.AimAtPole(__instance, new Ray(__instance.held.transform.position,
                                                  __instance.held.transform.forward)); WoodPoles.LeanOnWall(__instance); }
    }
}

/// <summary>
/// The wheel leans a held pole; the original scroll runs only where the lean passes it on.
/// </summary>
[HarmonyPatch(typeof(PickupableItem), "OnScroll")]
[HarmonyAfter("com.melterio.defthands")]
internal static class PoleLeanScrollPatch
{
    static bool Prefix(PickupableItem __instance, float input, bool __runOriginal)
        => __runOriginal && WoodPoles.Scroll(__instance, input);
}

/// <summary>
/// Reads the lean's scroll before the pointer's update, and gives the wheel back after it.
/// </summary>
[HarmonyPatch(typeof(GoPointer), "LateUpdate")]
internal static class PoleLeanPointerPatch
{
    static void Prefix(GoPointer __instance)
    { if (WoodPoles.Registered) WoodPoles.LeanScroll(__instance); }

    /// <summary>
    /// The wheel is given back every frame; LeanScroll must take it again.
    /// </summary>
    static void Postfix() => WoodPoles.KeepScroll = false;
}

[HarmonyPatch(typeof(GameInput), "GetScrollAxis")]
internal static class PoleLeanWheelPatch
{
    // While the lean keeps the wheel, the game reads no scroll.
    static bool Prefix(ref float __result)
    {
        if (!WoodPoles.KeepScroll) return true;
        // Zero scroll, and the game's own read is skipped.
        __result = 0f;
        return false;
    }
}

/// <summary>
/// The pole's length as its look text.
/// </summary>
[HarmonyPatch(typeof(ShipItem), "UpdateLookText")]
internal static class PoleLookTextPatch
{
    static void Postfix(ShipItem __instance)
    {
        // The description is replaced after the game sets it, with the formatted length.
        if (WoodPoles.IsPole(__instance)) __instance.description = WoodPoles.Format(WoodPoles.Length(__instance));
    }
}
