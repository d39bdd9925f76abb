// Stand-in for Risk of Rain 2's skills (the game can't be had here): skill defs (plain and
// stepped), skill families with variants, the GenericSkill slot with stocks, recharge and
// overrides that starts its activation state on its machine, and the SkillLocator.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default,
            Loadout,
            Upgrade,
            Replacement,
            Contextual
        }

        private struct SkillOverride
        {
            public object source;
            public Skills.SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public Skills.SkillFamily _skillFamily;
        public string skillName;
        public bool hideInCharacterSelect;

        private readonly List<SkillOverride> skillOverrides = new List<SkillOverride>();

        public Skills.SkillFamily skillFamily => _skillFamily;
        public Skills.SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public Skills.SkillDef baseSkill { get; private set; }
        public Skills.SkillDef skillDef { get; private set; }
        public Skills.SkillDef.BaseSkillInstanceData skillInstanceData { get; set; }
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public int stock { get; set; }
        public int maxStock { get; private set; } = 1;
        public float rechargeStopwatch { get; set; }
        public float cooldownScale { get; set; } = 1f;

        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale));
        public int rechargeStock => skillDef ? skillDef.rechargeStock : 1;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public bool isCombatSkill => skillDef && skillDef.isCombatSkill;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            baseSkill = defaultSkillDef;
            SetSkillInternal(baseSkill);
        }

        private void OnDestroy()
        {
            SetSkillInternal(null);
        }

        private void FixedUpdate()
        {
            if (skillDef)
            {
                skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
            }
        }

        public void SetBaseSkill(Skills.SkillDef newSkillDef)
        {
            baseSkill = newSkillDef;
            PickCurrentOverride();
        }

        public void SetSkillOverride(object source, Skills.SkillDef skillDef, SkillOverridePriority priority)
        {
            if (skillOverrides.Exists(o => o.source == source && o.skillDef == skillDef && o.priority == priority))
            {
                return;
            }
            skillOverrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            PickCurrentOverride();
        }

        public void UnsetSkillOverride(object source, Skills.SkillDef skillDef, SkillOverridePriority priority)
        {
            int found = skillOverrides.FindIndex(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            if (found >= 0)
            {
                skillOverrides.RemoveAt(found);
                PickCurrentOverride();
            }
        }

        private void PickCurrentOverride()
        {
            int best = -1;
            for (int i = 0; i < skillOverrides.Count; i++)
            {
                if (best < 0 || skillOverrides[i].priority >= skillOverrides[best].priority)
                {
                    best = i;
                }
            }
            SetSkillInternal(best >= 0 ? skillOverrides[best].skillDef : baseSkill);
        }

        private void SetSkillInternal(Skills.SkillDef newSkillDef)
        {
            if (skillDef == newSkillDef)
            {
                return;
            }
            if (skillDef)
            {
                skillDef.OnUnassigned(this);
            }
            skillInstanceData = null;
            skillDef = newSkillDef;
            if (!skillDef)
            {
                return;
            }
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            skillInstanceData = skillDef.OnAssigned(this);
            RecalculateMaxStock();
            if (skillDef.fullRestockOnAssign && stock < maxStock)
            {
                stock = maxStock;
            }
            if (skillDef.dontAllowPastMaxStocks)
            {
                stock = Mathf.Min(stock, maxStock);
            }
            rechargeStopwatch = 0f;
        }

        public void RecalculateMaxStock()
        {
            // Takes baseMaxStock alone; the game also counts extra stock granted by the body.
            maxStock = skillDef ? skillDef.baseMaxStock : 1;
        }

        private bool disabled => characterBody && characterBody.HasBuff(DLC2Content.Buffs.DisableAllSkills);

        public bool CanExecute()
        {
            return skillDef && !disabled && skillDef.CanExecute(this);
        }

        public bool IsReady()
        {
            return skillDef && !disabled && skillDef.IsReady(this);
        }

        public bool ExecuteIfReady()
        {
            if (!CanExecute())
            {
                return false;
            }
            OnExecute();
            return true;
        }

        public void OnExecute()
        {
            skillDef.OnExecute(this);
        }

        public void RunRecharge(float dt)
        {
            if (stock >= maxStock)
            {
                return;
            }
            if (!skillDef.beginSkillCooldownOnSkillEnd || !stateMachine || stateMachine.state?.GetType() != skillDef.activationState.stateType)
            {
                rechargeStopwatch += dt;
            }
            if (rechargeStopwatch >= finalRechargeInterval)
            {
                rechargeStopwatch = 0f;
                stock = Mathf.Min(stock + rechargeStock, maxStock);
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        public GenericSkill GetSkill(SkillSlot skillSlot)
        {
            switch (skillSlot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent)
            {
                return SkillSlot.None;
            }
            if (skillComponent == primary)
            {
                return SkillSlot.Primary;
            }
            if (skillComponent == secondary)
            {
                return SkillSlot.Secondary;
            }
            if (skillComponent == utility)
            {
                return SkillSlot.Utility;
            }
            return skillComponent == special ? SkillSlot.Special : SkillSlot.None;
        }

        // Each slot takes the variant the loadout holds for this body at the slot's index.
        public void ApplyLoadoutServer(Loadout loadout, BodyIndex bodyIndex)
        {
            if (bodyIndex == BodyIndex.None)
            {
                return;
            }
            GenericSkill[] skills = allSkills;
            for (int i = 0; i < skills.Length; i++)
            {
                Skills.SkillFamily family = skills[i].skillFamily;
                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, i);
                if (family && variant < family.variants.Length)
                {
                    skills[i].SetBaseSkill(family.variants[variant].skillDef);
                }
            }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;

        public int catalogIndex { get; set; } = -1;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }

    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData
        {
        }

        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool canceledFromSprinting;
        public bool isCombatSkill = true;
        public bool mustKeyPress;

        public int skillIndex { get; set; } = -1;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return null;
        }

        public virtual void OnUnassigned(GenericSkill skillSlot)
        {
        }

        protected bool HasRequiredStockAndDelay(GenericSkill skillSlot)
        {
            return skillSlot.stock >= requiredStock;
        }

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            return IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState()
                && skillSlot.stateMachine.CanInterruptState(interruptPriority);
        }

        public virtual bool IsReady(GenericSkill skillSlot)
        {
            return HasRequiredStockAndDelay(skillSlot);
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = EntityStateMachine.InstantiateState(activationState.stateType);
            if (state is ISkillState skillState)
            {
                skillState.activatorSkillSlot = skillSlot;
            }
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            CharacterBody body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body)
            {
                body.isSprinting = false;
            }
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse)
            {
                skillSlot.rechargeStopwatch = 0f;
            }
            if (body)
            {
                body.OnSkillActivated(skillSlot);
            }
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            skillSlot.RunRecharge(deltaTime);
            CharacterBody body = skillSlot.characterBody;
            EntityStateMachine machine = skillSlot.stateMachine;
            if (canceledFromSprinting && body && body.isSprinting && machine && machine.state?.GetType() == activationState.stateType)
            {
                machine.SetNextStateToMain();
            }
        }
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter
        {
            void SetStep(int i);
        }

        public class InstanceData : BaseSkillInstanceData
        {
            public int step;
            public float stepResetTimer;
        }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return new InstanceData();
        }

        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter stepSetter && skillSlot.skillInstanceData is InstanceData data)
            {
                stepSetter.SetStep(data.step);
            }
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if (skillSlot.skillInstanceData is InstanceData data)
            {
                data.step = (data.step + 1) % Mathf.Max(stepCount, 1);
            }
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            base.OnFixedUpdate(skillSlot, deltaTime);
            if (!(skillSlot.skillInstanceData is InstanceData data))
            {
                return;
            }
            data.stepResetTimer = skillSlot.CanExecute() ? data.stepResetTimer + deltaTime : 0f;
            if (data.stepResetTimer > stepGraceDuration)
            {
                data.step = 0;
            }
        }
    }
}
