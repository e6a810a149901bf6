using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>A creature of a site (ZDO anno_site): a camp's guard, a boss, or a raider (anno_raid).</summary>
    public class SiteUnit : MonoBehaviour
    {
        public static readonly List<SiteUnit> All = new List<SiteUnit>();
        public int Site, Raid;
        public bool Boss;
        public string Prefab;
        ZNetView nv;
        float t;

        public static SiteUnit Of(Character c) => c != null ? c.GetComponent<SiteUnit>() : null;

        void Awake()
        {
            nv = GetComponent<ZNetView>();
            ZDO z = nv.GetZDO();
            Site = z.GetInt("anno_site", 0);
            Raid = z.GetInt("anno_raid", 0);
            Boss = z.GetBool("anno_boss", false);
            Prefab = Util.PrefabName(gameObject);
            var c = GetComponent<Character>();
            // Clan warriors are Vikings like ours and the Dvergr their kin: here both fight on the monsters' side.
            if (c != null && (Prefab == Vikings.Prefab || Prefab == "Dverger")) c.m_faction = Character.Faction.ForestMonsters;
            if (c is Humanoid h && Prefab == Vikings.Prefab)
            {
                h.m_name = "Warrior";
                Vikings.Outfit(h, nv, Job.SoldierDef);
            }
            // The boss waits at his fire until his guards are dead.
            if (Boss && Sites.Guards(Sites.Get(Site)) > 0) gameObject.AddComponent<Idler>();
        }

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>Raiders of a raid that is over leave the world.</summary>
        void Update()
        {
            if ((t -= Time.deltaTime) > 0f) return;
            t = 2f;
            if (Raid != 0 && Expeditions.Get(Raid) == null && nv.IsOwner()) ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>Puts a site's creature into the world; raid is the raid it belongs to, or 0.</summary>
        public static GameObject Spawn(string prefab, Vector3 at, int site, int raid, bool boss)
        {
            var pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pre == null) return null;
            at.y = Util.Ground(at) + 0.3f;
            var go = Object.Instantiate(pre, at, Quaternion.identity);
            var z = go.GetComponent<ZNetView>()?.GetZDO();
            if (z == null) return go;
            z.Set("anno_site", site);
            z.Set("anno_raid", raid);
            z.Set("anno_boss", boss);
            go.AddComponent<SiteUnit>();
            return go;
        }
    }

    /// <summary>A unit that stands still: its AI is skipped, and it is kept on its spot.</summary>
    public class Idler : MonoBehaviour
    {
        Vector3 spot;

        void Awake() => spot = transform.position;

        void Update()
        {
            if ((transform.position - spot).sqrMagnitude > 1f) Expeditions.MoveBody(gameObject, spot);
        }
    }

    /// <summary>Bosses in guarded camps (config BossLager): the camp's units and pieces.</summary>
    public static class BossCamp
    {
        public static bool IsSitePiece(ZNetView nv) => nv != null && nv.IsValid() && nv.GetZDO().GetInt("anno_site", 0) != 0;

        /// <summary>A camp's piece can't be taken down with the hammer.</summary>
        public static void Prepare(GameObject go)
        {
            var p = go.GetComponent<Piece>();
            if (p != null) p.m_canBeRemoved = false;
        }

        /// <summary>Raises the site's camp where it stands: the garrison around a fire and stakes,
        /// and the boss of a boss camp in the middle.</summary>
        public static void Raise(SiteData s)
        {
            s.Spawned = true;
            Vector3 c = Sites.Pos(s);
            int i = 0;
            foreach (var kv in s.Garrison)
                for (int n = 0; n < kv.V; n++) SiteUnit.Spawn(kv.K, Ring(c, 9f, i++), s.Id, 0, false);
            if (s.Kind == 0 && !s.Defeated) SiteUnit.Spawn(Sites.BossPrefabs[s.Boss], c, s.Id, 0, true);
            Piece("fire_pit", c + new Vector3(0f, 0f, 4f), s.Id);
            for (int k = 0; k < 8; k++) Piece("piece_sharpstakes", Ring(c, 16f, k * 2), s.Id);
        }

        static Vector3 Ring(Vector3 c, float r, int i) => c + new Vector3(Mathf.Cos(i * 0.4f), 0f, Mathf.Sin(i * 0.4f)) * r;

        static void Piece(string prefab, Vector3 at, int site)
        {
            var pre = ZNetScene.instance.GetPrefab(prefab);
            if (pre == null) return;
            at.y = Util.Ground(at);
            var go = Object.Instantiate(pre, at, Quaternion.identity);
            go.GetComponent<ZNetView>()?.GetZDO()?.Set("anno_site", site);
            Prepare(go);
        }
    }

    /// <summary>The bosses by index, the hint to the next one, and their deaths read from the world's keys.</summary>
    public static class BossAltar
    {
        public static readonly string[] Names = { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };
        static float t;

        public static string Hint()
        {
            int next = Ages.Current;
            string who = Names[next];
            if (!Plugin.BossCamps.Value) return "Next: summon " + who + " at his altar.";
            var s = Sites.All.FirstOrDefault(x => x.Kind == 0 && x.Boss == next);
            if (s != null && s.Defeated) return "Every boss is defeated.";
            if (s == null || !s.Discovered) return "Next: find " + who + "'s camp. Send scouts into the fog.";
            return "Next: " + who + "'s camp to the " + Raids.Compass(Sites.Pos(s), AnnoWorld.Home) + ". Kill his guards, then him.";
        }

        /// <summary>A boss slain any other way (the world key is set) counts as beaten too.</summary>
        public static void Update(float dt)
        {
            if ((t -= dt) > 0f) return;
            t = 2f;
            foreach (var s in Sites.All.Where(x => x.Kind == 0 && !x.Defeated && x.Boss + 1 < Ages.Keys.Length).ToList())
                if (Defs.GlobalKey(Ages.Keys[s.Boss + 1])) Sites.Beaten(s);
        }
    }

    /// <summary>Asks the game where a boss's location is; the answer makes his camp a site.</summary>
    public static class LocQuery
    {
        static readonly string[] Locations = { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation" };

        public static void Ask(int boss, Vector3 near)
        {
            if (Game.instance != null) Game.instance.DiscoverClosestLocation(Locations[boss], near, BossAltar.Names[boss], 0, false);
        }

        /// <summary>Postfix of Game.RPC_DiscoverLocationResponse: the pin name tells the boss.</summary>
        public static void OnResponse(string pinName, Vector3 pos) => Sites.OnBossFound(System.Array.IndexOf(BossAltar.Names, pinName), pos);
    }

    /// <summary>How a clan's village looks, for its dossier.</summary>
    public static class Villages
    {
        static readonly string[] Materials = { "wood", "wood", "wood and stone", "stone" };

        public static string Summary(SiteData s) =>
            Mathf.Max(2, s.Pop / 5) + " houses" + (s.Tier >= 3 ? ", a great hall" : s.Tier >= 2 ? ", a longhouse" : "")
            + " built of " + Materials[Mathf.Clamp(s.Style, 0, Materials.Length - 1)];
    }
}
