/*
 * Three entity states play the entry into and the exit from the Kurama form. KuramaEnter shows the
 * form visuals at once and applies the form on the server. It plays the intro and stops the
 * character, then hands off to KuramaRoar once enterDuration has passed on the authority.
 * KuramaRoar fires one stunning blast shortly after it starts and returns to the main state when
 * roarDuration ends, or earlier on player input once a short protected window is over. KuramaExit
 * hides the form, reverts it on the server and returns to main after exitDuration.
 */
using EntityStates;
using HG;
using NarutoSixPathsMod.Forms;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using RoR2.Projectile;
using R2API;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    public class KuramaEnter : BaseState
    {
        /// <summary>
        /// Set from KuramaStaticValues.enterDuration on entry; the same value sets the animation
        /// length and the time of the handoff to KuramaRoar.
        /// </summary>
        private float duration;
        public override void OnEnter()
        {
            base.OnEnter();
            duration = KuramaStaticValues.enterDuration;
            FormController.ShowNow(gameObject, true);
            // ShowNow above runs on every instance, but ServerEnter runs only where NetworkServer
            // is active, so the form is applied once rather than once per client.
            if (NetworkServer.active) FormController.ServerEnter(characterBody);
            PlayAnimation("FullBody, Override", "KurEnter", "Roll.playbackRate", duration);
            KuramaFx.Burst(characterBody, 7f, true);
            Util.PlaySound(KuramaSounds.transform, gameObject);
            StormVoice.Say(gameObject, NarutoVoiceLines.KuramaAwaken, 1f, true);
            // Only the authority writes motor velocity. Horizontal speed is dropped and downward
            // speed is clamped to zero: (5, -3, 2) becomes (0, 0, 0), while (5, 4, 2) becomes (0,
            // 4, 0), so an upward jump keeps rising but nothing keeps moving sideways.
            if (isAuthority && characterMotor)
                characterMotor.velocity = new Vector3(0f, Mathf.Max(0f, characterMotor.velocity.y), 0f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority changes the state, so the transition to the roar is decided in
            // one place.
            if (base.fixedAge >= duration && isAuthority)
                outer.SetNextState(new KuramaRoar());
        }
        /// <summary>
        /// Only death can interrupt the intro, so no skill can cut the transformation short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
    public class KuramaRoar : BaseState, IFormState
    {
        /// <summary>
        /// Makes the blast a one-time event, since the age check below stays true on every tick
        /// after 0.33 s.
        /// </summary>
        private bool roared;
        public override void OnEnter()
        {
            base.OnEnter();
            PlayCrossfade("FullBody, Override", "KurRoar", "Roll.playbackRate", KuramaStaticValues.roarDuration, 0.1f);
            StormVoice.Say(gameObject, NarutoVoiceLines.KuramaRoar, 1f, true);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Sound, burst and the roared flag run on every instance; the damage and camera shake
            // below run only on the authority.
            if (!roared && base.fixedAge >= 0.33f)
            {
                roared = true;
                Util.PlaySound(KuramaSounds.stomp, gameObject);
                KuramaFx.Burst(characterBody, 9f);
                if (isAuthority)
                {
                    // No falloff means full damage anywhere inside roarRadius; the hit also stuns
                    // for one second and knocks targets outward and upward.
                    BlastAttack blast = new BlastAttack
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = GetTeam(),
                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                        position = characterBody.corePosition,
                        radius = KuramaStaticValues.roarRadius,
                        falloffModel = BlastAttack.FalloffModel.None,
                        baseDamage = damageStat * KuramaStaticValues.roarDamage,
                        crit = RollCrit(),
                        damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Special),
                        procCoefficient = 1f,
                        baseForce = 3000f,
                        bonusForce = Vector3.up * 800f
                    };
                    // Tags the blast as Kurama damage, which KuramaContent.OnServerDamageDealt
                    // checks before granting tail progress for the hit.
                    NarutoDamage.MarkKurama(blast);
                    blast.Fire();
                    ShakeEmitter.CreateSimpleShakeEmitter(characterBody.corePosition, new Wave { amplitude = 2.5f, frequency = 12f }, 0.6f, 80f, true);
                }
            }
            // Early exit needs the roar already fired and at least 0.605 s elapsed. After that,
            // movement input with sqrMagnitude above 0.01 (a length above 0.1), any skill button
            // or jump ends the state.
            bool cancelled = roared && base.fixedAge >= 0.605f && inputBank && (inputBank.moveVector.sqrMagnitude > 0.01f || inputBank.skill1.down || inputBank.skill2.down || inputBank.skill3.down || inputBank.skill4.down || inputBank.jump.down);
            if ((base.fixedAge >= KuramaStaticValues.roarDuration || cancelled) && isAuthority)
                outer.SetNextStateToMain();
        }
        /// <summary>
        /// Switches at the same 0.605 s mark as the cancel check: before it only death interrupts,
        /// after it any state may.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => base.fixedAge < 0.605f ? InterruptPriority.Death : InterruptPriority.Any;
    }
    public class KuramaExit : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            KuramaFx.Burst(characterBody, 6f);
            FormController.ShowNow(gameObject, false);
            // As on entry, visuals change on every instance while ServerExit runs only on the
            // server.
            if (NetworkServer.active) FormController.ServerExit(characterBody);
            Util.PlaySound(KuramaSounds.revert, gameObject);
            StormVoice.Say(gameObject, NarutoVoiceLines.KuramaEnd, 0.8f, true);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Death priority below keeps skills from cutting the revert short before exitDuration.
            if (base.fixedAge >= KuramaStaticValues.exitDuration && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
