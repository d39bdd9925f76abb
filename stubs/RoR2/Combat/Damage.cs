// Stand-in for Risk of Rain 2's damage data (the game can't be had here): damage types and their
// combo (with the stand-in field moddedDamageTypes carrying R2API's tags), DamageInfo, DamageReport,
// DamageDealtMessage, proc chains, damage receivers and the team rules of attacks.
using System;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// DamageTypeCombo bundles the three flag enums with the modded bit set, compares all four in
    /// Equals, and converts implicitly from a bare DamageType or DamageSource with the other parts
    /// generic. DamageReport reads the bodies, masters and teams of the victim and the attacker
    /// once, at construction. Each TeamIndex comes from the object's TeamComponent, or is None when
    /// it has none, and FriendlyFireManager uses the same lookup.
    /// </summary>
    [Flags]
    public enum DamageType : uint
    {
        /// <summary>
        /// Only a few of the game's DamageType flags are declared in this stub; the game has many
        /// more, such as SlowOnHit.
        /// </summary>
        Generic = 0, NonLethal = 1, BypassArmor = 2,
        Stun1s = 32, IgniteOnHit = 128, Freeze2s = 256, ClayGoo = 512,
        Shock5s = 32768, DoT = 131072, FallDamage = 8388608
    }

    [Flags]
    public enum DamageTypeExtended : uint
    {
        Generic = 0
    }

    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, DOT = 64
    }

    public enum DamageColorIndex : byte
    {
        Default, Bleed, Heal, WeakPoint, Poison, Nearby, CritHeal, Item
    }

    [Serializable]
    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        // Stand-in only: one bit per R2API DamageAPI.ReserveDamageType tag (R2API keeps these elsewhere).
        public ulong moddedDamageTypes;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
            moddedDamageTypes = 0;
        }

        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static implicit operator DamageTypeCombo(DamageSource source) => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source);

        public bool Equals(DamageTypeCombo other) => damageType == other.damageType && damageTypeExtended == other.damageTypeExtended
            && damageSource == other.damageSource && moddedDamageTypes == other.moddedDamageTypes;
        public override bool Equals(object obj) => obj is DamageTypeCombo other && Equals(other);
        public override int GetHashCode() => ((int)damageType * 397) ^ ((int)damageTypeExtended * 31) ^ (int)damageSource ^ moddedDamageTypes.GetHashCode();
        public override string ToString() => $"{damageType}|{damageTypeExtended}|{damageSource}|{moddedDamageTypes}";
    }

    public enum ProcType
    {
        /// <summary>
        /// Only two proc types exist in this stub, unlike the game's much longer list.
        /// </summary>
        Behemoth, Missile
    }

    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        private ulong mask;

        public void AddProc(ProcType procType) => mask |= 1UL << (int)procType;
        public bool Equals(ProcChainMask other) => mask == other.mask;
        public override bool Equals(object obj) => obj is ProcChainMask other && Equals(other);
        public override int GetHashCode() => mask.GetHashCode();
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public DamageColorIndex damageColorIndex;
        public HurtBox inflictedHurtbox;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly BodyIndex victimBodyIndex;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly DotController.DotIndex dotType;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            dotType = damageInfo.dotIndex;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = TeamOf(victim ? victim.gameObject : null);
            victimBodyIndex = victimBody ? victimBody.bodyIndex : BodyIndex.None;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamOf(attacker);
        }

        internal static TeamIndex TeamOf(GameObject gameObject)
        {
            TeamComponent team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public class DamageDealtMessage
    {
        public GameObject victim;
        public float damage;
        public GameObject attacker;
        public Vector3 position;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    public interface IOnIncomingDamageServerReceiver
    {
        void OnIncomingDamageServer(DamageInfo damageInfo);
    }

    public interface IOnTakeDamageServerReceiver
    {
        void OnTakeDamageServer(DamageReport damageReport);
    }

    public interface IOnKilledServerReceiver
    {
        void OnKilledServer(DamageReport damageReport);
    }

    public interface IDisplacementReceiver
    {
        void AddDisplacement(Vector3 displacement);
    }

    public enum AttackerFiltering
    {
        Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf
    }

    // Friendly fire is off: an attack of one team hurts the other teams; TeamIndex.None hurts everyone.
    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            return attackerTeamIndex == TeamIndex.None || DamageReport.TeamOf(victim.gameObject) != attackerTeamIndex;
        }

        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            return ShouldDirectHitProceed(victim, attackerTeamIndex);
        }
    }
}
