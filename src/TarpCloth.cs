/*
 * Builds and keeps one canvas tarp's cloth. Build lays the cloth over the corners through
 * TarpShapes, gives it its own material and texture, a knot at each corner, the items the corners
 * are tied to, and the nailed wood poles under it as tent poles, then uses up the pack it came
 * from. Fade colours the canvas for its health, Tear rips it once it is worn through, Rebase
 * folds the wear so far into every tarp when the wearing setting changes, and PoleMoved tells the
 * cloths when a nailed pole under them comes or goes. The cloth itself is the engine's; nothing
 * here moves its points.
 */
namespace CalneNia {
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using UnityEngine;

    internal static class TarpCloth {
        internal const string TarpName = "canvas tarp", KnotName = "canvas tarp knot ", PoleName = "canvas tarp pole";
        /// <summary>
        /// Knots are this wide, to look at and to see. The texture is TextureSize square.
        /// </summary>
        internal const float KnotSize = 0.08f;
        internal const int TextureSize = 64;
        /// <summary>
        /// A tarp with no colour of its own is this grey; wear fades any colour towards
        /// Weathered, at most WearFade of the way once worn through.
        /// </summary>
        internal static readonly Color DefaultGray = new Color(0.62f, 0.62f, 0.6f);
        internal static readonly Color Weathered = new Color(0.8f, 0.78f, 0.72f);
        internal const float WearFade = 0.6f;
        /// <summary>
        /// A pole counts as under a tarp when it stands inside the outline, no higher than
        /// PoleAbove over the highest corner and no lower than PoleBelow under the lowest.
        /// </summary>
        internal const float PoleAbove = 0.5f, PoleBelow = 3f;

        /// <summary>
        /// The items each tarp's corners are tied to (null where a corner is tied to the deck or
        /// the ground). Tarps rebuilt from a save have none.
        /// </summary>
        internal static readonly Dictionary<Tarp, ShipItem[]> Holders = new Dictionary<Tarp, ShipItem[]>();

        // A tarp over the corners, local to parent. holders and pack are given when a tarp is tied
        // with a pack, and left null when it is rebuilt from a save.
        internal static Tarp Build(Transform parent, bool onShip, Vector3[] corners, Quaternion[] turns, float health,
                                   ShipItem[] holders = null, ShipItem pack = null, string colour = null, bool nailed = false) {
            TarpShapes.Layout layout = TarpShapes.Lay(TarpShapes.Ordered(corners).ToArray());
            // Built inactive, so Awake adds the tarp to Tarp.All only once every field is set.
            GameObject cover = new GameObject(TarpName);
            cover.SetActive(false);
            // At the parent's own origin: the corners are then the same in the tarp's frame as in
            // the parent's, as TarpRain and TarpRecords read them.
            cover.transform.SetParent(parent, false);
            Mesh mesh = Sheet(layout, new Mesh { name = TarpName });
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false, false) { name = TarpName };
            Weave(texture, null);
            // Without a registered pack there is no canvas material to copy; such a tarp still
            // covers, unseen.
            Material material = Tarps.Canvas ? new Material(Tarps.Canvas) { name = TarpName, mainTexture = texture } : null;
            SkinnedMeshRenderer skin = cover.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.sharedMaterial = material;
            Cloth cloth = cover.AddComponent<Cloth>();

            Tarp t = cover.AddComponent<Tarp>();
            t.onShip = onShip;
            t.corners = corners.ToArray();
            t.turns = turns.ToArray();
            t.layout = layout;
            t.cloth = cloth;
            t.startClock = Tarps.Now;
            t.startHealth = Mathf.Clamp(health, 0f, Rules.TarpFullHealth);
            t.material = material;
            t.texture = texture;
            t.colour = colour ?? "";
            t.nailed = nailed;
            t.knots = corners.Select((at, i) => Knot(t, i)).ToArray();
            if (holders != null && holders.Any(h => h)) Holders[t] = holders;
            Tarp.Made.Add(t);
            Fade(t, t.Health);
            cover.SetActive(true);
            // Nailed poles already standing under it hold it up.
            foreach (ShipItem pole in WoodPoles.Live.Where(p => p && p.nailed)) if (Under(t, pole)) Hold(t, pole, true);
            if (pack) Tarps.UseUp(pack);
            Plugin.Log?.LogInfo("Canvas tarp " + (pack ? "tied" : "rebuilt") + ": " + corners.Length + " corners "
                                + (onShip ? "on " + parent.name : "ashore") + ", health "
                                + t.Health.ToString("F0", CultureInfo.InvariantCulture)
                                + (t.colour != "" ? ", colour " + t.colour : "") + (nailed ? ", nailed" : "") + ".");
            return t;
        }

