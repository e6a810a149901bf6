using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The road grid: cells of 2 m, cell (i, j) centred at world (2i, 2j). Each road cell is a
    /// floor piece whose ZDO carries anno_road and its kind in anno_rk.
    /// </summary>
    public static class Roads
    {
        /// <summary>A road kind the road tab offers.</summary>
        public class RDef
        {
            public string Name, Desc;
            /// <summary>Item whose icon the card shows.</summary>
            public string Icon;
            /// <summary>Item a tile costs, or null for free.</summary>
            public string CostItem;
            public int CostPerTile;
            /// <summary>Filled between two corners instead of routed along a line.</summary>
            public bool Area;
            /// <summary>The piece laid on each cell.</summary>
            public string Prefab;
        }

        public static readonly RDef[] All =
        {
            new RDef { Name = "Plank Path", Icon = "Wood", CostItem = "Wood", CostPerTile = 1, Prefab = "wood_floor",
                Desc = "Boards laid on the ground. Cheap lanes that link houses and workshops to the warehouse." },
            new RDef { Name = "Stone Road", Icon = "Stone", CostItem = "Stone", CostPerTile = 2, Prefab = "stone_floor_2x2",
                Desc = "Flat stone slabs for the main streets." },
            new RDef { Name = "Stone Square", Icon = "Stone", CostItem = "Stone", CostPerTile = 2, Prefab = "stone_floor_2x2", Area = true,
                Desc = "Paves a whole square, for market places and yards." },
        };

        public const float Cell = 2f;

        /// <summary>The colony's road cells and their kinds, also those outside the loaded area.</summary>
        internal static readonly Dictionary<Vector2Int, int> grid = new Dictionary<Vector2Int, int>();
        static readonly Vector2Int[] Dirs = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
        static readonly FieldInfo objectsFld = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        static LineRenderer preview;
        static float restoreT;
        static ZNetScene scene;

        public static Vector2Int CellOf(Vector3 p) => new Vector2Int(Mathf.RoundToInt(p.x / Cell), Mathf.RoundToInt(p.z / Cell));

        /// <summary>The middle of a cell on the ground.</summary>
        public static Vector3 Pos(Vector2Int c)
        {
            var p = new Vector3(c.x * Cell, 0f, c.y * Cell);
            p.y = Util.Ground(p);
            return p;
        }

        /// <summary>The middle of the cell a point lies in.</summary>
        public static Vector3 Snap(Vector3 p) => Pos(CellOf(p));

        /// <summary>The cells from a to b: first along the longer axis, then around the corner.</summary>
        public static List<Vector3> Route(Vector3 a, Vector3 b)
        {
            Vector2Int c = CellOf(a), e = CellOf(b);
            bool xFirst = Mathf.Abs(e.x - c.x) >= Mathf.Abs(e.y - c.y);
            var res = new List<Vector3> { Pos(c) };
            while (c != e)
            {
                if (xFirst ? c.x != e.x : c.y == e.y) c.x += System.Math.Sign(e.x - c.x);
                else c.y += System.Math.Sign(e.y - c.y);
                res.Add(Pos(c));
            }
            return res;
        }

        /// <summary>Every cell of the rectangle with corners a and b.</summary>
        public static List<Vector3> AreaCells(Vector3 a, Vector3 b)
        {
            Vector2Int c = CellOf(a), e = CellOf(b);
            var res = new List<Vector3>();
            for (int x = Mathf.Min(c.x, e.x); x <= Mathf.Max(c.x, e.x); x++)
                for (int z = Mathf.Min(c.y, e.y); z <= Mathf.Max(c.y, e.y); z++)
                    res.Add(Pos(new Vector2Int(x, z)));
            return res;
        }

        /// <summary>What building the cells costs in the road's item; cells that already hold a road cost nothing.</summary>
        public static int Cost(RDef r, List<Vector3> cells) =>
            r.CostItem == null ? 0 : cells.Count(p => !grid.ContainsKey(CellOf(p))) * r.CostPerTile;

        /// <summary>What the new cells of a pasted layout cost, per item.</summary>
        public static Dictionary<string, int> CellCost(List<KeyValuePair<Vector2Int, int>> cells)
        {
            var res = new Dictionary<string, int>();
            foreach (var kv in cells)
            {
                var r = All[kv.Value];
                if (r.CostItem == null || grid.ContainsKey(kv.Key)) continue;
                res.TryGetValue(r.CostItem, out int n);
                res[r.CostItem] = n + r.CostPerTile;
            }
            return res;
        }

        /// <summary>Marks the cells on the ground: a line along a route, or the outline of an area or single cell.</summary>
        public static void Preview(List<Vector3> pts, bool area, bool ok = true)
        {
            if (preview == null) preview = GridOverlay.NewLine("AnnoRoadPreview", 1f);
            preview.gameObject.SetActive(true);
            preview.startColor = preview.endColor = ok ? new Color(0.95f, 0.85f, 0.45f, 0.6f) : new Color(1f, 0.3f, 0.25f, 0.6f);
            var line = new List<Vector3>();
            if (!area && pts.Count > 1)
            {
                preview.loop = false;
                preview.widthMultiplier = Cell * 0.8f;
                line.AddRange(pts.Select(p => p + Vector3.up * 0.15f));
            }
            else
            {
                // The outline runs along the outer cell borders, one metre past the cell middles.
                preview.loop = true;
                preview.widthMultiplier = 0.25f;
                float x0 = pts.Min(p => p.x) - 1f, x1 = pts.Max(p => p.x) + 1f, z0 = pts.Min(p => p.z) - 1f, z1 = pts.Max(p => p.z) + 1f;
                foreach (var c in new[] { new Vector3(x0, 0f, z0), new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1), new Vector3(x0, 0f, z1) })
                    line.Add(new Vector3(c.x, Util.Ground(c) + 0.15f, c.z));
            }
            preview.positionCount = line.Count;
            preview.SetPositions(line.ToArray());
        }

        public static void HidePreview()
        {
            if (preview != null) preview.gameObject.SetActive(false);
        }

        /// <summary>Lays the road on every cell that holds none yet.</summary>
        public static void Build(RDef r, List<Vector3> cells)
        {
            int kind = System.Array.IndexOf(All, r);
            foreach (var p in cells) Place(CellOf(p), kind);
        }

        /// <summary>Lays the cells of a pasted layout, each with its own kind.</summary>
        public static void BuildCells(List<KeyValuePair<Vector2Int, int>> cells)
        {
            foreach (var kv in cells) Place(kv.Key, kv.Value);
        }

        static void Place(Vector2Int c, int kind)
        {
            if (grid.ContainsKey(c) || kind < 0 || kind >= All.Length) return;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(All[kind].Prefab) : null;
            if (prefab == null) { Plugin.Warn("Road piece not found: " + All[kind].Prefab); return; }
            // A few centimetres up, so the tile and not the ground under it is what a click meets.
            var go = Object.Instantiate(prefab, Pos(c) + Vector3.up * 0.05f, Quaternion.identity);
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            nv.GetZDO().Set("anno_road", true);
            nv.GetZDO().Set("anno_rk", kind);
            Col.Stamp(nv);
            // The piece woke before it carried the flags, so the tile is attached here.
            RoadTile.Attach(go);
            TerrainTools.StripPaint(go);
        }

        /// <summary>Road cells and their kinds whose middles lie in the rectangle.</summary>
        public static List<KeyValuePair<Vector2Int, int>> CellsIn(float x0, float x1, float z0, float z1) =>
            grid.Where(kv => kv.Key.x * Cell >= x0 && kv.Key.x * Cell <= x1 && kv.Key.y * Cell >= z0 && kv.Key.y * Cell <= z1).ToList();

        /// <summary>The middles of all road cells, x and world z.</summary>
        public static IEnumerable<Vector2> AllCells() => grid.Keys.Select(c => new Vector2(c.x * Cell, c.y * Cell));

        public static bool IsRoadCell(Vector3 p) => grid.ContainsKey(CellOf(p));

        /// <summary>Road cells within r metres of a point, on the ground plane.</summary>
        internal static IEnumerable<Vector2Int> Near(Vector3 p, float r)
        {
            var c = CellOf(p);
            int n = Mathf.CeilToInt(r / Cell);
            for (int x = c.x - n; x <= c.x + n; x++)
                for (int z = c.y - n; z <= c.y + n; z++)
                {
                    var k = new Vector2Int(x, z);
                    if (grid.ContainsKey(k) && FlatSqrDist(k, p) <= r * r) yield return k;
                }
        }

        static float FlatSqrDist(Vector2Int k, Vector3 p) => (k.x * Cell - p.x) * (k.x * Cell - p.x) + (k.y * Cell - p.z) * (k.y * Cell - p.z);

        /// <summary>
        /// Walks the roads outward from the seeds, breadth first, until the goal is reached; each
        /// reached cell maps to the cell it was reached from, a seed to itself.
        /// </summary>
        internal static Dictionary<Vector2Int, Vector2Int> Flood(IEnumerable<Vector2Int> seeds, Vector2Int? goal = null)
        {
            var from = new Dictionary<Vector2Int, Vector2Int>();
            var open = new Queue<Vector2Int>();
            foreach (var s in seeds)
                if (grid.ContainsKey(s) && !from.ContainsKey(s)) { from[s] = s; open.Enqueue(s); }
            while (open.Count > 0)
            {
                var c = open.Dequeue();
                if (c == goal) break;
                foreach (var d in Dirs)
                {
                    var n = c + d;
                    if (grid.ContainsKey(n) && !from.ContainsKey(n)) { from[n] = c; open.Enqueue(n); }
                }
            }
            return from;
        }

        /// <summary>
        /// The shortest way along roads from the road cell nearest to one point to the one nearest
        /// to the other, as cell middles; null when either has no road within 16 m or no road joins them.
        /// </summary>
        public static List<Vector3> FindPath(Vector3 from, Vector3 to)
        {
            const float reach = 16f;
            var start = Near(from, reach).OrderBy(k => FlatSqrDist(k, from)).Take(1).ToList();
            var end = Near(to, reach).OrderBy(k => FlatSqrDist(k, to)).Take(1).ToList();
            if (start.Count == 0 || end.Count == 0) return null;
            var prev = Flood(start, end[0]);
            if (!prev.ContainsKey(end[0])) return null;
            var path = new List<Vector3>();
            for (var c = end[0]; ; c = prev[c])
            {
                path.Add(Pos(c));
                if (prev[c] == c) break;
            }
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Reads the grid anew from the saved road pieces of this colony, loaded or not: at once
        /// in a new world, then every 30 s.
        /// </summary>
        public static void RestoreTick(float dt)
        {
            if (scene != ZNetScene.instance) { scene = ZNetScene.instance; restoreT = 0f; }
            restoreT -= dt;
            if (restoreT > 0f) return;
            restoreT = 30f;
            var objs = ZDOMan.instance != null ? objectsFld.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO> : null;
            if (objs == null) { restoreT = 1f; return; }
            grid.Clear();
            foreach (var z in objs.Values)
                if (z.IsValid() && z.GetBool("anno_road", false) && Col.Mine(z))
                    grid[CellOf(z.GetPosition())] = Mathf.Clamp(z.GetInt("anno_rk", 0), 0, All.Length - 1);
        }
    }
}
