/*
 * Reserves three modded damage types with R2API, tags blast attacks with them and tests incoming
 * damage for them. Init must run before any Mark or Is call so the fields hold reserved types. Tag
 * maps a tagged hit to a text label.
 */
using R2API;
using RoR2;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoDamage
    {
        public static DamageAPI.ModdedDamageType orb;
        public static DamageAPI.ModdedDamageType ogi;
        public static DamageAPI.ModdedDamageType barrage;

        public static void Init()
        {
            orb = DamageAPI.ReserveDamageType();
            ogi = DamageAPI.ReserveDamageType();
            barrage = DamageAPI.ReserveDamageType();
        }

        public static void MarkOrb(BlastAttack attack) { DamageAPI.AddModdedDamageType(attack, orb); }

        public static void MarkOgi(BlastAttack attack) { DamageAPI.AddModdedDamageType(attack, ogi); }

        public static void MarkBarrage(BlastAttack attack) { DamageAPI.AddModdedDamageType(attack, barrage); }

        /// <summary>
        /// A null DamageInfo counts as untagged instead of being passed on to DamageAPI.
        /// </summary>
        public static bool IsOrb(DamageInfo damageInfo) { return damageInfo != null && DamageAPI.HasModdedDamageType(damageInfo, orb); }

        public static bool IsOgi(DamageInfo damageInfo) { return damageInfo != null && DamageAPI.HasModdedDamageType(damageInfo, ogi); }

        public static bool IsBarrage(DamageInfo damageInfo) { return damageInfo != null && DamageAPI.HasModdedDamageType(damageInfo, barrage); }

        /// <summary>
        /// Checks orb, then ogi, then barrage and returns the first match, so damage carrying both
        /// orb and ogi reads as "Gudodama". Untagged damage gives null.
        /// </summary>
        public static string Tag(DamageInfo damageInfo)
        {
            if (IsOrb(damageInfo)) return "Gudodama";
            if (IsOgi(damageInfo)) return "Ogi";
            if (IsBarrage(damageInfo)) return "Bijuu shuriken";
            return null;
        }
    }
}
