// Stand-in for the host: the game's projectiles — the controller, damage and network-transform
// components on a projectile prefab and ProjectileManager, which fires (instantiates) them.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public partial class ProjectileController : MonoBehaviour
    {
        public bool allowPrediction = true;
        public bool authorityHandlesCollisionEvents;
        public bool doNotPerformImpactOnCollision;
        public float procCoefficient = 1f;
        public string startSound = "";
        public ProcChainMask procChainMask;
        public GameObject owner;
        public TeamFilter teamFilter { get; private set; }
        public bool initialized { get; private set; }
        public event Action<ProjectileController> onInitialized;

        private void Awake() { teamFilter = GetComponent<TeamFilter>(); }

        private void Start() => Initialize();

        /// <summary>Runs once, after the manager has set owner, team and damage.</summary>
        internal void Initialize()
        {
            if (initialized) return;
            initialized = true;
            if (!string.IsNullOrEmpty(startSound)) Util.PlaySound(startSound, gameObject);
            onInitialized?.Invoke(this);
        }
    }

    public partial class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    /// <summary>Sends the projectile's position to clients (nothing to send here: one process is the server).</summary>
    public partial class ProjectileNetworkTransform : MonoBehaviour
    {
        public bool checkForLocalPlayerAuthority = true;
    }

    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;
        public ProcChainMask procChainMask;
    }

    public partial class ProjectileManager
    {
        private static ProjectileManager _instance;
        public static ProjectileManager instance => _instance ??= new ProjectileManager();

        /// <summary>Instantiates the projectile prefab at the pose, gives it owner, team and damage, and initializes it.</summary>
        public GameObject FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) throw new ArgumentNullException(nameof(info.projectilePrefab));
            var rotation = info.rotation;
            if (rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f) rotation = Quaternion.identity;
            var instance = UnityEngine.Object.Instantiate(info.projectilePrefab, info.position, rotation);
            var controller = instance.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
                controller.procChainMask = info.procChainMask;
            }
            var team = instance.GetComponent<TeamFilter>();
            if (team) team.teamIndex = TeamComponent.GetObjectTeam(info.owner);
            var damage = instance.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.crit = info.crit;
                damage.force = info.force;
                damage.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            System.Console.WriteLine($"[game] projectile {info.projectilePrefab.name} fired by {(info.owner ? info.owner.name : "?")} at {info.position} ({info.damage:0.##} dmg)");
            if (controller && instance.activeInHierarchy) controller.Initialize();
            return instance;
        }
    }
}
