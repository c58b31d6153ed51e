/*
 * The pack's and hammer's hooks on canvas tarps, moved here from the older TarpItem.cs, which stays
 * out of the build: the pack ties, repairs and is held at its own point, a freed item unties its
 * tarps, and the pointer watches covers every frame.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace CalneNia
{
    // holding the pack and pressing -- at a corner it repairs, elsewhere it ties a cover
    internal static class TarpTiePatch
    {
        internal static bool Prefix(GoPointerButton __instance, GoPointer activatingPointer)
        {
            ShipItem held = __instance as ShipItem;
            // Returning true lets the original press run for anything but this pointer's own sold
            // pack.
            if (held == null || !activatingPointer || activatingPointer.GetHeldItem() != held || !held.sold || !Tarps.IsPack(held))
            {
                return true;
            }
            TarpKnot knot = Tarps.PointedKnot(activatingPointer);
            if (knot && knot.tarp)
            {
                string said = Tarps.Repair(knot.tarp, held);
                if (said != null)
                {
                    Notice.Show(said);
                }
                // The original is skipped once the pack has handled the press, even when nothing
                // changed and no notice shows.
                return false;
            }
            Transform deck;
            Transform wherever;
            Tarps.Aboard(out deck, out wherever);
            // The ray runs from the pointer's position along its forward direction.
            string tied = Tarps.Tie(held, new Ray(activatingPointer.transform.position, activatingPointer.transform.forward), deck, wherever);
            if (tied != null)
            {
                Notice.Show(tied);
            }
            return false;
        }
    }

    // the hammer pulling out a nailed item -- the tarps tied to it come loose
    internal static class TarpUnnailPatch
    {
        internal static void Prefix(ShipItemHammer __instance, out ShipItem __state)
        {
            // The target is taken before the hammer acts, and only a nailed target is kept.
            ShipItem target = __instance && __instance.sold && __instance.held
                ? __instance.held.GetPointedAtItem() : null;
            __state = target && target.nailed ? target : null;
        }

        internal static void Postfix(ShipItem __state)
        {
            // This acts only when the item is no longer nailed, meaning the hammer freed it.
            if (!__state || __state.nailed || !Tarps.Registered)
            {
                return;
            }
            int untied = Tarps.UntieFrom(__state);
            Plugin.Log?.LogInfo("Hammer un-nailed " + __state.name + ": " + untied + " canvas tarp(s) untied from it.");
            if (WoodEntry.WoodPoles.IsPole(__state))
            {
                // A freed pole is passed on as moved as well.
                TarpCloth.PoleMoved(__state, false);
            }
        }
    }

    // every frame the hand is up, see whether a cover is being looked at
    internal static class TarpAimPatch
    {
        internal static void Postfix(GoPointer __instance)
        {
            // Nothing is watched until the tarps are registered.
            if (Tarps.Registered)
            {
                Tarps.Watch(__instance);
            }
        }
    }

    // the hold point for the pack only
    internal static class PackHoldPatch
    {
        internal static readonly Vector3 Hold = new Vector3(0f, -0.6f, 1f); // the pack alone: below the view, a pace out

        internal static void Postfix(GoPointer __instance, PickupableItem item)
        {
            // Only a big item that is the pack gets this hold point; everything else keeps its
            // own.
            if (!item || !item.big || !(item is ShipItem ship) || !Tarps.IsPack(ship))
            {
                return;
            }
            try
            {
                // Private pointer fields are set by name, and both hold spots get the same point.
                Fields.Set(__instance, "bigItemLocalPos", Hold);
                Fields.Set(__instance, "decolLocalPos", Hold);
                Fields.Set(__instance, "bigItemLocalRot", Quaternion.identity);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Canvas: the pack's hold point not set; it is held where it was picked up. " + ex.Message);
            }
        }
    }
}
