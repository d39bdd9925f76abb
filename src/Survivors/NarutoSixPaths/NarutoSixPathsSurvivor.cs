/*
 * Registers a playable survivor and wires it into the game: body stats, per-renderer materials,
 * hitboxes, entity state machines, a passive plus four skill slots, skins, an AI master and a
 * gauge-driven cast definition, followed by global stat, damage and death hooks.
 * InitializeCharacter sets the order. The base setup produces the prefabs, then static helper
 * modules load, then machines, skills, skins and master, then extra body components, then the Ogi
 * definition that KuramaContent receives, and finally the hooks. Server-side hooks feed orb chakra
 * and the Ogi gauge only from qualifying hits and kills by this body. Shared static state is the
 * Ogi definition, a cached fresnel ramp texture and a lazily resolved body index used by IsNaruto.
 */
using BepInEx.Configuration;
using EntityStates;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Modules.Characters;
using UnityEngine;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking;
using System.Runtime.CompilerServices;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss;
using NarutoSixPathsMod.Ogi;
using static R2API.RecalculateStatsAPI;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    /// <summary>
    /// Derives from SurvivorBase parameterised with itself; the static instance that IsNaruto reads
    /// to resolve bodyName comes from that base.
    /// </summary>
    public class NarutoSixPathsSurvivor : SurvivorBase<NarutoSixPathsSurvivor>
    {
        /// <summary>
        /// Every language token here is this prefix plus a suffix: body name, subtitle, passive,
        /// each skill and the Ogi name and description.
        /// </summary>
        public const string NARUTO_PREFIX = "QUANENIA_NARUTOSIXPATHS_";

        /// <summary>
        /// A single colour used in three places: the body colour, the Ogi definition's colour and
        /// the pip HUD colour.
        /// </summary>
        private static readonly Color gold = new Color(1f, 0.78f, 0.25f);
        /// <summary>
        /// Built once by FresnelRamp and then handed to every material that Cloak touches, so all
        /// cloaked materials sample the same texture object.
        /// </summary>
        private static Texture2D fresnelRamp;

        /// <summary>
        /// Null until InitializeOgi assigns it; InitializeCharacter passes it to KuramaContent.Init
        /// only after that point.
        /// </summary>
        public static OgiDefinition ogi;

        public override string assetBundleName => "narutosixpathsbundle";
        public override string bodyName => "QuaneniaNarutoSixPathsBody";
        public override string masterName => "QuaneniaNarutoSixPathsMonsterMaster";
        public override string modelPrefabName => "mdlNarutoSixPaths";
        public override string displayPrefabName => "NarutoSixPathsDisplay";

        public override string survivorTokenPrefix => NARUTO_PREFIX;

        /// <summary>
        /// Expression-bodied, so each read builds a fresh BodyInfo and loads the portrait again
        /// from assetBundle; it is only valid once assetBundle has been set.
        /// </summary>
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,
            bodyNameToken = NARUTO_PREFIX + "NAME",
            subtitleNameToken = NARUTO_PREFIX + "SUBTITLE",
            characterPortrait = assetBundle.LoadAsset<Texture>("texNarutoSixPathsIcon"),
            bodyColor = gold,

            sortPosition = 106f,

            crosshair = Asset.LoadCrosshair("SimpleDot"),
            podPrefab = null,

            maxHealth = 120f,
            healthRegen = 1.5f,
            armor = 12f,
            damage = 12f,

            moveSpeed = 7.5f,

            jumpCount = 2
        };

        /// <summary>
        /// Each read reloads every material and re-runs the Cloak, Cutout, Plain and KuramaGold
        /// edits on it, then returns a new array in a fixed order: base parts, Kurama parts, the
        /// nine Gudodama balls, final-form parts, then the final-fight marks.
        /// </summary>
        public override CustomRendererInfo[] customRendererInfos
        {
            get
            {
                List<CustomRendererInfo> rendererInfos = new List<CustomRendererInfo>
                {
                    new CustomRendererInfo
                    {
                        // Cloak's second argument is the emission strength and its third is the
                        // fresnel rim boost; for example the body gets a faint 0.22 glow with a
                        // 1.2 rim, while the arms get 0.8 and 3.
                        childName = "NarutoSixPathsBody",
                        material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsBody"), 0.22f, 1.2f)
                    },
                    new CustomRendererInfo
                    {
                        childName = "NarutoSixPathsChakra",
                        material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsChakra"), 0.5f, 2.4f)
                    },
                    new CustomRendererInfo
                    {
                        childName = "NarutoSixPathsCoat",
                        material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsCoat"), 0.55f, 2.8f)
                    },
                    new CustomRendererInfo
                    {
                        childName = "NarutoSixPathsFlame",
                        material = Cutout(Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFlame"), 0.9f, 1.5f)),
                        ignoreOverlays = true
                    },
                    new CustomRendererInfo
                    {
                        childName = "NarutoSixPathsEyes",
                        material = Materials.LoadMaterial(assetBundle, "matNarutoSixPathsEyes")
                    },
                    new CustomRendererInfo
                    {
                        childName = "NarutoSixPathsMark",
                        material = Cutout(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsMark"))
                    },
                    new CustomRendererInfo
                    {
                        childName = "NarutoSixPathsStaff",
                        material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsStaff"), 0.15f, 2.2f)
                    },
                    new CustomRendererInfo
                    {
                        childName = "NarutoSixPathsArms",
                        material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsArms"), 0.8f, 3f),
                        ignoreOverlays = true
                    }
                };

                // KuramaGold runs after Cloak, so its _Color and _EmColor writes are the last ones
                // applied to these materials.
                rendererInfos.Add(new CustomRendererInfo
                {
                    childName = "NarutoSixPathsKurama",
                    material = KuramaGold(Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsKurama"), 0.3f, 1.5f))
                });
                rendererInfos.Add(new CustomRendererInfo
                {
                    childName = "NarutoSixPathsKuramaTails",
                    material = KuramaGold(Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsKuramaTails"), 0.3f, 1.5f))
                });
                // The eye materials are used exactly as loaded, with no emission or rim edits.
                rendererInfos.Add(new CustomRendererInfo
                {
                    childName = "NarutoSixPathsKuramaEyes",
                    material = Materials.LoadMaterial(assetBundle, "matNarutoSixPathsKuramaEyes")
                });
                // Cutout wraps the cloaked material, so the fire gets both the rim glow and alpha
                // cutout; ignoreOverlays is set as on the other flame parts.
                rendererInfos.Add(new CustomRendererInfo
                {
                    childName = "NarutoSixPathsKuramaFire",
                    material = Cutout(Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsKuramaFire"), 0.9f, 1.5f)),
                    ignoreOverlays = true
                });
                rendererInfos.Add(new CustomRendererInfo
                {
                    childName = "NarutoSixPathsKuramaHand",
                    material = KuramaGold(Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsKuramaHand"), 0.6f, 2f)),
                    ignoreOverlays = true
                });

                // Loaded once outside the loop, so all nine balls share this one material object
                // and an edit to it shows on every ball.
                Material gudodamaMaterial = Materials.LoadMaterial(assetBundle, "matNarutoSixPathsGudodama");
                // i runs from 1 to 9, which yields child names GudodamaBall1 through
                // GudodamaBall9.
                for (int i = 1; i <= 9; i++)
                {
                    rendererInfos.Add(new CustomRendererInfo
                    {
                        childName = "GudodamaBall" + i,
                        material = gudodamaMaterial,
                        ignoreOverlays = true
                    });
                }

                // The final-form body takes Plain instead of Cloak: a flat white emission of 0.16
                // and no fresnel rim.
                rendererInfos.Add(new CustomRendererInfo
                {
                    childName = "NarutoSixPathsFinalBody",
                    material = Plain(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFinalBody"))
                });
                // The cloth layers chain Plain, then Cutout, then Materials.SetCull with false, in
                // that order.
                rendererInfos.Add(new CustomRendererInfo
                {
                    childName = "NarutoSixPathsFinalCloth",
                    material = Materials.SetCull(Cutout(Plain(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFinalCloth"))), false)
                });
                rendererInfos.Add(new CustomRendererInfo
                {
                    childName = "NarutoSixPathsFinalCloth2",
                    material = Materials.SetCull(Cutout(Plain(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFinalCloth2"))), false)
                });
                rendererInfos.Add(new CustomRendererInfo
                {
                    childName = "NarutoSixPathsFinalEyes",
                    material = Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFinalEyes")
                });

                // Marks skip Materials.LoadMaterial and load straight from the bundle under "mat"
                // plus the child name; for a mark named X, the asset must be named matX, or the
                // entry receives whatever LoadAsset returns for a missing asset.
                foreach (string mark in NarutoSkins.finalFightMarks)
                    rendererInfos.Add(new CustomRendererInfo
                    {
                        childName = mark,
                        material = assetBundle.LoadAsset<Material>("mat" + mark),
                        ignoreOverlays = true
                    });

                // Every call returns a new array, so callers never share one.
                return rendererInfos.ToArray();
            }
        }

        /// <summary>
        /// Unity's bool check on the material means null or destroyed materials pass through
        /// unchanged. When no _EmTex is set, the main texture becomes the emission mask, so the
        /// whole surface glows faintly white.
        /// </summary>
        private static Material Plain(Material material)
        {
            if (!material) return material;
            if (!material.GetTexture("_EmTex")) material.SetTexture("_EmTex", material.mainTexture);
            Materials.SetEmission(material, 0.16f, Color.white);
            return material;
        }

        /// <summary>
        /// Sets both the CUTOUT keyword and the _EnableCutout float. It returns its argument so
        /// that it can wrap Cloak or Plain in a single expression.
        /// </summary>
        private static Material Cutout(Material material)
        {
            if (material)
            {
                material.EnableKeyword("CUTOUT");
                material.SetFloat("_EnableCutout", 1f);
            }
            return material;
        }

        /// <summary>
        /// Overwrites the base and emission colours with KuramaVisuals values; it is applied last
        /// so Cloak's emission colour does not survive on Kurama parts.
        /// </summary>
        private static Material KuramaGold(Material material)
        {
            if (material)
            {
                material.SetColor("_Color", KuramaVisuals.tint);
                material.SetColor("_EmColor", KuramaVisuals.glowColor);
            }
            return material;
        }

        // The chakra rim: a baked one-dimensional gradient texture read by the fresnel emission.
        private static Texture2D FresnelRamp()
        {
            // Serves the cached texture; Unity's bool conversion also treats a destroyed texture
            // as missing, which triggers a rebuild.
            if (fresnelRamp) return fresnelRamp;
            // 64 columns by 4 rows, RGBA32 and no mipmaps; all four rows get identical colours, so
            // only the horizontal coordinate matters.
            Texture2D ramp = new Texture2D(64, 4, TextureFormat.RGBA32, false);
            // Clamp keeps lookups past either end on the end colours, black at 0 and gold at 1,
            // instead of wrapping gold back onto black.
            ramp.wrapMode = TextureWrapMode.Clamp;
            ramp.name = "texNarutoSixPathsChakraRim";
            // The field is assigned before the fill, so the loop writes through fresnelRamp into
            // the same texture it returns.
            fresnelRamp = ramp;
            Color red = new Color(1f, 0.36f, 0.05f);
            Color gold = new Color(1f, 0.85f, 0.4f);
            for (int x = 0; x < 64; x++)
            {
                // Normalises the column to 0..1; x = 0 gives 0 and x = 63 gives exactly 1.
                float t = x / 63f;
                // Stays 0 up to t = 0.35 and reaches 1 at t = 0.78, eased by SmoothStep. For x =
                // 36, t ≈ 0.571, InverseLerp gives ≈ 0.515, and SmoothStep gives ≈ 0.52, so that
                // column is about half red.
                float red01 = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.78f, t));
                Color rim = Color.Lerp(Color.black, red, red01);
                // The gold blend only starts at t = 0.82, so earlier columns stay black-to-red.
                // For x = 58, t ≈ 0.921, InverseLerp gives ≈ 0.56 and SmoothStep ≈ 0.59 toward
                // gold; x = 63 is pure gold.
                rim = Color.Lerp(rim, gold, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.82f, 1f, t)));
                // Writes the same colour into all four rows of the column.
                for (int y = 0; y < 4; y++) fresnelRamp.SetPixel(x, y, rim);
            }
            // SetPixel only edits the CPU copy; Apply uploads it, and without that step the shader
            // would sample stale pixel data.
            fresnelRamp.Apply();
            return fresnelRamp;
        }

        /// <summary>
        /// Turns on emission and a fresnel rim. glow scales the warm emission and rim becomes
        /// _FresnelBoost; power, ramp and mask are the same for all callers.
        /// </summary>
        private static Material Cloak(Material material, float glow, float rim)
        {
            if (!material) return material;
            // The original _EmTex is read before the next line can replace it, so the fresnel mask
            // below uses the authored mask and not the main texture.
            Texture emissionMask = material.GetTexture("_EmTex");
            if (!emissionMask) material.SetTexture("_EmTex", material.mainTexture);
            // The emission colour is a fixed warm orange whatever the glow value; only the
            // strength changes per material.
            Materials.SetEmission(material, glow, new Color(1f, 0.72f, 0.3f));
            // The keyword and the _FEON float are set together, as Cutout does for its own pair.
            material.EnableKeyword("FRESNEL_EMISSION");
            material.SetFloat("_FEON", 1f);
            material.SetTexture("_FresnelRamp", FresnelRamp());
            // With no authored emission mask, the white texture lets the rim show across the whole
            // surface.
            material.SetTexture("_FresnelMask", emissionMask ? emissionMask : Texture2D.whiteTexture);
            // Power stays at 1.6 for every cloaked material; only _FresnelBoost differs, via the
            // rim argument.
            material.SetFloat("_FresnelPower", 1.6f);
            material.SetFloat("_FresnelBoost", rim);
            return material;
        }

/// <summary>
/// Null, so this body defines no item display rules.
/// </summary>
public override ItemDisplaysBase itemDisplays => null;

        /// <summary>
        /// No unlockable is attached to this character.
        /// </summary>
        public override UnlockableDef characterUnlockableDef => null;

        /// <summary>
        /// Set through protected setters; InitializeCharacter reads them only after
        /// base.InitializeCharacter has returned.
        /// </summary>
        public override GameObject bodyPrefab { get; protected set; }
        public override CharacterBody prefabCharacterBody { get; protected set; }
        public override GameObject characterModelObject { get; protected set; }
        public override CharacterModel prefabCharacterModel { get; protected set; }
        public override GameObject displayPrefab { get; protected set; }
        public override AssetBundle assetBundle { get; protected set; }


        public override void InitializeCharacter()
        {
            // Must run first, since the lines after it use characterModelObject, displayPrefab,
            // bodyPrefab and assetBundle.
            base.InitializeCharacter();
            // Scaling happens before AdditionalBodySetup creates the hitboxes, so
            // CreateHitboxTransform's lossyScale division already includes this factor and cancels
            // it.
            characterModelObject.transform.localScale = Vector3.one * NarutoStaticValues.modelScale;
            if (displayPrefab) displayPrefab.transform.localScale = Vector3.one * NarutoStaticValues.modelScale;
            
            // Receives the two sound bank file names as a string array.
            StormVoice.Init(new string[] { "NarutoSixPaths_Voices.bnk", "NarutoSixPaths_Sfx.bnk" });
            // These static modules load before state machines and skills; the stat hook and pip
            // HUD later read buffs that NarutoBuffs.Init creates.
            NarutoDamage.Init();
            NarutoStates.Init();
            NarutoTokens.Init();
            NarutoBuffs.Init(assetBundle);
            NarutoAssets.Init(assetBundle);

            // Initializing order is important due to everything being dependent on each other
            InitializeEntityStateMachines();
            // Skill defs name the Body, Weapon, Grip and Barrage machines, so the machines must
            // exist before the skills.
            InitializeSkills();
            // Skins depend on prefabCharacterModel and displayPrefab, both available after the
            // base setup.
            InitializeSkins();
            InitializeCharacterMaster();

            AdditionalBodySetup();
            // Has to precede KuramaContent.Init, which receives the static ogi; reversing the two
            // would pass null.
            InitializeOgi();
            KuramaContent.Init(this, bodyPrefab, assetBundle, ogi);

            // Hooks are subscribed only after every buff, definition and body index source they
            // read has been set up.
            AddHooks();

            NarutoKizuna.Init();
            SixPathsGift.Init();

            // The boss setup receives the finished bodyPrefab, after all components and hooks are
            // in place.
            SixPathsBoss.Init(bodyPrefab, assetBundle);
            SixPathsItems.Init(assetBundle);
        }

        private void AdditionalBodySetup()
        {
            // Hitbox groups are created on the model before any components are added.
            AddHitboxes();

            // A fresh body begins in NarutoIntro instead of the main state's default entry.
            prefabCharacterBody.preferredInitialStateType = new SerializableEntityStateType(typeof(NarutoIntro));

            // Components added here live on the body model only; of the model components, only
            // ChakraShell is also put on the lobby display.
            characterModelObject.AddComponent<BladeTrail>();
            characterModelObject.AddComponent<ModelTilt>();
            characterModelObject.AddComponent<OrbsVisual>();
            characterModelObject.AddComponent<ChakraCloak>();
            characterModelObject.AddComponent<ChakraShell>();
            if (displayPrefab) displayPrefab.AddComponent<ChakraShell>();
            characterModelObject.AddComponent<KuramaLook>();
            characterModelObject.AddComponent<KuramaTailStream>();

            // GetComponent assumes bodyPrefab already has a CharacterDeathBehavior; its death
            // state is set to Commando's DeathState.
            bodyPrefab.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(EntityStates.Commando.DeathState));

            Ragdoll.Setup(characterModelObject);

            // The in-game body gets NarutoVoice; the lobby display gets a separate
            // NarutoLobbyVoice.
            bodyPrefab.AddComponent<NarutoVoice>();
            if (displayPrefab) displayPrefab.AddComponent<NarutoLobbyVoice>();

            // Each sound bank must be registered where its events are posted.
            foreach (GameObject prefab in new GameObject[] { bodyPrefab, displayPrefab })
            {
                // displayPrefab may be null, so that array slot is skipped and the body still gets
                // its loader.
                if (!prefab) continue;
                var loader = prefab.AddComponent<RoR2.WwiseUtils.SoundbankLoader>();
                // Both prefabs receive the same bank list from NarutoSounds.
                loader.soundbankStrings = NarutoSounds.soundbanks;
            }
        }

        public void AddHitboxes()
        {
            // This factor only enlarges the staff boxes, applied to their forward offset and size.
            // StaffHitbox ends up centred 1.95 ahead with size 3.6 × 3.6 × 3.9; StaffWideHitbox is
            // centred 2.25 ahead at 6 × 4.8 × 5.1.
            float scale = 1.5f;

            Prefabs.SetupHitBoxGroup(characterModelObject, "StaffGroup",
                CreateHitboxTransform("StaffHitbox", new Vector3(0f, 1.1f, 1.3f * scale), new Vector3(2.4f, 2.4f, 2.6f) * scale));
            Prefabs.SetupHitBoxGroup(characterModelObject, "StaffWideGroup",
                CreateHitboxTransform("StaffWideHitbox", new Vector3(0f, 1.2f, 1.5f * scale), new Vector3(4.0f, 3.2f, 3.4f) * scale));

            // Arm, dash and Kurama boxes use their values unscaled.
            Prefabs.SetupHitBoxGroup(characterModelObject, "ArmGroup",
                CreateHitboxTransform("ArmHitbox", new Vector3(0f, 1.5f, 3.2f), new Vector3(5.5f, 4.5f, 7.0f)));

            // Dash body check
            Prefabs.SetupHitBoxGroup(characterModelObject, "DashGroup",
                CreateHitboxTransform("DashHitbox", new Vector3(0f, 1.1f, 0.6f), new Vector3(3.6f, 3.2f, 4.0f)));

            Prefabs.SetupHitBoxGroup(characterModelObject, "KuramaClawGroup",
                CreateHitboxTransform("KuramaClawHitbox", new Vector3(0f, 2.2f, 4.2f), new Vector3(9f, 6f, 8.5f)));
            // The sweep covers a 15 × 15 footprint centred just 1.5 ahead, so it reaches around
            // and behind the body, unlike the forward claw and charge boxes.
            Prefabs.SetupHitBoxGroup(characterModelObject, "KuramaSweepGroup",
                CreateHitboxTransform("KuramaSweepHitbox", new Vector3(0f, 2.0f, 1.5f), new Vector3(15f, 6f, 15f)));
            Prefabs.SetupHitBoxGroup(characterModelObject, "KuramaChargeGroup",
                CreateHitboxTransform("KuramaChargeHitbox", new Vector3(0f, 2.2f, 3.5f), new Vector3(8f, 6f, 8f)));
        }

        /// <summary>
        /// Makes an empty child of the model and turns world-unit position and size into local
        /// values that cancel the model's accumulated scale.
        /// </summary>
        private Transform CreateHitboxTransform(string name, Vector3 localPosition, Vector3 size)
        {
            Transform modelTransform = characterModelObject.transform;
            Transform obj = new GameObject(name).transform;
            // worldPositionStays is false, so the local values set next are taken as given
            // relative to the model.
            obj.SetParent(modelTransform, false);

            // Hitboxes are authored in world dimensions. Armature scale belongs to
            // the visible rig and must not enter any child OverlapAttack.
            Vector3 parentScale = modelTransform.lossyScale;
            // Each axis is divided by lossyScale. With a uniform lossyScale of 2, a forward offset
            // of 1.3 becomes 0.65 local and lands 1.3 world units ahead again.
            obj.localPosition = new Vector3(localPosition.x / parentScale.x,
                                            localPosition.y / parentScale.y,
                                            localPosition.z / parentScale.z);
            // Size uses the same division, so the box keeps its stated world size however the
            // model is scaled.
            obj.localScale = new Vector3(size.x / parentScale.x,
                                         size.y / parentScale.y,
                                         size.z / parentScale.z);
            return obj;
        }

        /// <summary>
        /// Each skill names a machine, and separate machines can hold states at the same time, so
        /// the grip, barrage and Ogi can run alongside weapon attacks.
        /// </summary>
        public override void InitializeEntityStateMachines()
        {
            // clear the standard entity state machines
            Prefabs.ClearEntityStateMachines(bodyPrefab);

            // The Body machine starts in SpawnTeleporterState and idles in NarutoSixPathsMain; the
            // Golden Flash dash runs here because it moves the body.
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(NarutoSixPathsMain), typeof(SpawnTeleporterState));

            // Runs the primary combo and Rasen-Shuriken throw.
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon", null, null, true, true);

            // The name "Ogi" must match OgiDefinition.machineName set in InitializeOgi; Barrage
            // runs the special.
            Prefabs.AddEntityStateMachine(bodyPrefab, "Ogi", null, null, true, true);
            Prefabs.AddEntityStateMachine(bodyPrefab, "Barrage", null, null, true, true);

            // Runs Chakra Grip, separate from Weapon so that grip and attacks do not interrupt one
            // another.
            Prefabs.AddEntityStateMachine(bodyPrefab, "Grip", null, null, true, true);

            Prefabs.AddEntityStateMachine(bodyPrefab, "Flight", null, null, true, true);

        }

        /// <summary>
        /// The cloned generic skills are cleared first so that only the families added below stay
        /// on the body.
        /// </summary>
        public override void InitializeSkills()
        {
            // remove the genericskills from the commando body we cloned
            Skills.ClearGenericSkills(bodyPrefab);

            // add our own
            AddPassiveSkill();
            AddPrimarySkills();
            AddSecondarySkills();
            AddUtilitySkills();
            AddSpecialSkills();
        }

        /// <summary>
        /// The passive is only display data (name, description, icon); its behaviour lives in the
        /// hooks and components.
        /// </summary>
        private void AddPassiveSkill()
        {
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = NARUTO_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = NARUTO_PREFIX + "PASSIVE_DESCRIPTION",
                icon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsPassiveIcon"),
            };
        }

        private void AddPrimarySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);

            // A SlotSteppedSkillDef, so the primary runs as a stepped combo on the Weapon machine.
            var taijutsu = Skills.CreateSkillDef<SlotSteppedSkillDef>(new SkillDefInfo(
                "NarutoSixPathsTaijutsu",
                NARUTO_PREFIX + "PRIMARY_TAIJUTSU_NAME",
                NARUTO_PREFIX + "PRIMARY_TAIJUTSU_DESCRIPTION",
                assetBundle.LoadAsset<Sprite>("texNarutoSixPathsPrimaryIcon"),
                new SerializableEntityStateType(typeof(NarutoPrimary)), "Weapon", true));
            // Five steps; stepGraceDuration is 0.6 seconds.
            taijutsu.stepCount = 5;
            taijutsu.stepGraceDuration = 0.6f;

            Skills.AddPrimarySkills(bodyPrefab, taijutsu);
        }

        private void AddSecondarySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);

            // Charges come from shurikenCharges and refill one per shurikenCooldown interval;
            // fullRestockOnAssign starts it full, and mustKeyPress requires a fresh press for each
            // throw.
            SkillDef shuriken = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsRasenShuriken",
                skillNameToken = NARUTO_PREFIX + "SECONDARY_SHURIKEN_NAME",
                skillDescriptionToken = NARUTO_PREFIX + "SECONDARY_SHURIKEN_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsSecondaryIcon"),

                activationState = new SerializableEntityStateType(typeof(RasenShurikenThrow)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = NarutoStaticValues.shurikenCooldown,
                baseMaxStock = NarutoStaticValues.shurikenCharges,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,

                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });

            // The shuriken is the only variant in the secondary family.
            Skills.AddSecondarySkills(bodyPrefab, shuriken);
        }

        // Chakra Grip
        private void AddUtilitySkills()
        {
            // Grip and dash share this single utility family as two variants; grip holds one stock
            // on gripCooldown.
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);

            SkillDef grip = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsChakraGrip",
                skillNameToken = NARUTO_PREFIX + "UTILITY_GRIP_NAME",
                skillDescriptionToken = NARUTO_PREFIX + "UTILITY_GRIP_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsUtilityIcon"),

                activationState = new SerializableEntityStateType(typeof(ChakraGrip)),
                activationStateMachineName = "Grip",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = NarutoStaticValues.gripCooldown,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,

                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });

            // Golden Flash, the other utility: a dash that moves the body, so it runs on the Body
            // machine.
            SkillDef dash = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsGoldenFlash",
                skillNameToken = NARUTO_PREFIX + "UTILITY_DASH_NAME",
                skillDescriptionToken = NARUTO_PREFIX + "UTILITY_DASH_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsDashIcon"),

                activationState = new SerializableEntityStateType(typeof(GoldenFlash)),
                activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = NarutoStaticValues.dashCooldown,
                baseMaxStock = NarutoStaticValues.dashCharges,
                mustKeyPress = true,
                cancelSprintingOnActivation = false
            });

            // Grip is passed before dash when the family is filled.
            Skills.AddUtilitySkills(bodyPrefab, grip, dash);
        }

        private void AddSpecialSkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);

            // A single stock on barrageCooldown, running on its own Barrage machine.
            SkillDef beast = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsBijuuBarrage",
                skillNameToken = NARUTO_PREFIX + "SPECIAL_BARRAGE_NAME",
                skillDescriptionToken = NARUTO_PREFIX + "SPECIAL_BARRAGE_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsSpecialIcon"),

                activationState = new SerializableEntityStateType(typeof(BijuuBarrage)),
                activationStateMachineName = "Barrage",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = NarutoStaticValues.barrageCooldown,
                baseMaxStock = 1,

                isCombatSkill = true,
                mustKeyPress = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false
            });

            Skills.AddSpecialSkills(bodyPrefab, beast);
        }

        public override void InitializeSkins()
        {
            // Skin setup uses the prefab model, the display prefab and the main skin icon.
            NarutoSkins.Init(prefabCharacterModel, displayPrefab, assetBundle.LoadAsset<Sprite>("texMainSkin"));
        }

        public override void InitializeCharacterMaster()
        {
            // The AI master is built for this body under masterName.
            NarutoAI.Init(bodyPrefab, masterName);
        }

        private void InitializeOgi()
        {
            // The gauge value is stored in a buff marked hidden, so it does not show in the
            // standard buff display.
            BuffDef gauge = Content.CreateAndAddBuff("NarutoSixPathsOgiGauge",
                null, Color.white, true, false);
            gauge.isHidden = true;

            // castState is a factory, so every cast gets a new AshuraShuriken state; the cast key
            // defaults to X and can be changed in config.
            ogi = new OgiDefinition
            {
                bodyName = bodyName,
                gaugeBuff = gauge,
                gaugeMax = NarutoStaticValues.gaugeMax,
                castThreshold = NarutoStaticValues.castThreshold,
                key = Config.BindAndOptions<KeyboardShortcut>("Ogi", "Ogi cast key",
                    new KeyboardShortcut(KeyCode.X), "Casts his Ogi (Ashura's avatar and its two Rasen-Shuriken) once its gauge holds enough"),
                castState = () => new AshuraShuriken(),
                machineName = "Ogi",
                priority = InterruptPriority.Skill,
                nameToken = NARUTO_PREFIX + "OGI_NAME",
                descriptionToken = NARUTO_PREFIX + "OGI_DESCRIPTION",
                icon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsOgiIcon"),
                color = gold
            };
            // Registration happens before OgiMastery.Init and before the controller component is
            // added to the body prefab.
            OgiController.Register(ogi);
            OgiMastery.Init();
            bodyPrefab.AddComponent<OgiController>();

            // Three pips that count stacks of orbBuff, showing 0 if that buff was never created;
            // points reads Gudodama.Chakra.
            PipHud.Register(new PipHud.Source
            {
                bodyName = bodyName,
                pips = 3,
                filled = body => NarutoBuffs.orbBuff ? body.GetBuffCount(NarutoBuffs.orbBuff) : 0,
                points = Gudodama.Chakra,
                color = gold
            });
        }

        /// <summary>
        /// Subscriptions are additive, so a second call here would make every handler run twice per
        /// event.
        /// </summary>
        private void AddHooks()
        {
            R2API.RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;

            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;

            OgiHud.Init();

            OgiMastery.AddHooks();
            // DamageMeter filters with IsNaruto; its stage note concatenates the orb, barrage and
            // Ogi reports in that order.
            DamageMeter.Init("Naruto (Six Paths)", IsNaruto);
            DamageMeter.tag = NarutoDamage.Tag;
            DamageMeter.stageNote = () => OrbStats.Report() + BarrageStats.Report() + OgiStats.Report();
            HitStop.Init(IsNaruto);
        }

        /// <summary>
        /// BodyIndex.None means not resolved yet; IsNaruto fills it on first use.
        /// </summary>
        private static BodyIndex narutoBodyIndex = BodyIndex.None;

        public static bool IsNaruto(CharacterBody body)
        {
            // Looked up lazily because the body catalog may not be ready at registration. A None
            // result leaves the cache empty and the next call tries again.
            if (narutoBodyIndex == BodyIndex.None && instance != null)
                narutoBodyIndex = BodyCatalog.FindBodyIndex(instance.bodyName);
            // A null body or one with index None never matches, so an unresolved cache cannot
            // match a body with no index.
            return body && body.bodyIndex != BodyIndex.None && body.bodyIndex == narutoBodyIndex;
        }

        private static void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, StatHookEventArgs args)
        {
            // Applies to every body carrying these buffs, not only this survivor.
            if (sender.HasBuff(NarutoBuffs.slowedBuff)) args.moveSpeedReductionMultAdd += NarutoStaticValues.comboMoveSlow;
            if (sender.HasBuff(NarutoBuffs.ashuraBuff)) args.armorAdd += NarutoStaticValues.ashuraArmor;
        }

        // Only direct hits from his own skills count here.
        private static bool OwnSkill(DamageInfo damageInfo)
        {
            // Damage over time and zero-proc hits are rejected first.
            if ((damageInfo.damageType.damageType & DamageType.DoT) != 0
                || damageInfo.procCoefficient <= 0f) return false;
            // Orb and Ogi damage are excluded so they cannot feed the resources they come from.
            if (NarutoDamage.IsOrb(damageInfo)) return false;
            if (NarutoDamage.IsOgi(damageInfo))
                return false;
            // Needs a skill damage source and an empty proc chain. A primary hit with proc 1
            // counts; the same damage re-dealt by an item proc carries a non-default mask and is
            // rejected.
            return (damageInfo.damageType.damageSource & (DamageSource.Primary | DamageSource.Secondary
                | DamageSource.Utility | DamageSource.Special)) != 0
                && damageInfo.procChainMask.Equals(default(ProcChainMask));
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // Runs only on the server, where gauge and chakra changes happen.
            if (!NetworkServer.active || report == null) return;

            // Acts only when this survivor is the attacker and a victim body exists.
            if (IsNaruto(report.attackerBody) && report.victimBody)
            {
                CharacterBody attacker = report.attackerBody;
                DamageInfo info = report.damageInfo;

                // Self-damage is ignored entirely.
                if (attacker != report.victimBody && info != null)
                {
                    // NarutoKizuna sees every non-self hit, including ones that fail OwnSkill or
                    // land while exhausted.
                    NarutoKizuna.OnHit(report);
                    // Nothing fills while the spent mode is recharging.
                    if (OwnSkill(info) && !SixPathsKizunaPart.Going(attacker))
                        if (!KuramaContent.exhaustedBuff
                            || !attacker.HasBuff(KuramaContent.exhaustedBuff))
                        {
                            // Chakra fill scales with proc coefficient: a normal hit at proc 0.5
                            // fills 0.5, and a barrage hit at proc 1 fills barrageOrbShare.
                            Gudodama.Fill(attacker, info.procCoefficient
                                * (NarutoDamage.IsBarrage(info) ? NarutoStaticValues.barrageOrbShare : 1f), report.victim);
                            // The gauge uses gaugePerHit times proc with no barrage share, so a
                            // proc 0.5 hit adds half of gaugePerHit.
                            OgiGauge.Add(attacker, NarutoStaticValues.gaugePerHit * info.procCoefficient);
                        }

                    // This sits outside the fill gate. A killing primary hit whose force is within
                    // 1 of finisherForce is treated as the finisher and gets an extra push of
                    // finisherKillForce in the same direction.
                    if (!report.victim.alive
                        && (info.damageType.damageSource & DamageSource.Primary) != 0
                        && Mathf.Abs(info.force.magnitude - NarutoStaticValues.finisherForce) < 1f)
                        report.victim.TakeDamageForce(info.force.normalized * NarutoStaticValues.finisherKillForce, true, false);
                }
            }
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            // Server only, self-kills excluded, and only when this survivor is the killer.
            if (!NetworkServer.active || report == null || report.victimBody == report.attackerBody
                || !IsNaruto(report.attackerBody)) return;
            CharacterBody victim = report.victimBody;
            // Champion or boss beats elite, and elite beats normal, so an elite boss earns the
            // boss amount; a missing victim body gets the normal amount.
            float gain = victim && (victim.isChampion || victim.isBoss) ? NarutoStaticValues.gaugePerBossKill
                : victim && victim.isElite ? NarutoStaticValues.gaugePerEliteKill : NarutoStaticValues.gaugePerKill;
            OgiGauge.Add(report.attackerBody, gain);
        }
    }
}
