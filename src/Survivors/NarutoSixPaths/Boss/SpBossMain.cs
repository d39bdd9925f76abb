/*
 * Serves as the boss's main movement state. In Kurama form it steers back toward the brain's home
 * point, and it drives locomotion animation from how the boss actually moves rather than from its
 * input.
 */
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    public class SpBossMain : GenericCharacterMain
    {
        private SixPathsBossBrain brain;
        private Vector3 lastFeet;

        public override void OnEnter()
        {
            base.OnEnter();
            brain = GetComponent<SixPathsBossBrain>();
            lastFeet = transform.position;
        }

        public override void GatherInputs()
        {
            base.GatherInputs();
            if (!SixPathsBoss.IsKurama(characterBody) || !brain)
            {
                return;
            }
            Vector3 toward = SpStrike.Flat(brain.Home - characterBody.footPosition);
            // Walks home only when farther than homeRadius; otherwise it stands still.
            moveVector = toward.magnitude > SixPathsBossValues.homeRadius ? toward.normalized : Vector3.zero;
        }

        private Vector3 going;

        public override void UpdateAnimationParameters()
        {
            Vector3 now = transform.position;
            // Horizontal speed is measured from the position change since the last frame; lastFeet
            // is updated in every form, so switching forms leaves no stale jump.
            Vector3 made = SpStrike.Flat(now - lastFeet) / Mathf.Max(1e-3f, Time.deltaTime);
            lastFeet = now;
            if (!SixPathsBoss.IsKurama(characterBody) || !inputBank)
            {
                base.UpdateAnimationParameters();
                return;
            }
            // Exponential smoothing at rate 12 per second. The smoothed motion briefly replaces
            // the input move vector so the base animation follows actual movement, and the input
            // is then restored.
            going = Vector3.Lerp(going, made, 1f - Mathf.Exp(-12f * Time.deltaTime));
            Vector3 savedMove = inputBank.moveVector;
            inputBank.moveVector = going.magnitude > 2f ? going.normalized : Vector3.zero;
            base.UpdateAnimationParameters();
            inputBank.moveVector = savedMove;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // When standing still, turning is handed to SpKuramaState.TurnAfter.
            if (moveVector.sqrMagnitude <= 0.01f)
            {
                SpKuramaState.TurnAfter(isAuthority, characterBody, brain);
            }
        }
    }
}
