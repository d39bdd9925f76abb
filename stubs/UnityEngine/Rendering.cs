// Stand-in for UnityEngine's rendering, animation and effect types (the engine can't be had here):
// nothing is drawn; renderers, materials, textures, meshes, lights, cameras, particle systems and
// animators are placeholders that hold the values set on them (animator parameters and played states
// are kept and readable).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LineAlignment { View, TransformZ, Local = 1 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    // Material and property-block values, by property id.
    internal class PropertySheet
    {
        public readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        public void CopyFrom(PropertySheet o)
        {
            Clear();
            foreach (var p in o.floats) floats[p.Key] = p.Value;
            foreach (var p in o.vectors) vectors[p.Key] = p.Value;
            foreach (var p in o.textures) textures[p.Key] = p.Value;
        }
        public void Clear() { floats.Clear(); vectors.Clear(); textures.Clear(); }
        public bool Has(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id);
        public float Float(int id) => floats.TryGetValue(id, out float f) ? f : 0f;
        public Color Color(int id) => vectors.TryGetValue(id, out Vector4 v) ? (Color)v : UnityEngine.Color.white;
        public Vector4 Vector(int id) => vectors.TryGetValue(id, out Vector4 v) ? v : default;
        public Texture Texture(int id) => textures.TryGetValue(id, out Texture t) ? t : null;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public int renderQueue = 2000;
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unlike Unity, which returns null for a shader it cannot find, this stub makes and
            // caches a shader for any non-null name, so a lookup of an unknown name still gives a
            // shader.
            if (!found.TryGetValue(name, out Shader s)) found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        internal static string NameOf(int id) => ids.FirstOrDefault(p => p.Value == id).Key;
    }

    public class Material : Object
    {
        internal PropertySheet sheet = new PropertySheet();
        HashSet<string> keywords = new HashSet<string>();
        int queue = -1;
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        internal override Object Copy() => new Material(this);

        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? new string[0]); }

        static int Id(string name) => Shader.PropertyToID(name);
        /// <summary>
        /// This always returns true, while Unity checks whether the material's shader declares the
        /// property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;
        public void SetFloat(string name, float value) => sheet.floats[Id(name)] = value;
        public void SetFloat(int nameID, float value) => sheet.floats[nameID] = value;
        public float GetFloat(string name) => sheet.Float(Id(name));
        public float GetFloat(int nameID) => sheet.Float(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetColor(string name, Color value) => sheet.vectors[Id(name)] = value;
        public void SetColor(int nameID, Color value) => sheet.vectors[nameID] = value;
        public Color GetColor(string name) => sheet.Color(Id(name));
        public Color GetColor(int nameID) => sheet.Color(nameID);
        public void SetVector(string name, Vector4 value) => sheet.vectors[Id(name)] = value;
        public void SetVector(int nameID, Vector4 value) => sheet.vectors[nameID] = value;
        public Vector4 GetVector(string name) => sheet.Vector(Id(name));
        public Vector4 GetVector(int nameID) => sheet.Vector(nameID);
        public void SetTexture(string name, Texture value) => sheet.textures[Id(name)] = value;
        public void SetTexture(int nameID, Texture value) => sheet.textures[nameID] = value;
        public Texture GetTexture(string name) => sheet.Texture(Id(name));
        public Texture GetTexture(int nameID) => sheet.Texture(nameID);
        // Scale and offset of a texture property live in its "_ST" vector, as in Unity's shaders.
        public void SetTextureScale(string name, Vector2 value) { Vector4 st = ST(name); sheet.vectors[Id(name + "_ST")] = new Vector4(value.x, value.y, st.z, st.w); }
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(Shader.NameOf(nameID), value);
        public Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureScale(int nameID) => GetTextureScale(Shader.NameOf(nameID));
        public void SetTextureOffset(string name, Vector2 value) { Vector4 st = ST(name); sheet.vectors[Id(name + "_ST")] = new Vector4(st.x, st.y, value.x, value.y); }
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.NameOf(nameID), value);
        public Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureOffset(int nameID) => GetTextureOffset(Shader.NameOf(nameID));
        Vector4 ST(string name) => sheet.vectors.TryGetValue(Id(name + "_ST"), out Vector4 v) ? v : new Vector4(1, 1, 0, 0);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material mat)
        {
            sheet.CopyFrom(mat.sheet);
            keywords = new HashSet<string>(mat.keywords);
            queue = mat.queue;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertySheet sheet = new PropertySheet();
        static int Id(string name) => Shader.PropertyToID(name);
        public void Clear() => sheet.Clear();
        public bool HasProperty(string name) => sheet.Has(Id(name));
        public bool HasProperty(int nameID) => sheet.Has(nameID);
        public void SetFloat(string name, float value) => sheet.floats[Id(name)] = value;
        public void SetFloat(int nameID, float value) => sheet.floats[nameID] = value;
        public float GetFloat(string name) => sheet.Float(Id(name));
        public float GetFloat(int nameID) => sheet.Float(nameID);
        public void SetColor(string name, Color value) => sheet.vectors[Id(name)] = value;
        public void SetColor(int nameID, Color value) => sheet.vectors[nameID] = value;
        public Color GetColor(string name) => sheet.Color(Id(name));
        public Color GetColor(int nameID) => sheet.Color(nameID);
        public void SetVector(string name, Vector4 value) => sheet.vectors[Id(name)] = value;
        public void SetVector(int nameID, Vector4 value) => sheet.vectors[nameID] = value;
        public Vector4 GetVector(string name) => sheet.Vector(Id(name));
        public Vector4 GetVector(int nameID) => sheet.Vector(nameID);
        public void SetTexture(string name, Texture value) => sheet.textures[Id(name)] = value;
        public void SetTexture(int nameID, Texture value) => sheet.textures[nameID] = value;
        public Texture GetTexture(string name) => sheet.Texture(Id(name));
        public Texture GetTexture(int nameID) => sheet.Texture(nameID);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            format = textureFormat;
            pixels = new Color[Math.Max(0, width * height)];
        }
        public static Texture2D whiteTexture => white ?? (white = Filled(Color.white, "UnityWhite"));
        static Texture2D Filled(Color c, string name)
        {
            var t = new Texture2D(4, 4) { name = name };
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            return t;
        }
        int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        public void SetPixel(int x, int y, Color color) { if (pixels.Length > 0) pixels[Index(x, y)] = color; }
        public Color GetPixel(int x, int y) => pixels.Length > 0 ? pixels[Index(x, y)] : default;
        /// <summary>
        /// Extra colours beyond the texture's pixel count are dropped, and a shorter array
        /// overwrites only the first pixels. Unity instead rejects an array whose length does not
        /// match the texture size.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// <summary>
        /// Does nothing here. In Unity this uploads the pixel changes to the GPU, but this stub
        /// only keeps the pixels in the array.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        int[] m_Triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public Bounds bounds;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        /// <summary>
        /// Unity rejects triangle indices that point past the vertex array, while this setter
        /// stores any indices it is given.
        /// </summary>
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])(value ?? new int[0]).Clone(); }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// Only channel 0 is kept and every other UV channel is ignored, whereas Unity stores each
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh and calculateBounds arguments are ignored, so this always replaces the
        /// single triangle list. Unity sets the triangles of the given submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => triangles = t.ToArray();
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0];
            m_Triangles = new int[0];
            normals = new Vector3[0];
            uv = new Vector2[0];
            colors = new Color[0];
            bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        public void MarkDynamic() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh ? sharedMesh : sharedMesh = new Mesh(); set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        readonly HashSet<Material> instances = new HashSet<Material>();
        PropertySheet block;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Unity reports whether any camera sees the renderer; here it only means the renderer is
        /// enabled and its object is active.
        /// </summary>
        public bool isVisible => m_Enabled && go.activeInHierarchy;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        // Reading material(s) gives this renderer's own copies, as in Unity.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || !m_Materials[0]) return null;
                Own(0);
                return m_Materials[0];
            }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) if (m_Materials[i]) Own(i);
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }
        void Own(int i)
        {
            if (instances.Contains(m_Materials[i])) return;
            var copy = new Material(m_Materials[i]);
            copy.name = m_Materials[i].name + " (Instance)";
            m_Materials[i] = copy;
            instances.Add(copy);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = block ?? new PropertySheet();
            block.CopyFrom(properties.sheet);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (block != null) dest.sheet.CopyFrom(block);
            else dest.Clear();
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Bounds local = f && f.sharedMesh ? f.sharedMesh.bounds : default;
                // The box is only moved and scaled and ignores the transform's rotation, unlike
                // Unity's world bounds, which enclose the rotated mesh. For example, a unit cube
                // scaled by (2,1,1) and turned 90° about Y still reports size (2,1,1).
                return new Bounds(transform.TransformPoint(local.center), Physics.Abs(Vector3.Scale(local.size, transform.lossyScale)));
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
        /// <summary>
        /// Unity bakes the mesh in its current skinned pose. This stub copies the shared mesh's
        /// unposed vertices and triangles, and it leaves the target mesh untouched when there is no
        /// shared mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (!sharedMesh) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[2];
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = AnimationCurve.Constant(0, 1, 1);
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true;
        public int numCapVertices;
        public LineAlignment alignment;
        public LineTextureMode textureMode;
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public void SetPositions(Vector3[] positions)
        {
            if (positions.Length > m_Positions.Length) m_Positions = new Vector3[positions.Length];
            Array.Copy(positions, m_Positions, positions.Length);
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, widthMultiplier = 1f, minVertexDistance = 0.1f;
        public AnimationCurve widthCurve = AnimationCurve.Constant(0, 1, 1);
        public Color startColor = Color.white, endColor = Color.white;
        public bool emitting = true;
    }

    public class ParticleSystemRenderer : Renderer { }

    // Modules are views on the system, as in Unity: values written through them stay in it.
    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public MinMaxGradient(Color color) : this() { this.color = color; mode = ParticleSystemGradientMode.Color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            internal ParticleSystem ps;
            public MinMaxGradient startColor { get => ps.m_StartColor; set => ps.m_StartColor = value; }
        }

        [SerializeField] MinMaxGradient m_StartColor = Color.white;
        [SerializeField] bool m_PlayOnAwake = true;
        bool playing;

        public MainModule main => new MainModule { ps = this };
        public bool isPlaying => playing && go.activeInHierarchy;

        internal override void OnAttach() => playing = m_PlayOnAwake;
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) p.playing = true; }
        /// <summary>
        /// No particles exist, so stopBehavior is ignored and only the playing flag is cleared.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Systems(withChildren)) p.playing = false;
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
    }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (GameObject g in StandIn.Engine.objects)
                    if (g.activeInHierarchy && g.tag == "MainCamera")
                        foreach (Camera c in g.GetComponents<Camera>()) if (c.enabled) return c;
                return null;
            }
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public sealed class AnimationClip : Object
    {
        public float length = 1f;
    }
    public struct AnimatorStateInfo
    {
        internal int m_Name, m_Path, m_Tag;
        internal float m_Time, m_Length, m_Speed;
        public int shortNameHash => m_Name;
        public int fullPathHash => m_Path;
        public int tagHash => m_Tag;
        public float normalizedTime => m_Time;
        public float length => m_Length;
        public float speed => m_Speed;
        public float speedMultiplier => 1f;
        public bool loop => false;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_Name || h == m_Path; }
        public bool IsTag(string tag) => Animator.StringToHash(tag) == m_Tag;
    }

    public class Animator : Behaviour
    {
        class Layer
        {
            public string state = "";
            public int hash;
            public float start, offset;
        }

        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly Dictionary<int, Layer> layers = new Dictionary<int, Layer>();
        readonly Dictionary<int, AnimatorControllerParameter> named = new Dictionary<int, AnimatorControllerParameter>();
        // Stand-in only: the animator's layer names (placeholder controllers have just the base layer)
        // and every Play / CrossFade asked of it, as "layer:state".
        public List<string> layerNames = new List<string> { "Base Layer" };
        public readonly List<string> history = new List<string>();
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public int layerCount => layerNames.Count;

        static uint[] crcTable;
        // Unity's hash of names (CRC32).
        public static int StringToHash(string name)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    crcTable[i] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        // Parameters set by name are listed in parameters (a placeholder controller declares none).
        int Name(string name, AnimatorControllerParameterType type)
        {
            int id = StringToHash(name);
            if (!named.ContainsKey(id)) named[id] = new AnimatorControllerParameter { name = name, type = type };
            return id;
        }
        public AnimatorControllerParameter[] parameters => named.Values.ToArray();
        public int parameterCount => named.Count;
        /// <summary>
        /// Unity warns and does nothing when a parameter is not declared by the controller. Here
        /// any name is accepted and its value is stored.
        /// </summary>
        public void SetFloat(string name, float value) => floats[Name(name, AnimatorControllerParameterType.Float)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[Name(name, AnimatorControllerParameterType.Int)] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => ints.TryGetValue(id, out int v) ? v : 0;
        public void SetBool(string name, bool value) => bools[Name(name, AnimatorControllerParameterType.Bool)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out bool v) && v;
        /// <summary>
        /// Unity clears a trigger when a transition uses it, but here a trigger stays true until
        /// ResetTrigger is called.
        /// </summary>
        public void SetTrigger(string name) => bools[Name(name, AnimatorControllerParameterType.Trigger)] = true;
        public void SetTrigger(int id) => bools[id] = true;
        public void ResetTrigger(string name) => bools[StringToHash(name)] = false;
        public void ResetTrigger(int id) => bools[id] = false;

        public int GetLayerIndex(string layerName) => layerNames.IndexOf(layerName);
        Layer LayerAt(int index)
        {
            if (index < 0) index = 0;
            if (!layers.TryGetValue(index, out Layer l)) layers[index] = l = new Layer();
            return l;
        }
        /// <summary>
        /// Always false here, because the placeholder has no states. Unity checks the controller.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => false;

        void Enter(string state, int hash, int layer, float offset)
        {
            Layer l = LayerAt(layer);
            l.state = state;
            l.hash = hash;
            l.start = Time.time;
            l.offset = float.IsInfinity(offset) ? 0f : offset;
            history.Add($"{Math.Max(layer, 0)}:{state}");
        }
        /// <summary>
        /// With the default layer of -1, Unity plays the first state of that name found in any
        /// layer. This stub always records it on layer 0.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Enter(stateName, StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Enter(stateNameHash.ToString(), stateNameHash, layer, normalizedTime);
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) => Enter(stateName, StringToHash(stateName), layer, fixedTime);
        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity) => Enter(stateNameHash.ToString(), stateNameHash, layer, fixedTime);
        /// <summary>
        /// The transition duration is ignored, so the new state is entered at once instead of
        /// blended in over time.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Enter(stateName, StringToHash(stateName), layer, normalizedTimeOffset);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Enter(stateHashName.ToString(), stateHashName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Enter(stateName, StringToHash(stateName), layer, fixedTimeOffset);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Enter(stateHashName.ToString(), stateHashName, layer, fixedTimeOffset);

        // The state last played on the layer, one second long, its time running with the animator's speed.
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Layer l = LayerAt(layerIndex);
            string layerName = layerIndex > 0 && layerIndex < layerNames.Count ? layerNames[layerIndex] : "Base Layer";
            return new AnimatorStateInfo
            {
                m_Name = l.hash,
                m_Path = StringToHash(layerName + "." + l.state),
                m_Time = l.offset + (Time.time - l.start) * speed,
                m_Length = 1f,
                m_Speed = speed,
            };
        }
        public int GetCurrentAnimatorClipInfoCount(int layerIndex) => 0;
        public int GetNextAnimatorClipInfoCount(int layerIndex) => 0;
        /// <summary>
        /// Does nothing. Unity advances the animator by deltaTime here, but in this stub state
        /// times follow only Time.time and speed.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }



}
