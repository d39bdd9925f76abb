/*
 * Names the character's sound bank and its file, and keeps one array of event names for each sound
 * effect, with one or two numbered variants per effect. NarutoSounds passes each array, together
 * with a base-game event name, to StormVoice.Sfx.
 */
namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoSfx
    {
        /// <summary>
        /// The bank name without an extension; resource below is the same name with the .bnk file
        /// extension.
        /// </summary>
        public const string bank = "NarutoSixPaths_Sfx";
        public const string resource = "NarutoSixPaths_Sfx.bnk";

        /// <summary>
        /// The array fields are readonly, so the references cannot be replaced, but their elements
        /// can still be reassigned. Effects with a single entry, such as this one, have only
        /// variant _0.
        /// </summary>
        public static readonly string[] StaffSwing = new string[] { "Play_NarutoSixPathsSfx_StaffSwing_0" };
        /// <summary>
        /// Variant names count up from _0, so a second variant ends in _1.
        /// </summary>
        public static readonly string[] StaffHit = new string[] { "Play_NarutoSixPathsSfx_StaffHit_0", "Play_NarutoSixPathsSfx_StaffHit_1" };
        public static readonly string[] ArmSwing = new string[] { "Play_NarutoSixPathsSfx_ArmSwing_0", "Play_NarutoSixPathsSfx_ArmSwing_1" };
        public static readonly string[] ArmHit = new string[] { "Play_NarutoSixPathsSfx_ArmHit_0", "Play_NarutoSixPathsSfx_ArmHit_1" };
        public static readonly string[] OrbShot = new string[] { "Play_NarutoSixPathsSfx_OrbShot_0" };
        public static readonly string[] OrbHit = new string[] { "Play_NarutoSixPathsSfx_OrbHit_0", "Play_NarutoSixPathsSfx_OrbHit_1" };
        public static readonly string[] ShurikenThrow = new string[] { "Play_NarutoSixPathsSfx_ShurikenThrow_0", "Play_NarutoSixPathsSfx_ShurikenThrow_1" };
        public static readonly string[] ShurikenGrind = new string[] { "Play_NarutoSixPathsSfx_ShurikenGrind_0" };
        public static readonly string[] ShurikenBlast = new string[] { "Play_NarutoSixPathsSfx_ShurikenBlast_0", "Play_NarutoSixPathsSfx_ShurikenBlast_1" };
        public static readonly string[] Dash = new string[] { "Play_NarutoSixPathsSfx_Dash_0", "Play_NarutoSixPathsSfx_Dash_1" };
        public static readonly string[] BijuudamaForm = new string[] { "Play_NarutoSixPathsSfx_BijuudamaForm_0", "Play_NarutoSixPathsSfx_BijuudamaForm_1" };
        public static readonly string[] BijuudamaBlast = new string[] { "Play_NarutoSixPathsSfx_BijuudamaBlast_0", "Play_NarutoSixPathsSfx_BijuudamaBlast_1" };
        public static readonly string[] RasenganForm = new string[] { "Play_NarutoSixPathsSfx_RasenganForm_0" };
        public static readonly string[] OgiCast = new string[] { "Play_NarutoSixPathsSfx_OgiCast_0" };
        /// <summary>
        /// This is the last effect listed. Each effect here has a matching property in
        /// NarutoSounds.
        /// </summary>
        public static readonly string[] CloneAppear = new string[] { "Play_NarutoSixPathsSfx_CloneAppear_0" };
    }
}
