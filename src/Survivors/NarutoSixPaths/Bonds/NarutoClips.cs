namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    /// <summary>
    /// When things happen in his part of the shared entrance, in seconds of the scene clock. Like
    /// the solo intro's times they are written as a clip time divided by its 0.3 playback rate, in
    /// firing order: the fist fades in from KuramaRest until SecureStart, and Punch, At and Letting
    /// follow one another.
    /// </summary>
    public static class NarutoClips
    {
        public const float RiseAt = 1.115f / 0.3f;
        public const float PillarTime = 1.5f;
        public const float WalkThrough = 1.235f / 0.3f;
        public const float RisenAt = 1.3f / 0.3f;
        public const float KuramaRest = 1.3f / 0.3f;
        public const float SecureStart = 1.5f / 0.3f;
        public const float Punch = 1.55f / 0.3f;
        public const float At = 1.62f / 0.3f;
        public const float Letting = 1.76f / 0.3f;
    }

    /// <summary>The animator states his entrance plays on Kurama's fist.</summary>
    public static class NarutoClipNames
    {
        public const string Punch = "Punch";
    }
}
