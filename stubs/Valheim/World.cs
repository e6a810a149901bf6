// Stand-in of the game's world: World, WorldGenerator (a fixed height and biome function: land around the spawn,
// a coast and sea below the water level), Heightmap and its collider (rays from those heights and the terrain
// edits), TerrainModifier, TerrainOp, ZoneSystem (64 m zones, water level, global keys, vegetation), EnvMan,
// EnvSetup (time of day, weather, fog) and ClutterSystem (grass).
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using M = System.MathF;

/// <summary>A saved world: its name and the seed of what grows on it.</summary>
public class World
{
    /// <summary>The folder of the worlds' saves.</summary>
    public static string m_saveFolder = "worlds";
    public string m_name = "";
    public int m_seed;

    public World() { }
    public World(string name, int seed) { m_name = name; m_seed = seed; }

    /// <summary>The file of the world's objects, keys, zones and terrain.</summary>
    public string GetDBPath() => Path.Combine(m_saveFolder, m_name + ".db");
}

/// <summary>The world's shape: heights and biomes anywhere, also where no zone is loaded.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float IslandRadius = 2600f;
    const float Water = 30f;
    readonly World m_world;

    WorldGenerator(World world) { m_world = world; }

    /// <summary>The game calls it when a world is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    public int GetSeed() => m_world != null ? m_world.m_seed : 0;

    public Vector3 GetSpawnPoint() => new Vector3(0f, GetHeight(0f, 0f), 0f);

    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy);

    /// <summary>Metres inland: negative at sea. The coast runs north-south ~240 m east of the spawn point.</summary>
    static float Inland(float x, float z)
    {
        float coast = 220f + 40f * M.Sin(z / 130f) + 25f * M.Sin(z / 53f + 1f) - x;
        return M.Min(coast, IslandRadius - M.Sqrt(x * x + z * z));
    }

    static float Hills(float x, float z) => M.Max(0f, M.Sin(x / 97f + 0.3f) * M.Cos(z / 83f - 0.7f) + 0.5f * M.Sin((x + z) / 41f));
    static float Mountains(float x, float z) => M.Sin(x / 400f + 1f) * M.Sin(z / 350f + 2f) - 0.65f;
    static float Step01(float t) { t = M.Max(0f, M.Min(1f, t)); return t * t * (3f - 2f * t); }

    /// <summary>Land rises from the shore to ~10 m over the water, hills from 50 m off the spawn point, mountains
    /// in the Mountain biome; the sea floor falls to 30 m deep.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy)
    {
        float s = Inland(wx, wy), r = M.Sqrt(wx * wx + wy * wy);
        float h = s >= 0f ? 1f + 9f * (1f - M.Exp(-s / 80f)) : M.Max(-30f, 1f + 0.2f * s);
        h += 10f * Hills(wx, wy) * Step01(s / 100f) * Step01((r - 50f) / 100f);
        if (biome == Heightmap.Biome.Mountain) h += 300f * M.Max(0f, Mountains(wx, wy)) * Step01((s - 300f) / 200f);
        return Water + h;
    }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float s = Inland(wx, wy), r = M.Sqrt(wx * wx + wy * wy);
        if (s < -20f) return Heightmap.Biome.Ocean;
        if (Mountains(wx, wy) > 0f && s > 300f && r > 600f) return Heightmap.Biome.Mountain;
        if (r < 700f) return Heightmap.Biome.Meadows;
        if (r < 1600f) return M.Sin(wx / 150f) * M.Sin(wy / 170f + 1f) > 0.6f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (r < 2200f) return Heightmap.Biome.Plains;
        return wy >= 0f ? Heightmap.Biome.Mistlands : Heightmap.Biome.AshLands;
    }

    /// <summary>Sets out the nature around the spawn point by the world's seed: the zones within the active area
    /// and one ring more get their vegetation, and six deer graze 30-110 m off. Call once a world starts, after
    /// ZNetScene and ZoneSystem woke; later zones are filled as the player reaches them.</summary>
    public static void Populate(Vector3 spawn)
    {
        var zs = ZoneSystem.instance;
        if (zs == null || instance == null) return;
        zs.SetSpawn(spawn);
        var c = ZoneSystem.GetZone(spawn);
        // A loaded world is populated already.
        if (zs.Generated(c)) return;
        int n = zs.m_activeArea + 1;
        for (int x = -n; x <= n; x++)
            for (int y = -n; y <= n; y++) zs.GenerateZone(new Vector2Int(c.x + x, c.y + y));
        var deer = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Deer") : null;
        if (deer == null) return;
        var rng = new System.Random(instance.GetSeed() ^ 0x0DEE12);
        for (int i = 0, placed = 0; i < 40 && placed < 6; i++)
        {
            float a = (float)rng.NextDouble() * 2f * M.PI, d = 30f + 80f * (float)rng.NextDouble();
            var p = spawn + new Vector3(M.Cos(a) * d, 0f, M.Sin(a) * d);
            p.y = zs.GetGroundHeight(p);
            if (p.y < zs.m_waterLevel + 0.05f) continue;
            Object.Instantiate(deer, p, Quaternion.Euler(0f, a * 57.29578f, 0f));
            placed++;
        }
    }
}

