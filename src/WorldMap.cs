using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The world map window's pictures: the land around home, and the whole world, with
    /// the unexplored parts veiled.</summary>
    public static class WorldMap
    {
        const int N = 256;
        public const float Span = 5120f, World = 21504f;
        static readonly Color32 Veil = new Color32(118, 124, 134, 255);
        /// <summary>The land around home, Span metres a side, centred on Origin (NaN until drawn).</summary>
        public static Texture2D Tex;
        public static Vector2 Origin = new Vector2(float.NaN, float.NaN);
        /// <summary>The whole world, World metres a side, centred on the world's middle.</summary>
        public static Texture2D OverviewTex;
        // Land colours are worked out once per texel, when it is first explored.
        static Color32[] land, overviewLand;
        static int ver = -1, overviewVer = -1;
        static WorldGenerator gen;

        /// <summary>Draws the land around home, again when home moved far or the explored land changed.</summary>
        public static void Ensure(Vector3 home)
        {
            if (!Ready()) return;
            var h = new Vector2(home.x, home.z);
            if (Tex == null || float.IsNaN(Origin.x) || (h - Origin).magnitude > Span / 4f)
            {
                Origin = h;
                land = new Color32[N * N];
                if (Tex == null) Tex = NewTex(N);
                ver = -1;
            }
            if (ver != Fog.Version) { ver = Fog.Version; Paint(Tex, land, Origin, Span); }
        }

        /// <summary>Draws the whole world, again when the explored land changed.</summary>
        public static void EnsureOverview()
        {
            if (!Ready()) return;
            if (OverviewTex == null) { OverviewTex = NewTex(N); overviewLand = new Color32[N * N]; overviewVer = -1; }
            if (overviewVer != Fog.Version) { overviewVer = Fog.Version; Paint(OverviewTex, overviewLand, Vector2.zero, World); }
        }

        /// <summary>Draws a layer of size metres a side centred on origin into the map rect mr, which
        /// shows span metres across its width around center.</summary>
        public static void DrawLayer(Rect mr, Texture2D tex, Vector2 origin, float size, Vector2 center, float span)
        {
            if (tex == null) return;
            float px = mr.width / span;
            var r = new Rect(mr.width / 2f + (origin.x - size / 2f - center.x) * px,
                mr.height / 2f - (origin.y + size / 2f - center.y) * px, size * px, size * px);
            GUI.BeginClip(mr);
            GUI.DrawTexture(r, tex);
            GUI.EndClip();
        }

        /// <summary>False without a world; a new world drops the pictures of the old one.</summary>
        static bool Ready()
        {
            if (WorldGenerator.instance == null) return false;
            if (gen != WorldGenerator.instance)
            {
                gen = WorldGenerator.instance;
                Tex = OverviewTex = null;
                Origin = new Vector2(float.NaN, float.NaN);
            }
            return true;
        }

        static void Paint(Texture2D tex, Color32[] cache, Vector2 origin, float size)
        {
            var px = new Color32[N * N];
            float step = size / N, x0 = origin.x - size / 2f, z0 = origin.y - size / 2f;
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    float x = x0 + (i + 0.5f) * step, z = z0 + (j + 0.5f) * step;
                    int k = j * N + i;
                    if (!Fog.Seen(x, z)) { px[k] = Veil; continue; }
                    if (cache[k].a == 0) cache[k] = Ground(x, z);
                    px[k] = cache[k];
                }
            tex.SetPixels32(px);
            tex.Apply();
        }

        /// <summary>The map colour at x, z: the veil over unexplored land, else the ground.</summary>
        internal static Color32 Pixel(float x, float z) => Fog.Seen(x, z) ? Ground(x, z) : Veil;

        /// <summary>Water by its depth, land by its biome, lightened with height.</summary>
        static Color32 Ground(float x, float z)
        {
            float d = AnnoWorld.Height(new Vector3(x, 0f, z)) - AnnoWorld.Water;
            if (d < 0f) return Color32.Lerp(new Color32(64, 118, 150, 255), new Color32(22, 44, 66, 255), -d / 30f);
            Color32 c = WorldGenerator.instance.GetBiome(x, z) switch
            {
                Heightmap.Biome.Meadows => new Color32(112, 152, 66, 255),
                Heightmap.Biome.BlackForest => new Color32(56, 90, 48, 255),
                Heightmap.Biome.Swamp => new Color32(104, 90, 58, 255),
                Heightmap.Biome.Mountain => new Color32(206, 212, 222, 255),
                Heightmap.Biome.Plains => new Color32(196, 180, 98, 255),
                Heightmap.Biome.Mistlands => new Color32(92, 86, 104, 255),
                Heightmap.Biome.AshLands => new Color32(138, 58, 40, 255),
                Heightmap.Biome.DeepNorth => new Color32(228, 234, 242, 255),
                _ => new Color32(204, 190, 140, 255),
            };
            return Color32.Lerp(c, new Color32(255, 255, 255, 255), Mathf.InverseLerp(40f, 240f, d) * 0.5f);
        }

        /// <summary>An n by n texture for the map pictures.</summary>
        internal static Texture2D NewTex(int n) => new Texture2D(n, n, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
    }

    /// <summary>The minimap: the land within Range of the camera's focus, turned with the camera.</summary>
    public static class AnnoMap
    {
        const int N = 128;
        public static Texture2D Tex;
        /// <summary>Metres from the map's centre to its edge.</summary>
        public static float Range = 200f;
        static Vector3 at;
        static float atYaw, atRange, wait;
        static int ver = -1;

        /// <summary>Redraws the map, at most four times a second, once the focus, turn, zoom or
        /// explored land changed.</summary>
        public static void Tick(Vector3 focus, float yaw)
        {
            wait -= Time.unscaledDeltaTime;
            if (wait > 0f || WorldGenerator.instance == null) return;
            if (Tex != null && ver == Fog.Version && atRange == Range && Mathf.Abs(Mathf.DeltaAngle(yaw, atYaw)) < 2f
                && (focus - at).magnitude < Range * 0.05f) return;
            wait = 0.25f;
            at = focus; atYaw = yaw; atRange = Range; ver = Fog.Version;
            if (Tex == null) Tex = WorldMap.NewTex(N);
            // Texel (i, j) lies at (u, v) of -1..1 across the map; v runs along the camera's forward.
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            var px = new Color32[N * N];
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    Vector3 w = focus + turn * new Vector3((i + 0.5f) / N * 2f - 1f, 0f, (j + 0.5f) / N * 2f - 1f) * Range;
                    px[j * N + i] = WorldMap.Pixel(w.x, w.z);
                }
            Tex.SetPixels32(px);
            Tex.Apply();
        }
    }
}
