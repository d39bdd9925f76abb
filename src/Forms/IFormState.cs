namespace NarutoSixPathsMod.Forms
{
    /// <summary>
    /// Marks the states that belong to a transformation: FormController.EndFormStates sends a
    /// machine holding one back to its main state when the form ends.
    /// </summary>
    public interface IFormState
    {
    }
}
