/*
 * Dashes the body along the aim at dashSpeed for dashDistance / dashSpeed seconds. On the
 * authority it builds a hit attack and drives the motor each tick; every peer draws the pose,
 * afterimages and bolts. The dash stops early when a sphere cast meets the world ahead. On exit it
 * keeps some momentum and draws closing bolts across the whole path.
 */
using EntityStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates;
using NarutoSixPathsMod.Ogi;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    public class GoldenFlash : BaseSkillState
    {
        private static readonly Color flashColor = new Color(1f, 0.86f, 0.28f);
        /// <summary>
        /// Example: a distance of 20 at speed 80 gives 0.25 s.
        /// </summary>
        private float dashDuration => NarutoStaticValues.dashDistance / NarutoStaticValues.dashSpeed;
        /// <summary>
        /// Aim steeper upward than this ungrounds the motor so the dash can lift off.
        /// </summary>
        private const float liftOff = 0.1f;
        private const float afterimageInterval = 0.05f;

        private Vector3 direction;
        private float nextAfterimage;
        /// <summary>
        /// Built only on the authority, and left null on other peers, hence the null check where it
        /// fires.
        /// </summary>
        private OverlapAttack attack;
        private GameObject trail;
        private Vector3 startPoint;
        /// <summary>
        /// End of the previous bolt segment, so each new bolt starts where the last one stopped.
        /// </summary>
        private Vector3 lastPoint;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                direction = GetAimRay().direction.normalized;
                // On the ground, aiming downward is flattened. If almost nothing is left, as when
                // aiming straight down, the dash uses the facing direction.
                if (isGrounded && direction.y < 0f)
                {
                    direction.y = 0f;
                    direction = direction.sqrMagnitude > 0.001f
                        ? direction.normalized
                        : (characterDirection ? characterDirection.forward : transform.forward);
                }
                attack = new OverlapAttack
                {
                    damageType = DamageTypeCombo.GenericUtility,
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    damage = NarutoStaticValues.dashDamageCoefficient * damageStat,
                    procCoefficient = 1f,
                    hitEffectPrefab = NarutoAssets.hitSparkEffect,
                    pushAwayForce = 300f,
                    hitBoxGroup = FindHitBoxGroup("DashGroup"),
                    isCrit = RollCrit(),
                    impactSound = NarutoAssets.staffHitSound
                        ? NarutoAssets.staffHitSound.index
                        : NetworkSoundEventIndex.Invalid
                };
                // The combo is cancelled before any motion is set.
                SkillCancel.CancelCombo(gameObject);
                if (characterMotor && direction.y > liftOff)
                {
                    characterMotor.Motor.ForceUnground();
                }
                LaunchFlight.Begin(characterBody, true);
            }
            // Both points are recorded on every peer, since all peers draw the bolts.
            lastPoint = startPoint = characterBody.corePosition;
            PlayCrossfade("FullBody, Override", "DashFly", 0.04f);
            Util.PlaySound(NarutoSounds.dash, gameObject);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Dash, 0.4f, false);
            ModelTilt.Along(gameObject, direction);
            if (NarutoAssets.dashBurstEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.dashBurstEffect,
                    new EffectData
                    {
                        origin = characterBody.corePosition,
                        rotation = Util.QuaternionSafeLookRotation(direction),
                        scale = 1f
                    }, false);
            }
            Transform chest = FindModelChild("Chest");
            if (chest && NarutoAssets.dashTrailPrefab)
            {
                trail = Object.Instantiate(NarutoAssets.dashTrailPrefab, chest);
                trail.transform.localPosition = Vector3.zero;
            }
            ChakraShell.Flare(gameObject, dashDuration + 0.5f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterDirection)
            {
                Vector3 flat = direction;
                flat.y = 0f;
                // Facing follows only the horizontal part and is left alone for near-vertical
                // dashes.
                if (flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
            }
            ModelTilt.Along(gameObject, direction);
            // nextAfterimage starts at 0, so the first tick spawns at once, then one every 0.05 s.
            if (fixedAge >= nextAfterimage)
            {
                nextAfterimage = fixedAge + afterimageInterval;
                Afterimage.Spawn(gameObject, new Color(1f, 0.8f, 0.3f), new Color(0.25f, 0.15f, 0.02f, 0.3f), 0.28f);
                Bolt(0.4f);
            }
            if (!isAuthority) return;
            if (characterMotor)
            {
                // Input is cleared and velocity overwritten on each tick, so the path is a
                // straight line at dashSpeed.
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = direction * NarutoStaticValues.dashSpeed;
            }
            attack?.Fire();
            if (fixedAge >= dashDuration || TouchesWorld())
            {
                // Marks the stop so the interrupt priority drops to Any.
                stopped = true;
                outer.SetNextStateToMain();
            }
        }

        private bool stopped;

        // A bolt from the last point to where the body is now.
        private void Bolt(float lifetime)
        {
            Vector3 at = characterBody.corePosition;
            SkyBolt.Spawn(lastPoint, at, 0.36f, 0.42f, lifetime, 0.8f, flashColor);
            lastPoint = at;
        }

        private bool TouchesWorld()
        {
            // Looks one tick of travel plus half a unit ahead.
            float ahead = NarutoStaticValues.dashSpeed * Time.fixedDeltaTime + 0.5f;
            if (!Physics.SphereCast(characterBody.corePosition, 0.5f, direction, out RaycastHit hit,
                    ahead, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            // A hit stops the dash when airborne, on a surface with normal.y at most 0.7, or while
            // heading down. A grounded dash along gentle floor carries on.
            return !characterMotor || !characterMotor.isGrounded || hit.normal.y <= 0.7f || direction.y < -0.05f;
        }

        public override void OnExit()
        {
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                float moveSpeed = characterBody.moveSpeed
                                  * (characterBody.isSprinting ? 1f : characterBody.sprintingSpeedMultiplier);
                characterMotor.velocity = direction * Mathf.Max(moveSpeed, 18.6f);
            }
            PlayCrossfade("FullBody, Override", "BufferEmpty", 0.15f);
            ModelTilt.Set(gameObject, 0f);
            if (characterBody)
            {
                // The last segment, a bright bolt along the whole dash,
                // and a lightning line from its start to its end.
                Bolt(0.4f);
                // A wider, brighter bolt from the first point to the last, plus a lightning line
                // along the same span.
                SkyBolt.Spawn(startPoint, lastPoint, 0.7f, 0.55f, 0.2f, 1.3f, flashColor);
                LightningBolt.Create(startPoint, lastPoint, 0.22f, 0.3f, true);
            }
            if (NarutoAssets.dashEndEffect && characterBody)
            {
                EffectManager.SpawnEffect(NarutoAssets.dashEndEffect,
                    new EffectData { origin = characterBody.corePosition, scale = 1.6f }, false);
            }
            Effects.LetGo(trail, 0.9f);
            trail = null;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Until the dash stops, only Death priority can interrupt it.
            return stopped ? InterruptPriority.Any : InterruptPriority.Death;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The authority's direction is sent so other peers tilt the model and aim the visuals
            // the same way.
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
        }
    }
}
