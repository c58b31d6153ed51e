using HarmonyLib;
using UnityEngine;

namespace CalneNia;

[HarmonyPatch(typeof(ShipItem), "OnPickup")]
internal static class PolePickupPatch
{
	/// <summary>
	/// Runs before the game's own pickup, so the things nailed on the pole are found while the pole
	/// still lies where it was nailed.
	/// </summary>
	private static void Prefix(ShipItem __instance)
	{
		if (WoodPoles.Registered)
		{
			PoleCarry.PickedUp(__instance);
		}
	}

	/// <summary>
	/// Runs after the pickup, when the pole is held, so the lean is reset on the pole as the player
	/// now has it.
	/// </summary>
	private static void Postfix(ShipItem __instance)
	{
		if (!WoodPoles.IsPole(__instance))
		{
			return;
		}
		WoodPoles.ResetLean(__instance);
		if (__instance.sold)
		{
			Notice.Show(WoodPoles.PickupNotice(__instance));
		}
	}
}

// After the deft hands pickup has run, a sold pole picked up by the pointer is
// held by it.
[HarmonyPatch(typeof(GoPointer), "PickUpItem")]
internal static class PoleDeftPickupPatch
{
	/// <summary>
	/// Ordered after the deft hands patch, so this hold is the one left standing.
	/// </summary>
	[HarmonyAfter("com.melterio.defthands")]
	private static void Postfix(PickupableItem item)
	{
		if (item is ShipItem pole && WoodPoles.IsPole(pole) && pole.sold)
		{
			DeftHands.Hold(pole);
		}
	}
}

// A pole coming out of a crate is marked, so a pickup in the same frame
// carries nothing with it.
[HarmonyPatch(typeof(CrateInventory), "WithdrawItem")]
internal static class PoleCrateWithdrawPatch
{
	private static void Prefix(ShipItem item)
	{
		if (WoodPoles.IsPole(item))
		{
			PoleCarry.WithdrawnFromCrate(item);
		}
	}
}

// A pole destroyed lets go of the things it carried.
[HarmonyPatch(typeof(ShipItem), "DestroyItem")]
internal static class PoleRemovePatch
{
	private static void Prefix(ShipItem __instance)
	{
		// Any item can be riding or carrying, not only a pole, so this is checked before the pole
		// test below.
		if (PoleCarry.Active)
		{
			PoleCarry.Removed(__instance);
		}
		// Tarps tied to a nailed pole are untied from it.
		if (WoodPoles.IsPole(__instance) && Tarps.Registered && __instance.nailed)
		{
			Tarps.UntieFrom(__instance);
			Tarps.PoleMoved(__instance, removed: true);
		}
	}
}

// A pole nailed down tells the tarps where it now is.
[HarmonyPatch(typeof(ShipItemHammer), "NailItem")]
internal static class PoleNailPatch
{
	private static void Postfix(ShipItem item)
	{
		if (item && item.nailed && WoodPoles.IsPole(item))
		{
			Tarps.PoleMoved(item, removed: false);
		}
	}
}
