// Stand-in of the game's prefabs of pieces (buildings, stations, chests, ships, hoe tools) and nature (trees, logs,
// rocks, bushes, pickables, saplings): templates under an inactive holder, registered in ZNetScene by name.
using System.Collections.Generic;
using UnityEngine;
using B = Heightmap.Biome;

/// <summary>
/// Builds a set of template GameObjects once under an inactive holder that survives scene loads,
/// and adds each one to ZNetScene's prefab list and name-hash table, skipping names already there.
/// The holder is rebuilt whenever it or any template has been destroyed. Each piece comes from one
/// space-separated line that gives its box collider, its snap points at the box's corners and a
/// Piece with its station; "wb" stands for piece_workbench. Stations are looked up only after all
/// pieces exist. Recipe items are attached from ObjectDB when it exists, and any still missing are
/// retried on the next ResolveItems call.
/// </summary>
public static class Prefabs
{
    static GameObject s_holder;
    static readonly List<GameObject> s_made = new List<GameObject>();
    static readonly List<(Piece.Requirement req, string item)> s_unresolved = new List<(Piece.Requirement, string)>();
    static readonly Dictionary<char, Sprite> s_icons = new Dictionary<char, Sprite>();
    static readonly Dictionary<Piece, string> s_stations = new Dictionary<Piece, string>();

    // Name, box width, height, depth, height of the box's middle over the pivot, material (Wood, Stone, Iron,
    // Hardwood), station ("-" none), recipe.
    static readonly string[] s_pieces =
    {
        "wood_floor 2 .2 2 -.1 W wb Wood:2", "woodwall 2 2 .2 1 W wb Wood:2", "wood_door 2 2 .2 1 W wb Wood:4",
        "wood_gate 3 3 .3 1.5 W wb Wood:8", "wood_roof 2 1 2 0 W wb Wood:2", "wood_roof_top 2 1 2 0 W wb Wood:2",
        "darkwood_roof 2 1 2 0 H wb RoundLog:2,Tar:2", "darkwood_roof_top 2 1 2 0 H wb RoundLog:2,Tar:2",
        "stake_wall 2 3 .4 1.5 W wb Wood:4", "piece_sharpstakes 2 1.5 1 .75 W wb Wood:6", "wood_dock 4 .3 4 -.15 W wb Wood:4",
        "stone_floor_2x2 2 .5 2 -.25 S piece_stonecutter Stone:6", "stone_wall_2x1 2 1 .5 0 S piece_stonecutter Stone:6",
        "piece_workbench 2 1 1 .5 W - Wood:10", "forge 2 1.5 1.5 .75 S wb Stone:4,Coal:4,Wood:10,Copper:6",
        "piece_stonecutter 2 1 1 .5 W wb Wood:10,Iron:2", "blackforge 2 1.5 1.5 .75 I forge BlackMarble:10,BlackMetal:10",
        "piece_artisanstation 2 1 1 .5 W wb Wood:10,DragonTear:2", "piece_magetable 2 1 1 .5 W wb YggdrasilWood:10,BlackCore:1",
        "piece_cauldron 1 1 1 .5 I wb Tin:10", "piece_preptable 2 1 1 .5 W wb FineWood:10,Flax:4",
        "piece_chest_wood 1.5 1 1 .5 W wb Wood:10", "piece_chest 1.5 1 1 .5 W wb FineWood:10,BronzeNails:10",
        "piece_chopping_block 1 .8 1 .4 W wb Wood:4", "piece_cookingstation 1 .8 .5 .4 W - Wood:2",
        "piece_cookingstation_iron 1.5 .8 .5 .4 I forge Iron:2", "piece_cultivator 1 1 1 .5 W wb Wood:5",
        "piece_beehive 1 1.5 1 .75 W wb Wood:10,QueenBee:1", "piece_oven 2 2 2 1 S wb Stone:15,Iron:2",
        "piece_table 2 .8 1 .4 W wb Wood:4", "piece_throne01 1.5 2 1.5 1 W wb Wood:20", "piece_walltorch .3 .8 .3 .4 W - Wood:2,Resin:2",
        "piece_watchtower 3 6 3 3 W wb Wood:20", "piece_shipyard 4 .5 8 .25 W wb Wood:20", "bed 1 .6 2 .3 W wb Wood:8",
        "fermenter 1.5 2 1.5 1 W forge Wood:30,Copper:5", "fire_pit 1.5 .5 1.5 .25 S - Stone:5,Wood:2",
        "charcoal_kiln 2 3 2 1.5 S wb Stone:20,SurtlingCore:5", "windmill 3 8 3 4 S wb Stone:20,Wood:20,IronNails:10",
        "Raft 3 1 4 .5 W wb Wood:20", "Karve 3 2 10 1 W wb FineWood:30,DeerHide:10,BronzeNails:80,Resin:20",
        "VikingShip 5 3 20 1.5 W wb FineWood:40,ElderBark:40,IronNails:100,DeerHide:10",
        "VikingShip_Ashlands 6 4 24 2 H wb Blackwood:40,CeramicPlate:20,IronNails:100",
        "mud_road_v2 2 .1 2 0 W - -", "replant_v2 2 .1 2 0 W - -", "paved_road 2 .1 2 0 S - -", "cultivate_v2 2 .1 2 0 W - -",
        "mud_road 2 .1 2 0 W - -", "replant 2 .1 2 0 W - -",
    };

