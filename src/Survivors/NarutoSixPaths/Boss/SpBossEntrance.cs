/*
 * Stages the boss's arrival: it starts hidden and invincible above a ground point, nine orbs rain
 * onto a ring around that point, a pillar rises, and the boss appears hovering before easing down
 * to land with a damaging blast. OnEnter computes the landing point and ring and starts the orb
 * flights. FixedUpdate fires each later phase once, guarded by the fell, column, shown and landed
 * flags and timed from fixedAge. Land sends the orbs to their orbit spots and starts the hold
 * before the main state. OnExit undoes the hiding, invincibility and cinematic even if the state
 * ends early.
 */
using System;
using KizunaMod;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    public class SpBossEntrance : SpBossState
    {
        private const int orbs = 9;

        /// <summary>
        /// Ground points, one per orb, spaced evenly around the landing point.
        /// </summary>
        private readonly Vector3[] ring = new Vector3[orbs];
        private Vector3 landing;
        private bool fell;
        private bool column;
        private bool landed;
        private bool shown;
        private float landedAt;

        /// <summary>
        /// Length handed to the cinematic, which is told to run 0.3 s longer than this.
        /// </summary>
        private float Total => 4.2f;

        public override void OnEnter()
        {
            base.OnEnter();
            // The landing point is the ground found under the boss's feet; every other position in
            // this state is derived from it.
            landing = SpStrike.Ground(characterBody.footPosition, 3f, 10f);
            CharacterBody player = NearestPlayer();
            Vector3 toward = player
                ? SpStrike.Flat(player.footPosition - landing)
                : Forward;
            // A near-zero direction, such as a player standing on the landing point, falls back to
            // world forward.
            toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
            if (characterDirection)
            {
                characterDirection.forward = toward;
            }
            for (int i = 0; i < orbs; i++)
            {
                // The ring starts at the facing direction and steps 40 degrees per orb (360 / 9).
                Vector3 direction = Quaternion.AngleAxis(360f * i / orbs, Vector3.up) * toward;
                ring[i] = SpStrike.Ground(landing + direction * SixPathsBossValues.entranceRadius, 4f, 10f);
            }
            if (NetworkServer.active)
            {
                // The buff lasts until OnExit removes it.
                characterBody.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            }
            if (modelLocator && modelLocator.modelTransform)
            {
                // The model stays hidden until the shown phase in FixedUpdate.
                modelLocator.modelTransform.gameObject.SetActive(false);
            }
            OrbsVisual.Away(gameObject, true);
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.ForceUnground(0.2f);
                // Moves the hidden boss up to hover height; FixedUpdate keeps re-placing it there
                // until the column phase.
                PlaceFeet(landing + Vector3.up * SixPathsBossValues.entranceHeight);
            }
            if (NetworkServer.active)
            {
                for (int i = 0; i < orbs; i++)
                {
                    SpVfx.Warn(SpVfx.Shape.Circle, ring[i], toward, 2.2f, 1f, SpVfx.gold);
                    // Each orb flies from high above its ring point down to just above it over
                    // entranceOrbsFall seconds, the same time at which FixedUpdate plays the
                    // impacts.
                    SpVfx.Fly(SpVfx.Look.Orb, ring[i] + Vector3.up * 45f + toward * 6f, ring[i] + Vector3.up * 1.2f,
                        SixPathsBossValues.entranceOrbsFall, 1.2f);
                }
            }
            Util.PlaySound(NarutoSounds.orbShot, gameObject);
            KizunaBossCinematic.Play(characterBody, KizunaBossCinematic.Kind.Entrance, Total + 0.3f);
        }

        /// <summary>
        /// Returns the living player-controlled body closest to the landing point by squared
        /// distance, or null when there is none.
        /// </summary>
        private CharacterBody NearestPlayer()
        {
            CharacterBody best = null;
            float bestDist = float.PositiveInfinity;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body.isPlayerControlled || !body.healthComponent || !body.healthComponent.alive)
                {
                    continue;
                }
                float dist = (body.corePosition - landing).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = body;
                }
            }
            return best;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Orb impacts fire once, when the flights started in OnEnter finish; the bursts are
            // spawned as local, non-networked effects.
            if (!fell && fixedAge >= SixPathsBossValues.entranceOrbsFall)
            {
                fell = true;
                foreach (Vector3 at in ring)
                {
                    Fx(NarutoAssets.orbBurstEffect, at + Vector3.up * 0.5f, 2.5f, false);
                }
                Util.PlaySound(NarutoSounds.orbHit, gameObject);
                SpStrike.Shake(landing, intensity: 1.5f, duration: 0.3f, range: 80f);
            }
            if (!column && fixedAge >= SixPathsBossValues.entranceColumnAt)
            {
                column = true;
                if (NarutoAssets.pillarPrefab)
                {
                    // The pillar is a plain local object, scaled up 2.5 times and destroyed after
                    // 3.5 s.
                    GameObject made = UnityEngine.Object.Instantiate(NarutoAssets.pillarPrefab, landing,
                        Quaternion.identity);
                    made.transform.localScale *= 2.5f;
                    UnityEngine.Object.Destroy(made, 3.5f);
                }
                Util.PlaySound(NarutoSounds.ogiCast, gameObject);
                SpStrike.Shake(landing, intensity: 1.2f, duration: 0.8f, range: 80f);
            }
            // The boss appears at 1.3 s, but never before the column phase has fired.
            if (column && !shown && fixedAge >= 1.1f + 0.2f)
            {
                shown = true;
                if (modelLocator && modelLocator.modelTransform)
                {
                    modelLocator.modelTransform.gameObject.SetActive(true);
                }
                OrbsVisual.Away(gameObject, true);
                Play("FlyHover", 1.8f, 0.02f, "Arrive");
                ChakraShell.Flare(gameObject, 3f);
            }
            if (!landed)
            {
                if (fixedAge < SixPathsBossValues.entranceColumnAt)
                {
                    PlaceFeet(landing + Vector3.up * SixPathsBossValues.entranceHeight);
                }
                else
                {
                    // After the column phase, the feet ease from hover height to the ground over
                    // entranceFall using 1 - (1 - p)^2; at p = 0.5 the boss has covered 75 percent
                    // of the drop.
                    float progress = Mathf.Clamp01((fixedAge - SixPathsBossValues.entranceColumnAt) / SixPathsBossValues.entranceFall);
                    PlaceFeet(Vector3.Lerp(landing + Vector3.up * SixPathsBossValues.entranceHeight, landing,
                        1f - (1f - progress) * (1f - progress)));
                    if (progress >= 1f)
                    {
                        Land();
                    }
                }
            }
            else
            {
                // Once landed, horizontal motion is held, and the authority moves to the main
                // state entranceAfter seconds after touchdown.
                Hold();
                if (isAuthority && fixedAge - landedAt >= SixPathsBossValues.entranceAfter)
                {
                    outer.SetNextStateToMain();
                }
            }
        }

        private void Land()
        {
            landed = true;
            landedAt = fixedAge;
            PlaceFeet(landing);
            Play("Awaken", 0.6f, 0.05f, "Land");
            Say(NarutoVoiceLines.Intro);
            Util.PlaySound(NarutoSounds.dash, gameObject);
            Fx(NarutoAssets.awakenEffect, landing + Vector3.up, 8f, false);
            OrbsVisual.Away(gameObject, false);
            if (NetworkServer.active)
            {
                for (int i = 0; i < orbs; i++)
                {
                    // Each orb flies from its ring point to the orbit spot that OrbsVisual gives
                    // for its index.
                    Vector3 home = OrbsVisual.Place(gameObject, i, characterBody.corePosition);
                    SpVfx.Fly(SpVfx.Look.Orb, ring[i] + Vector3.up * 1.2f, home, 0.45f, 0.9f, 3f);
                }
                // The landing blast covers the same radius as the orb ring.
                SpStrike.Blast(characterBody, landing, SixPathsBossValues.entranceRadius, SixPathsBossValues.entranceDamage, SixPathsBossValues.entranceForce, 600f, DamageTypeCombo.Generic, 1f);
                SpStrike.Shake(landing, intensity: 3f, duration: 0.5f, range: 80f);
            }
        }

        public override void OnExit()
        {
            KizunaBossCinematic.Stop(characterBody);
            if (modelLocator && modelLocator.modelTransform)
            {
                modelLocator.modelTransform.gameObject.SetActive(true);
            }
            OrbsVisual.Away(gameObject, false);
            if (NetworkServer.active)
            {
                // Checked with HasBuff so that only an existing stack is removed.
                if (characterBody.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility))
                {
                    characterBody.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                }
            }
            Release();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only Death-priority interrupts can end the entrance early.
            return InterruptPriority.Death;
        }
    }
}
