using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalneNia {
    // A pole is a round length of wood. In hand, E shortens and Q lengthens it
    // (in 0.1 m steps), and its held look follows the length. The scroll tilts
    // the held pole, and the scroll with the lean key held leans it about its
    // own axis; both carry over to the ghost when it is aimed at a wall or
    // onto another nailed pole. Poles are sold in bundles of four.
    internal static class WoodPoles {
        /// <summary>
        /// The pole claims this prefab slot; Register gives up if another mod already holds it, and
        /// saved poles are looked up by it.
        /// </summary>
        internal const int PoleIndex = 643;
        /// <summary>
        /// The bundle's slot; the directory is grown to reach it when it is shorter.
        /// </summary>
        internal const int BundleIndex = 644;
        internal const float Thickness = 0.08f;
        const int Sides = 12;
        /// <summary>
        /// How far the V coordinate moves per metre of pole, so the grain keeps its scale whatever
        /// the length.
        /// </summary>
        const float UvPerMetre = 0.0925f;
        /// <summary>
        /// U0, UWidth and V0 pick the strip of the lumber texture the side and cap UVs are drawn
        /// from.
        /// </summary>
        const float U0 = 0.7645f;
        const float UWidth = 0.012f;
        const float V0 = 0.26f;
        internal static GameObject Template;
        internal static GameObject BundleTemplate;
        /// <summary>
        /// Also used as the length step (0.1 m) and as the least distance a ray hit must have
        /// before it counts.
        /// </summary>
        internal const float BundleBand = 0.1f;
        static Mesh bundleMesh;
        internal const string HeldLookName = "wood pole held look";
        /// <summary>
        /// The lean's limit each way, and the tilt's limit when the pole is neither braced nor
        /// turned with DeftHands.
        /// </summary>
        internal const float MaxLean = 90f;
        internal const float DegreesPerInput = 1.2f;
        /// <summary>
        /// A tilt or lean limit at or above this means no clamp: the angle only wraps into
        /// -180..180.
        /// </summary>
        internal const float NoTiltLimit = 180f;
        /// <summary>
        /// Also the bundle's band offset from its far end, so the far band sits 0.4 m in from that
        /// end.
        /// </summary>
        internal const float TapSeconds = 0.4f;
        /// <summary>
        /// The poles in the world that AimAtPole tests the eye ray against.
        /// </summary>
        internal static readonly HashSet<ShipItem> Live = new HashSet<ShipItem>();

        /// <summary>
        /// The held pole's axis, turned 15 deg from straight up towards the hand's forward.
        /// </summary>
        static readonly Vector3 HeldAxis =
            new Vector3(0f, Mathf.Cos(15f * Mathf.Deg2Rad), Mathf.Sin(15f * Mathf.Deg2Rad));

        /// <summary>
        /// One mesh per length in tenths, shared by every pole of that length.
        /// </summary>
        static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();
        static ShipItem leanPole;
        static float lean;
        /// <summary>
        /// The last way the lean pole was turned: 't' for tilt, 'l' for lean, '\0' for none yet.
        /// </summary>
        static char changed;
        // The last frame the pole was leaned (a Q held for leaning is no length step).
        static int leanFrame = -1;

        // The roll SeeHeld last measured, and for which pole.
        static ShipItem rolledPole;
        /// <summary>
        /// Starts far enough back that SeenLean takes no roll before SeeHeld has run.
        /// </summary>
        static int rolledFrame = -10;
        static float otherRoll;

        // E's repeat while it is held past the tap time.
        static KeyCode repeating;
        /// <summary>
        /// The unscaled time of E's next step while it is held.
        /// </summary>
        static float repeatAt;

        // Set when this frame's scroll went to the lean; the test hooks stand
        // in for the lean key and the wheel.
        internal static bool KeepScroll;
        internal static Func<bool> TestLeanKey;
        internal static float TestWheel;

        /// <summary>
        /// Private members of the game's ShipItem and GoPointerTargeter, reached by name once; a
        /// rename in the game breaks them when this class is first used.
        /// </summary>
        static readonly MethodInfo setUpTargeter = AccessTools.Method(typeof(ShipItem), "SetUpTargeter");
        static readonly AccessTools.FieldRef<GoPointerTargeter, bool> targeterActive =
            AccessTools.FieldRefAccess<GoPointerTargeter, bool>("targeterActive");
        static readonly AccessTools.FieldRef<ShipItem, bool> inRangeOfWall =
            AccessTools.FieldRefAccess<ShipItem, bool>("inRangeOfWall");
        static readonly AccessTools.FieldRef<ShipItem, Vector3> attachPos =
            AccessTools.FieldRefAccess<ShipItem, Vector3>("attachPos");
        static readonly AccessTools.FieldRef<ShipItem, Quaternion> attachRot =
            AccessTools.FieldRefAccess<ShipItem, Quaternion>("attachRot");
        static readonly MethodInfo enterBoat = AccessTools.Method(typeof(ShipItem), "EnterBoat");

        internal static bool Registered
        {
            // A pole is registered once its template is set; a failed Register clears it again.
            get { return Template; }
        }

        internal static bool IsPole(ShipItem item)
        {
            // Every pole test goes through this, so nothing counts as a pole until registration
            // went through.
            return Registered && WoodPlanks.Index(item) == PoleIndex;
        }

        internal static bool IsBundle(ShipItem item)
        {
            return BundleTemplate && WoodPlanks.Index(item) == BundleIndex;
        }

        // Q/E steps the length: E is shorter, Q is longer.
        static bool qHeld, qBraced, qRepeated;
        static int qDownFrame;
        /// <summary>
        /// After the first TapSeconds, repeats come every Thickness seconds (0.08 s), about 12
        /// steps a second.
        /// </summary>
        static float qRepeatAt; // a held key's next step (taps stay responsive)
        // Stands in for the Q key in tests; null in the game.
        internal static Func<bool> TestQKey;
        static bool testQWas;

        // How far from the eye a held pole can be aimed onto a nailed pole.
        internal const float AttachReach = 2.55f;

        // The nailed pole the ghost was last drawn on, and where.
        internal static ShipItem AimedPole;
        internal static Pose AimedAt;

        // The aim kept for the drop: by which item, in which frame, and its
        // place in the boat of the pole aimed at.
        static ShipItem aimedBy;
        static int aimedFrame;
        static Transform aimedShip;
        static Pose aimedLocal;

        internal static float Length(ShipItem pole)
        {
            return Rules.PoleLength(pole.health);
        }

        internal static string Format(float metres)
        {
            return Rules.PoleLength(metres).ToString("F1", CultureInfo.InvariantCulture) + " m";
        }

        // Claims the pole's and the bundle's prefab slots.
        internal static void Register(PrefabsDirectory directory)
        {
            // Runs once; later directories are left alone after a pole template exists.
            if (Registered || !directory || directory.directory == null) return;
            GameObject[] prefabs = directory.directory;
            if (prefabs.Length > PoleIndex && prefabs[PoleIndex]) {
                Plugin.Log?.LogError("Prefab slot " + PoleIndex + " is used by another mod; wood poles are disabled.");
                return;
            }
            // Slot 217 gives the material and slot 120 is the base the templates are made from.
            if (prefabs.Length <= 217 || !prefabs[217] || !prefabs[120]) {
                Plugin.Log?.LogError("Lumber or painting prefab missing; wood poles are disabled.");
                return;
            }
            try {
                GameObject anchor = new GameObject("CalneNia pole template");
                // The inactive parent keeps the templates out of the scene while DontDestroyOnLoad
                // keeps them across loads.
                anchor.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(anchor);
                Material mat = prefabs[217].GetComponent<MeshRenderer>().sharedMaterial;
                GameObject template = WoodPlanks.Template(prefabs[120], anchor.transform,
                    PoleIndex + " wood pole", Mesh(2f), mat, PoleIndex, "wood pole",
                    60, Rules.PoleMass(2f));
                ShipItem item = template.GetComponent<ShipItem>();
                item.wallAttachment = true;
                // A pole's length lives in its health, so a new pole is 2 m.
                item.health = 2f;
                // Amount is kept at zero on both the pole and the bundle.
                item.amount = 0f;
                // The pole is a lever while held, so the mesh leans with it.
                MeshRenderer renderer = template.GetComponent<MeshRenderer>();
                GameObject view = new GameObject(HeldLookName);
                view.transform.SetParent(template.transform, false);
                // Stays off here; PoleHeldLook decides when it shows.
                view.SetActive(false);
                view.AddComponent<MeshFilter>().sharedMesh = Mesh(2f);
                MeshRenderer mesh = view.AddComponent<MeshRenderer>();
                mesh.sharedMaterials = renderer.sharedMaterials;
                mesh.shadowCastingMode = renderer.shadowCastingMode;
                mesh.receiveShadows = renderer.receiveShadows;
                HeldPose(view.transform, 2f);
                template.AddComponent<PoleHeldLook>();
                // Growing keeps the other slots in place; a copy of length BundleIndex + 1 reaches
                // both slots.
                if (prefabs.Length <= BundleIndex) {
                    GameObject[] grown = new GameObject[BundleIndex + 1];
                    Array.Copy(prefabs, grown, prefabs.Length);
                    directory.directory = prefabs = grown;
                }
                // The pole is set before the bundle check, so poles still work when only the
                // bundle slot is taken.
                prefabs[PoleIndex] = template;
                Template = template;
                Plugin.Log?.LogInfo("Registered wood pole (" + PoleIndex + ").");
                if (prefabs[BundleIndex]) {
                    Plugin.Log?.LogError("Prefab slot " + BundleIndex + " is used by another mod; wood pole bundles are disabled (no poles in shops).");
                    return;
                }
                GameObject bundle = WoodPlanks.Template(prefabs[120], anchor.transform,
                    BundleIndex + " wood pole bundle", BundleMesh(), mat, BundleIndex,
                    "wood pole bundle", 240, Rules.PoleBundleMass, true);
                ShipItem bundleItem = bundle.GetComponent<ShipItem>();
                bundleItem.wallAttachment = false;
                bundleItem.amount = 0f;
                prefabs[BundleIndex] = bundle;
                BundleTemplate = bundle;
                Plugin.Log?.LogInfo("Registered wood pole bundle (" + BundleIndex + ").");
            } catch (Exception e) {
                // Clears the template so IsPole stays false after a failure, even if the slot was
                // already filled.
                Template = null;
                Plugin.Log?.LogError("Wood pole registration failed; wood poles are disabled. " + e);
            }
        }

        // A pole's mesh for a length, cached by tenths of a metre: a 12-sided
        // cylinder running from the origin along -z, with a cap at each end.
        internal static Mesh Mesh(float metres)
        {
            // Lengths are cached by tenths, so 1.23 m and 1.2 m share one mesh as far as
            // PoleTenths rounds them the same.
            int tenths = Rules.PoleTenths(metres);
            Mesh cached;
            // The cache is checked with the mesh too, since a destroyed Unity mesh still sits in
            // the dictionary.
            if (meshes.TryGetValue(tenths, out cached) && cached) return cached;
            float length = tenths / 10f;
            float radius = Thickness / 2f;
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            List<float> rings = new List<float> { 0f };
            // An inner ring every 3.4 m keeps the grain UVs stepped; an 8 m pole gets rings at 0,
            // 3.4, 6.8 and 8. The 0.001 keeps a ring from landing on the end.
            for (double z = 3.4; z < length - 0.001; z += 3.4) rings.Add((float)z);
            rings.Add(length);
            // Sides + 1 columns: the seam column repeats the first so its U can differ.
            for (int i = 0; i <= Sides; i++) {
                float angle = i * 2 * Mathf.PI / Sides;
                Vector3 out1 = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                // U runs out from U0 to U0 + UWidth at half way round and back, so the two sides
                // of the seam match.
                float u = U0 + UWidth * (1f - Mathf.Abs(2f * i / Sides - 1f));
                foreach (float z in rings) {
                    v.Add(out1 * radius + (Vector3.back * z));
                    n.Add(out1);
                    uv.Add(new Vector2(u, V0 + (float)Rules.PoleGrain(z) * UvPerMetre));
                }
            }
            int ring = rings.Count;
            for (int i = 0; i < Sides; i++) {
                for (int j = 0; j < ring - 1; j++) {
                    // Each column holds ring vertices, so b is the same ring on the next column.
                    int a = i * ring + j;
                    int b = a + ring;
                    t.AddRange(new int[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            }
            // The end caps, each a fan about its centre.
            foreach (KeyValuePair<float, Vector3> cap in new[] {
                new KeyValuePair<float, Vector3>(0f, Vector3.forward),
                new KeyValuePair<float, Vector3>(-length, Vector3.back) }) {
                float z = cap.Key;
                Vector3 dir = cap.Value;
                int c = v.Count;
                v.Add(new Vector3(0f, 0f, z));
                n.Add(dir);
                uv.Add(new Vector2(0.7705f, V0 + radius * UvPerMetre));
                for (int i = 0; i < Sides; i++) {
                    float angle = i * 2 * Mathf.PI / Sides;
                    v.Add(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, z));
                    n.Add(dir);
                    uv.Add(new Vector2(U0 + (Mathf.Cos(angle) + 1f) / 2f * UWidth,
                        V0 + (Mathf.Sin(angle) + 1f) * radius * UvPerMetre));
                }
                for (int i = 0; i < Sides; i++) {
                    int a = c + 1 + i;
                    int b = c + 1 + (i + 1) % Sides;
                    // The two caps are wound opposite ways so each faces out along its normal.
                    if (z == 0f) t.AddRange(new int[] { c, a, b });
                    else t.AddRange(new int[] { c, b, a });
                }
            }
            Mesh mesh = new Mesh { name = "wood pole " + Format(length) };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            meshes[tenths] = mesh;
            return mesh;
        }

        // The bundle: four 2 m poles side by side, tied by two wire bands.
        internal static Mesh BundleMesh()
        {
            // The bundle mesh is made once and shared.
            if (bundleMesh) return bundleMesh;
            float radius = Thickness / 2f;
            float length = 2f;
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            // Builds one open tube from z0 to z1 around at; the wires get a flat UV and no caps.
            Action<Vector2, float, float, float, bool> tube = delegate (Vector2 at, float r, float z0, float z1, bool wood) {
                int c = v.Count;
                Vector2 flat = new Vector2(0.01f, 0.01f);
                for (int i = 0; i <= Sides; i++) {
                    float angle = i * 2 * Mathf.PI / Sides;
                    float u = U0 + UWidth * (1f - Mathf.Abs(2f * i / Sides - 1f));
                    Vector3 out1 = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    v.Add((Vector3)at + out1 * r + (Vector3.forward * z0));
                    n.Add(out1);
                    uv.Add(wood ? new Vector2(u, V0) : flat);
                    v.Add((Vector3)at + out1 * r + (Vector3.forward * z1));
                    n.Add(out1);
                    // z0 - z1 is the tube's length as a positive number, since z1 lies further
                    // along -z.
                    uv.Add(wood ? new Vector2(u, V0 + (z0 - z1) * UvPerMetre) : flat);
                }
                for (int i = 0; i < Sides; i++) {
                    int a = c + 2 * i;
                    t.AddRange(new int[] { a, a + 1, a + 2, a + 2, a + 1, a + 3 });
                }
                if (!wood) return; // The wires have no ends of their own
                foreach (KeyValuePair<float, Vector3> cap in new[] {
                    new KeyValuePair<float, Vector3>(z0, Vector3.forward),
                    new KeyValuePair<float, Vector3>(z1, Vector3.back) }) {
                    float z = cap.Key;
                    Vector3 dir = cap.Value;
                    int cc = v.Count;
                    v.Add((Vector3)at + Vector3.forward * z);
                    n.Add(dir);
                    uv.Add(new Vector2(0.7705f, V0 + radius * UvPerMetre));
                    for (int i = 0; i < Sides; i++) {
                        float angle = i * 2 * Mathf.PI / Sides;
                        v.Add((Vector3)at + new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z));
                        n.Add(dir);
                        uv.Add(new Vector2(U0 + (Mathf.Cos(angle) + 1f) / 2f * UWidth,
                            V0 + (Mathf.Sin(angle) + 1f) * radius * UvPerMetre));
                    }
                    for (int i = 0; i < Sides; i++) {
                        int a = cc + 1 + i;
                        int b = cc + 1 + (i + 1) % Sides;
                        if (z == z0) t.AddRange(new int[] { cc, a, b });
                        else t.AddRange(new int[] { cc, b, a });
                    }
                }
            };
            // Four poles in a 2 by 2 square, each centre one radius from the bundle's axis, so
            // they touch.
            foreach (Vector2 c in new[] {
                new Vector2(-radius, -radius),
                new Vector2(radius, -radius),
                new Vector2(radius, radius),
                new Vector2(-radius, radius) }) {
                tube(c, radius, 0f, -length, true);
            }
            // The wire bands sit 0.4 m in from each end.
            foreach (float w in new[] { -0.4f, -length + TapSeconds }) {
                // Each band is 5 cm wide, centred on w.
                tube(Vector2.zero, BundleBand, w + 0.025f, w - 0.025f, false);
            }
            Mesh mesh = new Mesh { name = "wood pole bundle" };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            bundleMesh = mesh;
            return mesh;
        }

        // Where a bundle's four poles lie, in world space.
        internal static List<Pose> BundleLayout(ShipItem bundle)
        {
            float radius = Thickness / 2f;
            // The same four centres as BundleMesh, so poles taken out lie where the bundle drew
            // them.
            return new[] { new Vector2(-radius, -radius), new Vector2(radius, -radius),
                new Vector2(radius, radius), new Vector2(-radius, radius) }
                .Select(a => new Pose(
                    bundle.transform.TransformPoint(new Vector3(a.x, a.y, 0f)),
                    bundle.transform.rotation)).ToList();
        }

        // Gives a pole a new length: its mesh, held look, colliders and mass.
        internal static void SetLength(ShipItem pole, float metres)
        {
            if (!pole) return;
            // The length is rounded by the rules before it is stored, so health always holds a
            // rounded length.
            float length = Rules.PoleLength(metres);
            pole.health = length;
            Mesh mesh = Mesh(length);
            MeshFilter filter = pole.GetComponent<MeshFilter>();
            if (filter) filter.sharedMesh = mesh;
            Transform look = pole.transform.Find(HeldLookName);
            if (look) {
                look.GetComponent<MeshFilter>().sharedMesh = mesh;
                // The held look keeps the lean it has while its length changes.
                HeldPose(look, length, Lean(pole));
            }
            BoxCollider box = pole.GetComponent<BoxCollider>();
            if (box) {
                // Both colliders follow the mesh bounds so the pole's hit box grows and shrinks
                // with it.
                box.size = mesh.bounds.size;
                box.center = mesh.bounds.center;
            }
            ItemRigidbody body = pole.itemRigidbodyC;
            BoxCollider bodyBox = body ? Fields.Get<BoxCollider>(body, "boxCol") : null;
            if (bodyBox) {
                bodyBox.size = mesh.bounds.size;
                bodyBox.center = mesh.bounds.center;
            }
            pole.mass = Rules.PoleMass(length);
            // The rigidbody's mass is refreshed only when the body exists.
            if (body && body.GetBody()) body.UpdateMass();
        }

        // Applies the length a pole carries in its health.
        internal static void ApplyLength(ShipItem pole)
        {
            SetLength(pole, pole.health);
        }

        // Where the held look sits in the hand: beside it, held a third of the
        // way along, and turned by the lean about the hand's forward axis.
        internal static void HeldLocal(float length, float lean, out Vector3 at, out Quaternion turn)
        {
            // The lean spins both the look's turn and its offset about the hand's forward.
            Quaternion spin = Quaternion.AngleAxis(-lean, Vector3.forward);
            turn = spin * Quaternion.FromToRotation(Vector3.back, HeldAxis);
            // The look sits 0.3 m to the right, pushed back along the axis by a third of its
            // length, so the hand holds it a third of the way in: 3 m puts it 1 m along.
            at = Vector3.right * 0.3f + spin * (-HeldAxis * (length / 3f));
        }

        // Puts the held look at its place in the hand for this length and lean.
        internal static void HeldPose(Transform look, float length, float lean = 0f)
        {
            Vector3 at;
            Quaternion turn;
            HeldLocal(length, lean, out at, out turn);
            look.localRotation = turn;
            look.localPosition = at;
            look.localScale = Vector3.one;
        }

        // The lean this pole is held at (0 for any other pole).
        internal static float Lean(ShipItem pole)
        {
            // One lean is kept for one pole; any other pole reads 0.
            return pole && pole == leanPole ? lean : 0f;
        }

        // How far the tilt may turn this pole: 80 deg while braced, all the way
        // round with DeftHands installed, 90 deg otherwise.
        internal static float TiltLimit(ShipItem pole)
        {
            return pole && PoleBrace.Braced == pole ? 80f
                : DeftHands.Installed ? NoTiltLimit : MaxLean;
        }

        // The tilt the pole carries: the hand's offset, within its range.
        internal static float Tilt(ShipItem pole)
        {
            // DeltaAngle first brings the offset into -180..180, so 350 counts as -10 before the
            // clamp.
            return !pole ? 0f : Mathf.Clamp(
                Mathf.DeltaAngle(0f, pole.heldRotationOffset), -TiltLimit(pole), TiltLimit(pole));
        }

        // Clears the pole's tilt and lean and puts its held look back straight.
        internal static void ResetLean(ShipItem pole)
        {
            if (!pole) return;
            if (pole == leanPole) {
                lean = 0f;
                changed = '\0';
            }
            pole.heldRotationOffset = 0f;
            Transform look = pole.transform.Find(HeldLookName);
            if (look) HeldPose(look, Length(pole));
        }

        // Takes the lean setting over, leaning this pole from zero.
        static void Own(ShipItem pole)
        {
            if (pole != leanPole) {
                leanPole = pole;
                lean = 0f;
                changed = '\0';
            }
        }

        // The held scroll tilts a pole within its TiltLimit; false keeps the
        // scroll from the game.
        internal static bool Scroll(PickupableItem item, float input)
        {
            ShipItem pole = item as ShipItem;
            // True lets the game handle the scroll for any item but a bought, held pole.
            if (!IsPole(pole) || !pole.sold || !pole.held) return true;
            Own(pole);
            changed = 't';
            float limit = TiltLimit(pole);
            float tilt = Tilt(pole) + input * DegreesPerInput;
            pole.heldRotationOffset = limit >= NoTiltLimit
                ? Mathf.DeltaAngle(0f, tilt) : Mathf.Clamp(tilt, -limit, limit);
            return false;
        }

        // Scrolling with the lean key held leans the held pole about its own
        // axis (a braced pole keeps its lean, but the scroll is still taken).
        internal static void LeanScroll(GoPointer pointer)
        {
            KeepScroll = false;
            // The test wheel is read and cleared each frame, so it is used once.
            float wheel = TestWheel;
            TestWheel = 0f;
            ShipItem pole = pointer
                ? pointer.GetHeldItem() as ShipItem : null;
            if (!IsPole(pole) || !pole.sold || !(TestLeanKey?.Invoke() ?? GameInput.GetKey(InputName.Deftless)))
                return;
            // The game's scroll axis is scaled by 25 so a notch turns the pole much like the test
            // input does.
            float input = wheel != 0f ? wheel : GameInput.GetScrollAxis() * 25f;
            if (input == 0f) return;
            // Set before the brace check, so a braced pole still swallows the scroll.
            KeepScroll = true; // The scroll goes to the lean, not the game
            if (PoleBrace.Braced == pole) return;
            Own(pole);
            changed = 'l';
            // Q reads this to tell a lean made while it was down from a length step.
            leanFrame = Time.frameCount;
            lean = LeanLimit >= NoTiltLimit
                ? Mathf.DeltaAngle(0f, lean + input * DegreesPerInput)
                : Mathf.Clamp(lean + input * DegreesPerInput, -MaxLean, MaxLean);
            Transform look = pole.transform.Find(HeldLookName);
            if (look) HeldPose(look, Length(pole), lean);
        }

        // Measures how far the hand has rolled the held pole about its own
        // axis, beyond its tilt, for SeenLean.
        internal static void SeeHeld(GoPointer pointer)
        {
            ShipItem held = pointer
                ? pointer.GetHeldItem() as ShipItem : null;
            // Braced poles are left alone; their last roll stays, and SeenLean drops it after two
            // frames.
            if (!IsPole(held) || !held.sold || PoleBrace.Braced == held) return;
            Quaternion world = pointer.transform.rotation
                * Quaternion.Euler(held.heldRotationOffset, 0f, 0f);
            // The pole's turn relative to the hand with its tilt taken out.
            Quaternion singly = Quaternion.Inverse(world) * held.transform.rotation;
            // The roll counts only while the pole's forward stays within 1 deg of the hand's;
            // otherwise it is 0.
            float roll = Vector3.Angle(singly * Vector3.forward, Vector3.forward) > 1f
                ? 0f : Vector3.SignedAngle(Vector3.up, singly * Vector3.up, Vector3.forward);
            rolledPole = held;
            // Under 0.05 deg counts as no roll, so small jitter does not move the ghost.
            otherRoll = Mathf.Abs(roll) < 0.05f ? 0f : roll;
            rolledFrame = Time.frameCount;
        }

        // The lean's range: all the way round with DeftHands installed, else
        // 90 deg each way.
        internal static float LeanLimit
        {
            get { return DeftHands.Installed ? NoTiltLimit : MaxLean; }
        }

        // The pole's lean less the roll SeeHeld measured in the last frames.
        internal static float SeenLean(ShipItem pole)
        {
            // The measured roll is used only for the pole it was taken on and only within two
            // frames of it.
            float shown = Lean(pole) - (pole && pole == rolledPole && Time.frameCount - rolledFrame <= 2
                ? otherRoll : 0f);
            return LeanLimit >= NoTiltLimit
                ? Mathf.DeltaAngle(0f, shown)
                : Mathf.Clamp(shown, -MaxLean, MaxLean);
        }

        // ", tilt +5°" or ", lean -12°" for the notices: the last way the pole
        // was turned. Nothing until it was tilted or leaned.
        internal static string AngleText(ShipItem pole, bool degreeSign)
        {
            if (!pole || pole != leanPole || changed == '\0') return "";
            // The tilt is read from the pole, the lean from the stored setting.
            int angle = Mathf.RoundToInt(changed == 't' ? Tilt(pole) : lean);
            return ", " + (changed == 't' ? "tilt " : "lean ")
                + (angle > 0 ? "+" : "") + angle + (degreeSign ? "°" : " deg");
        }

        // A straight rotation, turned by the tilt and lean: the tilt about the
        // hand's right on floors and ceilings, about the wall's horizontal
        // otherwise; the lean about the pole's own axis.
        internal static Quaternion Tipped(Vector3 normal, Quaternion straight, float tilt,
            float lean, Vector3 right)
        {
            // Nearly no turn gives back the straight rotation unchanged.
            if (Mathf.Abs(tilt) < 0.01f && Mathf.Abs(lean) < 0.01f) return straight;
            // On a surface facing mostly up or down (|y| > 0.8) the tilt axis follows the hand; on
            // walls it is the wall's horizontal.
            Vector3 axis = Mathf.Abs(normal.y) > 0.8f
                ? Vector3.ProjectOnPlane(right, normal)
                : Vector3.Cross(Vector3.up, normal);
            // The axis is flipped to point along the hand's right so a tilt turns the same way on
            // every wall.
            if (Vector3.Dot(axis, right) < 0f) axis = -axis;
            // A degenerate axis cannot make a frame, so no turn is made.
            if (axis.sqrMagnitude < 1e-6f) return straight;
            // The turns are made in a frame built from the tilt axis and the normal.
            Quaternion frame = Quaternion.LookRotation(Vector3.Cross(axis.normalized, normal), normal);
            // The tilt turns about the frame's x (the axis) and the lean about its z, then the
            // frame is undone.
            return frame * Quaternion.Euler(tilt, 0f, 0f)
                * Quaternion.AngleAxis(-lean, Vector3.forward) * Quaternion.Inverse(frame) * straight;
        }

        // Turns the game's wall aim by the held pole's tilt and lean, and
        // redraws the ghost there.
        internal static void LeanOnWall(ShipItem held)
        {
            float shown = SeenLean(held);
            float seenTilt = Tilt(held);
            // A pole aimed onto another this frame keeps that aim; this wall turn would overwrite
            // it.
            if ((Mathf.Abs(shown) < 0.01f && Mathf.Abs(seenTilt) < 0.01f)
                || !IsPole(held) || !held.held || !held.itemRigidbodyC
                || AimedPole && aimedBy == held && aimedFrame == Time.frameCount)
                return; // Nothing to turn, or already aimed onto a pole
            Transform copy = held.itemRigidbodyC.transform;
            // Turns from the held item's rotation to the rigidbody copy's.
            Quaternion toCopy = copy.rotation * Quaternion.Inverse(held.transform.rotation);
            // A held tilt lies about where it points until the offset is undone
            if (Mathf.Abs(seenTilt) >= 0.01f && !Untilted(held, copy, toCopy)) return;
            // The game found no wall, or the untilted ray found none either.
            if (!inRangeOfWall(held)) return;
            Quaternion straight = attachRot(held);
            // The wall normal points out of the attach rotation's back, so straight * back is the
            // normal.
            attachRot(held) = Tipped(straight * Vector3.back, straight, seenTilt, shown,
                toCopy * held.held.transform.right);
            try {
                setUpTargeter.Invoke(held, new object[] {
                    attachPos(held), attachRot(held), held.GetComponent<MeshFilter>().sharedMesh });
            } catch (Exception e) {
                Plugin.Log?.LogWarning("The tilted pole's ghost could not be drawn: "
                    + (e.InnerException ?? e).Message);
            }
        }

        // With the hand's offset undone, which way the copy points while held:
        // a ray along that. True once the ray found a wall; false with the
        // targeter turned off.
        static bool Untilted(ShipItem held, Transform copy, Quaternion toCopy)
        {
            float tilt = Mathf.DeltaAngle(0f, held.heldRotationOffset);
            Vector3 right = held.held.transform.right;
            // The tilt is undone about the hand's right in the copy's frame to find where the pole
            // points untilted.
            Vector3 along = Quaternion.AngleAxis(-tilt, toCopy * right) * copy.forward;
            RaycastHit hit;
            // Hits nearer than 0.1 m are skipped, and the reach is 1.3 m.
            if (Physics.Raycast(new Ray(copy.position, along), out hit, 1.3f) && hit.distance >= BundleBand) {
                attachPos(held) = hit.point;
                attachRot(held) = Quaternion.LookRotation(-hit.normal,
                    Mathf.Abs(hit.normal.y) > 0.8f
                        ? Quaternion.AngleAxis(-tilt, right) * held.transform.up : Vector3.up);
                inRangeOfWall(held) = true;
                return true;
            }
            inRangeOfWall(held) = false;
            GoPointerTargeter targeter = held.held.GetTargeter();
            // With no wall found the ghost is switched off, so no old ghost stays drawn.
            if (targeter) targeterActive(targeter) = false;
            return false;
        }

        // Aims the held item at the nearest face of a nailed pole the eye ray
        // meets within reach, if nothing else stands in the way, and draws the
        // ghost there.
        internal static void AimAtPole(ShipItem held, Ray eye)
        {
            AimedPole = null;
            // Yesterday's aim is dropped here, so OnPoleDrop only uses an aim made for this item.
            if (aimedBy == held) aimedBy = null;
            if (!held.held) return;
            ShipItem onto = null;
            float reach = AttachReach;
            Vector3 run = default(Vector3);
            // A slab test of the eye ray against each nailed pole's box in its own space; the
            // nearest entry within reach wins.
            foreach (ShipItem other in Live) {
                // Poles riding on another pole are not aimed onto.
                if (!other || other == held || !other.sold || !other.nailed || PoleCarry.Riding(other)) continue;
                BoxCollider box = other.GetComponent<BoxCollider>();
                if (!box) continue;
                Transform at = other.transform;
                Vector3 from = at.InverseTransformPoint(eye.origin) - box.center;
                Vector3 dir = at.InverseTransformDirection(eye.direction);
                Vector3 half = box.size / 2f;
                float inside = 0f;
                float outside = reach;
                int face = -1;
                float facing = 0f;
                bool missed = false;
                for (int i = 0; i < 3 && !missed; i++) {
                    // A ray parallel to an axis misses unless the eye already lies within that
                    // slab.
                    if (Mathf.Abs(dir[i]) < 1e-6f) { missed = Mathf.Abs(from[i]) > half[i]; continue; }
                    float near = (-half[i] - from[i]) / dir[i];
                    float far = (half[i] - from[i]) / dir[i];
                    if (near > far) { float swap = near; near = far; far = swap; }
                    if (near > inside) {
                        inside = near;
                        face = i;
                        // The face hit is the one facing back toward the eye.
                        facing = dir[i] > 0f ? -1f : 1f;
                    }
                    outside = Mathf.Min(outside, far);
                    missed = inside > outside;
                }
                // An eye inside the box gives no face; entries nearer than 0.1 m are skipped.
                if (missed || face < 0 || inside < BundleBand || inside >= reach) continue;
                Vector3 normal = Vector3.zero;
                normal[face] = facing;
                onto = other;
                // Later poles must be nearer than this one to win.
                reach = inside;
                run = at.TransformDirection(normal).normalized;
            }
            if (!onto) return;
            // Stops 5 cm short of the pole face so the pole's own collider is not counted.
            foreach (RaycastHit hit in Physics.RaycastAll(eye, reach - 0.05f, ~0, QueryTriggerInteraction.Ignore)) {
                Collider hitCol = hit.collider;
                if (hit.distance < BundleBand || hitCol.transform.IsChildOf(held.transform)
                    || held.itemRigidbodyC && hitCol.transform.IsChildOf(held.itemRigidbodyC.transform)
                    || hitCol.GetComponentInParent<ItemRigidbody>()
                    || hitCol.GetComponentInParent<ShipItem>())
                    continue;
                return; // something else stands between
            }
            Vector3 point = eye.GetPoint(reach);
            // On an end cap facing up or down the item's up is kept; on sides world up is used.
            Quaternion standing = Mathf.Abs(run.y) > 0.8f
                ? Quaternion.LookRotation(-run, held.transform.up)
                : Quaternion.LookRotation(-run, Vector3.up);
            // Only poles carry a tilt and lean; other items are placed straight.
            if (IsPole(held))
                standing = Tipped(run, standing, Tilt(held), SeenLean(held), held.held.transform.right);
            inRangeOfWall(held) = true;
            attachPos(held) = point;
            attachRot(held) = standing;
            AimedPole = onto;
            AimedAt = new Pose(point, standing);
            held.held.GetTargeter().DisplayTargeter(point, standing,
                held.GetComponent<MeshFilter>().sharedMesh);
            aimedBy = held;
            aimedFrame = Time.frameCount;
            aimedShip = onto.currentActualBoat;
            // The aim is stored in the boat's space so the drop lands in place while the boat
            // moves.
            if (aimedShip) aimedLocal = new Pose(aimedShip.InverseTransformPoint(point),
                Quaternion.Inverse(aimedShip.rotation) * standing);
        }

        // A pole dropped in the frame it was aimed onto a pole boards that
        // pole's boat and takes the aimed place on it, attached.
        internal static void OnPoleDrop(ShipItem pole)
        {
            // The aim holds only in the frame it was made, for the item that made it.
            if (pole != aimedBy || aimedFrame != Time.frameCount
                || !aimedShip || !pole.itemRigidbodyC)
                return;
            Transform ship = aimedShip;
            // Cleared first so the aim is used once even when boarding fails.
            aimedBy = null;
            if (pole.currentActualBoat != ship) {
                Collider link = Tarps.Link(ship)?.GetComponent<Collider>();
                if (link) try {
                    enterBoat.Invoke(pole, new object[] { link });
                } catch (Exception e) {
                    Plugin.Log?.LogWarning("A wood pole could not board her: " + (e.InnerException ?? e).Message);
                }
            }
            // Placing the pole only makes sense on the aimed boat, so a failed boarding leaves it
            // where it fell.
            if (pole.currentActualBoat != ship) return;
            pole.transform.SetPositionAndRotation(
                ship.TransformPoint(aimedLocal.position),
                ship.rotation * aimedLocal.rotation);
            // The rigidbody copy is moved to where the pole now stands before it is marked
            // attached.
            pole.itemRigidbodyC.ForceRigidbodyToWalkCol();
            pole.itemRigidbodyC.attached = true;
        }

        // On pickup, selecting, or a length that changes in hand.
        internal static string PickupNotice(ShipItem pole)
        {
            return "Wood pole " + Format(Length(pole))
                + (PoleCarry.Carries(pole) ? " (things on it: length fixed)" : " (Q/E: length)");
        }

        // Q/E: E shortens and Q lengthens the held pole by 0.1 m; a key held
        // past the tap time repeats. Nothing changes while things are on it.
        internal static void Keys(GoPointer pointer)
        {
            ShipItem pole = pointer ? pointer.GetHeldItem() as ShipItem : null;
            // Brace keys run even when this is no pole or the game is paused.
            PoleBrace.Keys(pointer, pole);
            // Leaving a held, bought, loose pole drops any repeat and any Q held.
            if (!GameState.playing || !IsPole(pole) || !pole.sold || pole.nailed) {
                repeating = KeyCode.None;
                qHeld = false;
                return;
            }
            int steps = 0;
            float now = Time.unscaledTime;
            if (Input.GetKeyDown(KeyCode.E)) {
                steps = -1;
                repeating = KeyCode.E;
                repeatAt = now + TapSeconds;
            } else if (repeating == KeyCode.E && Input.GetKey(KeyCode.E) && now >= repeatAt) {
                steps = -1;
                repeatAt = now + Thickness;
            }
            // E's repeat ends as soon as E is up.
            if (repeating == KeyCode.E && !Input.GetKey(KeyCode.E)) repeating = KeyCode.None;
            // Q steps on its release, unless it repeated or the pole was leaned
            // since it went down.
            bool qDown, qDownEdge;
            if (TestQKey != null) {
                qDown = TestQKey();
                qDownEdge = qDown && !testQWas;
                testQWas = qDown;
            } else {
                qDown = Input.GetKey(KeyCode.Q);
                qDownEdge = Input.GetKeyDown(KeyCode.Q);
                testQWas = false;
            }
            if (qDownEdge) {
                qHeld = true;
                qDownFrame = Time.frameCount;
                qBraced = PoleBrace.Braced == pole;
                qRepeated = false;
                qRepeatAt = now + TapSeconds;
                if (qBraced) steps = 1; // A braced pole steps on the press
            } else if (qHeld && qDown && now >= qRepeatAt) {
                // A repeat is held back once the pole was leaned while Q was down.
                if (qBraced || leanFrame < qDownFrame) {
                    steps = 1;
                    qRepeated = true;
                    qRepeatAt = now + Thickness;
                }
            }
            if (qHeld && !qDown) {
                // A released Q steps only if it neither repeated, braced, nor leaned.
                if (!qBraced && !qRepeated && leanFrame < qDownFrame) steps = 1;
                qHeld = false;
            }
            if (steps == 0) return;
            // The key is taken either way, but a pole carrying things keeps its length.
            if (PoleCarry.Carries(pole)) {
                Notice.Show("Length fixed: things on the pole");
                return;
            }
            float was = Length(pole);
            // Rules.PoleLength clamps the result; at either end the step gives the same length and
            // no change.
            float next = Rules.PoleLength(was + steps * BundleBand);
            if (next != was) SetLength(pole, next);
            // The notice shows at the 8 m and 0.2 m ends, even when the length did not move.
            if (next >= 8f || next <= 0.2f)
                Notice.Show("Wood pole " + Format(next) + (next >= 8f ? " (longest)" : " (shortest)"));
        }
    }
}
