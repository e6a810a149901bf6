// Stand-in of Unity's rendering side: textures that hold pixels, sprites, shaders and materials that hold
// their properties (colours, textures), renderers with their materials and world bounds, line renderers,
// particle systems, Graphics.Blit and GL (no drawing), RenderSettings; and the engine services Application,
// Resources and JsonUtility (handing on to System.Text.Json, public fields only, as Unity's serializer).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror }

    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }

    /// <summary>Pixels, row by row from the bottom left.</summary>
    public class Texture : Object
    {
        internal Color[] pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;

        internal Texture(int width, int height)
        {
            (this.width, this.height, pixels) = (width, height, new Color[width * height]);
            Resources.Track(this);
        }

        /// <summary>What drawing and blits see of the texture.</summary>
        internal virtual Color[] Shown => pixels;
    }

    public class Texture2D : Texture
    {
        Color[] applied;
        public TextureFormat format { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            format = textureFormat;
            applied = new Color[pixels.Length];
        }

        internal override Color[] Shown => applied;

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Count(colors.Length));
        public void SetPixels32(Color32[] colors) { for (int i = Count(colors.Length) - 1; i >= 0; i--) pixels[i] = colors[i]; }
        int Count(int n) => n == pixels.Length ? n : throw new ArgumentException("Wrong number of pixels: " + n);

        /// <summary>Hands the pixels set so far on to drawing (Unity's upload to the graphics card).</summary>
        public void Apply() => Array.Copy(pixels, applied, pixels.Length);
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        /// <summary>The texture drawing goes to; null for the screen.</summary>
        public static RenderTexture active { get; set; }
        public int depth { get; }

        public RenderTexture(int width, int height, int depth) : base(width, height) { this.depth = depth; }

        /// <summary>A released texture of the size if there is one, else a new one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0)
        {
            var rt = pool.Find(t => t.width == width && t.height == height && t.depth == depthBuffer);
            return rt != null && pool.Remove(rt) ? rt : new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    /// <summary>A part of a texture.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        Sprite() { Resources.Track(this); }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name ?? "" };
    }

    /// <summary>A shader by name with the properties its materials have.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, string[]> installed = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
        };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal string[] properties;
        Shader() { Resources.Track(this); }

        /// <summary>The installed shader of that name, or null.</summary>
        public static Shader Find(string name)
        {
            if (loaded.TryGetValue(name, out var s)) return s;
            if (!installed.TryGetValue(name, out var props)) return null;
            return loaded[name] = new Shader { name = name, properties = props };
        }
    }

    /// <summary>A shader and its property values: color is _Color, mainTexture is _MainTex.</summary>
    public class Material : Object
    {
        static Material defaultMaterial;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = shader.name;
            Resources.Track(this);
        }

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
        }

        internal static Material Default => defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public bool HasProperty(string name) => Array.IndexOf(shader.properties, name) >= 0;
        public Color color { get => values.TryGetValue("_Color", out var v) ? (Color)v : Color.white; set => values["_Color"] = value; }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var v) ? (Texture)v : null; set => values["_MainTex"] = value; }

        /// <summary>Makes the material the one GL draws with; the shaders here have one pass.</summary>
        public bool SetPass(int pass)
        {
            GL.material = this;
            return pass == 0;
        }
    }

    public class Mesh : Object
    {
        /// <summary>The mesh's box in its own space.</summary>
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>
    /// Draws an object with its materials. Reading material or materials first makes the renderer its
    /// own copies, as in Unity, so a tint never reaches the prefab's shared materials.
    /// </summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        Material[] mats = { Material.Default };
        // Whose copies mats are: a copied renderer gets the original's mark, not its own.
        readonly object me = new object();
        object ownsMats;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { mats = new[] { value }; ownsMats = null; }
        }

        public Material material
        {
            get { Own(); return mats.Length > 0 ? mats[0] : null; }
            set { mats = new[] { value }; ownsMats = me; }
        }

        public Material[] materials
        {
            get { Own(); return (Material[])mats.Clone(); }
        }

        void Own()
        {
            if (ownsMats == me) return;
            mats = Array.ConvertAll(mats, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" });
            ownsMats = me;
        }

        /// <summary>The world box: the MeshFilter's mesh box (a unit cube without one) through the transform.</summary>
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                var pts = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    pts[i] = transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i >> 1 & 2) - 1)));
                return Box(pts);
            }
        }

        /// <summary>The box around the points.</summary>
        internal static Bounds Box(Vector3[] pts)
        {
            var b = new Bounds(pts.Length > 0 ? pts[0] : Vector3.zero, Vector3.zero);
            foreach (var p in pts) b.Encapsulate(p);
            return b;
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>A line through its points, in world space or the object's.</summary>
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool loop, useWorldSpace = true;
        public float widthMultiplier = 1f;
        public int numCapVertices;
        public Color startColor = new Color(1f, 1f, 1f, 1f), endColor = new Color(1f, 1f, 1f, 1f);

        public int positionCount
        {
            get => points.Length;
            set
            {
                var p = new Vector3[Math.Max(0, value)];
                Array.Copy(points, p, Math.Min(points.Length, p.Length));
                points = p;
            }
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;

        public void SetPositions(Vector3[] positions) =>
            Array.Copy(positions, points, Math.Min(positions.Length, points.Length));

        public override Bounds bounds
        {
            get
            {
                var w = new Vector3[points.Length];
                for (int i = 0; i < w.Length; i++) w[i] = useWorldSpace ? points[i] : transform.TransformPoint(points[i]);
                return Box(w);
            }
        }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystem : Component
    {
        internal bool trailsOn;

        /// <summary>The trails module; like Unity's modules it writes through to its system.</summary>
        public struct TrailModule
        {
            readonly ParticleSystem system;
            internal TrailModule(ParticleSystem ps) { system = ps; }
            public bool enabled { get => system.trailsOn; set => system.trailsOn = value; }
        }

        public TrailModule trails => new TrailModule(this);
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into dest (the screen when null), scaled by nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            var from = source.Shown;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = from[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    /// <summary>Immediate drawing: it keeps the matrix stack and the vertices of the primitive being drawn, and draws nothing.</summary>
    public static class GL
    {
        public const int LINES = 1, TRIANGLES = 4, QUADS = 7;
        internal static Material material;
        static int depth, mode = -1;
        static bool ortho;
        static readonly List<Vector3> vertices = new List<Vector3>();
        static UnityEngine.Color colour;
        static Vector2 uv;
        /// <summary>Vertices sent since the start.</summary>
        public static int VerticesDrawn { get; private set; }

        public static void PushMatrix() => depth++;

        public static void PopMatrix() => ortho = (depth = depth > 0 ? depth - 1 : throw new InvalidOperationException("GL.PopMatrix without PushMatrix")) > 0 && ortho;

        /// <summary>Vertices are in 0..1 of the target until the matrix is popped.</summary>
        public static void LoadOrtho() => ortho = true;

        public static void Begin(int primitiveMode) { mode = primitiveMode; vertices.Clear(); }
        public static void End() { VerticesDrawn += vertices.Count; mode = -1; }

        public static void Color(UnityEngine.Color c) => colour = c;
        public static void TexCoord2(float x, float y) => uv = new Vector2(x, y);

        public static void Vertex3(float x, float y, float z)
        {
            if (mode < 0) throw new InvalidOperationException("GL.Vertex3 outside GL.Begin/End");
            vertices.Add(new Vector3(x, y, z));
        }
    }

    public static class RenderSettings
    {
        public static bool fog = true;
        public static float fogDensity = 0.01f;
    }

    public static class Application
    {
        /// <summary>The web pages asked for, oldest first.</summary>
        public static readonly List<string> OpenedURLs = new List<string>();
        public static void OpenURL(string url) => OpenedURLs.Add(url);
    }

    public static class Resources
    {
        static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        static int tracked;

        /// <summary>Keeps an asset (texture, material, font...) findable while something holds it.</summary>
        internal static void Track(Object o)
        {
            assets.Add(new WeakReference<Object>(o));
            if (++tracked % 1024 == 0) assets.RemoveAll(w => !w.TryGetTarget(out _));
        }

        /// <summary>Every live asset, object and component of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var w in assets) if (w.TryGetTarget(out var o) && o is T t && t != null) list.Add(t);
            foreach (var go in GameObject.All)
            {
                if (go is T g) list.Add(g);
                foreach (var c in go.components) if (c is T t && t != null) list.Add(t);
            }
            return list.ToArray();
        }
    }

    /// <summary>JSON of an object's public fields (properties, read-only and [NonSerialized] fields left out).</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions plain = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };
        static readonly JsonSerializerOptions pretty = new JsonSerializerOptions(plain) { WriteIndented = true };

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (!(info.Properties[i].AttributeProvider is FieldInfo f) || f.IsInitOnly || f.IsNotSerialized)
                    info.Properties.RemoveAt(i);
        }

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : plain);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, plain);
    }
}
