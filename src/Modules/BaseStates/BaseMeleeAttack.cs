/*
 * A melee swing state that scales its timing by attack speed and builds one OverlapAttack on
 * entry. FixedUpdate advances a stopwatch that stands still during hit pauses and fires the attack
 * on every step inside the window. Once the stopwatch reaches the duration, the authority returns
 * the machine to its main state. Subclasses set the protected fields and play their animation
 * through PlayAttackAnimation. OnExit undoes a pause still running when the swing ends.
 */
using EntityStates;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Modules.BaseStates
{
    /// <summary>
    /// One melee swing: its OverlapAttack fires over the attack window (between the start and end
    /// fractions of the duration), each new hit pauses the swing briefly and hops the attacker in
    /// the air. From earlyExitPercentTime on, any skill may interrupt it (the next combo step);
    /// at the end the machine goes back to its main state.
    /// </summary>
    public abstract class BaseMeleeAttack : BaseSkillState
    {
        /// <summary>
        /// OnSerialize and OnDeserialize carry this value, so every copy of the state plays the
        /// same combo step.
        /// </summary>
        public int swingIndex;

        protected string hitboxGroupName;
        /// <summary>
        /// OnEnter reads these values and FixedUpdate reads the timing ones, so a subclass sets
        /// them before it calls base.OnEnter.
        /// </summary>
        protected DamageTypeCombo damageType = DamageTypeCombo.GenericPrimary;
        protected float damageCoefficient = 1f;
        protected float procCoefficient = 1f;
        protected float pushForce;
        protected Vector3 bonusForce = Vector3.zero;
        /// <summary>
        /// The fractions are of the scaled duration. With the defaults, baseDuration 1 and attack
        /// speed 2 give a 0.5 s swing that hits from 0.1 s to 0.2 s and can be cut short from 0.2
        /// s.
        /// </summary>
        protected float baseDuration = 1f;
        protected float attackStartPercentTime = 0.2f;
        protected float attackEndPercentTime = 0.4f;
        protected float earlyExitPercentTime = 0.4f;
        protected float hitStopDuration;
        protected float attackRecoil;
        protected float hitHopVelocity;

        protected string swingSoundString = "";
        protected string hitSoundString = "";
        protected string muzzleString = "";
        protected string playbackRateParam = "Slash.playbackRate";
        protected GameObject swingEffectPrefab;
        protected GameObject hitEffectPrefab;
        protected NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;

        public float duration;
        protected float stopwatch;
        protected bool inHitPause;

        private bool hasFired;
        private bool hasHopped;
        /// <summary>
        /// Counts down on every step, paused or not; only its value at the start of a pause
        /// matters, since OnHitEnemyAuthority resets it then.
        /// </summary>
        private float hitPauseTimer;
        private OverlapAttack attack;
        private Animator animator;
        private HitStopCachedState hitStopCachedState;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            animator = GetModelAnimator();
            // Keeps the body facing the aim for the whole swing plus half a second.
            StartAimMode(0.5f + duration, false);
            PlayAttackAnimation();

            // Damage and crit are fixed here, so every hit of this swing shares one crit roll.
            attack = new OverlapAttack
            {
                damageType = damageType,
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damageCoefficient * damageStat,
                procCoefficient = procCoefficient,
                hitEffectPrefab = hitEffectPrefab,
                forceVector = bonusForce,
                pushAwayForce = pushForce,
                hitBoxGroup = FindHitBoxGroup(hitboxGroupName),
                isCrit = RollCrit(),
                impactSound = impactSound
            };
        }

        protected abstract void PlayAttackAnimation();

        protected virtual void PlaySwingEffect()
        {
            EffectManager.SimpleMuzzleFlash(swingEffectPrefab, gameObject, muzzleString, false);
        }

        protected virtual void OnHitEnemyAuthority()
        {
            Util.PlaySound(hitSoundString, gameObject);
            // The first hit spends the hop even on the ground, so a swing hops at most once, and
            // only if that first hit lands in the air.
            if (!hasHopped)
            {
                if (characterMotor && !characterMotor.isGrounded && hitHopVelocity > 0f)
                {
                    SmallHop(characterMotor, hitHopVelocity);
                }
                hasHopped = true;
            }
            // A hit during a pause doesn't extend it. The length shrinks with attack speed: 0.1 s
            // at attack speed 2 lasts 0.05 s.
            if (!inHitPause && hitStopDuration > 0f)
            {
                hitStopCachedState = CreateHitStopCachedState(characterMotor, animator, playbackRateParam);
                hitPauseTimer = hitStopDuration / attackSpeedStat;
                inHitPause = true;
            }
        }

        private void EndHitPause()
        {
            ConsumeHitStopCachedState(hitStopCachedState, characterMotor, animator);
            inHitPause = false;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            hitPauseTimer -= Time.fixedDeltaTime;
            // Ending the pause before the stopwatch check lets time run again on this same step.
            if (inHitPause && hitPauseTimer <= 0f) EndHitPause();

            if (!inHitPause)
            {
                stopwatch += Time.fixedDeltaTime;
            }
            else
            {
                // Frozen in place, the swing's animation held, until the pause ends.
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                if (animator) animator.SetFloat(playbackRateParam, 0f);
            }

            // The window opens at its start fraction; a window missed in one step fires once.
            bool started = stopwatch >= duration * attackStartPercentTime;
            bool ended = stopwatch >= duration * attackEndPercentTime;
            if (started && (!ended || !hasFired))
            {
                if (!hasFired)
                {
                    hasFired = true;
                    Util.PlayAttackSpeedSound(swingSoundString, gameObject, attackSpeedStat);
                    PlaySwingEffect();
                    if (isAuthority) AddRecoil(-1f * attackRecoil, -2f * attackRecoil, -0.5f * attackRecoil, 0.5f * attackRecoil);
                }
                // On the authority, Fire runs on every step while the window is open;
                // OnHitEnemyAuthority follows only when Fire reports a hit.
                if (isAuthority && attack.Fire()) OnHitEnemyAuthority();
            }

            // Pauses hold the stopwatch, so each pause lengthens the swing by its own length.
            if (isAuthority && stopwatch >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Restores motor and animator when the swing is left mid-pause, for example by an
            // interrupt.
            if (inHitPause) EndHitPause();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the early-exit fraction, only states of Skill priority or higher can
            // interrupt.
            return stopwatch >= duration * earlyExitPercentTime ? InterruptPriority.Any : InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(swingIndex);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            swingIndex = reader.ReadInt32();
        }
    }
}
