/*
 * The canvas pack and what the player does with it. Register adds the pack to the game's prefab
 * table and AddStock puts it for sale beside a shop's own stock. Holding a pack, the player ties a
 * tarp by picking its corners in turn (Tie): four corners, or three and then the first again. The
 * tarp in progress is previewed every frame (Watch) and dropped with the pack (Cancel). It is built
 * on the deck of the boat the player is on, or ashore. Clicking a knot unties the tarp and gives
 * its canvas back as a pack (Untie); the pack clicked on a knot mends the tarp instead (Repair).
 * Tarps tied to an item come untied when it is un-nailed, removed or carried off (UntieFrom). Now
 * is the wear clock, in days.
 */
namespace CalneNia {
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using UnityEngine;

    internal static class Tarps {
        /// <summary>
        /// No caller names the pack's prefab slot: 641 to 645 are the planks, plank bundles, poles,
        /// pole bundles and pallets, so the pack takes the next free one.
        /// </summary>
        internal const int PackIndex = 646;
        internal const string PackName = "canvas pack", LookName = "canvas pack look", StockName = "CalneNia canvas pack stock";
        internal const int PackValue = 120;
        internal const float PackMass = 10f;
        internal static readonly Vector3 PackSize = new Vector3(0.5f, 0.3f, 0.4f);
        /// <summary>
        /// Corners are found within Reach of the eye, lifted Lift off what they are tied to, and
        /// must lie Close apart; a tarp spans at most MostSpan and has at most MostCorners.
        /// </summary>
        internal const float Reach = 4f, Lift = 0.02f, Close = 0.3f, MostSpan = 8f;
        internal const int MostCorners = 4;
        /// <summary>
        /// Packs for sale stand PackStep beside the last of a shop's own stock.
        /// </summary>
        internal const float PackStep = 0.6f;

        internal static GameObject PackTemplate;
        /// <summary>
        /// The plain canvas every pack, tarp and preview is drawn with, and the pack's box.
        /// </summary>
        internal static Material Canvas;
        internal static Mesh PackMesh;
        internal static bool Registered => PackTemplate;

        // The wear clock: days of game time.
        internal static double Now => World.CalendarHour / 24.0;

        private static readonly AccessTools.FieldRef<GoPointer, GoPointerButton> pointedButton =
            AccessTools.FieldRefAccess<GoPointer, GoPointerButton>("pointedAtButton");

        // --- the pack -------------------------------------------------------------------
        internal static void Register(PrefabsDirectory directory) {
            // Runs once with effect; without a directory nothing is registered.
            if (Registered || !directory || directory.directory == null) return;
            GameObject[] slots = directory.directory;
            if (slots.Length > PackIndex && slots[PackIndex]) {
                Plugin.Log?.LogError("Prefab slot " + PackIndex + " is used by another mod; canvas tarps are disabled.");
                return;
            }
            // The pack is copied from the same small item the poles start from (slot 120).
            if (slots.Length <= 120 || !slots[120]) {
                Plugin.Log?.LogError("Painting prefab missing; canvas tarps are disabled.");
                return;
            }
            try {
                // Kept under an inactive holder across scene loads, out of the live world.
                GameObject holder = new GameObject("CalneNia canvas template");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                Material source = slots[120].GetComponent<MeshRenderer>().sharedMaterial;
                Canvas = new Material(source) { name = "canvas", color = TarpCloth.DefaultGray, mainTexture = null };
                PackMesh = Box(PackSize);
                GameObject pack = WoodPlanks.Template(slots[120], holder.transform, PackIndex + " " + PackName, PackMesh, Canvas,
                                                      PackIndex, PackName, PackValue, PackMass, true);
                // Canvas is not a trade good.
                Good good = pack.GetComponent<Good>();
                if (good) UnityEngine.Object.DestroyImmediate(good);
                ShipItem item = pack.GetComponent<ShipItem>();
                // Health is the canvas in the pack: a whole tarp's worth.
                item.health = Rules.TarpFullHealth;
                item.amount = 0f;
                // The pack shows through its look child, which PackLook points the outline at.
                GameObject look = new GameObject(LookName);
                look.transform.SetParent(pack.transform, false);
                look.AddComponent<MeshFilter>().sharedMesh = PackMesh;
                look.AddComponent<MeshRenderer>().sharedMaterial = Canvas;
                MeshRenderer own = pack.GetComponent<MeshRenderer>();
                if (own) own.enabled = false;
                pack.AddComponent<PackLook>().child = LookName;
                if (slots.Length <= PackIndex) {
                    GameObject[] grown = new GameObject[PackIndex + 1];
                    Array.Copy(slots, grown, slots.Length);
                    directory.directory = slots = grown;
                }
                slots[PackIndex] = pack;
                // Set last, so Registered reads true only once everything above has worked.
                PackTemplate = pack;
                Plugin.Log?.LogInfo("Registered canvas pack (" + PackIndex + ").");
            } catch (Exception e) {
                PackTemplate = null;
                Plugin.Log?.LogError("Canvas pack registration failed; canvas tarps are disabled. " + e);
            }
        }

