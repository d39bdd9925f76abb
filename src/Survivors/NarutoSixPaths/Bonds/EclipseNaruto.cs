/*
 * Runs one timed combo part in which Naruto rises over the target, gathers the orbs into a ring
 * that closes on it, deals a series of damage ticks, then a final strike and a slow descent.
 * FixedUpdate fires each stage once through Passed on keys of the combo table, counts ticks by
 * elapsed time, and picks the point Naruto tracks. Update runs every frame and moves and scales
 * the orbs only while ringed is set. Ring sets that flag and fills leftFrom and ownSize, Update
 * reads those arrays, and Burst clears the flag.
 */
using KizunaMod;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    // Eclipse: Naruto rises over the enemy and rings it with the orbs. While the orbs close in, ticks of
    // damage strike the enemy, and the orbs grow and darken near the end. A final burst then hits like a
    // sun above the enemy, and Naruto drifts back down to the ground.
    public class EclipseNaruto : SixPathsKizunaPart
    {
        /// <summary>
        /// Scale handed to TakeOrbs and the size of each hover pulse effect.
        /// </summary>
        float orbSize = 3.2f;
        float sunSize = 1.8f;
        float riseArc = 1.5f;
        /// <summary>
        /// Seconds between hover pulses. nextPulse starts at zero, so the first pulse fires as soon
        /// as the hover begins.
        /// </summary>
        float pulseInterval = 0.55f;
        /// <summary>
        /// Start of the rise arc. Arrive gives a first value in OnEnter, and it is replaced by the
        /// real foot position when the rise begins.
        /// </summary>
        Vector3 riseFrom;
        /// <summary>
        /// Refreshed every step while hovering, so the descent starts from wherever the hover left
        /// Naruto.
        /// </summary>
        Vector3 descendFrom;
        bool ringed;
        bool burst;
        int ticks;
        int ticksDone;
        float nextPulse;

        Vector3 Over { get { return target + Vector3.up * combo["hoverHeight"]; } }
        Vector3 Sun { get { return target + Vector3.up * combo["sunHeight"]; } }

        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null) return;
            // Clamped to at least 1 so the tick step below never divides by zero. A table value of
            // 0 gives 1 tick and 4.6 gives 5.
            ticks = Mathf.Max(1, Mathf.RoundToInt(combo["ticks"]));
            riseFrom = Arrive(Frame(-combo["standSide"], -combo["standDistance"]), 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null) return;

            if (Passed("rise"))
            {
                floating = true;
                // Uses the actual feet rather than the planned arrival point, so the arc has no
                // jump at its start.
                riseFrom = characterBody.footPosition;
                // The pose plays over the span from rise to burst.
                PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate", combo["burst"] - combo["rise"], 0.1f);
                Util.PlaySound(NarutoSounds.ogiCast, gameObject);
                Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Ogi);
            }
            if (Passed("orbs")) Ring();

            // Spreads the ticks over close..dark, with each one landing 0.7 of a step into its
            // slot. With close 1, dark 3 and 4 ticks, step is 0.5 and ticks fire at 1.35, 1.85,
            // 2.35 and 2.85. The while loop catches up if one step passes several thresholds.
            float step = (combo["dark"] - combo["close"]) / ticks;
            while (ticksDone < ticks && fixedAge >= combo["close"] + step * (ticksDone + 0.7f)) Tick(++ticksDone);

            if (Passed("burst")) Burst();

            // Pulses around Naruto while he hovers, until the burst.
            if (!burst && fixedAge >= combo["rise"] + combo["riseTime"] && fixedAge >= nextPulse)
            {
                nextPulse = fixedAge + pulseInterval;
                Spawn(NarutoAssets.awakenEffect, characterBody.corePosition, orbSize);
            }

            // rose ends the rise arc. settled ends the hover 0.25 s after the burst.
            float rose = combo["rise"] + combo["riseTime"];
            float settled = combo["burst"] + 0.25f;
            // Naruto holds before the rise, follows the arc during riseTime, then hovers at Over.
            // After settled he eases with SmoothStep toward ground 6 units behind the target's
            // frame and 0.2 above it. The divisor is kept at 0.1 or more so a short duration can't
            // divide by zero.
            if (fixedAge < combo["rise"]) Hold();
            else if (fixedAge < rose) Track(KizunaPart.Arc(riseFrom, Over, (fixedAge - combo["rise"]) / combo["riseTime"], riseArc), 150f);
            else if (fixedAge < settled) { Track(Over, 150f); descendFrom = characterBody.footPosition; }
            else Track(Vector3.Lerp(descendFrom, Kizuna.Ground(Frame(-combo["standSide"], -6f), 3f, 12f) + Vector3.up * 0.2f,
                Mathf.SmoothStep(0f, 1f, (fixedAge - settled) / Mathf.Max(0.1f, combo.duration - 0.1f - settled))), 150f);
            Face(forward);
        }

        void Ring()
        {
            // Set first, so Update starts steering the orbs on the next frame.
            ringed = true;
            TakeOrbs(orbSize);
            for (int i = 0; i < orbs.Length; i++)
                if (orbs[i])
                {
                    // The captured start position and scale are what Update blends away from. Both
                    // arrays hold 9 slots, indexed like orbs.
                    leftFrom[i] = orbs[i].transform.position;
                    ownSize[i] = orbs[i].transform.localScale;
                    // Exposes each orb's transform under the key "Orb" plus its index.
                    Kizuna.Publish(gameObject, "Orb" + i, orbs[i].transform);
                }
        }

        public override void Update()
        {
            base.Update();
            if (combo == null || !ringed) return;
            // coming goes 0→1 along a SmoothStep from orbs to 0.05 s before ignite. turned ramps
            // linearly from dark−0.3 to dark and drives the scale toward sunSize.
            float coming = Mathf.SmoothStep(0f, 1f, (age - combo["orbs"]) / Mathf.Max(0.1f, combo["ignite"] - combo["orbs"] - 0.05f));
            // The orbs swell toward sun size as the bombardment ends.
            float turned = Mathf.Clamp01((age - combo["dark"] + 0.3f) / 0.3f);
            for (int i = 0; i < orbs.Length; i++)
                if (orbs[i])
                {
                    // The ring position is evaluated with time since close, which is negative
                    // before close.
                    Vector3 on = KizunaCombos.EclipseOrb(combo, target, forward, i, age - combo["close"]);
                    orbs[i].transform.position = Vector3.Lerp(leftFrom[i], on, coming);
                    orbs[i].transform.localScale = ownSize[i] * Mathf.Lerp(1f, sunSize, turned);
                }
        }

        void Tick(int index)
        {
            // closeness runs 0→1 from close to dark. The strike radius shrinks from ringRadius+2
            // to 5, so with ringRadius 8 it goes from 10 down to 5.
            float closeness = Mathf.Clamp01((fixedAge - combo["close"]) / Mathf.Max(0.1f, combo["dark"] - combo["close"]));
            float size = Mathf.Lerp(combo["ringRadius"], 3f, closeness) + 2f;
            // Only odd-numbered ticks (1st, 3rd, …) play the hit sound.
            if (index % 2 == 1) Util.PlaySound(NarutoSounds.orbHit, gameObject);
            // Centred one unit above the target, with a negative force value.
            Strike(target + Vector3.up, size, combo["tickDamage"], -750f, 0.5f, false);
        }

        void Burst()
        {
            burst = true;
            // The orbs are returned and ringed is cleared, so Update stops positioning them.
            ReturnOrbs();
            ringed = false;
            FinalStrike(1500f);
            Spawn(NarutoAssets.giantBurstGoldEffect, Sun, combo.radius * 0.85f);
            Spawn(NarutoAssets.giantBurstDarkEffect, Sun, combo.radius * 0.5f);
            Shake(target, 5.5f, 0.6f, combo.radius * 4f);
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.3f);
        }

        readonly Vector3[] leftFrom = new Vector3[9];
        readonly Vector3[] ownSize = new Vector3[9];
    }
}
