/*
 * Loads and prepares the survivor's assets from its asset bundle and exposes them through static
 * fields and index accessors. Init must run first: it stores the bundle that every loader reads
 * and registers the network sounds. It then loads materials, builds effects and finally builds the
 * thrown projectile, whose ghost also comes from the bundle. Effects come from
 * Modules.Asset.LoadEffect with lifetime and pooling adjusted here, and many get light components.
 * The projectile is a clone of a base-game Bandit shiv stripped of its impact behaviour and given
 * a ThrownJutsu. A failed load logs an error and yields null, which many call sites check.
 */
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using System.Reflection;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoAssets
    {
        public static GameObject shurikenHandPrefab;
        public static GameObject dashTrailPrefab;
        public static GameObject auraPrefab;
        public static GameObject clonePrefab;
        public static GameObject flightPrefab;
        public static GameObject ashuraPrefab;
        public static GameObject giantShurikenGoldPrefab;
        public static GameObject giantShurikenDarkPrefab;
        /// <summary>
        /// Nine slots filled by CreateEffects from the bundle assets suffixed 1 to 9. Read them
        /// through BijuuShuriken and BijuuBurst, which wrap any index into range.
        /// </summary>
        private static readonly GameObject[] bijuuShurikenPrefabs = new GameObject[9];
        private static readonly GameObject[] bijuuBurstEffects = new GameObject[9];
        public const int bijuuCount = 9;
        public static GameObject pillarPrefab;
        public static GameObject skyLightPrefab;
        public static GameObject kuramaPrefab;
        public static GameObject normalPrefab;

        public static GameObject hitSparkEffect;
        public static GameObject armShockEffect;
        public static GameObject orbShotEffect;
        public static GameObject orbBurstEffect;
        public static GameObject hammerBurstEffect;
        public static GameObject shurikenGrindEffect;
        public static GameObject shurikenBlastEffect;
        public static GameObject giantBurstGoldEffect;
        public static GameObject giantBurstDarkEffect;
        public static GameObject dashBurstEffect;
        public static GameObject dashEndEffect;
        public static GameObject cloneFlashEffect;
        public static GameObject awakenEffect;

        public static GameObject shurikenProjectile;
        public static Material bladeTrailMaterial;
        public static Material bladeTrailFireMaterial;
        public static Material bladeTrailDarkMaterial;
        public static Material arcMaterial;
        public static Material darkArcMaterial;
        public static Material kirinMaterial;
        public static Material ghostMaterial;
        public static Material auraShellMaterial;

        public static Modules.NetworkSounds staffHitSound;
        public static Modules.NetworkSounds armHitSound;
        public static Modules.NetworkSounds shurikenGrindSound;

        internal static AssetBundle bundle;

        public static void Init(AssetBundle assetBundle)
        {
            // The bundle must be stored before anything else here, since LoadPrefab, LoadMaterial
            // and LoadEffect all read it.
            bundle = assetBundle;
            staffHitSound = Content.CreateAndAddNetworkSounds(NarutoSounds.staffHit);
            armHitSound = Content.CreateAndAddNetworkSounds(NarutoSounds.armHit);
            shurikenGrindSound = Content.CreateAndAddNetworkSounds(NarutoSounds.shurikenGrind);
            LoadMaterials();
            CreateEffects();
            CreateProjectiles();
        }

        static void LoadMaterials()
        {
            bladeTrailMaterial = LoadMaterial("matNarutoSixPathsBladeTrail");
            arcMaterial = LoadMaterial("matNarutoSixPathsArc");
            // The dark and kirin arc fields reuse the plain arc material instead of loading their
            // own, so all three hold the same Material.
            darkArcMaterial = arcMaterial;
            kirinMaterial = arcMaterial;
            ghostMaterial = LoadMaterial("matNarutoSixPathsGhost");
            auraShellMaterial = LoadMaterial("matNarutoSixPathsAuraShell");
        }

        static void CreateEffects()
        {
            shurikenHandPrefab = LoadPrefab("NarutoSixPathsShurikenHand");
            LightFlicker.AddTo(shurikenHandPrefab);
            dashTrailPrefab = LoadPrefab("NarutoSixPathsDashTrail");
            auraPrefab = LoadPrefab("NarutoSixPathsAura");
            clonePrefab = LoadPrefab("mdlNarutoSixPathsClone");
            flightPrefab = LoadPrefab("NarutoSixPathsFlight");
            ashuraPrefab = LoadPrefab("NarutoSixPathsAshura");

            giantShurikenGoldPrefab = LoadPrefab("NarutoSixPathsGiantShurikenGold");
            giantShurikenDarkPrefab = LoadPrefab("NarutoSixPathsGiantShurikenDark");
            // The index runs 0 to 8 while the asset names use 1 to 9, so slot 0 holds the assets
            // suffixed 1 and slot 8 those suffixed 9.
            for (int tails = 0; tails < bijuuCount; tails++)
            {
                bijuuShurikenPrefabs[tails] = LoadPrefab("NarutoSixPathsBijuuShuriken" + (tails + 1));
                bijuuBurstEffects[tails] = LoadScaledEffect("NarutoSixPathsBijuuBurst" + (tails + 1), 1.4f, NarutoSounds.shurikenBlast);
                // LightFade is attached only when the burst loaded. A missing asset leaves that
                // slot null.
                if (bijuuBurstEffects[tails]) LightFade.AddTo(bijuuBurstEffects[tails], 0.4f);
            }
            pillarPrefab = LoadPrefab("NarutoSixPathsPillar");

            skyLightPrefab = LoadPrefab("NarutoSixPathsSkyLight");
            kuramaPrefab = LoadPrefab("NarutoSixPathsKurama");
            normalPrefab = LoadPrefab("NarutoSixPathsNormal");
            Asset.ConvertAllRenderersToHopooShader(normalPrefab);

            hitSparkEffect = LoadEffect("NarutoSixPathsHitSpark", 1f);
            armShockEffect = LoadEffect("NarutoSixPathsArmShock", 0.8f);
            orbShotEffect = LoadEffect("NarutoSixPathsOrbShot", 0.72f);
            // OrbShot goes onto the effect prefab itself, so every spawned copy carries it.
            if (orbShotEffect) orbShotEffect.AddComponent<OrbShot>();
            orbBurstEffect = LoadScaledEffect("NarutoSixPathsOrbBurst", 1f, NarutoSounds.orbHit);
            if (orbBurstEffect) LightFade.AddTo(orbBurstEffect, 0.3f);
            hammerBurstEffect = LoadScaledEffect("NarutoSixPathsHammerBurst", 1.4f, NarutoSounds.shurikenBlast);
            if (hammerBurstEffect) LightFade.AddTo(hammerBurstEffect, 0.35f);
            shurikenGrindEffect = LoadScaledEffect("NarutoSixPathsShurikenGrind", 2.1f);
            if (shurikenGrindEffect) LightFade.AddTo(shurikenGrindEffect, 1.5f);
            shurikenBlastEffect = LoadScaledEffect("NarutoSixPathsShurikenBlast", 1.8f, NarutoSounds.shurikenBlast);
            if (shurikenBlastEffect) LightFade.AddTo(shurikenBlastEffect, 0.5f);
            giantBurstGoldEffect = LoadScaledEffect("NarutoSixPathsGiantBurstGold", 2f, NarutoSounds.shurikenBlast);
            if (giantBurstGoldEffect) LightFade.AddTo(giantBurstGoldEffect, 0.6f);
            giantBurstDarkEffect = LoadScaledEffect("NarutoSixPathsGiantBurstDark", 2f, NarutoSounds.bijuudamaBlast);
            if (giantBurstDarkEffect) LightFade.AddTo(giantBurstDarkEffect, 0.6f);
            dashBurstEffect = LoadEffect("NarutoSixPathsDashBurst", 0.8f);
            if (dashBurstEffect) LightFade.AddTo(dashBurstEffect, 0.25f);
            dashEndEffect = LoadScaledEffect("NarutoSixPathsDashEnd", 1f);
            if (dashEndEffect) LightFade.AddTo(dashEndEffect, 0.3f);
            cloneFlashEffect = LoadEffect("NarutoSixPathsCloneFlash", 1f);
            awakenEffect = LoadScaledEffect("NarutoSixPathsAwaken", 1.5f);
            if (awakenEffect) LightFade.AddTo(awakenEffect, 0.5f);
        }

        /// <summary>
        /// The double modulo keeps negative indices in range. For i = -1: -1 % 9 = -1, plus 9 = 8,
        /// and 8 % 9 = 8, the last slot. For i = 10 the result is slot 1. The result is null if
        /// that asset failed to load.
        /// </summary>
        public static GameObject BijuuShuriken(int i) { return bijuuShurikenPrefabs[((i % bijuuCount) + bijuuCount) % bijuuCount]; }

        public static GameObject BijuuBurst(int i) { return bijuuBurstEffects[((i % bijuuCount) + bijuuCount) % bijuuCount]; }

        static void CreateProjectiles()
        {
            // Speed 70 and range 55 give CreateThrown a lifetime of 55 / 70 + 0.5 ≈ 1.29 seconds.
            shurikenProjectile = CreateThrown("NarutoSixPathsShurikenProjectile", "NarutoSixPathsShuriken", 1f,
                ThrownJutsu.Kind.RasenShuriken, 70f, 55f, DamageTypeCombo.GenericSecondary);
        }

        /// <summary>
        /// Builds a projectile by cloning the base-game Bandit shiv, swapping in a bundle ghost,
        /// removing its hit components and attaching ThrownJutsu with the given kind. It returns
        /// null, registering nothing, when the shiv can't be loaded. If only the ghost is missing,
        /// the shiv's ghost settings are left as they were.
        /// </summary>
        static GameObject CreateThrown(string name, string ghostName, float ghostScale, ThrownJutsu.Kind kind, float speed, float range, DamageTypeCombo damageType)
        {
            GameObject ghost = Ghost(ghostName, ghostName + "Ghost");
            // Scale is set on the ghost prefab itself. Ghost turns off inheriting the projectile's
            // scale, so this value is the one that shows.
            if (ghost) ghost.transform.localScale = Vector3.one * ghostScale;

            GameObject source = NarutoAssets.LoadVanillaAsset<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Bandit2.Bandit2ShivProjectile_prefab);
            if (!source) return null;

            GameObject projectile = source.InstantiateClone(name, true);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.procCoefficient = 1f;
                if (ghost)
                {
                    controller.ghostPrefab = ghost;
                    // The addressable ghost field is looked up under either of two names and
                    // overwritten with an empty reference, so it no longer points at the shiv's
                    // own ghost. If neither field exists, nothing changes.
                    FieldInfo ghostField = typeof(ProjectileController).GetField("ghostPrefabAddress") ?? typeof(ProjectileController).GetField("ghostPrefabReference");
                    ghostField?.SetValue(controller, new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>(string.Empty));
                }
            }

            // Impact, explosion, sticking and damage-zone components are removed, including on
            // inactive children, so none of the shiv's own on-hit behaviour survives in the clone.
            DestroyAll<ProjectileSingleTargetImpact>(projectile);
            DestroyAll<ProjectileImpactExplosion>(projectile);
            DestroyAll<ProjectileStickOnImpact>(projectile);
            DestroyAll<ProjectileDotZone>(projectile);
            projectile.AddComponent<ThrownJutsu>().kind = kind;

            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.desiredForwardSpeed = speed;
                // Lifetime is the time needed to cover range at speed, plus half a second of
                // slack.
                simple.lifetime = range / speed + 0.5f;
                simple.updateAfterFiring = false;
            }

            Rigidbody rigidbody = projectile.GetComponent<Rigidbody>();
            // With gravity off, the thrown shuriken is not pulled downward in flight.
            if (rigidbody) rigidbody.useGravity = false;

            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            if (damage) damage.damageType = damageType;

            Content.AddProjectilePrefab(projectile);
            return projectile;
        }

        /// <summary>
        /// Clones a bundle prefab as a projectile ghost. Passing false to InstantiateClone leaves
        /// it unregistered for networking. The clone is marked never to be pooled and given the
        /// highest VFX priority.
        /// </summary>
        static GameObject Ghost(string name, string cloneName)
        {
            GameObject source = LoadPrefab(name);
            if (!source) return null;

            GameObject ghost = source.InstantiateClone(cloneName, false);
            ghost.AddComponent<ProjectileGhostController>().inheritScaleFromProjectile = false;
            VFXAttributes attributes = ghost.AddComponent<VFXAttributes>();
            attributes.DoNotPool = true;
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            return ghost;
        }

        /// <summary>
        /// Searches inactive children too. DestroyImmediate with allowDestroyingAssets set works on
        /// prefab objects, and the removal takes effect at once, so later GetComponent calls no
        /// longer find these parts.
        /// </summary>
        static void DestroyAll<T>(GameObject prefab) where T : Component
        {
            T[] components = prefab.GetComponentsInChildren<T>(true);
            for (int i = 0; i < components.Length; i++)
            {
                UnityEngine.Object.DestroyImmediate(components[i], true);
            }
        }

        /// <summary>
        /// Logs the missing name together with the bundle's name, then still returns null, leaving
        /// the check to callers.
        /// </summary>
        internal static GameObject LoadPrefab(string name)
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(name);
            if (!prefab)
            {
                Log.ErrorAssetBundle(name, bundle.name);
            }
            return prefab;
        }

        internal static Material LoadMaterial(string name)
        {
            Material material = bundle.LoadAsset<Material>(name);
            if (!material)
            {
                Log.ErrorAssetBundle(name, bundle.name);
            }
            return material;
        }

        /// <summary>
        /// Takes the effect from Modules.Asset.LoadEffect, then sets its DestroyOnTimer to lifetime
        /// seconds and turns off pooling on its VFXAttributes.
        /// </summary>
        internal static GameObject LoadEffect(string name, float lifetime, bool parentToTransform = false, string sound = "")
        {
            GameObject effect = Modules.Asset.LoadEffect(bundle, name, sound, parentToTransform);
            if (effect)
            {
                effect.GetComponent<DestroyOnTimer>().duration = lifetime;
                effect.GetComponent<VFXAttributes>().DoNotPool = true;
            }
            return effect;
        }

        internal static GameObject LoadScaledEffect(string name, float lifetime, string sound = "")
        {
            GameObject effect = LoadEffect(name, lifetime, false, sound);
            if (effect)
            {
                // applyScale makes each spawned copy take the scale supplied when the effect is
                // spawned.
                effect.GetComponent<EffectComponent>().applyScale = true;
            }
            return effect;
        }

        /// <summary>
        /// Loads a base-game asset by key through Addressables and blocks until the load finishes.
        /// A failed load logs the key and type and returns null.
        /// </summary>
        public static T LoadVanillaAsset<T>(string guid) where T : UnityEngine.Object
        {
            var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(guid);
            T asset = handle.WaitForCompletion();
            if (!asset)
            {
                Log.Error("Could not load vanilla asset " + guid + " as " + typeof(T).Name);
            }
            return asset;
        }
    }
}
