/*
 * Sets up the last combo step as three fixed windows on the arm hitbox, none of which cuts the
 * swing short, with the third hitting hardest. Hits carry no push force. Instead every hit pushes
 * along her flat heading, read once at entry. The server slows her until the early-exit point, and
 * FixedUpdate steps her forward over the first 35 percent of the duration.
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

    // Final finisher: a three punch fusillade on the Six Paths arm, the last one driving the target forward.
    public class ArmFinisher : MultiBlow
    {
        /// <summary>
        /// Fractions of the duration for each window, lined up with windowDamage: 1.3, 1.3, then
        /// 3.5.
        /// </summary>
        private static readonly float[] starts = { 0.29f, 0.62f, 0.78f };
        private static readonly float[] ends = { 0.40f, 0.72f, 0.90f };

        private float stepped;

        public override void OnEnter()
        {
            this.hitboxGroupName = "ArmGroup";
            this.damageType = DamageTypeCombo.GenericPrimary;
            this.staff = false;
            this.windowStarts = ArmFinisher.starts;
            this.windowEnds = ArmFinisher.ends;
            this.windowCuts = new bool?[] { false, false, false };
            this.windowDamage = new[] { 1.3f, 1.3f, 3.5f };
            this.procCoefficient = 1f;
            this.pushForce = 0f;
            // The heading is flattened. If she faces straight up or down it falls back to world
            // forward, then scales to a force of 800.
            Vector3 heading = this.characterDirection ? this.characterDirection.forward : this.transform.forward;
            heading.y = 0f;
            this.bonusForce = (heading.sqrMagnitude > 0.0001f ? heading.normalized : Vector3.forward) * 800f;
            this.baseDuration = NarutoStaticValues.comboDurations[4];
            this.earlyExitPercentTime = 0.92f;
            this.hitStopDuration = 0.06f;
            this.attackRecoil = 0.6f;
            this.hitHopVelocity = 4f;
            this.swingSoundString = NarutoSounds.armSwing;
            this.hitSoundString = "";
            this.muzzleString = "SwingCenter";
            this.swingEffectPrefab = NarutoAssets.armShockEffect;
            this.hitEffectPrefab = NarutoAssets.hitSparkEffect;
            this.impactSound = NarutoAssets.armHitSound ? NarutoAssets.armHitSound.index : NetworkSoundEventIndex.Invalid;
            this.playbackRateParam = "Roll.playbackRate";
            base.OnEnter();
            if (NetworkServer.active)
            {
                // Server only: slowed for duration × 0.92, the early-exit point.
                this.characterBody.AddTimedBuff(NarutoBuffs.slowedBuff, this.duration * this.earlyExitPercentTime);
            }
            StormVoice.Say(this.gameObject, NarutoVoiceLines.Finisher, 0.5f, true);
        }

        protected override void PlayAttackAnimation()
        {
            base.PlayCrossfade("FullBody, Override", "ArmFinisher", "Roll.playbackRate", this.duration, 0.05f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // comboSteps[4] is spread over the first 35 percent of the duration. stepped carries
            // the progress from tick to tick.
            this.StepForward(ref this.stepped, NarutoStaticValues.comboSteps[4], this.duration * 0.35f);
        }
    }
}
