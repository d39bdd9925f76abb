// Stand-in for the base game's own entity states (the game can't be had here): the main character
// state that moves, jumps and fires skills from the input bank, the spawn, stun, shock, freeze and
// death states, Idle, and the static fields of base game states that the sources read.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public class Uninitialized : EntityState
    {
    }

    public class Idle : EntityState
    {
    }

    public class BaseCharacterMain : BaseState
    {
        public Animator modelAnimator;
        public Vector3 estimatedVelocity;
        private Vector3 previousPosition;

        public bool hasCharacterMotor => characterMotor;
        public bool hasCharacterDirection => characterDirection;
        public bool hasCharacterBody => characterBody;
        public bool hasInputBank => inputBank;
        public bool hasSkillLocator => skillLocator;
        public bool hasModelAnimator => modelAnimator;

        public override void OnEnter()
        {
            base.OnEnter();
            modelAnimator = GetModelAnimator();
            previousPosition = transform.position;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Vector3 position = transform.position;
            estimatedVelocity = (position - previousPosition) / Time.fixedDeltaTime;
            previousPosition = position;
        }

        public override void Update()
        {
            base.Update();
            if (Time.deltaTime > 0f)
            {
                UpdateAnimationParameters();
            }
        }

        public virtual void UpdateAnimationParameters()
        {
            if (!hasModelAnimator)
            {
                return;
            }
            bool moving = hasInputBank && inputBank.moveVector.sqrMagnitude > 0.01f;
            modelAnimator.SetBool("isMoving", moving);
            modelAnimator.SetBool("isSprinting", hasCharacterBody && characterBody.isSprinting);
            modelAnimator.SetBool("isGrounded", isGrounded);
        }
    }

    public class GenericCharacterMain : BaseCharacterMain
    {
        public AimAnimator aimAnimator;
        public Vector3 moveVector;
        public Vector3 aimDirection;
        public bool jumpInputReceived;
        public bool sprintInputReceived;

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();
            aimAnimator = model ? model.GetComponent<AimAnimator>() : null;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
            {
                GatherInputs();
            }
            HandleMovements();
            PerformInputs();
        }

        public virtual void GatherInputs()
        {
            if (!hasInputBank)
            {
                return;
            }
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived |= inputBank.jump.justPressed;
            sprintInputReceived |= inputBank.sprint.down;
        }

        public virtual void HandleMovements()
        {
            if (hasCharacterMotor)
            {
                characterMotor.moveDirection = moveVector;
            }
            if (hasCharacterDirection)
            {
                characterDirection.moveVector = hasCharacterBody && characterBody.shouldAim ? aimDirection : moveVector;
            }
            if (isAuthority)
            {
                ProcessJump();
                if (hasCharacterBody)
                {
                    characterBody.isSprinting = sprintInputReceived && moveVector.sqrMagnitude > 0.01f;
                }
            }
        }

        public virtual void ProcessJump()
        {
            if (!hasCharacterMotor || !hasCharacterBody || !jumpInputReceived || characterMotor.jumpCount >= characterBody.maxJumpCount)
            {
                return;
            }
            float bonus = characterMotor.jumpCount >= characterBody.baseJumpCount ? 1.5f : 1f;
            ApplyJumpVelocity(characterMotor, characterBody, bonus, bonus);
            if (hasModelAnimator)
            {
                int layer = modelAnimator.GetLayerIndex("Body");
                if (layer >= 0)
                {
                    modelAnimator.CrossFadeInFixedTime(characterMotor.jumpCount == 0 ? "Jump" : "BonusJump", 0.05f, layer);
                }
            }
            characterMotor.jumpCount++;
        }

        public static void ApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault = false)
        {
            Vector3 velocity = characterMotor.moveDirection;
            velocity.y = 0f;
            if (velocity.sqrMagnitude > 0f)
            {
                velocity.Normalize();
            }
            velocity *= characterBody.moveSpeed * horizontalBonus;
            velocity.y = characterBody.jumpPower * verticalBonus;
            characterMotor.Motor.ForceUnground();
            characterMotor.velocity = velocity;
        }

        public virtual void PerformInputs()
        {
            if (!isAuthority)
            {
                return;
            }
            if (hasSkillLocator && hasInputBank)
            {
                HandleSkill(skillLocator.primary, ref inputBank.skill1);
                HandleSkill(skillLocator.secondary, ref inputBank.skill2);
                HandleSkill(skillLocator.utility, ref inputBank.skill3);
                HandleSkill(skillLocator.special, ref inputBank.skill4);
            }
            jumpInputReceived = false;
            sprintInputReceived = false;
        }

        private static void HandleSkill(GenericSkill skillSlot, ref InputBankTest.ButtonState buttonState)
        {
            if (buttonState.down && skillSlot && (!skillSlot.mustKeyPress || !buttonState.hasPressBeenClaimed) && skillSlot.ExecuteIfReady())
            {
                buttonState.hasPressBeenClaimed = true;
            }
        }
    }

    public class SpawnTeleporterState : BaseState
    {
        public static float duration = 4f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Body", "SpawnTeleporter");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }

    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Body", "Stun");
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Frozen;
        }
    }

    public class ShockState : BaseState
    {
        public float shockDuration = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Body", "Shock");
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= shockDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Frozen;
        }
    }

    public class FrozenState : BaseState
    {
        public float freezeDuration = 0.35f;
        private Animator modelAnimator;

        public override void OnEnter()
        {
            base.OnEnter();
            modelAnimator = GetModelAnimator();
            if (modelAnimator)
            {
                modelAnimator.enabled = false;
            }
            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
            }
            if (fixedAge >= freezeDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (modelAnimator)
            {
                modelAnimator.enabled = true;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Frozen;
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        public static float bodyPreservationDuration = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
            }
            if (characterDirection)
            {
                characterDirection.moveVector = characterDirection.forward;
            }
            PlayDeathAnimation();
        }

        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            PlayCrossfade("Body", "Death", crossfadeDuration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
            }
            if (fixedAge >= bodyPreservationDuration && isAuthority)
            {
                Destroy(gameObject);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }

    namespace Commando
    {
        public class DeathState : GenericCharacterDeath
        {
            // The body falls as a ragdoll, pushed up and along its last motion, instead of playing a death animation.
            public override void OnEnter()
            {
                base.OnEnter();
                Vector3 force = Vector3.up * 3f + (characterMotor ? characterMotor.velocity : Vector3.zero);
                Transform model = GetModelTransform();
                RagdollController ragdoll = model ? model.GetComponent<RagdollController>() : null;
                if (ragdoll) ragdoll.BeginRagdoll(force);
            }

            public override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
            {
            }
        }

        namespace CommandoWeapon
        {
            /// <summary>
            /// Empty in this stub, so entering it fires nothing, unlike the game's Commando pistol
            /// state, which fires its pistol shots.
            /// </summary>
            public class FirePistol2 : BaseSkillState
            {
            }
        }
    }

    namespace GrandParent
    {
        /// <summary>
        /// Empty in this stub, so entering it plays no spawn animation or sound, unlike the game's
        /// Grandparent spawn state.
        /// </summary>
        public class SpawnState : BaseState
        {
        }
    }
}
