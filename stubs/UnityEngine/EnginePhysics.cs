// Stand-in for the Unity engine (UnityEngine namespace): colliders and physics queries (axis-aligned boxes), written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Below = 1 }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>
        /// A plain Collider has a zero-size box at its transform's position here, while Unity's
        /// bounds follow the real shape of the collider.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        // World-space axis-aligned box of a local box (center, size) under this transform.
        internal Bounds BoxBounds(Vector3 center, Vector3 size)
        {
            var t = transform;
            var e = Vector3.Scale(size * 0.5f, t.lossyScale);
            var q = t.rotation;
            Vector3 ax = q * Vector3.right, ay = q * Vector3.up, az = q * Vector3.forward;
            var ext = new Vector3(
                Math.Abs(ax.x * e.x) + Math.Abs(ay.x * e.y) + Math.Abs(az.x * e.z),
                Math.Abs(ax.y * e.x) + Math.Abs(ay.y * e.y) + Math.Abs(az.y * e.z),
                Math.Abs(ax.z * e.x) + Math.Abs(ay.z * e.y) + Math.Abs(az.z * e.z));
            return new Bounds(t.TransformPoint(center), ext * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        public override Bounds bounds => BoxBounds(center, size);
    }

    public class CharacterController : Collider
    {
        public Vector3 center = Vector3.zero;
        public float height = 2f, radius = 0.5f;
        bool _grounded;
        public bool isGrounded => _grounded;
        /// <summary>
        /// The controller is treated as an upright box of width radius * 2 and the given height,
        /// not a capsule. With the defaults that is a 1 by 2 by 1 box.
        /// </summary>
        public override Bounds bounds => BoxBounds(center, new Vector3(radius * 2, height, radius * 2));

        // Moves freely sideways; downward motion stops on the top of the first solid collider below the feet.
        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            const float lift = 0.1f, skin = 0.01f;
            var feet = bounds.center - new Vector3(0, bounds.extents.y, 0);
            if (motion.y <= 0 && Physics.Cast(new Ray(feet + Vector3.up * lift, Vector3.down), 0f, lift - motion.y + skin, -5, QueryTriggerInteraction.Ignore, this, out var hit))
            {
                float allowed = hit.distance - lift;
                if (-motion.y >= allowed - skin) { motion.y = -allowed; flags |= CollisionFlags.Below; }
            }
            _grounded = (flags & CollisionFlags.Below) != 0;
            transform.position += motion;
            return flags;
        }
    }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        /// <summary>
        /// Unity's Physics.queriesHitTriggers is a settable setting that defaults to true. Here it
        /// is fixed at true, so UseGlobal queries always include triggers.
        /// </summary>
        const bool QueriesHitTriggers = true;

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q, Collider except)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && QueriesHitTriggers);
            return Object.All.OfType<Collider>().Where(c => !c.destroyed && c.enabled && !ReferenceEquals(c, except) && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)).ToArray();
        }

        // Sweeps a sphere of the given radius (0: a ray) and returns every hit, nearest first.
        // A ray that starts inside a box does not hit it; a sphere that starts overlapping one hits it at distance 0.
        internal static List<RaycastHit> CastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, Collider except)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q, except))
            {
                var b = c.bounds;
                var grown = new Bounds(b.center, b.size + Vector3.one * (radius * 2));
                if (grown.Contains(ray.origin))
                {
                    if (radius <= 0) continue;
                    hits.Add(new RaycastHit { _collider = c, point = b.ClosestPoint(ray.origin), distance = 0 });
                    continue;
                }
                if (!grown.IntersectRay(ray, out var d) || d > maxDistance) continue;
                hits.Add(new RaycastHit { _collider = c, point = b.ClosestPoint(ray.GetPoint(d)), distance = d });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        internal static bool Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, Collider except, out RaycastHit hit)
        {
            var hits = CastAll(ray, radius, maxDistance, layerMask, q, except);
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction, null, out _);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(new Ray(origin, direction), radius, maxDistance, layerMask, queryTriggerInteraction, null).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction, null).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
    }
}
