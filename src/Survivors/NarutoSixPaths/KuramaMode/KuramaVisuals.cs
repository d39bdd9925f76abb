/*
 * Supplies Kurama-mode sounds, one-shot bursts, a chest trail, tail stocks and model glow.
 * KuramaTails counts stocks on the server and writes the count into a buff, and KuramaLook reads
 * that buff count each frame on any machine to scale rim and emission glow. KuramaLook.Show adds a
 * short flare on top of that, which then decays. Trail tracks its one trail per body with a
 * KuramaTrail marker and detaches the trail to fade out when switched off. KuramaSounds.Init has
 * to run before hitNetwork is used, since it builds that network sound from the hit name.
 */
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates;
using NarutoSixPathsMod.Modules;
using RoR2;
using RoR2.Audio;
using RoR2.CharacterAI;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    //Kurama sounds. If a pack asset is missing, use these game
    //sounds.
    public static class KuramaSounds
    {
        /// <summary>
        /// Each property is expression-bodied, so StormVoice.Sfx runs on every read with the pack
        /// key and the game event to fall back to.
        /// </summary>
        public static string swing => StormVoice.Sfx(NarutoSfx.KuramaSwing, "Play_merc_sword_swing");
        public static string hit => StormVoice.Sfx(NarutoSfx.KuramaHit, "Play_loader_m1_impact");
        public static string stomp => StormVoice.Sfx(NarutoSfx.KuramaStomp, "Play_loader_R_shock");
        public static string tails => StormVoice.Sfx(NarutoSfx.KuramaTails, "Play_merc_sword_swing");
        public static string transform => StormVoice.Sfx(NarutoSfx.KuramaTransform, "Play_loader_R_shock");
        public static string revert => StormVoice.Sfx(NarutoSfx.KuramaRevert, "Play_bandit2_shift_exit");
        public static string ballThrow => StormVoice.Sfx(NarutoSfx.KuramaBallThrow, "Play_mage_m2_shoot");
        public static string ballHit => StormVoice.Sfx(NarutoSfx.KuramaBallHit, "Play_mage_R_lightningBlast");
        /// <summary>
        /// Null until Init runs; it is built from whatever name hit resolves to at that call.
        /// </summary>
        public static NetworkSounds hitNetwork;

        public static void Init()
        {
            hitNetwork = Modules.Content.CreateAndAddNetworkSounds(hit);
        }
    }

    public static class KuramaFx
    {
        /// <summary>
        /// Spawns the gold burst at the KuramaCenter child if the model has one, else 1.5 units
        /// above the core, then shakes the camera there. With rising, the awaken effect is added at
        /// the feet at 80% of scale (scale 10 gives 8), and the shake amplitude goes from 1 to 2.
        /// Effects pass transmit false, so each machine that calls this shows only its own copy.
        /// </summary>
        public static void Burst(CharacterBody body, float scale, bool rising = false)
        {
            if (!body) return;
            ModelLocator locator = body.modelLocator;
            // Any missing link (no locator, no model transform, no ChildLocator) leaves this null,
            // which falls through to the core-based point.
            var children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            Transform spine = children ? children.FindChild("KuramaCenter") : null;
            Vector3 point = spine ? spine.position : body.corePosition + Vector3.up * 1.5f;
            if (NarutoAssets.giantBurstGoldEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.giantBurstGoldEffect, new EffectData { origin = point, scale = scale }, false);
            }
            if (rising && NarutoAssets.awakenEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.awakenEffect, new EffectData { origin = body.footPosition, scale = scale * 0.8f }, false);
            }
            // The shake lasts 0.45 seconds over a 50 unit radius.
            ShakeEmitter.CreateSimpleShakeEmitter(point, new Wave { amplitude = rising ? 2f : 1f, frequency = 14f, cycleOffset = 0f }, 0.45f, 50f, true);
        }

        //Streak effect on the chest while on; detached and faded out when off.
        public static void Trail(CharacterBody body, bool on)
        {
            // Without the trail prefab, both on and off do nothing, so no KuramaTrail marker is
            // ever added.
            if (!body || !NarutoAssets.dashTrailPrefab) return;
            var existing = body.GetComponent<KuramaTrail>();
            // An on call while a marker already exists is ignored, so this method never gives a
            // body a second trail.
            if (on && !existing)
            {
                existing = body.gameObject.AddComponent<KuramaTrail>();
                ModelLocator locator = body.modelLocator;
                var children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
                Transform chest = children ? children.FindChild("KuramaChest") : null;
                // Parented to KuramaChest when it is found, else to the body root, then placed at
                // the parent origin at three times the prefab scale.
                existing.instance = Object.Instantiate(NarutoAssets.dashTrailPrefab, chest ? chest : body.transform);
                existing.instance.transform.localPosition = Vector3.zero;
                existing.instance.transform.localScale = Vector3.one * 3f;
            }
            else if (!on && existing)
            {
                //Leave it behind a beat so the trail tails off instead of vanishing
                if (existing.instance)
                {
                    // worldPositionStays true keeps the trail where it is in the world while the
                    // body moves on.
                    existing.instance.transform.SetParent(null, true);
                    foreach (var emitter in existing.instance.GetComponentsInChildren<ParticleSystem>())
                    {
                        emitter.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                    foreach (var streak in existing.instance.GetComponentsInChildren<TrailRenderer>())
                    {
                        streak.emitting = false;
                    }
                    // The object gets 1.5 seconds for its stopped particles and trails to fade.
                    // The marker is removed at once, so a new on call can create a fresh trail
                    // straight away.
                    Object.Destroy(existing.instance, 1.5f);
                }
                Object.Destroy(existing);
            }
        }
    }

    //Stand-in component so trail on/off can be tracked per body.
    public class KuramaTrail : MonoBehaviour
    {
        public GameObject instance;
    }

    //Keeps an object a set height above a bone and follows it; destroys the
    //object once the bone is gone.
    public class FollowAbove : MonoBehaviour
    {
        private Transform target;
        private float above;

        /// <summary>
        /// Calls LateUpdate at once so the object snaps into place before its first frame; a null
        /// bone queues the object for destruction right here.
        /// </summary>
        public void Set(Transform bone, float height)
        {
            target = bone;
            above = height;
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (!target)
            {
                Object.Destroy(gameObject);
                return;
            }
            // The offset is along world up, so bone rotation never tilts it; a height of 2 keeps
            // the object 2 units straight above the bone.
            transform.position = target.position + Vector3.up * above;
        }
    }

    //Tail stocks, up to nine, kept on the server and mirrored onto a buff
    //count so clients see them.
    public class KuramaTails : MonoBehaviour
    {
        private float progress;
        private int lit;
        private CharacterBody body;

        /// <summary>
        /// Adds the component on first use and binds the body only then; it is reached only from
        /// Add and Reset, after their server checks.
        /// </summary>
        private static KuramaTails Of(CharacterBody body)
        {
            var existing = body.GetComponent<KuramaTails>();
            if (!existing)
            {
                existing = body.gameObject.AddComponent<KuramaTails>();
                existing.body = body;
            }
            return existing;
        }

        public static void Add(CharacterBody body, float amount)
        {
            // Runs on the server only; null bodies and zero or negative amounts are ignored.
            if (!NetworkServer.active || !body || amount <= 0f) return;
            var tails = Of(body);
            // At the cap the amount is dropped entirely rather than banked.
            if (tails.lit >= KuramaStaticValues.maxTails) return;
            tails.progress += amount;
            // Fractions carry over between calls. Example: lit one below the cap, progress 0.6,
            // amount 1.7 gives 2.3; one pass lights the last stock and leaves 1.3, then the cap
            // stops the loop. That 1.3 is never spent until Reset zeroes it. Each stock lit plays
            // the tails sound once.
            while (tails.progress >= 1f && tails.lit < KuramaStaticValues.maxTails)
            {
                tails.progress -= 1f;
                tails.lit += 1;
                Util.PlaySound(KuramaSounds.tails, body.gameObject);
            }
            tails.Sync();
        }

        //Drops the stocks back to zero and reports how many there were
        public static int Reset(CharacterBody body)
        {
            // Clients always get 0, so only the server's return value counts.
            if (!NetworkServer.active || !body) return 0;
            var tails = Of(body);
            int spent = tails.lit;
            tails.lit = 0;
            tails.progress = 0f;
            tails.Sync();
            return spent;
        }

        private void Sync()
        {
            // The buff count is written only when it differs from lit, and nothing happens if the
            // buff isn't loaded; this count is what KuramaLook reads on every machine.
            if (body && KuramaContent.tailsBuff && body.GetBuffCount(KuramaContent.tailsBuff) != lit) body.SetBuffCount(KuramaContent.tailsBuff.buffIndex, lit);
        }
    }

    //Kurama look tuning, plus the material swap that dresses scenery copies
    //in the Kurama skin and eye materials.
    public static class KuramaVisuals
    {
        public static readonly Color tint = new Color(1f, 0.66f, 0.22f);
        public static readonly Color glowColor = new Color(1f, 0.5f, 0.1f);
        /// <summary>
        /// Base emission power that KuramaLook multiplies by the stock and flare factor.
        /// </summary>
        public const float glow = 0.3f;
        /// <summary>
        /// Base rim strength that KuramaLook multiplies by its boost.
        /// </summary>
        public const float rimBoost = 1.5f;

        /// <summary>
        /// Covers every renderer under the object, including inactive ones, except particle
        /// renderers. A renderer whose name contains "eye" (case-sensitive) gets the eye material;
        /// every other renderer gets the skin. If a material fails to load from the bundle, the
        /// renderers meant for it keep their own materials. Both assets are loaded again on each
        /// call.
        /// </summary>
        public static void Dress(GameObject scenery)
        {
            if (!scenery || !NarutoAssets.bundle) return;
            Material skin = NarutoAssets.bundle.LoadAsset<Material>("matNarutoSixPathsKurama");
            Material eyes = NarutoAssets.bundle.LoadAsset<Material>("matNarutoSixPathsKuramaEyes");
            foreach (var renderer in scenery.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                var mat = renderer.name.Contains("eye") ? eyes : skin;
                if (!mat) continue;
                var mats = renderer.sharedMaterials;
                // The slot count is kept, so a multi-material mesh gets the same material in every
                // slot.
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                renderer.sharedMaterials = mats;
            }
        }
    }

    //Glow on a Kurama model, scaled by the tail stocks plus a short flare.

    public class KuramaLook : MonoBehaviour
    {
        private CharacterModel model;
        private CharacterBody body;
        private MaterialPropertyBlock block;
        private Renderer[] renderers = new Renderer[0];
        private float flare; //fades back to zero after Show
        private float shownBoost;

        /// <summary>
        /// Only acts if the model already has a KuramaLook. on sets the flare to full, and off cuts
        /// it to zero at once instead of letting it fade.
        /// </summary>
        public static void Show(CharacterBody body, Transform model, bool on)
        {
            var look = model ? model.GetComponent<KuramaLook>() : null;
            if (look) look.flare = on ? 1f : 0f;
        }

        private void Start()
        {
            model = GetComponent<CharacterModel>();
            body = model ? model.body : null;
            ChildLocator locator = GetComponent<ChildLocator>();
            var found = new List<Renderer>();
            // Only these three named children are driven; any other renderer on the model keeps
            // its stock look.
            foreach (string mesh in new[] { "NarutoSixPathsKurama", "NarutoSixPathsKuramaFire", "NarutoSixPathsKuramaTails" })
            {
                Transform child = locator ? locator.FindChild(mesh) : null;
                var renderer = child ? child.GetComponent<Renderer>() : null;
                if (renderer) found.Add(renderer);
            }
            renderers = found.ToArray();
            block = new MaterialPropertyBlock();
        }

        private void LateUpdate()
        {
            //Spawn order is not guaranteed: the look can land on a prefab whose
            //CharacterModel has not been wired to its body yet, and left alone
            //it sits stock forever.
            if (!body)
            {
                body = model ? model.body : null;
                if (!body) return;
            }
            // Reads the stock count from the buff rather than KuramaTails, so clients, which never
            // run Add, still track the server's count.
            int stocks = KuramaContent.tailsBuff ? body.GetBuffCount(KuramaContent.tailsBuff) : 0;
            //Flare fades out over a little more than a second
            flare = Mathf.MoveTowards(flare, 0f, Time.deltaTime * 0.8f);
            // Example: 9 stocks and flare 0.5 give 1 + 1.08 + 0.6 = 2.68, so rim = 1.5 × 2.68 =
            // 4.02. Emission = 0.3 × (1 + 0.72 + 0.4) = 0.636.
            float boost = 1f + stocks * 0.12f + flare * 1.2f;
            shownBoost = boost;
            //Glow creeps from dim to full, a tail stock at a time
            foreach (var renderer in renderers)
            {
                // Hidden meshes, such as an inactive fire or tails child, are skipped.
                if (!renderer || !renderer.gameObject.activeInHierarchy) continue;
                Material mat = renderer.sharedMaterial;
                if (!mat) continue;
                //Property block only, so the shared material stays untouched.
                renderer.GetPropertyBlock(block);
                // Each value is set only if the shared material's shader has that property, so
                // other shaders are left alone.
                if (mat.HasProperty("_FresnelBoost")) block.SetFloat("_FresnelBoost", KuramaVisuals.rimBoost * boost);
                if (mat.HasProperty("_EmPower")) block.SetFloat("_EmPower", KuramaVisuals.glow * (1f + stocks * 0.08f + flare * 0.8f));
                renderer.SetPropertyBlock(block);
            }
        }
    }
}
