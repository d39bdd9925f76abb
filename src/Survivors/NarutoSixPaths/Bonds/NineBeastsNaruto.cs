/*
 * Plays a timed combo in which the body rises on an arc during the clones phase, then hovers over
 * the target and forms nine shuriken when the nine mark passes. Each shuriken falls from its spot
 * to its landing point on its own schedule. FixedUpdate fires each landing once, the last one
 * being the final strike, while Update only moves the shuriken visuals. After the impact mark plus
 * a quarter second, the body eases down to ground near a framed stand point, and OnExit destroys
 * any shuriken still alive.
 */
using KizunaMod;
using RoR2;
using UnityEngine;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    public class NineBeastsNaruto : SixPathsKizunaPart
    {
        private const int count = 9;
        private const float shurikenSize = 1.5f;
        private const float riseArc = 1.5f;

        private Vector3 Over => target + Vector3.up * combo["hoverHeight"];

        private Vector3 Spot(int i) => KizunaCombos.NineShurikenSpot(combo, target, forward, i);

        private Vector3 Landing(int i) => KizunaCombos.NineStrikeSpot(combo, target, forward, i);

        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null) return;
            // The position Arrive returns becomes the start of the rising arc until the clones
            // mark resets it to the current foot position.
            riseFrom = Arrive(Frame(-combo["standSide"], -combo["standDistance"]));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null) return;
            if (Passed("clones"))
            {
                floating = true;
                riseFrom = characterBody.footPosition;
            }
            if (Passed("nine")) Form();
            for (var i = 0; i < count; i++)
                if (!landed[i] && fixedAge >= KizunaMod.KizunaCombos.NineDiveStart(combo, i) + combo["dive"]) Land(i);
            // Hovering continues for a quarter second past the impact mark before the descent
            // begins.
            var settle = combo["impact"] + 0.25f;

            if (fixedAge < combo["clones"]) Hold();
            else if (fixedAge < combo["nine"])
                Track(KizunaPart.Arc(riseFrom, Over, (fixedAge - combo["clones"]) / (combo["nine"] - combo["clones"]), riseArc), 150f);
            else if (fixedAge < settle)
            {
                Track(Over, 150f);
                // The foot position is refreshed on every hover step, so the descent starts from
                // wherever the body last hovered.
                descendFrom = characterBody.footPosition;
            }
            else
            {
                var at = Frame(-combo["standSide"], -combo["strikeRing"] - 3f);
                Track(Vector3.Lerp(descendFrom,
                          Kizuna.Ground(at, 3f, 12f) + Vector3.up * 0.2f,
                          Mathf.SmoothStep(0f, 1f, (fixedAge - settle) / Mathf.Max(0.1f, combo.duration - 0.1f - settle))),
                    150f);
            }
            Face(forward);
        }

        private void Form()
        {
            formed = true;
            PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate", combo["impact"] - combo["nine"], 0.1f);
            Flare(characterBody.corePosition, 1.6f);
            Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            StormVoice.Say(gameObject, NarutoVoiceLines.Ogi, 1f, true);
            // The dive time passed to each shuriken is leap minus nine minus 0.15, floored at 0.3
            // s.
            var dive = Mathf.Max(0.3f, combo["leap"] - combo["nine"] - 0.15f);
            for (var i = 0; i < count; i++)
                shuriken[i] = Shuriken(NarutoAssets.BijuuShuriken(i), Spot(i), shurikenSize, dive);
        }

        public override void Update()
        {
            base.Update();
            if (combo == null || !formed) return;
            for (var i = 0; i < count; i++)
                if (shuriken[i])
                {
                    // Squaring fall makes each shuriken start slowly and speed up toward its
                    // landing, and the 0.05 floor guards against a zero dive length; Update uses
                    // age, so only the visual moves here while landings stay in FixedUpdate.
                    var fall = Mathf.Clamp01((age - KizunaMod.KizunaCombos.NineDiveStart(combo, i)) / Mathf.Max(0.05f, combo["dive"]));
                    shuriken[i].transform.position = Vector3.Lerp(Spot(i), Landing(i) + Vector3.up * 1.2f, fall * fall);
                }
        }

        private void Land(int i)
        {
            landed[i] = true;
            if (shuriken[i]) Destroy(shuriken[i]);
            shuriken[i] = null;
            var core = Landing(i) + Vector3.up * 1.2f;
            // Only the ninth shuriken (index 8) triggers the final strike, the larger burst and
            // the heavy shake; the first eight deal normal area strikes.
            var beast = i == count - 1;
            Spawn(NarutoAssets.BijuuBurst(i), core, beast ? combo.radius * 0.8f : combo["strikeRadius"]);
            if (beast)
            {
                FinalStrike(2500f);
                Spawn(NarutoAssets.giantBurstGoldEffect, core, combo.radius * 0.7f);
                Shake(target, 5.5f, 0.6f, combo.radius * 4f);
                PlayCrossfade("Gesture, Override", "BufferEmpty", 0.3f);
            }
            else
            {
                Shake(core, 1.6f, 0.2f, combo.radius * 3f);
                Strike(core, combo["strikeRadius"], combo["shurikenDamage"], 500f, 0.7f, true);
            }
        }

        public override void OnExit()
        {
            // Destroys shuriken that never landed, so none outlive the state if it exits early.
            foreach (var obj in shuriken)
                if (obj) Destroy(obj);
            base.OnExit();
        }

        private readonly GameObject[] shuriken = new GameObject[count];
        private readonly bool[] landed = new bool[count];
        private Vector3 riseFrom;
        private Vector3 descendFrom;
        private bool formed;
    }
}
