/*
 * Runs the yin-yang combo. A gold half-shuriken forms over this character's hand, and a dark half
 * forms over the partner or a fallback point. The gold half is arced toward the target, then both
 * halves settle into paired spots that follow elapsed time. Damage ticks run between meet and
 * merge, and everything is destroyed in one final burst. FixedUpdate fires the timed steps.
 * Update, using age, moves and scales the halves, switching behaviour on goldThrown and met.
 * heldScale, captured at Throw (or at Meet from the dark half), is the base that every later scale
 * multiplies.
 */
using System;
using KizunaMod;
using NarutoSixPathsMod.Ogi;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    public class YinYangNaruto : SixPathsKizunaPart
    {
        /// <summary>
        /// Index 0 is the gold half and index 1 the dark half; both arrays use this indexing.
        /// </summary>
        readonly GameObject[] half = new GameObject[2];
        readonly Vector3[] metFrom = new Vector3[2];

        const float heldSize = 0.5f;
        const float circleSize = 0.85f;
        const float formTime = 0.75f;
        const float darkLead = 0.2f;
        const float settleTime = 0.25f;

        Vector3 heldScale;
        Vector3 goldFrom;
        bool goldThrown;

        bool met;

        int ticks;
        int ticksDone;

        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null) return;
            // At least one tick, so the step in FixedUpdate never divides by zero.
            ticks = Mathf.Max(1, Mathf.RoundToInt(combo["ticks"]));
            Arrive(Frame(combo["sixSide"], -combo["standDistance"], 0f), 0f);
        }

        Vector3 OverHand()
        {
            Vector3 over = Frame(combo["sixSide"] + combo["halfSide"], -combo["standDistance"], combo["halfLift"]);
            // Adds the height gap between this body's feet and the target to the framed point.
            return over + Vector3.up * (characterBody.footPosition.y - target.y);
        }

        /// <summary>
        /// Picks the dark half's anchor in order: the partner's RasenganPoint, a descent after
        /// appear, or a grounded point on the partner's side.
        /// </summary>
        Vector3 OverMinato()
        {
            Transform rasengan = PartnerChild("RasenganPoint");
            if (rasengan) return rasengan.position + Vector3.up * combo["yinLift"];

            if (age >= combo["appear"])
            {
                // Example: appear=2, meet=3, age=2.5 gives p=0.5, so the dark half sits at half of
                // diveHeight plus yinLift.
                float p = Mathf.Clamp01((age - combo["appear"]) / Mathf.Max(0.05f, combo["meet"] - combo["appear"]));
                return target + Vector3.up * (Mathf.Lerp(combo["diveHeight"], 0f, p) + combo["yinLift"]);
            }

            Vector3 ground = KizunaMod.Kizuna.Ground(Frame(combo["minatoSide"], -combo["standDistance"], 0f), 3f, 12f);
            return ground + Vector3.up * (1.2f + combo["yinLift"]);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null) return;

            Hold();
            Face(forward);

            if (Passed("form")) FormGold();
            if (Passed("yin")) Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Ogi, 1f, true);
            // Retried every tick inside the yin+darkLead to vanish window until a dark half
            // exists.
            if (!half[1] && fixedAge >= combo["yin"] + darkLead && fixedAge < combo["vanish"]) FormDark();

            if (Passed("vanish") && half[1]) half[1].SetActive(false);
            if (Passed("appear") && half[1]) half[1].SetActive(true);

            if (Passed("throw")) Throw();
            if (Passed("meet")) Meet();

            float step = (combo["merge"] - combo["meet"]) / ticks;
            while (ticksDone < ticks && fixedAge >= combo["meet"] + step * (ticksDone + 0.5f))
            {
                ticksDone++;
                // The grind sound plays on the 1st, 3rd, 5th… tick only.
                if (ticksDone % 2 == 1) RoR2.Util.PlaySound(NarutoSounds.shurikenGrind, gameObject);
                Strike(target + Vector3.up * combo["halfHeight"], combo["tickRadius"], combo["tickDamage"], -500f, 0.5f, false);
            }

            if (Passed("burst")) Burst();
        }

        void FormGold()
        {
            // The pose covers the wait from form to throw plus 0.3 s.
            float poseDuration = combo["throw"] - combo["form"] + 0.3f;
            PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate", poseDuration, 0.1f);

            half[0] = Shuriken(NarutoAssets.giantShurikenGoldPrefab, OverHand(), heldSize, formTime);
            Flare(characterBody.corePosition, 1.2f);
            RoR2.Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
        }

        void FormDark()
        {
            half[1] = Shuriken(NarutoAssets.giantShurikenDarkPrefab, OverMinato(), heldSize, formTime);
            if (half[1]) Flare(half[1].transform.position, 0.9f);
        }

        void Throw()
        {
            if (half[0])
            {
                FinishGrowing(half[0]);
                goldFrom = half[0].transform.position;
                heldScale = half[0].transform.localScale;
            }
            if (half[1]) FinishGrowing(half[1]);
            goldThrown = true;

            PlayCrossfade("Gesture, Override", "Throw", "ThrowBomb.playbackRate", 0.7f, 0.05f);
            RoR2.Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Throw, 1f, true);
        }

        static void FinishGrowing(GameObject shuriken)
        {
            Components.GrowIn grow = shuriken.GetComponent<Components.GrowIn>();
            // Finishes the grow and removes the component, so the scale written in Update is the
            // only one applied from then on.
            if (grow)
            {
                grow.Finish();
                UnityEngine.Object.Destroy(grow);
            }
        }

        void Meet()
        {
            met = true;
            // Snapshots start points for settling; a missing half starts from the target.
            for (int i = 0; i < 2; i++) metFrom[i] = half[i] ? half[i].transform.position : target;
            // Takes the base scale from the dark half when there was no gold half at Throw.
            if (heldScale == Vector3.zero && half[1]) heldScale = half[1].transform.localScale;

            Flare(target + Vector3.up * combo["halfHeight"], 1.6f);
            Shake(target, 3f, 0.3f, combo.radius * 3.0f);
        }

        public override void Update()
        {
            base.Update();
            if (combo == null) return;

            if (!met)
            {
                if (half[0])
                {
                    if (!goldThrown)
                    {
                        half[0].transform.position = OverHand();
                    }
                    else
                    {
                        float p = Mathf.Clamp01((age - combo["throw"]) / Mathf.Max(0.05f, combo["meet"] - combo["throw"]));
                        Vector3 down = KizunaCombos.YinYangSpot(combo, target, forward, false, 0f);
                        // Straight lerp plus a bump of 6p(1−p), which peaks at 1.5 units when
                        // p=0.5.
                        half[0].transform.position = Vector3.Lerp(goldFrom, down, p) + Vector3.up * (6f * p * (1f - p));
                        // Gold grows from 1× to 1.7× heldScale during the arc.
                        half[0].transform.localScale = heldScale * Mathf.Lerp(1f, circleSize * 2f, p);
                    }
                }
                if (half[1] && half[1].activeSelf) half[1].transform.position = OverMinato();
                return;
            }

            float since = age - combo["meet"];
            // SmoothStep clamps, so settling completes 0.25 s after meet and then holds at 1.
            float settle = Mathf.SmoothStep(0f, 1f, since / settleTime);

            float m = Mathf.Clamp01((age - combo["merge"]) / Mathf.Max(0.05f, combo["burst"] - combo["merge"]));

            for (int i = 0; i < 2; i++)
            {
                if (!half[i]) continue;

                Vector3 spot = KizunaCombos.YinYangSpot(combo, target, forward, i == 1, since);
                half[i].transform.position = Vector3.Lerp(metFrom[i], spot, settle);

                // Gold is already at 1.7× from the arc while dark starts at 1×; both reach 1.7×
                // when settled, then grow toward 2.55× between merge and burst.
                float circle = Mathf.Lerp(i == 0 ? circleSize * 2f : 1f, circleSize * 2f, settle);
                half[i].transform.localScale = heldScale * Mathf.Lerp(circle, circleSize * 3.0f, m);
            }
        }

        void Burst()
        {
            for (int i = 0; i < 2; i++)
            {
                if (half[i]) UnityEngine.Object.Destroy(half[i]);
                // Nulling the slots makes Update skip them and OnExit leave them alone.
                half[i] = null;
            }
            Vector3 middle = target + Vector3.up * combo["halfHeight"];
            float sun = combo.radius * 0.75f;

            FinalStrike(2500f);
            Spawn(NarutoAssets.giantBurstGoldEffect, middle, sun);
            Spawn(NarutoAssets.giantBurstDarkEffect, middle, sun);
            Shake(target, 5.5f, 0.6f, combo.radius * 4.0f);
        }

        public override void OnExit()
        {
            foreach (GameObject piece in half)
                if (piece) UnityEngine.Object.Destroy(piece);
            base.OnExit();
        }
    }
}
