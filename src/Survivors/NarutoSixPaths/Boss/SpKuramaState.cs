/*
 * gives the boss's Kurama-form states shared helpers: a slow turn toward the brain's target, a
 * mouth point, points held inside the arena pool, and a tail lit on a landed hit. SpKurClaws
 * builds on them. It plays one claw animation picked by step and turns toward its target until the
 * wind-up time, then strikes once. At 1.65 seconds it hands back to the main state. The strike
 * hits a wedge, lights one tail through Landed if anything was hit, and starts a wave that shares
 * its hit set.
 */
using EntityStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // the boss's giant Kurama states: turning toward the target, his mouth, keeping points inside the pool, and a
    // tail lit for a landed hit.
    public abstract class SpKuramaState : SpBossState
    {
        /// <summary>
        /// acts only with authority, on a live Kurama with a direction component. A target within
        /// 1m on the flat (sqrMagnitude of 1 or less) is ignored, so he does not spin over
        /// something under his feet.
        /// </summary>
        internal static void TurnAfter(bool authority, CharacterBody body, SixPathsBossBrain brain)
        {
            if (!authority || !body || !brain || !body.characterDirection || !SixPathsBoss.IsKurama(body))
            {
                return;
            }
            var target = brain.Target;
            var toward = target ? SpStrike.Flat(target.footPosition - body.footPosition) : Vector3.zero;
            if (toward.sqrMagnitude <= 1f)
            {
                return;
            }
            var facing = SpStrike.Flat(body.characterDirection.forward);
            // a forward that flattens to nearly nothing falls back to the target's direction, so
            // RotateTowards never starts from a zero vector.
            facing = facing.sqrMagnitude > 0.001f ? facing.normalized : toward.normalized;
            body.characterDirection.moveVector = Vector3.zero;
            // turns at most 30 degrees per second of fixed time; at a 0.02s step that is 0.6
            // degrees a step.
            body.characterDirection.forward = Vector3.RotateTowards(facing, toward.normalized,
                30f * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
        }

        // the mouth bone, or a point above and ahead of his chest without one
        protected Vector3 Mouth
        {
            get { return ChildAt("KuramaMouth", base.characterBody.corePosition + Vector3.up * 8f + Forward * 6f); }
        }

        // a point kept inside the pool: lifted onto its floor if below it, pulled in if too far out
        protected static Vector3 InPool(Vector3 point)
        {
            // with no arena, or a pool radius of zero or less, the point is returned unchanged.
            var room = KizunaMod.KizunaArena.current;
            if (room == null || room.poolRadius <= 0f)
            {
                return point;
            }
            var spill = SpStrike.Flat(point - room.pool);
            // the margin is taken off the radius but never below 5m, so a small pool still keeps a
            // usable circle.
            var limit = Mathf.Max(5f, room.poolRadius - SixPathsBossValues.poolMargin);
            // a point below the floor is set down on the pool's floor first
            if (point.y < room.pool.y - 5f)
            {
                point = SpStrike.Ground(new Vector3(point.x, room.pool.y, point.z), 10f, 30f);
            }
            if (spill.magnitude <= limit)
            {
                return point;
            }
            // the clamped point keeps its height above the pool's center before being grounded;
            // with the pool at the origin and a limit of 30, a point at (40, 0, 0) comes back near
            // (30, 0, 0).
            return SpStrike.Ground(room.pool + spill.normalized * limit + Vector3.up * (point.y - room.pool.y), 10f, 30f);
        }

        /// <summary>
        /// lights one tail on the server for any hit count above zero, so three bodies struck in
        /// one swing still give one tail.
        /// </summary>
        protected void Landed(int hits)
        {
            var tails = Tails;
            if (hits > 0 && NetworkServer.active && tails)
            {
                tails.Add(1);
            }
        }
    }

    public class SpKurClaws : SpKuramaState
    {
        /// <summary>
        /// step picks the claw animation and is sent to clients; struck makes sure the swing lands
        /// only once per entry.
        /// </summary>
        public int step;
        bool struck;

        public override void OnEnter()
        {
            base.OnEnter();
            var target = TargetBody;
            if (target)
            {
                Turn(target.footPosition, 40f);
            }
            // Abs and modulo keep any step in range; step 5 with three claw states plays the
            // third, and step -1 plays the second.
            Play(SixPathsBossValues.clawStates[Mathf.Abs(step) % SixPathsBossValues.clawStates.Length],
                1.65f, 0.1f, "BufferEmpty");
            Say(NarutoVoiceLines.KuramaGrowl, 0.5f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();
            var target = TargetBody;
            if (!struck)
            {
                if (target)
                {
                    // the entry turn is given 40 at once, while each later step gives 40 scaled by
                    // the fixed step.
                    Turn(target.footPosition, 40f * Time.fixedDeltaTime);
                }
                if (fixedAge >= SixPathsBossValues.clawWindup)
                {
                    Strike();
                }
            }
            // only the authority ends the state, at the same 1.65 seconds the animation is played
            // for.
            if (isAuthority && fixedAge >= 1.65f)
            {
                outer.SetNextStateToMain();
            }
        }

        // the claws across a wedge in front of him, and a wave behind them
        void Strike()
        {
            // set before the server check, so every peer stops turning and plays the sounds once,
            // while only the server deals damage.
            struck = true;
            Util.PlaySound(KuramaSounds.swing, gameObject);
            Util.PlaySound(KuramaSounds.stomp, gameObject);
            if (!NetworkServer.active)
            {
                return;
            }
            var origin = characterBody.footPosition;
            var forward = Forward;
            // the hit set is shared with the wave, so no one is struck by both
            // A fresh set per swing, handed on to the wave.
            var already = new HashSet<HealthComponent>();
            var hits = SpStrike.Hit(characterBody, body =>
            {
                return SpStrike.InSector(origin + Vector3.up * 2f, forward, SixPathsBossValues.clawRadius, SixPathsBossValues.clawHalfAngle, body, 14f);
            }, SixPathsBossValues.clawDamage, body =>
            {
                return forward * SixPathsBossValues.clawForce + Vector3.up * 800f;
            }, DamageTypeCombo.GenericPrimary, 1f, already, NarutoAssets.hitSparkEffect);
            Landed(hits);
            if (NarutoAssets.hammerBurstEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect, new EffectData
                {
                    origin = SpStrike.Ground(origin + forward * SixPathsBossValues.clawRadius * 0.6f, 6f, 12f), scale = 9f,
                }, true);
            }
            SpStrike.Shake(origin, 1.5f, 0.3f, 60f);
            // the wave gets the claws' set, so anyone already clawed is skipped by the wave as
            // well.
            SpWave.Begin(characterBody, origin, forward, SixPathsBossValues.clawHalfAngle, already);
        }

        public override void OnExit()
        {
            Release(0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // step is written after the base data and read back in the same order, so clients play
            // the same claw.
            writer.Write(step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadInt32();
        }
    }
}
