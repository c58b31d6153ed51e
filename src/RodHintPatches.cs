/*
 * Hooks the look UI for pole and plank hints. Show writes the hint lines after the hold text, and
 * ShowPointed adds size lines for a pointed rod. Hide runs even when poles are not registered,
 * because it only touches boxes that RodHints itself made.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    [HarmonyPatch(typeof(LookUI), nameof(LookUI.ShowHoldText))]
    internal static class RodHintShowPatch
    {
        private static void Postfix(LookUI __instance, PickupableItem item)
        {
            if (WoodPoles.Registered)
                RodHints.Show(__instance, item);
        }
    }

    [HarmonyPatch(typeof(LookUI), nameof(LookUI.HideIcons))]
    internal static class RodHintHidePatch
    {
        private static void Postfix(LookUI __instance)
        {
            RodHints.Hide(__instance);
        }
    }

    internal static class RodPointedHintPatch
    {
        internal static void Postfix(LookUI __instance, GoPointerButton button)
        {
            if (WoodPoles.Registered)
                RodHints.ShowPointed(__instance, button);
        }
    }
}
