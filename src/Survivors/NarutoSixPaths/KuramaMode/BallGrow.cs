using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    /// <summary>
    /// Gives the thrown ball its rising beat: it grows in quickly with a small wobble and spins
    /// as it flies. Visual only; the projectile it rides carries the damage.
    /// </summary>
    public class BallGrow : MonoBehaviour
    {
        public float size = 3f;
        private float age;

        private void Update()
        {
            age += Time.deltaTime;
            // Full size after 0.12 s.
            float grow = Mathf.Clamp01(age / 0.12f);
            // A ±7% pulse at 22 rad/s.
            float wobble = 1f + 0.07f * Mathf.Sin(age * 22f);
            transform.localScale = Vector3.one * size * grow * wobble;
            // 400 degrees per second about the ball's own up axis.
            transform.Rotate(0f, 400f * Time.deltaTime, 0f, Space.Self);
        }
    }
}
