/*
 * Once poles are registered, runs the per-frame pole and plank input, holding, highlight and
 * look-text steps after the pointer, in this order.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
static class PoleKeysPatch
{
    internal static void Postfix(GoPointer __instance)
    {
        if (!WoodPoles.Registered) return;
        WoodPoles.Keys(__instance);
        WoodPlanks.Tables(__instance);
        WoodPoles.SeeHeld(__instance);
        PoleBrace.HoldTilt();
        WoodPoles.HoldLow(__instance);
        PoleBrace.Highlight();
        PoleText.Update(__instance);
    }
}
}
