// Stand-in for the host: the game's entity-state base classes (EntityState, BaseState, BaseSkillState),
// interrupt priorities, serializable state types and the state catalog.
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>Who may cut a running state short: a state allows interrupts at or above its minimum.</summary>
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    /// <summary>A state type held by a component or asset (by type name so it survives cloning and loading).</summary>
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;

        public SerializableEntityStateType(Type stateType) { _typeName = stateType == null ? null : stateType.AssemblyQualifiedName; }

        public string typeName { get => _typeName; set => _typeName = value; }

        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(_typeName)) return null;
                var type = Type.GetType(_typeName);
                if (type != null) return type;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(_typeName);
                    if (type != null) return type;
                }
                return null;
            }
            set => _typeName = value == null ? null : value.AssemblyQualifiedName;
        }

        public override string ToString() => stateType != null ? stateType.Name : "(none)";
    }

    /// <summary>Makes state instances from their types.</summary>
    public static partial class EntityStateCatalog
    {
        /// <summary>
        /// Unlike the game's catalog, which also copies a state's configured field values onto the
        /// new instance, this stub only runs the parameterless constructor, so a state here starts
        /// with its own field initializers.
        /// </summary>
        public static EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType) || stateType.IsAbstract) return null;
            return (EntityState)Activator.CreateInstance(stateType);
        }

        public static EntityState InstantiateState(ref SerializableEntityStateType serializableStateType) =>
            InstantiateState(serializableStateType.stateType);
    }

    /// <summary>A state started by a skill slot.</summary>
    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    /// <summary>Helpers for skill states: the slot sent over the network as its slot index, and its key.</summary>
    public static partial class SkillStateMethods
    {
        public static void Serialize(ISkillState state, SkillLocator skillLocator, NetworkWriter writer)
        {
            int index = skillLocator && state.activatorSkillSlot ? skillLocator.GetSkillSlotIndex(state.activatorSkillSlot) : -1;
            writer.Write((sbyte)index);
        }

        public static void Deserialize(ISkillState state, SkillLocator skillLocator, NetworkReader reader)
        {
            int index = reader.ReadSByte();
            state.activatorSkillSlot = skillLocator ? skillLocator.GetSkillAtIndex(index) : null;
        }

        public static InputBankTest.ButtonState? GetButton(ISkillState state, SkillLocator skillLocator, InputBankTest inputBank)
        {
            if (!skillLocator || !inputBank || state.activatorSkillSlot == null) return null;
            switch (skillLocator.FindSkillSlot(state.activatorSkillSlot))
            {
                case SkillSlot.Primary: return inputBank.skill1;
                case SkillSlot.Secondary: return inputBank.skill2;
                case SkillSlot.Utility: return inputBank.skill3;
                case SkillSlot.Special: return inputBank.skill4;
                default: return null;
            }
        }

        public static bool IsKeyDownAuthority(ISkillState state, SkillLocator skillLocator, InputBankTest inputBank) =>
            GetButton(state, skillLocator, inputBank) is InputBankTest.ButtonState button && button.down;

        public static bool IsKeyJustPressedAuthority(ISkillState state, SkillLocator skillLocator, InputBankTest inputBank) =>
            GetButton(state, skillLocator, inputBank) is InputBankTest.ButtonState button && button.justPressed;
    }

    /// <summary>One state of an entity state machine: entered, ticked, exited, written and read back.</summary>
    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected bool isAuthority => outer && Util.HasEffectiveAuthority(outer.gameObject);

        protected CharacterBody characterBody => outer ? outer.commonComponents.characterBody : null;
        protected CharacterMotor characterMotor => outer ? outer.commonComponents.characterMotor : null;
        protected CharacterDirection characterDirection => outer ? outer.commonComponents.characterDirection : null;
        protected InputBankTest inputBank => outer ? outer.commonComponents.inputBank : null;
        protected HealthComponent healthComponent => outer ? outer.commonComponents.healthComponent : null;
        protected SkillLocator skillLocator => outer ? outer.commonComponents.skillLocator : null;
        protected ModelLocator modelLocator => outer ? outer.commonComponents.modelLocator : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        /// <summary>
        /// The game's Update advances an age field by Time.deltaTime; this stub has no such field
        /// and its Update does nothing.
        /// </summary>
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        /// <summary>Called on the running state with the state about to replace it, before it exits.</summary>
        public virtual void ModifyNextState(EntityState nextState) { }

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected float GetDeltaTime() => Time.fixedDeltaTime;

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }
        protected ChildLocator GetModelChildLocator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }
        protected Transform FindModelChild(string childName)
        {
            var locator = GetModelChildLocator();
            return locator ? locator.FindChild(childName) : null;
        }

        protected Ray GetAimRay()
        {
            if (inputBank) return inputBank.GetAimRay();
            return new Ray(transform.position, transform.forward);
        }

        protected void PlayAnimation(string layerName, string animationStateName)
        {
            var animator = GetModelAnimator();
            if (animator) PlayAnimationOnAnimator(animator, layerName, animationStateName);
        }

        /// <summary>Plays the state with its rate parameter set so that the clip lasts <paramref name="duration"/>.</summary>
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f)
        {
            var animator = GetModelAnimator();
            if (!animator) return;
            if (duration <= 0f) { Debug.LogWarning("EntityState.PlayAnimation: zero duration for " + animationStateName); return; }
            int layer = animator.GetLayerIndex(layerName);
            if (layer < 0) return;
            animator.SetFloat(playbackRateParam, 1f);
            if (transition > 0f) animator.CrossFadeInFixedTime(animationStateName, transition, layer);
            else animator.PlayInFixedTime(animationStateName, layer, 0f);
            float length = ClipLength(animator, layer, animationStateName);
            animator.SetFloat(playbackRateParam, length > 0f ? length / duration : 1f);
        }

        protected static void PlayAnimationOnAnimator(Animator animator, string layerName, string animationStateName)
        {
            int layer = animator.GetLayerIndex(layerName);
            if (layer >= 0) animator.PlayInFixedTime(animationStateName, layer, 0f);
        }

        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            var animator = GetModelAnimator();
            if (!animator) return;
            int layer = animator.GetLayerIndex(layerName);
            if (layer >= 0) animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, layer);
        }

        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            var animator = GetModelAnimator();
            if (!animator) return;
            if (duration <= 0f) { Debug.LogWarning("EntityState.PlayCrossfade: zero duration for " + animationStateName); return; }
            int layer = animator.GetLayerIndex(layerName);
            if (layer < 0) return;
            animator.SetFloat(playbackRateParam, 1f);
            animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, layer);
            float length = ClipLength(animator, layer, animationStateName);
            animator.SetFloat(playbackRateParam, length > 0f ? length / duration : 1f);
        }

        /// <summary>The length at rate 1 of the clip the named state plays.</summary>
        private static float ClipLength(Animator animator, int layer, string stateName)
        {
            var info = animator.GetNextAnimatorStateInfo(layer);
            if (!info.IsName(stateName)) info = animator.GetCurrentAnimatorStateInfo(layer);
            return info.IsName(stateName) ? info.length : 0f;
        }

        public override string ToString() => GetType().Name;
    }

    /// <summary>A state with the body's stats read at entry.</summary>
    public partial class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat = 1f;
        protected float critStat;
        protected float moveSpeedStat;

        protected bool isGrounded => characterMotor && characterMotor.isGrounded;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                damageStat = characterBody.damage;
                attackSpeedStat = characterBody.attackSpeed;
                critStat = characterBody.crit;
                moveSpeedStat = characterBody.moveSpeed;
            }
        }

        /// <summary>
        /// The game rolls through Util.CheckRoll with the body's master, so luck counts; this stub
        /// draws one plain roll against critStat, so critStat 25 crits only when the draw lands
        /// below 25.
        /// </summary>
        protected bool RollCrit() => characterBody && UnityEngine.Random.value * 100f < critStat;

        protected TeamIndex GetTeam() =>
            characterBody && characterBody.teamComponent ? characterBody.teamComponent.teamIndex : TeamIndex.None;

        /// <summary>Kicks the view; there is no camera on the body here, so it does nothing.</summary>
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }

        /// <summary>Turns the character to face the aim for a while (here: at once, flat).</summary>
        protected void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);

        /// <summary>
        /// The game turns the body toward the aim and holds it there for duration, snapping only
        /// when snap is set; this stub ignores snap, sets no aim timer, and uses duration only to
        /// skip the call when it is zero or less.
        /// </summary>
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (!characterDirection || duration <= 0f) return;
            var flat = new Vector3(aimRay.direction.x, 0f, aimRay.direction.z);
            if (flat.sqrMagnitude > 1e-6f) characterDirection.forward = flat.normalized;
        }

        protected HitBoxGroup FindHitBoxGroup(string groupName)
        {
            var model = GetModelTransform();
            if (!model) return null;
            foreach (var group in model.GetComponentsInChildren<HitBoxGroup>(true))
                if (group.groupName == groupName) return group;
            return null;
        }
    }

    /// <summary>A state started by a skill, knowing its slot.</summary>
    public partial class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        protected bool IsKeyDownAuthority() => SkillStateMethods.IsKeyDownAuthority(this, skillLocator, inputBank);
    }

    /// <summary>The do-nothing state (the Weapon machine's main state).</summary>
    public partial class Idle : EntityState { }
}
