using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CalneNia;

// The sky cast on a boat's tarps: sample points on each sheet look up for
// the hull or other covers, and the share with open sky above (sky [0, 1])
// decides how much the boat's tarps cut the rain into its hull.
static class TarpRain
{
    // Sky sampling: at most SkyRays grid steps per side, casts reaching
    // SkyReach, and SkyLift raises each sample just above the sheet.
    internal const int SkyRays = 25;
    internal const float SkyReach = 15f;
    internal const float SkyLift = 0.01f;

    // Layer 12 is left out of the walk casts.
    const int PlayerOnlyLayer = 4096;

    internal static Vector2[] TopOutline(Vector3[] corners) =>
        TarpShapes.Ordered(corners).Select(c => new Vector2(c.x, c.z)).ToArray();
    internal static float TopArea(Vector3[] corners) => Mathf.Abs(TarpShapes.Area(TopOutline(corners)));

    // Sample points on a grid over the outline's bounds, kept where they fall
    // inside the outline. The grid is sized so about `rays` points land
    // inside, with between 1 and SkyRays steps per side.
    internal static System.Collections.Generic.List<Vector2> SkyPoints(Vector2[] q, int rays)
    {
        var pts = new System.Collections.Generic.List<Vector2>();
        if (q.Length < 3) return pts;
        float w = q.Min(p => p.x), e = q.Max(p => p.x), s = q.Min(p => p.y), n = q.Max(p => p.y);
        float area = Mathf.Abs(TarpShapes.Area(q)), box = (e - w) * (n - s);
        // Degenerate outlines give no samples, and CastSky then records sky 0.
        if (area < 1e-4f || box < 1e-4f) return pts;
        // About area/box of the g × g cell centres fall inside. A square fills its box: sqrt(25) =
        // 5, and 5 − 0.01 rounds up to 5, giving 25 points.
        int g = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(rays * box / area) - SkyLift), 1, SkyRays);
        for (int i = 0; i < g; i++)
            for (int j = 0; j < g; j++)
            {
                // Cell centres are used, so no sample lies on the outline's edge.
                var p = new Vector2(w + (e - w) * (i + .5f) / g, s + (n - s) * (j + .5f) / g);
                if (TarpShapes.Inside(q, p)) pts.Add(p);
            }
        return pts;
    }

    // topmost height of the mesh over (x, z), null if nothing of it lies there
    internal static float? SheetTop(Vector3[] v, int[] tri, float x, float z)
    {
        float? best = null;
        for (int j = 0; j + 2 < tri.Length; j += 3)
        {
            var a = v[tri[j]];
            var b = v[tri[j + 1]];
            var c = v[tri[j + 2]];
            float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            // Triangles standing vertical have no area seen from above and are skipped.
            if (Mathf.Abs(d) < 1e-9f) continue;
            float w = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d;
            float u = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
            if (w < 0 || u < 0 || w + u > 1) continue;
            float y = w * a.y + u * b.y + (1 - w - u) * c.y;
            // Where sheets overlap, the highest one is kept.
            if (best == null || y > best) best = y;
        }
        return best;
    }

    // Casts the sky over a boat tarp once: the share of sample points on the
    // sheet with neither the hull nor another cover above them.
    internal static void CastSky(Tarp t)
    {
        // Runs once per tarp until skyKnown is cleared.
        if (!t || t.skyKnown || !t.onShip || t.layout == null || !t.isActiveAndEnabled) return;
        var frame = t.transform.parent;
        var walk = frame ? Tarps.Link(frame)?.walkCollider : null;
        // Returns without setting skyKnown, so a later call tries again.
        if (!walk || !walk.gameObject.activeInHierarchy) return;
        // Raycasts must see transforms moved this frame.
        Physics.SyncTransforms();
        var boat = TarpRecords.Up<PurchasableBoat>(frame);
        // The masts' walk colliders are not counted as hull.
        var rigging = boat
            ? boat.GetComponentsInChildren<Mast>(true).Select(m => m.walkColMast).Where(m => m).ToArray()
            : Array.Empty<Transform>();
        var toFrame = frame.worldToLocalMatrix
            * (t.cloth ? t.cloth.transform : t.transform).localToWorldMatrix;
        var v = t.layout.points.Select(toFrame.MultiplyPoint3x4).ToArray();
        int open = 0, total = 0;
        foreach (var p in SkyPoints(TopOutline(t.corners), SkyRays))
        {
            // Samples outside the mesh's footprint count toward neither the open count nor the total.
            if (SheetTop(v, t.layout.triangles, p.x, p.y) is not float y) continue;
            var top = new Vector3(p.x, y + SkyLift, p.y);
            total++;
            if (!WalkAbove(walk.TransformPoint(top), walk.up, walk, rigging)
                && !TarpCover.CoverAbove(frame.TransformPoint(top), frame.up, SkyReach, t))
                open++;
        }
        // With no usable samples, sky is 0. For example, 18 open points out of 24 give 0.75.
        t.sky = total > 0 ? (float)open / total : 0;
        t.skyKnown = true;
    }

    internal static bool WalkAbove(Vector3 p, Vector3 up, Transform walk, Transform[] rigging)
    {
        // Only the hull's own colliders block: the masts, items and the
        // player do not.
        foreach (var hit in Physics.RaycastAll(p + up * SkyReach, -up, SkyReach, ~PlayerOnlyLayer,
                     QueryTriggerInteraction.Ignore))
        {
            var tf = hit.collider.transform;
            if (!tf.IsChildOf(walk)
                || Array.Exists(rigging, m => tf.IsChildOf(m))
                || hit.collider.GetComponentInParent<ItemRigidbody>()
                || (Refs.charController && tf.IsChildOf(Refs.charController.transform)))
                continue;
            return true;
        }
        return false;
    }

    // The rain cut each boat's tarps give its hull, kept per hull so that
    // only the change is applied. PartsRefreshed adds it back after the
    // parts reset the value, ClearRain takes it all back.
    static readonly Dictionary<BoatDamage, float> rainCut = new();

    internal static void ShipRain(Transform frame)
    {
        var damage = frame ? frame.GetComponentInParent<BoatDamage>() : null;
        if (!damage) return;
        float cut = Rules.ShipTarpRain(Tarp.All
            .Where(t => t && t.onShip && t.skyKnown && t.Health > 0
                && t.transform.parent && t.transform.parent.GetComponentInParent<BoatDamage>() == damage)
            .Select(t => Rules.TarpRain(TopArea(t.corners), t.sky)));
        rainCut.TryGetValue(damage, out var old);
        // Exact equality skips both the update and the log line.
        if (cut == old) return;
        // Only the difference is applied, so repeated calls never stack the cut.
        damage.rainIntakeReduction += cut - old;
        rainCut[damage] = cut;
        Plugin.Log?.LogInfo($"Canvas tarps on {damage.name} cut the rain into its hull by "
            + $"{cut * 100:F1}%; {damage.rainIntakeReduction * 100:F1}% with its parts.");
    }

    internal static void PartsRefreshed(BoatDamage damage)
    {
        if (damage && rainCut.TryGetValue(damage, out float cut))
            damage.rainIntakeReduction += cut;
    }

    internal static void ClearRain()
    {
        foreach (var kv in rainCut)
            if (kv.Key) kv.Key.rainIntakeReduction -= kv.Value;
        rainCut.Clear();
    }
}
