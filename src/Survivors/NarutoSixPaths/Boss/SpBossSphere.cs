/*
 * Runs the boss's shielded attack as four steps in order, Rising, Charging, Throwing and
 * Descending. FixedUpdate dispatches on the current step, and stepAt marks when it began. Close
 * builds the shell on every machine and spawns the orbs on the server. Each broken orb calls
 * OnBroken, which raises the server's broken count and copies it into the orbsBuff stack, so
 * clients read the same tally through BrokenShown. If every orb breaks during Charging, the server
 * switches to SpBossFallen; otherwise Throw picks two aim points and Throwing releases, grinds and
 * bursts two shurikens scaled by Power. Open tears everything down and runs on Descend and again
 * in OnExit, so an interrupted state still cleans up. SpBossFallen handles the drop to the ground
 * and the lie-down that follow.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using KizunaMod;
using UnityEngine;
using UnityEngine.Networking;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using Object = UnityEngine.Object;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // The boss rises into a shell behind nine orbs, then throws two shurikens whose
    // strength falls with every orb broken; nine broken orbs drop it to the ground.
    public class SpBossSphere : SpBossState
    {
        static readonly Color shellColor = new Color(0.25f, 0.18f, 0.35f);
        static readonly Color guardColor = new Color(0.55f, 0.35f, 0.9f);

        enum Step { Rising, Charging, Throwing, Descending }

        /// <summary>
        /// stepAt starts at 0, so on entry since equals fixedAge.
        /// </summary>
        Step step;
        float stepAt;
        Vector3 from;
        /// <summary>
        /// ground is both the base of the rise and the end point of the descent; up sits sphereRise
        /// above it.
        /// </summary>
        Vector3 ground;
        Vector3 up;
        /// <summary>
        /// Filled only on the server; OnBroken removes orbs as they break, and Open dismisses the
        /// rest.
        /// </summary>
        readonly List<SpSphereOrb> orbs = new List<SpSphereOrb>();
        GameObject shell;
        Material shellMaterial;
        /// <summary>
        /// Counted only on the server; clients see the tally through BrokenShown instead.
        /// </summary>
        int broken;
        float lastPull;
        /// <summary>
        /// Set only on the server in Throw and read only inside server-only branches of Throwing.
        /// </summary>
        readonly Vector3[] aims = new Vector3[2];
        /// <summary>
        /// One pair of once-only flags per shuriken; index 0 is the gold throw and index 1 is the
        /// violet one.
        /// </summary>
        bool[] flown = new bool[2];
        bool[] burst = new bool[2];

        public override void OnEnter()
        {
            base.OnEnter();
            from = characterBody.footPosition;
            ground = SpStrike.Ground(FloorCenter, 4f, 20f);
            up = ground + Vector3.up * SixPathsBossValues.sphereRise;
            step = Step.Rising;
            stepAt = 0f;
            Play("FlyHover", 9.2f, 0.1f, "OgiCast");
            Say(NarutoVoiceLines.Ogi, 1f, true);
            Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            ChakraShell.Flare(gameObject, 10.2f);

            // Ungrounds the motor so the scripted climb starts off the floor.
            if (isAuthority && characterMotor)
                characterMotor.Motor.ForceUnground(0.2f);
            if (NetworkServer.active)
            {
                // The orb count is reset to zero so BrokenShown starts clean.
                SixPathsBoss.Set(characterBody, SixPathsBoss.sphereBuff, true);
                SixPathsBoss.Count(characterBody, SixPathsBoss.orbsBuff, 0);
            }
        }

        // The server's tally, read from the buff so every client sees the same count.
        int BrokenShown
        {
            get
            {
                // Returns 0 if the buff definition is missing.
                return SixPathsBoss.orbsBuff
                    ? characterBody.GetBuffCount(SixPathsBoss.orbsBuff) : 0;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var since = fixedAge - stepAt;
            switch (step)
            {
                case Step.Rising:
                    // SmoothStep eases the rise in and out between from and up over
                    // sphereRiseTime.
                    PlaceFeet(Vector3.Lerp(from, up, Mathf.SmoothStep(0f, 1f, since / SixPathsBossValues.sphereRiseTime)));
                    if (since >= SixPathsBossValues.sphereRiseTime) Close();
                    break;

                case Step.Charging:
                    PlaceFeet(up);
                    var t = TargetBody;
                    if (t) Face(t.footPosition);
                    var avatar = AshuraAvatar.Of(gameObject);
                    // Uses BrokenShown because broken is only counted on the server. For example,
                    // with sphereShrink 0.1 and 3 orbs broken, the size is 0.7, and it never falls
                    // below 0.05.
                    if (avatar) avatar.shurikenSize = Mathf.Max(0.05f, 1f - SixPathsBossValues.sphereShrink * BrokenShown);
                    // This is checked before the charge timer, so breaking the last orb on the
                    // throw tick still drops the boss.
                    if (NetworkServer.active && broken >= SixPathsBossValues.sphereOrbs)
                    {
                        // Nine orbs down: it drops at once and lies broken.
                        outer.SetNextState(new SpBossFallen { from = up });
                        return;
                    }
                    // Throw changes step, so it runs only once.
                    if (since >= SixPathsBossValues.sphereCharge) Throw();
                    break;

                case Step.Throwing:
                {
                    PlaceFeet(up);
                    Throwing(since);
                    break;
                }

                case Step.Descending:
                    PlaceFeet(Vector3.Lerp(up, ground, Mathf.SmoothStep(0f, 1f, since / SixPathsBossValues.sphereDescend)));
                    // Only the authority moves on to the rest state.
                    if (isAuthority && since >= SixPathsBossValues.sphereDescend)
                        outer.SetNextState(new SpBossRest { duration = 1.5f, pose = "Land" });
                    break;
            }
        }

        void Close()
        {
            step = Step.Charging;
            stepAt = fixedAge;
            OrbsVisual.Away(gameObject, true);
            var center = characterBody.corePosition;

            // The shell is built only if both the mesh and the material exist; otherwise the
            // attack runs without it.
            if (SpVfx.sphereMesh)
            {
                shellMaterial = SpVfx.Chakra(shellColor, 0.35f, false, 0.4f, 0.15f);
                if (shellMaterial)
                {
                    shell = SpVfx.MeshObject("NarutoSixPathsBossSphere", null, SpVfx.sphereMesh, shellMaterial);
                    shell.transform.position = center;
                    shell.transform.localScale = Vector3.one * SixPathsBossValues.sphereOrbRadius * 1.7f;
                    var follow = shell.AddComponent<FollowAbove>();
                    follow.Set(characterBody.coreTransform ? characterBody.coreTransform : transform, 0f);
                }
            }

            AshuraAvatar.Begin(gameObject, SixPathsBossValues.sphereCharge, false, 2.5f);
            Util.PlaySound(NarutoSounds.bijuudamaForm, gameObject);
            KizunaArena.current?.Tremble(8f);

            if (!NetworkServer.active) return;

            var hp = characterBody.healthComponent;
            // Counts at least 1 player, even without a run instance.
            int team = Mathf.Max(1, Run.instance ? Run.instance.livingPlayerCount : 1);
            // The per-orb health is fullHealth × (orbShare + orbSharePerPlayer × (players − 1)),
            // with a floor of 50 and a fallback of 1000 when there is no health component. For
            // example, 10000 health with shares of 0.02 and 0.01 and 3 players gives 10000 × 0.04
            // = 400.
            float each = Mathf.Max(50f, (hp ? hp.fullHealth : 1000f) * (SixPathsBossValues.orbShare + SixPathsBossValues.orbSharePerPlayer * (team - 1)));
            for (int i = 0; i < SixPathsBossValues.sphereOrbs; i++)
            {
                // Null spawns are skipped, so the list holds only orbs that actually exist.
                var orb = SpSphereOrb.Spawn(characterBody, center, SixPathsBossValues.sphereOrbRadius, i, each, OnBroken, false);
                if (orb) orbs.Add(orb);
            }

            var kb = GetComponent<KizunaRivalBoss>();
            if (kb) kb.SetGuard(1f, guardColor);
        }

        /// <summary>
        /// Called by the orbs when they break; the count drives the guard, the Power value and the
        /// Fallen check.
        /// </summary>
        void OnBroken(SpSphereOrb orb)
        {
            orbs.Remove(orb);
            broken++;
            SixPathsBoss.Count(characterBody, SixPathsBoss.orbsBuff, broken);

            var kb = GetComponent<KizunaRivalBoss>();
            // With sphereOrbs at 9 and 3 broken, the guard is 1 − 3/9 ≈ 0.67, and it reaches 0
            // when all are broken.
            if (kb) kb.SetGuard(1f - broken / (float)SixPathsBossValues.sphereOrbs, guardColor);

            // The hurt line plays on every third break.
            if (broken % 3 == 0) Say(NarutoVoiceLines.Hurt, 0.7f, false);
        }

        /// <summary>
        /// The step change and visuals run everywhere, while target picking runs only on the
        /// server.
        /// </summary>
        void Throw()
        {
            step = Step.Throwing;
            stepAt = fixedAge;
            var avatar = AshuraAvatar.Of(gameObject);
            if (avatar) avatar.Throw();
            Say(NarutoVoiceLines.Finisher, 1f, true);
            if (!NetworkServer.active) return;

            var foes = SpStrike.Foes(Team);
            var main = TargetBody;
            // Moves the current target to the front so the first throw aims at it.
            if (main) { foes.Remove(main); foes.Insert(0, main); }
            // The first throw goes at the target, the second at another foe or beside
            // the first when there is only one.
            for (int i = 0; i < 2; i++)
            {
                // i % Count sends both throws at the same foe when there is only one; with no
                // foes, the aim falls back to 15 ahead of ground.
                var foe = foes.Count > 0 ? foes[i % foes.Count] : null;
                // Cross(up, Forward) is a horizontal sideways vector, so the lone-foe second throw
                // lands 8 units to the side.
                Vector3 skew = foes.Count < 2 && i == 1 ? Vector3.Cross(Vector3.up, Forward) * 8f : Vector3.zero;
                aims[i] = foe ? SpStrike.Ground(foe.footPosition + skew, 4f, 60f)
                    : SpStrike.Ground(ground + Forward * 15f + skew, 4f, 60f);
                // The warning lasts through the flight, the stagger and the grind, so it covers
                // everything up to the burst.
                SpVfx.Warn(SpVfx.Shape.Circle, aims[i], Vector3.forward, SixPathsBossValues.sphereShurikenRadius,
                    SixPathsBossValues.sphereShurikenFlight + i * SixPathsBossValues.sphereSecondAfter + SixPathsBossValues.sphereShurikenGrind, i == 0 ? SpVfx.gold : SpVfx.violet, 0f);
            }
        }

        /// <summary>
        /// Uses the server count, so it is only meaningful in the server branches; it has a floor
        /// of 0.05.
        /// </summary>
        float Power { get { return Mathf.Max(0.05f, 1f - SixPathsBossValues.sphereShrink * broken); } }

        /// <summary>
        /// Times each shuriken from the step start. It is released at i × sphereSecondAfter, lands
        /// sphereShurikenFlight later, pulls for sphereShurikenGrind, and then bursts.
        /// </summary>
        void Throwing(float since)
        {
            for (int i = 0; i < 2; i++)
            {
                float delay = i * SixPathsBossValues.sphereSecondAfter;
                if (!flown[i] && since >= delay)
                {
                    flown[i] = true;
                    Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
                    var avatar = AshuraAvatar.Of(gameObject);
                    // The released avatar piece supplies the start point and size and is then
                    // destroyed; without it, the shuriken starts 6 above the core at size 2.5.
                    var piece = avatar ? avatar.Release(i == 1) : null;
                    var from = piece ? piece.transform.position : characterBody.corePosition + Vector3.up * 6f;
                    float size = piece ? piece.transform.localScale.x : 2.5f;
                    if (piece) Destroy(piece);

                    if (NetworkServer.active)
                        SpVfx.Fly(i == 0 ? SpVfx.Look.OrbGold : SpVfx.Look.OrbViolet,
                            from, aims[i] + Vector3.up * 1.5f, SixPathsBossValues.sphereShurikenFlight, size, 2f);
                }

                float landsAt = delay + SixPathsBossValues.sphereShurikenFlight;
                // The pull runs every server tick between landing and the burst.
                if (NetworkServer.active && flown[i] && !burst[i] && since >= landsAt)
                {
                    // Until it bursts, the landed shuriken pulls nearby foes in.
                    foreach (var body in SpStrike.Foes(Team))
                    {
                        if (SpStrike.InCircle(aims[i], SixPathsBossValues.sphereShurikenRadius, body, 8f, 4f))
                            SpStrike.Pull(body, aims[i], SixPathsBossValues.sphereShurikenPull);
                    }
                    // lastPull is shared by both shurikens, so while both grind, the effect spawns
                    // at most once every 0.25 s in total.
                    if (fixedAge - lastPull >= 0.25f)
                    {
                        lastPull = fixedAge;
                        Fx(NarutoAssets.shurikenGrindEffect, aims[i] + Vector3.up * 1.5f, 6f * Power, true);
                    }
                }

                // The blast sound plays everywhere, while damage, effects and shake are
                // server-only.
                if (flown[i] && !burst[i] && since >= landsAt + SixPathsBossValues.sphereShurikenGrind)
                {
                    burst[i] = true;
                    Util.PlaySound(NarutoSounds.shurikenBlast, gameObject);
                    if (NetworkServer.active)
                    {
                        var spot = aims[i];
                        // At full Power the radius is unchanged; at the 0.05 floor it is about
                        // 0.53 of sphereShurikenRadius. Damage scales directly by Power.
                        float radius = SixPathsBossValues.sphereShurikenRadius * Mathf.Lerp(0.5f, 1f, Power);
                        SpStrike.Hit(characterBody,
                            body => SpStrike.InCircle(spot, radius, body, radius, 6f),
                            SixPathsBossValues.sphereShurikenDamage * Power, SpStrike.Away(spot, 2500f, 900f),
                            DamageTypeCombo.GenericSpecial, 1f, null);
                        Fx(i == 0 ? NarutoAssets.giantBurstGoldEffect : NarutoAssets.giantBurstDarkEffect, spot + Vector3.up, radius, true);
                        SpStrike.Shake(spot, 4f, 0.6f, radius * 4f);
                    }
                }
            }

            // The descent waits for both bursts and for at least 2.85 s into the throwing step.
            if (burst[0] && burst[1] && since >= 2.85f)
                Descend();
        }

        void Descend()
        {
            step = Step.Descending;
            stepAt = fixedAge;
            Open(0.6f);
        }

        /// <summary>
        /// Nulls each reference after destroying it and clears the orbs list, so the second call
        /// from OnExit only repeats the buff and guard resets.
        /// </summary>
        void Open(float fade)
        {
            if (shell) Destroy(shell);
            shell = null;
            if (shellMaterial) Destroy(shellMaterial);
            shellMaterial = null;
            OrbsVisual.Away(gameObject, false);
            AshuraAvatar.End(gameObject, fade);

            if (!NetworkServer.active) return;
            foreach (var orb in orbs)
            {
                if (!orb) continue;
                // Each remaining orb flies back into the boss before it is dismissed.
                SpVfx.Fly(SpVfx.Look.Orb, orb.transform.position, characterBody.corePosition + Vector3.up * 2f, 0.5f, 0.9f, 2f);
                orb.Dismiss(false);
            }
            orbs.Clear();

            SixPathsBoss.Set(characterBody, SixPathsBoss.sphereBuff, false);
            SixPathsBoss.Count(characterBody, SixPathsBoss.orbsBuff, 0);
            var kb = GetComponent<KizunaRivalBoss>();
            if (kb) kb.SetGuard(-1f, guardColor);
        }

        public override void OnExit()
        {
            // Covers an exit from any step, including the switch to SpBossFallen.
            Open(0.3f);
            Release(0.2f);
            base.OnExit();
        }

        /// <summary>
        /// PrioritySkill keeps lower-priority states from interrupting the attack.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    // With all nine orbs broken the boss drops to the ground and lies there for
    // five seconds before returning to its main state.
    public class SpBossFallen : SpBossState
    {
        /// <summary>
        /// Set by SpBossSphere to the hover point and sent to other machines through OnSerialize.
        /// </summary>
        public Vector3 from;

        private Vector3 to;
        private bool down;
        private float downAt;

        public override void OnEnter()
        {
            base.OnEnter();
            // A zero vector counts as unset, so the fall starts from the current feet instead.
            if (from == Vector3.zero)
                from = characterBody.footPosition;
            // to is the ground point the body falls to.
            to = SpStrike.Ground(from, 2f, 40f);

            Play("DiveFall", 0.5f, 0.05f, "Land");
            Say(NarutoVoiceLines.Hurt, 1f, true);
            Util.PlaySound(NarutoSounds.orbHit, gameObject);
            // Swaps the sphere buff for the down buff on the server.
            if (NetworkServer.active)
            {
                SixPathsBoss.Set(characterBody, SixPathsBoss.sphereBuff, false);
                SixPathsBoss.Set(characterBody, SixPathsBoss.downBuff, true);
                Fx(NarutoAssets.giantBurstDarkEffect, from, 6f, true);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!down)
            {
                // The fall takes 0.5 s, and t × t makes it speed up toward the ground.
                float t = Mathf.Clamp01(fixedAge / 0.5f);
                PlaceFeet(Vector3.Lerp(from, to, t * t));
                if (t >= 1f)
                {
                    down = true;
                    downAt = fixedAge;
                    Play("DiveLand", SixPathsBossValues.sphereDown, 0.05f, "Land");
                    Util.PlaySound(NarutoSounds.armHit, gameObject);
                    Fx(NarutoAssets.hammerBurstEffect, to, 6f, false);
                    SpStrike.Shake(to, 2.5f, 0.4f, 60f);
                }
                // Returns so Hold and the timer start only after landing.
                return;
            }
            Hold();
            // The authority returns to the main state after sphereDown seconds on the ground.
            if (isAuthority && fixedAge - downAt >= SixPathsBossValues.sphereDown)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The down buff is cleared however the state ends.
            if (NetworkServer.active)
                SixPathsBoss.Set(characterBody, SixPathsBoss.downBuff, false);
            Release(0.3f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }

        /// <summary>
        /// Sends from so every machine plays the fall along the same path.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(from);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            from = reader.ReadVector3();
        }
    }
}
