/*
 * Marks a body as launched: Begin adds or resets the component, sets IgnoreFallDamage and, unless
 * keepControl is set, lowers air control to 0.1. The flight ends once the motor has been airborne
 * and is grounded again after more than 0.2 s, or after 6 s, and OnDestroy then clears the flag
 * and restores air control.
 */
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    public class LaunchFlight : MonoBehaviour
    {
        public const float airControl = 0.1f;
        private const float maxDuration = 6f;
        private const float minAirTime = 0.2f;

        public static void Begin(CharacterBody body, bool keepControl = false)
        {
            if (!body) return;
            LaunchFlight flight = body.GetComponent<LaunchFlight>();
            if (!flight) flight = body.gameObject.AddComponent<LaunchFlight>();
            flight.age = 0f;
            flight.airborne = false;
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            if (flight.motor && !keepControl) flight.motor.airControl = airControl;
        }

        private CharacterBody body;
        private CharacterMotor motor;
        private float normalAirControl;
        private float age;
        private bool airborne;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            // Awake runs inside AddComponent, before Begin lowers air control, so the original
            // value is saved; a repeat Begin keeps it.
            if (motor) normalAirControl = motor.airControl;
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (motor && !motor.isGrounded) airborne = true;
            if ((airborne && motor && motor.isGrounded && age > minAirTime) || age > maxDuration) Destroy(this);
        }

        private void OnDestroy()
        {
            if (body) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            if (motor) motor.airControl = normalAirControl;
        }
    }
}