        // A box of the given size about its centre, each face with its own normal.
        private static Mesh Box(Vector3 size) {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) {
                Vector3 a = n.y != 0f ? Vector3.forward : Vector3.up, b = Vector3.Cross(n, a);
                int first = vertices.Count;
                foreach (Vector2 c in new[] { new Vector2(-1f, -1f), new Vector2(-1f, 1f), new Vector2(1f, 1f), new Vector2(1f, -1f) }) {
                    vertices.Add(Vector3.Scale(n + a * c.x + b * c.y, size / 2f));
                    normals.Add(n);
                    uvs.Add((c + Vector2.one) / 2f);
                }
                triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            Mesh mesh = new Mesh { name = PackName };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // A shop that sells things from spawners gets a pack beside the last of them, while that
        // spot is still inside the shop.
        internal static void AddStock(ShopArea area) {
            if (!Registered || !area) return;
            Collider[] rooms = area.GetComponentsInChildren<Collider>(true).Where(c => c.isTrigger).ToArray();
            List<ShopItemSpawner> stock = area.gameObject.scene.GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<ShopItemSpawner>(true))
                .Where(s => rooms.Any(c => c.bounds.Contains(s.transform.position))).ToList();
            if (stock.Count == 0 || stock.Any(s => s.itemPrefab == PackTemplate)) return;
            // The row runs along the shop's own x: the pack goes past its far end, or else its near end.
            Transform shop = area.transform;
            ShopItemSpawner last = stock.OrderBy(s => shop.InverseTransformPoint(s.transform.position).x).Last();
            ShopItemSpawner first = stock.OrderBy(s => shop.InverseTransformPoint(s.transform.position).x).First();
            Vector3 spot = shop.TransformPoint(shop.InverseTransformPoint(last.transform.position) + Vector3.right * PackStep);
            if (!rooms.Any(c => c.bounds.Contains(spot))) {
                last = first;
                spot = shop.TransformPoint(shop.InverseTransformPoint(first.transform.position) - Vector3.right * PackStep);
                if (!rooms.Any(c => c.bounds.Contains(spot))) return;
            }
            GameObject slot = new GameObject(StockName);
            slot.transform.SetParent(last.transform.parent, false);
            WoodPlanks.ScaleOne(slot.transform);
            slot.transform.SetPositionAndRotation(spot, last.transform.rotation);
            ShopItemSpawner spawner = slot.AddComponent<ShopItemSpawner>();
            spawner.itemPrefab = PackTemplate;
            spawner.availableAtNight = last.availableAtNight;
            spawner.priceMult = last.priceMult;
            Plugin.Log?.LogInfo("Canvas packs for sale at " + area.name + ".");
        }

        internal static bool IsPack(ShipItem item) => item && Registered && WoodPlanks.Index(item) == PackIndex;

