// Stand-in for the host: the game's character body (stats, buffs, level, positions and the
// links to the body's other components) and the master and inventory behind it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public partial class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public SerializableEntityStateType preferredInitialStateType;
        public bool isChampion;
        public Transform overrideCoreTransform;
        public Transform coreTransform;
        public Transform aimOriginTransform;

        public float baseMaxHealth = 110f, levelMaxHealth = 33f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;

        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }

        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public HurtBoxGroup hurtBoxGroup { get; private set; }
        public HurtBox mainHurtBox { get; private set; }

        private CharacterMaster _master;
        public CharacterMaster master { get => _master; set { _master = value; RecalculateStats(); } }
        public Inventory inventory => _master ? _master.inventory : null;

        private bool _isSprinting;
        public bool isSprinting
        {
            get => _isSprinting;
            set { if (_isSprinting == value) return; _isSprinting = value; RecalculateStats(); }
        }

        public Vector3 corePosition
        {
            get
            {
                if (overrideCoreTransform) return overrideCoreTransform.position;
                if (coreTransform) return coreTransform.position;
                return transform.position;
            }
        }

        public Vector3 footPosition
        {
            get
            {
                var capsule = GetComponent<CapsuleCollider>();
                if (!capsule) return transform.position;
                return transform.TransformPoint(capsule.center - Vector3.up * (capsule.height * 0.5f));
            }
        }

        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        // Buffs: a count per buff index plus the timers of timed buffs.
        private int[] buffs = Array.Empty<int>();
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private struct TimedBuff { public BuffIndex buffIndex; public float timer; }

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            inputBank = GetComponent<InputBankTest>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            RecalculateStats();
        }

        private void Start()
        {
            var model = modelLocator ? modelLocator.modelTransform : null;
            hurtBoxGroup = model ? model.GetComponent<HurtBoxGroup>() : null;
            mainHurtBox = hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;
            RecalculateStats();
            if (healthComponent && healthComponent.health <= 0f && healthComponent.alive) healthComponent.health = maxHealth;
        }

        private void OnEnable() { instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }

        private void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i];
                timed.timer -= Time.fixedDeltaTime;
                if (timed.timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(timed.buffIndex);
                }
                else timedBuffs[i] = timed;
            }
        }

        /// <summary>Stats from base + per-level values at the current level; sprinting multiplies move speed.</summary>
        public void RecalculateStats()
        {
            // Stats come only from base and per-level values and the sprint multiplier, so buffs
            // and inventory items never change them. The game's own recalculation also applies
            // items and buffs. The level is read from the master here, while the game takes it
            // from the team's level.
            level = _master ? Mathf.Max(1f, _master.level) : 1f;
            float levels = level - 1f;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            maxShield = baseMaxShield + levelMaxShield * levels;
            regen = baseRegen + levelRegen * levels;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * levels) * (_isSprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * levels;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * levels;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levels;
            crit = baseCrit + levelCrit * levels;
            armor = baseArmor + levelArmor * levels;
            // Raising max health raises current health by the same amount, as levelling does.
            if (healthComponent && healthComponent.alive && oldMax > 0f && maxHealth > oldMax)
                healthComponent.health += maxHealth - oldMax;
        }

        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public bool HasBuff(BuffDef buffDef) => buffDef && HasBuff(buffDef.buffIndex);
        public int GetBuffCount(BuffIndex buffType) => buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;

        /// <summary>
        /// Applies on any process with no server check. In the game, adding a buff is a server-only
        /// call that only logs a warning when made on a client.
        /// </summary>
        public void AddBuff(BuffIndex buffType)
        {
            if (buffType < 0) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, (int)buffType + 1);
            var def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack && buffs[(int)buffType] > 0) return;
            buffs[(int)buffType]++;
            System.Console.WriteLine($"[game] {name} gains buff {(def ? def.name : buffType.ToString())} (count {buffs[(int)buffType]})");
            RecalculateStats();
        }

        public void RemoveBuff(BuffIndex buffType)
        {
            if (GetBuffCount(buffType) <= 0) return;
            buffs[(int)buffType]--;
            var def = BuffCatalog.GetBuffDef(buffType);
            System.Console.WriteLine($"[game] {name} loses buff {(def ? def.name : buffType.ToString())} (count {buffs[(int)buffType]})");
            RecalculateStats();
        }

        /// <summary>Adds the buff for the given seconds; a non-stacking buff only has its timer refreshed.</summary>
        public void AddTimedBuff(BuffIndex buffType, float duration)
        {
            if (buffType < 0) return;
            var def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack && HasBuff(buffType))
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buffIndex == buffType)
                    { timedBuffs[i] = new TimedBuff { buffIndex = buffType, timer = Mathf.Max(timedBuffs[i].timer, duration) }; return; }
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffType, timer = duration });
            AddBuff(buffType);
            System.Console.WriteLine($"[game] {name}: buff {(def ? def.name : buffType.ToString())} timed for {duration:0.##} s");
        }
        /// <summary>The authority's request; this process is the server, so it applies directly.</summary>
        public void AddTimedBuffAuthority(BuffIndex buffType, float duration) => AddTimedBuff(buffType, duration);

        /// <summary>
        /// The body is empty, so using a skill sets off nothing through the body, whereas the
        /// game's body reacts to skill use in this call.
        /// </summary>
        public void OnSkillActivated(GenericSkill skill) { }

        /// <summary>
        /// Only prints a line; the game's version also raises the jump event for its listeners and
        /// across the network.
        /// </summary>
        public void TriggerJumpEventGlobally()
        {
            System.Console.WriteLine($"[game] {name} jump event");
        }

        /// <summary>How well an observer on the given team sees this body.</summary>
        public VisibilityLevel GetVisibilityLevel(TeamIndex observerTeam)
        {
            var model = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (!model || model.invisibilityCount <= 0) return VisibilityLevel.Visible;
            return teamComponent && teamComponent.teamIndex == observerTeam ? VisibilityLevel.Revealed : VisibilityLevel.Invisible;
        }
    }

    /// <summary>The item stacks a master holds.</summary>
    public partial class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();

        public int GetItemCount(ItemIndex index) => items.TryGetValue(index, out int count) ? count : 0;
        public int GetItemCountEffective(ItemDef def) => def ? GetItemCount(def.itemIndex) : 0;
    }

    /// <summary>The controller behind a body: which prefab to spawn, its team, level and inventory.</summary>
    public partial class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public float level = 1f;

        public Inventory inventory { get; private set; }

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            if (!inventory) inventory = gameObject.AddComponent<Inventory>();
        }
    }
}
