using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    /// <summary>
    /// A short-lived sheet swept along a swing's arc, then faded out.
    /// </summary>
    public class SlashArc : MonoBehaviour
    {
        const int segments = 28;
        /// <summary>
        /// The sheet spans twice this, 160 degrees, whatever the actual swing turned.
        /// </summary>
        const float halfArc = 80f;
        const float sweepTime = 0.07f;
        const float fadeTime = 0.2f;
        const float innerRadius = 0.7f;
        const float outerRadius = 2.5f;

        /// <summary>A swing that turned less than this many degrees spawns no arc.</summary>
        const float minTurn = 12f;

        Vector3 center;
        Vector3 start;
        Vector3 axis;
        float age;
        bool current;
        bool bolted;

        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> triangles = new List<int>();
        private Mesh mesh;

        /// <summary>
        /// Draw an arc across the blade tip's path since the given time: its axis is the cross
        /// product of the first and last tip offsets from the center.
        /// False when the blade was not recorded, barely turned, or no material is loaded.
        /// </summary>
        public static bool Spawn(GameObject bodyObject, Vector3 center, Vector3 facing, float since, bool fire)
        {
            if (!BladeTrail.Swing(bodyObject, since, out Vector3 first, out Vector3 last))
            {
                return false;
            }

            Vector3 a = first - center;
            Vector3 b = last - center;
            // Ends closer than 0.1 units to the centre give no reliable direction, and turns under
            // minTurn spawn nothing.
            if (a.sqrMagnitude < 0.01f || b.sqrMagnitude < 0.01f || Vector3.Angle(a, b) < minTurn)
            {
                return false;
            }

            // The cross product orders a to b, so the sheet sweeps in the swing's direction.
            return Create(center, Vector3.Cross(a, b).normalized, facing, a, b, fire);
        }

        /// <summary>
        /// An arc with no recorded path: tilted 35 degrees to one side or the other of vertical
        /// around the facing, by the parity of side.
        /// </summary>
        public static void SpawnSlanted(Vector3 center, Vector3 facing, bool fire, int side)
        {
            facing.y = 0f;
            // Straight-up or straight-down facing falls back to world forward.
            if (facing.sqrMagnitude < 0.0001f)
            {
                facing = Vector3.forward;
            }
            facing.Normalize();

            // Even sides tilt by +35 degrees and odd by -35; a negative odd side still gives -1,
            // which also tilts by -35.
            Vector3 axis = Quaternion.AngleAxis(side % 2 == 0 ? 35f : -35f, facing) * Vector3.up;
            // The two ends sit 60 degrees either side of the facing; they only matter if the
            // facing is near the axis.
            Vector3 a = Quaternion.AngleAxis(-60f, axis) * facing;
            Vector3 b = Quaternion.AngleAxis(60f, axis) * facing;
            Create(center, axis, facing, a, b, fire);
        }

        private static bool Create(Vector3 center, Vector3 axis, Vector3 facing, Vector3 a, Vector3 b, bool fire)
        {
            Material material = fire && NarutoAssets.bladeTrailFireMaterial ? NarutoAssets.bladeTrailFireMaterial : NarutoAssets.bladeTrailMaterial;
            if (!material)
            {
                return false;
            }

            // The arc is centred on the facing projected onto its plane, or on the midpoint of
            // the two ends when the facing lies nearly along the axis.
            Vector3 pick = Vector3.ProjectOnPlane(facing, axis);
            // 0.04 is a projected length under 0.2, where the facing says too little about
            // direction.
            if (pick.sqrMagnitude < 0.04f)
            {
                pick = Vector3.ProjectOnPlane(a.normalized + b.normalized, axis);
            }
            // Ends opposite each other sum to nothing, so there is no direction to centre on.
            if (pick.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            pick.Normalize();

            GameObject gameObject = new GameObject("NarutoSixPathsSlash");
            SlashArc arc = gameObject.AddComponent<SlashArc>();
            arc.center = center;
            arc.axis = axis;
            arc.start = Quaternion.AngleAxis(-halfArc, axis) * pick;
            // Only non-fire arcs add a lightning bolt when the sweep ends.
            arc.current = !fire;
            arc.mesh = new Mesh
            {
                name = "NarutoSixPathsSlash"
            };
            arc.mesh.MarkDynamic();

            gameObject.AddComponent<MeshFilter>().sharedMesh = arc.mesh;

            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            arc.Rebuild();
            return true;
        }

        private Vector3 Point(float s, float radius)
        {
            // s runs 0 to 1 across the full 160 degrees from start.
            return center + (Quaternion.AngleAxis(2f * halfArc * s, axis) * start) * radius;
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= sweepTime + fadeTime)
            {
                Destroy(gameObject);
                return;
            }

            // The bolt fires once, after the sweep, across the middle part of the arc near its
            // outer edge.
            if (current && !bolted && age >= sweepTime)
            {
                bolted = true;
                LightningBolt.Create(Point(0.25f, 2.375f), Point(0.8f, 2.375f), 0.06f, 0.12f, true, false);
            }

            Rebuild();
        }

        private void Rebuild()
        {
            // Grows to 1 over 0.07 seconds; until then only the leading part of the arc is built.
            float drawn = Mathf.Clamp01(age / sweepTime);

            float fade = Mathf.Clamp01((age - sweepTime) / fadeTime);
            // Squared fade keeps it bright early: halfway through the fade alpha is 0.75.
            float alpha = 1f - fade * fade;
            float size = 1f + 0.12f * fade;

            vertices.Clear();
            uvs.Clear();
            colors.Clear();
            triangles.Clear();

            for (int i = 0; i <= segments; i++)
            {
                float s = drawn * i / segments;

                // Thickest mid-arc, thin at the ends: at s 0.5 the inner edge reaches innerRadius,
                // at 0 and 1 it meets the outer edge.
                float profile = Mathf.Pow(Mathf.Sin(s * Mathf.PI), 0.6f);
                float outer = outerRadius * size;
                float inner = outer - (outer - innerRadius) * profile;

                // u is 0 at the leading edge and 1 at the start of the sweep.
                float underway = drawn > 0f ? (drawn - s) / drawn : 0f;
                vertices.Add(Point(s, inner) - center);
                vertices.Add(Point(s, outer) - center);
                uvs.Add(new Vector2(underway, 0f));
                uvs.Add(new Vector2(underway, 1f));
                colors.Add(new Color(1f, 1f, 1f, alpha));
                colors.Add(new Color(1f, 1f, 1f, alpha));
            }

            for (int i = 0; i + 3 < vertices.Count; i += 2)
            {
                triangles.Add(i);
                triangles.Add(i + 1);
                triangles.Add(i + 2);

                triangles.Add(i + 1);
                triangles.Add(i + 3);
                triangles.Add(i + 2);
            }

            // Vertices are relative to the center, where the sheet is placed.
            transform.position = center;

            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            if (mesh)
            {
                Destroy(mesh);
            }
        }
    }
}
