/*
 * Registers every entity state type the character uses with Content. It also ties NarutoIntro to
 * the NarutoSixPathsBody name through KizunaEntrance, using a factory for NarutoEntrance. States
 * are added in groups: main, flight and intro first, then the primary combo, then the other skill
 * groups.
 */
using KizunaMod;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoStates
    {
        // Register entity states and Kizuna entrances
        public static void Init()
        {
            Content.AddEntityState(typeof(NarutoSixPathsMain));
            Content.AddEntityState(typeof(Flying));
            Content.AddEntityState(typeof(NarutoIntro));
            // The lambda creates a new NarutoEntrance each time it is invoked, rather than sharing
            // one instance.
            KizunaEntrance.Register("NarutoSixPathsBody",
                typeof(NarutoIntro), () => new NarutoEntrance());
            // The primary state is registered together with the StaffBlow and ArmFinisher states.
            Content.AddEntityState(typeof(NarutoPrimary));
            Content.AddEntityState(typeof(StaffBlow));
            Content.AddEntityState(typeof(ArmFinisher));

            Content.AddEntityState(typeof(AirStaff));
            Content.AddEntityState(typeof(ChakraHammer));

            Content.AddEntityState(typeof(RasenShurikenThrow));
            Content.AddEntityState(typeof(GoldenFlash));
            Content.AddEntityState(typeof(ChakraGrip));

            // The last group is BijuuBarrage with the two Ashura states.
            Content.AddEntityState(typeof(BijuuBarrage));
            Content.AddEntityState(typeof(AshuraShuriken));
            Content.AddEntityState(typeof(AshuraThrow));
        }
    }
}