    /// <summary>Adds every piece and nature prefab to the scene's prefabs; ZNetScene.Awake calls it.</summary>
    public static void Register(ZNetScene scene)
    {
        if (s_holder == null || s_made.Exists(g => g == null)) Build();
        foreach (var go in s_made)
        {
            int hash = go.name.GetStableHashCode();
            if (scene.m_namedPrefabs.ContainsKey(hash)) continue;
            scene.m_prefabs.Add(go);
            scene.m_namedPrefabs[hash] = go;
        }
        ResolveItems();
    }

    /// <summary>Points the recipes at ObjectDB's item prefabs once ObjectDB is there.</summary>
    public static void ResolveItems()
    {
        if (ObjectDB.instance == null) return;
        s_unresolved.RemoveAll(u =>
        {
            var item = ObjectDB.instance.GetItemPrefab(u.item);
            u.req.m_resItem = item != null ? item.GetComponent<ItemDrop>() : null;
            return u.req.m_resItem != null;
        });
    }

    static GameObject Find(string name) => s_made.Find(g => g.name == name);

    static void Build()
    {
        s_made.Clear();
        s_unresolved.Clear();
        s_holder = new GameObject("PrefabTemplates");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        var pieces = new List<string>(s_pieces);
        for (int i = 1; i <= 10; i++) pieces.Add("piece_banner" + i.ToString("00") + " .8 3 .1 1.5 W wb Wood:2,LeatherScraps:2");
        foreach (var line in pieces) MakePiece(line.Split(' '));
        Extras();
        foreach (var kv in s_stations)
            if (kv.Value != "-") kv.Key.m_craftingStation = Find(kv.Value == "wb" ? "piece_workbench" : kv.Value)?.GetComponent<CraftingStation>();
        s_stations.Clear();
        Nature();
    }

