/*
 * Declares a state that can be told to run again.
 */
namespace NarutoSixPathsMod.Ogi
{
    public interface IOgiState
    {
        void Again();
    }
}
