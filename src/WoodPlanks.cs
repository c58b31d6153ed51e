/*
 * Builds the wood plank and plank bundle prefabs and their meshes, and carries what a plank does
 * beyond the rod handling in WoodPoles: its shape, look, mode, table use, unbundling and hull
 * repair. A plank's look, length, width or grid, thickness and end flag are coded in the item's
 * health by Rules.PlankCode, so SetShape rewrites the health, mesh, colliders, mass and floating
 * together. In end (placement) mode the mesh runs along -z from its origin like a pole's, so the
 * rod code can hold, lean and snap it; otherwise the length runs along x, the width along y and
 * the thickness along z. Template is the shared prefab builder the poles and pallets use as well.
 * The unbundle ask and the hammer session are static and belong to one item at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Crest;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    /// <summary>
    /// The wood plank item and its bundle: their prefabs and meshes, the plank's coded shape and
    /// look, the mode key, nailed planks as tables, unbundling, hull repair with the hammer, and the
    /// shared template builder.
    /// </summary>
    internal static class WoodPlanks
    {
        /// <summary>
        /// The prefab directory slot the plank takes. Register gives up if another prefab already
        /// holds it.
        /// </summary>
        internal const int PlankIndex = 641;
        /// <summary>
        /// The bundle's slot, one past the plank's. Register grows the directory array to reach it
        /// when the array is shorter.
        /// </summary>
        internal const int BundleIndex = 642;

        /// <summary>
        /// A half pallet of HalfValue cuts into HalfPlanks planks, so one plank is worth a fifth of
        /// it and a bundle eight of those.
        /// </summary>
        internal const int PlankValue = Rules.HalfValue / Rules.HalfPlanks;

        internal const string LoadedNotice = "Take the things off the bundle before unbundling it";

        /// <summary>
        /// The inactive plank prefab the game copies. It is set last in Register, so it is non-null
        /// only after a successful registration, and a failure clears it again.
        /// </summary>
        internal static GameObject PlankTemplate;
        internal static GameObject BundleTemplate;

        // The lumber's own material (slot 217), the plank's plain wood.
        internal static Material WoodMaterial;

        /// <summary>
        /// The bundle's mesh: eight shop-size planks, two long, two across and two high, with the
        /// length along y and the faces along z, so it lies face-up when z points up.
        /// </summary>
        internal static Mesh StockMesh;

        /// <summary>
        /// One shop-size plank mesh per look, built in Register. The look shifts where the grain
        /// starts, so the pieces of one half pallet do not all show the same wood.
        /// </summary>
        internal static IList<Mesh> PlankMeshes;

        /// <summary>Every plank instance, living or dropped. PlankMark keeps it.</summary>
        internal static readonly HashSet<ShipItem> Live = new HashSet<ShipItem>();

        /// <summary>
        /// Unity's implicit bool on PlankTemplate, so this is true only while the template object is
        /// alive.
        /// </summary>
        internal static bool Registered => PlankTemplate;

        /// <summary>
        /// Plank meshes keyed by the shape code (look included) in the low 24 bits and the texture
        /// above them. Every code is below 2^24, so the keys never mix.
        /// </summary>
        private static readonly Dictionary<long, Mesh> meshes = new Dictionary<long, Mesh>();

        /// <summary>
        /// The value of one lumber item, read from the lumber prefab at registration. A plank is
        /// worth 1/128 of it (a bundle holds BundleLumber), as Rules.PlanksPerPercent counts.
        /// </summary>
        private static int lumberValue;

        /// <summary>
        /// The tables: nailed placement-mode planks whose body was moved to the floor layer, with
        /// the layer it had before.
        /// </summary>
        private static readonly Dictionary<ShipItem, int> tables = new Dictionary<ShipItem, int>();

        /// <summary>
        /// The layer the game's floor and walk colliders are on, the one the hammer's floor test
        /// accepts (see PalletNailPatch).
        /// </summary>
        internal const int TableLayer = 8;

        /// <summary>
        /// The bundle the crate seal popup is asking about, or null when the popup is the game's
        /// own. It is set only after ShowUI returns, because ShowUI's prefix drops any ask.
        /// </summary>
        private static ShipItem asked;

        /// <summary>
        /// The hammer session: the hammer and the plank it drives in, the swing offset to restore,
        /// the swing direction and the frame of the last call, as in KnotNails.
        /// </summary>
        private static ShipItemHammer hammer;
        private static ShipItem hammered;
        private static float startOffset;
        private static bool back;
        private static int frame;

        /// <summary>
        /// Called by reflection in Board with the boat's collider, to board a piece onto it.
        /// </summary>
        private static readonly MethodInfo enterBoat =
            AccessTools.Method(typeof(ShipItem), "EnterBoat");

        /// <summary>
        /// The floater's water sample width, which Float sets from the piece's size.
        /// </summary>
        private static readonly AccessTools.FieldRef<SimpleFloatingObject, float> sampleWidth =
            AccessTools.FieldRefAccess<SimpleFloatingObject, float>("_objectWidth");

        /// <summary>
        /// The item's prefab directory index, or -1 for an item without a SaveablePrefab.
        /// </summary>
        internal static int Index(ShipItem item)
        {
            var save = item ? item.GetComponent<SaveablePrefab>() : null;
            return save ? save.prefabIndex : -1;
        }

        /// <summary>
        /// False before registration, so an item that happens to carry the same index never counts
        /// as a plank.
        /// </summary>
        internal static bool IsPlank(ShipItem item) =>
            Registered && Index(item) == PlankIndex;

        /// <summary>
        /// True only when the bundle slot was free at registration and its template exists.
        /// </summary>
        internal static bool IsBundle(ShipItem item) =>
            BundleTemplate && Index(item) == BundleIndex;

        // The shape coded in the health; anything unreadable is the plain shop plank.
        internal static Rules.PlankShape Shape(ShipItem plank) => Rules.PlankDecode(plank.health);

        internal static float Length(ShipItem plank) => Rules.PlankLength(Shape(plank).length);

        internal static float Width(ShipItem plank) => Rules.PlankWidth(Shape(plank));

        internal static float Thick(ShipItem plank) => Rules.PlankThick(Shape(plank).thick);

        /// <summary>
        /// The length, width and thickness, as "1.7 m x 0.15 x 0.045 m".
        /// </summary>
        internal static string SizeText(ShipItem plank) =>
            WoodPoles.Format(Length(plank)) + " x " +
            Width(plank).ToString("F2", CultureInfo.InvariantCulture) + " x " +
            Thick(plank).ToString("F3", CultureInfo.InvariantCulture) + " m";

        // A plank in end (placement) mode, held and placed like a rod.
        internal static bool EndMode(ShipItem item) => IsPlank(item) && Shape(item).end;

        /// <summary>
        /// Builds an inactive prefab from a copy of <paramref name="source"/>: the given object name,
        /// mesh, material, prefab index, item name, value and mass, with its box collider fitted to
        /// the mesh. The copy's child renderers go, so only the new mesh shows; callers add their
        /// own parts afterwards.
        /// </summary>
        internal static GameObject Template(GameObject source, Transform parent, string objectName,
            Mesh mesh, Material mat, int prefabIndex, string itemName, int value, float mass,
            bool big = false)
        {
            // Under an inactive parent the copy is inactive in the hierarchy, so it never wakes.
            // The copy itself is active, so the items the game makes from it are.
            var template = UnityEngine.Object.Instantiate(source, parent);
            template.SetActive(true);
            template.name = objectName;
            foreach (var child in template.GetComponentsInChildren<Renderer>(true))
            {
                if (child && child.gameObject != template)
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }
            var filter = template.GetComponent<MeshFilter>();
            if (!filter)
            {
                filter = template.AddComponent<MeshFilter>();
            }
            filter.sharedMesh = mesh;
            var meshRenderer = template.GetComponent<MeshRenderer>();
            if (!meshRenderer)
            {
                meshRenderer = template.AddComponent<MeshRenderer>();
            }
            meshRenderer.sharedMaterials = new[] { mat };
            var box = template.GetComponent<BoxCollider>();
            if (!box)
            {
                box = template.AddComponent<BoxCollider>();
            }
            box.size = mesh.bounds.size;
            box.center = mesh.bounds.center;
            template.GetComponent<SaveablePrefab>().prefabIndex = prefabIndex;
            var item = template.GetComponent<ShipItem>();
            // The object keeps its own name; the item's name is what its look text shows.
            item.description = itemName;
            item.value = value;
            item.mass = mass;
            item.big = big;
            Float(item);
            return template;
        }

        /// <summary>
        /// Registers the plank and the plank bundle prefabs in the game's prefab directory.
        /// </summary>
        internal static void Register(PrefabsDirectory directory)
        {
            // Runs once. A live template makes later calls do nothing, and a missing directory
            // leaves planks unregistered.
            if (Registered || !directory || directory.directory == null)
            {
                return;
            }
            if (directory.directory.Length > PlankIndex && directory.directory[PlankIndex])
            {
                Plugin.Log?.LogError($"Prefab slot {PlankIndex} is used by another mod; " +
                    "wood planks are disabled.");
                return;
            }
            // Slot 217, the lumber, supplies both the object the planks are made from and their
            // wood.
            if (directory.directory.Length <= 217 || !directory.directory[217])
            {
                Plugin.Log?.LogError("Lumber prefab missing; wood planks are disabled.");
                return;
            }

            try
            {
                // An inactive parent kept across scene loads keeps the templates under it inactive
                // in the hierarchy, so they never act in the world and are not unloaded.
                var parent = new GameObject("CalneNia plank template");
                parent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(parent);

                var lumber = directory.directory[217];
                WoodMaterial = lumber.GetComponent<MeshRenderer>().sharedMaterial;
                var lumberItem = lumber.GetComponent<ShipItem>();
                lumberValue = lumberItem ? lumberItem.value : 0;
                PlankMeshes = Enumerable.Range(0, Rules.PlankLooks)
                    .Select(look => LookMesh(new Rules.PlankShape { look = look }, 0)).ToList();

                // The shop plank is the plain shape, code 0, and weighs what the setting gives.
                var mesh = PlankMeshes[0];
                var template = Template(lumber, parent.transform, "641 wood plank", mesh,
                    WoodMaterial, PlankIndex, "wood plank", PlankValue,
                    Rules.PlankMass(default, WoodWeights.PlankLb));
                // Planks are no trade good, so the lumber's Good goes, as on the pallet.
                UnityEngine.Object.DestroyImmediate(template.GetComponent<Good>());
                var item = template.GetComponent<ShipItem>();
                item.wallAttachment = true;
                item.health = Rules.PlankCode(default);
                // The amount holds the hammering progress, none yet.
                item.amount = 0f;
                var meshRenderer = template.GetComponent<MeshRenderer>();
                // The held look: the same mesh in its own renderer under the item, made before
                // PlankMark so its Awake finds it.
                var lookObject = new GameObject(WoodPoles.HeldLookName);
                lookObject.transform.SetParent(template.transform, false);
                lookObject.SetActive(false);
                lookObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var lookRenderer = lookObject.AddComponent<MeshRenderer>();
                lookRenderer.sharedMaterials = meshRenderer.sharedMaterials;
                lookRenderer.shadowCastingMode = meshRenderer.shadowCastingMode;
                lookRenderer.receiveShadows = meshRenderer.receiveShadows;
                template.AddComponent<PlankMark>();

                // Grows the directory so the bundle slot exists. The copy keeps every existing
                // prefab at its index.
                if (directory.directory.Length <= BundleIndex)
                {
                    var extended = new GameObject[BundleIndex + 1];
                    Array.Copy(directory.directory, extended, directory.directory.Length);
                    directory.directory = extended;
                }
                directory.directory[PlankIndex] = template;

                // The plank stays registered even when the bundle slot is taken. Only the bundle is
                // skipped.
                if (directory.directory[BundleIndex])
                {
                    Plugin.Log?.LogError($"Prefab slot {BundleIndex} is used by another mod; " +
                        "wood plank bundles are disabled (no planks in shops).");
                }
                else
                {
                    StockMesh = BundleMesh();
                    var bundle = Template(lumber, parent.transform, "642 wood plank bundle",
                        StockMesh, WoodMaterial, BundleIndex, "wood plank bundle",
                        PlankValue * Rules.PlankBundleCount,
                        Rules.PlankBundleWeight(WoodWeights.PlankLb), true);
                    UnityEngine.Object.DestroyImmediate(bundle.GetComponent<Good>());
                    var bundleItem = bundle.GetComponent<ShipItem>();
                    // A bundle never attaches to walls.
                    bundleItem.wallAttachment = false;
                    bundleItem.amount = 0f;
                    directory.directory[BundleIndex] = bundle;
                    BundleTemplate = bundle;
                    Plugin.Log?.LogInfo($"Registered wood plank bundle ({BundleIndex}).");
                }
                // Set last, so Registered reads true only once every step above has succeeded.
                PlankTemplate = template;
                Plugin.Log?.LogInfo($"Registered wood plank ({PlankIndex}).");
            }
            catch (Exception e)
            {
                // Clearing the templates makes Registered and IsBundle false again, so nothing
                // treats items as planks after a failure.
                PlankTemplate = null;
                BundleTemplate = null;
                Plugin.Log?.LogError("Wood plank registration failed; " +
                    $"wood planks are disabled. {e}");
            }
        }

        /// <summary>
        /// Turns the shop's lumber stock into plank bundles: every spawner in the area's scene that
        /// sells the lumber prefab sells the bundle made from it instead. Spawners already changed
        /// no longer match, so running once per area of a scene is harmless.
        /// </summary>
        internal static void AddStock(ShopArea area)
        {
            var lumber = PrefabsDirectory.instance && PrefabsDirectory.instance.directory != null &&
                PrefabsDirectory.instance.directory.Length > 217
                    ? PrefabsDirectory.instance.directory[217] : null;
            if (!area || !BundleTemplate || !lumber)
            {
                return;
            }
            int changed = 0;
            foreach (var spawner in area.gameObject.scene.GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<ShopItemSpawner>(true)))
            {
                if (spawner.itemPrefab == lumber)
                {
                    spawner.itemPrefab = BundleTemplate;
                    changed++;
                }
            }
            if (changed > 0)
            {
                Plugin.Log?.LogInfo($"Wood plank bundles stocked in {changed} lumber slot(s) of " +
                    $"{area.gameObject.scene.name}.");
            }
        }

        /// <summary>
        /// Sets the shape: codes it in the health, swaps the mesh, sizes the colliders and sets
        /// the mass and floating.
        /// </summary>
        internal static void SetShape(ShipItem plank, Rules.PlankShape shape)
        {
            if (!plank)
            {
                return;
            }
            // The shape lives only in the health, so it is written first and read back clamped.
            plank.health = Rules.PlankCode(shape);
            shape = Shape(plank);
            var mesh = ShowLook(plank, shape);
            var box = plank.GetComponent<BoxCollider>();
            if (box)
            {
                // The item's box and the pickup body's box both follow the new mesh bounds, so
                // aims, snaps and drops see the new size.
                box.size = mesh.bounds.size;
                box.center = mesh.bounds.center;
            }
            var body = plank.itemRigidbodyC;
            var pickupBox = body ? Fields.Get<BoxCollider>(body, "boxCol") : null;
            if (pickupBox)
            {
                pickupBox.size = mesh.bounds.size;
                pickupBox.center = mesh.bounds.center;
            }
            // The mass scales with the plank's volume from the shop plank's weight.
            plank.mass = Rules.PlankMass(shape, WoodWeights.PlankLb);
            Float(plank);
            if (body && body.GetBody())
            {
                body.UpdateMass();
            }
        }

        /// <summary>
        /// Rebuilds the mesh, colliders, mass and material from the coded shape and the plank's
        /// PlankMark texture and colour.
        /// </summary>
        internal static void ApplyLook(ShipItem plank)
        {
            if (plank)
            {
                SetShape(plank, Shape(plank));
            }
        }

        // A piece cut from a pallet takes that board's look, keeping the rest of its shape.
        internal static void SetLook(ShipItem plank, int look)
        {
            if (!plank)
            {
                return;
            }
            var shape = Shape(plank);
            shape.look = look;
            SetShape(plank, shape);
        }

        /// <summary>
        /// Puts the mesh for the shape on the plank and its held look, with the plank's chosen
        /// texture and colour.
        /// </summary>
        internal static Mesh ShowLook(ShipItem plank, Rules.PlankShape shape)
        {
            var mark = plank.GetComponent<PlankMark>();
            // A texture that is not ready yet falls back to the plain wood, texture 0.
            int texture = mark && PlankLooks.Ready(mark.texture) ? mark.texture : 0;
            int colour = mark ? mark.colour : 0;
            var mesh = LookMesh(shape, texture);
            var material = PlankLooks.MaterialOf(texture, colour);

            var filter = plank.GetComponent<MeshFilter>();
            if (filter)
            {
                filter.sharedMesh = mesh;
            }
            var meshRenderer = plank.GetComponent<MeshRenderer>();
            if (meshRenderer && material && meshRenderer.sharedMaterial != material)
            {
                meshRenderer.sharedMaterial = material;
            }

            var look = plank.transform.Find(WoodPoles.HeldLookName);
            if (look)
            {
                look.GetComponent<MeshFilter>().sharedMesh = mesh;
                // In end mode the look is posed like a held pole's, keeping the wheel's angles.
                // Otherwise it sits on the item and DrawLow lowers it while held.
                if (shape.end)
                {
                    WoodPoles.HeldPose(look, Rules.PlankLength(shape.length),
                        WoodPoles.Lean(plank), WoodPoles.Spin(plank));
                }
                else
                {
                    look.localPosition = Vector3.zero;
                    look.localRotation = Quaternion.identity;
                    look.localScale = Vector3.one;
                }
                var lookRenderer = look.GetComponent<MeshRenderer>();
                if (lookRenderer && material && lookRenderer.sharedMaterial != material)
                {
                    lookRenderer.sharedMaterial = material;
                }
            }
            return mesh;
        }

        /// <summary>
        /// The plank mesh for a shape and board texture, cached by both. In end mode the plank
        /// runs from z = 0 to -length with its width along x and thickness along y; otherwise it is
        /// centred, with its length along x, width along y and thickness along z.
        /// </summary>
        internal static Mesh LookMesh(Rules.PlankShape shape, int texture)
        {
            // An unknown board texture falls back to the plain one, texture 0.
            if (!Rules.PoleBoard(texture)) texture = 0;
            long key = (long)Math.Round(Rules.PlankCode(shape)) | (long)texture << 24;
            // A cached mesh that Unity destroyed tests false and is built again.
            if (meshes.TryGetValue(key, out var mesh) && mesh) return mesh;

            shape = Rules.PlankDecode(Rules.PlankCode(shape));
            float length = Rules.PlankLength(shape.length);
            float width = Rules.PlankWidth(shape);
            float thick = Rules.PlankThick(shape.thick);
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            // End mode turns the length onto -z, the width onto x and the thickness onto y, and
            // moves the plank's start to the origin.
            var at = shape.end
                ? new Pose(new Vector3(0f, 0f, -length / 2f),
                    Quaternion.LookRotation(Vector3.up, Vector3.left))
                : new Pose(Vector3.zero, Quaternion.identity);
            Box(vertices, normals, uvs, triangles, at, length, width, thick, texture,
                shape.look * Rules.PlankWidth0);

            var result = new Mesh { name = "wood plank " + WoodPoles.Format(length) + " x " +
                width.ToString("F2", CultureInfo.InvariantCulture) + " x " +
                thick.ToString("F3", CultureInfo.InvariantCulture) +
                (shape.end ? ", end" : "") + ", look " + shape.look +
                (texture > 0 ? $", {Rules.PlankTextureNames[texture]}" : "") };
            result.SetVertices(vertices);
            result.SetNormals(normals);
            result.SetUVs(0, uvs);
            // A board texture also fills the second UV channel with the same coordinates.
            if (texture > 0) result.SetUVs(1, uvs);
            result.SetTriangles(triangles, 0);
            result.RecalculateBounds();
            result.RecalculateTangents();
            meshes[key] = result;
            return result;
        }

        /// <summary>
        /// The bundle: eight shop planks, two end to end along y, two side by side across x and
        /// two high along z, centred on the origin.
        /// </summary>
        internal static Mesh BundleMesh()
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            int look = 0;
            foreach (var pose in BundlePoses())
            {
                // Each plank starts its grain one look further on.
                Box(vertices, normals, uvs, triangles, pose, Rules.PlankLength0,
                    Rules.PlankWidth0, Rules.PlankThickness, 0, look++ * Rules.PlankWidth0);
            }
            var bundle = new Mesh { name = "wood plank bundle" };
            bundle.SetVertices(vertices);
            bundle.SetNormals(normals);
            bundle.SetUVs(0, uvs);
            bundle.SetTriangles(triangles, 0);
            bundle.RecalculateBounds();
            bundle.RecalculateTangents();
            return bundle;
        }

        /// <summary>
        /// The bundle's planks in its own frame. The columns sit PlankBundleAcross apart less the
        /// gap a plank leaves, and each plank turns its length from x onto y.
        /// </summary>
        private static List<Pose> BundlePoses()
        {
            float across = (Rules.PlankBundleAcross - Rules.PlankWidth0) / 2f;
            var turn = Quaternion.Euler(0f, 0f, 90f);
            var poses = new List<Pose>();
            foreach (float z in new[] { -Rules.PlankThickness / 2f, Rules.PlankThickness / 2f })
                foreach (float x in new[] { -across, across })
                    foreach (float y in new[] { -Rules.PlankLength0 / 2f, Rules.PlankLength0 / 2f })
                        poses.Add(new Pose(new Vector3(x, y, z), turn));
            return poses;
        }

        /// <summary>The world poses of the bundle's eight planks.</summary>
        internal static List<Pose> BundleLayout(ShipItem bundle) =>
            BundlePoses().Select(p => new Pose(bundle.transform.TransformPoint(p.position),
                bundle.transform.rotation * p.rotation)).ToList();

        /// <summary>
        /// Adds one plank box at a pose: length along x, width along y and thickness along z, all
        /// centred. The four long faces are cut into strips where the grain folds back, so each
        /// strip maps straight onto the wood; <paramref name="offset"/> moves where the grain
        /// starts.
        /// </summary>
        private static void Box(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs,
            List<int> triangles, Pose at, float length, float width, float thick, int texture,
            float offset)
        {
            // Where the strips break: the start, every point where offset + along reaches a whole
            // ring step, and the end.
            double step = Rules.PoleRingStep(texture);
            var rings = new List<float> { 0f };
            for (double r = Math.Ceiling((offset + .001) / step) * step - offset;
                r < length - .001; r += step)
                rings.Add((float)r);
            rings.Add(length);

            float hl = length / 2f, hw = width / 2f, ht = thick / 2f;
            // Each long face by its normal, the axis it spans and the half sizes out along the
            // normal and across. side is chosen so x × side gives the normal, which with the
            // winding below faces outward.
            foreach (var (normal, side, half, span) in new[] {
                (Vector3.forward, Vector3.up, ht, hw), (Vector3.back, Vector3.down, ht, hw),
                (Vector3.up, Vector3.back, hw, ht), (Vector3.down, Vector3.forward, hw, ht) })
            {
                int start = vertices.Count;
                foreach (float r in rings)
                {
                    for (int s = 0; s < 2; s++)
                    {
                        var p = Vector3.right * (r - hl) + normal * half +
                            side * (s == 0 ? -span : span);
                        vertices.Add(at.position + at.rotation * p);
                        normals.Add(at.rotation * normal);
                        // The grain runs along the length and the board's width across the face.
                        uvs.Add(Rules.PoleUv(texture, Rules.PoleAlong(texture, r + offset), s));
                    }
                }
                for (int i = 0; i + 1 < rings.Count; i++)
                {
                    int a = start + 2 * i;
                    triangles.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
                }
            }
            // The two ends, each a quad whose two edge axes cross to its normal.
            foreach (var (normal, u, w) in new[] {
                (Vector3.right, Vector3.up, Vector3.forward),
                (Vector3.left, Vector3.forward, Vector3.up) })
            {
                int start = vertices.Count;
                for (int j = 0; j < 2; j++)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        var p = normal * hl + u * Size(u) * (i == 0 ? -1 : 1) +
                            w * Size(w) * (j == 0 ? -1 : 1);
                        vertices.Add(at.position + at.rotation * p);
                        normals.Add(at.rotation * normal);
                        // The end grain takes the wood across the board and the thickness along.
                        uvs.Add(Rules.PoleUv(texture, Vector3.Dot(p, Vector3.forward) + ht,
                            (Vector3.Dot(p, Vector3.up) + hw) / width));
                    }
                }
                triangles.AddRange(new[] { start, start + 1, start + 2, start + 2, start + 1,
                    start + 3 });
            }

            // The half size along an end's edge axis: width along y, thickness along z.
            float Size(Vector3 axis) => axis == Vector3.up ? hw : ht;
        }

        /// <summary>
        /// Tunes floating to the piece after a mass or size change: the floater samples the water
        /// over the piece's longest side. Templates carry their floater on the item, live pieces on
        /// their rigidbody copy.
        /// </summary>
        internal static void Float(ShipItem item)
        {
            if (!item)
            {
                return;
            }
            var body = item.itemRigidbodyC;
            var floater = body ? RodFloatPatch.floater(body) : null;
            if (!floater)
            {
                floater = item.GetComponent<SimpleFloatingObject>();
            }
            var box = item.GetComponent<BoxCollider>();
            if (!floater || !box)
            {
                return;
            }
            var size = box.size;
            sampleWidth(floater) = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        }

        /// <summary>
        /// Sets a local scale that makes the world scale 1 under the transform's parent.
        /// </summary>
        internal static void ScaleOne(Transform t)
        {
            if (!t)
            {
                return;
            }
            var scale = t.parent ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(scale.x != 0f ? 1f / scale.x : 1f,
                scale.y != 0f ? 1f / scale.y : 1f, scale.z != 0f ? 1f / scale.z : 1f);
        }

        /// <summary>
        /// The brace key switches a held, sold plank between repair mode and end (placement)
        /// mode.
        /// </summary>
        internal static void ModeKey(GoPointer pointer, ShipItem held)
        {
            if (!pointer || !IsPlank(held) || !held.sold || held.nailed || !GameState.playing ||
                GameState.inCursorMenu || !PoleBrace.KeyDown())
            {
                return;
            }
            // Turning the plank would leave what it carries hanging off its old faces.
            if (PoleCarry.Carries(held))
            {
                Notice.Show("Size fixed: things on the plank");
                return;
            }
            var shape = Shape(held);
            shape.end = !shape.end;
            SetShape(held, shape);
            // A plank entering end mode starts straight, as a pole does when picked up.
            if (shape.end)
            {
                WoodPoles.ResetLean(held);
            }
            Plugin.Log?.LogInfo("Wood plank: " + (shape.end ? "placement" : "repair") + " mode.");
        }

        /// <summary>
        /// Every frame: a sold, nailed plank in placement mode is a table while no wall item is
        /// held, so its body sits on the floor layer; otherwise it is back on its own layer.
        /// </summary>
        internal static void Tables(GoPointer pointer)
        {
            var held = pointer ? pointer.GetHeldItem() as ShipItem : null;
            bool wallItem = held && held.wallAttachment;
            foreach (var plank in Live)
            {
                var body = plank ? plank.itemRigidbodyC : null;
                if (!body)
                {
                    continue;
                }
                bool table = Rules.PlankTable(plank.sold, plank.nailed, EndMode(plank), wallItem);
                if (table && !tables.ContainsKey(plank))
                {
                    tables[plank] = body.gameObject.layer;
                    body.gameObject.layer = TableLayer;
                }
                else if (!table && tables.TryGetValue(plank, out int layer))
                {
                    body.gameObject.layer = layer;
                    tables.Remove(plank);
                }
            }
        }

        /// <summary>
        /// Takes an item out of play before the pieces that replace it spawn: its colliders,
        /// and its body's, stop colliding and its renderers hide. It is destroyed later.
        /// </summary>
        internal static void Retire(ShipItem item)
        {
            if (!item)
            {
                return;
            }
            foreach (var collider in item.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            if (item.itemRigidbodyC)
            {
                foreach (var collider in item.itemRigidbodyC.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                }
            }
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Boards new pieces onto the boat at their boat-local poses, then destroys the item they
        /// came from. It waits a frame first, so the pieces have their rigidbodies.
        /// </summary>
        internal static IEnumerator Board(ShipItem old, List<ShipItem> pieces,
            List<Pose> boatLocalPoses, Transform boat, Collider embark)
        {
            yield return null;
            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                if (!piece || !boat)
                {
                    continue;
                }
                if (piece.currentActualBoat != boat && embark)
                {
                    try
                    {
                        enterBoat.Invoke(piece, new object[] { embark });
                    }
                    catch (Exception e)
                    {
                        Plugin.Log?.LogWarning("A wood piece could not board the boat: " +
                            (e.InnerException ?? e).Message);
                    }
                }
                var pose = boatLocalPoses[i];
                piece.transform.SetPositionAndRotation(boat.TransformPoint(pose.position),
                    boat.rotation * pose.rotation);
                if (piece.itemRigidbodyC)
                {
                    piece.itemRigidbodyC.ForceRigidbodyToWalkCol();
                }
            }
            if (old)
            {
                old.DestroyItem();
            }
        }

        /// <summary>
        /// A sold plank or pole bundle, not held and not in an inventory slot, whose pieces are
        /// registered.
        /// </summary>
        internal static bool Unbundleable(ShipItem item) =>
            (IsBundle(item) && Registered || WoodPoles.IsBundle(item) && WoodPoles.Registered) &&
            item.sold && !item.held && item.GetCurrentInventorySlot() == -1;

        /// <summary>
        /// The notice that blocks unbundling, or null: things resting on the bundle would be left
        /// floating over the loose pieces.
        /// </summary>
        internal static string BlockReason(ShipItem bundle) =>
            PoleCarry.ThingsOn(bundle) ? LoadedNotice : null;

        /// <summary>
        /// Opens the game's crate seal popup as an unbundle question about the bundle.
        /// </summary>
        internal static void Ask(ShipItem bundle)
        {
            if (!Unbundleable(bundle))
            {
                return;
            }
            string block = BlockReason(bundle);
            if (block != null)
            {
                Notice.Show(block);
                return;
            }
            var ui = CrateSealUI.instance;
            if (!ui)
            {
                return;
            }
            ui.ShowUI();
            // Set after ShowUI, whose prefix drops any earlier ask.
            asked = bundle;
        }

        /// <summary>
        /// Our question closes once the bundle is gone or can no longer be unbundled, and the
        /// popup's own update is skipped then. Otherwise that update runs and reads its keys; its
        /// confirm comes to PopupConfirm.
        /// </summary>
        internal static bool PopupUpdate(CrateSealUI ui)
        {
            if ((object)asked == null || asked && Unbundleable(asked))
            {
                return true;
            }
            ui.HideUI();
            return false;
        }

        /// <summary>
        /// A confirm on our question unbundles the bundle instead of sealing a crate.
        /// </summary>
        internal static bool PopupConfirm(CrateSealUI ui)
        {
            if ((object)asked == null)
            {
                return true;
            }
            var bundle = asked;
            asked = null;
            ui.HideUI();
            if (Unbundleable(bundle) && BlockReason(bundle) == null)
            {
                Unbundle(bundle);
            }
            return false;
        }

        // Any close drops a lingering ask.
        internal static void PopupClosed() => asked = null;

        /// <summary>
        /// Replaces a bundle by its pieces at their places in it, with the configured look. Aboard
        /// a boat they are boarded onto it; otherwise the bundle goes at once.
        /// </summary>
        private static void Unbundle(ShipItem bundle)
        {
            bool planks = IsBundle(bundle);
            var poses = planks ? BundleLayout(bundle) : WoodPoles.BundleLayout(bundle);
            var template = planks ? PlankTemplate : WoodPoles.Template;
            var boat = bundle.currentActualBoat;
            Collider embark = null;
            // The boat collider is read by name, as PalletCut does; without it the pieces are left
            // where they spawn and the bundle is destroyed.
            if (boat)
            {
                try
                {
                    embark = Fields.Get<Collider>(bundle, "currentBoatCollider");
                }
                catch (MissingFieldException)
                {
                }
            }
            var parent = bundle.transform.parent
                ? bundle.transform.parent
                : (FloatingOriginManager.instance ? FloatingOriginManager.instance.transform : null);

            Retire(bundle);
            var pieces = new List<ShipItem>(poses.Count);
            foreach (var pose in poses)
            {
                var twin = UnityEngine.Object.Instantiate(template, pose.position, pose.rotation,
                    parent);
                var piece = twin.GetComponent<ShipItem>();
                piece.sold = true;
                piece.amount = 0f;
                PlankLooks.TakeConfig(piece);
                if (planks)
                {
                    ApplyLook(piece);
                }
                else
                {
                    WoodPoles.ApplyLength(piece);
                }
                twin.GetComponent<SaveablePrefab>().RegisterToSave();
                pieces.Add(piece);
            }
            if (UISoundPlayer.instance)
            {
                UISoundPlayer.instance.PlayUISound(UISounds.door_stuff_snap, 1f, 0.7f);
            }
            Plugin.Log?.LogInfo($"Wood {(planks ? "plank" : "pole")} bundle unbundled into " +
                $"{pieces.Count} {(planks ? "planks" : "poles")}{(boat ? " aboard." : ".")}");

            if (boat && embark && Plugin.Instance)
            {
                var local = pieces.Select(x => x
                    ? new Pose(boat.InverseTransformPoint(x.transform.position),
                        Quaternion.Inverse(boat.rotation) * x.transform.rotation)
                    : default).ToList();
                Plugin.Instance.StartCoroutine(Board(bundle, pieces, local, boat, embark));
                return;
            }
            bundle.DestroyItem();
        }

        /// <summary>
        /// The damaged hull a plank in repair mode is set against: a sold, loose, unnailed plank
        /// attached aboard a boat whose hull has damage. Null otherwise.
        /// </summary>
        private static BoatDamage Hull(ShipItem plank)
        {
            if (!IsPlank(plank) || !plank.sold || plank.held || plank.nailed || EndMode(plank) ||
                !plank.itemRigidbodyC || !plank.itemRigidbodyC.attached || !plank.currentActualBoat)
            {
                return null;
            }
            var damage = plank.currentActualBoat.GetComponentInParent<BoatDamage>();
            return damage && damage.hullDamage > 0f ? damage : null;
        }

        /// <summary>
        /// Planks per 1% of hull, as the shipyard's fee for that 1% bought in planks.
        /// </summary>
        private static int PlanksPerPercent(BoatDamage damage)
        {
            var boat = damage.GetComponent<PurchasableBoat>();
            return Rules.PlanksPerPercent(boat ? boat.price : 0, damage.capacity, lumberValue);
        }

        /// <summary>
        /// The hull share one plank repairs: the fixed setting, or 1% over the planks it takes.
        /// </summary>
        private static float Repairs(BoatDamage damage) =>
            Settings.FixedPlanks
                ? (float)(Settings.FixedRepairPercent / 100.0)
                : .01f / PlanksPerPercent(damage);

        /// <summary>
        /// The look text of a plank set against a damaged hull: hammering progress, hull damage and
        /// planks per 1% (or the fixed repair per plank). Null when there is no such hull.
        /// </summary>
        internal static string HullHint(ShipItem plank)
        {
            var damage = Hull(plank);
            if (!damage)
            {
                return null;
            }
            return Settings.FixedPlanks
                ? Rules.HullHintFixed(plank.amount, damage.hullDamage, Settings.FixedRepairPercent)
                : Rules.HullHint(plank.amount, damage.hullDamage, PlanksPerPercent(damage));
        }

        // The plank the hammer points at, when it is set against a damaged hull.
        private static ShipItem Pointed(ShipItemHammer h)
        {
            var plank = h && h.sold && h.held ? h.held.GetPointedAtItem() : null;
            return Hull(plank) ? plank : null;
        }

        /// <summary>
        /// Returns true to let the game's own hammer action run, and false when the hammer starts
        /// or keeps driving a plank into the hull.
        /// </summary>
        internal static bool HammerStart(ShipItemHammer h)
        {
            var plank = Pointed(h);
            if (!plank)
            {
                return true;
            }
            // A new session starts only when the plank or the hammer changes; repeated calls on
            // the same pair keep the progress running.
            if (hammered != plank || hammer != h)
            {
                End();
                hammer = h;
                hammered = plank;
                startOffset = h.heldRotationOffset;
                back = false;
            }
            // Stamps the frame so Tick can tell whether the hammer is still being used.
            frame = Time.frameCount;
            return false;
        }

        /// <summary>
        /// Swings the hammer and adds to the plank's progress (its amount). A full plank repairs
        /// its share of the hull and is used up. Hammering takes HammerSeconds, half that on a
        /// caulked hull.
        /// </summary>
        internal static bool HammerHeld(ShipItemHammer h)
        {
            // With no session, or a different hammer, the game handles the hammer itself.
            if (ReferenceEquals(hammered, null) || hammer != h)
            {
                return true;
            }
            var plank = Pointed(h);
            if (!hammered || plank != hammered)
            {
                End();
                return true;
            }
            frame = Time.frameCount;
            var damage = Hull(plank);
            // Swings the hammer back and forth between the two offsets, as on a tarp's knot.
            if (h.heldRotationOffset < -95f)
            {
                back = true;
                if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUISound(UISounds.small_knock, 1f, 0.7f);
            }
            if (h.heldRotationOffset > -35f) back = false;
            h.heldRotationOffset += Time.deltaTime * Rules.KnotSwingSpeed * (back ? 1 : -1);

            float seconds = Settings.HammerSeconds *
                (Rules.Caulked(damage.oakum, damage.hullDamage, damage.capacity) ? .5f : 1f);
            plank.amount = seconds > 0f ? plank.amount + Time.deltaTime / seconds : 1f;
            if (plank.amount < 1f)
            {
                return false;
            }
            float repaired = Repairs(damage);
            damage.hullDamage = Mathf.Max(0f, damage.hullDamage - repaired);
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUISound(UISounds.door_stuff_snap, 1f, 0.6f);
            Plugin.Log?.LogInfo("Wood plank hammered in: hull repaired by " +
                (repaired * 100f).ToString("0.####", CultureInfo.InvariantCulture) + "%, " +
                (damage.hullDamage * 100f).ToString("0.00", CultureInfo.InvariantCulture) +
                "% damage left.");
            End();
            plank.DestroyItem();
            return false;
        }

        internal static void Tick()
        {
            // Start or Held stamps frame on every call, so a gap longer than one frame means the
            // hammer has stopped.
            if (!ReferenceEquals(hammered, null) && Time.frameCount - frame > 1) End();
        }

        private static void End()
        {
            // Puts the hammer back at the offset it had when the session began. The plank keeps
            // its progress until it is picked up.
            if (hammer) hammer.heldRotationOffset = startOffset;
            hammer = null;
            hammered = null;
            back = false;
        }
    }
}
