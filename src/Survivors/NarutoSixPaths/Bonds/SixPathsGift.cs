/*
 * Gives allies a timed cloak buff whose stack count scales with the caster's chakra, and shows
 * that cloak on every buffed body. Init creates the hidden buff, hooks stat recalculation so
 * stacks add damage and flat armor, and hooks the per-frame update. Cloak, which runs only on the
 * server, sets the stacks on each receiver, while AllianceLook runs every frame on any client to
 * add an aura and overlay to newly buffed living bodies and strip them once the buff or the body
 * is gone.
 */
using System.Collections.Generic;
using NarutoSixPathsMod.Modules;
using KizunaMod;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    public static class SixPathsGift
    {
        public const float range = 60f;
        public const float duration = 15f;
        public const float armor = 40f;
        public const int baseBonus = 20;
        public const int maxBonus = 50;

        public static BuffDef cloakBuff;

        public static void Init()
        {
            cloakBuff = Content.CreateAndAddBuff("NarutoSixPathsAllianceCloak",
                null, new Color(1f, 0.6f, 0.15f), true, false);
            cloakBuff.isHidden = true;

            RoR2Application.onUpdate += AllianceLook;

            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                var stacks = body && cloakBuff ? body.GetBuffCount(cloakBuff) : 0;
                if (stacks <= 0) return;
                // Each stack adds 1 percent damage: 32 stacks give damageMultAdd 0.32, while the
                // 40 armor is flat and does not scale with stacks.
                args.damageMultAdd += stacks / 100f;
                args.armorAdd += armor;
            };
        }

        private class Worn
        {
            public GameObject aura;
            public TemporaryOverlayInstance overlay;
        }

        /// <summary>
        /// Visuals currently attached, keyed by body, so each body gets at most one aura and one
        /// overlay.
        /// </summary>
        private static readonly Dictionary<CharacterBody, Worn> worn = new();

        /// <summary>
        /// Bodies to remove after the loop over worn ends, since removing entries from a Dictionary
        /// while enumerating it throws.
        /// </summary>
        private static readonly List<CharacterBody> off = new();
        private static Material overlayMaterial;

        /// <summary>
        /// Copies the ghost material with an orange rim and fill; returns null when the ghost
        /// material is missing, so the caller tries again the next frame.
        /// </summary>
        private static Material OverlayMaterial()
        {
            var ghost = NarutoAssets.ghostMaterial;
            if (!ghost) return null;
            var material = new Material(ghost) { name = "matNarutoSixPathsAllianceOverlay" };
            material.SetColor("_RimColor", new Color(3.2f, 1.7f, 0.35f, 1f));
            material.SetColor("_FillColor", new Color(1f, 0.55f, 0.08f, 0.32f));
            material.SetFloat("_RimPower", 1.7f);
            material.SetFloat("_Intensity", 1f);
            return material;
        }

        private static void AllianceLook()
        {
            // Skips while the buff is missing or still has no valid index (-1).
            if (!cloakBuff || (int)cloakBuff.buffIndex == -1) return;
            if (!overlayMaterial) overlayMaterial = OverlayMaterial();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || worn.ContainsKey(body) || !body.HasBuff(cloakBuff) || !body.healthComponent || !body.healthComponent.alive)
                    continue;
                var look = new Worn();
                if (NarutoAssets.auraPrefab)
                {
                    look.aura = Object.Instantiate(NarutoAssets.auraPrefab, body.transform);
                    look.aura.transform.position = body.corePosition;
                    look.aura.transform.rotation = Quaternion.identity;
                    // Scales the aura to the body radius divided by 0.6, clamped to 0.8 through 3:
                    // radius 0.6 gives 1, and radius 3 would give 5 but is capped at 3.
                    look.aura.transform.localScale = Vector3.one * Mathf.Clamp(body.radius / 0.6f, 0.8f, 3f);
                }
                var model = body.modelLocator ? body.modelLocator.modelTransform : null;
                var charModel = model ? model.GetComponent<CharacterModel>() : null;
                if (charModel && overlayMaterial)
                {
                    look.overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
                    look.overlay.originalMaterial = overlayMaterial;
                    look.overlay.animateShaderAlpha = false;
                    look.overlay.AddToCharacterModel(charModel);
                }
                worn[body] = look;
            }
            foreach (var pair in worn)
            {
                var body = pair.Key;
                // Visuals are kept only while the body exists, still has the buff and is alive;
                // anything else is torn down below.
                if (body && body.HasBuff(cloakBuff) && body.healthComponent && body.healthComponent.alive) continue;
                if (pair.Value.aura)
                {
                    foreach (var particle in pair.Value.aura.GetComponentsInChildren<ParticleSystem>())
                        particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    // Particles stop emitting and the aura is detached before it is destroyed 1.2
                    // s later, so particles already emitted can fade out instead of vanishing with
                    // the body.
                    pair.Value.aura.transform.SetParent(null, true);
                    Object.Destroy(pair.Value.aura, 1.2f);
                }
                pair.Value.overlay?.Destroy();
                off.Add(body);
            }
            foreach (var body in off) worn.Remove(body);
            off.Clear();
        }

        public static void Cloak(CharacterBody naruto)
        {
            if (!NetworkServer.active || !naruto || !cloakBuff) return;
            // Stacks are 20 plus the caster's chakra, capped at 50: 12 chakra gives 32 stacks, and
            // 40 chakra would give 60 but is capped at 50.
            var stacks = Mathf.Min(maxBonus, baseBonus + Gudodama.Chakra(naruto));
            foreach (var body in KizunaGifts.Receivers(naruto, range))
            {
                // Old stacks are cleared first, so a recast resets the count and the 15 s timers
                // instead of adding to them.
                body.ClearTimedBuffs(cloakBuff);
                for (var i = 0; i < stacks; i++) body.AddTimedBuff(cloakBuff, duration);
                KizunaGifts.Give(naruto, body, duration);
                Kizuna.Flare(naruto);
                Log.Info($"[SixPathsGift] {body.name}: Kurama's cloak, +{stacks}% damage, +{armor} armor");
            }
        }
    }
}
