/*
 * Runs the punt step when this body is the punt body, and skips the original step when
 * PoleBrace.Step handles the braced pole.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
static class PoleBraceStepPatch
{
    internal static bool Prefix(ItemRigidbody __instance)
    {
        if (PoleBrace.PuntBody == __instance) PoleBrace.PuntStep();
        return !PoleBrace.Braced || PoleBrace.Braced.itemRigidbodyC != __instance
            || !PoleBrace.Step(__instance);
    }
}
}
