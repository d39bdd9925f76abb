/*
 * Runs three of Kurama's boss attacks as entity states: a pounce onto the target's feet, a roar
 * that stuns everything nearby, and a volley of tail shots spread over foes. Each state times its
 * phases from fixedAge and plays sounds and animation on every peer, but does its damage and
 * warnings only when NetworkServer.active. Each one hands off to SpBossRest only on the authority
 * and calls Release(0.2f) on exit.
 */
using EntityStates;
using KizunaMod;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // 跳劈: 扑向目标脚下, 落地震波
    public class SpKurLeap : SpKuramaState
    {
        /// <summary>
        /// Phase flags: neither set is the crouch, leaping alone is the flight, and both set is the
        /// recovery after impact.
        /// </summary>
        bool leaping;
        bool landed;
        /// <summary>
        /// Where the body's feet end up; paws is the strike centre, kept leapShort ahead of it
        /// along the pounce direction.
        /// </summary>
        Vector3 to;
        Vector3 paws;
        /// <summary>
        /// Flight path from KizunaLeap.Plan, sampled by normalized time in FixedUpdate; its
        /// Duration sets how long the flight lasts.
        /// </summary>
        KizunaLeap way;
        float leapAt;
        float landedAt;

        public override void OnEnter()
        {
            base.OnEnter();
            Play("KurChargeStart", 0.5f, 0.08f, "BufferEmpty");
            Say(NarutoVoiceLines.KuramaGrowl, 0.8f);
            var aim = TargetBody;
            if (aim)
            {
                Face(aim.footPosition);
            }
            // 红圈标在目标脚下, 这就是要躲的那块地
            if (NetworkServer.active && aim)
            {
                // Drawn on the server only; the last argument is leapWarning minus leapCrouch, the
                // same flight time that Leap computes.
                SpVfx.Warn(SpVfx.Shape.Circle, aim.footPosition, Vector3.forward, SixPathsBossValues.leapRadius, SixPathsBossValues.leapWarning, SpVfx.red, 0f,
                    aim.gameObject, SixPathsBossValues.leapWarning - SixPathsBossValues.leapCrouch);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!leaping)
            {
                // Keeps the body pinned while crouching; it is not held during flight, where
                // PlaceFeet moves it instead.
                Hold();
                var aim = TargetBody;
                if (aim)
                {
                    Face(aim.footPosition);
                }
                // 等摆姿态走完再起跳, 否则脚会在"蓄力"的时候就飘走
                if (fixedAge >= SixPathsBossValues.leapCrouch)
                {
                    // Runs once, since Leap sets leaping; a null aim is allowed, and Leap then
                    // falls back to a point 20 units ahead.
                    Leap(aim);
                }
                return;
            }

            if (!landed)
            {
                // Normalized flight time: 0.4 s into a 0.8 s Duration gives t = 0.5, and the clamp
                // makes the last sample exactly the landing point.
                var t = Mathf.Clamp01((fixedAge - leapAt) / way.Duration);
                PlaceFeet(way.At(t));
                if (t >= 1f)
                {
                    Land();
                }
                return;
            }

            Hold();
            // Recovery lasts one second, measured from landedAt rather than from state entry.
            if (isAuthority && fixedAge - landedAt >= 1f)
            {
                outer.SetNextState(new SpBossRest { duration = 1.5f });
            }
        }

        void Leap(CharacterBody aim)
        {
            leaping = true;
            leapAt = fixedAge;
            // 瞄的是玩家的脚, 不是玩家
            paws = SpStrike.Ground(aim ? aim.footPosition : characterBody.footPosition + Forward * 20f, 6f, 40f);
            // Flattened so a height difference does not tilt the pounce direction.
            var offset = SpStrike.Flat(paws - characterBody.footPosition);
            // Within one unit the offset is too short to normalize reliably, so the current facing
            // is used.
            var fwd = offset.sqrMagnitude > 1f ? offset.normalized : Forward;
            // 离得够远就落在爪子落点后面, 太近就原地起跳
            to = InPool(offset.magnitude > SixPathsBossValues.leapShort ? SpStrike.Ground(paws - fwd * SixPathsBossValues.leapShort, 6f, 20f) : characterBody.footPosition);
            // Recomputed from the final landing spot so the strike always sits leapShort ahead of
            // where the body lands, even after InPool or Ground has moved it.
            paws = to + fwd * SixPathsBossValues.leapShort;
            var flight = SixPathsBossValues.leapWarning - SixPathsBossValues.leapCrouch;
            // Flight time is whatever part of leapWarning the crouch leaves.
            way = KizunaLeap.Plan(characterBody.footPosition, to, 60f, flight, flight + 0.3f, 12f);
            Face(to);
            Play("KurPounce", way.Duration + 0.3f, 0.05f, "BufferEmpty");
            RoR2.Util.PlaySound(KuramaSounds.swing, gameObject);
            // 脚要离地, 否则 Move 往下走的部分会把它压回去
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.ForceUnground(0.2f);
            }
        }

        void Land()
        {
            landed = true;
            landedAt = fixedAge;
            // Snaps to the exact end point so the body is not left short of it by the sampled
            // path.
            PlaceFeet(to);
            RoR2.Util.PlaySound(KuramaSounds.stomp, gameObject);
            KizunaArena.current?.Tremble(1f);

            // Feet, sound and tremble above run on every peer; everything below is server-side.
            if (!NetworkServer.active)
            {
                return;
            }

            // Grounded again at impact, because the terrain under paws was only sampled at
            // takeoff.
            var landAt = SpStrike.Ground(paws, 6f, 20f);
            // The same set given to Hit is passed on to SpWave.Begin for the follow-up wave.
            var hit = new HashSet<HealthComponent>();
            var hits = SpStrike.Hit(characterBody,
                body => SpStrike.InCircle(landAt, SixPathsBossValues.leapRadius, body, 10f, 4f),
                SixPathsBossValues.leapDamage, SpStrike.Away(landAt, SixPathsBossValues.leapForce, 900f), DamageTypeCombo.GenericUtility, 1f, hit, null);
            Landed(hits);
            if (NarutoAssets.hammerBurstEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect, new EffectData { origin = landAt, scale = 12 }, true);
            }
            if (NarutoAssets.giantBurstGoldEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.giantBurstGoldEffect,
                    new EffectData { origin = landAt + Vector3.up * 2f, scale = 8.4f }, true);
            }
            SpStrike.Shake(landAt, 3f, 0.5f, 100f);
            SpWave.Begin(characterBody, landAt, Forward, 180f, hit);
        }

        public override void OnExit()
        {
            Release(0.2f);
            base.OnExit();
        }

        /// <summary>
        /// Only Death-level interrupts can end the pounce mid-air, unlike the roar and barrage,
        /// which use PrioritySkill.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // 一吼: 身边清场, 被吼到的人晕住
    public class SpKurRoar : SpKuramaState
    {
        /// <summary>
        /// One-shot guard so the roar fires once even though FixedUpdate keeps running until 1.8 s.
        /// </summary>
        bool roared;

        public override void OnEnter()
        {
            base.OnEnter();
            Play("KurRoar", 2.4f, 0.1f, "BufferEmpty");
            Say(NarutoVoiceLines.KuramaGrowl, 0.8f);
            KuramaLook.Show(characterBody, GetModelTransform(), true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();

            if (!roared && fixedAge >= SixPathsBossValues.roarWindup)
            {
                roared = true;
                // 跟地震一起炸, 不然吼声先鼓上耳朵才见震
                Say(NarutoVoiceLines.KuramaRoar, 1f, true);
                RoR2.Util.PlaySound(KuramaSounds.stomp, gameObject);
                KuramaFx.Burst(characterBody, 18f, false);
                if (NetworkServer.active)
                {
                    var at = characterBody.footPosition;
                    var hit = new HashSet<HealthComponent>();
                    var hits = SpStrike.Hit(characterBody,
                        body => SpStrike.InCircle(at, SixPathsBossValues.roarRadius, body, 20f, 6f),
                        SixPathsBossValues.roarDamage, SpStrike.Away(at, 2500f, 900f), DamageTypeCombo.GenericSpecial, 1f, hit, null);
                    // Walks the set that Hit was given and stuns each live body in it; entries
                    // whose body is gone are skipped.
                    foreach (var h in hit)
                    {
                        if (h && h.body)
                        {
                            SpStrike.Stun(h.body, SixPathsBossValues.roarStun);
                        }
                    }
                    Landed(hits);
                    SpStrike.Shake(at, 3f, 0.6f, 100f);
                }
            }

            // Ends at a fixed 1.8 s, independent of roarWindup.
            if (isAuthority && fixedAge >= 1.8f)
            {
                outer.SetNextState(new SpBossRest { duration = 1.5f });
            }
        }

        public override void OnExit()
        {
            Release(0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // 尾巴连发, 铺场逼走位; 半血以下多放两发
    public class SpKurBarrage : SpKuramaState
    {
        /// <summary>
        /// Shots planned for this cast, and shots already released.
        /// </summary>
        int count;
        int fired;
        /// <summary>
        /// Server-only list of foes; shots cycle through it.
        /// </summary>
        List<CharacterBody> aims;
        /// <summary>
        /// One-element array, so every delayed blast closure shares the same flag and only the
        /// first blast in a volley that hits returns a tail.
        /// </summary>
        readonly bool[] litOne = new bool[1];

        public override void OnEnter()
        {
            base.OnEnter();
            // Below half life the low-life count is used; the check runs once on entry, so losing
            // health mid-volley adds no shots.
            count = Life <= 0.5f ? SixPathsBossValues.barrageCountLow : SixPathsBossValues.barrageCount;
            // Animation length covers the windup plus every shot slot plus 0.3 s; more than three
            // shots picks the extended clip.
            Play(count > 3 ? "KurBarrageEx" : "KurBarrage", SixPathsBossValues.barrageWindup + count * SixPathsBossValues.barrageEvery + 0.3f, 0.06f, "BufferEmpty");
            Say(NarutoVoiceLines.KuramaGrowl, 0.6f);
            RoR2.Util.PlaySound(KuramaSounds.tails, gameObject);
            SpBossState.Fx(NarutoAssets.giantBurstGoldEffect, Mouth, 4f, false);
            var aim = TargetBody;
            if (aim)
            {
                Turn(aim.footPosition, 40f);
            }

            if (!NetworkServer.active)
            {
                return;
            }

            aims = SpStrike.Foes(Team);
            if (aim)
            {
                // Moves the current target to the front so the first shot goes at it.
                aims.Remove(aim);
                aims.Insert(0, aim);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();
            var aim = TargetBody;
            if (aim)
            {
                // Turns at 40 scaled by the tick length per tick, while OnEnter turns with the
                // full 40 at once.
                Turn(aim.footPosition, 40f * Time.fixedDeltaTime);
            }

            // A loop rather than an if, so a late tick releases every shot whose slot has passed;
            // shot n is due at barrageWindup + n × barrageEvery.
            while (fired < count && fixedAge >= SixPathsBossValues.barrageWindup + fired * SixPathsBossValues.barrageEvery)
            {
                Fire(fired++);
            }

            // Leaves 0.9 s after the last shot slot so the late blasts can land before the rest.
            if (isAuthority && fixedAge >= SixPathsBossValues.barrageWindup + count * SixPathsBossValues.barrageEvery + 0.9f)
            {
                outer.SetNextState(new SpBossRest { duration = 1.5f });
            }
        }

        void Fire(int i)
        {
            RoR2.Util.PlaySound(KuramaSounds.ballThrow, gameObject);
            if (!NetworkServer.active)
            {
                return;
            }

            // The shot index wraps over the foe list: with three foes, five shots go to foes 0, 1,
            // 2, 0, 1.
            var target = aims != null && aims.Count > 0 ? aims[i % aims.Count] : null;
            if (!target)
            {
                return;
            }

            var spot = SpStrike.Ground(target.footPosition, 2f, 60f);
            SpVfx.Warn(SpVfx.Shape.Circle, spot, Vector3.forward, SixPathsBossValues.barrageRadius, SixPathsBossValues.barrageFlight, SpVfx.violet);
            SpVfx.Fly(SpVfx.Look.Bijuu, Mouth, spot + Vector3.up, SixPathsBossValues.barrageFlight, 2.2f, 4f);
            var self = characterBody;
            var once = litOne;
            // The blast waits out barrageFlight; self is captured so a body destroyed in the
            // meantime skips it.
            SpStrike.After(SixPathsBossValues.barrageFlight, () =>
            {
                if (!self)
                {
                    return;
                }
                var hit = SpStrike.Blast(self, spot, SixPathsBossValues.barrageRadius, SixPathsBossValues.barrageDamage, 1500f, 600f,
                    DamageTypeCombo.GenericSecondary, 1f);
                // 整轮连发只回一条尾巴
                var tails = self.GetComponent<SpKuramaTails>();
                if (hit > 0 && tails && !once[0])
                {
                    once[0] = true;
                    tails.Add(1);
                }
                if (NarutoAssets.giantBurstDarkEffect)
                {
                    EffectManager.SpawnEffect(NarutoAssets.giantBurstDarkEffect,
                        new EffectData { origin = spot + Vector3.up, scale = 3.6f }, true);
                }
                SpStrike.Shake(spot, 1.5f, 0.3f, 50f);
            });
        }

        public override void OnExit()
        {
            Release(0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
