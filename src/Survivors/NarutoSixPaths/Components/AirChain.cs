/*
 * Tracks one body's air-combo state: a hit count, a spent flag and the fixed time of the latest
 * blow, all cleared on every physics step the body's motor reports it grounded. Get returns the
 * existing component or adds one, so every caller shares one instance per body.
 */
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    // Each step of the air chain: the count of times struck, armed in the air and spent setting down, plus when that blow landed.
    public class AirChain : MonoBehaviour
    {
        public int hits;
        public bool spent;
        private float struck = float.NegativeInfinity;
        private CharacterMotor motor;

        public static AirChain Get(GameObject body)
        {
            AirChain chain = body.GetComponent<AirChain>();
            return chain ? chain : body.AddComponent<AirChain>();
        }

        public void Struck()
        {
            struck = Time.fixedTime;
        }

        public bool Striking(float seconds)
        {
            // False until Struck is called, since struck starts at, and resets to, negative
            // infinity.
            return Time.fixedTime - struck <= seconds;
        }

        public static bool LookingDown(Vector3 aim, float degrees)
        {
            return aim.sqrMagnitude > 0.0001f && aim.normalized.y <= -Mathf.Sin(degrees * Mathf.Deg2Rad);
        }

        private void Awake()
        {
            motor = GetComponent<CharacterMotor>();
        }

        private void FixedUpdate()
        {
            if (motor && motor.isGrounded)
            {
                hits = 0;
                spent = false;
                struck = float.NegativeInfinity;
            }
        }
    }
}
