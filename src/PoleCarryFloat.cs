/*
 * Takes over floating for planks, poles and bundles. The UpdateMass postfix sets the righting
 * strength and calls RodHeave.Set, which lays float points over the item and every wooden thing it
 * carries, then registers the item's floater. From then on the floater's FixedUpdate is skipped,
 * and RodHeave.Step applies buoyancy, vertical and sideways drag, righting and turning drag
 * itself, sampling Crest's water at all points in one query. Set must run before Step; the served
 * map links the two, and an item's entry goes when its component is destroyed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Crest;

namespace CalneNia
{
// 梁・板・束の浮きを、持っているものの分まで RodHeave で受け持つ。
[HarmonyPatch(typeof(ItemRigidbody), "UpdateMass")]
static class RodFloatPatch
{
    public static readonly AccessTools.FieldRef<ItemRigidbody, SimpleFloatingObject> floater
        = AccessTools.FieldRefAccess<ItemRigidbody, SimpleFloatingObject>("floater");
    public static readonly AccessTools.FieldRef<SimpleFloatingObject, float> righting
        = AccessTools.FieldRefAccess<SimpleFloatingObject, float>("_boyancyTorque");

    static void Postfix(ItemRigidbody __instance)
    {
        ShipItem si = __instance.GetShipItem();
        bool plank = WoodPlanks.IsPlank(si);
        if (!plank && !WoodPoles.IsPole(si) && !WoodPoles.IsBundle(si)) return;
        SimpleFloatingObject sfo = floater(__instance);
        if (!sfo) return;
        PoleCarry.Load load = PoleCarry.Of(si);
        // Precedence makes this (rightingOff || (load != null && load.up != zero)) ? 0 : 8, so a
        // load with its own up axis gets no floater righting; Step rights it toward that axis
        // instead.
        righting(sfo) = Rules.FloatRightingOff(plank, plank && WoodPlanks.EndMode(si))
            || load != null && load.up != Vector3.zero ? 0f : Rules.CrestRighting;
        RodHeave.Set(__instance, sfo, load);
    }
}

[HarmonyPatch(typeof(SimpleFloatingObject), "FixedUpdate")]
static class WoodFloatStepPatch
{
    static bool Prefix(SimpleFloatingObject __instance)
    {
        // Returning false skips the original FixedUpdate only for floaters registered in RodHeave;
        // all others float as usual.
        return !RodHeave.Steps(__instance);
    }
}

// 梁と持っているものの浮き点を並べ、SimpleFloatingObject の代わりに浮力と抵抗をかける。
internal sealed class RodHeave : MonoBehaviour
{
    /// <summary>
    /// Keyed by object identity through Same, so lookups ignore UnityEngine.Object's overridden
    /// equality and still match a floater whose object has been destroyed.
    /// </summary>
    static readonly Dictionary<SimpleFloatingObject, RodHeave> served
        = new Dictionary<SimpleFloatingObject, RodHeave>(new Same());
    static readonly AccessTools.FieldRef<SimpleFloatingObject, float> sampleWidth
        = AccessTools.FieldRefAccess<SimpleFloatingObject, float>("_objectWidth");
    static readonly AccessTools.FieldRef<SimpleFloatingObject, float> dragRight
        = AccessTools.FieldRefAccess<SimpleFloatingObject, float>("_dragInWaterRight");
    static readonly AccessTools.FieldRef<SimpleFloatingObject, float> dragForward
        = AccessTools.FieldRefAccess<SimpleFloatingObject, float>("_dragInWaterForward");
    static readonly AccessTools.FieldRef<SimpleFloatingObject, bool> inWater
        = AccessTools.FieldRefAccess<SimpleFloatingObject, bool>("_inWater");
    static readonly AccessTools.FieldRef<SimpleFloatingObject, SampleFlowHelper> flowHelper
        = AccessTools.FieldRefAccess<SimpleFloatingObject, SampleFlowHelper>("_sampleFlowHelper");

    sealed class Same : IEqualityComparer<SimpleFloatingObject>
    {
        public bool Equals(SimpleFloatingObject a, SimpleFloatingObject b) { return ReferenceEquals(a, b); }
        public int GetHashCode(SimpleFloatingObject f) { return RuntimeHelpers.GetHashCode(f); }
    }

    Rigidbody body;
    Transform self;
    SimpleFloatingObject floater;
    SampleFlowHelper flow;
    Vector3[] local, at, water, speed;
    float[] shares;
    Vector3 up, axis;
    int key;
    float width;

    internal static bool Steps(SimpleFloatingObject f)
    {
        // Fast exit keeps the cost near zero for every other floating object while nothing is
        // registered.
        if (served.Count == 0) return false;
        RodHeave h;
        if (!served.TryGetValue(f, out h)) return false;
        h.Step();
        return true;
    }

    /// <summary>
    /// Calling again rebuilds the points for the current load, reusing the same component. Own box
    /// points come first, then each carried wooden thing's points, all in the item's local space.
    /// </summary>
    internal static void Set(ItemRigidbody copy, SimpleFloatingObject f, PoleCarry.Load load)
    {
        Rigidbody body = copy ? copy.GetBody() : null;
        ShipItem si = copy ? copy.GetShipItem() : null;
        if (!body || !f || !si) return;
        RodHeave h = copy.GetComponent<RodHeave>();
        if (!h) h = copy.gameObject.AddComponent<RodHeave>();
        bool plank = WoodPlanks.IsPlank(si);
        Vector3 up = load != null ? load.up : Vector3.zero;
        // Axis choice: the load's up when it has one, else forward for items whose righting is
        // off, else up.
        Vector3 axis = up != Vector3.zero ? up.normalized
            : (Rules.FloatRightingOff(plank, plank && WoodPlanks.EndMode(si))
                ? Vector3.forward : Vector3.up);
        // With a load the item's own BoxCollider is always used; otherwise PoleBrace.boxCol is
        // tried first, and the item's collider is the fallback.
        BoxCollider bc = load != null ? null : PoleBrace.boxCol(copy);
        if (!bc) bc = si.GetComponent<BoxCollider>();
        float mass = load != null ? PoleCarry.GroupMass(load) : si.mass;
        // This first pass passes a null array only to count points for sizing; without any box the
        // item gets a single point, placed at the centre of mass below.
        int k = bc ? Rules.FloatPointsOf(bc.center, bc.size, axis, null, 0) : 1;
        if (load != null) foreach (var t in load.things)
        {
            BoxCollider tb = FloatBox(t);
            if (tb)
                k += Rules.FloatPointsOf(tb.center, tb.size, Quaternion.Inverse(t.turn) * axis, null, 0);
        }
        // Arrays are reallocated only when the point count changes. The sample arrays get three
        // extra slots for the body position and its two nearby probes.
        if (h.local == null || h.local.Length != k)
        {
            h.local = new Vector3[k]; h.shares = new float[k];
            h.at = new Vector3[k + 3]; h.water = new Vector3[k + 3]; h.speed = new Vector3[k + 3];
        }
        k = bc ? Rules.FloatPointsOf(bc.center, bc.size, axis, h.local, 0) : 1;
        if (!bc) h.local[0] = body.centerOfMass;
        // Each point's share is computed from the item's own mass, the whole group's mass and the
        // number of points over the item.
        for (int i = 0; i < k; i++) h.shares[i] = Rules.PointShare(si.mass, mass, k);
        if (load != null) foreach (var t in load.things)
        {
            BoxCollider tb = FloatBox(t);
            if (!tb) continue;
            // The carried axis is brought into the thing's own frame by the inverse turn; its
            // points are written from offset k, then mapped into the carrier's frame by t.turn and
            // t.at.
            int n = Rules.FloatPointsOf(tb.center, tb.size, Quaternion.Inverse(t.turn) * axis,
                h.local, k);
            for (int i = k; i < k + n; i++)
            {
                h.local[i] = t.at + t.turn * h.local[i];
                h.shares[i] = Rules.PointShare(t.item.mass, mass, n);
            }
            k += n;
        }
        h.body = body;
        h.self = copy.transform;
        h.floater = f;
        h.flow = flowHelper(f);
        // up stays zero unless the load gives one, and that choice picks the righting branch in
        // Step.
        h.up = up != Vector3.zero ? axis : Vector3.zero;
        h.axis = axis;
        // Folding in the point count changes the query key whenever the layout changes; for
        // example ID 5 with 4 points gives 5 ^ 4194304 = 4194309.
        h.key = h.GetInstanceID() ^ (h.local.Length << 20);
        h.width = sampleWidth(f);
        h.enabled = true;
        // Once registered here, WoodFloatStepPatch skips this floater's own FixedUpdate.
        served[f] = h;
    }

    static BoxCollider FloatBox(PoleCarry.Thing t)
    {
        // Hung, missing or non-wood things add no float points, so they neither lift nor tip the
        // carrier.
        if (t.hung || !t.item || !PoleCarry.Wood(t.item)) return null;
        return t.item.GetComponent<BoxCollider>();
    }

    /// <summary>
    /// The object cast compares the raw reference, so the entry is removed even when the floater is
    /// already destroyed.
    /// </summary>
    void OnDestroy() { if ((object)floater != null) served.Remove(floater); }

    void Step()
    {
        Rigidbody body = this.body;
        // Kinematic bodies and scenes with no ocean get no forces at all.
        if (body.isKinematic) return;
        OceanRenderer ocean = OceanRenderer.Instance;
        if (!ocean) return;
        Vector3 pos = self.position;
        Quaternion rot = self.rotation;
        int k = local.Length;
        for (int i = 0; i < k; i++) at[i] = pos + rot * local[i];
        // The last three samples are the body position and points 0.1 along world x and z; they
        // drive the wet test, the water velocity and the wave normal.
        at[k] = pos;
        at[k + 1] = new Vector3(pos.x + Rules.CrestNormalStep, pos.y, pos.z);
        at[k + 2] = new Vector3(pos.x, pos.y, pos.z + Rules.CrestNormalStep);
        // 浮き点と本体の位置、その近くの 2 点をまとめて海面に問い合わせる。
        ICollProvider cp = ocean.CollisionProvider;
        // When there is no provider or the query fails, all water heights and speeds count as 0,
        // so the sea is treated as flat at SeaLevel.
        bool good = cp != null && cp.RetrieveSucceeded(cp.Query(key, width, at, water, null, speed));
        flow.Init(pos, width);
        Vector2 surface = default(Vector2);
        flow.Sample(ref surface);
        float sea = ocean.SeaLevel;
        float raise = floater._raiseObject;
        // Wet when water stands above the body position; displacement 0.2, sea 0, pos.y 0.1 and
        // raise 0 give 0.1 > 0.
        bool wet = ((good ? water[k].y : 0f) + sea - pos.y + raise) > 0f;
        inWater(floater) = wet;
        Vector3 vel = body.velocity;
        Vector3 angVel = body.angularVelocity;
        Vector3 cg = pos + rot * body.centerOfMass;
        Vector3 force = Vector3.zero;
        Vector3 torque = Vector3.zero;
        if (enabled)
        {
            float coeff = floater._buoyancyCoeff;
            Vector3 axis = rot * this.axis;
            for (int i = 0; i < k; i++)
            {
                // Depth of this point under the surface; points at or above it add nothing.
                float y = ((good ? water[i].y : 0f) + sea - at[i].y + raise);
                if (y <= 0f) continue;
                Vector3 arm = at[i] - cg;
                // The point's vertical velocity is vel.y plus the y part of angVel × arm, which is
                // angVel.z·arm.x − angVel.x·arm.z, compared with the water's vertical speed there.
                float lift = Rules.PointLift(coeff, y, shares[i])
                    + Rules.PointDrag(vel.y + angVel.z * arm.x - angVel.x * arm.z,
                        good ? speed[i].y : 0f, shares[i]);
                // Lift acts straight up at a = Across(arm, axis), so the torque a × (0, lift, 0)
                // has x = −a.z·lift and z = a.x·lift.
                Vector3 a = Rules.Across(arm, axis);
                force.y += lift;
                torque.x -= a.z * lift;
                torque.z += a.x * lift;
            }
            if (wet)
            {
                // Sideways drag works on velocity relative to the surface flow and, when sampled,
                // the water's own velocity, split along the item's right and forward axes.
                Vector3 lat = vel - new Vector3(surface.x, 0f, surface.y);
                if (good) lat -= speed[k];
                Vector3 right = rot * Vector3.right;
                Vector3 forward = rot * Vector3.forward;
                force -= right * (Vector3.Dot(right, lat) * dragRight(floater))
                    + forward * (Vector3.Dot(forward, lat) * dragForward(floater));
            }
        }
        if (force != Vector3.zero) body.AddForce(force, ForceMode.Acceleration);
        // Force goes in as acceleration, but the summed lift torque is scaled by mass and added as
        // force at the end.
        Vector3 total = torque * body.mass;
        if (wet)
        {
            // A load's up axis is turned toward world up at a fixed 8; otherwise the floater's
            // righting value aligns the item's up with the wave normal from the three probes.
            if (up != Vector3.zero)
                body.AddTorque(Vector3.Cross(rot * up, Vector3.up) * Rules.CrestRighting,
                    ForceMode.Acceleration);
            else
            {
                float righting = RodFloatPatch.righting(floater);
                if (righting != 0f)
                    body.AddTorque(Vector3.Cross(rot * Vector3.up, good
                            ? Rules.CrestNormal(water[k], water[k + 1], water[k + 2], Rules.CrestNormalStep)
                            : Vector3.up) * righting, ForceMode.Acceleration);
            }
            // Angular velocity is rotated into the inertia tensor's principal frame by the
            // conjugate rotation, the drag torque is found there, then rotated back.
            Quaternion principal = rot * body.inertiaTensorRotation;
            total += principal * Rules.TurnDragTorque(
                new Quaternion(-principal.x, -principal.y, -principal.z, principal.w) * angVel, body.inertiaTensor,
                floater._dragInWaterRotational, Time.fixedDeltaTime);
        }
        if (total != Vector3.zero) body.AddTorque(total, ForceMode.Force);
    }
}
}
