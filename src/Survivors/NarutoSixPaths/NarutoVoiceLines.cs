/*
 * Holds the sound bank's names and, for each occasion, an array of play-event names, covering both
 * the character's own lines and Kurama's. Every event follows the pattern
 * Play_NarutoSixPaths_<Group>_<n> numbered from 0, so an array's length equals the number of
 * variants in that group, from one up to four.
 */
namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    // Wwise play events, grouped by purpose.
    public static class NarutoVoiceLines
    {
        /// <summary>
        /// The resource constant is this name with the .bnk extension added, so the two have to be
        /// renamed together.
        /// </summary>
        public const string bank = "NarutoSixPaths_Voices";
        public const string resource = "NarutoSixPaths_Voices.bnk";

        /// <summary>
        /// The readonly modifier fixes only the array reference. Because the fields are public, any
        /// code can still overwrite individual entries.
        /// </summary>
        public static readonly string[] Grunt = { "Play_NarutoSixPaths_Grunt_0", "Play_NarutoSixPaths_Grunt_1", "Play_NarutoSixPaths_Grunt_2", "Play_NarutoSixPaths_Grunt_3" };
        public static readonly string[] Finisher = { "Play_NarutoSixPaths_Finisher_0", "Play_NarutoSixPaths_Finisher_1", "Play_NarutoSixPaths_Finisher_2" };
        public static readonly string[] Dive = { "Play_NarutoSixPaths_Dive_0" };
        public static readonly string[] Throw = { "Play_NarutoSixPaths_Throw_0" };
        public static readonly string[] Dash = { "Play_NarutoSixPaths_Dash_0", "Play_NarutoSixPaths_Dash_1" };
        public static readonly string[] Bijuudama = { "Play_NarutoSixPaths_Bijuudama_0" };
        public static readonly string[] Ogi = { "Play_NarutoSixPaths_Ogi_0" };
        public static readonly string[] OgiReady = { "Play_NarutoSixPaths_OgiReady_0" };
        public static readonly string[] Intro = { "Play_NarutoSixPaths_Intro_0" };
        public static readonly string[] Lobby = { "Play_NarutoSixPaths_Lobby_0", "Play_NarutoSixPaths_Lobby_1", "Play_NarutoSixPaths_Lobby_2" };
        public static readonly string[] BelieveIt = { "Play_NarutoSixPaths_BelieveIt_0" };
        public static readonly string[] Hurt = { "Play_NarutoSixPaths_Hurt_0", "Play_NarutoSixPaths_Hurt_1" };
        public static readonly string[] Death = { "Play_NarutoSixPaths_Death_0" };
        public static readonly string[] KuramaReady = { "Play_NarutoSixPaths_KuramaReady_0" };
        public static readonly string[] KuramaAwaken = { "Play_NarutoSixPaths_KuramaAwaken_0" };
        public static readonly string[] KuramaEnd = { "Play_NarutoSixPaths_KuramaEnd_0" };
        /// <summary>
        /// The Kurama arrays are separate events from the character's own groups of similar
        /// purpose, such as Finisher versus KuramaFinisher, so each needs its own entries.
        /// </summary>
        public static readonly string[] KuramaRoar = { "Play_NarutoSixPaths_KuramaRoar_0", "Play_NarutoSixPaths_KuramaRoar_1" };
        public static readonly string[] KuramaGrowl = { "Play_NarutoSixPaths_KuramaGrowl_0", "Play_NarutoSixPaths_KuramaGrowl_1", "Play_NarutoSixPaths_KuramaGrowl_2", "Play_NarutoSixPaths_KuramaGrowl_3" };
        public static readonly string[] KuramaFinisher = { "Play_NarutoSixPaths_KuramaFinisher_0" };
        public static readonly string[] KuramaJutsu = { "Play_NarutoSixPaths_KuramaJutsu_0" };
        public static readonly string[] KuramaBijuudama = { "Play_NarutoSixPaths_KuramaBijuudama_0" };
        public static readonly string[] KuramaCharge = { "Play_NarutoSixPaths_KuramaCharge_0" };
    }
}
