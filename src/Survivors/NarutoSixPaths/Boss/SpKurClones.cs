/*
 * Runs the Kurama attack in which the boss and two shadow clones fire three ground-sweeping beams.
 * Beam 0 comes from the boss. Beams 1 and 2 come from clones placed to its sides and behind, each
 * backed on the server by a breakable core; which cores survive is tracked as a bitmask stored as
 * the clonesBuff count, so every machine can tell which beams still fire. FixedUpdate runs a
 * warning, then a beam window in which the aim points sweep, lasers are drawn, splashes play and
 * the server deals damage on a tick. End then removes lasers, clones and cores before a rest state
 * begins.
 */
using System;
using EntityStates;
using KizunaMod;
using Rewired.UI.ControlMapper;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using RoR2;
using RoR2.Networking;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    public class SpKurClones : SpKuramaState
    {
        private const int beams = 3;

        /// <summary>
        /// Per-beam position relative to the boss's feet; beam 0 uses zero.
        /// </summary>
        private readonly Vector3[] offsets = new Vector3[beams];
        /// <summary>
        /// The ground point each beam currently hits, refreshed by Aim.
        /// </summary>
        private readonly Vector3[] points = new Vector3[beams];
        /// <summary>
        /// Server-side cores for beams 1 and 2; slot 0 stays empty.
        /// </summary>
        private readonly SpSphereOrb[] cores = new SpSphereOrb[beams];
        private Vector3 facing;
        private Vector3 right;
        private KuramaShadowClone[] shadows;
        private KuramaLaser[] lasers;
        private bool firing;
        private bool done;
        private float nextTick;
        private float nextSplash;
        /// <summary>
        /// Bitmask of surviving clone beams: bit 0 is beam 1 and bit 1 is beam 2.
        /// </summary>
        private int standing;

        public override void OnEnter()
        {
            base.OnEnter();
            facing = Forward;
            KizunaArena floor = KizunaArena.current;
            // With an arena pool, the attack faces the pool unless the boss is within 1 unit of it
            // horizontally.
            if (floor?.poolRadius > 0f)
            {
                Vector3 toward = SpStrike.Flat(floor.pool - characterBody.footPosition);
                if (toward.sqrMagnitude > 1f)
                {
                    facing = toward.normalized;
                }
            }
            if (characterDirection)
            {
                characterDirection.forward = facing;
            }
            // right is the facing turned sideways on the horizontal plane; the clones sit
            // clonesBeside to each side and clonesBack behind.
            right = Vector3.Cross(Vector3.up, facing);
            offsets[0] = Vector3.zero;
            offsets[1] = -right * SixPathsBossValues.clonesBeside - facing * SixPathsBossValues.clonesBack;
            offsets[2] = right * SixPathsBossValues.clonesBeside - facing * SixPathsBossValues.clonesBack;

            Play("KurClones", 5.6f, 0.05f);
            Say(NarutoVoiceLines.KuramaBijuudama);
            Util.PlaySound(KuramaSounds.tails, gameObject);

            float appear = 5.4f;
            shadows = new KuramaShadowClone[]
            {
                KuramaShadowClone.Spawn(gameObject, offsets[1] + Vector3.up * 0.5f, appear),
                KuramaShadowClone.Spawn(gameObject, offsets[2] + Vector3.up * 0.5f, appear),
            };
            Util.PlaySound(KuramaSounds.transform, gameObject);
            for (int i = 0; i < beams; i++)
            {
                Fx(NarutoAssets.giantBurstGoldEffect, Mouth + offsets[i], 5f, false);
            }
            // Everything below, the cores and the buff mask, is set up only on the server.
            if (!NetworkServer.active)
            {
                return;
            }
            HealthComponent health = characterBody.healthComponent;
            // Each core gets cloneShare of the boss's full health, at least 100; without a health
            // component, 1000 is used as the base.
            float coreHealth = Mathf.Max(100f, (health ? health.fullHealth : 1000f) * SixPathsBossValues.cloneShare);
            Vector3 chest = ChildAt("KuramaChest", characterBody.corePosition + Vector3.up * 8f);
            for (int c = 1; c < beams; c++)
            {
                // The core's index is its beam number, which OnCoreBroken maps back to a bit.
                cores[c] = SpSphereOrb.Spawn(characterBody, chest + offsets[c], 0f, c, coreHealth, OnCoreBroken, true);
            }
            standing = 3;
            // Both bits are set (3); the mask is published as the buff count so that Standing also
            // works on clients.
            SixPathsBoss.Count(characterBody, SixPathsBoss.clonesBuff, standing);
        }

        private void OnCoreBroken(SpSphereOrb core)
        {
            // Clears the broken core's bit: index 2 turns mask 3 into 1, leaving only beam 1.
            standing &= ~(1 << (core.index - 1));
            SixPathsBoss.Count(characterBody, SixPathsBoss.clonesBuff, standing);
            if (NarutoAssets.cloneFlashEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.cloneFlashEffect, new EffectData
                {
                    origin = core.transform.position,
                    scale = 12f,
                }, true);
            }
        }

        private bool Standing(int beam)
        {
            if (beam == 0)
            {
                return true;
            }
            // Reads the mask back from the buff count; without the buff def, no clone beam counts
            // as standing.
            int mask = SixPathsBoss.clonesBuff ? characterBody.GetBuffCount(SixPathsBoss.clonesBuff) : 0;
            return (mask & (1 << (beam - 1))) != 0;
        }

        private void Aim(float progress)
        {
            for (int i = 0; i < beams; i++)
            {
                // fan offsets the beams by about -23.3, 0 and 23.3 degrees, applied at 30 percent.
                // sway runs from -35 to 35 over the window and is mirrored for beam 2, so beam 2
                // sweeps opposite to beams 0 and 1.
                float fan = (i - 1) * 70f / beams;
                float sway = Mathf.Lerp(-35f, 35f, progress) * (i == 2 ? -1f : 1f);
                Vector3 direction = Quaternion.AngleAxis(sway + fan * 0.3f, Vector3.up) * facing;
                // Each beam lands clonesAhead in front of its own offset, snapped to the ground.
                points[i] = SpStrike.Ground(characterBody.footPosition + offsets[i] + direction * SixPathsBossValues.clonesAhead, 15f, 40f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();
            // A clone whose core broke loses its shadow and laser on the next tick, even outside
            // the firing window.
            for (int i = 1; i < beams; i++)
            {
                if (Standing(i))
                {
                    continue;
                }
                if (shadows != null && shadows[i - 1])
                {
                    shadows[i - 1].Vanish();
                    shadows[i - 1] = null;
                }
                if (lasers != null && lasers[i])
                {
                    Destroy(lasers[i].gameObject);
                    lasers[i] = null;
                }
            }
            const float open = SixPathsBossValues.clonesWarning;
            const float close = SixPathsBossValues.clonesWarning + SixPathsBossValues.clonesBeam;
            // progress runs from 0 to 1 across the beam window; halfway through clonesBeam it is
            // 0.5, which puts the sway at 0.
            if (!done && fixedAge >= open && fixedAge <= close)
            {
                float progress = (fixedAge - open) / (close - open);
                Aim(progress);
                if (!firing)
                {
                    // Lasers are created once, on the first window tick, and only for beams still
                    // standing then; a beam lost earlier never gets one.
                    firing = true;
                    Util.PlaySound(KuramaSounds.ballThrow, gameObject);
                    lasers = new KuramaLaser[beams];
                    for (int i = 0; i < beams; i++)
                    {
                        if (Standing(i))
                        {
                            lasers[i] = KuramaLaser.Create(Mouth + offsets[i], points[i]);
                        }
                    }
                }
                if (fixedAge >= nextSplash)
                {
                    // Splash effects repeat every 0.2 s and are spawned locally.
                    nextSplash = fixedAge + 0.2f;
                    for (int i = 0; i < beams; i++)
                    {
                        if (Standing(i))
                        {
                            Fx(NarutoAssets.giantBurstDarkEffect, points[i], 4.5f, false);
                        }
                    }
                }
                // Damage ticks every clonesTick seconds, and only on the server.
                if (NetworkServer.active && fixedAge >= nextTick)
                {
                    nextTick = fixedAge + SixPathsBossValues.clonesTick;
                    Strike();
                }
            }
            if (!done && fixedAge > close)
            {
                End();
            }
            // End runs on the first tick past close; the authority moves to a 1.5 s rest 0.6 s
            // after close.
            if (isAuthority && fixedAge >= close + 0.6f)
            {
                outer.SetNextState(new SpBossRest { duration = 1.5f });
            }
        }

        public override void Update()
        {
            base.Update();
            // Re-aims live lasers each rendered frame, using the points that Aim last set in
            // FixedUpdate.
            if (lasers == null || done)
            {
                return;
            }
            for (int i = 0; i < beams; i++)
            {
                if (lasers[i])
                {
                    lasers[i].Aim(Mouth + offsets[i], points[i]);
                }
            }
        }

        private void Strike()
        {
            for (int i = 0; i < beams; i++)
            {
                if (!Standing(i))
                {
                    continue;
                }
                // Per-beam copies are captured by the filter; a body is hit only if it is inside
                // that beam's circle and SpStrike.Exposed holds from that beam's mouth.
                Vector3 point = points[i];
                Vector3 mouth = Mouth + offsets[i];
                SpStrike.Hit(characterBody, body =>
                        SpStrike.InCircle(point, SixPathsBossValues.clonesBeamRadius, body, 8f, 4f) && SpStrike.Exposed(mouth, body),
                    SixPathsBossValues.clonesDamage, null, DamageTypeCombo.GenericSpecial, 0.3f, null, null);
            }
        }

        private void End()
        {
            done = true;
            if (lasers != null)
            {
                foreach (KuramaLaser laser in lasers)
                {
                    if (laser)
                    {
                        Destroy(laser.gameObject);
                    }
                }
            }
            lasers = null;
            if (shadows != null)
            {
                foreach (KuramaShadowClone shadow in shadows)
                {
                    if (shadow)
                    {
                        shadow.Vanish();
                    }
                }
            }
            shadows = null;
            if (!NetworkServer.active)
            {
                return;
            }
            foreach (SpSphereOrb core in cores)
            {
                if (core)
                {
                    // Remaining cores are dismissed and the mask is cleared to 0, so afterwards no
                    // clone beam counts as standing.
                    core.Dismiss(false);
                }
            }
            SixPathsBoss.Count(characterBody, SixPathsBoss.clonesBuff, 0);
        }

        public override void OnExit()
        {
            // An interrupted state still runs End, so lasers, clones and cores are removed with
            // it.
            if (!done)
            {
                End();
            }
            Release();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts of Vehicle priority or higher can cut the attack short.
            return InterruptPriority.Vehicle;
        }
    }
}
