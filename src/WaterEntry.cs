/*
 * Gives the hooks one class through which to reach the cargo-condition, cover, tarp and
 * settings-list helpers. Every member forwards straight to the top-level CalneNia type of the
 * same name and adds no logic of its own. Each nested class shares its name with the type it
 * wraps, so inside WaterEntry the short name would resolve to the nested class itself. For that
 * reason the targets are written fully qualified.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CalneNia;

// The cargo-condition, cover, tarp and settings-list entry helpers the Harmony hooks delegate to
// (Hooks.cs).
internal static class WaterEntry
{
    // ===== Cargo condition =====

    internal static class CargoCondition
    {
        /// <summary>
        /// The getter forwards on every access rather than caching, so it always returns what the
        /// target property currently returns.
        /// </summary>
        internal static HashSet<CalneNia.CargoCondition> Active => CalneNia.CargoCondition.Active;

        internal static HashSet<int> LiquidCargo => CalneNia.CargoCondition.LiquidCargo;

        internal static CargoState Track(ShipItem item) => CalneNia.CargoCondition.Track(item);

        internal static bool WaterProof(int good) => CalneNia.CargoCondition.WaterProof(good);

        internal static float Health(ShipItem item) => CalneNia.CargoCondition.Health(item);

        internal static float Factor(ShipItem item) => CalneNia.CargoCondition.Factor(item);

        /// <summary>
        /// Both out values are written by the target call and passed back unchanged.
        /// </summary>
        internal static void Factors(ShipItem item, out float water, out float intact) => CalneNia.CargoCondition.Factors(item, out water, out intact);

        internal static float Impact(ShipItem item) => CalneNia.CargoCondition.Impact(item);
    }

    // ===== Cover events ==========

    internal static class CoverEvents
    {
        internal static void RecheckBeneath(ShipItem top, Bounds topBounds) => CalneNia.CoverEvents.RecheckBeneath(top, topBounds);

        internal static Bounds WorldBounds(ShipItem item) => CalneNia.CoverEvents.WorldBounds(item);
    }

    // ===== Cover drop watcher ==========

    internal static class CoverDropWatcher
    {
        internal static void Attach(ShipItem item) => CalneNia.CoverDropWatcher.Attach(item);
    }

    internal static class Tarps
    {
        internal static GameObject PackTemplate => CalneNia.Tarps.PackTemplate;

        internal static bool Registered => CalneNia.Tarps.Registered;

        internal static void Register(PrefabsDirectory directory) => CalneNia.Tarps.Register(directory);

        /// <summary>
        /// Returns whatever the target returns for the given frame.
        /// </summary>
        internal static BoatEmbarkCollider Link(Transform frame) => CalneNia.Tarps.Link(frame);

        internal static int UntieFrom(ShipItem item) => CalneNia.Tarps.UntieFrom(item);

        internal static void AddStock(ShopArea area) => CalneNia.Tarps.AddStock(area);
    }

    // ===== Tarp cloth ===============

    internal static class TarpCloth
    {
        internal static int PoleMoved(ShipItem pole, bool leaving) => CalneNia.TarpCloth.PoleMoved(pole, leaving);
    }

    internal static class ConfigList
    {
        /// <summary>
        /// open is passed by ref, so any change the target makes reaches the caller.
        /// </summary>
        internal static void Draw(BepInEx.Configuration.ConfigEntry<string> entry, string[] choices, string was, ref bool open, BepInEx.Configuration.ConfigEntry<string> code, string custom) =>
            CalneNia.ConfigList.Draw(entry, choices, was, ref open, code, custom);
    }
}
