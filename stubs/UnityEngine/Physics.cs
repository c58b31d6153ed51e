// Stand-in for the Unity engine (UnityEngine.dll), written from the plug-in's calls only:
// colliders, rigidbodies, cloth and the scene queries, computed against the enabled colliders of
// active objects. A BoxCollider is an oriented box (center, size, transform); any other collider
// counts as its world bounds. The physics step moves rigidbodies by force, velocity and gravity;
// it does not collide them.
//
// Host-facing: Physics.gravity; Physics.IgnoreLayerCollision(a, b, ignore) fills the layer matrix
// that GetIgnoreLayerCollision reads.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every query rebuilds each collider's box from its current transform. Round and mesh
    /// colliders can therefore be hit at the corners of their boxes, where Unity would find empty
    /// space beside the curved surface, so results around spheres, capsules and meshes differ from
    /// the engine's.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public partial struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    // An oriented box in world space: centre, unit axes, half extents.
    internal partial struct Box
    {
        public Vector3 c, x, y, z, h;

        public Vector3 Axis(int i) => i == 0 ? x : i == 1 ? y : z;
        public Vector3 ToLocal(Vector3 p) { Vector3 d = p - c; return new Vector3(Vector3.Dot(d, x), Vector3.Dot(d, y), Vector3.Dot(d, z)); }
        public Vector3 ToWorld(Vector3 l) => c + x * l.x + y * l.y + z * l.z;
        public Vector3 Closest(Vector3 p)
        {
            Vector3 l = ToLocal(p);
            return ToWorld(new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }
        public Bounds Aabb()
        {
            Vector3 e = new Vector3(
                Math.Abs(x.x) * h.x + Math.Abs(y.x) * h.y + Math.Abs(z.x) * h.z,
                Math.Abs(x.y) * h.x + Math.Abs(y.y) * h.y + Math.Abs(z.y) * h.z,
                Math.Abs(x.z) * h.x + Math.Abs(y.z) * h.y + Math.Abs(z.z) * h.z);
            return new Bounds(c, e * 2f);
        }
        public static Box Of(Vector3 center, Vector3 half, Quaternion rot) => new Box
        {
            c = center, x = rot * Vector3.right, y = rot * Vector3.up, z = rot * Vector3.forward,
            h = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)),
        };
        public static Box Of(Bounds b) => Of(b.center, b.extents, Quaternion.identity);
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentRef)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb) return rb;
                }
                return null;
            }
        }

        /// <summary>
        /// Unity gives empty bounds for a collider that is disabled or whose object is inactive.
        /// This stub computes them from the shape regardless of Live.
        /// </summary>
        public Bounds bounds => Shape(transform.position, transform.rotation).Aabb();

        // The collider's box with its transform at the given pose (bounds-based colliders move
        // their world bounds by the position change only).
        internal virtual Box Shape(Vector3 position, Quaternion rotation)
        {
            Bounds b = LocalBounds(out bool none);
            Bounds w = none ? new Bounds(transform.position, Vector3.zero) : Physics.WorldBounds(b, transform.localToWorldMatrix);
            w.center += position - transform.position;
            return Box.Of(w);
        }

        internal virtual Bounds LocalBounds(out bool none) { none = true; return default; }

        internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Box Shape(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            return Box.Of(position + rotation * Vector3.Scale(center, s), Vector3.Scale(size * 0.5f, s), rotation);
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds(out bool none)
        {
            // The radius scales with the largest axis of the object's scale.
            Vector3 s = transform.lossyScale;
            float k = Mathf.Max(Math.Abs(s.x), Mathf.Max(Math.Abs(s.y), Math.Abs(s.z)));
            float r = k > 0f ? radius * k : 0f;
            none = false;
            return new Bounds(center, new Vector3(Div(r, s.x), Div(r, s.y), Div(r, s.z)) * 2f);
        }
        static float Div(float a, float b) => b == 0f ? 0f : Math.Abs(a / b);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds(out bool none)
        {
            Vector3 size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
            size[Mathf.Clamp(direction, 0, 2)] = Mathf.Max(height, radius * 2f);
            none = false;
            return new Bounds(center, size);
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds LocalBounds(out bool none)
        {
            Mesh m = sharedMesh ? sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
            none = !m;
            return none ? default : m.bounds;
        }
    }

    // An upright capsule; grounded while a solid collider other than its own lies within a
    // small skin under its bottom.
    public partial class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public float stepOffset { get; set; } = 0.3f;

        /// <summary>
        /// Unity sets isGrounded from the controller's last Move call. This stub instead probes
        /// with an overlap sphere just below the lower hemisphere on every read, so the value can
        /// change without any move.
        /// </summary>
        public bool isGrounded
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.z));
                Vector3 bottom = transform.TransformPoint(center + Vector3.down * Mathf.Max(0f, height * 0.5f - radius)) + Vector3.down * 0.08f;
                var near = new Collider[64];
                int n = Physics.OverlapSphereNonAlloc(bottom, r, near, Physics.AllLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                    if (near[i] != this && !near[i].transform.IsChildOf(transform)) return true;
                return false;
            }
        }

        internal override Bounds LocalBounds(out bool none)
        {
            none = false;
            return new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static readonly HashSet<long> ignoredLayers = new HashSet<long>();
        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            long key = Key(layer1, layer2);
            if (ignore) ignoredLayers.Add(key); else ignoredLayers.Remove(key);
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers.Contains(Key(layer1, layer2));
        static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        // Recorded only: the step does not collide bodies and the queries ignore it, as the engine's.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = collider1.GetInstanceID() < collider2.GetInstanceID()
                ? (collider1.GetInstanceID(), collider2.GetInstanceID()) : (collider2.GetInstanceID(), collider1.GetInstanceID());
            if (ignore) ignoredPairs.Add(key); else ignoredPairs.Remove(key);
        }

        // Transforms are read live, so there is nothing to push.
        public static void SyncTransforms() { }

        internal static Bounds WorldBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            Vector3 ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (Object o in Object.live)
                if (o is Collider c && c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                    !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    l.Add(c);
            return l;
        }

        // ---- rays

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit h in Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // A ray (radius 0) or a swept sphere against every candidate, one hit per collider.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 0.5f) return hits;
            foreach (Collider c in Candidates(layerMask, q))
            {
                Box b = c.Shape(c.transform.position, c.transform.rotation);
                bool hit = radius > 0f
                    ? Sweep(b, origin, d, radius, maxDistance, out float t, out Vector3 point, out Vector3 normal)
                    : RayBox(b, origin, d, maxDistance, out t, out point, out normal);
                if (hit) hits.Add(new RaycastHit { collider = c, point = point, normal = normal, distance = t });
            }
            return hits;
        }

        // Slab test. A ray that starts inside the box does not hit it.
        static bool RayBox(Box b, Vector3 o, Vector3 d, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = default; normal = default;
            if (!Slab(b, o, d, out float enter, out float exit, out int axis, out float sign)) return false;
            if (enter < 0f || enter > max) return false;
            t = enter;
            point = o + d * t;
            normal = b.Axis(axis) * sign;
            return true;
        }

        static bool Slab(Box b, Vector3 o, Vector3 d, out float enter, out float exit, out int axis, out float sign)
        {
            Vector3 lo = b.ToLocal(o);
            Vector3 ld = new Vector3(Vector3.Dot(d, b.x), Vector3.Dot(d, b.y), Vector3.Dot(d, b.z));
            enter = float.NegativeInfinity; exit = float.PositiveInfinity; axis = 0; sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1E-9f)
                {
                    if (lo[i] < -b.h[i] || lo[i] > b.h[i]) return false;
                    continue;
                }
                float t1 = (-b.h[i] - lo[i]) / ld[i], t2 = (b.h[i] - lo[i]) / ld[i];
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > enter) { enter = t1; axis = i; sign = s; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            return exit >= 0f;
        }

        // Sphere swept along d: the box grown by the radius bounds the search, then sphere
        // tracing against the exact distance to the box finds the first touch. A sphere that
        // starts touching the box hits at distance 0 with the normal against the sweep.
        static bool Sweep(Box b, Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f;
            // Unity reports a sphere cast that starts overlapping a collider with a zero point.
            // This stub returns the box's closest point to the origin instead, while keeping
            // distance 0 and the normal against the sweep, as the engine does.
            point = b.Closest(o);
            normal = -d;
            if ((point - o).sqrMagnitude <= r * r) return true;
            Box grown = b;
            grown.h += new Vector3(r, r, r);
            if (!Slab(grown, o, d, out float enter, out _, out _, out _)) return false;
            t = Math.Max(enter, 0f);
            for (int i = 0; i < 64 && t <= max; i++)
            {
                Vector3 p = o + d * t;
                Vector3 cp = b.Closest(p);
                float dist = (p - cp).magnitude;
                if (dist - r <= 1E-5f)
                {
                    point = cp;
                    normal = dist > 1E-6f ? (p - cp) / dist : -d;
                    return true;
                }
                t += dist - r;
            }
            return false;
        }

        // ---- overlaps

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Box probe = Box.Of(center, halfExtents, orientation);
            var found = new List<Collider>();
            foreach (Collider c in Candidates(mask, queryTriggerInteraction))
                if (Separation(probe, c.Shape(c.transform.position, c.transform.rotation), out _, out _) >= 0f) found.Add(c);
            return Fill(found, results);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.Shape(c.transform.position, c.transform.rotation).Closest(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            return Fill(found, results);
        }

        // The two colliders posed as given; direction and distance move A out of B.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            float depth = Separation(colliderA.Shape(positionA, rotationA), colliderB.Shape(positionB, rotationB), out Vector3 axis, out _);
            if (depth <= 0f) return false;
            direction = axis;
            distance = depth;
            return true;
        }

        // Separating axis test of two boxes: the smallest overlap over the 15 axes (negative when
        // apart), with the axis that pushes a away from b.
        static float Separation(Box a, Box b, out Vector3 axis, out bool apart)
        {
            axis = Vector3.up;
            apart = false;
            float best = float.PositiveInfinity;
            Vector3 between = b.c - a.c;
            for (int k = 0; k < 15; k++)
            {
                Vector3 l;
                if (k < 3) l = a.Axis(k);
                else if (k < 6) l = b.Axis(k - 3);
                else l = Vector3.Cross(a.Axis((k - 6) / 3), b.Axis((k - 6) % 3));
                float len = l.magnitude;
                if (len < 1E-6f) continue;
                l /= len;
                float ra = a.h.x * Math.Abs(Vector3.Dot(a.x, l)) + a.h.y * Math.Abs(Vector3.Dot(a.y, l)) + a.h.z * Math.Abs(Vector3.Dot(a.z, l));
                float rb = b.h.x * Math.Abs(Vector3.Dot(b.x, l)) + b.h.y * Math.Abs(Vector3.Dot(b.y, l)) + b.h.z * Math.Abs(Vector3.Dot(b.z, l));
                float dist = Vector3.Dot(between, l);
                float overlap = ra + rb - Math.Abs(dist);
                if (overlap < best)
                {
                    best = overlap;
                    axis = dist > 0f ? -l : l;
                }
                if (overlap < 0f) { apart = true; return overlap; }
            }
            return best;
        }

        // ---- the step

        internal static void Step(float dt)
        {
            foreach (Object o in Object.live.ToArray())
                if (o is Rigidbody rb && !rb.destroyed && rb.gameObject.activeInHierarchy) rb.Step(dt);
        }

        internal static void Reset()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
            ignoredLayers.Clear();
            ignoredPairs.Clear();
        }
    }

    public partial class Rigidbody : Component
    {
        Vector3 force, acceleration, deltaV, torque, angularAcceleration, deltaW;
        Vector3? movePosition;
        Quaternion? moveRotation;
        Vector3? m_CenterOfMass, m_InertiaTensor;
        /// <summary>
        /// Unity's angularDrag defaults to 0.05 and can be set per body. This stub has no such
        /// property and always damps with 0.05.
        /// </summary>
        const float AngularDrag = 0.05f;

        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// Unity applies a written Rigidbody.position to the transform after the next physics step.
        /// This stub writes the transform at once, and does the same for rotation below.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // Unless set, the volume-weighted centre of the attached solid colliders, in local space.
        public Vector3 centerOfMass
        {
            get => m_CenterOfMass ?? ColliderCenter();
            set => m_CenterOfMass = value;
        }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public void ResetCenterOfMass() => m_CenterOfMass = null;

        // Unless set, that of a solid box of the mass over the attached colliders' local bounds.
        public Vector3 inertiaTensor
        {
            get => m_InertiaTensor ?? ColliderInertia();
            set => m_InertiaTensor = value;
        }
        public void ResetInertiaTensor() { m_InertiaTensor = null; inertiaTensorRotation = Quaternion.identity; }

        List<Collider> Attached()
        {
            var l = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.Live && !c.isTrigger && c.attachedRigidbody == this) l.Add(c);
            return l;
        }

        // Each attached collider's world box corners in the body's local space.
        List<Bounds> LocalBoxes()
        {
            var l = new List<Bounds>();
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            foreach (Collider c in Attached())
            {
                Box b = c.Shape(c.transform.position, c.transform.rotation);
                Bounds lb = new Bounds(toLocal.MultiplyPoint3x4(b.c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) != 0 ? b.h.x : -b.h.x, (i & 2) != 0 ? b.h.y : -b.h.y, (i & 4) != 0 ? b.h.z : -b.h.z);
                    lb.Encapsulate(toLocal.MultiplyPoint3x4(b.ToWorld(corner)));
                }
                l.Add(lb);
            }
            return l;
        }

        Vector3 ColliderCenter()
        {
            Vector3 sum = Vector3.zero;
            float total = 0f;
            foreach (Bounds b in LocalBoxes())
            {
                float v = Math.Max(b.size.x * b.size.y * b.size.z, 1E-9f);
                sum += b.center * v;
                total += v;
            }
            return total > 0f ? sum / total : Vector3.zero;
        }

        Vector3 ColliderInertia()
        {
            List<Bounds> boxes = LocalBoxes();
            Vector3 s = Vector3.one;
            if (boxes.Count > 0)
            {
                Bounds all = boxes[0];
                foreach (Bounds b in boxes) all.Encapsulate(b);
                s = all.size;
            }
            float k = mass / 12f;
            return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Acceleration: acceleration += force; break;
                case ForceMode.Impulse: deltaV += mass > 0f ? force / mass : Vector3.zero; break;
                case ForceMode.VelocityChange: deltaV += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Acceleration: angularAcceleration += torque; break;
                case ForceMode.Impulse: deltaW += ByInertia(torque); break;
                case ForceMode.VelocityChange: deltaW += torque; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void MovePosition(Vector3 position) => movePosition = position;
        public void MoveRotation(Quaternion rot) => moveRotation = rot;

        // World torque to world angular acceleration through the principal inertia.
        Vector3 ByInertia(Vector3 worldTorque)
        {
            Quaternion frame = transform.rotation * inertiaTensorRotation;
            Vector3 l = Quaternion.Inverse(frame) * worldTorque, i = inertiaTensor;
            return frame * new Vector3(i.x > 0f ? l.x / i.x : 0f, i.y > 0f ? l.y / i.y : 0f, i.z > 0f ? l.z / i.z : 0f);
        }

        internal void Step(float dt)
        {
            if (movePosition.HasValue) { transform.position = movePosition.Value; movePosition = null; }
            if (moveRotation.HasValue) { transform.rotation = moveRotation.Value; moveRotation = null; }
            if (!isKinematic)
            {
                Vector3 a = acceleration + (mass > 0f ? force / mass : Vector3.zero) + (useGravity ? Physics.gravity : Vector3.zero);
                velocity = (velocity + a * dt + deltaV) * Mathf.Clamp01(1f - drag * dt);
                angularVelocity = (angularVelocity + (ByInertia(torque) + angularAcceleration) * dt + deltaW) * Mathf.Clamp01(1f - AngularDrag * dt);

                Vector3 com = worldCenterOfMass;
                Vector3 w = angularVelocity;
                Quaternion turn = w.sqrMagnitude > 0f ? Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) : Quaternion.identity;
                Vector3 arm = transform.position - com;
                transform.rotation = turn * transform.rotation;
                transform.position = com + velocity * dt + turn * arm;
            }
            force = acceleration = deltaV = torque = angularAcceleration = deltaW = Vector3.zero;
        }
    }

    // Holds its connected body; the step does not simulate joints.
    public partial class ConfigurableJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public partial struct ClothSkinningCoefficient
    {
        public float maxDistance;
        public float collisionSphereDistance;
    }

    // Not simulated: the cloth keeps its mesh's rest shape.
    public partial class Cloth : Component
    {
        ClothSkinningCoefficient[] m_Coefficients;

        Mesh Source => GetComponent<SkinnedMeshRenderer>()?.sharedMesh;

        public Vector3[] vertices => Source ? Source.vertices : new Vector3[0];
        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];

        public ClothSkinningCoefficient[] coefficients
        {
            get
            {
                int n = Source ? Source.vertexCount : 0;
                if (m_Coefficients == null || m_Coefficients.Length != n)
                {
                    m_Coefficients = new ClothSkinningCoefficient[n];
                    for (int i = 0; i < n; i++) m_Coefficients[i] = new ClothSkinningCoefficient { maxDistance = float.MaxValue, collisionSphereDistance = float.MaxValue };
                }
                return (ClothSkinningCoefficient[])m_Coefficients.Clone();
            }
            set
            {
                int n = Source ? Source.vertexCount : 0;
                if (value == null || value.Length != n)
                {
                    Debug.LogError("Number of coefficients must match number of vertices!");
                    return;
                }
                m_Coefficients = (ClothSkinningCoefficient[])value.Clone();
            }
        }
    }
}
