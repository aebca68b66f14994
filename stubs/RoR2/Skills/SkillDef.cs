// Stand-in for the host: the game's skill definitions (RoR2.Skills.SkillDef, SteppedSkillDef,
// SkillFamily, BaseSkillInstanceData): what a skill costs, when it may run and which state it starts.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>Per-slot data a skill def keeps while assigned to a slot.</summary>
    public partial class BaseSkillInstanceData { }

    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        /// <summary>Using the skill restarts the recharge timer.</summary>
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        /// <summary>The recharge waits while the skill's own state runs on its machine.</summary>
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        /// <summary>The button must be pressed again for each activation; holding does not repeat it.</summary>
        public bool mustKeyPress;
        /// <summary>The skill's state reports the activation to the body itself (e.g. on release).</summary>
        public bool suppressSkillActivation;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }

        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;

        /// <summary>Enough stock for the skill.</summary>
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        /// <summary>Ready, and the target machine's running state lets this skill's priority in.</summary>
        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = EntityStateCatalog.InstantiateState(ref activationState);
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        /// <summary>Starts the activation state on the slot's machine, spends the stock and reports the use.</summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = InstantiateNextState(skillSlot);
            if (state == null) throw new InvalidOperationException(skillName + ": no activation state " + activationState.typeName);
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            if (stockToConsume > 0) skillSlot.DeductStock(stockToConsume);
            var body = skillSlot.characterBody;
            if (body)
            {
                if (cancelSprintingOnActivation) body.isSprinting = false;
                if (forceSprintDuringState) body.isSprinting = true;
                if (!suppressSkillActivation) body.OnSkillActivated(skillSlot);
            }
            System.Console.WriteLine("[game] " + (skillSlot.gameObject ? skillSlot.gameObject.name : "?") + " skill " + skillName
                              + " -> " + state.GetType().Name + " on " + skillSlot.stateMachine.customName + " (stock " + skillSlot.stock + "/" + skillSlot.maxStock + ")");
        }

        /// <summary>Each fixed step while assigned: the slot's recharge.</summary>
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) => skillSlot.RunRecharge(deltaTime);

        public override string ToString() => skillName ?? name;
    }

    /// <summary>A skill that cycles through steps (a combo); the step goes to the state before it enters,
    /// advances on each use, wraps after the last, and resets after a pause longer than the grace.</summary>
    public partial class SteppedSkillDef : SkillDef
    {
        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public interface IStepSetter
        {
            void SetStep(int i);
        }

        public class InstanceData : BaseSkillInstanceData
        {
            public int step;
            public float stepGraceStopwatch;
        }

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();

        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter setter && skillSlot.skillInstanceData is InstanceData data) setter.SetStep(data.step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if (skillSlot.skillInstanceData is InstanceData data)
            {
                data.step++;
                if (data.step >= stepCount) data.step = 0;
                data.stepGraceStopwatch = 0f;
            }
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            base.OnFixedUpdate(skillSlot, deltaTime);
            if (!(skillSlot.skillInstanceData is InstanceData data)) return;
            // The grace runs only while no step of this skill is running.
            var machine = skillSlot.stateMachine;
            bool running = machine && machine.state != null && machine.state.GetType() == activationState.stateType;
            if (running) { data.stepGraceStopwatch = 0f; return; }
            data.stepGraceStopwatch += deltaTime;
            if (data.stepGraceStopwatch > stepGraceDuration) data.step = 0;
        }
    }

    /// <summary>The skill choices for one slot.</summary>
    public partial class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef =>
            variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}