        // Whether this hand holds a sold pack.
        internal static bool HoldsPack(GoPointer pointer) =>
            pointer && pointer.GetHeldItem() is ShipItem held && held.sold && IsPack(held);

        /// <summary>
        /// The hand Watch last saw holding a pack, for prompts that have no hand of their own.
        /// </summary>
        private static GoPointer packHand;
        internal static bool HoldingPack => HoldsPack(packHand);

        // Gives up what is left of a pack: out of the hand, then out of the world.
        internal static void UseUp(ShipItem pack) {
            GoPointer hand = pack.held;
            if (hand) {
                pack.OnDrop();
                hand.DropItem();
            }
            pack.DestroyItem();
        }

        // The boat's walkway: the embark collider with a walk collider, the player's own first.
        internal static BoatEmbarkCollider Link(Transform frame) {
            PurchasableBoat boat = TarpRecords.Up<PurchasableBoat>(frame);
            return boat ? boat.GetComponentsInChildren<BoatEmbarkCollider>(true).Where(c => c.walkCollider)
                              .OrderBy(c => c.CompareTag("EmbarkColPlayer") ? 0 : 1).FirstOrDefault() : null;
        }

        // Where a tarp tied now goes: the deck of the boat the player is on, if any, and the root
        // that holds what is ashore.
        internal static void Aboard(out Transform deck, out Transform wherever) {
            PurchasableBoat boat = TarpRecords.Up<PurchasableBoat>(GameState.currentBoat);
            deck = boat ? TarpRecords.FrameOf(boat) : null;
            wherever = FloatingOriginManager.instance ? FloatingOriginManager.instance.transform : null;
        }

        // --- tying ----------------------------------------------------------------------
        // A corner picked: where, turned to what it is tied to, in the frame's terms, and the item
        // that holds it, if any.
        private struct Spot {
            internal Vector3 at;
            internal Quaternion turn;
            internal ShipItem holder;
        }
        private static readonly List<Spot> spots = new List<Spot>();
        private static ShipItem tying;
        private static Transform frame;
        private static bool aboard;
        private static GameObject preview;

        // One press with the pack: the next corner, and the tarp once its last corner is picked.
        // Returns what to tell the player.
        internal static string Tie(ShipItem pack, Ray aim, Transform deck, Transform wherever) {
            Transform parent = deck ? deck : wherever;
            if (!parent) return "There is nothing here to tie a canvas tarp to.";
            // Another pack, or the player has gone aboard or ashore since: start again.
            if (tying != pack || frame != parent) {
                Cancel(false);
                tying = pack;
                frame = parent;
                aboard = deck;
            }
            string refused = Find(pack, aim, out Spot spot);
            if (refused != null) return refused;
            // Back at the first corner with three down: a three-cornered tarp.
            if (spots.Count >= 3 && Vector3.Distance(spot.at, spots[0].at) < Close) return Finish(pack);
            if (spots.Any(s => Vector3.Distance(s.at, spot.at) < Close)) return "A corner is tied there already.";
            spots.Add(spot);
            if (spots.Count < MostCorners)
                return "Canvas corner " + spots.Count + " tied; "
                       + (spots.Count < 3 ? "pick the next." : "pick the fourth, or the first again for three.");
            return Finish(pack);
        }

