/*
 * Models a short-range scatter blast as a wedge-shaped fan in front of an origin and applies it to
 * enemies. The constructor builds a frame whose forward axis is the fan's direction.
 * ClosestFanPoint maps any point onto the fan, and Contains accepts points within 0.2 of it.
 * TryVisiblePoint searches a collider for a point that is inside the fan and has no world geometry
 * between it and the origin. Fire collects nearby hurtboxes, keeps one hit per health component,
 * and passes each through the default bullet hit callback with a distance-based damage multiplier.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace JakSurvivor
{
    internal readonly struct ScatterShot
    {
        /// <summary>
        /// Range is the fan's length and Radius the slack Contains allows around it (0.2 squared is
        /// just under the 0.04001 threshold). Below NearRange the larger damage coefficient
        /// applies.
        /// </summary>
        internal const float Range = 20f, Radius = .2f, NearRange = 6f;
        private readonly Quaternion rotation;
        internal readonly Vector3 Origin, Direction;
        /// <summary>
        /// Normalizing a zero vector gives zero and a NaN vector gives NaN, and both fail the
        /// positive-length test, so the rotation is never built from an unusable direction.
        /// </summary>
        internal ScatterShot(Vector3 origin, Vector3 direction) { Origin = origin; Direction = direction.normalized; if (!(Direction.sqrMagnitude > 0f)) throw new ArgumentException("Scatter requires a nonzero finite direction.", "direction"); rotation = Quaternion.LookRotation(Direction); }
        /// <summary>
        /// Works in the fan's local frame, with +z along Direction. Yaw is clamped to ±45° and
        /// pitch to ±15°, so the fan spans 90° across and 30° up and down. The point is then
        /// projected onto that clamped ray, with the distance clamped to 0..Range. Example: local
        /// (10, 0, 0) gives yaw 90°, clamped to 45°, and unit (0.707, 0, 0.707). The dot product is
        /// 7.07, so the closest fan point is local (5, 0, 5).
        /// </summary>
        internal Vector3 ClosestFanPoint(Vector3 point) { Vector3 local = Quaternion.Inverse(rotation) * (point - Origin); float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z), -Mathf.PI / 4f, Mathf.PI / 4f); float flat = local.x * Mathf.Sin(yaw) + local.z * Mathf.Cos(yaw); float pitch = Mathf.Clamp(Mathf.Atan2(local.y, flat), -Mathf.PI / 12f, Mathf.PI / 12f); Vector3 unit = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch)); return Origin + rotation * unit * Mathf.Clamp(Vector3.Dot(local, unit), 0f, Range); }
        internal EffectData EffectData => new EffectData { origin = Origin, start = Origin, rotation = rotation };
        internal bool IsBlocked(Vector3 aimOrigin) => Physics.Linecast(aimOrigin, Origin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || Physics.CheckSphere(Origin, .02f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        internal bool Contains(Vector3 point) => (point - ClosestFanPoint(point)).sqrMagnitude <= .04001f;
        /// <summary>
        /// Below NearRange the coefficient is 10. At or beyond it, or for a NaN distance, it is
        /// 200/30, about 6.67.
        /// </summary>
        internal float DamageCoefficient(float distance) => !(distance < NearRange) ? 200f / 30f : 10f;
        /// <summary>
        /// Tries the bounds center, then each of the eight bounds corners. For each, it alternates
        /// projection onto the fan and onto the collider, up to four extra times, until the point
        /// lies in the fan. If none of these yields an accepted surface point, it falls back to
        /// probing the collider's silhouette with raycasts.
        /// </summary>
        internal bool TryVisiblePoint(Collider collider, out Vector3 point)
        {
            Bounds bounds = collider.bounds;
            float reach; int corner;
            for (corner = -1; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner pick the sign of the x, y and z extent. For example,
                // corner 5 gives (+x, -y, +z).
                Vector3 target = corner < 0 ? bounds.center : bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                point = collider.ClosestPoint(ClosestFanPoint(target));
                for (int round = 0; round < 4 && !Contains(point); round++) point = collider.ClosestPoint(ClosestFanPoint(point));
                if (TrySurface(collider, ref point)) return true;
            }
            var center = bounds.center - Origin;
            reach = center.magnitude + bounds.extents.magnitude;
            // The fallback runs only when a ray from the origin toward the bounds center hits the
            // collider. It then bisects eight lanes spaced 45° around that ray, each spanning the
            // extents' length, to find the outermost offset that still hits. That gives a point
            // near the collider's edge as seen from the origin.
            if (collider.Raycast(new Ray(Origin, center.normalized), out RaycastHit hit, reach))
            {
                var to = Quaternion.LookRotation(center);
                for (int lane = 0; lane < 8; lane++)
                {
                    float angle = lane * Mathf.PI / 4f; Vector3 direction = to * new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f); Vector3 offset = direction * bounds.extents.magnitude;
                    float inside = 0f, outside = 1f;
                    for (int step = 0; step < 10; step++) { float fraction = (inside + outside) * .5f; if (collider.Raycast(new Ray(Origin, (center + offset * fraction).normalized), out hit, reach)) inside = fraction; else outside = fraction; }
                    if (collider.Raycast(new Ray(Origin, (center + offset * inside).normalized), out hit, reach)) { point = hit.point; if (TrySurface(collider, ref point)) return true; }
                }
            }
            point = default; return false;
        }
        /// <summary>
        /// Accepts a point only if it lies in the fan. It then snaps the point to the first
        /// collider surface along the ray from the origin, reaching Radius past it. The snapped
        /// point must still be in the fan, with no world geometry between it and the origin.
        /// </summary>
        private bool TrySurface(Collider collider, ref Vector3 point)
        {
            if (!Contains(point)) return false;
            var direct = point - Origin; if (direct.sqrMagnitude > 1e-6f && collider.Raycast(new Ray(Origin, direct.normalized), out var exact, direct.magnitude + Radius)) point = exact.point;
            return Contains(point) && !Physics.Linecast(Origin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
        internal void Fire(CharacterBody body, Vector3 aimOrigin, float damage, bool crit)
        {
            if (IsBlocked(aimOrigin)) return;
            var hit = new HashSet<HealthComponent>();
            var data = new BulletAttack { owner = body.gameObject, weapon = body.gameObject, origin = Origin, aimVector = Direction, teamIndexOverride = body.teamComponent.teamIndex, damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary), procCoefficient = 1f, force = 250f, isCrit = crit, falloffModel = BulletAttack.FalloffModel.None, hitEffectPrefab = null };
            foreach (var collider in Physics.OverlapSphere(Origin, Range + Radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var victim = collider.GetComponent<HurtBox>();
                HealthComponent health = victim ? victim.healthComponent : null;
                // The set is filled only after a visible point is found. A health component whose
                // first collider is hidden can therefore still be hit through a later collider.
                if (!health || !health.alive || health == body.healthComponent || hit.Contains(health) || TeamComponent.GetObjectTeam(health.gameObject) == body.teamComponent.teamIndex || !TryVisiblePoint(collider, out var point)) continue;
                hit.Add(health); var offset = point - Origin; float distance = offset.magnitude; Vector3 target = health.body ? health.body.corePosition : health.transform.position;
                // The damage coefficient uses the distance to the victim's core position, not the
                // distance to the hit point.
                data.damage = damage * DamageCoefficient(Vector3.Distance(Origin, target));
                var impact = new BulletAttack.BulletHit { ray = new Ray(Origin, distance > .0001f ? offset / distance : Direction), point = point, surfaceNormal = distance > .0001f ? -offset / distance : -Direction, distance = distance, collider = collider, entityObject = health.gameObject, hitHurtBox = victim, hurtBox = victim, damageModifier = victim.damageModifier };
                BulletAttack.defaultHitCallback.Invoke(data, ref impact);
                EffectManager.SpawnEffect(JakEffects.Get("scatter-hit"), new EffectData { origin = point, start = Origin, rotation = Quaternion.LookRotation(impact.surfaceNormal) }, true);
            }
        }
    }
}
