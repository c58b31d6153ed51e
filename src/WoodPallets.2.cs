using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalneNia {
    // Wood pallets: large crates are set down in a pallet's slots, and a pallet that is picked up
    // carries the crates nailed in them along.
    internal static class WoodPallets {
        /// <summary>
        /// The prefab directory index the pallet occupies, and the number WoodPlanks.Index must
        /// return for an item to count as a pallet.
        /// </summary>
        internal const int PalletIndex = 645;
        internal const string RopesName = "CalneNia pallet ropes";
        internal static GameObject Template;
        internal static Material Wood;

        // The full pallet's mesh and the half one's.
        internal static Mesh FullMesh;

        internal static Mesh HalfMesh;

        /// <summary>
        /// Distance, in the pallet's own space, within which a crate's pivot counts as lying on a
        /// slot.
        /// </summary>
        internal const float SlotMatch = 0.02f;
        /// <summary>
        /// The looser match used when a pallet is lifted, five times SlotMatch, so a crate slightly
        /// off its slot still rides along.
        /// </summary>
        internal const float PickupMatch = 0.1f;
        /// <summary>
        /// The farthest along the hand's ray a pallet can be aimed at.
        /// </summary>
        internal const float Reach = 2.55f;

        internal static ShipItem GhostPallet;

        /// <summary>
        /// Unity's bool conversion: false while Template is unset or destroyed, so a failed
        /// registration turns every pallet check off.
        /// </summary>
        internal static bool Registered => Template;

        internal static bool IsPallet(ShipItem item) {
            return Registered && WoodPlanks.Index(item) == PalletIndex;
        }

        internal static bool IsHalf(ShipItem item) {
            return IsPallet(item) && Rules.IsHalfMark(item.health);
        }

        // Gives a pallet the mesh, colliders, mass, value and name of a full or a half one.
        internal static void ApplyHalf(ShipItem pallet) {
            // Both meshes must be loaded; without them the pallet is left exactly as it is.
            if (!IsPallet(pallet) || !FullMesh || !HalfMesh) {
                return;
            }
            bool half = IsHalf(pallet);
            Mesh mesh = half ? HalfMesh : FullMesh;
            MeshFilter filter = pallet.GetComponent<MeshFilter>();
            if (filter && filter.sharedMesh != mesh) {
                filter.sharedMesh = mesh;
            }
            // The pickup collider and the body's box collider are fitted to the mesh.
            BoxCollider target = pallet.GetComponent<BoxCollider>();
            if (target) {
                target.size = mesh.bounds.size;
                target.center = mesh.bounds.center;
            }
            ItemRigidbody body = pallet.itemRigidbodyC;
            BoxCollider extra = body ? PoleBrace.boxCol(body) : null;
            if (extra) {
                extra.size = mesh.bounds.size;
                extra.center = mesh.bounds.center;
            }
            // A half pallet is exactly half a full one: 45 / 2 = 22.5 mass and 750 / 2 = 375
            // value.
            pallet.mass = half ? 22.5f : 45f;
            pallet.value = half ? 375 : 750;
            WoodPlanks.Float(pallet);
            pallet.name = half ? "half pallet" : "wood pallet";
            // UpdateMass only runs once the item body has a Rigidbody.
            if (body && body.GetBody()) {
                body.UpdateMass();
            }
        }

        // Makes a pallet a half one. The object stays the same; only its shape and weight change.
        internal static void SetHalf(ShipItem pallet) {
            if (!IsPallet(pallet)) {
                return;
            }
            // This mark must be written before ApplyHalf, which reads IsHalf and so the health
            // value to choose mesh, mass and value.
            pallet.health = -645f;
            ApplyHalf(pallet);
        }

        /// <summary>
        /// Puts the pallet template into the prefab directory once; any later call returns at once.
        /// </summary>
        internal static void Register(PrefabsDirectory directory) {
            if (Registered || !directory || directory.directory == null) {
                return;
            }
            var slots = directory.directory;
            // Another prefab already in slot 645 is left in place, and pallets stay off for the
            // whole session.
            if (slots.Length > PalletIndex && slots[PalletIndex]) {
                Plugin.Log?.LogError("Prefab slot 645 is used by another mod; wood pallets are disabled.");
                return;
            }
            // Slot 217 holds the lumber prefab; its material and its object are the base of the
            // pallet template.
            if (slots.Length <= 217 || !slots[217]) {
                Plugin.Log?.LogError("Lumber prefab missing; wood pallets are disabled.");
                return;
            }
            try {
                GameObject container = new GameObject("CalneNia pallet template");
                // Children of an inactive object stay inactive, so the template never acts in the
                // scene; DontDestroyOnLoad keeps it across scene loads.
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);

                Material lumberMat = slots[217].GetComponent<MeshRenderer>().sharedMaterial;
                // A copy, so darkening it leaves the lumber's own material untouched.
                Material mat = new Material(lumberMat) { name = lumberMat.name + " (pallet)" };
                if (mat.HasProperty("_Color")) {
                    Color c = lumberMat.color;
                    // Each colour channel keeps 85%: a channel of 0.8 becomes 0.68. Alpha is kept.
                    const float darken = 0.85f;
                    mat.color = new Color(c.r * darken, c.g * darken, c.b * darken, c.a);
                }

                Mesh mesh = ObjMesh.Load("CalneNia.Data.wood_pallet.obj", "wood pallet");
                Mesh half = ObjMesh.Load("CalneNia.Data.wood_pallet_half.obj", "half pallet");
                FullMesh = mesh;
                HalfMesh = half;
                GameObject t =
                    WoodPlanks.Template(slots[217], container.transform, "645 wood pallet", mesh, mat,
                        PalletIndex, "wood pallet", 750, 45f, true);
                // The pallet is the thing crates pile on; it is not a trade good.
                UnityEngine.Object.DestroyImmediate(t.GetComponent<Good>());
                t.AddComponent<PalletMark>();

                // Ropes over the load, shown while the load is roped.
                GameObject ropes = new GameObject(RopesName);
                ropes.transform.SetParent(t.transform, false);
                ropes.AddComponent<MeshFilter>();
                ropes.AddComponent<MeshRenderer>().sharedMaterial = lumberMat;
                // Hidden until ShowRopes finds a load to rope.
                ropes.SetActive(false);

                Wood = lumberMat;
                // Grows the directory so index 645 exists: a 600-entry array becomes 646 entries,
                // the first 600 copied over.
                if (slots.Length <= PalletIndex) {
                    var bigger = new GameObject[PalletIndex + 1];
                    Array.Copy(slots, bigger, slots.Length);
                    directory.directory = slots = bigger;
                }
                // Slot and Template are set last, so an exception above leaves nothing registered.
                slots[PalletIndex] = t;
                Template = t;
                Plugin.Log?.LogInfo("Registered wood pallet (645).");
            } catch (Exception e) {
                Template = null;
                Plugin.Log?.LogError("Wood pallet registration failed; wood pallets are disabled. " + e);
            }
        }

        // The kind of load this item is, if it is a large crate at all. A pallet has no Good, so it
        // is never a load.
        internal static Rules.PalletLoad LoadOf(ShipItem item) {
            // Only big items can be loads, and a pallet never is, even on another pallet.
            if (!item || !item.big || IsPallet(item)) {
                return Rules.PalletLoad.None;
            }
            Good good = item.GetComponent<Good>();
            return good ? Rules.LoadOf(good.sizeDescription) : Rules.PalletLoad.None;
        }

        // An item's drawn size in its own space, measured once per prefab from the shared template
        // instead of from the spawned item on every call.
        private static readonly Dictionary<int, Bounds> drawn = new Dictionary<int, Bounds>();

        /// <summary>
        /// Keyed by prefab index; an item with no directory entry is measured from itself.
        /// </summary>
        private static Bounds Drawn(ShipItem item) {
            int index = WoodPlanks.Index(item);
            if (drawn.TryGetValue(index, out Bounds cached)) {
                return cached;
            }
            GameObject source = PrefabsDirectory.instance && index >= 0 && index < PrefabsDirectory.instance.directory.Length
                && PrefabsDirectory.instance.directory[index]
                ? PrefabsDirectory.instance.directory[index] : item.gameObject;
            // Every mesh is brought into the root's own space, so the result does not depend on
            // where the item stands.
            Matrix4x4 toLocal = source.transform.worldToLocalMatrix;
            bool any = false;
            Bounds bounds = new Bounds();
            // Inactive children count too; only meshes with a renderer are measured. With none,
            // the bounds are zero-sized at the origin.
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true)) {
                if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>()) {
                    continue;
                }
                Bounds b = filter.sharedMesh.bounds;
                Matrix4x4 local = toLocal * filter.transform.localToWorldMatrix;
                // Bits 0, 1 and 2 of the corner number pick the sign along x, y and z, so 0 to 7
                // walks all eight box corners.
                for (int corner = 0; corner < 8; corner++) {
                    Vector3 point = local.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    if (!any) {
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    } else {
                        bounds.Encapsulate(point);
                    }
                }
            }
            drawn[index] = bounds;
            return bounds;
        }

        // Where a crate's pivot should be, in the pallet's own space, so that the crate lies turned
        // to its slot and centred on it.
        internal static Pose SlotPose(ShipItem item, Rules.PalletLoad load, int slot, bool half) {
            // Axis numbers: 0 is x, 1 is y, and any other number is z.
            Vector3 Axis(int k) => k == 1 ? Vector3.up : (k == 0 ? Vector3.right : Vector3.forward);
            Bounds b = Drawn(item);
            var (wide, deep) = Rules.LoadAxes(b.size, Rules.LoadSize(load, half));
            Quaternion r = Quaternion.LookRotation(Axis(wide), Axis(deep));
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            for (int corner = 0; corner < 8; corner++) {
                Vector3 p = r * (b.center + Vector3.Scale(b.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            // Middle in x and z but the bottom in y, so the crate's underside, not its middle, is
            // set on the slot.
            Vector3 centre = new Vector3((min.x + max.x) / 2f, min.y, (min.z + max.z) / 2f);
            // A little above the slot, so the crate settles onto it.
            return new Pose(Rules.LoadSlots(load, half)[slot] + new Vector3(0, 0.25f, 0) - centre, r);
        }

        internal static Pose World(ShipItem pallet, Pose local) {
            return new Pose(pallet.transform.TransformPoint(local.position), pallet.transform.rotation * local.rotation);
        }

        // The large crates near this pallet whose pivot lies on one of its slots.
        internal static List<(ShipItem crate, Rules.PalletLoad load, int slot)> Loaded(ShipItem pallet, bool any = false, float within = SlotMatch) {
            var found = new List<(ShipItem, Rules.PalletLoad, int)>();
            if (!pallet || !pallet.itemRigidbodyC) {
                return found;
            }
            // Walks every saveable prefab in the scene, so each call costs in proportion to the
            // whole save.
            List<SaveablePrefab> all = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (all == null) {
                return found;
            }
            Vector3 at = pallet.transform.position;
            foreach (SaveablePrefab prefab in all) {
                // Only items within 2 units of the pallet's pivot (squared distance 4) are looked
                // at.
                if (!prefab || (prefab.transform.position - at).sqrMagnitude > 4f) {
                    continue;
                }
                ShipItem crate = prefab.GetComponent<ShipItem>();
                if (!crate || crate == pallet || crate.held || !crate.itemRigidbodyC) {
                    continue;
                }
                if (!any && !crate.nailed && !crate.itemRigidbodyC.attached) {
                    continue;
                }
                Rules.PalletLoad load = LoadOf(crate);
                if (load == Rules.PalletLoad.None) {
                    continue;
                }
                int slot = SlotOf(pallet, crate, load, within);
                if (slot >= 0) {
                    found.Add((crate, load, slot));
                }
            }
            return found;
        }

        internal static int SlotOf(ShipItem pallet, ShipItem crate, Rules.PalletLoad load, float within = SlotMatch) {
            Vector3 local = pallet.transform.InverseTransformPoint(crate.transform.position);
            bool half = IsHalf(pallet);
            var slots = Rules.LoadSlots(load, half);
            for (int i = 0; i < slots.Length; i++) {
                // The first slot whose pose the pivot matches wins; -1 when none does.
                if ((SlotPose(crate, load, i, half).position - local).magnitude < within) {
                    return i;
                }
            }
            return -1;
        }

        // The free slot the held crate is aimed at, on the nailed pallet it is aimed at, and which pallet
        // that is; otherwise nothing.
        internal static ShipItem Aimed(ShipItem held, out int slot) {
            slot = -1;
            GoPointer hand = held ? held.held : null;
            // Only an item in a hand and already bought can be aimed.
            if (!hand || !held.sold) {
                return null;
            }
            Rules.PalletLoad load = LoadOf(held);
            if (load == Rules.PalletLoad.None) {
                return null;
            }
            Ray eye = new Ray(hand.transform.position, hand.transform.forward);
            ShipItem hit = null;
            float at = Reach;
            // Each hit shortens the reach to its entry distance, so the nearest pallet along the
            // ray wins.
            foreach (ShipItem pallet in Live) {
                if (!pallet || !pallet.sold || !pallet.nailed || pallet.held) {
                    continue;
                }
                BoxCollider col = pallet.GetComponent<BoxCollider>();
                if (!col) {
                    continue;
                }
                // The ray is tested against the pallet's box raised by a large crate's height, so
                // aiming where the crate would stand counts too.
                float deck = Rules.LoadSize(Rules.PalletLoad.LargeCrate, false).y;
                Vector3 centre = col.center + new Vector3(0f, deck / 2f, 0f);
                Vector3 half = col.size / 2f + new Vector3(0f, deck / 2f, 0f);
                if (Enter(pallet.transform, centre, half, eye, at, out float entry)) {
                    hit = pallet;
                    at = entry;
                }
            }
            if (!hit) {
                return null;
            }
            // A pallet carries one kind of crate; another kind must be taken off first.
            var found = Loaded(hit);
            // The kind is taken from the first crate found.
            if (found.Count > 0 && found[0].load != load) {
                return null;
            }
            var slots = Rules.LoadSlots(load, IsHalf(hit));
            // The lowest-numbered free slot is chosen, wherever on the pallet the ray lands.
            for (int i = 0; i < slots.Length; i++) {
                if (!found.Any(x => x.slot == i)) {
                    slot = i;
                    return hit;
                }
            }
            // Every slot is taken.
            return null;
        }

        // Where a ray first meets a box given in a transform's own space, within reach, and how far along it.
        private static bool Enter(Transform t, Vector3 centre, Vector3 half, Ray eye, float reach, out float at) {
            Vector3 origin = t.InverseTransformPoint(eye.origin) - centre;
            Vector3 direction = t.InverseTransformDirection(eye.direction);
            // Starting near at 0 ignores the part of the ray behind the hand; a hand inside the
            // box gives 0.
            float near = 0f, far = reach;
            at = 0f;
            for (int axis = 0; axis < 3; axis++) {
                // A ray parallel to this pair of faces misses unless it starts between them.
                if (Mathf.Abs(direction[axis]) < 1e-6f) {
                    if (Mathf.Abs(origin[axis]) > half[axis]) {
                        return false;
                    }
                    continue;
                }
                float a = (-half[axis] - origin[axis]) / direction[axis], b = (half[axis] - origin[axis]) / direction[axis];
                // A negative direction yields the far face first, so the two are swapped.
                if (a > b) {
                    (a, b) = (b, a);
                }
                near = Mathf.Max(near, a);
                far = Mathf.Min(far, b);
                if (near > far) {
                    return false;
                }
            }
            at = near;
            return true;
        }

        // Lines a dropped crate up in the free slot of the pallet it is aimed at. A crate dropped
        // elsewhere is left as it falls.
        internal static bool Snap(ShipItem crate, GoPointer pointer) {
            // Only the pointer that actually holds the crate may drop it, and only during play.
            if (!crate || !pointer || crate.held != pointer || !GameState.playing) {
                return false;
            }
            // Aimed needs the crate still in the hand, so slot and pose are found before it is let
            // go.
            ShipItem pallet = Aimed(crate, out int slot);
            if (!pallet) {
                return false;
            }
            Pose pose = World(pallet, SlotPose(crate, LoadOf(crate), slot, IsHalf(pallet)));
            crate.OnDrop(); // the pointer lets go of it, as for any other item
            pointer.DropItem();
            // A crate put on a pallet on another boat moves to that boat.
            if (crate.currentActualBoat != pallet.currentActualBoat) {
                try {
                    if (crate.currentActualBoat) {
                        // ExitBoat and EnterBoat are private and reached by reflection.
                        exitBoat.Invoke(crate, null);
                    }
                    Collider to = pallet.currentActualBoat ? Fields.Get<Collider>(pallet, "currentBoatCollider") : null;
                    if (to) {
                        enterBoat.Invoke(crate, new object[] { to });
                    }
                } catch (Exception e) {
                    // Reflection wraps what the method throws, so the inner exception holds the
                    // real message.
                    Plugin.Log?.LogWarning("Wood pallet: " + crate.name + " could not change boat: " + (e.InnerException ?? e).Message);
                }
            }
            if (crate.itemRigidbodyC) {
                // Set before Place, so the crate is held in its slot from the first physics step.
                crate.itemRigidbodyC.attached = true; // dropped on the pallet counts as placed
            }
            Place(crate, pose);
            if (UISoundPlayer.instance) {
                UISoundPlayer.instance.PlayUISound(UISounds.MetalDrop, 1f, 0.6f);
            }
            Plugin.Log?.LogInfo("Wood pallet: " + crate.name + " put in slot " + slot + " (" + LoadOf(crate) + ").");
            return true;
        }

        // Whether the item's body stands on a wood pallet, looking straight down from it.
        internal static bool StandsOnPallet(ShipItem item) {
            Transform t = item && item.itemRigidbodyC ? item.itemRigidbodyC.transform : null;
            if (!t || IsPallet(item) || !Physics.Raycast(t.position, Vector3.down, out RaycastHit hit, 4f, ~0)) {
                return false;
            }
            // The hit collider may sit on the item body rather than under the item, so the body is
            // asked for its item.
            ShipItem below = hit.collider.GetComponentInParent<ShipItem>();
            if (!below) {
                ItemRigidbody b = hit.collider.GetComponentInParent<ItemRigidbody>();
                below = b ? b.GetShipItem() : null;
            }
            return IsPallet(below);
        }

        internal static bool Snapped(ShipItem crate) {
            return crate && crate.sold && !crate.held && crate.itemRigidbodyC && crate.itemRigidbodyC.attached
                && LoadOf(crate) != Rules.PalletLoad.None && OnPallet(crate);
        }

        // A pallet that is set down nailed holds the crates that sit on its slots again.
        internal static void Rehold(ShipItem pallet) {
            if (!pallet || !pallet.nailed || pallet.held) {
                return;
            }
            int rehold = 0;
            // Here any is true: the crates found are exactly those whose attached flag was lost.
            foreach (var (crate, _, _) in Loaded(pallet, true, SlotMatch)) {
                if (crate.itemRigidbodyC && !crate.itemRigidbodyC.attached) {
                    crate.itemRigidbodyC.attached = true;
                    rehold++;
                }
            }
            if (rehold > 0) {
                Plugin.Log?.LogInfo("Wood pallet: " + rehold + " crate(s) held in their slots again.");
            }
        }

        // Moves an item and its physics body together, so the next physics step does not drag it
        // back to where its body was.
        internal static void Place(ShipItem item, Pose pose) {
            item.transform.SetPositionAndRotation(pose.position, pose.rotation);
            ItemRigidbody body = item.itemRigidbodyC;
            if (!body) {
                return;
            }
            // Otherwise the body would be left where the boat's walk collider copy has it.
            if (item.currentActualBoat && item.currentWalkCol) {
                // On a boat the body follows the walk collider's copy of the boat.
                body.ForceRigidbodyToWalkCol();
            } else {
                body.transform.SetPositionAndRotation(pose.position, pose.rotation);
            }
            Rigidbody rb = body.GetBody();
            if (rb) {
                // The Rigidbody's pose is set directly so the next step starts from the new place.
                rb.position = body.transform.position;
                rb.rotation = body.transform.rotation;
                // Velocities are only written to a body that physics moves.
                if (!rb.isKinematic) {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }
        }

        // A ghost of the held crate in the slot it is aimed at, drawn for this frame; GhostPallet,
        // GhostSlot and GhostFrame tell where and when.
        internal static int GhostSlot = -1;
        internal static int GhostFrame = -1;

        /// <summary>
        /// Graphics.DrawMesh draws for one frame only, so this must be called every frame the ghost
        /// is to show.
        /// </summary>
        internal static void Ghost(GoPointer pointer) {
            ShipItem held = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (!held || LoadOf(held) == Rules.PalletLoad.None) {
                return;
            }
            ShipItem pallet = Aimed(held, out int slot);
            if (!pallet) {
                return;
            }
            GoPointerTargeter targeter = pointer.GetTargeter();
            Material material = targeter ? targeterMaterial(targeter) : null;
            if (!material) {
                return;
            }
            Pose pose = World(pallet, SlotPose(held, LoadOf(held), slot, IsHalf(pallet)));
            // Undoes the held crate's current pose and applies the slot's, so every child renderer
            // lands where it will sit in the slot.
            Matrix4x4 map = Matrix4x4.TRS(pose.position, pose.rotation, Vector3.one) * held.transform.worldToLocalMatrix;
            // A reused list, so no list is allocated each frame. Only active renderers are drawn.
            held.GetComponentsInChildren(false, ghostRenderers);
            foreach (MeshRenderer renderer in ghostRenderers) {
                Mesh mesh = renderer.enabled && renderer.gameObject.activeInHierarchy ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (!mesh) {
                    continue;
                }
                Matrix4x4 to = map * renderer.transform.localToWorldMatrix;
                for (int sub = 0; sub < mesh.subMeshCount; sub++) {
                    // One draw per submesh, all with the targeter's material.
                    Graphics.DrawMesh(mesh, to, material, 0, null, sub);
                }
            }
            if (!ReferenceEquals(GhostPallet, pallet)) {
                GhostPallet = pallet;
            }
            GhostSlot = slot;
            // GhostFrame equals Time.frameCount only in the frame the ghost was drawn; older
            // values mean no ghost.
            GhostFrame = Time.frameCount;
        }

        // Whether the crate sits on a slot of a nailed pallet near it.
        internal static bool OnPallet(ShipItem crate) {
            Rules.PalletLoad load = LoadOf(crate);
            foreach (ShipItem pallet in Live) {
                if (!pallet || !pallet.nailed) {
                    continue;
                }
                // The cheap distance test runs first and skips the slot search for far pallets.
                if ((pallet.transform.position - crate.transform.position).sqrMagnitude < 4f
                    && SlotOf(pallet, crate, load, SlotMatch) >= 0) {
                    return true;
                }
            }
            return false;
        }

        // The load the pallet's ropes go over, or none when its crates are not to be roped.
        internal static Rules.PalletLoad RopedLoad(ShipItem pallet) {
            var found = Loaded(pallet, false, SlotMatch);
            if (found.Count == 0) {
                return Rules.PalletLoad.None;
            }
            Rules.PalletLoad load = found[0].load;
            // Slots are counted once each, since two crates can match the same slot.
            int filled = found.Select(x => x.slot).Distinct().Count();
            int nailed = found.Count(x => x.crate.nailed);
            if (!Rules.Roped(Rules.LoadSlots(load, IsHalf(pallet)).Length, filled, nailed)) {
                return Rules.PalletLoad.None;
            }
            return load;
        }

        // A thin square rope along each loop of the load, built once per load and pallet size.
        internal static Mesh RopeMesh(Rules.PalletLoad load, bool half = false) {
            // One mesh per load kind and pallet size, kept for the whole session.
            if (ropeMeshes.TryGetValue((load, half), out Mesh cached)) {
                return cached;
            }
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            const float thick = 0.0125f;
            foreach (Vector3[] loop in Rules.RopeLoops(load, half)) {
                for (int i = 0; i < loop.Length; i++) {
                    Vector3 head = loop[i];
                    // The last point joins back to the first, so each loop is closed.
                    Vector3 tail = loop[(i + 1) % loop.Length];
                    Vector3 along = (tail - head).normalized;
                    // Each segment runs a rope's thickness past its points so consecutive segments
                    // overlap at the corners.
                    head -= along * thick;
                    tail += along * thick;
                    // Near vertical, the up vector is swapped for forward, since a cross product
                    // of parallel vectors is zero.
                    Vector3 side = Vector3.Cross(along, Mathf.Abs(along.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                    Vector3 up = Vector3.Cross(side, along);
                    // The four long faces.
                    foreach (var (normal, across) in new[] { (side, up), (up, -side), (-side, -up), (-up, side) }) {
                        // Each face has four vertices of its own so its normal stays flat. The
                        // rope is 2 × 0.0125 = 0.025 across.
                        int first = vertices.Count;
                        vertices.Add(head + (normal + across) * thick);
                        vertices.Add(head + (normal - across) * thick);
                        vertices.Add(tail + (normal - across) * thick);
                        vertices.Add(tail + (normal + across) * thick);
                        for (int k = 0; k < 4; k++) {
                            normals.Add(normal);
                        }
                        triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                    }
                    // The two ends.
                    foreach (var (end, normal) in new[] { (head, -along), (tail, along) }) {
                        int first = vertices.Count;
                        foreach (var (s, u) in new[] { (1, 1), (1, -1), (-1, -1), (-1, 1) }) {
                            vertices.Add(end + (side * s + up * u) * thick);
                            normals.Add(normal);
                        }
                        // The head end's winding is reversed so both end caps face outward.
                        if (normal == along) {
                            triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                        } else {
                            triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
                        }
                    }
                }
            }
            Mesh mesh = new Mesh { name = (half ? "half pallet ropes " : "wood pallet ropes ") + load };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            // Every vertex shares one UV, so the whole rope takes a single spot of the material's
            // texture.
            mesh.SetUVs(0, Enumerable.Repeat(new Vector2(0.01f, 0.01f), vertices.Count).ToList());
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return ropeMeshes[(load, half)] = mesh;
        }

        // Shows the pallet's ropes over the given load, or hides them when there is none.
        internal static void ShowRopes(ShipItem pallet, Rules.PalletLoad load) {
            Transform ropes = pallet ? pallet.transform.Find(RopesName) : null;
            if (!ropes) {
                return;
            }
            bool shown = load != Rules.PalletLoad.None;
            if (shown) {
                MeshFilter filter = ropes.GetComponent<MeshFilter>();
                Mesh mesh = RopeMesh(load, IsHalf(pallet));
                // Written only on change, as is the active state below.
                if (filter.sharedMesh != mesh) {
                    filter.sharedMesh = mesh;
                }
            }
            if (ropes.gameObject.activeSelf != shown) {
                ropes.gameObject.SetActive(shown);
            }
        }

        private static readonly List<MeshRenderer> ghostRenderers = new List<MeshRenderer>();
        private static readonly Dictionary<(Rules.PalletLoad, bool), Mesh> ropeMeshes = new Dictionary<(Rules.PalletLoad, bool), Mesh>();

        private static readonly MethodInfo enterBoat = AccessTools.Method(typeof(ShipItem), "EnterBoat");
        private static readonly MethodInfo exitBoat = AccessTools.Method(typeof(ShipItem), "ExitBoat");
        private static readonly AccessTools.FieldRef<GoPointerTargeter, Material> targeterMaterial = AccessTools.FieldRefAccess<GoPointerTargeter, Material>("targeterMaterial");

        /// <summary>
        /// The pallets Aimed and OnPallet search; destroyed entries are skipped there.
        /// </summary>
        internal static readonly HashSet<ShipItem> Live = new HashSet<ShipItem>();

        // A crate carried along on a picked-up pallet: where it sits on the pallet, how it is turned,
        // and the collider pairs it ignores.
        internal sealed class Rider {
            internal ShipItem crate;
            internal Vector3 at;
            internal Quaternion turn;
            /// <summary>
            /// Flat pairs: entries 2k and 2k + 1 are one collider pair whose collisions are turned
            /// off.
            /// </summary>
            internal List<Collider> ignored;
        }
        /// <summary>
        /// Each carrying pallet and its riders.
        /// </summary>
        private static readonly Dictionary<ShipItem, List<Rider>> carried = new Dictionary<ShipItem, List<Rider>>();
        /// <summary>
        /// A rider's item body to the pallet carrying it, so AfterStep can tell a rider's step from
        /// a pallet's.
        /// </summary>
        private static readonly Dictionary<ItemRigidbody, ShipItem> riderCopies = new Dictionary<ItemRigidbody, ShipItem>();
        private static readonly HashSet<ShipItem> riders = new HashSet<ShipItem>();
        /// <summary>
        /// Whether Render is already subscribed to onBeforeRender; it stays subscribed once added.
        /// </summary>
        private static bool hooked;
        private static readonly List<Collider> copyColliders = new List<Collider>();

        internal static bool Carrying => carried.Count > 0;

        internal static bool Riding(ShipItem crate) {
            return crate && riders.Contains(crate);
        }

        // The crates riding on this pallet now and where each sits in the pallet's own space, or null
        // when none do.
        internal static List<Rider> Riders(ShipItem pallet) {
            return pallet && carried.TryGetValue(pallet, out List<Rider> list) ? list : null;
        }

        // A picked-up pallet takes its nailed crates along as riders that ignore its colliders; the
        // crates on it that are not nailed are let go. Any other item is taken off its slot.
        internal static void PickedUp(ShipItem item) {
            if (!IsPallet(item)) {
                TakenOff(item);
                return;
            }
            if (!item.sold || !item.itemRigidbodyC) {
                return;
            }
            // Any riders from an earlier pickup are let go and their collisions restored before
            // the crates are gathered again.
            End(item);
            var found = new List<Rider>();
            int loose = 0;
            foreach (var load in Loaded(item, false, PickupMatch)) {
                ShipItem crate = load.crate;
                if (!crate.nailed) {
                    crate.itemRigidbodyC.attached = false;
                    loose++;
                    continue;
                }
                // The rider keeps its ideal slot pose, not its current offset, so it moves exactly
                // into its slot.
                Pose l = SlotPose(crate, load.load, load.slot, IsHalf(item));
                var rider = new Rider { crate = crate, at = l.position, turn = l.rotation, ignored = new List<Collider>() };
                // Every collider of the crate's body is paired with every one of the pallet's: m
                // by n pairs, each stored as two entries.
                foreach (Collider mine in crate.itemRigidbodyC.GetComponentsInChildren<Collider>(true)) {
                    foreach (Collider theirs in item.itemRigidbodyC.GetComponentsInChildren<Collider>(true)) {
                        if (mine && theirs) {
                            Physics.IgnoreCollision(mine, theirs, true);
                            rider.ignored.Add(mine);
                            rider.ignored.Add(theirs);
                        }
                    }
                }
                found.Add(rider);
                riders.Add(crate);
                riderCopies[crate.itemRigidbodyC] = item;
            }
            if (found.Count > 0) {
                carried[item] = found;
                Hook();
            }
            if (found.Count + loose > 0) {
                Plugin.Log?.LogInfo("Wood pallet picked up with " + found.Count + " nailed crate(s)" +
                    (loose > 0 ? "; " + loose + " not nailed let go" : "") + ".");
            }
        }

        // A crate lifted off its slot is no longer held there.
        internal static void TakenOff(ShipItem item) {
            ItemRigidbody body = item ? item.itemRigidbodyC : null;
            // Wall-mounted items, items in a stove and items that are not loads keep their
            // attached flag.
            if (!body || !body.attached || item.wallAttachment || body.inStove || LoadOf(item) == Rules.PalletLoad.None) {
                return;
            }
            body.attached = false;
            Plugin.Log?.LogInfo("Wood pallet: " + item.name + " taken off its slot.");
        }

        // Called after an item body's step: a rider's colliders are triggers while its pallet is held,
        // and a carrying pallet moves its riders.
        internal static void AfterStep(ItemRigidbody copy) {
            if (riderCopies.TryGetValue(copy, out ShipItem owner)) {
                // A destroyed owner counts as held, so the rider's colliders stay triggers.
                bool held = !owner || owner.held;
                copy.GetComponentsInChildren(true, copyColliders);
                foreach (Collider c in copyColliders) {
                    if (c && c.isTrigger != held) {
                        c.isTrigger = held;
                    }
                }
                // A rider's body is never a pallet's, so nothing more is done for it.
                return;
            }
            ShipItem pallet = copy.GetShipItem();
            if (pallet && carried.ContainsKey(pallet)) {
                Follow(pallet);
            }
        }

        // Puts each rider where it sits on the pallet's current pose, on the pallet's boat. Riders that
        // are gone, held or no longer nailed drop out.
        private static void Follow(ShipItem pallet) {
            List<Rider> found = carried[pallet];
            found.RemoveAll(r => {
                // Riders that are present, not held and still nailed stay on.
                if (r.crate && r.crate.itemRigidbodyC && !r.crate.held && r.crate.nailed) {
                    return false;
                }
                // A crate still present and not in a hand is let go; one that is held is left to
                // the hand.
                if (r.crate && r.crate.itemRigidbodyC && !r.crate.held) {
                    r.crate.itemRigidbodyC.attached = false;
                }
                Unride(r);
                return true;
            });
            // Nothing left to carry, so the pallet stops carrying.
            if (found.Count == 0) {
                End(pallet);
                return;
            }
            Transform t = pallet.transform;
            Transform boat = pallet.currentActualBoat;
            foreach (Rider r in found) {
                Vector3 position = t.TransformPoint(r.at);
                Quaternion turned = t.rotation * r.turn;
                r.crate.transform.SetPositionAndRotation(position, turned);
                if (r.crate.currentActualBoat != boat) {
                    Board(r.crate, pallet);
                }
                ItemRigidbody body = r.crate.itemRigidbodyC;
                // On a boat the body follows the walk collider's copy of the boat, mapped through
                // the boat's pose into the copy's.
                if (PoleBrace.onBoat(body) && r.crate.currentActualBoat && r.crate.currentWalkCol) {
                    // On a boat the body follows the walk collider's copy of the boat.
                    body.transform.SetPositionAndRotation(r.crate.currentWalkCol.TransformPoint(
                            r.crate.currentActualBoat.InverseTransformPoint(position)),
                        r.crate.currentWalkCol.rotation * (Quaternion.Inverse(r.crate.currentActualBoat.rotation) * turned));
                } else {
                    body.transform.SetPositionAndRotation(position, turned);
                }
            }
            // A pallet that is set down nailed again stops carrying.
            if (!pallet.held && pallet.nailed) {
                // The riders have been moved once more to their final place before the carry ends.
                End(pallet);
            }
        }

        // Moves the crate onto the pallet's boat.
        private static void Board(ShipItem crate, ShipItem pallet) {
            PoleCarry.ChangeShip(crate, pallet, "Wood pallet: " + crate.name);
        }

        // Before each frame is drawn, the crates on a held pallet are put where the pallet is drawn.
        private static void Hook() {
            if (hooked) {
                return;
            }
            Application.onBeforeRender += Render;
            hooked = true;
        }

        private static void Render() {
            foreach (var pair in carried) {
                // Only held pallets are moved here; a set-down one moves its riders in Follow.
                if (!pair.Key || !pair.Key.held) {
                    continue;
                }
                Transform t = pair.Key.transform;
                foreach (Rider r in pair.Value) {
                    if (r.crate) {
                        r.crate.transform.SetPositionAndRotation(t.TransformPoint(r.at), t.rotation * r.turn);
                    }
                }
            }
        }

        private static void Unride(Rider r) {
            // A destroyed crate still compares unequal to a real null here, so it is still taken
            // out of the sets below.
            if (r == null || ReferenceEquals(r.crate, null)) {
                return;
            }
            riders.Remove(r.crate);
            if (r.crate && r.crate.itemRigidbodyC) {
                riderCopies.Remove(r.crate.itemRigidbodyC);
                // Its colliders are solid again, as AfterStep leaves them under a pallet set down.
                r.crate.itemRigidbodyC.GetComponentsInChildren(true, copyColliders);
                foreach (Collider c in copyColliders) {
                    if (c) {
                        c.isTrigger = false;
                    }
                }
            } else {
                // A destroyed crate's body cannot be looked up, so every destroyed key is swept.
                foreach (ItemRigidbody stale in riderCopies.Keys.Where(k => !k).ToList()) {
                    riderCopies.Remove(stale);
                }
            }
            if (r.ignored != null) {
                // Walks the flat list two at a time, turning each pair's collisions back on.
                for (int i = 0; i + 1 < r.ignored.Count; i += 2) {
                    if (r.ignored[i] && r.ignored[i + 1]) {
                        Physics.IgnoreCollision(r.ignored[i], r.ignored[i + 1], false);
                    }
                }
            }
            r.ignored = null;
        }

        private static void End(ShipItem pallet) {
            if (!carried.TryGetValue(pallet, out List<Rider> found)) {
                return;
            }
            foreach (Rider r in found) {
                Unride(r);
            }
            carried.Remove(pallet);
        }

        // When an item is removed: a removed crate comes out of its pallet's list; a removed pallet
        // lets go of its riders and of the crates on its slots.
        internal static void Removed(ShipItem item) {
            // Riders are un-nailed and let go before End, which clears the pallet's list.
            if (IsPallet(item)) {
                if (carried.TryGetValue(item, out List<Rider> found)) {
                    foreach (Rider r in found) {
                        if (r.crate) {
                            r.crate.nailed = false;
                            if (r.crate.itemRigidbodyC) {
                                r.crate.itemRigidbodyC.attached = false;
                            }
                        }
                    }
                }
                End(item);
                if (item.itemRigidbodyC) {
                    // Crates sitting on its slots that are not nailed are let go too; nailed ones
                    // keep their flag.
                    foreach (var load in Loaded(item, false, SlotMatch)) {
                        if (!load.crate.nailed && load.crate.itemRigidbodyC) {
                            load.crate.itemRigidbodyC.attached = false;
                        }
                    }
                }
            } else if (riders.Contains(item)) {
                // The crate is dropped from every list; a list left empty ends at that pallet's
                // next Follow.
                foreach (List<Rider> list in carried.Values) {
                    list.RemoveAll(r => {
                        if (r.crate != item) {
                            return false;
                        }
                        Unride(r);
                        return true;
                    });
                }
            }
        }
    }
}