/// <summary>The terrain: the generator's heights with the edits on top; one for the whole world.</summary>
public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public const float WorldRadius = 10500f;
    const float Cell = 32f;
    internal static Heightmap Terrain { get; private set; }
    readonly Dictionary<(int, int), List<Edit>> m_edits = new Dictionary<(int, int), List<Edit>>();
    readonly Dictionary<(int, int), TerrainModifier.PaintType> m_paint = new Dictionary<(int, int), TerrainModifier.PaintType>();
    /// <summary>The lasting edits (of TerrainOps), in the order they were made; the saved part of the terrain.</summary>
    readonly List<Edit> m_lasting = new List<Edit>();

    internal class Edit
    {
        public Vector3 m_pos;
        public Quaternion m_inv;
        public TerrainOp.Settings m_s;
        public float Reach => M.Max(M.Max(m_s.m_level ? m_s.m_levelRadius : 0f, m_s.m_smooth ? m_s.m_smoothRadius : 0f), m_s.m_raise ? m_s.m_raiseRadius : 0f) * (m_s.m_square ? 1.42f : 1f);

        public float Apply(float x, float z, float h)
        {
            var l = m_inv * new Vector3(x - m_pos.x, 0f, z - m_pos.z);
            float d = m_s.m_square ? M.Max(M.Abs(l.x), M.Abs(l.z)) : M.Sqrt(l.x * l.x + l.z * l.z);
            float level = m_pos.y + m_s.m_levelOffset;
            if (m_s.m_level && d <= m_s.m_levelRadius) h = level;
            else if (m_s.m_smooth && d < m_s.m_smoothRadius)
                h += ((m_s.m_level ? level : m_pos.y) - h) * (1f - M.Pow(d / m_s.m_smoothRadius, M.Max(0.1f, m_s.m_smoothPower)));
            if (m_s.m_raise && d < m_s.m_raiseRadius)
                h = M.Max(h, m_pos.y + m_s.m_raiseDelta * (1f - M.Pow(d / m_s.m_raiseRadius, M.Max(0.1f, m_s.m_raisePower))));
            return h;
        }
    }

    /// <summary>The heightmap under p; null outside the world or where no zone is loaded.</summary>
    public static Heightmap FindHeightmap(Vector3 p) =>
        Terrain != null && M.Abs(p.x) <= WorldRadius && M.Abs(p.z) <= WorldRadius
        && (ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(p)) ? Terrain : null;

    internal static Heightmap Create()
    {
        var go = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        go.AddComponent<HeightmapCollider>();
        return go.AddComponent<Heightmap>();
    }

    void Awake() => Terrain = this;
    void OnDestroy() { if (Terrain == this) Terrain = null; }

    static (int, int) CellOf(float x, float z) => ((int)M.Floor(x / Cell), (int)M.Floor(z / Cell));

    /// <summary>The ground's height at x, z with every edit applied in the order they were made.</summary>
    public float GetHeight(float x, float z)
    {
        float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z)
            : ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        if (m_edits.TryGetValue(CellOf(x, z), out var list))
            foreach (var e in list) h = e.Apply(x, z, h);
        return h;
    }

    public bool IsCultivated(Vector3 p) => m_paint.TryGetValue(((int)M.Floor(p.x), (int)M.Floor(p.z)), out var t) && t == TerrainModifier.PaintType.Cultivate;

    /// <summary>Adds an edit at pos, turned by rot; paints the ground under it.</summary>
    internal Edit AddEdit(Vector3 pos, Quaternion rot, TerrainOp.Settings s)
    {
        var e = new Edit { m_pos = pos, m_inv = Quaternion.Inverse(rot), m_s = s };
        float r = e.Reach;
        if (r > 0f)
        {
            var (x0, z0) = CellOf(pos.x - r, pos.z - r);
            var (x1, z1) = CellOf(pos.x + r, pos.z + r);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    if (!m_edits.TryGetValue((x, z), out var list)) m_edits[(x, z)] = list = new List<Edit>();
                    list.Add(e);
                }
        }
        if (s.m_paintCleared && s.m_paintRadius > 0f)
        {
            int pr = (int)M.Ceiling(s.m_paintRadius), px = (int)M.Floor(pos.x), pz = (int)M.Floor(pos.z);
            for (int x = -pr; x <= pr; x++)
                for (int z = -pr; z <= pr; z++)
                    if (x * x + z * z > s.m_paintRadius * s.m_paintRadius) continue;
                    else if (s.m_paintType == TerrainModifier.PaintType.Reset) m_paint.Remove((px + x, pz + z));
                    else m_paint[(px + x, pz + z)] = s.m_paintType;
        }
        return e;
    }

    internal void AddLasting(Vector3 pos, Quaternion rot, TerrainOp.Settings s) => m_lasting.Add(AddEdit(pos, rot, s));

    internal void Save(BinaryWriter w)
    {
        w.Write(m_lasting.Count);
        foreach (var e in m_lasting)
        {
            var rot = Quaternion.Inverse(e.m_inv);
            foreach (float f in new[] { e.m_pos.x, e.m_pos.y, e.m_pos.z, rot.x, rot.y, rot.z, rot.w }) w.Write(f);
            foreach (var f in typeof(TerrainOp.Settings).GetFields())
                if (f.FieldType == typeof(float)) w.Write((float)f.GetValue(e.m_s));
                else if (f.FieldType == typeof(bool)) w.Write((bool)f.GetValue(e.m_s));
                else if (f.FieldType.IsEnum) w.Write((int)f.GetValue(e.m_s));
        }
    }

    internal void Load(BinaryReader r)
    {
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var s = new TerrainOp.Settings();
            foreach (var f in typeof(TerrainOp.Settings).GetFields())
                if (f.FieldType == typeof(float)) f.SetValue(s, r.ReadSingle());
                else if (f.FieldType == typeof(bool)) f.SetValue(s, r.ReadBoolean());
                else if (f.FieldType.IsEnum) f.SetValue(s, System.Enum.ToObject(f.FieldType, r.ReadInt32()));
            AddLasting(pos, rot, s);
        }
    }

    internal void RemoveEdit(Edit e)
    {
        if (e == null) return;
        foreach (var list in m_edits.Values) list.Remove(e);
    }
}

