using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneNia;

// Sky check: is there a canvas cover above a spot. Covers are the placed
// tarps and the roof cloths that boats carry; a ray from the spot is tested
// against each cover's mesh triangles.
static class TarpCover
{
    // Cloth names of the roofs boats carry; only cloths under a PurchasableBoat count.
    internal static readonly string[] RoofNames = { "roof_cloth", "canopy", "canopy_001",
        "cabin_cloth_only", "canvas_roof_001" };

    static readonly List<Cloth> roofs = new();
    static int roofsAt = -1;

    // The roofs are cached for the frame (FindObjectsOfType scans the whole
    // scene) and their shared meshes' triangles are read once, keyed by the
    // mesh asset.
    static readonly Dictionary<Mesh, int[]> roofTriangles = new();
    internal static List<Cloth> CountedRoofs()
    {
        // Within one frame the same list instance comes back without a scene scan, so callers must
        // not keep it past the frame or change it.
        if (roofsAt == Time.frameCount) return roofs;
        roofsAt = Time.frameCount;
        roofs.Clear();
        foreach (var cloth in UnityEngine.Object.FindObjectsOfType<Cloth>())
            if (Array.IndexOf(RoofNames, cloth.name) >= 0
                && cloth.GetComponentInParent<PurchasableBoat>() != null)
                roofs.Add(cloth);
        return roofs;
    }

    // Between BeginScan and EndScan each roof's triangles, vertices and
    // bounds are cached, so a run of queries reads them once. The outermost
    // EndScan drops the cache.
    static readonly Dictionary<Cloth, (int[] tri, Vector3[] v, Bounds aabb)> scanRoofs = new();
    static int scanDepth;
    internal static void BeginScan() => scanDepth++;
    /// <summary>
    /// Nested scans share one cache and only the outermost EndScan clears it. Extra EndScan calls
    /// clamp the depth at zero, so a later BeginScan still starts fresh.
    /// </summary>
    internal static void EndScan() { if (--scanDepth <= 0) { scanDepth = 0; scanRoofs.Clear(); } }

    internal static bool CoverAbove(Vector3 p, float reach) => CoverAbove(p, Vector3.up, reach);

    internal static bool CoverAbove(Vector3 p, Vector3 up, float reach) => CoverAbove(p, up, reach, null);

    // `up` is the direction to look in, `reach` how far. `except` is a tarp
    // left out of the test.
    internal static bool CoverAbove(Vector3 p, Vector3 up, float reach, Tarp except)
    {
        // Tarps count only while active and with health left.
        foreach (var t in Tarp.All)
            if (t && t != except && t.cloth && t.isActiveAndEnabled
                && t.coverShape != null && t.Health > 0f
                && Crosses(t.cloth.transform, t.coverShape, t.layout.triangles, t.coverBounds,
                    p, up * reach))
                return true;
        foreach (var roof in CountedRoofs())
        {
            // During a scan the roof's data is cached per cloth; a null
            // triangle list means the roof has no readable mesh.
            if (scanDepth > 0 && scanRoofs.TryGetValue(roof, out var cached))
            {
                if (cached.tri == null || !Crosses(roof.transform, cached.v, cached.tri, cached.aabb, p, up * reach))
                    continue;
                return true;
            }
            var skin = roof.GetComponent<SkinnedMeshRenderer>();
            Mesh mesh = skin ? skin.sharedMesh : null;
            if (!mesh) { if (scanDepth > 0) scanRoofs[roof] = (null, null, default); continue; }
            if (!roofTriangles.TryGetValue(mesh, out int[] tri))
                tri = roofTriangles[mesh] = mesh.isReadable ? mesh.triangles : null;
            if (tri == null) { if (scanDepth > 0) scanRoofs[roof] = (null, null, default); continue; }
            Vector3[] verts = roof.vertices;
            if (verts.Length != mesh.vertexCount) verts = mesh.vertices; // Cloth resets to local rest until first simulated
            // The box starts at the first vertex, not at a zero box, so the local origin stays out
            // of the bounds.
            Bounds span = new(verts[0], Vector3.zero);
            foreach (var vv in verts) span.Encapsulate(vv);
            // Outside a scan nothing is cached, and every query reads the roof's vertices again.
            if (scanDepth > 0) scanRoofs[roof] = (tri, verts, span);
            if (Crosses(roof.transform, verts, tri, span, p, up * reach))
                return true;
        }
        return false;
    }

