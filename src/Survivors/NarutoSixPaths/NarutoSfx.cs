/*
 * Lists the sound event names that the mod's own sound bank provides, one array per action, with
 * each array holding one to three numbered variants of that action's sound. The bank's name and
 * its file name are kept beside them, so the bank and its events are named in one place.
 * NarutoSounds hands these arrays, each paired with a stock game event, to StormVoice.Sfx, and the
 * string that call returns is the event name a skill uses.
 */
using KizunaMod;
using R2API;
using RoR2;
using UnityEngine;
using RoR2.Audio;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoSfx
    {
        /// <summary>
        /// Bank name without an extension. resource appends ".bnk", so it reads
        /// "NarutoSixPaths_Sfx.bnk", the SoundBank file name. Both are const, so the join happens
        /// at compile time and any code reading either field gets a fixed string.
        /// </summary>
        public const string bank = "NarutoSixPaths_Sfx";
        public const string resource = bank + ".bnk";

        /// <summary>
        /// Each entry is a play event name built from Play_NarutoSixPathsSfx_, the action, and a
        /// variant index starting at 0. KuramaSwing is the only list with three variants. The
        /// arrays are readonly only as references, so their elements can still be replaced at run
        /// time.
        /// </summary>
        public static readonly string[] KuramaSwing = new string[] { "Play_NarutoSixPathsSfx_KuramaSwing_0", "Play_NarutoSixPathsSfx_KuramaSwing_1", "Play_NarutoSixPathsSfx_KuramaSwing_2" };
        public static readonly string[] KuramaTails = new string[] { "Play_NarutoSixPathsSfx_KuramaTails_0" };
        public static readonly string[] KuramaHit = new string[] { "Play_NarutoSixPathsSfx_KuramaHit_0", "Play_NarutoSixPathsSfx_KuramaHit_1" };
        public static readonly string[] KuramaStomp = new string[] { "Play_NarutoSixPathsSfx_KuramaStomp_0", "Play_NarutoSixPathsSfx_KuramaStomp_1" };
        public static readonly string[] KuramaTransform = new string[] { "Play_NarutoSixPathsSfx_KuramaTransform_0" };
        public static readonly string[] KuramaRevert = new string[] { "Play_NarutoSixPathsSfx_KuramaRevert_0" };
        public static readonly string[] KuramaBallThrow = new string[] { "Play_NarutoSixPathsSfx_KuramaBallThrow_0", "Play_NarutoSixPathsSfx_KuramaBallThrow_1" };
        public static readonly string[] KuramaBallHit = new string[] { "Play_NarutoSixPathsSfx_KuramaBallHit_0", "Play_NarutoSixPathsSfx_KuramaBallHit_1" };
        public static readonly string[] StaffSwing = new string[] { "Play_NarutoSixPathsSfx_StaffSwing_0" };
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
        public static readonly string[] CloneAppear = new string[] { "Play_NarutoSixPathsSfx_CloneAppear_0" };
    }
}
