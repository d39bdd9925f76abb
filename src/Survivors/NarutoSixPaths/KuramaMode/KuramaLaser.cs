/*
 * Builds a beam between two points. Create spawns the laser prefab aimed along the beam, or an
 * empty object when there is no prefab, then recolours the prefab, adds a core line and a haze
 * line as children, and calls Aim. Aim can be called again to move the origin, the rotation, the
 * LaserEnd child and both line endpoints together. Update ramps both line widths from zero to full
 * over 0.12 s with a fast pulse, and the core also jitters randomly.
 */
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    /// <summary>
    /// The bijuudama beam's artwork: the bundle's laser prefab, repainted crimson, when it ships,
    /// plus a pale core line and a crimson haze line from the origin to the target.
    /// </summary>
    public class KuramaLaser : MonoBehaviour
    {
        public static readonly Color crimson = new Color(1f, 0.10f, 0.16f, 1f);
        /// <summary>
        /// The property ids are looked up once and shared by every laser.
        /// </summary>
        private static readonly int tintId = Shader.PropertyToID("_TintColor");
        private static readonly int colorId = Shader.PropertyToID("_Color");

        private Transform end;
        private LineRenderer core, haze;
        private Vector3 from, to;

        /// <summary>Builds the beam from the laser prefab when there is one, else a bare object,
        /// adds the two lines and aims it.</summary>
        public static KuramaLaser Create(Vector3 from, Vector3 to)
        {
            var prefab = KuramaContent.laserPrefab;
            var made = prefab
                ? Object.Instantiate(prefab, from, Util.QuaternionSafeLookRotation(to - from))
                : new GameObject("NarutoSixPathsKuramaLaser");
            var laser = made.AddComponent<KuramaLaser>();
            var locator = made.GetComponent<ChildLocator>();
            // LaserEnd exists only on a prefab that carries a ChildLocator; Aim moves it to the
            // target when it is present.
            laser.end = locator ? locator.FindChild("LaserEnd") : null;
            if (prefab) Dye(made);
            laser.core = laser.Line(1.1f, new Color(1f, 0.85f, 0.85f, 1f));
            // Over the prefab the haze is wider but fainter, at alpha 0.35; on its own it is
            // narrower, at alpha 0.8.
            laser.haze = laser.Line(prefab ? 7f : 4.5f, new Color(0.85f, 0.05f, 0.1f, prefab ? 0.35f : 0.8f));
            laser.Aim(from, to);
            return laser;
        }

        /// <summary>Repaints every tint and colour, line, particle start colour and light of the
        /// prefab crimson, each at its own brightness.</summary>
        private static void Dye(GameObject made)
        {
            foreach (var renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                var mats = renderer.materials; // per-instance copies
                foreach (var mat in mats)
                {
                    if (!mat) continue;
                    if (mat.HasProperty(tintId)) mat.SetColor(tintId, Tinted(mat.GetColor(tintId)));
                    if (mat.HasProperty(colorId)) mat.SetColor(colorId, Tinted(mat.GetColor(colorId)));
                }
                renderer.materials = mats;
                if (renderer is LineRenderer line)
                {
                    line.startColor = Tinted(line.startColor);
                    line.endColor = Tinted(line.endColor);
                }
            }
            foreach (var ps in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                var color = main.startColor;
                color.color = Tinted(color.color);
                color.colorMin = Tinted(color.colorMin);
                color.colorMax = Tinted(color.colorMax);
                // MinMaxGradient is a struct, so the edited copy must be written back through the
                // module.
                main.startColor = color;
            }
            foreach (var light in made.GetComponentsInChildren<Light>(true)) light.color = crimson;
        }

        private static Color Tinted(Color color)
        {
            // Uses the brightest channel as the level and keeps alpha as is: (0.2, 0.8, 0.4, 0.5)
            // becomes (0.8, 0.08, 0.128, 0.5).
            float level = Mathf.Max(color.r, color.g, color.b);
            return new Color(crimson.r * level, crimson.g * level, crimson.b * level, color.a);
        }

        private LineRenderer Line(float width, Color color)
        {
            var material = NarutoAssets.arcMaterial;
            // Returns null without the arc material; Aim and Update skip a missing line.
            if (!material) return null;
            var go = new GameObject("Line");
            // Parenting means the line is destroyed with the laser, while world-space positions
            // keep the endpoints independent of the parent's transform.
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.sharedMaterial = material;
            // Narrower at the origin, full width just past it.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.08f, 1f), new Keyframe(1f, 0.9f));
            line.widthMultiplier = width;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 6;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = color;
            line.endColor = color;
            return line;
        }

        public void Aim(Vector3 from, Vector3 to)
        {
            this.from = from;
            this.to = to;
            transform.SetPositionAndRotation(from, Util.QuaternionSafeLookRotation(to - from));
            if (end) end.position = to;
            foreach (var line in new[] { core, haze })
            {
                if (!line) continue;
                line.SetPosition(0, from);
                line.SetPosition(1, to);
            }
        }

        private float age;

        private void Update()
        {
            age += Time.deltaTime;
            // For example, at age 0.06 the ramp is 0.5 and the pulse is 1 + 0.12·sin(2.4) ≈ 1.08,
            // so fire ≈ 0.54. After 0.12 s only the ±12% pulse remains.
            float fire = Mathf.Clamp01(age / 0.12f) * (1f + 0.12f * Mathf.Sin(age * 40f));
            if (core) core.widthMultiplier = 1.1f * fire * Random.Range(0.9f, 1.1f);
            if (haze) haze.widthMultiplier = (end ? 7f : 4.5f) * fire;
        }
    }
}