    static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A template with a view, a box collider and a look of that box.</summary>
    static GameObject Make(string name, string layer, Vector3 size, Vector3 center, Color color)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(s_holder.transform, false);
        go.AddComponent<ZNetView>();
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        // The mesh carries only bounds and no vertices, so a template draws nothing, unlike the
        // game's modelled prefabs.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(center, size) };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
        s_made.Add(go);
        return go;
    }

    static void MakePiece(string[] f)
    {
        char mat = f[5][0];
        var color = mat == 'S' ? new Color(0.6f, 0.6f, 0.62f) : mat == 'I' ? new Color(0.35f, 0.35f, 0.4f) : mat == 'H' ? new Color(0.3f, 0.2f, 0.15f) : new Color(0.6f, 0.45f, 0.25f);
        var size = new Vector3(F(f[1]), F(f[2]), F(f[3]));
        var center = new Vector3(0f, F(f[4]), 0f);
        bool ship = f[0].StartsWith("Raft") || f[0].StartsWith("Karve") || f[0].StartsWith("VikingShip");
        var go = Make(f[0], ship ? "vehicle" : "piece", size, center, color);
        // Snap points at the corners of the box (the middle line of thin pieces).
        var snaps = new HashSet<Vector3>();
        for (int i = 0; i < 8; i++)
            snaps.Add(center + new Vector3((i & 1) == 0 ? -size.x / 2 : size.x / 2, (i & 2) == 0 ? -size.y / 2 : size.y / 2,
                size.z < 0.5f ? 0f : (i & 4) == 0 ? -size.z / 2 : size.z / 2));
        foreach (var s in snaps)
        {
            var sp = new GameObject("_snappoint") { tag = "snappoint" };
            sp.transform.SetParent(go.transform, false);
            sp.transform.localPosition = s;
        }
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + f[0].ToLowerInvariant();
        // Every piece of one material shares a single 16×16 square of flat colour as its icon,
        // where the game gives each piece its own picture.
        piece.m_icon = Icon(mat, color);
        s_stations[piece] = f[6];
        var res = new List<Piece.Requirement>();
        if (f[7] != "-")
            foreach (var r in f[7].Split(','))
            {
                var req = new Piece.Requirement { m_amount = int.Parse(r.Split(':')[1]) };
                res.Add(req);
                s_unresolved.Add((req, r.Split(':')[0]));
            }
        piece.m_resources = res.ToArray();
        if (ship) go.AddComponent<Ship>();
        else if (res.Count > 0) go.AddComponent<WearNTear>().m_materialType = (WearNTear.MaterialType)"WSIH".IndexOf(mat);
        if (go.GetComponent<WearNTear>() != null) go.GetComponent<WearNTear>().m_health = mat == 'S' ? 1000f : mat == 'I' ? 1500f : 400f;
    }

    static Sprite Icon(char mat, Color color)
    {
        if (s_icons.TryGetValue(mat, out var s)) return s;
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "icon_" + mat };
        var px = new Color[256];
        for (int i = 0; i < px.Length; i++) px[i] = color;
        tex.SetPixels(px);
        tex.Apply();
        return s_icons[mat] = Sprite.Create(tex, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
    }

    /// <summary>Stations, chests and the hoe tools' terrain edits.</summary>
    static void Extras()
    {
        foreach (var n in new[] { "piece_workbench", "forge", "piece_stonecutter", "blackforge", "piece_artisanstation", "piece_magetable", "piece_cauldron", "piece_preptable" })
            Find(n).AddComponent<CraftingStation>().m_name = "$piece_" + n;
        var chest = Find("piece_chest_wood").AddComponent<Container>();
        chest.m_name = "Chest";
        var big = Find("piece_chest").AddComponent<Container>();
        big.m_name = "Reinforced chest";
        big.m_width = 6;
        big.m_height = 4;
        void Op(string n, bool level, TerrainModifier.PaintType paint, bool cleared = true) =>
            Find(n).AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_level = level, m_levelRadius = 1.5f, m_smooth = level, m_smoothRadius = 3f, m_paintType = paint, m_paintCleared = cleared, m_paintRadius = 1.5f };
        Op("mud_road_v2", true, TerrainModifier.PaintType.Dirt);
        Op("paved_road", true, TerrainModifier.PaintType.Paved);
        Op("replant_v2", false, TerrainModifier.PaintType.Reset);
        Op("cultivate_v2", false, TerrainModifier.PaintType.Cultivate);
        var mud = Find("mud_road").AddComponent<TerrainModifier>();
        mud.m_level = mud.m_smooth = true;
        mud.m_levelRadius = 1.5f;
        mud.m_smoothRadius = 3f;
        Find("replant").AddComponent<TerrainModifier>().m_paintType = TerrainModifier.PaintType.Reset;
    }

    static readonly Color Leaves = new Color(0.25f, 0.45f, 0.2f), Bark = new Color(0.4f, 0.3f, 0.2f), Rock = new Color(0.5f, 0.5f, 0.5f);

    /// <summary>Trees and their logs, rocks, bushes, pickables and saplings.</summary>
    static void Nature()
    {
        foreach (var (tree, log, height, health) in new[] { ("Beech1", "Beech_log", 10f, 60f), ("Birch1", "Birch_log", 12f, 80f), ("FirTree", "FirTree_log", 11f, 60f), ("Pinetree_01", "PineTree_log", 14f, 80f) })
        {
            var l = Make(log, "static_solid", new Vector3(0.8f, 0.8f, 8f), Vector3.zero, Bark).AddComponent<TreeLog>();
            l.m_health = health;
            l.m_dropWhenDestroyed = new DropTable("Wood", 4, 6, 2);
            var t = Make(tree, "static_solid", new Vector3(0.8f, height, 0.8f), new Vector3(0f, height / 2f, 0f), Leaves);
            t.GetComponent<MeshFilter>().sharedMesh.bounds = new Bounds(new Vector3(0f, height / 2f, 0f), new Vector3(4f, height, 4f));
            var tb = t.AddComponent<TreeBase>();
            tb.m_health = health;
            tb.m_logPrefab = l.gameObject;
        }
        var r3 = Make("Rock_3", "static_solid", new Vector3(1.5f, 1.2f, 1.5f), new Vector3(0f, 0.6f, 0f), Rock).AddComponent<Destructible>();
        r3.m_rock = true;
        r3.m_health = 40f;
        r3.m_dropWhenDestroyed = new DropTable("Stone", 3, 5);
        var r7 = Make("Rock_7", "static_solid", new Vector3(2.5f, 2f, 2.5f), new Vector3(0f, 1f, 0f), Rock).AddComponent<MineRock>();
        r7.m_dropItems = new DropTable("Stone", 4, 6, 2);
        var r5 = Make("rock4_forest", "static_solid", new Vector3(3f, 3f, 3f), new Vector3(0f, 1.5f, 0f), Rock);
        Object.Destroy(r5.GetComponent<BoxCollider>());
        for (int i = 0; i < 4; i++)
        {
            var part = new GameObject("area" + i) { layer = r5.layer };
            part.transform.SetParent(r5.transform, false);
            part.transform.localPosition = new Vector3((i & 1) == 0 ? -0.75f : 0.75f, 0.75f + (i >> 1) * 1.5f, (i & 1) == 0 ? 0.4f : -0.4f);
            part.AddComponent<BoxCollider>().size = Vector3.one * 1.5f;
        }
        r5.AddComponent<MineRock5>().m_dropItems = new DropTable("Stone", 3, 4);
        var bush = Make("Bush01", "Default", new Vector3(1.2f, 1f, 1.2f), new Vector3(0f, 0.5f, 0f), Leaves).AddComponent<Destructible>();
        bush.m_dropWhenDestroyed = new DropTable("Wood", 1, 2);
        foreach (var (name, item, minutes) in new[] { ("RaspberryBush", "Raspberry", 20f), ("BlueberryBush", "Blueberries", 20f), ("Pickable_Mushroom", "Mushroom", 30f), ("Pickable_Flint", "Flint", 0f), ("Pickable_Carrot", "Carrot", 0f) })
        {
            bool small = !name.EndsWith("Bush");
            var p = Make(name, small ? "item" : "Default", small ? new Vector3(0.4f, 0.4f, 0.4f) : new Vector3(1.2f, 1f, 1.2f), new Vector3(0f, small ? 0.2f : 0.5f, 0f), Leaves);
            p.GetComponent<BoxCollider>().isTrigger = small;
            var pk = p.AddComponent<Pickable>();
            pk.m_itemPrefab = item;
            pk.m_respawnTimeMinutes = minutes;
        }
        foreach (var (name, grown, min, max, soil) in new[] { ("Beech_Sapling", "Beech1", 3000f, 5000f, false), ("sapling_carrot", "Pickable_Carrot", 4000f, 5000f, true) })
        {
            var s = Make(name, "Default", new Vector3(0.4f, 1f, 0.4f), new Vector3(0f, 0.5f, 0f), Leaves);
            s.GetComponent<BoxCollider>().isTrigger = true;
            var plant = s.AddComponent<Plant>();
            plant.m_growTime = min;
            plant.m_growTimeMax = max;
            plant.m_needCultivatedGround = soil;
            plant.m_grownPrefabs = new[] { Find(grown) };
        }
    }

    /// <summary>What grows in the world's zones, per zone and biome (ZoneSystem's m_vegetation).</summary>
    public static List<ZoneSystem.ZoneVegetation> Vegetation(ZNetScene scene)
    {
        var list = new List<ZoneSystem.ZoneVegetation>();
        void V(string name, float min, float max, B biome, float maxAlt = 1000f)
        {
            var p = scene.GetPrefab(name);
            if (p != null) list.Add(new ZoneSystem.ZoneVegetation { m_name = name, m_prefab = p, m_min = min, m_max = max, m_biome = biome, m_maxAltitude = maxAlt, m_scaleMin = 0.85f, m_scaleMax = 1.15f });
        }
        B land = (B)(-1) & ~B.Ocean;
        V("Beech1", 4f, 8f, B.Meadows);
        V("Birch1", 0f, 2f, B.Meadows | B.Plains);
        V("FirTree", 4f, 8f, B.BlackForest | B.Mountain);
        V("Pinetree_01", 2f, 5f, B.BlackForest | B.Swamp);
        V("Rock_3", 1f, 3f, land);
        V("Rock_7", 0f, 1f, land);
        V("rock4_forest", 0f, 1f, B.Meadows | B.BlackForest | B.Mountain);
        V("Bush01", 1f, 3f, B.Meadows | B.BlackForest | B.Plains);
        V("RaspberryBush", 1f, 3f, B.Meadows);
        V("BlueberryBush", 1f, 3f, B.BlackForest);
        V("Pickable_Mushroom", 0f, 2f, B.Meadows | B.BlackForest);
        V("Pickable_Flint", 0f, 2f, land, 4f);
        return list;
    }
}
