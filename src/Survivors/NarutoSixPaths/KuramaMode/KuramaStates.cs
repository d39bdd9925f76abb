/*
 * Tuning constants plus three Kurama-form skill states: a small-ball barrage that can be charged
 * or turned into a shuriken throw, a forward pounce with two blasts, and a shadow-clone beam
 * attack that ends in a burst. KuramaBarrageCharge passes its result to KuramaBarrage through the
 * ex and charge fields, which are serialized so remote peers run the same volley. The authority
 * moves the body, aims and fires the damage. Every peer plays animations, sounds and effects, and
 * the server adds and removes buffs. Most timings are stored as fractions or base-duration seconds
 * that each state scales by its own duration.
 */
using EntityStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths;
using RoR2;
using RoR2.Navigation;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    // Shared timing and tuning for the Kurama skills.
    public static class KuramaStaticValues
    {
        // Kurama mode itself
        public const float enterThreshold = 25f;
        public const float drainPerSecond = 5f;
        public const float armor = 60f;
        public const float moveSpeedBonus = 0.25f;
        public const float enterDuration = 0.65f;
        public const float exitDuration = 0.35f;
        public const float cameraDepth = -15f;
        public const float cameraHeight = 1.2f;
        public const float cameraPivot = 2.6f;
        public const float leftoverPerPoint = 0.04f;
        public const float exhaustedDuration = 8f;
        public const float roarDuration = 1.1f;
        public const float roarAt = 0.3f;
        public const float roarRadius = 16f;
        public const float roarDamage = 4f;
        public const float roarFreeAt = 0.55f;
        // tails
        public const float tailPerHit = 0.2f;
        public const int maxTails = 9;
        public const float tailDamageBonus = 0.2f;       // damage gained per tail
        public const float tailRadiusBonus = 0.05f;

        // claw primary: 4 step combo
        public static readonly float[] clawDurations = { 0.75f, 1.35f, 1.25f, 1.7f };
        /// <summary>
        /// clawStarts, clawEnds and clawDamage are parallel jagged arrays with one row per combo
        /// step. Within a row, the nth start, end and damage belong together, and each start comes
        /// before its end. The fourth row is empty in all three arrays.
        /// </summary>
        public static readonly float[][] clawStarts =
        {
            new[] { 0.14f },
            new[] { 0.10f, 0.25f, 0.36f },
            new[] { 0.16f, 0.40f },
            new float[] { }
        };
        public static readonly float[][] clawEnds =
        {
            new[] { 0.30f },
            new[] { 0.19f, 0.33f, 0.47f },
            new[] { 0.26f, 0.50f },
            new float[] { }
        };
        public static readonly float[][] clawDamage =
        {
            new[] { 3f },
            new[] { 2.2f, 2.2f, 3.6f },
            new[] { 2.8f, 3.2f },
            new float[] { }
        };
        /// <summary>
        /// One entry per combo step, indexed the same way as clawDurations.
        /// </summary>
        public static readonly float[] clawEarlyExits = { 0.45f, 0.56f, 0.6f, 0.72f };
        public static readonly float[] clawSteps = { 1.6f, 1.2f, 1.4f, 0f };
        public const float clawPushForce = 1200f;

        // finisher
        public const float finisherLeapUp = 15f;
        public const float finisherLeapForward = 6f;
        public const float finisherFireAt = 0.28f;
        public const float finisherBallFlight = 0.22f;
        public const float finisherAhead = 9f;
        public const float finisherMaxDrop = 30f;
        public const float finisherDamage = 9f;
        public const float finisherRadius = 11f;
        public const float handSlamRadius = 7f;

        // tailed beast ball barrage
        public const float barrageCooldown = 6f;
        public const float barrageDuration = 0.8f;
        /// <summary>
        /// barrageHoldFrom and the shot times are seconds on the base barrageDuration, or on
        /// barrageExDuration for the ex shots. KuramaBarrage divides them by that base and
        /// multiplies by its attack-speed-scaled duration.
        /// </summary>
        public const float barrageHoldFrom = 0.15f;
        public const float barrageMaxCharge = 1f;
        public const float barrageExDuration = 1.15f;
        public static readonly float[] barrageShots = { 0.2f, 0.32f, 0.44f };
        public static readonly float[] barrageExShots = { 0.12f, 0.21f, 0.3f, 0.39f, 0.48f };
        public const float barrageSpeed = 110f;
        public const float barrageSpread = 3f;
        public const float barrageDamage = 3f;
        public const float barrageRadius = 6f;
        public const float barrageExDamage = 3.8f;
        public const float barrageExRadius = 8f;
        public const float barrageMoveShare = 0.4f;

        // pounce
        public const float pounceCooldown = 7f;
        public const int pounceCharges = 2;
        public const float pounceDuration = 1.2f;
        public const float pounceLungeEnd = 0.42f;       // forward drive runs until here
        public const float pounceSpeedCoefficient = 4.2f;
        /// <summary>
        /// These are fractions of pounceDuration: 0.22 × 1.2 = 0.264 s, 0.6 × 1.2 = 0.72 s, and 0.8
        /// × 1.2 = 0.96 s for pounceEarlyExit. pounceLungeEnd, by contrast, is compared to fixedAge
        /// directly in seconds.
        /// </summary>
        public const float pounceFirstAt = 0.22f;
        public const float pounceSecondAt = 0.6f;
        public const float pounceDamage = 4f;
        public const float pounceSecondDamage = 6f;
        public const float pounceRadius = 8f;
        public const float pounceReach = 5f;
        public const float pounceEarlyExit = 0.8f;

        // shadow clones
        public const float clonesCooldown = 12f;
        public const float clonesDuration = 2.5f;
        /// <summary>
        /// clonesFireFrom, clonesFireTo and clonesEarlyExit are fractions of clonesDuration. The
        /// beams run from 0.85 s to 1.75 s, and before 2.05 s only Death-priority interrupts apply.
        /// </summary>
        public const float clonesFireFrom = 0.34f;
        public const float clonesFireTo = 0.7f;
        public const float clonesBeside = 9f;            // metres out to each side
        /// <summary>
        /// Total beam ticks over the firing window. Each tick hits once from the body and once from
        /// every living clone.
        /// </summary>
        public const int clonesTicks = 8;
        public const float clonesTickDamage = 1.1f;
        public const float clonesTickProc = 0.5f;
        public const float clonesBeamRadius = 3f;
        public const float clonesRange = 120f;
        public const float clonesFinalDamage = 6f;
        public const float clonesFinalRadius = 12f;
        public const float clonesEarlyExit = 0.82f;

        // giant shuriken
        public const float shurikenCooldown = 7f;
        public const float shurikenThrowDuration = 1.05f;
        public const float shurikenThrowAt = 0.32f;
        public const float shurikenSpeed = 85f;
        public const float shurikenRange = 95f;
        public const float shurikenReach = 3.2f;
        public const float shurikenGrindDuration = 1.4f;
        public const int shurikenTicks = 7;
        public const float shurikenTickDamage = 1f;
        public const float shurikenTickProc = 0.5f;
        public const float shurikenRadius = 12f;
        public const float shurikenFinalDamage = 10f;
        public const float shurikenFinalRadius = 15f;
        public const float shurikenScale = 2.2f;

        // charge
        public const float chargeCooldown = 8f;
        public const float chargeStartDuration = 0.3f;
        public const float chargeDuration = 1.15f;
        public const float chargeSpeedCoefficient = 3.6f;
        public const float chargeTurnSpeed = 220f;
        public const float chargeDamage = 3.5f;
        public const float chargeLaunch = 22f;
        public const float slamDuration = 0.85f;
        public const float slamAt = 0.36f;
        public const float slamDamage = 6f;
        public const float slamRadius = 10f;

        // Tailed Beast Ball
        public const float bijuudamaCooldown = 12f;
        public const float ballGatherDuration = 0.5f;
        public const float ballMaxCharge = 2.2f;
        public const float ballFireDuration = 0.75f;
        public const float ballFireAt = 0.22f;
        public const float ballSpeed = 75f;
        public const float ballRange = 140f;
        public const float ballDamageMin = 16f;
        public const float ballDamageMax = 32f;
        public const float ballRadiusMin = 13f;
        public const float ballRadiusMax = 20f;
        public const float ballSizeMin = 0.6f;
        public const float ballSizeMax = 3.2f;
        public const float ballMoveShare = 0.25f;

        // aerial ball
        public const float airBallDuration = 1.45f;
        public const float airBallSpring = 12f;
        public const float airBallFireAt = 0.36f;
        public const float airBallCharge = 0.8f;
        public const float airBallReach = 90f;
    }

    /// <summary>
    /// Fires a timed volley of small balls at the aim point: three shots normally, or five when
    /// entered from KuramaBarrageCharge with ex set. An uncharged barrage still held down after the
    /// hold window becomes a KuramaShurikenThrow instead.
    /// </summary>
    public class KuramaBarrage : BaseSkillState, Forms.IFormState
    {
        public bool ex;            // true once the barrage has been charged
        public float charge;       // 0..1
        private float duration;
        private float[] shots;
        /// <summary>
        /// Shots fired so far. The hold-to-throw switch is allowed only while this is still 0.
        /// </summary>
        private int fired;
        /// <summary>
        /// Rolled once in OnEnter, so every shot of one volley shares the same crit result.
        /// </summary>
        private bool crit;

        public override void OnEnter()
        {
            base.OnEnter();
            shots = ex ? KuramaStaticValues.barrageExShots : KuramaStaticValues.barrageShots;
            // Both durations shrink with attack speed; at attack speed 2 an uncharged barrage
            // lasts 0.8 / 2 = 0.4 s.
            duration = (ex ? KuramaStaticValues.barrageExDuration : KuramaStaticValues.barrageDuration) / attackSpeedStat;
            crit = RollCrit();

            StartAimMode(duration + 0.5f);
            PlayCrossfade("FullBody, Override", ex ? "KurBarrageEx" : "KurBarrage", "Roll.playbackRate", duration, 0.06f);
            NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, ex ? NarutoVoiceLines.KuramaRoar : NarutoVoiceLines.KuramaGrowl, ex ? 0.7f : 0.4f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Still held past the hold window before the first shot: an uncharged barrage turns into the shuriken throw.
            if (!ex && fired == 0 && isAuthority && fixedAge >= duration * KuramaStaticValues.barrageHoldFrom / KuramaStaticValues.barrageDuration && IsKeyDownAuthority())
            {
                // At attack speed 1 the hold threshold is 0.8 × 0.15 / 0.8 = 0.15 s, which comes
                // before the first shot at 0.2 s.
                outer.SetNextState(new KuramaShurikenThrow());
                return;
            }
            // total is the unscaled base duration. Dividing each shot time by it and multiplying
            // by the scaled duration keeps the shot spacing proportional to attack speed.
            var total = ex ? KuramaStaticValues.barrageExDuration : KuramaStaticValues.barrageDuration;
            // This is a while loop rather than an if, so several shots that fall due within one
            // tick all still fire.
            while (fired < shots.Length && fixedAge >= duration * shots[fired] / total)
            {
                // The sound plays on every peer; only the authority aims and spawns projectiles.
                fired++;
                Util.PlaySound(KuramaSounds.ballThrow, gameObject);
                if (isAuthority)
                {
                    var aim = GetAimRay();
                    var target = KuramaAim.Point(this, aim, 160f);
                    // Damage rises by up to a quarter with charge. For example, an ex shot
                    // released at charge 0.5 deals damageStat × 3.8 × 1.125.
                    KuramaAim.FireSmall(this, target,
                        damageStat * (ex ? KuramaStaticValues.barrageExDamage : KuramaStaticValues.barrageDamage) * (1f + 0.25f * charge),
                        ex ? KuramaStaticValues.barrageExRadius : KuramaStaticValues.barrageRadius, crit);
                    AddRecoil(-0.6f, -1f, -0.3f, 0.3f);
                }
            }
            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        // The charge is a client decision, so it has to travel with the state.
        public override void OnSerialize(NetworkWriter writer)
        {
            // ex and charge are written in this order, and OnDeserialize must read them back in
            // the same order.
            base.OnSerialize(writer);
            writer.Write(ex);
            writer.Write(charge);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            ex = reader.ReadBoolean();
            charge = reader.ReadSingle();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Holds PrioritySkill until every shot of the volley has fired, then accepts any
            // interrupt.
            return fired < shots.Length ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        }
    }

    // Held barrage: charges, then fires the larger volley
    public class KuramaBarrageCharge : BaseSkillState, Forms.IFormState
    {
        /// <summary>
        /// Set once the intro animation gives way to the looping charge animation at 0.3 s.
        /// </summary>
        private bool looping;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayCrossfade("FullBody, Override", "KurBarrageChargeStart", "Roll.playbackRate", 0.3f, 0.06f);
            Util.PlaySound(KuramaSounds.tails, gameObject);
            // The buff is added only on the server. OnExit removes it there however the charge
            // ends.
            if (NetworkServer.active)
                characterBody.AddBuff(KuramaContent.barrageBuff);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Refreshed every tick, so aim mode lasts half a second past the final charge tick.
            StartAimMode(0.5f);

            if (!looping && fixedAge >= 0.3f)
            {
                looping = true;
                PlayCrossfade("FullBody, Override", "KurBarrageCharge", "Roll.playbackRate", 0.9f, 0.08f);
            }

            if (!isAuthority)
                return;
            // A release only counts after 0.25 s of holding. The barrage then starts as ex, with
            // charge equal to held time over barrageMaxCharge: a release at 0.6 s gives charge
            // 0.6, and holding to 1 s fires automatically at charge 1.
            if (fixedAge >= 0.25f && (!IsKeyDownAuthority() || fixedAge >= KuramaStaticValues.barrageMaxCharge))
                outer.SetNextState(new KuramaBarrage
                {
                    ex = true,
                    charge = Mathf.Clamp01(fixedAge / KuramaStaticValues.barrageMaxCharge)
                });
        }

        public override void OnExit()
        {
            if (NetworkServer.active && characterBody.HasBuff(KuramaContent.barrageBuff))
                characterBody.RemoveBuff(KuramaContent.barrageBuff);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only PrioritySkill or higher can cut the charge short.
            return InterruptPriority.PrioritySkill;
        }
    }

    // Lunges forward, tears with both arms, ends with a heavier sweep
    public class KuramaPounce : BaseState, Forms.IFormState
    {
        /// <summary>
        /// Flat lunge direction fixed in OnEnter. The body is turned to face it every tick, so
        /// moving the aim mid-pounce does not steer it.
        /// </summary>
        private Vector3 heading;
        private bool first, second, crit;

        public override void OnEnter()
        {
            base.OnEnter();
            // Uses the aim direction with its height removed, and falls back to the body's forward
            // when there is no input bank or the flattened aim is near zero.
            heading = inputBank ? inputBank.aimDirection : transform.forward;
            heading.y = 0f;
            heading = heading.sqrMagnitude > 0.001f ? heading.normalized : transform.forward;
            crit = RollCrit();

            PlayCrossfade("FullBody, Override", "KurPounce", "Roll.playbackRate", KuramaStaticValues.pounceDuration, 0.05f);
            Util.PlaySound(KuramaSounds.swing, gameObject);
            NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, NarutoVoiceLines.KuramaGrowl, 0.6f);
            if (characterDirection)
                characterDirection.forward = heading;
            KuramaFx.Trail(characterBody, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterDirection)
                characterDirection.forward = heading;
            if (isAuthority && characterMotor)
            {
                // Drive forward only during the lunge.
                if (fixedAge < KuramaStaticValues.pounceLungeEnd)
                {
                    var drive = heading * characterBody.moveSpeed * KuramaStaticValues.pounceSpeedCoefficient;
                    // During the lunge, horizontal speed is replaced by heading × moveSpeed × 4.2.
                    // Vertical speed keeps any upward motion; falling is limited to 10 units per
                    // second in the air and to 0 when grounded.
                    characterMotor.velocity = new Vector3(drive.x, Mathf.Max(characterMotor.velocity.y, characterMotor.isGrounded ? 0f : -10f), drive.z);
                }
                // moveDirection is cleared every tick, so player input adds no movement for the
                // whole state.
                characterMotor.moveDirection = Vector3.zero;
            }

            // Each flag lets its claw run exactly once on every peer. The effects then play
            // everywhere, while recoil and damage stay with the authority.
            if (!first && fixedAge >= KuramaStaticValues.pounceFirstAt * KuramaStaticValues.pounceDuration)
            {
                first = true;
                Claw(false);
            }
            if (!second && fixedAge >= KuramaStaticValues.pounceSecondAt * KuramaStaticValues.pounceDuration)
            {
                second = true;
                Claw(true);
            }
            if (fixedAge >= KuramaStaticValues.pounceDuration && isAuthority)
                outer.SetNextStateToMain();
        }

        private void Claw(bool heavy)
        {
            // The blast centre sits pounceReach in front of the feet and one unit up.
            var origin = characterBody.footPosition + heading * KuramaStaticValues.pounceReach + Vector3.up;
            Util.PlaySound(heavy ? KuramaSounds.stomp : KuramaSounds.swing, gameObject);
            if (NarutoAssets.hammerBurstEffect)
                EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect,
                    new EffectData { origin = origin, scale = heavy ? 8f : 5.6f }, false);
            // Only the heavy second claw shakes the camera.
            if (heavy)
                ShakeEmitter.CreateSimpleShakeEmitter(origin,
                    new Wave { amplitude = 1.5f, frequency = 16f, cycleOffset = 0f }, 0.3f, 40f, true);

            // The effects above run on every peer; recoil and the blast run only on the authority.
            if (!isAuthority)
                return;
            AddRecoil(-0.8f, -1.2f, -0.4f, 0.4f);
            // The light claw pushes along the heading. The heavy claw stuns for a second and
            // throws upward with more base force.
            var attack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = origin,
                radius = KuramaStaticValues.pounceRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damageStat * (heavy ? KuramaStaticValues.pounceSecondDamage : KuramaStaticValues.pounceDamage),
                crit = crit,
                damageType = new DamageTypeCombo(heavy ? DamageType.Stun1s : DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility),
                procCoefficient = 1f,
                baseForce = heavy ? 1800f : 800f,
                bonusForce = heavy ? Vector3.up * 1600f : heading * 600f
            };
            NarutoDamage.MarkKurama(attack);
            attack.Fire();
        }

        public override void OnExit()
        {
            KuramaFx.Trail(characterBody, false);
            // If the pounce ends while still lunging, velocity is cut to a fifth so the body stops
            // sliding at full drive.
            if (isAuthority && characterMotor && fixedAge < KuramaStaticValues.pounceLungeEnd)
                characterMotor.velocity *= 0.2f;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return fixedAge < KuramaStaticValues.pounceEarlyExit * KuramaStaticValues.pounceDuration ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        }
    }

    // Shadow clones, then beams from every one of them
    public class KuramaClones : BaseSkillState, Forms.IFormState
    {
        private float duration;
        private bool cloned, burst;
        private int ticks;
        private float beamAt;
        private bool crit;
        /// <summary>
        /// Vector3.zero means no target has been picked yet; Update then aims the lasers 40 units
        /// ahead along the aim ray.
        /// </summary>
        private Vector3 target = Vector3.zero;
        /// <summary>
        /// Damage multiplier from tail stacks, fixed at entry.
        /// </summary>
        private float bonus = 1f;
        /// <summary>
        /// Two clones, one on each side. A slot may be missing, and every use checks it.
        /// </summary>
        private KuramaShadowClone[] clones;
        /// <summary>
        /// Index 0 is the body's laser and index i belongs to clones[i-1]. The array stays null
        /// until the first Beams call and after StopLasers.
        /// </summary>
        private KuramaLaser[] lasers;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = KuramaStaticValues.clonesDuration;
            crit = RollCrit();

            StartAimMode(duration + 0.5f);
            PlayCrossfade("FullBody, Override", "KurClones", "Roll.playbackRate", duration, 0.05f);
            NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, NarutoVoiceLines.KuramaBijuudama, 1f, true);
            Util.PlaySound(KuramaSounds.tails, gameObject);
            if (NetworkServer.active)
                characterBody.AddBuff(KuramaContent.clonesBuff);

            // Each tail adds to the damage
            var tails = KuramaContent.tailsBuff ? characterBody.GetBuffCount(KuramaContent.tailsBuff) : 0;
            // For example, 9 tail stacks give 1 + 9 × 0.2 = 2.8 times damage on both the ticks and
            // the burst.
            bonus = 1f + tails * KuramaStaticValues.tailDamageBonus;
            // On entry, horizontal speed is zeroed and any fall is stopped, but upward motion is
            // kept.
            if (isAuthority && characterMotor)
                characterMotor.velocity = new Vector3(0f, Mathf.Max(0f, characterMotor.velocity.y), 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
                characterMotor.moveDirection = Vector3.zero;

            float from = duration * KuramaStaticValues.clonesFireFrom;
            float to = duration * KuramaStaticValues.clonesFireTo;

            // Clones appear 0.05 s before the beams begin, so they exist when Beams creates the
            // lasers.
            if (!cloned && fixedAge >= from - 0.05f)
            {
                cloned = true;
                // side is the horizontal perpendicular to the flattened aim. The clones stand
                // clonesBeside units to either side, half a unit up, with a lifetime of the beam
                // window plus 0.35 s (1.25 s with the defaults).
                var side = Vector3.Cross(Vector3.up, Level(GetAimRay().direction));
                clones = new[]
                {
                    KuramaShadowClone.Spawn(gameObject, -side * KuramaStaticValues.clonesBeside + Vector3.up * 0.5f, to - from + 0.35f),
                    KuramaShadowClone.Spawn(gameObject, side * KuramaStaticValues.clonesBeside + Vector3.up * 0.5f, to - from + 0.35f)
                };
                Util.PlaySound(KuramaSounds.transform, gameObject);
            }

            // Beams receives progress from 0 to 1 across the window; the Max prevents division by
            // a zero-length window.
            if (cloned && fixedAge >= from && fixedAge <= to)
                Beams((fixedAge - from) / Mathf.Max(0.01f, to - from));

            // The burst fires once, at the end of the window.
            if (!burst && fixedAge >= to)
            {
                burst = true;
                Burst();
            }

            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        private static Vector3 Level(Vector3 direction)
        {
            direction.y = 0f;
            // Falls back to world forward when the aim is straight up or down.
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
        }

        // Keeps the beams on the mouths every rendered frame.
        public override void Update()
        {
            base.Update();
            // Nothing is placed before the lasers exist or after the burst has destroyed them.
            if (lasers == null || !cloned || burst)
                return;
            var mouth = KuramaAim.Mouth(this);
            var point = target == Vector3.zero ? mouth + GetAimRay().direction * 40f : target;
            // A laser whose clone has gone starts from the body's mouth instead.
            for (int i = 0; i < lasers.Length; i++)
                if (lasers[i])
                    lasers[i].Aim(i == 0 || clones == null || !clones[i - 1] ? mouth : clones[i - 1].Offset(mouth), point);
        }

        private void Beams(float progress)
        {
            var aim = GetAimRay();
            // The target is refreshed every tick while beaming, so sweeping the aim moves both the
            // beams and the final burst point.
            target = KuramaAim.Point(this, aim, KuramaStaticValues.clonesRange);
            var mouth = KuramaAim.Mouth(this);

            // Lasers are created on the first beam tick; a clone that is already gone leaves a
            // null slot.
            if (lasers == null)
            {
                // One for the body and one per clone.
                lasers = new KuramaLaser[1 + (clones != null ? clones.Length : 0)];
                lasers[0] = KuramaLaser.Create(mouth, target);
                for (int i = 1; i < lasers.Length; i++)
                    lasers[i] = clones[i - 1] ? KuramaLaser.Create(clones[i - 1].Offset(mouth), target) : null;
            }

            if (fixedAge >= beamAt)
            {
                // The pulses are presentation, so every client draws its own
                beamAt = fixedAge + 0.18f;
                if (NarutoAssets.giantBurstDarkEffect)
                    EffectManager.SpawnEffect(NarutoAssets.giantBurstDarkEffect,
                        new EffectData { origin = target, scale = 1.8f * 3f }, false);
            }

            if (!isAuthority)
                return;
            // Ticks catch up from progress: due = min(8, floor(progress × 8) + 1). One tick fires
            // at progress 0, five by progress 0.5, and all eight from 0.875 onward.
            var due = Mathf.Min(KuramaStaticValues.clonesTicks, Mathf.FloorToInt(progress * KuramaStaticValues.clonesTicks) + 1);
            while (ticks < due)
            {
                ticks++;
                // Each tick strikes once from the body and once from each living clone, all aimed
                // at the same target.
                Strike(mouth);
                if (clones != null)
                    foreach (var clone in clones)
                        if (clone)
                            Strike(clone.Offset(mouth));
            }
        }

        private static void Beam(Vector3 from, Vector3 to)
        {
            KuramaBeam.Create(from, to, 3.2f, 0.11f, new Color(1f, 0.45f, 0.08f, 0.85f));
            KuramaBeam.Create(from, to, 1.3f, 0.09f, new Color(1f, 0.95f, 0.75f, 1f));
        }

        private void Strike(Vector3 from)
        {
            // A zero-spread bullet from the origin toward the target. It reaches 2 units past the
            // target and is stopped by world geometry.
            var direction = target - from;
            var attack = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = from,
                aimVector = direction.normalized,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = damageStat * KuramaStaticValues.clonesTickDamage * bonus,
                procCoefficient = KuramaStaticValues.clonesTickProc,
                radius = KuramaStaticValues.clonesBeamRadius,
                maxDistance = direction.magnitude + 2f,
                smartCollision = false,
                stopperMask = LayerIndex.world.mask,
                hitMask = LayerIndex.entityPrecise.mask,
                force = 300f,
                isCrit = crit,
                hitEffectPrefab = NarutoAssets.hitSparkEffect,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special),
                falloffModel = BulletAttack.FalloffModel.None
            };
            NarutoDamage.MarkKuramaBall(attack);
            attack.Fire();
        }

        // The beams otherwise run until the skill ends
        private void StopLasers()
        {
            // Destroying the laser objects and nulling the array also stops Update from
            // repositioning them.
            if (lasers == null)
                return;
            foreach (var beam in lasers)
                if (beam)
                    Destroy(beam.gameObject);
            lasers = null;
        }

        private void Burst()
        {
            StopLasers();
            var point = target;
            if (NarutoAssets.giantBurstDarkEffect)
                EffectManager.SpawnEffect(NarutoAssets.giantBurstDarkEffect,
                    new EffectData { origin = point, scale = KuramaStaticValues.clonesFinalRadius }, false);
            if (NarutoAssets.giantBurstGoldEffect)
                EffectManager.SpawnEffect(NarutoAssets.giantBurstGoldEffect,
                    new EffectData { origin = point, scale = 1.8f * 4f }, false);
            Util.PlaySound(KuramaSounds.ballHit, gameObject);
            ShakeEmitter.CreateSimpleShakeEmitter(point, new Wave { amplitude = 2f, frequency = 14f, cycleOffset = 0f }, 0.5f, 100f, true);

            // Tail stacks are reset on the server, but bonus was captured at entry, so the burst
            // still uses the multiplier from before the reset.
            if (NetworkServer.active)
                KuramaTails.Reset(characterBody);
            // The visuals above play on every peer; the blast fires only on the authority.
            if (!isAuthority)
                return;
            var attack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = point,
                radius = KuramaStaticValues.clonesFinalRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damageStat * KuramaStaticValues.clonesFinalDamage * bonus,
                crit = crit,
                damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Special),
                procCoefficient = 1f,
                baseForce = 2000f,
                bonusForce = Vector3.up * 1000f
            };
            NarutoDamage.MarkKuramaBall(attack);
            attack.Fire();
        }

        public override void OnExit()
        {
            // The lasers, buff and clones are all cleared here too, so interrupting before the
            // burst leaves none of them behind.
            StopLasers();
            if (NetworkServer.active && characterBody.HasBuff(KuramaContent.clonesBuff))
                characterBody.RemoveBuff(KuramaContent.clonesBuff);
            if (clones != null)
                foreach (var clone in clones)
                    if (clone)
                        clone.Vanish();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // With the default duration, only Death-priority interrupts can end the state before
            // 2.05 s; after that any interrupt can.
            return fixedAge < duration * KuramaStaticValues.clonesEarlyExit ? InterruptPriority.Death : InterruptPriority.Any;
        }
    }
}
