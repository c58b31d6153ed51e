using HarmonyLib;
namespace CalneNia;

// Passes the hull damage added by each BoatDamage.Impact call on to cargo condition.
[HarmonyPatch(typeof(BoatDamage), "Impact")]
internal static class FragileImpactPatch {
	/// <summary>
	/// Hull damage before the call is carried to Postfix through __state.
	/// </summary>
	static void Prefix(BoatDamage __instance, out float __state) {
		__state = __instance.hullDamage;
	}

	static void Postfix(BoatDamage __instance, float __state) {
		float delta = __instance.hullDamage - __state;
		// Only increases are passed on; repairs or unchanged damage leave cargo as it is.
		if (delta > 0f)
			CargoCondition.HullHit(__instance, delta);
	}
}
