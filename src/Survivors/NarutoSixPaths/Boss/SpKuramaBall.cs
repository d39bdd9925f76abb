/*
 * Runs Kurama's tailed-beast ball, the exhausted state that follows it, a short flinch, a rear
 * sweep and a thrown giant shuriken, each as a boss entity state. The ball grows in Update from
 * the lit tail count and fires at tailsBallCharge. The server spends the tails and schedules the
 * blast after the flight, then the state hands off to SpKurSpent. SpKurSpent sets the down buff
 * for spentTime before returning to the main state. The shuriken is held as a local prefab, thrown
 * at shurikenWindup, grinds at its landing point in ticks and ends in a burst; damage and warnings
 * run only on the server, and state changes only on the authority.
 */
using EntityStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // 尾兽玉: 蓄一段, 吃光尾巴, 范围随尾数涨
    public class SpKurTailsBall : SpKuramaState
    {
        /// <summary>
        /// Matches the 1.4 s length of the charge clip, after which the hold clip starts.
        /// </summary>
        const float Charge = 1.4f;
        const float FireAt = SixPathsBossValues.tailsBallCharge;
        GameObject ball;
        bool fired;
        bool holding;
        Vector3 point;

        /// <summary>
        /// Never below one, even when no tail component is present, so size and radius always have
        /// a base.
        /// </summary>
        int TailsNow => Mathf.Max(1, Tails ? Tails.Lit : 1);

        /// <summary>
        /// Linear in tails: three tails give tailsBallRadiusBase + 3 × tailsBallRadiusPerTail.
        /// </summary>
        static float Radius(int tails) => SixPathsBossValues.tailsBallRadiusBase + SixPathsBossValues.tailsBallRadiusPerTail * tails;

        public override void OnEnter()
        {
            base.OnEnter();
            Play("KurBallCharge", 1.4f, 0.08f, "BufferEmpty");
            Say(NarutoVoiceLines.KuramaBijuudama, 1f, true);
            RoR2.Util.PlaySound(NarutoSounds.bijuudamaForm, gameObject);
            // Created on every peer as a local visual; Fire and OnExit destroy it.
            ball = SpVfx.Ball(SpVfx.Look.Bijuu, null, 1f);
            if (ball)
            {
                ball.transform.position = Mouth;
            }

            var aim = TargetBody;
            var to = aim ? SpStrike.Flat(aim.footPosition - characterBody.footPosition) : Forward;
            // 贴脸放几乎打不到人, 退一点
            var dist = Mathf.Clamp(to.magnitude, SixPathsBossValues.tailsBallMinAhead, SixPathsBossValues.tailsBallMaxAhead);
            // A target almost exactly underfoot gives a near-zero vector, so the facing is used
            // instead.
            to = to.sqrMagnitude > 0.01f ? to.normalized : Forward;
            Turn(characterBody.footPosition + to, 40f);

            if (!NetworkServer.active)
            {
                return;
            }
            // Server only; other peers never read point, since the part of Fire that uses it is
            // server-side.
            point = SpStrike.Ground(characterBody.footPosition + to * dist, 10f, 40f);
            // The warning radius uses the lit tail count now, while the blast uses the count
            // returned by Spend at fire time.
            SpVfx.Warn(SpVfx.Shape.Circle, point, to, Radius(TailsNow), 4.5f, SpVfx.red);
        }

        // 外壳按蓄气涨
        public override void Update()
        {
            base.Update();
            if (!ball)
            {
                return;
            }
            // Target size: three tails give 1.2 + 1.8 = 3.0.
            var full = 1.2f + 0.6f * TailsNow;
            // Grows linearly over 2.1 s of age, then stays at full size.
            var frac = Mathf.Clamp01(age / 2.1000001f);
            ball.transform.position = Mouth + Forward * full * 0.5f;
            // A ±5% wobble at sin(age × 20); the 0.05 floor keeps the scale from reaching zero at
            // age 0.
            ball.transform.localScale = Vector3.one * Mathf.Max(0.05f, full * frac * (1f + 0.05f * Mathf.Sin(age * 20f)));
            ball.transform.Rotate(0f, 300f * Time.deltaTime, 0f, Space.World);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();

            // Switches clips once at Charge; the 2.3 s hold clip spans the wait until firing.
            if (!holding && fixedAge >= Charge)
            {
                holding = true;
                Play("KurBallHold", 2.3000002f, 0.1f, "BufferEmpty");
            }

            if (!fired && fixedAge >= FireAt)
            {
                Fire();
            }

            // Waits 1.4 s after firing, for the blast and the fire clip, before going down.
            if (isAuthority && fired && fixedAge >= FireAt + 1.4f)
            {
                // 放完耗竭: 趴下
                outer.SetNextState(new SpKurSpent());
            }
        }

        void Fire()
        {
            // Set before the server check so clients also stop calling Fire and can reach the
            // transition.
            fired = true;
            Play("KurBallFire", 1.8666667f, 0.05f, "BufferEmpty");
            RoR2.Util.PlaySound(KuramaSounds.ballThrow, gameObject);
            // Size is read before Spend, so the flying ball matches the held one.
            var full = 1.2f + 0.6f * TailsNow;
            if (ball)
            {
                // 放完全缩掉
                Destroy(ball);
            }

            ball = null;
            if (!NetworkServer.active)
            {
                return;
            }

            var tails = Tails ? Tails.Spend() : 0;
            // Zero spent tails still fire a one-tail shot: the radius of one tail and
            // tailsBallPerTail × 1 damage.
            tails = Mathf.Max(1, tails);
            SpVfx.Fly(SpVfx.Look.Bijuu, Mouth, point + Vector3.up * 2f, SixPathsBossValues.tailsBallFlight, full, 3f);
            var self = characterBody;
            // Locals captured for the delayed closure, since the state may have exited by the time
            // it runs.
            var shot = point;
            SpStrike.After(SixPathsBossValues.tailsBallFlight, () =>
            {
                if (!self)
                {
                    return;
                }
                var radius = Radius(tails);
                // Exposure is tested from 3 units above the impact, so a body is hit only if
                // Exposed finds it open from that point.
                var heart = shot + Vector3.up * 3f;
                var type = DamageTypeCombo.GenericSpecial;
                // Adds a one-second stun on top of the special damage type.
                type.damageType |= DamageType.Stun1s;
                SpStrike.Hit(self,
                    body => SpStrike.InCircle(shot, radius, body, radius, 10f) && SpStrike.Exposed(heart, body),
                    SixPathsBossValues.tailsBallPerTail * tails, SpStrike.Away(shot, 3000f, 1200f), type, 1f, null, null);
                if (NarutoAssets.giantBurstDarkEffect)
                {
                    EffectManager.SpawnEffect(NarutoAssets.giantBurstDarkEffect,
                        new EffectData { origin = heart, scale = radius }, true);
                }
                if (NarutoAssets.giantBurstGoldEffect)
                {
                    EffectManager.SpawnEffect(NarutoAssets.giantBurstGoldEffect,
                        new EffectData { origin = heart, scale = radius * 0.6f }, true);
                }
                // The shake range is four times the blast radius.
                SpStrike.Shake(shot, 5f, 0.8f, radius * 4f);
            });
        }

        public override void OnExit()
        {
            // Covers an interrupt before Fire, which otherwise destroys the ball itself.
            if (ball)
            {
                Destroy(ball);
            }

            Release(0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // 大招耗竭: 趴下 5s, 期间挂倒地 buff
    public class SpKurSpent : SpKuramaState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Play("KurSpent", SixPathsBossValues.spentTime, 0.5f, "KurBallHold");
            RoR2.Util.PlaySound(KuramaSounds.revert, gameObject);
            if (NetworkServer.active)
            {
                // The buff is on only while this state runs; OnExit clears it, and Death priority
                // keeps lesser interrupts out.
                SixPathsBoss.Set(characterBody, SixPathsBoss.downBuff, true);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();
            // Lies down for spentTime, then returns straight to the main state instead of
            // SpBossRest.
            if (isAuthority && fixedAge >= SixPathsBossValues.spentTime)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (NetworkServer.active)
            {
                SixPathsBoss.Set(characterBody, SixPathsBoss.downBuff, false);
            }
            Release(0.3f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // 受击踉跄一下
    public class SpKurStagger : SpKuramaState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Play("KurChargeStart", 1f, 0.05f, "BufferEmpty");
            Say(NarutoVoiceLines.KuramaGrowl, 0.7f);
            RoR2.Util.PlaySound(KuramaSounds.hit, gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();

            // A fixed one-second flinch before returning to the main state.
            if (isAuthority && fixedAge >= 1f)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            Release(0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // 近战横扫: 扫身后的扇形, 把人往后上方掀
    public class SpKurSweep : SpKuramaState
    {
        bool swept;

        public override void OnEnter()
        {
            base.OnEnter();
            Play("KurClaw3", 1.8f, 0.08f, "BufferEmpty");
            RoR2.Util.PlaySound(KuramaSounds.tails, gameObject);
            Say(NarutoVoiceLines.KuramaGrowl, 0.6f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();

            if (!swept && fixedAge >= SixPathsBossValues.sweepWarning)
            {
                swept = true;
                RoR2.Util.PlaySound(KuramaSounds.swing, gameObject);
                if (NetworkServer.active)
                {
                    var apex = characterBody.footPosition;
                    // Strikes the area behind the body, centred on the reverse of Forward.
                    var back = -Forward;
                    var hit = SpStrike.Hit(characterBody,
                        body => SpStrike.InSector(apex + Vector3.up * 2f, back, SixPathsBossValues.sweepRadius, 95f, body, 12f),
                        SixPathsBossValues.sweepDamage, body => back * 1500f + Vector3.up * SixPathsBossValues.sweepLift, DamageTypeCombo.GenericPrimary,
                        1f, null, NarutoAssets.hitSparkEffect);
                    Landed(hit);
                    if (NarutoAssets.hammerBurstEffect)
                    {
                        EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect,
                            new EffectData { origin = SpStrike.Ground(apex + back * SixPathsBossValues.sweepRadius * 0.6f, 6f, 12f), scale = 8f }, true);
                    }
                    SpStrike.Shake(apex, 1.5f, 0.3f, 60f);
                }
            }

            if (isAuthority && fixedAge >= 1.8f)
            {
                // A shorter rest than the other attacks.
                outer.SetNextState(new SpBossRest { duration = 0.8f });
            }
        }

        public override void OnExit()
        {
            Release(0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // 手里托着大刀刃扔出去, 切地滚一段再在落点爆炸
    public class SpKurShuriken : SpKuramaState
    {
        /// <summary>
        /// Local visual only: spawned on every peer, following the chakra hand when found, and
        /// destroyed on throw or exit.
        /// </summary>
        GameObject held;
        bool thrown;
        bool landed;
        bool burst;
        Vector3 point;
        /// <summary>
        /// Grind hits already dealt since landing.
        /// </summary>
        int ticks;
        float landedAt;

        public override void OnEnter()
        {
            base.OnEnter();
            Play("KurThrow", 1.7f, 0.08f, "BufferEmpty");
            Say(NarutoVoiceLines.KuramaJutsu, 1f, true);
            RoR2.Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            var aim = TargetBody;
            if (aim)
            {
                Turn(aim.footPosition, 40f);
            }

            if (NarutoAssets.giantShurikenGoldPrefab)
            {
                var hand = FindModelChild("KuramaChakraHand");
                // Spawned 6 above the mouth; FollowAbove then keeps it 5 above the hand if that
                // child exists.
                held = Object.Instantiate(NarutoAssets.giantShurikenGoldPrefab,
                    Mouth + Vector3.up * 6f, Quaternion.identity);
                held.transform.localScale *= 2.4f;
                if (hand)
                {
                    held.AddComponent<FollowAbove>().Set(hand, 5f);
                }
                GrowIn.AddTo(held, 0.96000004f);
                held.AddComponent<SpinAround>().speed = 900f;
            }

            // 托势这段就把落点画出来
            if (NetworkServer.active && aim)
            {
                // The marker is tied to the target's gameObject, with shurikenFlight passed in the
                // slot where the leap passes its flight time.
                SpVfx.Warn(SpVfx.Shape.Circle, aim.footPosition, Vector3.forward, SixPathsBossValues.shurikenRadius, 2f, SpVfx.gold,
                    0f, aim.gameObject, SixPathsBossValues.shurikenFlight);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();
            var aim = TargetBody;

            if (!thrown)
            {
                if (aim)
                {
                    Turn(aim.footPosition, 40f * Time.fixedDeltaTime);
                }
                if (fixedAge >= SixPathsBossValues.shurikenWindup)
                {
                    Throw(aim);
                }
                return;
            }

            // Landing is fixed at 2 s after entry, not derived from throw time plus flight.
            if (!landed && fixedAge >= 2f)
            {
                landed = true;
                landedAt = fixedAge;
                RoR2.Util.PlaySound(NarutoSounds.shurikenGrind, gameObject);
            }

            if (landed && !burst)
            {
                var went = fixedAge - landedAt;
                if (NetworkServer.active)
                {
                    // 够着落点的人先被拽进去, 不然他站在两尺外就是白滚
                    foreach (var inside in SpStrike.Foes(Team))
                    {
                        // Foes within 16.8 of the point are pulled toward it on every tick until
                        // the burst.
                        if (SpStrike.InCircle(point, 16.8f, inside, 8f, 4f))
                        {
                            SpStrike.Pull(inside, point, SixPathsBossValues.shurikenPull);
                        }
                    }
                    // One tick every 0.25 s, starting at landing: at went = 0.6 s, floor(2.4) + 1
                    // = 3 ticks are due, capped at shurikenTicks.
                    var due = Mathf.Min(SixPathsBossValues.shurikenTicks, Mathf.FloorToInt(went / 0.25f) + 1);
                    // A catch-up loop, so a late frame still deals each missed tick.
                    while (ticks < due)
                    {
                        ticks++;
                        SpStrike.Hit(characterBody,
                            body => SpStrike.InCircle(point, SixPathsBossValues.shurikenRadius, body, 6f, 4f),
                            SixPathsBossValues.shurikenGrindDamage, null, DamageTypeCombo.GenericSecondary, 0.5f, null, null);
                        SpBossState.Fx(NarutoAssets.shurikenGrindEffect, point + Vector3.up * 1.5f, 6f, true);
                    }
                }
                // The burst is checked on every peer so the blast sound plays locally; only damage
                // and effects are server-side.
                if (went >= SixPathsBossValues.shurikenGrind)
                {
                    burst = true;
                    RoR2.Util.PlaySound(NarutoSounds.shurikenBlast, gameObject);
                    if (NetworkServer.active)
                    {
                        var hit = SpStrike.Blast(characterBody, point, SixPathsBossValues.shurikenRadius, SixPathsBossValues.shurikenBurstDamage, 2500f, 900f,
                            DamageTypeCombo.GenericSecondary, 1f);
                        Landed(hit);
                        SpBossState.Fx(NarutoAssets.shurikenBlastEffect, point + Vector3.up, 12f, true);
                        SpBossState.Fx(NarutoAssets.giantBurstGoldEffect, point + Vector3.up, 8.4f, true);
                        SpStrike.Shake(point, 3f, 0.5f, 80f);
                    }
                }
            }

            // The rest begins 1.8 s after landing, counted from landedAt rather than from the
            // burst.
            if (isAuthority && burst && fixedAge - landedAt >= 1.8f)
            {
                outer.SetNextState(new SpBossRest { duration = 1.5f });
            }
        }

        void Throw(CharacterBody aim)
        {
            thrown = true;
            Play("KurBallFire", 0.6f, 0.05f, "KurThrow");
            // Flight starts from the held blade's position and size; without it, a spot 5 above
            // the mouth and scale 2.5 are used.
            var from = held ? held.transform.position : Mouth + Vector3.up * 5f;
            var scale = held ? held.transform.localScale.x : 2.5f;
            if (held)
            {
                Destroy(held);
            }
            held = null;
            RoR2.Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);

            if (!NetworkServer.active)
            {
                return;
            }

            // With no target the point falls 30 units ahead; on clients point is never set.
            point = SpStrike.Ground(aim ? aim.footPosition : characterBody.footPosition + Forward * 30f, 6f, 60f);
            SpVfx.Fly(SpVfx.Look.Beast, from, point + Vector3.up * 1.5f, SixPathsBossValues.shurikenFlight, scale, 4f);
        }

        public override void OnExit()
        {
            if (held)
            {
                Destroy(held);
            }
            Release(0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
