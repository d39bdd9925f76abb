// Working replacement for R2API's DamageAPI (the real R2API isn't served here): each reserved
// ModdedDamageType is one bit of the stand-in field DamageTypeCombo.moddedDamageTypes, which the
// attacks copy into the DamageInfo they deal.
using RoR2;

namespace R2API
{
    public static class DamageAPI
    {
        public enum ModdedDamageType
        {
        }

        private static int reserved;

        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)reserved++;

        public static void AddModdedDamageType(this DamageInfo info, ModdedDamageType type) => info.damageType = With(info.damageType, type, true);
        public static void AddModdedDamageType(this BlastAttack attack, ModdedDamageType type) => attack.damageType = With(attack.damageType, type, true);
        public static void AddModdedDamageType(this OverlapAttack attack, ModdedDamageType type) => attack.damageType = With(attack.damageType, type, true);
        public static void AddModdedDamageType(this BulletAttack attack, ModdedDamageType type) => attack.damageType = With(attack.damageType, type, true);

        public static bool HasModdedDamageType(this DamageInfo info, ModdedDamageType type) => Has(info.damageType, type);

        private static ulong Bit(ModdedDamageType type) => 1UL << (int)type;

        private static bool Has(DamageTypeCombo combo, ModdedDamageType type) => (combo.moddedDamageTypes & Bit(type)) != 0;

        private static DamageTypeCombo With(DamageTypeCombo combo, ModdedDamageType type, bool on)
        {
            combo.moddedDamageTypes = on ? combo.moddedDamageTypes | Bit(type) : combo.moddedDamageTypes & ~Bit(type);
            return combo;
        }
    }
}
