// Stand-in for Risk of Rain 2's EntityState, BaseState and BaseSkillState (the game can't be had
// here): the state base classes with the helpers the game's and the plug-in's states call. Members
// that callers use from outside a state are public here.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public float age { get; set; }
        public float fixedAge { get; set; }

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.commonComponents.transform;
        public bool isAuthority => Util.HasEffectiveAuthority(outer.networkIdentity);
        public CharacterBody characterBody => outer.commonComponents.characterBody;
        public CharacterMotor characterMotor => outer.commonComponents.characterMotor;
        public CharacterDirection characterDirection => outer.commonComponents.characterDirection;
        public InputBankTest inputBank => outer.commonComponents.inputBank;
        public SkillLocator skillLocator => outer.commonComponents.skillLocator;
        public TeamComponent teamComponent => outer.commonComponents.teamComponent;
        public ModelLocator modelLocator => outer.commonComponents.modelLocator;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void ModifyNextState(EntityState nextState)
        {
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        public virtual void OnSerialize(NetworkWriter writer)
        {
        }

        public virtual void OnDeserialize(NetworkReader reader)
        {
        }

        public T GetComponent<T>() where T : Component
        {
            return outer.GetComponent<T>();
        }

        public static void Destroy(Object obj)
        {
            Object.Destroy(obj);
        }

        public static void Destroy(Object obj, float t)
        {
            Object.Destroy(obj, t);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Object.Instantiate(original, position, rotation);
        }

        public TeamIndex GetTeam()
        {
            return teamComponent ? teamComponent.teamIndex : TeamIndex.None;
        }

        public Transform GetModelTransform()
        {
            return modelLocator ? modelLocator.modelTransform : null;
        }

        public Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        public ChildLocator GetModelChildLocator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        public Transform FindModelChild(string childName)
        {
            ChildLocator locator = GetModelChildLocator();
            return locator ? locator.FindChild(childName) : null;
        }

        public AimAnimator GetAimAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<AimAnimator>() : null;
        }

        public Ray GetAimRay()
        {
            if (inputBank)
            {
                return inputBank.GetAimRay();
            }
            return new Ray(transform.position, transform.forward);
        }

        public void StartAimMode(float duration = 2f, bool snap = false)
        {
            StartAimMode(GetAimRay(), duration, snap);
        }

        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection && aimRay.direction != Vector3.zero)
            {
                if (snap)
                {
                    characterDirection.forward = aimRay.direction;
                }
                characterDirection.moveVector = aimRay.direction;
            }
            if (characterBody)
            {
                characterBody.SetAimTimer(duration);
            }
        }

        public void PlayAnimation(string layerName, string animationStateName)
        {
            Animator animator = GetModelAnimator();
            if (animator)
            {
                PlayAnimationOnAnimator(animator, layerName, animationStateName);
            }
        }

        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration = 0f)
        {
            Animator animator = GetModelAnimator();
            if (!animator)
            {
                return;
            }
            // The duration argument is ignored here and the rate parameter stays at 1, and
            // crossfadeDuration is also unused. Risk of Rain 2's version sets the rate parameter
            // to the clip's length divided by duration, so that the clip fills the given time.
            animator.SetFloat(playbackRateParam, 1f);
            PlayAnimationOnAnimator(animator, layerName, animationStateName);
        }

        public static void PlayAnimationOnAnimator(Animator modelAnimator, string layerName, string animationStateName)
        {
            int layer = modelAnimator.GetLayerIndex(layerName);
            modelAnimator.Play(animationStateName, layer, 0f);
        }

        public void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            Animator animator = GetModelAnimator();
            if (animator)
            {
                animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
            }
        }

        public void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            Animator animator = GetModelAnimator();
            if (!animator)
            {
                return;
            }
            // The rate parameter is held at 1 and duration is ignored here, unlike Risk of Rain 2.
            // The game scales the rate by the clip length over duration.
            animator.SetFloat(playbackRateParam, 1f);
            animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public float damageStat;
        public float critStat;
        public float moveSpeedStat;

        public bool isGrounded => characterMotor && characterMotor.isGrounded;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                attackSpeedStat = characterBody.attackSpeed;
                damageStat = characterBody.damage;
                critStat = characterBody.crit;
                moveSpeedStat = characterBody.moveSpeed;
            }
        }

        public bool RollCrit()
        {
            return characterBody && characterBody.master && Util.CheckRoll(critStat, characterBody.master);
        }

        public void SmallHop(CharacterMotor characterMotor, float smallHopVelocity)
        {
            if (characterMotor)
            {
                characterMotor.Motor.ForceUnground();
                characterMotor.velocity = new Vector3(characterMotor.velocity.x, Mathf.Max(characterMotor.velocity.y, smallHopVelocity), characterMotor.velocity.z);
            }
        }

        public HitBoxGroup FindHitBoxGroup(string groupName)
        {
            Transform model = GetModelTransform();
            if (!model)
            {
                return null;
            }
            foreach (HitBoxGroup group in model.GetComponents<HitBoxGroup>())
            {
                if (group.groupName == groupName)
                {
                    return group;
                }
            }
            return null;
        }

        public struct HitStopCachedState
        {
            public Vector3 characterVelocity;
            public string playbackName;
            public float playbackRate;
        }

        public HitStopCachedState CreateHitStopCachedState(CharacterMotor characterMotor, Animator animator, string playbackRateAnimationParameter)
        {
            HitStopCachedState state = new HitStopCachedState { playbackName = playbackRateAnimationParameter };
            if (characterMotor)
            {
                state.characterVelocity = new Vector3(characterMotor.velocity.x, Mathf.Max(0f, characterMotor.velocity.y), characterMotor.velocity.z);
            }
            if (animator)
            {
                state.playbackRate = animator.GetFloat(playbackRateAnimationParameter);
            }
            return state;
        }

        public void ConsumeHitStopCachedState(HitStopCachedState hitStopCachedState, CharacterMotor characterMotor, Animator animator)
        {
            if (characterMotor)
            {
                characterMotor.velocity = hitStopCachedState.characterVelocity;
            }
            if (animator)
            {
                animator.SetFloat(hitStopCachedState.playbackName, hitStopCachedState.playbackRate);
            }
        }

        /// <summary>
        /// Does nothing in this stub, while Risk of Rain 2's version kicks the player's camera by a
        /// random recoil within these ranges.
        /// </summary>
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax)
        {
        }
    }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        public bool IsKeyDownAuthority()
        {
            if (!skillLocator || !inputBank)
            {
                return false;
            }
            switch (skillLocator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return inputBank.skill1.down;
                case SkillSlot.Secondary: return inputBank.skill2.down;
                case SkillSlot.Utility: return inputBank.skill3.down;
                case SkillSlot.Special: return inputBank.skill4.down;
                default: return false;
            }
        }
    }
}
