using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The shore for coastal buildings (harbour, shipyard, fisher): which way the sea lies, how long a
    /// jetty must be to reach deep water, and how much water lies between two places.</summary>
    public static class Coast
    {
        /// <summary>The longest jetty built, in metres past the building's front.</summary>
        public const float MaxJetty = 30f;
        /// <summary>How far a port is looked for around a site.</summary>
        const float PortReach = 150f;
        const string DockPiece = "wood_floor";

        public static bool Is(BDef def) => def != null && def.Coastal;

        /// <summary>Water deep enough for the building's boats: a fisher's rowing boat needs less.</summary>
        static float Depth(BDef def) => def.Type == BType.Fischer ? 1f : 2f;

        static bool Deep(Vector3 p, float depth) => AnnoWorld.Height(p) < AnnoWorld.Water - depth;

        /// <summary>The jetty length from the building's front to deep water along its yaw; 0 when none is in reach.</summary>
        public static float Jetty(Vector3 p, float yaw, Blueprint plan, BDef def)
        {
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            for (float d = plan.HalfD; d <= plan.HalfD + MaxJetty; d += 1f)
                if (Deep(p + dir * d, Depth(def))) return d + 2f - (plan.HalfD - 1f);
            return 0f;
        }

        /// <summary>Turns a coastal building so its back (+z) faces the nearest deep water: 16 headings, or the 4
        /// of the grid. False with the reason when it stands in the water or no deep water is in reach.</summary>
        public static bool Find(Vector3 p, Blueprint plan, BDef def, bool grid, out float yaw, out float len, out string why)
        {
            yaw = 0f;
            len = 0f;
            why = null;
            if (AnnoWorld.Height(p) < AnnoWorld.Water)
            {
                why = def.Name + " must stand on the shore, not in the water";
                return false;
            }
            int n = grid ? 4 : 16;
            for (int i = 0; i < n; i++)
            {
                float l = Jetty(p, i * 360f / n, plan, def);
                if (l > 0f && (len == 0f || l < len)) { len = l; yaw = i * 360f / n; }
            }
            if (len > 0f) return true;
            why = def.Name + " must be built at the coast – no deep water within " + Mathf.RoundToInt(MaxJetty) + " m";
            return false;
        }

        /// <summary>Floor height of a coastal building: the ground under it, but never below the water.</summary>
        public static float Height(Vector3 p, Quaternion rot, Blueprint plan) =>
            Mathf.Max(HouseGen.TargetHeight(p, rot, plan), AnnoWorld.Water + 0.5f);

        /// <summary>The plan with a jetty of len metres out of its back, two planks wide (one for a fisher).</summary>
        public static Blueprint WithDock(Blueprint plan, BDef def, float len)
        {
            var bp = new Blueprint { Type = plan.Type, HalfW = plan.HalfW, HalfD = plan.HalfD };
            bp.Parts.AddRange(plan.Parts);
            int across = def.Type == BType.Fischer ? 1 : 2;
            for (float z = plan.HalfD; z - 1f < plan.HalfD - 1f + len; z += 2f)
                for (int i = 0; i < across; i++)
                    bp.Parts.Add(new BPPart { Prefab = DockPiece, Pos = new Vector3((2 * i + 1 - across), 0f, z), Rot = Quaternion.identity });
            return bp;
        }

        /// <summary>A landing place for ships near a site: the nearest deep water within reach.</summary>
        public static bool Port(SiteData s, out Vector3 port)
        {
            Vector3 c = Sites.Pos(s);
            for (float r = 10f; r <= PortReach; r += 10f)
                for (int i = 0; i < 16; i++)
                {
                    port = c + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * r;
                    if (Deep(port, 2f)) return true;
                }
            port = c;
            return false;
        }

        /// <summary>Metres of water on the straight line between two places, sampled every 4 m.</summary>
        public static float WaterOnLine(Vector3 a, Vector3 b)
        {
            float dist = Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));
            int n = Mathf.Max(1, Mathf.CeilToInt(dist / 4f));
            float wet = 0f;
            for (int i = 0; i < n; i++)
                if (AnnoWorld.Height(Vector3.Lerp(a, b, (i + 0.5f) / n)) < AnnoWorld.Water) wet += dist / n;
            return wet;
        }

        /// <summary>Length of a route on the map.</summary>
        public static float Length(List<Vector2> pts)
        {
            float l = 0f;
            for (int i = 1; i < pts.Count; i++) l += Vector2.Distance(pts[i - 1], pts[i]);
            return l;
        }
    }
}
