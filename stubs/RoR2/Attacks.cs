// Stand-in for the host: the game's attacks — bullets, blasts and melee overlaps — which find
// hurt boxes through the physics stand-in and apply damage to enemies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    internal static class AttackLog
    {
        internal static string Names(IEnumerable<HealthComponent> victims)
        {
            var names = victims.Where(v => v).Select(v => v.name).ToArray();
            return names.Length == 0 ? "no victims" : string.Join(", ", names);
        }

        /// <summary>Applies one hit to a hurt box's health component and fires the global hit events.</summary>
        internal static void Apply(DamageInfo info, HurtBox hurtBox)
        {
            info.ModifyDamageInfo(hurtBox.damageModifier);
            var health = hurtBox.healthComponent;
            health.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
            GlobalEventManager.instance.OnHitAll(info, health.gameObject);
        }

        internal static bool IsEnemy(HurtBox hurtBox, TeamIndex team, GameObject attacker, AttackerFiltering filtering)
        {
            if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) return false;
            bool self = attacker && hurtBox.healthComponent.gameObject == attacker;
            if (self) return filtering == AttackerFiltering.AlwaysHitSelf || filtering == AttackerFiltering.AlwaysHit;
            return FriendlyFireManager.ShouldDirectHitProceed(hurtBox.healthComponent, team);
        }
    }

    public partial class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        public struct BulletHit
        {
            public Ray ray;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public GameObject entityObject;
            public HurtBox hitHurtBox;
            public HurtBox hurtBox;
            public HurtBox.DamageModifier damageModifier;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float damage = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public float force;
        public bool isCrit;
        public float radius;
        public float maxDistance = 200f;
        /// <summary>
        /// Nothing in this stub reads falloffModel, so a bullet does the same damage at any
        /// distance. The game's DefaultBullet and Buckshot models lower damage with distance.
        /// </summary>
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public bool smartCollision;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName = "";
        public TeamIndex? teamIndexOverride;
        public HitCallback hitCallback;

        public static readonly HitCallback defaultHitCallback = DefaultHitCallbackImplementation;

        public BulletAttack() { hitCallback = defaultHitCallback; }

        public TeamIndex team => teamIndexOverride ?? TeamComponent.GetObjectTeam(owner);

        /// <summary>Casts the bullet from origin along aimVector; it stops at the first world surface
        /// or enemy hurt box (hurt boxes of the owner and its team are passed through).</summary>
        public void Fire()
        {
            var direction = aimVector.sqrMagnitude > 0f ? aimVector.normalized : Vector3.forward;
            var ray = new Ray(origin, direction);
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            var buffer = new RaycastHit[64];
            int count = radius > 0f
                ? Physics.SphereCastNonAlloc(origin, radius, direction, buffer, maxDistance, mask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(ray, buffer, maxDistance, mask, QueryTriggerInteraction.Ignore);
            var hits = buffer.Take(count).Where(h => h.collider).OrderBy(h => h.distance).ToList();
            Vector3 end = origin + direction * maxDistance;
            string victim = "nothing";
            var attackTeam = team;
            foreach (var raycast in hits)
            {
                var hurtBox = raycast.collider.GetComponent<HurtBox>();
                if (hurtBox)
                {
                    if (!hurtBox.healthComponent || !hurtBox.healthComponent.alive || (owner && hurtBox.healthComponent.gameObject == owner)) continue;
                    if (!FriendlyFireManager.ShouldDirectHitProceed(hurtBox.healthComponent, attackTeam)) continue;
                }
                Vector3 point = raycast.distance > 0f ? raycast.point : raycast.collider.ClosestPoint(origin);
                var hit = new BulletHit
                {
                    ray = ray,
                    point = point,
                    surfaceNormal = raycast.distance > 0f ? raycast.normal : -direction,
                    distance = raycast.distance,
                    collider = raycast.collider,
                    entityObject = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : raycast.collider.gameObject,
                    hitHurtBox = hurtBox,
                    hurtBox = hurtBox,
                    damageModifier = hurtBox ? hurtBox.damageModifier : HurtBox.DamageModifier.Normal
                };
                end = point;
                victim = hurtBox ? hit.entityObject.name : raycast.collider.name + " (world)";
                bool stop = (hitCallback ?? defaultHitCallback).Invoke(this, ref hit);
                if (stop) break;
            }
            // The game's bullets print nothing. This stub writes one line to standard output for
            // every shot.
            System.Console.WriteLine($"[game] bullet from {(owner ? owner.name : "?")} ({damage:0.##} dmg) hits {victim} at {Vector3.Distance(origin, end):0.##} m");
            if (tracerEffectPrefab)
            {
                var data = new EffectData { origin = end, start = origin };
                var muzzleOwner = weapon ? weapon : owner;
                if (muzzleOwner && !string.IsNullOrEmpty(muzzleName)) data.SetChildLocatorTransformReference(muzzleOwner, muzzleName);
                EffectManager.SpawnEffect(tracerEffectPrefab, data, true);
            }
        }

        /// <summary>Spawns the hit effect and damages an enemy hurt box; returns true (the bullet stops).</summary>
        private static bool DefaultHitCallbackImplementation(BulletAttack attack, ref BulletHit hit)
        {
            if (attack.hitEffectPrefab)
                EffectManager.SpawnEffect(attack.hitEffectPrefab, new EffectData
                {
                    origin = hit.point,
                    rotation = hit.surfaceNormal.sqrMagnitude > 0f ? Util.QuaternionSafeLookRotation(hit.surfaceNormal) : Quaternion.identity
                }, true);
            var hurtBox = hit.hitHurtBox;
            if (!hurtBox || !hurtBox.healthComponent) return true;
            if (attack.owner && hurtBox.healthComponent.gameObject == attack.owner) return false;
            if (!FriendlyFireManager.ShouldDirectHitProceed(hurtBox.healthComponent, attack.team)) return false;
            var info = new DamageInfo
            {
                attacker = attack.owner,
                inflictor = attack.weapon,
                damage = attack.damage,
                crit = attack.isCrit,
                position = hit.point,
                force = hit.ray.direction * attack.force,
                procCoefficient = attack.procCoefficient,
                damageType = attack.damageType,
                damageColorIndex = attack.damageColorIndex,
                procChainMask = attack.procChainMask,
                inflictedHurtbox = hurtBox
            };
            info.ModifyDamageInfo(hit.damageModifier);
            var health = hurtBox.healthComponent;
            health.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
            GlobalEventManager.instance.OnHitAll(info, health.gameObject);
            return true;
        }
    }

    public partial class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { None, NearestHit }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public float procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        /// <summary>
        /// Nothing in this stub reads falloffModel, so every victim takes the full baseDamage. The
        /// game's Linear and SweetSpot models scale blast damage by distance from the center.
        /// </summary>
        public FalloffModel falloffModel = FalloffModel.Linear;
        public LoSType losType;
        public AttackerFiltering attackerFiltering;

        /// <summary>Damages every enemy health component with a hurt box in the sphere once, at its nearest hurt box.</summary>
        public void Fire()
        {
            var colliders = Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            var nearest = new Dictionary<HealthComponent, (HurtBox box, Vector3 point, float distance)>();
            foreach (var collider in colliders)
            {
                var hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
                if (!AttackLog.IsEnemy(hurtBox, teamIndex, attacker, attackerFiltering)) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && attacker && hurtBox.healthComponent.gameObject == attacker) continue;
                Vector3 point = collider.ClosestPoint(position);
                float distance = Vector3.Distance(point, position);
                if (distance > radius) continue;
                if (losType == LoSType.NearestHit && distance > 0f &&
                    Physics.Linecast(position, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                if (!nearest.TryGetValue(hurtBox.healthComponent, out var best) || distance < best.distance)
                    nearest[hurtBox.healthComponent] = (hurtBox, point, distance);
            }
            foreach (var pair in nearest)
            {
                var (box, point, _) = pair.Value;
                Vector3 away = point - position;
                var info = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage,
                    crit = crit,
                    position = point,
                    force = (away.sqrMagnitude > 0f ? away.normalized : Vector3.up) * baseForce + bonusForce,
                    procCoefficient = procCoefficient,
                    damageType = damageType | DamageType.AOE,
                    damageColorIndex = damageColorIndex,
                    procChainMask = procChainMask,
                    inflictedHurtbox = box
                };
                AttackLog.Apply(info, box);
            }
            // The game's blasts print nothing. This stub writes one line to standard output for
            // every blast.
            System.Console.WriteLine($"[game] blast by {(attacker ? attacker.name : "?")} at {position} r={radius:0.##} ({baseDamage:0.##} dmg): {nearest.Count} hit — {AttackLog.Names(nearest.Keys)}");
        }
    }

    public partial class OverlapAttack
    {
        public struct OverlapInfo
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 pushDirection;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering = AttackerFiltering.NeverHitSelf;
        public float damage = 1f;
        public float procCoefficient = 1f;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public GameObject hitEffectPrefab;
        public Vector3 forceVector;
        public float pushAwayForce;
        public HitBoxGroup hitBoxGroup;
        /// <summary>Lets the caller change the collected hits (e.g. their push) before damage.</summary>
        public Action<List<OverlapInfo>> modifyOverlapAttackResults;

        private readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        /// <summary>Hits each enemy health component with a hurt box inside the group's hit boxes,
        /// once per attack; returns true if anything was hit.</summary>
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            var infos = new List<OverlapInfo>();
            var seen = new HashSet<HealthComponent>();
            Vector3 attackerPosition = attacker ? attacker.transform.position : hitBoxGroup.transform.position;
            foreach (var hitBox in hitBoxGroup.hitBoxes)
            {
                if (!hitBox || !hitBox.gameObject.activeInHierarchy) continue;
                Vector3 center = hitBox.transform.position;
                float reach = hitBox.halfExtents.magnitude;
                foreach (var collider in Physics.OverlapSphere(center, reach, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    var hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
                    if (!AttackLog.IsEnemy(hurtBox, teamIndex, attacker, attackerFiltering)) continue;
                    var health = hurtBox.healthComponent;
                    if (ignoredHealthComponentList.Contains(health) || seen.Contains(health)) continue;
                    Vector3 point = collider.ClosestPoint(center);
                    if (!hitBox.Contains(point)) continue;
                    seen.Add(health);
                    Vector3 target = health.body ? health.body.corePosition : health.transform.position;
                    Vector3 push = target - attackerPosition;
                    infos.Add(new OverlapInfo { hurtBox = hurtBox, hitPosition = point, pushDirection = push.sqrMagnitude > 0f ? push.normalized : Vector3.zero });
                }
            }
            if (infos.Count == 0) return false;
            modifyOverlapAttackResults?.Invoke(infos);
            foreach (var hit in infos)
            {
                ignoredHealthComponentList.Add(hit.hurtBox.healthComponent);
                hitResults?.Add(hit.hurtBox);
                if (hitEffectPrefab)
                {
                    var effect = new EffectData { origin = hit.hitPosition, rotation = Util.QuaternionSafeLookRotation(hit.pushDirection) };
                    effect.SetHurtBoxReference(hit.hurtBox);
                    EffectManager.SpawnEffect(hitEffectPrefab, effect, true);
                }
                var info = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = damage,
                    crit = isCrit,
                    position = hit.hitPosition,
                    force = forceVector + pushAwayForce * hit.pushDirection,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    procChainMask = procChainMask,
                    inflictedHurtbox = hit.hurtBox
                };
                AttackLog.Apply(info, hit.hurtBox);
            }
            // The game's melee attacks print nothing. This stub writes one line to standard output
            // for every attack that hits.
            System.Console.WriteLine($"[game] overlap attack by {(attacker ? attacker.name : "?")} ({hitBoxGroup.groupName}, {damage:0.##} dmg): {infos.Count} hit — {AttackLog.Names(infos.Select(i => i.hurtBox.healthComponent))}");
            return true;
        }
    }
}