/// <summary>The terrain's collider: rays, closest points and overlaps answered from the heightmap's heights.</summary>
public class HeightmapCollider : Collider
{
    static float H(float x, float z) => Heightmap.Terrain != null ? Heightmap.Terrain.GetHeight(x, z) : 30f;

    public override Bounds bounds => new Bounds(new Vector3(0f, 150f, 0f), new Vector3(2f * Heightmap.WorldRadius, 400f, 2f * Heightmap.WorldRadius));

    /// <summary>The ground point under p; p itself when it lies below the ground.</summary>
    public override Vector3 ClosestPoint(Vector3 p)
    {
        float h = H(p.x, p.z);
        return p.y <= h ? p : new Vector3(p.x, h, p.z);
    }

    /// <summary>Marches the ray over the ground, then halves the last step; from below it passes through.</summary>
    public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
    {
        hit = default;
        float max = M.Min(maxDistance, 20000f), t0 = 0f;
        float gap = ray.origin.y - H(ray.origin.x, ray.origin.z);
        if (gap < 0f) return false;
        while (t0 < max)
        {
            float t1 = M.Min(t0 + M.Max(0.5f, gap * 0.4f), max);
            var p = ray.GetPoint(t1);
            float g = p.y - H(p.x, p.z);
            if (g <= 0f)
            {
                for (int i = 0; i < 14; i++)
                {
                    float tm = (t0 + t1) * 0.5f;
                    var q = ray.GetPoint(tm);
                    if (q.y - H(q.x, q.z) > 0f) t0 = tm; else t1 = tm;
                }
                var at = ray.GetPoint(t1);
                at.y = H(at.x, at.z);
                var n = new Vector3(H(at.x - 0.5f, at.z) - H(at.x + 0.5f, at.z), 1f, H(at.x, at.z - 0.5f) - H(at.x, at.z + 0.5f)).normalized;
                hit = new RaycastHit { point = at, normal = n, distance = t1, collider = this };
                return true;
            }
            if (ray.direction.y >= 0f && g > 500f) return false;
            t0 = t1;
            gap = g;
        }
        return false;
    }

