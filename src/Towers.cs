/*
 * Runs watchtowers. On each tick a tower recruits archers until it has Archers of them, paying
 * ArcherCost and needing a free tier-1 worker, and spawns each archer as a networked Viking on a
 * post at the back of the platform. Target and Nearest pick what the archers shoot: hostile
 * characters chosen by their AI state, the nearest one within range on the ground plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Wachtürme: 2 Bogenschützen auf der Plattform, schießen auf alles Feindliche in
    /// ihrer Reichweite, Nachschub aus dem Warenlager.</summary>
    public static class Towers
    {
        /// <summary>
        /// ForeignUnit reads the same archer key and lets it override the soldier flag.
        /// </summary>
        public const string ArcherKey = "anno_archer";   // Bogenschuetze am Turm: nicht als Soldat benutzen
        public const string PostKey = "anno_post";       // sein Posten (ZDO-Vector3), wie beim Soldaten
        public const int Archers = 2;
        public const float Range = 45f;                      // Bogenschuss
        public const float RecruitSeconds = 12f;             // bis neuer Bogenschuetze kommt
        public static readonly Dictionary<string, int> ArcherCost =
            new Dictionary<string, int> { { "Wood", 5 }, { "Coins", 5 } };

        /// <summary>Posten der Bogenschuetzen: hinten auf der Plattform.</summary>
        public static Vector3 Post(AnnoBuilding b, int i)
        {
            Transform t = b.transform;
            // Post 0 sits 2.25 m and post 1 0.65 m left of center, both 2.35 m behind and 0.08 m
            // up, turned with the building's rotation.
            return t.position + t.rotation * new Vector3(i == 0 ? -2.25f : -0.65f, 0.08f, -2.35f);
        }

        /// <summary>Turm auffüllen [dt = Sekunden].</summary>
        public static void Tick(AnnoBuilding b, float dt)
        {
            // Counts this building's soldiers; at two, recruiting stops and progress resets.
            int have = Roster.Soldiers(b.Bid);
            if (have >= Archers) { b.Status = "On watch"; b.ProdTimer = 0f; return; }
            // A free worker is checked first, then the cost; progress advances only when both
            // pass, and FreeBuild skips both checks.
            if (!DevTools.FreeBuild && Economy.FreeWorkers(1) <= 0) { b.Status = "No free Vikings for the archers"; return; }
            if (!DevTools.FreeBuild && !Economy.Has(ArcherCost)) { b.Status = "Missing " + Defs.CostText(ArcherCost) + " for an archer"; return; }
            // Example: with dt 0.5, progress reaches RecruitSeconds after 24 ticks, and the status
            // shows 50% at 6 s.
            b.ProdTimer += dt;
            b.Status = "Recruiting an archer " + Mathf.RoundToInt(b.ProdTimer / RecruitSeconds * 100f) + "%";
            if (b.ProdTimer < RecruitSeconds) return;
            b.ProdTimer = 0f;
            // The cost is paid only when the timer completes, not when recruiting starts.
            if (!DevTools.FreeBuild) Economy.Spend(ArcherCost);
            // Spawn errors are logged; the timer is already reset, so the next try takes another
            // full 12 s.
            try { Spawn(b, have); } catch (Exception e) { Plugin.Warn("Archer spawn: " + e); }
        }

        private static void Spawn(AnnoBuilding b, int index)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("AnnoViking") : null;
            if (prefab == null) return;
            List<Vector3> taken = Military.Squad(b.Bid).Select(s => s.transform.position).ToList();
            Vector3 pos = Post(b, 0);
            // Post 0 is used unless a squad member stands within 0.8 m of it, in which case post 1
            // is used.
            if (taken.Any(p => (p - pos).magnitude < 0.8f)) pos = Post(b, 1);
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, b.transform.rotation);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            z.Set("anno_soldier", true);
            // Stamp writes nothing on the host, leaving the archer in colony 0.
            Col.Stamp(z);
            z.Set("anno_hbid", b.Bid);
            z.Set("anno_job", (int)Job.Archer);
            z.Set("anno_tier", 2);
            z.Set(ArcherKey, true);
            z.Set(PostKey, pos);
            // Tells the roster about the new soldier right away.
            Roster.NoteSoldier(b.Bid);
            Soldier s = go.GetComponent<Soldier>();
            if (s == null) s = go.AddComponent<Soldier>();
            s.MakeArcher(pos);
            Vikings.Outfit(s.Hum, nv, Job.Archer);
            s.HutBid = b.Bid;
            AnnoMode.Toast("An archer climbs the watchtower");
        }

        /// <summary>Was der Bogenschütze unter Beschuss nimmt: Angreifer und alles Feindliche, das auf Spieler,
        /// Siedler oder Krieger losgeht. Tiere und Passive werden verschont.</summary>
        public static bool Target(Character c)
        {
            // Non-hostile characters are never shot, attackers and thieves always are, and animals
            // never are.
            if (!Military.Hostile(c)) return false;
            if (SiteUnit.Of(c) != null || c.GetComponent<Thief>() != null) return true;   // Angreifer, keine Spielfiguren
            BaseAI ai = c.GetBaseAI();
            if (ai is AnimalAI) return false;                       // Hirsch, Keiler, Herde: kein Überfall
            MonsterAI m = ai as MonsterAI;
            if (m == null) return true;
            // Monsters that hunt players, or that target a player, soldier or settler right now,
            // are shot.
            if (m.m_enableHuntPlayer) return true;
            Character tgt = m.GetTargetCreature();
            if (tgt != null && (tgt.IsPlayer() || Soldier.Bodies.Contains(tgt) || tgt.GetComponent<Settler>() != null))
                return true;
            // Other passive, provokable or tameable monsters are spared until they pick such a
            // target; any hostile monster left after these checks is shot.
            if (m.m_passiveAggresive || m.IsAggravatable() || c.GetComponent<Tameable>() != null) return false;
            return true;
        }

        /// <summary>Nächstes schießwürdiges Wesen im Umkreis, bis zu <paramref name="range" />.</summary>
        public static Character Nearest(Vector3 p, float range)
        {
            Character best = null;
            // Only characters strictly closer than range count, measured without height; on equal
            // distance the first one found wins, and null means nothing is in range.
            float bd = range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Target(c)) continue;
                Vector3 v = c.transform.position - p; v.y = 0f;
                float d = v.magnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }
    }
}
