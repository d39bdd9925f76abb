/*
 * Keeps a fixed pool of line renderers under this object and, at jittered intervals, redraws each
 * one as a fresh zigzag. Each zigzag runs from near the origin, or from a point on the local z
 * segment, out to a random point within reach. Each arc shows independently with chance
 * showChance. With a positive lifetime, every redraw's alpha falls linearly until all lines are
 * switched off. Lines use local space, so the arcs follow the object as it moves.
 */
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    /// <summary>
    /// Flickering lightning arcs, redrawn at random intervals from a point or along a segment.
    /// </summary>
    public class LightningArcs : MonoBehaviour
    {
        public enum Shape
        {
            Sphere,
            Segment
        }

        public int count = 4;
        public Shape shape;
        public float reachMin = 0.4f;
        public float reachMax = 1f;
        public float length = 0.75f;
        public float width = 0.035f;
        public float interval = 0.05f;
        public float showChance = 0.8f;
        public int points = 8;
        public float jag = 0.2f;
        public Color color = new Color(0.8f, 0.92f, 1f, 1f);
        public Material material;

        private LineRenderer[] lines;
        private float nextJump;
        private float age;

        /// <summary>
        /// Seconds over which the arcs fade out; zero or less keeps them forever.
        /// </summary>
        public float lifetime = -1f;

        private void Awake()
        {
            // count, points and material are read only here, so changing them later does not
            // change the lines already built.
            lines = new LineRenderer[count];
            for (int i = 0; i < count; i++)
            {
                GameObject child = new GameObject("Arc" + i);
                child.transform.SetParent(transform, false);

                LineRenderer line = child.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.positionCount = points;
                line.sharedMaterial = material;
                // Width tapers from full at the start of each arc to 30% at its end.
                line.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f));
                line.textureMode = LineTextureMode.Stretch;
                line.alignment = LineAlignment.View;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.enabled = false;
                lines[i] = line;
            }
        }

        private void OnEnable()
        {
            // Resetting nextJump to zero makes the first Update after enabling redraw at once.
            age = 0f;
            nextJump = 0f;
        }

        private void OnDisable()
        {
            if (lines == null)
            {
                return;
            }

            foreach (LineRenderer line in lines)
            {
                if (line)
                {
                    line.enabled = false;
                }
            }
        }

        private void Update()
        {
            age += Time.deltaTime;

            // Fade out over the lifetime, if there is one.
            float fade = 1f;
            if (lifetime > 0f)
            {
                // Example: lifetime 0.5 and age 0.25 give fade 0.5, halving alpha; from age 0.5
                // on, all lines are switched off.
                fade = 1f - age / lifetime;
                if (fade <= 0f)
                {
                    foreach (LineRenderer line in lines)
                    {
                        line.enabled = false;
                    }
                    return;
                }
            }

            if (age < nextJump)
            {
                return;
            }

            // With interval 0.05, the next redraw comes 0.035 to 0.065 seconds later; fade only
            // shows up at redraws, so alpha changes in steps.
            nextJump = age + interval * Random.Range(0.7f, 1.3f);

            // The colour with the fade applied.
            Color shown = new Color(color.r, color.g, color.b, color.a * fade);

            foreach (LineRenderer line in lines)
            {
                Redraw(line, shown);
            }
        }

        private void Redraw(LineRenderer line, Color shown)
        {
            line.enabled = Random.value < showChance;
            if (!line.enabled)
            {
                return;
            }

            // Sphere starts within 0.05 of the local origin; Segment starts on the local z axis
            // between -length/2 and length/2.
            Vector3 from = shape == Shape.Sphere ? Random.insideUnitSphere * 0.05f : new Vector3(0f, 0f, Random.Range(-length / 2f, length / 2f));
            Vector3 to = Random.onUnitSphere * Random.Range(reachMin, reachMax);

            // Each point is jittered sideways, most in the middle of the arc.
            Vector3 across = Vector3.Cross(to, Random.onUnitSphere).normalized;
            // across and above are perpendicular to the arc direction and to each other, and span
            // the plane the jitter moves in.
            Vector3 above = Vector3.Cross(to.normalized, across);
            // Jitter scales with arc length, so longer arcs bend further.
            float jag = this.jag * to.magnitude;
            for (int i = 0; i < points; i++)
            {
                float t = (float)i / (points - 1);
                // sin(tπ) is 0 at both ends, so the first point sits exactly at from and the last
                // at from + to; the middle gets the most jitter.
                float arc = Mathf.Sin(t * Mathf.PI);
                Vector3 away = (across * Random.Range(-1f, 1f) + above * Random.Range(-1f, 1f)) * jag * arc;
                line.SetPosition(i, from + to * t + away);
            }

            line.widthMultiplier = width * Random.Range(0.7f, 1.3f);

            line.startColor = shown;
            // The end of each arc is drawn at 60% of the start alpha.
            line.endColor = new Color(shown.r, shown.g, shown.b, shown.a * 0.6f);
        }
    }
}
