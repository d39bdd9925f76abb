/*
 * Reserves five modded damage types at startup and offers helpers that tag attacks with them and
 * test incoming DamageInfo for them. Init must run before any Mark or Is call, because the fields
 * hold reserved types only after it runs. Tag turns a hit's types into a readable source name.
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
        public static DamageAPI.ModdedDamageType kurama;
        public static DamageAPI.ModdedDamageType kuramaBall;
        public static void Init()
        {
            orb = DamageAPI.ReserveDamageType();
            ogi = DamageAPI.ReserveDamageType();
            barrage = DamageAPI.ReserveDamageType();
            kurama = DamageAPI.ReserveDamageType();
            kuramaBall = DamageAPI.ReserveDamageType();
        }

        public static void MarkOrb(BlastAttack attack)
        {
            // Every DamageInfo this attack produces then carries the orb type, so IsOrb returns
            // true for it.
            DamageAPI.AddModdedDamageType(attack, orb);
        }

        public static void MarkOgi(BlastAttack attack)
        {
            DamageAPI.AddModdedDamageType(attack, ogi);
        }

        public static void MarkBarrage(BlastAttack attack)
        {
            DamageAPI.AddModdedDamageType(attack, barrage);
        }

        public static void MarkKurama(BlastAttack attack)
        {
            DamageAPI.AddModdedDamageType(attack, kurama);
        }
        public static void MarkKurama(OverlapAttack attack)
        {
            DamageAPI.AddModdedDamageType(attack, kurama);
        }
        public static void MarkKuramaBall(BlastAttack attack)
        {
            // A Kurama ball hit carries both types, so IsKurama is also true for it.
            DamageAPI.AddModdedDamageType(attack, kurama);
            DamageAPI.AddModdedDamageType(attack, kuramaBall);
        }
        public static void MarkKuramaBall(BulletAttack attack)
        {
            DamageAPI.AddModdedDamageType(attack, kurama);
            DamageAPI.AddModdedDamageType(attack, kuramaBall);
        }

        public static bool IsKurama(DamageInfo damageInfo)
        {
            // A null DamageInfo reads as untagged, so Tag returns null for null input.
            return damageInfo != null && DamageAPI.HasModdedDamageType(damageInfo, kurama);
        }

        public static bool IsKuramaBall(DamageInfo damageInfo)
        {
            return damageInfo != null && DamageAPI.HasModdedDamageType(damageInfo, kuramaBall);
        }

        public static bool IsOrb(DamageInfo damageInfo)
        {
            return damageInfo != null && DamageAPI.HasModdedDamageType(damageInfo, orb);
        }

        public static bool IsOgi(DamageInfo damageInfo)
        {
            return damageInfo != null && DamageAPI.HasModdedDamageType(damageInfo, ogi);
        }

        public static bool IsBarrage(DamageInfo damageInfo)
        {
            return damageInfo != null && DamageAPI.HasModdedDamageType(damageInfo, barrage);
        }

        // Name of the modded damage source, or null if the damage carries none of these types.
        public static string Tag(DamageInfo damageInfo)
        {
            // The checks run in order and the first match wins. A hit marked both orb and ogi is
            // named Gudodama. A Kurama ball hit, which also carries kurama, is named Kurama
            // Bijuudama because that test comes before the plain Kurama one.
            if (IsOrb(damageInfo))
            {
                return "Gudodama";
            }
            if (IsOgi(damageInfo))
            {
                return "Ogi";
            }
            if (IsBarrage(damageInfo))
            {
                return "Bijuu shuriken";
            }
            if (IsKuramaBall(damageInfo))
            {
                return "Kurama Bijuudama";
            }
            if (IsKurama(damageInfo))
            {
                return "Kurama";
            }
            return null;
        }
    }
}
