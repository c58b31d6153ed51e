/*
 * Keeps the mod's cargo-condition and tarp records in the game's mod data and uses each cargo's
 * condition factor to scale shop, market and mission payouts. Harmony patches on new game, load
 * and save reset the static World state, fill it from the JSON stored under one mod-data key, and
 * write it back. StateCodec turns a SaveState to and from JSON and rejects records that break its
 * integrity rules. CargoRecords drops the records of items that leave play for good, and WaterHold
 * runs a short timer after loading or waking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalneNia {
/// <summary>
/// Yields the PurchasableBoat of each current saveable object whose sceneIndex is above zero, or
/// nothing when no SaveLoadManager instance exists.
/// </summary>
internal static class Ships {
    internal static IEnumerable<PurchasableBoat> All() =>
        (SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null)?
            .Where(o => o && o.sceneIndex > 0).Select(o => o.GetComponent<PurchasableBoat>()).Where(b => b)
        ?? Enumerable.Empty<PurchasableBoat>();
    /// <summary>
    /// Returns null when no boat has that sceneIndex.
    /// </summary>
    internal static PurchasableBoat Find(int index) => All().FirstOrDefault(b => Index(b) == index);
    internal static int Index(PurchasableBoat b) => b.GetComponent<SaveableObject>().sceneIndex;
}

internal static class ShipDeck {
    /// <summary>
    /// Falls back to 10 units above the boat's origin when no flat deck spot is found.
    /// </summary>
    internal static Vector3 DropPoint(PurchasableBoat ship) =>
        DeckDrop(ship) ?? ship.transform.position + Vector3.up * 10f;

    /// <summary>
    /// Probes a cross of points around the walk collider's origin, at reach 0 and then ±1.5, ±3,
    /// ±4.5 and ±6 along its local x and z axes. It returns the first hit whose four neighbours 0.4
    /// units away hit the same collider within 0.5 local height. Reach 1.5, for example, tries
    /// (1.5,0), (-1.5,0), (0,1.5) and (0,-1.5) in that order.
    /// </summary>
    private static Vector3? DeckDrop(PurchasableBoat ship) {
        BoatEmbarkCollider link = Link(ship);
        Transform walk = link ? link.walkCollider : null;
        Transform host = link ? link.transform.parent : null;
        if (!walk || !host) return null;
        foreach (float reach in new[] { 0f, 1.5f, 3f, 4.5f, 6f }) {
            Vector2[] posts = reach == 0f ? new[] { Vector2.zero }
                : new[] { new Vector2(reach, 0f), new Vector2(-reach, 0f), new Vector2(0f, reach), new Vector2(0f, -reach) };
            for (int i = 0; i < posts.Length; i++) {
                Vector2 at = posts[i];
                RaycastHit? top = Surface(walk, at.x, at.y);
                if (top == null) continue;
                RaycastHit found = top.Value;
                // Height is measured in the walk collider's local frame, so a tilted boat still
                // gives comparable floor heights.
                float floor = walk.InverseTransformPoint(found.point).y;
                bool deck = new Vector2[] { new Vector2(.4f, 0f), new Vector2(-.4f, 0f), new Vector2(0f, .4f), new Vector2(0f, -.4f) }.All(o => {
                    RaycastHit? h = Surface(walk, at.x + o.x, at.y + o.y);
                    return h != null && h.Value.collider == found.collider && Mathf.Abs(walk.InverseTransformPoint(h.Value.point).y - floor) <= .5f;
                });
                // The hit's local coordinates under walk are placed at the same local coordinates
                // under host, then lifted 1.5 units.
                if (deck) return host.TransformPoint(walk.InverseTransformPoint(found.point)) + Vector3.up * 1.5f;
            }
        }
        return null;
    }

    /// <summary>
    /// Searches inactive children too, keeps only colliders that have a walkCollider, and prefers
    /// one tagged EmbarkColPlayer.
    /// </summary>
    private static BoatEmbarkCollider Link(PurchasableBoat ship) =>
        ship.GetComponentsInChildren<BoatEmbarkCollider>(true)
            .Where(c => c.walkCollider).OrderBy(c => c.CompareTag("EmbarkColPlayer") ? 0 : 1).FirstOrDefault();
    private static RaycastHit? Surface(Transform walk, float x, float z) {
        // Casts from 15 units above the point along the collider's local down axis for 40 units,
        // skips triggers, and keeps only colliders under walk, nearest first.
        RaycastHit[] hits = Physics.RaycastAll(walk.TransformPoint(new Vector3(x, 15f, z)), -walk.up, 40f, -1, QueryTriggerInteraction.Ignore)
            .Where(h => h.collider.transform.IsChildOf(walk)).OrderBy(h => h.distance).ToArray();
        return hits.Length > 0 ? hits[0] : null;
    }
}

/// <summary>
/// Fields marked OptionalField may be absent in stored JSON; Read replaces a missing tarp list with
/// an empty one.
/// </summary>
[Serializable]
public sealed class SaveState {
    public double savedHour;
    public int version = 1;
    public List<CargoState> cargo = new List<CargoState>();
    public List<int> removedCargo = new List<int>();
    [OptionalField] public List<TarpState> tarps = new List<TarpState>();
    [OptionalField] public List<TarpState> otherTarps = new List<TarpState>();
}

internal static class StateCodec {
    /// <summary>
    /// The item limit is raised to int.MaxValue so large saves do not hit the serializer's
    /// object-graph cap.
    /// </summary>
    private static DataContractJsonSerializer Serializer() => new DataContractJsonSerializer(typeof(SaveState),
        new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = int.MaxValue });
    internal static string Write(SaveState state) {
        using (MemoryStream stream = new MemoryStream()) {
            Serializer().WriteObject(stream, state);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
    internal static SaveState Read(string json) {
        using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
            SaveState state = (SaveState)Serializer().ReadObject(stream);
            // Deserialization does not run field initializers, so absent optional lists arrive as
            // null. cargo and removedCargo are not refilled here, so a missing one fails Validate.
            if (state != null && state.tarps == null) state.tarps = new List<TarpState>();
            if (state != null && state.otherTarps == null) state.otherTarps = new List<TarpState>();
            Validate(state);
            return state;
        }
    }
    /// <summary>
    /// Moves an earlier slot's savedHour to the current hour so the next load does not judge it
    /// stale; an hour of zero or less returns the slot unchanged. Read throws on invalid data,
    /// which leaves the caller to catch it.
    /// </summary>
    internal static string Restamp(string slot, double hour) {
        SaveState state = Read(slot);
        if (state.savedHour <= 0) return slot;
        state.savedHour = hour;
        return Write(state);
    }
    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
    /// <summary>
    /// Requires version 1 and a finite, non-negative savedHour. Cargo entries need unique positive
    /// ids, a good of 1 to 64 other than 45, health and impact between 0 and 100, and a
    /// stainHistory that is null or exactly 4000 bytes. tarps must also pass FourSpots, while
    /// otherTarps only needs ValidRecord.
    /// </summary>
    internal static void Validate(SaveState s) {
        if (s != null && s.version == 1 && s.cargo != null && s.removedCargo != null && s.tarps != null && Finite(s.savedHour) && s.savedHour >= 0
            && s.cargo.All(c => c != null && c.id > 0 && c.good >= 1 && c.good <= 64 && c.good != 45 && Finite(c.health) && c.health >= 0 && c.health <= 100
                && Finite(c.impact) && c.impact >= 0 && c.impact <= 100 && (c.stainHistory == null || c.stainHistory.Length == 4000))
            && s.cargo.Select(c => c.id).Distinct().Count() == s.cargo.Count
            && s.tarps.All(t => TarpRecords.ValidRecord(t) && TarpRecords.FourSpots(t))
            && (s.otherTarps == null || s.otherTarps.All(TarpRecords.ValidRecord)))
            return;
        // Throwing, rather than returning a flag, sends both Read and Save callers into their
        // catch paths.
        throw new InvalidDataException("Tent and Plank save records failed integrity checks");
    }
}

/// <summary>
/// Cargo and Removed are lookup copies of State.cargo and State.removedCargo; Load rebuilds them
/// and CargoRecords edits both sides together.
/// </summary>
internal static class World {
    internal static SaveState State = new SaveState();
    internal static readonly Dictionary<int, CargoState> Cargo = new Dictionary<int, CargoState>();
    internal static readonly HashSet<int> Removed = new HashSet<int>();
    /// <summary>
    /// Ready gates saving and record changes, Loading marks a load in progress, and SaveBlocked
    /// keeps Save from overwriting data that could not be read.
    /// </summary>
    internal static bool Ready, Loading, SaveBlocked;
    /// <summary>
    /// Day 3 with a sun globalTime of 6.5 gives 3 × 24 + 6.5 = 78.5.
    /// </summary>
    internal static double CalendarHour => GameState.day * 24.0 + (Sun.sun ? Sun.sun.globalTime : 0f);

    internal static void Reset() {
        Ready = false; Loading = false; SaveBlocked = false;
        State = new SaveState();
        Cargo.Clear(); Removed.Clear(); TarpRecords.Clear();
    }
    /// <summary>
    /// Live conditions write into their records first, then removed cargo is pruned and tarps are
    /// split by FourSpots. If Validate throws, mod data is left untouched and SavePatch falls back
    /// to KeepLastGood.
    /// </summary>
    internal static void Save() {
        if (!Ready || SaveBlocked) return;
        foreach (CargoCondition live in CargoCondition.Active) live.PrepareSave();
        CargoRecords.Prune();
        List<TarpState> tarps = TarpRecords.Records();
        State.tarps = tarps.Where(TarpRecords.FourSpots).ToList();
        State.otherTarps = tarps.Where(t => !TarpRecords.FourSpots(t)).ToList();
        State.savedHour = CalendarHour;
        StateCodec.Validate(State);
        GameState.modData["BriviLin.CalneNia"] = StateCodec.Write(State);
    }
    /// <summary>
    /// Restamps the previous stored data to the current hour so the stale check at next load does
    /// not discard it; failure is only logged.
    /// </summary>
    internal static void KeepLastGood() {
        try {
            string slot; if (GameState.modData != null && GameState.modData.TryGetValue("BriviLin.CalneNia", out slot))
                GameState.modData["BriviLin.CalneNia"] = StateCodec.Restamp(slot, CalendarHour);
        } catch (Exception e) { Plugin.Log?.LogError("Tent and Plank: the last save's data could not be dated to this save; its next load may start fresh. " + e); }
    }
    internal static void Load() {
        State = new SaveState();
        if (GameState.modData.TryGetValue("BriviLin.CalneNia", out string slot)) {
            try { State = StateCodec.Read(slot); }
            catch (Exception e) {
                // With SaveBlocked set, later saves return early and the unreadable text stays in
                // mod data.
                SaveBlocked = true; Ready = false; Loading = false;
                Plugin.Log.LogError("Tent and Plank data could not be read; it is kept in the save unchanged and the mod's cargo state is off until it is reloaded. " + e);
                Notice.Show("Tent and Plank: save data unreadable; see BepInEx log."); return;
            }
            // Data that Rules.StaleSave judges older than the current calendar hour is replaced
            // with an empty state.
            if (Rules.StaleSave(State.savedHour, CalendarHour)) {
                Plugin.Log.LogWarning("Tent and Plank data older than the save; starting fresh.");
                State = new SaveState();
            }
        }
        // Without a stored key, State is still the fresh SaveState from above, so both tables end
        // up empty.
        Cargo.Clear(); Removed.Clear();
        foreach (CargoState c in State.cargo) Cargo.Add(c.id, c);
        foreach (int id in State.removedCargo) Removed.Add(id);
        Ready = true; Loading = false;
        TarpRecords.Loaded();
        // Runs after Ready is set, over a copy, so changes to Active during Restore cannot break
        // the loop.
        foreach (CargoCondition live in new List<CargoCondition>(CargoCondition.Active)) live.Restore();
    }
}

[HarmonyPatch(typeof(StartMenu), "StartNewGame")]
internal static class NewGamePatch {
    /// <summary>
    /// Clears the previous session's records before the new game starts, then enables saving once
    /// it has started.
    /// </summary>
    private static void Prefix() { World.Reset(); }
    private static void Postfix() { World.Ready = true; }
}
[HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
internal static class BeginLoadPatch {
    /// <summary>
    /// Loading stays true for the whole LoadGame call, so RetireCargoRecordPatch ignores items
    /// destroyed while the scene is rebuilt.
    /// </summary>
    private static void Prefix() { World.Reset(); World.Loading = true; }
    private static void Postfix() { World.Loading = false; }
}
[HarmonyPatch(typeof(SaveLoadManager), "SaveModData")]
internal static class SavePatch {
    private static void Prefix() {
        // A failed save is logged and the previously stored copy is restamped rather than lost.
        try { World.Save(); }
        catch (Exception e) { Plugin.Log.LogError("Tent and Plank data not saved (the save's previous copy is kept). " + e); World.KeepLastGood(); }
    }
}
[HarmonyPatch(typeof(SaveLoadManager), "LoadModData")]
internal static class LoadPatch {
    private static void Postfix() { World.Load(); }
}

internal static class CargoRecords {
    internal static CargoState Of(ShipItem item) {
        SaveablePrefab p = item ? item.GetComponent<SaveablePrefab>() : null;
        // Returns null for a missing item, a missing SaveablePrefab, or an untracked instanceId.
        return p && World.Cargo.TryGetValue(p.instanceId, out CargoState c) ? c : null;
    }
    internal static void Destroyed(int id) {
        if (id <= 0 || !World.Cargo.ContainsKey(id)) return;
        // HashSet.Add is false for an id already removed, so each id enters removedCargo once.
        if (World.Removed.Add(id)) World.State.removedCargo.Add(id);
        Prune();
    }
    internal static void Prune() {
        foreach (CargoState c in World.State.cargo.Where(c => World.Removed.Contains(c.id)).ToArray()) {
            World.State.cargo.Remove(c);
            World.Cargo.Remove(c.id);
        }
    }

    /// <summary>
    /// Parent -2 never retires; -3 retires only when the item does not come back; any other parent
    /// retires. For example, parent 5 gives true, and -3 with comesBack true gives false.
    /// </summary>
    internal static bool Retires(int parent, bool comesBack) => parent != -2 && (parent != -3 || !comesBack);
    /// <summary>
    /// True when another object's cached local items or another live prefab carries the same
    /// instanceId. It is also true when no manager exists, so nothing is retired then.
    /// </summary>
    internal static bool ComesBack(SaveablePrefab save) {
        SaveLoadManager slm = SaveLoadManager.instance;
        if (!slm) return true;
        int target = save.instanceId;
        foreach (SaveableObject owner in slm.GetCurrentObjects()) {
            List<SavePrefabData> local = owner && owner.localItems ? owner.localItems.GetCachedItems() : null;
            if (local != null && local.Any(d => d != null && d.instanceId == target)) return true;
        }
        foreach (SaveablePrefab other in slm.GetCurrentPrefabs())
            if (other && other != save && other.instanceId == target) return true;
        return false;
    }
}
internal static class RetireCargoRecordPatch {
    internal static void Prefix(ShipItem __instance, out int __state) {
        __state = 0;
        // Records are left alone while loading, before the mod is ready, or while saving is
        // blocked; __state 0 means nothing to retire.
        if (!World.Ready || World.Loading || GameState.currentlyLoading || World.SaveBlocked) return;
        SaveablePrefab save = __instance.GetComponent<SaveablePrefab>();
        if (!save) return;
        int parent = save.GetParentObject();
        // The full scan in ComesBack runs only for parent -3 and tracked ids.
        bool comesBack = parent == -3 && World.Cargo.ContainsKey(save.instanceId) && CargoRecords.ComesBack(save);
        if (CargoRecords.Retires(parent, comesBack)) __state = save.instanceId;
    }
    /// <summary>
    /// Retires only when the original method actually ran, since another prefix may have skipped
    /// it.
    /// </summary>
    internal static void Postfix(int __state, bool __runOriginal) { if (__runOriginal) CargoRecords.Destroyed(__state); }
}
internal static class ShopSaleValuePatch {
    internal static void Postfix(Shopkeeper __instance, ShipItem item, ref int __result) {
        if (!item) return;
        // Items with sold set are scaled by condition; 200 at factor 0.75 becomes 150.
        if (item.sold) { __result = Mathf.RoundToInt(__result * CargoCondition.Factor(item)); return; }
        bool pallet = WoodPallets.IsPallet(item);
        if (!WoodPlanks.IsBundle(item) && !pallet) return;
        IslandEconomy economy = Fields.Get<IslandEconomy>(__instance, "economy");
        int ask = BundlePrice(economy ? economy.GetComponent<IslandMarket>() : null, pallet);
        // Plank bundles and pallets take the computed bundle price in place of the game's value
        // when it is positive.
        if (ask > 0) __result = ask;
    }
    internal static int BundlePrice(IslandMarket m, bool pallet = false) {
        if (!m) return 0;
        // Reads lumber prices from the Rules.KiciaPort market when that port exists, otherwise
        // from the given market; the share still uses the given market's port index.
        IslandMarket board = Port.ports != null && Rules.KiciaPort < Port.ports.Length && Port.ports[Rules.KiciaPort] ? Port.ports[Rules.KiciaPort].GetComponent<IslandMarket>() : null;
        int ask = LumberAsk(board ? board : m);
        return ask <= 0 ? 0 : Rules.WoodShare(ask, Rules.WoodHundredths(pallet, m.GetPortIndex()));
    }
    internal static int LumberAsk(IslandMarket m) {
        if (!m) return 0;
        // Prefers the market's own known buy price for its port when positive, else the market's
        // current lumber price.
        PriceReport report = m.knownPrices != null && m.GetPortIndex() >= 0 && m.GetPortIndex() < m.knownPrices.Length ? m.knownPrices[m.GetPortIndex()] : null;
        return report?.buyPrices != null && WoodEntry.WoodPlanks.LumberGood < report.buyPrices.Length && report.buyPrices[WoodEntry.WoodPlanks.LumberGood] > 0
            ? report.buyPrices[WoodEntry.WoodPlanks.LumberGood] : m.GetGoodPrice(WoodEntry.WoodPlanks.LumberGood);
    }
}
[HarmonyPatch(typeof(Shopkeeper), nameof(Shopkeeper.SellItem))]
internal static class OwnStockSalePatch {
    private static void Prefix(ShipItem item) {
        ShopArea area = item ? Fields.Get<ShopArea>(item, "shopArea") : null;
        // Drops the item from its shop area's sale list before the sale proceeds.
        if (area) area.itemsForSale.Remove(item);
    }
}
[HarmonyPatch(typeof(EconomyUI), nameof(EconomyUI.SellGood))]
internal static class BookSaleValuePatch {
    internal struct Sale { internal int currency, price, goods; internal float factor; internal IslandMarket market; internal int good; }
    /// <summary>
    /// Takes the first valid warehouse good matching the selected index. Only a factor below 1
    /// fills the snapshot; the default Sale has no market, so Postfix then does nothing.
    /// </summary>
    private static void Prefix(EconomyUI __instance, out Sale __state) {
        __state = new Sale();
        IslandMarket m = Fields.Get<IslandMarket>(__instance, "currentIsland");
        int good = __instance.currentSelectedGood;
        if (!m || m.currentPlayerGoods[good] <= 0) return;
        IslandMarketWarehouseArea warehouse = Fields.Get<IslandMarketWarehouseArea>(m, "warehouseArea");
        if (!warehouse) return;
        Fields.Call(warehouse, "ValidateList");
        Good match = null;
        foreach (Good candidate in Fields.Get<List<Good>>(warehouse, "goodsInArea"))
            if ((int)Fields.Call(warehouse, "GetGoodIndex", candidate) == good && (bool)Fields.Call(warehouse, "IsGoodValid", candidate)) { match = candidate; break; }
        float factor = match ? CargoCondition.Factor(match.GetComponent<ShipItem>()) : 1f;
        if (factor >= 1f) return;
        __state = new Sale { currency = (int)Fields.Get<Currency>(__instance, "currentPlayerCurrency"), market = m,
            good = good, factor = factor, goods = m.currentPlayerGoods[good],
            price = (int)Fields.Call(__instance, "GetSellPrice", m.GetPortIndex(), good) };
    }
    private static void Postfix(Sale __state) {
        // Acts only if the player's stock of that good dropped, meaning the sale went through.
        // Price 100 at factor 0.6 takes back 100 − 60 = 40.
        if (__state.market && __state.market.currentPlayerGoods[__state.good] < __state.goods)
            PlayerGold.currency[__state.currency] -= __state.price - Mathf.RoundToInt(__state.price * __state.factor);
    }
}

internal static class Delivery {
    /// <summary>
    /// Set around each Deliver call; the prefix saves the previous value and the finalizer restores
    /// it even when Deliver throws, so nested deliveries unwind correctly.
    /// </summary>
    [ThreadStatic] internal static Good Delivering;
    /// <summary>
    /// Scales only the mission assigned to the good being delivered; every other mission gets 1.
    /// </summary>
    internal static float Factor(Mission m) => Delivering && Delivering.GetAssignedMission() == m ? CargoCondition.Factor(Delivering.GetComponent<ShipItem>()) : 1f;
}
[HarmonyPatch(typeof(Good), nameof(Good.Deliver))]
internal static class DeliveryContextPatch {
    private static void Prefix(Good __instance, out Good __state) { __state = Delivery.Delivering; Delivery.Delivering = __instance; }
    private static Exception Finalizer(Exception __exception, Good __state) { Delivery.Delivering = __state; return __exception; }
}
[HarmonyPatch(typeof(Mission), nameof(Mission.GetDeliveryPrice))]
internal static class MissionGoldPatch {
    private static void Postfix(Mission __instance, ref int __result) { if (__result > 0) __result = Mathf.RoundToInt(__result * Delivery.Factor(__instance)); }
}
[HarmonyPatch(typeof(Mission), nameof(Mission.GetDeliveryRep))]
internal static class MissionRepPatch {
    /// <summary>
    /// Runs last, after the listed patch owner, so the scaling applies to the reputation value
    /// other postfixes have already set.
    /// </summary>
    [HarmonyPriority(Priority.Last), HarmonyAfter("com.BriviLin.postalexpansion")]
    private static void Postfix(Mission __instance, ref int __result) { if (__result > 0) __result = Mathf.RoundToInt(__result * Delivery.Factor(__instance)); }
}
/// <summary>
/// Restarts at Rules.WaterHoldSeconds when starting, or when justWoke turns true after being false,
/// and otherwise counts down. Negative seconds are clamped to zero. With 2 seconds left, a
/// 0.5-second step leaves 1.5.
/// </summary>
public sealed class WaterHoldClock {
    private float left; private bool wasWoken;
    public bool Holding => left > 0f;
    public void Step(float seconds, bool starting, bool justWoke) {
        if (starting || (justWoke && !wasWoken)) left = Rules.WaterHoldSeconds;
        else if (left > 0f) left = Math.Max(0f, left - Math.Max(0f, seconds));
        wasWoken = justWoke;
    }
}
internal static class WaterHold {
    private static readonly WaterHoldClock clock = new WaterHoldClock();
    private static int frame = -1;
    private static float last;
    internal static bool Active => clock.Holding;
    internal static void Step() {
        // Advances at most once per frame however often it is called; the first step measures from
        // a last time of 0.
        if (frame == Time.frameCount) return;
        frame = Time.frameCount;
        clock.Step(Time.time - last, GameState.currentlyLoading || GameState.justStarted, GameState.justWokeUp);
        last = Time.time;
    }
}
[Serializable]
public sealed class CargoState {
    public int id;
    public int prefab;
    public int good;
    public int parent;
    public string name;
    /// <summary>
    /// Not serialized, so after a load it is always 0.
    /// </summary>
    [NonSerialized] public int exposure;
    public float health = 100f;
    public byte[] stainHistory;
    public bool goldLoan, loan;
    public int region, principal, interest;
    public double reservation, rate;
    public int fxCurrency;
    public double fxPressure;
    [OptionalField] public float impact;
    [OptionalField] public bool fragile;
    [OptionalField] public bool opened;
}
}
