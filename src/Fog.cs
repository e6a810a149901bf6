using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Explored land, kept as 32 m cells in the world's data; the rest lies in the fog.</summary>
    public static class Fog
    {
        const float Cell = 32f;
        /// <summary>Land around the colony's home that is always explored.</summary>
        const float HomeSight = 150f;
        /// <summary>Goes up whenever the explored land changes, so the pictures of it know to redraw.</summary>
        internal static int Version;
        static readonly HashSet<int> cells = new HashSet<int>();
        static readonly int[] Dx = { 1, -1, 0, 0 }, Dz = { 0, 0, 1, -1 };
        static WorldData cellsFrom;
        static bool wasOn;
        static float wait;

        static int Key(int ix, int iz) => (ix + 1024) * 2048 + iz + 1024;
        static int Ix(float v) => Mathf.FloorToInt(v / Cell);
        static Vector3 Center(int ix, int iz) => new Vector3((ix + 0.5f) * Cell, 0f, (iz + 0.5f) * Cell);

        /// <summary>The explored cells of the loaded world; read again when another world's data is loaded.</summary>
        static HashSet<int> Cells
        {
            get
            {
                if (cellsFrom == AnnoWorld.Data) return cells;
                cellsFrom = AnnoWorld.Data;
                cells.Clear();
                cells.UnionWith(cellsFrom.Explored);
                Version++;
                return cells;
            }
        }

        /// <summary>True where the land at x, z is explored, or everywhere with the fog turned off.</summary>
        internal static bool Seen(float x, float z) => !Plugin.FogOn.Value || Cells.Contains(Key(Ix(x), Ix(z)));

        /// <summary>Explores every cell whose centre lies within r of p.</summary>
        public static void Reveal(Vector3 p, float r)
        {
            var set = Cells;
            bool added = false;
            for (int ix = Ix(p.x - r); ix <= Ix(p.x + r); ix++)
                for (int iz = Ix(p.z - r); iz <= Ix(p.z + r); iz++)
                {
                    Vector3 c = Center(ix, iz);
                    if (new Vector2(c.x - p.x, c.z - p.z).sqrMagnitude > r * r || !set.Add(Key(ix, iz))) continue;
                    cellsFrom.Explored.Add(Key(ix, iz));
                    added = true;
                }
            if (added) Version++;
        }

        /// <summary>True when every cell of the square of half size r around p is explored.</summary>
        public static bool AreaExplored(Vector3 p, float r)
        {
            for (int ix = Ix(p.x - r); ix <= Ix(p.x + r); ix++)
                for (int iz = Ix(p.z - r); iz <= Ix(p.z + r); iz++)
                {
                    Vector3 c = Center(ix, iz);
                    if (!Seen(c.x, c.z)) return false;
                }
            return true;
        }

        /// <summary>Where a scout goes next: an unexplored cell on land beside the explored ones, within
        /// range of home, the nearer to pos the likelier. False when none is left.</summary>
        public static bool Frontier(Vector3 pos, Vector3 home, float range, System.Random rnd, out Vector3 target)
        {
            target = pos;
            float best = float.MaxValue;
            foreach (int k in Cells)
                for (int d = 0; d < 4; d++)
                {
                    int nx = k / 2048 - 1024 + Dx[d], nz = k % 2048 - 1024 + Dz[d];
                    if (cells.Contains(Key(nx, nz))) continue;
                    Vector3 c = Center(nx, nz);
                    if (new Vector2(c.x - home.x, c.z - home.z).magnitude > range) continue;
                    // A random factor spreads the scouts over the frontier instead of all taking the nearest cell.
                    float score = new Vector2(c.x - pos.x, c.z - pos.z).magnitude * (0.75f + 0.5f * (float)rnd.NextDouble());
                    if (score >= best || AnnoWorld.Height(c) < AnnoWorld.Water + 0.8f) continue;
                    best = score;
                    target = c;
                }
            return best < float.MaxValue;
        }

        /// <summary>Keeps the land around home explored, checked once a second.</summary>
        public static void Tick(float dt)
        {
            // Turning the fog on or off changes every picture of the land.
            if (Plugin.FogOn.Value != wasOn) { wasOn = Plugin.FogOn.Value; Version++; }
            wait -= dt;
            if (wait > 0f || !AnnoWorld.Loaded) return;
            wait = 1f;
            Reveal(AnnoWorld.Home, HomeSight);
        }
    }

    /// <summary>The clouds over the unexplored land around the camera's focus in the city view.</summary>
    public static class FogLayer
    {
        const float Size = 1024f, Above = 25f;
        const int N = 64;
        static GameObject go;
        static Texture2D tex;
        static Vector3 at;
        static int ver = -1;

        /// <summary>Shows the clouds in the city view with the fog on, hides them otherwise, and
        /// redraws them when the focus moves away or the explored land changes.</summary>
        public static void Ensure()
        {
            if (!AnnoMode.Active || !Plugin.FogOn.Value || !AnnoWorld.Loaded)
            {
                if (go != null) go.SetActive(false);
                return;
            }
            if (go == null) Make();
            go.SetActive(true);
            Vector3 f = AnnoMode.Focus;
            if (ver == Fog.Version && new Vector2(f.x - at.x, f.z - at.z).magnitude < Size / 4f) return;
            ver = Fog.Version;
            at = f;
            var px = new Color32[N * N];
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    float x = at.x + ((i + 0.5f) / N - 0.5f) * Size, z = at.z + ((j + 0.5f) / N - 0.5f) * Size;
                    px[j * N + i] = Fog.Seen(x, z) ? new Color32(255, 255, 255, 0) : new Color32(228, 232, 238, 235);
                }
            tex.SetPixels32(px);
            tex.Apply();
            go.transform.position = new Vector3(at.x, Mathf.Max(AnnoWorld.Water, AnnoWorld.Height(at)) + Above, at.z);
        }

        /// <summary>A flat quad facing up, without a collider so that clicks pass through it.</summary>
        static void Make()
        {
            go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "AnnoFog";
            Object.Destroy(go.GetComponent<Collider>());
            Object.DontDestroyOnLoad(go);
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            go.transform.localScale = new Vector3(Size, Size, 1f);
            tex = WorldMap.NewTex(N);
            var r = go.GetComponent<Renderer>();
            Shader sh = Shader.Find("Sprites/Default");
            if (sh != null) r.material = new Material(sh) { mainTexture = tex };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }
}
