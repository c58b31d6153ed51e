/*
 * Keeps the mod's cargo records in a per-save state: Harmony patches reset it when a new game or a
 * load begins, fill it from the game's mod data after the load, and write it back before the game
 * saves mod data. Records are keyed by saveable instance id, and destroying an item marks its id
 * removed and prunes it from both the dictionary and the serialized list. Other patches scale
 * sold-item prices, warehouse sales and mission gold and reputation by a cargo condition factor,
 * and price lumber bundles from the market's lumber price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
	/// <summary>Save lifecycle of the mod's cargo records.</summary>
	internal static class World
	{
		/// <summary>
		/// Save runs only while this is set; Load sets it after reading records, and NewGamePatch
		/// sets it after a new game starts.
		/// </summary>
		internal static bool Ready;
		internal static bool Loading;
		/// <summary>
		/// Set when stored data cannot be read, so Save never replaces it and destroyed items are
		/// not retired until Reset clears it.
		/// </summary>
		internal static bool SaveBlocked;
		internal static SaveState State = new SaveState();
		/// <summary>
		/// Mirrors State.cargo by id, as Removed mirrors State.removedCargo, so lookups avoid
		/// scanning the lists.
		/// </summary>
		internal static readonly Dictionary<int, CargoState> Cargo = new Dictionary<int, CargoState>();
		internal static readonly HashSet<int> Removed = new HashSet<int>();

		/// <summary>The in-game hour count across all days.</summary>
		internal static double CalendarHour => GameState.day * 24.0 + (Sun.sun ? Sun.sun.globalTime : 0f);

		/// <summary>
		/// Clears every flag and record, tarps included, so nothing from a previous session reaches
		/// a new game or a load.
		/// </summary>
		internal static void Reset()
		{
			Ready = false; Loading = false; SaveBlocked = false;
			State = new SaveState();
			Cargo.Clear(); Removed.Clear(); Tarps.Clear();
		}

		internal static void Save()
		{
			if (!Ready || SaveBlocked) return;
			// Conditions write their pending state and removed records are pruned before
			// serializing, so the stored list holds only live cargo.
			foreach (var condition in CargoCondition.Active) condition.PrepareSave();
			CargoRecords.Prune();
			State.tarps = Tarps.Records();
			// Stored so a later Load can compare it with the game clock through Rules.StaleSave.
			State.savedHour = CalendarHour;
			StateCodec.Validate(State);
			// If Validate or Write throws, this assignment never happens and the earlier value in
			// modData stays in place.
			GameState.modData["BriviLin.CalneNia"] = StateCodec.Write(State);
		}

		internal static void Load()
		{
			// Starting empty means a save without the mod's key loads as a fresh state.
			State = new SaveState();
			if (GameState.modData.TryGetValue("BriviLin.CalneNia", out var text))
			{
				try { State = StateCodec.Read(text); }
				catch (Exception e)
				{
					// never overwrite the only copy of unreadable records
					SaveBlocked = true; Ready = false; Loading = false;
					Plugin.Log.LogError("Tent and Plank data could not be read; it is kept in the save unchanged and the mod's cargo state is off until it is reloaded. " + e);
					Notice.Show("Tent and Plank: save data unreadable; see BepInEx log.");
					return;
				}
				if (Rules.StaleSave(State.savedHour, CalendarHour))
				{
					Plugin.Log.LogWarning("Tent and Plank data older than the save; starting fresh.");
					State = new SaveState();
				}
			}
			Cargo.Clear(); Removed.Clear();
			// Dictionary.Add throws on a duplicate id in the stored list.
			foreach (var c in State.cargo) Cargo.Add(c.id, c);
			foreach (var id in State.removedCargo) Removed.Add(id);
			Ready = true; Loading = false;
			Tarps.Loaded();
			// Iterates a copy so the loop is not broken if a Restore call changes the Active
			// collection.
			foreach (var condition in new List<CargoCondition>(CargoCondition.Active)) condition.Restore();
		}
	}

	[HarmonyPatch(typeof(StartMenu), "StartNewGame")]
	internal static class NewGamePatch
	{
		static void Prefix() => World.Reset();
		/// <summary>
		/// Ready is set here directly, without a Load.
		/// </summary>
		static void Postfix() => World.Ready = true;
	}

	[HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
	internal static class BeginLoadPatch
	{
		/// <summary>
		/// Loading keeps RetireCargoRecordPatch from retiring records while the load is under way.
		/// </summary>
		static void Prefix() { World.Reset(); World.Loading = true; }
		static void Postfix() => World.Loading = false;
	}

	[HarmonyPatch(typeof(SaveLoadManager), "SaveModData")]
	internal static class SavePatch
	{
		static void Prefix()
		{
			// The exception is caught so a failure here does not stop the game's own save.
			try { World.Save(); }
			catch (Exception e) { Plugin.Log.LogError("Tent and Plank data not saved (the save's previous copy is kept). " + e); }
		}
	}

	[HarmonyPatch(typeof(SaveLoadManager), "LoadModData")]
	internal static class LoadPatch
	{
		static void Postfix() => World.Load();
	}

	/// <summary>Lookup and retirement of cargo records by saveable instance id.</summary>
	internal static class CargoRecords
	{
		/// <summary>
		/// Returns null for a missing item, an item without a SaveablePrefab, or an id with no
		/// record.
		/// </summary>
		internal static CargoState Of(ShipItem item)
		{
			var sp = item ? item.GetComponent<SaveablePrefab>() : null;
			return sp && World.Cargo.TryGetValue(sp.instanceId, out var state) ? state : null;
		}

		internal static void Destroyed(int id)
		{
			if (id <= 0 || !World.Cargo.ContainsKey(id)) return;
			// Adding to the set first keeps removedCargo free of duplicate ids.
			if (World.Removed.Add(id)) World.State.removedCargo.Add(id);
			Prune();
		}

		internal static void Prune()
		{
			// ToArray takes a snapshot because the loop removes from the list it filters.
			foreach (var c in World.State.cargo.Where(c => World.Removed.Contains(c.id)).ToArray())
			{
				World.State.cargo.Remove(c);
				World.Cargo.Remove(c.id);
			}
		}
	}

	[HarmonyPatch(typeof(ShipItem), "DestroyItem")]
	internal static class RetireCargoRecordPatch
	{
		static void Prefix(ShipItem __instance, out int __state)
		{
			__state = 0;
			if (!World.Ready || World.Loading || GameState.currentlyLoading || World.SaveBlocked) return;
			var sp = __instance.GetComponent<SaveablePrefab>();
			// Items whose parent object is -2 or -3 leave __state at 0, which Destroyed ignores.
			if (sp && sp.GetParentObject() != -2 && sp.GetParentObject() != -3) __state = sp.instanceId;
		}

		static void Postfix(int __state) => CargoRecords.Destroyed(__state);
	}

	/// <summary>Sold items are priced by their condition; lumber bundles buy at a tenth of the lumber price, rounded up.</summary>
	[HarmonyPatch(typeof(Shopkeeper), "GetPrice")]
	internal static class ShopSaleValuePatch
	{
		static void Postfix(Shopkeeper __instance, ShipItem item, ref int __result)
		{
			if (!item) return;
			// For example, a price of 40 with a factor of 0.75 becomes 30.
			if (item.sold) { __result = Mathf.RoundToInt(__result * CargoCondition.Factor(item)); return; }
			if (!WoodPlanks.IsBundle(item)) return;
			var economy = Fields.Get<IslandEconomy>(__instance, "economy");
			var market = economy ? economy.GetComponent<IslandMarket>() : null;
			int reported = LumberAsk(market);
			// For example, a reported lumber price of 47 gives Ceiling(4.7) = 5.
			if (reported > 0) __result = (int)Math.Ceiling(reported / 10.0);
		}

		internal static int LumberAsk(IslandMarket m)
		{
			if (!m) return 0;
			var report = m.knownPrices != null && m.GetPortIndex() >= 0 && m.GetPortIndex() < m.knownPrices.Length ? m.knownPrices[m.GetPortIndex()] : null;
			// Prefers a positive buy price from the port's known price report and otherwise asks
			// the market directly.
			return report?.buyPrices != null && report.buyPrices.Length > 47 && report.buyPrices[47] > 0 ? report.buyPrices[47] : m.GetGoodPrice(47);
		}
	}

	[HarmonyPatch(typeof(EconomyUI), "SellGood")]
	internal static class BookSaleValuePatch
	{
		internal struct Sale { internal int currency, price, goods; internal float factor; internal IslandMarket market; internal int good; }

		static void Prefix(EconomyUI __instance, out Sale __state)
		{
			__state = default;
			var market = Fields.Get<IslandMarket>(__instance, "currentIsland");
			int good = __instance.currentSelectedGood;
			// Without a matching valid warehouse good the factor is 1, and a default state with no
			// market makes Postfix do nothing.
			if (!market || market.currentPlayerGoods[good] <= 0) return;
			var area = Fields.Get<IslandMarketWarehouseArea>(market, "warehouseArea");
			if (!area) return;
			Fields.Call(area, "ValidateList");
			Good item = null;
			foreach (var g in Fields.Get<List<Good>>(area, "goodsInArea"))
				if ((int)Fields.Call(area, "GetGoodIndex", g) == good && (bool)Fields.Call(area, "IsGoodValid", g)) { item = g; break; }
			float factor = item ? CargoCondition.Factor(item.GetComponent<ShipItem>()) : 1f;
			if (factor >= 1f) return;
			__state = new Sale { currency = (int)Fields.Get<Currency>(__instance, "currentPlayerCurrency"), market = market, good = good, factor = factor, goods = market.currentPlayerGoods[good],
				price = (int)Fields.Call(__instance, "GetSellPrice", market.GetPortIndex(), good) };
		}

		static void Postfix(Sale __state)
		{
			// Only when the goods count dropped is the difference taken back, e.g. price 100 at
			// factor 0.6 removes 100 - 60 = 40.
			if (__state.market && __state.market.currentPlayerGoods[__state.good] < __state.goods)
				PlayerGold.currency[__state.currency] -= __state.price - Mathf.RoundToInt(__state.price * __state.factor);
		}
	}

	/// <summary>Tracks the good being delivered so mission rewards can be scaled by its condition.</summary>
	internal static class Delivery
	{
		/// <summary>
		/// ThreadStatic gives each thread its own slot, so one thread's delivery never scales
		/// another's rewards.
		/// </summary>
		[ThreadStatic] internal static Good Delivering;

		internal static float Factor(Mission m) =>
			Delivering && Delivering.GetAssignedMission() == (object)m ? CargoCondition.Factor(Delivering.GetComponent<ShipItem>()) : 1f;
	}

	[HarmonyPatch(typeof(Good), "Deliver")]
	internal static class DeliveryContextPatch
	{
		static void Prefix(Good __instance, out Good __state) { __state = Delivery.Delivering; Delivery.Delivering = __instance; }
		/// <summary>
		/// Restores the previous value even when Deliver throws, then passes the exception on
		/// unchanged.
		/// </summary>
		static Exception Finalizer(Exception __exception, Good __state) { Delivery.Delivering = __state; return __exception; }
	}

	[HarmonyPatch(typeof(Mission), "GetDeliveryPrice")]
	internal static class MissionGoldPatch
	{
		static void Postfix(Mission __instance, ref int __result)
		{
			// Zero and negative rewards are left as they are.
			if (__result > 0) __result = Mathf.RoundToInt(__result * Delivery.Factor(__instance));
		}
	}

	[HarmonyPatch(typeof(Mission), "GetDeliveryRep")]
	internal static class MissionRepPatch
	{
		/// <summary>
		/// Running last scales the value left by other postfixes, including those of the named
		/// patch.
		/// </summary>
		[HarmonyPriority(Priority.Last)]
		[HarmonyAfter("com.BriviLin.postalexpansion")]
		static void Postfix(Mission __instance, ref int __result)
		{
			if (__result > 0) __result = Mathf.RoundToInt(__result * Delivery.Factor(__instance));
		}
	}

	[Serializable]
	public sealed class CargoState
	{
		public int id;
		public int prefab;
		public int good;
		public int parent;
		public string name;
		[NonSerialized] public int exposure;
		public byte[] stainHistory;
		public bool goldLoan, loan; public int region, principal, interest;
		public double reservation, rate;
		public int fxCurrency; public double fxPressure;
		/// <summary>
		/// OptionalField lets data written without these fields still deserialize.
		/// </summary>
		[OptionalField] public float impact;
		[OptionalField] public bool fragile;
		public float health = 100f;
	}
}
