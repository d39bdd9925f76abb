/*
 * Names the voice soundbank and its file, and groups event names by moment in string arrays of one
 * to four entries. Each name follows Play_NarutoSixPaths_<moment>_<index>, with indexes counting
 * from 0, and must match an event in the bank character for character to be found.
 */
namespace NarutoSixPathsMod.Survivors.NarutoSixPaths;

//Wwise event names in the voice bank.
public static class NarutoVoiceLines {
    //The bank's name and its resource file.
    public const string bank = "NarutoSixPaths_Voices";
    /// <summary>
    /// The bank name with ".bnk" appended, so the two should be changed together.
    /// </summary>
    public const string resource = "NarutoSixPaths_Voices.bnk";

    /// <summary>
    /// readonly fixes only the array reference, so entries in these arrays can still be assigned.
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
    public static readonly string[] Lobby = { "Play_NarutoSixPaths_Lobby_0", "Play_NarutoSixPaths_Lobby_1" };
    public static readonly string[] BelieveIt = { "Play_NarutoSixPaths_BelieveIt_0" };
    public static readonly string[] Hurt = { "Play_NarutoSixPaths_Hurt_0", "Play_NarutoSixPaths_Hurt_1" };
    public static readonly string[] Death = { "Play_NarutoSixPaths_Death_0" };
}
