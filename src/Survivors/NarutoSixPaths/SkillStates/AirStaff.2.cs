/*
 * Picks one of three aerial staff swings from blow and fills the MultiBlow fields from per-blow
 * tables before base.OnEnter. On the authority it takes a lunge from AirFollow and the body's
 * AirChain, which AirHold uses every FixedUpdate after the base update. A hit marks the chain as
 * struck. blow is serialized so every peer indexes the same tables.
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

    // Aerial staff strike: lunges toward the enemy along the aim and holds its height while swinging or while a
    // struck chain keeps going.
    public class AirStaff : MultiBlow
    {
        /// <summary>
        /// One animation state per blow, indexed by the clamped blow.
        /// </summary>
        private static readonly string[] states = { "AirStaff1", "AirStaff2", "AirStaff3" };

        // Per swing: the window starts and ends, whether each window may cut the swing short, and the early exit.
        private static readonly float[][] starts = { new[] { 0.18f }, new[] { 0.20f, 0.74f }, new[] { 0.14f, 0.42f } };
        private static readonly float[][] ends = { new[] { 0.38f }, new[] { 0.34f, 0.88f }, new[] { 0.34f, 0.60f } };
        private static readonly float[] earlyExits = { 0.60f, 0.92f, 0.70f };
        private static readonly bool?[][] cuts = { new bool?[] { true }, new bool?[] { true, true }, new bool?[] { true, true } };

        public int blow;

        private Vector3 lunge;
        private AirChain chain;

        public override void OnEnter()
        {
            // Clamped before any table lookup, so a value out of range cannot index past the three
            // entries.
            this.blow = Mathf.Clamp(this.blow, 0, 2);
            if (this.isAuthority)
            {
                // Range 10, cone 25, stop 2, max 5. An enemy 8 metres away gives a 5 metre lunge,
                // since 8 - 2 = 6 is capped to 5, and one 1.5 metres away gives none. Only the
                // authority computes it, and AirHold returns early everywhere else.
                this.lunge = AirFollow.Lunge(this.characterBody, this.GetAimRay(), this.GetTeam(), 10f, 25f, 2f, 5f);
                this.chain = AirChain.Get(this.gameObject);
            }
            this.hitboxGroupName = "StaffWideGroup";
            this.damageType = DamageTypeCombo.GenericPrimary;
            this.windowStarts = AirStaff.starts[this.blow];
            this.windowEnds = AirStaff.ends[this.blow];
            this.windowCuts = AirStaff.cuts[this.blow];
            // Damage entries match each blow's window count: one for blow 0 and two for blows 1
            // and 2, with blow 2's second window at 1.5.
            this.windowDamage = this.blow == 0 ? new[] { 1f } : this.blow == 1 ? new[] { 1f, 1f } : new[] { 1f, 1.5f };
            this.procCoefficient = 1f;
            this.pushForce = 250f;
            this.bonusForce = Vector3.zero;
            this.baseDuration = NarutoStaticValues.airDurations[this.blow];
            this.earlyExitPercentTime = AirStaff.earlyExits[this.blow];
            this.hitStopDuration = 0.04f;
            this.attackRecoil = 0.4f;
            this.hitHopVelocity = 6f;
            this.swingSoundString = NarutoSounds.staffSwing;
            this.hitSoundString = "";
            this.muzzleString = "SwingCenter";
            this.swingEffectPrefab = null;
            this.hitEffectPrefab = NarutoAssets.hitSparkEffect;
            this.impactSound = NarutoAssets.staffHitSound ? NarutoAssets.staffHitSound.index : NetworkSoundEventIndex.Invalid;
            this.playbackRateParam = "Roll.playbackRate";
            base.OnEnter();
            StormVoice.Say(this.gameObject, NarutoVoiceLines.Grunt, 0.25f, false);
        }

        protected override void PlayAttackAnimation()
        {
            base.PlayCrossfade("FullBody, Override", AirStaff.states[this.blow], "Roll.playbackRate", this.duration, 0.06f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            AirHold.Update(this.isAuthority, this.characterMotor, this.lunge, this.chain, this.stopwatch, this.duration, this.inHitPause);
        }

        protected override void OnHitEnemyAuthority()
        {
            // After the base hit handling, the chain is marked struck. AirHold checks it through
            // Striking to keep the fall held once the lunge window has passed.
            base.OnHitEnemyAuthority();
            if (this.chain)
            {
                this.chain.Struck();
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Must be read back in OnDeserialize in the same order, after the base data.
            writer.Write(this.blow);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            this.blow = reader.ReadInt32();
        }
    }
}
