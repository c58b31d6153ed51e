/*
 * Hooks the pointer and the push colliders around a braced pole. A pointer flag is set before the
 * update and always cleared afterwards, drops are refused while bracing, and boat or dock pushing
 * is held off when a braced pole clicks them.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
static class PoleBracePointerPatch
{
    internal static void Prefix(GoPointer __instance)
    {
        PoleBrace.BeforePointer(__instance);
    }
    internal static void Postfix()
    {
        PoleBrace.InPointer = false;
    }
    // 元の処理が例外で抜けたときも状態を戻す。
    internal static System.Exception Finalizer(System.Exception __exception)
    {
        PoleBrace.InPointer = false;
        return __exception;
    }
}

static class PoleBraceDropPatch
{
    internal static bool Prefix(GoPointer __instance, out bool __state)
    {
        // __state is true when the drop is refused: the original is skipped, and the postfix hands
        // the braced pole back through DeftHands.
        __state = !PoleBrace.AllowsDrop(__instance);
        return !__state;
    }
    internal static void Postfix(bool __state)
    {
        if (__state && PoleBrace.Braced)
        {
            DeftHands.Hold(PoleBrace.Braced);
            PoleBrace.HandedBack = true;
        }
    }
}

[HarmonyPatch(typeof(GPButtonBoatPushCol), "ExtraFixedUpdate")]
static class PoleBraceBoatPushPatch
{
    static bool Prefix(GPButtonBoatPushCol __instance)
    {
        // The push update is skipped only while a pole is braced and clicks this collider.
        return !PoleBrace.Braced || !PoleBrace.isClicked(__instance);
    }
}

[HarmonyPatch(typeof(DockPushCol), "ExtraFixedUpdate")]
static class PoleBraceDockPushPatch
{
    static bool Prefix(DockPushCol __instance)
    {
        return !PoleBrace.Braced || !PoleBrace.isClicked(__instance);
    }
    static void Postfix(DockPushCol __instance)
    {
        // Runs even when the prefix skipped the original, so the dock is seen every fixed update.
        PoleBrace.DockSeen(__instance);
    }
}
}
