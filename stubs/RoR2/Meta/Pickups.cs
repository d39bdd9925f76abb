// Stand-in for the game's pickups (the game can't be had here): pickup indices and defs, the seeded random
// generator the game uses, weighted drop tables, pickup droplets (recorded as "drop" entries) and the death
// rewards that pay gold and experience and drop from a boss table.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Xoroshiro128Plus
    {
        private ulong state0;
        private ulong state1;

        public Xoroshiro128Plus(ulong seed) { ResetSeed(seed); }

        public void ResetSeed(ulong seed)
        {
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        private static ulong RotateLeft(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong Next()
        {
            ulong s0 = state0, s1 = state1, result = s0 + s1;
            s1 ^= s0;
            state0 = RotateLeft(s0, 55) ^ s1 ^ (s1 << 14);
            state1 = RotateLeft(s1, 36);
            return result;
        }

        public ulong nextUlong => Next();
        public uint nextUint => (uint)Next();
        public float nextNormalizedFloat => (nextUint >> 8) * (1f / 16777216f);
    }

    [Serializable]
    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }

        public PickupDef pickupDef => PickupCatalog.GetPickupDef(this);

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => pickupDef?.internalName ?? "None";
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        public string internalName;
        public string nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public GameObject displayPrefab;
        public Sprite iconSprite;
    }

    public abstract class PickupDropTable : ScriptableObject
    {
        public bool canDropBeReplaced = true;

        /// <summary>
        /// canDropBeReplaced is ignored and the drop comes back as generated; in the game a
        /// replaceable drop may be swapped for a lunar one.
        /// </summary>
        public PickupIndex GenerateDrop(Xoroshiro128Plus rng) => GenerateDropPreReplacement(rng);

        public abstract PickupIndex GenerateDropPreReplacement(Xoroshiro128Plus rng);
    }

    public class ExplicitPickupDropTable : PickupDropTable
    {
        [Serializable]
        public struct PickupDefEntry
        {
            public UnityEngine.Object pickupDef;
            public float pickupWeight;
        }

        public PickupDefEntry[] pickupEntries = new PickupDefEntry[0];

        // An entry's chance is its weight over the sum of the weights of the entries that resolve to a pickup.
        public override PickupIndex GenerateDropPreReplacement(Xoroshiro128Plus rng)
        {
            List<(PickupIndex pickup, float weight)> choices = new List<(PickupIndex, float)>();
            float total = 0f;
            foreach (PickupDefEntry entry in pickupEntries)
            {
                // Only ItemDef entries resolve here; any other object, such as an equipment def
                // the game would accept, is skipped.
                PickupIndex pickup = entry.pickupDef is ItemDef item ? PickupCatalog.FindPickupIndex(item.itemIndex) : PickupIndex.none;
                if (pickup == PickupIndex.none || entry.pickupWeight <= 0f) continue;
                choices.Add((pickup, entry.pickupWeight));
                total += entry.pickupWeight;
            }
            float roll = rng.nextNormalizedFloat * total;
            foreach ((PickupIndex pickup, float weight) in choices)
            {
                if (roll < weight) return pickup;
                roll -= weight;
            }
            return choices.Count > 0 ? choices[choices.Count - 1].pickup : PickupIndex.none;
        }
    }

    public class PickupDropletController : MonoBehaviour
    {
        public PickupIndex pickupIndex = PickupIndex.none;

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            // Only a bare GameObject carrying the controller is made: velocity is ignored and
            // nothing is spawned over the network, whereas the game instantiates its networked
            // droplet prefab and launches it.
            GameObject droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            droplet.AddComponent<PickupDropletController>().pickupIndex = pickupIndex;
            StandIn.Report.Add("drop", pickupIndex.ToString());
        }
    }

    public class DeathRewards : MonoBehaviour, IOnKilledServerReceiver
    {
        public uint goldReward;
        public uint expReward;
        public PickupDropTable bossDropTable;

        public void OnKilledServer(DamageReport damageReport)
        {
            CharacterMaster killer = damageReport.attackerMaster;
            if (killer)
            {
                killer.GiveMoney(goldReward);
                if (TeamManager.instance) TeamManager.instance.GiveTeamExperience(damageReport.attackerTeamIndex, expReward);
            }
            if (bossDropTable && Run.instance && NetworkServer.active)
            {
                PickupIndex drop = bossDropTable.GenerateDrop(Run.instance.bossRewardRng);
                if (drop != PickupIndex.none) PickupDropletController.CreatePickupDroplet(drop, transform.position + Vector3.up * 1.5f, Vector3.up * 20f);
            }
        }
    }
}
