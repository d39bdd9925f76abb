using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    // freezes the animation for a few frames when he lands a hit hard enough to matter.
    // client side (damage notices only exist on the attacker's game), so it shows for whoever
    // dealt the hit
    public static class HitStop
    {
        public const float duration = 0.06f;
        /// <summary>
        /// a hit counts as heavy at 4x his damage stat: with damage 12 that's 48, and a crit of 100
        /// (50 undoubled) freezes
        /// </summary>
        public const float heavyCoefficient = 4f;
        /// <summary>
        /// measured from the start of the last freeze, so there's at least one freeze per 0.2 s at
        /// most
        /// </summary>
        public const float minInterval = 0.2f;

        private static System.Func<CharacterBody, bool> isHim;

        public static void Init(System.Func<CharacterBody, bool> isSurvivor)
        {
            isHim = isSurvivor;
            GlobalEventManager.onClientDamageNotified += OnClientDamageNotified;
        }

        private static void OnClientDamageNotified(DamageDealtMessage message)
        {
            if (message == null || !message.attacker) return;
            // DoT ticks would be one freeze after another
            if ((message.damageType.damageType & DamageType.DoT) != 0) return;

            var attacker = message.attacker.GetComponent<CharacterBody>();
            if (!attacker || attacker.damage <= 0f || !isHim(attacker)) return;

            // crit hits carry double, so judge the undoubled portion against the threshold
            var baseDamage = message.damage / (message.crit ? 2f : 1f);
            if (baseDamage < attacker.damage * heavyCoefficient) return;

            var model = attacker.modelLocator ? attacker.modelLocator.modelTransform : null;
            var animator = model ? model.GetComponent<Animator>() : null;
            if (!animator) return;

            var freeze = model.GetComponent<HitStopFreeze>();
            // one freeze component per model, added on first use and reused after that
            if (!freeze) freeze = model.gameObject.AddComponent<HitStopFreeze>();
            freeze.Freeze(animator);
        }
    }

    // the freeze itself: a component on the model so it can give the animator back without a coroutine
    // tied to the attacker
    public class HitStopFreeze : MonoBehaviour
    {
        private Animator animator;
        private float left;
        private float savedSpeed = 1f;
        private float lastStart = -10f;

        public void Freeze(Animator target)
        {
            // a freeze already running is never extended or restarted
            if (left > 0f || Time.time - lastStart < HitStop.minInterval) return;
            animator = target;
            // an animator already at speed 0 is given back at 1, not 0
            savedSpeed = animator.speed > 0f ? animator.speed : 1f;
            animator.speed = 0f;
            left = HitStop.duration;
            lastStart = Time.time;
        }

        private void Update()
        {
            if (left <= 0f) return;
            left -= Time.deltaTime;
            if (left <= 0f && animator) animator.speed = savedSpeed;
        }

        private void OnDisable()
        {
            // restores the speed if the model is disabled in the middle of a freeze, so the
            // animator isn't left stopped
            if (left > 0f && animator) animator.speed = savedSpeed;
            left = 0f;
        }
    }
}
