// Stand-in for Risk of Rain 2's HealthComponent (the game can't be had here): health, shield and
// barrier of a body, and TakeDamage run on the server as the game does it: incoming-damage receivers,
// TakeDamageProcess (crit, armor, force and health loss) through the On.RoR2.HealthComponent hook chain,
// then the take-damage receivers, the global damage events and, on the killing blow, the death events.
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public float shield;
        public float barrier;
        public bool godMode;

        private CharacterBody cachedBody;

        public CharacterBody body => cachedBody ? cachedBody : cachedBody = GetComponent<CharacterBody>();
        public float Networkhealth { get => health; set => health = value; }
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive || godMode) return;
            CharacterBody victimBody = body;
            if (victimBody && (victimBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || victimBody.HasBuff(RoR2Content.Buffs.Immune)))
                damageInfo.rejected = true;
            foreach (IOnIncomingDamageServerReceiver receiver in GetComponents<IOnIncomingDamageServerReceiver>())
                receiver.OnIncomingDamageServer(damageInfo);
            if (damageInfo.rejected) return;
            On.RoR2.HealthComponent.RunTakeDamageProcess(this, damageInfo);
        }

        internal void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected) return;
            // Unlike the game, no item or buff of the victim or attacker changes the damage here;
            // only crit, armor, NonLethal and the barrier, shield and health pools below do.
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= 2f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0 && body)
            {
                float armor = body.armor;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            if (damage < 0f) damage = 0f;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0)
                damage = Mathf.Max(0f, Mathf.Min(damage, combinedHealth - 1f));

            if (damageInfo.force != Vector3.zero && !(body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockback) != 0))
                TakeDamageForce(damageInfo);

            float left = damage;
            float taken = Mathf.Min(barrier, left);
            barrier -= taken;
            left -= taken;
            taken = Mathf.Min(shield, left);
            shield -= taken;
            left -= taken;
            health = Mathf.Max(0f, health - left);

            StandIn.Report.Add("damage", $"{Name(damageInfo.attacker)} -> {Name(gameObject)}: {damage:0.##}");
            DamageReport report = new DamageReport(damageInfo, this, damage);
            foreach (IOnTakeDamageServerReceiver receiver in GetComponents<IOnTakeDamageServerReceiver>())
                receiver.OnTakeDamageServer(report);
            GlobalEventManager.ServerDamageDealt(report);
            // In the game the server sends this message over the network and each client raises
            // the event on receipt; here it is raised directly within the same TakeDamage call.
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage
            {
                victim = gameObject, damage = damage, attacker = damageInfo.attacker, position = damageInfo.position,
                crit = damageInfo.crit, damageType = damageInfo.damageType, damageColorIndex = damageInfo.damageColorIndex
            });
            if (alive) return;
            StandIn.Report.Add("death", Name(gameObject));
            foreach (IOnKilledServerReceiver receiver in GetComponents<IOnKilledServerReceiver>())
                receiver.OnKilledServer(report);
            GlobalEventManager.instance.OnCharacterDeath(report);
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }

        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            TakeDamageForce(damageInfo.force, alwaysApply, disableAirControlUntilCollision);
        }

        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (!body) return;
            if (body.characterMotor) body.characterMotor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
            else if (body.rigidbody) body.rigidbody.AddForce(force, ForceMode.Impulse);
        }

        internal static string Name(Object obj) => obj ? obj.name.Replace("(Clone)", "").Trim() : "none";
    }
}

namespace On.RoR2
{
    // MMHOOK-style hook chain of HealthComponent.TakeDamageProcess, the last hook added outermost (the sources add
    // none, so there is no event to add one with).
    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        private static readonly System.Collections.Generic.List<hook_TakeDamageProcess> hooks = new System.Collections.Generic.List<hook_TakeDamageProcess>();

        internal static void RunTakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            orig_TakeDamageProcess call = (s, d) => s.TakeDamageProcess(d);
            foreach (hook_TakeDamageProcess hook in hooks.ToArray())
            {
                orig_TakeDamageProcess inner = call;
                call = (s, d) => hook(inner, s, d);
            }
            call(self, damageInfo);
        }
    }
}
