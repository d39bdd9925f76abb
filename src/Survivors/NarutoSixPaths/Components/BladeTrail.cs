/*
 * Records the sword's base and tip positions every frame after animation into two lists. One is a
 * 0.6-second history that Swing reads to learn where the tip travelled. The other is a
 * newest-first sample list that becomes a smoothed ribbon mesh while Emit's time window is open.
 * Static Emit, Stop, Hold and Swing reach the component on a body's model through its
 * ModelLocator, so they do nothing for a body without one. The ribbon is a separate world-space
 * object built on first need, hidden when fewer than two samples remain, and destroyed with the
 * component.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    /// <summary>
    /// Blade ribbon on the sword, drawn while a move asks for it; also keeps a short history of the blade tip.
    /// </summary>
    public class BladeTrail : MonoBehaviour
    {
        /// <summary>
        /// Seconds a ribbon sample lives; also the span the ribbon's u coordinate covers, running
        /// from 0 at a fresh sample to 1 at this age.
        /// </summary>
        const float lifetime = 0.16f;
        /// <summary>
        /// Cap on ribbon samples; when an insert goes past it, the oldest sample at the end is
        /// dropped.
        /// </summary>
        const int maxSamples = 24;
        /// <summary>
        /// Spline points per gap between two samples, at t = 0, 0.25, 0.5 and 0.75.
        /// </summary>
        const int subdivisions = 4;
        /// <summary>
        /// Minimum base-to-tip distance, compared squared (0.09); a shorter blade, as when the
        /// sword is scaled down, records nothing in either list.
        /// </summary>
        const float minBladeLength = 0.3f;

        /// <summary>
        /// Ribbon samples, newest at index 0 and oldest at the end, so both the age trim and the
        /// cap remove from the end.
        /// </summary>
        readonly List<Sample> samples = new List<Sample>();
        /// <summary>
        /// Buffers shared by each Rebuild, cleared at its start and refilled.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<int> triangles = new List<int>();

        /// <summary>
        /// Found by name on the model's ChildLocator in Awake; they stay null when the locator or a
        /// child is missing, and then nothing is recorded.
        /// </summary>
        Transform bladeBase;
        Transform bladeTip;
        Transform sword;
        GameObject ribbon;
        Mesh mesh;
        MeshRenderer meshRenderer;
        /// <summary>
        /// Time.time until which new ribbon samples are added; Stop sets it to 0.
        /// </summary>
        float emitUntil;
        bool dark;
        bool fire;

        /// <summary>
        /// Emit on the blade of the given body's model for the given time.
        /// A later call replaces the time and the colour.
        /// </summary>
        public static void Emit(GameObject bodyObject, float seconds, bool dark = false)
        {
            BladeTrail trail = Find(bodyObject);
            if (!trail)
            {
                return;
            }

            // Example: Emit at time 10 for 0.2 seconds adds samples until 10.2, after which the
            // ribbon fades as its last samples pass the 0.16-second lifetime.
            trail.emitUntil = Time.time + seconds;
            trail.dark = dark;
            // Every Emit clears fire, so the material then comes from dark or falls back to the
            // default.
            trail.fire = false;
        }

        /// <summary>Stop emitting now; the ribbon fades away with its already-recorded samples.</summary>
        public static void Stop(GameObject bodyObject)
        {
            BladeTrail trail = Find(bodyObject);
            if (trail)
            {
                // Recorded samples are kept and age out through the lifetime trim in LateUpdate.
                trail.emitUntil = 0f;
            }
        }

        private static BladeTrail Find(GameObject bodyObject)
        {
            // The trail component sits on the model transform, not on the body object itself.
            ModelLocator locator = bodyObject ? bodyObject.GetComponent<ModelLocator>() : null;
            if (!locator || !locator.modelTransform)
            {
                return null;
            }

            return locator.modelTransform.GetComponent<BladeTrail>();
        }

        private void Awake()
        {
            ChildLocator childLocator = GetComponent<ChildLocator>();
            if (!childLocator)
            {
                return;
            }

            bladeBase = childLocator.FindChild("BladeBase");
            bladeTip = childLocator.FindChild("BladeTip");
            sword = childLocator.FindChild("Sword");
        }

        /// <summary>
        /// Time.time until which HoldSword puts back the remembered sword scale.
        /// </summary>
        float holdUntil;

        /// <summary>Mark the sword as held for the given time.</summary>
        public static void Hold(GameObject bodyObject, float seconds)
        {
            BladeTrail trail = Find(bodyObject);
            if (trail)
            {
                trail.holdUntil = Time.time + seconds;
            }
        }

        /// <summary>Keeps the sword at its last shown scale while held, whenever something shrinks it away.</summary>
        private void HoldSword(float now)
        {
            if (!sword)
            {
                return;
            }

            // Any scale above 0.5 on x is taken as shown and remembered; at or below, while a hold
            // is active, the last remembered scale is put back.
            if (sword.localScale.x > 0.5f)
            {
                shownScale = sword.localScale;
                return;
            }

            if (now < holdUntil)
            {
                sword.localScale = shownScale;
            }
        }

        /// <summary>
        /// The first and last blade tip positions recorded since the given time.
        /// False when none was recorded.
        /// </summary>
        public static bool Swing(GameObject bodyObject, float since, out Vector3 first, out Vector3 last)
        {
            // Both outs are zero vectors whenever false is returned.
            first = last = default;

            BladeTrail trail = Find(bodyObject);
            if (!trail)
            {
                return false;
            }

            bool any = false;
            // History is oldest first, so first is the earliest tip at or after since and last is
            // the newest. Only 0.6 seconds are kept, so an older since acts like 0.6 seconds ago.
            foreach (Sample sample in trail.history)
            {
                if (sample.time < since)
                {
                    continue;
                }

                if (!any)
                {
                    first = sample.top;
                }

                last = sample.top;
                any = true;
            }

            return any;
        }

        /// <summary>
        /// Runs after animation, so the bone positions read here are this frame's posed ones.
        /// </summary>
        private void LateUpdate()
        {
            float now = Time.time;
            // The scale is restored before sampling, so a held sword can pass the blade-length
            // checks below.
            HoldSword(now);

            // History is appended at the end, so its oldest entries are trimmed from the front.
            while (history.Count > 0 && now - history[0].time > historyTime)
            {
                history.RemoveAt(0);
            }

            // History is recorded whether or not the ribbon is emitting, so Swing works without
            // Emit.
            if (bladeBase && bladeTip && (bladeTip.position - bladeBase.position).sqrMagnitude > minBladeLength * minBladeLength)
            {
                history.Add(new Sample
                {
                    bottom = bladeBase.position,
                    top = bladeTip.position,
                    time = now
                });
            }

            // Example: at time 5.0, a sample from 4.8 is 0.2 seconds old, which is above 0.16, so
            // it is removed from the end.
            while (samples.Count > 0 && now - samples[samples.Count - 1].time > lifetime)
            {
                samples.RemoveAt(samples.Count - 1);
            }

            // New samples only while emitting; the recorded ones fade out on their own.
            if (now < emitUntil && bladeBase && bladeTip && (bladeTip.position - bladeBase.position).sqrMagnitude > minBladeLength * minBladeLength)
            {
                // Inserted at the front to keep the list newest first.
                samples.Insert(0, new Sample
                {
                    bottom = bladeBase.position,
                    top = bladeTip.position,
                    time = now
                });

                if (samples.Count > maxSamples)
                {
                    samples.RemoveAt(samples.Count - 1);
                }
            }

            // A strip needs at least two samples; with fewer, the ribbon is hidden and no mesh is
            // built.
            if (samples.Count < 2)
            {
                if (ribbon)
                {
                    ribbon.SetActive(false);
                }
                return;
            }

            // Dark wins when its material is loaded, then fire, then the default; a missing dark
            // or fire material falls through to the next choice.
            Material material = dark && NarutoAssets.bladeTrailDarkMaterial ? NarutoAssets.bladeTrailDarkMaterial : fire && NarutoAssets.bladeTrailFireMaterial ? NarutoAssets.bladeTrailFireMaterial : NarutoAssets.bladeTrailMaterial;
            if (!material)
            {
                return;
            }

            // The ribbon object is created on the first frame it is needed.
            if (!ribbon)
            {
                CreateRibbon();
            }

            ribbon.SetActive(true);
            meshRenderer.sharedMaterial = material;
            Rebuild(now);
        }

        private void CreateRibbon()
        {
            // It has no parent and stays at the origin, so the world positions stored in samples
            // serve directly as vertices.
            ribbon = new GameObject("NarutoSixPathsBladeTrail");
            mesh = new Mesh
            {
                name = "NarutoSixPathsBladeTrail"
            };
            // Marked dynamic because it is rewritten every frame the ribbon shows.
            mesh.MarkDynamic();

            ribbon.AddComponent<MeshFilter>().sharedMesh = mesh;

            meshRenderer = ribbon.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
        }

        private void Rebuild(float now)
        {
            vertices.Clear();
            uvs.Clear();
            triangles.Clear();

            // Each gap between neighbouring samples gets subdivisions points. At the ends the
            // neighbour indices are clamped, so the first or last sample is repeated as a control
            // point.
            for (int i = 0; i < samples.Count - 1; i++)
            {
                Sample s0 = samples[Mathf.Max(i - 1, 0)];
                Sample s1 = samples[i];
                Sample s2 = samples[i + 1];
                Sample s3 = samples[Mathf.Min(i + 2, samples.Count - 1)];

                // The spline runs between samples i and i+1; u is the age of each point.
                for (int j = 0; j < subdivisions; j++)
                {
                    float t = (float)j / subdivisions;
                    AddPair(
                        CatmullRom(s0.bottom, s1.bottom, s2.bottom, s3.bottom, t),
                        CatmullRom(s0.top, s1.top, s2.top, s3.top, t),
                        Mathf.Lerp(s1.time, s2.time, t),
                        now);
                }
            }

            // The inner loop stops short of t = 1, so the oldest sample is added once here to
            // close the strip.
            Sample last = samples[samples.Count - 1];
            AddPair(last.bottom, last.top, last.time, now);

            // Vertices come in bottom/top pairs, and each step joins one pair to the next with two
            // triangles. Example: three samples give 2×4+1 = 9 pairs, 18 vertices, 8 quads and 16
            // triangles.
            for (int i = 0; i + 3 < vertices.Count; i += 2)
            {
                triangles.Add(i);
                triangles.Add(i + 1);
                triangles.Add(i + 2);

                triangles.Add(i + 1);
                triangles.Add(i + 3);
                triangles.Add(i + 2);
            }

            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        private void AddPair(Vector3 bottom, Vector3 top, float time, float now)
        {
            // u is age over lifetime, clamped to 0..1, so a sample 0.08 seconds old gets u = 0.5;
            // v is 0 at the base and 1 at the tip.
            float u = Mathf.Clamp01((now - time) / lifetime);
            vertices.Add(bottom);
            vertices.Add(top);
            uvs.Add(new Vector2(u, 0f));
            uvs.Add(new Vector2(u, 1f));
        }

        /// <summary>
        /// Uniform Catmull-Rom spline: t = 0 returns p1 and t = 1 returns p2, with p0 and p3
        /// shaping the tangents.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (
                2f * p1 +
                (p2 - p0) * t +
                (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                (3f * p1 - p0 - 3f * p2 + p3) * t3
            );
        }

        private void OnDisable()
        {
            // Both lists are cleared so a re-enabled trail starts without stale positions.
            samples.Clear();
            history.Clear();
            if (ribbon)
            {
                ribbon.SetActive(false);
            }
        }

        /// <summary>
        /// Last scale seen with x above 0.5; it is Vector3.one until one is seen.
        /// </summary>
        private Vector3 shownScale = Vector3.one;
        /// <summary>
        /// The ribbon is not a child and the mesh was created at runtime, so both are destroyed
        /// here.
        /// </summary>
        private void OnDestroy()
        {
            if (ribbon)
            {
                Destroy(ribbon);
            }
            if (mesh)
            {
                Destroy(mesh);
            }
        }

        private struct Sample
        {
            public Vector3 bottom;
            public Vector3 top;
            public float time;
        }

        /// <summary>
        /// Seconds of blade positions kept for Swing.
        /// </summary>
        const float historyTime = 0.6f;
        private readonly List<Sample> history = new List<Sample>();
    }
}
