// Stand-in for the host: the Unity engine's collider components (box, capsule, mesh)
// with their world-space shapes taken from the transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>A convex collision shape in world space. Every query in Physics goes through
    /// ClosestPoint (exact distance to the shape) and RaycastShape (exact ray entry).</summary>
    public abstract partial class Collider : Component
    {
        // Every collider ever made; queries skip destroyed, disabled and inactive ones.
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled = true;
        public bool isTrigger;

        protected Collider() { all.Add(this); }

        /// <summary>True when queries may see this collider.</summary>
        internal bool Live => this && enabled && gameObject && gameObject.activeInHierarchy;

        public abstract Bounds bounds { get; }

        /// <summary>The point on (or inside) the shape nearest to position; position itself
        /// when it lies inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>First entry of the ray into the shape; a ray starting inside finds nothing.</summary>
        internal abstract bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 direction = ray.direction.normalized;
            if (!RaycastShape(ray.origin, direction, maxDistance, out float distance, out Vector3 normal)) return false;
            hitInfo = new RaycastHit { point = ray.origin + direction * distance, normal = normal, distance = distance, collider = this };
            return true;
        }

        /// <summary>Distance from a point to the shape (0 inside).</summary>
        internal float Distance(Vector3 point) => (point - ClosestPoint(point)).magnitude;

        /// <summary>Distance from a segment to the shape: the point distance is convex along the
        /// segment, so a golden-section search finds its minimum.</summary>
        internal float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onSegment)
        {
            if ((b - a).sqrMagnitude < 1e-12f) { onSegment = a; return Distance(a); }
            const float ratio = 0.618034f;
            float lo = 0f, hi = 1f;
            float x1 = hi - ratio * (hi - lo), x2 = lo + ratio * (hi - lo);
            float f1 = Distance(Vector3.Lerp(a, b, x1)), f2 = Distance(Vector3.Lerp(a, b, x2));
            for (int i = 0; i < 48 && hi - lo > 1e-6f; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - ratio * (hi - lo); f1 = Distance(Vector3.Lerp(a, b, x1)); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + ratio * (hi - lo); f2 = Distance(Vector3.Lerp(a, b, x2)); }
            }
            float best = (lo + hi) * 0.5f, bestDistance = Distance(Vector3.Lerp(a, b, best));
            float da = Distance(a), db = Distance(b);
            if (da < bestDistance) { best = 0f; bestDistance = da; }
            if (db < bestDistance) { best = 1f; bestDistance = db; }
            onSegment = Vector3.Lerp(a, b, best);
            return bestDistance;
        }

        // Ray against a sphere; false if the origin is inside or the sphere is missed/behind.
        internal static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float t)
        {
            t = 0f;
            Vector3 m = origin - center;
            float c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f) return false;
            float b = Vector3.Dot(m, direction);
            if (b > 0f) return false;
            float discriminant = b * b - c;
            if (discriminant < 0f) return false;
            t = -b - Mathf.Sqrt(discriminant);
            return true;
        }

        // Ray against a capsule (segment a-b, radius r), origin outside.
        internal static bool RayCapsule(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, float radius, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = Vector3.zero;
            Vector3 axis = b - a; float length = axis.magnitude;
            if (length < 1e-6f)
            {
                if (!RaySphere(origin, direction, a, radius, out t)) return false;
                normal = (origin + direction * t - a).normalized; return true;
            }
            Vector3 u = axis / length;
            // Lateral (cylinder) part, solved in the plane perpendicular to the axis.
            Vector3 m = origin - a;
            Vector3 dPerp = direction - u * Vector3.Dot(direction, u);
            Vector3 mPerp = m - u * Vector3.Dot(m, u);
            float A = Vector3.Dot(dPerp, dPerp), B = Vector3.Dot(mPerp, dPerp), C = Vector3.Dot(mPerp, mPerp) - radius * radius;
            bool found = false;
            if (A > 1e-12f && C > 0f)
            {
                float discriminant = B * B - A * C;
                if (discriminant >= 0f)
                {
                    float tc = (-B - Mathf.Sqrt(discriminant)) / A;
                    float s = Vector3.Dot(m + direction * tc, u);
                    if (tc >= 0f && s >= 0f && s <= length)
                    {
                        t = tc; found = true;
                        Vector3 p = origin + direction * tc;
                        normal = (p - (a + u * s)).normalized;
                    }
                }
            }
            if (!found)
            {
                // Origin inside the capsule: no hit.
                float sOrigin = Mathf.Clamp(Vector3.Dot(m, u), 0f, length);
                if ((origin - (a + u * sOrigin)).sqrMagnitude <= radius * radius) return false;
                foreach (Vector3 cap in new[] { a, b })
                    if (RaySphere(origin, direction, cap, radius, out float ts) && ts < t)
                    {
                        t = ts; found = true; normal = (origin + direction * ts - cap).normalized;
                    }
            }
            return found;
        }

        // ---- oriented boxes (centre, rotation, half extents) ----

        internal static Bounds BoxBounds(Vector3 c, Quaternion r, Vector3 h)
        {
            Vector3 x = r * Vector3.right * h.x, y = r * Vector3.up * h.y, z = r * Vector3.forward * h.z;
            return new Bounds(c, 2f * new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)));
        }

        internal static Vector3 BoxClosest(Vector3 c, Quaternion r, Vector3 h, Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(r) * (position - c);
            local = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return c + r * local;
        }

        /// <summary>Slab test in the box's frame; a ray starting inside finds nothing.</summary>
        internal static bool BoxRay(Vector3 c, Quaternion r, Vector3 h, Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Quaternion inverse = Quaternion.Inverse(r);
            Vector3 o = inverse * (origin - c), d = inverse * direction;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < -h[i] || o[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i], entrySign = -1f;
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; entrySign = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = entrySign; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f || tMin > maxDistance) return false;
            Vector3 n = Vector3.zero; n[axis] = sign;
            distance = tMin; normal = r * n;
            return true;
        }

        internal static Vector3 ClosestOnSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; float lengthSq = ab.sqrMagnitude;
            if (lengthSq < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSq);
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        private Vector3 Half { get { Vector3 s = transform.lossyScale; return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f; } }

        public override Bounds bounds => BoxBounds(transform.TransformPoint(center), transform.rotation, Half);
        public override Vector3 ClosestPoint(Vector3 position) => BoxClosest(transform.TransformPoint(center), transform.rotation, Half, position);
        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
            => BoxRay(transform.TransformPoint(center), transform.rotation, Half, origin, direction, maxDistance, out distance, out normal);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z axis.</summary>
        public int direction = 1;

        internal void WorldSegment(out Vector3 a, out Vector3 b, out float worldRadius)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Mathf.Abs(s[direction]);
            float r0 = Mathf.Abs(s[(direction + 1) % 3]), r1 = Mathf.Abs(s[(direction + 2) % 3]);
            worldRadius = radius * Mathf.Max(r0, r1);
            float half = Mathf.Max(height * 0.5f * axisScale, worldRadius) - worldRadius;
            Vector3 c = transform.TransformPoint(center), u = transform.rotation * axis;
            a = c - u * half; b = c + u * half;
        }

        public override Bounds bounds
        {
            get
            {
                WorldSegment(out Vector3 a, out Vector3 b, out float r);
                var result = new Bounds(a, Vector3.zero);
                result.Encapsulate(b);
                result.Expand(2f * r);
                return result;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            Vector3 core = ClosestOnSegment(position, a, b), offset = position - core;
            return offset.sqrMagnitude <= r * r ? position : core + offset.normalized * r;
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            return RayCapsule(origin, direction, a, b, r, out distance, out normal) && distance <= maxDistance;
        }
    }

    /// <summary>A mesh collider; its shape here is the box of the mesh's bounds.</summary>
    public partial class MeshCollider : Collider
    {
        /// <summary>
        /// convex is never read here, so every mesh collider is the box of its mesh bounds whether
        /// convex or not; Unity collides against the real mesh, or its convex hull when convex is
        /// set.
        /// </summary>
        public bool convex;
        public Mesh sharedMesh;

        private Bounds Local => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        private Vector3 Half { get { Vector3 s = transform.lossyScale, e = Local.extents; return new Vector3(Mathf.Abs(e.x * s.x), Mathf.Abs(e.y * s.y), Mathf.Abs(e.z * s.z)); } }

        public override Bounds bounds => BoxBounds(transform.TransformPoint(Local.center), transform.rotation, Half);
        public override Vector3 ClosestPoint(Vector3 position) => BoxClosest(transform.TransformPoint(Local.center), transform.rotation, Half, position);
        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
            => BoxRay(transform.TransformPoint(Local.center), transform.rotation, Half, origin, direction, maxDistance, out distance, out normal);
    }
}
