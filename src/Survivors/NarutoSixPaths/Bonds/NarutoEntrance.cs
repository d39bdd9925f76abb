using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using RoR2;
using KizunaMod;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    public class NarutoEntrance : KizunaEntranceActor
    {
        /// <summary>
        /// Cached id of the "_Intensity" shader property that Show writes through the property
        /// block.
        /// </summary>
        private static readonly int intensityId = Shader.PropertyToID("_Intensity");
        /// <summary>
        /// Kurama's knuckles stop this far short of scene.clash along scene.right. The same value
        /// is reused as the fade length in seconds when Kurama is let go at the Letting mark.
        /// </summary>
        private const float fistGap = 0.9f;

        private CharacterModel characterModel;
        private Animator animator;
        /// <summary>
        /// Records whether this actor currently holds one increment of invisibilityCount, so that
        /// Hide adds and removes exactly one count.
        /// </summary>
        private bool hidden;
        private GameObject normal;
        private GameObject kurama;
        private Renderer[] kuramaRenderers;
        private MaterialPropertyBlock block;
        private bool pillar;
        private bool changed;
        private bool risen;
        private bool punched;
        private bool clashed;
        private bool faded;

        public override void Begin()
        {
            // Without a model locator or model, characterModel and animator stay null, and hiding
            // and the pose change silently do nothing.
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            characterModel = model ? model.GetComponent<CharacterModel>() : null;
            animator = model ? model.GetComponent<Animator>() : null;

            Hide(true);
            OrbsVisual.Away(body.gameObject, true);

            if (NarutoAssets.normalPrefab)
            {
                normal = Instantiate(NarutoAssets.normalPrefab, scene.anchor,
                    Quaternion.LookRotation(scene.forward));
                // A zero blend makes Play start "Tie" from its first frame on layer 0 instead of
                // cross-fading into it.
                Play(normal, "Tie", 0);
            }
        }

        public override void Tick(float time)
        {
            Vector3 feet = scene.anchor;

            if (Passed(ref pillar, NarutoClips.RiseAt))
            {
                if (NarutoAssets.pillarPrefab)
                    Destroy(Instantiate(NarutoAssets.pillarPrefab, feet, Quaternion.identity), NarutoClips.PillarTime);
                Util.PlaySound(NarutoSounds.ogiCast, body.gameObject);
                ShakeEmitter.CreateSimpleShakeEmitter(feet,
                    new Wave { amplitude = 1.2f, frequency = 14f }, 0.6f, 30f, true);
            }

            if (Passed(ref changed, NarutoClips.WalkThrough)) Change(feet);

            if (Passed(ref risen, NarutoClips.RisenAt)) Rise();

            // Fades Kurama in over 0.7 s after KuramaRest. For example, 0.35 s after KuramaRest
            // the level is 0.5, and any time before KuramaRest clamps to 0. Updates stop once
            // faded is set or SecureStart is reached.
            if (kurama && !faded && time < NarutoClips.SecureStart)
                Show(Mathf.Clamp01((time - NarutoClips.KuramaRest) / 0.7f));

            if (Passed(ref punched, NarutoClips.Punch))
            {
                Play(kurama, NarutoClipNames.Punch, 0.03f);
                Util.PlaySound(NarutoSounds.armSwing, body.gameObject);
            }

            if (Passed(ref clashed, NarutoClips.At))
            {
                if (NarutoAssets.awakenEffect)
                    EffectManager.SpawnEffect(NarutoAssets.awakenEffect,
                        new EffectData { origin = scene.clash, scale = 13f }, false);
                if (NarutoAssets.dashEndEffect)
                    EffectManager.SpawnEffect(NarutoAssets.dashEndEffect,
                        new EffectData { origin = scene.clash, scale = 9f }, false);
                Util.PlaySound(NarutoSounds.armHit, body.gameObject);
                ShakeEmitter.CreateSimpleShakeEmitter(scene.middle,
                    new Wave { amplitude = 3.5f, frequency = 18f }, 0.55f, 40f, true);
            }

            if (Passed(ref faded, NarutoClips.Letting))
                LetGo(fistGap);
        }

        private void Change(Vector3 feet)
        {
            if (normal) Destroy(normal);
            normal = null;
            Hide(false);
            OrbsVisual.Away(body.gameObject, false);
            ChakraShell.Flare(body.gameObject, 5.4f);

            if (NarutoAssets.awakenEffect)
                EffectManager.SpawnEffect(NarutoAssets.awakenEffect,
                    new EffectData { origin = feet + Vector3.up * 1f, scale = 2.4f }, false);
            if (NarutoAssets.dashEndEffect)
                EffectManager.SpawnEffect(NarutoAssets.dashEndEffect,
                    new EffectData { origin = feet + Vector3.up * 0.1f, scale = 2.4f }, false);
            Util.PlaySound(NarutoSounds.cloneAppear, body.gameObject);

            StormVoice.Say(body.gameObject, NarutoVoiceLines.Intro);

            if (animator && scene.Held(body))
            {
                int layer = animator.GetLayerIndex("FullBody, Override");
                animator.SetFloat("Roll.playbackRate", 1f);
                if (layer >= 0)
                    animator.CrossFadeInFixedTime("Pose", 0.1f, layer);
            }
        }

        private void Rise()
        {
            // Rise does nothing without the prefab. Kurama then stays null, so the fade-in, punch
            // and let-go steps all skip.
            if (!NarutoAssets.kuramaPrefab) return;
            Transform knuckles = NarutoAssets.kuramaPrefab.transform.Find("PunchKnuckles");
            Vector3 local = knuckles
                ? knuckles.localPosition
                : new Vector3(0.2f, 14.6f, 7.2f);

            // Scales Kurama so its knuckles sit about 17 units above the root. With the fallback
            // offset, y is 14.6, giving a scale of about 1.16. Max(1) caps the scale at 17
            // whenever y is below 1.
            float scale = 17f / Mathf.Max(1f, local.y);
            Quaternion tilt = Quaternion.LookRotation(scene.right);
            // Solves for the root position so that the rotated, scaled knuckle offset lands
            // exactly fistGap before scene.clash along scene.right.
            Vector3 at = scene.clash - scene.right * fistGap - tilt * (local * scale);
            kurama = Instantiate(NarutoAssets.kuramaPrefab, at, tilt);
            kurama.transform.localScale = Vector3.one * scale;

            // Gathers inactive renderers too, and creates the property block before Show(0) so
            // that Kurama starts fully transparent.
            kuramaRenderers = kurama.GetComponentsInChildren<Renderer>(true);
            block = new MaterialPropertyBlock();
            Play(kurama, "Ready", 0);
            Show(0f);
            Util.PlaySound(NarutoSounds.rasenganForm, body.gameObject);
        }

        private void Show(float level)
        {
            if (kuramaRenderers == null) return;
            block.SetFloat(intensityId, level);
            foreach (Renderer renderer in kuramaRenderers)
                if (renderer && !(renderer is ParticleSystemRenderer))
                    renderer.SetPropertyBlock(block);
        }

        private void LetGo(float seconds)
        {
            if (kurama) SceneryFade.Begin(kurama, seconds);
            // Clearing the reference stops later Show and Play calls, and keeps End from starting
            // a second fade.
            kurama = null;
        }

        private static void Play(GameObject guest, string state, float blend)
        {
            Animator animator = guest ? guest.GetComponentInChildren<Animator>() : null;
            if (!animator) return;
            if (blend > 0f) animator.CrossFadeInFixedTime(state, blend);
            else animator.Play(state, 0, 0f);
        }

        private void Hide(bool hide)
        {
            // Repeated calls with the same value are ignored, so End after Change cannot decrement
            // the count twice.
            if (hidden == hide || !characterModel) return;
            hidden = hide;
            characterModel.invisibilityCount += hide ? 1 : -1;
        }

        public override void End()
        {
            if (normal) Destroy(normal);
            normal = null;
            // The shorter 0.3 s fade covers an entrance cut off before the Letting mark. If Kurama
            // was already let go, this does nothing.
            LetGo(0.3f);
            Hide(false);
            if (body) OrbsVisual.Away(body.gameObject, false);
        }
    }
}
