using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The warehouse stock all warehouses share (AnnoWorld.Data.Store), residents and workforce.</summary>
    public static class Economy
    {
        /// <summary>Room for each good that a warehouse and a storage building give.</summary>
        const int PerWarehouse = 200, PerStorage = 100;
        static float absorbT;

        static KV Slot(string item) => AnnoWorld.Data.Store.FirstOrDefault(k => k.K == item);

        public static int Count(string item) => Slot(item)?.V ?? 0;

        public static int CountAny(string[] items) => items.Sum(Count);

        public static bool Has(Dictionary<string, int> cost) => cost.All(kv => Count(kv.Key) >= kv.Value);

        /// <summary>The shortfall of a cost per item, e.g. cost 10 Wood with 4 in stock gives "6 Wood"; items
        /// already covered are left out.</summary>
        public static string Missing(Dictionary<string, int> cost) =>
            string.Join(", ", cost.Where(kv => Count(kv.Key) < kv.Value).Select(kv => (kv.Value - Count(kv.Key)) + " " + Defs.Nice(kv.Key)));

        public static bool Has(List<Need> needs, int units) => needs.All(n => CountAny(n.Items) >= n.Amount * units);

        /// <summary>Takes up to n of an item; returns how many were taken.</summary>
        public static int Spend(string item, int n)
        {
            var s = Slot(item);
            if (s == null || n <= 0) return 0;
            int take = Mathf.Min(n, s.V);
            s.V -= take;
            return take;
        }

        public static void Spend(Dictionary<string, int> cost)
        {
            foreach (var kv in cost) Spend(kv.Key, kv.Value);
        }

        /// <summary>Spends each need for the units; goods that workshops need are taken last.</summary>
        public static void Spend(List<Need> needs, int units)
        {
            foreach (var n in needs)
            {
                int left = n.Amount * units;
                foreach (var item in n.Items.OrderBy(IsInput))
                    if (left > 0) left -= Spend(item, left);
            }
        }

        /// <summary>True when a workshop uses the good as an input.</summary>
        public static bool IsInput(string item) => Defs.All.Any(d => d.Seconds > 0 && d.In.Any(n => n.Items.Contains(item)));

        /// <summary>Room for a good in all warehouses together; coins have no limit.</summary>
        public static int Cap(string item)
        {
            if (item == "Coins") return int.MaxValue;
            int lager = 0, storage = 0;
            foreach (var e in Ledger.Buildings)
            {
                if (Ruins.Is(e.Z)) continue;
                if (e.Def.Type == BType.Lager) lager++;
                else if (e.Def.Type == BType.Speicher) storage++;
            }
            return lager == 0 ? 0 : lager * PerWarehouse + storage * PerStorage;
        }

        /// <summary>Stores n of a good; returns what did not fit.</summary>
        public static int Add(string item, int n)
        {
            if (n <= 0) return 0;
            var s = Slot(item);
            int room = Mathf.Max(0, Cap(item) - (s?.V ?? 0));
            int put = Mathf.Min(n, room);
            if (put > 0)
            {
                if (s == null) AnnoWorld.Data.Store.Add(s = new KV(item, 0));
                s.V += put;
            }
            return n - put;
        }

        /// <summary>Delivers goods at a place: into the stock when a warehouse is there to take them.</summary>
        public static int Add(string item, int n, Vector3 at) => NearestLager(at) != null ? Add(item, n) : n;

        public static bool HasWarehouse => Ledger.Of(BType.Lager).Any(e => !Ruins.Is(e.Z));

        /// <summary>The colony's finished buildings of a type in the loaded world.</summary>
        public static List<AnnoBuilding> Of(BType t) => AnnoBuilding.All.Where(b => b != null && b.Valid && b.Type == t).ToList();

        public static AnnoBuilding NearestLager(Vector3 p) =>
            Of(BType.Lager).Where(b => b.Done && !Ruins.Is(b))
                .OrderBy(b => (b.transform.position - p).sqrMagnitude).FirstOrDefault();

        /// <summary>What placing the building costs; nothing with free building on.</summary>
        public static Dictionary<string, int> CostOf(BDef d)
        {
            if (DevTools.FreeBuild) return new Dictionary<string, int>();
            if (d.Import != null) return new Dictionary<string, int> { { "Wood", d.Import.Cost } };
            return new Dictionary<string, int>(d.Cost);
        }

        public static int Population(int tier) => Ledger.Houses(tier).Sum(h => h.Residents);

        public static int Capacity(int tier) => Ledger.Houses(tier).Sum(h => h.Def.Capacity);

        /// <summary>Residents of a tier without a job: workplaces held, and for tier 1 soldiers and scouts, are taken.</summary>
        public static int FreeWorkers(int tier)
        {
            int jobs = Ledger.Buildings.Count(e => e.Def.Job != Job.None && e.Def.WorkerTier == tier && e.HasWorker);
            if (tier == 1) jobs += Roster.SoldiersTotal + Roster.ScoutsTotal;
            return Population(tier) - jobs;
        }

        /// <summary>Moves what was put into a warehouse's chests into the stock, every two seconds.</summary>
        public static void AbsorbChests(float dt)
        {
            absorbT += dt;
            if (absorbT < 2f) return;
            absorbT = 0f;
            var groups = new HashSet<int>(Of(BType.Lager).Where(b => b.NV.IsOwner()).Select(b => b.Group));
            if (groups.Count == 0) return;
            foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !groups.Contains(nv.GetZDO().GetInt("anno_grp", 0))) continue;
                var inv = c.GetInventory();
                foreach (var it in inv.GetAllItems().ToList())
                {
                    if (it.m_dropPrefab == null) continue;
                    int put = it.m_stack - Add(it.m_dropPrefab.name, it.m_stack);
                    if (put > 0) inv.RemoveItem(it, put);
                }
            }
        }

        /// <summary>A stack of a good from the stock into the Viking's backpack; returns why not, or null.</summary>
        public static string TakeToPlayer(string item)
        {
            var p = Player.m_localPlayer;
            if (p == null) return "No Viking";
            int have = Count(item);
            if (have <= 0) return "Nothing in storage";
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return Defs.Nice(item) + " can't be carried";
            int n = Mathf.Min(have, drop.m_itemData.m_shared.m_maxStackSize);
            var inv = p.GetInventory();
            if (!inv.CanAddItem(prefab, n)) return "Your backpack is full";
            inv.AddItem(prefab, n);
            Spend(item, n);
            PlayerWorker.PauseDelivery(60f);
            return null;
        }

        /// <summary>The item's shared name (its name in the game's item data), or null for an unknown item.</summary>
        public static string SharedName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }
    }
}
