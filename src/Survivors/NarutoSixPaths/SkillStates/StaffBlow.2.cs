/*
 * One state serves all four steps of the grounded combo, chosen from swingIndex clamped to 0..3.
 * Steps 0 to 2 swing the staff. Step 3 switches to the arm, with more push, a longer hit stop, and
 * arm effects and sounds. Every field is set before base.OnEnter. The server then slows her until
 * the early-exit point, and FixedUpdate steps her forward each tick.
 */
namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    using EntityStates;
    using NarutoSixPathsMod.Modules;
    using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
    using RoR2;
    using RoR2.Audio;
    using UnityEngine;
    using UnityEngine.Networking;

    // Six Paths empowered staff strike: a real melee swing, the staff until the final blow, which turns to the arm.
    public class StaffBlow : MultiBlow
    {
        /// <summary>
        /// Tables indexed by step. Each row of starts, ends and cuts has as many entries as Damage
        /// returns for that step.
        /// </summary>
        private static readonly string[] states = { "Staff1", "Staff2", "Staff3", "ArmPunch" };
        private static readonly float[][] starts = { new[] { 0.13f, 0.62f }, new[] { 0.02f }, new[] { 0.02f, 0.47f }, new[] { 0.52f } };
        private static readonly float[][] ends = { new[] { 0.26f, 0.76f }, new[] { 0.28f }, new[] { 0.16f, 0.70f }, new[] { 0.68f } };
        private static readonly float[] earlyExits = { 0.82f, 0.62f, 0.80f, 0.78f };
        private static readonly bool?[][] cuts = { new bool?[] { false, false }, new bool?[] { true }, new bool?[] { true, true }, new bool?[] { false } };

        private float stepped;

        /// <summary>
        /// Any swingIndex below 0 or above 3 is pulled into range, so the table lookups never go
        /// out of bounds.
        /// </summary>
        private int step => Mathf.Clamp(this.swingIndex, 0, 3);

        public override void OnEnter()
        {
            bool arm = this.step == 3;
            // Step 0 uses the narrow staff box, steps 1 and 2 the wide one, and step 3 the arm.
            this.hitboxGroupName = arm ? "ArmGroup" : this.step == 0 ? "StaffGroup" : "StaffWideGroup";
            this.damageType = DamageTypeCombo.GenericPrimary;
            this.staff = !arm;
            this.windowStarts = StaffBlow.starts[this.step];
            this.windowEnds = StaffBlow.ends[this.step];
            this.windowCuts = StaffBlow.cuts[this.step];
            this.windowDamage = StaffBlow.Damage(this.step);
            this.procCoefficient = 1f;
            this.pushForce = arm ? 600f : 300f;
            this.bonusForce = Vector3.zero;
            this.baseDuration = NarutoStaticValues.comboDurations[this.step];
            this.earlyExitPercentTime = StaffBlow.earlyExits[this.step];
            this.hitStopDuration = arm ? 0.06f : 0.04f;
            this.attackRecoil = 0.4f;
            this.hitHopVelocity = 4f;
            this.swingSoundString = arm ? NarutoSounds.armSwing : NarutoSounds.staffSwing;
            this.hitSoundString = "";
            this.muzzleString = "SwingCenter";
            this.swingEffectPrefab = arm ? NarutoAssets.armShockEffect : null;
            this.hitEffectPrefab = NarutoAssets.hitSparkEffect;
            NetworkSounds impact = arm ? NarutoAssets.armHitSound : NarutoAssets.staffHitSound;
            this.impactSound = impact ? impact.index : NetworkSoundEventIndex.Invalid;
            this.playbackRateParam = "Roll.playbackRate";
            base.OnEnter();
            if (NetworkServer.active)
            {
                this.characterBody.AddTimedBuff(NarutoBuffs.slowedBuff, this.duration * this.earlyExitPercentTime);
            }
            StormVoice.Say(this.gameObject, NarutoVoiceLines.Grunt, 0.3f, false);
        }

        /// <summary>
        /// Multipliers per window. The default branch covers step 3.
        /// </summary>
        private static float[] Damage(int step)
        {
            switch (step)
            {
            case 0:
                return new[] { 1f, 1f };
            case 1:
                return new[] { 1.5f };
            case 2:
                return new[] { 1.1f, 1.6f };
            default:
                return new[] { 2.6f };
            }
        }

        protected override void PlayAttackAnimation()
        {
            base.PlayCrossfade("FullBody, Override", StaffBlow.states[this.step], "Roll.playbackRate", this.duration, 0.05f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The step-forward runs a tenth of the duration past the attack start, and never less
            // than a tenth of the duration. For example, with attackStartPercentTime at 0.13 it
            // lasts 0.23 × duration.
            this.StepForward(ref this.stepped, NarutoStaticValues.comboSteps[this.step], this.duration * Mathf.Max(0.1f, this.attackStartPercentTime + 0.1f));
        }
    }
}
