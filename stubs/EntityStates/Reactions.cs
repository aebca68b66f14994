// Stand-in for the host: the game's hurt, stun, shock and frozen reaction states, the generic
// character death, and the components that start them (SetStateOnHurt, CharacterDeathBehavior).
using EntityStates;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    /// <summary>A timed reaction that holds the machine and then returns to main.</summary>
    public abstract partial class TimedReactionState : BaseState
    {
        public float duration = 0.3f;
        protected abstract string AnimationName { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            PlayCrossfade("Body", AnimationName, 0.1f);
            // The game's reaction states print nothing. This stub writes one line to standard
            // output each time one starts.
            System.Console.WriteLine("[game] " + (gameObject ? gameObject.name : "?") + " " + GetType().Name + " for " + duration.ToString("0.##") + " s");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }

    public partial class HurtState : TimedReactionState
    {
        protected override string AnimationName => "Hurt";
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }

    public partial class StunState : TimedReactionState
    {
        public float stunDuration { get => duration; set => duration = value; }
        protected override string AnimationName => "Stun";
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }

    public partial class ShockState : TimedReactionState
    {
        protected override string AnimationName => "Shock";
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }

    public partial class FrozenState : TimedReactionState
    {
        protected override string AnimationName => "Frozen";
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    /// <summary>The plain death: movement stops, the death animation plays, and nothing interrupts it.</summary>
    public partial class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero; characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f); }
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            // A dead body's hurt boxes are switched off, so attacks and aim pass through it.
            var group = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            if (group) foreach (var box in group.hurtBoxes) if (box && box.collider) box.collider.enabled = false;
            PlayDeathAnimation();
            // The game prints nothing on death. This stub writes one line to standard output for
            // every death.
            System.Console.WriteLine("[game] " + (gameObject ? gameObject.name : "?") + " died (" + GetType().Name + ")");
        }

        protected virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            PlayCrossfade("Body", "Death", "Death.playbackRate", 2f, crossfadeDuration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace RoR2
{
    /// <summary>Puts the target machine into a hurt or stun state when told to.</summary>
    public partial class SetStateOnHurt : MonoBehaviour, IOnTakeDamageServerReceiver
    {
        /// <summary>A stunning hit stuns for a second; any other hit of at least 15 % of full health makes it flinch.</summary>
        public void OnTakeDamageServer(DamageReport damageReport)
        {
            if (damageReport == null || damageReport.damageInfo == null || damageReport.victim == null || !damageReport.victim.alive) return;
            if (damageReport.damageInfo.damageType.Has(DamageType.Stun1s)) SetStun(1f);
            else if (damageReport.damageDealt >= damageReport.victim.fullHealth * 0.15f) SetPain();
        }

        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public SerializableEntityStateType hurtState = new SerializableEntityStateType(typeof(HurtState));
        public bool canBeHitStunned = true;
        public bool canBeStunned = true;

        private void Awake()
        {
            if (!targetStateMachine) targetStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private bool Interrupt(EntityState reaction, InterruptPriority priority)
        {
            if (!targetStateMachine) return false;
            if (!targetStateMachine.SetInterruptState(reaction, priority)) return false;
            foreach (var machine in idleStateMachine)
                if (machine) machine.SetNextState(new Idle());
            return true;
        }

        public bool SetPain()
        {
            if (!canBeHitStunned) return false;
            var state = EntityStateCatalog.InstantiateState(ref hurtState) ?? new HurtState();
            return Interrupt(state, InterruptPriority.Pain);
        }

        public bool SetStun(float duration)
        {
            if (!canBeStunned) return false;
            return Interrupt(new StunState { stunDuration = duration }, InterruptPriority.Stun);
        }
    }

    /// <summary>On death, runs <see cref="deathState"/> on the Body machine and idles the others.</summary>
    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        /// <summary>Called by the health component when the body dies.</summary>
        public void OnDeath()
        {
            var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine)
            {
                var state = EntityStateCatalog.InstantiateState(ref deathState) ?? new GenericCharacterDeath();
                machine.SetNextState(state);
            }
            var idles = idleStateMachine != null && idleStateMachine.Length > 0 ? idleStateMachine : gameObject.GetComponents<EntityStateMachine>();
            foreach (var other in idles)
                if (other && other != machine) other.SetNextState(new Idle());
        }
    }
}
