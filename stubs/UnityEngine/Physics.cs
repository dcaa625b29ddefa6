// Stand-in for the Unity engine's physics: colliders placed in the world (sphere, capsule, box) found by
// overlap, ray and sphere casts, and rigidbodies that move by their velocity. Not Unity's code.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>Distance from p to the collider's surface (0 inside).</summary>
        internal virtual float Distance(Vector3 p) => Vector3.Distance(p, bounds.ClosestPoint(p));
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        internal override float Distance(Vector3 p) => Mathf.Max(0f, Vector3.Distance(p, transform.TransformPoint(center)) - WorldRadius);
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        /// <summary>
        /// The direction value is never read. Distance always lines the capsule up with
        /// transform.up and bounds stay upright, where Unity uses 0, 1 and 2 for the X, Y and Z
        /// axes. Radius and height are not scaled by the transform here.
        /// </summary>
        public int direction { get; set; } = 1;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(2 * radius, Mathf.Max(height, 2 * radius), 2 * radius));
        internal override float Distance(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), up = transform.up * Mathf.Max(0f, height * 0.5f - radius);
            Vector3 a = c - up, b = c + up, ab = b - a;
            float t = ab.sqrMagnitude < 1e-8f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Mathf.Max(0f, Vector3.Distance(p, a + ab * t) - radius);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        /// <summary>
        /// This ignores the transform's rotation, so a turned box is tested as an upright one,
        /// while Unity's bounds enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class MeshCollider : Collider { }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Impulse: velocity += f / mass; break;
                case ForceMode.VelocityChange: velocity += f; break;
                case ForceMode.Acceleration: velocity += f * Time.fixedDeltaTime; break;
                default: velocity += f / mass * Time.fixedDeltaTime; break;
            }
        }
        public void Sleep() { velocity = Vector3.zero; }
        public void WakeUp() { }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// Only gravity and velocity move bodies. Drag, angularVelocity, constraints and collisions
        /// are not applied, unlike in Unity's physics step.
        /// </summary>
        internal static void Simulate(float dt)
        {
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                rb.transform.position += rb.velocity * dt;
            }
        }

        static bool Passes(Collider c, int mask, QueryTriggerInteraction q) =>
            c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);
        static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q) => Object.FindObjectsOfType<Collider>().Where(c => Passes(c, mask, q));

        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            All(mask, q).Where(c => c.Distance(p) <= r).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphere(p, r, mask, q), results);
        public static bool CheckSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(p, r, mask, q).Length > 0;
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 half, Collider[] results, Quaternion rot, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var inv = Quaternion.Inverse(rot);
            // A collider counts when its bounds center lies within the rotated box widened by its
            // bounds extents. This approximates Unity's exact shape overlap.
            return Fill(All(mask, q).Where(c =>
            {
                var l = inv * (c.ClosestPoint(center) - center);
                var b = c.bounds; float pad = Mathf.Min(b.extents.x, b.extents.z);
                l = inv * (b.center - center);
                return Mathf.Abs(l.x) <= half.x + pad && Mathf.Abs(l.y) <= half.y + b.extents.y && Mathf.Abs(l.z) <= half.z + pad;
            }).ToArray(), results);
        }
        static int Fill(Collider[] found, Collider[] results) { int n = Mathf.Min(found.Length, results.Length); System.Array.Copy(found, results, n); return n; }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, dir, out hit, maxDistance, mask, q);
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, dir, out hit, maxDistance, mask, q);
        public static bool Raycast(Vector3 origin, Vector3 dir, float maxDistance = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, dir, out _, maxDistance, mask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, 0f, ray.direction, out hit, maxDistance, mask, q);

        /// <summary>Marches along the ray in small steps and reports the first collider it touches.</summary>
        static bool Cast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            hit = default;
            dir = dir.normalized;
            var cs = All(mask, q).ToArray();
            if (cs.Length == 0 || dir == Vector3.zero) return false;
            // Casts reach at most 1000 units in 0.05 steps, so distances snap to the step and thin
            // colliders can be stepped over, while Unity's casts are exact. Starting at d = 0 also
            // reports a collider that contains the origin, which Unity's casts skip.
            float max = Mathf.Min(maxDistance, 1000f);
            for (float d = 0f; d <= max; d += 0.05f)
            {
                var p = origin + dir * d;
                foreach (var c in cs)
                    if (c.Distance(p) <= radius)
                    {
                        var b = c.bounds;
                        var n = (p - b.center); n = Mathf.Abs(n.y) >= b.extents.y - 0.06f ? new Vector3(0, Mathf.Sign(n.y), 0) : n.normalized;
                        hit = new RaycastHit { point = p, distance = d, collider = c, normal = n };
                        return true;
                    }
            }
            return false;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) s_ignored.Add((a, b)); else s_ignored.Remove((a, b)); }
        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignored.Contains((a, b)) || s_ignored.Contains((b, a));
    }
}
