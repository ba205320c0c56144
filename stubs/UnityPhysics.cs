// Stand-in for Unity's physics (UnityEngine): box and sphere colliders with bounds, raycasts against
// them, remembered IgnoreCollision pairs, gravity, and rigidbodies whose forces change their
// velocity by ForceMode. There is no simulation step: bodies move only where code moves them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;
        public LayerMask excludeLayers;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal Vector3 World(Vector3 local) => transform.position + transform.rotation * Vector3.Scale(local, transform.localScale);
        // Distance along a unit ray to where it enters this collider; a ray starting inside misses.
        internal virtual bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) { distance = 0f; normal = Vector3.zero; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        private Vector3 Half => Vector3.Scale(size, transform.localScale) * 0.5f;
        private Vector3 WorldCenter => World(center);
        public override Bounds bounds
        {
            get
            {
                Vector3 h = Half, e = Vector3.zero;
                for (int i = 0; i < 3; i++) { Vector3 axis = Vector3.zero; axis[i] = h[i]; Vector3 w = transform.rotation * axis; e += new Vector3(Mathf.Abs(w.x), Mathf.Abs(w.y), Mathf.Abs(w.z)); }
                return new Bounds(WorldCenter, e * 2f);
            }
        }
        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 o = inv * (origin - WorldCenter), d = inv * dir, h = Half, n = Vector3.zero;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            distance = 0f; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (Mathf.Abs(o[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tMin) { tMin = t1; n = Vector3.zero; n[i] = d[i] > 0f ? -1f : 1f; }
                tMax = Mathf.Min(tMax, t2);
            }
            if (tMin > tMax || tMin < 0f) return false;
            distance = tMin; normal = transform.rotation * n;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        private float WorldRadius => radius * Mathf.Max(transform.localScale.x, Mathf.Max(transform.localScale.y, transform.localScale.z));
        private Vector3 WorldCenter => World(center);
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 oc = origin - WorldCenter;
            float r = WorldRadius, b = Vector3.Dot(oc, dir), c = oc.sqrMagnitude - r * r, disc = b * b - c;
            distance = -b - Mathf.Sqrt(Mathf.Max(disc, 0f));
            normal = (oc + dir * distance).normalized;
            return c > 0f && disc >= 0f && distance >= 0f;
        }
    }

    /// <summary>
    /// Here it is only a collider with a zero-size bounds box at the transform. It inherits the
    /// base Cast, so Physics.Raycast never hits it, whereas Unity's CharacterController is a
    /// capsule that raycasts do hit. Its velocity can also be set here, while Unity's is read-only.
    /// </summary>
    public class CharacterController : Collider
    {
        public Vector3 velocity { get; set; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();
        private static (int, int) Pair(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) Ignored.Add(Pair(collider1, collider2)); else Ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => Ignored.Contains(Pair(collider1, collider2));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit { distance = float.PositiveInfinity };
            Vector3 dir = direction.normalized;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                if (c.Cast(origin, dir, out float t, out Vector3 n) && t <= maxDistance && t < hitInfo.distance)
                    hitInfo = new RaycastHit { distance = t, point = origin + dir * t, normal = n, collider = c };
            }
            return hitInfo.collider != null;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, drag, angularDrag = 0.05f, maxDepenetrationVelocity = 10f;
        public bool useGravity = true, isKinematic;
        public int solverIterations = 6;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyInterpolation interpolation;
        public Vector3 velocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Always the transform position; Unity's worldCenterOfMass follows the body's centre of
        /// mass, which can sit away from the pivot.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        /// <summary>
        /// Empty here, whereas Unity wakes a sleeping body.
        /// </summary>
        public void WakeUp() { }
        /// <summary>
        /// Unity stores the force and applies it during the next physics step; here the velocity
        /// changes at once, so a read right after AddForce already shows it.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) velocity += Change(force, mode); }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Change(torque, mode); }
        private Vector3 Change(Vector3 f, ForceMode mode) => mode == ForceMode.Force ? f * (Time.fixedDeltaTime / mass)
            : mode == ForceMode.Acceleration ? f * Time.fixedDeltaTime : mode == ForceMode.Impulse ? f / mass : f;
    }

    public struct SoftJointLimit { public float limit, bounciness, contactDistance; }

    public class CharacterJoint : Component
    {
        public Rigidbody connectedBody;
        public bool enableProjection;
        public float projectionDistance = 0.1f, projectionAngle = 180f;
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit, swing2Limit;
    }
}
