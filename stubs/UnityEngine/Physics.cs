// Stand-in for Unity's physics queries: line, ray, sphere-cast, capsule and sphere-overlap tests
// against enabled, non-trigger box and sphere colliders of active objects, filtered by layer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public bool isTrigger;
        /// <summary>Distance along a ray (unit direction) at which a sphere of the given radius first touches this collider.</summary>
        internal abstract bool Sweep(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal);
        internal abstract float Distance(Vector3 point);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        Vector3 Half => Vector3.Scale(size * .5f, new Vector3(Math.Abs(transform.lossyScale.x), Math.Abs(transform.lossyScale.y), Math.Abs(transform.lossyScale.z)));
        internal override bool Sweep(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            var inverse = Quaternion.Inverse(transform.rotation);
            Vector3 o = inverse * (origin - transform.TransformPoint(center)), d = inverse * direction, half = Half;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0;
            distance = 0; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float h = half[i] + radius;
                if (Math.Abs(d[i]) < 1e-8f) { if (Math.Abs(o[i]) > h) return false; continue; }
                float t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
            }
            // A query that starts inside the collider does not report it, as in the engine.
            if (near > far || near < 0) return false;
            var local = Vector3.zero; local[axis] = -Math.Sign(d[axis]);
            distance = near; normal = transform.rotation * local;
            return true;
        }
        internal override float Distance(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (point - transform.TransformPoint(center)), half = Half, outside = Vector3.zero;
            for (int i = 0; i < 3; i++) outside[i] = Math.Max(0f, Math.Abs(p[i]) - half[i]);
            return outside.magnitude;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = .5f;
        float WorldRadius => radius * Math.Max(Math.Abs(transform.lossyScale.x), Math.Max(Math.Abs(transform.lossyScale.y), Math.Abs(transform.lossyScale.z)));
        internal override bool Sweep(Vector3 origin, Vector3 direction, float sweepRadius, out float distance, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center), m = origin - c;
            float r = WorldRadius + sweepRadius, b = Vector3.Dot(m, direction), q = m.sqrMagnitude - r * r;
            distance = 0; normal = Vector3.zero;
            if (q < 0 || b > 0 || b * b - q < 0) return false;
            distance = -b - MathF.Sqrt(b * b - q);
            normal = (origin + direction * distance - c).normalized;
            return true;
        }
        internal override float Distance(Vector3 point) => Math.Max(0f, Vector3.Distance(point, transform.TransformPoint(center)) - WorldRadius);
    }

    /// <summary>
    /// Rigidbody here only stores its two flags; nothing moves bodies or applies gravity, unlike
    /// Unity's physics simulation.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = -1;

        /// <summary>
        /// Triggers are included only for QueryTriggerInteraction.Collide, so UseGlobal acts like
        /// Ignore here, whereas Unity resolves UseGlobal through Physics.queriesHitTriggers, which
        /// is true by default.
        /// </summary>
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            Object.All.OfType<Collider>().Where(c => !c.destroyed && c.isEnabled && c.gameObject.activeInHierarchy &&
                (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide)).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default; hit.distance = float.PositiveInfinity;
            direction = direction.normalized;
            foreach (var c in Colliders(layerMask, triggers))
                if (c.Sweep(origin, direction, radius, out var distance, out var normal) && distance <= maxDistance && distance < hit.distance)
                    hit = new RaycastHit { distance = distance, normal = normal, collider = c, point = origin + direction * distance - normal * radius };
            return hit.collider != null;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, triggers);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction triggers) =>
            Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, triggers);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers) =>
            Linecast(start, end, out _, layerMask, triggers);
        /// <summary>
        /// The capsule is tested at 17 evenly spaced points along the segment, from 0/16 to 16/16,
        /// so a thin collider between two samples of a long capsule can be missed; Unity tests the
        /// whole capsule.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Colliders(layerMask, triggers).Any(c => Enumerable.Range(0, 17).Any(i => c.Distance(Vector3.Lerp(start, end, i / 16f)) < radius));
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Colliders(layerMask, triggers).Where(c => c.Distance(position) < radius).ToArray();
    }
}
