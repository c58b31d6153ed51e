/*
 * The condition of one piece of cargo: water damage (health), cover from rain (exposure), damage
 * from hull impacts on fragile goods, whether it has been opened, and a stain history in the
 * cargo's own frame. A static registry tracks every cargo good that registers to the save or is
 * loaded, keyed by its save id in World.Cargo. Each frame the component advances health through
 * Rules.AdvanceCondition from the boat's flood water or the open sea, rain on its uncovered top,
 * clouds, the hour and nearby lanterns; it asks for the wet or drying outline, writes its hint
 * lines under the item's description and draws stains and cracks through the cargo-stain
 * material. Sale, trade-book and mission payouts read Factor.
 *
 * Flood water comes from BoatWater: a readable BoatDamageWater mesh is read directly, an
 * unreadable one is looked up in Data/water.csv by vertex count and bounds. That table holds one
 * row, not taken from the game: a flat 2 x 4 m plane of 4 vertices and 2 triangles at y 0, centre
 * (0, 0, 0), extents (1, 0, 2), for a host that builds that mesh unreadable.
 */
using System.Collections.Generic;
using Crest;
using UnityEngine;

namespace CalneNia;

/// <summary>Water, cover, fragile and opened state of one cargo item, with the registry of all of them.</summary>
internal sealed class CargoCondition : MonoBehaviour
{
    /// <summary>
    /// Every live condition, inactive items in inventories included, so a save reaches them all.
    /// </summary>
    internal static readonly HashSet<CargoCondition> Active = new();

    private static HashSet<int> liquid;
    /// <summary>
    /// Goods whose goods.csv row has liquid = 1; they follow the alcohol rule of
    /// Rules.ConditionFactor. Read on first use.
    /// </summary>
    internal static HashSet<int> LiquidCargo => liquid ??= Content.GoodSet(g => g.Liquid);

    /// <summary>
    /// Save ids of cargo whose delivery was paid, so a new item never takes one of them.
    /// </summary>
    private static readonly HashSet<int> delivered = new();

    /// <summary>
    /// The history is a 10 x 10 x 10 grid of RGBA bytes over the cargo's local box, x fastest:
    /// R is the stain left by flood or sea water, G the stain left by rain on the top layer, B is
    /// unused and A is 255 once the cell is stained. A stain byte is the highest water damage the
    /// cell has seen while wet, 0-100% as 0-255.
    /// </summary>
    private const int Cells = 10, HistoryBytes = Cells * Cells * Cells * 4;
    /// <summary>
    /// Cover is sampled on a 3 x 3 grid over the cargo's top, each ray looking 15 m up.
    /// </summary>
    private const int CoverSamples = 3;
    private const float CoverReach = 15f;
    /// <summary>
    /// A moved item waits this long before its cover is measured, so it has come to rest.
    /// </summary>
    private const float Settle = 1f;

    private ShipItem item;
    private int id, good;
    private float health = 100f, impact, full = -1f;
    private bool opened, stained, dirty;
    private byte[] history = new byte[HistoryBytes];
    private double last = -1;
    private float recheckAt = -1f, stainedAt = -10f;
    private bool boxKnown;
    private Bounds box;
    private readonly List<CargoWetVolume> wet = new();

    // The hint as last written, and the values it was built from.
    private string plain, shown, look;
    private int hintWater = -2, hintCover = -2, hintDamage = -2;
    private bool hintLoan;

    // The stain look: one material per own renderer, appended to its materials.
    private MeshRenderer[] renderers;
    private Material[] looks;
    private Texture3D historyTexture;
    private int drawnDamage = -1;

    internal ShipItem Item => item ? item : item = GetComponent<ShipItem>();

    /// <summary>
    /// The combined bounds of the item's own renderers, as CoverEvents measures them.
    /// </summary>
    internal Bounds WorldBounds => CoverEvents.WorldBounds(Item);

    private void Awake()
    {
        item = GetComponent<ShipItem>();
        Active.Add(this);
    }

    private void OnDestroy()
    {
        Active.Remove(this);
        Strip();
        if (historyTexture) Destroy(historyTexture);
    }

