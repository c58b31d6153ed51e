/*
 * Adds a pallet prefab at a fixed directory index, cloned from the lumber prefab, and manages the
 * cargo crates that sit in its slots. Register must succeed first: until it fills Template, every
 * IsPallet test is false and the rest does nothing. SlotPose combines a crate's drawn bounds with
 * the slot layout from Rules, and SlotOf and Loaded compare crates against those poses. Aimed
 * picks the pallet and free slot the player points at, and both Snap and Ghost build on it.
 * Picking a pallet up fills the carried table, and AfterStep, Follow and the onBeforeRender hook
 * then move the riders until End or Removed clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace CalneNia
{
    /// <summary>
    /// A wood pallet built from the lumber prefab. Big cargo crates snap into its slots, and the ones
    /// that ride it are carried along when it is picked up.
    /// </summary>
    internal static class WoodPallets
    {
        /// <summary>
        /// Fixed prefab directory index for the pallet. Register refuses to run if another prefab
        /// already occupies it, and IsPallet compares item indexes against it.
        /// </summary>
        internal const int PalletIndex = 645;

        // Below this a crate counts as sitting in a slot; PickupMatch is the looser test used on pickup.
        internal const float SlotMatch = 0.02f;
        /// <summary>
        /// SlotOf compares both values as distances, in the pallet's local space, between a crate's
        /// origin and a slot pose.
        /// </summary>
        internal const float PickupMatch = 0.1f;

        // How far along your ray a pallet may sit and still be the one you are pointing at.
        internal const float Reach = 2.55f;

        /// <summary>
        /// Inactive prefab that Register builds under a DontDestroyOnLoad holder; being non-null
        /// means registration succeeded.
        /// </summary>
        internal static GameObject Template;

        // The plank material (217), shared by the pallet's ropes.
        internal static Material Wood;

        // A pallet's mesh and collider follow whether it is a half pallet.
        internal static Mesh FullMesh;
        internal static Mesh HalfMesh;
        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a destroyed template also reads as not
        /// registered.
        /// </summary>
        internal static bool Registered { get { return Template; } }

        /// <summary>
        /// The pallet Ghost last drew a preview onto. Together with GhostSlot and GhostFrame it
        /// records what was previewed.
        /// </summary>
        internal static ShipItem GhostPallet;

        // Whether Render is already hooked to onBeforeRender.
        private static bool hooked;

        /// <summary>
        /// Registration is required first, so no item counts as a pallet before Register has
        /// succeeded, even one whose index matches.
        /// </summary>
        internal static bool IsPallet(ShipItem item)
        {
            return Registered && WoodPlanks.Index(item) == PalletIndex;
        }

        internal static bool IsHalf(ShipItem item)
        {
            // The half flag is kept in the pallet's health value. SetHalf writes it, and this
            // reads it back through Rules.IsHalfMark.
            return IsPallet(item) && Rules.IsHalfMark(item.health);
        }

        /// <summary>
        /// Give the pallet the mesh, colliders, mass, value and name of a full or a half pallet.
        /// </summary>
        internal static void ApplyHalf(ShipItem pallet)
        {
            // Without both meshes there is nothing to switch between, so the pallet is left as it
            // is.
            if (!IsPallet(pallet) || !FullMesh || !HalfMesh)
            {
                return;
            }
            var half = IsHalf(pallet);
            var mesh = half ? HalfMesh : FullMesh;
            var filter = pallet.GetComponent<MeshFilter>();
            // The mesh is assigned only when it differs, so repeated calls on an unchanged pallet
            // leave the filter untouched.
            if (filter && filter.sharedMesh != mesh)
            {
                filter.sharedMesh = mesh;
            }
            var collider = pallet.GetComponent<BoxCollider>();
            if (collider)
            {
                // The item's box collider is resized to the mesh bounds, so a half pallet's hit
                // box, and with it the aim box in Aimed, shrinks too.
                collider.size = mesh.bounds.size;
                collider.center = mesh.bounds.center;
            }
            var body = pallet.itemRigidbodyC;
            // The rigidbody copy has its own box collider, reached through PoleBrace.boxCol. It
            // gets the same size and centre, so physics matches the drawn shape.
            var physics = body ? PoleBrace.boxCol(body) : null;
            if (physics)
            {
                physics.size = mesh.bounds.size;
                physics.center = mesh.bounds.center;
            }
            // A half pallet takes exactly half the full pallet's figures: mass 22.5 against 45,
            // and value 375 against 750.
            pallet.mass = half ? Rules.HalfMass : Rules.PalletMass;
            pallet.value = half ? Rules.HalfValue : Rules.PalletValue;
            WoodPlanks.Float(pallet);
            pallet.name = half ? "half pallet" : "wood pallet";
            // The rigidbody caches its mass; update it so the weight follows the size.
            if (body && body.GetBody())
            {
                body.UpdateMass();
            }
        }

        /// <summary>Turn a pallet into a half pallet.</summary>
        internal static void SetHalf(ShipItem pallet)
        {
            if (!IsPallet(pallet))
            {
                return;
            }
            // Writes the half mark into health before ApplyHalf runs. ApplyHalf reads the mark
            // through IsHalf to pick the half mesh, mass and value.
            pallet.health = Rules.HalfMark;
            ApplyHalf(pallet);
        }

        internal static void Register(PrefabsDirectory directory)
        {
            // Runs at most once with effect: after a success, or without a directory array, it
            // returns at once.
            if (Registered || !directory || directory.directory == null)
            {
                return;
            }
            var prefabs = directory.directory;
            // An occupied index means another prefab is already there, so the pallet backs off
            // rather than overwrite it.
            if (prefabs.Length > PalletIndex && prefabs[PalletIndex])
            {
                Plugin.Log?.LogError("Prefab slot 645 is used by another mod; wood pallets are disabled.");
                return;
            }
            // The pallet is cloned from the lumber prefab at index 217, so it cannot be built when
            // that entry is missing.
            if (prefabs.Length <= 217 || !prefabs[217])
            {
                Plugin.Log?.LogError("Lumber prefab missing; wood pallets are disabled.");
                return;
            }
            try
            {
                // The holder is inactive and survives scene loads. Anything parented under it
                // stays out of the live world and persists from scene to scene.
                var holder = new GameObject("CalneNia pallet template");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);

                var plank = prefabs[217].GetComponent<MeshRenderer>().sharedMaterial;
                // A copy of the plank material, darkened below, so the lumber prefab's shared
                // material itself is not changed.
                var wood = new Material(plank) { name = plank.name + " (pallet)" };
                if (wood.HasProperty("_Color"))
                {
                    var full = plank.color;
                    // Each colour channel is scaled by 0.85 and alpha is kept; a channel of 0.8,
                    // for example, becomes 0.68.
                    const float darker = Rules.PalletShade;
                    wood.color = new Color(
                        full.r * darker, full.g * darker, full.b * darker, full.a);
                }

                // If either mesh load throws, the catch below clears Template and pallets stay
                // disabled.
                var mesh = ObjMesh.Load("CalneNia.Data.wood_pallet.obj", "wood pallet");
                HalfMesh = ObjMesh.Load("CalneNia.Data.wood_pallet_half.obj", "half pallet");
                FullMesh = mesh;
                // The template is built under the inactive holder with the pallet's name, full
                // mesh, darkened material, index, value 750 and mass 45. These are the same
                // full-pallet figures ApplyHalf uses.
                var pallet = WoodPlanks.Template(
                    prefabs[217], holder.transform,
                    "645 wood pallet", mesh, wood,
                    PalletIndex, "wood pallet",
                    Rules.PalletValue, Rules.PalletMass, true);

                // A pallet is not a trade good and should not sell.
                UnityEngine.Object.DestroyImmediate(pallet.GetComponent<Good>());

                // PalletMark carries SnappedCrates, the list that Snap, PickedUp, LetGo and Moved
                // use to track crates that are attached but not nailed.
                pallet.AddComponent<PalletMark>();

                // The lashing, carried as a prefab child that is off until the pallet is roped.
                var ropes = new GameObject(RopesName);
                // Passing false keeps local coordinates, so the rope mesh, which is built in
                // pallet space, lines up with the pallet.
                ropes.transform.SetParent(pallet.transform, false);
                ropes.AddComponent<MeshFilter>();
                ropes.AddComponent<MeshRenderer>().sharedMaterial = plank;
                // Off in the template, so every new pallet starts without lashing until ShowRopes
                // turns it on.
                ropes.SetActive(false);
                Wood = plank;
                // A directory array too short for the pallet's index is copied into a longer one.
                // The copy replaces the directory's own array, so later lookups by index find the
                // pallet.
                if (prefabs.Length <= PalletIndex)
                {
                    var grown = new GameObject[PalletIndex + 1];
                    Array.Copy(prefabs, grown, prefabs.Length);
                    directory.directory = prefabs = grown;
                }
                prefabs[PalletIndex] = pallet;
                // Template is set last, after the directory entry, so Registered reads true only
                // once every step above has succeeded.
                Template = pallet;
                Plugin.Log?.LogInfo("Registered wood pallet (645).");
            }
            catch (Exception e)
            {
                // Cleared so a failed registration never counts as registered.
                Template = null;
                Plugin.Log?.LogError("Wood pallet registration failed; wood pallets are disabled. " + e);
            }
        }

        /// <summary>
        /// The load a crate can go on a pallet as, by its size description, or none.
        /// </summary>
        internal static Rules.PalletLoad LoadOf(ShipItem item)
        {
            // Only big items that are not pallets qualify, so a pallet can never be loaded onto
            // another pallet.
            if (!item || !item.big || IsPallet(item))
            {
                return Rules.PalletLoad.None;
            }
            var good = item.GetComponent<Good>();
            // Without a Good component there is no size description, so the item is never a load.
            return good ? Rules.LoadOf(good.sizeDescription) : Rules.PalletLoad.None;
        }

        // A prefab's drawn bounds in its own space, cached by prefab index.
        private static readonly Dictionary<int, Bounds> drawn = new Dictionary<int, Bounds>();

        /// <summary>
        /// Caching by prefab index treats every copy of a prefab as the same shape; whichever item
        /// is measured first fills the entry.
        /// </summary>
        private static Bounds Drawn(ShipItem item)
        {
            var index = WoodPlanks.Index(item);
            Bounds bounds;
            if (drawn.TryGetValue(index, out bounds))
            {
                return bounds;
            }
            // The prefab is measured when its index is in range and filled; otherwise the item's
            // own object is. Either way the result goes into the same cache entry.
            var prefab = PrefabsDirectory.instance && index >= 0 && index < PrefabsDirectory.instance.directory.Length
                && PrefabsDirectory.instance.directory[index]
                ? PrefabsDirectory.instance.directory[index] : item.gameObject;
            // Each renderer's local bounds, corner by corner, moved into the prefab's own space.
            var toLocal = prefab.transform.worldToLocalMatrix;
            var any = false;
            bounds = default(Bounds);
            // Inactive children are included. Filters without a shared mesh or a MeshRenderer are
            // skipped, since they draw nothing.
            foreach (MeshFilter visual in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!visual.sharedMesh || !visual.GetComponent<MeshRenderer>())
                {
                    continue;
                }
                var local = visual.sharedMesh.bounds;
                // Goes from mesh space to world through the child's transform, then from world to
                // the prefab root, placing the child's mesh in root space.
                var matrix = toLocal * visual.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The three low bits of corner pick minus or plus on x, y and z, so 0 to 7
                    // covers all eight box corners; corner 5 is (+x, -y, +z).
                    var point = matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    // The first corner seeds the box, so the origin is not pulled in unless a mesh
                    // actually reaches it.
                    if (!any)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            // When no drawable renderer was found, the cached value is the default: a zero-size
            // box at the origin.
            drawn[index] = bounds;
            return bounds;
        }

        /// <summary>
        /// Slot <paramref name="slot"/> of a pallet for a crate, in the pallet's own frame. The crate is
        /// turned by the load's axes and its bottom placed on the deck, measured from its drawn bounds.
        /// </summary>
        internal static Pose SlotPose(ShipItem item, Rules.PalletLoad load, int slot, bool half)
        {
            // Axis indices 0, 1 and 2 stand for x, y and z; any other index falls back to forward.
            Vector3 Axis(int which)
            {
                switch (which)
                {
                    case 1: return Vector3.up;
                    case 0: return Vector3.right;
                    default: return Vector3.forward;
                }
            }

            var bounds = Drawn(item);
            var size = Rules.LoadSize(load, half);
            // Rules.LoadAxes returns two axis indices from the crate's drawn size and the slot
            // size, and Axis turns them into directions.
            var (length, width) = Rules.LoadAxes(bounds.size, size);

            var lengthwise = Axis(length);
            var widthwise = Axis(width);
            // The rotation whose forward is the length axis and whose up is the width axis. It
            // becomes the crate's rotation in the pallet frame and is applied to the bounds
            // corners below.
            var rotation = Quaternion.LookRotation(lengthwise, widthwise);
            // The box of the turned crate, and the centre of its bottom face.
            Vector3 low = Vector3.positiveInfinity, high = Vector3.negativeInfinity;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = rotation * (bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                low = Vector3.Min(low, point);
                high = Vector3.Max(high, point);
            }
            // The middle of the turned box in x and z, at its lowest y: the point of the crate
            // that should touch the deck.
            var standsOn = new Vector3((low.x + high.x) / 2f, low.y, (low.z + high.z) / 2f);

            // The slot point is raised by 0.25 and the bottom-centre offset is subtracted, giving
            // the crate's origin. A slot at (0.3, 0, 0) with a bottom centre at (0, -0.2, 0) gives
            // (0.3, 0.45, 0). The slot must be a valid index into Rules.LoadSlots.
            return new Pose(Rules.LoadSlots(load, half)[slot] + new Vector3(0, Rules.PalletHeight, 0) - standsOn, rotation);
        }

        /// <summary>
        /// Converts a pose in the pallet's frame to world space. The position goes through
        /// TransformPoint, so pallet scale applies to it; the rotation is only composed.
        /// </summary>
        internal static Pose World(ShipItem pallet, Pose local) =>
            new Pose(pallet.transform.TransformPoint(local.position),
                pallet.transform.rotation * local.rotation);

        // Every sold crate within two metres that sits in one of the pallet's slots, with its load and
        // slot. Unless any is set, only crates that are nailed or attached count.
        internal static List<(ShipItem item, Rules.PalletLoad load, int slot)> Loaded(ShipItem pallet, bool any = false, float within = SlotMatch)
        {
            // The result is an empty list, never null, when the pallet, its rigidbody copy or the
            // save manager is missing.
            var loaded = new List<(ShipItem, Rules.PalletLoad, int)>();
            if (!pallet || !pallet.itemRigidbodyC || !SaveLoadManager.instance)
            {
                return loaded;
            }
            // Scans every saved prefab copy, so the cost grows with everything in the save, not
            // just with nearby items.
            var prefabs = SaveLoadManager.instance.GetCurrentPrefabs();
            if (prefabs == null)
            {
                return loaded;
            }
            var position = pallet.transform.position;
            foreach (var copy in prefabs)
            {
                if (!copy)
                {
                    continue;
                }
                // A squared distance above 4 means more than two metres from the pallet's origin.
                if ((copy.transform.position - position).sqrMagnitude > 4f)
                {
                    continue;
                }
                var other = copy.GetComponent<ShipItem>();
                // Skips the pallet itself, held items and items without a rigidbody copy.
                if (!other || other == pallet || other.held || !other.itemRigidbodyC)
                {
                    continue;
                }
                if (!any && !other.nailed && !other.itemRigidbodyC.attached)
                {
                    continue;
                }
                var load = LoadOf(other);
                if (load == Rules.PalletLoad.None)
                {
                    continue;
                }
                // Each crate reports only its first matching slot. Two crates in one slot would
                // both be listed.
                var slot = SlotOf(pallet, other, load, within);
                if (slot >= 0)
                {
                    loaded.Add((other, load, slot));
                }
            }
            return loaded;
        }

        // Which slot of a pallet a crate is in, by its centre in the pallet's own frame; -1 if none.
        internal static int SlotOf(ShipItem pallet, ShipItem crate, Rules.PalletLoad load, float within = SlotMatch)
        {
            // The crate's origin in the pallet frame. SlotPose also yields an origin, so the two
            // compare directly.
            var centre = pallet.transform.InverseTransformPoint(crate.transform.position);
            // The half flag changes the slot layout, so it is read once before the loop.
            var half = IsHalf(pallet);
            for (int slot = 0; slot < Rules.LoadSlots(load, half).Length; slot++)
            {
                // SlotPose is recomputed for each slot, with Drawn serving the bounds from its
                // cache; the first slot within range wins.
                if ((SlotPose(crate, load, slot, half).position - centre).magnitude < within)
                {
                    return slot;
                }
            }
            return -1;
        }

        /// <summary>
        /// The pallet and the free slot you are pointing at while holding a cargo crate — the aim test
        /// both the snap and the ghost rest on. null if you are not holding a crate a pallet takes, or
        /// not pointing at a pallet with a free slot it fits. Of the pallets your ray enters, the
        /// nearest wins.
        /// </summary>
        internal static ShipItem Aimed(ShipItem held, out int slot)
        {
            slot = -1;
            // The GoPointer holding the crate. A crate that is not held, or not sold, gets no
            // target.
            var pointer = held ? held.held : null;
            if (!pointer || !held.sold)
            {
                return null;
            }
            var load = LoadOf(held);
            if (load == Rules.PalletLoad.None)
            {
                return null;
            }
            // The aim ray starts at the pointer and runs along the direction it faces.
            var eye = new Ray(pointer.transform.position, pointer.transform.forward);
            ShipItem pallet = null;
            // After each hit, reach shrinks to that hit's entry distance, so a later candidate
            // wins only if entered closer. This is how the nearest pallet is chosen.
            var reach = Reach;
            foreach (var candidate in Live)
            {
                // Held or unsold pallets, and ones the nail rules say do not hold crates, are
                // never targets.
                if (!Holds(candidate))
                {
                    continue;
                }
                var palletCollider = candidate.GetComponent<BoxCollider>();
                if (!palletCollider)
                {
                    continue;
                }
                // The collider's box, grown upward by the height of a large crate.
                var height = Rules.LoadSize(Rules.PalletLoad.LargeCrate, false).y;
                // The centre is lifted by half the large-crate height and the half extents grow by
                // the same amount. The box's bottom stays at the collider's while its top rises by
                // the full large-crate height, whatever load is held.
                var centre = palletCollider.center + new Vector3(0, height / 2f, 0);
                var extents = palletCollider.size / 2f + new Vector3(0, height / 2f, 0);
                if (Enter(candidate.transform, centre, extents, eye, reach, out var at))
                {
                    pallet = candidate;
                    reach = at;
                }
            }
            if (!pallet)
            {
                return null;
            }
            // Only crates that are nailed or attached count as occupying a slot here.
            var loaded = Loaded(pallet);
            // A pallet that already carries one kind of load takes no other; the first loaded
            // crate decides which.
            if (loaded.Count > 0 && loaded[0].load != load)
            {
                return null;
            }
            // The lowest free slot index is offered, so slots fill in the order Rules.LoadSlots
            // lists them.
            for (int free = 0; free < Rules.LoadSlots(load, IsHalf(pallet)).Length; free++)
            {
                if (!loaded.Any(crate => crate.slot == free))
                {
                    slot = free;
                    return pallet;
                }
            }
            // Every slot is taken, so there is no target.
            return null;
        }

        // Where along the ray a box in t's frame is entered, inside reach.
        private static bool Enter(Transform t, Vector3 centre, Vector3 half, Ray eye, float reach, out float at)
        {
            // The ray is moved into t's frame and made relative to the box centre, which reduces
            // the test to an axis-aligned slab test.
            var origin = t.InverseTransformPoint(eye.origin) - centre;
            var direction = t.InverseTransformDirection(eye.direction);
            // enter starts at 0, so a box behind the eye is never entered at a negative distance,
            // and an eye inside the box reports 0. exit starts at reach, so anything further away
            // is rejected.
            float enter = 0, exit = reach;
            at = 0;
            for (int axis = 0; axis < 3; axis++)
            {
                // A ray parallel to a pair of faces misses, unless its origin already lies between
                // those faces.
                if (Mathf.Abs(direction[axis]) < 1e-6f)
                {
                    if (Mathf.Abs(origin[axis]) > half[axis])
                    {
                        return false;
                    }
                    continue;
                }
                // Distances to the two faces on this axis. They are swapped so near is the smaller
                // one when the ray runs toward the negative side.
                var near = (-half[axis] - origin[axis]) / direction[axis];
                var far = (half[axis] - origin[axis]) / direction[axis];
                if (near > far)
                {
                    (near, far) = (far, near);
                }
                // Keeps the latest entry and the earliest exit, and the ray misses once they
                // cross. Entries of 1.0 and 1.4 with exits of 2.0 and 1.2, for example, give 1.4 >
                // 1.2, a miss.
                enter = Mathf.Max(enter, near);
                exit = Mathf.Min(exit, far);
                if (enter > exit)
                {
                    return false;
                }
            }
            at = enter;
            return true;
        }

        /// <summary>
        /// Put the held cargo crate into a slot on the pallet you are pointing at. Returns whether it
        /// did — false with the crate still held when nothing points at a pallet it fits.
        /// </summary>
        internal static bool Snap(ShipItem crate, GoPointer pointer)
        {
            // Acts only on a crate held by this very pointer, and only during play.
            if (!crate || !pointer || crate.held != pointer || !GameState.playing)
            {
                return false;
            }
            var pallet = Aimed(crate, out var slot);
            if (!pallet)
            {
                return false;
            }
            var pose = World(pallet, SlotPose(crate, LoadOf(crate), slot, IsHalf(pallet)));

            // Let go the way a crate normally is.
            crate.OnDrop();
            // OnDrop and then DropItem release the crate through the game's usual path, so the
            // pointer no longer holds it when Place moves it.
            pointer.DropItem();

            // Onto the pallet's boat, and off any other.
            if (crate.currentActualBoat != pallet.currentActualBoat)
            {
                // EnterBoat and ExitBoat are private game methods called by reflection. A failure
                // is only logged, and the snap still goes ahead.
                try
                {
                    if (crate.currentActualBoat)
                    {
                        exitBoat.Invoke(crate, null);
                    }
                    if (pallet.currentActualBoat)
                    {
                        // The pallet's currentBoatCollider, read by reflection, is what gets
                        // passed to EnterBoat.
                        var hull = Fields.Get<Collider>(pallet, "currentBoatCollider");
                        if (hull)
                        {
                            enterBoat.Invoke(crate, new object[] { hull });
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reflection wraps anything thrown by the invoked method in a
                    // TargetInvocationException, so the inner message is logged when there is one.
                    Plugin.Log?.LogWarning("Wood pallet: " + crate.name + " could not change boat: "
                        + (e.InnerException ?? e).Message);
                }
            }

            if (crate.itemRigidbodyC)
            {
                // Being attached is what Loaded, Snapped and Rehold look for when treating the
                // crate as sitting in its slot.
                crate.itemRigidbodyC.attached = true;
            }
            Place(crate, pose);

            // Remember it for the pallet-moved check.
            var mark = pallet.GetComponent<PalletMark>();
            if (mark)
            {
                // Remember keeps the crate only if it is attached and neither nailed nor held, and
                // only while CargoNailToMove is on.
                Remember(mark.SnappedCrates, crate);
            }
            if (UISoundPlayer.instance)
            {
                UISoundPlayer.instance.PlayUISound(UISounds.Click, 1f, 0.6f);
            }
            Plugin.Log?.LogInfo("Wood pallet: " + crate.name + " put in slot " + slot
                + " (" + LoadOf(crate) + ").");
            return true;
        }

        /// <summary>
        /// Whether the first thing straight below an item's rigidbody, within four metres, is a pallet.
        /// </summary>
        internal static bool StandsOnPallet(ShipItem item)
        {
            // The ray starts at the rigidbody copy's position, not the item's transform. A pallet
            // never counts as standing on one.
            var body = item && item.itemRigidbodyC ? item.itemRigidbodyC.transform : null;
            if (!body || IsPallet(item) || !Physics.Raycast(body.position, Vector3.down, out var hit, 4f))
            {
                return false;
            }
            // The hit collider may belong to the item or to its rigidbody copy, so both routes
            // back to a ShipItem are tried.
            var below = hit.collider.GetComponentInParent<ShipItem>()
                ?? hit.collider.GetComponentInParent<ItemRigidbody>()?.GetShipItem();
            return IsPallet(below);
        }

        // A sold crate sitting in a slot of a pallet that is not being held.
        internal static bool Snapped(ShipItem crate)
        {
            // Every test must hold. OnPallet comes last, as it scans every live pallet.
            return crate && crate.sold && !crate.held && crate.itemRigidbodyC
                && crate.itemRigidbodyC.attached
                && LoadOf(crate) != Rules.PalletLoad.None
                && OnPallet(crate);
        }

        /// <summary>Whether a pallet holds crates in its slots: sold, not held, and as the rules say for
        /// its nailing and whether it is out of the inventory.</summary>
        internal static bool Holds(ShipItem pallet)
        {
            // The inventory argument is true only when the pallet has a rigidbody copy and
            // GetCurrentInventorySlot returns -1. With no PalletNailToSnap setting, true is
            // passed.
            return pallet && pallet.sold && !pallet.held && Rules.PalletHolds(
                pallet.nailed,
                pallet.itemRigidbodyC && pallet.GetCurrentInventorySlot() == -1,
                Settings.PalletNailToSnap?.Value ?? true);
        }

        // Whether a crate moves with its pallet at all.
        internal static bool Rides(ShipItem crate)
        {
            // With no CargoNailToMove setting, true is passed, the same default LetGo and Remember
            // use.
            return Rules.RidesPallet(crate.nailed, Settings.CargoNailToMove?.Value ?? true);
        }

        /// <summary>
        /// Attach again whatever sits in the slots of a pallet that holds crates but has come loose.
        /// </summary>
        internal static void Rehold(ShipItem pallet)
        {
            if (!Holds(pallet))
            {
                return;
            }
            int settled = 0;
            // With any set, unattached crates in the slots are found as well, and those are the
            // ones reattached.
            foreach (var loaded in Loaded(pallet, true))
            {
                var crate = loaded.item;
                if (crate.itemRigidbodyC && !crate.itemRigidbodyC.attached)
                {
                    crate.itemRigidbodyC.attached = true;
                    settled++;
                }
            }
            if (settled > 0)
            {
                Plugin.Log?.LogInfo("Wood pallet: " + settled + " crate(s) held in their slots again.");
            }
        }

        /// <summary>
        /// Put an item where it belongs without starting motion. Moving the transform alone leaves the
        /// rigidbody behind, so the body is moved too and its velocities zeroed.
        /// </summary>
        internal static void Place(ShipItem item, Pose pose)
        {
            // The item's transform is set first, then its rigidbody copy, which lives on a
            // transform of its own.
            item.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var body = item.itemRigidbodyC;
            if (!body)
            {
                return;
            }
            // On a boat the body follows the boat's walk collider.
            if (item.currentActualBoat && item.currentWalkCol)
            {
                // In this case the copy is positioned by ForceRigidbodyToWalkCol instead of being
                // given the world pose.
                body.ForceRigidbodyToWalkCol();
            }
            else
            {
                body.transform.SetPositionAndRotation(pose.position, pose.rotation);
            }
            var inner = body.GetBody();
            if (!inner)
            {
                return;
            }
            // The inner Rigidbody is moved to match its transform, so the next physics step starts
            // from the placed pose and not the old one.
            inner.position = body.transform.position;
            inner.rotation = body.transform.rotation;
            if (!inner.isKinematic)
            {
                inner.velocity = Vector3.zero;
                inner.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Private ShipItem methods, looked up once by name. Snap invokes them inside a try, so a
        /// failed call is logged instead of thrown.
        /// </summary>
        private static readonly MethodInfo enterBoat = AccessTools.Method(typeof(ShipItem), "EnterBoat");
        private static readonly MethodInfo exitBoat = AccessTools.Method(typeof(ShipItem), "ExitBoat");

        /// <summary>
        /// Ghost stamps these with the slot and Time.frameCount each time it draws, so a reader can
        /// tell whether the preview belongs to the current frame.
        /// </summary>
        internal static int GhostSlot = -1;
        internal static int GhostFrame = -1;
        /// <summary>
        /// Accessor for GoPointerTargeter's private targeterMaterial field, so the preview is drawn
        /// in the targeter's own look.
        /// </summary>
        private static readonly AccessTools.FieldRef<GoPointerTargeter, Material> targeterMaterial =
            AccessTools.FieldRefAccess<GoPointerTargeter, Material>("targeterMaterial");
        /// <summary>
        /// A reused buffer that GetComponentsInChildren refills on each call, so no new list is
        /// made per frame.
        /// </summary>
        private static readonly List<MeshRenderer> ghostRenderers = new List<MeshRenderer>();

        // Draws the held crate where it would land, with the pointer targeter's material.
        internal static void Ghost(GoPointer pointer)
        {
            var crate = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (!crate || LoadOf(crate) == Rules.PalletLoad.None)
            {
                return;
            }
            var pallet = Aimed(crate, out var slot);
            if (!pallet)
            {
                return;
            }
            var targeter = pointer.GetTargeter();
            var material = targeter ? targeterMaterial(targeter) : null;
            if (!material)
            {
                return;
            }
            // Each visible mesh of the crate, moved from where it is held to where it would land.
            var pose = World(pallet, SlotPose(crate, LoadOf(crate), slot, IsHalf(pallet)));
            // Takes a point from world to the crate's local space, then out through the landing
            // pose with unit scale. This moves the crate from where it is held to where it would
            // sit.
            var matrix = Matrix4x4.TRS(pose.position, pose.rotation,
                Vector3.one) * crate.transform.worldToLocalMatrix;
            // Gathers only active renderers; disabled ones are skipped again below.
            crate.GetComponentsInChildren(false, ghostRenderers);
            foreach (var renderer in ghostRenderers)
            {
                var mesh = renderer.enabled && renderer.gameObject.activeInHierarchy
                    ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (!mesh)
                {
                    continue;
                }
                // Each renderer's own world matrix, followed by the held-to-slot move.
                var child = matrix * renderer.transform.localToWorldMatrix;
                for (int piece = 0; piece < mesh.subMeshCount; piece++)
                {
                    // One DrawMesh per submesh, all with the targeter material on layer 0.
                    // DrawMesh draws for a single frame, so the preview shows only while Ghost
                    // keeps being called.
                    Graphics.DrawMesh(mesh, child, material, 0, null, piece);
                }
            }
            if (GhostPallet != pallet)
            {
                GhostPallet = pallet;
            }
            GhostSlot = slot;
            GhostFrame = Time.frameCount;
        }

        /// <summary>
        /// Whether a crate sits in a slot of any live pallet that holds crates.
        /// </summary>
        internal static bool OnPallet(ShipItem crate)
        {
            // Only pallets within two metres are tested, the same range Loaded uses.
            var load = LoadOf(crate);
            foreach (var pallet in Live)
            {
                if (Holds(pallet)) {
                    if ((pallet.transform.position - crate.transform.position).sqrMagnitude < 4f
                        && SlotOf(pallet, crate, load) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // The load a pallet is roped as, or None when the rules say its slots are not roped.
        internal static Rules.PalletLoad RopedLoad(ShipItem pallet)
        {
            // Finds the loaded crates first. The other overload lets a caller reuse a list it
            // already has.
            return RopedLoad(pallet, Loaded(pallet));
        }

        /// <summary>
        /// The lashing, from crates already found in their slots.
        /// </summary>
        internal static Rules.PalletLoad RopedLoad(
            ShipItem pallet,
            List<(ShipItem item, Rules.PalletLoad load, int slot)> loaded)
        {
            // A pallet with nothing in its slots is never roped.
            if (loaded.Count == 0)
            {
                return Rules.PalletLoad.None;
            }
            // The first crate's load stands for all of them; Aimed keeps other loads off a pallet
            // that is already loaded.
            var load = loaded[0].load;
            // Rules.Roped receives the slot count, the number of distinct slots filled and the
            // number of nailed crates. Distinct stops two crates in one slot from counting twice.
            return Rules.Roped(Rules.LoadSlots(load, IsHalf(pallet)).Length,
                loaded.Select(crate => crate.slot).Distinct().Count(),
                loaded.Count(crate => crate.item.nailed))
                ? load : Rules.PalletLoad.None;
        }

        // The prefab child holding the lashing mesh; the meshes are built once per load and shared.
        internal const string RopesName = "CalneNia pallet ropes";
        /// <summary>
        /// Keyed by load and half flag, so full and half pallets get separate lashing. Each mesh is
        /// built once and shared by every pallet with that key.
        /// </summary>
        private static readonly Dictionary<(Rules.PalletLoad load, bool half), Mesh> ropeMeshes =
            new Dictionary<(Rules.PalletLoad load, bool half), Mesh>();

        // Lashing along the rope loops of a load: a square tube along every edge, capped at both ends.
        internal static Mesh RopeMesh(Rules.PalletLoad load, bool half = false)
        {
            if (ropeMeshes.TryGetValue((load, half), out var cached))
            {
                return cached;
            }
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var indices = new List<int>();
            // Half the rope's thickness, making the tube 0.025 units across.
            const float half_width = Rules.RopeHalf;
            foreach (var loop in Rules.RopeLoops(load, half))
            {
                for (int i = 0; i < loop.Length; i++)
                {
                    var from = loop[i];
                    // The modulo closes each loop by joining the last point back to the first.
                    var to = loop[(i + 1) % loop.Length];

                    // The ends are extended by one width so neighbouring edges meet at the corner.
                    var along = (to - from).normalized;
                    from -= along * half_width;
                    to += along * half_width;
                    // The helper axis becomes forward when an edge is nearly vertical, since
                    // crossing with a near-parallel up would give an almost zero vector.
                    var tangent = Vector3.Cross(along, Mathf.Abs(along.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                    var bitangent = Vector3.Cross(tangent, along);
                    // Four sides, each a quad whose outward normal is a quarter turn from the
                    // last, so together they wrap the edge.
                    foreach (var (normal, side) in new[]
                    {
                        (tangent, bitangent), (bitangent, -tangent), (-tangent, -bitangent), (-bitangent, tangent),
                    })
                    {
                        var first = vertices.Count;
                        // Corners are offset by normal plus or minus side, each scaled by the half
                        // width, which makes a square of side 0.025 around the edge.
                        vertices.Add(from + (normal + side) * half_width);
                        vertices.Add(from + (normal - side) * half_width);
                        vertices.Add(to + (normal - side) * half_width);
                        vertices.Add(to + (normal + side) * half_width);
                        for (int k = 0; k < 4; k++)
                        {
                            // The four corners of a side share its normal, so the tube shades with
                            // hard edges.
                            normals.Add(normal);
                        }
                        // Two triangles per quad, sharing the first corner.
                        indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                    }

                    // And an end cap, so the tube is not open at both ends.
                    foreach (var (point, normal) in new[] { (from, -along), (to, along) })
                    {
                        var first = vertices.Count;
                        // The cap corners go around the square in order, so the two triangles
                        // below fill it.
                        foreach (var (v, w) in new[] { (1, 1), (1, -1), (-1, -1), (-1, 1) })
                        {
                            vertices.Add(point + (tangent * v + bitangent * w) * half_width);
                            normals.Add(normal);
                        }
                        // Wound so the cap faces outward.
                        if (normal == along)
                        {
                            indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                        }
                        else
                        {
                            indices.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
                        }
                    }
                }
            }
            var mesh = new Mesh { name = (half ? "half pallet ropes " : "wood pallet ropes ") + load };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            // Every vertex gets the same UV, so the whole rope samples a single texel of its
            // material.
            mesh.SetUVs(0, Enumerable.Repeat(new Vector2(0.01f, 0.01f), vertices.Count).ToList());
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            // The new mesh is stored in the cache and returned in one step.
            return ropeMeshes[(load, half)] = mesh;
        }

        /// <summary>
        /// Turn this pallet's lashing on or off against the load it carries.
        /// </summary>
        internal static void ShowRopes(ShipItem pallet, Rules.PalletLoad load)
        {
            // A pallet without the ropes child is left alone.
            var ropes = pallet ? pallet.transform.Find(RopesName) : null;
            if (!ropes)
            {
                return;
            }
            bool roped = load != Rules.PalletLoad.None;
            if (roped)
            {
                var filter = ropes.GetComponent<MeshFilter>();
                // The filter's mesh is swapped only when the load or the half flag has changed.
                var mesh = RopeMesh(load, IsHalf(pallet));
                if (filter.sharedMesh != mesh)
                {
                    filter.sharedMesh = mesh;
                }
            }
            // SetActive is called only when the state actually changes.
            if (ropes.gameObject.activeSelf != roped)
            {
                ropes.gameObject.SetActive(roped);
            }
        }

        // --------------------------------------------------------------------------------------
        // The load moving with the pallet it is on.

        // Pallet -> what it is carrying.
        private static readonly Dictionary<ShipItem, List<Rider>> carried = new Dictionary<ShipItem, List<Rider>>();

        // A crate's position and turn in the pallet's frame, and the collisions ignored while it rides.
        internal sealed class Rider
        {
            public ShipItem crate;
            public Vector3 at;
            public Quaternion turn;
            /// <summary>
            /// Collider pairs stored flat, two entries per pair, so Unride can undo each
            /// IgnoreCollision call.
            /// </summary>
            public List<Collider> ignored;
        }

        /// <summary>
        /// The pallets that Aimed and OnPallet search.
        /// </summary>
        internal static readonly HashSet<ShipItem> Live = new HashSet<ShipItem>();
        /// <summary>
        /// Every crate riding any pallet right now, used by Riding and Removed.
        /// </summary>
        private static readonly HashSet<ShipItem> riders = new HashSet<ShipItem>();
        /// <summary>
        /// Maps a rider's rigidbody copy to the pallet carrying it, so AfterStep can spot rider
        /// copies without searching.
        /// </summary>
        private static readonly Dictionary<ItemRigidbody, ShipItem> riderCopies = new Dictionary<ItemRigidbody, ShipItem>();

        internal static bool Riding(ShipItem crate) =>
            crate && riders.Contains(crate);

        /// <summary>What a pallet is carrying right now.</summary>
        internal static List<Rider> Riders(ShipItem pallet) =>
            pallet && carried.TryGetValue(pallet, out var riders) ? riders : null;

        /// <summary>Whether any pallet is carrying anything right now.</summary>
        internal static bool Carrying
        {
            // True until End has emptied the table for every pallet.
            get => carried.Count > 0;
        }

        // Picked up: the crates that ride the pallet are carried with it, the rest are let go.
        internal static void PickedUp(ShipItem item)
        {
            if (!IsPallet(item))
            {
                // Any other item: if it is an attached cargo crate, TakenOff detaches it.
                TakenOff(item);
                return;
            }
            // Unsold pallets, or ones without a rigidbody copy, carry nothing. After this, any
            // earlier riders are ended first, so a pallet picked up again leaves no stale riders
            // or ignored collisions behind.
            if (!item.sold || !item.itemRigidbodyC)
            {
                return;
            }
            // Whatever it was carrying before.
            End(item);
            var riders = new List<Rider>();
            int letGo = 0;
            // Setting any and using the looser PickupMatch also catches crates that are unattached
            // or slightly out of place.
            foreach (var (crate, load, slot) in Loaded(item, any: true, within: PickupMatch))
            {
                if (!Rides(crate))
                {
                    // Crates the rules do not let ride are detached and stay where they are.
                    crate.itemRigidbodyC.attached = false;
                    letGo++;
                    continue;
                }
                // As it sits on the pallet, in the pallet's own frame.
                var pose = SlotPose(crate, load, slot, IsHalf(item));
                // The crate is stored at its exact slot pose, not where it currently is, so a
                // slightly shifted crate rides in its proper place.
                var rider = new Rider { crate = crate, at = pose.position, turn = pose.rotation, ignored = new List<Collider>() };
                // It does not collide with the pallet while it rides; undone in Unride.
                foreach (var own in crate.itemRigidbodyC.GetComponentsInChildren<Collider>(true))
                {
                    // Every pair of crate and pallet colliders is ignored, inactive ones included.
                    foreach (var other in item.itemRigidbodyC.GetComponentsInChildren<Collider>(true))
                    {
                        if (own && other)
                        {
                            Physics.IgnoreCollision(own, other, true);
                            rider.ignored.Add(own);
                            rider.ignored.Add(other);
                        }
                    }
                }
                riders.Add(rider);
                WoodPallets.riders.Add(crate);
                // Keyed by the rigidbody copy, which is what AfterStep is called with.
                riderCopies[crate.itemRigidbodyC] = item;
            }
            var mark = item.GetComponent<PalletMark>();
            if (mark)
            {
                // Unnailed crates remembered from snapping are also released, according to LetGo's
                // rules.
                letGo += LetGo(item, mark.SnappedCrates);
            }
            if (riders.Count > 0)
            {
                carried[item] = riders;
                // Subscribes only once; Render then runs before every frame is drawn.
                Hook();
            }
            if (riders.Count + letGo > 0)
            {
                Plugin.Log?.LogInfo("Wood pallet picked up with " + riders.Count + " crate(s)"
                    + (letGo > 0 ? "; " + letGo + " not nailed let go" : "") + ".");
            }
        }

        // Let go of the remembered crates the rules say to release, and forget those no longer in
        // their slots, no longer attached, held or nailed.
        internal static int LetGo(ShipItem pallet, List<ShipItem> snapped)
        {
            // With CargoNailToMove off, nothing is let go and the remembered list is emptied.
            if (!(Settings.CargoNailToMove?.Value ?? true))
            {
                snapped.Clear();
                return 0;
            }
            int letGo = 0;
            // Walks backwards so that RemoveAt does not skip any entry.
            for (int i = snapped.Count - 1; i >= 0; i--)
            {
                var crate = snapped[i];
                var body = crate ? crate.itemRigidbodyC : null;
                // Tested with the looser PickupMatch. A destroyed crate has no body, so it is
                // neither let go nor kept.
                var inSlot = body && SlotOf(pallet, crate, LoadOf(crate), PickupMatch) >= 0;
                // Rules.PalletLetsGo decides from attached, held, whether the crate is in a slot
                // here or on any pallet, and nailed.
                if (body && Rules.PalletLetsGo(body.attached, crate.held, inSlot || OnPallet(crate), crate.nailed, true))
                {
                    body.attached = false;
                    letGo++;
                }
                // A crate is dropped from the list when it is out of its slot, no longer attached
                // (including one just let go above), held or nailed. A crate still attached in its
                // slot is kept for next time.
                if (!inSlot || !body.attached || crate.held || crate.nailed)
                {
                    snapped.RemoveAt(i);
                }
            }
            return letGo;
        }

        // Remember an attached crate that is not nailed or held as sitting on the pallet.
        internal static void Remember(List<ShipItem> snapped, ShipItem crate)
        {
            // The Contains check keeps each crate in the list at most once.
            if ((Settings.CargoNailToMove?.Value ?? true) && crate && !crate.nailed && !crate.held
                && crate.itemRigidbodyC && crate.itemRigidbodyC.attached && !snapped.Contains(crate))
            {
                snapped.Add(crate);
            }
        }

        // The pallet moved or turned: let go of anything left behind, and keep what is on it now.
        internal static int Moved(ShipItem pallet, List<ShipItem> snapped, List<(ShipItem item, Rules.PalletLoad load, int slot)> loaded)
        {
            // LetGo runs before Remember, so crates let go now are not added back, while crates
            // still in slots are remembered afresh.
            var letGo = LetGo(pallet, snapped);
            foreach (var (crate, _, _) in loaded)
            {
                Remember(snapped, crate);
            }
            if (letGo > 0)
            {
                Plugin.Log?.LogInfo("Wood pallet moved: " + letGo + " crate(s) not nailed let go.");
            }
            return letGo;
        }

        // An attached cargo crate picked up: take it off its slot rather than leaving it attached.
        internal static void TakenOff(ShipItem item)
        {
            var body = item ? item.itemRigidbodyC : null;
            // Only attached cargo crates are taken off; wall attachments and items in a stove are
            // left alone.
            if (!body || !body.attached || item.wallAttachment || body.inStove || LoadOf(item) == Rules.PalletLoad.None)
            {
                return;
            }
            body.attached = false;
            Plugin.Log?.LogInfo("Wood pallet: " + item.name + " taken off its slot.");
        }

        // After a rigidbody's step: a riding crate's colliders are triggers while its pallet is held,
        // and a carrying pallet moves its riders.
        internal static void AfterStep(ItemRigidbody copy)
        {
            // A rider copy returns early here, so a crate being carried is never also handled as a
            // carrying pallet.
            if (riderCopies.TryGetValue(copy, out var pallet))
            {
                // A destroyed pallet counts as held, so its riders' colliders stay triggers.
                var held = !pallet || pallet.held;
                // copyColliders is refilled on every call.
                copy.GetComponentsInChildren<Collider>(true, copyColliders);
                foreach (var collider in copyColliders)
                {
                    if (collider && collider.isTrigger != held)
                    {
                        // isTrigger is written only when it changes.
                        collider.isTrigger = held;
                    }
                }
                return;
            }
            var item = copy.GetShipItem();
            if (item && carried.ContainsKey(item))
            {
                // Only pallets with riders move anything.
                Follow(item);
            }
        }

        private static readonly List<Collider> copyColliders = new List<Collider>();

        private static void Follow(ShipItem pallet)
        {
            var riders = carried[pallet];
            // Riders that are gone, held, or no longer allowed to ride are dropped. Those still
            // lying loose are detached where they are.
            riders.RemoveAll(r =>
            {
                if (r.crate && r.crate.itemRigidbodyC && !r.crate.held && Rides(r.crate))
                {
                    return false;
                }
                // Let go where it was.
                if (r.crate && r.crate.itemRigidbodyC && !r.crate.held)
                {
                    r.crate.itemRigidbodyC.attached = false;
                }
                Unride(r);
                return true;
            });
            // With no riders left, the pallet stops carrying.
            if (riders.Count == 0)
            {
                End(pallet);
                return;
            }
            var root = pallet.transform;
            var boat = pallet.currentActualBoat;
            foreach (var r in riders)
            {
                var crate = r.crate;
                // The pose comes from the stored slot offset, so riders stay fixed to the pallet
                // however it moves.
                var position = root.TransformPoint(r.at);
                var turn = root.rotation * r.turn;
                crate.transform.SetPositionAndRotation(position, turn);
                // Onto the pallet's boat and off another's.
                if (crate.currentActualBoat != boat)
                {
                    // Board hands the crate to PoleCarry.ChangeShip, with a log prefix.
                    Board(crate, pallet);
                }
                var body = crate.itemRigidbodyC;
                // On a boat the body is placed relative to the boat's walk collider.
                if (PoleBrace.onBoat(body) && crate.currentActualBoat && crate.currentWalkCol)
                {
                    // The world pose is taken into the boat's local space, then out through the
                    // walk collider's transform; the rotation is treated the same way.
                    body.transform.SetPositionAndRotation(
                        crate.currentWalkCol.TransformPoint(crate.currentActualBoat.InverseTransformPoint(position)),
                        crate.currentWalkCol.rotation * (Quaternion.Inverse(crate.currentActualBoat.rotation) * turn));
                }
                else
                {
                    // Off a boat, the rigidbody copy simply takes the world pose.
                    body.transform.SetPositionAndRotation(position, turn);
                }
            }
            // Put down and nailed: the ride is over.
            if (!pallet.held && pallet.nailed)
            {
                // Once the pallet is set down and nailed, its crates stay where Follow last put
                // them.
                End(pallet);
            }
        }

        // The crate changes boats with the pallet.
        private static void Board(ShipItem crate, ShipItem pallet)
        {
            PoleCarry.ChangeShip(crate, pallet, "Wood pallet: " + crate.name);
        }

        private static void Hook()
        {
            // Guards against subscribing Render twice. It stays subscribed even after nothing is
            // carried.
            if (hooked)
            {
                return;
            }
            Application.onBeforeRender += Render;
            hooked = true;
        }

        // Before rendering, keep the riders of a held pallet where they sit on it.
        private static void Render()
        {
            foreach (var entry in carried)
            {
                var pallet = entry.Key;
                // Pallets that are not held are left to Follow.
                if (!pallet || !pallet.held)
                {
                    continue;
                }
                var root = pallet.transform;
                foreach (var r in entry.Value)
                {
                    if (r.crate)
                    {
                        // Only the crate's transform is set, not its rigidbody copy, so this keeps
                        // what is drawn in line with the held pallet.
                        r.crate.transform.SetPositionAndRotation(
                            root.TransformPoint(r.at), root.rotation * r.turn);
                    }
                }
            }
        }

        private static void Unride(Rider r)
        {
            // ReferenceEquals tests for a true null only. A destroyed crate gets through, so its
            // entries can still be cleaned up.
            if (r == null || ReferenceEquals(r.crate, null))
            {
                return;
            }
            var item = r.crate;
            riders.Remove(item);
            // Unity's bool test is false for a destroyed crate or body, and then its key cannot be
            // looked up.
            if (item && item.itemRigidbodyC)
            {
                riderCopies.Remove(item.itemRigidbodyC);
                // Its colliders are solid again, as AfterStep leaves them under a pallet set down.
                item.itemRigidbodyC.GetComponentsInChildren<Collider>(true, copyColliders);
                foreach (var collider in copyColliders)
                {
                    if (collider)
                    {
                        collider.isTrigger = false;
                    }
                }
            }
            else
            {
                // Sweep the entries whose bodies are destroyed.
                foreach (var gone in riderCopies.Keys.Where(k => !k).ToList())
                {
                    riderCopies.Remove(gone);
                }
            }
            if (r.ignored != null)
            {
                // Pairs are read two at a time, and IgnoreCollision is undone only while both
                // colliders still exist.
                for (int at = 0; at + 1 < r.ignored.Count; at += 2)
                {
                    if (r.ignored[at] && r.ignored[at + 1])
                    {
                        Physics.IgnoreCollision(r.ignored[at], r.ignored[at + 1], false);
                    }
                }
            }
            // Cleared, so a later Unride of the same rider has no pairs left to undo.
            r.ignored = null;
        }

        // Let everything a pallet carries go.
        private static void End(ShipItem pallet)
        {
            if (!carried.TryGetValue(pallet, out var riders))
            {
                return;
            }
            foreach (var r in riders)
            {
                Unride(r);
            }
            carried.Remove(pallet);
        }

        /// <summary>
        /// An item was removed. A pallet lets go of what it carries and what sits in its slots; a
        /// riding crate is taken off the pallet that carries it.
        /// </summary>
        internal static void Removed(ShipItem item)
        {
            if (IsPallet(item))
            {
                if (carried.TryGetValue(item, out var riders))
                {
                    foreach (var r in riders)
                    {
                        if (r.crate)
                        {
                            // Carried crates lose both nailed and attached before End, so nothing
                            // keeps them fixed in place once the pallet is gone.
                            r.crate.nailed = false;
                            if (r.crate.itemRigidbodyC)
                            {
                                r.crate.itemRigidbodyC.attached = false;
                            }
                        }
                    }
                }
                End(item);
                if (item.itemRigidbodyC)
                {
                    // Crates sitting in the slots but not riding are detached too; nailed ones are
                    // left as they are.
                    foreach (var (crate, _, _) in Loaded(item))
                    {
                        if (!crate.nailed && crate.itemRigidbodyC)
                        {
                            crate.itemRigidbodyC.attached = false;
                        }
                    }
                }
                return;
            }
            // A removed crate that is not riding needs nothing done here.
            if (!riders.Contains(item))
            {
                return;
            }
            foreach (var laden in carried.Values)
            {
                // Every pallet's list is searched. A list left empty is ended by Follow on that
                // pallet's next step.
                laden.RemoveAll(r =>
                {
                    if (r.crate != item)
                    {
                        return false;
                    }
                    Unride(r);
                    return true;
                });
            }
        }
    }
}
