/*
 * Three timed combo states built on SixPathsKizunaPart, each reading its phase times and sizes
 * from the combo table by key, so retiming a combo means editing that table rather than this code.
 * FixedUpdate runs the gameplay side: it gates each event on a phase key through Passed, moves the
 * body, deals strikes, and plays sounds and camera shakes. Update runs every frame and places the
 * visual objects (orbs, thrown shuriken, the giant avatar, chakra hands) from the state's age, so
 * motion stays smooth between physics ticks. Every entry point returns early when combo is null,
 * which leaves the state inert.
 */
using System;
using BepInEx.Configuration;
using EntityStates;
using KizunaMod;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using RoR2;
using RoR2.Skills;
using UnityEngine;


namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    /// <summary>
    /// Rises to hover over the target and pulls the orbs into a ring whose points come from
    /// KizunaCombos.EclipseOrb. It deals evenly spaced damage ticks between the close and dark
    /// phases, bursts at burst, then glides down behind the target.
    /// </summary>
    public class EclipseNaruto : SixPathsKizunaPart
    {
        /// <summary>
        /// Used both as the scale passed to TakeOrbs and as the size of the recurring awaken pulse.
        /// </summary>
        private const float orbSize = 3.2f;

        /// <summary>
        /// Scale multiplier the orbs reach once swell hits 1 at the dark phase.
        /// </summary>
        private const float sunSize = 1.8f;

        /// <summary>
        /// Arc height handed to KizunaPart.Arc for the climb from riseFrom to Over.
        /// </summary>
        private const float riseArc = 1.5f;

        private const float pulseInterval = 0.55f;

        /// <summary>
        /// First set from Arrive in OnEnter, then replaced at rise by the real foot position so the
        /// arc starts where the body actually is.
        /// </summary>
        private Vector3 riseFrom;

        /// <summary>
        /// Rewritten every tick while hovering, so the descent starts from the last hover position.
        /// </summary>
        private Vector3 descendFrom;

        /// <summary>
        /// Gates the orb motion in Update; true from Ring until Burst returns the orbs.
        /// </summary>
        private bool ringed;

        /// <summary>
        /// Set by Burst to stop the awaken pulses.
        /// </summary>
        private bool burst;

        /// <summary>
        /// Number of damage ticks, clamped to at least 1 in OnEnter.
        /// </summary>
        private int ticks;

        private int ticksDone;

        /// <summary>
        /// fixedAge at which the next awaken pulse may spawn.
        /// </summary>
        private float nextPulse;

        /// <summary>
        /// Per-orb start positions and scales captured by Ring, sized for up to nine orbs; only
        /// indices that held an orb are written or read.
        /// </summary>
        private readonly Vector3[] leftFrom = new Vector3[9];

        private readonly Vector3[] ownSize = new Vector3[9];

        /// <summary>
        /// Hover point, hoverHeight above the target.
        /// </summary>
        private Vector3 Over
        {
            get { return target + Vector3.up * combo["hoverHeight"]; }
        }

        /// <summary>
        /// Centre of the burst effects, sunHeight above the target.
        /// </summary>
        private Vector3 Sun
        {
            get { return target + Vector3.up * combo["sunHeight"]; }
        }


        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null)
            {
                return;
            }
            // The floor of 1 keeps the tick step below from dividing by zero, e.g. a ticks value
            // of 0.4 rounds to 0 and becomes 1.
            ticks = Mathf.Max(1, Mathf.RoundToInt(combo["ticks"]));
            riseFrom = Arrive(Frame(-combo["standSide"], -combo["standDistance"], 0f), 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null)
            {
                return;
            }
            // Marks the body floating and restarts the arc from the current feet; the pose's
            // playback is stretched over the rise-to-burst span.
            if (Passed("rise"))
            {
                floating = true;
                riseFrom = characterBody.footPosition;
                PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate", combo["burst"] - combo["rise"], 0.1f);
                Util.PlaySound(NarutoSounds.ogiCast, gameObject);
                StormVoice.Say(gameObject, NarutoVoiceLines.Ogi, 1f, true);
            }
            if (Passed("orbs"))
            {
                Ring();
            }
            // Tick spacing over close..dark, e.g. close 1, dark 3, ticks 4 gives step 0.5 and
            // ticks at fixedAge 1.35, 1.85, 2.35 and 2.85.
            float step = (combo["dark"] - combo["close"]) / ticks;
            // A while loop rather than an if, so several deadlines crossed in one slow tick are
            // all dealt; the pre-increment hands Tick a 1-based index.
            while (ticksDone < ticks && fixedAge >= combo["close"] + step * (ticksDone + 0.7f))
            {
                Tick(++ticksDone);
            }
            if (Passed("burst"))
            {
                Burst();
            }
            // Pulses only after the climb ends and before the burst, at most every 0.55 s.
            if (!burst && fixedAge >= combo["rise"] + combo["riseTime"] && fixedAge >= nextPulse)
            {
                nextPulse = fixedAge + pulseInterval;
                Spawn(NarutoAssets.awakenEffect, characterBody.corePosition, orbSize);
            }
            float riseEnd = combo["rise"] + combo["riseTime"];
            float flyOut = combo["burst"] + 0.25f;
            // Movement phases: hold before rise, follow the arc for riseTime, hover at Over until
            // 0.25 s after burst, then descend.
            if (fixedAge < combo["rise"])
            {
                Hold();
            }
            else if (fixedAge < riseEnd)
            {
                Track(KizunaPart.Arc(riseFrom, Over, (fixedAge - combo["rise"]) / combo["riseTime"], riseArc), 150f);
            }
            else if (fixedAge < flyOut)
            {
                Track(Over, 150f);
                descendFrom = characterBody.footPosition;
            }
            else
            {
                // Eases from descendFrom to a ground point 6 units behind the target on the stand
                // side, lifted 0.2. The span is the remaining duration less 0.1, floored at 0.1 so
                // a short duration never divides by zero, e.g. duration 5 with burst 4 gives
                // flyOut 4.25 and a 0.65 s glide.
                Track(Vector3.Lerp(descendFrom, Kizuna.Ground(Frame(-combo["standSide"], -6f, 0f), 3f, 12f) + Vector3.up * 0.2f,
                    Mathf.SmoothStep(0f, 1f, (fixedAge - flyOut) / Mathf.Max(0.1f, combo.duration - 0.1f - flyOut))), 150f);
            }
            Face(forward);
        }

        /// <summary>
        /// Claims the orbs and records each one's position and scale for Update to lerp from,
        /// publishing its transform under "Orb" plus its index.
        /// </summary>
        private void Ring()
        {
            ringed = true;
            TakeOrbs(orbSize);
            for (int o = 0; o < orbs.Length; o++)
            {
                if (orbs[o])
                {
                    leftFrom[o] = orbs[o].transform.position;
                    ownSize[o] = orbs[o].transform.localScale;
                    Kizuna.Publish(gameObject, "Orb" + o, orbs[o].transform);
                }
            }
        }

        public override void Update()
        {
            base.Update();
            if (combo == null || !ringed)
            {
                return;
            }
            // fly eases 0 to 1 from orbs until 0.05 s before ignite; swell rises linearly over the
            // 0.3 s ending at dark, e.g. dark 3 gives 0 at 2.7 and 1 at 3.0.
            float fly = Mathf.SmoothStep(0f, 1f, (age - combo["orbs"]) / Mathf.Max(0.1f, combo["ignite"] - combo["orbs"] - 0.05f));
            float swell = Mathf.Clamp01((age - combo["dark"] + 0.3f) / 0.3f);
            for (int o = 0; o < orbs.Length; o++)
            {
                if (!orbs[o])
                {
                    continue;
                }
                // Ring point for this orb, with time measured from close, so it is negative before
                // close.
                Vector3 heart = KizunaCombos.EclipseOrb(combo, target, forward, o, age - combo["close"]);
                // Lerping from the captured start toward a point that keeps moving makes the orbs
                // converge onto the turning ring rather than a fixed spot.
                orbs[o].transform.position = Vector3.Lerp(leftFrom[o], heart, fly);
                orbs[o].transform.localScale = ownSize[o] * Mathf.Lerp(1f, sunSize, swell);
            }
        }

        /// <summary>
        /// The strike radius shrinks as the ticks progress, e.g. ringRadius 8 gives 10 at the first
        /// tick and 5 at dark. Only odd indices (the 1st, 3rd and so on) play the hit sound.
        /// </summary>
        private void Tick(int index)
        {
            float span = Mathf.Clamp01((fixedAge - combo["close"]) / Mathf.Max(0.1f, combo["dark"] - combo["close"]));
            float radius = Mathf.Lerp(combo["ringRadius"], 3f, span) + 2f;
            if (index % 2 == 1)
            {
                Util.PlaySound(NarutoSounds.orbHit, gameObject);
            }
            Strike(target + Vector3.up, radius, combo["tickDamage"], -750f, 0.5f, false);
        }

        /// <summary>
        /// Orbs are returned and ringed cleared together, so Update stops positioning orbs this
        /// state no longer holds.
        /// </summary>
        private void Burst()
        {
            burst = true;
            ReturnOrbs();
            ringed = false;
            FinalStrike(1500f);
            Spawn(NarutoAssets.giantBurstGoldEffect, Sun, combo.radius * 0.85f);
            Spawn(NarutoAssets.giantBurstDarkEffect, Sun, combo.radius * 0.5f);
            Shake(target, 5.5f, 0.6f, combo.radius * 4f);
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.3f);
        }
    }


    /// <summary>
    /// Summons a giant avatar behind the user that climbs out of the ground holding a gold and a
    /// dark shuriken between its hand bones. It throws them in bowed arcs to a point above the
    /// target, grinds them around that point with repeated strikes, then detonates them and fades
    /// the avatar.
    /// </summary>
    public class IndraAshuraNaruto : SixPathsKizunaPart
    {
        /// <summary>
        /// Prefix joined with the hand bone names searched in Rise; it must match the prefab's bone
        /// names exactly, trailing space included.
        /// </summary>
        private const string bones = "5nrv01t0 ";

        /// <summary>
        /// Seconds the avatar takes to climb up and fade in.
        /// </summary>
        private const float riseTime = 0.55f;

        /// <summary>
        /// Depth, times scale, below avatarSpot where the avatar spawns; also the probe height for
        /// the ground point and the fallback shuriken height.
        /// </summary>
        private const float riseFrom = 6f;

        /// <summary>
        /// Length of the Form clip; dividing it by the rise window sets a playback speed that ends
        /// Form at charge.
        /// </summary>
        private const float formLength = 1.5f;

        private const float shurikenLift = 0.9f;

        private const float shurikenSize = 1.25f;

        private const float flightHeight = 1.5f;

        /// <summary>
        /// Sideways bow for the gold blade and upward bow for the dark one during flight, before
        /// scaling.
        /// </summary>
        private const float swingOut = 9f;

        private const float swingUp = 8f;

        /// <summary>
        /// Grind orbit radius shrinks from grindFrom to grindTo while the blades turn grindTurns
        /// times per second and grow to grindGrowth times full size.
        /// </summary>
        private const float grindFrom = 3.5f;

        private const float grindTo = 0.8f;

        private const float grindTurns = 1.6f;

        private const float grindGrowth = 1.35f;

        private static readonly int intensityId = Shader.PropertyToID("_Intensity");

        private GameObject avatar;

        private Animator avatarAnimator;

        private Renderer[] renderers;

        private MaterialPropertyBlock block;

        private Vector3 avatarSpot;

        private float scale;

        /// <summary>
        /// Negative until Rise runs, which keeps Update from animating an avatar that has not
        /// risen.
        /// </summary>
        private float risenAt = -1f;

        private bool held;

        private bool faded;

        private bool loosed;

        private bool landed;

        /// <summary>
        /// Grind strikes dealt so far; sets the next grind deadline.
        /// </summary>
        private int grinds;

        /// <summary>
        /// Three bones per hand: index 0 has no suffix, 1 ends in " f", 2 in " b".
        /// </summary>
        private readonly Transform[] rightHands = new Transform[3];

        private readonly Transform[] leftHands = new Transform[3];

        private readonly GameObject[] shuriken = new GameObject[2];

        private readonly Vector3[] loosedFrom = new Vector3[2];

        /// <summary>
        /// Blade scale captured at charge, or at loose as a fallback; zero means never captured,
        /// and grind growth is then skipped.
        /// </summary>
        private readonly Vector3[] fullSize = new Vector3[2];

        private Vector3 Heart
        {
            // Meeting point of both blades, flightHeight above the target.
            get { return target + Vector3.up * flightHeight; }
        }


        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null)
            {
                return;
            }
            scale = combo["giantScale"];
            Arrive(Frame(-combo["standSide"], -combo["standDistance"], 0f), 0f);
            // The avatar stands further back than the caster by giantBack, on the giant's side,
            // snapped to ground.
            avatarSpot = Kizuna.Ground(Frame(-combo["giantSide"], -combo["standDistance"] - combo["giantBack"], 0f), riseFrom, 12f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null)
            {
                return;
            }
            Hold();
            Face(forward);
            if (Passed("call"))
            {
                Call();
            }
            if (Passed("rise"))
            {
                Rise();
            }
            if (Passed("charge"))
            {
                Charge();
            }
            // Once charge has passed, the animator is returned from the Form rate to normal speed
            // and blended to Hold.
            if (!held && avatarAnimator && fixedAge >= combo["charge"])
            {
                held = true;
                avatarAnimator.speed = 1f;
                avatarAnimator.CrossFadeInFixedTime("Hold", 0.1f);
            }
            if (Passed("loose"))
            {
                Loose();
            }
            if (Passed("impact"))
            {
                Land();
            }
            // One grind per tick at most, every grindInterval after impact until burst, e.g.
            // impact 2 and interval 0.25 give grinds at 2.25, 2.5 and so on.
            if (landed && fixedAge < combo["burst"] && fixedAge >= combo["impact"] + combo["grindInterval"] * (grinds + 1))
            {
                grinds++;
                Grind();
            }
            if (Passed("burst"))
            {
                Last();
            }
            // Fades the avatar out 0.6 s long starting 0.35 s after burst; LetGo clears the
            // avatar, so OnExit's own call then has nothing to fade.
            if (!faded && fixedAge >= combo["burst"] + 0.35f)
            {
                LetGo(0.6f);
            }
        }

        private void Call()
        {
            // The pose playback spans from call to 0.2 s past loose.
            PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate", combo["loose"] - combo["call"] + 0.2f, 0.1f);
            Flare(characterBody.corePosition, 1.4f);
            Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            StormVoice.Say(gameObject, NarutoVoiceLines.Ogi, 1f, true);
        }

        private void Rise()
        {
            // With no prefab, neither the avatar nor the shuriken exist; later steps skip the
            // missing blades and aim at Heart instead.
            if (!NarutoAssets.ashuraPrefab)
            {
                return;
            }
            // Spawned buried riseFrom times scale below its spot, turned to face the target along
            // a levelled direction.
            avatar = UnityEngine.Object.Instantiate(NarutoAssets.ashuraPrefab, avatarSpot - Vector3.up * riseFrom * scale, Quaternion.LookRotation(Kizuna.Level(target - avatarSpot, forward)));
            avatar.transform.localScale = Vector3.one * scale;
            avatarAnimator = avatar.GetComponentInChildren<Animator>();
            renderers = avatar.GetComponentsInChildren<Renderer>(true);
            block = new MaterialPropertyBlock();
            // Searches inactive children too; a hand bone that is not found stays null and Between
            // skips it.
            foreach (Transform bone in avatar.GetComponentsInChildren<Transform>(true))
            {
                for (int f = 0; f < rightHands.Length; f++)
                {
                    string half = f == 1 ? " f" : (f == 0 ? "" : " b");
                    if (bone.name == bones + "r hand" + half)
                    {
                        rightHands[f] = bone;
                    }
                    else if (bone.name == bones + "l hand" + half)
                    {
                        leftHands[f] = bone;
                    }
                }
            }
            // Rise window floored at 0.4 s, e.g. a 0.75 s gap from rise to charge gives animator
            // speed 1.5 / 0.75 = 2.
            float rising = Mathf.Max(0.4f, combo["charge"] - combo["rise"]);
            if (avatarAnimator)
            {
                avatarAnimator.speed = formLength / rising;
                avatarAnimator.Play("Form", 0, 0f);
            }
            risenAt = age;
            // Starts the avatar invisible; Update raises the intensity to 1 over riseTime.
            Fade(0f);
            shuriken[0] = Shuriken(NarutoAssets.giantShurikenGoldPrefab, Between(rightHands), shurikenSize * scale, rising);
            shuriken[1] = Shuriken(NarutoAssets.giantShurikenDarkPrefab, Between(leftHands), shurikenSize * scale, rising);
            Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            Shake(avatarSpot, 2f, 0.85f, 60f);
        }

        /// <summary>
        /// Averages whichever hand bones exist and lifts the result by shurikenLift times scale,
        /// e.g. 3.6 at scale 4. With no bones it falls back to the spot's full-rise height.
        /// </summary>
        private Vector3 Between(Transform[] hands)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Transform hand in hands)
            {
                if (hand)
                {
                    sum += hand.position;
                    n++;
                }
            }
            return n > 0 ? sum / n + Vector3.up * shurikenLift * scale : avatarSpot + Vector3.up * riseFrom * scale;
        }

        /// <summary>
        /// Any GrowIn is finished and removed so it stops changing the scale, which is then
        /// recorded as the blade's full size.
        /// </summary>
        private void Charge()
        {
            for (int f = 0; f < shuriken.Length; f++)
            {
                if (!shuriken[f])
                {
                    continue;
                }
                GrowIn grow = shuriken[f].GetComponent<GrowIn>();
                if (grow)
                {
                    grow.Finish();
                    UnityEngine.Object.Destroy(grow);
                }
                fullSize[f] = shuriken[f].transform.localScale;
                Flare(shuriken[f].transform.position, 2.2f * scale);
            }
            Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            Shake(avatarSpot, 1.5f, 0.4f, 60f);
        }

        private void Loose()
        {
            loosed = true;
            if (avatarAnimator)
            {
                avatarAnimator.speed = 1f;
                avatarAnimator.CrossFadeInFixedTime("Throw", 0.05f);
            }
            for (int f = 0; f < shuriken.Length; f++)
            {
                if (!shuriken[f])
                {
                    continue;
                }
                loosedFrom[f] = shuriken[f].transform.position;
                // Fallback for a blade whose size Charge did not record.
                if (fullSize[f] == Vector3.zero)
                {
                    fullSize[f] = shuriken[f].transform.localScale;
                }
            }
            PlayCrossfade("Gesture, Override", "Throw", "ThrowBomb.playbackRate", 0.7f, 0.05f);
            Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
            StormVoice.Say(gameObject, NarutoVoiceLines.Throw, 1f, true);
        }

        /// <summary>
        /// Strike runs once per blade, both times centred on Heart, so the area is struck twice
        /// even when a blade is missing.
        /// </summary>
        private void Land()
        {
            landed = true;
            for (int f = 0; f < shuriken.Length; f++)
            {
                Vector3 at = shuriken[f] ? shuriken[f].transform.position : Heart;
                Spawn(f == 0 ? NarutoAssets.giantBurstGoldEffect : NarutoAssets.giantBurstDarkEffect, at, combo["shurikenRadius"] * 0.7f);
                Strike(Heart, combo["shurikenRadius"], combo["shurikenDamage"], 600f, 1f, true);
            }
            Shake(target, 4f, 0.4f, combo.radius * 4f);
        }

        /// <summary>
        /// Each grind strike follows the blade's current orbit position at 0.6 of the shuriken
        /// radius, or uses Heart if the blade is gone.
        /// </summary>
        private void Grind()
        {
            for (int f = 0; f < shuriken.Length; f++)
            {
                Vector3 at = shuriken[f] ? shuriken[f].transform.position : Heart;
                Strike(at, combo["shurikenRadius"] * 0.6f, combo["grindDamage"], -300f, 0.5f, false);
            }
            Shake(target, 1.2f, 0.2f, combo.radius * 3f);
        }

        /// <summary>
        /// Blades are destroyed and nulled so Update and Grind stop using them.
        /// </summary>
        private void Last()
        {
            for (int f = 0; f < shuriken.Length; f++)
            {
                if (shuriken[f])
                {
                    UnityEngine.Object.Destroy(shuriken[f]);
                }
                shuriken[f] = null;
            }
            FinalStrike(2500f);
            Spawn(NarutoAssets.giantBurstGoldEffect, Heart, combo.radius * shurikenLift);
            Spawn(NarutoAssets.giantBurstDarkEffect, Heart + Vector3.up * 2f, combo.radius * 0.6f);
            Spawn(NarutoAssets.awakenEffect, Heart, combo.radius * 0.5f);
            Shake(target, 6f, 0.7f, combo.radius * 5f);
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.3f);
        }

        public override void Update()
        {
            base.Update();
            if (combo == null)
            {
                return;
            }
            if (avatar && risenAt >= 0f)
            {
                // Depth falls with (1 - opened) squared, so the climb is fast at first and slows
                // near the top, e.g. at opened 0.5 a quarter of the depth remains.
                float opened = Mathf.Clamp01((age - risenAt) / riseTime);
                avatar.transform.position = avatarSpot - Vector3.up * riseFrom * scale * (1f - opened) * (1f - opened);
                // Intensity is pushed only until 0.1 s after the climb, then left at its last
                // value.
                if (age - risenAt <= riseTime + 0.1f)
                {
                    Fade(opened);
                }
            }
            for (int f = 0; f < shuriken.Length; f++)
            {
                if (!shuriken[f])
                {
                    continue;
                }
                Transform blade = shuriken[f].transform;
                if (!loosed)
                {
                    // Before the throw the blades follow the hands every frame.
                    blade.position = Between(f == 0 ? rightHands : leftHands);
                }
                else if (age < combo["impact"])
                {
                    // k mixes 35% smoothstep with 65% linear, and arch = 4k(1 - k) peaks at 1 when
                    // k is 0.5. At that point the gold blade bows 9 × 0.6 × scale to the left and
                    // the dark one bows upward by 8 × 0.6 × scale.
                    float leg = Mathf.Clamp01((age - combo["loose"]) / Mathf.Max(0.05f, combo["impact"] - combo["loose"]));
                    float k = leg * leg * (3f - 2f * leg) * 0.35f + leg * 0.65f;
                    float arch = 4f * k * (1f - k);
                    Vector3 out_dir = f == 0 ? -right * swingOut : Vector3.up * swingUp;
                    blade.position = Vector3.Lerp(loosedFrom[f], Heart, k) + out_dir * arch * scale * 0.6f;
                }
                else
                {
                    // After impact the blades orbit Heart 180 degrees apart; the radius narrows
                    // with t squared, they bob 0.6 twice per turn, and they scale up toward
                    // grindGrowth.
                    float t = Mathf.Clamp01((age - combo["impact"]) / Mathf.Max(0.1f, combo["burst"] - combo["impact"]));
                    float angle = (f == 0 ? 0f : 180f) + 360f * grindTurns * (age - combo["impact"]);
                    Vector3 orbit = Quaternion.AngleAxis(angle, Vector3.up) * right * Mathf.Lerp(grindFrom, grindTo, t * t);
                    blade.position = Heart + orbit + Vector3.up * 0.6f * Mathf.Sin(angle * Mathf.Deg2Rad * 2f);
                    if (fullSize[f] != Vector3.zero)
                    {
                        blade.localScale = fullSize[f] * Mathf.Lerp(1f, grindGrowth, t);
                    }
                }
            }
        }

        /// <summary>
        /// Sets _Intensity through a property block on every mesh-type renderer, skipping particle
        /// and line renderers.
        /// </summary>
        private void Fade(float intensity)
        {
            if (renderers == null)
            {
                return;
            }
            block.SetFloat(intensityId, intensity);
            foreach (Renderer shell in renderers)
            {
                if (shell && !(shell is ParticleSystemRenderer) && !(shell is LineRenderer))
                {
                    shell.SetPropertyBlock(block);
                }
            }
        }

        /// <summary>
        /// Hands the avatar to SceneryFade and drops both references, so later calls fade nothing.
        /// </summary>
        private void LetGo(float seconds)
        {
            faded = true;
            if (avatar)
            {
                SceneryFade.Begin(avatar, seconds);
            }
            avatar = null;
            avatarAnimator = null;
        }

        public override void OnExit()
        {
            LetGo(0.3f);
            for (int f = 0; f < shuriken.Length; f++)
            {
                if (shuriken[f])
                {
                    UnityEngine.Object.Destroy(shuriken[f]);
                }
            }
            base.OnExit();
        }
    }


    /// <summary>
    /// Hovers the caster at a side spot while driving two ChakraArms hands each frame. The hands
    /// grow out of the shoulders, deliver three alternating palm blows onto precomputed spots, then
    /// rise together and drag down in a hammer slam before shrinking back.
    /// </summary>
    public class KuramaKumiteNaruto : SixPathsKizunaPart
    {
        /// <summary>
        /// Seconds for a hand to grow from its shoulder to its rest point.
        /// </summary>
        private const float reachTime = 0.45f;

        /// <summary>
        /// How far before a blow's key time its hand starts lifting.
        /// </summary>
        private const float riseLead = 0.3f;

        /// <summary>
        /// Drop time of a blow or of the hammer; HitTime adds it so damage lands as the hand
        /// arrives.
        /// </summary>
        private const float fallTime = 0.12f;

        private const float downTime = 0.18f;

        private const float backTime = 0.3f;

        /// <summary>
        /// Hammer lift as a multiple of raise, and the gap between the two hands as a fraction of
        /// hand size.
        /// </summary>
        private const float hammerHigh = 1.25f;

        private const float hammerGap = 0.13f;

        /// <summary>
        /// Time the hammer stays down after slam before the hands shrink over shrinkTime.
        /// </summary>
        private const float hammerHold = 0.35f;

        private const float shrinkTime = 0.5f;

        /// <summary>
        /// Rest offsets from sage: height as a fraction of raise, sideways distance and distance
        /// back.
        /// </summary>
        private const float restHigh = 0.75f;

        private const float restSide = 2.6f;

        private const float restBack = 1f;

        private NarutoSixPathsMod.Survivors.NarutoSixPaths.Components.ChakraArms arms;

        /// <summary>
        /// Ground spots from KizunaCombos.KumiteHandSpot; the blows use the first three.
        /// </summary>
        private readonly Vector3[] spots = new Vector3[4];

        private readonly string[] blows = { "blow1", "blow2", "blow3" };

        /// <summary>
        /// Per-blow flag so each blow's damage is dealt once.
        /// </summary>
        private readonly bool[] struck = new bool[3];

        private Vector3 stand;

        /// <summary>
        /// Ground point on the sage side that anchors the hands' rest positions.
        /// </summary>
        private Vector3 sage;


        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null)
            {
                return;
            }
            stand = Arrive(Frame(combo["sixSide"], -combo["sixBack"], 0f), combo["hover"]);
            sage = Kizuna.Ground(Frame(combo["sageSide"], -combo["sageStand"], 0f), 3f, 6f);
            for (int k = 0; k < spots.Length; k++)
            {
                spots[k] = KizunaCombos.KumiteHandSpot(combo, target, forward, k);
            }
        }

        /// <summary>
        /// Blows 0 and 2 use arm 0; blow 1 uses arm 1.
        /// </summary>
        private static int ArmOf(int blow)
        {
            return blow == 1 ? 1 : 0;
        }

        /// <summary>
        /// Matches the end of the drop in Pose, e.g. blow key 2.0 with landDelay 0.3 hits at 2.42.
        /// </summary>
        private float HitTime(int blow)
        {
            return combo[blows[blow]] + combo["landDelay"] + fallTime;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null)
            {
                return;
            }
            Track(stand, 40f);
            Face(forward);
            if (Passed("gather"))
            {
                PlayCrossfade("Gesture, Override", "OgiCast", "ThrowBomb.playbackRate", combo["arms"] - combo["gather"] + 0.4f, 0.1f);
                Flare(characterBody.corePosition, 1.4f);
                Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            }
            if (Passed("arms"))
            {
                Arms();
            }
            for (int blow = 0; blow < struck.Length; blow++)
            {
                if (!struck[blow] && fixedAge >= HitTime(blow))
                {
                    struck[blow] = true;
                    HandDown(blow);
                }
                if (Passed(blows[blow]))
                {
                    PlayCrossfade("Gesture, Override", "Throw", "ThrowBomb.playbackRate", 0.55f, 0.05f);
                }
            }
            if (Passed("hammer"))
            {
                PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate", combo["slam"] - combo["hammer"] + 0.6f, 0.08f);
                StormVoice.Say(gameObject, NarutoVoiceLines.Finisher, 1f, true);
            }
            if (Passed("slam"))
            {
                Slam();
            }
        }

        private void Arms()
        {
            arms = NarutoSixPathsMod.Survivors.NarutoSixPaths.Components.ChakraArms.BeginDriven(gameObject);
            Flare(characterBody.corePosition, 1.8f);
            Util.PlaySound(NarutoSounds.armSwing, gameObject);
            StormVoice.Say(gameObject, NarutoVoiceLines.Ogi, 1f, true);
            Shake(characterBody.corePosition, 2f, 0.3f, 30f);
        }

        private void HandDown(int blow)
        {
            Vector3 at = spots[blow];
            Strike(at + Vector3.up, combo["handRadius"], combo["handDamage"], 1200f, 1f, false);
            Spawn(NarutoAssets.hammerBurstEffect, at, combo["handRadius"] * 0.6f);
            Util.PlaySound(NarutoSounds.armHit, gameObject);
            StormVoice.Say(gameObject, NarutoVoiceLines.Grunt, 0.6f, false);
            Shake(at, 3f, 0.3f, combo.radius * 3f);
        }

        private void Slam()
        {
            FinalStrike(2500f);
            Spawn(NarutoAssets.hammerBurstEffect, target, combo.radius * 0.7f);
            Spawn(NarutoAssets.giantBurstGoldEffect, target + Vector3.up, combo.radius * 0.5f);
            Util.PlaySound(NarutoSounds.armHit, gameObject);
            Util.PlaySound(NarutoSounds.shurikenBlast, gameObject);
            Shake(target, 6f, 0.6f, combo.radius * 4f);
        }

        private Vector3 Rest(int i)
        {
            return sage + Vector3.up * (combo["raise"] * restHigh) + right * ((i == 0 ? -1f : 1f) * restSide) - forward * restBack;
        }

        private static float Ease(float k)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(k));
        }

        /// <summary>
        /// Picks one pose by priority: forming, then hammer once age reaches the hammer key, then
        /// this arm's active blow, otherwise rest. The defaults set first are the rest pose.
        /// </summary>
        private void Pose(int i, out Vector3 wrist, out Vector3 fingers, out Vector3 palm, out float size)
        {
            float time = age;
            float full = combo["handSize"];
            Vector3 rest = Rest(i);
            Vector3 knuckles = (Vector3.up + forward * 0.3f).normalized;
            wrist = rest;
            fingers = knuckles;
            palm = forward;
            size = full;
            // Hand grows from its shoulder, or the body core if the arms are missing, scaling from
            // 0.3 to full over reachTime.
            float forming = (time - combo["arms"]) / reachTime;
            if (forming < 1f)
            {
                Vector3 shoulder = arms ? arms.Shoulder(i) : characterBody.corePosition;
                wrist = Vector3.Lerp(shoulder, rest, Ease(forming));
                size = Mathf.Lerp(0.3f, full, Ease(forming));
                return;
            }
            float hold = combo["hammer"];
            float fall = combo["slam"];
            // Hammer stage: rise until fallTime before slam, drop quadratically to one unit above
            // the target, hold hammerHold, then shrink to 0.1 toward the shoulder.
            if (time >= hold)
            {
                // The hands are set on opposite sides of the target, offset by hand size times
                // hammerGap.
                Vector3 outward = right * (i == 0 ? 1f : -1f);
                Vector3 raised = target + Vector3.up * (combo["raise"] * hammerHigh) - outward * (full * hammerGap);
                Vector3 dragged = target + Vector3.up - outward * (full * hammerGap);
                Vector3 thrown = (Vector3.up + forward * 0.4f).normalized;
                if (time < fall - fallTime)
                {
                    float rising = Ease((time - hold) / Mathf.Max(0.05f, fall - fallTime - hold));
                    wrist = Vector3.Lerp(rest, raised, rising);
                    fingers = Vector3.Slerp(knuckles, thrown, rising);
                    palm = Vector3.Slerp(forward, outward, rising);
                    size = full * Mathf.Lerp(1f, 1.15f, rising);
                    return;
                }
                if (time < fall + hammerHold)
                {
                    float away = Mathf.Clamp01((time - (fall - fallTime)) / fallTime);
                    wrist = Vector3.Lerp(raised, dragged, away * away);
                    fingers = thrown;
                    palm = outward;
                    size = full * 1.15f;
                    return;
                }
                float sinking = Ease((time - fall - hammerHold) / shrinkTime);
                Vector3 back = arms ? arms.Shoulder(i) : characterBody.corePosition;
                wrist = Vector3.Lerp(dragged, back, sinking);
                fingers = thrown;
                palm = outward;
                size = Mathf.Lerp(full * 1.15f, 0.1f, sinking);
                return;
            }
            // Blow window, e.g. key 2 and landDelay 0.3: lift 1.7 to 2.3, drop to 0.6 above the
            // spot by 2.42, press until 2.6, return by 2.9. Outside the window the loop moves on.
            for (int b = 0; b < struck.Length; b++)
            {
                if (ArmOf(b) != i)
                {
                    continue;
                }
                float leg = combo[blows[b]] + combo["landDelay"];
                float grow = combo[blows[b]] - riseLead;
                float down = leg + fallTime;
                float back = down + downTime;
                if (time < grow || time >= back + backTime)
                {
                    continue;
                }
                Vector3 opponent = spots[b];
                Vector3 raised = opponent + Vector3.up * combo["raise"];
                Vector3 knuckle = opponent + Vector3.up * 0.6f;
                if (time < leg)
                {
                    float lifting = Ease((time - grow) / (leg - grow));
                    wrist = Vector3.Lerp(rest, raised, lifting);
                    fingers = Vector3.Slerp(knuckles, forward, lifting);
                    palm = Vector3.Slerp(forward, Vector3.down, lifting);
                    return;
                }
                if (time < down)
                {
                    float swing = (time - leg) / fallTime;
                    wrist = Vector3.Lerp(raised, knuckle, swing * swing);
                    fingers = forward;
                    palm = Vector3.down;
                    return;
                }
                if (time < back)
                {
                    wrist = knuckle;
                    fingers = forward;
                    palm = Vector3.down;
                    return;
                }
                float fading = Ease((time - back) / backTime);
                wrist = Vector3.Lerp(knuckle, rest, fading);
                fingers = Vector3.Slerp(forward, knuckles, fading);
                palm = Vector3.Slerp(Vector3.down, forward, fading);
                return;
            }
        }

        /// <summary>
        /// Poses both hands every frame, but only while driven arms exist.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (combo == null || !arms)
            {
                return;
            }
            for (int i = 0; i < 2; i++)
            {
                Vector3 wrist;
                Vector3 fingers;
                Vector3 palm;
                float size;
                Pose(i, out wrist, out fingers, out palm, out size);
                arms.Drive(i, wrist, fingers, palm, size);
            }
        }

        /// <summary>
        /// Releases the driven arms before the base exit.
        /// </summary>
        public override void OnExit()
        {
            if (arms)
            {
                arms.End();
            }
            arms = null;
            base.OnExit();
        }
    }
}
