/*
 * After a drop, attaches and joins a wall-attached pole. On removal it takes the item out of
 * carrying and unties cloth from nailed items, and it tells the cloth when a pole is nailed.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
[HarmonyPatch(typeof(ShipItem), "OnDrop")]
static class PoleDropPatch
{
    static void Postfix(ShipItem __instance)
    {
        // Only wall-attached items go through pole attaching and joining; drop-as-held runs for
        // any item once poles or planks are registered.
        if (WoodPoles.Registered && __instance.wallAttachment)
        {
            WoodPoles.OnPoleDrop(__instance);
            WoodPoles.Attached(__instance);
            PoleCarry.Joined(__instance);
        }
        if (WoodPoles.Registered || WoodPlanks.Registered)
            WoodPoles.DropAsHeld(__instance);
    }
}

// ──────── 取り除かれるときは持ち運びと布の結びから外す ────────
static class PoleRemovePatch
{
    internal static void Prefix(ShipItem __instance, bool __runOriginal)
    {
        // When another prefix has cancelled the removal, nothing is untied.
        if (!__runOriginal) return;
        if (PoleCarry.Active) PoleCarry.Removed(__instance);
        if (WaterEntry.Tarps.Registered && __instance.nailed)
        {
            WaterEntry.Tarps.UntieFrom(__instance);
            if (WoodPoles.IsPole(__instance)) WaterEntry.TarpCloth.PoleMoved(__instance, true);
        }
    }
}

// ──────── 釘で留めた梁を布に知らせる ────────
[HarmonyPatch(typeof(ShipItemHammer), "NailItem")]
static class PoleNailPatch
{
    static void Postfix(ShipItem item)
    {
        // false marks a nail, as opposed to the removal above, which passes true.
        if (item && item.nailed && WoodPoles.IsPole(item))
            WaterEntry.TarpCloth.PoleMoved(item, false);
    }
}
}
