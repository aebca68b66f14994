// Stand-in for the host: the game's entity state machine component (RoR2.EntityStateMachine), which
// runs one EntityState at a time, switches on request and honours interrupt priorities.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        /// <summary>The components a state reads, looked up once when the machine first runs a state.</summary>
        public struct CommonComponentCache
        {
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public InputBankTest inputBank;
            public HealthComponent healthComponent;
            public SkillLocator skillLocator;
            public ModelLocator modelLocator;
            public Rigidbody rigidbody;

            public CommonComponentCache(GameObject gameObject)
            {
                characterBody = gameObject.GetComponent<CharacterBody>();
                characterMotor = gameObject.GetComponent<CharacterMotor>();
                characterDirection = gameObject.GetComponent<CharacterDirection>();
                inputBank = gameObject.GetComponent<InputBankTest>();
                healthComponent = gameObject.GetComponent<HealthComponent>();
                skillLocator = gameObject.GetComponent<SkillLocator>();
                modelLocator = gameObject.GetComponent<ModelLocator>();
                rigidbody = gameObject.GetComponent<Rigidbody>();
            }
        }

        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        private EntityState nextState;
        private bool cached;
        private CommonComponentCache cache;

        public EntityState state { get; private set; }
        public bool destroying { get; private set; }

        public CommonComponentCache commonComponents
        {
            get
            {
                if (!cached) { cache = new CommonComponentCache(gameObject); cached = true; }
                return cache;
            }
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        private void Awake()
        {
            // A live machine starts empty (a copy of a running machine does not share its states).
            state = null;
            nextState = null;
            cached = false;
            destroying = false;
        }

        private void Start()
        {
            if (state != null || nextState != null) return;
            var initial = EntityStateCatalog.InstantiateState(ref initialStateType)
                          ?? EntityStateCatalog.InstantiateState(ref mainStateType)
                          ?? new Idle();
            SetState(initial);
        }

        /// <summary>Queues a state; it starts at the machine's next fixed step.</summary>
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) throw new ArgumentNullException(nameof(newNextState));
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            var main = EntityStateCatalog.InstantiateState(ref mainStateType) ?? new Idle();
            SetNextState(main);
        }

        /// <summary>Queues the state if the running (or queued) state allows this priority.</summary>
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool HasPendingState() => nextState != null;

        /// <summary>Switches now: the running state hears of its successor, exits, then the new one enters.</summary>
        public void SetState(EntityState newState)
        {
            if (newState == null) throw new ArgumentNullException(nameof(newState));
            nextState = null;
            newState.outer = this;
            var previous = state;
            if (previous != null)
            {
                previous.ModifyNextState(newState);
                previous.OnExit();
            }
            // The game's machine also sends the new state over the network when it has a network
            // index; this stub switches only locally.
            state = newState;
            state.OnEnter();
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state == null) Start();
            state?.FixedUpdate();
        }

        private void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }

        private void OnDestroy()
        {
            destroying = true;
            if (state != null)
            {
                var last = state;
                state = null;
                last.OnExit();
            }
        }
    }
}
