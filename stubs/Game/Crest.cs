// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: the ocean's namespace, Crest (the ocean, its water queries, flow sampling and the simple
// floating object).
//
// Host-facing: an OceanRenderer component is OceanRenderer.Instance once awake; its transform's
// height is the sea level. Its CollisionProvider (null by default: flat water at sea level) may be
// set to any ICollProvider, whose Query fills the water's displacement and velocity at points.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Crest
{
    public partial interface ICollProvider
    {
        /// <summary>Water displacement, normal and velocity at each query point; the result is a
        /// status for RetrieveSucceeded.</summary>
        int Query(int i_ownerHash, float i_minSpatialLength, Vector3[] i_queryPoints,
            Vector3[] o_resultDisps, Vector3[] o_resultNorms, Vector3[] o_resultVels);

        bool RetrieveSucceeded(int queryStatus);
    }

    public partial class OceanRenderer : MonoBehaviour
    {
        public static OceanRenderer Instance { get; private set; }

        public float SeaLevel => transform.position.y;

        public ICollProvider CollisionProvider { get; set; }

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>The water's height at a point: sea level plus the provider's displacement.</summary>
        internal float HeightAt(int owner, float width, Vector3 point, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            if (CollisionProvider == null) return SeaLevel;
            var disps = new Vector3[1];
            var vels = new Vector3[1];
            int status = CollisionProvider.Query(owner, width, new[] { point }, disps, null, vels);
            if (!CollisionProvider.RetrieveSucceeded(status)) return SeaLevel;
            velocity = vels[0];
            return SeaLevel + disps[0].y;
        }
    }

    /// <summary>Samples the ocean's surface flow at a point. There is no flow simulation, so a
    /// sample finds no flow and leaves the given value as it was.</summary>
    public partial class SampleFlowHelper
    {
        private Vector3 position;
        private float minSpatialLength;

        public void Init(Vector3 i_queryPos, float i_minLength)
        {
            position = i_queryPos;
            minSpatialLength = i_minLength;
        }

        public bool Sample(ref Vector2 o_flow) => false;
    }

    /// <summary>Floats its rigidbody on the ocean: buoyancy by depth below the surface, drag in
    /// the water and a righting torque toward up.</summary>
    public partial class SimpleFloatingObject : MonoBehaviour
    {
        public float _raiseObject;
        public float _buoyancyCoeff;
        public float _dragInWaterRotational;
        private float _boyancyTorque;
        private float _objectWidth;
        private float _dragInWaterRight;
        private float _dragInWaterForward;
        private bool _inWater;
        private SampleFlowHelper _sampleFlowHelper = new SampleFlowHelper();
        private Rigidbody _rb;

        private void Start() => _rb = GetComponent<Rigidbody>();

        /// <summary>Takes another floater's parameters.</summary>
        internal void Take(SimpleFloatingObject other)
        {
            _raiseObject = other._raiseObject;
            _buoyancyCoeff = other._buoyancyCoeff;
            _dragInWaterRotational = other._dragInWaterRotational;
            _boyancyTorque = other._boyancyTorque;
            _objectWidth = other._objectWidth;
            _dragInWaterRight = other._dragInWaterRight;
            _dragInWaterForward = other._dragInWaterForward;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            OceanRenderer ocean = OceanRenderer.Instance;
            if (!ocean || !_rb) return;
            Vector3 pos = transform.position;
            float height = ocean.HeightAt(GetInstanceID(), _objectWidth, pos, out Vector3 waterVelocity);
            float depth = height - pos.y + _raiseObject;
            _inWater = depth > 0f;
            if (!_inWater) return;
            _rb.AddForce(Vector3.up * _buoyancyCoeff * depth, ForceMode.Acceleration);
            Vector2 flow = Vector2.zero;
            _sampleFlowHelper.Init(pos, _objectWidth);
            _sampleFlowHelper.Sample(ref flow);
            Vector3 relative = _rb.velocity - waterVelocity - new Vector3(flow.x, 0f, flow.y);
            _rb.AddForce(-transform.right * Vector3.Dot(transform.right, relative) * _dragInWaterRight
                - transform.forward * Vector3.Dot(transform.forward, relative) * _dragInWaterForward,
                ForceMode.Acceleration);
            _rb.AddTorque(-_rb.angularVelocity * _dragInWaterRotational, ForceMode.Acceleration);
            _rb.AddTorque(Vector3.Cross(transform.up, Vector3.up) * _boyancyTorque, ForceMode.Acceleration);
        }
    }
}