        // Where the aim meets something to tie to, or why not. A hit on the boat's walkway is in
        // the deck's terms already; anything else is brought into them.
        private static string Find(ShipItem pack, Ray aim, out Spot spot) {
            spot = default(Spot);
            BoatEmbarkCollider link = aboard ? Link(frame) : null;
            Transform walk = link ? link.walkCollider : null;
            foreach (RaycastHit hit in Physics.RaycastAll(aim.origin, aim.direction, Reach, Rules.PointerMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) {
                Transform tf = hit.collider.transform;
                if (tf.IsChildOf(pack.transform) || (pack.itemRigidbodyC && tf.IsChildOf(pack.itemRigidbodyC.transform))
                    || (Refs.charController && tf.IsChildOf(Refs.charController.transform))) continue;
                ShipItem holder = hit.collider.GetComponentInParent<ShipItem>();
                if (!holder) {
                    ItemRigidbody body = hit.collider.GetComponentInParent<ItemRigidbody>();
                    holder = body ? body.GetShipItem() : null;
                }
                // Only what stays put holds a corner: loose things would carry the tarp off.
                if (holder && !holder.nailed) return "Tie the canvas to the deck, the ground or something nailed down.";
                Transform space = walk && tf.IsChildOf(walk) ? walk : frame;
                spot = new Spot {
                    at = space.InverseTransformPoint(hit.point + hit.normal * Lift),
                    turn = Quaternion.Inverse(space.rotation) * Quaternion.FromToRotation(Vector3.up, hit.normal),
                    holder = holder
                };
                return null;
            }
            return "Nothing within reach to tie the canvas to.";
        }

        // The corners are all picked: the tarp goes up and the pack goes into it.
        private static string Finish(ShipItem pack) {
            Vector3[] corners = spots.Select(s => s.at).ToArray();
            if (corners.Any(a => corners.Any(b => Vector3.Distance(a, b) > MostSpan))) {
                Cancel(false);
                return "A canvas tarp spans at most " + MostSpan.ToString("F0", CultureInfo.InvariantCulture) + " m; start again.";
            }
            float health = pack.health;
            string colour = Rules.TarpColourOf(Settings.TarpColour?.Value, Settings.TarpColourCode?.Value);
            TarpCloth.Build(frame, aboard, corners, spots.Select(s => s.turn).ToArray(), health,
                            spots.Select(s => s.holder).ToArray(), pack, colour);
            Cancel(false);
            return "Canvas tarp tied (" + health.ToString("F0", CultureInfo.InvariantCulture) + "%).";
        }

        // Drops the tarp in progress; say tells the player so.
        internal static void Cancel(bool say) {
            if (say && spots.Count > 0) Notice.Show("Canvas tarp not tied: the pack left the hand.");
            spots.Clear();
            tying = null;
            frame = null;
            aboard = false;
            if (preview) preview.SetActive(false);
        }

        // Every frame for every hand: remembers a hand holding a pack, drops the tarp in progress
        // once its pack has left the hand, and shows the tarp as it would stand with the corner
        // now aimed at.
        internal static void Watch(GoPointer pointer) {
            if (!pointer) return;
            if (HoldsPack(pointer)) packHand = pointer;
            else if (packHand == pointer) packHand = null;
            if (ReferenceEquals(tying, null)) return;
            if (!tying || !tying.held || !frame) { Cancel(true); return; }
            if (tying.held != pointer) return;
            List<Vector3> shown = spots.Select(s => s.at).ToList();
            // Aimed at a corner already picked (the first, to finish with three), it shows as it is.
            if (shown.Count < MostCorners && Find(tying, new Ray(pointer.transform.position, pointer.transform.forward), out Spot aimed) == null
                && !spots.Any(s => Vector3.Distance(s.at, aimed.at) < Close))
                shown.Add(aimed.at);
            if (shown.Count < 3) {
                if (preview) preview.SetActive(false);
                return;
            }
            if (!preview) {
                preview = new GameObject("canvas tarp preview");
                preview.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "canvas tarp preview" };
                preview.AddComponent<MeshRenderer>().sharedMaterial = Canvas;
            }
            if (preview.transform.parent != frame) preview.transform.SetParent(frame, false);
            TarpCloth.Sheet(TarpShapes.Lay(TarpShapes.Ordered(shown.ToArray()).ToArray()), preview.GetComponent<MeshFilter>().sharedMesh);
            preview.SetActive(true);
        }

        // --- untying and mending ----------------------------------------------------------
        internal static TarpKnot PointedKnot(GoPointer pointer) {
            TarpKnot knot = pointer ? pointedButton(pointer) as TarpKnot : null;
            return knot && knot.tarp ? knot : null;
        }

