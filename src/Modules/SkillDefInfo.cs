/*
 * Collects the settings for a skill in one object. Field initializers give the defaults, and the
 * second constructor overrides several of them for a quick setup.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    internal class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;

        public Sprite skillIcon;
        /// <summary>
        /// Starts as an empty array rather than null, so code reading it can iterate without a
        /// check.
        /// </summary>
        public string[] keywordTokens = System.Array.Empty<string>();
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority;
        public int baseMaxStock = 1;
        public float baseRechargeInterval;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool fullRestockOnAssign = true;
        public bool resetCooldownTimerOnUse;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool mustKeyPress;
        public bool isCombatSkill = true;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool forceSprintDuringState;

        /// <summary>
        /// Leaves every field at its initializer value, e.g. one stock required and consumed per
        /// use.
        /// </summary>
        public SkillDefInfo()
        {
        }

        /// <summary>
        /// Unlike the field defaults, this sets requiredStock and stockToConsume to 0, uses no
        /// cooldown and lets any state interrupt. With agile true, activation keeps sprinting and
        /// the only keyword is KEYWORD_AGILE; otherwise the keywords stay empty.
        /// </summary>
        public SkillDefInfo(string skillName, string skillNameToken, string skillDescriptionToken, Sprite skillIcon, SerializableEntityStateType activationState, string activationStateMachineName = "Weapon", bool agile = false)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            cancelSprintingOnActivation = !agile;
            if (agile) keywordTokens = new string[] { "KEYWORD_AGILE" };
            interruptPriority = InterruptPriority.Any;
            isCombatSkill = true;
            baseRechargeInterval = 0f;
            requiredStock = 0;
            stockToConsume = 0;
        }
    }
}
