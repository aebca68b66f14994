// Stand-in for the host: the Unity engine's physics queries (ray, sphere, capsule and line casts,
// overlaps), RaycastHit and LayerMask, computed for real against the live colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public partial struct LayerMask
    {
        private int mask;
        public static implicit operator int(LayerMask layerMask) => layerMask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;

        // ---- filtering ----

        private static readonly List<Collider> scratch = new List<Collider>();

        /// <summary>Live colliders on the mask's layers, honouring the trigger rule.</summary>
        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide
                || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            Collider.all.RemoveAll(c => !c);
            scratch.Clear();
            foreach (Collider collider in Collider.all)
            {
                if (!collider.Live) continue;
                if (collider.isTrigger && !hitTriggers) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                scratch.Add(collider);
            }
            return new List<Collider>(scratch);
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        // ---- rays ----

        private static List<RaycastHit> RayAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            direction = direction.normalized;
            foreach (Collider collider in Candidates(layerMask, triggers))
                if (collider.RaycastShape(origin, direction, maxDistance, out float distance, out Vector3 normal))
                    hits.Add(new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = collider });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Hits come back sorted nearest first, so a results array that is too short keeps the
        /// nearest ones; Unity gives RaycastNonAlloc hits in no guaranteed order.
        /// </summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RayAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 offset = end - start;
            return Raycast(start, offset, out _, offset.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- swept spheres and capsules (conservative advancement) ----

        /// <summary>Sweeps the capsule a-b (a sphere when a == b) of the given radius along a unit
        /// direction against one collider. startOverlap is true when it already touches at the start.</summary>
        private static bool Sweep(Collider collider, Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance,
            out RaycastHit hit, out bool startOverlap)
        {
            hit = default; startOverlap = false;
            const float skin = 1e-4f;
            float travelled = 0f;
            for (int i = 0; i < 256; i++)
            {
                Vector3 offset = direction * travelled;
                float gap = collider.SegmentDistance(a + offset, b + offset, out Vector3 core) - radius;
                if (gap <= skin)
                {
                    if (i == 0 && gap <= 0f) { startOverlap = true; return false; }
                    Vector3 surface = collider.ClosestPoint(core);
                    Vector3 normal = core - surface;
                    normal = normal.sqrMagnitude > 1e-12f ? normal.normalized : -direction;
                    hit = new RaycastHit { point = surface, normal = normal, distance = travelled, collider = collider };
                    return true;
                }
                // Moving away from the nearest surface point: a convex shape can't be reached.
                if (Vector3.Dot(direction, collider.ClosestPoint(core) - core) <= 0f) return false;
                travelled += gap;
                if (travelled > maxDistance) return false;
            }
            return false;
        }

        private static List<RaycastHit> SweepAll(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers, bool reportStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            direction = direction.normalized;
            foreach (Collider collider in Candidates(layerMask, triggers))
            {
                if (Sweep(collider, a, b, radius, direction, maxDistance, out RaycastHit hit, out bool overlap)) hits.Add(hit);
                else if (overlap && reportStartOverlaps)
                    // Shapes touching at the start report distance 0 and a zero point.
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -direction, distance = 0f, collider = collider });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = SweepAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// Hits are sorted by distance here, with initial overlaps first at distance 0, whereas
        /// Unity does not order the hits of the NonAlloc casts.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        // ---- overlaps ----

        private static List<Collider> OverlapAll(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            foreach (Collider collider in Candidates(layerMask, triggers))
                if (collider.SegmentDistance(a, b, out _) <= radius) found.Add(collider);
            return found;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapAll(position, position, radius, layerMask, queryTriggerInteraction).Count > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapAll(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapAll(point0, point1, radius, layerMask, queryTriggerInteraction), results);
    }
}
