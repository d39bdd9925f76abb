/*
 * Plays one swing of a three-swing air combo, backed by two helpers. On entry, the authority asks
 * AirFollow for a lunge toward the enemy nearest the aim line and fetches the body's AirChain.
 * Each tick passes these to AirHold, which spreads the lunge over the early part of the swing and,
 * while the chain reports recent strikes, caps fall speed. blow selects the row in every table and
 * is serialized so other machines play the same clip.
 */
using EntityStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Modules;
using RoR2;
using RoR2.Audio;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    //One swing of the air-combo ring-staff.
    public class AirStaff : MultiBlow
    {
        /// <summary>
        /// Every table is indexed by blow, and each inner array has one entry per hit window.
        /// </summary>
        private static readonly string[] states = {"AirStaff1", "AirStaff2", "AirStaff3"};
        /// <summary>
        /// Window times are fractions of the swing; blow 1 opens windows at 20% and 74% and closes
        /// them at 34% and 88%.
        /// </summary>
        private static readonly float[][] starts = {new float[] {0.18f}, new float[] {0.2f, 0.74f}, new float[] {0.14f, 0.42f}};
        private static readonly float[][] ends = {new float[] {0.38f}, new float[] {0.34f, 0.88f}, new float[] {0.34f, 0.6f}};
        private static readonly float[] earlyExits = {0.6f, 0.92f, 0.7f};
        private static readonly bool?[][] cuts = {new bool?[] {true}, new bool?[] {true, true}, new bool?[] {true, true}};

        public int blow;
        private Vector3 lunge;
        private AirChain chain;

        public override void OnEnter()
        {
            // Clamped before any table is read, so a bad index can't run past the three rows; it
            // runs again on remote copies after deserialization.
            blow = UnityEngine.Mathf.Clamp(blow, 0, 2);
            if (isAuthority)
            {
                // lunge and chain are set on the authority only; elsewhere they stay zero and
                // null, and AirHold exits early there anyway.
                lunge = AirFollow.Lunge(characterBody, GetAimRay(), GetTeam(), NarutoStaticValues.airFollowRange, NarutoStaticValues.airFollowAngle, NarutoStaticValues.airFollowStop, NarutoStaticValues.airFollowMax);
                chain = AirChain.Get(gameObject);
            }
            //Air swings always use the wide hitbox group.
            hitboxGroupName = "StaffWideGroup";
            damageType = DamageTypeCombo.GenericPrimary;
            windowStarts = starts[blow];
            windowEnds = ends[blow];
            windowCuts = cuts[blow];
            // Damage multipliers per window; only the third swing's second hit is heavier, at
            // 1.5×.
            windowDamage = blow == 0 ? new float[] {1f} : (blow == 1 ? new float[] {1f, 1f} : new float[] {1f, 1.5f});
            procCoefficient = 1f;
            pushForce = 250; //just a bit of force so the enemies actually move during the combo
            bonusForce = Vector3.zero;
            baseDuration = NarutoStaticValues.airDurations[blow];
            earlyExitPercentTime = earlyExits[blow];
            hitStopDuration = 0.04f;
            attackRecoil = 0.4f;
            hitHopVelocity = 6f;

            swingSoundString = NarutoSounds.staffSwing;
            hitSoundString = "";
            muzzleString = "SwingCenter";
            swingEffectPrefab = null;
            hitEffectPrefab = NarutoAssets.hitSparkEffect;
            impactSound = NarutoAssets.staffHitSound ? NarutoAssets.staffHitSound.index : NetworkSoundEventIndex.Invalid;
            playbackRateParam = "Roll.playbackRate";

            base.OnEnter();
            StormVoice.Say(gameObject, NarutoVoiceLines.Grunt, 0.25f, false);
        }

        protected override void PlayAttackAnimation()
        {
            PlayCrossfade("FullBody, Override", states[blow], "Roll.playbackRate", duration, 0.06f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Runs every tick after the base update; it has no effect off the authority.
            AirHold.Update(isAuthority, characterMotor, lunge, chain, stopwatch, duration, inHitPause);
        }

        protected override void OnHitEnemyAuthority()
        {
            base.OnHitEnemyAuthority();
            // Each authority-side hit refreshes the chain, which lets AirHold keep the body aloft.
            if (chain) chain.Struck();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Must stay in the same order as OnDeserialize so remote copies read the right blow.
            writer.Write(blow);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            blow = reader.ReadInt32();
        }
    }

    //Shared by hold-mode air skills
    internal static class AirHold
    {
        /// <summary>
        /// Acts only on the authority, while airborne and outside hit pause. During the first
        /// airFollowPercentTime of the swing, a nonzero lunge is fed into root motion in per-tick
        /// slices summing to the whole lunge. Example: duration 0.5 and a 0.4 fraction give push
        /// 0.2 s, so at a 0.02 s tick each of 10 ticks adds a tenth. After that the fall is capped
        /// only while the chain struck within airHoldTime.
        /// </summary>
        public static void Update(bool authority, CharacterMotor motor, Vector3 lunge, AirChain chain, float stopwatch, float duration, bool inHitPause)
        {
            if (!authority || !motor || motor.isGrounded || inHitPause) return;
            float push = duration * NarutoStaticValues.airFollowPercentTime;
            bool lunging = lunge != Vector3.zero && stopwatch < push;
            if (lunging)
            {
                motor.rootMotion += lunge * (Time.fixedDeltaTime / push);
            }
            else if (!chain || !chain.Striking(NarutoStaticValues.airHoldTime))
            {
                return;
            }
            Vector3 velocity = motor.velocity;
            // Max leaves upward velocity alone. While lunging, any downward speed is removed;
            // afterwards the fall is limited to airFallSpeed.
            velocity.y = Mathf.Max(velocity.y, lunging ? 0f : -NarutoStaticValues.airFallSpeed);
            motor.velocity = velocity;
        }
    }

    //Shared aerial target following for hold-mode skills
    internal static class AirFollow
    {
        /// <summary>
        /// Takes the enemy hurtbox at the smallest angle from the aim, within range and angle and
        /// in line of sight, skipping the caster. It returns a vector from the core toward that
        /// hurtbox, shortened by stop and capped at max. Example: distance 10, stop 2, max 6 gives
        /// 6 units; a distance of 1.5 with stop 2 gives zero. Zero also means no target.
        /// </summary>
        public static Vector3 Lunge(CharacterBody body, Ray aim, TeamIndex team, float range, float angle, float stop, float max)
        {
            if (!body) return Vector3.zero;
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(team),
                filterByLoS = true,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                sortMode = BullseyeSearch.SortMode.Angle,
                maxDistanceFilter = range,
                maxAngleFilter = angle
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(body.gameObject);
            HurtBox target = search.GetResults().FirstOrDefault();
            if (!target) return Vector3.zero;
            Vector3 to = target.transform.position - body.corePosition;
            float distance = to.magnitude;
            // Prevents dividing by a near-zero distance.
            if (distance < 0.01f) return Vector3.zero;
            return (to / distance) * Mathf.Clamp(distance - stop, 0f, max);
        }
    }
}
