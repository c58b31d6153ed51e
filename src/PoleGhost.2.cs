/*
 * Harmony hooks run the pole preview before each pointer-targeter update and the pole-carry step
 * after each item physics step, and they act only while pole registration or carrying is on.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
	[HarmonyPatch(typeof(GoPointerTargeter), "Update")]
	internal static class PoleGhostPatch
	{
		private static void Prefix(GoPointerTargeter __instance) { if (WoodPoles.Registered) PoleGhost.Draw(__instance); }
	}

	[HarmonyPatch(typeof(ItemRigidbody), "FixedUpdate")]
	internal static class PoleCarryStepPatch
	{
		private static void Postfix(ItemRigidbody __instance) { if (PoleCarry.Active) PoleCarry.AfterStep(__instance); }
	}

	[HarmonyPatch(typeof(ShipItem), "ExtraFixedUpdate")]
	internal static class PoleCarryBoardPatch
	{
		/// <summary>
		/// A false return from this prefix makes Harmony skip the item's own ExtraFixedUpdate,
		/// which happens only while carrying is active and the item is riding.
		/// </summary>
		private static bool Prefix(ShipItem __instance) { return !PoleCarry.Active || !PoleCarry.Riding(__instance); }
	}
}
