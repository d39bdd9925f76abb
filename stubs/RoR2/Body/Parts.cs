// Stand-in for Risk of Rain 2's body parts (the game can't be had here): the input bank, the model
// locator, character model, child locator, hurt boxes and hit boxes, the aim animator placeholder,
// and the components that put the body's state machines into stun, freeze, shock and death.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum VisibilityLevel
    {
        Invisible,
        Cloaked,
        Revealed,
        Visible
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState jump;
        public ButtonState sprint;
        public ButtonState interact;
        public ButtonState activateEquipment;
        public Vector3 moveVector;
        private Vector3 _aimDirection = Vector3.forward;
        private CharacterBody characterBody;

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set => _aimDirection = value.normalized;
        }

        public Vector3 aimOrigin => characterBody ? characterBody.aimOrigin : transform.position;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
        }

        public Ray GetAimRay()
        {
            return new Ray(aimOrigin, aimDirection);
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        [Serializable]
        public struct LightInfo
        {
        }

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public bool autoPopulateLightInfos = true;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public int invisibilityCount;
        public VisibilityLevel visibility = VisibilityLevel.Visible;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] private NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        // Looks in the authored pairs, then among the model's descendants by name (kept as a pair).
        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++)
            {
                if (transformPairs[i].name == childName)
                {
                    return i;
                }
            }
            // Risk of Rain 2's ChildLocator looks only in the authored pairs and returns -1 for a
            // name not listed there. This stub also searches the model's descendants and adds the
            // first match as a new pair.
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child.name == childName && child != transform)
                {
                    Array.Resize(ref transformPairs, transformPairs.Length + 1);
                    transformPairs[transformPairs.Length - 1] = new NameTransformPair { name = childName, transform = child };
                    return transformPairs.Length - 1;
                }
            }
            return -1;
        }

        public Transform FindChild(int childIndex)
        {
            return childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
        }

        public Transform FindChild(string childName)
        {
            return FindChild(FindChildIndex(childName));
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier
        {
            Normal
        }

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public bool isSniperTarget;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;

        public Collider collider { get; private set; }

        private void Awake()
        {
            collider = GetComponent<Collider>();
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class HitBox : MonoBehaviour
    {
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }

    public class AimAnimator : MonoBehaviour
    {
    }

    public class SetStateOnHurt : NetworkBehaviour, IOnTakeDamageServerReceiver
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public SerializableEntityStateType hurtState;
        public float hitThreshold = 0.1f;
        public bool canBeHitStunned = true;
        public bool canBeStunned = true;
        public bool canBeFrozen = true;

        public void OnTakeDamageServer(DamageReport damageReport)
        {
            if (!targetStateMachine || !damageReport.victim || !damageReport.victim.alive)
            {
                return;
            }
            DamageInfo damageInfo = damageReport.damageInfo;
            DamageType damageType = damageInfo.damageType.damageType;
            if ((damageType & DamageType.Freeze2s) != 0)
            {
                SetFrozen(2f * damageInfo.procCoefficient);
            }
            else if ((damageType & DamageType.Shock5s) != 0)
            {
                SetShock(5f * damageInfo.procCoefficient);
            }
            else if ((damageType & DamageType.Stun1s) != 0)
            {
                SetStun(1f);
            }
            else if (canBeHitStunned && hurtState.stateType != null && damageReport.damageDealt > damageReport.victim.fullCombinedHealth * hitThreshold)
            {
                SetState(EntityStateMachine.InstantiateState(hurtState.stateType), InterruptPriority.Pain);
            }
        }

        private void SetState(EntityState state, InterruptPriority priority)
        {
            if (!targetStateMachine.SetInterruptState(state, priority))
            {
                return;
            }
            foreach (EntityStateMachine machine in idleStateMachine)
            {
                if (machine)
                {
                    machine.SetNextState(new Idle());
                }
            }
        }

        public void SetStun(float duration)
        {
            if (canBeStunned && targetStateMachine)
            {
                SetState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
            }
        }

        public void SetShock(float duration)
        {
            if (canBeStunned && targetStateMachine)
            {
                SetState(new ShockState { shockDuration = duration }, InterruptPriority.Stun);
            }
        }

        public void SetFrozen(float duration)
        {
            if (canBeFrozen && targetStateMachine)
            {
                SetState(new FrozenState { freezeDuration = duration }, InterruptPriority.Frozen);
            }
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        public void OnDeath()
        {
            if (deathStateMachine && deathState.stateType != null)
            {
                deathStateMachine.SetNextState(EntityStateMachine.InstantiateState(deathState.stateType));
            }
            foreach (EntityStateMachine machine in idleStateMachine)
            {
                if (machine)
                {
                    machine.SetNextState(new Idle());
                }
            }
        }
    }
}