    /// <summary>
    /// Gives a cargo item its condition and record. Anything that is not a ShipItem with a Good
    /// of a cargo good and a save id gets null. A record already in World.Cargo is read into the
    /// component; a new one is added to World.Cargo and the save state and takes the
    /// component's values.
    /// </summary>
    internal static CargoState Track(ShipItem item)
    {
        var goods = item ? item.GetComponent<Good>() : null;
        var save = item ? item.GetComponent<SaveablePrefab>() : null;
        if (!goods || !save || save.instanceId <= 0) return null;
        var index = goods.index;
        if (!Rules.CargoGood(index)) return null;
        var fresh = !World.Cargo.TryGetValue(save.instanceId, out var state);
        if (fresh)
        {
            state = new CargoState { id = save.instanceId, prefab = save.prefabIndex, good = index, parent = save.GetParentObject(), name = item.name };
            World.Cargo.Add(state.id, state);
            World.State.cargo.Add(state);
        }
        var condition = item.GetComponent<CargoCondition>();
        if (!condition) condition = item.gameObject.AddComponent<CargoCondition>();
        // Awake waits while the item is inactive, so the registry is joined here as well.
        condition.item = item;
        condition.id = state.id;
        condition.good = index;
        Active.Add(condition);
        if (fresh) condition.Write(state);
        else condition.Read(state);
        return state;
    }

    internal static bool WaterProof(int good) => Content.Good(good)?.WaterProof == true;

    private static CargoCondition Of(ShipItem item) => item ? item.GetComponent<CargoCondition>() : null;

    internal static float Health(ShipItem item)
    {
        var condition = Of(item);
        return condition ? condition.health : 100f;
    }

    internal static float Impact(ShipItem item)
    {
        var condition = Of(item);
        return condition ? condition.impact : 0f;
    }

    /// <summary>
    /// The payout multiplier: the water factor times the intact factor, 1 for anything not
    /// tracked. Asked while a Good is being delivered, it also marks that cargo's id as delivered.
    /// </summary>
    internal static float Factor(ShipItem item)
    {
        Factors(item, out var water, out var intact);
        var condition = Of(item);
        if (condition && Delivery.Delivering && Delivery.Delivering.gameObject == condition.gameObject) delivered.Add(condition.id);
        return water * intact;
    }

    /// <summary>
    /// Water damage counts for nothing on waterproof goods and while water damage is off; liquid
    /// goods follow the alcohol rule.
    /// </summary>
    internal static void Factors(ShipItem item, out float water, out float intact)
    {
        var condition = Of(item);
        water = 1f;
        intact = 1f;
        if (!condition) return;
        water = (float)Rules.ConditionFactor(condition.health, LiquidCargo.Contains(condition.good), WaterProof(condition.good) || !Settings.WaterEnabled);
        intact = Rules.IntactFactor(condition.impact);
    }

    internal static bool Delivered(int instanceId) => delivered.Contains(instanceId);

    /// <summary>
    /// A hull hit damages the fragile cargo aboard that hull, while fragile cargo is on.
    /// </summary>
    internal static void HullHit(BoatDamage damage, float hullAdded)
    {
        if (!Settings.FragileEnabled || !damage) return;
        foreach (var condition in Active)
        {
            var boat = condition && condition.Item ? condition.Item.currentActualBoat : null;
            if (!boat || !Rules.FragileGood(condition.good) || boat.GetComponentInParent<BoatDamage>() != damage) continue;
            condition.impact = Rules.FragileDamage(condition.impact, hullAdded);
            condition.RefreshHint();
            condition.RefreshAppearance();
        }
    }

    /// <summary>
    /// Opened cargo with no health left is out of trade.
    /// </summary>
    internal static bool OutOfTrade(ShipItem item)
    {
        var condition = Of(item);
        if (!condition) return false;
        condition.CheckOpened();
        return Rules.OutOfTrade(condition.opened, condition.health);
    }

    /// <summary>
    /// Measures the cover again on a coming frame, keeping the last measure until then.
    /// </summary>
    internal void RequestCoverRecheck()
    {
        if (recheckAt < 0f || recheckAt > Time.time) recheckAt = Time.time;
    }

    /// <summary>
    /// The item moved: its cover is unknown until it has rested a moment and been measured.
    /// </summary>
    internal void ClearExposure()
    {
        var state = CargoRecords.Of(Item);
        if (state != null) state.exposure = 0;
        recheckAt = Time.time + Settle;
    }

    internal void PrepareSave()
    {
        var state = CargoRecords.Of(Item);
        if (state != null) Write(state);
    }

