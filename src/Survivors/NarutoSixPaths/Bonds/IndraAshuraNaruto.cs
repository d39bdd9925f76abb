/*
 * Runs one timed combo part in which a giant avatar prefab rises from below a ground point behind
 * Naruto and fades in. It forms two shuriken between its hands, throws them at the target, grinds
 * them around it, and ends with a final strike before the avatar fades. FixedUpdate fires each
 * stage once through Passed on the call, rise, charge, loose, impact and burst keys, and counts
 * grind hits. Update moves the avatar and shuriken every frame: the shuriken follow the hands
 * until loosed, fly a bowed path until impact, then orbit and grow until burst. Rise and Charge
 * fill the bone, renderer and size fields read later, and OnExit destroys leftover shuriken and
 * starts the avatar fade.
 */
using KizunaMod;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    // Naruto calls up the giant Ashura avatar behind him, and it forms a gold and a dark shuriken between
    // its hands. The avatar throws both at the enemy, where they grind around it and grow. A final burst
    // follows, and then the avatar fades away.
    public class IndraAshuraNaruto : SixPathsKizunaPart
    {
        /// <summary>
        /// Prefix joined with "r hand"/"l hand" and a suffix to match bone names in Rise.
        /// </summary>
        const string bones = "5nrv01t0 ";
        const float riseTime = 0.55f;
        /// <summary>
        /// Depth below avatarSpot, multiplied by scale, where the avatar spawns before rising.
        /// </summary>
        const float riseFrom = 6f;
        /// <summary>
        /// Length of the Form clip. Rise sets the animator speed to formLength / form so the clip
        /// ends at charge: a 0.75 s form gives speed 2.
        /// </summary>
        const float formLength = 1.5f;
        const float shurikenLift = 0.9f;
        const float shurikenSize = 1.25f;
        const float flightHeight = 1.5f;
        const float swingOut = 9f;
        const float swingUp = 8f;
        const float grindFrom = 3.5f;
        const float grindTo = 0.8f;
        /// <summary>
        /// Orbit turns per second while grinding.
        /// </summary>
        const float grindTurns = 1.6f;
        const float grindGrowth = 1.35f;

        static readonly int intensityId = Shader.PropertyToID("_Intensity");

        GameObject avatar;
        Animator avatarAnimator;
        Renderer[] renderers;
        MaterialPropertyBlock block;
        Vector3 avatarSpot;
        float scale;
        bool held;
        bool faded;
        bool loosed;
        bool landed;
        int grinds;
        /// <summary>
        /// A negative value means the avatar has not risen, and Update leaves it alone until then.
        /// </summary>
        float risenAt = -1f;

        readonly Transform[] rightHands = new Transform[3];
        readonly Transform[] leftHands = new Transform[3];
        readonly GameObject[] shuriken = new GameObject[2];
        readonly Vector3[] loosedFrom = new Vector3[2];
        readonly Vector3[] fullSize = new Vector3[2];

        Vector3 Heart { get { return target + Vector3.up * flightHeight; } }

        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null) return;
            scale = combo["giantScale"];
            Arrive(Frame(-combo["standSide"], -combo["standDistance"]), 0f);
            // Ground point behind the stand spot, offset sideways by giantSide and back by
            // giantBack.
            avatarSpot = Kizuna.Ground(Frame(-combo["giantSide"], -combo["standDistance"] - combo["giantBack"]), 6f, 12f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null) return;
            Hold();
            Face(forward);

            if (Passed("call")) Call();
            if (Passed("rise")) Rise();
            if (Passed("charge")) Charge();
            // Once charge time is reached, the animator returns to normal speed after the scaled
            // Form clip and blends into Hold. The held flag keeps this to one time.
            if (!held && avatarAnimator && fixedAge >= combo["charge"])
            {
                held = true;
                avatarAnimator.speed = 1f;
                avatarAnimator.CrossFadeInFixedTime("Hold", 0.1f);
            }
            if (Passed("loose")) Loose();
            if (Passed("impact")) Land();
            // A grind fires at impact + interval × (grinds+1) until burst. With impact 2 and
            // interval 0.3, grinds land at 2.3, 2.6, …, and at most one fires per step.
            if (landed && fixedAge < combo["burst"] && fixedAge >= combo["impact"] + combo["grindInterval"] * (grinds + 1))
            {
                grinds++;
                Grind();
            }
            if (Passed("burst")) Last();
            // The avatar starts a 0.6 s fade 0.35 s after the burst. faded stops it from
            // repeating.
            if (!faded && fixedAge >= combo["burst"] + 0.35f) LetGo(0.6f);
        }

        void Call()
        {
            // The gesture spans from call to loose plus 0.2 s.
            PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate", combo["loose"] - combo["call"] + 0.2f, 0.1f);
            Flare(characterBody.corePosition, 1.4f);
            Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Ogi);
        }

        void Rise()
        {
            // Without the prefab nothing spawns. Later stages fall back to Heart, and Fade does
            // nothing while renderers is null.
            if (!NarutoAssets.ashuraPrefab) return;
            // Spawned sunk below the spot and turned to face the target on a level plane.
            avatar = Object.Instantiate(NarutoAssets.ashuraPrefab, avatarSpot - Vector3.up * riseFrom * scale,
                Quaternion.LookRotation(Kizuna.Level(target - avatarSpot, forward)));
            avatar.transform.localScale = Vector3.one * scale;
            avatarAnimator = avatar.GetComponentInChildren<Animator>();
            renderers = avatar.GetComponentsInChildren<Renderer>(true);
            block = new MaterialPropertyBlock();
            // Index 0 matches the bare hand name, 1 matches " f" and 2 matches " b". A bone that
            // is not found leaves its slot null.
            foreach (Transform bone in avatar.GetComponentsInChildren<Transform>(true))
                for (int k = 0; k < 3; k++)
                {
                    string suffix = k == 0 ? "" : k == 1 ? " f" : " b";
                    if (bone.name == bones + "r hand" + suffix) rightHands[k] = bone;
                    else if (bone.name == bones + "l hand" + suffix) leftHands[k] = bone;
                }

            // The form phase lasts at least 0.4 s.
            float form = Mathf.Max(0.4f, combo["charge"] - combo["rise"]);
            if (avatarAnimator)
            {
                avatarAnimator.speed = formLength / form;
                avatarAnimator.Play("Form", 0, 0f);
            }
            // Starts the rise timing for Update. Fade(0) makes the avatar invisible before Update
            // brightens it.
            risenAt = age;
            Fade(0f);
            // Gold sits at the right hands and dark at the left. Both grow in over the form time.
            shuriken[0] = Shuriken(NarutoAssets.giantShurikenGoldPrefab, Between(rightHands), shurikenSize * scale, form);
            shuriken[1] = Shuriken(NarutoAssets.giantShurikenDarkPrefab, Between(leftHands), shurikenSize * scale, form);
            Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            Shake(avatarSpot, 2f, 0.85f, 60f);
        }

        // Midpoint of the hand bones that were found, lifted a little; over the avatar if none were.
        Vector3 Between(Transform[] hands)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Transform hand in hands)
                if (hand)
                {
                    sum += hand.position;
                    count++;
                }
            // With no hand bones the point is riseFrom × scale above the ground spot.
            if (count <= 0) return avatarSpot + Vector3.up * riseFrom * scale;
            // The average of the found hands is lifted by 0.9 × scale. Hands at heights 10 and 12
            // with scale 1 give 11.9.
            return sum / count + Vector3.up * shurikenLift * scale;
        }

        void Charge()
        {
            for (int i = 0; i < 2; i++)
                if (shuriken[i])
                {
                    // The grow-in is finished and removed so the scale read next is the full one.
                    GrowIn grow = shuriken[i].GetComponent<GrowIn>();
                    if (grow)
                    {
                        grow.Finish();
                        Object.Destroy(grow);
                    }
                    // Baseline for the grind growth in Update.
                    fullSize[i] = shuriken[i].transform.localScale;
                    Flare(shuriken[i].transform.position, 2.2f * scale);
                }
            Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            Shake(avatarSpot, 1.5f, 0.4f, 60f);
        }

        void Loose()
        {
            // Switches Update from following the hands to the flight path.
            loosed = true;
            if (avatarAnimator)
            {
                avatarAnimator.speed = 1f;
                avatarAnimator.CrossFadeInFixedTime("Throw", 0.05f);
            }
            for (int i = 0; i < 2; i++)
                if (shuriken[i])
                {
                    loosedFrom[i] = shuriken[i].transform.position;
                    // Fallback baseline if Charge never captured one.
                    if (fullSize[i] == Vector3.zero) fullSize[i] = shuriken[i].transform.localScale;
                }
            PlayCrossfade("Gesture, Override", "Throw", "ThrowBomb.playbackRate", 0.7f, 0.05f);
            Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Throw);
        }

        void Land()
        {
            landed = true;
            for (int i = 0; i < 2; i++)
            {
                // The burst effect appears at each shuriken. The strike is always at Heart and is
                // repeated once per shuriken, so the target area is hit twice.
                Vector3 at = shuriken[i] ? shuriken[i].transform.position : Heart;
                Spawn(i == 0 ? NarutoAssets.giantBurstGoldEffect : NarutoAssets.giantBurstDarkEffect, at, combo["shurikenRadius"] * 0.7f);
                Strike(Heart, combo["shurikenRadius"], combo["shurikenDamage"], 600f, 1f, true);
            }
            Shake(target, 4f, 0.4f, combo.radius * 4f);
        }

        void Grind()
        {
            for (int i = 0; i < 2; i++)
            {
                Vector3 at = shuriken[i] ? shuriken[i].transform.position : Heart;
                // Each grind hits at both shuriken positions with 0.6 of the shuriken radius.
                Strike(at, combo["shurikenRadius"] * 0.6f, combo["grindDamage"], -300f, 0.5f, false);
            }
            Shake(target, 1.2f, 0.2f, combo.radius * 3f);
        }

        void Last()
        {
            for (int i = 0; i < 2; i++)
            {
                // Nulling the slots makes Update skip them, and OnExit has nothing left to
                // destroy.
                if (shuriken[i]) Object.Destroy(shuriken[i]);
                shuriken[i] = null;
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
            if (combo == null) return;

            if (avatar && risenAt >= 0f)
            {
                // The sinking offset scales with (1−risen)², so the avatar slows as it arrives. At
                // risen 0.5 a quarter of the depth remains.
                float risen = Mathf.Clamp01((age - risenAt) / riseTime);
                avatar.transform.position = avatarSpot - Vector3.up * riseFrom * scale * (1f - risen) * (1f - risen);
                // Fading continues 0.1 s past riseTime so the intensity reaches a full 1.
                if (age - risenAt <= riseTime + 0.1f) Fade(risen);
            }

            for (int i = 0; i < 2; i++)
            {
                if (!shuriken[i]) continue;
                Transform t = shuriken[i].transform;
                if (!loosed)
                    t.position = Between(i == 0 ? rightHands : leftHands);
                else if (age < combo["impact"])
                {
                    // eased blends 35% smoothstep with 65% linear. bow = 4e(1−e) is 0 at both ends
                    // and 1 midway, so at flight 0.5 both eased and bow are 0.5 and 1.
                    float flight = Mathf.Clamp01((age - combo["loose"]) / Mathf.Max(0.05f, combo["impact"] - combo["loose"]));
                    float eased = flight * flight * (3f - 2f * flight) * 0.35f + flight * 0.65f;
                    float bow = 4f * eased * (1f - eased);
                    // The gold shuriken bows out to the left and the dark one bows upward.
                    Vector3 swing = i == 0 ? -right * swingOut : Vector3.up * swingUp;
                    t.position = Vector3.Lerp(loosedFrom[i], Heart, eased) + swing * bow * scale * 0.6f;
                }
                else
                {
                    // grind runs 0→1 from impact to burst. The orbit radius lerps 3.5→0.8 by
                    // grind², so it tightens late: at grind 0.5 the radius is 2.825.
                    float grind = Mathf.Clamp01((age - combo["impact"]) / Mathf.Max(0.1f, combo["burst"] - combo["impact"]));
                    // The two shuriken stay 180° apart and turn 360 × grindTurns degrees per
                    // second.
                    float angle = (i == 0 ? 0f : 180f) + 360f * grindTurns * (age - combo["impact"]);
                    Vector3 offset = Quaternion.AngleAxis(angle, Vector3.up) * right * Mathf.Lerp(grindFrom, grindTo, grind * grind);
                    // A vertical bob of 0.6 completes two cycles per orbit.
                    t.position = Heart + offset + Vector3.up * 0.6f * Mathf.Sin(angle * Mathf.Deg2Rad * 2f);
                    // Scale rises to grindGrowth (1.35×) of the captured size by the burst.
                    if (fullSize[i] != Vector3.zero) t.localScale = fullSize[i] * Mathf.Lerp(1f, grindGrowth, grind);
                }
            }
        }

        void Fade(float intensity)
        {
            if (renderers == null) return;
            block.SetFloat(intensityId, intensity);
            foreach (Renderer r in renderers)
                if (r && !(r is ParticleSystemRenderer) && !(r is LineRenderer)) r.SetPropertyBlock(block);
        }

        void LetGo(float seconds)
        {
            // Clearing avatar stops Update from moving it. When OnExit calls this again after a
            // fade has begun, no second fade starts.
            faded = true;
            if (avatar) SceneryFade.Begin(avatar, seconds);
            avatar = null;
            avatarAnimator = null;
        }

        public override void OnExit()
        {
            LetGo(0.3f);
            for (int i = 0; i < 2; i++)
                if (shuriken[i]) Object.Destroy(shuriken[i]);
            base.OnExit();
        }
    }
}
