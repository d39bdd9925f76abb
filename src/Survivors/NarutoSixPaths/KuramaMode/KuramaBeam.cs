/*
 * Spawns a two-point world-space line and fades its alpha linearly to zero over the given
 * lifetime, jittering its width by ±10% each frame, then destroys the object. Update rebuilds
 * colour and width from the values Create stores, not from the line itself.
 */
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    /// <summary>
    /// A short-lived beam line from one point to another that fades out over its lifetime and
    /// flickers in width.
    /// </summary>
    public class KuramaBeam : MonoBehaviour
    {
        private LineRenderer line;
        private Color color;
        private float lifetime, width;
        private float age;

        public static void Create(Vector3 from, Vector3 to, float width, float lifetime, Color color)
        {
            var material = NarutoAssets.arcMaterial;
            // Without the shared arc material, no object is made at all.
            if (!material) return;
            var go = new GameObject("NarutoSixPathsKuramaBeam");
            var beam = go.AddComponent<KuramaBeam>();
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.sharedMaterial = material;
            // Width rises from 55% at the start to full at 12% of the length, then eases to 85% at
            // the end.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.12f, 1f), new Keyframe(1f, 0.85f));
            line.widthMultiplier = width;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 4;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = color;
            line.endColor = color;
            beam.line = line;
            beam.color = color;
            beam.lifetime = lifetime;
            beam.width = width;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // For example, a lifetime of 0.5 at age 0.25 gives fade 0.5, which halves the stored
            // alpha. Once age reaches the lifetime, the beam is destroyed.
            float fade = 1f - age / lifetime;
            if (fade <= 0f) { Destroy(gameObject); return; }
            var current = new Color(color.r, color.g, color.b, color.a * fade);
            line.startColor = current;
            line.endColor = current;
            line.widthMultiplier = width * Random.Range(0.9f, 1.1f);
        }
    }
}
