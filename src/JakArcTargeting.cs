/*
 * Picks one candidate index for an arc shot from an origin and direction, or -1. Each candidate is
 * scored by its surface distance weighted by how far it lies off the direction, and marked
 * eligible within reach and a 30° cone, or when airborne, within 30 units and ahead. The best
 * eligible candidate that world reports visible wins, and hidden ones are skipped in turn. Failing
 * that, the candidate matching focus is used unless it lies well behind.
 */
using System;
using System.Numerics;

namespace JakSurvivor
{
    /// <summary>
    /// Select overwrites Distance, Score and Flags on every call. Radius is clamped to be
    /// non-negative.
    /// </summary>
    internal struct ArcCandidate
    {
        internal readonly int Health, Box;
        internal readonly Vector3 Point;
        internal readonly float Radius;
        internal float Distance, Score;
        internal byte Flags;
        internal ArcCandidate(int health, int box, Vector3 point, float radius = 0f) { Health = health; Box = box; Point = point; Radius = Math.Max(0f, radius); Distance = Score = 0f; Flags = 0; }
    }
    internal static class JakArcTargeting
    {
        internal const float Reach = 88f, ConeDegrees = 30f, AirReach = 30f;
        private static readonly float ConeTangent = (float)Math.Tan(ConeDegrees * Math.PI / 180);
        private const byte Eligible = 1, Occluded = 2;
        internal static int Select(Vector3 origin, Vector3 direction, ArcCandidate[] candidates, int count, IArcWorld world, ArcFocus focus, bool airborne = false)
        {
            float magnitude = direction.Length(); if (magnitude <= 0f) return -1; direction /= magnitude;
            for (int i = 0; i < count; i++)
            {
                ref ArcCandidate c = ref candidates[i]; c.Flags = 0; c.Distance = 0f; Vector3 delta = c.Point - origin; float sq = delta.LengthSquared();
                if (c.Health == 0 || c.Box == 0 || sq <= 0f) continue;
                // On the ground, surface 20 straight ahead scores 0.2 and at 90° scores 20. The
                // factor is floored at 0.01.
                c.Distance = (float)Math.Sqrt(sq); float forward = Vector3.Dot(delta, direction); float projection = Math.Max(-1f, Math.Min(1f, forward / c.Distance)); float surface = c.Distance - c.Radius; c.Score = airborne ? surface : surface * Math.Max(0.01f, 1f - projection);
                // The cone test allows the perpendicular offset minus the radius up to forward*tan
                // 30°, about 0.577*forward.
                if (surface < (airborne ? AirReach : Reach) && (airborne ? forward >= 0f : (float)Math.Sqrt(Math.Max(0f, sq - forward * forward)) - c.Radius <= forward * ConeTangent)) c.Flags = Eligible;
            }
            while (true)
            {
                // Ties on score are broken by lower Health, then lower Box.
                int best = -1; for (int i = 0; i < count; i++) if ((candidates[i].Flags & (Eligible | Occluded)) == Eligible && (best < 0 || Ranked(candidates[i], candidates[best]))) best = i;
                if (best < 0) break; if (world.Visible(origin, best)) return best; candidates[best].Flags |= Occluded;
            }
            for (int i = 0; i < count; i++)
            {
                // The focus match is used only if it was not found occluded. When airborne, it is
                // rejected beyond 25 units unless within 60° of the direction. On the ground, it
                // is rejected when more than 120° off horizontally.
                ref ArcCandidate c = ref candidates[i]; if (focus.Health == 0 || c.Health != focus.Health || c.Box != focus.Box || (c.Flags & Occluded) != 0 || c.Distance <= 0f) continue;
                float projection = Vector3.Dot(c.Point - origin, direction) / c.Distance; if (airborne) { if (c.Distance > 25f && projection < .5f) return -1; } else { Vector3 offset = c.Point - origin; float crossing = (float)Math.Sqrt((offset.X * offset.X + offset.Z * offset.Z) * (direction.X * direction.X + direction.Z * direction.Z)); if (crossing > 0f && (offset.X * direction.X + offset.Z * direction.Z) / crossing < -.5f) return -1; }
                return world.Visible(origin, i) ? i : -1;
            }
            return -1;
        }
        private static bool Ranked(in ArcCandidate a, in ArcCandidate b) => a.Score != b.Score ? a.Score < b.Score : a.Health != b.Health ? a.Health < b.Health : a.Box < b.Box;
    }
}
