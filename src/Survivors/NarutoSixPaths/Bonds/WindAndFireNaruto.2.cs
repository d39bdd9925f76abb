/*
 * Runs the wind-and-fire combo as a timed sequence keyed to combo timings. The sequence is: throw
 * pose, shuriken release, vortex, then burst. FixedUpdate checks each named time and calls the
 * matching step. Between vortex and ignite it deals evenly spaced wind hits, and between ignite
 * and burst evenly spaced fire hits, all at the vortex centre. The held hand shuriken is shared
 * between Wind, Release and OnExit, and the released flag keeps OnExit from destroying it twice.
 */
using System;
using NarutoSixPathsMod.Ogi;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    public class WindAndFireNaruto : SixPathsKizunaPart
    {
        GameObject held;
        bool released;

        int windDone;
        int fireDone;
        bool rekindled;

        /// <summary>
        /// Centre of the vortex, lifted vortexHeight above the target; all ticks and effects use
        /// it.
        /// </summary>
        Vector3 Heart => target + Vector3.up * combo["vortexHeight"];

        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null) return;
            Arrive(Frame(-combo["standSide"], -combo["standDistance"], 0f), 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null) return;

            Hold();
            Face(forward);

            if (Passed("throw")) Wind();
            if (Passed("release")) Release();
            if (Passed("vortex")) Vortex();

            // Rounding with a floor of 1 keeps windStep finite when windTicks is 0 or missing.
            int winds = Mathf.Max(1, Mathf.RoundToInt(combo["windTicks"]));
            float windStep = (combo["ignite"] - combo["vortex"]) / winds;
            // Each hit lands at the midpoint of its slice, and the while loop catches up if one
            // physics step skips several. Example: vortex=1, ignite=2, windTicks=4 gives step 0.25
            // and hits at 1.125, 1.375, 1.625, 1.875.
            while (windDone < winds && fixedAge >= combo["vortex"] + windStep * (windDone + 0.5f))
            {
                windDone++;
                Strike(Heart, combo["vortexRadius"], combo["windDamage"], -600f, 0.5f, false);
            }

            // Spawns the grind effect a second time, once, 0.2 s after ignite.
            if (!rekindled && fixedAge >= combo["ignite"] + 0.2f)
            {
                rekindled = true;
                Spawn(NarutoAssets.shurikenGrindEffect, Heart, combo["vortexRadius"]);
            }

            // Same midpoint scheme as the wind hits, spread between ignite and burst.
            int fires = Mathf.Max(1, Mathf.RoundToInt(combo["fireTicks"]));
            float fireStep = (combo["burst"] - combo["ignite"]) / fires;
            while (fireDone < fires && fixedAge >= combo["ignite"] + fireStep * (fireDone + 0.5f))
            {
                fireDone++;
                Strike(Heart, combo["vortexRadius"], combo["fireDamage"], -600f, 0.5f, false);
            }

            if (Passed("burst")) Burst();
        }

        void Wind()
        {
            // The gesture's rate scales with the throw-to-release gap. Example: a gap of 0.6 gives
            // 2, passed on as 3.2.
            float speed = (combo["release"] - combo["throw"]) / 0.3f;
            PlayCrossfade("Gesture, Override", "Throw", "ThrowBomb.playbackRate", speed * 1.6f, 0.05f);

            Transform palm = FindModelChild("PalmL");
            if (palm && NarutoAssets.shurikenHandPrefab)
            {
                // Parented to the palm at its origin but given identity world rotation.
                held = UnityEngine.Object.Instantiate(NarutoAssets.shurikenHandPrefab, palm);
                held.transform.localPosition = Vector3.zero;
                held.transform.rotation = Quaternion.identity;
            }
            RoR2.Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Throw, 1f, true);
        }

        void Release()
        {
            released = true;

            // Falls back to a point above the body's core when no hand shuriken was spawned.
            Vector3 origin = held ? held.transform.position : characterBody.corePosition + Vector3.up;
            if (held) UnityEngine.Object.Destroy(held);

            GameObject prefab = NarutoAssets.LoadPrefab("NarutoSixPathsShuriken");
            if (prefab)
            {
                GameObject shuriken = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.identity);
                // Flies to Heart over the release-to-vortex interval, so it arrives as the vortex
                // starts.
                Components.StraightFlight.Begin(shuriken, Heart, combo["vortex"] - combo["release"]);
            }
            RoR2.Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
        }

        void Vortex()
        {
            Spawn(NarutoAssets.shurikenGrindEffect, Heart, combo["vortexRadius"]);
            RoR2.Util.PlaySound(NarutoSounds.shurikenGrind, gameObject);
            // Shake lasts from vortex until ignite.
            Shake(target, 1.5f, combo["ignite"] - combo["vortex"], combo.radius * 3.0f);
        }

        void Burst()
        {
            FinalStrike(2500f);
            Spawn(NarutoAssets.shurikenBlastEffect, Heart, combo.radius * 0.8f);
            Shake(target, 5f, 0.6f, combo.radius * 4.0f);
        }

        public override void OnExit()
        {
            // Covers leaving the state before Release has taken the hand shuriken.
            if (held && !released) UnityEngine.Object.Destroy(held);
            base.OnExit();
        }
    }
}
