/*
 * Keeps wood planks and poles at the weights and looks the settings choose. WoodWeights snaps the
 * two saved weights to their steps and draws their sliders, and its Changed method writes masses
 * onto live pieces, templates and the scene's bundles. PlankLooks finds each grain's hull material
 * on the game's boats, rescanning every so often, and caches painted copies per grain and colour.
 * It also moves a sold piece's look one step on request. CustomShipPaintCompat, when the paint
 * plugin is present, holds that plugin's texture and material maps and hooks its scans so that
 * PlankLooks.Unpaint runs afterwards and puts the wood materials back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    // Planks and poles carry the weights the settings give them.
    internal static class WoodWeights
    {
        // The saved weight kept to its step and range, or the fallback when there is no setting.
        internal static float PlankLb => Rules.WeightStep(Settings.PlankWeight?.Value ?? 5f, Rules.PlankWeightStep, Rules.PlankWeightMost, 5f);
        /// <summary>
        /// The pole weight is snapped to steps of 0.5 up to 2, with 2 used when no setting exists.
        /// The plank weight above uses steps of 1 up to 10, with a fallback of 5.
        /// </summary>
        internal static float PoleLbm => Rules.WeightStep(Settings.PoleWeight?.Value ?? 2f, Rules.PoleWeightStep, Rules.PoleWeightMost, 2f);

        // A slider kept to its step and its range, with its label beside it.
        internal static void DrawPlank(ConfigEntryBase entry) { Draw(Settings.PlankWeight, Rules.PlankWeightStep, Rules.PlankWeightMost, 5f, false); }
        /// <summary>
        /// Both drawers ignore the entry they are handed and draw from the matching setting. They
        /// pass the same step, top and fallback as the weight properties, so the slider and the
        /// stored value agree.
        /// </summary>
        internal static void DrawPole(ConfigEntryBase entry) { Draw(Settings.PoleWeight, Rules.PoleWeightStep, Rules.PoleWeightMost, 2f, true); }

        /// <summary>
        /// The slider runs from zero to the top and Rules.WeightStep settles where it lands. The
        /// label has a fixed width of 60, so the slider takes the rest of the row.
        /// </summary>
        private static void Draw(ConfigEntry<float> entry, float step, float most, float fallback, bool perMetre)
        {
            // With no setting bound there is nothing to draw.
            if (entry == null) return;
            // The stored value is snapped before it is shown, so an out-of-range saved value
            // appears at its snapped place.
            float value = Rules.WeightStep(entry.Value, step, most, fallback);
            GUILayout.BeginHorizontal();
            float next = Rules.WeightStep(GUILayout.HorizontalSlider(value, 0f, most, GUILayout.ExpandWidth(true)),
                step, most, fallback);
            GUILayout.Label(Rules.WeightLabel(next, perMetre), GUILayout.Width(60f));
            GUILayout.EndHorizontal();
            // Only a snapped value that differs is written back, so an untouched slider leaves the
            // setting as it is on every redraw.
            if (next != entry.Value) entry.Value = next;
        }

        // The saved values pushed onto the templates, every live piece and every bundle in the scene.
        internal static void Changed()
        {
            // Both weights are read once, so every piece below gets the same snapped values.
            float plank = PlankLb;
            float pole = PoleLbm;
            // Destroyed pieces still in the list test false and are skipped. Each plank's mass
            // follows its own shape.
            foreach (ShipItem item in WoodPlanks.Live) if (item) Apply(item, Rules.PlankMass(WoodPlanks.Shape(item), plank));
            // Each pole's mass scales with its own length and diameter steps.
            foreach (ShipItem item in WoodPoles.Live)
                if (item) Apply(item, Rules.PoleMass(WoodPoles.Length(item), WoodPoles.DiameterSteps(item), pole));
            // Templates get the mass of a default-shaped plank and of a pole with length 2.0 and
            // diameter step 0.
            Apply(WoodPlanks.PlankTemplate, Rules.PlankMass(default, plank));
            Apply(WoodPlanks.BundleTemplate, Rules.PlankBundleWeight(plank));
            Apply(WoodPoles.Template, Rules.PoleMass(2.0, 0, pole));
            Apply(WoodPoles.BundleTemplate, Rules.PoleBundleWeight(pole));
            // Bundles are found among the scene's own items.
            int bundles = 0;
            // FindObjectsOfType returns only active loaded objects, so an inactive bundle keeps
            // its old mass.
            foreach (ShipItem item in UnityEngine.Object.FindObjectsOfType<ShipItem>())
            {
                if (WoodPlanks.IsBundle(item)) { Apply(item, Rules.PlankBundleWeight(plank)); bundles++; }
                else if (WoodPoles.IsBundle(item)) { Apply(item, Rules.PoleBundleWeight(pole)); bundles++; }
            }
            // Called only after every mass has been set.
            PoleCarry.Rechain();
            Plugin.Log?.LogInfo("Wood weights: plank " + Rules.WeightLabel(plank, false) + ", pole " + Rules.WeightLabel(pole, true) + "; "
                + WoodPlanks.Live.Count + " plank(s), " + WoodPoles.Live.Count + " pole(s), " + bundles + " bundle(s) set.");
        }

        /// <summary>
        /// A missing template, or one without a ShipItem, is left alone.
        /// </summary>
        private static void Apply(GameObject template, float lb)
        {
            ShipItem item = template ? template.GetComponent<ShipItem>() : null;
            if (!item) return;
            item.mass = lb;
            WoodPlanks.Float(item);
        }

        // A changed mass is also pushed onto the item's rigidbody when it has one.
        private static void Apply(ShipItem item, float lb)
        {
            // A mass already within 1e-6 of the target returns early, so repeated calls leave
            // rigidbodies untouched.
            if (Mathf.Abs(item.mass - lb) < 1e-6f) return;
            item.mass = lb;
            WoodPlanks.Float(item);
            ItemRigidbody body = item.itemRigidbodyC;
            // UpdateMass is called only when the item rigidbody has a live body behind it.
            if (body && body.GetBody()) body.UpdateMass();
        }
    }

    // Plank and pole looks: a wood grain taken from one of the game's boats' hull materials, and a colour.
    internal static class PlankLooks
    {
        internal const string Hint = "pick up\nchange color";
        /// <summary>
        /// A hull material carries its grain in either the main texture or the detail albedo slot,
        /// chosen per board by its detail flag.
        /// </summary>
        private const string MainSlot = "_MainTex", DetailSlot = "_DetailAlbedoMap";
        // Frames between scans for the boats' materials while a texture's material is still missing.
        private const int RetryFrames = 600;
        /// <summary>
        /// Starts far enough back that the first Ready call scans at once: on frame 0, 0 minus -601
        /// is 601, which is above 600.
        /// </summary>
        private static int triedFrame = -RetryFrames - 1;
        /// <summary>
        /// -1 matches no real count, so the first scan always logs; later scans log only when the
        /// count changes.
        /// </summary>
        private static int lastFound = -1;
        private static Material[] hulls, paints;           // each texture's hull material and its painted
        private static Dictionary<long, Material> painted = new Dictionary<long, Material>();  // twin, by texture and colour.
        private static Texture2D pale;                     // the wood texture's copy graded pale, once.
        /// <summary>
        /// paleFailed stops Pale from trying again after a failure. The four open flags hold
        /// whether each settings list is unfolded.
        /// </summary>
        private static bool paleFailed, textureOpen, colourOpen, poleTextureOpen, poleColourOpen;
        /// <summary>
        /// Unpaint looks materials up here by name after stripping the override suffix.
        /// </summary>
        private static Dictionary<string, Material> own = new Dictionary<string, Material>();  // every new material, by name.

        // Whether a texture's hull material and its painted twin are found, scanning again now and then if not.
        internal static bool Ready(int texture)
        {
            // Index 0 is the plank's own wood and needs no boat material, so it returns false, as
            // does any out-of-range index.
            if (texture <= 0 || texture >= Rules.PlankBoards.Length) return false;
            // A scan runs only when something is missing and more than 600 frames have passed, so
            // a boat that is absent costs one scan per 600 frames.
            if (hulls == null || !hulls[texture] || !paints[texture])
                if (Time.frameCount - triedFrame > RetryFrames) Resolve();
            return hulls != null && hulls[texture] && paints[texture];
        }

        private static void Resolve()
        {
            triedFrame = Time.frameCount;
            int count = Rules.PlankBoards.Length, found = 0;
            // The arrays are made once and kept across scans, so materials found earlier stay
            // found.
            if (hulls == null) { hulls = new Material[count]; paints = new Material[count]; }
            // FindObjectsOfTypeAll also returns inactive objects and assets, hence the scene
            // validity check below.
            BoatCustomColors[] all = Resources.FindObjectsOfTypeAll<BoatCustomColors>();
            for (int i = 1; i < count; i++)
            {
                Rules.PlankBoard board = Rules.PlankBoards[i];
                string slot = board.detail ? DetailSlot : MainSlot;
                // Boats are tried only until both materials for this board are found.
                for (int j = 0; j < all.Length && (!hulls[i] || !paints[i]); j++)
                {
                    BoatCustomColors boat = all[j];
                    // A boat qualifies when it is in a valid scene, its name starts with "BOAT "
                    // plus the board's boat, and it is not under a fleet clone.
                    if (!boat || !boat.gameObject.scene.IsValid() || !boat.name.StartsWith("BOAT " + board.boat, StringComparison.Ordinal)
                        || Copied(boat.transform)) continue;
                    Material initial = Initial(boat, board.part), made = Painted(boat, board.part);
                    // The hull must hold the board's texture in the slot. The painted material
                    // must hold the same name followed by " customcolor".
                    if (Holds(initial, slot, board.texture) && Holds(made, slot, board.texture + " customcolor"))
                    {
                        hulls[i] = Own(initial, i);
                        paints[i] = made;
                    }
                }
                if (hulls[i] && paints[i]) found++;
            }
            if (found == lastFound) return;
            lastFound = found;
            // The target is count - 1 because index 0 is never resolved.
            if (found == count - 1) Plugin.Log?.LogInfo("Plank textures: all " + found + " hull materials found.");
            else Plugin.Log?.LogWarning("Plank textures: " + found + " of " + (count - 1) + " hull materials found; the others show the plank's own wood.");
        }

        // Whether the boat sits under a transform named as a fleet clone.
        private static bool Copied(Transform t)
        {
            // Walks from the boat up through every parent; the loop ends at the root's null
            // parent.
            for (; t; t = t.parent) if (t.name.EndsWith(" (fleet clone)", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Part 5 maps to the extra main hulls, 2 to the upper hulls and 0 to the trims. Any other
        /// number maps to the main hulls, and Initial and Painted use the same mapping.
        /// </summary>
        private static MeshRenderer[] Parts(BoatCustomColors boat, int part)
            => part == 5 ? boat.mainHullsExtra
            : part == 2 ? boat.upperHulls
            : part == 0 ? boat.trims
            : boat.mainHulls;

        private static Material Initial(BoatCustomColors boat, int part)
        {
            string field = part == 5 ? "initialMainHullExtraMat"
                : part == 2 ? "initialUpperHullMat"
                : part == 0 ? "initialTrimMat" : "initialMainHullMat";
            // The initial material is read by reflection from the field named after the part. When
            // that field is absent or null, the last shared material of the part's first renderer
            // is used instead.
            FieldInfo f = AccessTools.Field(typeof(BoatCustomColors), field);
            if (f != null && f.GetValue(boat) is Material m && m) return m;
            MeshRenderer[] parts = Parts(boat, part);
            if (parts == null || parts.Length == 0 || !parts[0]) return null;
            Material[] list = parts[0].sharedMaterials;
            // An empty material list yields null, so Holds rejects the boat.
            return list.Length == 0 ? null : list[list.Length - 1];
        }

        private static Material Painted(BoatCustomColors boat, int part)
            => part == 5 ? boat.paintedMainHullExtraMat : part == 2 ? boat.paintedUpperHullMat
            : part == 0 ? boat.paintedTrimMat : boat.paintedMainHullMat;

        /// <summary>
        /// Fails on a null material, a missing slot or an empty slot before the texture names are
        /// compared.
        /// </summary>
        private static bool Holds(Material m, string slot, string texture)
            => m && m.HasProperty(slot) && m.GetTexture(slot) is Texture t && t && Rules.BoardTexture(t.name, texture);

        // With Custom Ship Paint installed, the hull material is copied and kept apart from its paint pass.
        private static Material Own(Material hull, int texture)
        {
            // Without the paint plugin, the boat's own material is shared as it is.
            if (CustomShipPaintCompat.Swapped == null) return hull;
            // With the plugin, a named copy is made, e.g. "Hull (plank 3)" from a hull named
            // "Hull" at index 3. Unpaint uses that name to recognise overrides made from it.
            Material m = new Material(hull) { name = hull.name + " (plank " + texture.ToString(CultureInfo.InvariantCulture) + ")" };
            Keep(m);
            return m;
        }

        // A material of ours, its swapped textures put back and kept by name.
        private static void Keep(Material m)
        {
            // Without the paint plugin nothing is kept, so own stays empty and Unpaint returns at
            // once.
            if (CustomShipPaintCompat.Swapped == null) return;
            CustomShipPaintCompat.Unswap(m);
            // A later material with the same name replaces the earlier entry.
            own[m.name] = m;
        }

        // After a paint pass: our materials get their textures back, and an override made from one of them is
        // replaced by ours again.
        internal static void Unpaint()
        {
            if (own.Count == 0) return;
            foreach (Material m in own.Values)
                if (m) CustomShipPaintCompat.Unswap(m);
            // Before holds the renderers the paint plugin recorded, and only those are searched
            // for overrides.
            Dictionary<Renderer, Material[]> before = CustomShipPaintCompat.Before;
            if (before == null || before.Count == 0) return;
            const string mark = " (override)";
            foreach (Renderer renderer in before.Keys)
            {
                if (!renderer) continue;
                Material[] slots = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < slots.Length; i++)
                {
                    Material baked = slots[i];
                    // A slot is replaced only when its name ends in " (override)" and the rest
                    // names one of our materials. For example, "Hull (plank 3) (override)" maps
                    // back to "Hull (plank 3)".
                    if (!baked || !baked.name.EndsWith(mark, StringComparison.Ordinal)
                        || !own.TryGetValue(baked.name.Substring(0, baked.name.Length - mark.Length), out Material ours)
                        || !ours) continue;
                    // The override is destroyed before its slot takes our material back.
                    UnityEngine.Object.Destroy(baked);
                    slots[i] = ours;
                    changed = true;
                }
                // sharedMaterials hands out a copy of the array, so the renderer sees changes only
                // once the array is assigned back. It is assigned only when a slot changed.
                if (changed) renderer.sharedMaterials = slots;
            }
        }

        // A texture's material, or its painted twin made once per texture and colour.
        internal static Material MaterialOf(int texture, int colour)
        {
            // Texture 0 uses the plank's own wood material. A positive texture expects Ready to
            // have returned true for it.
            Material m = texture > 0 ? hulls[texture] : WoodPlanks.WoodMaterial;
            // Colour 0 means unpainted, and a missing material is returned as it is.
            if (colour == 0 || !m) return m;
            // Texture fills the high 32 bits and colour the low. The uint cast keeps a negative
            // custom colour out of the texture bits: texture 2 with colour -1 gives 0x2FFFFFFFF.
            long key = ((long)texture << 32) | (uint)colour;
            if (painted.TryGetValue(key, out Material twin) && twin) return twin;
            // An unknown swatch or an unusable custom code falls back to the unpainted material,
            // which is not cached.
            if (!PaintColour(colour, out Color paint)) return m;
            Texture2D palePlank = null;
            // The plain wood has no boat twin, so its copy gets the pale texture. If no pale copy
            // can be made, the unpainted wood is returned.
            if (texture == 0)
            {
                palePlank = Pale();
                if (!palePlank) return m;
            }
            // A boat grain starts from its painted twin and the plain wood from its own material;
            // either way the copy takes the colour.
            twin = new Material(texture > 0 ? paints[texture] : m)
            {
                name = "wood plank " + Rules.PlankTextureNames[texture] + " painted " + colour.ToString(CultureInfo.InvariantCulture),
                color = paint,
            };
            if (palePlank) twin.mainTexture = palePlank;
            Keep(twin);
            // Cached under the key, so each pair of texture and colour is built once per session.
            return painted[key] = twin;
        }

        // A positive colour is one of the game's own swatches made opaque; a negative one a custom RGB.
        private static bool PaintColour(int colour, out Color c)
        {
            c = Color.white;
            if (colour > 0)
            {
                // Swatch numbers are one-based: colour 1 reads sailColors[0], and a number past
                // the end of the list fails.
                Color[] swatches = PrefabsDirectory.instance ? PrefabsDirectory.instance.sailColors : null;
                if (swatches == null || colour > swatches.Length) return false;
                c = swatches[colour - 1];
                c.a = 1f;
                return true;
            }
            // A negative colour is decoded by Rules.PlankColourRgb; a negative result means there
            // is no usable code.
            int rgb = Rules.PlankColourRgb(colour);
            if (rgb < 0) return false;
            // Splits the 24-bit value into bytes: 0x336699 gives red 0.2, green 0.4 and blue 0.6.
            c = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
            return true;
        }

        // The wood texture copied onto a readable texture through the GPU, every pixel run through Rules.PaleGrey,
        // mipped and compressed, once per session.
        private static Texture2D Pale()
        {
            // Returns the cached copy, or null after a failure, without trying again.
            if (pale || paleFailed) return pale;
            Texture2D src = WoodPlanks.WoodMaterial ? WoodPlanks.WoodMaterial.mainTexture as Texture2D : null;
            if (!src)
            {
                paleFailed = true;
                Plugin.Log?.LogWarning("Plank textures: the plank's wood texture was not found; painted Default planks keep their wood.");
                return null;
            }
            Stopwatch watch = Stopwatch.StartNew();
            RenderTexture saved = RenderTexture.active, rt = null;
            try
            {
                // The source may not be readable by the CPU, so it is drawn onto a temporary
                // render target and read back from there.
                rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(src, rt);
                // ReadPixels reads from the active render texture, so the target is made active
                // first; finally restores the previous one.
                RenderTexture.active = rt;
                // Made with mipmaps and as sRGB (linear false), matching the sRGB target.
                Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, false) { name = "wood plank pale copy" };
                copy.wrapMode = src.wrapMode;
                copy.filterMode = src.filterMode;
                copy.anisoLevel = src.anisoLevel;
                copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0, false);
                Color32[] data = copy.GetPixels32();
                for (int i = 0; i < data.Length; i++)
                {
                    Color32 d = data[i];
                    byte v = Rules.PaleGrey(d.r, d.g, d.b);
                    // Each pixel becomes Rules.PaleGrey's value in all three channels, with full
                    // alpha.
                    data[i] = new Color32(v, v, v, 255);
                }
                copy.SetPixels32(data);      // uncompressed, then mipped and block-compressed
                copy.Apply(true, false);
                copy.Compress(false);
                // This last Apply makes the texture no longer readable, so its pixels can't be
                // read or set afterwards.
                copy.Apply(false, true);
                pale = copy;
                Plugin.Log?.LogInfo("Plank textures: the pale copy of the plank's wood made (" + src.width + " x " + src.height + ", "
                    + pale.format + ") in " + watch.ElapsedMilliseconds + " ms.");
            }
            catch (Exception e)
            {
                // The failure is recorded, so later calls return null at once.
                paleFailed = true;
                Plugin.Log?.LogWarning("Plank textures: the pale copy failed; painted Default planks keep their wood. " + e.Message);
            }
            finally
            {
                RenderTexture.active = saved;
                // The temporary target is released even when the copy failed.
                if (rt) RenderTexture.ReleaseTemporary(rt);
            }
            return pale;
        }

        // The configured grain and colour applied to a plank or, failing that, a pole.
        internal static void TakeConfig(ShipItem item)
        {
            // A plank takes priority; PoleHeldLook is looked for only when there is no PlankMark.
            PlankMark mark = item ? item.GetComponent<PlankMark>() : null;
            if (mark && Settings.PlankTexture != null)
            {
                mark.texture = Rules.PlankTextureOf(Settings.PlankTexture.Value);
                // The colour choice and the custom colour code together give the colour number.
                mark.colour = Rules.PlankColourOf(Settings.PlankColour.Value, Settings.PlankColourCode.Value);
            }
            PoleHeldLook held = item && !mark ? item.GetComponent<PoleHeldLook>() : null;
            if (held && Settings.PoleTexture != null)
            {
                held.texture = Rules.PlankTextureOf(Settings.PoleTexture.Value);
                held.colour = Rules.PlankColourOf(Settings.PoleColour.Value, Settings.PoleColourCode.Value);
            }
        }

        // A loaded saved look, Rules.PlankTextureLoad and PlankColourLoad decoding both.
        internal static void Loaded(ShipItem item, float texture, float colour)
        {
            // Both saved floats are decoded before either component is touched.
            int t = Rules.PlankTextureLoad(texture), c = Rules.PlankColourLoad(colour);
            PlankMark mark = item.GetComponent<PlankMark>();
            if (mark) { mark.texture = t; mark.colour = c; return; }
            // A pole rides PoleHeldLook instead of a PlankMark; anything with neither keeps its wood.
            PoleHeldLook held = item.GetComponent<PoleHeldLook>();
            if (held) { held.texture = t; held.colour = c; }
        }

        // A sold plank or pole, neither nailed nor held, whose look settings exist.
        internal static bool Steppable(ShipItem item)
        {
            // Only sold pieces that are neither nailed nor held can be stepped.
            if (!item || !item.sold || item.nailed || item.held) return false;
            int idx = WoodPlanks.Index(item);
            // An index of 641 is checked against the plank settings and registration, and 643
            // against the pole ones. Any other index is not steppable.
            return idx == WoodPlanks.PlankIndex ? Settings.PlankTexture != null && WoodPlanks.Registered
                : idx == WoodPoles.PoleIndex && Settings.PoleTexture != null && WoodPoles.Registered;
        }

        // Moves a plank's or pole's look one step on and saves the chosen colour.
        internal static void Step(ShipItem item)
        {
            // Checks the same conditions again, so a piece that is now nailed or held is not
            // stepped.
            if (!Steppable(item)) return;
            PlankMark mark = item.GetComponent<PlankMark>();
            if (mark)
            {
                int colour = mark.colour;
                // Rules.StepPlankLook returns the next texture, updates the colour through ref and
                // names the chosen colour setting in choice.
                mark.texture = Rules.StepPlankLook(mark.texture, ref colour, Settings.PlankTexture.Value,
                    Settings.PlankColour.Value, Settings.PlankColourCode.Value, out string choice);
                mark.colour = colour;
                WoodPlanks.ShowLook(item, WoodPlanks.Shape(item));
                // Written only when it differs, so TakeConfig then gives later planks the same
                // colour choice.
                if (Settings.PlankColour.Value != choice) Settings.PlankColour.Value = choice;
                Stepped("Wood plank", mark.texture, colour, choice);
                return;
            }
            PoleHeldLook held = item.GetComponent<PoleHeldLook>();
            if (!held) return;
            int poleColour = held.colour;
            // Mirrors the plank path, using the pole settings and the pole's length and diameter
            // steps.
            held.texture = Rules.StepPlankLook(held.texture, ref poleColour, Settings.PoleTexture.Value,
                Settings.PoleColour.Value, Settings.PoleColourCode.Value, out string poleChoice);
            held.colour = poleColour;
            WoodPoles.ShowLook(item, WoodPoles.Length(item), WoodPoles.DiameterSteps(item));
            if (Settings.PoleColour.Value != poleChoice) Settings.PoleColour.Value = poleChoice;
            Stepped("Wood pole", held.texture, poleColour, poleChoice);
        }

        /// <summary>
        /// A custom colour adds its six-digit hex code, such as " #336699"; a swatch colour shows
        /// only its name.
        /// </summary>
        private static void Stepped(string what, int texture, int colour, string choice)
            => Plugin.Log?.LogInfo(what + " recoloured: " + Rules.PlankTextureNames[texture] + ", " + choice
                + (colour < 0 ? " #" + Rules.PlankColourRgb(colour).ToString("X6", CultureInfo.InvariantCulture) : "") + ".");

        /// <summary>
        /// The colour drawers also pass the custom code setting and the "Custom Color" label, while
        /// the texture drawers pass null for both. Each drawer keeps its own fold-out flag by ref.
        /// </summary>
        internal static void DrawTexture(ConfigEntryBase entry)
            => WaterEntry.ConfigList.Draw(Settings.PlankTexture, Rules.PlankTextureNames, Rules.PlankTextureChoice(Settings.PlankTexture.Value), ref textureOpen, null, null);

        internal static void DrawColour(ConfigEntryBase entry)
            => WaterEntry.ConfigList.Draw(Settings.PlankColour, Rules.PlankColourChoices, Rules.PlankColourChoice(Settings.PlankColour.Value), ref colourOpen, Settings.PlankColourCode, "Custom Color");

        internal static void DrawPoleTexture(ConfigEntryBase entry)
            => WaterEntry.ConfigList.Draw(Settings.PoleTexture, Rules.PlankTextureNames, Rules.PlankTextureChoice(Settings.PoleTexture.Value), ref poleTextureOpen, null, null);

        internal static void DrawPoleColour(ConfigEntryBase entry)
            => WaterEntry.ConfigList.Draw(Settings.PoleColour, Rules.PlankColourChoices, Rules.PlankColourChoice(Settings.PoleColour.Value), ref poleColourOpen, Settings.PoleColourCode, "Custom Color");
    }

    // Compatibility with Custom Ship Paint: after each of its scans, the planks' and poles' materials are put back.
    // Each step catches its own failures.
    internal static class CustomShipPaintCompat
    {
        /// <summary>
        /// Used to find the paint plugin among the loaded plugins.
        /// </summary>
        internal const string Guid = "local.customshippaint";
        internal const string OverrideMark = " (override)";
        // The paint plugin's own maps, present only while it is installed and its members have the expected shapes.
        internal static Dictionary<Texture, Texture> Swapped;
        internal static Dictionary<Renderer, Material[]> Before;
        /// <summary>
        /// Scanned runs this after Unpaint, even when Unpaint failed.
        /// </summary>
        internal static Action AfterScan;    // run after the planks' and poles' put-back

        // Patches the paint plugin's scans when it is installed and its members have the expected shapes.
        internal static void Install(Harmony harmony, string kept)
        {
            // Nothing is patched when the plugin is absent or has no live instance. Swapped and
            // Before then stay null, which turns off Own, Keep and Unswap.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || !info.Instance) return;
            Type skin = info.Instance.GetType();
            MethodInfo scans = AccessTools.Method(skin, "Scan"), overrides = AccessTools.Method(skin, "ScanOverrides");
            Dictionary<Texture, Texture> swapped = AccessTools.Field(skin, "_origOf")?.GetValue(info.Instance) as Dictionary<Texture, Texture>;
            Dictionary<Renderer, Material[]> before = AccessTools.Field(skin, "_origMats")?.GetValue(info.Instance) as Dictionary<Renderer, Material[]>;
            // Both scans must return bool because the postfix reads their result. If a method or
            // map is missing, a warning is logged and nothing is installed.
            if (scans?.ReturnType != typeof(bool) || overrides?.ReturnType != typeof(bool) || swapped == null || before == null)
            { Plugin.Log?.LogWarning("Custom Ship Paint compatibility unavailable: its scans or maps changed; " + kept + " show its paint."); return; }
            Swapped = swapped;
            Before = before;
            // One postfix serves both scans.
            HarmonyMethod after = new HarmonyMethod(typeof(CustomShipPaintCompat), nameof(Scanned));
            harmony.Patch(scans, postfix: after);
            harmony.Patch(overrides, postfix: after);
            Plugin.Log?.LogInfo("Custom Ship Paint compatibility: " + kept + " keep the game's paint.");
        }

        /// <summary>
        /// Harmony fills __result with the patched scan's return value; a false result skips the
        /// put-back.
        /// </summary>
        private static void Scanned(bool __result)
        {
            if (!__result) return;
            // Each step has its own try, so one failure neither stops the other step nor escapes
            // into the paint plugin.
            try { PlankLooks.Unpaint(); }
            catch (Exception e) { Plugin.Log?.LogWarning("Custom Ship Paint compatibility: the planks' and poles' wood not put back (" + e.Message + ")."); }
            try { AfterScan?.Invoke(); }
            catch (Exception e) { Plugin.Log?.LogWarning("Custom Ship Paint compatibility: the game's paint not put back (" + e.Message + ")."); }
        }

        // Puts back every texture the paint plugin swapped on the materials under a root, each material once.
        internal static void Unswap(GameObject root)
        {
            // Returns when the plugin is absent or nothing has been swapped.
            if (Swapped == null || Swapped.Count == 0 || !root) return;
            HashSet<Material> done = new HashSet<Material>();
            // Inactive children are included, and the set makes sure a material shared by several
            // renderers is unswapped only once.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                foreach (Material mat in r.sharedMaterials)
                    if (mat && done.Add(mat)) Unswap(mat);
        }

        internal static void Unswap(Material m)
        {
            if (Swapped == null || Swapped.Count == 0) return;
            // Every texture property is checked, and a texture the plugin put in place is replaced
            // by the original it maps to.
            foreach (string slot in m.GetTexturePropertyNames())
            {
                Texture t = m.GetTexture(slot);
                if (t && Swapped.TryGetValue(t, out Texture orig) && orig) m.SetTexture(slot, orig);
            }
        }
    }
}
