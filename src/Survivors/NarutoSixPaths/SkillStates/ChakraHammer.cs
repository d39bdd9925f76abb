/*
 * Dives from the air in one direction the authority fixes at entry and syncs. A 0.28 second
 * startup holds a small lift, then the authority drives velocity along the direction at diveSpeed.
 * The dive ends on ground contact after 0.33 s, on an enemy within contactRadius of the feet, or
 * at diveMaxDuration, and Land then fires the blast and effects. Remote copies only play the
 * landing clip once grounded. After landing, the state ends at landDuration, or earlier on a
 * cancel request once minimumRecover has passed.
 */
using EntityStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    //Dive from the air. This is not an hold state; press starts the drop.
    public class ChakraHammer : BaseSkillState
    {
        private const float startDuration = 0.28f;
        private const float landDuration = 0.45f;

        private const float minimumRecover = 0.15f;
        private const float contactRadius = 1.8f;
        private Vector3 direction;
        private bool diving;
        private bool landed;
        private float landAge;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
                forward.y = 0f;
                // Blends 0.45 of flat facing with straight down. Facing (0,0,1) gives about (0,
                // -0.91, 0.41), roughly 24° off vertical. A facing with no horizontal part
                // normalizes to zero, giving a pure drop.
                direction = (forward.normalized * 0.45f + Vector3.down).normalized;
                SkillCancel.CancelCombo(gameObject);
            }

            PlayCrossfade("FullBody, Override", "DiveStart", "Roll.playbackRate", startDuration, 0.05f);
            Util.PlaySound(NarutoSounds.armSwing, gameObject);
            StormVoice.Say(gameObject, NarutoVoiceLines.Dive, 1f, true);
            ChakraShell.Flare(gameObject, 0.88f);
            LaunchFlight.Begin(characterBody, true);
            StartAimMode(1f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (landed)
            {
                landAge += Time.fixedDeltaTime;
                // landAge counts on every machine, but only the authority leaves the state.
                if (isAuthority && (landAge >= landDuration || (landAge >= minimumRecover && SkillCancel.Requested(skillLocator, inputBank, true))))
                {
                    outer.SetNextStateToMain();
                }
                return;
            }

            // fixedAge advances on each machine, so every copy switches to the fall clip on its
            // own.
            if (!diving && fixedAge >= startDuration)
            {
                diving = true;
                PlayCrossfade("FullBody, Override", "DiveFall", 0.05f);
            }
            bool grounded = characterMotor && characterMotor.isGrounded;
            if (!isAuthority)
            {
                if (diving && grounded) LandVisuals();
                return;
            }
            if (!characterMotor) return;
            if (!diving)
            {
                //Small lift until the dive starts.
                characterMotor.velocity = Vector3.up * 1.5f;
                return;
            }
            characterMotor.velocity = direction * NarutoStaticValues.diveSpeed;
            // Ground contact only counts after 0.33 s, just past the 0.28 s startup, so standing
            // on the ground at entry doesn't end the dive the moment it begins.
            if ((grounded && fixedAge > 0.33f) || Targets.EnemyNear(gameObject, GetTeam(), characterBody.footPosition, contactRadius) || fixedAge > NarutoStaticValues.diveMaxDuration)
            {
                Land();
            }
        }

        /// <summary>
        /// Reached only from the authority branch, and only once, since LandVisuals sets landed and
        /// FixedUpdate then returns early. The blast has no falloff, so every enemy in diveRadius
        /// takes full damage.
        /// </summary>
        private void Land()
        {
            //Arm blast plus sparks/shake.
            Vector3 point = characterBody.footPosition;
            // Zeroing velocity stops the dive speed from carrying the body on after impact.
            characterMotor.velocity = Vector3.zero;
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = point,
                radius = NarutoStaticValues.diveRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = NarutoStaticValues.diveDamageCoefficient * damageStat,
                baseForce = 800f,
                bonusForce = Vector3.up * 400f,
                crit = RollCrit(),
                damageType = DamageTypeCombo.GenericPrimary,
                procCoefficient = 1f
            }.Fire();
            // Effects and sound pass transmit true, so other machines see and hear the impact from
            // the authority's call.
            if (NarutoAssets.hammerBurstEffect) EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect, new EffectData { origin = point + Vector3.up * 0.2f, scale = 5f}, true);
            if (NarutoAssets.armHitSound) EffectManager.SimpleSoundEffect(NarutoAssets.armHitSound.index, point, true);
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(point, new Wave
            {
                amplitude = 3.5f,
                frequency = 22f,
                cycleOffset = 0f
            }, 0.35f, 28f, true);
            LandVisuals();
        }

        //Runs once on ground contact. The authority does it from Land; others do
        //it from the motor.
        private void LandVisuals()
        {
            // One-shot guard: it can be reached both from Land and from the remote grounded check.
            if (landed) return;
            landed = true;
            PlayCrossfade("FullBody, Override", "DiveLand", "Roll.playbackRate", 0.54f, 0.03f);
        }

        public override void OnExit()
        {
            //BufferEmpty on early cancel so the pose doesn't get stuck on the
            //dive clip.
            if (!landed) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.15f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only priority skills can interrupt during the startup and fall; once landed,
            // anything can.
            return landed ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Must be read back in the same order in OnDeserialize.
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
        }
    }
}
