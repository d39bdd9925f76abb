/*
 * Loads and prepares every custom asset the survivor uses from one asset bundle: network sounds,
 * materials, effect prefabs and a thrown projectile. Init stores the bundle in a static field that
 * every loader reads, so Init must run before any other member. It then loads materials, then
 * effects, then projectiles. Effects go through shared helpers that set their lifetime and turn
 * off pooling, and many get a light-fade or flicker component afterwards. The projectile is a
 * clone of the vanilla Bandit2 shiv with its impact behaviour removed. Loaders log a missing asset
 * and return null, so results are mostly null-checked before use.
 */
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2BepInExPack.GameAssetPathsBetter;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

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
        public const int bijuuCount = 9;                        // indexed 0..(bijuuCount-1), modulo-safe below
        /// <summary>
        /// Filled by CreateEffects and read only through BijuuShuriken, which wraps the index. A
        /// slot whose load failed stays null.
        /// </summary>
        private static readonly GameObject[] bijuuShurikenPrefabs = new GameObject[bijuuCount];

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
        /// <summary>
        /// Filled in the same loop as bijuuShurikenPrefabs and read through BijuuBurst. A failed
        /// load leaves null in its slot.
        /// </summary>
        private static readonly GameObject[] bijuuBurstEffects = new GameObject[bijuuCount];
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


        public static NetworkSounds staffHitSound;
        public static NetworkSounds armHitSound;
        public static NetworkSounds shurikenGrindSound;


        /// <summary>
        /// Null until Init runs. Any Load call made before then throws a NullReferenceException
        /// when it reads the bundle.
        /// </summary>
        internal static AssetBundle bundle;

        public static void Init(AssetBundle assetBundle)
        {
            // The bundle must be assigned first, because LoadMaterials, CreateEffects and
            // CreateProjectiles all read it.
            bundle = assetBundle;
            // These sounds are built from NarutoSounds names and are not loaded from the bundle.
            staffHitSound    = Modules.Content.CreateAndAddNetworkSounds(NarutoSounds.staffHit);
            armHitSound      = Modules.Content.CreateAndAddNetworkSounds(NarutoSounds.armHit);
            shurikenGrindSound = Modules.Content.CreateAndAddNetworkSounds(NarutoSounds.shurikenGrind);

            LoadMaterials();
            CreateEffects();
            CreateProjectiles();
        }

        private static void LoadMaterials()
        {
            bladeTrailMaterial  = LoadMaterial("matNarutoSixPathsBladeTrail");
            arcMaterial         = LoadMaterial("matNarutoSixPathsArc");
            // Both fields share the same Material instance as arcMaterial, so editing one edits
            // all three. If the arc load fails, all three are null.
            darkArcMaterial     = arcMaterial;
            kirinMaterial       = arcMaterial;
            ghostMaterial       = LoadMaterial("matNarutoSixPathsGhost");
            auraShellMaterial   = LoadMaterial("matNarutoSixPathsAuraShell");
        }

        private static void CreateEffects()
        {
            shurikenHandPrefab = LoadPrefab("NarutoSixPathsShurikenHand");
            Components.LightFlicker.AddTo(shurikenHandPrefab);
            dashTrailPrefab    = LoadPrefab("NarutoSixPathsDashTrail");
            auraPrefab         = LoadPrefab("NarutoSixPathsAura");
            clonePrefab        = LoadPrefab("mdlNarutoSixPathsClone");
            flightPrefab       = LoadPrefab("NarutoSixPathsFlight");
            ashuraPrefab       = LoadPrefab("NarutoSixPathsAshura");
            giantShurikenGoldPrefab = LoadPrefab("NarutoSixPathsGiantShurikenGold");
            giantShurikenDarkPrefab = LoadPrefab("NarutoSixPathsGiantShurikenDark");

            for (int i = 0; i < bijuuCount; i++)
            {
                // e.g. "NarutoSixPathsBijuuShuriken1".."NarutoSixPathsBijuuShuriken9".
                bijuuShurikenPrefabs[i] = LoadPrefab("NarutoSixPathsBijuuShuriken" + (i + 1));
                // a distinct burst per visual.
                bijuuBurstEffects[i] = LoadScaledEffect("NarutoSixPathsBijuuBurst" + (i + 1), 1.4f, NarutoSounds.shurikenBlast);
                // Only bursts that actually loaded get a LightFade.
                if (bijuuBurstEffects[i])
                {
                    Components.LightFade.AddTo(bijuuBurstEffects[i], 0.4f);
                }
            }
            pillarPrefab  = LoadPrefab("NarutoSixPathsPillar");
            skyLightPrefab = LoadPrefab("NarutoSixPathsSkyLight");
            kuramaPrefab = LoadPrefab("NarutoSixPathsKurama");
            normalPrefab = LoadPrefab("NarutoSixPathsNormal");
            Modules.Asset.ConvertAllRenderersToHopooShader(normalPrefab);

            // LoadEffect keeps the prefab's own scale, while the LoadScaledEffect ones below scale
            // with the EffectData that spawns them. The first float is the lifetime in seconds.
            hitSparkEffect    = LoadEffect("NarutoSixPathsHitSpark",  1.0f, false);
            armShockEffect    = LoadEffect("NarutoSixPathsArmShock",  0.8f, false);
            orbShotEffect     = LoadEffect("NarutoSixPathsOrbShot",   0.72f, false);
            if (orbShotEffect)
            {
                // OrbShot is attached to the prefab itself, so every spawned copy carries it.
                orbShotEffect.AddComponent<OrbShot>();
            }
            orbBurstEffect    = LoadScaledEffect("NarutoSixPathsOrbBurst", 1.0f, NarutoSounds.orbHit);
            if (orbBurstEffect)
            {
                Components.LightFade.AddTo(orbBurstEffect, 0.3f);
            }

            hammerBurstEffect = LoadScaledEffect("NarutoSixPathsHammerBurst", 1.4f, NarutoSounds.shurikenBlast);
            if (hammerBurstEffect)
            {
                Components.LightFade.AddTo(hammerBurstEffect, 0.35f);
            }
            // No sound is passed for the grind effect, nor for dashEnd and awaken below.
            shurikenGrindEffect = LoadScaledEffect("NarutoSixPathsShurikenGrind", 2.1f);
            if (shurikenGrindEffect)
            {
                Components.LightFade.AddTo(shurikenGrindEffect, 1.5f);
            }
            shurikenBlastEffect = LoadScaledEffect("NarutoSixPathsShurikenBlast", 1.8f, NarutoSounds.shurikenBlast);
            if (shurikenBlastEffect)
            {
                Components.LightFade.AddTo(shurikenBlastEffect, 0.5f);
            }

            giantBurstGoldEffect = LoadScaledEffect("NarutoSixPathsGiantBurstGold", 2.0f, NarutoSounds.shurikenBlast);
            if (giantBurstGoldEffect)
            {
                Components.LightFade.AddTo(giantBurstGoldEffect, 0.6f);
            }
            giantBurstDarkEffect = LoadScaledEffect("NarutoSixPathsGiantBurstDark", 2.0f, NarutoSounds.bijuudamaBlast);
            if (giantBurstDarkEffect)
            {
                Components.LightFade.AddTo(giantBurstDarkEffect, 0.6f);
            }

            dashBurstEffect = LoadEffect("NarutoSixPathsDashBurst", 0.8f, false);
            if (dashBurstEffect)
            {
                Components.LightFade.AddTo(dashBurstEffect, 0.25f);
            }
            dashEndEffect = LoadScaledEffect("NarutoSixPathsDashEnd", 1.0f);
            if (dashEndEffect)
            {
                Components.LightFade.AddTo(dashEndEffect, 0.3f);
            }
            cloneFlashEffect = LoadEffect("NarutoSixPathsCloneFlash", 1.0f, false);
            awakenEffect = LoadScaledEffect("NarutoSixPathsAwaken", 1.5f);
            if (awakenEffect)
            {
                Components.LightFade.AddTo(awakenEffect, 0.5f);
            }
        }

        // Any index, including negative ones, wraps around the nine variants.
        public static GameObject BijuuShuriken(int i)
        {
            // The double modulo keeps the result in 0..8 even for negative input. For i = -1: -1 %
            // 9 = -1, plus 9 gives 8, and 8 % 9 = 8. For i = 10 the result is 1.
            return bijuuShurikenPrefabs[((i % bijuuCount) + bijuuCount) % bijuuCount];
        }
        public static GameObject BijuuBurst(int i)
        {
            return bijuuBurstEffects[((i % bijuuCount) + bijuuCount) % bijuuCount];
        }

        private static void CreateProjectiles()
        {
            // Speed and range come from NarutoStaticValues. shurikenProjectile stays null if the
            // vanilla shiv cannot be loaded.
            shurikenProjectile = CreateThrown("NarutoSixPathsShurikenProjectile", "NarutoSixPathsShuriken", 1.0f,
                ThrownJutsu.Kind.RasenShuriken, NarutoStaticValues.shurikenSpeed, NarutoStaticValues.shurikenRange, DamageTypeCombo.GenericSecondary);
        }

        /*
         * Clones the vanilla Bandit2 shiv projectile, swaps in our ghost, strips its impact
         * components and sets speed, lifetime (from range) and damage type.
         */
        internal static GameObject CreateThrown(string name, string ghostName, float ghostScale,
            ThrownJutsu.Kind kind, float speed, float range, DamageTypeCombo damageType)
        {
            // The ghost is built and scaled first. Ghost turns off scale inheritance, so this
            // local scale is kept.
            GameObject ghost = Ghost(ghostName, ghostName + "Ghost");
            if (ghost)
            {
                ghost.transform.localScale = Vector3.one * ghostScale;
            }

            GameObject shiv = LoadVanillaAsset<GameObject>(RoR2_Base_Bandit2.Bandit2ShivProjectile_prefab);
            if (!shiv)
            {
                // With no shiv there is nothing to clone, and the ghost built above goes unused.
                return null;
            }

            // The true argument registers the clone for networking; the ghost clone passes false.
            GameObject prefab = PrefabAPI.InstantiateClone(shiv, name, true);
            ProjectileController controller = prefab.GetComponent<ProjectileController>();
            if (controller)
            {
                // A proc coefficient of 1 lets hits trigger item procs at full rate.
                controller.procCoefficient = 1f;
                if (ghost)
                {
                    controller.ghostPrefab = ghost;
                    // Clear the addressable ghost reference so the assigned ghost prefab is used.
                    FieldInfo address = typeof(ProjectileController).GetField("ghostPrefabAddress")
                                     ?? typeof(ProjectileController).GetField("ghostPrefabReference");
                    // If neither field exists, the addressable reference is left as it was cloned.
                    if (address != null)
                    {
                        address.SetValue(controller,
                            new AssetReferenceT<GameObject>(string.Empty));
                    }
                }
            }

            // Removes impact explosions, sticking and damage zones, inactive children included.
            // Later lookups on the prefab no longer find these components, and the added
            // ThrownJutsu decides what the projectile does.
            DestroyAll<ProjectileSingleTargetImpact>(prefab);
            DestroyAll<ProjectileImpactExplosion>(prefab);
            DestroyAll<ProjectileStickOnImpact>(prefab);
            DestroyAll<ProjectileDotZone>(prefab);

            prefab.AddComponent<ThrownJutsu>().kind = kind;

            ProjectileSimple simple = prefab.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.desiredForwardSpeed = speed;
                // The lifetime covers the range plus half a second. For example, speed 100 and
                // range 150 give 150 / 100 + 0.5 = 2 s. A speed of 0 makes this division infinite.
                simple.lifetime = range / speed + 0.5f;
                // Speed is applied at launch only and is not reapplied while the projectile flies.
                simple.updateAfterFiring = false;
            }
            Rigidbody body = prefab.GetComponent<Rigidbody>();
            if (body)
            {
                // Gravity is off so the projectile flies straight for its whole range.
                body.useGravity = false;
            }

            ProjectileDamage damage = prefab.GetComponent<ProjectileDamage>();
            if (damage)
            {
                // Replaces the shiv's damage type outright with the given combo.
                damage.damageType = damageType;
            }

            Content.AddProjectilePrefab(prefab);
            return prefab;
        }

        private static GameObject Ghost(string name, string cloneName)
        {
            GameObject original = LoadPrefab(name);
            if (!original)
            {
                return null;
            }

            // false keeps this clone out of network registration. DoNotPool stops its instances
            // from being pooled.
            GameObject ghost = PrefabAPI.InstantiateClone(original, cloneName, false);
            ProjectileGhostController ghostController = ghost.AddComponent<ProjectileGhostController>();
            ghostController.inheritScaleFromProjectile = false;
            VFXAttributes vfx = ghost.AddComponent<VFXAttributes>();
            vfx.DoNotPool = true;
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            return ghost;
        }

        private static void DestroyAll<T>(GameObject prefab) where T : Component
        {
            // Each removal happens immediately rather than at the end of the frame, so the
            // GetComponent calls later in CreateThrown no longer see these components.
            foreach (T component in prefab.GetComponentsInChildren<T>(true))
            {
                Object.DestroyImmediate(component, true);
            }
        }

        internal static GameObject LoadPrefab(string name)
        {
            // A missing asset is logged with the bundle name and null is returned instead of
            // throwing, so callers must check the result.
            GameObject go = bundle.LoadAsset<GameObject>(name);
            if (!go)
            {
                Log.ErrorAssetBundle(name, bundle.name);
            }
            return go;
        }
        internal static Material LoadMaterial(string name)
        {
            Material mat = bundle.LoadAsset<Material>(name);
            if (!mat)
            {
                Log.ErrorAssetBundle(name, bundle.name);
            }
            return mat;
        }

        // Loads an effect with a fixed lifetime and pooling disabled.
        internal static GameObject LoadEffect(string name, float lifetime, bool parentToTransform = false,
            string sound = "")
        {
            // The loaded effect must carry DestroyOnTimer and VFXAttributes, or these assignments
            // throw. lifetime overrides the timer's duration.
            GameObject effect = Modules.Asset.LoadEffect(bundle, name, sound, parentToTransform);
            if (effect)
            {
                effect.GetComponent<DestroyOnTimer>().duration = lifetime;
                effect.GetComponent<VFXAttributes>().DoNotPool = true;
            }
            return effect;
        }

        // Like LoadEffect, but the effect takes its scale from the spawning EffectData.
        internal static GameObject LoadScaledEffect(string name, float lifetime, string sound = "")
        {
            GameObject effect = LoadEffect(name, lifetime, false, sound);
            if (effect)
            {
                // Requires an EffectComponent on the effect, or this line throws.
                effect.GetComponent<EffectComponent>().applyScale = true;
            }
            return effect;
        }

        public static T LoadVanillaAsset<T>(string guid) where T : Object
        {
            // WaitForCompletion blocks until the Addressables load finishes, so this runs
            // synchronously. A null result is logged and then returned.
            T asset = Addressables.LoadAssetAsync<T>(guid).WaitForCompletion();
            if (!asset)
            {
                Log.Error($"Could not load vanilla asset {guid} as {typeof(T).Name}");
            }
            return asset;
        }
    }
}