    /// <summary>
    /// After World.Load: a destroyed item leaves Active, one without a record gets a new one,
    /// and the rest read their loaded record.
    /// </summary>
    internal void Restore()
    {
        if (!Item) { Active.Remove(this); return; }
        var state = CargoRecords.Of(Item);
        if (state == null) Track(Item);
        else Read(state);
    }

    internal void RefreshSettings()
    {
        last = -1;
        RefreshHint();
        RefreshAppearance();
    }

    internal void RefreshHint() => Hint(true);

    private void Write(CargoState state)
    {
        CheckOpened();
        state.health = health;
        state.impact = impact;
        state.stainHistory = stained ? history : null;
        state.opened = opened;
        state.fragile = Rules.FragileGood(good);
    }

    private void Read(CargoState state)
    {
        health = state.health;
        impact = state.impact;
        opened = state.opened;
        stained = state.stainHistory != null;
        history = state.stainHistory ?? new byte[HistoryBytes];
        dirty = true;
        last = -1;
        recheckAt = Time.time;
        RefreshHint();
        RefreshAppearance();
    }

    /// <summary>
    /// Opened sticks: once fewer units are left than the prefab holds, the cargo stays opened.
    /// </summary>
    private void CheckOpened()
    {
        if (opened || !Item) return;
        if (full < 0f)
        {
            var save = Item.GetComponent<SaveablePrefab>();
            var directory = PrefabsDirectory.instance;
            var prefab = save && directory && directory.directory != null && save.prefabIndex >= 0 && save.prefabIndex < directory.directory.Length
                ? directory.directory[save.prefabIndex] : null;
            var stock = prefab ? prefab.GetComponent<ShipItem>() : null;
            if (!stock) return;
            full = stock.amount;
        }
        opened = Rules.Opened(Item.amount, full);
    }

    private void Update()
    {
        if (!Item) return;
        WaterHold.Step();
        // Time passes for the condition only on frames that advance it; every pause (loading
        // hold, water damage off, unsold, held, in an inventory, far away) skips its hours.
        var now = World.CalendarHour;
        var hours = last < 0 ? 0 : now - last;
        last = now;
        var state = CargoRecords.Of(Item);
        if (!World.Ready || state == null) return;
        CheckOpened();
        if (Settings.WaterEnabled && !WaterHold.Active && Item.sold && !Item.held && Item.GetCurrentInventorySlot() < 0
            && !WaterProof(good) && CargoWeather.Near(transform.position))
            Advance(state, hours);
        Hint(false);
        if (dirty || drawnDamage != Rules.DamagePercent(impact)) RefreshAppearance();
    }

    private void Advance(CargoState state, double hours)
    {
        var bounds = WorldBounds;
        var toWorld = transform.localToWorldMatrix;
        wet.Clear();
        var depth = 0f;
        var boat = Item.currentActualBoat;
        if (boat) depth = BoatWater.Depth(boat, bounds, wet, toWorld);
        else if (OceanRenderer.Instance)
        {
            // Off the boats, the open sea reaches whatever lies below its level.
            var sea = OceanRenderer.Instance.SeaLevel;
            depth = Mathf.Max(0f, sea - bounds.min.y);
            if (depth > 0f) wet.Add(CargoWetVolume.Sea(sea, toWorld));
        }
        var damaging = Rules.DamagingImmersion(depth, bounds.size.y);
        if (recheckAt < 0f && state.exposure == 0) recheckAt = Time.time;
        if (recheckAt >= 0f && Time.time > recheckAt) { recheckAt = -1f; Scan(state); }
        var known = state.exposure > 0;
        var exposed = known ? (state.exposure - 1) / 100.0 : 0;
        var rain = CargoWeather.Rain;
        var was = health;
        health = Rules.AdvanceCondition(health, hours, false, depth > 0f, damaging, rain, known, exposed, CargoWeather.Clouds,
            Hour(), Rules.Ceiling(good), Settings.WaterDamageSpeed, Settings.DryingSpeed, Lanterns.Drying(transform, Box()));
        var wetting = Rules.WettingNow(damaging, rain, known, exposed);
        // The outline follows the game's: only an outlined item asks for the colour.
        var outline = GetComponent<cakeslice.Outline>();
        if (outline && outline.isActiveAndEnabled && (wetting || health > was)) WetOutline.Want(wetting);
        if (wetting) Stain(damaging || depth > 0f, known && rain > 0 && exposed > 0);
    }

