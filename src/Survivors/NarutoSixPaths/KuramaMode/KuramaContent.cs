/*
 * Builds and registers all Kurama form content at load: buffs, skill definitions, entity states,
 * projectile prefabs, the form choice with its unlockable, and a FormDefinition that ties them to
 * FormController. Init reuses the gauge buff, gauge maximum, key and icon of the Ōgi definition it
 * is given, so the form shares the Ōgi's gauge. Order inside Init matters: skills and projectiles
 * are created before the definition reads them. After setup, two global hooks act on any body that
 * has formBuff. One adds armor and speed and applies slows or a root while the charging, barrage
 * or clones buffs are present. The other, on the server, turns hits tagged as Kurama damage into
 * tail progress.
 */
using EntityStates;
using HG;
using NarutoSixPathsMod.Forms;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Ogi;
using NarutoSixPathsMod.Survivors.NarutoSixPaths;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using RoR2.Projectile;
using R2API;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2BepInExPack.GameAssetPathsBetter;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    public static class KuramaContent
    {
        /// <summary>
        /// Passed to the definition as formRenderers, the form's own renderers, alongside the
        /// normal and skin renderer lists from NarutoSkins.
        /// </summary>
        public static readonly string[] renderers = {"NarutoSixPathsKurama",
            "NarutoSixPathsKuramaEyes", "NarutoSixPathsKuramaFire",
            "NarutoSixPathsKuramaHand", "NarutoSixPathsKuramaTails"};

        public static FormDefinition definition;
        public static SkillDef choice, ogiChoice;
        public static UnlockableDef unlockable;
        /// <summary>
        /// formBuff, chargingBuff, barrageBuff and clonesBuff are hidden and serve as flags read by
        /// OnGetStatCoefficients; tailsBuff and exhaustedBuff get icons and stay visible.
        /// </summary>
        public static BuffDef formBuff, tailsBuff, exhaustedBuff, chargingBuff, barrageBuff, clonesBuff;
        public static SkillDef claws, shuriken, charge, bijuudama, barrage, pounce, clones;

        public static GameObject shurikenProjectile, ballProjectile, smallBallProjectile;
        public static GameObject ballPrefab, laserPrefab;

        public static void Init(NarutoSixPathsSurvivor survivor, GameObject bodyPrefab, AssetBundle bundle, OgiDefinition ogi)
        {
            Color c = new Color(1f, 0.62f, 0.18f);
            formBuff = Content.CreateAndAddBuff("NarutoSixPathsKurama", null, c, false, false);
            formBuff.isHidden = true;
            // Each icon lookup tries the Kurama-specific sprite first and falls back to a generic
            // one when the bundle returns null for it.
            tailsBuff = Content.CreateAndAddBuff("NarutoSixPathsKuramaTails",
                bundle.LoadAsset<Sprite>("texNarutoSixPathsKuramaTailsIcon") ?? bundle.LoadAsset<Sprite>("texNarutoSixPathsPassiveIcon"), c, true, false);
            chargingBuff = Content.CreateAndAddBuff("NarutoSixPathsKuramaGathering", null, c, false, false);
            chargingBuff.isHidden = true;
            barrageBuff = Content.CreateAndAddBuff("NarutoSixPathsKuramaBarrage", null, c, false, false);
            barrageBuff.isHidden = true;
            clonesBuff = Content.CreateAndAddBuff("NarutoSixPathsKuramaClones", null, c, false, false);
            clonesBuff.isHidden = true;
            exhaustedBuff = Content.CreateAndAddBuff("NarutoSixPathsKuramaSpent",
                bundle.LoadAsset<Sprite>("texNarutoSixPathsKuramaSpentIcon") ?? bundle.LoadAsset<Sprite>("texNarutoSixPathsPassiveIcon"),
                new Color(0.55f, 0.45f, 0.35f), false, false);
            Sprite icon = bundle.LoadAsset<Sprite>("texNarutoSixPathsKuramaIcon")
                ?? bundle.LoadAsset<Sprite>("texNarutoSixPathsOgiIcon");
            KuramaSounds.Init();
            // Skill icons use the same two-name lookup as the buff icons; this runs before the
            // definition below, which reads claws, barrage, charge and clones.
            CreateSkills(bundle, (n, f) => bundle.LoadAsset<Sprite>(n) ?? bundle.LoadAsset<Sprite>(f));
            CreateProjectiles(bundle);
            KuramaTokens.Init();
            // Both variants share one slot. The arrays in FormChoice.Add pair by index: the Ōgi
            // variant is first with no unlockable, and Kurama is second behind the achievement's
            // unlockable.
            ogiChoice = FormChoice.Variant("NarutoSixPathsChoiceOgi", "QUANENIA_NARUTOSIXPATHS_OGI_NAME", "QUANENIA_NARUTOSIXPATHS_OGI_DESCRIPTION", ogi.icon);
            choice = FormChoice.Variant("NarutoSixPathsChoiceKurama", "QUANENIA_NARUTOSIXPATHS_KURAMA_NAME", "QUANENIA_NARUTOSIXPATHS_KURAMA_DESCRIPTION", icon);
            unlockable = Content.CreateAndAddUnlockbleDef("Skills.Quanenia.NarutoSixPaths.Kurama", "QUANENIA_NARUTOSIXPATHS_KURAMA_NAME", icon);
            FormChoice.Add(bodyPrefab, new[] { ogiChoice, choice }, new UnlockableDef[] { null, unlockable });
            // The form reuses the Ōgi's gauge buff, maximum and key. Entering or leaving resets
            // tails. Running dry adds exhaustedBuff for exhaustedDuration. Leftover gauge becomes
            // Gudodama points rounded down: if left were 25 and leftoverPerPoint 10, 2 points are
            // granted.
            definition = new FormDefinition
            {
                bodyName = survivor.bodyName, choice = choice, formBuff = formBuff, gaugeBuff = ogi.gaugeBuff, gaugeMax = ogi.gaugeMax,
                enterThreshold = KuramaStaticValues.enterThreshold, drainPerSecond = KuramaStaticValues.drainPerSecond, key = ogi.key,
                primary = claws, secondary = barrage, utility = charge, special = clones,
                formRenderers = renderers, normalRenderers = NarutoSkins.all, skinRenderers = NarutoSkins.Worn, animatorParameter = "Kurama", modelScale = 1f,
                cameraPosition = new Vector3(0f, KuramaStaticValues.cameraHeight, KuramaStaticValues.cameraDepth), cameraPivotOffset = KuramaStaticValues.cameraPivot,
                nameToken = "QUANENIA_NARUTOSIXPATHS_KURAMA_NAME", descriptionToken = "QUANENIA_NARUTOSIXPATHS_KURAMA_DESCRIPTION", icon = icon, color = c,
                enterState = () => new KuramaEnter(), exitState = () => new KuramaExit(),
                onServerEnter = b => KuramaTails.Reset(b), onServerExit = b => KuramaTails.Reset(b),
                onServerRanDry = b => b.AddTimedBuff(exhaustedBuff, KuramaStaticValues.exhaustedDuration),
                onServerLeftover = (b, left) => Survivors.NarutoSixPaths.Components.Gudodama.Grant(b, Mathf.FloorToInt(left / KuramaStaticValues.leftoverPerPoint)),
                onVisuals = KuramaLook.Show
            };
            // The definition is registered globally, and the FormController component is added to
            // the body prefab so every spawned body of this survivor carries one.
            FormController.Register(definition);
            bodyPrefab.AddComponent<FormController>();
            FormUnlock.Init();
            KuramaModeAchievement.Tokens();
            // Both hooks are static and global, so a second call to Init would subscribe them
            // twice and apply the bonuses twice.
            R2API.RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        private static void OnGetStatCoefficients(CharacterBody sender, R2API.RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Bodies without formBuff get no change; the other buffs only matter while the form is
            // active.
            if (!sender || !formBuff || !sender.HasBuff(formBuff)) return;
            args.armorAdd += KuramaStaticValues.armor;
            args.moveSpeedMultAdd += KuramaStaticValues.moveSpeedBonus;
            // RecalculateStatsAPI divides move speed by one plus the total reduction. Charging
            // alone divides speed by 4, barrage alone by 2.5, and both together by 5.5; clonesBuff
            // roots the body, so move speed becomes zero.
            if (sender.HasBuff(chargingBuff)) args.moveSpeedReductionMultAdd += 3f;
            if (sender.HasBuff(barrageBuff)) args.moveSpeedReductionMultAdd += 1.5f;
            if (sender.HasBuff(clonesBuff)) args.moveSpeedRootCount++;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // Runs only on the server and ignores reports with a missing body or damage dealt to
            // oneself.
            if (!NetworkServer.active || report == null || !report.attackerBody || !report.victimBody
                || report.attackerBody == report.victimBody) return;
            CharacterBody kurama = report.attackerBody;
            // Hits with a proc coefficient of zero or less never build tails.
            if (!kurama.HasBuff(formBuff) || report.damageInfo == null || report.damageInfo.procCoefficient <= 0f) return;
            // Only damage tagged by NarutoDamage as Kurama counts, and bijuudama damage is
            // excluded from tail gain.
            if (!NarutoDamage.IsKurama(report.damageInfo) || NarutoDamage.IsKuramaBall(report.damageInfo)) return;
            // Gain scales with proc coefficient: a hit with 0.5 proc gives half of tailPerHit, and
            // one with 1.0 gives all of it.
            KuramaTails.Add(kurama, KuramaStaticValues.tailPerHit * report.damageInfo.procCoefficient);
        }

        private static void CreateSkills(AssetBundle bundle, Func<string, string, Sprite> icon)
        {
            string pre = "QUANENIA_NARUTOSIXPATHS_KURAMA_";
            // The primary is created as a SlotSteppedSkillDef and then given four steps and a 0.7
            // s step grace duration.
            var claw = Skills.CreateSkillDef<SlotSteppedSkillDef>(new SkillDefInfo("NarutoSixPathsKuramaClaws", pre + "PRIMARY_NAME", pre + "PRIMARY_DESCRIPTION",
                icon("texNarutoSixPathsKuramaPrimaryIcon", "texNarutoSixPathsPrimaryIcon"), new SerializableEntityStateType(typeof(KuramaClaw)), "Weapon", true));
            claw.stepCount = 4;
            claw.stepGraceDuration = 0.7f;
            claws = claw;
            shuriken = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsKuramaShuriken", skillNameToken = pre + "SECONDARY_NAME", skillDescriptionToken = pre + "SECONDARY_DESCRIPTION",
                skillIcon = icon("texNarutoSixPathsKuramaSecondaryIcon", "texNarutoSixPathsSecondaryIcon"),
                activationState = new SerializableEntityStateType(typeof(KuramaShurikenThrow)), activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill, baseRechargeInterval = KuramaStaticValues.shurikenCooldown, baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1,
                fullRestockOnAssign = false, mustKeyPress = true, isCombatSkill = true, canceledFromSprinting = false, cancelSprintingOnActivation = false
            });
            // Charge and pounce run on the Body state machine, the others on Weapon, so a Body
            // skill can be active while a Weapon skill runs.
            charge = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsKuramaCharge", skillNameToken = pre + "UTILITY_NAME", skillDescriptionToken = pre + "UTILITY_DESCRIPTION",
                skillIcon = icon("texNarutoSixPathsKuramaUtilityIcon", "texNarutoSixPathsUtilityIcon"),
                activationState = new SerializableEntityStateType(typeof(KuramaChargeStart)), activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.PrioritySkill, baseRechargeInterval = KuramaStaticValues.chargeCooldown, baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1,
                fullRestockOnAssign = false, mustKeyPress = true, isCombatSkill = true, canceledFromSprinting = false, cancelSprintingOnActivation = false, forceSprintDuringState = false
            });
            bijuudama = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsKuramaBijuudama", skillNameToken = pre + "SPECIAL_NAME", skillDescriptionToken = pre + "SPECIAL_DESCRIPTION",
                skillIcon = icon("texNarutoSixPathsKuramaSpecialIcon", "texNarutoSixPathsSpecialIcon"),
                activationState = new SerializableEntityStateType(typeof(KuramaBallGather)), activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.PrioritySkill, baseRechargeInterval = KuramaStaticValues.bijuudamaCooldown, baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1,
                fullRestockOnAssign = false, mustKeyPress = true, isCombatSkill = true, canceledFromSprinting = false, cancelSprintingOnActivation = false
            });
            barrage = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsKuramaBarrage", skillNameToken = pre + "BARRAGE_NAME", skillDescriptionToken = pre + "BARRAGE_DESCRIPTION",
                skillIcon = icon("texNarutoSixPathsKuramaBarrageIcon", "texNarutoSixPathsSecondaryIcon"),
                activationState = new SerializableEntityStateType(typeof(KuramaBarrage)), activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill, baseRechargeInterval = KuramaStaticValues.barrageCooldown, baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1,
                fullRestockOnAssign = false, mustKeyPress = true, isCombatSkill = true, canceledFromSprinting = false, cancelSprintingOnActivation = false
            });
            pounce = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsKuramaPounce", skillNameToken = pre + "POUNCE_NAME", skillDescriptionToken = pre + "POUNCE_DESCRIPTION",
                skillIcon = icon("texNarutoSixPathsKuramaPounceIcon", "texNarutoSixPathsUtilityIcon"),
                activationState = new SerializableEntityStateType(typeof(KuramaPounce)), activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.PrioritySkill, baseRechargeInterval = KuramaStaticValues.pounceCooldown, baseMaxStock = KuramaStaticValues.pounceCharges, rechargeStock = 1, requiredStock = 1, stockToConsume = 1,
                fullRestockOnAssign = false, mustKeyPress = true, isCombatSkill = true, canceledFromSprinting = false, cancelSprintingOnActivation = false, forceSprintDuringState = false
            });
            clones = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "NarutoSixPathsKuramaClones", skillNameToken = pre + "CLONES_NAME", skillDescriptionToken = pre + "CLONES_DESCRIPTION",
                skillIcon = icon("texNarutoSixPathsKuramaClonesIcon", "texNarutoSixPathsSpecialIcon"),
                activationState = new SerializableEntityStateType(typeof(KuramaClones)), activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.PrioritySkill, baseRechargeInterval = KuramaStaticValues.clonesCooldown, baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1,
                fullRestockOnAssign = false, mustKeyPress = true, isCombatSkill = true, canceledFromSprinting = false, cancelSprintingOnActivation = false
            });
            // Each SkillDef above goes into the content pack, along with every state the form can
            // reach, including follow-up states such as KuramaCharging, KuramaSlam and
            // KuramaBallFire that no SkillDef names directly.
            foreach (var skill in new[] { claws, shuriken, charge, bijuudama, barrage, pounce, clones }) Content.AddSkillDef(skill);
            foreach (var type in new[] { typeof(KuramaEnter), typeof(KuramaExit), typeof(KuramaClaw), typeof(KuramaShurikenThrow),
                typeof(KuramaChargeStart), typeof(KuramaCharging), typeof(KuramaSlam), typeof(KuramaBallGather),
                typeof(KuramaBallFire), typeof(KuramaRoar), typeof(KuramaAirBall), typeof(KuramaBarrage), typeof(KuramaBarrageCharge),
                typeof(KuramaPounce), typeof(KuramaClones) }) Content.AddEntityState(type);
        }

        private static void CreateProjectiles(AssetBundle bundle)
        {
            shurikenProjectile = NarutoAssets.CreateThrown("NarutoSixPathsKuramaShurikenProjectile", "NarutoSixPathsGiantShurikenGold", KuramaStaticValues.shurikenScale,
                ThrownJutsu.Kind.KuramaShuriken, KuramaStaticValues.shurikenSpeed, KuramaStaticValues.shurikenRange, DamageTypeCombo.GenericSecondary);
            // ballPrefab must exist before BallProjectile runs, because BallProjectile returns
            // null without it.
            ballPrefab = BallPrefab(bundle);
            // The large ball (size 3.2) spends tails; the small ball (size 1.7) does not.
            ballProjectile = BallProjectile("NarutoSixPathsKuramaBallProjectile", 3.2f, true);
            smallBallProjectile = BallProjectile("NarutoSixPathsKuramaSmallBallProjectile", 1.7f, false);
            laserPrefab = NarutoAssets.LoadVanillaAsset<GameObject>(RoR2_Base_Titan.LaserTitan_prefab);
        }

        private static GameObject BallProjectile(string name, float size, bool spendsTails)
        {
            // Starts from a clone of the vanilla Bandit shiv projectile; if that asset or
            // ballPrefab is missing, it returns null and registers nothing.
            GameObject shiv = NarutoAssets.LoadVanillaAsset<GameObject>(RoR2_Base_Bandit2.Bandit2ShivProjectile_prefab);
            if (!shiv || !ballPrefab) return null;
            // The projectile clone is networked, so it can sync; the ghost clone below is not,
            // since the ghost is only a visual that follows the projectile.
            GameObject p = PrefabAPI.InstantiateClone(shiv, name, true);
            ProjectileController pc = p.GetComponent<ProjectileController>();
            GameObject ghost = PrefabAPI.InstantiateClone(ballPrefab, name + "Ghost", false);
            // Scale is not taken from the projectile; BallGrow is given the size instead.
            ghost.AddComponent<ProjectileGhostController>().inheritScaleFromProjectile = false;
            var vfx = ghost.AddComponent<VFXAttributes>();
            // The ghost effect is never pooled and always spawns, whatever the effect priority
            // setting.
            vfx.DoNotPool = true;
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            ghost.AddComponent<BallGrow>().size = size;
            if (pc)
            {
                pc.procCoefficient = 1f;
                pc.ghostPrefab = ghost;
                // Sets whichever address field this ProjectileController has, so the reference
                // copied from the shiv does not stand in for the ghostPrefab assigned above. If
                // neither field exists, the step is skipped.
                FieldInfo gpa = typeof(ProjectileController).GetField("ghostPrefabAddress") ?? typeof(ProjectileController).GetField("ghostPrefabReference");
                if (gpa != null) gpa.SetValue(pc, new AssetReferenceT<GameObject>(string.Empty));
            }
            // Removes the shiv's single-target impact, impact explosion, stick-on-impact and
            // damage zone components, including those on inactive children, so BijuudamaShot,
            // added next, is the only component of the ball that is not the base projectile.
            foreach (ProjectileSingleTargetImpact impact in p.GetComponentsInChildren<ProjectileSingleTargetImpact>(true)) GameObject.DestroyImmediate(impact, true);
            foreach (ProjectileImpactExplosion impact in p.GetComponentsInChildren<ProjectileImpactExplosion>(true)) GameObject.DestroyImmediate(impact, true);
            foreach (ProjectileStickOnImpact stick in p.GetComponentsInChildren<ProjectileStickOnImpact>(true)) GameObject.DestroyImmediate(stick, true);
            foreach (ProjectileDotZone dot in p.GetComponentsInChildren<ProjectileDotZone>(true)) GameObject.DestroyImmediate(dot, true);
            p.AddComponent<BijuudamaShot>().spendsTails = spendsTails;
            ProjectileSimple simple = p.GetComponent<ProjectileSimple>();
            // The ball flies straight at ballSpeed for about 2.37 s with gravity off. With
            // updateAfterFiring false, the speed is only set when it is fired.
            if (simple) { simple.desiredForwardSpeed = KuramaStaticValues.ballSpeed; simple.lifetime = 2.3666668f; simple.updateAfterFiring = false; }
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb) rb.useGravity = false;
            ProjectileDamage damage = p.GetComponent<ProjectileDamage>();
            // The large ball's damage counts as special damage, the small ball's as primary.
            if (damage) damage.damageType = spendsTails ? DamageTypeCombo.GenericSpecial : DamageTypeCombo.GenericPrimary;
            Content.AddProjectilePrefab(p);
            return p;
        }

        private static GameObject BallPrefab(AssetBundle bundle)
        {
            // The visual is a sphere with its collider removed and shadows off. It uses the
            // Gudodama material when the bundle has it, and an orange point light with range 12
            // sits on the root.
            Material gudo = bundle.LoadAsset<Material>("matNarutoSixPathsGudodama");
            GameObject root = new GameObject("NarutoSixPathsKuramaBall");
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(sphere.GetComponent<Collider>());
            sphere.name = "Ball";
            sphere.transform.SetParent(root.transform, false);
            Renderer renderer = sphere.GetComponent<Renderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (gudo) renderer.sharedMaterial = gudo;
            Light light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.45f, 0.15f);
            light.range = 12f;
            light.intensity = 6f;
            // The clone becomes the returned prefab, and the temporary scene object it was built
            // from is destroyed.
            GameObject ball = PrefabAPI.InstantiateClone(root, "NarutoSixPathsKuramaBall", false);
            UnityEngine.Object.Destroy(root);
            return ball;
        }
    }
}