    // One cloth's mesh in its own space: the ray is moved into that space
    // once instead of moving every vertex. The ray's box must meet the
    // mesh's bounds before the triangles are tested.
    static bool Crosses(Transform t, Vector3[] v, int[] tri, Bounds b, Vector3 p, Vector3 ray)
    {
        var o = t.InverseTransformPoint(p);
        // InverseTransformVector carries the cloth's scale, so the hit parameter (0, 1] still
        // spans the full reach in local units.
        var d = t.InverseTransformVector(ray);
        var q = new Bounds(o, Vector3.zero);
        q.Encapsulate(o + d);
        // A cheap reject before the per-triangle loop.
        if (!q.Intersects(b)) return false;
        // A trailing incomplete triple of indices is ignored.
        for (int j = 0; j + 2 < tri.Length; j += 3)
            if (Hits(o, d, v[tri[j]], v[tri[j + 1]], v[tri[j + 2]])) return true;
        return false;
    }

    // Möller–Trumbore ray/triangle test, both faces: true if the ray crosses
    // the triangle within its length (parameter in (0, 1] in units of `d`).
    internal static bool Hits(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c)
    {
        var e1 = b - a;
        var e2 = c - a;
        var h = Vector3.Cross(d, e2);
        var f = Vector3.Dot(e1, h);
        if (Mathf.Abs(f) < 1e-12f) return false; // ray parallel to the triangle
        var inv = 1f / f;
        var s = o - a;
        var u = inv * Vector3.Dot(s, h);
        if (u < 0f || u > 1f) return false;
        var q = Vector3.Cross(s, e1);
        var v = inv * Vector3.Dot(d, q);
        if (v < 0f || u + v > 1f) return false;
        var t = inv * Vector3.Dot(e2, q);
        // A hit exactly at the origin does not count as cover, but one exactly at the reach does.
        // With reach 15, a sheet 15 units above still counts.
        return t > 0f && t <= 1f;
    }

    // Asks whatever lies under a tarp's cover volume to check its cover again.
    internal static void RecheckUnder(Tarp t)
    {
        if (!t || t.coverShape == null) return;
        var space = t.cloth ? t.cloth.transform : t.transform;
        var aabb = new Bounds(space.TransformPoint(t.coverShape[0]), Vector3.zero);
        foreach (var p in t.coverShape) aabb.Encapsulate(space.TransformPoint(p));

        // On a boat the recheck goes through the vessel's own frame.
        if (t.onShip)
        {
            // An on-ship tarp with no parent triggers no recheck at all.
            if (t.transform.parent)
                CoverEvents.RecheckUnder(t.transform.parent, aabb);
            return;
        }
        // Off the boats, cargo not aboard a boat rechecks when its bounds
        // overlap the cover's footprint and reach below the cover's top.
        foreach (var c in CargoCondition.Active)
        {
            // Cargo aboard a boat is skipped here and reached through its vessel's frame instead.
            if (!c || !c.Item || c.Item.currentActualBoat) continue;
            var b = c.WorldBounds;
            // A 0.25 margin widens the footprint. For a cover spanning x 0 to 2, cargo with max.x
            // = -0.2 rechecks but cargo with max.x = -0.25 does not.
            if (b.max.x <= aabb.min.x - 0.25f || b.min.x >= aabb.max.x + 0.25f ||
                b.max.z <= aabb.min.z - 0.25f || b.min.z >= aabb.max.z + 0.25f ||
                b.min.y >= aabb.max.y) continue;
            c.RequestCoverRecheck();
        }
    }
}
