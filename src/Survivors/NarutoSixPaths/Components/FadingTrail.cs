/*
 * Lets a TrailRenderer on the same object emit for emitFor seconds, then stops it and destroys the
 * object once the trail's time has also passed: 0.4 s plus a 0.5 s trail gives 0.9 s.
 */
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    public class FadingTrail : MonoBehaviour
    {
        public float emitFor = 0.4f;
        private TrailRenderer trail;
        private float age;

        private void Awake()
        {
            trail = GetComponent<TrailRenderer>();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (!trail || age < emitFor) return;
            trail.emitting = false;
            if (age > emitFor + trail.time) Destroy(gameObject);
        }
    }
}