    /// <summary>
    /// The hour of the day, 0 to 24, from the calendar.
    /// </summary>
    private static float Hour() => (float)(World.CalendarHour % 24.0);

    /// <summary>
    /// The item's box in its own frame, from its own meshes, measured once.
    /// </summary>
    private Bounds Box()
    {
        if (boxKnown) return box;
        var any = false;
        foreach (var renderer in Own())
        {
            var filter = renderer.GetComponent<MeshFilter>();
            var mesh = filter ? filter.sharedMesh : null;
            if (!mesh) continue;
            var b = mesh.bounds;
            for (var i = 0; i < 8; i++)
            {
                var corner = transform.InverseTransformPoint(renderer.transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                if (!any) { box = new Bounds(corner, Vector3.zero); any = true; }
                else box.Encapsulate(corner);
            }
        }
        // Without meshes the world bounds stand in, turned into the item's frame.
        if (!any) box = CoverEvents.Local(WorldBounds, transform);
        boxKnown = true;
        return box;
    }

    /// <summary>
    /// The item's own enabled mesh renderers, not those of items nested in it.
    /// </summary>
    private MeshRenderer[] Own()
    {
        if (renderers != null) return renderers;
        var own = new List<MeshRenderer>();
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>())
            if (renderer.GetComponentInParent<ShipItem>() == Item) own.Add(renderer);
        return renderers = own.ToArray();
    }

    /// <summary>
    /// The share of the cargo's top open to the sky, stored as percent + 1 in the record's
    /// exposure (0 means not known). A point is covered when a ray up meets a collider that is
    /// not this item's and not held or stowed, or a tarp or boat roof.
    /// </summary>
    private void Scan(CargoState state)
    {
        var b = Box();
        var open = 0;
        TarpCover.BeginScan();
        try
        {
            for (var i = 0; i < CoverSamples; i++)
                for (var j = 0; j < CoverSamples; j++)
                {
                    var top = new Vector3(Mathf.Lerp(b.min.x, b.max.x, (i + 0.5f) / CoverSamples), b.max.y,
                        Mathf.Lerp(b.min.z, b.max.z, (j + 0.5f) / CoverSamples));
                    if (!Covered(transform.TransformPoint(top) + Vector3.up * 0.01f)) open++;
                }
        }
        finally { TarpCover.EndScan(); }
        state.exposure = 1 + Mathf.RoundToInt(100f * open / (CoverSamples * CoverSamples));
    }

    private bool Covered(Vector3 p)
    {
        foreach (var hit in Physics.RaycastAll(p, Vector3.up, CoverReach, -1, QueryTriggerInteraction.Ignore))
            if (hit.collider && hit.collider.GetComponentInParent<ShipItem>() != Item && !CoverEvents.NotCover(hit.collider)) return true;
        return TarpCover.CoverAbove(p, CoverReach);
    }

