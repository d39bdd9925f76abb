/*
 * Builds one character-select skill slot whose variants are the transformation forms, and
 * remembers that slot's skill family by body prefab name. Add must run first, since Picked and
 * LobbyPick both look the family up by that name. Picked reads the choice from a live body's skill
 * slots, while LobbyPick reads it from the local user's saved loadout before the body exists.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using NarutoSixPathsMod.Modules;

namespace NarutoSixPathsMod.Forms
{
    public static class FormChoice
    {
        public const string titleToken = "QUANENIA_FORMS_TRANSFORMATION";

        /// <summary>
        /// Keyed by prefab name and looked up by the catalog's body name, so a second Add for the
        /// same prefab replaces the first.
        /// </summary>
        private static readonly Dictionary<string, SkillFamily> families = new Dictionary<string, SkillFamily>();

        // one skill slot holding every form as a variant
        public static GenericSkill Add(GameObject bodyPrefab, SkillDef[] forms, UnlockableDef[] unlockables = null)
        {
            GenericSkill skill = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "Transformation", false);
            skill.hideInCharacterSelect = false;

            Skills.AddSkillsToFamily(skill.skillFamily, forms);
            if (unlockables != null) Skills.AddUnlockablesToFamily(skill.skillFamily, unlockables);

            families[bodyPrefab.name] = skill.skillFamily;
            return skill;
        }

        public static SkillDef Variant(string skillName, string nameToken, string descriptionToken, Sprite icon)
        {
            // The variant only marks a choice: activating it enters Idle on the Weapon machine,
            // spends no stock and never recharges.
            return Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = skillName,
                skillNameToken = nameToken,
                skillDescriptionToken = descriptionToken,
                skillIcon = icon,
                activationState = new SerializableEntityStateType(typeof(EntityStates.Idle)),
                activationStateMachineName = "Weapon",
                baseRechargeInterval = 0f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 0,
                isCombatSkill = false,
                mustKeyPress = true
            });
        }

        // the variant the player picked on the character screen, the base when none was
        public static SkillDef Picked(CharacterBody body)
        {
            if (!body || !body.skillLocator || body.bodyIndex == BodyIndex.None) return null;

            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
            if (bodyName == null || !families.TryGetValue(bodyName, out SkillFamily family)) return null;

            foreach (GenericSkill skill in body.skillLocator.allSkills)
            {
                if (!skill || skill.skillFamily != family) continue;
                // baseSkill ignores any override set on the slot, so the loadout's pick comes
                // back; skillDef is used only when baseSkill is unset.
                return skill.baseSkill ? skill.baseSkill : skill.skillDef;
            }

            return null;
        }

        // the variant a lobby pick chose, before the character exists to ask
        public static SkillDef LobbyPick(string bodyName)
        {
            if (!families.TryGetValue(bodyName, out SkillFamily family) || family.variants.Length == 0) return null;

            Loadout loadout = LocalUserManager.GetFirstLocalUser()?.userProfile?.loadout;
            BodyIndex index = BodyCatalog.FindBodyIndex(bodyName);
            GameObject prefab = BodyCatalog.GetBodyPrefab(index);
            // With no local user, profile loadout or prefab, the first variant stands in as the
            // default.
            if (loadout == null || index == BodyIndex.None || !prefab) return family.variants[0].skillDef;

            GenericSkill[] skills = prefab.GetComponents<GenericSkill>();
            // The slot index is the family's position among the prefab's GenericSkill components,
            // which GetSkillVariant expects; if it is the fifth component, i is 4.
            for (int i = 0; i < skills.Length; i++)
            {
                if (skills[i].skillFamily != family) continue;

                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(index, i);
                // A stored variant past the end, such as 5 with three variants, falls back to
                // variants[0].
                return variant < (uint)family.variants.Length ? family.variants[variant].skillDef : family.variants[0].skillDef;
            }

            return family.variants[0].skillDef;
        }
    }
}
