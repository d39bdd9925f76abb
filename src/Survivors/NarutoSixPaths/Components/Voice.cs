using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Ogi;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    // Reaction lines in play: death, taking a heavy hit, and the gauge filling
    // up to the ready mark.
    public class NarutoVoice : MonoBehaviour
    {
        private CharacterBody body;
        private HealthComponent health;

        private float born, lastHurt = -99f, lastReady = -99f;
        private bool wasAlive = true;
        private float lastHealth;
        private int lastGauge;

        // How much of the bar one hit has to move before it counts as heavy, how
        // often that is said at all, how long the ready line is left alone after
        // it was said, and how long after spawning it stays quiet.
        private const float heavyHit = 0.15f;
        private const float hurtCooldown = 4f;
        private const float readyCooldown = 30f;
        private const float settleTime = 5f;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            health = GetComponent<HealthComponent>();
            born = Time.time;
            // Taken at start so the first frame does not read the whole bar as one heavy hit.
            if (health) lastHealth = health.combinedHealth;
            lastGauge = OgiController.Gauge(body);
        }

        private void Update()
        {
            // Once dead, nothing more is said from this component.
            if (!body || !health || !wasAlive) return;

            if (!health.alive)
            {
                wasAlive = false;
                // The death line is said once, on the first frame health reads as not alive.
                StormVoice.Say(gameObject, NarutoVoiceLines.Death, 1f, true);
                return;
            }

            float now = Time.time;
            float current = health.combinedHealth;
            // Measured frame to frame; e.g. full combined health 1000 needs a drop of 150 in one
            // frame.
            if (lastHealth - current >= heavyHit * health.fullCombinedHealth && now - lastHurt > hurtCooldown)
            {
                lastHurt = now;
                StormVoice.Say(gameObject, NarutoVoiceLines.Hurt);
            }
            // Updated every frame, so healing or small hits never add up into a heavy one.
            lastHealth = current;

            // Only a climb across 50 counts, and not in the first seconds after
            // spawning.
            int gauge = OgiController.Gauge(body);
            // Both the settle time and the cooldown must pass; lastReady at -99 lets the first one
            // through.
            if (now - born > settleTime && lastGauge < 50f && gauge >= 50f && now - lastReady > readyCooldown)
            {
                lastReady = now;
                StormVoice.Say(gameObject, NarutoVoiceLines.OgiReady);
            }
            // Tracked even while the line is blocked, so a gauge already above 50 does not trigger
            // later.
            lastGauge = gauge;
        }
    }

    // Lobby-only reaction line, said once shortly after the mannequin is shown,
    // only for the local player's own mannequin, and hushed when it is hidden.
    public class NarutoLobbyVoice : MonoBehaviour
    {
        private const float delay = 0.25f;
        private const float believeItChance = 0.1f;

        private float shownAt;
        private bool said;

        private void OnEnable()
        {
            // Unscaled time, so the delay runs even when the game's time scale is paused.
            shownAt = Time.unscaledTime;
            said = false;
        }

        /// <summary>
        /// Cuts the line off when the mannequin is hidden mid-line.
        /// </summary>
        private void OnDisable() => VoiceBox.Hush(gameObject);

        private void Update()
        {
            if (said || Time.unscaledTime - shownAt < delay) return;
            // Set before the checks, so a mannequin that is not the local player's is simply never
            // spoken for.
            said = true;

            SurvivorMannequinSlotController slot = GetComponentInParent<SurvivorMannequinSlotController>();
            // A mannequin without a slot or a network user still speaks.
            if (slot && slot.networkUser && !slot.networkUser.isLocalPlayer) return;
            // One time in ten the other line is said instead.
            StormVoice.Say(gameObject, Random.value < believeItChance ? NarutoVoiceLines.BelieveIt : NarutoVoiceLines.Lobby, 1f, true);
        }
    }
}
