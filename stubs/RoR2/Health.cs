// Stand-in for the host: the game's health component (health, regen, taking damage and
// dying) and the body locators around it (model locator, sound locator, aim animator).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HealthComponent : NetworkBehaviour
    {
        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        public CharacterBody body { get; private set; }
        public bool alive => health > 0f || !started;
        public float fullHealth => body ? body.maxHealth : health;
        public float fullShield => body ? body.maxShield : 0f;
        public float combinedHealth => health + shield + barrier;
        private bool started;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        private void Start()
        {
            if (started) return;
            if (body) body.RecalculateStats();
            if (health <= 0f) health = fullHealth;
            if (shield <= 0f) shield = fullShield;
            started = true;
        }

        private void FixedUpdate()
        {
            if (!alive || !body) return;
            if (body.regen > 0f) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        /// <summary>Applies a hit: crit doubles, armor reduces (100 / (100 + armor)), shield then
        /// health absorb it; the report goes to the body's receivers and the global event.</summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            // This stub runs TakeDamage wherever it is called, with no check that the server is
            // active, unlike the game, where TakeDamage is a server-only method and a call on a
            // client is refused with a warning.
            if (damageInfo == null) return;
            if (!started) Start();
            if (!alive || godMode)
            {
                damageInfo.rejected = true;
                return;
            }
            var attackerTeam = damageInfo.attacker ? TeamComponent.GetObjectTeam(damageInfo.attacker) : TeamIndex.None;
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= 2f;
            if (body && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = body.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            amount = Mathf.Max(0f, amount);
            float before = combinedHealth;
            float remaining = amount;
            float fromBarrier = Mathf.Min(barrier, remaining); barrier -= fromBarrier; remaining -= fromBarrier;
            float fromShield = Mathf.Min(shield, remaining); shield -= fromShield; remaining -= fromShield;
            health -= remaining;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && health < 1f) health = 1f;
            if (body && damageInfo.force != Vector3.zero && !(damageInfo.canRejectForce && body.isChampion))
            {
                var motor = GetComponent<CharacterMotor>();
                if (motor) motor.ApplyForce(damageInfo.force);
            }
            string attackerName = damageInfo.attacker ? damageInfo.attacker.name : "the world";
            System.Console.WriteLine($"[game] {name} takes {amount:0.##} damage{(damageInfo.crit ? " (crit)" : "")} from {attackerName} [{damageInfo.damageType}] health {Mathf.Max(0f, health):0.##}/{fullHealth:0.##}");
            var report = new DamageReport(damageInfo, this, amount, before);
            foreach (var receiver in GetComponents<IOnTakeDamageServerReceiver>())
                receiver.OnTakeDamageServer(report);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0f)
            {
                health = 0f;
                System.Console.WriteLine($"[game] {name} dies");
                var death = GetComponent<CharacterDeathBehavior>();
                if (death) death.OnDeath();
            }
        }
    }

    /// <summary>Points at the body's model (a child object).</summary>
    public partial class ModelLocator : MonoBehaviour
    {
        [SerializeField] private Transform _modelTransform;
        public Transform modelBaseTransform;
        public bool normalizeToFloor;

        public Transform modelTransform
        {
            get => _modelTransform;
            set { if (_modelTransform == value) return; _modelTransform = value; }
        }
    }

    /// <summary>The body's base-game sound names.</summary>
    public partial class SfxLocator : MonoBehaviour
    {
        public string jumpSound;
        public string landingSound;
        public string deathSound;
    }

    /// <summary>Drives the model's aim layers from the input bank's aim.</summary>
    public partial class AimAnimator : MonoBehaviour
    {
        public InputBankTest inputBank;
        public CharacterDirection directionComponent;
        public float pitchRangeMin = -70f, pitchRangeMax = 70f;
        public float yawRangeMin = -135f, yawRangeMax = 135f;
        private Animator animator;

        private void Awake() { animator = GetComponent<Animator>(); }

        /// <summary>Writes the aim's yaw (relative to the facing) and pitch as 0..1 cycles across the ranges.</summary>
        private void Update()
        {
            if (!animator || !inputBank) return;
            Vector3 aim = inputBank.aimDirection;
            Vector3 forward = directionComponent ? directionComponent.forward : transform.forward;
            float aimYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            float faceYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            float yaw = Mathf.DeltaAngle(faceYaw, aimYaw);
            float pitch = -Mathf.Asin(Mathf.Clamp(aim.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            animator.SetFloat("aimYawCycle", Mathf.Clamp01((yaw - yawRangeMin) / Mathf.Max(1e-4f, yawRangeMax - yawRangeMin)) * 0.999f);
            animator.SetFloat("aimPitchCycle", Mathf.Clamp01((pitch - pitchRangeMin) / Mathf.Max(1e-4f, pitchRangeMax - pitchRangeMin)) * 0.999f);
        }
    }
}
