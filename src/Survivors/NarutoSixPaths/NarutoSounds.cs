/*
 * Gives each skill sound as a property that passes the mod's variant list and a stock game event
 * to StormVoice.Sfx. soundbanks names the stock character banks whose prefixes match those
 * fallback events.
 */
using NarutoSixPathsMod.Modules;
using RoR2;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoSounds
    {
        /// <summary>
        /// The fallback events below use the merc, mage, loader and bandit2 prefixes, one for each
        /// bank listed here.
        /// </summary>
        public static readonly string[] soundbanks = new[] { "char_Merc", "char_Mage", "char_loader", "char_bandit2" };

        /// <summary>
        /// Each property is expression-bodied, so StormVoice.Sfx is called again on every read and
        /// nothing is cached. Several properties share a fallback; for example, orbShot,
        /// bijuudamaForm and rasenganForm all use Play_mage_m1_cast_lightning.
        /// </summary>
        public static string staffSwing => StormVoice.Sfx(NarutoSfx.StaffSwing, "Play_merc_sword_swing");
        public static string staffHit => StormVoice.Sfx(NarutoSfx.StaffHit, "Play_merc_sword_impact");
        public static string armSwing => StormVoice.Sfx(NarutoSfx.ArmSwing, "Play_merc_sword_swing");
        public static string armHit => StormVoice.Sfx(NarutoSfx.ArmHit, "Play_loader_m1_impact");
        public static string orbShot => StormVoice.Sfx(NarutoSfx.OrbShot, "Play_mage_m1_cast_lightning");
        public static string orbHit => StormVoice.Sfx(NarutoSfx.OrbHit, "Play_mage_m1_impact_lightning");
        public static string shurikenThrow => StormVoice.Sfx(NarutoSfx.ShurikenThrow, "Play_mage_m2_shoot");
        public static string shurikenGrind => StormVoice.Sfx(NarutoSfx.ShurikenGrind, "Play_merc_sword_impact");
        public static string shurikenBlast => StormVoice.Sfx(NarutoSfx.ShurikenBlast, "Play_mage_m2_impact");
        public static string dash => StormVoice.Sfx(NarutoSfx.Dash, "Play_bandit2_shift_exit");
        public static string bijuudamaForm => StormVoice.Sfx(NarutoSfx.BijuudamaForm, "Play_mage_m1_cast_lightning");
        public static string bijuudamaBlast => StormVoice.Sfx(NarutoSfx.BijuudamaBlast, "Play_mage_R_lightningBlast");
        public static string rasenganForm => StormVoice.Sfx(NarutoSfx.RasenganForm, "Play_mage_m1_cast_lightning");
        public static string ogiCast => StormVoice.Sfx(NarutoSfx.OgiCast, "Play_loader_R_shock");
        public static string cloneAppear => StormVoice.Sfx(NarutoSfx.CloneAppear, "Play_bandit2_shift_exit");
    }
}
