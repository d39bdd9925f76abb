using System.Collections.Generic;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using UnityEngine;
using UnityEngine.Rendering;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    /// <summary>
    /// What the rival's fight draws: flat warnings on the ground, orbs and balls in flight, lava
    /// pools. Everything is built from a primitive sphere, flat meshes made here and the bundle's
    /// orb material, and removes itself when its time is up.
    /// </summary>
    public static class SpVfx
    {
        public enum Shape { Circle, Ring, Sector }
        public enum Look { Orb, OrbGold, OrbViolet, Lava, Bijuu, Beast }

        public static readonly Color gold = new Color(1f, 0.78f, 0.25f);
        public static readonly Color red = new Color(1f, 0.2f, 0.08f);
        public static readonly Color violet = new Color(0.62f, 0.3f, 1f);
        public static readonly Color lava = new Color(1f, 0.42f, 0.06f);

        public static Mesh sphereMesh;
        private static Material orbMaterial;
        private static readonly Dictionary<Color, Material> chakras = new Dictionary<Color, Material>();

        public static void Init(AssetBundle bundle)
        {
            orbMaterial = bundle ? bundle.LoadAsset<Material>("matNarutoSixPathsGudodama") : null;
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphereMesh = sphere.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(sphere);
        }

        /// <summary>A glowing see-through material of one colour, the chakra everything else is drawn in.</summary>
        public static Material Chakra(Color color, float alpha, bool twoSided, float boost, float rim)
        {
            Shader shader = Shader.Find("Hopoo Games/FX/Cloud Remap");
            if (!shader) return null;
            Material material = new Material(shader) { name = "matSpChakra" };
            material.SetColor("_TintColor", new Color(color.r, color.g, color.b, alpha));
            material.SetFloat("_Boost", 1f + boost);
            material.SetFloat("_AlphaBoost", rim);
            material.SetFloat("_Cull", twoSided ? 0f : 2f);
            return material;
        }

        public static GameObject MeshObject(string name, Transform parent, Mesh mesh, Material material)
        {
            GameObject thing = new GameObject(name);
            thing.transform.SetParent(parent, false);
            thing.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = thing.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return thing;
        }

        /// <summary>
        /// A flat shape on the ground that lasts seconds. With a follow object it stays under that
        /// object until lockBeforeEnd seconds before the end, where the strike will land.
        /// angleOrWidth is the half angle of a sector or the width of a ring.
        /// </summary>
        public static void Warn(Shape shape, Vector3 at, Vector3 forward, float radius, float seconds, Color color,
            float angleOrWidth = 0f, GameObject follow = null, float lockBeforeEnd = 0f)
        {
            Mesh mesh = Flat(shape, radius, angleOrWidth);
            GameObject warning = MeshObject("NarutoSixPathsBossWarning", null, mesh, Tinted(color));
            forward.y = 0f;
            warning.transform.SetPositionAndRotation(at + Vector3.up * 0.05f,
                Quaternion.LookRotation(forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward));
            if (follow) warning.AddComponent<Underfoot>().Set(follow, seconds - lockBeforeEnd);
            Object.Destroy(warning, seconds);
        }

        /// <summary>A ball of the look flying from one point to another over seconds, lifted by arc.</summary>
        public static void Fly(Look look, Vector3 from, Vector3 to, float seconds, float size, float arc = 0f)
        {
            GameObject ball = Ball(look, null, size);
            ball.transform.position = from;
            HomingFlight.Begin(ball, null, to, seconds, arc);
        }

        public static void Lava(Vector3 at, float radius, float seconds)
        {
            GameObject pool = MeshObject("NarutoSixPathsBossLava", null, Flat(Shape.Circle, radius, 0f), Tinted(lava));
            pool.transform.position = at + Vector3.up * 0.03f;
            Object.Destroy(pool, seconds);
        }

        /// <summary>A ball of the look, size across, under parent (or alone for null).</summary>
        public static GameObject Ball(Look look, Transform parent, float size)
        {
            GameObject ball = new GameObject("NarutoSixPathsBall" + look);
            ball.transform.SetParent(parent, false);
            ball.transform.localScale = Vector3.one * size;
            // The orbs are the bundle's black spheres; the rest are chakra of their colour.
            Material material = look == Look.Orb ? orbMaterial : Tinted(Colour(look));
            if (sphereMesh && material) MeshObject("Sphere", ball.transform, sphereMesh, material);
            return ball;
        }

        private static Color Colour(Look look)
        {
            switch (look)
            {
                case Look.OrbGold: return gold;
                case Look.OrbViolet: return violet;
                case Look.Lava: return lava;
                case Look.Beast: return red;
                default: return new Color(0.3f, 0.1f, 0.6f);
            }
        }

        private static Material Tinted(Color color)
        {
            if (!chakras.TryGetValue(color, out Material material) || !material)
                chakras[color] = material = Chakra(color, 0.6f, true, 1f, 0.5f);
            return material;
        }

        // A flat mesh in the ground plane, its forward along +Z.
        private static Mesh Flat(Shape shape, float radius, float angleOrWidth)
        {
            const int segments = 48;
            float half = shape == Shape.Sector ? Mathf.Clamp(angleOrWidth, 1f, 180f) : 180f;
            float inner = shape == Shape.Ring ? Mathf.Max(0f, radius - Mathf.Max(0.1f, angleOrWidth)) : 0f;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int i = 0; i <= segments; i++)
            {
                float angle = Mathf.Deg2Rad * Mathf.Lerp(-half, half, i / (float)segments);
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                vertices.Add(direction * inner);
                vertices.Add(direction * radius);
                if (i == 0) continue;
                int b = vertices.Count - 4;
                triangles.AddRange(new[] { b, b + 1, b + 3, b, b + 3, b + 2 });
            }
            Mesh mesh = new Mesh { name = "NarutoSixPathsBoss" + shape };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        // Keeps a warning under its object's feet until the warning locks.
        private class Underfoot : MonoBehaviour
        {
            private Transform follow;
            private float until;

            public void Set(GameObject target, float seconds)
            {
                follow = target.transform;
                until = Time.time + seconds;
            }

            private void LateUpdate()
            {
                if (!follow || Time.time >= until) return;
                Vector3 at = follow.position;
                transform.position = new Vector3(at.x, at.y + 0.05f, at.z);
            }
        }
    }
}