    /// <summary>Whether the capsule a-b of radius r reaches down to the ground.</summary>
    public override bool OverlapCapsule(Vector3 a, Vector3 b, float r)
    {
        for (int i = 0; i <= 4; i++)
        {
            var p = Vector3.Lerp(a, b, i / 4f);
            if (p.y - r <= H(p.x, p.z)) return true;
        }
        return false;
    }

    /// <summary>Whether a corner or the middle of the box's underside reaches down to the ground.</summary>
    public override bool OverlapBox(Vector3 c, Vector3 half, Quaternion rot)
    {
        for (int i = 0; i < 5; i++)
            if (OverlapCapsule(c + rot * Vector3.Scale(new Vector3(i > 3 ? 0f : i % 2 * 2 - 1, -1f, i > 3 ? 0f : i / 2 * 2 - 1), half), c, 0f)) return true;
        return false;
    }
}

/// <summary>A live terrain edit carried by an object (the older hoe pieces): its effect lasts as long as it does.</summary>
public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }

    public bool m_level;
    public float m_levelRadius = 2f;
    public float m_levelOffset;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    public float m_paintStrength = 1f;
    static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    ZNetView m_nview;
    Heightmap.Edit m_edit;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && !m_nview.IsValid()) return;
        if (m_nview != null && m_nview.GetZDO().GetLong("time", 0L) == 0L) m_nview.GetZDO().Set("time", System.DateTime.UtcNow.Ticks);
        s_instances.Add(this);
        PokeHeightmaps(false);
    }

    void OnDestroy()
    {
        s_instances.Remove(this);
        if (m_edit != null && Heightmap.Terrain != null) Heightmap.Terrain.RemoveEdit(m_edit);
    }

    public static List<TerrainModifier> GetAllInstances() => s_instances;

    public long GetCreationTime() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("time", 0L) : 0L;

    /// <summary>The terrain takes up the modifier's settings as they are now.</summary>
    public void PokeHeightmaps(bool forceDelay)
    {
        var map = Heightmap.Terrain;
        if (map == null) return;
        var s = new TerrainOp.Settings();
        foreach (var f in typeof(TerrainOp.Settings).GetFields())
            if (typeof(TerrainModifier).GetField(f.Name) is var g && g != null) f.SetValue(s, g.GetValue(this));
        map.RemoveEdit(m_edit);
        m_edit = map.AddEdit(transform.position, transform.rotation, s);
    }
}

