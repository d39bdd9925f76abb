/*
 * Registers each of the survivor's entity state types with Content, and ties the intro state to
 * the body through KizunaEntrance.
 */
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoStates
    {
        public static void Init()
        {
            Content.AddEntityState(typeof(NarutoSixPathsMain));
            Content.AddEntityState(typeof(Flying));
            Content.AddEntityState(typeof(NarutoIntro));
            // Links the body name to NarutoIntro, which is registered just above. The lambda
            // builds a new NarutoEntrance on each call rather than sharing one instance.
            KizunaMod.KizunaEntrance.Register("QuaneniaNarutoSixPathsBody", typeof(NarutoIntro),
                () => new NarutoEntrance());
            Content.AddEntityState(typeof(NarutoPrimary));
            Content.AddEntityState(typeof(StaffBlow));
            Content.AddEntityState(typeof(ArmFinisher));
            Content.AddEntityState(typeof(AirStaff));
            Content.AddEntityState(typeof(ChakraHammer));
            Content.AddEntityState(typeof(RasenShurikenThrow));
            Content.AddEntityState(typeof(GoldenFlash));
            Content.AddEntityState(typeof(ChakraGrip));
            Content.AddEntityState(typeof(BijuuBarrage));
            Content.AddEntityState(typeof(AshuraShuriken));
            Content.AddEntityState(typeof(AshuraThrow));
        }
    }
}
