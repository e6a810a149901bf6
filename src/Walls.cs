using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Palisades, walls and gates set piece by piece along a dragged line; each piece's ZDO names its kind in anno_wall.</summary>
    public static class Walls
    {
        /// <summary>A wall kit of the military tray.</summary>
        public class WDef
        {
            public string Name, Desc;
            /// <summary>The piece built, also its icon.</summary>
            public string Icon;
            /// <summary>Length of one piece along the line.</summary>
            public float Seg;
            /// <summary>Height of the piece's pivot above the ground.</summary>
            public float Lift;
            /// <summary>A single piece, placed where the line starts.</summary>
            public bool Gate;
            /// <summary>What one piece costs.</summary>
            public Dictionary<string, int> Cost;
            /// <summary>The age that unlocks it.</summary>
            public int Age;
        }

        public static readonly WDef[] All =
        {
            new WDef { Name = "Palisade", Icon = "stake_wall", Seg = 2f, Cost = new Dictionary<string, int> { { "Wood", 4 } },
                Desc = "Sharpened logs that keep raiders and wolves out of the settlement." },
            new WDef { Name = "Palisade Gate", Icon = "wood_gate", Seg = 3f, Gate = true, Cost = new Dictionary<string, int> { { "Wood", 10 } },
                Desc = "A wooden gate that lets your people through the palisade." },
            new WDef { Name = "Stone Wall", Icon = "stone_wall_2x1", Seg = 2f, Lift = 0.5f, Age = 2, Cost = new Dictionary<string, int> { { "Stone", 6 } },
                Desc = "A wall of cut stone that fire and axes can't break easily." },
        };

        public static bool Unlocked(WDef d) => DevTools.AllTiers || Ages.Current >= d.Age;

        /// <summary>
        /// The pieces from a towards b, each a pose at its middle with its right side along the
        /// line: as many whole pieces as fit best, at least one; a gate is one piece centred on a.
        /// </summary>
        public static List<Pose> Line(WDef d, Vector3 a, Vector3 b)
        {
            var dir = b - a;
            dir.y = 0f;
            float len = dir.magnitude;
            dir = len < 0.01f ? Vector3.right : dir * (1f / len);
            var rot = Quaternion.Euler(0f, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg - 90f, 0f);
            int n = d.Gate ? 1 : Mathf.Max(1, Mathf.RoundToInt(len / d.Seg));
            var res = new List<Pose>();
            for (int i = 0; i < n; i++)
            {
                var p = d.Gate ? a : a + dir * (d.Seg * (i + 0.5f));
                p.y = Util.Ground(p) + d.Lift;
                res.Add(new Pose(p, rot));
            }
            return res;
        }

        public static Dictionary<string, int> Cost(WDef d, int pieces) => d.Cost.ToDictionary(kv => kv.Key, kv => kv.Value * pieces);

        /// <summary>Sets a piece on every pose; returns how many were built.</summary>
        public static int Build(WDef d, List<Pose> segs)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.Icon) : null;
            if (prefab == null) { Plugin.Warn("Wall piece not found: " + d.Icon); return 0; }
            int kind = System.Array.IndexOf(All, d) + 1, n = 0;
            foreach (var s in segs)
            {
                var nv = Object.Instantiate(prefab, s.position, s.rotation).GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                nv.GetZDO().Set("anno_wall", kind);
                Col.Stamp(nv);
                n++;
            }
            return n;
        }

        static WDef Of(GameObject go)
        {
            var nv = go != null ? go.GetComponentInParent<ZNetView>() : null;
            int k = nv != null && nv.IsValid() ? nv.GetZDO().GetInt("anno_wall", 0) : 0;
            return k > 0 && k <= All.Length ? All[k - 1] : null;
        }

        public static bool IsWall(GameObject go) => Of(go) != null;

        /// <summary>Tears down a wall piece and gives half its cost back.</summary>
        public static void Remove(GameObject go)
        {
            var d = Of(go);
            if (d == null) return;
            foreach (var kv in d.Cost) Economy.Add(kv.Key, kv.Value / 2);
            var nv = go.GetComponentInParent<ZNetView>();
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(nv.gameObject);
        }
    }
}
