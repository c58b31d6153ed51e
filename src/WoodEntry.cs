/*
 * Forwards plank, mesh, pole, paint and pallet calls to the top-level CalneNia types of the
 * same names. The targets are written fully qualified because these nested classes shadow them.
 * Only WoodPlanks adds anything of its own: two constants declared here rather than forwarded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CalneNia;

// The wood-cargo entry helpers the Harmony hooks delegate to (Hooks.cs).
internal static class WoodEntry
{
    // ===== Wood plank bundle =====

    internal static class WoodPlanks
    {
        /// <summary>
        /// These are compile-time constants, so code that uses them gets the values built in rather
        /// than read at run time.
        /// </summary>
        internal const int LumberGood = 47;

        internal const float BundleLumber = 0.0625f;

        internal static int Index(ShipItem item) => CalneNia.WoodPlanks.Index(item);

        internal static bool IsBundle(ShipItem item) => CalneNia.WoodPlanks.IsBundle(item);

        internal static void Float(ShipItem item) => CalneNia.WoodPlanks.Float(item);

        internal static void ScaleOne(Transform t) => CalneNia.WoodPlanks.ScaleOne(t);
    }

    // ===== Wood art mesh loader =====

    internal static class ObjMesh
    {
        internal static Mesh Load(string resource, string name) => CalneNia.ObjMesh.Load(resource, name);

        internal static List<Mesh> LoadAll(string resource, string name) => CalneNia.ObjMesh.LoadAll(resource, name);
    }

    // ===== Ten-foot poles =====

    internal static class WoodPoles
    {
        /// <summary>
        /// The properties forward on each access, so a template, flag or set that the target
        /// changes later is seen without any refresh here.
        /// </summary>
        internal static GameObject BundleTemplate => CalneNia.WoodPoles.BundleTemplate;

        internal static bool Registered => CalneNia.WoodPoles.Registered;

        internal static HashSet<ShipItem> Live => CalneNia.WoodPoles.Live;

        internal static bool IsPole(ShipItem item) => CalneNia.WoodPoles.IsPole(item);

        internal static float Length(ShipItem pole) => CalneNia.WoodPoles.Length(pole);
    }

    // ===== A pole riding a kit ====================

    internal static class PoleCarry
    {
        internal static bool Riding(ShipItem item) => CalneNia.PoleCarry.Riding(item);
    }

    internal static class CustomShipPaintCompat
    {
        internal static Dictionary<Renderer, Material[]> Before => CalneNia.CustomShipPaintCompat.Before;

        /// <summary>
        /// Two overloads, one for a single material and one for a whole object tree, each passed to
        /// the matching target overload.
        /// </summary>
        internal static void Unswap(Material m) => CalneNia.CustomShipPaintCompat.Unswap(m);

        internal static void Unswap(GameObject root) => CalneNia.CustomShipPaintCompat.Unswap(root);
    }

    // ===== Wood pallet =====

    internal static class WoodPallets
    {
        internal static bool IsPallet(ShipItem item) => CalneNia.WoodPallets.IsPallet(item);
    }
}
