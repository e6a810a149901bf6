using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The ships as the world shows them: a model for each own ship in a loaded zone, following
    /// its record, and the positions of all ships for the maps.
    /// </summary>
    public static class ShipViews
    {
        /// <summary>"own:" + id for the colony's ships, "mp:" + ZDO id for the last known place of
        /// the other ships sailing in the world.</summary>
        public static readonly Dictionary<string, Vector3> Positions = new Dictionary<string, Vector3>();
        static readonly Dictionary<int, GameObject> models = new Dictionary<int, GameObject>();
        static float scanT;

        public static void Update()
        {
            foreach (var id in models.Keys.Where(i => Ships.Get(i) == null).ToList())
            {
                if (models[id] != null) Object.Destroy(models[id]);
                models.Remove(id);
                Positions.Remove("own:" + id);
            }
            foreach (var s in Ships.All)
            {
                var k = Ships.Kind(s.Kind);
                var p = new Vector3(s.X, AnnoWorld.Water + k.YOff, s.Z);
                Positions["own:" + s.Id] = p;
                models.TryGetValue(s.Id, out var go);
                if (!AnnoWorld.Live(p))
                {
                    if (go != null) Object.Destroy(go);
                    models.Remove(s.Id);
                    continue;
                }
                if (go == null) go = models[s.Id] = Model(k.Prefab);
                if (go == null) continue;
                go.transform.position = p;
                go.transform.rotation = Quaternion.Euler(0f, s.Yaw, 0f);
            }
            if ((scanT -= Time.deltaTime) > 0f) return;
            scanT = 2f;
            // Own models never join the network, so only the game's real ships have a valid view.
            foreach (var sh in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
            {
                var nv = sh.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) Positions["mp:" + nv.GetZDO().m_uid] = sh.transform.position;
            }
        }

        /// <summary>The own ship whose model is nearest the mouse within the given pixels, as
        /// "own:" + id, or null.</summary>
        public static string Pick(Camera cam, Vector2 mouse, float pixels)
        {
            string hit = null;
            foreach (var kv in models)
            {
                if (kv.Value == null) continue;
                var sp = cam.WorldToScreenPoint(kv.Value.transform.position);
                float d = Vector2.Distance(new Vector2(sp.x, sp.y), mouse);
                if (sp.z <= 0f || d >= pixels) continue;
                pixels = d;
                hit = "own:" + kv.Key;
            }
            return hit;
        }

        /// <summary>The prefab's look without its logic, made opaque again.</summary>
        static GameObject Model(string prefab)
        {
            var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (src == null) return null;
            var go = AnnoMode.MakeGhost(src);
            go.name = "AnnoShip";
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.materials)
                {
                    if (!m.HasProperty("_Color")) continue;
                    var c = m.color;
                    c.a = 1f;
                    m.color = c;
                }
            return go;
        }
    }
}
