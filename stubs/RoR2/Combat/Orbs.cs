// Stand-in for Risk of Rain 2's orbs (the game can't be had here): only the namespace RoR2.Orbs, which the
// sources import without using an orb; Orb stands so that the namespace exists.
namespace RoR2.Orbs
{
    public abstract class Orb
    {
    }
}
