namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// Bracket around building item display rules (ItemDisplaysBase). The survivor gives no item
    /// displays, so there is no table of display prefabs to load or let go.
    /// </summary>
    public static class ItemDisplays
    {
        public static void LazyInit()
        {
        }

        public static void DisposeWhenDone()
        {
        }
    }
}
