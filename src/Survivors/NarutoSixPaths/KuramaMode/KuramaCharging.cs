using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using NarutoSixPathsMod.Forms;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    // The chakra-mode charge: Kurama squares up, then charges like a beast with a chakra trail
    // behind him, knocking down every foe in his path, and when he stops he slams down,
    // ringing a shockwave out around him.
    // A second press ends the run early.
    public class KuramaChargeStart : BaseState, IFormState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // The 0.3s crossfade matches the handoff in FixedUpdate.
            PlayCrossfade("FullBody, Override", "KurChargeStart", "Roll.playbackRate", KuramaStaticValues.chargeStartDuration, 0.06f);
            NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, NarutoVoiceLines.KuramaCharge, 1f, true);
            Util.PlaySound(NarutoSounds.dash, gameObject);
            // Bleed off most of the momentum going in.
            if (isAuthority && characterMotor) characterMotor.velocity *= 0.2f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Kurama squares up on his aim before the run.
            if (isAuthority && characterDirection && inputBank)
            {
                Vector3 aim = inputBank.aimDirection;
                aim.y = 0f;
                // Skipped when aiming almost straight up or down, where the flattened aim is near
                // zero.
                if (aim.sqrMagnitude > 0.01f) characterDirection.forward = aim.normalized;
            }
            if (fixedAge >= KuramaStaticValues.chargeStartDuration && isAuthority) outer.SetNextState(new KuramaCharging());
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // A steered run: Kurama keeps his heading, turning slowly toward the aim, and knocks down
    // anything in his way. The chakra trail lasts the whole run, which ends on a second press
    // or when the time cap runs out, and the slam follows.
    public class KuramaCharging : BaseState, IFormState
    {
        private OverlapAttack attack;
        private Vector3 heading;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayCrossfade("FullBody, Override", "KurCharge", "Roll.playbackRate", 0.4f, 0.08f);
            // The heading is kept flat and unit length; the fallback avoids normalizing a zero
            // vector.
            heading = characterDirection ? characterDirection.forward : transform.forward;
            heading.y = 0f;
            heading = heading.sqrMagnitude > 0.001f ? heading.normalized : Vector3.forward;

            if (isAuthority)
            {
                // Built only on the authority; FixedUpdate uses it only there.
                attack = new OverlapAttack
                {
                    // The body blows stun and count as the utility skill's damage.
                    damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Utility),
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    damage = KuramaStaticValues.chargeDamage * damageStat,
                    procCoefficient = 1f,
                    hitEffectPrefab = NarutoAssets.hitSparkEffect,
                    forceVector = Vector3.up * KuramaStaticValues.chargeLaunch * 100f,
                    pushAwayForce = 1500f,
                    hitBoxGroup = FindHitBoxGroup("KuramaChargeGroup"),
                    isCrit = RollCrit(),
                    impactSound = KuramaSounds.hitNetwork ? KuramaSounds.hitNetwork.index : NetworkSoundEventIndex.Invalid,
                };
                NarutoDamage.MarkKurama(attack);
            }
            KuramaFx.Trail(characterBody, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
            {
                // The heading follows the aim at a limited turn rate.
                Vector3 desired = inputBank ? inputBank.aimDirection : heading;
                desired.y = 0f;
                if (desired.sqrMagnitude > 0.01f)
                    heading = Vector3.RotateTowards(heading, desired.normalized, 3.8397243f * Time.fixedDeltaTime, 0f);
                if (characterDirection) characterDirection.forward = heading;

                if (characterMotor)
                {
                    // Run at a multiple of his move speed, keeping the vertical velocity.
                    float speed = characterBody.moveSpeed * KuramaStaticValues.chargeSpeedCoefficient;
                    // Horizontal velocity is overwritten every tick, so knockback can't push him
                    // off his heading; at move speed 7 he runs at 25.2.
                    characterMotor.velocity = new Vector3(heading.x * speed, characterMotor.velocity.y, heading.z * speed);
                }

                // True only on a tick that hit something, so the stomp marks each new impact.
                if (attack.Fire())
                    Util.PlaySound(KuramaSounds.stomp, gameObject);

                // A second press - or the hard cap - hands the run to the slam.
                bool pressedAgain = inputBank && inputBank.skill3.justPressed && fixedAge > 0.25f;
                if (fixedAge >= KuramaStaticValues.chargeDuration || pressedAgain) outer.SetNextState(new KuramaSlam());
            }
        }

        public override void OnExit()
        {
            // Turned off in OnExit so the trail also ends when the run is interrupted.
            KuramaFx.Trail(characterBody, false);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // The stop: Kurama slams down in front of him. The shockwave, shake and big stomp land
    // as the paws meet the earth.
    public class KuramaSlam : BaseState, IFormState
    {
        private bool slammed;

        public override void OnEnter()
        {
            base.OnEnter();
            // 0.85s matches the exit time in FixedUpdate.
            PlayCrossfade("FullBody, Override", "KurSlam", "Roll.playbackRate", KuramaStaticValues.slamDuration, 0.06f);
            NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, NarutoVoiceLines.KuramaRoar, 0.8f, true);
            if (isAuthority && characterMotor)
                characterMotor.velocity = new Vector3(characterMotor.velocity.x * 0.25f, characterMotor.velocity.y, characterMotor.velocity.z * 0.25f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Plant the feet: bleed off horizontal drift until the slam lands.
            if (isAuthority && characterMotor && !slammed)
            {
                Vector3 planted = new Vector3(0f, characterMotor.velocity.y, 0f);
                // Each tick removes 20% of the remaining horizontal speed; about 11% is left after
                // ten ticks.
                characterMotor.velocity = Vector3.Lerp(characterMotor.velocity, planted, 0.2f);
            }

            // 0.306s is 36% of the 0.85s slam.
            if (!slammed && fixedAge >= 0.30600002f)
            {
                slammed = true;
                Util.PlaySound(KuramaSounds.stomp, gameObject);
                if (isAuthority)
                {
                    Vector3 fwd = characterDirection ? characterDirection.forward : transform.forward;
                    fwd.y = 0f;
                    // If facing is vertical, the flattened forward normalizes to zero and the
                    // blast centres on the feet.
                    Vector3 p = characterBody.footPosition + fwd.normalized * 4.5f;
                    // No falloff: full damage anywhere in the 10-unit radius.
                    BlastAttack blast = new BlastAttack
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = GetTeam(),
                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                        position = p,
                        radius = KuramaStaticValues.slamRadius,
                        falloffModel = BlastAttack.FalloffModel.None,
                        baseDamage = damageStat * KuramaStaticValues.slamDamage,
                        crit = RollCrit(),
                        damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Utility),
                        procCoefficient = 1f,
                        baseForce = 1500f,
                        bonusForce = Vector3.up * 1000f,
                    };
                    NarutoDamage.MarkKurama(blast);
                    blast.Fire();
                    if (NarutoAssets.hammerBurstEffect)
                        EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect, new EffectData
                        {
                            origin = p,
                            scale = 10f,
                        }, true);
                    RoR2.ShakeEmitter.CreateSimpleShakeEmitter(p, new Wave { amplitude = 2f, frequency = 16f, cycleOffset = 0f }, 0.4f, 60f, true);
                }
            }

            if (fixedAge >= KuramaStaticValues.slamDuration && isAuthority) outer.SetNextStateToMain();
        }

        /// <summary>
        /// 0.595s is 70% of the slam.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() =>
            slammed && fixedAge >= 0.595f ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
    }
}
