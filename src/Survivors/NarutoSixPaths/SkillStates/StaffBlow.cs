/*
 * StaffBlow plays one step of a four-step ground combo, picked by swingIndex clamped to 0–3, with
 * step 3 as an arm punch. ArmFinisher is a separate three-hit arm strike that uses slot 4 of
 * comboDurations and comboSteps. Both fill in MultiBlow's windows, damage, sounds and effects
 * before calling base.OnEnter. The server then adds slowedBuff until early exit, and each tick
 * calls StepForward with its own running total. The arm punch also spawns a scenic clone timed to
 * the clip speed.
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
    //One blow of the ring-staff combo. The last step becomes an arm punch.
    public class StaffBlow : MultiBlow
    {
        private static readonly string[] states = {"Staff1", "Staff2", "Staff3", "ArmPunch"};

        /// <summary>
        /// Any swingIndex past 3 still plays the arm punch instead of indexing past the tables.
        /// </summary>
        private int step => UnityEngine.Mathf.Clamp(swingIndex, 0, 3);

        private static readonly float[][] starts = {new float[] {0.13f, 0.62f}, new float[] {0.02f}, new float[] {0.02f, 0.47f}, new float[] {0.52f}};
        private static readonly float[][] ends = {new float[] {0.26f, 0.76f}, new float[] {0.28f}, new float[] {0.16f, 0.7f}, new float[] {0.68f}};
        private static readonly float[] earlyExits = {0.82f, 0.62f, 0.8f, 0.78f};
        private static readonly bool?[][] cuts = {new bool?[] {false, false}, new bool?[] {true}, new bool?[] {true, true}, new bool?[] {false}};
        private float stepped;
        private const float cloneFrames = 9f;

        public override void OnEnter()
        {
            bool arm = step == 3;
            // The opening thrust uses the narrow staff box, steps 1 and 2 the wide one, and the
            // punch the arm box.
            hitboxGroupName = arm ? "ArmGroup" : (step == 0 ? "StaffGroup" : "StaffWideGroup");
            damageType = DamageTypeCombo.GenericPrimary;
            staff = !arm;

            windowStarts = starts[step];
            windowEnds = ends[step];
            windowCuts = cuts[step];
            windowDamage = Damage(step);
            procCoefficient = 1f;
            pushForce = arm ? 600f : 300f;
            bonusForce = Vector3.zero;
            baseDuration = NarutoStaticValues.comboDurations[step];
            earlyExitPercentTime = earlyExits[step];
            hitStopDuration = arm ? 0.06f : 0.04f;
            attackRecoil = 0.4f;
            hitHopVelocity = 4f;

            swingSoundString = arm ? NarutoSounds.armSwing : NarutoSounds.staffSwing;
            hitSoundString = "";
            muzzleString = "SwingCenter";
            //The arm punch gets a shockwave; staff clicks don't need one
            swingEffectPrefab = arm ? NarutoAssets.armShockEffect : null;
            hitEffectPrefab = NarutoAssets.hitSparkEffect;
            Modules.NetworkSounds networkSound = arm ? NarutoAssets.armHitSound : NarutoAssets.staffHitSound;
            impactSound = networkSound ? networkSound.index : NetworkSoundEventIndex.Invalid;
            playbackRateParam = "Roll.playbackRate";

            base.OnEnter();
            if (NetworkServer.active)
            {
                // Lasts until the early-exit point; a 0.8 second swing with earlyExit 0.78 slows
                // for 0.624 seconds.
                characterBody.AddTimedBuff(NarutoBuffs.slowedBuff, duration * earlyExitPercentTime);
            }
            StormVoice.Say(gameObject, NarutoVoiceLines.Grunt, 0.3f, false);
            //Arm punch always spawns the scenic fake copy
            if (arm)
            {
                CloneLaunch();
            }
        }

        //Only arm punch. The clone runs forward relative to camera
        private void CloneLaunch()
        {
            Vector3 forward = GetAimRay().direction;
            forward.y = 0f;
            // A sqrMagnitude under 0.01 means a flat aim length under 0.1, as when looking almost
            // straight up or down, so the body's facing is used instead.
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = characterDirection ? characterDirection.forward : transform.forward;
            }
            // Speed is the clip length over the state duration, with duration floored at 0.05.
            // Example: a 1.2 s clip in a 0.8 s state gives 1.5, and the 0.3 value becomes 0.2.
            float speed = NarutoAnimator.ClipLength("ArmPunch") / Mathf.Max(0.05f, duration);
            ScenicClone.Spawn(characterBody.footPosition, Quaternion.LookRotation(forward.normalized), "ArmPunchClone", 0.3f / speed, speed, GetModelTransform());
        }

        /// <summary>
        /// The thrust's two hits share one coefficient, step 2 pairs the leap swing with the leap
        /// blow, and every other step gets the arm punch value.
        /// </summary>
        private static float[] Damage(int step)
        {
            switch (step)
            {
                case 0: return new float[] {NarutoStaticValues.thrustDamageCoefficient, NarutoStaticValues.thrustDamageCoefficient};
                case 1: return new float[] {NarutoStaticValues.swingDamageCoefficient};
                case 2: return new float[] {NarutoStaticValues.leapSwingDamageCoefficient, NarutoStaticValues.leapBlowDamageCoefficient};
                default: return new float[] {NarutoStaticValues.armPunchDamageCoefficient};
            }
        }
        //Each combo step has its own animation.
        protected override void PlayAttackAnimation()
        {
            PlayCrossfade("FullBody, Override", states[step], "Roll.playbackRate", duration, 0.05f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // stepped persists across ticks by ref. The last argument is duration times the attack
            // start fraction plus 0.1, floored at 0.1; a 0.3 start on a 1 s swing gives 0.4 s.
            StepForward(ref stepped, NarutoStaticValues.comboSteps[step], duration * Mathf.Max(0.1f, attackStartPercentTime + 0.1f));
        }
    }

    //Closing blow of the combo - a heavier three-hit arm strike.
    public class ArmFinisher : MultiBlow
    {
        private static readonly float[] starts = {0.29f, 0.62f, 0.78f};
        private static readonly float[] ends = {0.4f, 0.72f, 0.9f};
        private float stepped;

        public override void OnEnter()
        {
            hitboxGroupName = "ArmGroup";
            damageType = DamageTypeCombo.GenericPrimary;
            staff = false;

            windowStarts = starts;
            windowEnds = ends;
            windowCuts = new bool?[] {false, false, false};
            // Two equal arm blows and then the heavier finisher hit.
            windowDamage = new float[] {NarutoStaticValues.armBlowDamageCoefficient, NarutoStaticValues.armBlowDamageCoefficient, NarutoStaticValues.finisherDamageCoefficient};
            procCoefficient = 1f;
            pushForce = 0f;
            Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
            forward.y = 0f;
            // Push is zero; instead the knockback runs along the flat facing at finisherForce, or
            // along world forward if the facing is nearly vertical.
            bonusForce = (forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward) * NarutoStaticValues.finisherForce;
            // Slot 4 follows the four StaffBlow steps in the shared duration and step tables.
            baseDuration = NarutoStaticValues.comboDurations[4];
            earlyExitPercentTime = 0.92f;
            hitStopDuration = 0.06f;
            attackRecoil = 0.6f;
            hitHopVelocity = 4f;

            swingSoundString = NarutoSounds.armSwing;
            hitSoundString = "";
            muzzleString = "SwingCenter";
            swingEffectPrefab = NarutoAssets.armShockEffect;
            hitEffectPrefab = NarutoAssets.hitSparkEffect;
            impactSound = NarutoAssets.armHitSound ? NarutoAssets.armHitSound.index : NetworkSoundEventIndex.Invalid;
            playbackRateParam = "Roll.playbackRate";

            base.OnEnter();
            if (NetworkServer.active)
            {
                characterBody.AddTimedBuff(NarutoBuffs.slowedBuff, duration * earlyExitPercentTime);
            }
            StormVoice.Say(gameObject, NarutoVoiceLines.Finisher, 0.5f, true);
        }

        protected override void PlayAttackAnimation()
        {
            PlayCrossfade("FullBody, Override", "ArmFinisher", "Roll.playbackRate", duration, 0.05f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Same running-total pattern as StaffBlow, but over a fixed 35% of the duration.
            StepForward(ref stepped, NarutoStaticValues.comboSteps[4], duration * 0.35f);
        }
    }
}
