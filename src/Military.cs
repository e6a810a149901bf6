using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Spearmen: trained at the barracks, led as squads, paid each minute.</summary>
    public static class Military
    {
        public const float TrainSeconds = 15f;
        /// <summary>A spearman's spear and shield, back in storage when he is dismissed.</summary>
        public static readonly Dictionary<string, int> Gear = new Dictionary<string, int> { { "SpearFlint", 1 }, { "ShieldWood", 1 } };
        public static Dictionary<string, int> TrainCost => Gear;

        /// <summary>Every soldier of the barracks or tower with this bid.</summary>
        public static List<Soldier> Squad(int bid) => Soldier.All.Where(s => s != null && s.Valid && s.HutBid == bid).ToList();

        /// <summary>Six spearmen, three more per level.</summary>
        public static int SquadMaxOf(AnnoBuilding b) => 6 + 3 * (Levels.Of(b) - 1);

        public static int Queue(AnnoBuilding b) => Scouts.Queue(b);

        static void SetQueue(AnnoBuilding b, int n)
        {
            if (b.NV.IsOwner()) b.NV.GetZDO().Set("anno_queue", Mathf.Max(0, n));
        }

        /// <summary>Queues a spearman, paid with his gear now; the reason it can't, or null.</summary>
        public static string Train(AnnoBuilding b)
        {
            if (Roster.Soldiers(b.Bid) + Queue(b) >= SquadMaxOf(b)) return "The squad is full (" + SquadMaxOf(b) + " Spearmen)";
            if (!DevTools.FreeBuild)
            {
                if (Economy.FreeWorkers(1) <= 0) return "No free Vikings – every Viking already has a job";
                if (!Economy.Has(TrainCost)) return "Missing: " + Defs.CostText(TrainCost);
                Economy.Spend(TrainCost);
            }
            b.NV.ClaimOwnership();
            SetQueue(b, Queue(b) + 1);
            return null;
        }

        /// <summary>The barracks' training, run by its building each frame.</summary>
        public static void TickBarracks(AnnoBuilding b, float dt)
        {
            int queued = Queue(b);
            if (queued <= 0) { b.ProdTimer = 0f; b.Status = "Ready"; return; }
            b.ProdTimer += dt * Levels.Mult(b);
            b.Status = "Training " + Mathf.RoundToInt(b.ProdTimer / TrainSeconds * 100f) + "%";
            if (b.ProdTimer < TrainSeconds) return;
            b.ProdTimer = 0f;
            SetQueue(b, queued - 1);
            var prefab = ZNetScene.instance.GetPrefab(Vikings.Prefab);
            if (prefab == null) return;
            var at = b.transform.position + b.transform.right * 2.5f;
            at.y = Util.Ground(at) + 0.3f;
            var go = Object.Instantiate(prefab, at, Quaternion.identity);
            ZDO z = go.GetComponent<ZNetView>().GetZDO();
            z.Set("anno_soldier", true);
            Col.Stamp(z);
            z.Set("anno_hbid", b.Bid);
            z.Set("anno_job", (int)Job.Soldier);
            z.Set("anno_tier", 2);
            Roster.NoteSoldier(b.Bid);
            if (go.GetComponent<Soldier>() == null) go.AddComponent<Soldier>();
            go.GetComponent<Soldier>().MoveTo(Rally(b));
            AnnoMode.Toast("A spearman is ready");
        }

        /// <summary>Where a barracks' soldiers gather: in front of it.</summary>
        public static Vector3 Rally(AnnoBuilding b) => b.transform.position + b.transform.forward * 6f;

        /// <summary>The i-th place of a formation of rows of four behind the point.</summary>
        public static Vector3 Slot(Vector3 c, int i)
        {
            var p = c + new Vector3((i % 4 - 1.5f) * 1.8f, 0f, -(i / 4) * 1.8f);
            p.y = AnnoWorld.Height(p);
            return p;
        }

        /// <summary>Sends soldiers in formation to a point, or all at one enemy. Campaigners keep to their army.</summary>
        public static void Order(List<Soldier> soldiers, Vector3 p, Character target = null)
        {
            int i = 0;
            foreach (var s in soldiers.Where(s => s != null && s.Valid && !s.OnExpedition))
                if (target != null) s.Attack(target);
                else s.MoveTo(Slot(p, i++));
        }

        /// <summary>Anything alive that is neither a player nor one of the colony's own units.</summary>
        public static bool Hostile(Character c)
        {
            if (c == null || c.IsDead() || c.IsPlayer()) return false;
            if (SiteUnit.Of(c) != null || c.GetComponent<Thief>() != null) return true;
            return !c.IsTamed() && c.GetComponent<Settler>() == null && c.GetComponent<Soldier>() == null
                && c.GetComponent<Scout>() == null && c.GetComponent<ForeignUnit>() == null;
        }

        /// <summary>A creature's plain name: a boss by his own, others without the game's name key.</summary>
        public static string NameOf(Character c)
        {
            if (c == null) return "";
            if (c.GetComponent<Thief>() != null) return "Thief";
            var u = SiteUnit.Of(c);
            var s = u != null && u.Boss ? Sites.Get(u.Site) : null;
            if (s != null) return BossAltar.Names[s.Boss];
            string n = c.m_name ?? "";
            if (n.StartsWith("$enemy_")) n = char.ToUpper(n[7]) + n.Substring(8);
            return n;
        }

        /// <summary>One coin per soldier and archer, taken with the taxes; the coins paid.</summary>
        public static int PayUpkeep()
        {
            int n = DevTools.FreeBuild ? 0 : Mathf.Min(Roster.SoldiersTotal, Economy.Count("Coins"));
            if (n > 0) Economy.Spend("Coins", n);
            return n;
        }
    }

    /// <summary>What a scout is told to do (Scouts.Order): wait at the lodge, explore, or look at a point.</summary>
    public static class ScoutState
    {
        public const int Home = Scout.Home, Explore = Scout.Auto, Investigate = Scout.Target;
    }
}
