namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
    using RoR2;
    using UnityEngine;

    // What every airborne strike does while it is swinging: carry the lunge over the first part of the swing, and
    // keep the fall held while lunging or while a chain is striking. Direct control of velocity.
    internal static class AirHold
    {
        public static void Update(bool authority, CharacterMotor motor, Vector3 lunge, AirChain chain, float stopwatch, float duration, bool inHitPause)
        {
            // Grounded, proxy or hit-paused bodies are left to normal physics.
            if (!authority || !motor || motor.isGrounded || inHitPause)
            {
                return;
            }
            // Holds for the first 30% of the swing. With a 0.5 second duration, the whole lunge is
            // added as root motion over 0.15 seconds, a tick-sized share per step.
            float holdSpan = duration * 0.3f;
            bool lunging = lunge != Vector3.zero && stopwatch < holdSpan;
            if (lunging)
            {
                motor.rootMotion += lunge * (Time.fixedDeltaTime / holdSpan);
            }
            else if (!chain || !chain.Striking(0.6f))
            {
                return;
            }
            Vector3 velocity = motor.velocity;
            // While lunging the fall is stopped entirely. While a chain is striking, the fall
            // speed is capped at 2.
            velocity.y = Mathf.Max(velocity.y, lunging ? 0f : -2f);
            motor.velocity = velocity;
        }
    }
}
