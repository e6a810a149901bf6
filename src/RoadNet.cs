using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Which buildings reach a warehouse by road: a building is connected when a road cell within
    /// 10 m of it belongs to a road that passes within 10 m of a warehouse.
    /// </summary>
    public static class RoadNet
    {
        const float Reach = 10f;
        static readonly HashSet<Vector2Int> reached = new HashSet<Vector2Int>();
        static float t;

        /// <summary>Finds the road cells joined to a warehouse anew every two seconds.</summary>
        public static void Update(float dt)
        {
            t -= dt;
            if (t > 0f) return;
            t = 2f;
            var seeds = Ledger.Of(BType.Lager).Where(e => !Ruins.Is(e.Z)).SelectMany(e => Roads.Near(e.Pos, Reach)).ToList();
            reached.Clear();
            reached.UnionWith(Roads.Flood(seeds).Keys);
        }

        public static bool Connected(AnnoBuilding b) => Connected(b.Type, b.transform.position);

        public static bool Connected(Ledger.Entry e) => Connected(e.Def.Type, e.Pos);

        /// <summary>Warehouses are always connected, and every building is while roads are not required.</summary>
        static bool Connected(BType type, Vector3 p) =>
            !Plugin.RoadsRequired.Value || type == BType.Lager || Roads.Near(p, Reach).Any(reached.Contains);
    }
}
