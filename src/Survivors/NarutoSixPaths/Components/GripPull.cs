/*
 * Pulls a body toward a point on the server over a set time. Begin adds or reuses the component,
 * so a second call replaces the target and timer. Each fixed step moves the body by dt / timeLeft
 * of its remaining gap and zeroes its velocity, so it arrives as the timer runs out: 0.5 s at 0.02
 * s steps moves 1/25 of the gap first.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    public class GripPull : MonoBehaviour
    {
        public static void Begin(CharacterBody victim, Vector3 target, float duration)
        {
            if (!NetworkServer.active || !victim) return;
            IDisplacementReceiver mover = victim.GetComponent<IDisplacementReceiver>();
            if (mover == null) return;
            GripPull pull = victim.GetComponent<GripPull>();
            if (!pull) pull = victim.gameObject.AddComponent<GripPull>();
            pull.body = victim;
            pull.mover = mover;
            pull.target = target;
            pull.timeLeft = Mathf.Max(Time.fixedDeltaTime, duration);
            // A target more than half a unit above the core ungrounds the motor for 0.1 s so the
            // displacement can lift it.
            if (victim.characterMotor && target.y > victim.corePosition.y + 0.5f) victim.characterMotor.Motor.ForceUnground(0.1f);
        }

        private CharacterBody body;
        private IDisplacementReceiver mover;
        private Vector3 target;
        private float timeLeft;

        private void FixedUpdate()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                Destroy(this);  
                return;
            }
            float dt = Time.fixedDeltaTime;
            float frac = timeLeft <= dt ? 1f : dt / timeLeft;
            mover.AddDisplacement((target - body.corePosition) * frac);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            else if (body.rigidbody) body.rigidbody.velocity = Vector3.zero;
            timeLeft -= dt;
            if (timeLeft <= 0f) Destroy(this);
        }
    }
}
