/*
 * Builds a wood-stock shop at the port whose scene build index matches an entry in Places, at most
 * once per island scenery root. Build uses the ShopArea it is given only to find its scene. It
 * then finds the named keeper transform and uses that transform's parent as the root. From the
 * place's layout it works out the slot poses and creates one trigger slot per kind under a new
 * ShopArea. It gives that area a keeper, either a cloned neighbouring shopkeeper or the
 * SharedKeeper component, and then lays out the item spawners through Slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalneNia;

// Wood stock stalls at a few ports. The keeper is a clone of a neighbouring stall's keeper on the same island (at Kicia the furniture
// stall's keeper is shared), and the pallets, plank bundles and poles are laid out as restocking shop slots around a fixed block.
internal static class WoodVendors
{
    /// <summary>
    /// The cloned keeper is renamed to VendorName so later keeper searches skip it, and a root that
    /// already has a child named AreaName counts as built.
    /// </summary>
    internal const string VendorName = "CalneNia wood vendor";
    internal const string AreaName = "CalneNia wood stock";
    internal const string SlotName = "CalneNia wood stock item";
    /// <summary>
    /// Name of the ShopArea under the same root whose keeper a shared place borrows.
    /// </summary>
    internal const string KiciaStall = "shop area (15)";

    /// <summary>
    /// One port's stall. Which fields are read depends on layout and shared: Rows reads only block
    /// and vendor, Apart reads planks only when not shared, and vendor is never read when shared.
    /// </summary>
    internal sealed class Place
    {
        internal string port;
        /// <summary>
        /// Name of a transform whose parent has IslandSceneryScene; that parent becomes the root
        /// for every local position below.
        /// </summary>
        internal string keeper;
        /// <summary>
        /// Matched against the Unity build index of the scene Build is called from; the first match
        /// wins.
        /// </summary>
        internal int scene;
        internal Layout layout;
        internal bool shared;              // no keeper of our own: the furniture stall's keeper serves our area, and no plank slots
        /// <summary>
        /// Positions are local to the root, and yaws are degrees about its up axis, applied after
        /// the root's own rotation.
        /// </summary>
        internal Vector3 block;
        internal float blockYaw;
        internal Vector3 vendor;
        internal float vendorYaw;
        internal Vector3 planks;
        internal float planksYaw;
        internal Vector3 poles;
        internal float polesYaw;
    }

    internal enum Layout
    {
        Rows,   // the whole stock in a row out from the block
        Apart,  // each kind at its own position
    }

    /// <summary>
    /// The shared entry sets no vendor position and keeps Vector3.zero, which is never read for
    /// shared places.
    /// </summary>
    internal static readonly Place[] Places =
    {
        // Gold Rock stall: all three kinds in one row.
        new Place { port = "Gold Rock City", scene = 1, keeper = "shipyardkeeper (11)", layout = Layout.Rows,
            block = new Vector3(1561.023f, 5.496f, -322.986f), blockYaw = 56.9f,
            vendor = new Vector3(1564.179f, 5.492f, -324.767f), vendorYaw = 56.9f },
        // Dragon Cliffs stall.
        new Place { port = "Dragon Cliffs", scene = 9, keeper = "shipyardkeeper", layout = Layout.Rows,
            block = new Vector3(-157.266f, 1.534f, -547.594f), blockYaw = 337.07f,
            vendor = new Vector3(-156.391f, 1.557f, -546.527f), vendorYaw = 313.7f },
        // Fort Aestrin's shipyard stall: each kind placed on its own.
        new Place { port = "Fort Aestrin", scene = 15, keeper = "shopkeeper (shipyard)", layout = Layout.Apart,
            block = new Vector3(12.435f, 2.305f, 85.557f), blockYaw = 25.05f,
            planks = new Vector3(12.871f, 2.264f, 86.492f), planksYaw = 25.05f,
            poles = new Vector3(13.184f, 2.264f, 87.156f), polesYaw = 25.05f,
            vendor = new Vector3(10.156f, 2.263f, 87.797f), vendorYaw = 38.2f },
        // Kicia: served by the furniture stall's keeper, pallets and poles only.
        new Place { port = "Kicia Bay", scene = 27, keeper = "shipyardkeeper (12)", layout = Layout.Apart, shared = true,
            block = new Vector3(-27.633f, 1.324f, 106.543f), blockYaw = 293.65f,
            poles = new Vector3(-29.547f, 1.36f, 112.627f), polesYaw = 24.02f },
    };

    internal static void Build(ShopArea any)
    {
        // Nothing is built while an uninstall is prepared or before the pallet, plank and pole
        // prefabs exist, since every spawner needs one of them.
        if (!any || Uninstall.Prepared || !WoodPallets.Registered || !WoodPlanks.Registered || !WoodPoles.BundleTemplate) return;
        Scene scene = any.gameObject.scene;
        Place place = Places.FirstOrDefault(p => p.scene == scene.buildIndex);
        if (place == null)
        {
            return;
        }
        // Searches every transform in the scene's root objects, inactive ones included; the parent
        // check rules out a transform with the same name that does not sit directly under the
        // island scenery.
        Transform keeper = scene.GetRootGameObjects()
            .SelectMany(r => r.GetComponentsInChildren<Transform>(true))
            .FirstOrDefault(t => t.name == place.keeper && t.parent && t.parent.GetComponent<IslandSceneryScene>());
        var root = keeper ? keeper.parent : null;
        // Build can be called for several ShopAreas in one scene, so a root that already has the
        // area child returns here instead of building a second stall.
        if (!root || root.Find(AreaName))
        {
            return;
        }
        // Rotation in the root's frame: the root's rotation first, then the place's yaw about Y.
        Quaternion At(float y) => root.rotation * Quaternion.Euler(0f, y, 0f);

        var slots = new List<(string what, Pose at)>();
        // The stack slot comes first in both layouts, because the area is later placed at
        // slots[0].
        if (place.layout == Layout.Apart)
        {
            slots.Add(("stack", new Pose(root.TransformPoint(place.block), At(place.blockYaw))));
            if (!place.shared)
            {
                slots.Add(("planks", new Pose(root.TransformPoint(place.planks), At(place.planksYaw))));
            }
            slots.Add(("poles", new Pose(root.TransformPoint(place.poles), At(place.polesYaw))));
        }
        else
        {
            // The whole stock in a row out from the block.
            var pose = new Pose(root.TransformPoint(place.block), At(place.blockYaw));
            // Offsets run along the block's own axes, so 0.64, 1.77 and 2.51 along its local Z put
            // the three kinds one behind another.
            Pose BlockAt(Vector3 local) => new Pose(pose.position + pose.rotation * local, pose.rotation);
            slots.Add(("stack", BlockAt(new Vector3(0f, 0f, 0.64f))));
            slots.Add(("planks", BlockAt(new Vector3(0f, 0f, Rules.PlankRowsZ))));
            slots.Add(("poles", BlockAt(new Vector3(0f, 0f, Rules.PoleRowsZ))));
        }
        // The rows come from integer division: for example, 12 bundles in 3 columns give 4 rows,
        // while 10 bundles in 3 columns give 3 rows, so only 9 are laid out.
        int poleBundles = Rules.PoleBundlesAt(place.shared);
        int poleColumns = Rules.PoleColumnsAt(place.shared);
        int poleRows = poleBundles / poleColumns;
        // One parent holds the whole stock.
        var area = new GameObject(AreaName);
        // Each child's world pose is set after parenting, so every slot lands where it should
        // whatever scale ScaleOne gives the area.
        area.transform.SetParent(root, false);
        WoodPlanks.ScaleOne(area.transform);
        area.transform.SetPositionAndRotation(slots[0].at.position, slots[0].at.rotation);
        foreach (var (what, at) in slots)
        {
            var slot = new GameObject("CalneNia wood stock " + what) { layer = 2 };
            slot.transform.SetParent(area.transform, false);
            slot.transform.SetPositionAndRotation(at.position, at.rotation);
            BoxCollider trigger = slot.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            // Box sizes match the stock laid out below. The stack is 8 pallets of 0.252, which is
            // 2.016 high. The planks are 6 rows of 0.119, which is 0.714 high. The poles take 0.2
            // per row and per column.
            Vector3 size = what == "stack" ? new Vector3(Rules.PalletWidth, 2.016f, Rules.PalletDepth)
                : what == "planks" ? new Vector3(1.75f, 0.714f, 0.68f)
                : new Vector3(2f, poleRows * Rules.PoleBundleStep, poleColumns * Rules.PoleBundleStep);
            // Each axis is padded by 0.3, and the centre is raised by half the unpadded height.
            // For example, the stack box is 1.75 × 2.316 × 1.58 and centred 1.008 up, so it
            // reaches 0.15 below the base.
            trigger.size = size + new Vector3(0.3f, 0.3f, 0.3f);
            trigger.center = new Vector3(0f, size.y / 2f, 0f);
        }

        var shop = area.AddComponent<ShopArea>();
        // Gives the new ShopArea a list for its items if it came without one.
        if (shop.itemsForSale == null)
        {
            shop.itemsForSale = new List<ShipItem>();
        }
        if (place.shared)
        {
            // If no area named KiciaStall is found, source stays null and SharedKeeper never
            // assigns a keeper.
            area.AddComponent<SharedKeeper>().source = root.GetComponentsInChildren<ShopArea>(true)
                .FirstOrDefault(a => a.name == KiciaStall);
        }
        else
        {
            // The keeper of the nearest sibling stall; skip the shipyard keeper and anything we built.
            Shopkeeper stall = root.GetComponentsInChildren<Shopkeeper>(true)
                .Where(s => s.transform != keeper && s.transform.parent == root
                    && !s.name.ToLowerInvariant().Contains("shipyard") && !s.name.StartsWith(VendorName))
                .OrderBy(s => (s.transform.position - keeper.position).sqrMagnitude)
                .FirstOrDefault();
            // With no keeper to clone, destroying the area also removes its trigger slots, and no
            // spawner has been made yet, so the port gets no wood stock.
            if (!stall)
            {
                Plugin.Log?.LogWarning($"Wood vendor at {place.port}: no shopkeeper to copy; the stock is not sold there.");
                UnityEngine.Object.Destroy(area);
                return;
            }
            // The clone copies the whole stall keeper object, and renaming it keeps later searches
            // from cloning the clone.
            Shopkeeper vendor = UnityEngine.Object.Instantiate(stall.gameObject, root).GetComponent<Shopkeeper>();
            vendor.name = VendorName;
            vendor.transform.SetPositionAndRotation(root.TransformPoint(place.vendor), At(place.vendorYaw));
            // Both links are made: the vendor learns its shop through RegisterShop, and the shop's
            // keeper field is set through Fields.Set.
            vendor.RegisterShop(shop);
            Fields.Set(shop, "keeper", vendor);
        }

        foreach (var (what, at) in slots)
        {
            if (what == "stack")
            {
                for (int i = 0; i < Rules.VendorPallets; i++)
                {
                    // Eight pallets stacked 0.252 apart, so the top one sits 1.764 above the slot.
                    Slot(root, WoodPallets.Template, new Pose(at.position + at.rotation * new Vector3(0f, i * Rules.PalletStep, 0f), at.rotation));
                }
            }
            else if (what == "planks")
            {
                // Two columns of bundles lying face up, positioned by the mesh's own bounds.
                Quaternion rotation = at.rotation * Quaternion.LookRotation(Vector3.up, Vector3.right);
                // LookRotation(up, right) turns the mesh's local Z to point up, so half its Z size
                // is half the bundle's height here. Subtracting the rotated bounds centre places
                // the mesh's bounding box, not its pivot, at the computed point.
                Mesh mesh = WoodPlanks.StockMesh;
                float half = mesh.bounds.size.z / 2f;
                for (int row = 0; row < 6; row++)
                {
                    for (int col = 0; col < 2; col++)
                    {
                        // Columns sit at -0.17 and +0.17 across the slot, and rows climb 0.119
                        // each, making 12 bundles.
                        float across = (col - 0.5f) * Rules.PlankBundleAcross;
                        Slot(root, WoodPlanks.BundleTemplate, new Pose(at.position + at.rotation * new Vector3(0f, half + row * Rules.PlankBundleStep, across) - rotation * mesh.bounds.center, rotation));
                    }
                }
            }
            else
            {
                // Pole bundles in rows and columns centred on the slot, positioned by the mesh's own bounds.
                Quaternion rotation = at.rotation * Quaternion.LookRotation(Vector3.right, Vector3.up);
                // LookRotation(right, up) lays the mesh's Z along the slot's X and keeps Y up, so
                // half the Y size lifts the lowest row onto the base.
                Mesh mesh = WoodPoles.BundleMesh();
                float up = mesh.bounds.size.y / 2f;
                for (int row = 0; row < poleRows; row++)
                {
                    for (int col = 0; col < poleColumns; col++)
                    {
                        // Columns are centred on the slot: with 3 columns, (col - 1) × 0.2 gives
                        // -0.2, 0 and 0.2.
                        Slot(root, WoodPoles.BundleTemplate, new Pose(at.position + at.rotation * new Vector3(0f, up + row * Rules.PoleBundleStep, (col - (poleColumns - 1) / 2f) * Rules.PoleBundleStep) - rotation * mesh.bounds.center, rotation));
                    }
                }
            }
        }
        // The counts in this message mirror the loops above.
        Plugin.Log?.LogInfo($"Wood vendor at {place.port}: 8 pallets, {(place.shared ? "the stall's own plank bundles, " : "12 plank bundles, ")}{poleBundles} pole bundles{(place.shared ? " (the furniture stall's keeper)" : "")}.");
    }

    // One restocking shop slot for a prefab, not sold at night.
    private static void Slot(Transform root, GameObject prefab, Pose at)
    {
        // Spawners are parented to the root, not the area, and each one is scaled by ScaleOne
        // before its world pose is set.
        var slot = new GameObject(SlotName);
        slot.transform.SetParent(root, false);
        WoodPlanks.ScaleOne(slot.transform);
        slot.transform.SetPositionAndRotation(at.position, at.rotation);
        var spawner = slot.AddComponent<ShopItemSpawner>();
        spawner.itemPrefab = prefab;
        spawner.availableAtNight = false;
        spawner.priceMult = 1f;
    }
}

// No keeper of its own: while our ShopArea has none, it takes the source area's keeper.
internal sealed class SharedKeeper : MonoBehaviour
{
    /// <summary>
    /// Set once by Build; it is null when the named stall was not found.
    /// </summary>
    internal ShopArea source;

    /// <summary>
    /// Runs every frame but stops early once the area has a keeper. If the source has no keeper
    /// yet, it tries again on the next frame.
    /// </summary>
    private void Update()
    {
        var area = GetComponent<ShopArea>();
        if (!area || !source || area.GetShopkeeper())
        {
            return;
        }
        Shopkeeper keeper = source.GetShopkeeper();
        if (keeper)
        {
            // This is the same field Build sets for its own cloned vendor.
            Fields.Set(area, "keeper", keeper);
        }
    }
}
