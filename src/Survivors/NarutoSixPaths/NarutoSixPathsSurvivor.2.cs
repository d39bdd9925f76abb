/*
 * Sets up a playable survivor and its server-side rules: the base stats, the renderer materials
 * (with a glow and a rim ramp built in code), the hitboxes, the entity state machines, four skill
 * slots plus a passive, skins, the AI master, and a separately keyed Ogi cast with its own gauge.
 * InitializeCharacter fixes the order: the base setup first, then the helper modules, then state
 * machines, skills, skins, master and extra body parts, then the Ogi, then the hooks. Once the
 * hooks are in place, server damage reports from this body fill the orb gauge and the Ogi gauge,
 * and its kills add rank-weighted Ogi charge. Three pieces of static state are shared: the Ogi
 * definition, the cached rim ramp texture and the lazily resolved body index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.Skills;
using EntityStates;
using R2API;
using UnityEngine.ResourceManagement.AsyncOperations;
using NarutoSixPathsMod.Modules.Characters;
using Skills = NarutoSixPathsMod.Modules.Skills;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public class NarutoSixPathsSurvivor : SurvivorBase<NarutoSixPathsSurvivor>
    {
        public override string assetBundleName => "narutosixpathsbundle";

        public override string bodyName => "NarutoSixPathsBody";

        public override string masterName => "NarutoSixPathsMonsterMaster";

        public override string modelPrefabName => "mdlNarutoSixPaths";
        public override string displayPrefabName => "NarutoSixPathsDisplay";

        /// <summary>
        /// Every language token this survivor registers (name, subtitle, skills, passive, Ogi) is
        /// this prefix plus a suffix.
        /// </summary>
        public const string NARUTO_PREFIX = "QUANENIA_NARUTOSIXPATHS_";

        public override string survivorTokenPrefix => NARUTO_PREFIX;

        /// <summary>
        /// Stays null until InitializeOgi runs inside InitializeCharacter.
        /// </summary>
        public static NarutoSixPathsMod.Ogi.OgiDefinition ogi;

        /// <summary>
        /// Expression-bodied, so each read builds a new BodyInfo and calls LoadAsset for the
        /// portrait again.
        /// </summary>
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,
            bodyNameToken = NARUTO_PREFIX + "NAME",
            subtitleNameToken = NARUTO_PREFIX + "SUBTITLE",

            characterPortrait = assetBundle.LoadAsset<Texture>("texNarutoSixPathsIcon"),
            bodyColor = gold,
            sortPosition = 106,

            crosshair = Asset.LoadCrosshair("SimpleDot"),
            podPrefab = null,

            maxHealth = 120f,
            healthRegen = 1.5f,
            armor = 12f,
            damage = 12f,

            moveSpeed = 7.5f,
            jumpCount = 2,
        };

        private static readonly Color gold = new Color(1.0f, 0.78f, 0.25f);

        /// <summary>
        /// Each read builds a new array in a fixed order: eight named renderers, nine orb balls,
        /// four final-fight meshes, then one entry per name in NarutoSkins.finalFightMarks. The
        /// Cloak, Cutout and Plain helpers change the loaded materials in place before they are
        /// handed over.
        /// </summary>
        public override CustomRendererInfo[] customRendererInfos
        {
            get
            {
                var infos = new List<CustomRendererInfo>
                {
                    new CustomRendererInfo { childName = "NarutoSixPathsBody", material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsBody"), 0.22f, 1.2f) },
                    new CustomRendererInfo { childName = "NarutoSixPathsChakra", material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsChakra"), 0.50f, 2.4f) },
                    new CustomRendererInfo { childName = "NarutoSixPathsCoat", material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsCoat"), 0.55f, 2.8f) },
                    new CustomRendererInfo { childName = "NarutoSixPathsFlame", material = Cutout(Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFlame"), 0.90f, 1.5f)), ignoreOverlays = true },
                    new CustomRendererInfo { childName = "NarutoSixPathsEyes", material = Materials.LoadMaterial(assetBundle, "matNarutoSixPathsEyes") },
                    new CustomRendererInfo { childName = "NarutoSixPathsMark", material = Cutout(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsMark")) },
                    new CustomRendererInfo { childName = "NarutoSixPathsStaff", material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsStaff"), 0.15f, 2.2f) },
                    new CustomRendererInfo { childName = "NarutoSixPathsArms", material = Cloak(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsArms"), 0.80f, 3.0f), ignoreOverlays = true },
                };
                // One material is shared by all nine ball renderers and gets no glow or rim
                // treatment.
                var gudodama = Materials.LoadMaterial(assetBundle, "matNarutoSixPathsGudodama");
                // Runs for i = 1 to 9 inclusive, giving the child names GudodamaBall1 through
                // GudodamaBall9.
                for (int i = 1; i <= 9; i++)
                {
                    infos.Add(new CustomRendererInfo { childName = "GudodamaBall" + i, material = gudodama, ignoreOverlays = true });
                }
                // the final-fight body, coat layers and eyes
                infos.Add(new CustomRendererInfo { childName = "NarutoSixPathsFinalBody", material = Plain(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFinalBody")) });
                // Both cloth layers get the Plain treatment first, then the cutout keyword, then
                // SetCull with false.
                infos.Add(new CustomRendererInfo { childName = "NarutoSixPathsFinalCloth", material = Materials.SetCull(Cutout(Plain(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFinalCloth"))), false) });
                infos.Add(new CustomRendererInfo { childName = "NarutoSixPathsFinalCloth2", material = Materials.SetCull(Cutout(Plain(Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFinalCloth2"))), false) });
                infos.Add(new CustomRendererInfo { childName = "NarutoSixPathsFinalEyes", material = Materials.LoadMaterial(assetBundle, "matNarutoSixPathsFinalEyes") });
                foreach (var mark in NarutoSkins.finalFightMarks)
                {
                    // Each mark's material is looked up by "mat" plus its child name, so a mark
                    // named Foo must have an asset matFoo in the bundle, or LoadAsset returns
                    // null.
                    infos.Add(new CustomRendererInfo { childName = mark, material = assetBundle.LoadAsset<Material>("mat" + mark), ignoreOverlays = true });
                }
                return infos.ToArray();
            }
        }

        // the plain treatment for the final-fight meshes: no fresnel rim, no cloak glow; the
        // emission texture is backfilled from the main texture and lit with a faint white
        private static Material Plain(Material material)
        {
            // Unity's implicit bool check lets a missing or destroyed material pass straight
            // through unchanged.
            if (!material) return material;
            // An existing emission texture is kept; only an empty slot is filled from the main
            // texture.
            if (!material.GetTexture("_EmTex")) material.SetTexture("_EmTex", material.mainTexture);
            Materials.SetEmission(material, 0.16f, Color.white);
            return material;
        }

        /// <summary>
        /// Sets both the shader keyword and the float, and returns a null material untouched so
        /// calls can be nested.
        /// </summary>
        private static Material Cutout(Material material)
        {
            if (material) { material.EnableKeyword("CUTOUT"); material.SetFloat("_EnableCutout", 1f); }
            return material;
        }

        // the chakra glow: EmTex (backfilled from the main texture when missing) in warm gold,
        // and a fresnel rim masked by the original emission texture
        private static Material Cloak(Material material, float glow, float rim)
        {
            if (!material) return material;
            // Read before the backfill on the next line, so the rim mask below uses the material's
            // own emission texture and not the copied main texture.
            var chakra = material.GetTexture("_EmTex");
            if (!chakra) material.SetTexture("_EmTex", material.mainTexture);
            // The glow argument is the emission strength: for example 0.80 on the arms versus 0.15
            // on the staff, all in the same warm gold.
            Materials.SetEmission(material, glow, new Color(1.0f, 0.72f, 0.30f));
            material.EnableKeyword("FRESNEL_EMISSION");
            material.SetFloat("_FEON", 1f);
            material.SetTexture("_FresnelRamp", FresnelRamp());
            // With no emission texture of its own, the mask is plain white, so the rim shows over
            // the whole mesh.
            material.SetTexture("_FresnelMask", chakra ? chakra : Texture2D.whiteTexture);
            material.SetFloat("_FresnelPower", 1.6f);
            // The rim argument drives the fresnel boost, from 1.2 on the body up to 3.0 on the
            // arms.
            material.SetFloat("_FresnelBoost", rim);
            return material;
        }

        // the rim: black shading through deep chakra orange to bright cream at the very rim
        private static Texture2D fresnelRamp;
        /// <summary>
        /// Built once and cached in the static field; the Unity bool check also rebuilds it if the
        /// cached texture was destroyed.
        /// </summary>
        private static Texture2D FresnelRamp()
        {
            if (fresnelRamp) return fresnelRamp;
            fresnelRamp = new Texture2D(64, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "texNarutoSixPathsChakraRim" };
            var warm = new Color(1.0f, 0.36f, 0.05f);
            var cream = new Color(1.0f, 0.85f, 0.40f);
            for (int x = 0; x < 64; x++)
            {
                // Maps the 64 columns onto 0 to 1, with x = 0 giving 0 and x = 63 giving 1.
                float t = x / 63f;
                // Black up to t = 0.35, then eased to the warm orange by t = 0.78; x = 50 (t ≈
                // 0.794) is pure orange, since the cream step below only starts at 0.82.
                var color = Color.Lerp(Color.black, warm, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.78f, t)));
                // Over t from 0.82 to 1 the orange eases into cream, so x = 63 is fully cream.
                color = Color.Lerp(color, cream, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.82f, 1f, t)));
                // All four rows get the same color, so the ramp varies only along x.
                for (int y = 0; y < 4; y++) fresnelRamp.SetPixel(x, y, color);
            }
            // Texture2D.Apply uploads the SetPixel changes to the GPU; without it the shader would
            // sample the texture's old contents.
            fresnelRamp.Apply();
            return fresnelRamp;
        }

        public override UnlockableDef characterUnlockableDef => null;

        public override ItemDisplaysBase itemDisplays => null;

        public override AssetBundle assetBundle { get; protected set; }

        public override GameObject bodyPrefab { get; protected set; }

        public override CharacterBody prefabCharacterBody { get; protected set; }

        public override GameObject characterModelObject { get; protected set; }

        public override CharacterModel prefabCharacterModel { get; protected set; }

        public override GameObject displayPrefab { get; protected set; }

        public override void InitializeCharacter()
        {
            // Everything below dereferences characterModelObject and bodyPrefab without checks, so
            // the base setup must leave them assigned.
            base.InitializeCharacter();

            // Scaled before AddHitboxes runs, because CreateHitboxTransform divides by the model's
            // lossyScale to keep the hitboxes at their stated world size.
            characterModelObject.transform.localScale = Vector3.one * 1.17f;
            if (displayPrefab) displayPrefab.transform.localScale = Vector3.one * 1.17f;

            // its own Wwise banks: the voice lines and the sfx
            NarutoSixPathsMod.Modules.StormVoice.Init(new string[] { "NarutoSixPaths_Voices.bnk", "NarutoSixPaths_Sfx.bnk" });

            // Module setup runs before the skills and hooks; for example, the stat hook and the
            // pip HUD read buffs from NarutoBuffs.
            NarutoDamage.Init();
            NarutoStates.Init();
            NarutoTokens.Init();
            NarutoBuffs.Init(assetBundle);
            NarutoAssets.Init(assetBundle);

            // Comes before InitializeSkills because the skill defs and the Ogi name their state
            // machines by string.
            InitializeEntityStateMachines();
            InitializeSkills();
            InitializeSkins();
            InitializeCharacterMaster();
            AdditionalBodySetup();

            // Runs after the body setup because it adds OgiController to bodyPrefab, after
            // registering the definition.
            InitializeOgi();

            AddHooks();

            Bonds.NarutoKizuna.Init();
        }

        private void AdditionalBodySetup()
        {
            AddHitboxes();
            // Bodies spawned from this prefab start in NarutoIntro.
            prefabCharacterBody.preferredInitialStateType = new SerializableEntityStateType(typeof(NarutoIntro));

            characterModelObject.AddComponent<BladeTrail>();
            characterModelObject.AddComponent<ModelTilt>();
            characterModelObject.AddComponent<OrbsVisual>();

            // chakra cloak over the whole body, and its shell
            characterModelObject.AddComponent<ChakraCloak>();
            characterModelObject.AddComponent<ChakraShell>();
            if (displayPrefab) displayPrefab.AddComponent<ChakraShell>();

            // The death behavior is read without a null check, so the prefab must already carry
            // CharacterDeathBehavior.
            var death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            death.deathState = new SerializableEntityStateType(typeof(EntityStates.Commando.DeathState));

            Ragdoll.Setup(characterModelObject);
            bodyPrefab.AddComponent<NarutoVoice>();
            if (displayPrefab) displayPrefab.AddComponent<NarutoLobbyVoice>();

            // the soundbanks loaded on the body and the display
            foreach (var prefab in new[] { bodyPrefab, displayPrefab })
            {
                if (prefab) prefab.AddComponent<RoR2.WwiseUtils.SoundbankLoader>()
                    .soundbankStrings = NarutoSounds.soundbanks;
            }
        }

        public void AddHitboxes()
        {
            // Applied only to the two staff groups, scaling both the forward offset and the size;
            // StaffHitbox ends up 3.6 × 3.6 × 3.9 at z = 1.95. The arm and dash boxes use their
            // numbers as written.
            var hitboxScale = 1.5f;
            Prefabs.SetupHitBoxGroup(characterModelObject, "StaffGroup", new Transform[]
            {
                CreateHitboxTransform("StaffHitbox", new Vector3(0f, 1.1f, 1.3f * hitboxScale), new Vector3(2.4f, 2.4f, 2.6f) * hitboxScale),
            });
            Prefabs.SetupHitBoxGroup(characterModelObject, "StaffWideGroup", new Transform[]
            {
                CreateHitboxTransform("StaffWideHitbox", new Vector3(0f, 1.2f, 1.5f * hitboxScale), new Vector3(4.0f, 3.2f, 3.4f) * hitboxScale),
            });
            Prefabs.SetupHitBoxGroup(characterModelObject, "ArmGroup", new Transform[]
            {
                CreateHitboxTransform("ArmHitbox", new Vector3(0f, 1.5f, 3.2f), new Vector3(5.5f, 4.5f, 7f)),
            });
            Prefabs.SetupHitBoxGroup(characterModelObject, "DashGroup", new Transform[]
            {
                CreateHitboxTransform("DashHitbox", new Vector3(0f, 1.1f, 0.6f), new Vector3(3.6f, 3.2f, 4f)),
            });
        }

        // positions and sizes are given in world units; the model's scale is divided out
        private Transform CreateHitboxTransform(string name, Vector3 localPosition, Vector3 size)
        {
            var modelTransform = characterModelObject.transform;
            var t = new GameObject(name).transform;
            // Passing false keeps the local values assigned next relative to the model rather than
            // converting a world pose.
            t.SetParent(modelTransform, false);
            var lossyScale = modelTransform.lossyScale;
            // Example: with a lossyScale of 1.17 in every axis, a z of 1.95 becomes about 1.67
            // locally, which is 1.95 again in world units.
            t.localPosition = new Vector3(localPosition.x / lossyScale.x, localPosition.y / lossyScale.y, localPosition.z / lossyScale.z);
            t.localScale = new Vector3(size.x / lossyScale.x, size.y / lossyScale.y, size.z / lossyScale.z);
            return t;
        }
        public override void InitializeEntityStateMachines()
        {
            Prefabs.ClearEntityStateMachines(bodyPrefab);

            // Every skill def below names one of these machines, so each name must match its
            // activationStateMachineName exactly.
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(NarutoSixPathsMain), typeof(SpawnTeleporterState));

            // The primary and the secondary share the Weapon machine.
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon");

            // the Ogi's own state machine
            Prefabs.AddEntityStateMachine(bodyPrefab, "Ogi");

            // The utility runs on Grip, the special on Barrage and the Ogi on Ogi; separate
            // machines run side by side, so these states need not wait for a Weapon attack to end.
            Prefabs.AddEntityStateMachine(bodyPrefab, "Barrage");

            Prefabs.AddEntityStateMachine(bodyPrefab, "Grip");

            Prefabs.AddEntityStateMachine(bodyPrefab, "Flight");
        }

        #region skills
        public override void InitializeSkills()
        {
            // Each Add method below creates its slot's family first and then fills it, so the
            // clear has to come first.
            Skills.ClearGenericSkills(bodyPrefab);
            AddPassiveSkill();
            AddPrimarySkills();
            AddSecondarySkills();
            AddUtilitySkills();
            AddSpecialSkills();
        }

        private void AddPassiveSkill()
        {
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = NARUTO_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = NARUTO_PREFIX + "PASSIVE_DESCRIPTION",
                icon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsPassiveIcon")
            };
        }

        #region primary
        private void AddPrimarySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);
            var taijutsu = Skills.CreateSkillDef<SlotSteppedSkillDef>(new SkillDefInfo(
                "NarutoSixPathsTaijutsu",
                NARUTO_PREFIX + "PRIMARY_TAIJUTSU_NAME",
                NARUTO_PREFIX + "PRIMARY_TAIJUTSU_DESCRIPTION",
                assetBundle.LoadAsset<Sprite>("texNarutoSixPathsPrimaryIcon"),
                new SerializableEntityStateType(typeof(NarutoPrimary)),
                "Weapon",
                true));
            // Both values are set on the def after it has been created.
            taijutsu.stepCount = 5;
            taijutsu.stepGraceDuration = 0.6f;
            Skills.AddPrimarySkills(bodyPrefab, new SkillDef[] { taijutsu });
        }

        #endregion

        #region secondary
        private void AddSecondarySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);
            // Two stocks that recharge one at a time every 6 seconds; after both are spent, the
            // first returns at 6 s and the second at 12 s.
            var shuriken = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsRasenShuriken",
                skillNameToken = NARUTO_PREFIX + "SECONDARY_SHURIKEN_NAME",
                skillDescriptionToken = NARUTO_PREFIX + "SECONDARY_SHURIKEN_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsSecondaryIcon"),
                activationState = new SerializableEntityStateType(typeof(RasenShurikenThrow)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill,
                baseRechargeInterval = 6f,
                baseMaxStock = 2,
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
            Skills.AddSecondarySkills(bodyPrefab, shuriken);
        }
        #endregion

        #region utility
        private void AddUtilitySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);
            // The utility has one stock on an 8 second recharge and runs on the Grip machine
            // instead of Weapon.
            var grip = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsChakraGrip",
                skillNameToken = NARUTO_PREFIX + "UTILITY_GRIP_NAME",
                skillDescriptionToken = NARUTO_PREFIX + "UTILITY_GRIP_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsUtilityIcon"),
                activationState = new SerializableEntityStateType(typeof(ChakraGrip)),
                activationStateMachineName = "Grip",
                interruptPriority = InterruptPriority.Skill,
                baseRechargeInterval = 8f,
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

            Skills.AddUtilitySkills(bodyPrefab, grip);
        }
        #endregion

        #region special
        private void AddSpecialSkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);
            // Sets fewer fields than the other skill defs; the rest keep whatever SkillDefInfo
            // gives by default.
            var barrage = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsBijuuBarrage",
                skillNameToken = NARUTO_PREFIX + "SPECIAL_BARRAGE_NAME",
                skillDescriptionToken = NARUTO_PREFIX + "SPECIAL_BARRAGE_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsSpecialIcon"),
                activationState = new SerializableEntityStateType(typeof(BijuuBarrage)),
                activationStateMachineName = "Barrage",
                interruptPriority = InterruptPriority.Skill,
                baseRechargeInterval = 12f,
                baseMaxStock = 1,
                isCombatSkill = true,
                mustKeyPress = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
            });

            Skills.AddSpecialSkills(bodyPrefab, barrage);
        }


        #endregion
        #endregion

        #region skins
        public override void InitializeSkins()
        {
            // Gets the prefab model and the display prefab that were scaled earlier, plus the
            // default skin icon.
            NarutoSkins.Init(prefabCharacterModel, displayPrefab, assetBundle.LoadAsset<Sprite>("texMainSkin"));
        }
        #endregion

        public override void InitializeCharacterMaster()
        {
            NarutoAI.Init(bodyPrefab, masterName);
        }

        #region ogi
        // Ogi: Ashura's avatar and its two Rasen-Shuriken, cast on its own key once the gauge
        // holds enough. Hits and kills fill the gauge; the Pip HUD shows the orbs.
        void InitializeOgi()
        {
            // The gauge buff is hidden from the normal buff bar.
            var gauge = Modules.Content.CreateAndAddBuff("NarutoSixPathsOgiGauge", null, Color.white, true, false);
            gauge.isHidden = true;

            // A hit with proc coefficient 1 adds 0.5 to the gauge, so 100 such hits are needed to
            // go from empty to the cast threshold of 50; two boss kills (25 each) reach it too.
            ogi = new NarutoSixPathsMod.Ogi.OgiDefinition
            {
                bodyName = bodyName,
                gaugeBuff = gauge,
                gaugeMax = 100f,
                castThreshold = 50f,
                key = Config.BindAndOptions(
                    "Ogi",
                    "Ogi cast key",
                    new BepInEx.Configuration.KeyboardShortcut(UnityEngine.KeyCode.X),
                    "Casts his Ogi (Ashura's avatar and its two Rasen-Shuriken) once its gauge holds enough"),
                castState = () => new AshuraShuriken(),
                machineName = "Ogi",
                priority = EntityStates.InterruptPriority.Skill,
                nameToken = NARUTO_PREFIX + "OGI_NAME",
                descriptionToken = NARUTO_PREFIX + "OGI_DESCRIPTION",
                icon = assetBundle.LoadAsset<Sprite>("texNarutoSixPathsOgiIcon"),
                color = gold
            };
            NarutoSixPathsMod.Ogi.OgiController.Register(ogi);
            NarutoSixPathsMod.Ogi.OgiMastery.Init();

            // Added to the prefab, so every spawned body carries the controller for the definition
            // registered above.
            bodyPrefab.AddComponent<NarutoSixPathsMod.Ogi.OgiController>();

            PipHud.Register(new PipHud.Source
            {
                bodyName = bodyName,
                pips = 3,
                // filled pips count the orb buff
                filled = body => NarutoBuffs.orbBuff ? body.GetBuffCount(NarutoBuffs.orbBuff) : 0,
                points = Gudodama.Chakra,
                color = gold
            });
        }
        #endregion

        #region hooks
        private void AddHooks()
        {
            // Subscribed once per InitializeCharacter call; all three handlers are static.
            RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;

            NarutoSixPathsMod.Ogi.OgiHud.Init();
            NarutoSixPathsMod.Ogi.OgiMastery.AddHooks();

            // the damage meter, tagging each hit by its skill, with the orb, barrage and Ogi stats per stage
            DamageMeter.Init("Naruto (Six Paths)", IsNaruto);
            DamageMeter.tag = NarutoDamage.Tag;
            // The stage note joins three reports in a fixed order: orbs, then barrage, then Ogi.
            DamageMeter.stageNote = () => Components.OrbStats.Report()
                + SkillStates.BarrageStats.Report() + SkillStates.OgiStats.Report();
            HitStop.Init(IsNaruto);
        }

        /// <summary>
        /// Resolved lazily on the first IsNaruto call after the survivor instance exists.
        /// </summary>
        private static BodyIndex narutoBodyIndex = BodyIndex.None;
        public static bool IsNaruto(CharacterBody body)
        {
            // While the lookup still returns None, the lookup is tried again on the next call.
            if (narutoBodyIndex == BodyIndex.None && instance != null)
            {
                narutoBodyIndex = BodyCatalog.FindBodyIndex(instance.bodyName);
            }
            // The None check keeps a body with no index from matching while narutoBodyIndex is
            // itself still None.
            return body && body.bodyIndex != BodyIndex.None && body.bodyIndex == narutoBodyIndex;
        }

        private static void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // The two buffs are checked independently, so a body with both gets the slow and the
            // +100 armor together.
            if (sender.HasBuff(NarutoBuffs.slowedBuff)) args.moveSpeedReductionMultAdd += 0.18f;
            if (sender.HasBuff(NarutoBuffs.ashuraBuff)) args.armorAdd += 100;
        }

        #region orbs & rasenshuriken & ogi
        // a blow from one of his own four skills: no DoT, no proc chain, neither an orb nor the Ogi
        private static bool OwnSkill(DamageInfo damageInfo)
        {
            // Rejects any hit with the DoT flag and any hit with a proc coefficient of 0 or below.
            if ((damageInfo.damageType.damageType & DamageType.DoT) != 0 || damageInfo.procCoefficient <= 0) return false;
            if (NarutoDamage.IsOrb(damageInfo) || NarutoDamage.IsOgi(damageInfo)) return false;
            // Counts a hit only when its source includes at least one of the four skill slots and
            // its proc chain mask is empty, so hits that follow from a proc chain are left out.
            return (damageInfo.damageType.damageSource & (DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0
                && damageInfo.procChainMask.Equals(default(ProcChainMask));
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // Runs only on the server, and only for this survivor's hits on a live victim body.
            if (!NetworkServer.active || report == null || !IsNaruto(report.attackerBody)
                || !report.victimBody) return;

            var attackerBody = report.attackerBody;
            var damageInfo = report.damageInfo;
            // Hurting itself fills nothing.
            if (attackerBody == report.victimBody || damageInfo == null) return;

            Bonds.NarutoKizuna.OnHit(report);

            // While SixPathsKizunaPart.Going is true for the attacker, own-skill hits fill neither
            // gauge.
            if (OwnSkill(damageInfo) && !Bonds.SixPathsKizunaPart.Going(attackerBody))
            {
                // Barrage hits count at 0.34 of their proc coefficient: a barrage hit with proc 1
                // adds 0.34 to the orbs, and a primary hit with proc 1 adds 1.
                Components.Gudodama.Fill(attackerBody, damageInfo.procCoefficient
                    * (NarutoDamage.IsBarrage(damageInfo) ? 0.34f : 1f), report.victim);
                // the Ogi gauge fills by the hit's proc coefficient
                NarutoSixPathsMod.Ogi.OgiGauge.Add(attackerBody, 0.5f * damageInfo.procCoefficient);
            }

            // a kill by a primary finisher (its force of 800) flings the body harder
            if (!report.victim.alive && ((damageInfo.damageType.damageSource & DamageSource.Primary) != 0)
                && Mathf.Abs(damageInfo.force.magnitude - 800f) < 1f)
            {
                // Pushes again along the same direction with a magnitude of 2000.
                report.victim.TakeDamageForce(damageInfo.force.normalized * 2000f, true, false);
            }
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            // Kills of itself are ignored; the victim body can still be null here and is checked
            // below.
            if (!NetworkServer.active || report == null || !IsNaruto(report.attackerBody)
                || report.victimBody == report.attackerBody) return;

            // rank-weighted: a boss or champion kill fills the gauge most, an elite less
            var victim = report.victimBody;
            // Champion or boss kills add 25, elite kills 10 and any other kill 3, including a kill
            // with no victim body.
            float boost = (victim && (victim.isChampion || victim.isBoss)) ? 25f
                        : (victim && victim.isElite) ? 10f : 3f;
            NarutoSixPathsMod.Ogi.OgiGauge.Add(report.attackerBody, boost);
        }
        #endregion
        #endregion
    }
}
