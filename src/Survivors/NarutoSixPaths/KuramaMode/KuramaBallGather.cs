/*
 * Runs the big mouth-ball skill as a chain of states. KuramaBallGather starts it: if the body is
 * airborne it hands straight to KuramaAirBall, which hops and throws at the fixed airBallCharge.
 * On the ground it grows a visual orb at the mouth while the key is held, then passes the charge
 * it reached to KuramaBallFire. Both throwing states compute damage the same way, a lerp between
 * the min and max ball values by charge raised by the tails buff count, and spawn the projectile
 * only on the authority while sounds play on every copy.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using NarutoSixPathsMod.Forms;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    // Air Bijuudama: a hop, then a throw at a fixed charge.
    public class KuramaAirBall : BaseSkillState, IFormState
    {
        /// <summary>
        /// Latches the throw so the timed check in FixedUpdate fires it once; it also gates the
        /// interrupt priority.
        /// </summary>
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(KuramaStaticValues.airBallDuration, false);
            PlayCrossfade("FullBody, Override", "KurAirBall", "Roll.playbackRate", KuramaStaticValues.airBallDuration, 0.06f);
            NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, NarutoVoiceLines.KuramaBijuudama, 1f, true);
            Util.PlaySound(NarutoSounds.bijuudamaForm, gameObject);
            if (isAuthority && characterMotor)
            {
                // ForceUnground lets the motor leave the ground. The velocity line keeps 40% of
                // horizontal speed and lifts vertical speed to at least airBallSpring without
                // cutting a faster rise; e.g. (10, 2, -5) with a spring of 8 becomes (4, 8, -2).
                characterMotor.Motor.ForceUnground(0.1f);
                Vector3 v = characterMotor.velocity;
                characterMotor.velocity = new Vector3(v.x * 0.4f, Mathf.Max(v.y, KuramaStaticValues.airBallSpring), v.z * 0.4f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The throw comes 0.522 s in, a fixed time independent of airBallDuration.
            if (!fired && fixedAge >= 0.522f)
            {
                fired = true;
                Util.PlaySound(KuramaSounds.ballThrow, gameObject);
                NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, NarutoVoiceLines.KuramaRoar, 0.6f, false);
                if (isAuthority) Fire();
            }
            if (fixedAge >= KuramaStaticValues.airBallDuration && isAuthority) outer.SetNextStateToMain();
        }

        private void Fire()
        {
            if (!KuramaContent.ballProjectile) return;
            Transform mouth = FindModelChild("KuramaMouth");
            Vector3 origin = mouth ? mouth.position : characterBody.corePosition + Vector3.up * 3f;
            Ray aim = GetAimRay();
            Vector3 targetPoint;
            // First choice of target is the first bullet-blocking hit within airBallReach along
            // the aim.
            if (Physics.Raycast(aim, out RaycastHit hit, KuramaStaticValues.airBallReach, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                targetPoint = hit.point;
            }
            else
            {
                // On a miss, aims at the ground 12 units ahead on the flat aim direction, found by
                // casting down from 5 above that point, else 10 below it, so the ball still heads
                // down and ahead. With the aim straight up or down, the flat direction normalizes
                // to zero and the point sits at the feet.
                Vector3 foot = characterBody.footPosition;
                Vector3 forward = new Vector3(aim.direction.x, 0f, aim.direction.z).normalized;
                Vector3 far = foot + forward * 12f;
                targetPoint = Physics.Raycast(far + Vector3.up * 5f, Vector3.down, out RaycastHit gh, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? gh.point : far + Vector3.down * 10f;
            }
            Vector3 dir = (targetPoint - origin).normalized;
            int tails = KuramaContent.tailsBuff ? characterBody.GetBuffCount(KuramaContent.tailsBuff) : 0;
            // E.g. 3 tails with a tailDamageBonus of 0.1 multiply the lerped value by 1.3, and
            // damageStat scales it again below; missing tails buff content counts as zero tails.
            float dmg = Mathf.Lerp(KuramaStaticValues.ballDamageMin, KuramaStaticValues.ballDamageMax, KuramaStaticValues.airBallCharge) * (1f + tails * KuramaStaticValues.tailDamageBonus);
            // The radius range is lerped and tail-scaled the same way and sent in the projectile's
            // force field.
            float force = Mathf.Lerp(KuramaStaticValues.ballRadiusMin, KuramaStaticValues.ballRadiusMax, KuramaStaticValues.airBallCharge) * (1f + tails * KuramaStaticValues.tailRadiusBonus);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = KuramaContent.ballProjectile,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = gameObject,
                damage = damageStat * dmg,
                force = force,
                crit = RollCrit(),
            });
            AddRecoil(-3f, -4f, -1f, 1f);
        }

        /// <summary>
        /// Only priority skills can cut in until the ball is out and 1.015 s have passed.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fired && fixedAge >= 1.015f ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
    }

    public class KuramaBallGather : BaseSkillState, IFormState
    {
        /// <summary>
        /// Local visual orb following the mouth; null when the mouth child or prefab is missing,
        /// destroyed in OnExit.
        /// </summary>
        private GameObject ball;
        /// <summary>
        /// Set once the gather time passes so the hold animation starts only once.
        /// </summary>
        private bool holding;
        private float charge;
        /// <summary>
        /// Marks the airborne hand-off so FixedUpdate does nothing and OnExit skips removing a buff
        /// that was never added.
        /// </summary>
        private bool inAir;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor && !characterMotor.isGrounded)
            {
                inAir = true;
                // Only the authority switches states; other copies keep inAir set and idle until
                // the switch reaches them.
                if (isAuthority) outer.SetNextState(new KuramaAirBall());
                return;
            }
            PlayCrossfade("FullBody, Override", "KurBallCharge", "Roll.playbackRate", KuramaStaticValues.ballGatherDuration, 0.08f);
            NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, NarutoVoiceLines.KuramaBijuudama, 1f, true);
            Util.PlaySound(NarutoSounds.bijuudamaForm, gameObject);
            // Added on the server only and removed in OnExit, so an interrupt clears it too.
            if (NetworkServer.active) characterBody.AddBuff(KuramaContent.chargingBuff);

            Transform mouth = FindModelChild("KuramaMouth");
            if (mouth && KuramaContent.ballPrefab)
            {
                ball = Object.Instantiate(KuramaContent.ballPrefab, mouth.position, Quaternion.identity);
                ball.AddComponent<FollowAbove>().Set(mouth, 0f);
                ball.transform.localScale = Vector3.one * KuramaStaticValues.ballSizeMin;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (inAir) return;
            StartAimMode(0.5f, false);

            // Charge starts 0.25 s in and reaches 1 after ballMaxCharge more seconds; if
            // ballMaxCharge were 2, fixedAge 1.25 gives 0.5. Clamp01 holds it at 0 before then and
            // at 1 after.
            charge = Mathf.Clamp01((fixedAge - 0.25f) / KuramaStaticValues.ballMaxCharge);

            if (ball)
            {
                // A ±6% sine wobble at 18 radians per second of game time, multiplied onto the
                // size lerped by charge.
                float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 18f);
                // Pulsing orb that grows with the charge.
                ball.transform.localScale = Vector3.one * Mathf.Lerp(KuramaStaticValues.ballSizeMin, KuramaStaticValues.ballSizeMax, charge) * pulse;
            }

            if (!holding && fixedAge >= KuramaStaticValues.ballGatherDuration)
            {
                holding = true;
                PlayCrossfade("FullBody, Override", "KurBallHold", "Roll.playbackRate", 0.5f, 0.1f);
            }

            // Visuals above run on every copy; input and state changes only on the authority.
            if (!isAuthority) return;
            bool released = !IsKeyDownAuthority();
            // A release before ballGatherDuration waits for it and then fires at once; holding
            // fires anyway at 2.7 s. The charge reached travels into the fire state.
            if (fixedAge >= KuramaStaticValues.ballGatherDuration && (released || fixedAge >= 2.7f))
            {
                outer.SetNextState(new KuramaBallFire { charge = charge });
            }
        }

        public override void OnExit()
        {
            if (ball) Object.Destroy(ball);
            // HasBuff avoids removing a chargingBuff that is no longer present.
            if (NetworkServer.active && !inAir && characterBody.HasBuff(KuramaContent.chargingBuff)) characterBody.RemoveBuff(KuramaContent.chargingBuff);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() =>
            InterruptPriority.PrioritySkill;
    }

    public class KuramaBallFire : BaseSkillState, IFormState
    {
        public float charge;
        private float duration;
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = KuramaStaticValues.ballFireDuration;
            StartAimMode(duration + 0.5f, false);
            PlayCrossfade("FullBody, Override", "KurBallFire", "Roll.playbackRate", duration, 0.05f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The projectile goes out at the ballFireAt fraction of the fixed,
            // attack-speed-independent duration.
            if (!fired && fixedAge >= duration * KuramaStaticValues.ballFireAt)
            {
                fired = true;
                Util.PlaySound(KuramaSounds.ballThrow, gameObject);
                NarutoSixPathsMod.Modules.StormVoice.Say(gameObject, NarutoVoiceLines.KuramaRoar, 0.6f, false);
                if (isAuthority) Fire();
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Fire()
        {
            if (!KuramaContent.ballProjectile) return;
            Transform mouth = FindModelChild("KuramaMouth");
            Vector3 origin = mouth ? mouth.position : characterBody.corePosition + Vector3.up * 3f;
            Ray aim = GetAimRay();
            // Aims at the first bullet hit within ballRange, else the point at ballRange, so the
            // ball flies from the mouth toward where the crosshair looks.
            Vector3 aimPoint = Physics.Raycast(aim, out RaycastHit hit, KuramaStaticValues.ballRange, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore) ? hit.point : aim.GetPoint(KuramaStaticValues.ballRange);
            Vector3 dir = (aimPoint - origin).normalized;
            int tails = KuramaContent.tailsBuff ? characterBody.GetBuffCount(KuramaContent.tailsBuff) : 0;
            float dmg = Mathf.Lerp(KuramaStaticValues.ballDamageMin, KuramaStaticValues.ballDamageMax, charge) * (1f + tails * KuramaStaticValues.tailDamageBonus);
            float force = Mathf.Lerp(KuramaStaticValues.ballRadiusMin, KuramaStaticValues.ballRadiusMax, charge) * (1f + tails * KuramaStaticValues.tailRadiusBonus);

            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = KuramaContent.ballProjectile,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = gameObject,
                damage = damageStat * dmg,
                force = force,
                crit = RollCrit(),
            });
            AddRecoil(-3f, -4f, -1f, 1f);
        }

        /// <summary>
        /// charge is written after the base data and read back in the same order; the two must stay
        /// paired.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(charge); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); charge = reader.ReadSingle(); }
        /// <summary>
        /// Anything can interrupt once the ball is out and 60% of the duration has passed.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fired && fixedAge >= duration * 0.6f ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
    }
}
