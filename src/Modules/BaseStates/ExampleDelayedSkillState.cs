/*
 * A skill state template with a 1.5 base duration and 0.2 cast start, keeping the base cast end
 * and an empty cast-enter hook.
 */
namespace NarutoSixPathsMod.Modules.BaseStates
{
    public class ExampleDelayedSkillState : BaseTimedSkillState
    {
        public override float TimedBaseDuration => 1.5f;
        public override float TimedBaseCastStartPercentTime => 0.2f;

        protected override void OnCastEnter()
        {

        }
    }
}
