namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    /// <summary>
    /// Marks the Body machine states that hold a Chidori cast: NarutoCast clears its effect and loop
    /// as soon as the machine holds anything else.
    /// </summary>
    public interface IChidoriState
    {
    }
}
