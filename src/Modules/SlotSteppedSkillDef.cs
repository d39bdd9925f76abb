/*
 * Stepped skill whose current step survives the base per-frame update. The step resets to 0 only
 * after the slot has been able to execute continuously for longer than stepGraceDuration.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    public class SlotSteppedSkillDef : SteppedSkillDef
    {
        public class SlotData : InstanceData
        {
            public float resetTimer;
        }

        public override SkillDef.BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            // Returns SlotData, which carries the extra reset timer.
            return new SlotData();
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            if (!(skillSlot.skillInstanceData is SlotData data))
            {
                base.OnFixedUpdate(skillSlot, deltaTime);
                return;
            }

            int step = data.step;

            base.OnFixedUpdate(skillSlot, deltaTime);

            // Undoes any step change made by the base update. The timer grows while the skill is
            // ready and clears whenever it can't execute. E.g. with a 1 s grace, 1.1 s of
            // readiness resets the step.
            data.step = step;
            data.resetTimer = skillSlot.CanExecute() ? data.resetTimer + deltaTime : 0f;
            if (data.resetTimer > stepGraceDuration) data.step = 0;
        }
    }
}
