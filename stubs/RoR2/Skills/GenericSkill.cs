// Stand-in for the host: the game's skill slot component (RoR2.GenericSkill) with stock, recharge and
// prioritised overrides, and the body's slot list (RoR2.SkillLocator).
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public partial class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Contextual = 4 }

        /// <summary>One installed override; each keeps its own stock and recharge (its "pool").</summary>
        public partial class SkillOverride
        {
            public readonly object source;
            public readonly SkillDef skillDef;
            public readonly SkillOverridePriority priority;
            public int stock;
            public float rechargeStopwatch;

            public SkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
            {
                this.source = source; this.skillDef = skillDef; this.priority = priority;
            }
        }

        public string skillName;
        [SerializeField] private SkillFamily _skillFamily = null;
        /// <summary>Extra charges from items, added to every skill def's max stock.</summary>
        public int bonusStockFromBody;
        public float cooldownScale = 1f;

        private SkillOverride[] skillOverrides = Array.Empty<SkillOverride>();
        private SkillOverride currentOverride;
        private SkillDef _baseSkill;
        private SkillDef _skillDef;
        private EntityStateMachine _stateMachine;
        private SkillFamily initializedFamily;

        public int baseStock;
        public float baseRechargeStopwatch;

        public SkillDef baseSkill { get { Init(); return _baseSkill; } }
        public SkillDef skillDef { get { Init(); return _skillDef; } }
        public BaseSkillInstanceData skillInstanceData { get; set; }
        public CharacterBody characterBody { get; private set; }
        public event Action<GenericSkill> onSkillChanged;

        public EntityStateMachine stateMachine
        {
            get
            {
                Init();
                if (!_stateMachine && _skillDef) _stateMachine = EntityStateMachine.FindByCustomName(gameObject, _skillDef.activationStateMachineName);
                return _stateMachine;
            }
        }

        /// <summary>The running pool: the active override's, else the base skill's.</summary>
        public int stock
        {
            get { Init(); return currentOverride != null ? currentOverride.stock : baseStock; }
            set { Init(); if (currentOverride != null) currentOverride.stock = value; else baseStock = value; }
        }

        public float rechargeStopwatch
        {
            get { Init(); return currentOverride != null ? currentOverride.rechargeStopwatch : baseRechargeStopwatch; }
            set { Init(); if (currentOverride != null) currentOverride.rechargeStopwatch = value; else baseRechargeStopwatch = value; }
        }

        public int maxStock => skillDef ? skillDef.GetMaxStock(this) + bonusStockFromBody : 0;
        public int GetBaseMaxStock() => baseSkill ? baseSkill.GetMaxStock(this) + bonusStockFromBody : 0;
        public float finalRechargeInterval => skillDef ? Mathf.Max(0f, skillDef.GetRechargeInterval(this) * cooldownScale) : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public int rechargeStock => skillDef ? skillDef.GetRechargeStock(this) : 1;

        private void Awake()
        {
            // A live slot starts from its family's default with full stock and no overrides.
            characterBody = GetComponent<CharacterBody>();
            initializedFamily = null;
            skillOverrides = Array.Empty<SkillOverride>();
            currentOverride = null;
            _skillDef = null;
            _stateMachine = null;
            Init();
        }

        private void Init()
        {
            if (!_skillFamily || initializedFamily == _skillFamily) return;
            initializedFamily = _skillFamily;
            if (!characterBody) characterBody = GetComponent<CharacterBody>();
            _baseSkill = _skillFamily.defaultSkillDef;
            baseStock = _baseSkill ? _baseSkill.GetMaxStock(this) + bonusStockFromBody : 0;
            baseRechargeStopwatch = 0f;
            ApplyCurrent(false);
        }

        /// <summary>Chooses the slot's base skill (a loadout choice); the base pool starts full.</summary>
        public void SetBaseSkill(SkillDef newBaseSkill)
        {
            Init();
            _baseSkill = newBaseSkill;
            baseStock = newBaseSkill ? newBaseSkill.GetMaxStock(this) + bonusStockFromBody : 0;
            baseRechargeStopwatch = 0f;
            ApplyCurrent(true);
        }

        /// <summary>Installs an override; the highest priority (latest among equals) runs.</summary>
        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            Init();
            foreach (var existing in skillOverrides)
                if (existing.source == source && existing.skillDef == skillDef && existing.priority == priority) return;
            var entry = new SkillOverride(source, skillDef, priority)
            {
                stock = skillDef ? skillDef.GetMaxStock(this) + bonusStockFromBody : 0,
            };
            var list = new List<SkillOverride>(skillOverrides) { entry };
            skillOverrides = list.ToArray();
            ApplyCurrent(true);
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            Init();
            var list = new List<SkillOverride>(skillOverrides);
            int removed = list.RemoveAll(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            if (removed == 0) return;
            skillOverrides = list.ToArray();
            ApplyCurrent(true);
        }

        private void ApplyCurrent(bool notify)
        {
            SkillOverride best = null;
            foreach (var entry in skillOverrides)
                if (best == null || entry.priority >= best.priority) best = entry;
            var newDef = best != null ? best.skillDef : _baseSkill;
            currentOverride = best;
            if (newDef == _skillDef) return;
            if (_skillDef) _skillDef.OnUnassigned(this);
            _skillDef = newDef;
            _stateMachine = null;
            skillInstanceData = _skillDef ? _skillDef.OnAssigned(this) : null;
            if (_skillDef && _skillDef.fullRestockOnAssign && stock < maxStock) stock = maxStock;
            if (notify) onSkillChanged?.Invoke(this);
        }

        private void FixedUpdate()
        {
            if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        /// <summary>Counts the recharge and adds stock each interval, up to the max; paused while the skill's
        /// own state runs if the def begins its cooldown on skill end.</summary>
        public void RunRecharge(float dt)
        {
            if (!skillDef) return;
            int max = maxStock;
            if (stock >= max) { rechargeStopwatch = 0f; return; }
            if (skillDef.beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.state != null
                && stateMachine.state.GetType() == skillDef.activationState.stateType) return;
            float interval = finalRechargeInterval;
            rechargeStopwatch += dt;
            while (stock < max && rechargeStopwatch >= interval)
            {
                rechargeStopwatch -= interval;
                stock = Mathf.Min(max, stock + rechargeStock);
                if (interval <= 0f) break;
            }
            if (stock >= max) rechargeStopwatch = 0f;
        }

        /// <summary>Runs the base skill's recharge for <paramref name="dt"/> seconds on its own pool.</summary>
        public void RechargeBaseSkill(float dt)
        {
            if (!baseSkill) return;
            int max = GetBaseMaxStock();
            float interval = Mathf.Max(0f, baseSkill.GetRechargeInterval(this) * cooldownScale);
            int step = baseSkill.GetRechargeStock(this);
            if (baseStock >= max) { baseRechargeStopwatch = 0f; return; }
            baseRechargeStopwatch += dt;
            while (baseStock < max && baseRechargeStopwatch >= interval)
            {
                baseRechargeStopwatch -= interval;
                baseStock = Mathf.Min(max, baseStock + step);
                if (interval <= 0f) break;
            }
            if (baseStock >= max) baseRechargeStopwatch = 0f;
        }

        /// <summary>Spends stock; the recharge timer restarts if the def says so.</summary>
        public void DeductStock(int count)
        {
            stock = Mathf.Max(0, stock - count);
            if (skillDef && skillDef.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
        }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }
    }

    /// <summary>The body's four skill slots and passive.</summary>
    public partial class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            if (skill == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

        public int GetSkillSlotIndex(GenericSkill skill) => Array.IndexOf(allSkills, skill);

        public GenericSkill GetSkillAtIndex(int index)
        {
            var skills = allSkills;
            return index >= 0 && index < skills.Length ? skills[index] : null;
        }
    }
}
