/*
 * A two-phase state. For startDuration the authority holds her rising at 1.5, then dives at 38
 * along a direction fixed at entry until a landing condition trips. Land then fires a blast,
 * effects and a shake, and LandVisuals sets landed. Once landed, each peer counts landAge, but
 * only the authority returns to main. It does so after landDuration, or after minimumRecover if a
 * skill cancel is requested. Proxies never run Land and only play the landing pose when they see
 * her grounded during the dive.
 */
namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    using EntityStates;
    using NarutoSixPathsMod.Modules;
    using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
    using RoR2;
    using UnityEngine;
    using UnityEngine.Networking;

    // Slam the Six Paths arm. A short windup lifts her regardless of where she faces, then she drives
    // toward the ground until she lands, an enemy is near, or she has dived long enough.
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
            if (this.isAuthority)
            {
                Vector3 heading = this.characterDirection ? this.characterDirection.forward : this.transform.forward;
                heading.y = 0f;
                // landDuration doubles as the horizontal weight. A heading of (0,0,1) gives (0,
                // -1, 0.45), normalized to about (0, -0.91, 0.41). At 38 that is roughly 34.6 down
                // and 15.6 forward per second. A zero heading leaves a straight-down dive.
                this.direction = (heading.normalized * landDuration + Vector3.down).normalized;
                SkillCancel.CancelCombo(this.gameObject);
            }
            this.PlayCrossfade("FullBody, Override", "DiveStart", "Roll.playbackRate", startDuration, 0.05f);
            Util.PlaySound(NarutoSounds.armSwing, this.gameObject);
            StormVoice.Say(this.gameObject, NarutoVoiceLines.Dive, 1f, true);

            ChakraShell.Flare(this.gameObject, 0.88f);
            LaunchFlight.Begin(this.characterBody, true);
            this.StartAimMode(1f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (this.landed)
            {
                this.landAge += Time.fixedDeltaTime;
                if (this.isAuthority && (this.landAge >= landDuration || (this.landAge >= minimumRecover && SkillCancel.Requested(this.skillLocator, this.inputBank, true))))
                {
                    this.outer.SetNextStateToMain();
                }
                return;
            }
            // The fall pose starts on every peer from fixedAge alone.
            if (!this.diving && this.fixedAge >= startDuration)
            {
                this.diving = true;
                this.PlayCrossfade("FullBody, Override", "DiveFall", 0.05f);
            }
            bool grounded = this.characterMotor && this.characterMotor.isGrounded;
            if (!this.isAuthority)
            {
                // Proxies only show the landing; the authority decides it.
                if (this.diving && grounded)
                {
                    this.LandVisuals();
                }
                return;
            }
            if (!this.characterMotor)
            {
                return;
            }
            if (!this.diving)
            {
                // Lift her off regardless of where she faces; the dive follows the heading once she is up here.
                this.characterMotor.velocity = Vector3.up * 1.5f;
                return;
            }
            // Velocity is set every tick, not added to, so the dive holds a constant speed.
            this.characterMotor.velocity = this.direction * 38f;
            // Ground contact counts only after 0.33 seconds of state age, just past the windup. An
            // enemy within 1.8 of her feet, or 2.5 seconds of state age, also ends the dive.
            if ((grounded && this.fixedAge > 0.33f) || Targets.EnemyNear(this.gameObject, this.GetTeam(), this.characterBody.footPosition, contactRadius) || this.fixedAge > 2.5f)
            {
                this.Land();
            }
        }

        private void Land()
        {
            Vector3 footPosition = this.characterBody.footPosition;
            // Stops her at the impact point before the blast.
            this.characterMotor.velocity = Vector3.zero;
            // Radius 5, 3.3 × damage, no falloff, with an extra upward push of 400 on top of the
            // base force of 800.
            new BlastAttack
            {
                attacker = this.gameObject,
                inflictor = this.gameObject,
                teamIndex = this.GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = footPosition,
                radius = 5f,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = 3.3f * this.damageStat,
                baseForce = 800f,
                bonusForce = Vector3.up * 400f,
                crit = this.RollCrit(),
                damageType = DamageTypeCombo.GenericPrimary,
                procCoefficient = 1f,
            }.Fire();
            if (NarutoAssets.hammerBurstEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect, new EffectData
                {
                    origin = footPosition + Vector3.up * 0.2f,
                    scale = 5f,
                }, true);
            }
            if (NarutoAssets.armHitSound)
            {
                EffectManager.SimpleSoundEffect(NarutoAssets.armHitSound.index, footPosition, true);
            }
            ShakeEmitter.CreateSimpleShakeEmitter(footPosition, new Wave
            {
                amplitude = 3.5f,
                frequency = 22f,
                cycleOffset = 0f,
            }, 0.35f, 28f, true);
            this.LandVisuals();
        }

        private void LandVisuals()
        {
            // Land on the authority and the grounded check on proxies can both reach here. The
            // flag lets the landing pose start only once.
            if (this.landed)
            {
                return;
            }
            this.landed = true;
            this.PlayCrossfade("FullBody, Override", "DiveLand", "Roll.playbackRate", 0.54f, 0.03f);
        }

        public override void OnExit()
        {
            if (!this.landed)
            {
                // Left before landing, so the dive pose is cleared here.
                this.PlayCrossfade("FullBody, Override", "BufferEmpty", minimumRecover);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // During the dive only PrioritySkill or higher can interrupt. After landing, anything
            // can.
            return this.landed ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Read back in OnDeserialize in the same order, after the base data.
            writer.Write(this.direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            this.direction = reader.ReadVector3();
        }
    }
}
