/*
 * Plays the boss's defeat as a timed sequence. OnEnter records the feet position, plays the
 * transformed or plain defeat pose and line, ends the avatar and orb visuals, and on the server
 * clears lava pools, the sphere and down buffs and the guard. FixedUpdate then moves through four
 * one-shot flags in order: apart reverts a shown transformation, fist plays the pose, leaving
 * starts the flight, and gone ends the climb, after which the server destroys the body. Each flag
 * is set once, and each stage also requires the one before it.
 */
using System;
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
    // The boss's defeat: it drops any transformation, strikes a pose with a last
    // line, then flies off and the server removes the body.
    public class SpBossDeath : SpBossState
    {
        /// <summary>
        /// Captured on entry; the revert at the apart stage runs if this is set or if
        /// SixPathsBossLook still reports the look as shown.
        /// </summary>
        private bool wasKurama;
        private bool apart;
        private bool fist;
        private bool leaving;
        private bool gone;
        /// <summary>
        /// The flight climbs from this entry position, not from wherever the body is when leaving
        /// starts.
        /// </summary>
        private Vector3 feet;
        private float leaveAt;

        public override void OnEnter()
        {
            base.OnEnter();
            feet = characterBody.footPosition;

            // A defeat while transformed plays from the tailed pose.
            wasKurama = Kurama;
            if (wasKurama)
            {
                Play("KurRoar", 1.2f, 0.05f, "BufferEmpty");
                Say(NarutoVoiceLines.KuramaEnd, 1f, true);
                KuramaFx.Burst(characterBody, 20f, false);
            }
            else
            {
                Play("Land", 1.2f, 0.05f, "BufferEmpty");
                Say(NarutoVoiceLines.Death, 1f, true);
            }

            AshuraAvatar.End(gameObject, 0.3f);
            OrbsVisual.Away(gameObject, false);
            if (NetworkServer.active)
            {
                // Buff and pool changes run only on the server.
                SpLavaPool.ClearAll();
                foreach (var buff in new[] { SixPathsBoss.sphereBuff, SixPathsBoss.downBuff })
                    SixPathsBoss.Set(characterBody, buff, false);
                var kb = GetComponent<KizunaRivalBoss>();
                // -1 is the same guard value SpBossSphere passes when it drops its shell guard.
                if (kb) kb.SetGuard(-1f, SpVfx.gold);
            }

            // The motor stays enabled only where this instance has authority and is disabled
            // everywhere else.
            if (characterMotor)
                characterMotor.enabled = isAuthority;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Hold pins the body until the flight starts; after that, PlaceFeet drives the
            // position.
            if (!leaving)
                Hold();

            if (!apart && fixedAge >= SixPathsBossValues.deathDown)
            {
                apart = true;
                if (wasKurama || SixPathsBossLook.Shown(gameObject))
                {
                    Fx(NarutoAssets.giantBurstGoldEffect, characterBody.corePosition + Vector3.up * 6f, 30f, false);
                    Fx(NarutoAssets.awakenEffect, feet + Vector3.up, 14f, false);
                    Util.PlaySound(KuramaSounds.revert, gameObject);
                    SixPathsBossLook.ShowNow(gameObject, false);
                    if (NetworkServer.active)
                        SixPathsBoss.Set(characterBody, SixPathsBoss.kuramaBuff, false);
                    if (NetworkServer.active)
                        SixPathsBoss.Count(characterBody, KuramaContent.tailsBuff, 0);
                }
                Play("Land", 0.5f, 0.05f, "BufferEmpty");
            }
            // A pose and a line, then it flies off; the server removes the body once
            // it is gone.
            if (apart && !fist && fixedAge >= 1.8f)
            {
                fist = true;
                Play("Pose", 1.6f, 0.1f, "Awaken");
                Say(NarutoVoiceLines.BelieveIt, 1f, true);
            }
            if (fist && !leaving && fixedAge >= 3.4f)
            {
                leaving = true;
                leaveAt = fixedAge;
                Play("DashFly", SixPathsBossValues.deathLeave, 0.1f, "Arrive");
                Util.PlaySound(NarutoSounds.dash, gameObject);
            }
            if (leaving && !gone)
            {
                // t is not clamped, so the last tick can lift slightly past 45. At t = 0.5 the
                // feet are 45 × 0.25 = 11.25 above the start, and at t = 1 they are 45 above.
                float t = (fixedAge - leaveAt) / SixPathsBossValues.deathLeave;
                PlaceFeet(feet + Vector3.up * 45f * t * t);
                if (t >= 1f)
                {
                    gone = true;
                    // On clients, gone only stops the climb, and only the server plays the flash
                    // and destroys the object.
                    if (NetworkServer.active)
                    {
                        Fx(NarutoAssets.cloneFlashEffect, characterBody.corePosition, 10f, true);
                        Destroy(gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// The Death priority keeps lower-priority states from cutting the sequence short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
