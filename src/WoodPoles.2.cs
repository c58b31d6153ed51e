/*
 * Adds a wood pole item and a four-pole bundle to the game's prefab directory, and lets the player
 * reshape and aim a held pole or end-on plank, called a rod here. Register must run first, because
 * IsPole and everything built on it read the pole template it stores. A pole's length and diameter
 * steps live in its health value: SetShape writes them, and then rebuilds or reuses a cached mesh
 * and updates its colliders and mass to match. The held-rod lean, tilt, aim and key-repeat state
 * is held in static fields, one rod at a time. Calls that must happen in the same frame are
 * matched through Time.frameCount: AimAtPole with LeanOnWall and OnPoleDrop, SeeHeld with
 * SeenLean, and SeeRest with Attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
  // Wood poles: round stock in 0.1 m length steps, with an optional wider
  // diameter, registered beside the lumber plank, plus a wrapped bundle of
  // four poles for the shops.
  internal static class WoodPoles
  {
    /// <summary>
    /// Prefab directory slots for the pole and the bundle; Register stops if another object already
    /// fills either one. Thickness is the base pole diameter in metres, which
    /// Rules.PoleDiameterScale widens.
    /// </summary>
    internal const int PoleIndex = 643;
    internal const int BundleIndex = 644;
    internal const float Thickness = 0.08f;

    /// <summary>
    /// Both meshes use an eight-sided cross-section. UvPerMetre moves v along the grain per metre
    /// of length, and U0, UWidth and V0 pick the strip of the shared material's texture that the
    /// wood maps to.
    /// </summary>
    private const int Sides = 8;
    private const float UvPerMetre = 0.0925f;
    private const float U0 = 0.7645f;
    private const float UWidth = 0.012f;
    private const float V0 = 0.26f;

    /// <summary>
    /// Holds the pole prefab only once slot 643 has been filled; Registered tests it through
    /// Unity's bool conversion, so a null or destroyed template counts as not registered.
    /// </summary>
    internal static GameObject Template;
    internal static GameObject BundleTemplate;
    internal const float BundleBand = 0.1f;

    /// <summary>
    /// Built once by BundleMesh and reused after that.
    /// </summary>
    private static Mesh bundleMesh;

    // The meshes are shared per length and diameter.
    private static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();

    internal static bool Registered => Template;
    /// <summary>
    /// Both checks need the matching template, so nothing is taken for a pole or bundle before
    /// registration succeeds.
    /// </summary>
    internal static bool IsPole(ShipItem item) => Registered && WoodPlanks.Index(item) == PoleIndex;
    internal static bool IsBundle(ShipItem item) => (bool)BundleTemplate && WoodPlanks.Index(item) == BundleIndex;

    /// <summary>
    /// The pole's health field stores a shape code that Rules turns back into a length and a count
    /// of diameter steps.
    /// </summary>
    internal static float Length(ShipItem pole) => Rules.PoleLengthOf(pole.health);
    internal static int DiameterSteps(ShipItem pole) => Rules.PoleDiameterSteps(pole.health);
    internal static float Diameter(ShipItem pole) => Thickness * Rules.PoleDiameterScale(DiameterSteps(pole));
    /// <summary>
    /// With zero diameter steps only the length is shown, for example "2.0 m". With any steps the
    /// diameter in centimetres is appended, as " x 9.0 cm".
    /// </summary>
    internal static string SizeText(ShipItem pole) => Format(Length(pole)) + (DiameterSteps(pole) > 0 ? " x " + (Diameter(pole) * 100f).ToString("F1", CultureInfo.InvariantCulture) + " cm" : "");

    // A rod is a pole or a plank held end grain first: both take the rod rules.
    internal static bool IsRod(ShipItem item) => IsPole(item) || WoodPlanks.EndMode(item);
    /// <summary>
    /// A plank held end-on takes its length from WoodPlanks, and a pole takes it from its own code.
    /// </summary>
    internal static float RodLength(ShipItem item) => IsPole(item) ? Length(item) : WoodPlanks.Length(item);

    internal static bool ShowsHeldLook(ShipItem item) =>
      (bool)item && (bool)item.held && IsRod(item);

    /// <summary>
    /// The value is passed through Rules.PoleLength before it is printed with one decimal and the
    /// invariant culture.
    /// </summary>
    internal static string Format(float metres) => Rules.PoleLength(metres).ToString("F1", CultureInfo.InvariantCulture) + " m";

    /// <summary>
    /// Builds the pole template, with a hidden held-look child, and then the bundle template, both
    /// under an inactive parent kept across scene loads. Each is placed in its directory slot.
    /// </summary>
    internal static void Register(PrefabsDirectory directory)
    {
      // A second call does nothing once a template exists, and nothing happens without a directory
      // array.
      if (Registered || !directory || directory.directory == null) return;
      var slots = directory.directory;
      if (slots.Length > PoleIndex && slots[PoleIndex])
      {
        Plugin.Log?.LogError("Prefab slot 643 is used by another mod; wood poles are disabled.");
        return;
      }
      // The length test before slots[217] also keeps slots[120] inside the array, since 120 is
      // below 217.
      if (slots.Length <= 217 || !slots[217] || !slots[120])
      {
        Plugin.Log?.LogError("Lumber or painting prefab missing; wood poles are disabled.");
        return;
      }
      try
      {
        var parent = new GameObject("CalneNia pole template");
        // The parent is inactive, so its template children stay inactive in the hierarchy.
        // DontDestroyOnLoad keeps them alive through scene changes.
        parent.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(parent);
        var look = slots[217].GetComponent<MeshRenderer>().sharedMaterial;
        // The template starts as a 2 m pole at base diameter, with the mass that Rules gives for
        // 2.0 m.
        var pole = WoodPlanks.Template(slots[120], parent.transform, "643 wood pole",
          Mesh(2f, 0), look, PoleIndex, "wood pole", 60,
          Rules.PoleMass(2.0), false);
        var item = pole.GetComponent<ShipItem>();
        item.wallAttachment = true;
        // Length and DiameterSteps decode the shape from health. amount is cleared so it carries
        // nothing from the copied prefab.
        item.health = 2f;
        item.amount = 0f;
        var renderer = pole.GetComponent<MeshRenderer>();
        // This second renderer uses the same mesh, materials and shadow settings as the pole. It
        // starts hidden and HeldPose sets its local pose.
        var heldLook = new GameObject(HeldLookName);
        heldLook.transform.SetParent(pole.transform, false);
        heldLook.SetActive(false);
        heldLook.AddComponent<MeshFilter>().sharedMesh = Mesh(2f, 0);
        var heldRenderer = heldLook.AddComponent<MeshRenderer>();
        heldRenderer.sharedMaterials = renderer.sharedMaterials;
        heldRenderer.shadowCastingMode = renderer.shadowCastingMode;
        heldRenderer.receiveShadows = renderer.receiveShadows;
        HeldPose(heldLook.transform, 2f);
        pole.AddComponent<PoleHeldLook>();
        // Array.Resize makes a new array, so it is stored back into the directory; otherwise the
        // slots written below would be lost.
        if (slots.Length <= BundleIndex)
        {
          Array.Resize(ref slots, BundleIndex + 1);
          directory.directory = slots;
        }
        slots[PoleIndex] = pole;
        Template = pole;
        Plugin.Log?.LogInfo("Registered wood pole (643).");

        // If the bundle slot is already taken, the poles stay registered and only the bundle is
        // skipped.
        if (slots[BundleIndex])
          Plugin.Log?.LogError("Prefab slot 644 is used by another mod; wood pole bundles are disabled (no poles in shops).");
        else
        {
          var bundle = WoodPlanks.Template(slots[120], parent.transform, "644 wood pole bundle",
            BundleMesh(), look, BundleIndex, "wood pole bundle", 240, Rules.PoleBundleMass, true);
          var ship = bundle.GetComponent<ShipItem>();
          ship.wallAttachment = false;
          ship.amount = 0f;
          slots[BundleIndex] = bundle;
          BundleTemplate = bundle;
          Plugin.Log?.LogInfo("Registered wood pole bundle (644).");
        }
      }
      catch (Exception e)
      {
        // Clearing Template makes Registered false again, so IsPole and the key handling treat
        // nothing as a pole after a failure.
        Template = null;
        Plugin.Log?.LogError("Wood pole registration failed; wood poles are disabled. " + e);
      }
    }

    /// <summary>
    /// Returns the mesh for a length and diameter step count, building it only on a cache miss. The
    /// key is the length in tenths plus 1000 times the steps: for 2.5 m with 3 steps that is 25 +
    /// 3000 = 3025. Steps are clamped to 0–45. A cached mesh that Unity has destroyed fails the
    /// bool test and is built again.
    /// </summary>
    internal static Mesh Mesh(float metres, int steps = 0)
    {
      int size = Rules.PoleTenths(metres);
      steps = Mathf.Clamp(steps, 0, 45);
      int code = size + 1000 * steps;
      if (meshes.TryGetValue(code, out var cached) && cached) return cached;
      float length = size / 10f;
      float radius = Thickness * Rules.PoleDiameterScale(steps) / 2f;

      var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
      // A row of vertices every 3.4 m along the pole.
      var marks = new List<float> { 0f };
      // Rows go at 0, every 3.4 m, and at the end; for 8.0 m that is 0, 3.4, 6.8 and 8.0. The
      // 0.001 margin stops a 3.4 m pole getting a second row at the same place as its end row.
      for (double m = 3.4; m < length - 0.001; m += 3.4) marks.Add((float)m);
      marks.Add(length);
      // Side runs to Sides inclusive, so the seam column is repeated. u rises from U0 to U0 +
      // UWidth at side 4 and falls back to U0 at side 8, so both seam columns share a u and the
      // texture meets itself there.
      for (int side = 0; side <= Sides; side++)
      {
        float angle = side * 2f * Mathf.PI / Sides;
        var n0 = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
        float u = U0 + UWidth * (1f - Mathf.Abs(2f * side / Sides - 1f));
        foreach (float z in marks)
        {
          // The pole runs from z = 0 toward negative z, so its length lies along the mesh's back
          // axis.
          v.Add(n0 * radius + Vector3.back * z); n.Add(n0);
          uv.Add(new Vector2(u, V0 + (float)Rules.PoleGrain(z) * UvPerMetre));
        }
      }
      int rows = marks.Count;
      for (int side = 0; side < Sides; side++)
        for (int row = 0; row < rows - 1; row++)
        {
          // The vertex for side s and row r sits at s * rows + r, so c is the same row one side
          // further on. Each pair of triangles covers one panel between two rows.
          int a = side * rows + row, c = a + rows;
          tri.AddRange(new[] { a, a + 1, c, c, a + 1, c + 1 });
        }

      // The two end caps.
      foreach (var (z, dir) in new[] { (0f, Vector3.forward), (-length, Vector3.back) })
      {
        int cap = v.Count;
        v.Add(new Vector3(0f, 0f, z)); n.Add(dir);
        uv.Add(new Vector2(0.7705f, V0 + radius * UvPerMetre));
        for (int j = 0; j < Sides; j++)
        {
          float a = j * 2f * Mathf.PI / Sides;
          v.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, z)); n.Add(dir);
          uv.Add(new Vector2(U0 + (Mathf.Cos(a) + 1f) / 2f * UWidth, V0 + (Mathf.Sin(a) + 1f) * radius * UvPerMetre));
        }
        for (int j = 0; j < Sides; j++)
        {
          int b = cap + 1 + j, c = cap + 1 + (j + 1) % Sides;
          tri.AddRange(z == 0f ? new[] { cap, b, c } : new[] { cap, c, b });
        }
      }

      // The diameter scale is added to the name only for widened poles.
      var mesh = new Mesh { name = "wood pole " + Format(length) + (steps > 0 ? " x" + Rules.PoleDiameterScale(steps).ToString("F1", CultureInfo.InvariantCulture) : "") };
      mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
      // Tangents are calculated after the normals and UVs have been set, because they are derived
      // from both.
      mesh.RecalculateBounds(); mesh.RecalculateTangents();
      meshes[code] = mesh;
      return mesh;
    }

    // The wrapped bundle: four poles side by side, two metres long, with two straps round them.
    internal static Mesh BundleMesh()
    {
      if (bundleMesh) return bundleMesh;
      const float poleRadius = 0.04f;
      const float length = 2f;
      var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
      // Adds one tube from z0 to z1, with two vertices per side column and quads between them.
      // Wooden tubes are grain-mapped and get end caps; strap tubes give every vertex the same UV.
      void tube(Vector2 at, float radius, float z0, float z1, bool wood)
      {
        int first = v.Count;
        var end = new Vector2(0.01f, 0.01f);
        for (int s = 0; s <= Sides; s++)
        {
          float a = s * 2f * Mathf.PI / Sides;
          float u = U0 + UWidth * (1f - Mathf.Abs(2f * s / Sides - 1f));
          var n0 = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
          v.Add((Vector3)at + n0 * radius + Vector3.forward * z0); n.Add(n0); uv.Add(wood ? new Vector2(u, V0) : end);
          // Over a bundle pole (z0 = 0, z1 = −2) v grows by 2 × 0.0925 = 0.185.
          v.Add((Vector3)at + n0 * radius + Vector3.forward * z1); n.Add(n0); uv.Add(wood ? new Vector2(u, V0 + (z0 - z1) * UvPerMetre) : end);
        }
        for (int s = 0; s < Sides; s++)
        {
          int i = first + 2 * s;
          tri.AddRange(new[] { i, i + 1, i + 2, i + 2, i + 1, i + 3 });
        }
        if (!wood) return;                    // straps are open bands
        foreach (var (z, dir) in new[] { (z0, Vector3.forward), (z1, Vector3.back) })
        {
          int cap = v.Count;
          v.Add((Vector3)at + Vector3.forward * z); n.Add(dir);
          uv.Add(new Vector2(0.7705f, V0 + poleRadius * UvPerMetre));
          for (int j = 0; j < Sides; j++)
          {
            float a = j * 2f * Mathf.PI / Sides;
            v.Add((Vector3)at + new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, z)); n.Add(dir);
            uv.Add(new Vector2(U0 + (Mathf.Cos(a) + 1f) / 2f * UWidth, V0 + (Mathf.Sin(a) + 1f) * poleRadius * UvPerMetre));
          }
          for (int j = 0; j < Sides; j++) tri.AddRange(dir == Vector3.forward ? new[] { cap, cap + 1 + j, cap + 1 + (j + 1) % Sides } : new[] { cap, cap + 1 + (j + 1) % Sides, cap + 1 + j });
        }
      }
      // With centres at ±0.04, each 0.04 m pole touches its two neighbours, and the group is
      // centred on the origin.
      var corner = new[] { new Vector2(-poleRadius, -poleRadius), new Vector2(poleRadius, -poleRadius), new Vector2(poleRadius, poleRadius), new Vector2(-poleRadius, poleRadius) };
      foreach (var at in corner) tube(at, poleRadius, 0f, -length, true);
      // The straps are 5 cm wide, centred 0.4 m from each end: z from −0.375 to −0.425 and from
      // −1.575 to −1.625. Their radius of 0.1 clears the poles' outer edge at 0.04·√2 + 0.04 ≈
      // 0.097.
      foreach (var z in new[] { -0.4f, -length + 0.4f }) tube(Vector2.zero, 0.1f, z + 0.025f, z - 0.025f, false);

      var mesh = new Mesh { name = "wood pole bundle" };
      mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
      mesh.RecalculateBounds(); mesh.RecalculateTangents();
      bundleMesh = mesh;
      return mesh;
    }

    // The four poles' positions in a bundle, in world space.
    internal static List<Pose> BundleLayout(ShipItem bundle)
    {
      // These are the same corner offsets as in BundleMesh. Each pose is the start of one pole at
      // the bundle's z = 0 end, with the bundle's own rotation.
      const float radius = 0.04f;      // keep in step with the mesh above
      return new[] { new Vector2(-radius, -radius), new Vector2(radius, -radius), new Vector2(radius, radius), new Vector2(-radius, radius) }
        .Select(a => new Pose(bundle.transform.TransformPoint(new Vector3(a.x, a.y, 0f)), bundle.transform.rotation)).ToList();
    }

    /// <summary>
    /// Changes only the length; the pole keeps its current diameter steps.
    /// </summary>
    internal static void SetLength(ShipItem pole, float metres)
    {
      if (pole) SetShape(pole, metres, DiameterSteps(pole));
    }

    // Writes the shape into the item's code and brings the mesh, colliders and mass along.
    internal static void SetShape(ShipItem pole, float metres, int steps)
    {
      if (!pole) return;
      float length = Rules.PoleLength(metres);
      steps = Mathf.Clamp(steps, 0, 45);
      pole.health = Rules.PoleCode(length, steps);
      var mesh = Mesh(length, steps);
      var filter = pole.GetComponent<MeshFilter>();
      if (filter) filter.sharedMesh = mesh;
      var look = pole.transform.Find(HeldLookName);
      if (look)
      {
        look.GetComponent<MeshFilter>().sharedMesh = mesh;
        HeldPose(look, length, Lean(pole));
      }
      var box = pole.GetComponent<BoxCollider>();
      if (box)
      {
        box.size = mesh.bounds.size;
        box.center = mesh.bounds.center;
      }
      var body = pole.itemRigidbodyC;
      var bodyBox = body ? Fields.Get<BoxCollider>(body, "boxCol") : null;
      if (bodyBox)
      {
        bodyBox.size = mesh.bounds.size;
        bodyBox.center = mesh.bounds.center;
      }
      pole.mass = Rules.PoleMass(length, steps);
      WoodPlanks.Float(pole);
      if (body && body.GetBody()) body.UpdateMass();
    }

    /// <summary>
    /// Reapplies the shape stored in health, so a pole whose code is already set gets the mesh,
    /// colliders and mass that go with it.
    /// </summary>
    internal static void ApplyLength(ShipItem pole) => SetShape(pole, Length(pole), DiameterSteps(pole));

    // ---- held lean and tilt ----------------------------------------------------

    internal const string HeldLookName = "wood pole held look";
    internal const float MaxLean = 90f;
    /// <summary>
    /// A wheel input of 25, which LeanScroll gets from one unit of the scroll axis, turns the rod
    /// by 25 × 1.2 = 30°.
    /// </summary>
    internal const float DegreesPerInput = 1.2f;
    internal const float NoTiltLimit = 180f;  // with this limit the angle wraps round instead of stopping

    /// <summary>
    /// The poles that AimAtPole tests as targets; this file only reads the set.
    /// </summary>
    internal static readonly HashSet<ShipItem> Live = new HashSet<ShipItem>();

    /// <summary>
    /// Lean belongs to one rod at a time. Own resets it to zero when a different rod becomes the
    /// one leaning.
    /// </summary>
    private static ShipItem leanPole;
    private static float lean;
    private static char changed;          // 'l' leaning, 't' tilting, at the last change
    /// <summary>
    /// The frame of the last lean change. Keys compares it with the frame the longer key went down,
    /// to tell a lean from a length tap.
    /// </summary>
    private static int leanFrame = -1;

    /// <summary>
    /// LeanScroll sets this when the lean key claims the wheel input.
    /// </summary>
    internal static bool KeepScroll;
    internal static Func<bool> TestLeanKey;
    internal static float TestWheel;
    private const InputName LeanInput = (InputName)11;

    /// <summary>
    /// The roll that SeeHeld last measured, with its rod and frame; SeenLean uses it only within
    /// two frames.
    /// </summary>
    private static ShipItem rolledPole;
    private static float otherRoll;
    private static int rolledFrame = -10;

    /// <summary>
    /// Auto-repeat state for the shorter key. The q fields follow a press of the longer key:
    /// whether it is down, whether the rod was braced at that moment, whether it has repeated yet,
    /// and when.
    /// </summary>
    private static bool repeating;
    private static float repeatAt;
    internal const float TapSeconds = 0.4f;
    private static bool qHeld, qBraced, qRepeated;
    private static int qDownFrame;
    private static float qRepeatAt;
    internal static Func<bool> TestQKey;
    private static bool testQWas;

    /// <summary>
    /// HeldAxis leans 15° from up toward +z. The rotation turns the mesh's length axis (−z) onto
    /// HeldAxis and then sways it by the lean about forward. The start is placed 0.3 m right and a
    /// third of the length back down the axis, so a 3 m rod reaches 1 m below the hold point and 2
    /// m above it.
    /// </summary>
    internal static void HeldLocal(float length, float lean, out Vector3 at, out Quaternion turn)
    {
      var sway = Quaternion.AngleAxis(-lean, Vector3.forward);
      turn = sway * Quaternion.FromToRotation(Vector3.back, HeldAxis);
      at = Vector3.right * 0.3f + sway * (-HeldAxis * (length / 3f));
    }
    private static readonly Vector3 HeldAxis = new Vector3(0f, Mathf.Cos(15f * Mathf.Deg2Rad), Mathf.Sin(15f * Mathf.Deg2Rad));
    internal static void HeldPose(Transform look, float length, float lean = 0f)
    {
      HeldLocal(length, lean, out var at, out var turn);
      look.localRotation = turn;
      look.localPosition = at;
      // Scale is reset so the look matches the pole's own mesh size.
      look.localScale = Vector3.one;
    }

    /// <summary>
    /// Only the rod that owns the lean reports it; every other rod reads zero.
    /// </summary>
    internal static float Lean(ShipItem pole) => pole && ReferenceEquals(pole, leanPole) ? lean : 0f;

    /// <summary>
    /// A braced rod may tilt up to 80°; otherwise the limit is LeanLimit, which is 90°, or 180°
    /// (wrapping) with DeftHands.
    /// </summary>
    internal static float TiltLimit(ShipItem pole) => pole && ReferenceEquals(PoleBrace.Braced, pole) ? 80f : LeanLimit;
    /// <summary>
    /// heldRotationOffset is folded into −180..180 before clamping, so an offset of 350 reads as
    /// −10.
    /// </summary>
    internal static float Tilt(ShipItem pole) =>
      pole ? Mathf.Clamp(Mathf.DeltaAngle(0f, pole.heldRotationOffset), -TiltLimit(pole), TiltLimit(pole)) : 0f;

    /// <summary>
    /// Clears the lean only if this rod owns it, but always clears the tilt, and straightens the
    /// held look.
    /// </summary>
    internal static void ResetLean(ShipItem pole)
    {
      if (!pole) return;
      if (ReferenceEquals(pole, leanPole)) { lean = 0f; changed = '\0'; }
      pole.heldRotationOffset = 0f;
      var look = pole.transform.Find(HeldLookName);
      if ((bool)look) HeldPose(look, RodLength(pole));
    }

    // A new pole in the hand starts straight.
    private static void Own(ShipItem pole)
    {
      if (pole != leanPole) { leanPole = pole; lean = 0f; changed = '\0'; }
    }

    /// <summary>
    /// Returns true, so the caller's own scroll handling goes on, for anything that is not a sold
    /// rod in hand. Otherwise it tilts the rod and returns false. With a 90° limit, 85 + 10 × 1.2
    /// clamps to 90; with the wrapping limit, 175 + 12 = 187 becomes −173.
    /// </summary>
    internal static bool Scroll(PickupableItem item, float input)
    {
      var pole = item as ShipItem;
      if (!IsRod(pole) || !pole.sold || !pole.held) return true;
      Own(pole);
      changed = 't';
      var limit = TiltLimit(pole);
      var angle = Tilt(pole) + input * DegreesPerInput;
      pole.heldRotationOffset = limit >= NoTiltLimit ? Mathf.DeltaAngle(0f, angle) : Mathf.Clamp(angle, -limit, limit);
      return false;
    }

    // The wheel with the lean key held leans the held rod instead of tilting it.
    internal static void LeanScroll(GoPointer pointer)
    {
      // KeepScroll and TestWheel are cleared on every call, so each holds for one frame at most.
      KeepScroll = false;
      float wheel = TestWheel;
      TestWheel = 0f;
      var held = pointer ? pointer.GetHeldItem() as ShipItem : null;
      if (!IsRod(held) || !held.sold || !(TestLeanKey?.Invoke() ?? GameInput.GetKey(LeanInput))) return;
      // The scroll axis is scaled by 25 unless a wheel value was fed in through TestWheel.
      float input = wheel != 0f ? wheel : GameInput.GetScrollAxis() * 25f;
      if (input == 0f) return;
      KeepScroll = true;
      // A braced rod still takes the wheel input, so it is not passed on as a tilt, but its lean
      // is not changed.
      if (PoleBrace.Braced == held) return;
      Own(held);
      changed = 'l';
      leanFrame = Time.frameCount;
      // leanFrame is stamped before the lean changes; Keys uses it to cancel a pending tap of the
      // longer key.
      lean = LeanLimit >= NoTiltLimit ? Mathf.DeltaAngle(0f, lean + input * DegreesPerInput) : Mathf.Clamp(lean + input * DegreesPerInput, -MaxLean, MaxLean);
      var look = held.transform.Find(HeldLookName);
      if (look) HeldPose(look, RodLength(held), lean);
    }

    // Any roll that something else gave the held rod, so the lean it shows can take it away.
    internal static void SeeHeld(GoPointer pointer)
    {
      var held = pointer ? pointer.GetHeldItem() as ShipItem : null;
      if (!IsRod(held) || !held.sold || PoleBrace.Braced == held) return;
      var offset = Quaternion.Inverse(pointer.transform.rotation * Quaternion.Euler(held.heldRotationOffset, 0f, 0f)) * held.transform.rotation;
      float roll = Vector3.Angle(offset * Vector3.forward, Vector3.forward) > 1f ? 0f : Vector3.SignedAngle(Vector3.up, offset * Vector3.up, Vector3.forward);
      rolledPole = held;
      otherRoll = Mathf.Abs(roll) < 0.05f ? 0f : roll;
      rolledFrame = Time.frameCount;
    }

    internal static float LeanLimit => DeftHands.Installed ? NoTiltLimit : MaxLean;

    /// <summary>
    /// The shown lean is the owned lean minus a roll seen within the last two frames, wrapped or
    /// clamped the same way as in LeanScroll.
    /// </summary>
    internal static float SeenLean(ShipItem pole)
    {
      float seen = Lean(pole) - (pole && ReferenceEquals(pole, rolledPole) && Time.frameCount - rolledFrame <= 2 ? otherRoll : 0f);
      return LeanLimit >= NoTiltLimit ? Mathf.DeltaAngle(0f, seen) : Mathf.Clamp(seen, -MaxLean, MaxLean);
    }

    /// <summary>
    /// Gives for example ", tilt +12°" or ", lean -5 deg". Negative values carry their own minus
    /// sign, and zero has no sign.
    /// </summary>
    internal static string AngleText(ShipItem pole, bool degreeSign) =>
      Angle(pole, out var kind, out var value)
        ? ", " + (kind == 't' ? "tilt " : "lean ") + (value > 0 ? "+" : "") + value.ToString() + (degreeSign ? "°" : " deg")
        : "";

    /// <summary>
    /// Reports whichever of tilt or lean changed last, only for the rod that owns the lean and only
    /// after a change has been made.
    /// </summary>
    internal static bool Angle(ShipItem pole, out char kind, out int value)
    {
      kind = '\0';
      value = 0;
      if (!pole || pole != leanPole || changed == '\0') return false;
      kind = changed;
      value = Mathf.RoundToInt(changed == 't' ? Tilt(pole) : lean);
      return true;
    }

    // The straight attach rotation turned by the tilt and the lean, measured against the surface.
    internal static Quaternion Tipped(Vector3 normal, Quaternion straight, float tilt, float lean, Vector3 right)
    {
      if (Mathf.Abs(tilt) < 0.01f && Mathf.Abs(lean) < 0.01f) return straight;
      Vector3 across;
      if (Mathf.Abs(normal.y) > 0.8f) across = Vector3.ProjectOnPlane(right, normal);
      else
      {
        across = Vector3.Cross(Vector3.up, normal);
        if (Vector3.Dot(across, right) < 0f) across = -across;
      }
      if (across.sqrMagnitude < 1e-6f) return straight;
      var frame = Quaternion.LookRotation(Vector3.Cross(across.normalized, normal), normal);
      return frame * Quaternion.Euler(tilt, 0f, 0f) * Quaternion.AngleAxis(-lean, Vector3.forward) * Quaternion.Inverse(frame) * straight;
    }

    // How far a rod at this rotation must stand off the surface to rest on it.
    internal static float RestLift(ShipItem rod, Quaternion turn, Vector3 normal)
    {
      if (!IsRod(rod)) return 0f;
      // These are how far the rod's right and up axes point along the surface normal. A pole uses
      // its radius for both half sizes, and a plank uses half its width and half its thickness.
      float across = Vector3.Dot(turn * Vector3.right, normal), up = Vector3.Dot(turn * Vector3.up, normal);
      return IsPole(rod)
        ? Rules.RestLift(across, up, Diameter(rod) / 2f, Diameter(rod) / 2f, true)
        : Rules.RestLift(across, up, WoodPlanks.Width(rod) / 2f, WoodPlanks.Thick(rod) / 2f, false);
    }

    /// <summary>
    /// Turns the game's wall attachment for a leaning or tilted rod, lifts it so it rests on the
    /// wall, records the face, and redraws the ghost. It does nothing if AimAtPole already placed
    /// this rod in the same frame. toCopy maps the held item's frame onto its rigidbody copy's
    /// frame.
    /// </summary>
    internal static void LeanOnWall(ShipItem held)
    {
      float seen = SeenLean(held), tilt = Tilt(held);
      if ((Mathf.Abs(seen) < 0.01f && Mathf.Abs(tilt) < 0.01f) || !IsRod(held) || !held.held || !held.itemRigidbodyC
        || (AimedPole && aimedBy == held && aimedFrame == Time.frameCount)) return;
      var copy = held.itemRigidbodyC.transform;
      var toCopy = copy.rotation * Quaternion.Inverse(held.transform.rotation);
      if (Mathf.Abs(tilt) >= 0.01f && !Untilted(held, copy, toCopy)) return;
      if (!inRangeOfWall(held)) return;
      var straight = attachRot(held);
      // The attach rotation looks into the surface, so its back axis is the outward surface
      // normal.
      var normal = straight * Vector3.back;
      attachRot(held) = Tipped(normal, straight, tilt, seen, toCopy * held.held.transform.right);
      attachPos(held) += normal * RestLift(held, attachRot(held), normal);
      SeeRest(held, normal);
      try
      {
        // Ghost drawing goes through the game's private SetUpTargeter. Any failure only logs a
        // warning, so the attach fields set above still stand.
        TargeterCall.Run(held, attachPos(held), attachRot(held), held.GetComponent<MeshFilter>().sharedMesh);
      }
      catch (Exception e)
      {
        Plugin.Log?.LogWarning("The tilted pole's ghost could not be drawn: " + (e.InnerException ?? e).Message);
      }
    }

    // With a tilt the wall is looked for along the tilted rod rather than straight ahead.
    private static bool Untilted(ShipItem held, Transform copy, Quaternion toCopy)
    {
      float tilt = Mathf.DeltaAngle(0f, held.heldRotationOffset);
      var right = held.held.transform.right;
      var ahead = Quaternion.AngleAxis(-tilt, toCopy * right) * copy.forward;
      if (Physics.Raycast(new Ray(copy.position, ahead), out var hit, 1.3f) && hit.distance >= 0.1f)
      {
        attachPos(held) = hit.point;
        // On floors and ceilings the up vector is turned by the tilt too, so the rod keeps its
        // tilt about the player's right.
        attachRot(held) = Quaternion.LookRotation(-hit.normal, Mathf.Abs(hit.normal.y) > 0.8f ? Quaternion.AngleAxis(-tilt, right) * held.transform.up : Vector3.up);
        inRangeOfWall(held) = true;
        return true;
      }
      inRangeOfWall(held) = false;
      var targeter = held.held.GetTargeter();
      if (targeter) targeterActive(targeter) = false;
      return false;
    }

    /// <summary>
    /// The furthest distance, in metres, at which a nailed pole or plank can be aimed onto.
    /// </summary>
    internal const float AttachReach = 2.55f;

    // The nailed pole or plank the held one is aimed onto, and where it would go.
    internal static ShipItem AimedPole;
    internal static Pose AimedAt;
    /// <summary>
    /// aimedBy and aimedFrame tie an aim to one held rod and one frame. aimedShip and aimedLocal
    /// keep the pose relative to the ship, so a drop lands right even if the ship has moved.
    /// </summary>
    private static ShipItem aimedBy;
    private static int aimedFrame;
    private static Transform aimedShip;
    private static Pose aimedLocal;

    /// <summary>
    /// Private game members reached through Harmony's AccessTools.
    /// </summary>
    private static readonly MethodInfo setUpTargeter = AccessTools.Method(typeof(ShipItem), "SetUpTargeter");
    private static readonly AccessTools.FieldRef<GoPointerTargeter, bool> targeterActive = AccessTools.FieldRefAccess<GoPointerTargeter, bool>("targeterActive");
    private static readonly AccessTools.FieldRef<ShipItem, bool> inRangeOfWall = AccessTools.FieldRefAccess<ShipItem, bool>("inRangeOfWall");
    private static readonly AccessTools.FieldRef<ShipItem, Vector3> attachPos = AccessTools.FieldRefAccess<ShipItem, Vector3>("attachPos");
    private static readonly AccessTools.FieldRef<ShipItem, Quaternion> attachRot = AccessTools.FieldRefAccess<ShipItem, Quaternion>("attachRot");
    private static readonly MethodInfo enterBoat = AccessTools.Method(typeof(ShipItem), "EnterBoat");
    /// <summary>
    /// Starts with room for 32 hits; AimAtPole replaces it with a larger array when that is not
    /// enough.
    /// </summary>
    private static RaycastHit[] aimHits = new RaycastHit[32];
    private static readonly AccessTools.FieldRef<PickupableItemCollisionChecker, ShipItem> checkerItem = AccessTools.FieldRefAccess<PickupableItemCollisionChecker, ShipItem>("item");

    private static class TargeterCall
    {
      /// <summary>
      /// Run is null when SetUpTargeter is not found.
      /// </summary>
      internal static readonly Action<ShipItem, Vector3, Quaternion, Mesh> Run = setUpTargeter == null ? null : AccessTools.MethodDelegate<Action<ShipItem, Vector3, Quaternion, Mesh>>(setUpTargeter);
    }

    // Ray against the pole's box collider; keeps the nearest face hit.
    private static void Consider(ShipItem pole, ShipItem held, Ray eye, ref ShipItem target, ref float near, ref Vector3 normal)
    {
      if (!pole || pole == held || !pole.sold || !pole.nailed || PoleCarry.Riding(pole)) return;
      var box = pole.GetComponent<BoxCollider>();
      if (!box) return;
      var frame = pole.transform;
      var origin = frame.InverseTransformPoint(eye.origin) - box.center;
      var dir = frame.InverseTransformDirection(eye.direction);
      var half = box.size / 2f;
      float enter = 0f, exit = near;
      int axis = -1;
      float sign = 0f;
      bool miss = false;
      for (int i = 0; i < 3 && !miss; i++)
      {
        if (Mathf.Abs(dir[i]) < 1e-6f) miss = Mathf.Abs(origin[i]) > half[i];
        else
        {
          float t0 = (-half[i] - origin[i]) / dir[i], t1 = (half[i] - origin[i]) / dir[i];
          if (t0 > t1) { float t = t0; t0 = t1; t1 = t; }
          // Entering while moving along +axis means coming through the negative face, so the face
          // normal gets sign −1.
          if (t0 > enter) { enter = t0; axis = i; sign = dir[i] > 0f ? -1f : 1f; }
          exit = Mathf.Min(exit, t1);
          miss = enter > exit;
        }
      }
      // If the eye is inside the box, axis stays −1 and enter stays 0, so a box hugging the camera
      // is never aimed at.
      if (miss || axis < 0 || enter < 0.1f || enter >= near) return;
      var face = Vector3.zero;
      face[axis] = sign;
      target = pole;
      near = enter;
      normal = frame.TransformDirection(face).normalized;
    }

    /// <summary>
    /// Finds the nearest nailed pole or plank face within AttachReach and places the held item
    /// against it. It fills in the game's attach fields and draws the ghost, so a drop lands there.
    /// AimedPole is cleared on every call, so it only names a target found this frame.
    /// </summary>
    internal static void AimAtPole(ShipItem held, Ray eye)
    {
      AimedPole = null;
      if (aimedBy == held) aimedBy = null;
      if (!held.held) return;
      ShipItem target = null;
      float near = AttachReach;
      var normal = default(Vector3);
      foreach (var pole in Live) Consider(pole, held, eye, ref target, ref near, ref normal);
      foreach (var plank in WoodPlanks.Live) Consider(plank, held, eye, ref target, ref near, ref normal);
      if (!target) return;
      // Anything solid in front of it that is not an item blocks the aim.
      int hits = Physics.RaycastNonAlloc(eye, aimHits, near - 0.05f, -1, QueryTriggerInteraction.Ignore);
      if (hits == aimHits.Length)
      {
        aimHits = Physics.RaycastAll(eye, near - 0.05f, -1, QueryTriggerInteraction.Ignore);
        hits = aimHits.Length;
      }
      for (int i = 0; i < hits; i++)
      {
        var hit = aimHits[i];
        var other = hit.collider;
        // Hit order is not relied on: each hit is checked, and any collider that belongs to no
        // item blocks the aim. Near hits and the held item's own colliders are skipped.
        if (hit.distance < 0.1f || other.transform.IsChildOf(held.transform)) continue;
        if (held.itemRigidbodyC && other.transform.IsChildOf(held.itemRigidbodyC.transform)) continue;
        if (!other.GetComponentInParent<ItemRigidbody>() && !other.GetComponentInParent<ShipItem>()) return;
      }
      var at = eye.GetPoint(near);
      // On floors and ceilings the held item's up sets the roll; on walls world up does.
      var turn = Mathf.Abs(normal.y) > 0.8f ? Quaternion.LookRotation(-normal, held.transform.up) : Quaternion.LookRotation(-normal, Vector3.up);
      if (IsRod(held))
      {
        turn = Tipped(normal, turn, Tilt(held), SeenLean(held), held.held.transform.right);
        at += normal * RestLift(held, turn, normal);
        SeeRest(held, normal);
      }
      inRangeOfWall(held) = true;
      attachPos(held) = at;
      attachRot(held) = turn;
      AimedPole = target;
      AimedAt = new Pose(at, turn);
      held.held.GetTargeter().DisplayTargeter(at, turn, held.GetComponent<MeshFilter>().sharedMesh);
      aimedBy = held;
      aimedFrame = Time.frameCount;
      aimedShip = target.currentActualBoat;
      if (aimedShip) aimedLocal = new Pose(aimedShip.InverseTransformPoint(at), Quaternion.Inverse(aimedShip.rotation) * turn);
    }

    // A pole dropped onto another on a ship boards that ship and lands where it was aimed.
    internal static void OnPoleDrop(ShipItem pole)
    {
      if (pole != aimedBy || aimedFrame != Time.frameCount || !aimedShip || !pole.itemRigidbodyC) return;
      var ship = aimedShip;
      aimedBy = null;
      if (pole.currentActualBoat != ship)
      {
        var walk = WaterEntry.Tarps.Link(ship)?.GetComponent<Collider>();
        if (walk)
        {
          try
          {
            enterBoat.Invoke(pole, new object[] { walk });
          }
          catch (Exception e)
          {
            Plugin.Log?.LogWarning("A wood pole could not board the ship: " + (e.InnerException ?? e).Message);
          }
        }
      }
      if (pole.currentActualBoat != ship) return;
      // The pose stored relative to the ship is turned back into world space at the ship's current
      // position, then the rigidbody copy is moved to the walk collider and marked attached.
      pole.transform.SetPositionAndRotation(ship.TransformPoint(aimedLocal.position), ship.rotation * aimedLocal.rotation);
      pole.itemRigidbodyC.ForceRigidbodyToWalkCol();
      pole.itemRigidbodyC.attached = true;
    }

    /// <summary>
    /// True for a sold, held, unbraced pole or plank that the wall flag says can attach.
    /// UnblockedLook and UnblockedDrop let such an item be placed even when the collision checker
    /// reports overlaps.
    /// </summary>
    internal static bool AttachesAnyway(ShipItem item) =>
      item && item.held && item.sold && (IsPole(item) || WoodPlanks.IsPlank(item)) && !ReferenceEquals(PoleBrace.Braced, item) && inRangeOfWall(item);

    internal static void UnblockedLook(PickupableItemCollisionChecker checker)
    {
      // Only matters when the checker reports at least one collision.
      if (checker.collisions <= 0) return;
      var held = checkerItem(checker);
      if (AttachesAnyway(held)) held.enableRedOutline = false;
    }

    internal static void UnblockedDrop(GoPointer pointer)
    {
      var held = pointer ? pointer.GetHeldItem() as ShipItem : null;
      if (AttachesAnyway(held) && held.colChecker) held.colChecker.allowObstructedDropping = true;
    }

    /// <summary>
    /// A pole carrying things shows that its size is fixed instead of the size key hints.
    /// </summary>
    internal static string PickupNotice(ShipItem pole) =>
      "Wood pole " + SizeText(pole) + (PoleCarry.Carries(pole)
        ? " (things on it: size fixed)"
        : " (" + RodKeys.LengthPair(true) + ": length, " + RodKeys.WidthPair(true) + ": diameter)");

    // ---- size keys ---------------------------------------------------------------

    internal const KeyCode LongerKey = KeyCode.Q, ShorterKey = KeyCode.E;
    /// <summary>
    /// When set, it replaces the real length keys for pointed rods; the KeyCode constants are what
    /// it is asked about.
    /// </summary>
    internal static Func<KeyCode, bool> TestLengthKey;
    private static int lengthRepeating;
    private static float lengthRepeatAt;

    /// <summary>
    /// The surface normal that aiming used in a given frame, which Attached takes if the rod
    /// attaches in that same frame.
    /// </summary>
    private static ShipItem restSeenBy;
    private static Vector3 restSeenNormal;
    private static int restSeenFrame = -1;
    /// <summary>
    /// Rest normals in each rod's own frame, so they stay right when the rod is turned or moved.
    /// </summary>
    private static readonly Dictionary<ShipItem, Vector3> restNormals = new Dictionary<ShipItem, Vector3>();

    internal const KeyCode WiderKey = KeyCode.O, NarrowerKey = KeyCode.L;
    internal const string SizeFixed = "Diameter fixed: things on the pole";
    private static int widthRepeating;
    private static float widthRepeatAt;
    internal static Func<KeyCode, bool> TestWidthKey;

    internal const KeyCode ThickerKey = KeyCode.I, ThinnerKey = KeyCode.K;
    private static int thickRepeating;
    private static float thickRepeatAt;
    internal static Func<KeyCode, bool> TestThickKey;

    // Length keys for the held rod: a press moves one step, a hold repeats.  A tap
    // of the longer key is held back until release, since the same key also leans.
    internal static void Keys(GoPointer pointer)
    {
      var held = pointer ? pointer.GetHeldItem() as ShipItem : null;
      PoleBrace.Keys(pointer, held);
      WoodPlanks.ModeKey(pointer, held);
      // With no sold, unnailed rod in hand, the held-key state is cleared, and the keys work on a
      // pointed rod instead. Repeat counters are cleared only when nothing is pointed at.
      if (!GameState.playing || !IsRod(held) || !held.sold || held.nailed)
      {
        repeating = false; qHeld = false;
        if (!PointedKeys(pointer)) widthRepeating = thickRepeating = lengthRepeating = 0;
        return;
      }
      var pole = IsPole(held);
      WidthKeys(held);
      if (WoodPlanks.IsPlank(held)) PlankThickKeys(held);
      int step = 0;
      float now = Time.unscaledTime;
      var down = RodKeys.Shorter(pole);
      if (RodKeys.Down(down)) { step = -1; repeating = true; repeatAt = now + TapSeconds; }
      else if (repeating && RodKeys.Held(down) && now >= repeatAt) { step = -1; repeatAt = now + 0.08f; }
      if (repeating && !RodKeys.Held(down)) repeating = false;
      bool longHeld, longDown;
      if (TestQKey is { } wait) { longHeld = wait(); longDown = longHeld && !testQWas; testQWas = longHeld; }
      else { longHeld = RodKeys.Held(RodKeys.Longer(pole)); longDown = RodKeys.Down(RodKeys.Longer(pole)); testQWas = false; }
      if (longDown)
      {
        qHeld = true; qDownFrame = Time.frameCount; qBraced = ReferenceEquals(PoleBrace.Braced, held);
        qRepeated = false; qRepeatAt = now + TapSeconds;
        if (qBraced) step = 1;
      }
      else if (qHeld && longHeld && now >= qRepeatAt)
      {
        if (qBraced || leanFrame < qDownFrame) { step = 1; qRepeated = true; qRepeatAt = now + 0.08f; }
      }
      if (qHeld && !longHeld)
      {
        // A tap that leaned nothing is one step longer.
        if (!qBraced && !qRepeated && leanFrame < qDownFrame) step = 1;
        qHeld = false;
      }
      if (step == 0) return;
      if (PoleCarry.Carries(held)) { Notice.Show(IsPole(held) ? "Length fixed: things on the pole" : "Size fixed: things on the plank"); return; }
      StepLength(held, step);
    }

    /// <summary>
    /// Planks step through Rules.PlankLengthStepped, with notices at 4 m and 0.5 m. Poles step 0.1
    /// m, rounded by Rules.PoleLength, so 7.9 + 0.1 gives 8.0 and shows "(longest)". The notice
    /// shows even when the length did not change.
    /// </summary>
    private static void StepLength(ShipItem rod, int step)
    {
      if (WoodPlanks.IsPlank(rod))
      {
        var shape = WoodPlanks.Shape(rod);
        var next = Rules.PlankLengthStepped(shape.length, step);
        if (next != shape.length) { shape.length = next; WoodPlanks.SetShape(rod, shape); }
        var length = Rules.PlankLength(next);
        if (length >= 4f || length <= 0.5f)
          Notice.Show("Wood plank " + Format(length) + (length >= 4f ? " (longest)" : " (shortest)"));
        return;
      }
      float before = Length(rod), length2 = Rules.PoleLength(before + step * 0.1f);
      if (length2 != before) SetLength(rod, length2);
      if (length2 >= 8f || length2 <= 0.2f) Notice.Show("Wood pole " + Format(length2) + (length2 >= 8f ? " (longest)" : " (shortest)"));
    }

    // The rod under the pointer while it lies loose, not held, nailed, stowed or in a box or stove.
    internal static ShipItem Pointed(GoPointer pointer)
    {
      var item = pointer ? pointer.GetPointedAtItem() : null;
      if (!item || ReferenceEquals(item, pointer.GetHeldItem()) || !IsRod(item) || !item.sold || item.nailed || item.held) return null;
      var rigidbody = item.itemRigidbodyC;
      if (!rigidbody || !rigidbody.attached || rigidbody.GetCurrentInventorySlot() || rigidbody.GetCurrentBox() || rigidbody.inStove) return null;
      return item;
    }

    // The size keys on a rod the player points at.
    private static bool PointedKeys(GoPointer pointer)
    {
      var pointed = GameState.playing && !GameState.inCursorMenu ? Pointed(pointer) : null;
      if (!pointed) return false;
      var pole = IsPole(pointed);
      int length = TestLengthKey is { } wait
        ? wait(LongerKey) ? 1 : wait(ShorterKey) ? -1 : 0
        : PairStep(RodKeys.Longer(pole), RodKeys.Shorter(pole), ref lengthRepeating, ref lengthRepeatAt);
      int width = WidthStep(pole), thick = pole ? 0 : ThickStep();
      if (length != 0) ResizeAttached(pointed, () => StepLength(pointed, length), pole ? "Length fixed: things on the pole" : "Size fixed: things on the plank");
      if (width != 0) ResizeAttached(pointed, () => StepWidth(pointed, width), pole ? SizeFixed : "Size fixed: things on the plank");
      if (thick != 0) ResizeAttached(pointed, () => StepThick(pointed, thick), "Size fixed: things on the plank");
      return true;
    }

    // Resizes a rod lying on something, keeping it resting on the same face and
    // rechecking what lies beneath the old and new outline.
    private static void ResizeAttached(ShipItem rod, Action step, string refused)
    {
      if (PoleCarry.ThingsOn(rod)) { Notice.Show(refused); return; }
      var covered = WaterEntry.CoverEvents.WorldBounds(rod);
      var rest = RestNormal(rod);
      var turn = rod.transform.rotation;
      float lift = rest.HasValue ? RestLift(rod, turn, turn * rest.Value) : 0f;
      step();
      if (rest.HasValue)
      {
        float by = RestLift(rod, turn, turn * rest.Value) - lift;
        if (Mathf.Abs(by) > 1e-5f) MoveAttached(rod, turn * rest.Value * by);
      }
      covered.Encapsulate(WaterEntry.CoverEvents.WorldBounds(rod));
      WaterEntry.CoverEvents.RecheckBeneath(rod, covered);
    }

    /// <summary>
    /// Moves both the item and its rigidbody copy. On a boat the copy lives in walk-collider space,
    /// so the point is mapped from the boat into it, and the physics body is moved with the copy.
    /// </summary>
    private static void MoveAttached(ShipItem rod, Vector3 by)
    {
      var at = rod.transform.position + by;
      rod.transform.position = at;
      var body = rod.itemRigidbodyC;
      var boat = rod.currentActualBoat;
      var walk = rod.currentWalkCol;
      var bodyAt = PoleBrace.onBoat(body) && boat && walk ? walk.TransformPoint(boat.InverseTransformPoint(at)) : at;
      body.transform.position = bodyAt;
      var rigidbody = body.GetBody();
      if (rigidbody) rigidbody.position = bodyAt;
    }

    private static void SeeRest(ShipItem held, Vector3 normal)
    {
      restSeenBy = held;
      restSeenFrame = Time.frameCount;
      restSeenNormal = normal;
    }

    // Remembers which face an attached rod rests on, in its own frame.
    internal static void Attached(ShipItem rod)
    {
      if (!IsRod(rod) || !rod.itemRigidbodyC) return;
      restNormals.Remove(rod);
      foreach (var gone in restNormals.Keys.Where(k => !k).ToList()) restNormals.Remove(gone);
      if (!rod.itemRigidbodyC.attached) return;
      var turn = attachRot(rod);
      restNormals[rod] = Quaternion.Inverse(turn) * (rod == restSeenBy && restSeenFrame == Time.frameCount ? restSeenNormal : turn * Vector3.back);
    }

    /// <summary>
    /// Uses the stored normal, or searches and stores the result; a failed search leaves nothing
    /// stored.
    /// </summary>
    private static Vector3? RestNormal(ShipItem rod)
    {
      if (restNormals.TryGetValue(rod, out var known)) return known;
      var found = FindRest(rod);
      if (found.HasValue) restNormals[rod] = found.Value;
      return found;
    }

    // The nearest surface the rod touches at its rest distance, looked for around it.
    internal static Vector3? FindRest(ShipItem rod)
    {
      var copy = rod && rod.itemRigidbodyC ? rod.itemRigidbodyC.transform : null;
      if (!copy) return null;
      var turn = copy.rotation;
      var at = copy.position;
      var from = at + turn * Vector3.back * 0.02f;
      Vector3? found = null;
      float nearest = float.MaxValue;
      foreach (var side in new[] { Vector3.forward, Vector3.right, Vector3.left, Vector3.up, Vector3.down })
      {
        var dir = turn * side;
        foreach (var hit in Physics.RaycastAll(from, dir, 2.5f, -1, QueryTriggerInteraction.Ignore))
        {
          var other = hit.collider.transform;
          if (hit.distance >= nearest || other.IsChildOf(rod.transform) || other.IsChildOf(copy) || Vector3.Dot(hit.normal, dir) >= 0f
            || Mathf.Abs(Vector3.Dot(at - hit.point, hit.normal) - RestLift(rod, turn, hit.normal)) > 0.01f) continue;
          nearest = hit.distance;
          found = Quaternion.Inverse(turn) * hit.normal;
        }
      }
      return found;
    }

    internal static bool KeepsRest(ShipItem rod) => rod && restNormals.ContainsKey(rod);

    internal static void ForgetRest(ShipItem rod)
    {
      if (rod) restNormals.Remove(rod);
    }

    private static void WidthKeys(ShipItem rod) { if (IsPole(rod)) DiameterKeys(rod); else if (WoodPlanks.IsPlank(rod)) PlankWidthKeys(rod); }
    private static void StepWidth(ShipItem rod, int step) { if (IsPole(rod)) StepDiameter(rod, step); else if (WoodPlanks.IsPlank(rod)) StepPlankWidth(rod, step); }
    private static void DiameterKeys(ShipItem pole)
    {
      int step = WidthStep(true);
      if (step == 0) return;
      if (PoleCarry.Carries(pole)) { Notice.Show(SizeFixed); return; }
      StepDiameter(pole, step);
    }

    /// <summary>
    /// Diameter steps stay within 0–45, and a notice shows at either end even when nothing changed.
    /// </summary>
    private static void StepDiameter(ShipItem pole, int step)
    {
      int before = DiameterSteps(pole);
      int after = Mathf.Clamp(before + step, 0, 45);
      if (after != before) SetShape(pole, Length(pole), after);
      if (after >= 45 || after <= 0)
        Notice.Show("Wood pole " + (Diameter(pole) * 100f).ToString("F1", CultureInfo.InvariantCulture) + " cm across" + (after >= 45 ? " (thickest)" : " (thinnest)"));
    }

    private static int WidthStep(bool pole) =>
      TestWidthKey is { } wait
        ? wait(WiderKey) ? 1 : wait(NarrowerKey) ? -1 : 0
        : PairStep(pole ? RodKeys.PoleThicker : RodKeys.PlankWider, pole ? RodKeys.PoleThinner : RodKeys.PlankNarrower, ref widthRepeating, ref widthRepeatAt);

    // One step for a press, then repeats while the key stays down.
    private static int PairStep(KeyboardShortcut up, KeyboardShortcut down, ref int held, ref float at)
    {
      int step = 0;
      float now = Time.unscaledTime;
      foreach (var (key, dir) in new[] { (up, 1), (down, -1) })
      {
        if (RodKeys.Down(key)) { step = dir; held = dir; at = now + TapSeconds; }
        else if (held == dir && RodKeys.Held(key) && now >= at) { step = dir; at = now + 0.08f; }
        if (held == dir && !RodKeys.Held(key)) held = 0;
      }
      return step;
    }

    private static void PlankWidthKeys(ShipItem plank)
    {
      int step = WidthStep(false);
      if (step == 0) return;
      if (PoleCarry.Carries(plank)) { Notice.Show("Size fixed: things on the plank"); return; }
      StepPlankWidth(plank, step);
    }

    /// <summary>
    /// Rules.PlankWider gives the new shape, which is written only if its grid or width changed.
    /// Notices show at grid 20 and grid 1.
    /// </summary>
    private static void StepPlankWidth(ShipItem plank, int step)
    {
      var before = WoodPlanks.Shape(plank);
      var after = Rules.PlankWider(before, step);
      if (after.grid != before.grid || after.width != before.width) WoodPlanks.SetShape(plank, after);
      if (after.grid >= 20 || after.grid <= 1)
        Notice.Show("Wood plank " + WoodPlanks.Width(plank).ToString("F2", CultureInfo.InvariantCulture) + " m wide" + (after.grid >= 20 ? " (widest)" : " (narrowest)"));
    }

    private static int ThickStep() =>
      TestThickKey is { } wait
        ? wait(ThickerKey) ? 1 : wait(ThinnerKey) ? -1 : 0
        : PairStep(RodKeys.PlankThicker, RodKeys.PlankThinner, ref thickRepeating, ref thickRepeatAt);

    private static void PlankThickKeys(ShipItem plank)
    {
      int step = ThickStep();
      if (step == 0) return;
      if (PoleCarry.Carries(plank)) { Notice.Show("Size fixed: things on the plank"); return; }
      StepThick(plank, step);
    }

    /// <summary>
    /// Plank thickness steps stay within 0–20, and a notice shows at either end.
    /// </summary>
    private static void StepThick(ShipItem plank, int step)
    {
      var shape = WoodPlanks.Shape(plank);
      int thick = Mathf.Clamp(shape.thick + step, 0, 20);
      if (thick != shape.thick) { shape.thick = thick; WoodPlanks.SetShape(plank, shape); }
      if (thick >= 20 || thick <= 0)
        Notice.Show("Wood plank " + WoodPlanks.Thick(plank).ToString("F3", CultureInfo.InvariantCulture) + " m thick" + (thick >= 20 ? " (thickest)" : " (thinnest)"));
    }
  }
}