        // The layout as a mesh, laid flat and facing up; the cloth bends it from there.
        internal static Mesh Sheet(TarpShapes.Layout layout, Mesh mesh) {
            // Emptied first, so a mesh with fewer points than before takes the new ones.
            mesh.SetTriangles(new List<int>(), 0);
            mesh.SetVertices(layout.points.ToList());
            mesh.SetNormals(Enumerable.Repeat(Vector3.up, layout.points.Length).ToList());
            mesh.SetUVs(0, layout.uv.ToList());
            mesh.SetTriangles(layout.triangles.ToList(), 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // A corner's knot: something to look at and press, where the corner is tied.
        private static GameObject Knot(Tarp t, int corner) {
            GameObject knot = new GameObject(KnotName + corner);
            knot.transform.SetParent(t.transform, false);
            knot.transform.localPosition = t.corners[corner];
            knot.transform.localRotation = t.turns[corner];
            SphereCollider reach = knot.AddComponent<SphereCollider>();
            reach.isTrigger = true;
            reach.radius = KnotSize;
            TarpKnot k = knot.AddComponent<TarpKnot>();
            k.tarp = t;
            k.corner = corner;
            // The knot shows as a small tuft of the same canvas.
            GameObject look = new GameObject(KnotName + corner + " look");
            look.transform.SetParent(knot.transform, false);
            look.transform.localScale = Vector3.one * KnotSize;
            look.AddComponent<MeshFilter>().sharedMesh = Tarps.PackMesh;
            look.AddComponent<MeshRenderer>().sharedMaterial = t.material;
            return knot;
        }

        // The colour a tarp's colour text stands for: "" the default grey, a number one of the
        // game's sail swatches, "#RRGGBB" a custom colour.
        internal static Color Colour(string colour) {
            if (string.IsNullOrEmpty(colour)) return DefaultGray;
            if (colour.StartsWith("#", System.StringComparison.Ordinal)) {
                int rgb = Rules.PlankCodeRgb(colour);
                return rgb < 0 ? DefaultGray : new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
            }
            Color[] swatches = PrefabsDirectory.instance ? PrefabsDirectory.instance.sailColors : null;
            if (!int.TryParse(colour, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sail)
                || swatches == null || sail < 1 || sail > swatches.Length) return DefaultGray;
            Color c = swatches[sail - 1];
            c.a = 1f;
            return c;
        }

        // The canvas shown at a health: its colour, faded towards weathered as it wears.
        internal static void Fade(Tarp t, float health) {
            if (!t) return;
            t.shown = health;
            if (!t.material) return;
            float worn = 1f - Mathf.Clamp01(health / Rules.TarpFullHealth);
            t.material.color = Color.Lerp(Colour(t.colour), Weathered, worn * WearFade);
        }

        // Worn through: the canvas rips where its sides say, and covers nothing from now on.
        internal static void Tear(Tarp t) {
            if (!t || t.torn) return;
            t.torn = true;
            t.startHealth = 0f;
            t.startClock = Tarps.Now;
            // The rips follow from the outline's side lengths, so the same tarp tears the same way.
            Vector3[] outline = TarpShapes.Ordered(t.corners).ToArray();
            float[] sides = outline.Select((p, i) => Vector3.Distance(p, outline[(i + 1) % outline.Length])).ToArray();
            if (t.texture) Weave(t.texture, new System.Random(Rules.TearSeed(sides)));
            Fade(t, 0f);
            // Its share of the ship's rain cut goes, and what was under it looks at the sky again.
            if (t.onShip) TarpRain.ShipRain(t.transform.parent);
            TarpCover.RecheckUnder(t);
            Plugin.Log?.LogInfo("Canvas tarp worn through and torn; it covers nothing now.");
        }

        // Fills the texture with plain canvas, and with rips when a random source is given: a few
        // slits, each a run of clear pixels across the weave.
        private static void Weave(Texture2D texture, System.Random rips) {
            Color32[] pixels = Enumerable.Repeat(new Color32(255, 255, 255, 255), TextureSize * TextureSize).ToArray();
            if (rips != null) {
                int count = 3 + rips.Next(4);
                for (int r = 0; r < count; r++) {
                    float x = rips.Next(TextureSize), y = rips.Next(TextureSize);
                    double angle = rips.NextDouble() * System.Math.PI;
                    int length = TextureSize / 4 + rips.Next(TextureSize / 3);
                    for (int s = 0; s < length; s++) {
                        int px = Mathf.RoundToInt(x + (float)System.Math.Cos(angle) * s), py = Mathf.RoundToInt(y + (float)System.Math.Sin(angle) * s);
                        if (px < 0 || py < 0 || px >= TextureSize || py >= TextureSize) break;
                        pixels[py * TextureSize + px] = new Color32(0, 0, 0, 0);
                    }
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
        }

        // The wearing setting is changing: each tarp keeps the wear it had under the old setting
        // and starts its clock again. Returns the setting now in force, to pass back next time.
        internal static bool Rebase(bool wasWearing) {
            foreach (Tarp t in Tarp.All.Concat(Tarp.Made).Where(x => x).Distinct()) t.Rebase(wasWearing);
            return Settings.TarpWearing;
        }

        // A pole was nailed, freed or moved (leaving: it is going away). Every tarp it stands under
        // while nailed takes it as a tent pole; any other lets go of it. Returns how many tarps
        // changed.
        internal static int PoleMoved(ShipItem pole, bool leaving) {
            int changed = 0;
            foreach (Tarp t in Tarp.All.Where(x => x && x.cloth).ToList())
                if (Hold(t, pole, !leaving && pole && pole.nailed && Under(t, pole))) changed++;
            return changed;
        }

        // Whether a pole stands under a tarp: inside its outline seen from above, around its height.
        private static bool Under(Tarp t, ShipItem pole) {
            BoxCollider box = pole.GetComponent<BoxCollider>();
            Vector3 at = t.transform.InverseTransformPoint(pole.transform.TransformPoint(box ? box.center : Vector3.zero));
            return TarpShapes.Inside(TarpRain.TopOutline(t.corners), new Vector2(at.x, at.z))
                && at.y <= t.corners.Max(c => c.y) + PoleAbove && at.y >= t.corners.Min(c => c.y) - PoleBelow;
        }

        // Adds the pole to the tarp's cloth colliders, or takes it off; true when that changed
        // anything.
        private static bool Hold(Tarp t, ShipItem pole, bool holds) {
            CapsuleCollider[] had = t.cloth.capsuleColliders ?? new CapsuleCollider[0];
            CapsuleCollider tent = pole ? TentPole(pole, holds) : null;
            if (!tent || had.Contains(tent) == holds) return false;
            t.cloth.capsuleColliders = holds ? had.Where(c => c).Concat(new[] { tent }).ToArray()
                                             : had.Where(c => c && c != tent).ToArray();
            return true;
        }

        // The capsule a pole shows the cloth: along the pole's box, on a child that takes no part
        // in the game's physics or pointing. Made only when asked to.
        private static CapsuleCollider TentPole(ShipItem pole, bool make) {
            Transform child = pole.transform.Find(PoleName);
            if (child || !make) return child ? child.GetComponent<CapsuleCollider>() : null;
            BoxCollider box = pole.GetComponent<BoxCollider>();
            Vector3 size = box ? box.size : Vector3.one * 0.1f;
            int along = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            GameObject holder = new GameObject(PoleName) { layer = 2 };
            holder.transform.SetParent(pole.transform, false);
            CapsuleCollider tent = holder.AddComponent<CapsuleCollider>();
            tent.isTrigger = true;
            tent.center = box ? box.center : Vector3.zero;
            tent.direction = along;
            tent.height = size[along];
            tent.radius = Mathf.Max(size[(along + 1) % 3], size[(along + 2) % 3]) / 2f;
            return tent;
        }
    }
}