        // A knot clicked: the tarp comes down and its canvas comes back as a pack there.
        internal static void Untie(Tarp tarp, int corner, GoPointer by) {
            if (!tarp) return;
            string said = Down(tarp, corner);
            Plugin.Log?.LogInfo("Canvas tarp untied at corner " + (corner + 1) + ".");
            if (said != null) Notice.Show(said);
        }

        // Unties every tarp with a corner tied to the item; returns how many.
        internal static int UntieFrom(ShipItem item) {
            if (!item) return 0;
            foreach (Tarp gone in TarpCloth.Holders.Keys.Where(t => !t).ToList()) TarpCloth.Holders.Remove(gone);
            List<(Tarp tarp, int corner)> tied = TarpCloth.Holders
                .Select(kv => (kv.Key, Array.IndexOf(kv.Value, item))).Where(x => x.Item2 >= 0).ToList();
            foreach ((Tarp tarp, int corner) in tied) Down(tarp, corner);
            return tied.Count;
        }

        // Takes a tarp down, out of the covers and the ship's rain at once, and puts its canvas
        // back as a pack: on the deck of its boat, or by the corner ashore. A torn tarp is thrown
        // away. Returns what to tell the player, if anything.
        private static string Down(Tarp t, int corner) {
            float health = t.Health;
            Transform parent = t.transform.parent;
            Vector3 at = t.knots != null && corner >= 0 && corner < t.knots.Length && t.knots[corner]
                ? t.knots[corner].transform.position : t.transform.position;
            // Unity destroys it only at the end of the frame; until then it must count for nothing.
            t.gameObject.SetActive(false);
            Tarp.All.Remove(t);
            Tarp.Made.Remove(t);
            TarpCloth.Holders.Remove(t);
            if (t.onShip) TarpRain.ShipRain(parent);
            TarpCover.RecheckUnder(t);
            UnityEngine.Object.Destroy(t.gameObject);
            if (health <= 0f || !Registered) return "The torn canvas is thrown away.";
            PurchasableBoat boat = t.onShip ? TarpRecords.Up<PurchasableBoat>(parent) : null;
            GameObject twin = UnityEngine.Object.Instantiate(PackTemplate, boat ? ShipDeck.DropPoint(boat) : at + Vector3.up * PackSize.y,
                Quaternion.identity, FloatingOriginManager.instance ? FloatingOriginManager.instance.transform : null);
            ShipItem pack = twin.GetComponent<ShipItem>();
            pack.sold = true;
            pack.amount = 0f;
            pack.health = health;
            twin.GetComponent<SaveablePrefab>().RegisterToSave();
            Collider embark = boat ? Link(boat.transform)?.GetComponent<Collider>() : null;
            if (embark) {
                try {
                    Fields.Call(pack, "EnterBoat", embark);
                } catch (Exception e) {
                    Plugin.Log?.LogWarning("A canvas pack could not board the ship: " + (e.InnerException ?? e).Message);
                }
            }
            return null;
        }

        // The pack clicked on a knot mends the tarp with the canvas it holds, up to full health.
        internal static string Repair(Tarp tarp, ShipItem pack) {
            if (!tarp || !pack) return null;
            if (tarp.torn) return "This canvas is torn through; untie it and tie a new one.";
            float was = tarp.Health, now = Rules.RepairedHealth(was, pack.health);
            if (now <= was) return "This canvas tarp needs no mending.";
            // The clock starts again from the mended health, as in Tarp.Rebase.
            tarp.startHealth = now;
            tarp.startClock = Now;
            TarpCloth.Fade(tarp, now);
            pack.health = Mathf.Max(0f, pack.health - (now - was));
            string left = pack.health > 0f ? "; the pack has " + pack.health.ToString("F0", CultureInfo.InvariantCulture) + "% left." : "; the pack is used up.";
            if (pack.health <= 0f) UseUp(pack);
            return "Canvas tarp mended to " + now.ToString("F0", CultureInfo.InvariantCulture) + "%" + left;
        }
    }
}