    /// <summary>
    /// Marks the cells under the water (R) and, in rain, the top layer (G) with the present
    /// damage, at most once a second.
    /// </summary>
    private void Stain(bool under, bool rained)
    {
        if (Time.time < stainedAt + 1f) return;
        stainedAt = Time.time;
        var level = (byte)Mathf.RoundToInt(2.55f * Rules.WaterHintPercent(health));
        if (level == 0) return;
        var b = Box();
        for (var z = 0; z < Cells; z++)
            for (var y = 0; y < Cells; y++)
                for (var x = 0; x < Cells; x++)
                {
                    var i = 4 * (x + Cells * (y + Cells * z));
                    if (under && history[i] < level && Inside(b.min + Vector3.Scale(b.size, new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) / Cells)))
                        Mark(i, level);
                    if (rained && y == Cells - 1 && history[i + 1] < level) Mark(i + 1, level);
                }
    }

    private void Mark(int at, byte level)
    {
        history[at] = level;
        history[at - at % 4 + 3] = 255;
        stained = dirty = true;
    }

    private bool Inside(Vector3 local)
    {
        foreach (var volume in wet) if (volume.Contains(local)) return true;
        return false;
    }

    /// <summary>
    /// Writes the hint lines under the item's own description. A description changed by the game
    /// since the last write becomes the new base.
    /// </summary>
    private void Hint(bool force)
    {
        if (!Item) return;
        var state = CargoRecords.Of(Item);
        var water = Settings.WaterEnabled && Settings.WaterHintEnabled && !WaterProof(good) ? Rules.WaterHintPercent(health) : -1;
        var cover = Settings.WaterEnabled && Settings.CoverHintEnabled && state != null && state.exposure > 0 ? 101 - state.exposure : -1;
        var damage = Settings.FragileEnabled && Settings.CargoDamageHintEnabled && Rules.FragileGood(good) ? Rules.DamagePercent(impact) : -1;
        var loan = state != null && state.loan;
        var text = Item.description;
        if (!force && text == shown && Item.lookText == look && water == hintWater && cover == hintCover && damage == hintDamage && loan == hintLoan) return;
        if (text != shown) plain = text ?? "";
        hintWater = water; hintCover = cover; hintDamage = damage; hintLoan = loan;
        look = Item.lookText;
        shown = plain + Rules.HintSuffix(plain, look, water, loan, cover, damage);
        Item.description = shown;
    }

    /// <summary>
    /// Puts the stain material on the item's renderers while it has stains to show or cracks,
    /// and takes it off otherwise.
    /// </summary>
    internal void RefreshAppearance()
    {
        dirty = false;
        drawnDamage = Rules.DamagePercent(impact);
        if (!Item) return;
        var stains = Settings.WaterEnabled && stained;
        var cracks = Settings.FragileEnabled && Rules.FragileGood(good) && drawnDamage > 0;
        if (!CargoStainMaterial.Shader || !(stains || cracks)) { Strip(); return; }
        if (!historyTexture) historyTexture = new Texture3D(Cells, Cells, Cells, TextureFormat.RGBA32, false) { name = "cargo stain history" };
        var pixels = new Color32[Cells * Cells * Cells];
        for (var i = 0; i < pixels.Length; i++) pixels[i] = new Color32(history[4 * i], history[4 * i + 1], history[4 * i + 2], history[4 * i + 3]);
        historyTexture.SetPixels32(pixels);
        historyTexture.Apply(false, false);
        if (looks == null) Dress();
        var b = Box();
        var size = new Vector4(b.size.x > 0f ? 1f / b.size.x : 0f, b.size.y > 0f ? 1f / b.size.y : 0f, b.size.z > 0f ? 1f / b.size.z : 0f, 0f);
        var grain = CargoStainMaterial.CrackGrain(Own());
        for (var r = 0; r < looks.Length; r++)
        {
            var m = looks[r];
            m.SetMatrix(CargoStainMaterial.MatrixId, transform.worldToLocalMatrix * renderers[r].transform.localToWorldMatrix);
            m.SetVector(CargoStainMaterial.MinId, new Vector4(b.min.x, b.min.y, b.min.z, 0f));
            m.SetVector(CargoStainMaterial.SizeId, size);
            m.SetTexture(CargoStainMaterial.HistoryId, historyTexture);
            m.SetTexture(CargoStainMaterial.NoiseId, CargoStainMaterial.Noise);
            m.SetFloat(CargoStainMaterial.VisibleId, stains ? 1f : 0f);
            m.SetTexture(CargoStainMaterial.CrackId, CargoStainMaterial.CrackTexture());
            m.SetFloat(CargoStainMaterial.CrackCutId, cracks ? Rules.CrackCut(drawnDamage) : Rules.CrackCut(0));
            m.SetFloat(CargoStainMaterial.CrackGrainId, grain);
            m.SetFloat(CargoStainMaterial.CrackSeedId, id % 1000 / 1000f);
            m.SetColor(CargoStainMaterial.CrackColorId, CargoStainMaterial.CrackColor());
        }
    }

    private void Dress()
    {
        var own = Own();
        looks = new Material[own.Length];
        for (var r = 0; r < own.Length; r++)
        {
            looks[r] = new Material(CargoStainMaterial.Shader) { name = "cargo stain" };
            var slots = own[r].sharedMaterials;
            var grown = new Material[slots.Length + 1];
            slots.CopyTo(grown, 0);
            grown[slots.Length] = looks[r];
            own[r].sharedMaterials = grown;
        }
    }

    private void Strip()
    {
        if (looks == null) return;
        for (var r = 0; r < looks.Length; r++)
        {
            if (renderers[r])
            {
                var kept = new List<Material>(renderers[r].sharedMaterials);
                kept.Remove(looks[r]);
                renderers[r].sharedMaterials = kept.ToArray();
            }
            Destroy(looks[r]);
        }
        looks = null;
    }
}
