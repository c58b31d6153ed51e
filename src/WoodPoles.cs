/*
 * Builds the wood pole and pole bundle prefabs and their meshes, then runs what a held pole or
 * plank does each frame: the sizing keys, the wheel's tilt, lean and spin, the held look's low
 * pose, the wall and pole aims, snapping and the drop. A pole's length and diameter step are coded
 * in the item's health, so SetShape rewrites the health, mesh, colliders and mass together. Snap
 * uses the rest normal and the aimed pole only when they were recorded in the same frame, so the
 * aim has to run before it to count. OnPoleDrop acts only in the frame the aim was made. All state
 * is static and belongs to one rod at a time, and frame counters decide when a kept aim, roll or
 * snap has gone stale.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CalneNia
{
    /// <summary>
    /// The wood pole item and its bundle: their meshes and registration, the sizing keys, the
    /// held look's angles, and the wall and snap aims of a held pole or plank.
    /// </summary>
    internal static class WoodPoles
    {
        /// <summary>
        /// The prefab directory slot the pole takes. Register gives up if another prefab already
        /// holds it, and IsPole compares WoodPlanks.Index against it.
        /// </summary>
        internal const int PoleIndex = 643;
        /// <summary>
        /// The bundle's slot, one past the pole's. Register grows the directory array to reach it
        /// when the array is shorter.
        /// </summary>
        internal const int BundleIndex = 644;

        // 8 cm across at the stock diameter.
        internal const float Thickness = .08f;

        // Eight-sided rods.
        private const int Sides = 8;

        // The largest diameter step a pole takes.
        private const int MaxDiameterSteps = Rules.PoleMaxDiameterSteps;

        // Where the bundle's rods take their wood from the texture.
        private const float UvPerMetre = Rules.PoleUvPerMetre;
        /// <summary>
        /// The bundle's wood strip in the texture starts at U0 and spans UWidth around each rod's
        /// sides. V0 is where the strip starts along the rod, and UvPerMetre sets how far V moves
        /// per metre of rod.
        /// </summary>
        private const float U0 = Rules.PoleU0;
        private const float UWidth = Rules.PoleUWidth;
        private const float V0 = Rules.PoleV0;

        /// <summary>
        /// The inactive pole prefab the game copies. It is non-null only after a successful
        /// Register, and a failure clears it again.
        /// </summary>
        internal static GameObject Template;
        internal static GameObject BundleTemplate;

        /// <summary>
        /// Used in two ways: as the radius of the bundle's bands, and as the least distance an aim,
        /// wall or obstruction hit must lie from the eye.
        /// </summary>
        internal const float BundleBand = .1f;

        /// <summary>
        /// Built once by BundleMesh and reused after that.
        /// </summary>
        private static Mesh bundleMesh;

        /// <summary>
        /// Unity's implicit bool on Template, so this is true only while the template object is
        /// alive.
        /// </summary>
        internal static bool Registered => Template;

        /// <summary>
        /// False before registration, so an item that happens to carry the same index never counts
        /// as a pole.
        /// </summary>
        internal static bool IsPole(ShipItem item) =>
            Registered && WoodPlanks.Index(item) == PoleIndex;

        /// <summary>
        /// True only when the bundle slot was free at registration and its template exists.
        /// </summary>
        internal static bool IsBundle(ShipItem item) =>
            BundleTemplate && WoodPlanks.Index(item) == BundleIndex;

        // Length and diameter steps are both coded in the item's health.
        internal static float Length(ShipItem pole) => Rules.PoleLengthOf(pole.health);

        /// <summary>
        /// Decoded by Rules from the health. Step 0 is the stock 8 cm diameter.
        /// </summary>
        internal static int DiameterSteps(ShipItem pole) => Rules.PoleDiameterSteps(pole.health);

        /// <summary>
        /// The stock Thickness scaled by the factor Rules gives for the diameter step.
        /// </summary>
        internal static float Diameter(ShipItem pole) =>
            Thickness * Rules.PoleDiameterScale(DiameterSteps(pole));

        // The length, and the diameter in centimetres when it is above the stock one.
        internal static string SizeText(ShipItem pole) =>
            Format(Length(pole)) + (DiameterSteps(pole) > 0
                ? " x " + (Diameter(pole) * 100f).ToString("F1",
                                    CultureInfo.InvariantCulture) + " cm"
                : "");

        // A pole, or a plank in end mode.
        internal static bool IsRod(ShipItem item) =>
            IsPole(item) || WoodPlanks.EndMode(item);

        /// <summary>
        /// A plank in end mode reports the plank's own length, so the held pose and rest lift treat
        /// it like a pole of that length.
        /// </summary>
        internal static float RodLength(ShipItem item) =>
            IsPole(item) ? Length(item) : WoodPlanks.Length(item);

        // Whether the item in the hand is drawn by its own held look.
        internal static bool ShowsHeldLook(ShipItem item) =>
            item && item.held && (IsRod(item) || WoodPlanks.IsPlank(item));

        // The direction the held rod bears, 15 degrees forward of upright.
        private static readonly Vector3 HeldAxis =
            new Vector3(0f, Mathf.Cos(15f * Mathf.Deg2Rad), Mathf.Sin(15f * Mathf.Deg2Rad));
        /// <summary>
        /// How far to the right of the hand the held look sits. Low also pushes the drawn bounds
        /// right until their nearest edge is at least this far out.
        /// </summary>
        internal const float HeldRight = .3f;

        /// <summary>
        /// The lean and tilt limit when DeftHands is not installed. With DeftHands the limit
        /// becomes NoTiltLimit and the angles wrap instead of clamping.
        /// </summary>
        internal const float MaxLean = 90f;

        // Degrees turned per scroll input.
        internal const float DegreesPerInput = 1.2f;

        // The angles belong to one pole at a time.
        private static ShipItem leanPole;
        /// <summary>
        /// Lean turns the rod about the hand's forward and spin turns it about its own length. Both
        /// are reset whenever Own hands them to another pole.
        /// </summary>
        private static float lean, spin;

        // The last turn's kind: 't' tilt, 's' spin or 'l' lean.
        private static char changed;

        // The tilt limit when the hand can turn the rod all the way round.
        internal const float NoTiltLimit = 180f;

        // Tells the scroll wheel this input was a turn.
        internal static bool KeepScroll;

        // Key and wheel reads for tests.
        internal static Func<bool> TestLeanKey, TestSpinKey;
        /// <summary>
        /// A wheel reading set by tests. LeanScroll uses it and clears it on every call, and falls
        /// back to the real scroll axis when it is zero.
        /// </summary>
        internal static float TestWheel;

        // The roll of the held rod about the hand, as last measured.
        private static ShipItem rolledPole;
        /// <summary>
        /// The roll in degrees found beyond the held tilt, with anything under 0.05 stored as zero.
        /// SeenLean subtracts it only within two frames of the measurement.
        /// </summary>
        private static float otherRoll;
        /// <summary>
        /// Starts far enough back that no roll counts before the first measurement.
        /// </summary>
        private static int rolledFrame = -10;

        // The frames the wheel last leaned or spun the held rod.
        private static int leanFrame = -1;
        /// <summary>
        /// Compared with the frames the size keys went down. If the wheel leaned or spun the rod
        /// after the press, the release makes no length step, so a key that also steers the wheel
        /// does not resize.
        /// </summary>
        private static int spinFrame = -1;

        // A held key repeats after this long.
        internal const float TapSeconds = .4f;
        /// <summary>
        /// Per-key state for the free rod's length keys: q for longer, e for shorter. Braced
        /// records whether the rod was braced at the press, Repeated whether a repeat already
        /// stepped so the release adds nothing, and RepeatAt when the next repeat may come.
        /// </summary>
        private static bool qHeld, qBraced, qRepeated;
        private static int qDownFrame;
        private static float qRepeatAt;
        private static bool eHeld, eBraced, eRepeated;
        private static int eDownFrame;
        private static float eRepeatAt;

        internal static Func<bool> TestQKey, TestEKey;
        /// <summary>
        /// The previous test key states. They turn a held test key into a single press edge, as the
        /// real key reads give.
        /// </summary>
        private static bool testQWas, testEWas;

        /// <summary>
        /// The farthest distance along the eye ray at which a pole or plank face can be aimed at.
        /// </summary>
        internal const float AttachReach = 2.55f;

        // The pole or plank the wall aim found, and the pose it took.
        internal static ShipItem AimedPole;
        /// <summary>
        /// Set by AimAtPole and Snap to the pose the ghost is drawn at.
        /// </summary>
        internal static Pose AimedAt;

        // The aim, held across the drop.
        private static ShipItem aimedBy;
        /// <summary>
        /// The frame the aim was made. OnPoleDrop acts only in that same frame, and LeanOnWall
        /// stands aside in it.
        /// </summary>
        private static int aimedFrame;
        private static Transform aimedShip;
        /// <summary>
        /// The aimed pose in the aimed ship's frame, so the drop can place the pole correctly even
        /// if the ship moved.
        /// </summary>
        private static Pose aimedLocal;

        /// <summary>
        /// Limits for clearing a dropped rod: DropPasses push-out passes at most, LiftSteps
        /// halvings for a rise by penetration, OverHalvings halvings after steps of OverStep for a
        /// concave mesh, LiftSpare added above twice the box's reach as the highest rise tried, and
        /// LeftInside as the depth under which the box counts as clear.
        /// </summary>
        internal const int DropPasses = 4;
        /// <summary>
        /// A bit mask of the layers the dropped body collides with. It is rebuilt only when the
        /// body's layer changes.
        /// </summary>
        private static int dropMask;
        internal const int LiftSteps = 14;
        internal const int OverHalvings = 8;
        internal const float LiftSpare = .5f;
        internal const float OverStep = .05f;
        internal const float LeftInside = .001f;

        internal static Func<bool> TestSnapKey;
        /// <summary>
        /// The rod the last snap fitted against and the kind of fit chosen. They are only set here,
        /// when a snap succeeds.
        /// </summary>
        internal static ShipItem SnappedTo;
        internal static int SnapKind;

        // The last snap's target and how it was set.
        private static ShipItem keptTarget;
        /// <summary>
        /// keptBy is the held rod the snap was made for. keptKind, keptHold and keptSide let the
        /// next frame recognise the same fit on the same target and use looser tolerances for it.
        /// </summary>
        private static ShipItem keptBy;
        private static int keptKind;
        private static int keptHold;
        private static int keptSide;

        /// <summary>
        /// Starts at -1, so no snap counts as kept before the first one.
        /// </summary>
        private static int keptFrame = -1;
        /// <summary>
        /// Cosines, sines and a tangent of two fixed angles. The tight values gate a new fit and
        /// the loose ones a fit already kept, so a snap near its edge does not flicker on and off.
        /// </summary>
        private static readonly float cosTight = (float)Math.Cos(.7853981633974483), cosLoose = (float)Math.Cos(1.1780972450961724),
            sinTight = (float)Math.Sin(.7853981633974483), sinLoose = (float)Math.Sin(1.1780972450961724),
            tanLoose = (float)Math.Tan(1.1780972450961724);

        /// <summary>
        /// The keys the test hooks are asked about. The live keys come from RodKeys.
        /// </summary>
        internal const KeyCode LongerKey = KeyCode.Q, ShorterKey = KeyCode.E;
        internal static Func<KeyCode, bool> TestLengthKey;
        /// <summary>
        /// Which direction is repeating for a pointed, attached rod: 1 for longer, -1 for shorter,
        /// 0 for none.
        /// </summary>
        private static int lengthRepeating;
        private static float lengthRepeatAt;

        // The rest normal the aim saw, asked for again by the attach.
        private static ShipItem restSeenBy;
        /// <summary>
        /// The held rod and the frame the aim saw its rest surface. The normal is used only if both
        /// match the current rod and frame.
        /// </summary>
        private static int restSeenFrame = -1;
        /// <summary>
        /// A world-space normal as the aim saw it. Snap and Attached read it only in the frame it
        /// was recorded.
        /// </summary>
        private static Vector3 restSeenNormal;

        internal const KeyCode WiderKey = KeyCode.O, NarrowerKey = KeyCode.L;
        /// <summary>
        /// Shown when a pole that carries things is asked to change its diameter.
        /// </summary>
        internal const string SizeFixed = "Diameter fixed: things on the pole";
        private static int widthRepeating;
        private static float widthRepeatAt;
        internal static Func<KeyCode, bool> TestWidthKey;

        internal const KeyCode ThickerKey = KeyCode.I, ThinnerKey = KeyCode.K;
        private static int thickRepeating;
        private static float thickRepeatAt;
        internal static Func<KeyCode, bool> TestThickKey;

        /// <summary>Every pole instance, living or dropped.</summary>
        internal static readonly HashSet<ShipItem> Live = new HashSet<ShipItem>();

        /// <summary>
        /// Pole meshes keyed by tenths + 1000 × diameter step + 100000 × texture. Keys stay
        /// distinct while tenths stay under 1000 and steps under 100, and steps are clamped to 45.
        /// </summary>
        private static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();

        // The rest normals of attached rods, in their own frame.
        private static readonly Dictionary<ShipItem, Vector3> restNormals =
            new Dictionary<ShipItem, Vector3>();

        /// <summary>
        /// A handle on the game's private targeter setup method. It is used only to redraw the
        /// ghost after LeanOnWall changes the attach pose.
        /// </summary>
        private static readonly MethodInfo setUpTargeter =
            AccessTools.Method(typeof(ShipItem), "SetUpTargeter");
        /// <summary>
        /// Holds the delegate in a type of its own, so it is built from setUpTargeter when this
        /// class is first initialised.
        /// </summary>
        private static class TargeterCall
        {
            /// <summary>
            /// Left null when the method was not found. The call in LeanOnWall sits inside a try,
            /// so a failed call only logs a warning.
            /// </summary>
            internal static readonly Action<ShipItem, Vector3, Quaternion, Mesh> Run =
                setUpTargeter == null
                    ? null
                    : AccessTools.MethodDelegate<Action<ShipItem, Vector3, Quaternion, Mesh>>(
                        setUpTargeter);
        }
        /// <summary>
        /// Field accessors into the game's private state: the targeter's active flag, the item's
        /// wall-range flag and the attach position and rotation. This file writes these to steer
        /// where the item attaches.
        /// </summary>
        private static readonly AccessTools.FieldRef<GoPointerTargeter, bool> targeterActive =
            AccessTools.FieldRefAccess<GoPointerTargeter, bool>("targeterActive");
        private static readonly AccessTools.FieldRef<ShipItem, bool> inRangeOfWall =
            AccessTools.FieldRefAccess<ShipItem, bool>("inRangeOfWall");
        private static readonly AccessTools.FieldRef<ShipItem, Vector3> attachPos =
            AccessTools.FieldRefAccess<ShipItem, Vector3>("attachPos");
        private static readonly AccessTools.FieldRef<ShipItem, Quaternion> attachRot =
            AccessTools.FieldRefAccess<ShipItem, Quaternion>("attachRot");
        /// <summary>
        /// Called by reflection in OnPoleDrop with a ship collider, to board the pole onto that
        /// ship.
        /// </summary>
        private static readonly MethodInfo enterBoat =
            AccessTools.Method(typeof(ShipItem), "EnterBoat");
        /// <summary>
        /// Doubled whenever a cast fills it, so no obstruction is missed.
        /// </summary>
        private static RaycastHit[] aimHits = new RaycastHit[32];

        /// <summary>
        /// The button the pointer is on. DropAsHeld does nothing while there is one.
        /// </summary>
        private static readonly AccessTools.FieldRef<GoPointer, GoPointerButton> pointedButton =
            AccessTools.FieldRefAccess<GoPointer, GoPointerButton>("pointedAtButton");
        /// <summary>
        /// Scratch buffers for overlap queries, grown when full. dropMaskLayer at -1 forces the
        /// first mask build.
        /// </summary>
        private static Collider[] dropHits = new Collider[16];
        private static int dropMaskLayer = -1;
        private static Collider[] overHits = new Collider[16];
        /// <summary>
        /// The frame of the last successful snap.
        /// </summary>
        internal static int SnappedFrame = -1;

        /// <summary>
        /// Parts of the game's targeter ghost that DrawNow drives directly: its object, mesh filter
        /// and renderer.
        /// </summary>
        private static readonly AccessTools.FieldRef<GoPointerTargeter, GameObject>
            targeterObject = AccessTools.FieldRefAccess<GoPointerTargeter, GameObject>(
                "targeter");
        private static readonly AccessTools.FieldRef<GoPointerTargeter, MeshFilter>
            targeterFilter = AccessTools.FieldRefAccess<GoPointerTargeter, MeshFilter>(
                "filter");
        private static readonly AccessTools.FieldRef<GoPointerTargeter, MeshRenderer>
            targeterRenderer = AccessTools.FieldRefAccess<GoPointerTargeter, MeshRenderer>(
                "renderer");
        /// <summary>
        /// The item a collision checker belongs to, read by UnblockedLook.
        /// </summary>
        private static readonly AccessTools.FieldRef<
            PickupableItemCollisionChecker, ShipItem> checkerItem =
            AccessTools.FieldRefAccess<PickupableItemCollisionChecker, ShipItem>("item");

        /// <summary>
        /// Registers the pole and the pole bundle prefabs in the game's prefab directory.
        /// </summary>
        internal static void Register(PrefabsDirectory directory)
        {
            // Runs once. A live Template makes later calls do nothing, and a missing directory
            // leaves poles unregistered.
            if (Registered || !directory || directory.directory == null)
            {
                return;
            }

            // Checks the pole slot only when the array already reaches it. A shorter array is
            // grown further down.
            if (directory.directory.Length > PoleIndex && directory.directory[PoleIndex])
            {
                Plugin.Log?.LogError($"Prefab slot {PoleIndex} is used by another mod; " +
                    "wood poles are disabled.");
                return;
            }

            // Slot 217 supplies the wood material and slot 120 the object WoodPlanks.Template
            // copies. The length check also covers index 120, and without either prefab nothing is
            // registered.
            if (directory.directory.Length <= 217 ||
                !directory.directory[217] ||
                !directory.directory[120])
            {
                Plugin.Log?.LogError("Lumber or painting prefab missing; " +
                    "wood poles are disabled.");
                return;
            }

            try
            {
                // An inactive parent kept across scene loads keeps the templates under it inactive
                // in the hierarchy, so they never act in the world and are not unloaded.
                var parent = new GameObject("CalneNia pole template");
                parent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(parent);

                var material = directory.directory[217]
                    .GetComponent<MeshRenderer>().sharedMaterial;
                // The stock pole is 2 m at diameter step 0, and its mass comes from Rules for that
                // size.
                var template = WoodPlanks.Template(directory.directory[120],
                    parent.transform, "643 wood pole", Mesh(Rules.PoleShopLength), material, PoleIndex,
                    "wood pole", Rules.PoleValue,
                    Rules.PoleMass(Rules.PoleShopLength, 0, WoodWeights.PoleLbm), false);
                var item = template.GetComponent<ShipItem>();
                item.wallAttachment = true;
                // The health carries the coded size that Length and DiameterSteps decode. It is
                // set here to the stock code.
                item.health = 2f;
                item.amount = 0f;
                var meshRenderer = template.GetComponent<MeshRenderer>();
                // The held look: the same mesh in its own renderer under the item.
                var lookObject = new GameObject(HeldLookName);
                lookObject.transform.SetParent(template.transform, false);
                // Created inactive, so the template shows only its main renderer until the look is
                // turned on.
                lookObject.SetActive(false);
                lookObject.AddComponent<MeshFilter>().sharedMesh = Mesh(Rules.PoleShopLength);
                var lookRenderer = lookObject.AddComponent<MeshRenderer>();
                // Copies the item renderer's materials and shadow settings, so the held look is
                // drawn like the pole itself.
                lookRenderer.sharedMaterials = meshRenderer.sharedMaterials;
                lookRenderer.shadowCastingMode = meshRenderer.shadowCastingMode;
                lookRenderer.receiveShadows = meshRenderer.receiveShadows;
                // Sets the look's local pose for 2 m with no lean or spin.
                HeldPose(lookObject.transform, Rules.PoleShopLength);
                template.AddComponent<PoleHeldLook>();

                // Grows the directory so the bundle slot exists. The copy keeps every existing
                // prefab at its index.
                if (directory.directory.Length <= BundleIndex)
                {
                    var extended = new GameObject[BundleIndex + 1];
                    Array.Copy(directory.directory, extended, directory.directory.Length);
                    directory.directory = extended;
                }
                directory.directory[PoleIndex] = template;
                Template = template;
                Plugin.Log?.LogInfo($"Registered wood pole ({PoleIndex}).");

                // The pole stays registered even when the bundle slot is taken. Only the bundle is
                // skipped.
                if (directory.directory[BundleIndex])
                {
                    Plugin.Log?.LogError($"Prefab slot {BundleIndex} is used by another mod; " +
                        "wood pole bundles are disabled (no poles in shops).");
                }
                else
                {
                    var bundle = WoodPlanks.Template(
                        directory.directory[120], parent.transform,
                        "644 wood pole bundle", BundleMesh(), material, BundleIndex,
                        "wood pole bundle", Rules.PoleBundleValue,
                        Rules.PoleBundleWeight(WoodWeights.PoleLbm), true);
                    var bundleItem = bundle.GetComponent<ShipItem>();
                    // A bundle never attaches to walls.
                    bundleItem.wallAttachment = false;
                    bundleItem.amount = 0f;
                    directory.directory[BundleIndex] = bundle;
                    BundleTemplate = bundle;
                    Plugin.Log?.LogInfo($"Registered wood pole bundle ({BundleIndex}).");
                }
            }
            catch (Exception e)
            {
                // Clearing Template makes Registered false again, so nothing treats items as poles
                // after a failure.
                Template = null;
                Plugin.Log?.LogError("Wood pole registration failed; " +
                    $"wood poles are disabled. {e}");
            }
        }

        /// <summary>A length in metres, to one decimal.</summary>
        internal static string Format(float metres) =>
            Rules.PoleLength(metres).ToString("F1", CultureInfo.InvariantCulture) + " m";

        /// <summary>The pole mesh at <paramref name="metres"/>, with the plain texture.</summary>
        internal static Mesh Mesh(float metres, int steps = 0) =>
            LookMesh(metres, steps, 0);

        // The pole mesh at a length, diameter step and board texture, cached by all three.
        internal static Mesh LookMesh(float metres, int steps, int texture)
        {
            // Snaps the length to whole tenths first, so lengths that are nearly equal share one
            // cached mesh.
            int tenths = Rules.PoleTenths(metres);
            steps = Mathf.Clamp(steps, 0, MaxDiameterSteps);
            // An unknown board texture falls back to the plain one, texture 0.
            if (!Rules.PoleBoard(texture)) texture = 0;
            int key = tenths + 1000 * steps + 100000 * texture;
            // A cached mesh that Unity destroyed tests false and is built again.
            if (meshes.TryGetValue(key, out var mesh) && mesh) return mesh;

            float length = tenths / 10f;
            // Half the stock Thickness, scaled by the diameter step's factor.
            float radius = Thickness * Rules.PoleDiameterScale(steps) / 2f;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            // The z distances along the rod where a ring of vertices sits, as Rules lays them out
            // for this length and texture.
            var rings = Rules.PoleRings(length, texture);
            // Sides + 1 columns: the last column repeats the first angle, so the texture seam gets
            // vertices of its own.
            for (int s = 0; s <= Sides; s++)
            {
                float a = s * 2f * Mathf.PI / Sides;
                var radial = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                // t runs 0, 1, 0 around the rod. For 8 sides, s = 0, 4 and 8 give 0, 1 and 0, so
                // the texture mirrors around the rod instead of wrapping.
                float t = 1f - Mathf.Abs(2f * s / Sides - 1f);
                foreach (float z in rings)
                {
                    // The rod starts at z = 0 and runs along -z to -length.
                    vertices.Add(radial * radius + Vector3.back * z);
                    normals.Add(radial);
                    uvs.Add(Rules.PoleUv(texture, Rules.PoleAlong(texture, z), t));
                }
            }
            // ry vertices per column, so column s starts at index s × ry.
            int ry = rings.Count;
            for (int s = 0; s < Sides; s++)
            {
                for (int r = 0; r < ry - 1; r++)
                {
                    int i = s * ry + r, j = i + ry;
                    // Two triangles per quad between neighbouring rings and columns. For ry = 2, s
                    // = 0 and r = 0 this gives (0,1,2) and (2,1,3).
                    triangles.AddRange(new[] { i, i + 1, j, j, i + 1, j + 1 });
                }
            }
            // A fan across each end.
            foreach (var (z, n) in new[] { (0f, Vector3.forward), (-length, Vector3.back) })
            {
                // c is the centre vertex of the cap and u its first rim vertex.
                int c = vertices.Count, u = c + 1;
                vertices.Add(new Vector3(0f, 0f, z));
                normals.Add(n);
                uvs.Add(Rules.PoleUv(texture, radius, .5f));
                for (int i = 0; i < Sides; i++)
                {
                    float a = i * 2f * Mathf.PI / Sides;
                    vertices.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, z));
                    normals.Add(n);
                    uvs.Add(Rules.PoleUv(texture, (Mathf.Sin(a) + 1f) * radius,
                        (Mathf.Cos(a) + 1f) / 2f));
                }
                for (int i = 0; i < Sides; i++)
                {
                    // The modulo closes the fan from the last rim vertex back to the first.
                    int p = u + i, q = u + (i + 1) % Sides;
                    // The winding is reversed at the far end, so both caps face out along their
                    // own normals.
                    triangles.AddRange(z == 0f
                        ? new[] { c, p, q }
                        : new[] { c, q, p });
                }
            }

            var result = new Mesh { name = $"wood pole {Format(length)}" +
                (steps > 0 ? " x" + Rules.PoleDiameterScale(steps).ToString("F1",
                    CultureInfo.InvariantCulture) : "") +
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
        /// The bundle: four 2 m rods, one in each corner, held by two bands.
        /// </summary>
        internal static Mesh BundleMesh()
        {
            // Built only once; later calls return the same mesh.
            if (bundleMesh) return bundleMesh;

            // h is both each rod's radius and its offset from the centre, so four rods of diameter
            // Thickness touch side by side. H is the rod length, 2 m.
            float h = Thickness / 2f, H = Rules.PoleShopLength;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            // Adds one open tube of the given radius about a corner, from z0 to z1. Wooden tubes
            // get the wood strip's UVs and end caps, and bands get one blank UV for every vertex.
            void Tube(Vector2 corner, float radius, float z0, float z1, bool wood)
            {
                int start = vertices.Count;
                // Every band vertex samples this single UV point.
                var blank = new Vector2(.01f, .01f);
                for (int s = 0; s <= Sides; s++)
                {
                    float a = s * 2f * Mathf.PI / Sides;
                    // The same 0, 1, 0 tent as on the pole, scaled into the UWidth strip.
                    float u = U0 + UWidth * (1f - Mathf.Abs(2f * s / Sides - 1f));
                    var radial = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    vertices.AddRange(new[] { (Vector3)corner + radial * radius + Vector3.forward * z0,
                        (Vector3)corner + radial * radius + Vector3.forward * z1 });
                    normals.AddRange(new[] { radial, radial });
                    uvs.AddRange(wood
                        ? new[] { new Vector2(u, V0),
                            new Vector2(u, V0 + (z0 - z1) * UvPerMetre) }
                        : new[] { blank, blank });
                }
                for (int s = 0; s < Sides; s++)
                {
                    // Two vertices per side, so each step to the next side moves two indices.
                    int i = start + 2 * s;
                    triangles.AddRange(new[] { i, i + 1, i + 2, i + 2, i + 1, i + 3 });
                }

                // Only the wooden rods get end caps.
                if (!wood) return;
                foreach (var (z, n) in new[] { (z0, Vector3.forward), (z1, Vector3.back) })
                {
                    int c = vertices.Count, u = c + 1;
                    vertices.Add(new Vector3(corner.x, corner.y, z));
                    normals.Add(n);
                    // The cap's centre takes the middle of the strip, and its rim spreads around
                    // it across UWidth and the rod's width in V.
                    uvs.Add(new Vector2(U0 + UWidth / 2f,
                        V0 + h * UvPerMetre));
                    for (int i = 0; i < Sides; i++)
                    {
                        float a = i * 2f * Mathf.PI / Sides;
                        vertices.Add((Vector3)corner + new Vector3(Mathf.Cos(a) * radius,
                            Mathf.Sin(a) * radius, z));
                        normals.Add(n);
                        uvs.Add(new Vector2(U0 + (Mathf.Cos(a) + 1f) / 2f * UWidth,
                            V0 + (Mathf.Sin(a) + 1f) * h * UvPerMetre));
                    }
                    for (int i = 0; i < Sides; i++)
                    {
                        int p = u + i, q = u + (i + 1) % Sides;
                        // The first end is wound one way and the other end the other way, so each
                        // cap faces along its own normal.
                        triangles.AddRange(z == z0
                            ? new[] { c, p, q }
                            : new[] { c, q, p });
                    }
                }
            }
            // One rod in each corner of a square of side Thickness around the bundle's axis.
            foreach (var corner in new[] { new Vector2(-h, -h), new Vector2(h, -h),
                new Vector2(h, h), new Vector2(-h, h) })
            {
                Tube(corner, h, 0f, -H, true);
            }
            // Two bands, 5 cm wide, 0.4 m in from each end.
            foreach (float z in new[] { -.4f, -H + .4f })
                Tube(Vector2.zero, BundleBand, z + .025f, z - .025f, false);

            // The bundle uses one UV channel only.
            bundleMesh = new Mesh { name = "wood pole bundle" };
            bundleMesh.SetVertices(vertices);
            bundleMesh.SetNormals(normals);
            bundleMesh.SetUVs(0, uvs);
            bundleMesh.SetTriangles(triangles, 0);
            bundleMesh.RecalculateBounds();
            bundleMesh.RecalculateTangents();
            return bundleMesh;
        }

        /// <summary>The world poses of the bundle's four rods.</summary>
        internal static List<Pose> BundleLayout(ShipItem bundle)
        {
            // Each rod's pose is its corner offset in the bundle's frame, carried into world
            // space, with the bundle's rotation. z = 0 is the bundle's end where its rods begin.
            float h = Thickness / 2f;
            return new[] { new Vector2(-h, -h), new Vector2(h, -h), new Vector2(h, h),
                new Vector2(-h, h) }
                .Select(at => new Pose(bundle.transform.TransformPoint(
                    new Vector3(at.x, at.y, 0f)), bundle.transform.rotation)).ToList();
        }

        /// <summary>Sets the length, keeping the diameter.</summary>
        internal static void SetLength(ShipItem pole, float metres)
        {
            if (pole)
            {
                // The current diameter step is kept, so only the length changes.
                SetShape(pole, metres, DiameterSteps(pole));
            }
        }

        /// <summary>
        /// Sets the length and diameter step: codes them in the health, swaps the mesh, sizes
        /// the colliders and sets the mass.
        /// </summary>
        internal static void SetShape(ShipItem pole, float metres, int steps)
        {
            if (!pole)
            {
                return;
            }

            // Snaps the requested length to the pole's allowed length, as Format shows it.
            float length = Rules.PoleLength(metres);
            steps = Mathf.Clamp(steps, 0, MaxDiameterSteps);
            // The size lives only in the health, so it is written first, before anything reads
            // Length or DiameterSteps back.
            pole.health = Rules.PoleCode(length, steps);
            var mesh = ShowLook(pole, length, steps);
            var box = pole.GetComponent<BoxCollider>();
            if (box)
            {
                // The item's box and the pickup body's box both follow the new mesh bounds, so
                // aims, snaps and drops see the new size.
                box.size = mesh.bounds.size;
                box.center = mesh.bounds.center;
            }
            var body = pole.itemRigidbodyC;
            var pickupBox = body ? Fields.Get<BoxCollider>(body, "boxCol") : null;
            if (pickupBox)
            {
                pickupBox.size = mesh.bounds.size;
                pickupBox.center = mesh.bounds.center;
            }
            // The mass comes from Rules for the new length and diameter step.
            pole.mass = Rules.PoleMass(length, steps, WoodWeights.PoleLbm);
            WoodPlanks.Float(pole);
            // The rigidbody's mass is refreshed only when a body exists.
            if (body && body.GetBody())
            {
                body.UpdateMass();
            }
        }

        internal static void ApplyLength(ShipItem pole) =>
            SetShape(pole, Length(pole), DiameterSteps(pole));

        /// <summary>
        /// Puts the mesh at the given length and diameter on the pole and its held look, with
        /// the pole's chosen texture and colour.
        /// </summary>
        internal static Mesh ShowLook(ShipItem pole, float length, int steps)
        {
            var spec = pole.GetComponent<PoleHeldLook>();
            // A texture that is not ready yet falls back to the plain texture 0. The colour is 0
            // without a PoleHeldLook.
            int texture = spec && PlankLooks.Ready(spec.texture) ? spec.texture : 0;
            int colour = spec ? spec.colour : 0;
            var mesh = LookMesh(length, steps, texture);
            var material = PlankLooks.MaterialOf(texture, colour);

            var filter = pole.GetComponent<MeshFilter>();
            if (filter)
            {
                filter.sharedMesh = mesh;
            }
            var meshRenderer = pole.GetComponent<MeshRenderer>();
            // Reassigns only when the material differs, so unchanged poles are left alone.
            if (meshRenderer && material && meshRenderer.sharedMaterial != material)
            {
                meshRenderer.sharedMaterial = material;
            }

            var look = pole.transform.Find(HeldLookName);
            if (look)
            {
                look.GetComponent<MeshFilter>().sharedMesh = mesh;
                // The held look keeps its current lean and spin. Both are zero unless this pole
                // owns the wheel's angles.
                HeldPose(look, length, Lean(pole), Spin(pole));
                var lookRenderer = look.GetComponent<MeshRenderer>();
                if (lookRenderer && material && lookRenderer.sharedMaterial != material)
                {
                    lookRenderer.sharedMaterial = material;
                }
            }
            return mesh;
        }

        /// <summary>
        /// The held look's local pose: beside the hand, bearing along <see cref="HeldAxis"/>,
        /// turned about the hand's forward by <paramref name="lean"/> and about its own axis by
        /// <paramref name="spin"/>.
        /// </summary>
        internal const string HeldLookName = "wood pole held look";
        /// <summary>
        /// Builds the held look's local pose from the length and the wheel angles. ShowLook,
        /// ResetLean, LeanScroll and DrawLow all go through it, so every path poses the look the
        /// same way.
        /// </summary>
        internal static void HeldLocal(float length, float lean, float spin,
            out Vector3 at, out Quaternion turn)
        {
            // Lean turns the whole held pose about the hand's forward axis.
            var about = Quaternion.AngleAxis(-lean, Vector3.forward);
            // The mesh runs along -z, so FromToRotation lays it onto HeldAxis, 15 degrees forward
            // of upright.
            turn = about * Quaternion.FromToRotation(Vector3.back, HeldAxis);
            // The rod's start sits a third of its length down the axis, so two thirds rise above
            // the hand. For 3 m that is 1 m below along -HeldAxis, turned by the lean, then
            // shifted 0.3 m right.
            at = Vector3.right * HeldRight + about * (-HeldAxis * (length / 3f));
            if (spin != 0f)
            {
                // Spin comes last, about the rod's own length axis, so it does not change where
                // the rod points.
                turn *= Quaternion.AngleAxis(spin, Vector3.forward);
            }
        }
        internal static void HeldPose(Transform look, float length, float lean = 0f, float spin = 0f)
        {
            HeldLocal(length, lean, spin, out var at, out var turn);
            look.localRotation = turn;
            look.localPosition = at;
            // Unit scale, so the look matches the item's mesh size.
            look.localScale = Vector3.one;
        }

        /// <summary>The drawn position lowered so the mesh's bounds stay below and to the right
        /// of the hand, or the position itself when there is no hand or mesh.</summary>
        internal static Vector3 Low(ShipItem rod, Vector3 at, Quaternion turn)
        {
            // A rod not held, or one without a mesh, keeps the position it was given.
            var held = rod && rod.held ? rod.held.transform : null;
            var filter = rod ? rod.GetComponent<MeshFilter>() : null;
            var mesh = filter ? filter.sharedMesh : null;
            if (!held || !mesh)
            {
                return at;
            }
            var up = held.up;
            var right = held.right;
            var bounds = mesh.bounds;
            // The hand's up in the mesh's frame, so Rules.Reach can measure how far the bounds
            // extend that way.
            var localUp = Quaternion.Inverse(turn) * up;
            // Moves the point down so that afterwards the mesh's highest point along the hand's up
            // is level with the hand.
            at -= up * (Vector3.Dot(at - held.position, up) + Rules.Reach(localUp,
                bounds.center, bounds.extents));
            // How far right of the hand the mesh's leftmost point lies. If that point is 0.1 m to
            // the right, the look is pushed a further 0.2 m right, up to HeldRight.
            float side = Vector3.Dot(at - held.position, right) -
                Rules.Reach(Quaternion.Inverse(turn) * -right, bounds.center, bounds.extents);
            return side < HeldRight ? at + right * (HeldRight - side) : at;
        }
        internal static void HoldLow(GoPointer pointer) =>
            DrawLow(pointer ? pointer.GetHeldItem() as ShipItem : null);

        /// <summary>
        /// Moves the held look down to its low pose, unless the rod is braced or punting.
        /// </summary>
        internal static void DrawLow(ShipItem rod)
        {
            // A braced or punting rod is left as it is, and so is anything not drawn by its held
            // look.
            if (!ShowsHeldLook(rod) || PoleBrace.Braced == rod || PoleBrace.Punting == rod)
            {
                return;
            }
            var look = rod.transform.Find(HeldLookName);
            if (!look)
            {
                return;
            }
            // A plank not in end mode shows its look at the item's own pose, only lowered and not
            // turned.
            if (!IsRod(rod))
            {
                var tip = Low(rod, rod.transform.position, rod.transform.rotation);
                // The thresholds avoid rewriting the transform when nothing has moved.
                if ((tip - look.position).sqrMagnitude > 1e-8f || look.localRotation != Quaternion.identity)
                {
                    look.SetPositionAndRotation(tip, rod.transform.rotation);
                }
                return;
            }

            // Builds the look's world pose from the same local pose HeldPose uses, then lowers
            // only the position. The rotation stays as HeldPose set it.
            HeldLocal(RodLength(rod), Lean(rod), Spin(rod), out var at, out var turn);
            var pose = Low(rod, rod.transform.TransformPoint(at), rod.transform.rotation * turn);
            if ((pose - look.position).sqrMagnitude > 1e-8f)
            {
                look.position = pose;
            }
        }

        /// <summary>What the wheel has leaned <paramref name="pole"/> by, or 0 for any other
        /// pole.</summary>
        internal static float Lean(ShipItem pole) =>
            pole && pole == leanPole ? lean : 0f;

        /// <summary>
        /// The wheel's spin for the owning pole, or 0 for any other.
        /// </summary>
        internal static float Spin(ShipItem pole) =>
            pole && pole == leanPole ? spin : 0f;

        /// <summary>How far <paramref name="pole"/> may tilt: 80 degrees while braced.</summary>
        internal static float TiltLimit(ShipItem pole) =>
            pole && PoleBrace.Braced == pole
                ? PoleBrace.MaxTilt
                : DeftHands.Installed ? NoTiltLimit : MaxLean;

        /// <summary>
        /// Reads the game's held rotation offset as a signed angle, then clamps it to the limit. An
        /// offset of 350 reads as -10.
        /// </summary>
        internal static float Tilt(ShipItem pole) => pole
            ? Mathf.Clamp(Mathf.DeltaAngle(0f, pole.heldRotationOffset),
                -TiltLimit(pole), TiltLimit(pole))
            : 0f;

        /// <summary>Back to the straight held pose.</summary>
        internal static void ResetLean(ShipItem pole)
        {
            if (!pole)
            {
                return;
            }
            // Only the owning pole's angles are stored, so for any other pole just its tilt offset
            // and look are straightened.
            if (pole == leanPole)
            {
                lean = 0f;
                spin = 0f;
                changed = '\0';
            }
            pole.heldRotationOffset = 0f;
            var look = pole.transform.Find(HeldLookName);
            if (look)
            {
                // Puts the look back to the straight pose for the rod's length.
                HeldPose(look, RodLength(pole));
            }
        }

        /// <summary>
        /// Hands the stored angles to a new pole. Calling it again with the same pole keeps them.
        /// </summary>
        private static void Own(ShipItem pole)
        {
            if (pole != leanPole)
            {
                // A different pole starts straight.
                leanPole = pole;
                lean = 0f;
                spin = 0f;
                changed = '\0';
            }
        }

        /// <summary>
        /// The scroll wheel tilts a held rod, up to the tilt limit in force. Returns whether the
        /// game's own scroll should go on.
        /// </summary>
        internal static bool Scroll(PickupableItem item, float input)
        {
            // Anything other than a sold, held rod passes to the game's own scroll.
            if (!(item is ShipItem pole) || !IsRod(pole) || !pole.sold || !pole.held)
            {
                return true;
            }
            // A punting rod takes the wheel without tilting.
            if (PoleBrace.Punting == pole)
            {
                return false;
            }
            Own(pole);
            changed = 't';
            float limit = TiltLimit(pole);
            float tilt = Tilt(pole) + input * DegreesPerInput;
            // With the 180 limit the tilt wraps, so 179 plus one input of 2 (2.4 degrees) gives
            // -178.6. Otherwise it clamps at plus or minus the limit.
            pole.heldRotationOffset = limit >= NoTiltLimit
                ? Mathf.DeltaAngle(0f, tilt)
                : Mathf.Clamp(tilt, -limit, limit);
            return false;
        }

        /// <summary>
        /// With the lean key held the wheel leans the held rod, with the spin key held it spins
        /// it about its own axis.
        /// </summary>
        internal static void LeanScroll(GoPointer pointer)
        {
            // Cleared first, so a call that returns early never tells the wheel that this input
            // was a turn.
            KeepScroll = false;
            float wheel = TestWheel;
            // The test reading is used up once, whatever happens next.
            TestWheel = 0f;
            var pole = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (!IsRod(pole) || !pole.sold)
            {
                return;
            }
            // The rotate-left control leans and rotate-right spins. Lean wins when both are held.
            bool leaning = TestLeanKey?.Invoke() ?? GameInput.GetKey(InputName.RotateLeft);
            if (!leaning && !(TestSpinKey?.Invoke() ?? GameInput.GetKey(InputName.RotateRight)))
            {
                return;
            }
            // The real scroll axis is scaled by 25, so an axis value of 0.1 gives 2.5 and turns
            // the rod 3 degrees.
            float input = wheel != 0f ? wheel : GameInput.GetScrollAxis() * 25f;
            if (input == 0f)
            {
                return;
            }
            // Set before the braced check, so a braced or punting rod still takes the wheel while
            // these keys are held, but does not turn.
            KeepScroll = true;
            if (PoleBrace.Braced == pole || PoleBrace.Punting == pole)
            {
                return;
            }
            Own(pole);
            if (leaning)
            {
                changed = 'l';
                // The frame stamps tell the size keys that the wheel steered after their press.
                leanFrame = Time.frameCount;
                lean = Turned(lean + input * DegreesPerInput);
            }
            else
            {
                changed = 's';
                spinFrame = Time.frameCount;
                spin = Turned(spin + input * DegreesPerInput);
            }
            var look = pole.transform.Find(HeldLookName);
            if (look)
            {
                // The look takes the new angles at once.
                HeldPose(look, RodLength(pole), lean, spin);
            }
        }

        /// <summary>
        /// Wraps to ±180 when DeftHands is installed, and clamps to ±90 otherwise.
        /// </summary>
        private static float Turned(float degrees) =>
            LeanLimit >= NoTiltLimit
                ? Mathf.DeltaAngle(0f, degrees)
                : Mathf.Clamp(degrees, -MaxLean, MaxLean);

        /// <summary>Measures how far the held rod is rolled about the pointer's forward, beyond
        /// its held tilt.</summary>
        internal static void SeeHeld(GoPointer pointer)
        {
            // Braced rods and anything other than a sold rod in the hand are not measured.
            var pole = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (!IsRod(pole) || !pole.sold || PoleBrace.Braced == pole)
            {
                return;
            }
            // The rod's rotation relative to the pointer with the held tilt removed. Whatever is
            // left is extra rotation.
            var relative = Quaternion.Inverse(pointer.transform.rotation *
                Quaternion.Euler(pole.heldRotationOffset, 0f, 0f)) * pole.transform.rotation;
            // Roll is measured only while the rod's forward still lines up with the pointer's
            // within 1 degree. Otherwise it counts as 0.
            float roll = Vector3.Angle(relative * Vector3.forward, Vector3.forward) > 1f
                ? 0f
                : Vector3.SignedAngle(Vector3.up, relative * Vector3.up, Vector3.forward);
            if (!ReferenceEquals(rolledPole, pole))
            {
                rolledPole = pole;
            }
            // Rolls under 0.05 degrees count as none. The frame stamp limits how long SeenLean
            // uses the value.
            otherRoll = Mathf.Abs(roll) < .05f ? 0f : roll;
            rolledFrame = Time.frameCount;
        }

        /// <summary>
        /// 180 with DeftHands, 90 without, used by Turned for both lean and spin.
        /// </summary>
        internal static float LeanLimit => DeftHands.Installed ? NoTiltLimit : MaxLean;

        /// <summary>The lean less the roll measured in the last two frames.</summary>
        internal static float SeenLean(ShipItem pole) =>
            Turned(Lean(pole) - (pole && pole == rolledPole &&
                Time.frameCount - rolledFrame <= 2 ? otherRoll : 0f));

        /// <summary>The last turn's kind and degrees as text, or empty.</summary>
        internal static string AngleText(ShipItem pole, bool degreeSign)
        {
            // Gives text such as ", tilt +12°" or ", lean -3 deg", with no plus sign on zero or a
            // negative value.
            if (!Angle(pole, out var kind, out var value))
            {
                return "";
            }
            return ", " + (kind == 't' ? "tilt " : kind == 's' ? "spin " : "lean ") +
                (value > 0 ? "+" : "") + value + (degreeSign ? "°" : " deg");
        }

        internal static bool Angle(ShipItem pole, out char kind, out int v)
        {
            kind = '\0';
            v = 0;
            // Only the owning pole that has been turned since its last reset reports an angle.
            if (!pole || pole != leanPole || changed == '\0')
            {
                return false;
            }
            kind = changed;
            // Tilt is read back from the game's offset, while spin and lean come from the stored
            // values. All are rounded to whole degrees.
            v = Mathf.RoundToInt(changed == 't' ? Tilt(pole) : changed == 's' ? spin : lean);
            return true;
        }

        /// <summary>
        /// The pose <paramref name="straight"/> turned by the held spin, tilt and lean, about a
        /// frame standing on the surface <paramref name="normal"/>.
        /// </summary>
        internal static Quaternion Tipped(Vector3 normal, Quaternion straight, float tilt,
            float lean, float spin, Vector3 right)
        {
            // Spin turns about the rod's own length first, so the tilt and lean that follow carry
            // it with them.
            if (Mathf.Abs(spin) >= .01f)
            {
                straight *= Quaternion.AngleAxis(spin, Vector3.forward);
            }
            if (Mathf.Abs(tilt) < .01f && Mathf.Abs(lean) < .01f)
            {
                return straight;
            }
            Vector3 across;
            // On a floor-like surface (|normal.y| above 0.8) the hand's right, flattened onto the
            // surface, is the tilt axis. On a wall the horizontal line across the wall is used,
            // flipped to the hand's side.
            if (Mathf.Abs(normal.y) > .8f)
            {
                across = Vector3.ProjectOnPlane(right, normal);
            }
            else
            {
                across = Vector3.Cross(Vector3.up, normal);
                if (Vector3.Dot(across, right) < 0f)
                {
                    across = -across;
                }
            }
            // A degenerate axis leaves only the spin applied.
            if (across.sqrMagnitude < 1e-6f)
            {
                return straight;
            }
            // A frame standing on the surface with up along the normal and right along the tilt
            // axis. Tilt turns about that right axis and lean about its forward, and the result is
            // mapped back onto the straight pose.
            var frame = Quaternion.LookRotation(Vector3.Cross(across.normalized, normal),
                normal);
            return frame * Quaternion.Euler(tilt, 0f, 0f) *
                Quaternion.AngleAxis(-lean, Vector3.forward) * Quaternion.Inverse(frame) *
                straight;
        }

        /// <summary>How far the rod's centre sits off a surface with the given normal.</summary>
        internal static float RestLift(ShipItem rod, Quaternion turn, Vector3 normal)
        {
            // Anything that is not a rod gets no lift.
            if (!IsRod(rod))
            {
                return 0f;
            }
            // How far the rod's width and thickness axes face the surface. Rules turns them into
            // the distance from the surface to the centre: round with equal radii for a pole, a
            // box of half width by half thickness for a plank.
            float across = Vector3.Dot(turn * Vector3.right, normal);
            float along = Vector3.Dot(turn * Vector3.up, normal);
            return IsPole(rod)
                ? Rules.RestLift(across, along, Diameter(rod) / 2f, Diameter(rod) / 2f,
                    round: true)
                : Rules.RestLift(across, along, WoodPlanks.Width(rod) / 2f,
                    WoodPlanks.Thick(rod) / 2f, round: false);
        }

        /// <summary>Applies the held tilt, lean and spin to the game's wall attach pose, lifts
        /// it off the wall and redraws the ghost.</summary>
        internal static void LeanOnWall(ShipItem held)
        {
            // Uses the lean minus any measured roll, so the ghost matches what the hand shows.
            float lean = SeenLean(held);
            float tilt = Tilt(held);
            float spin = Spin(held);
            // Nothing to add when there is no angle, and nothing to redo when AimAtPole already
            // set the pose this frame.
            if (Mathf.Abs(lean) < .01f && Mathf.Abs(tilt) < .01f &&
                Mathf.Abs(spin) < .01f || !IsRod(held) || !held.held ||
                !held.itemRigidbodyC || AimedPole && aimedBy == held &&
                aimedFrame == Time.frameCount)
            {
                return;
            }
            // The rigidbody copy's transform. toCopy carries directions from the item's frame to
            // the copy's.
            var copy = held.itemRigidbodyC.transform;
            var toCopy = copy.rotation * Quaternion.Inverse(held.transform.rotation);
            // With a tilt, the wall is looked for again along the untilted forward. If none is
            // found there, the wall aim ends.
            if (Mathf.Abs(tilt) >= .01f && !Untilted(held, copy, toCopy))
            {
                return;
            }
            // Past this point the game's own wall aim has set the attach pose that is adjusted
            // below.
            if (!inRangeOfWall(held))
            {
                return;
            }
            var turn = attachRot(held);
            // The attach rotation faces into the wall, so its back is the wall's outward normal.
            var normal = turn * Vector3.back;
            attachRot(held) = Tipped(normal, turn, tilt, lean, spin, toCopy * held.held.transform.right);
            // Lifts the pose out by the new pose's rest lift, so the rod touches the wall instead
            // of sinking into it.
            attachPos(held) += normal * RestLift(held, attachRot(held), normal);
            // Recorded so that Snap and Attached in this frame use this normal.
            SeeRest(held, normal);
            try
            {
                // Redraws the ghost at the changed pose through the game's own setup.
                TargeterCall.Run(held, attachPos(held), attachRot(held),
                    held.GetComponent<MeshFilter>().sharedMesh);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("The tilted pole's ghost could not be drawn: " +
                    (e.InnerException ?? e).Message);
            }
        }

        /// <summary>
        /// Casts along the untilted forward for the wall; on a hit sets the attach pose from it,
        /// else takes the rod out of wall range and hides the ghost.
        /// </summary>
        private static bool Untilted(ShipItem held, Transform copy, Quaternion toCopy)
        {
            // The held tilt as a signed angle, so it can be turned back.
            float angle = Mathf.DeltaAngle(0f, held.heldRotationOffset);
            var across = held.held.transform.right;
            // Turns the copy's forward back by the tilt about the hand's right, giving the
            // direction the untilted rod would point.
            var ray = Quaternion.AngleAxis(-angle, toCopy * across) * copy.forward;
            // Reaches 1.3 m. A hit nearer than BundleBand (0.1 m) counts as no wall.
            if (Physics.Raycast(new Ray(copy.position, ray), out var hit, 1.3f) &&
                hit.distance >= BundleBand)
            {
                attachPos(held) = hit.point;
                // On a floor- or ceiling-like hit the up is the rod's up turned back by the tilt; on
                // a wall it is world up.
                attachRot(held) = Quaternion.LookRotation(-hit.normal,
                    Mathf.Abs(hit.normal.y) > .8f
                        ? Quaternion.AngleAxis(-angle, across) * held.transform.up
                        : Vector3.up);
                inRangeOfWall(held) = true;
                return true;
            }
            // No wall: clears the range flag and hides the ghost by turning the targeter off.
            inRangeOfWall(held) = false;
            var targeter = held.held.GetTargeter();
            if (targeter)
            {
                targeterActive(targeter) = false;
            }
            return false;
        }

        /// <summary>A nailed item, or an attached wall-attaching one.</summary>
        internal static bool SnapTarget(ShipItem t) =>
            t.nailed || (t.wallAttachment && t.itemRigidbodyC && t.itemRigidbodyC.attached);

        /// <summary>
        /// The eye ray against one pole's or plank's box: the nearest face entered within
        /// <paramref name="near"/> becomes the target.
        /// </summary>
        private static void Consider(ShipItem pole, ShipItem held, Ray eye,
            bool snapping, ref ShipItem target, ref float near, ref Vector3 normal)
        {
            // Skips the held rod, unsold items and riders, and anything not nailed unless snapping
            // also lets attached wall items count.
            if (!pole || pole == held || !pole.sold ||
                !pole.nailed && (!snapping || !SnapTarget(pole)) ||
                PoleCarry.Riding(pole))
            {
                return;
            }
            var box = pole.GetComponent<BoxCollider>();
            if (!box)
            {
                return;
            }
            var at = pole.transform;
            // Works in the box's own frame, so the slab test runs along its axes.
            var origin = at.InverseTransformPoint(eye.origin) - box.center;
            var direction = at.InverseTransformDirection(eye.direction);
            var half = box.size / 2f;
            // Slab test: entry becomes the latest of the three entering distances and exit the
            // earliest leaving one, capped at near, so only boxes closer than the best so far can
            // pass.
            float entry = 0f, exit = near;
            int face = -1;
            float entrySign = 0f;
            bool miss = false;
            for (int i = 0; i < 3 && !miss; i++)
            {
                // A ray parallel to a slab misses unless its origin lies between that slab's
                // faces.
                if (Mathf.Abs(direction[i]) < 1e-6f)
                {
                    miss = Mathf.Abs(origin[i]) > half[i];
                    continue;
                }
                float a = (-half[i] - origin[i]) / direction[i];
                float b = (half[i] - origin[i]) / direction[i];
                if (a > b)
                {
                    (a, b) = (b, a);
                }
                if (a > entry)
                {
                    entry = a;
                    face = i;
                    // The face entered faces against the ray. Moving along +x the ray enters the
                    // -x face, whose normal sign is -1.
                    entrySign = direction[i] > 0f ? -1f : 1f;
                }
                exit = Mathf.Min(exit, b);
                miss = entry > exit;
            }
            // face < 0 means entry never moved off 0, so the eye started inside the box. Hits
            // nearer than BundleBand are ignored, as in the wall cast.
            if (miss || face < 0 || entry < BundleBand || entry >= near)
            {
                return;
            }
            var axis = Vector3.zero;
            axis[face] = entrySign;
            target = pole;
            near = entry;
            // The face axis carried back into world space gives the face's outward normal.
            normal = at.TransformDirection(axis).normalized;
        }

        /// <summary>Aims the held item at a pole or plank under the eye: sets the attach pose
        /// against the face it hits and draws the ghost there.</summary>
        internal static void AimAtPole(ShipItem held, Ray eye)
        {
            ShipItem best = null;
            float near = AttachReach;
            var surface = default(Vector3);
            // A rod not in a hand finds nothing, and that clears the aim.
            if (held.held)
            {
                best = AimTarget(held, eye, out near, out surface);
            }
            if (AimedPole != best)
            {
                AimedPole = best;
            }
            if (!best)
            {
                // Forgets the aim only if it was this rod's, so the drop cannot replay a stale
                // pose.
                if (aimedBy == held)
                {
                    aimedBy = null;
                }
                return;
            }
            // The point where the eye ray meets the face.
            var at = eye.GetPoint(near);
            // Faces into the surface. On a floor-like face the up follows the item's own up, so
            // the rod keeps its heading; elsewhere it uses world up.
            var turn = Mathf.Abs(surface.y) > .8f
                ? Quaternion.LookRotation(-surface, held.transform.up)
                : Quaternion.LookRotation(-surface, Vector3.up);
            if (IsRod(held))
            {
                // A rod also takes the held angles and is lifted off the face by its rest lift.
                turn = Tipped(surface, turn, Tilt(held), SeenLean(held), Spin(held),
                    held.held.transform.right);
                at += surface * RestLift(held, turn, surface);
                SeeRest(held, surface);
            }
            // Turns the game's wall state on, so OnPoleDrop and AttachesAnyway treat the rod as in
            // range.
            inRangeOfWall(held) = true;
            attachPos(held) = at;
            attachRot(held) = turn;
            AimedAt = new Pose(at, turn);
            // Draws the ghost at the aimed pose with the item's current mesh.
            held.held.GetTargeter().DisplayTargeter(at, turn,
                held.GetComponent<MeshFilter>().sharedMesh);
            if (aimedBy != held)
            {
                aimedBy = held;
            }
            aimedFrame = Time.frameCount;
            var ship = best.currentActualBoat;
            if (aimedShip != ship)
            {
                aimedShip = ship;
            }
            // Stores the pose relative to the ship, so OnPoleDrop can replay it on a ship that
            // moves.
            if (ship)
            {
                aimedLocal = new Pose(ship.InverseTransformPoint(at),
                    Quaternion.Inverse(ship.rotation) * turn);
            }
        }

        // The nearest pole or plank face under the eye, unless something other than an item
        // lies in front of it.
        private static ShipItem AimTarget(ShipItem held, Ray eye,
            out float near, out Vector3 normal)
        {
            ShipItem target = null;
            near = AttachReach;
            normal = default(Vector3);
            // Holding the snap key lets Consider count attached wall items as well as nailed ones.
            bool snapping = TestSnapKey?.Invoke() ?? RodKeys.SnapHeld();
            foreach (var each in Live)
            {
                Consider(each, held, eye, snapping, ref target, ref near, ref normal);
            }
            foreach (var each in WoodPlanks.Live)
            {
                Consider(each, held, eye, snapping, ref target, ref near, ref normal);
            }
            if (!target)
            {
                return null;
            }
            // Casts over the stretch before the face, stopping OverStep (5 cm) short of it so the
            // target's own face is not counted.
            int count = Physics.RaycastNonAlloc(eye, aimHits, near - OverStep, Rules.PointerMask,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it doubles and casts again until the hits
            // fit.
            while (count == aimHits.Length)
            {
                aimHits = new RaycastHit[count * 2];
                count = Physics.RaycastNonAlloc(eye, aimHits, near - OverStep, Rules.PointerMask,
                    QueryTriggerInteraction.Ignore);
            }
            for (int i = 0; i < count; i++)
            {
                var hit = aimHits[i];
                var collider = hit.collider;
                // Any collider in between that belongs to no item, lies beyond BundleBand and is
                // not part of the held item blocks the aim.
                if (hit.distance >= BundleBand &&
                    !collider.transform.IsChildOf(held.transform) &&
                    (!held.itemRigidbodyC ||
                        !collider.transform.IsChildOf(held.itemRigidbodyC.transform)) &&
                    !collider.GetComponentInParent<ItemRigidbody>() &&
                    !collider.GetComponentInParent<ShipItem>())
                {
                    return null;
                }
            }
            return target;
        }

        /// <summary>The pole just dropped from an aim this frame: board it onto the aimed ship
        /// and set it at the aimed pose.</summary>
        internal static void OnPoleDrop(ShipItem pole)
        {
            // Only the rod aimed in this very frame, still in wall range, with a body and an aimed
            // ship, is placed.
            if (pole != aimedBy || aimedFrame != Time.frameCount || !aimedShip ||
                !pole.itemRigidbodyC || !inRangeOfWall(pole))
            {
                return;
            }
            var ship = aimedShip;
            // Used up, so a second drop in the same frame does nothing.
            aimedBy = null;
            if (pole.currentActualBoat != ship)
            {
                // Boards the pole through the collider that Tarps.Link returns for the ship. A
                // failed call only logs a warning.
                var box = WaterEntry.Tarps.Link(ship)?.GetComponent<Collider>();
                if (box)
                {
                    try
                    {
                        enterBoat.Invoke(pole, new object[] { box });
                    }
                    catch (Exception e)
                    {
                        Plugin.Log?.LogWarning("A wood pole could not board the ship: " +
                            (e.InnerException ?? e).Message);
                    }
                }
            }
            // If boarding did not happen, the pole is left where the game put it.
            if (pole.currentActualBoat != ship)
            {
                return;
            }
            // Turns the ship-local pose back into world space at the ship's current place.
            pole.transform.SetPositionAndRotation(ship.TransformPoint(aimedLocal.position),
                ship.rotation * aimedLocal.rotation);
            pole.itemRigidbodyC.ForceRigidbodyToWalkCol();
            // Marks the body as attached once it is moved onto the walking collider.
            pole.itemRigidbodyC.attached = true;
        }

        /// <summary>
        /// Leaves a dropped loose rod where its held look was, lifted clear of what it would
        /// go into.
        /// </summary>
        internal static void DropAsHeld(ShipItem rod)
        {
            // Only a sold rod drawn by its held look, not braced and not dropped onto a button, is
            // placed as held.
            if (!ShowsHeldLook(rod) || !rod.sold || PoleBrace.Braced == rod ||
                pointedButton(rod.held))
            {
                return;
            }
            var copy = rod.itemRigidbodyC;
            // Only a loose drop: not attached, in an inventory slot, in a box or in a stove.
            if (!copy || copy.attached || copy.GetCurrentInventorySlot() ||
                copy.GetCurrentBox() || copy.inStove)
            {
                return;
            }
            var look = rod.transform.Find(HeldLookName);
            if (!look)
            {
                return;
            }
            var tip = new Pose(look.position, look.rotation);
            // PoleCarry gets the hand's up in the look's frame before the look is reset.
            PoleCarry.Dropped(rod,
                Quaternion.Inverse(tip.rotation) * rod.held.transform.up);
            // The look goes back to the item's origin, since the item itself now takes the look's
            // pose.
            look.localPosition = Vector3.zero;
            look.localRotation = Quaternion.identity;
            WoodPallets.Place(rod, tip);
            var ship = rod.currentActualBoat;
            var deck = rod.currentWalkCol;
            // On a ship's deck the lift runs along the deck's up; otherwise along world up.
            var up = ship && deck
                ? deck.up
                : Vector3.up;
            var lift = DropClear(copy, up);
            // A zero lift means the rod stands clear where it is.
            if (lift == Vector3.zero)
            {
                return;
            }
            if (ship && deck)
            {
                // DropClear works in the space of the walking copy under the deck. This carries
                // the lift into the ship's orientation, where the item itself lives.
                lift = ship.rotation * (Quaternion.Inverse(deck.rotation) * lift);
            }
            WoodPallets.Place(rod, new Pose(tip.position + lift, tip.rotation));
        }

        /// <summary>
        /// How far the body's box must move to stand clear of what it overlaps: raised along
        /// <paramref name="up"/> over each solid it pierces, then pushed out.
        /// </summary>
        private static Vector3 DropClear(ItemRigidbody copy, Vector3 up)
        {
            // Without the body's box nothing can be measured, so no lift is given.
            var box = PoleBrace.boxCol(copy);
            if (!box)
            {
                return Vector3.zero;
            }
            // The layers the body collides with.
            int layer = copy.gameObject.layer;
            // Each layer the body's layer does not ignore gets a bit in the mask.
            if (layer != dropMaskLayer)
            {
                dropMask = 0;
                for (int other = 0; other < 32; other++)
                {
                    if (!Physics.GetIgnoreLayerCollision(layer, other))
                    {
                        dropMask |= 1 << other;
                    }
                }
                dropMaskLayer = layer;
            }
            var copyTransform = copy.transform;
            var at = copyTransform.position;
            var turn = copyTransform.rotation;
            var half = box.size * .5f;
            var player = Refs.charController;
            var playerBody = player ? player.transform : null;
            var item = copy.GetShipItem();
            // How far the box reaches along up from its centre. Rises are tried up to twice that
            // plus LiftSpare, so a reach of 0.05 allows 0.6 m.
            float reach = Rules.Reach(Quaternion.Inverse(turn) * up, Vector3.zero, half);
            float ceiling = 2 * reach + LiftSpare;

            // atStart is the rise needed over solids the player stands above, and over the rise
            // needed over every solid. The push-out starts from the first and may fall back to the
            // second.
            float atStart = 0f;
            float over = 0f;

            // How far the player's feet stand above the box's lowest point.
            float headroom = player
                ? Vector3.Dot(playerBody.TransformPoint(player.center +
                    Vector3.down * (player.height * .5f)), up) + player.stepOffset -
                    Vector3.Dot(at + turn * box.center, up) + reach
                : 0f;
            {
                // First pass over every solid: how far up the box must rise to clear each one.
                var count = DropOverlap(box, at, turn, half);
                for (var i = 0; i < count; i++)
                {
                    var each = dropHits[i];
                    if (!Solid(each, box, playerBody, item))
                    {
                        continue;
                    }
                    // A concave mesh is tested by stepping with overlap tests; other solids by
                    // halving on penetration.
                    float depth = each is MeshCollider { convex: false }
                        ? RiseOver(box, at, turn, half, each, up, ceiling)
                        : Rise(box, at, turn, each, up, ceiling);
                    // over keeps the largest rise any solid needs.
                    over = Mathf.Max(over, depth);
                    // A solid the box no longer pierces when raised to the player's feet counts
                    // toward atStart.
                    if (headroom > 0f && !Into(box, at + up * headroom, turn, each))
                    {
                        atStart = Mathf.Max(atStart, depth);
                    }
                }
            }
            // Pushes out from the start rise, then measures what depth is left.
            var passed = Passes(box, at + up * atStart, turn, half, playerBody, item);
            float atInside = Inside(box, passed, turn, half, playerBody, item);
            // If the box is still inside and the full rise is larger, it also tries from there and
            // keeps that result only when it ends shallower.
            if (atInside > LeftInside && over > atStart)
            {
                var taller = Passes(box, at + up * over, turn, half, playerBody, item);
                if (Inside(box, taller, turn, half, playerBody, item) < atInside)
                {
                    passed = taller;
                }
            }
            // The result is an offset from where the body stands now.
            return passed - copyTransform.position;
        }

        /// <summary>
        /// Pushes the box out of every solid it pierces, up to <see cref="DropPasses"/> times.
        /// </summary>
        private static Vector3 Passes(BoxCollider box, Vector3 at, Quaternion turn,
            Vector3 half, Transform player, ShipItem held)
        {
            // Each pass moves the box by every solid's penetration in turn, and stops early once a
            // pass moves nothing.
            for (int pass = 0; pass < DropPasses; pass++)
            {
                int count = DropOverlap(box, at, turn, half);
                bool moved = false;
                for (int i = 0; i < count; i++)
                {
                    var each = dropHits[i];
                    if (Solid(each, box, player, held) &&
                        Physics.ComputePenetration(box, at, turn, each,
                            each.transform.position, each.transform.rotation,
                            out var direction, out float depth) && depth >= .0001f)
                    {
                        // Pierces under 0.1 mm are ignored.
                        at += direction * depth;
                        moved = true;
                    }
                }
                if (!moved)
                {
                    break;
                }
            }
            return at;
        }

        /// <summary>
        /// How deep the box pierces the deepest solid it overlaps.
        /// </summary>
        private static float Inside(BoxCollider box, Vector3 at, Quaternion turn,
            Vector3 half, Transform player, ShipItem held)
        {
            // Zero when the box pierces no solid at all.
            var count = DropOverlap(box, at, turn, half);
            float depth = 0f;
            for (var i = 0; i < count; i++)
            {
                var each = dropHits[i];
                if (Solid(each, box, player, held) &&
                    Physics.ComputePenetration(box, at, turn, each,
                        each.transform.position, each.transform.rotation,
                        out _, out float over) && over > depth)
                {
                    depth = over;
                }
            }
            return depth;
        }

        /// <summary>
        /// Whether the box overlaps <paramref name="each"/>.
        /// </summary>
        private static bool Overlaps(BoxCollider box, Vector3 at, Quaternion turn,
            Vector3 half, Collider each)
        {
            // Has its own buffer, because RiseOver is called inside loops over dropHits that must
            // not be overwritten.
            var count = Physics.OverlapBoxNonAlloc(at + turn * box.center, half, overHits,
                turn, dropMask, QueryTriggerInteraction.Ignore);
            if (count == overHits.Length)
            {
                overHits = new Collider[count * 2];
                count = Physics.OverlapBoxNonAlloc(at + turn * box.center, half,
                    overHits, turn, dropMask, QueryTriggerInteraction.Ignore);
            }
            for (var i = 0; i < count; i++)
            {
                if (overHits[i] == each)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The least rise, found in <see cref="OverStep"/> steps and then by bisection, at which
        /// the box no longer overlaps the concave mesh <paramref name="each"/>; 0 when it does
        /// not overlap or stays in within <paramref name="rise"/>.
        /// </summary>
        private static float RiseOver(BoxCollider box, Vector3 at, Quaternion turn,
            Vector3 half, Collider each, Vector3 up, float rise)
        {
            if (!Overlaps(box, at, turn, half, each))
            {
                return 0f;
            }
            // low at -1 marks that no clear height has been found yet.
            float high = 0f, low = -1f;
            // Steps of OverStep (5 cm) up to the allowed rise with LeftInside of slack, so a rise
            // of 0.6 tries 0.05 up to 0.6.
            for (int step = 1; step * OverStep <= rise + LeftInside; step++)
            {
                float probe = step * OverStep;
                if (!Overlaps(box, at + up * probe, turn, half, each))
                {
                    low = probe;
                    break;
                }
                high = probe;
            }
            // Still overlapping at the highest rise tried: no rise is given.
            if (low < 0f)
            {
                return 0f;
            }
            // Eight halvings shrink the 5 cm gap to about 0.2 mm, and low always stays a clear
            // height.
            for (int i = 0; i < OverHalvings; i++)
            {
                float mid = (high + low) * .5f;
                if (Overlaps(box, at + up * mid, turn, half, each))
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }
            }
            return low;
        }

        private static int DropOverlap(BoxCollider box, Vector3 at, Quaternion turn,
            Vector3 half)
        {
            // The box's world centre is its position plus the rotated collider centre.
            var count = Physics.OverlapBoxNonAlloc(at + turn * box.center, half, dropHits,
                turn, dropMask, QueryTriggerInteraction.Ignore);
            if (count == dropHits.Length)
            {
                dropHits = new Collider[count * 2];
                count = Physics.OverlapBoxNonAlloc(at + turn * box.center, half,
                    dropHits, turn, dropMask, QueryTriggerInteraction.Ignore);
            }
            return count;
        }

        /// <summary>What counts against the pose: not the box itself, not a boat, not the
        /// player; a collider that is no item, or another item that is a snap target.</summary>
        private static bool Solid(Collider c, BoxCollider box, Transform player, ShipItem held)
        {
            // Null colliders, the box itself, boat-tagged colliders and the player never count.
            if (!c || c == box || c.CompareTag("Boat") || player && c.transform.IsChildOf(player))
            {
                return false;
            }
            var body = c.GetComponentInParent<ItemRigidbody>();
            var item = body ? body.GetShipItem() : c.GetComponentInParent<ShipItem>();
            // A collider that belongs to no item counts. An item counts only if it is another sold
            // snap target that is not riding.
            return !body && !item || item && item != held && item.sold &&
                SnapTarget(item) && !PoleCarry.Riding(item);
        }

        /// <summary>Whether the box pierces <paramref name="c"/>.</summary>
        private static bool Into(BoxCollider box, Vector3 at, Quaternion turn, Collider c)
        {
            return Physics.ComputePenetration(box, at, turn, c, c.transform.position,
                c.transform.rotation, out _, out float depth) && depth >= .0001f;
        }

        /// <summary>
        /// The least rise, by bisection, at which the box stops piercing <paramref name="c"/>;
        /// 0 when it does not pierce it or still does at <paramref name="rise"/>.
        /// </summary>
        private static float Rise(BoxCollider box, Vector3 at, Quaternion turn, Collider c,
            Vector3 up, float rise)
        {
            // Returns 0 when the box is already clear, or when even the full rise still pierces.
            if (!Into(box, at, turn, c) || Into(box, at + up * rise, turn, c))
            {
                return 0f;
            }
            float high = 0f, low = rise;
            // Fourteen halvings of 0.6 m leave a gap under 0.04 mm, and low always stays clear.
            for (int i = 0; i < LiftSteps; i++)
            {
                float next = (high + low) * .5f;
                if (Into(box, at + up * next, turn, c))
                {
                    high = next;
                }
                else
                {
                    low = next;
                }
            }
            return low;
        }

        private static void Unsnap()
        {
            // Drops only the kept target. The other kept fields are overwritten by the next snap.
            if ((object)keptTarget != null)
            {
                keptTarget = null;
            }
        }

        /// <summary>
        /// While the snap key is held, sets the held rod's attach pose to the best fit against
        /// a nearby pole or plank.
        /// </summary>
        internal static void Snap(ShipItem held)
        {
            // Snapping needs the snap key, a held rod in wall range, and no brace or punt.
            if (!(TestSnapKey?.Invoke() ?? RodKeys.SnapHeld()) ||
                !held.held || !inRangeOfWall(held) || !IsRod(held) ||
                PoleBrace.Braced == held || PoleBrace.Punting == held)
            {
                Unsnap();
                return;
            }
            var targeter = held.held.GetTargeter();
            var box = held.GetComponent<BoxCollider>();
            // Without an active targeter there is no aimed pose to improve on.
            if (!targeter || !targeterActive(targeter) || !box)
            {
                Unsnap();
                return;
            }
            // A snap kept from another rod or more than a frame ago is dropped.
            if (keptBy != held || keptFrame < Time.frameCount - 1)
            {
                Unsnap();
            }
            // The pose the targeter shows now, set by the aim or by the game.
            var aimed = PoleGhost.activeRot(targeter);
            var aimedPos = PoleGhost.activePos(targeter);
            // Prefers the rest normal the aim recorded this frame, carried from the attach
            // rotation's frame into the shown one. Otherwise it uses the shown pose's back.
            var seenNormal = restSeenBy == held && restSeenFrame == Time.frameCount
                ? aimed * (Quaternion.Inverse(attachRot(held)) * restSeenNormal)
                : aimed * Vector3.back;
            var normal = seenNormal.normalized;
            bool round = IsPole(held);
            // Whether a snap is kept from the last frame; a kept one gets looser tolerances.
            bool incumbent = keptTarget;
            var heldPiece = new SnapPiece(aimedPos, aimed, box.center, box.size, 2, round);
            // Whether the held rod stands on end. Rules judges this from how closely its length
            // axis lines up with the normal, given the kept kind.
            bool stood = Rules.SnapStandsUp(Mathf.Abs(Vector3.Dot(heldPiece.Z, normal)),
                incumbent ? keptKind : Rules.SnapNone);
            // The pole or plank the aim showed on this frame. A fit against that one is built
            // around its face.
            var displayed = aimedBy == held && aimedFrame == Time.frameCount && AimedPole
                ? AimedPole
                : null;
            // The displayed target counts only if it is the same type as the held rod.
            var meetTarget = displayed && IsPole(displayed) == round ? displayed : null;

            var back = aimed * Vector3.back;
            // The point on the surface under the rod's centre.
            var foot = aimedPos - normal * RestLift(held, aimed, normal);
            var laid = stood ? aimed : Laid(aimed, normal, round);
            // A lying rod takes the laid pose, lifted by that pose's own rest lift.
            var layAt = stood ? aimedPos : foot + normal * RestLift(held, laid, normal);
            var displayBounds = default(SnapPiece);
            bool displayHas = false;
            if (displayed)
            {
                var displayedBox = displayed.GetComponent<BoxCollider>();
                if (displayedBox)
                {
                    var pose = displayed.transform;
                    displayBounds = new SnapPiece(pose.position, pose.rotation,
                        displayedBox.center, displayedBox.size, 2, IsPole(displayed));
                    displayHas = true;
                }
            }
            // A bound on how far the held piece can reach from the aimed point. Each target adds
            // its own span, so far ones are skipped with one distance test.
            float hereBound = box.center.magnitude + 2 * heldPiece.H.magnitude +
                .75f * (stood ? 1f + tanLoose : 1);
            ShipItem target = null;
            int tarKind = Rules.SnapNone, tarHold = Rules.HoldNone, tarSide = 0;
            var tarPose = default(Pose);
            float tarScore = float.MaxValue;
            // Poles fit against poles and planks against planks.
            var rest = round ? Live : WoodPlanks.Live;
            foreach (var each in rest)
            {
                if (!each || each == held || !each.sold || !SnapTarget(each) ||
                    PoleCarry.Riding(each))
                {
                    continue;
                }
                var poleTransform = each.transform;
                float reach = hereBound + Span(each, round);
                if ((poleTransform.position - aimedPos).sqrMagnitude > reach * reach)
                {
                    continue;
                }
                var poleBox = each.GetComponent<BoxCollider>();
                if (!poleBox)
                {
                    continue;
                }
                // A round or end-mode target's length runs along its axis 2; other planks use axis
                // 0.
                bool thin = round || WoodPlanks.EndMode(each);
                bool mine = each == keptTarget;
                bool meet = each == meetTarget;
                var there = new SnapPiece(poleTransform.position,
                    poleTransform.rotation, poleBox.center, poleBox.size,
                    thin ? 2 : 0, round);

                int kind;
                int hold = Rules.HoldNone, side = 0;
                Pose wanted;
                // Targets other than the displayed one: lying beside it, as a pole post, or as a
                // plank standing.
                if (!meet)
                {
                    kind = !stood
                        ? Lying(box, laid, layAt, normal, there, round, mine, out wanted)
                        : round
                            ? Post(held, box, aimed, back, foot, normal, there, mine,
                                out wanted)
                            : Standing(held, box, aimed, back, foot, normal, there, thin,
                                mine, out wanted, out hold);
                }
                else if (!stood)
                {
                    // The displayed target with the rod lying: across or along its side.
                    kind = FrameLying(held, box, aimed, aimedPos, normal, there, thin,
                        round, mine, out wanted, out hold, out side);
                }
                else
                {
                    // Standing on the displayed target: its end face first, then its side.
                    kind = EndFace(held, aimed, normal, there, thin, round, mine, out wanted,
                        out hold);
                    if (kind == Rules.SnapNone)
                    {
                        kind = FrameSquare(held, box, aimed, foot, normal, there, round, mine,
                            out wanted, out hold);
                    }
                }
                // A target that is not the displayed one must also keep the piece on the displayed
                // item's face.
                if (kind == Rules.SnapNone || !meet && displayHas &&
                    !StaysOn(displayBounds, normal, wanted, box, round))
                {
                    continue;
                }
                // The lowest score wins. Rules scores the kind, a preference for the kept kind on
                // the kept target, and the distance moved within the surface.
                float score = Rules.SnapScore(kind, mine && kind == keptKind,
                    Vector3.ProjectOnPlane(wanted.position - aimedPos, normal).sqrMagnitude);
                if (score >= tarScore)
                {
                    continue;
                }
                tarScore = score;
                target = each;
                tarKind = kind;
                tarHold = hold;
                tarSide = side;
                tarPose = wanted;
            }
            if (!target)
            {
                Unsnap();
                return;
            }

            // Replaces the attach pose and ghost with the best fit.
            attachPos(held) = tarPose.position;
            attachRot(held) = tarPose.rotation;
            AimedAt = tarPose;
            targeter.DisplayTargeter(tarPose.position, tarPose.rotation,
                PoleGhost.activeMesh(targeter));
            var ship = target.currentActualBoat;
            if (aimedBy != held)
            {
                aimedBy = held;
            }
            if (aimedShip != ship)
            {
                aimedShip = ship;
            }
            aimedFrame = Time.frameCount;
            // Stores the fit in the ship's frame, as AimAtPole does, for the drop.
            if (ship)
            {
                aimedLocal = new Pose(ship.InverseTransformPoint(tarPose.position),
                    Quaternion.Inverse(ship.rotation) * tarPose.rotation);
            }

            if (keptTarget != target)
            {
                keptTarget = target;
            }
            if (keptBy != held)
            {
                keptBy = held;
            }
            if (SnappedTo != target)
            {
                SnappedTo = target;
            }
            // Recorded so the next frame can recognise the same fit and hold it with looser
            // tolerances.
            keptKind = tarKind;
            keptHold = tarHold;
            keptSide = tarSide;
            keptFrame = Time.frameCount;
            SnapKind = tarKind;
            SnappedFrame = Time.frameCount;
        }
        /// <summary>
        /// The farthest a target can reach from its centre: its length plus its cross-section.
        /// </summary>
        private static float Span(ShipItem t, bool pole)
        {
            if (pole)
            {
                return Length(t) + Diameter(t);
            }
            var shape = WoodPlanks.Shape(t);
            return Rules.PlankLength(shape.length) + Rules.PlankWidth(shape) +
                Rules.PlankThick(shape.thick);
        }

        /// <summary>The pose laid flat along the surface with normal <paramref name="n"/>,
        /// rolled to the rod's own roll rule.</summary>
        private static Quaternion Laid(Quaternion turn, Vector3 n, bool round)
        {
            // The rod's length runs along its back, and it is flattened onto the surface.
            var stretch = turn * Vector3.back;
            var along = Vector3.ProjectOnPlane(stretch, n);
            // A rod pointing straight into the surface has no direction to lay along, so it is
            // left unchanged.
            if (along.sqrMagnitude < 1e-6f)
            {
                return turn;
            }
            along.Normalize();
            var levelled = Quaternion.FromToRotation(stretch, along) * turn;
            // Rolls about the length by the angle Rules picks from the current angle between the
            // rod's up and the normal.
            return Quaternion.AngleAxis(Rules.RodRoll(
                Vector3.SignedAngle(levelled * Vector3.up, n, along), round, Rules.HoldNone), along) * levelled;
        }

        // Whether the piece at the pose stays on the face of the displayed one.
        private static bool StaysOn(SnapPiece face, Vector3 n, Pose pose, BoxCollider hb,
            bool round)
        {
            // Finds the face axis most in line with the normal. The other two span the face.
            int axis = 0;
            float best = Mathf.Abs(Vector3.Dot(face.X, n));
            for (int j = 1; j < 3; j++)
            {
                float dot = Mathf.Abs(Vector3.Dot(face.Axis(j), n));
                if (dot > best)
                {
                    best = dot;
                    axis = j;
                }
            }
            var s = face.Axis((axis + 1) % 3);
            var d = face.Axis((axis + 2) % 3);
            var piece = new SnapPiece(pose.position, pose.rotation, hb.center, hb.size, 2, round);
            var delta = piece.C - face.C;
            // Rules checks the offsets within the face against both pieces' half extents.
            return Rules.OnFace(Vector3.Dot(delta, s), Vector3.Dot(delta, d),
                face.Support(s), face.Support(d), piece.Support(s), piece.Support(d));
        }

        /// <summary>Lying on the same surface as a target lying along it.</summary>
        private static int Lying(BoxCollider hb, Quaternion laid, Vector3 pivot,
            Vector3 n, SnapPiece tp, bool round, bool mine, out Pose pose)
        {
            pose = default;
            // Kept kinds 1, 2 and 4 on the same target use the loose tolerances.
            var loose = mine && (keptKind == Rules.SnapBeside || keptKind == Rules.SnapEnds ||
                keptKind == Rules.SnapSquare);
            var along = tp.Axis(tp.k);
            float edge = Vector3.Dot(along, n);
            // The target must lie nearly along the surface: its length may face the normal no more
            // than the tight or loose sine allows.
            if (Mathf.Abs(edge) > (loose ? sinLoose : sinTight))
            {
                return Rules.SnapNone;
            }
            var piece = new SnapPiece(pivot, laid, hb.center, hb.size, 2, round);
            float depart = Vector3.Dot(piece.C - tp.C, n);
            // Both pieces must sit at about the same height above the surface.
            if (Mathf.Abs(depart) >= Mathf.Max(tp.Support(n), piece.Support(n)))
            {
                return Rules.SnapNone;
            }
            // Here lengthwise is the target's length flattened onto the surface, and stretch runs
            // across it within the surface.
            var lengthwise = (along - n * edge).normalized;
            var stretch = Vector3.Cross(n, lengthwise);
            var between = pivot - tp.C;
            var offset = piece.C - pivot;
            float laidAngle = Vector3.SignedAngle(piece.Z, lengthwise, n);
            float snapAlong = Vector3.Dot(between, lengthwise);
            float snapAcross = Vector3.Dot(between, stretch);
            float otherAlong = Vector3.Dot(offset, lengthwise);
            float otherAcross = Vector3.Dot(offset, stretch);
            // Rules picks a placement and returns the turn and the offsets to keep along and
            // across the target.
            int kind = Rules.SnapPlace(laidAngle, snapAlong, snapAcross,
                otherAlong, otherAcross,
                tp.Support(lengthwise), tp.Support(stretch),
                piece.Support(piece.Z), piece.Support(Vector3.Cross(n, piece.Z)),
                !round, loose ? Rules.SnapGap * Rules.SnapLetGo : Rules.SnapGap,
                loose ? Rules.SnapTurn * Rules.SnapLetGo : Rules.SnapTurn, out float turn,
                out float keepAlong, out float keepAcross,
                loose && keptKind == Rules.SnapSquare);
            // A kept fit that no longer matches is tried again at the tight tolerance.
            if (loose && kind != keptKind)
            {
                // A kept snap that no longer holds is tried again at the tight tolerance.
                kind = Rules.SnapPlace(laidAngle, snapAlong, snapAcross,
                    otherAlong, otherAcross,
                    tp.Support(lengthwise), tp.Support(stretch),
                    piece.Support(piece.Z), piece.Support(Vector3.Cross(n, piece.Z)),
                    !round, Rules.SnapGap, Rules.SnapTurn, out turn, out keepAlong, out keepAcross, false);
            }
            if (kind != Rules.SnapNone)
            {
                // Moves by the difference between the kept and current offsets, and turns about
                // the surface normal.
                pose = new Pose(pivot + lengthwise * (keepAlong - snapAlong) +
                    stretch * (keepAcross - snapAcross), Quaternion.AngleAxis(turn, n) * laid);
            }
            return kind;
        }

        /// <summary>A pole standing on its end beside a target pole standing up.</summary>
        private static int Post(ShipItem held, BoxCollider hb, Quaternion turn, Vector3 back,
            Vector3 foot, Vector3 n, SnapPiece tp, bool mine, out Pose pose)
        {
            pose = default;
            // A kept kind 5 uses the loose tolerances.
            var loose = mine && keptKind == Rules.SnapPosts;
            // The target's length, pointed away from the surface.
            var dir = Vector3.Dot(tp.Z, n) < 0f ? -tp.Z : tp.Z;
            if (Vector3.Dot(dir, n) < (loose ? cosLoose : cosTight))
            {
                return Rules.SnapNone;
            }
            // Stands the held rod parallel to the target.
            var rotation = Quaternion.FromToRotation(back, dir) * turn;
            var lift = RestLift(held, rotation, n);
            var half = hb.size / 2f;
            var whereTo = foot + n * lift;
            var layout = whereTo + rotation * hb.center - tp.C;
            // Rules finds the move that puts the rod beside the target. The allowed gap is the sum
            // of the radii, with a loose or tight tolerance, and its height may differ by the two
            // half lengths.
            if (!Rules.PostBeside(layout, dir, n, tp.H.x + half.x,
                loose ? Rules.SnapGap * Rules.SnapLetGo : Rules.SnapGap, tp.H.z + half.z, out var move))
            {
                return Rules.SnapNone;
            }
            pose = new Pose(whereTo + move, rotation);
            return Rules.SnapPosts;
        }

        /// <summary>A plank standing on its end beside a target standing up.</summary>
        private static int Standing(ShipItem held, BoxCollider hb, Quaternion turn,
            Vector3 back, Vector3 foot, Vector3 n, SnapPiece tp, bool end, bool mine,
            out Pose pose, out int hold)
        {
            pose = default;
            hold = Rules.HoldNone;
            // A kept kind 9 uses the loose tolerances.
            var loose = mine && keptKind == Rules.SnapStanding;
            var along = tp.Axis(tp.k);
            var dir = Vector3.Dot(along, n) < 0f ? -along : along;
            if (Vector3.Dot(dir, n) < (loose ? cosLoose : cosTight))
            {
                return Rules.SnapNone;
            }
            var rotation = Quaternion.FromToRotation(back, dir) * turn;
            // spread is the target's wide axis: axis 1 unless the target is in end mode.
            var spread = tp.Axis(!end ? 1 : 0);
            var across = Vector3.Cross(dir, spread);
            float stand = RestLift(held, rotation, n);
            var layout = foot + n * stand + rotation * hb.center - tp.C;
            // Removes the part along the target's length, so only the offset in its cross-section
            // counts.
            layout -= dir * Vector3.Dot(layout, dir);
            float flat = Vector3.SignedAngle(rotation * Vector3.right, spread, dir);
            float throughUp = Vector3.Dot(layout, spread);
            float throughAcross = Vector3.Dot(layout, across);
            // Rules picks the roll and the offsets that keep the plank flush with the target's
            // cross-section.
            var place = Rules.SnapPlace(flat, throughUp, throughAcross, 0f, 0f,
                tp.Support(spread), tp.Support(across),
                hb.size.x / 2f, hb.size.y / 2f, true, loose ? Rules.SnapGap * Rules.SnapLetGo : Rules.SnapGap,
                loose ? Rules.SnapTurn * Rules.SnapLetGo : Rules.SnapTurn, out float roll, out float keepUp, out float keepAcross,
                loose && keptHold == Rules.HoldSquare);
            if (place == Rules.SnapNone)
            {
                return place;
            }
            var rolled = Quaternion.AngleAxis(roll, dir) * rotation;
            var whereTo = foot + n * RestLift(held, rolled, n);
            var settle = (whereTo + rolled * hb.center) - tp.C;
            // Slides along the surface onto the kept offsets. It fails when the plank would leave
            // the target's length plus its own half length.
            if (!Rules.SlideOnSurface(settle,
                spread * keepUp + across * keepAcross - (settle - dir * Vector3.Dot(settle, dir)),
                dir, n, tp.Support(along) + hb.size.z / 2f, out var land))
            {
                return Rules.SnapNone;
            }
            pose = new Pose(whereTo + land, rolled);
            // hold is 2 when Rules returned placement 4, else 1. A kept hold of 2 asks Rules for
            // that placement again.
            hold = place == Rules.SnapSquare ? Rules.HoldSquare : Rules.HoldParallel;
            return Rules.SnapStanding;
        }

        /// <summary>
        /// Standing on the end face of a target whose length runs along the normal.
        /// </summary>
        private static int EndFace(ShipItem held, Quaternion turn, Vector3 n, SnapPiece tp,
            bool end, bool pole, bool mine, out Pose pose, out int hold)
        {
            pose = default;
            hold = Rules.HoldNone;
            // Only when the target's length lies within about 2.6 degrees of the normal.
            if (Mathf.Abs(Vector3.Dot(tp.Axis(tp.k), n)) < .999f)
            {
                return Rules.SnapNone;
            }
            var back = turn * Vector3.back;
            // Stands the held rod on its end, facing out along the normal.
            var face = Quaternion.FromToRotation(back, n) * turn;
            var along = tp.Axis(!end ? 1 : 0);
            along = (along - n * Vector3.Dot(along, n)).normalized;
            float throughFlat = Vector3.SignedAngle(face * Vector3.right, along, n);
            float keepFlat = Rules.RodRoll(throughFlat, pole,
                mine && keptKind == Rules.SnapEndFace ? keptHold : Rules.HoldNone);
            face = Quaternion.AngleAxis(keepFlat, n) * face;
            // The pose sits on the end face's centre, lifted by its rest lift.
            pose = new Pose(tp.C + n * tp.Support(n) + n * RestLift(held, face, n), face);
            // A pole has no hold.
            if (!pole)
            {
                // A plank records how its roll was kept, for the next frame.
                hold = Rules.HoldOf(throughFlat, keepFlat);
            }
            return Rules.SnapEndFace;
        }

        /// <summary>Standing on its end on the side of a target lying across the normal,
        /// flush within its face.</summary>
        private static int FrameSquare(ShipItem held, BoxCollider hb, Quaternion turn,
            Vector3 foot, Vector3 n, SnapPiece tp, bool round, bool mine, out Pose pose,
            out int hold)
        {
            pose = default;
            hold = Rules.HoldNone;
            var surf = tp.Axis(tp.k);
            // The target's length must lie in the surface, within 0.01 of square to the normal.
            if (Mathf.Abs(Vector3.Dot(surf, n)) > .01f)
            {
                return Rules.SnapNone;
            }
            var across = Vector3.Cross(n, surf);
            var face = Quaternion.FromToRotation(turn * Vector3.back, n) * turn;
            float throughFlat = Vector3.SignedAngle(face * Vector3.right, surf, n);
            float keptFlat = Rules.RodRoll(throughFlat, round,
                mine && keptKind == Rules.SnapFrameSquare ? keptHold : Rules.HoldNone);
            face = Quaternion.AngleAxis(keptFlat, n) * face;
            var tilted = new SnapPiece(Vector3.zero, face, hb.center, hb.size, 2, round);
            // The rod's centre offset within the surface, so the foot stays where the aim put it.
            var offset = Vector3.ProjectOnPlane(face * hb.center, n);
            var within = tp.C + n * tp.Support(n);
            var whereTo = foot + offset;
            var settle = whereTo - within;
            float lengthWise = Vector3.Dot(settle, surf);
            float widthWise = Vector3.Dot(settle, across);
            float recessLen = tp.Support(surf);
            float recessWid = tp.Support(across);
            float meetLen = tilted.Support(surf);
            float meetWid = tilted.Support(across);
            // The rod must fit within the target's face along its length and across it. A kept
            // kind 6 allows 1.5 × OverStep.
            var flushNow = Rules.FlushOn(lengthWise, recessLen, meetLen, OverStep * (mine && keptKind == Rules.SnapFrameSquare ? Rules.SnapLetGo : 1f),
                out var fall);
            if (!flushNow || !Rules.FlushOn(widthWise, recessWid, meetWid, OverStep * (mine && keptKind == Rules.SnapFrameSquare ? Rules.SnapLetGo : 1f),
                out var over))
            {
                return Rules.SnapNone;
            }
            // Placed on the face at the flush offsets, lifted by its rest lift.
            pose = new Pose(within + surf * fall + across * over - offset + n * RestLift(held, face, n),
                face);
            if (!round)
            {
                hold = Rules.HoldOf(throughFlat, keptFlat);
            }
            return Rules.SnapFrameSquare;
        }

        /// <summary>Lying on the side of a target lying across the normal: square across it
        /// (7), or along it (8).</summary>
        private static int FrameLying(ShipItem held, BoxCollider hb, Quaternion turn,
            Vector3 at, Vector3 n, SnapPiece tp, bool end, bool round, bool mine,
            out Pose pose, out int hold, out int edgeSide)
        {
            pose = default;
            hold = Rules.HoldNone;
            edgeSide = 0;
            var surf = tp.Axis(tp.k);
            if (Mathf.Abs(Vector3.Dot(surf, n)) > .01f)
            {
                return Rules.SnapNone;
            }
            // A kept kind 7 or 8 uses the loose tolerances and the kept hold.
            var pinned = mine && (keptKind == Rules.SnapFrameBeside ||
                keptKind == Rules.SnapFrameFace);
            int kept = pinned ? keptHold : Rules.HoldNone;
            var across = tp.Axis(!end ? 1 : 0);
            var stretch = tp.Axis(end ? 1 : 2);
            // stretch becomes whichever cross axis of the target is narrower.
            if (tp.Support(stretch) > tp.Support(across))
            {
                stretch = across;
            }
            var back = turn * Vector3.back;
            var whereTo = at - n * RestLift(held, turn, n);
            float sideTol = OverStep * (pinned ? Rules.SnapLetGo : 1f);
            float recess = tp.Support(surf);
            float lengthDot = Vector3.Dot(back, surf);
            // A round rod always fits across; a plank only when the narrow axis is not facing the
            // normal.
            bool fitsAcross = round || Mathf.Abs(Vector3.Dot(n, stretch)) < .99f;
            // When Rules' HeldSquare rejects the angle between the rod and the target's length,
            // the rod is first turned onto that axis (kind 7).
            if (fitsAcross && !Rules.HeldSquare(
                Mathf.Acos(Mathf.Min(1f, Mathf.Abs(lengthDot))) * Mathf.Rad2Deg, kept))
            {
                var onto = lengthDot < 0f ? -surf : surf;
                var face = Quaternion.FromToRotation(back, onto) * turn;
                float flat = Vector3.SignedAngle(face * Vector3.right, n, onto);
                face = Quaternion.AngleAxis(Rules.RodRoll(flat, round, Rules.HoldNone), onto) * face;
                var layout = new SnapPiece(Vector3.zero, face, hb.center, hb.size, 2, round);
                var inset = whereTo + n * RestLift(held, face, n) + face * hb.center - tp.C;
                var side = Vector3.Cross(surf, n);
                float insetAlong = Vector3.Dot(inset, surf);
                float recessSide = tp.Support(side);
                float meetSide = layout.Support(side);
                float sideShift = 0f;
                if (!Rules.FlushOn(insetAlong, recess, layout.Support(surf), sideTol, out var fall))
                {
                    return Rules.SnapNone;
                }
                // A plank narrower than the target sits flush to one of its edges.
                if (!round && Mathf.Abs(recessSide - meetSide) > .0001f)
                {
                    // Rules chooses the edge from the side the rod sits on, keeping the kept side
                    // for a kept kind 7.
                    edgeSide = Rules.EdgeSide(Vector3.Dot(at + turn * hb.center - tp.C, side),
                        mine && keptKind == Rules.SnapFrameBeside ? keptSide : 0);
                    sideShift = edgeSide * Mathf.Abs(recessSide - meetSide);
                }
                // Rests on top of the target, both supports stacked along the normal, shifted
                // flush.
                pose = new Pose(tp.C + n * (tp.Support(n) + layout.Support(n)) + surf * fall +
                    side * sideShift - face * hb.center, face);
                hold = Rules.HoldParallel;
                return Rules.SnapFrameBeside;
            }
            // A rod pointing into the surface cannot be laid.
            if (Vector3.ProjectOnPlane(back, n).sqrMagnitude < 1e-6f)
            {
                return Rules.SnapNone;
            }
            var laid = Laid(turn, n, round);
            float throughFlat = Vector3.SignedAngle(laid * Vector3.back, surf, n);
            // Rules picks the roll from the angle to the target's length.
            float keepFlat = Rules.HeldRoll(throughFlat, fitsAcross ? Rules.HoldSquare : kept);
            laid = Quaternion.AngleAxis(keepFlat, n) * laid;
            var layoutFinal = new SnapPiece(Vector3.zero, laid, hb.center, hb.size, 2, round);
            var tape = whereTo + n * RestLift(held, laid, n) + laid * hb.center - tp.C;
            var straddle = Vector3.Cross(n, surf);
            float throughAcross = Vector3.Dot(tape, surf);
            float throughPerp = Vector3.Dot(tape, straddle);
            float perp = tp.Support(straddle);
            float layoutWid = layoutFinal.Support(surf);
            float meetPerp = layoutFinal.Support(straddle);
            if (!Rules.FlushOn(throughAcross, recess, layoutWid, sideTol, out var slide) ||
                !Rules.FlushOn(throughPerp, perp, meetPerp, sideTol, out var over))
            {
                return Rules.SnapNone;
            }
            pose = new Pose(tp.C + n * (tp.Support(n) + layoutFinal.Support(n)) +
                surf * slide + straddle * over - laid * hb.center, laid);
            // The hold records how the roll was kept, for the next frame.
            hold = Rules.HoldOf(throughFlat, keepFlat);
            return Rules.SnapFrameFace;
        }

        /// <summary>
        /// Draws the ghost of a held pole or plank at the targeter's active pose, or hides it
        /// when the targeter is off.
        /// </summary>
        internal static void DrawNow(ShipItem held)
        {
            int index = WoodPlanks.Index(held);
            // Items of other indexes, or not in a hand, are left to the game.
            if ((index != PoleIndex && index != WoodPlanks.PlankIndex) || !held.held)
            {
                return;
            }
            var targeter = held.held.GetTargeter();
            if (!targeter)
            {
                return;
            }
            var ghostRenderer = targeterRenderer(targeter);
            var ghost = targeterObject(targeter);
            if (!ghostRenderer || !ghost)
            {
                return;
            }
            // With the targeter off, the ghost's renderer is hidden.
            if (!targeterActive(targeter))
            {
                if (ghostRenderer.enabled)
                {
                    ghostRenderer.enabled = false;
                }
                return;
            }
            var mesh = PoleGhost.activeMesh(targeter);
            var filter = targeterFilter(targeter);
            if (filter && filter.sharedMesh != mesh)
            {
                filter.sharedMesh = mesh;
            }
            // Poses the ghost at the targeter's active pose and draws it.
            ghost.transform.SetPositionAndRotation(PoleGhost.activePos(targeter),
                PoleGhost.activeRot(targeter));
            if (!ghostRenderer.enabled)
            {
                ghostRenderer.enabled = true;
            }
            PoleGhost.Draw(targeter);
        }

        /// <summary>
        /// Whether a held pole or plank in wall range attaches even when obstructed.
        /// </summary>
        internal static bool AttachesAnyway(ShipItem item) =>
            item && item.held && item.sold &&
            (IsPole(item) || WoodPlanks.IsPlank(item)) && PoleBrace.Braced != item &&
            inRangeOfWall(item);
        internal static void UnblockedLook(PickupableItemCollisionChecker checker)
        {
            // Acts only while the checker sees collisions. A rod that attaches anyway loses its
            // red blocked outline.
            if (checker.collisions <= 0)
            {
                return;
            }
            var item = checkerItem(checker);
            if (AttachesAnyway(item))
            {
                item.enableRedOutline = false;
            }
        }

        internal static void UnblockedDrop(GoPointer pointer)
        {
            var item = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (AttachesAnyway(item) && item.colChecker)
            {
                // Lets the game drop the rod even though the checker sees it blocked.
                item.colChecker.allowObstructedDropping = true;
            }
        }

        /// <summary>
        /// A pole carrying things says its size is fixed; otherwise the notice names the length and
        /// diameter keys.
        /// </summary>
        internal static string PickupNotice(ShipItem pole) =>
            $"Wood pole {SizeText(pole)}" + (PoleCarry.Carries(pole)
                ? " (things on it: size fixed)"
                : " (" + RodKeys.LengthPair(true) + ": length, " +
                    RodKeys.WidthPair(true) + ": diameter)");

        /// <summary>
        /// The held rod's size keys. A braced rod steps on the press and repeats while held; a
        /// free rod steps on release, or repeats after <see cref="TapSeconds"/>, unless the
        /// wheel turned it while the key was down.
        /// </summary>
        internal static void Keys(GoPointer pointer)
        {
            // The brace and plank-mode keys run first, for any held item.
            var pole = pointer ? pointer.GetHeldItem() as ShipItem : null;
            PoleBrace.Keys(pointer, pole);
            WoodPlanks.ModeKey(pointer, pole);
            // A punting rod ends every key hold and repeat.
            if (pole && PoleBrace.Punting == pole)
            {
                eHeld = qHeld = false;
                widthRepeating = thickRepeating = lengthRepeating = 0;
                return;
            }
            // With no rod in hand to size, the keys may still resize an attached rod under the
            // pointer. Repeats end only when there is none.
            if (!GameState.playing || !IsRod(pole) || !pole.sold || pole.nailed)
            {
                eHeld = qHeld = false;
                if (!PointedKeys(pointer))
                {
                    widthRepeating = thickRepeating = lengthRepeating = 0;
                }
                return;
            }

            bool poleMode = IsPole(pole);
            WidthKeys(pole);
            if (WoodPlanks.IsPlank(pole))
            {
                PlankThickKeys(pole);
            }

            int step = 0;
            float now = Time.unscaledTime;
            var shorter = RodKeys.Shorter(poleMode);
            var longer = RodKeys.Longer(poleMode);
            bool heldE, downE;
            // Test keys have no press edge of their own, so the previous state makes one.
            if (TestEKey != null)
            {
                heldE = TestEKey();
                downE = heldE && !testEWas;
                testEWas = heldE;
            }
            else
            {
                heldE = RodKeys.Held(shorter);
                downE = RodKeys.Down(shorter);
                testEWas = false;
            }
            if (downE)
            {
                eHeld = true;
                eDownFrame = Time.frameCount;
                // A braced rod steps on the press. A free one waits for the release, so the key
                // can also steer the wheel.
                eBraced = PoleBrace.Braced == pole;
                eRepeated = false;
                eRepeatAt = now + TapSeconds;
                if (eBraced)
                {
                    step = -1;
                }
            }
            else if (eHeld && heldE && now >= eRepeatAt)
            {
                // Repeats only when braced, or when the wheel has not spun since the press. Later
                // repeats come every Thickness (0.08) seconds.
                if (eBraced || spinFrame < eDownFrame)
                {
                    step = -1;
                    eRepeated = true;
                    eRepeatAt = now + Thickness;
                }
            }
            if (eHeld && !heldE)
            {
                // A tap on a free rod steps on release, unless a repeat already stepped or the
                // wheel spun in the meantime.
                if (!eBraced && !eRepeated && spinFrame < eDownFrame)
                {
                    step = -1;
                }
                eHeld = false;
            }
            bool heldQ, downQ;
            if (TestQKey != null)
            {
                heldQ = TestQKey();
                downQ = heldQ && !testQWas;
                testQWas = heldQ;
            }
            else
            {
                heldQ = RodKeys.Held(longer);
                downQ = RodKeys.Down(longer);
                testQWas = false;
            }
            if (downQ)
            {
                qHeld = true;
                qDownFrame = Time.frameCount;
                qBraced = PoleBrace.Braced == pole;
                qRepeated = false;
                qRepeatAt = now + TapSeconds;
                if (qBraced)
                {
                    step = 1;
                }
            }
            else if (qHeld && heldQ && now >= qRepeatAt)
            {
                // Repeats only when braced, or when the wheel has not leaned since the press.
                if (qBraced || leanFrame < qDownFrame)
                {
                    step = 1;
                    qRepeated = true;
                    qRepeatAt = now + Thickness;
                }
            }
            if (qHeld && !heldQ)
            {
                // A tap on a free rod steps on release, unless a repeat already stepped or the
                // wheel leaned in the meantime.
                if (!qBraced && !qRepeated && leanFrame < qDownFrame)
                {
                    step = 1;
                }
                qHeld = false;
            }
            if (step == 0)
            {
                return;
            }

            // A rod carrying things keeps its size.
            if (PoleCarry.Carries(pole))
            {
                Notice.Show(IsPole(pole)
                    ? "Length fixed: things on the pole"
                    : "Size fixed: things on the plank");
                return;
            }
            // When both keys act in one frame, the longer key's step overwrites the shorter one's.
            StepLength(pole, step);
        }

        /// <summary>One step of a pole's or plank's length, the longest and shortest
        /// noticed.</summary>
        private static void StepLength(ShipItem rod, int step)
        {
            // A plank steps its coded length through Rules and is reshaped only when the length
            // changes.
            if (WoodPlanks.IsPlank(rod))
            {
                var shape = WoodPlanks.Shape(rod);
                int steps = Rules.PlankLengthStepped(shape.length, step);
                if (steps != shape.length)
                {
                    shape.length = steps;
                    WoodPlanks.SetShape(rod, shape);
                }
                float length = Rules.PlankLength(steps);
                // Plank lengths of 4 m or more, or 0.5 m or less, are shown as longest or
                // shortest.
                if (length >= Rules.PlankMaxLength || length <= Rules.PlankMinLength)
                {
                    Notice.Show($"Wood plank {Format(length)}" +
                        (length >= Rules.PlankMaxLength ? " (longest)" : " (shortest)"));
                }
                return;
            }

            float old = Length(rod);
            // Each step adds or removes Rules.PoleStep, 0.1 m, and Rules then snaps the result.
            float metres = Rules.PoleLength(old + step * Rules.PoleStep);
            if (metres != old)
            {
                SetLength(rod, metres);
            }
            // 8 m and 0.2 m are shown as longest and shortest.
            if (metres >= Rules.PoleMax || metres <= Rules.PoleMin)
            {
                Notice.Show($"Wood pole {Format(metres)}" + (
                    metres >= Rules.PoleMax ? " (longest)" : " (shortest)"));
            }
        }

        /// <summary>The attached pole or plank the pointer is on, not held and not stowed, or
        /// null.</summary>
        internal static ShipItem Pointed(GoPointer pointer)
        {
            var rod = pointer ? pointer.GetPointedAtItem() : null;
            // Not the held item, not a nailed one and not one in a hand.
            if (!rod || rod == pointer.GetHeldItem() || !IsRod(rod) || !rod.sold || rod.nailed ||
                rod.held)
            {
                return null;
            }
            var body = rod.itemRigidbodyC;
            // Only attached rods that are not stowed, boxed or in a stove.
            return body && body.attached && !body.GetCurrentInventorySlot() &&
                !body.GetCurrentBox() && !body.inStove ? rod : null;
        }

        /// <summary>
        /// The size keys on the attached rod the pointer is on. Returns whether there was one.
        /// </summary>
        private static bool PointedKeys(GoPointer pointer)
        {
            // No pointed rod while out of play or in a cursor menu.
            var rod = GameState.playing && !GameState.inCursorMenu ? Pointed(pointer) : null;
            if (!rod)
            {
                return false;
            }
            bool pole = IsPole(rod);
            // Test hook: the Q key reads as longer and E as shorter. Otherwise the configured pair
            // is read with repeat.
            int len = TestLengthKey != null
                ? TestLengthKey(LongerKey) ? 1 : TestLengthKey(ShorterKey) ? -1 : 0
                : PairStep(RodKeys.Longer(pole), RodKeys.Shorter(pole), ref lengthRepeating,
                    ref lengthRepeatAt);
            int width = WidthStep(pole);
            int thick = pole ? 0 : ThickStep();
            if (len != 0)
            {
                // Each size change goes through ResizeAttached, so the rod keeps resting on its
                // surface.
                ResizeAttached(rod, () => StepLength(rod, len),
                    pole ? "Length fixed: things on the pole" : "Size fixed: things on the plank");
            }
            if (width != 0)
            {
                ResizeAttached(rod, () => StepWidth(rod, width),
                    pole ? SizeFixed : "Size fixed: things on the plank");
            }
            if (thick != 0)
            {
                ResizeAttached(rod, () => StepThick(rod, thick),
                    "Size fixed: things on the plank");
            }
            return true;
        }

        /// <summary>Resizes an attached rod: refused while things are on it; otherwise it keeps
        /// its face on the surface it rests on, and what is beneath it is rechecked.</summary>
        private static void ResizeAttached(ShipItem rod, Action step, string refused)
        {
            // Refused while things are on the rod.
            if (PoleCarry.ThingsOn(rod))
            {
                Notice.Show(refused);
                return;
            }
            // The bounds before the change, later merged with those after, so the recheck covers
            // both.
            var seen = WaterEntry.CoverEvents.WorldBounds(rod);
            var normal = RestNormal(rod);
            var turn = rod.transform.rotation;
            // Measures the rest lift along the rod's rest normal before and after. If the lift
            // grows by 1 cm, the rod moves 1 cm out along the normal, so its face stays on the
            // surface.
            float before = normal.HasValue ? RestLift(rod, turn, turn * normal.Value) : 0f;
            step();
            if (normal.HasValue)
            {
                float gap = RestLift(rod, turn, turn * normal.Value) - before;
                if (Mathf.Abs(gap) > 1e-5f)
                {
                    MoveAttached(rod, turn * normal.Value * gap);
                }
            }
            seen.Encapsulate(WaterEntry.CoverEvents.WorldBounds(rod));
            // Rechecks what lies beneath the area the rod covered before or covers now.
            WaterEntry.CoverEvents.RecheckBeneath(rod, seen);
        }

        /// <summary>Moves an attached rod, its body and its rigidbody, by a world delta.</summary>
        private static void MoveAttached(ShipItem rod, Vector3 by)
        {
            var at = rod.transform.position + by;
            rod.transform.position = at;
            var body = rod.itemRigidbodyC;
            var ship = rod.currentActualBoat;
            var deck = rod.currentWalkCol;
            // A body on a boat lives under the walking collider, so the world point is carried
            // from the ship's frame into it.
            var bodyAt = PoleBrace.onBoat(body) && ship && deck
                ? deck.TransformPoint(ship.InverseTransformPoint(at))
                : at;
            body.transform.position = bodyAt;
            var rb = body.GetBody();
            if (rb)
            {
                // The rigidbody is moved too, so physics does not pull the body back.
                rb.position = bodyAt;
            }
        }

        /// <summary>Records the surface normal the aim saw for the held rod this frame.</summary>
        private static void SeeRest(ShipItem held, Vector3 normal)
        {
            // Overwritten by every aim. Readers compare the rod and frame before using it.
            restSeenBy = held;
            restSeenFrame = Time.frameCount;
            restSeenNormal = normal;
        }

        /// <summary>
        /// Records the rest normal of a rod that was just attached, in its own frame.
        /// </summary>
        internal static void Attached(ShipItem rod)
        {
            if (!IsRod(rod) || !rod.itemRigidbodyC)
            {
                return;
            }
            // Drops this rod's old entry and any entries for destroyed rods before recording.
            restNormals.Remove(rod);
            foreach (var stale in restNormals.Keys.Where(k => !k).ToList())
            {
                restNormals.Remove(stale);
            }
            // A rod that did not end up attached keeps no rest.
            if (!rod.itemRigidbodyC.attached)
            {
                return;
            }
            var turn = attachRot(rod);
            // Stored in the attach rotation's frame: the aim's normal if it was seen this frame,
            // else the attach pose's back.
            restNormals[rod] = Quaternion.Inverse(turn) * (
                rod == restSeenBy && restSeenFrame == Time.frameCount
                    ? restSeenNormal
                    : turn * Vector3.back);
        }

        /// <summary>The recorded rest normal, or one found now and recorded.</summary>
        private static Vector3? RestNormal(ShipItem rod)
        {
            // Falls back to casting for the surface, and caches what it finds.
            if (restNormals.TryGetValue(rod, out var found))
            {
                return found;
            }
            var refound = FindRest(rod);
            if (refound.HasValue)
            {
                restNormals[rod] = refound.Value;
            }
            return refound;
        }

        /// <summary>The surface the rod rests on, in its own frame: the nearest hit along five
        /// axes whose distance matches the rod's rest lift, or null.</summary>
        internal static Vector3? FindRest(ShipItem rod)
        {
            var walkCol = rod && rod.itemRigidbodyC
                ? rod.itemRigidbodyC.transform : null;
            if (!walkCol)
            {
                return null;
            }
            var rotation = walkCol.rotation;
            var origin = walkCol.position;
            // Starts 2 cm back from the body's centre, along its back.
            var start = origin + rotation * Vector3.back * .02f;
            Vector3? best = null;
            float found = float.MaxValue;
            // Five of the six local directions; back is the only one not cast.
            var axes = new[] { Vector3.forward, Vector3.right, Vector3.left,
                Vector3.up, Vector3.down };
            foreach (var local in axes)
            {
                var world = rotation * local;
                foreach (var hit in Physics.RaycastAll(start, world, 2.5f,
                    ~0, QueryTriggerInteraction.Ignore))
                {
                    var transform = hit.collider.transform;
                    // Only hits nearer than the best so far, not on the rod or its body, and
                    // facing back toward the cast count.
                    if (hit.distance >= found || transform.IsChildOf(rod.transform) ||
                        transform.IsChildOf(walkCol) || Vector3.Dot(hit.normal, world) >= 0f)
                    {
                        continue;
                    }
                    var lift = RestLift(rod, rotation, hit.normal);
                    // The surface must sit the rest lift from the centre, within 1 cm.
                    if (Mathf.Abs(Vector3.Dot(origin - hit.point, hit.normal) - lift) > .01f)
                    {
                        continue;
                    }
                    found = hit.distance;
                    // Kept in the body's own frame, like the recorded rest normals.
                    best = Quaternion.Inverse(rotation) * hit.normal;
                }
            }
            return best;
        }

        /// <summary>
        /// Whether a rest normal is on record for the rod.
        /// </summary>
        internal static bool KeepsRest(ShipItem rod) =>
            rod && restNormals.ContainsKey(rod);

        internal static void ForgetRest(ShipItem rod)
        {
            if (rod)
            {
                // Removes the rod's recorded rest normal.
                restNormals.Remove(rod);
            }
        }

        // A pole's width keys step its diameter, a plank's its width.
        private static void WidthKeys(ShipItem rod)
        {
            if (IsPole(rod))
            {
                DiameterKeys(rod);
            }
            else if (WoodPlanks.IsPlank(rod))
            {
                PlankWidthKeys(rod);
            }
        }

        /// <summary>
        /// Resizes the width of a pointed, attached rod.
        /// </summary>
        private static void StepWidth(ShipItem rod, int step)
        {
            if (IsPole(rod))
            {
                StepDiameter(rod, step);
            }
            else if (WoodPlanks.IsPlank(rod))
            {
                StepPlankWidth(rod, step);
            }
        }

        private static void DiameterKeys(ShipItem pole)
        {
            // The pole's width keys step its diameter.
            int step = WidthStep(true);
            if (step == 0)
            {
                return;
            }
            if (PoleCarry.Carries(pole))
            {
                Notice.Show(SizeFixed);
                return;
            }
            StepDiameter(pole, step);
        }
        private static void StepDiameter(ShipItem pole, int step)
        {
            int old = DiameterSteps(pole);
            // Clamped to 0 to 45, and both ends are shown as thinnest and thickest.
            int steps = Mathf.Clamp(old + step, 0, MaxDiameterSteps);
            if (steps != old)
            {
                SetShape(pole, Length(pole), steps);
            }
            if (steps >= MaxDiameterSteps || steps <= 0)
            {
                Notice.Show("Wood pole " + (Diameter(pole) * 100f).ToString("F1",
                    CultureInfo.InvariantCulture) + " cm across" +
                    (steps >= MaxDiameterSteps ? " (thickest)" : " (thinnest)"));
            }
        }

        /// <summary>
        /// Test hook: the O key reads as wider and L as narrower. Otherwise a pole uses the thicker
        /// and thinner keys and a plank the wider and narrower ones.
        /// </summary>
        private static int WidthStep(bool pole) =>
            TestWidthKey != null
                ? TestWidthKey(WiderKey) ? 1 : TestWidthKey(NarrowerKey) ? -1 : 0
                : PairStep(pole
                        ? RodKeys.PoleThicker
                        : RodKeys.PlankWider, pole
                        ? RodKeys.PoleThinner
                        : RodKeys.PlankNarrower,
                    ref widthRepeating, ref widthRepeatAt);

        /// <summary>One step on a key's press, then one every <see cref="Thickness"/> seconds
        /// once it has been held for <see cref="TapSeconds"/>.</summary>
        private static int PairStep(BepInEx.Configuration.KeyboardShortcut up,
            BepInEx.Configuration.KeyboardShortcut down, ref int held, ref float at)
        {
            int step = 0;
            float now = Time.unscaledTime;
            // up steps +1 and down -1. If both are pressed in one frame, down wins because it is
            // checked second.
            foreach (var (key, sign) in new[] { (up, 1), (down, -1) })
            {
                if (RodKeys.Down(key))
                {
                    step = sign;
                    held = sign;
                    at = now + TapSeconds;
                }
                else if (held == sign && RodKeys.Held(key) && now >= at)
                {
                    step = sign;
                    at = now + Thickness;
                }
                // Releasing the repeating key clears held, so repeats stop.
                if (held == sign && !RodKeys.Held(key))
                {
                    held = 0;
                }
            }
            return step;
        }

        private static void PlankWidthKeys(ShipItem plank)
        {
            int step = WidthStep(false);
            if (step == 0)
            {
                return;
            }
            if (PoleCarry.Carries(plank))
            {
                Notice.Show("Size fixed: things on the plank");
                return;
            }
            StepPlankWidth(plank, step);
        }
        private static void StepPlankWidth(ShipItem plank, int step)
        {
            var shape = WoodPlanks.Shape(plank);
            var stepped = Rules.PlankWider(shape, step);
            // Reshapes only when the grid or width changed. Grids of 40 and 1 are shown as widest
            // and narrowest.
            if (stepped.grid != shape.grid || stepped.width != shape.width)
            {
                WoodPlanks.SetShape(plank, stepped);
            }
            if (stepped.grid >= Rules.PlankGridSizes || stepped.grid <= 1)
            {
                Notice.Show("Wood plank " + WoodPlanks.Width(plank).ToString("F2",
                    CultureInfo.InvariantCulture) + " m wide" +
                    (stepped.grid >= Rules.PlankGridSizes ? " (widest)" : " (narrowest)"));
            }
        }
        private static int ThickStep() =>
            TestThickKey != null
                ? TestThickKey(ThickerKey) ? 1 : TestThickKey(ThinnerKey) ? -1 : 0
                : PairStep(RodKeys.PlankThicker, RodKeys.PlankThinner, ref thickRepeating,
                    ref thickRepeatAt);

        private static void PlankThickKeys(ShipItem plank)
        {
            int step = ThickStep();
            if (step == 0)
            {
                return;
            }
            if (PoleCarry.Carries(plank))
            {
                Notice.Show("Size fixed: things on the plank");
                return;
            }
            StepThick(plank, step);
        }
        private static void StepThick(ShipItem plank, int step)
        {
            var shape = WoodPlanks.Shape(plank);
            // Thickness steps are clamped to 0 to 40, and both ends are shown.
            int stepped = Mathf.Clamp(shape.thick + step, 0, Rules.PlankMaxThickSteps);
            if (stepped != shape.thick)
            {
                shape.thick = stepped;
                WoodPlanks.SetShape(plank, shape);
            }
            if (stepped >= Rules.PlankMaxThickSteps || stepped <= 0)
            {
                Notice.Show("Wood plank " + WoodPlanks.Thick(plank).ToString("F3",
                    CultureInfo.InvariantCulture) + " m thick" +
                    (stepped >= Rules.PlankMaxThickSteps ? " (thickest)" : " (thinnest)"));
            }
        }

        /// <summary>An oriented box, or a round rod, in world space.</summary>
        private struct SnapPiece
        {
            /// <summary>
            /// C is the world centre, X, Y and Z the rotated axes, H the half size, and k the index
            /// of the axis Axis returns as the length.
            /// </summary>
            internal Vector3 C, X, Y, Z, H;
            internal int k;

            // A round piece's section is a circle of radius H.x about Z.
            internal bool round;

            internal SnapPiece(Vector3 at, Quaternion turn, Vector3 centre, Vector3 size,
                int axis, bool round)
            {
                C = at + turn * centre;
                X = turn * Vector3.right;
                Y = turn * Vector3.up;
                Z = turn * Vector3.forward;
                H = size * .5f;
                k = axis;
                this.round = round;
            }

            internal Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;
            /// <summary>
            /// The half extent along d. For a box it is |d·X|·H.x + |d·Y|·H.y + |d·Z|·H.z, so a box
            /// with H (0.05, 0.02, 1) gives 0.02 along its Y. For a round piece it is |w|·H.z +
            /// H.x·√(1 − w²).
            /// </summary>
            internal float Support(Vector3 d)
            {
                float w = Vector3.Dot(d, Z);
                return round
                    ? Mathf.Abs(w) * H.z +
                        H.x * Mathf.Sqrt(Mathf.Max(0f, 1 - w * w))
                    : Mathf.Abs(Vector3.Dot(d, X)) * H.x +
                        Mathf.Abs(Vector3.Dot(d, Y)) * H.y + Mathf.Abs(w) * H.z;
            }
        }
    }
}
