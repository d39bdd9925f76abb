/*
 * Runs the boss's melee chain: one blow per entry in SixPathsBossValues.comboStates, each with its
 * own turn toward the target, animation, lunge and single sector hit, then a short recovery before
 * returning to the main state. Next sets up each blow. FixedUpdate then drives it by the time
 * since blowStart, striking once at hitAt and moving on once duration has passed. Damage is dealt
 * only on the server, while movement is driven only on the authority. The combo tables for
 * durations, hit fractions, lunges and damages are all indexed by blow, so each must be at least
 * as long as comboStates.
 */
using NarutoSixPathsMod.Modules;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    public class SpBossCombo : SpBossState
    {
        /// <summary>
        /// Index of the current blow; it starts at -1 so the first Next call makes it 0.
        /// </summary>
        private int blow = -1;
        /// <summary>
        /// fixedAge when the current blow, or the recovery, began; all timing in FixedUpdate is
        /// measured from it.
        /// </summary>
        private float blowStart;
        private float duration;
        private float hitAt;
        /// <summary>
        /// Lunge distance already applied during this blow, so each tick adds only the newly due
        /// part.
        /// </summary>
        private float lunged;
        private bool struck;
        /// <summary>
        /// Set once the first blow's animation has been switched from its stretched wind-up rate to
        /// its normal rate.
        /// </summary>
        private bool paced;
        private bool recovering;

        public override void OnEnter()
        {
            base.OnEnter();
            Next();
        }

        private void Next()
        {
            blow++;
            blowStart = fixedAge;
            struck = false;
            lunged = 0f;
            CharacterBody targetBody = TargetBody;
            if (targetBody)
            {
                // The opening blow may snap fully around; later blows turn at most comboTurn
                // degrees.
                Turn(targetBody.footPosition, blow == 0 ? 180f : SixPathsBossValues.comboTurn);
            }

            string state = SixPathsBossValues.comboStates[blow];
            if (blow == 0)
            {
                hitAt = SixPathsBossValues.comboWindup;
                // The first blow stretches its wind-up: the clip is played so its hit fraction
                // lands at comboWindup, and only the part after the hit keeps the normal duration.
                // For example, windup 0.8, hit fraction 0.4 and duration 1.0 give hitAt 0.8, a 2.0
                // s play length and a total of 0.8 + 0.6 = 1.4 s.
                duration = SixPathsBossValues.comboWindup + SixPathsBossValues.comboDurations[0] * (1f - SixPathsBossValues.comboHits[0]);
                Play(state, hitAt / SixPathsBossValues.comboHits[0], 0.12f);
            }
            else
            {
                duration = SixPathsBossValues.comboDurations[blow];
                hitAt = duration * SixPathsBossValues.comboHits[blow];
                Play(state, duration, 0.06f);
                Util.PlaySound(blow == SixPathsBossValues.comboStates.Length - 1 ? NarutoSounds.armSwing : NarutoSounds.staffSwing,
                    gameObject);
            }

            if (blow == SixPathsBossValues.comboStates.Length - 1)
            {
                Say(NarutoVoiceLines.Finisher, important: false);
            }
            else
            {
                Say(NarutoVoiceLines.Grunt, 0.4f, false);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float elapsed = fixedAge - blowStart;
            if (recovering)
            {
                Hold();
                if (isAuthority && elapsed >= SixPathsBossValues.comboRecover)
                {
                    outer.SetNextStateToMain();
                }
                return;
            }
            if (blow == 0 && !paced && elapsed >= hitAt)
            {
                paced = true;
                Animator animator = GetModelAnimator();
                if (animator)
                {
                    // Past the hit, the rate is set to clip length over the configured duration,
                    // so the rest of the clip plays at the normal pace rather than the slowed
                    // wind-up pace.
                    animator.SetFloat("Roll.playbackRate",
                        NarutoAnimator.ClipLength(SixPathsBossValues.comboStates[0]) /
                        Mathf.Max(0.05f, SixPathsBossValues.comboDurations[0]));
                }
                Util.PlaySound(NarutoSounds.staffSwing, gameObject);
            }
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                // Horizontal speed is cleared but downward speed is kept, so the boss still falls;
                // the lunge moves it only through root motion.
                characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);
                // The lunge grows linearly up to hitAt, so the full comboLunges distance is
                // covered exactly by the hit. For example, lunge 4 and hitAt 0.5 give 2 at 0.25 s;
                // if 1.5 was already applied, only 0.5 more is added.
                float staged = SixPathsBossValues.comboLunges[blow] *
                               Mathf.Clamp01(elapsed / Mathf.Max(0.05f, hitAt));
                if (staged > lunged)
                {
                    characterMotor.rootMotion += Forward * (staged - lunged);
                    lunged = staged;
                }
            }
            if (!struck && elapsed >= hitAt)
            {
                struck = true;
                Strike();
            }
            if (elapsed >= duration)
            {
                if (blow < SixPathsBossValues.comboStates.Length - 1)
                {
                    Next();
                }
                else
                {
                    // After the last blow, blowStart restarts so that comboRecover is counted from
                    // the end of the chain.
                    recovering = true;
                    blowStart = fixedAge;
                }
            }
        }

        private void Strike()
        {
            // Hits are resolved only on the server.
            if (!NetworkServer.active)
            {
                return;
            }
            bool last = blow == SixPathsBossValues.comboStates.Length - 1;
            // The sector's apex sits 1.5 units behind the core, so bodies pressed against the boss
            // still fall inside the 9.5-unit arc.
            Vector3 apex = characterBody.corePosition - Forward * 1.5f;
            Vector3 forward = Forward;
            // The last blow knocks targets forward by comboLastForce and upward by comboLastLift;
            // earlier blows push only forward by comboForce.
            int hits = SpStrike.Hit(characterBody,
                body => SpStrike.InSector(apex, forward, 9.5f, SixPathsBossValues.comboHalfAngle, body, 6f),
                SixPathsBossValues.comboDamages[blow],
                body => last ? forward * SixPathsBossValues.comboLastForce + Vector3.up * SixPathsBossValues.comboLastLift : forward * SixPathsBossValues.comboForce,
                DamageTypeCombo.GenericPrimary, 1f, null, NarutoAssets.hitSparkEffect);
            // Hit sounds, and the finisher's camera shake, play only when at least one body was
            // struck.
            if (hits > 0)
            {
                NetworkSounds sound = last ? NarutoAssets.armHitSound : NarutoAssets.staffHitSound;
                if (sound)
                {
                    EffectManager.SimpleSoundEffect(sound.index, characterBody.corePosition, true);
                }
                if (last)
                {
                    SpStrike.Shake(characterBody.corePosition, intensity: 2f, duration: 0.3f, range: 30f);
                }
            }
        }

        public override void OnExit()
        {
            // Crossfades the override layer back to empty over 0.15 s.
            Release(0.15f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
