/*
 * A server-simulated blast that flies at a fixed speed, grows its radius with age through
 * JakBlast.Radius, rides over floors and stops at walls. Each fixed step it probes for floor,
 * sweeps a thin sphere (a tenth of the radius) for walls, then damages enemies along the travelled
 * segment with a full-radius capsule, hitting each health component at most once. It is destroyed
 * when Age reaches JakBlast.Lifetime, or when the stall tracker or the impact flag ends it, with a
 * wall effect spawned there. Clients get only the birth timestamp through initial serialization,
 * so Age and Radius agree for the presentation object, which is created only when a graphics
 * device exists.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor
{
    public sealed class JakBlastProjectile : NetworkBehaviour
    {
        ProjectileController controller;
        ProjectileDamage damage;
        TeamFilter team;
        RoR2.Run.FixedTimeStamp bornAt;
        /// <summary>
        /// Fed the distance moved and the contact state every step; a true result from Record ends
        /// the blast.
        /// </summary>
        readonly JakBlast.Stall stall = new JakBlast.Stall();
        /// <summary>
        /// Margin that starts the wall sweep behind the origin and keeps the blast short of the
        /// wall it hits.
        /// </summary>
        const float Skin = 0.01f;
        /// <summary>
        /// Server-only; set in Initialized, then bent in place by Slide and Flatten.
        /// </summary>
        Vector3 velocity;
        /// <summary>
        /// Facing of the end effect: opposite the firing direction until a wall is hit, then that
        /// wall's normal.
        /// </summary>
        Vector3 normal;
        /// <summary>
        /// Reused buffer for capsule overlap queries; HitSegment doubles it whenever a query fills
        /// it.
        /// </summary>
        Collider[] overlaps = new Collider[64];
        /// <summary>
        /// World height at launch, passed to JakBlast.Impacts each step.
        /// </summary>
        float fireHeight;
        /// <summary>
        /// Sticky once Slide reports a hit, because it is ORed in; Impacts then recomputes it every
        /// step from its previous value.
        /// </summary>
        bool impact;
        /// <summary>
        /// Health components already damaged by this blast, so a body with several hurt boxes, or
        /// one caught on later steps, takes the hit once.
        /// </summary>
        readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        JakBlastPresentation presentation;

        internal static GameObject Prefab { get; private set; }
        /// <summary>
        /// On the server bornAt is set in Initialized; on clients it comes from OnDeserialize.
        /// </summary>
        internal float Age => bornAt.timeSinceClamped;
        internal float Radius => JakBlast.Radius(Age);
        internal int HitCount => victims.Count;

        /// <summary>
        /// The template stays inactive while components are added, so their Awake methods do not
        /// run on it; the network clone is built from it, the template is destroyed and the clone
        /// is activated.
        /// </summary>
        internal static GameObject BuildPrefab()
        {
            GameObject blast = new GameObject("JakDarkBlastProjectile");
            blast.SetActive(false);
            blast.AddComponent<NetworkIdentity>().localPlayerAuthority = false;
            blast.AddComponent<TeamFilter>();

            ProjectileController controller = blast.AddComponent<ProjectileController>();
            controller.allowPrediction = false;
            controller.authorityHandlesCollisionEvents = false;
            // Stopping and damage come from FixedUpdate's own physics queries rather than the
            // controller's collision impact.
            controller.doNotPerformImpactOnCollision = true;
            controller.procCoefficient = 1f;
            controller.startSound = "";
            blast.AddComponent<ProjectileDamage>();
            // Movement runs only on the server, so this component carries the position to clients.
            blast.AddComponent<ProjectileNetworkTransform>().checkForLocalPlayerAuthority = false;
            blast.AddComponent<JakBlastProjectile>();

            Prefab = PrefabAPI.InstantiateClone(blast, "JakDarkBlastProjectile", true);
            UnityEngine.Object.Destroy(blast);
            Prefab.SetActive(true);
            return Prefab;
        }

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            damage = GetComponent<ProjectileDamage>();
            team = GetComponent<TeamFilter>();
            // Unsubscribed again in OnDestroy.
            controller.onInitialized += Initialized;
        }

        /// <summary>
        /// Runs only on the server; Age counts from here, and the blast travels along its spawn
        /// facing at JakBlast.Speed.
        /// </summary>
        private void Initialized(ProjectileController shot)
        {
            if (!NetworkServer.active) { return; }

            bornAt = RoR2.Run.FixedTimeStamp.now;
            velocity = transform.forward * JakBlast.Speed;
            fireHeight = transform.position.y;
            normal = -transform.forward;
        }

        private void Start()
        {
            // With a null graphics device (as in a batch run) no presentation object is made; an
            // existing one is retired in OnDestroy.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                presentation = new GameObject("DarkBlastFlight").AddComponent<JakBlastPresentation>();
                presentation.Begin(this);
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) { return; }
            if (Age >= JakBlast.Lifetime) { NetworkServer.Destroy(gameObject); return; }

            float seconds = Time.fixedDeltaTime;
            float radius = Radius;
            // The world checks use this thin size, while damage uses the full radius.
            float thickness = radius * 0.1f;
            Vector3 origin = transform.position;
            Vector3 next = origin + velocity * seconds;

            // The probe sphere of half the radius starts half a radius above the next point and is
            // cast down one radius, so floor up to one radius below that point is found; with
            // radius 4 it reaches 4 units below.
            Vector3 floorCheck = next + Vector3.up * radius * 0.5f;
            float floorRadius = radius * 0.5f;
            if (Physics.SphereCast(floorCheck, floorRadius, Vector3.down, out RaycastHit floor, radius,
                                   LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                next.y += JakBlast.Lift(next.y, floor.point.y, radius, seconds);
            }

            Vector3 step = next - origin;
            float distance = step.magnitude;
            // A blast already touching the world within its thin size does not move this step and
            // counts as grounded for the stall check.
            bool grounded = Physics.CheckSphere(origin, thickness, LayerIndex.world.mask,
                                                QueryTriggerInteraction.Ignore);
            if (grounded)
            {
                next = origin;
            }
            else if (distance > 0f)
            {
                // Starting a skin behind the origin lets the cast detect a wall the blast already
                // sits against.
                Vector3 start = origin - step / distance * Skin;
                // The sweep takes the size the next step's check will have, so a growing blast
                // does not swell into the wall it stopped at.
                float sweepRadius = JakBlast.Radius(Age + seconds) * 0.1f;
                Vector3 direction = step / distance;
                float sweepDistance = distance + Skin;
                if (Physics.SphereCast(start, sweepRadius, direction, out RaycastHit wall, sweepDistance,
                                       LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // The hit lies a skin less than its distance from the origin, since the sweep
                    // began a skin behind; the blast stops a skin short of it, clamped at zero, so it
                    // never ends up touching the wall.
                    next = origin + step / distance * Mathf.Max(0f, wall.distance - 2f * Skin);
                    // Wall contact counts as grounded for the stall tracker.
                    grounded = true;
                    normal = wall.normal;
                    // Slide changes the velocity components in place; its result can only set the
                    // impact flag, never clear it.
                    impact |= JakBlast.Slide(ref velocity.x, ref velocity.y, ref velocity.z,
                                           normal.x, normal.y, normal.z);
                }
            }
            // Flatten and Impacts run every step, including steps where the blast did not move.
            velocity.y = JakBlast.Flatten(velocity.y, seconds);
            impact = JakBlast.Impacts(impact, next.y, fireHeight, velocity.magnitude);

            // Damage covers the segment from the old to the new position at this step's radius,
            // before the position is committed.
            HitSegment(origin, next, radius);

            transform.position = next;
            // Record receives the distance actually moved, which is zero when the blast was
            // already touching the world.
            if (stall.Record(
                    (next - origin).magnitude,
                    grounded) || impact)
            {
                EffectManager.SpawnEffect(JakEffects.Get("blast-wall"), new EffectData
                {
                    origin = next,
                    rotation = Util.QuaternionSafeLookRotation(normal)
                }, true);
                NetworkServer.Destroy(gameObject);
            }
        }

        /// <summary>
        /// If a query fills the buffer exactly there may be more colliders, so the buffer doubles
        /// and the query repeats; 64 results grow it to 128 and query again. Triggers are included
        /// in the query.
        /// </summary>
        private void HitSegment(Vector3 start, Vector3 end, float radius)
        {
            int count;
            while ((count = Physics.OverlapCapsuleNonAlloc(start, end, radius, overlaps,
                                                           LayerIndex.entityPrecise.mask,
                                                           QueryTriggerInteraction.Collide)) == overlaps.Length)
            {
                Array.Resize(ref overlaps, overlaps.Length * 2);
            }

            Vector3 segment = end - start;
            TeamMask enemies = TeamMask.GetEnemyTeams(team.teamIndex);
            for (int i = 0; i < count; i++)
            {
                Collider collider = overlaps[i];
                // Slots are emptied as they are read, so the buffer keeps no references between
                // steps.
                overlaps[i] = null;
                HurtBox hurt = collider.GetComponent<HurtBox>();
                // Skips ineligible hurt boxes, the owner's own body and anything already hit; a
                // target blocked from view is not added to victims and can still be hit on a later
                // step.
                if (!JakWeaponTargets.Eligible(hurt, enemies)
                    || hurt.healthComponent.gameObject == controller.owner
                    || victims.Contains(hurt.healthComponent))
                {
                    continue;
                }

                // The point on the segment nearest the collider's bounds centre is found through
                // SegmentFraction; the collider's closest point to it is used for line of sight
                // and as the damage position.
                Vector3 offset = collider.bounds.center - start;
                float fraction = JakBlast.SegmentFraction(
                    offset.x, offset.y, offset.z,
                    segment.x, segment.y, segment.z);
                Vector3 sample = start + segment * fraction;
                Vector3 point = collider.ClosestPoint(sample);
                if (!JakWeaponTargets.Visible(sample, point) || !victims.Add(hurt.healthComponent)) { continue; }

                DamageInfo info = new DamageInfo
                {
                    attacker = controller.owner,
                    inflictor = gameObject,
                    damage = damage.damage,
                    crit = damage.crit,
                    procChainMask = controller.procChainMask,
                    procCoefficient = controller.procCoefficient,
                    damageColorIndex = damage.damageColorIndex,
                    damageType = damage.damageType,
                    position = point,
                    force = transform.forward * damage.force,
                    canRejectForce = true,
                    inflictedHurtbox = hurt
                };
                info.ModifyDamageInfo(hurt.damageModifier);
                HealthComponent health = hurt.healthComponent;
                GameObject victim = health.gameObject;
                health.TakeDamage(info);
                // The victim is read before TakeDamage and passed to both global hit events after
                // it.
                GlobalEventManager.instance.OnHitEnemy(info, victim);
                GlobalEventManager.instance.OnHitAll(info, victim);
                EffectManager.SpawnEffect(JakEffects.Get("blast-hit"), new EffectData
                {
                    origin = point
                }, true);
            }
        }

        #region Networking

        /// <summary>
        /// Only the initial state carries data, the birth timestamp; later updates report nothing
        /// to send.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!initialState) { return false; }
            RoR2.Run.FixedTimeStamp.Serialize(writer, bornAt);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (initialState) { bornAt = RoR2.Run.FixedTimeStamp.Deserialize(reader); }
        }

        #endregion

        private void OnDestroy()
        {
            if (controller) { controller.onInitialized -= Initialized; }
            if (presentation) { presentation.Retire(); }
        }
    }
}
