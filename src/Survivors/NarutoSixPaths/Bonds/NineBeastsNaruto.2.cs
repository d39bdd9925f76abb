/*
 * Runs the Nine Beasts combo on the Naruto side. Naruto arrives at a stand point and holds until
 * "clones", then arcs up to hover above the target until "nine". At "nine", nine shuriken are
 * formed at spots around the target. Each shuriken dives from its own NineDiveStart, and the
 * strikes are fired from FixedUpdate on fixedAge, while Update moves the visuals on age. The last
 * shuriken fires the giant final strike. After impact + 0.25 s, Naruto descends to ground just
 * outside the strike ring by the end of the combo.
 */
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds;
using RoR2;
using KizunaMod;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    public class NineBeastsNaruto : SixPathsKizunaPart
    {
        private const int count = 9;
        private const float shurikenSize = 1.5f;
        private const float riseArc = 1.5f;

        /// <summary>
        /// Shuriken and landed are indexed 0 to 8. Index count - 1 is the giant shuriken.
        /// </summary>
        private readonly GameObject[] shuriken = new GameObject[count];
        private readonly bool[] landed = new bool[count];
        private Vector3 riseFrom;
        private Vector3 descendFrom;
        private bool formed;

        private Vector3 Over => target + Vector3.up * combo["hoverHeight"];

        private Vector3 Spot(int i) => KizunaCombos.NineShurikenSpot(combo, target, forward, i);

        private Vector3 Landing(int i) => KizunaCombos.NineStrikeSpot(combo, target, forward, i);

        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null) return;
            // riseFrom starts as the arrival point but is replaced at "clones" by the actual feet
            // position, so the arc begins from where Naruto really stands.
            riseFrom = Arrive(Frame(-combo["standSide"], -combo["standDistance"], 0f));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null) return;

            if (Passed("clones")) { floating = true; riseFrom = characterBody.footPosition; }
            if (Passed("nine")) Form();

            // A landing fires once per shuriken, at its dive start plus "dive". Land sets its flag
            // and destroys the visual.
            for (int i = 0; i < count; i++)
                if (!landed[i] && fixedAge >= KizunaCombos.NineDiveStart(combo, i) + combo["dive"])
                    Land(i);

            float descentFrom = combo["impact"] + 0.25f;
            if (fixedAge < combo["clones"]) Hold();
            else if (fixedAge < combo["nine"])
                Track(KizunaPart.Arc(riseFrom, Over,
                    (fixedAge - combo["clones"]) / (combo["nine"] - combo["clones"]),
                    riseArc), 150f);
            else if (fixedAge < descentFrom)
            {
                Track(Over, 150f);
                // Keeps recording the feet position while hovering, so the descent starts from
                // wherever tracking actually left the body.
                descendFrom = characterBody.footPosition;
            }
            else Track(Vector3.Lerp(descendFrom,
                Kizuna.Ground(Frame(-combo["standSide"], -combo["strikeRing"] - 3f, 0f), 3f, 12f)
                    + Vector3.up * 0.2f,
                Mathf.SmoothStep(0f, 1f, (fixedAge - descentFrom)
                    / Mathf.Max(0.1f, combo.duration - 0.1f - descentFrom))), 150f);

            Face(forward);
        }

        private void Form()
        {
            formed = true;
            PlayCrossfade("Gesture, Override", "AshuraPose",
                "ThrowBomb.playbackRate", combo["impact"] - combo["nine"], 0.1f);
            Flare(characterBody.corePosition, 1.6f);
            Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            StormVoice.Say(gameObject, NarutoVoiceLines.Ogi);

            // Shuriken grow in until just before "leap", over at least 0.3 s.
            float holding = Mathf.Max(0.3f, combo["leap"] - combo["nine"] - 0.15f);
            for (int i = 0; i < count; i++)
                shuriken[i] = Shuriken(NarutoAssets.BijuuShuriken(i), Spot(i), shurikenSize, holding);
        }

        public override void Update()
        {
            base.Update();
            if (combo == null || !formed) return;

            for (int i = 0; i < count; i++)
            {
                if (!shuriken[i]) continue;
                // Squaring t makes each shuriken accelerate into its dive. The 1.2 lift matches
                // the point Land strikes at.
                float t = Mathf.Clamp01((age - KizunaCombos.NineDiveStart(combo, i))
                    / Mathf.Max(0.05f, combo["dive"]));
                shuriken[i].transform.position = Vector3.Lerp(Spot(i),
                    Landing(i) + Vector3.up * 1.2f, t * t);
            }
        }

        private void Land(int i)
        {
            landed[i] = true;
            if (shuriken[i]) Destroy(shuriken[i]);
            shuriken[i] = null;

            Vector3 at = Landing(i) + Vector3.up * 1.2f;
            bool giant = i == count - 1;
            // The giant burst scales with the combo radius. Every other burst uses strikeRadius.
            Spawn(NarutoAssets.BijuuBurst(i), at, giant ? combo.radius * 0.8f : combo["strikeRadius"]);
            if (!giant)
            {
                Shake(at, 1.6f, 0.2f, combo.radius * 3f);
                Strike(at, combo["strikeRadius"], combo["shurikenDamage"], 500f, 0.7f, true);
                return;
            }

            FinalStrike(2500f);
            Spawn(NarutoAssets.giantBurstGoldEffect, at, combo.radius * 0.7f);
            Shake(target, 5.5f, 0.6f, combo.radius * 4f);
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.3f);
        }

        public override void OnExit()
        {
            foreach (GameObject ball in shuriken)
                if (ball) Destroy(ball);
            base.OnExit();
        }
    }
}
