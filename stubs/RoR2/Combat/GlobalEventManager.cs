// Stand-in for Risk of Rain 2's GlobalEventManager and DotController (the game can't be had here):
// the global damage and death events, the on-hit effects of damage types the sources use
// (IgniteOnHit sets the victim burning) and damage over time ticking on the victim.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new GlobalEventManager();

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        public static void ServerDamageDealt(DamageReport damageReport) => onServerDamageDealt?.Invoke(damageReport);

        public static void ClientDamageNotified(DamageDealtMessage damageDealtMessage) => onClientDamageNotified?.Invoke(damageDealtMessage);

        public void OnCharacterDeath(DamageReport damageReport) => onCharacterDeathGlobal?.Invoke(damageReport);

        /// <summary>
        /// Only IgniteOnHit is acted on here, while the game's OnHitEnemy also runs the attacker's
        /// on-hit item effects, so a hit gives no item proc in this stub.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo.procCoefficient == 0f || damageInfo.rejected || !damageInfo.attacker || !victim) return;
            if ((damageInfo.damageType.damageType & DamageType.IgniteOnHit) != 0)
                DotController.InflictDot(victim, damageInfo.attacker, DotController.DotIndex.Burn, 4f * damageInfo.procCoefficient);
        }

        /// <summary>
        /// Empty in this stub, while the game's OnHitAll runs the item effects that fire on any
        /// hit.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }
    }

    // Damage over time on one victim: each stack ticks the attacker's damage times the dot's coefficient.
    public class DotController : MonoBehaviour
    {
        /// <summary>
        /// Only two dots exist here, where the game lists many more, so InflictDot refuses any
        /// other index.
        /// </summary>
        public enum DotIndex
        {
            None = -1, Bleed, Burn, Count
        }

        private static readonly float[] intervals = { 0.25f, 0.2f };
        private static readonly float[] coefficients = { 0.2f, 0.2f };

        private class Stack
        {
            public DotIndex dotIndex;
            public GameObject attacker;
            public float damage;
            public float timeLeft;
            public float timer;
        }

        private readonly List<Stack> stacks = new List<Stack>();

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
        {
            HealthComponent victim = victimObject ? victimObject.GetComponent<HealthComponent>() : null;
            CharacterBody attacker = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            if (!victim || !victim.alive || !attacker || dotIndex <= DotIndex.None || dotIndex >= DotIndex.Count) return;
            DotController controller = victimObject.GetComponent<DotController>();
            if (!controller) controller = victimObject.AddComponent<DotController>();
            controller.stacks.Add(new Stack
            {
                dotIndex = dotIndex, attacker = attackerObject, timeLeft = duration,
                damage = attacker.damage * coefficients[(int)dotIndex] * damageMultiplier
            });
        }

        private void FixedUpdate()
        {
            HealthComponent victim = GetComponent<HealthComponent>();
            for (int i = stacks.Count - 1; i >= 0; i--)
            {
                Stack stack = stacks[i];
                float interval = intervals[(int)stack.dotIndex];
                stack.timer += Time.fixedDeltaTime;
                stack.timeLeft -= Time.fixedDeltaTime;
                if (stack.timer >= interval && victim && victim.alive)
                {
                    stack.timer -= interval;
                    victim.TakeDamage(new DamageInfo
                    {
                        attacker = stack.attacker, inflictor = stack.attacker, damage = stack.damage, position = transform.position,
                        procCoefficient = 0f, damageType = new DamageTypeCombo(DamageType.DoT, DamageTypeExtended.Generic, DamageSource.DOT), damageColorIndex = DamageColorIndex.Item, dotIndex = stack.dotIndex
                    });
                }
                if (stack.timeLeft <= 0f) stacks.RemoveAt(i);
            }
            if (stacks.Count == 0) Destroy(this);
        }
    }
}
