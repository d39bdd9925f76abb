/*
 * Runs one press of a four-step melee combo; SteppedSkillDef sets the step through SetStep and
 * serialization carries it to other copies. Each step indexes parallel tables in
 * KuramaStaticValues: beat start and end fractions of an attack-speed-scaled duration, per-beat
 * damage, step distance and an early-exit fraction. Every beat gets its own OverlapAttack, built
 * on the authority in OnEnter and fired from FixedUpdate inside its window, while beat effects and
 * sounds start on every copy. Steps 0–2 creep forward through root motion; step 3 leaps instead
 * and throws a small ball at the ground ahead.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using RoR2.Projectile;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Forms;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    // The M1: a different attack each press (the icon steps with it).
    // Claw swipes, then the long-range sweep, and the fourth press is the finisher with a small ball.
    public class KuramaClaw : BaseSkillState, SteppedSkillDef.IStepSetter, IFormState
    {
        /// <summary>
        /// Read through Step, which clamps it to 0–3 so every table lookup stays in range.
        /// </summary>
        public int step;
        private static readonly string[] states = { "KurClaw1", "KurClaw2", "KurClaw3", "KurFinisher" };
        private float duration;
        /// <summary>
        /// One entry per beat, sized from clawStarts; attacks stays empty on non-authority copies,
        /// which is why FixedUpdate checks for null.
        /// </summary>
        private OverlapAttack[] attacks;
        /// <summary>
        /// entered latches each beat's effects; fired records that the beat has hit at least once.
        /// </summary>
        private bool[] entered;
        private bool[] fired;
        /// <summary>
        /// Root-motion distance already applied, so each tick adds only the increase.
        /// </summary>
        private float stepped;
        private bool ballFired;
        /// <summary>
        /// Rolled once so every beat and the finisher ball share the crit.
        /// </summary>
        private bool crit;

        public void SetStep(int i) { step = i; }
        private int Step => Mathf.Clamp(step, 0, 3);

        public override void OnEnter()
        {
            base.OnEnter();
            // E.g. a 1.0 s entry at attack speed 1.25 gives 0.8 s; all beat timings below are
            // fractions of this value.
            duration = KuramaStaticValues.clawDurations[Step] / attackSpeedStat;
            StartAimMode(duration + 0.5f, false);
            PlayCrossfade("FullBody, Override", states[Step], "Roll.playbackRate", duration, 0.08f);
            crit = RollCrit();
            float[] starts = KuramaStaticValues.clawStarts[Step];
            attacks = new OverlapAttack[starts.Length];
            entered = new bool[starts.Length];
            fired = new bool[starts.Length];

            if (isAuthority)
            {
                for (int i = 0; i < starts.Length; i++)
                {
                    // The second beat of step 2 uses the wider sweep hitbox group; every other
                    // beat uses the claw group.
                    bool sweep = Step == 2 && i == 1;
                    var atk = new OverlapAttack
                    {
                        damageType = DamageTypeCombo.GenericPrimary,
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = GetTeam(),
                        damage = KuramaStaticValues.clawDamage[Step][i] * damageStat,
                        procCoefficient = 1f,
                        hitEffectPrefab = NarutoAssets.hitSparkEffect,
                        pushAwayForce = KuramaStaticValues.clawPushForce,
                        forceVector = Vector3.up * 400f,
                        hitBoxGroup = FindHitBoxGroup(sweep ? "KuramaSweepGroup" : "KuramaClawGroup"),
                        isCrit = crit,
                        impactSound = KuramaSounds.hitNetwork ? KuramaSounds.hitNetwork.index : NetworkSoundEventIndex.Invalid,
                    };
                    NarutoDamage.MarkKurama(atk);
                    attacks[i] = atk;
                }
            }

            // Slow the body over the attack so it reads heavy.
            if (NetworkServer.active) characterBody.AddTimedBuff(NarutoBuffs.slowedBuff, duration * KuramaStaticValues.clawEarlyExits[Step]);

            // Kurama snarls, louder on the finisher - and the finisher hops him up and forward.
            NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, Step == 3 ? NarutoVoiceLines.KuramaFinisher : NarutoVoiceLines.KuramaGrowl, Step == 3 ? 1f : 0.35f, Step == 3);

            if (Step == 3)
            {
                Util.PlaySound(KuramaSounds.tails, gameObject);
                if (isAuthority && characterMotor)
                {
                    Vector3 fwd = Forward();
                    characterMotor.Motor.ForceUnground(0.1f);
                    // Replaces velocity outright with an upward and forward launch, so earlier
                    // momentum is dropped.
                    characterMotor.velocity = Vector3.up * KuramaStaticValues.finisherLeapUp + fwd * KuramaStaticValues.finisherLeapForward;
                }
            }
        }

        // Flat facing direction of the body.
        private Vector3 Forward()
        {
            Vector3 f = characterDirection ? characterDirection.forward : transform.forward;
            f.y = 0f;
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float[] starts = KuramaStaticValues.clawStarts[Step];
            float[] ends = KuramaStaticValues.clawEnds[Step];

            for (int i = 0; i < starts.Length; i++)
            {
                // A beat becomes live at duration times its start fraction.
                if (fixedAge < duration * starts[i]) continue;
                if (!entered[i])
                {
                    entered[i] = true;
                    Util.PlayAttackSpeedSound(KuramaSounds.swing, gameObject, attackSpeedStat);
                    bool hand = Step == 1 && i == 2;
                    bool sweep = Step == 2 && i == 1;
                    if (isAuthority)
                    {
                        Vector3 fwd = Forward();
                        AddRecoil(-0.5f, -1f, -0.25f, 0.25f);
                        // The beats wear the hits: a burst on the hand, a sweeping shockwave, a wave slam.
                        Vector3 at = hand ? HandPoint() : characterBody.footPosition + fwd * (sweep ? 0f : 4.5f);
                        // The hand beat bursts at ground under the chakra hand, the sweep at the
                        // feet, other beats 4.5 units ahead, at scales 7, 7.5 and 4.
                        if (NarutoAssets.hammerBurstEffect)
                            EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect, new EffectData
                            {
                                origin = at,
                                scale = hand ? 7f : sweep ? 7.5f : 4f,
                            }, true);
                        if (hand || sweep)
                            ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = 1.25f, frequency = 18f, cycleOffset = 0f }, 0.3f, 40f, true);
                    }
                    if (hand) Util.PlaySound(KuramaSounds.stomp, gameObject);
                    if (sweep) Util.PlaySound(KuramaSounds.tails, gameObject);
                }
                // Fires every tick up to duration times the end fraction, and once regardless when
                // a long tick jumped past the whole window.
                if (isAuthority && attacks[i] != null && (fixedAge <= duration * ends[i] || !fired[i]))
                {
                    fired[i] = true;
                    attacks[i].Fire();
                }
            }

            // The finisher's ball goes out partway through the swing....
            if (Step == 3 && !ballFired && fixedAge >= duration * KuramaStaticValues.finisherFireAt)
            {
                ballFired = true;
                FireBall();
            }

            // Movement: the body steps into the blow, so the combo walks forward.
            if (isAuthority && characterMotor && Step < 3)
            {
                // Step distance ramps in over the first 35% of the duration, with 0.05 s as the
                // shortest ramp; at 0.8 s the ramp is 0.28 s, so 0.14 s in, half of clawSteps has
                // been applied.
                float target = KuramaStaticValues.clawSteps[Step] * Mathf.Clamp01(fixedAge / Mathf.Max(0.05f, duration * 0.35f));
                if (target > stepped)
                {
                    characterMotor.rootMotion += Forward() * (target - stepped);
                    stepped = target;
                }
            }

            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        private Vector3 HandPoint()
        {
            Transform hand = FindModelChild("KuramaChakraHand");
            // Falls back to 6 units ahead of the feet, then snaps to ground found by casting 12
            // units down from 3 above.
            Vector3 point = hand ? hand.position : characterBody.footPosition + Forward() * 6f;
            if (Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                point = hit.point;
            return point;
        }

        // ...a small ball from the mouth, aimed at the ground ahead.
        private void FireBall()
        {
            // The sound plays on every copy; only the authority spawns the projectile.
            Util.PlaySound(KuramaSounds.ballThrow, gameObject);
            if (!isAuthority || !KuramaContent.smallBallProjectile) return;
            Transform mouth = FindModelChild("KuramaMouth");
            Vector3 origin = mouth ? mouth.position : characterBody.corePosition + Vector3.up * 3f;
            Ray aim = GetAimRay();
            // Target is a point finisherAhead in front of the feet, snapped to ground within
            // finisherMaxDrop; a world hit within 40 along the aim replaces it when the aim points
            // clearly downward.
            Vector3 from = characterBody.footPosition + Forward() * KuramaStaticValues.finisherAhead;
            if (Physics.Raycast(from + Vector3.up * 4f, Vector3.down, out RaycastHit g, KuramaStaticValues.finisherMaxDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) from = g.point;
            if (Physics.Raycast(aim, out RaycastHit p, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && aim.direction.y < -0.3f) from = p.point;
            Vector3 dir = (from - origin).normalized;
            // Speed is distance over finisherBallFlight with a floor of 20: 30 units at 0.5 s
            // gives 60, while 8 units gives 16, raised to 20.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = KuramaContent.smallBallProjectile,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = gameObject,
                damage = damageStat * KuramaStaticValues.finisherDamage,
                force = KuramaStaticValues.finisherRadius,
                crit = crit,
                speedOverride = Mathf.Max(20f, Vector3.Distance(origin, from) / KuramaStaticValues.finisherBallFlight),
                useSpeedOverride = true,
            });
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the early-exit fraction only Skill-level states can cut in; after it the
            // combo can be cancelled by anything, matching the slow buff's length.
            return fixedAge < duration * KuramaStaticValues.clawEarlyExits[Step] ? InterruptPriority.Skill : InterruptPriority.Any;
        }

        /// <summary>
        /// step is written after the base data and read back in the same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(step); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); step = reader.ReadInt32(); }
    }
}