/// <summary>A lasting terrain edit: applied to the ground once when it wakes, then the object goes.</summary>
public class TerrainOp : MonoBehaviour
{
    [System.Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower = 1f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public AnimationCurve m_paintCurve;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;

    void Awake()
    {
        // A preview copy (its view not registered) changes nothing.
        var nv = GetComponent<ZNetView>();
        if (nv != null && !nv.IsValid()) return;
        if (Heightmap.Terrain != null && m_settings != null) Heightmap.Terrain.AddLasting(transform.position, transform.rotation, m_settings);
        if (m_spawnOnPlaced != null) Instantiate(m_spawnOnPlaced, transform.position, transform.rotation);
        if (nv != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>The world's 64 m zones: which are loaded, water level, global keys, locations, and vegetation.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float ZoneSize = 64f;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    readonly HashSet<string> m_globalKeys = new HashSet<string>();
    readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();
    readonly HashSet<Vector2Int> m_generatedZones = new HashSet<Vector2Int>();
    bool m_populated, m_located;
    float m_updateTimer;
    // The bosses' locations: name, biome and distance from the spawn point.
    static readonly (string, Heightmap.Biome, float, float)[] s_locations =
    {
        ("Eikthyrnir", Heightmap.Biome.Meadows, 250f, 650f), ("GDKing", Heightmap.Biome.BlackForest, 800f, 1550f),
        ("Bonemass", Heightmap.Biome.Swamp, 750f, 1600f), ("Dragonqueen", Heightmap.Biome.Mountain, 650f, 2500f),
        ("GoblinKing", Heightmap.Biome.Plains, 1650f, 2150f), ("Mistlands_DvergrBossEntrance1", Heightmap.Biome.Mistlands, 2250f, 2550f),
        ("FaderLocation", Heightmap.Biome.AshLands, 2250f, 2550f),
    };

    /// <summary>Something that grows in zones: how many per zone, in which biomes, how high over the water.</summary>
    [System.Serializable]
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min, m_max = 1f;
        public Heightmap.Biome m_biome = (Heightmap.Biome)(-1);
        public float m_minAltitude = 0.05f, m_maxAltitude = 1000f;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
    }

    void Awake()
    {
        instance = this;
        if (EnvMan.instance == null) gameObject.AddComponent<EnvMan>();
        if (ClutterSystem.instance == null) gameObject.AddComponent<ClutterSystem>();
        if (Heightmap.Terrain == null) Heightmap.Create();
        Prefabs.ResolveItems();
        if (m_vegetation.Count == 0 && ZNetScene.instance != null) m_vegetation.AddRange(Prefabs.Vegetation(ZNetScene.instance));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => PlaceLocations();

    /// <summary>The start temple at the spawn point, each boss's location at a spot of its biome, by the seed.</summary>
    void PlaceLocations()
    {
        var gen = WorldGenerator.instance;
        if (m_located || gen == null) return;
        m_located = true;
        if (!m_locationIcons.ContainsKey("StartTemple")) m_locationIcons["StartTemple"] = gen.GetSpawnPoint();
        var rng = new System.Random(gen.GetSeed() ^ 0x10CA7E);
        foreach (var (name, biome, r0, r1) in s_locations)
            for (int i = 0; i < 500 && !m_locationIcons.ContainsKey(name); i++)
            {
                float a = (float)rng.NextDouble() * 2f * M.PI, r = r0 + (float)rng.NextDouble() * (r1 - r0), x = M.Cos(a) * r, z = M.Sin(a) * r;
                if (gen.GetBiome(x, z) == biome && gen.GetHeight(x, z) > m_waterLevel) m_locationIcons[name] = new Vector3(x, gen.GetHeight(x, z), z);
            }
    }

    /// <summary>Once the world is populated, generates the zones the player reaches.</summary>
    void Update()
    {
        if ((m_updateTimer -= Time.deltaTime) > 0f) return;
        m_updateTimer = 1f;
        var pl = Player.m_localPlayer;
        if (!m_populated || pl == null) return;
        var c = GetZone(pl.transform.position);
        for (int x = -m_activeArea; x <= m_activeArea; x++)
            for (int y = -m_activeArea; y <= m_activeArea; y++) GenerateZone(new Vector2Int(c.x + x, c.y + y));
    }

    public static Vector2Int GetZone(Vector3 p) => new Vector2Int((int)M.Floor((p.x + ZoneSize / 2f) / ZoneSize), (int)M.Floor((p.z + ZoneSize / 2f) / ZoneSize));
    public static Vector3 GetZonePos(Vector2Int z) => new Vector3(z.x * ZoneSize, 0f, z.y * ZoneSize);

    Vector3 Spawn => m_locationIcons.TryGetValue("StartTemple", out var s) ? s
        : WorldGenerator.instance != null ? WorldGenerator.instance.GetSpawnPoint() : Vector3.zero;

    internal void SetSpawn(Vector3 p)
    {
        m_locationIcons["StartTemple"] = p;
        m_populated = true;
    }

    bool Near(Vector2Int z, Vector3 at)
    {
        var c = GetZone(at);
        return System.Math.Abs(z.x - c.x) <= m_activeArea && System.Math.Abs(z.y - c.y) <= m_activeArea;
    }

    /// <summary>True for the zones within m_activeArea of the player or of the spawn point.</summary>
    public bool IsZoneLoaded(Vector3 p)
    {
        var z = GetZone(p);
        if (Near(z, Spawn)) return true;
        var pl = Player.m_localPlayer;
        return pl != null && Near(z, pl.transform.position);
    }

    /// <summary>Height of the terrain under p, edits included.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        if (Heightmap.Terrain != null) return Heightmap.Terrain.GetHeight(p.x, p.z);
        var from = new Vector3(p.x, 10000f, p.z);
        return Physics.Raycast(from, Vector3.down, out var h, 20000f, LayerMask.GetMask("terrain")) ? h.point.y : p.y;
    }

    internal bool Generated(Vector2Int zone) => m_generatedZones.Contains(zone);

    internal void Save(BinaryWriter w)
    {
        w.Write(m_globalKeys.Count);
        foreach (var k in m_globalKeys) w.Write(k);
        w.Write(m_generatedZones.Count);
        foreach (var z in m_generatedZones) { w.Write(z.x); w.Write(z.y); }
    }

    internal void Load(BinaryReader r)
    {
        for (int n = r.ReadInt32(); n > 0; n--) m_globalKeys.Add(r.ReadString());
        for (int n = r.ReadInt32(); n > 0; n--) m_generatedZones.Add(new Vector2Int(r.ReadInt32(), r.ReadInt32()));
    }

    public bool GetGlobalKey(string name) => name != null && m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    /// <summary>Where a location lies: the start temple, or a boss's place.</summary>
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        PlaceLocations();
        return m_locationIcons.TryGetValue(name, out pos);
    }

    /// <summary>Fills a zone once, by the world's seed: each kind m_min to m_max times at random places of its
    /// biomes and heights; the 10 m around the spawn point stay free.</summary>
    internal void GenerateZone(Vector2Int zone)
    {
        if (WorldGenerator.instance == null || !m_generatedZones.Add(zone)) return;
        var gen = WorldGenerator.instance;
        var rng = new System.Random(gen.GetSeed() * 73856093 ^ zone.x * 19349663 ^ zone.y * 83492791);
        Vector3 center = GetZonePos(zone), spawn = Spawn;
        foreach (var v in m_vegetation)
        {
            float want = v.m_min + (float)rng.NextDouble() * (v.m_max - v.m_min);
            int n = (int)want + (rng.NextDouble() < want - (int)want ? 1 : 0);
            for (int i = 0; i < n; i++)
            {
                var p = center + new Vector3(((float)rng.NextDouble() - 0.5f) * ZoneSize, 0f, ((float)rng.NextDouble() - 0.5f) * ZoneSize);
                float yaw = (float)rng.NextDouble() * 360f, scale = v.m_scaleMin + (float)rng.NextDouble() * (v.m_scaleMax - v.m_scaleMin);
                if (!v.m_enable || v.m_prefab == null || (gen.GetBiome(p.x, p.z) & v.m_biome) == 0) continue;
                p.y = GetGroundHeight(p);
                float alt = p.y - m_waterLevel;
                if (alt < v.m_minAltitude || alt > v.m_maxAltitude || new Vector2(p.x - spawn.x, p.z - spawn.z).magnitude < 10f) continue;
                var go = Instantiate(v.m_prefab, p, Quaternion.Euler(0f, yaw, 0f));
                go.transform.localScale = go.transform.localScale * scale;
            }
        }
    }
}

/// <summary>One kind of weather: its fog, light and clouds by time of day.</summary>
[System.Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default = true;
    public bool m_isWet;
    public float m_fogDensityNight = 0.01f, m_fogDensityMorning = 0.006f, m_fogDensityDay = 0.004f, m_fogDensityEvening = 0.006f;
    public Color m_fogColorDay = new Color(0.75f, 0.8f, 0.85f), m_fogColorSunDay = Color.white, m_sunColorDay = Color.white, m_ambColorDay = new Color(0.5f, 0.55f, 0.6f);
    public float m_lightIntensityDay = 1.2f, m_cloudOpacityDay = 0.5f;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>Time of day and weather: the weather changes every m_environmentDuration s unless one is forced;
/// the fog follows both.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1800L;
    public float m_environmentDuration = 600f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    string m_forceEnv = "";
    EnvSetup m_currentEnv;

    void Awake()
    {
        instance = this;
        if (m_environments.Count > 0) return;
        m_environments.Add(new EnvSetup { m_name = "Clear" });
        m_environments.Add(new EnvSetup { m_name = "Misty", m_fogDensityDay = 0.02f, m_fogDensityMorning = 0.03f, m_fogDensityEvening = 0.025f, m_lightIntensityDay = 0.9f, m_cloudOpacityDay = 0.8f });
        m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true, m_fogDensityDay = 0.015f, m_lightIntensityDay = 0.7f, m_cloudOpacityDay = 1f });
    }

    public void AppendEnvironment(EnvSetup env)
    {
        if (env != null) m_environments.Add(env);
    }

    /// <summary>Holds the weather at the named environment; "" lets it change again.</summary>
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    /// <summary>0 midnight to 1; m_debugTimeOfDay holds it at m_debugTime.</summary>
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (Time.time / m_dayLengthSec + 0.3f) % 1f;

    public bool IsWet() => m_currentEnv != null && m_currentEnv.m_isWet;

    void Update()
    {
        m_currentEnv = m_environments.Find(e => e != null && e.m_name == m_forceEnv);
        if (m_currentEnv == null)
        {
            var pool = m_environments.FindAll(e => e != null && e.m_default);
            int slot = (int)(Time.time / m_environmentDuration);
            if (pool.Count > 0) m_currentEnv = pool[(int)((uint)(slot * 2654435761u) % (uint)pool.Count)];
        }
        if (m_currentEnv == null) return;
        float f = GetDayFraction();
        var e = m_currentEnv;
        RenderSettings.fog = true;
        RenderSettings.fogDensity = f < 0.2f || f > 0.85f ? e.m_fogDensityNight : f < 0.35f ? e.m_fogDensityMorning : f < 0.7f ? e.m_fogDensityDay : e.m_fogDensityEvening;
    }
}

/// <summary>Grass and small plants: only drawn, so the stand-in keeps just their kinds and sizes.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    [System.Serializable]
    public class Clutter
    {
        public string m_name = "";
        public float m_scaleMin = 1f, m_scaleMax = 1f;
    }

    public List<Clutter> m_clutter = new List<Clutter> { new Clutter { m_name = "grass", m_scaleMin = 0.8f, m_scaleMax = 1.2f } };

    void Awake() => instance = this;

    /// <summary>Re-places the grass at the current sizes: none is placed here, as nothing is drawn.</summary>
    public void ClearAll() { }
}
