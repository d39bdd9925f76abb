// Stand-in for Risk of Rain 2's entity state machines (the game can't be had here): a machine runs
// its state's OnEnter / FixedUpdate / Update / OnExit, honours SetNextState, SetInterruptState
// against the state's minimum interrupt priority, ModifyNextState before OnExit, and records each
// state it enters ("state" in StandIn.Report).
using System;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public struct CommonComponentCache
        {
            public Transform transform;
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public Rigidbody rigidbody;
            public InputBankTest inputBank;
            public SkillLocator skillLocator;
            public HealthComponent healthComponent;
            public TeamComponent teamComponent;
            public ModelLocator modelLocator;

            public CommonComponentCache(GameObject gameObject)
            {
                transform = gameObject.transform;
                characterBody = gameObject.GetComponent<CharacterBody>();
                characterMotor = gameObject.GetComponent<CharacterMotor>();
                characterDirection = gameObject.GetComponent<CharacterDirection>();
                rigidbody = gameObject.GetComponent<Rigidbody>();
                inputBank = gameObject.GetComponent<InputBankTest>();
                skillLocator = gameObject.GetComponent<SkillLocator>();
                healthComponent = gameObject.GetComponent<HealthComponent>();
                teamComponent = gameObject.GetComponent<TeamComponent>();
                modelLocator = gameObject.GetComponent<ModelLocator>();
            }
        }

        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }
        private EntityState nextState;
        [NonSerialized] public CommonComponentCache commonComponents;
        public NetworkIdentity networkIdentity { get; private set; }

        private void Awake()
        {
            networkIdentity = GetComponent<NetworkIdentity>();
            commonComponents = new CommonComponentCache(gameObject);
            state = new Uninitialized { outer = this };
        }

        private void Start()
        {
            if (nextState == null && state is Uninitialized && initialStateType.stateType != null)
            {
                SetState(InstantiateState(initialStateType.stateType));
            }
        }

        internal static EntityState InstantiateState(Type type)
        {
            return type == null ? null : (EntityState)Activator.CreateInstance(type);
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(InstantiateState(mainStateType.stateType ?? typeof(Idle)));
        }

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            return (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority))
            {
                return false;
            }
            SetNextState(newNextState);
            return true;
        }

        public bool IsInMainState()
        {
            return state != null && state.GetType() == mainStateType.stateType;
        }

        public bool HasPendingState()
        {
            return nextState != null;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.ModifyNextState(newState);
            state?.OnExit();
            state = newState;
            StandIn.Report.Add("state", $"{Util.CleanName(gameObject)}/{customName}: {newState.GetType().Name}");
            newState.OnEnter();
        }

        private void Update()
        {
            state?.Update();
        }

        private void FixedUpdate()
        {
            if (nextState != null)
            {
                SetState(nextState);
            }
            state?.FixedUpdate();
        }

        private void OnDestroy()
        {
            state?.OnExit();
            state = null;
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            return gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);
        }
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        /// <summary>
        /// Only holds the list of machines here. Risk of Rain 2's component also sends its
        /// machines' state changes over the network.
        /// </summary>
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }
}

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Frozen,
        Vehicle,
        Death
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;
        [NonSerialized] private Type type;

        public SerializableEntityStateType(Type stateType)
        {
            _typeName = stateType?.AssemblyQualifiedName;
            type = stateType;
        }

        public Type stateType
        {
            get
            {
                string name = _typeName;
                if (type == null && !string.IsNullOrEmpty(name))
                {
                    type = Type.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
                }
                return type != null && typeof(EntityState).IsAssignableFrom(type) ? type : null;
            }
            set
            {
                type = value;
                _typeName = value?.AssemblyQualifiedName;
            }
        }
    }
}
