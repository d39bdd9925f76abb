/*
 * A skill state template with a 1.5 base duration and cast fractions from 0.2 to 0.9, whose cast
 * enter, fixed-update and exit hooks are left empty.
 */
namespace NarutoSixPathsMod.Modules.BaseStates
{
    public class ExampleTimedSkillState : BaseTimedSkillState
    {
        public override float TimedBaseDuration => 1.5f;
        public override float TimedBaseCastStartPercentTime => 0.2f;
        public override float TimedBaseCastEndPercentTime => 0.9f;

        protected override void OnCastEnter()
        {

        }

        protected override void OnCastFixedUpdate()
        {
            
        }

        protected override void OnCastExit()
        {

        }
    }
}
