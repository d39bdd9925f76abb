/*
 * Runs boss attacks as entity states: a lava shuriken, a charged dash, staggered orb strikes, a
 * leap, a rest and an arm grab followed by a staff stab, plus a lasting lava damage zone. Each
 * state schedules its steps by fixedAge and uses bool flags so each one-shot step fires once.
 * Damage, target picking and spawned zones run only when NetworkServer.active, and state changes
 * come only from the authority. Lava, orb and arm attacks hand off to SpBossRest, which, like the
 * flash and leap, returns to the main state. SpLavaPool keeps a static registry capped at a
 * configured count.
 */
using System.Collections.Generic;
using EntityStates;
using HG;
using KizunaMod;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    /// <summary>
    /// Throws a shuriken that lands, grinds foes in place and leaves a lava pool behind.
    /// </summary>
    public class SpBossLava : SpBossState
    {
        /// <summary>
        /// Phase flags that advance in order: thrown, then landed, then pooled.
        /// </summary>
        private bool thrown;
        private bool landed;
        private bool pooled;
        /// <summary>
        /// Impact point, assigned only on the server inside Throw; every later use of it is
        /// server-gated too.
        /// </summary>
        private Vector3 point;
        private GameObject inHand;
        /// <summary>
        /// Grind hits already dealt, compared against the count due by elapsed time so a slow step
        /// deals the missed hits together.
        /// </summary>
        private int ticks;
        private float landedAt;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody target = TargetBody;
            if (target) Face(target.footPosition);
            Play("Throw", 1.3f, 0.1f, "BufferEmpty");
            Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            Say(NarutoVoiceLines.Throw, 1f, false);

            // Falls back to the other hand bone name; with neither, the shuriken spawns 3 units
            // above the body core.
            Transform palm = FindModelChild("PalmL") ?? FindModelChild("HandL");
            GameObject prefab = NarutoAssets.BijuuShuriken(3);
            if (prefab)
            {
                inHand = UnityEngine.Object.Instantiate(prefab,
                    palm ? palm.position + Vector3.up * 1.5f : characterBody.corePosition + Vector3.up * 3f,
                    Quaternion.identity);
                inHand.transform.localScale *= 2.5f;
                // Keeps the held shuriken 1.5 units above the palm, the same offset used at spawn,
                // until Throw destroys it.
                if (palm) inHand.AddComponent<FollowAbove>().Set(palm, 1.5f);
                GrowIn.AddTo(inHand, 0.72f);
            }

            if (NetworkServer.active && target)
                SpVfx.Warn(SpVfx.Shape.Circle, target.footPosition, Vector3.forward, SixPathsBossValues.lavaRadius, 1.5f, SpVfx.lava, 0f,
                    target.gameObject, 0.6f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();

            CharacterBody target = TargetBody;
            // Before the throw, keep turning toward the target in steps scaled by frame time, and
            // return early so no landing logic runs.
            if (!thrown)
            {
                if (target) Turn(target.footPosition, 120f * Time.fixedDeltaTime);
                if (fixedAge >= SixPathsBossValues.lavaWindup) Throw(target);
                return;
            }

            // Landing is timed from state entry at 1.5 s, not from when Throw ran.
            if (!landed && fixedAge >= 1.5f)
            {
                landed = true;
                landedAt = fixedAge;
                Util.PlaySound(NarutoSounds.shurikenGrind, gameObject);
                if (NetworkServer.active)
                {
                    SpStrike.Blast(characterBody, point, SixPathsBossValues.lavaRadius, SixPathsBossValues.lavaHitDamage, 600f, 300f,
                        DamageTypeCombo.GenericSecondary, 1f);
                    SpStrike.Shake(point, 1.5f, 0.3f, 40f);
                }
            }

            if (landed && !pooled)
            {
                // Seconds since landing; drives both the grind hit count and the switch to the
                // pool.
                float down = fixedAge - landedAt;
                if (NetworkServer.active)
                {
                    // Drags foes within 12.8 units toward the impact point on every physics step
                    // while grinding.
                    foreach (CharacterBody foe in SpStrike.Foes(Team))
                        if (SpStrike.InCircle(point, 12.8f, foe, 6f, 3f)) SpStrike.Pull(foe, point, SixPathsBossValues.lavaPull);
                    // Hits due so far, counting one at landing: at 0.6 s down, floor(0.6 / 0.25) +
                    // 1 = 3, capped at lavaGrindTicks.
                    int due = Mathf.Min(SixPathsBossValues.lavaGrindTicks, Mathf.FloorToInt(down / 0.25f) + 1);
                    while (ticks < due)
                    {
                        ticks++;
                        SpStrike.Hit(characterBody, body => SpStrike.InCircle(point, SixPathsBossValues.lavaRadius, body, 5f, 3f),
                            SixPathsBossValues.lavaGrindDamage, null, DamageTypeCombo.GenericSecondary, 0.5f, null, null);
                        Fx(NarutoAssets.shurikenGrindEffect, point + Vector3.up, 3.2f, true);
                    }
                }
                // After lavaGrind seconds, the grind ends with a blast and a lingering pool;
                // pooled stops the grind loop.
                if (down >= SixPathsBossValues.lavaGrind)
                {
                    pooled = true;
                    Util.PlaySound(NarutoSounds.shurikenBlast, gameObject);
                    if (NetworkServer.active)
                    {
                        Fx(NarutoAssets.shurikenBlastEffect, point + Vector3.up, 8f, true);
                        SpLavaPool.Make(characterBody, point);
                    }
                }
            }

            // The state ends 1.8 s after landing, or as soon as the pool forms if that comes
            // later.
            if (isAuthority && pooled && fixedAge - landedAt >= 1.8f)
                outer.SetNextState(new SpBossRest {duration = 1.5f});
        }

        /// <summary>
        /// Takes the launch point from the held visual before destroying it. Clients stop after the
        /// sound, since only the server picks the impact point and spawns the flight effect.
        /// </summary>
        private void Throw(CharacterBody target)
        {
            thrown = true;
            Vector3 from = inHand ? inHand.transform.position
                : characterBody.corePosition + Vector3.up * 3f;
            if (inHand) Destroy(inHand);
            inHand = null;
            Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
            if (!NetworkServer.active) return;
            // Lands on the ground under the target, or 15 units ahead when there is no target.
            point = target ? SpStrike.Ground(target.footPosition, 2f, 40f)
                : SpStrike.Ground(characterBody.footPosition + Forward * 15f, 3f, 25f);
            SpVfx.Fly(SpVfx.Look.Lava, from, point + Vector3.up * 1.2f, SixPathsBossValues.lavaFlight, 2.5f, 3f);
        }

        public override void OnExit()
        {
            // Removes the held shuriken if the state is interrupted before Throw ran.
            if (inHand) Destroy(inHand);
            Release(0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// Charges, dashes along a planned arc to the target's grounded position, then lands with a
    /// blast and pauses.
    /// </summary>
    public class SpBossFlash : SpBossState
    {
        private bool dashing;
        private bool landed;
        private Vector3 to;
        private KizunaLeap way;
        private float dashAt;
        private float landedAt;
        private GameObject trail;

        public override void OnEnter()
        {
            base.OnEnter();
            Play("DashStart", 1f, 0.05f, "Arrive");
            NarutoSixPathsMod.Survivors.NarutoSixPaths.Components.ChakraShell.Flare(gameObject, 2f);
            Fx(NarutoAssets.awakenEffect, characterBody.footPosition + Vector3.up, 4f, false);
            Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            Say(NarutoVoiceLines.Dash, 0.8f, false);
            CharacterBody target = TargetBody;
            if (target) Face(target.footPosition);
        }

        /// <summary>
        /// Three phases in order: charging while facing the target, moving along the arc, then
        /// holding after the landing.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!dashing)
            {
                Hold();
                CharacterBody target = TargetBody;
                if (target) Face(target.footPosition);
                if (fixedAge >= SixPathsBossValues.flashCharge) Dash(target);
                return;
            }

            if (!landed)
            {
                // Fraction of the arc covered: with Duration 0.5 and a dash that began at 1.0 s,
                // fixedAge 1.25 gives 0.5. The clamp keeps overshoot at the end point.
                float progress = Mathf.Clamp01((fixedAge - dashAt) / way.Duration);
                PlaceFeet(way.At(progress));
                if (progress >= 1f) Land();
                return;
            }

            Hold();
            if (isAuthority && fixedAge - landedAt >= SixPathsBossValues.flashRest) outer.SetNextStateToMain();
        }

        private void Dash(CharacterBody target)
        {
            dashing = true;
            dashAt = fixedAge;
            // With no target, the mark is 20 units ahead and is not snapped to the ground.
            Vector3 mark = target ? SpStrike.Ground(target.footPosition, 2f, 40f)
                : characterBody.footPosition + Forward * 20f;
            to = Short(characterBody.footPosition, mark);
            way = KizunaLeap.Plan(characterBody.footPosition, to, SixPathsBossValues.flashSpeed, 0.15f, 1.2f, 2f);
            Face(to);
            Play("DashFly", way.Duration, 0.03f, "DiveFall");
            Fx(NarutoAssets.dashBurstEffect, characterBody.corePosition, 5f, false);
            Util.PlaySound(NarutoSounds.dash, gameObject);
            // The trail is parented to the chest bone, or to the root when that bone is missing.
            if (NarutoAssets.dashTrailPrefab)
            {
                Transform chest = FindModelChild("Chest");
                trail = UnityEngine.Object.Instantiate(NarutoAssets.dashTrailPrefab,
                    chest ? chest : transform);
                trail.transform.localPosition = Vector3.zero;
                trail.transform.localScale = Vector3.one * 2.5f;
            }
            // Only the authority touches the motor, briefly lifting it off the ground so the
            // scripted path is not held to the floor.
            if (isAuthority && characterMotor) characterMotor.Motor.ForceUnground(0.2f);
        }

        private void Land()
        {
            landed = true;
            landedAt = fixedAge;
            // Snaps to the exact end point, since the last path sample may fall short of it.
            PlaceFeet(to);
            Play("Land", 0.45f, 0.05f, "BufferEmpty");
            StopTrail();
            Fx(NarutoAssets.dashEndEffect, to + Vector3.up * 0.3f, 6f, false);
            Util.PlaySound(NarutoSounds.armHit, gameObject);

            if (!NetworkServer.active) return;
            SpStrike.Blast(characterBody, to, SixPathsBossValues.flashRadius, SixPathsBossValues.flashDamage, SixPathsBossValues.flashForce, 700f, DamageTypeCombo.GenericUtility, 1f);
            SpStrike.Shake(to, 2f, 0.3f, 50f);
        }

        /// <summary>
        /// Detaches the trail so it stays where it is, stops it emitting and destroys it after 1.5
        /// s so the particles fade. Clearing the field makes the later call from OnExit do nothing.
        /// </summary>
        private void StopTrail()
        {
            if (!trail) return;
            trail.transform.SetParent(null, true);
            foreach (ParticleSystem each in trail.GetComponentsInChildren<ParticleSystem>())
                each.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            foreach (TrailRenderer line in trail.GetComponentsInChildren<TrailRenderer>()) line.emitting = false;
            Destroy(trail, 1.5f);
            trail = null;
        }

        public override void OnExit()
        {
            StopTrail();
            Release(0.15f);
            base.OnExit();
        }

        /// <summary>
        /// Returns the highest priority, so only a death-level interruption can break the dash.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }

    /// <summary>
    /// Drops a sequence of orbs, each one warned, launched and landed on its own schedule, spaced
    /// orbsEvery apart.
    /// </summary>
    public class SpBossOrbRain : SpBossState
    {
        private int count;
        private bool[] warned;
        private bool[] launched;
        private bool[] landed;
        private CharacterBody[] aims;
        private Vector3[] points;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // At or below the low-life threshold, the boss uses the alternate orb count.
            count = Life <= SixPathsBossValues.orbsLowBelow ? SixPathsBossValues.orbsCountLow : SixPathsBossValues.orbsCount;
            warned = new bool[count];
            launched = new bool[count];
            landed = new bool[count];
            aims = new CharacterBody[count];
            points = new Vector3[count];
            // Ends 0.7 s after the last orb lands: 5 orbs every 0.4 s with a 1.0 s warning give 4
            // × 0.4 + 1.0 + 0.7 = 3.3 s.
            duration = (count - 1) * SixPathsBossValues.orbsEvery + SixPathsBossValues.orbsWarning + 0.7f;
            Play("Throw", 0.9f, 0.08f, "BufferEmpty");
            Say(NarutoVoiceLines.Throw, 0.8f, false);
            CharacterBody target = TargetBody;
            if (target) Face(target.footPosition);

            // Aims are picked only on the server; on clients they stay null, and their entries are
            // read only in server-gated code.
            if (!NetworkServer.active) return;
            List<CharacterBody> foes = SpStrike.Foes(Team);
            // Moves the current target to the front so orb 0 aims at it. Foes then repeat in turn:
            // with 3 foes and 5 orbs the order is target, b, c, target, b.
            if (target)
            {
                foes.Remove(target);
                foes.Insert(0, target);
            }
            for (int i = 0; i < count; i++)
                aims[i] = foes.Count > 0 ? foes[i % foes.Count] : null;
        }

        /// <summary>
        /// Time from state entry at which orb i's warning begins.
        /// </summary>
        private float Start(int i)
        {
            return i * SixPathsBossValues.orbsEvery;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();

            for (int i = 0; i < count; i++)
            {
                float start = Start(i);
                if (!warned[i] && fixedAge >= start)
                {
                    warned[i] = true;
                    if (NetworkServer.active && aims[i])
                        SpVfx.Warn(SpVfx.Shape.Circle, aims[i].footPosition, Vector3.forward, SixPathsBossValues.orbsRadius, SixPathsBossValues.orbsWarning, SpVfx.gold,
                            0f, aims[i].gameObject, SixPathsBossValues.orbsFlight);
                }

                // Launches early by the flight time so the orb arrives just as its warning ends.
                if (!launched[i] && fixedAge >= start + SixPathsBossValues.orbsWarning - SixPathsBossValues.orbsFlight)
                {
                    launched[i] = true;
                    // Runs on every peer, and the returned position is the start of the server's
                    // flight effect.
                    Vector3 from = OrbsVisual.Launch(gameObject, characterBody.corePosition + Vector3.up * 2f);
                    Util.PlaySound(NarutoSounds.orbShot, gameObject);
                    if (NetworkServer.active)
                    {
                        // The ground point is read when the orb launches, not when it is warned,
                        // so it follows a target that moved during the warning.
                        points[i] = aims[i] ? SpStrike.Ground(aims[i].footPosition, 2f, 40f)
                            : characterBody.footPosition + Forward * 10f;
                        SpVfx.Fly(SpVfx.Look.Orb, from, points[i] + Vector3.up * 0.5f, SixPathsBossValues.orbsFlight, 0.9f, 12f);
                    }
                }

                if (!landed[i] && fixedAge >= start + SixPathsBossValues.orbsWarning)
                {
                    landed[i] = true;
                    if (NetworkServer.active)
                    {
                        SpStrike.Blast(characterBody, points[i], SixPathsBossValues.orbsRadius, SixPathsBossValues.orbsDamage, 900f, 500f,
                            DamageTypeCombo.GenericSecondary, 1f);
                        Fx(NarutoAssets.orbBurstEffect, points[i] + Vector3.up * 0.5f, 4f, true);
                        SpStrike.Shake(points[i], 1f, 0.2f, 30f);
                        // Sends an orb visual back from the impact to the boss.
                        SpVfx.Fly(SpVfx.Look.Orb, points[i] + Vector3.up * 0.5f,
                            characterBody.corePosition + Vector3.up * 2f, 0.6f, 0.9f, 4f);
                    }
                    Util.PlaySound(NarutoSounds.orbHit, gameObject);
                }
            }

            if (isAuthority && fixedAge >= duration)
                outer.SetNextState(new SpBossRest {duration = 1.5f});
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// Jumps along a planned arc to a destination set by the creator of the state, then lands with
    /// a blast.
    /// </summary>
    public class SpBossLeap : SpBossState
    {
        /// <summary>
        /// Set before the state starts and carried to other peers by OnSerialize, so every peer
        /// plans the same arc.
        /// </summary>
        public Vector3 destination;
        private Vector3 to;
        private KizunaLeap leap;
        private float duration;
        private float landedAt;
        private bool landed;

        public override void OnEnter()
        {
            base.OnEnter();
            // The destination is snapped to the ground before Short is applied.
            to = Short(characterBody.footPosition, SpStrike.Ground(destination, 6f, 30f));
            leap = KizunaLeap.Plan(characterBody.footPosition, to, SixPathsBossValues.leapSpeed, SixPathsBossValues.leapMinTime, SixPathsBossValues.leapMaxTime, -1f);
            duration = leap.Duration;
            Face(to);
            Play("DashFly", duration, 0.05f, "DiveFall");
            Util.PlaySound(NarutoSounds.dash, gameObject);
            Say(NarutoVoiceLines.Dash, 0.6f, false);
            if (isAuthority && characterMotor) characterMotor.Motor.ForceUnground(0.2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (landed)
            {
                Hold();
                if (isAuthority && fixedAge - landedAt >= SixPathsBossValues.leapRecover) outer.SetNextStateToMain();
                return;
            }

            // The leap starts on entry, so progress is state age over the planned duration.
            float progress = Mathf.Clamp01(fixedAge / duration);
            PlaceFeet(leap.At(progress));
            if (progress >= 1f) Land();
        }

        private void Land()
        {
            landed = true;
            landedAt = fixedAge;
            PlaceFeet(to);
            Play("Land", 0.45f, 0.05f, "BufferEmpty");
            Fx(NarutoAssets.dashEndEffect, to + Vector3.up * 0.2f, 7f, false);

            if (!NetworkServer.active) return;
            SpStrike.Blast(characterBody, to, SixPathsBossValues.leapLandRadius, SixPathsBossValues.leapLandDamage, SixPathsBossValues.leapLandForce, 400f, DamageTypeCombo.Generic, 1f);
            SpStrike.Shake(to, 2f, 0.3f, 50f);
        }

        public override void OnExit()
        {
            Release(0.15f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }

        /// <summary>
        /// Writes the destination after the base data; OnDeserialize must read the fields in the
        /// same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(destination);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            destination = reader.ReadVector3();
        }
    }

    /// <summary>
    /// Idles for a set time, optionally playing a pose, then returns to the main state.
    /// </summary>
    public class SpBossRest : SpBossState
    {
        public float duration = 1f;
        /// <summary>
        /// An empty pose skips the animation on entry and the release on exit.
        /// </summary>
        public string pose = "";

        public override void OnEnter()
        {
            base.OnEnter();
            if (!string.IsNullOrEmpty(pose)) Play(pose, duration, 0.12f, "BufferEmpty");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();
            // Lets the brain turn the boss toward its target every step while resting.
            SpKuramaState.TurnAfter(isAuthority, characterBody, GetComponent<SixPathsBossBrain>());
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (!string.IsNullOrEmpty(pose)) Release(0.25f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(duration);
            // A null pose is written as an empty string, so ReadString always gets a value.
            writer.Write(pose ?? "");
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            duration = reader.ReadSingle();
            pose = reader.ReadString();
        }
    }

    /// <summary>
    /// Grabs up to two nearby foes, drops them in front of the boss, stuns them and then strikes a
    /// frontal sector.
    /// </summary>
    public class SpBossArms : SpBossState
    {
        /// <summary>
        /// Warned grab circles, filled only on the server when the state begins.
        /// </summary>
        private readonly List<Vector3> spots = new List<Vector3>();
        private bool grabbed;
        private bool stabbing;
        private bool stabbed;
        /// <summary>
        /// Foes moved by Grab; it controls when the state ends.
        /// </summary>
        private int caught;

        public override void OnEnter()
        {
            base.OnEnter();
            Play("OgiCast", 1.4f, 0.1f, "BufferEmpty");
            Util.PlaySound(NarutoSounds.armSwing, gameObject);
            Say(NarutoVoiceLines.Grunt, 0.8f, false);
            CharacterBody target = TargetBody;
            if (target) Face(target.footPosition);

            if (!NetworkServer.active) return;
            List<CharacterBody> foes = SpStrike.Foes(Team);
            // Orders foes by squared distance from the boss, nearest first.
            foes.Sort((first, second) =>
                (first.footPosition - characterBody.footPosition).sqrMagnitude
                .CompareTo((second.footPosition - characterBody.footPosition).sqrMagnitude));
            // Takes at most two of the nearest foes; with none, no circle is warned and Grab
            // catches nobody.
            for (int i = 0; i < Mathf.Min(2, foes.Count); i++)
            {
                Vector3 spot = SpStrike.Ground(foes[i].footPosition, 2f, 40f);
                spots.Add(spot);
                SpVfx.Warn(SpVfx.Shape.Circle, spot, Vector3.forward, SixPathsBossValues.armsRadius, 1f, SpVfx.gold, 0f, null, 0f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();

            if (!grabbed && fixedAge >= SixPathsBossValues.armsWarning)
            {
                grabbed = true;
                Util.PlaySound(NarutoSounds.armHit, gameObject);
                if (NetworkServer.active) Grab();
            }

            // The stab wind-up starts at 1.9 s and only after the grab has fired.
            if (grabbed && !stabbing && fixedAge >= 1.9f)
            {
                stabbing = true;
                Play("Staff3", 0.7f, 0.06f, "BufferEmpty");
                Util.PlaySound(NarutoSounds.staffSwing, gameObject);
                Say(NarutoVoiceLines.Finisher, 0.8f, false);
            }

            if (stabbing && !stabbed && fixedAge >= 2.2f)
            {
                stabbed = true;
                if (NetworkServer.active)
                {
                    // Moves the sector's tip 1.5 units behind the core so foes dropped close in
                    // front are still inside it.
                    Vector3 apex = characterBody.corePosition - Forward * 1.5f;
                    Vector3 forward = Forward;
                    int hits = SpStrike.Hit(characterBody,
                        body => SpStrike.InSector(apex, forward, 13f, 75f, body, 8f), SixPathsBossValues.armsDamage,
                        body => forward * 1500f + Vector3.up * 700f,
                        DamageTypeCombo.GenericUtility, 1f, null, NarutoAssets.hitSparkEffect);
                    if (hits > 0 && NarutoAssets.staffHitSound)
                        EffectManager.SimpleSoundEffect(NarutoAssets.staffHitSound.index,
                            characterBody.corePosition, true);
                    SpStrike.Shake(characterBody.corePosition, 1.5f, 0.3f, 40f);
                }
            }

            // When the server has caught nobody, the state ends at 1.5 s and the stab at 1.9 to
            // 2.2 s is skipped. Clients cannot see the count, so they use 2.9 s.
            float end = caught > 0 || !NetworkServer.active ? 2.9f : 1.5f;
            if (isAuthority && fixedAge >= end)
                outer.SetNextState(new SpBossRest {duration = 1.5f});
        }

        private void Grab()
        {
            KizunaArena arena = KizunaArena.current;
            Vector3 forward = Forward;
            // With the up vector first, this cross product points to the boss's right.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            int placed = 0;
            foreach (Vector3 spot in spots)
            {
                Fx(NarutoAssets.hammerBurstEffect, spot, 4f, true);
                Fx(NarutoAssets.giantBurstGoldEffect, spot + Vector3.up, 3.2f, true);
                foreach (CharacterBody foe in SpStrike.Foes(Team))
                {
                    if (!SpStrike.InCircle(spot, SixPathsBossValues.armsRadius, foe, 5f, 3f)) continue;
                    // Drop spots 6 units ahead alternate sides: the first goes 2.5 units left, the
                    // second 2.5 right, and so on.
                    Vector3 drop = SpStrike.Ground(
                        characterBody.footPosition + forward * 6f + side * (placed % 2 == 0 ? -2.5f : 2.5f),
                        4f, 20f);
                    placed++;
                    caught++;
                    SpStrike.Stun(foe, 2.4f);
                    // Inside an arena, foes with a motor are thrown to the spot; any other foe is
                    // teleported there.
                    if (arena != null && foe.characterMotor) arena.Throw(foe, drop);
                    else TeleportHelper.TeleportBody(foe, drop);
                }
            }
            SpStrike.Shake(characterBody.footPosition, 1.5f, 0.3f, 60f);
        }

        public override void OnExit()
        {
            Release(0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// Server-side damage zone that hits foes in a circle every 0.5 s until it times out or its
    /// owner dies.
    /// </summary>
    public class SpLavaPool : MonoBehaviour
    {
        /// <summary>
        /// Live pools, oldest first; its size is capped at lavaPoolsMost.
        /// </summary>
        private static readonly List<SpLavaPool> pools = new List<SpLavaPool>();

        private CharacterBody owner;
        private Vector3 at;
        private float age;
        private float nextTick;

        public static void Make(CharacterBody owner, Vector3 at)
        {
            if (!NetworkServer.active || !owner) return;
            // Prunes entries whose objects are already destroyed before counting.
            pools.RemoveAll(each => !each);
            // Evicts the oldest pools until there is room: with a cap of 3 and 3 live pools, one
            // is destroyed and the new one makes 3 again.
            while (pools.Count >= SixPathsBossValues.lavaPoolsMost)
            {
                if (pools[0]) Destroy(pools[0].gameObject);
                pools.RemoveAt(0);
            }
            SpLavaPool pool = new GameObject("NarutoSixPathsBossLavaPool").AddComponent<SpLavaPool>();
            pool.owner = owner;
            pool.at = at;
            pools.Add(pool);
            SpVfx.Lava(at, SixPathsBossValues.lavaPoolRadius, SixPathsBossValues.lavaPoolTime);
        }

        public static void ClearAll()
        {
            // Unity destroys objects at the end of the frame, so OnDestroy's Remove doesn't change
            // the list during this loop.
            foreach (SpLavaPool pool in pools)
                if (pool) Destroy(pool.gameObject);
            pools.Clear();
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            // The pool ends when its time runs out, or when the owner or its health component is
            // gone or dead.
            if (age >= SixPathsBossValues.lavaPoolTime || !owner || !owner.healthComponent || !owner.healthComponent.alive)
            {
                Destroy(gameObject);
                return;
            }
            // nextTick starts at zero, so the first hit lands on the first step and later hits
            // come every 0.5 s.
            if (age < nextTick) return;
            nextTick = age + 0.5f;
            SpStrike.Hit(owner, body => SpStrike.InCircle(at, SixPathsBossValues.lavaPoolRadius, body, 3f, 2f),
                0.5f, null, DamageTypeCombo.Generic, 0.2f, null, null);
        }

        private void OnDestroy()
        {
            // Keeps the registry in step when a pool expires or is destroyed from outside.
            pools.Remove(this);
        }
    }
}
