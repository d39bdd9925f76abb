/*
 * Sets up a survivor body prefab's skills. Old GenericSkill components are removed first. Each
 * slot then gets a GenericSkill holding a new, empty SkillFamily registered through Content, and
 * SkillDefs built from SkillDefInfo are appended to those families as variants. The slot-based
 * CreateGenericSkillWithSkillFamily must run before AddPrimarySkills and its siblings, because
 * they read the family back through the SkillLocator field it sets. AddUnlockablesToFamily must
 * follow AddSkillsToFamily, since it only touches variants that already exist.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// Skill slots with their families, and skill defs built from SkillDefInfo, each registered
    /// with Content.
    /// </summary>
    internal static class Skills
    {
        // The cloned body's own skill slots go at once (it is a prefab).
        internal static void ClearGenericSkills(GameObject bodyPrefab)
        {
            // GetComponents returns an array, so destroying components inside the loop does not
            // disturb the iteration.
            foreach (GenericSkill skill in bodyPrefab.GetComponents<GenericSkill>())
            {
                // The true argument lets Unity destroy components even on asset objects.
                // Destroying immediately, rather than at the end of the frame, means the slots
                // added right after this are the only GenericSkills on the body.
                Object.DestroyImmediate(skill, true);
            }
        }

        // The slot's skill goes into the SkillLocator under the slot's name.
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject bodyPrefab, SkillSlot slot, bool hidden = false)
        {
            // The prefab must already carry a SkillLocator; without one, the assignments below
            // throw a NullReferenceException.
            SkillLocator skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            switch (slot)
            {
                // For a body named "NarutoBody", this case makes a family named
                // "NarutoBodyPrimaryFamily" with skillName "Primary"; the other cases follow the
                // same pattern.
                case SkillSlot.Primary: return skillLocator.primary = CreateGenericSkillWithSkillFamily(bodyPrefab, "Primary", hidden);
                case SkillSlot.Secondary: return skillLocator.secondary = CreateGenericSkillWithSkillFamily(bodyPrefab, "Secondary", hidden);
                case SkillSlot.Utility: return skillLocator.utility = CreateGenericSkillWithSkillFamily(bodyPrefab, "Utility", hidden);
                case SkillSlot.Special: return skillLocator.special = CreateGenericSkillWithSkillFamily(bodyPrefab, "Special", hidden);
                // Any other SkillSlot value adds nothing, leaves the locator unchanged and returns
                // null.
                default: return null;
            }
        }

        /// <summary>
        /// Called directly, it adds a slot that is not put in any SkillLocator field, so the
        /// AddPrimarySkills-style helpers cannot reach it; pass its skillFamily to
        /// AddSkillsToFamily instead.
        /// </summary>
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject bodyPrefab, string familyName, bool hidden = false)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyPrefab.name + familyName + "Family";
            // Starting from an empty array lets AddSkillsToFamily grow it by exactly the number of
            // defs it is given.
            family.variants = new SkillFamily.Variant[0];
            // The family is registered as soon as it is made, so it ends up in Content even if no
            // variant is ever added.
            Content.AddSkillFamily(family);

            GenericSkill skill = bodyPrefab.AddComponent<GenericSkill>();
            skill.skillName = familyName;
            skill.hideInCharacterSelect = hidden;
            // The backing field is set directly; the skillFamily that the Add*Skills helpers read
            // returns this family.
            skill._skillFamily = family;
            return skill;
        }

        internal static void AddSkillsToFamily(SkillFamily family, params SkillDef[] skillDefs)
        {
            // Appends rather than replaces: a family with 1 variant given 2 defs is resized to 3,
            // and the new defs fill indices 1 and 2.
            int start = family.variants.Length;
            System.Array.Resize(ref family.variants, start + skillDefs.Length);
            for (int i = 0; i < skillDefs.Length; i++)
            {
                family.variants[start + i] = new SkillFamily.Variant { skillDef = skillDefs[i] };
            }
        }

        // Paired with the variants by index; a null leaves that variant unlocked.
        internal static void AddUnlockablesToFamily(SkillFamily family, params UnlockableDef[] unlockableDefs)
        {
            // Stops at the shorter array: with 3 variants and 2 unlockables, indices 0 and 1 are
            // set and index 2 keeps its old value; extra unlockables are ignored.
            for (int i = 0; i < unlockableDefs.Length && i < family.variants.Length; i++)
            {
                // Variant is a struct, so the field has to be written through the array element;
                // changing a copied local would leave the family unchanged.
                family.variants[i].unlockableDef = unlockableDefs[i];
            }
        }

        /// <summary>
        /// If the slot was never created, the locator field is null and this throws; defs go after
        /// any variants the family already has.
        /// </summary>
        internal static void AddPrimarySkills(GameObject bodyPrefab, params SkillDef[] skillDefs) =>
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily, skillDefs);

        internal static void AddSecondarySkills(GameObject bodyPrefab, params SkillDef[] skillDefs) =>
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().secondary.skillFamily, skillDefs);

        internal static void AddUtilitySkills(GameObject bodyPrefab, params SkillDef[] skillDefs) =>
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().utility.skillFamily, skillDefs);

        internal static void AddSpecialSkills(GameObject bodyPrefab, params SkillDef[] skillDefs) =>
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().special.skillFamily, skillDefs);

        internal static SkillDef CreateSkillDef(SkillDefInfo info) => CreateSkillDef<SkillDef>(info);

        internal static T CreateSkillDef<T>(SkillDefInfo info) where T : SkillDef
        {
            // CreateInstance<T> keeps a SkillDef subclass's own type, so the caller can set its
            // extra fields on the returned object.
            T skillDef = ScriptableObject.CreateInstance<T>();
            // The asset name and skillName both come from info.skillName.
            skillDef.name = info.skillName;
            skillDef.skillName = info.skillName;
            skillDef.skillNameToken = info.skillNameToken;
            skillDef.skillDescriptionToken = info.skillDescriptionToken;
            skillDef.icon = info.skillIcon;
            skillDef.keywordTokens = info.keywordTokens;
            skillDef.activationState = info.activationState;
            skillDef.activationStateMachineName = info.activationStateMachineName;
            skillDef.interruptPriority = info.interruptPriority;
            skillDef.baseMaxStock = info.baseMaxStock;
            skillDef.baseRechargeInterval = info.baseRechargeInterval;
            skillDef.rechargeStock = info.rechargeStock;
            skillDef.requiredStock = info.requiredStock;
            skillDef.stockToConsume = info.stockToConsume;
            skillDef.fullRestockOnAssign = info.fullRestockOnAssign;
            skillDef.resetCooldownTimerOnUse = info.resetCooldownTimerOnUse;
            skillDef.dontAllowPastMaxStocks = info.dontAllowPastMaxStocks;
            skillDef.beginSkillCooldownOnSkillEnd = info.beginSkillCooldownOnSkillEnd;
            skillDef.mustKeyPress = info.mustKeyPress;
            skillDef.isCombatSkill = info.isCombatSkill;
            skillDef.cancelSprintingOnActivation = info.cancelSprintingOnActivation;
            skillDef.canceledFromSprinting = info.canceledFromSprinting;
            skillDef.forceSprintDuringState = info.forceSprintDuringState;
            // Every def made here is registered with Content before it is returned, whether or not
            // it is later added to a family.
            Content.AddSkillDef(skillDef);
            return skillDef;
        }
    }
}
