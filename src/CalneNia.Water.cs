/*
 * Works out how deep a boat's flooding water reaches into a cargo box by clipping each water
 * triangle to the box's horizontal footprint, and can also turn those triangles into wet volumes
 * in the cargo's own frame. Harmony hooks keep registries of water planes and lit lanterns, and
 * lanterns give drying by distance to the cargo box. Drop, pickup, cart, inventory and hatch
 * events ask the cargo lying beneath to recheck its cover; the recheck itself is only requested
 * here. Weather and the player's position are read at most once a frame, and trade hooks refuse or
 * reprice cargo that is out of trade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CalneNia;

/// <summary>Keeps the boat's water planes in a plain registered list, for other hooks to read from.</summary>
[HarmonyPatch(typeof(BoatDamageWater), "Start")]
internal static class WaterRegisterPatch
{
    /// <summary>
    /// Runs after the game's Start, and Register ignores duplicates, so a water plane that starts
    /// twice is still listed once.
    /// </summary>
    private static void Postfix(BoatDamageWater __instance) => BoatWater.Register(__instance);
}

/// <summary>How deep a cargo box's footprint reaches into the boat's in-game water.</summary>
internal static class BoatWater
{
    /// <summary>
    /// Destroyed entries are not removed when the plane goes away; Depth prunes them as it walks
    /// the list.
    /// </summary>
    private static readonly List<BoatDamageWater> waters = new();
    /// <summary>
    /// Mesh-local vertices (Item1) and triangle index triples (Item2), read once per shared mesh
    /// and never evicted.
    /// </summary>
    private static readonly Dictionary<Mesh, Tuple<Vector3[], int[]>> meshes = new();
    /// <summary>
    /// Scratch buffers that Clip swaps. Eight is enough: a triangle has 3 vertices and each of the
    /// four axis cuts adds at most one, giving 7. Both are shared statics, so Depth must not run on
    /// two threads at once.
    /// </summary>
    private static Vector3[] clip = new Vector3[8], clipped = new Vector3[8];

    internal static void Register(BoatDamageWater water) { if (!waters.Contains(water)) waters.Add(water); }

    /// <summary>
    /// Returns the greatest height of this hull's visible water above the cargo's bottom. The cargo
    /// bounds are in world space and never go below zero. When contacts is given, it adds one wet
    /// volume per triangle that rises above the bottom, expressed through cargoToWorld.
    /// </summary>
    internal static float Depth(Transform boat, Bounds cargo, List<CargoWetVolume> contacts = null, Matrix4x4 cargoToWorld = default)
    {
        if (!boat) return 0f;
        var damage = boat.GetComponentInParent<BoatDamage>();
        if (!damage) return 0f;
        var depth = 0f;
        // Walks backwards so RemoveAt does not skip the next entry.
        for (var i = waters.Count - 1; i >= 0; i--)
        {
            var water = waters[i];
            if (!water) { waters.RemoveAt(i); continue; }
            // Only water belonging to the same BoatDamage as the boat counts, so a neighbouring
            // hull's flooding is ignored.
            if (water.damage != damage) continue;
            var renderer = water.GetComponent<MeshRenderer>();
            var filter = water.GetComponent<MeshFilter>();
            if (!renderer || !renderer.enabled || !water.gameObject.activeInHierarchy || !filter || !filter.sharedMesh) continue;
            var plane = renderer.bounds;
            // A cheap world-space x/z test against the renderer's bounds, made before any triangle
            // is touched.
            if (cargo.max.x < plane.min.x || cargo.min.x > plane.max.x || cargo.max.z < plane.min.z || cargo.min.z > plane.max.z) continue;
            if (!meshes.TryGetValue(filter.sharedMesh, out var geometry)) meshes.Add(filter.sharedMesh, geometry = WaterGeometry.Read(filter.sharedMesh));
            for (var j = 0; j < geometry.Item2.Length; j += 3)
            {
                // Vertices are transformed every call, so a moving or rolling boat is always
                // measured where it is now.
                var a = water.transform.TransformPoint(geometry.Item1[geometry.Item2[j]]);
                var b = water.transform.TransformPoint(geometry.Item1[geometry.Item2[j + 1]]);
                var c = water.transform.TransformPoint(geometry.Item1[geometry.Item2[j + 2]]);
                // Rejects triangles whose x/z extent misses the footprint before the costlier
                // clipping.
                if (Mathf.Max(a.x, Mathf.Max(b.x, c.x)) < cargo.min.x || Mathf.Min(a.x, Mathf.Min(b.x, c.x)) > cargo.max.x ||
                    Mathf.Max(a.z, Mathf.Max(b.z, c.z)) < cargo.min.z || Mathf.Min(a.z, Mathf.Min(b.z, c.z)) > cargo.max.z)
                    continue;
                clip[0] = a; clip[1] = b; clip[2] = c;
                // Cuts the triangle by x≥min, x≤max, z≥min and z≤max in turn, leaving the inside
                // polygon in clip. A triangle wholly inside keeps 3 vertices; one with a single
                // corner past max.x becomes a quad of 4.
                var vertices = Clip(Clip(Clip(Clip(3, 0, cargo.min.x, true), 0, cargo.max.x, false), 2, cargo.min.z, true), 2, cargo.max.z, false);
                var under = false;
                for (var v = 0; v < vertices; v++)
                {
                    // The clipped polygon is flat, so its highest point over the footprint is one
                    // of its vertices. For example, a vertex at y 1.3 over a bottom at 1.0 gives
                    // 0.3.
                    depth = Mathf.Max(depth, clip[v].y - cargo.min.y);
                    under |= clip[v].y > cargo.min.y;
                }
                // Cross(...).y is twice the triangle's area seen from above; near zero, the
                // triangle is edge-on and its edge planes would be degenerate. The volume is built
                // from the whole triangle, not the clipped polygon.
                if (contacts != null && under && Mathf.Abs(Vector3.Cross(b - a, c - a).y) > 1e-6f) contacts.Add(CargoWetVolume.Triangle(a, b, c, cargoToWorld));
            }
        }
        return depth;
    }

    /// <summary>
    /// One Sutherland–Hodgman pass. It reads clip[0..count), writes the kept points into clipped,
    /// and swaps the buffers so the result is back in clip. axis 0 is x and 2 is z, and lower keeps
    /// points at or above bound.
    /// </summary>
    private static int Clip(int count, int axis, float bound, bool lower)
    {
        // An empty polygon stays empty, so a triangle cut away entirely adds nothing to depth.
        if (count == 0) return 0;
        var output = 0;
        // Starts from the last vertex so the closing edge back to the first vertex is also cut.
        var previous = clip[count - 1];
        var previousInside = lower ? previous[axis] >= bound : previous[axis] <= bound;
        for (var i = 0; i < count; i++)
        {
            var current = clip[i];
            var inside = lower ? current[axis] >= bound : current[axis] <= bound;
            // Crossing edges get the point where the axis equals bound. For example, previous x 0,
            // current x 2 and bound 0.5 give t 0.25. The two sides differ only when the axis
            // values differ, so the divisor is not zero.
            if (previousInside != inside) clipped[output++] = Vector3.LerpUnclamped(previous, current, (bound - previous[axis]) / (current[axis] - previous[axis]));
            if (inside) clipped[output++] = current;
            previous = current;
            previousInside = inside;
        }
        // After the swap the next pass reads this output and overwrites the old input.
        var swap = clip; clip = clipped; clipped = swap;
        return output;
    }
}

/// <summary>The weather and the player's position, read at most once a frame.</summary>
internal static class CargoWeather
{
    /// <summary>
    /// Frame of the last read; -1 forces a read on first use.
    /// </summary>
    private static int frame = -1;

    /// <summary>
    /// In world units; Near compares squared distances against Reach squared, so no square root is
    /// taken.
    /// </summary>
    private const float Reach = 1000f;

    private static float clouds, rain;
    private static Vector3 player;
    private static bool hasPlayer;

    private static void Read()
    {
        if (frame == Time.frameCount) return;
        frame = Time.frameCount;
        // These weather values change slowly, but they are not frame constants.
        clouds = Weather.instance ? Fields.Get<WeatherParticlesSettings>(Weather.instance, "finalParticles").cloudDensity : 0f;
        rain = Rules.EffectiveRain(GameState.rainIntensity);
        // The observer mirror's position stands for the player's position.
        var mirror = Refs.observerMirror ? Refs.observerMirror.transform : null;
        hasPlayer = mirror;
        if (mirror) player = mirror.position;
    }

    internal static float Clouds { get { Read(); return clouds; } }
    internal static float Rain { get { Read(); return rain; } }

    /// <summary>Whether a world position is close enough to the player to be worth any per-item cost this frame.</summary>
    internal static bool Near(Vector3 p)
    {
        Read();
        // With no player known every position counts as near, so per-item work is never skipped
        // blind.
        return hasPlayer ? (p - player).sqrMagnitude <= Reach * Reach : true;
    }
}

/// <summary>Lit lanterns, for the radiant heat they give nearby cargo.</summary>
internal static class Lanterns
{
    /// <summary>
    /// Bumped whenever the lit set changes or a lit lantern is dropped, so other code can compare
    /// it to spot stale lantern results.
    /// </summary>
    internal static int Version { get; private set; }
    private static readonly List<Lit> lit = new();
    /// <summary>
    /// Reads the private "light" field of ShipItemLight.
    /// </summary>
    private static readonly AccessTools.FieldRef<ShipItemLight, Light> lightOf = AccessTools.FieldRefAccess<ShipItemLight, Light>("light");

    private sealed class Lit
    {
        internal ShipItemLight item;
        internal Light light;
        /// <summary>
        /// Set when the item's prefab index is 133, and passed to Rules.LanternCover.
        /// </summary>
        internal bool big;
    }

    internal static void Changed() => Version++;

    /// <summary>
    /// Called after SetLight. A destroyed item, or one with amount below 1, leaves the list;
    /// otherwise the item is added once, and only if it has a light.
    /// </summary>
    internal static void Switched(ShipItemLight item)
    {
        var match = lit.FindIndex(l => l.item == item);
        if (!(item && item.amount >= 1f))
        {
            if (match >= 0) { lit.RemoveAt(match); Version++; }
            return;
        }
        // Already listed: nothing changes and Version stays the same.
        if (match >= 0) return;
        var light = lightOf(item);
        if (!light) return;
        var save = item.GetComponent<SaveablePrefab>();
        lit.Add(new Lit { item = item, light = light, big = save && save.prefabIndex == Rules.BigLanternPrefab });
        Version++;
    }

    internal static void Moved(ShipItemLight item)
    {
        // Only a lit lantern's drop bumps Version; moving an unlit one changes no drying.
        if (item && item.amount >= 1f) Version++;
    }

    /// <summary>The strongest drying any sold, active lantern gives the cargo, by the distance from its light to
    /// the nearest point of the cargo's box.</summary>
    internal static double Drying(Transform cargo, Bounds local)
    {
        // Drying is the maximum over lanterns, not a sum, so two equal lanterns dry no faster than
        // one.
        if (lit.Count == 0) return 0;
        var drying = 0d;
        var cover = Settings.LanternCover;
        var dirty = false;
        for (var i = lit.Count - 1; i >= 0; i--)
        {
            var entry = lit[i];
            // Destroyed lanterns are pruned here, and Version is bumped once afterwards.
            if (!entry.item || !entry.light) { lit.RemoveAt(i); dirty = true; continue; }
            // Unsold lanterns or inactive lights give nothing but stay listed for when they
            // qualify.
            if (!entry.item.sold || !entry.light.isActiveAndEnabled) continue;
            var at = entry.light.transform.position;
            // Clamps the light's position into the cargo's local box and maps it back to world,
            // giving the nearest point of the rotated box; a light inside the box is at distance
            // 0.
            var nearest = cargo.TransformPoint(local.ClosestPoint(cargo.InverseTransformPoint(at)));
            drying = Math.Max(drying, Rules.LanternDrying(Rules.LanternCover(cover, entry.big), Vector3.Distance(at, nearest), entry.light.range));
        }
        if (dirty) Version++;
        return drying;
    }
}

[HarmonyPatch(typeof(ShipItemLight), "SetLight")]
internal static class LanternLitPatch
{
    private static void Postfix(ShipItemLight __instance) => Lanterns.Switched(__instance);
}

[HarmonyPatch(typeof(ShipItemLight), "OnDrop")]
internal static class LanternDropPatch
{
    private static void Postfix(ShipItemLight __instance) => Lanterns.Moved(__instance);
}

/// <summary>Marks wet or drying cargo through the game's own outline effect.</summary>
internal static class WetOutline
{
    /// <summary>
    /// Frame of the last Want; PreCull recolours only on that same frame, so a request lasts one
    /// frame.
    /// </summary>
    private static int wanted = -1;
    private static Color colour;
    private static cakeslice.OutlineEffect effect;
    private static Color scene;
    private static bool recoloured;
    private static bool hooked;

    /// <summary>
    /// The last call in a frame picks the colour. A wet and a drying request in one frame resolve
    /// to whichever came last.
    /// </summary>
    internal static void Want(bool wet)
    {
        if (wet ? !Settings.WetOutlineEnabled : !Settings.DryingOutlineEnabled) return;
        wanted = Time.frameCount;
        colour = wet ? Rules.WetOutlineColor : Rules.DryingOutlineColor;
    }

    internal static void Hook()
    {
        if (!hooked) { Camera.onPreCull += PreCull; hooked = true; }
    }

    internal static void Unhook()
    {
        if (hooked) { Camera.onPreCull -= PreCull; hooked = false; }
        Restore();
    }

    /// <summary>
    /// Runs before every camera culls, but only the main camera's outline effect is touched.
    /// </summary>
    private static void PreCull(Camera camera)
    {
        if (!camera || !camera.CompareTag("MainCamera")) return;
        var current = camera.GetComponent<cakeslice.OutlineEffect>();
        if (!current) return;
        // A new effect component gets the old one's colour back before it is adopted.
        if (current != effect) { Restore(); effect = current; }
        if (wanted == Time.frameCount && World.Ready)
        {
            // The scene colour is saved only on the first recoloured frame, so the mod's own
            // colour is never saved as the scene's.
            if (!recoloured) { scene = current.lineColor1; recoloured = true; }
            if (current.lineColor1 != colour) current.lineColor1 = colour;
        }
        else if (recoloured) Restore();
    }

    internal static void Restore()
    {
        // A destroyed effect cannot be restored, but the flag is still cleared.
        if (recoloured && effect) effect.lineColor1 = scene;
        recoloured = false;
    }
}

[HarmonyPatch(typeof(SaveablePrefab), "RegisterToSave")]
internal static class CargoRegisterPatch
{
    /// <summary>
    /// Track is given whatever GetComponent returns, including null for prefabs that are not ship
    /// items.
    /// </summary>
    private static void Postfix(SaveablePrefab __instance) => CargoCondition.Track(__instance.GetComponent<ShipItem>());
}

internal static class CargoLoadPatch
{
    internal static void Postfix(SaveablePrefab __instance) => CargoCondition.Track(__instance.GetComponent<ShipItem>());
}

[HarmonyPatch(typeof(SaveablePrefab), "AssignRandomInstanceId")]
internal static class CargoIdentityPatch
{
    /// <summary>
    /// Rerolls until the id is free among tracked, removed and delivered cargo. Random.Range's int
    /// maximum is exclusive, so ids run from 1 to int.MaxValue - 1. A pick already in
    /// existingInstanceIds is not taken, and the loop tries again with the old id.
    /// </summary>
    private static void Postfix(SaveablePrefab __instance)
    {
        while (World.Cargo.ContainsKey(__instance.instanceId) || World.Removed.Contains(__instance.instanceId) || CargoCondition.Delivered(__instance.instanceId))
        {
            var id = UnityEngine.Random.Range(1, int.MaxValue);
            if (SaveablePrefab.existingInstanceIds == null || !SaveablePrefab.existingInstanceIds.Contains(id)) __instance.instanceId = id;
        }
    }
}

/// <summary>Rechecks the cover of cargo when what lies above it changes.</summary>
internal static class CoverEvents
{
    /// <summary>The cargo on the same boat that lies beneath an item's bounds, or null when there is none.</summary>
    internal static List<CargoCondition> Beneath(ShipItem top, Bounds topBounds)
    {
        // Null instead of an empty list saves an allocation; Recheck accepts null.
        List<CargoCondition> cover = null;
        if (!top) return cover;
        var boat = top.currentActualBoat;
        var upper = Local(topBounds, boat);
        // A coarse square around the item's centre, tested on each candidate's position before its
        // bounds are built. For example, extents 0.5 and 0.5 give a range of 4.
        var range = upper.extents.x + upper.extents.z + 3f;
        foreach (var candidate in CargoCondition.Active)
        {
            var item = candidate.Item;
            if (!item || item == top || item.currentActualBoat != boat) continue;
            var at = boat ? boat.InverseTransformPoint(item.transform.position) : item.transform.position;
            if (Mathf.Abs(at.x - upper.center.x) > range || Mathf.Abs(at.z - upper.center.z) > range) continue;
            var lower = Local(candidate.WorldBounds, boat);
            // Strict tests, so boxes that only touch at an edge are not beneath.
            if (lower.max.x <= upper.min.x || lower.min.x >= upper.max.x) continue;
            if (lower.max.z <= upper.min.z || lower.min.z >= upper.max.z) continue;
            // Beneath means overlapping horizontally with a top no higher than the item's centre.
            if (lower.max.y > upper.center.y) continue;
            (cover ?? (cover = new List<CargoCondition>())).Add(candidate);
        }
        return cover;
    }

    /// <summary>Asks each listed cargo to recheck its cover.</summary>
    internal static void Recheck(List<CargoCondition> cargo)
    {
        // Destroyed cargo is skipped through Unity's null check.
        if (cargo != null) foreach (var beneath in cargo) if (beneath) beneath.RequestCoverRecheck();
    }

    internal static Bounds HatchBounds(GPButtonTrapdoor hatch)
    {
        var hole = hatch.GetComponent<Collider>();
        // A missing or disabled collider falls back to a one-unit box at the hatch.
        return hole && hole.enabled ? hole.bounds : new Bounds(hatch.transform.position, Vector3.one);
    }

    /// <summary>Waits a frame and then, for up to three seconds, while the hatch is still moving, before
    /// rechecking the cargo under both its old and its new bounds.</summary>
    internal static System.Collections.IEnumerator AfterHatch(GPButtonTrapdoor hatch, Bounds before)
    {
        // Skips a frame first, before the inMotion flag is checked.
        yield return null;
        // inMotion is read from a private field each frame, and the wait gives up after three
        // seconds.
        for (var waited = 0f; hatch && waited < 3f && Fields.Get<bool>(hatch, "inMotion"); waited += Time.deltaTime)
            yield return null;
        if (!hatch || !hatch.importedActualBoat) yield break;
        var area = HatchBounds(hatch);
        // The union of before and after covers cargo that the hatch either uncovered or now
        // covers.
        area.Encapsulate(before);
        RecheckUnder(hatch.importedActualBoat, area);
    }

    /// <summary>Asks the cargo on the same hull whose footprint overlaps the area, in the boat's local frame, and
    /// whose bottom lies below the area's top, to recheck its cover.</summary>
    internal static void RecheckUnder(Transform boat, Bounds area)
    {
        // Cargo is matched by hull, through the BoatDamage above each boat transform.
        var damage = boat.GetComponentInParent<BoatDamage>();
        var open = Local(area, boat);
        // A small horizontal margin, so cargo flush with the opening still counts.
        open.Expand(new Vector3(0.5f, 0f, 0.5f));
        foreach (var crate in CargoCondition.Active)
        {
            var onBoat = crate.Item ? crate.Item.currentActualBoat : null;
            if (!onBoat || onBoat.GetComponentInParent<BoatDamage>() != damage) continue;
            var at = Local(crate.WorldBounds, boat);
            // Needs an overlapping footprint and a bottom below the area's top.
            if (at.max.x > open.min.x && at.min.x < open.max.x && at.max.z > open.min.z && at.min.z < open.max.z && at.min.y < open.max.y)
                crate.RequestCoverRecheck();
        }
    }

    /// <summary>Rechecks the cover of everything beneath an item.</summary>
    internal static void RecheckBeneath(ShipItem top, Bounds topBounds) => Recheck(Beneath(top, topBounds));

    internal static Bounds Local(Bounds world, Transform boat)
    {
        // Without a boat the world bounds pass through unchanged.
        if (!boat) return world;
        var local = new Bounds(boat.InverseTransformPoint(world.center), Vector3.zero);
        // Each corner factor is -1 or +1 from one bit of i; for example, i 5 gives (1, -1, 1). The
        // result is axis-aligned in the boat frame, so it is larger than the world box when the
        // boat is rotated.
        for (var i = 0; i < 8; i++)
            local.Encapsulate(boat.InverseTransformPoint(world.center + Vector3.Scale(world.extents,
                new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
        return local;
    }

    /// <summary>The combined bounds of an item's own enabled, active renderers, or its position when it has none.</summary>
    internal static Bounds WorldBounds(ShipItem item)
    {
        // A zero-size box at the position is the result when no renderer qualifies.
        var bounds = new Bounds(item.transform.position, Vector3.zero);
        var any = false;
        foreach (var renderer in item.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            if (renderer.GetComponentInParent<ShipItem>() != item) continue; // a nested item's renderers are its own
            // The first renderer seeds the box so the item's pivot is not included.
            if (!any) { bounds = renderer.bounds; any = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        return bounds;
    }

    internal static bool NotCover(Collider c)
    {
        // A collider outside any ShipItem is traced through its ItemRigidbody instead. The result
        // is true only for a held item or one in an inventory slot.
        var item = c.GetComponentInParent<ShipItem>();
        if (!item)
        {
            var rigidbody = c.GetComponentInParent<ItemRigidbody>();
            item = rigidbody ? rigidbody.GetShipItem() : null;
        }
        return item && (item.held || (item.itemRigidbodyC && item.itemRigidbodyC.GetCurrentInventorySlot() != null));
    }
}

/// <summary>Waits for a dropped item to come to rest — still for 0.35 seconds, fifteen seconds at most in all —
/// then rechecks what lies beneath it and removes itself.</summary>
internal sealed class CoverDropWatcher : MonoBehaviour
{
    private ShipItem item;
    private Transform boat;
    /// <summary>
    /// Position and rotation are kept in the boat's frame, so a sailing boat does not count as
    /// motion.
    /// </summary>
    private Vector3 pos;
    private Quaternion rot;
    private float still, life;
    private bool known;

    internal static void Attach(ShipItem item)
    {
        // At most one watcher per item.
        if (item && !item.GetComponent<CoverDropWatcher>()) item.gameObject.AddComponent<CoverDropWatcher>();
    }

    private void Awake() => item = GetComponent<ShipItem>();

    private void LateUpdate()
    {
        life += Time.deltaTime;
        // The watcher ends without a recheck if the item is gone, held, or in an inventory slot,
        // or after fifteen seconds.
        if (!item || item.held || item.GetCurrentInventorySlot() >= 0 || life > 15f) { Destroy(this); return; }
        var onBoat = item.currentActualBoat;
        var p = onBoat ? onBoat.InverseTransformPoint(transform.position) : transform.position;
        var r = onBoat ? Quaternion.Inverse(onBoat.rotation) * transform.rotation : transform.rotation;
        // 0.0025 squared metres is 5 cm, and the angle limit is 2 degrees; any larger move, a
        // change of boat or the first frame restarts the still timer.
        if (!known || onBoat != boat || (p - pos).sqrMagnitude > 0.0025f || Quaternion.Angle(r, rot) > 2f)
        {
            known = true; boat = onBoat; pos = p; rot = r; still = 0f;
            return;
        }
        // Needs 0.35 seconds of unbroken stillness.
        if ((still += Time.deltaTime) < 0.35f) return;
        CoverEvents.RecheckBeneath(item, CoverEvents.WorldBounds(item));
        Destroy(this);
    }
}

internal static class CargoPlacementPatch
{
    /// <summary>
    /// Captures the held item before the method runs, for the postfix to use.
    /// </summary>
    internal static void Prefix(GoPointer __instance, out ShipItem __state)
    {
        var held = __instance.GetHeldItem();
        __state = held ? held.GetComponent<ShipItem>() : null;
    }

    internal static void Postfix(ShipItem __state)
    {
        // ClearExposure is called and a watcher attached only if an item was held.
        if (!__state) return;
        __state.GetComponent<CargoCondition>()?.ClearExposure();
        CoverDropWatcher.Attach(__state);
    }
}

/// <summary>Picking an item up rechecks the cover of what lay beneath it.</summary>
internal static class CoverPickupPatch
{
    internal static void Prefix(PickupableItem item)
    {
        var contained = item ? item.GetComponent<ShipItem>() : null;
        // Runs before the pickup, while the bounds still mark the resting place.
        if (contained) CoverEvents.RecheckBeneath(contained, CoverEvents.WorldBounds(contained));
    }
}

internal static class CoverRemovePatch
{
    /// <summary>
    /// Measured before the item goes, while its bounds still cover what lay beneath.
    /// </summary>
    internal static void Prefix(ShipItem __instance) => CoverEvents.RecheckBeneath(__instance, CoverEvents.WorldBounds(__instance));
}

[HarmonyPatch(typeof(GPButtonTrapdoor), "OnActivate")]
internal static class CoverHatchPatch
{
    /// <summary>
    /// Records the hatch's bounds before it moves, for AfterHatch to combine with the new ones.
    /// </summary>
    private static void Prefix(GPButtonTrapdoor __instance, out Bounds __state) => __state = CoverEvents.HatchBounds(__instance);

    private static void Postfix(GPButtonTrapdoor __instance, Bounds __state)
    {
        // The coroutine runs on the plugin's component, so a destroyed hatch does not stop it
        // mid-wait; AfterHatch checks the hatch itself.
        if (World.Ready && Plugin.Instance) Plugin.Instance.StartCoroutine(CoverEvents.AfterHatch(__instance, __state));
    }
}

[HarmonyPatch(typeof(CargoCarrier), "InsertItem")]
internal static class CoverCartPatch
{
    private static void Prefix(ShipItem item)
    {
        // Runs before insertion, while the item still rests where it was.
        if (item) CoverEvents.RecheckBeneath(item, CoverEvents.WorldBounds(item));
    }
}

internal static class CargoPickupPatch
{
    internal static void Postfix(ShipItem __instance) => __instance.GetComponent<CargoCondition>()?.ClearExposure();
}

[HarmonyPatch(typeof(ShipItem), "OnEnterInventory")]
internal static class CargoInventoryPatch
{
    private static void Postfix(ShipItem __instance) => __instance.GetComponent<CargoCondition>()?.ClearExposure();
}

/// <summary>The pointer's nailed test is replaced by one that passes over nailed cargo this mod tracks.</summary>
[HarmonyPatch(typeof(GoPointer), "DoRaycast")]
internal static class NailedCargoPointPatch
{
    /// <summary>What the pointer takes for nailed: any nailed item but tracked cargo.</summary>
    internal static bool NailedHidden(ShipItem item) => item.nailed && !item.GetComponent<CargoCondition>();

    /// <summary>
    /// Replaces the single load of ShipItem.nailed with a call to NailedHidden. The ShipItem
    /// already on the stack becomes the argument, and the bool result takes the field's place. Any
    /// other count leaves the method unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var nailed = AccessTools.Field(typeof(ShipItem), nameof(ShipItem.nailed));
        var code = instructions.ToList();
        var tests = code.Where(c => c.LoadsField(nailed)).ToList();
        if (tests.Count != 1)
        {
            Plugin.Log?.LogWarning("Pointer's nailed test not found; nailed cargo other than crates and barrels shows no hint lines.");
            return code;
        }
        // Edited in place, so labels and blocks on the instruction are kept.
        tests[0].opcode = System.Reflection.Emit.OpCodes.Call;
        tests[0].operand = AccessTools.Method(typeof(NailedCargoPointPatch), nameof(NailedHidden));
        return code;
    }
}

/// <summary>Clears the look prompt's "pick up" line and its icons for nailed cargo this mod tracks.</summary>
internal static class NailedCargoControlsPatch
{
    /// <summary>
    /// An open delegate to LookUI's private HideIcons.
    /// </summary>
    private static readonly System.Action<LookUI> HideIcons =
        AccessTools.MethodDelegate<System.Action<LookUI>>(AccessTools.Method(typeof(LookUI), "HideIcons"), null, true);

    internal static void Postfix(LookUI __instance, GoPointerButton button, TextMesh ___controlsText)
    {
        // Acts only on the exact "pick up\n" text, nailed tracked cargo, and a present controls
        // text.
        if (button is not ShipItem item || !item.nailed || !___controlsText || ___controlsText.text != "pick up\n" || !item.GetComponent<CargoCondition>()) return;
        ___controlsText.text = "";
        HideIcons(__instance);
    }
}

/// <summary>A market warehouse does not accept cargo that is out of trade.</summary>
internal static class OpenedCargoMarketPatch
{
    internal static void Postfix(Good good, ref bool __result)
    {
        // Can only turn acceptance off, never on.
        if (__result && good && CargoCondition.OutOfTrade(good.GetComponent<ShipItem>())) __result = false;
    }
}

internal static class OpenedCargoShopPatch
{
    internal static void Postfix(ShipItem item, ref int __result)
    {
        // Applies only to sold bottles out of trade, whose result is set to 25.
        if (item && item.sold && item is ShipItemBottle && CargoCondition.OutOfTrade(item)) __result = Rules.OpenedBarrelPrice;
    }
}

/// <summary>A wet region in the cargo's own frame: below the water plane <c>top</c> and, for a triangle of the
/// boat's water, inside its three vertical edge planes <c>a</c>, <c>b</c> and <c>c</c>; the open sea has no edges.</summary>
internal struct CargoWetVolume
{
    /// <summary>
    /// Each plane is (normal, w) in the cargo's frame. A point is inside when every plane's Side is
    /// at most 1e-4.
    /// </summary>
    internal Vector4 top, a, b, c;
    internal bool ocean;

    /// <summary>
    /// Negative below or inside a plane, positive outside.
    /// </summary>
    private static float Side(Vector4 plane, Vector3 p) => plane.x * p.x + plane.y * p.y + plane.z * p.z + plane.w;

    internal bool Contains(Vector3 p)
        => Side(top, p) <= 1e-4f && (ocean || (Side(a, p) <= 1e-4f && Side(b, p) <= 1e-4f && Side(c, p) <= 1e-4f));

    private static Vector4 LocalPlane(Vector3 normal, Vector3 origin, Matrix4x4 cargoToWorld)
    {
        // For a local point p, n·(M p) - n·origin equals (Mᵀn)·p plus n·(M·0 - origin), so Side
        // gives the same value as the world-space plane.
        var n = cargoToWorld.transpose.MultiplyVector(normal);
        return new Vector4(n.x, n.y, n.z, Vector3.Dot(normal, cargoToWorld.MultiplyPoint3x4(Vector3.zero) - origin));
    }

    /// <summary>
    /// A flat top at the given height with no edges, since ocean skips them.
    /// </summary>
    internal static CargoWetVolume Sea(float height, Matrix4x4 matrix)
        => new() { top = LocalPlane(Vector3.up, new Vector3(0f, height, 0f), matrix), ocean = true };

    internal static CargoWetVolume Triangle(Vector3 a, Vector3 b, Vector3 c, Matrix4x4 matrix)
    {
        var normal = Vector3.Cross(b - a, c - a).normalized;
        // The normal is turned upward so points below the water have a negative Side.
        if (normal.y < 0f) normal = -normal;
        return new CargoWetVolume { top = LocalPlane(normal, a, matrix), a = Edge(a, b, c, matrix), b = Edge(b, c, a, matrix), c = Edge(c, a, b, matrix) };
    }

    private static Vector4 Edge(Vector3 from, Vector3 to, Vector3 inside, Matrix4x4 matrix)
    {
        var along = to - from;
        // A horizontal perpendicular, unnormalised, so Side and the tolerance scale with edge
        // length. From (0,0,0) to (1,0,0) it gives (0,0,-1); an inside vertex at z 1 dots to -1,
        // so it is kept as the outward normal.
        var normal = new Vector3(along.z, 0f, -along.x);
        if (Vector3.Dot(normal, inside - from) > 0f) normal = -normal;
        return LocalPlane(normal, from, matrix);
    }
}
