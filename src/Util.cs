/*
 * Shared helpers: claiming network ownership of objects whose owner is gone, building a shortened
 * hierarchy path string, looking up ground height with a raycast fallback and a cached layer mask,
 * and stripping the suffix from prefab instance names.
 */
using UnityEngine;

namespace ValheimAnno
{
    public static class Util
    {
        /// <summary>Claims a ZNetView for the local peer when its owner left the game.</summary>
        public static bool OwnIfOrphan(ZNetView nv)
        {
            // An invalid view is never claimed, and a view the local peer already owns returns
            // true.
            if (nv == null || !nv.IsValid()) return false;
            if (nv.IsOwner()) return true;
            long owner = nv.GetZDO().GetOwner();
            try
            {
                // Ownership is left alone only while the owner is a connected peer; owner 0, an
                // unknown peer or an exception in the lookup all lead to claiming it.
                if (owner != 0 && ZNet.instance != null && ZNet.instance.GetPeer(owner) != null)
                    return false;
            }
            catch { }
            nv.ClaimOwnership();
            return nv.IsOwner();
        }

        public static string Path(Transform t)
        {
            string p = t.name;
            for (var a = t.parent; a != null; a = a.parent) p = a.name + "/" + p;
            // Paths longer than 90 characters keep their last 87 characters behind "...", for
            // exactly 90 in total.
            return p.Length > 90 ? "..." + p.Substring(p.Length - 87) : p;
        }

        public static float Ground(Vector3 p)
        {
            // The zone system is tried first; the raycast starts 500 above the point and reaches
            // 1000 down, and if both fail the point's own y is returned.
            try { if (ZoneSystem.instance != null) return ZoneSystem.instance.GetGroundHeight(p); } catch { }
            if (Physics.Raycast(p + Vector3.up * 500f, Vector3.down, out var h, 1000f, GroundMask))
                return h.point.y;
            return p.y;
        }

        public static int GroundMask
        {
            get
            {
                if (groundMask == 0)
                {
                    groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece");
                    // If none of the named layers exist, the mask becomes -1, which hits every
                    // layer; this also stops the lookup from repeating.
                    if (groundMask == 0) groundMask = -1;
                }
                return groundMask;
            }
        }

        static int groundMask;

        public static string PrefabName(GameObject go)
        {
            string n = go.name;
            int i = n.IndexOf('(');
            // Cuts at the first parenthesis, so "Beech1(Clone)" becomes "Beech1"; a name that
            // starts with "(" is kept whole.
            if (i > 0) n = n.Substring(0, i);
            return n.Trim();
        }
    }
}
