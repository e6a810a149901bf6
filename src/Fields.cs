using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>A farm's field: a square of crop spots the farmer plants, and the growth time of what grows there.</summary>
    public static class Fields
    {
        /// <summary>Distance between crop spots.</summary>
        public const float Spacing = 1.5f;

        /// <summary>Spots per side of a field.</summary>
        public static int PerSide(float size) => Mathf.Max(1, Mathf.FloorToInt(size / Spacing));

        /// <summary>The crop spots of a square field of the given size, centred at c and turned by rot, each once.</summary>
        public static List<Vector3> Spots(Vector3 c, Quaternion rot, float size)
        {
            int n = PerSide(size);
            float o = (n - 1) * Spacing / 2f;
            var res = new List<Vector3>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    var p = c + rot * new Vector3(i * Spacing - o, 0f, j * Spacing - o);
                    p.y = Util.Ground(p);
                    res.Add(p);
                }
            return res;
        }

        /// <summary>True when no crop, growing or ripe, stands on the spot.</summary>
        public static bool Free(Vector3 spot)
        {
            foreach (var c in Physics.OverlapSphere(spot, Spacing * 0.4f, -1, QueryTriggerInteraction.Collide))
                if (c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<Pickable>() != null) return false;
            return true;
        }

        /// <summary>Sows a crop on a spot; the plant belongs to the farm's group.</summary>
        public static void Plant(string crop, Vector3 spot, int group)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(crop) : null;
            if (prefab == null) { Plugin.Warn("Crop not found: " + crop); return; }
            var go = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            nv.GetZDO().Set("anno_field", true);
            nv.GetZDO().Set("anno_grp", group);
            Col.Stamp(nv);
            // The plant woke before it was marked, so it is tuned here.
            var p = go.GetComponent<global::Plant>();
            if (p != null) Tune(p);
        }

        /// <summary>
        /// Field crops ripen in the configured field time (shorter with crop rotation) on any
        /// ground; regrown saplings become trees in the configured tree time. Other plants keep the game's.
        /// </summary>
        public static void Tune(global::Plant p)
        {
            var nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            float t;
            if (nv.GetZDO().GetBool("anno_field", false)) t = Plugin.FieldGrow.Value * Tech.FieldMult;
            else if (nv.GetZDO().GetBool(Regrowth.Key, false)) t = Plugin.RegrowTime.Value;
            else return;
            p.m_growTime = p.m_growTimeMax = t;
            p.m_needCultivatedGround = false;
        }
    }
}
