using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The colony's fleet: the ship kinds, the shipyard queue and the trade routes ships sail
    /// between a harbor and a site. Phases: 0 in the harbor, 1 loading, 2 sailing out, 3 trading,
    /// 4 sailing home, 5 unloading, 6 carrying troops, 7 waiting for the army.
    /// </summary>
    public static class Ships
    {
        /// <summary>Kind numbers: the cargo ship, and the first kind that carries troops.</summary>
        public const int Merchant = 0, Karve = 1;
        public const int Fleet = 8;
        /// <summary>Seconds a ship spends loading, trading or unloading.</summary>
        const float Stay = 15f;

        public static readonly ShipKind[] Kinds =
        {
            new ShipKind { Prefab = "Raft", Name = "Cargo raft", Desc = "A broad raft for goods. Slow, and no room for soldiers.",
                Age = 0, Cap = 20, Troops = 0, Speed = 5f, Build = 60f,
                Cost = new Dictionary<string, int> { { "Wood", 40 }, { "Resin", 10 }, { "LeatherScraps", 10 } } },
            new ShipKind { Prefab = "Karve", Name = "Karve", Desc = "A small war ship that also carries some cargo.",
                Age = 1, Cap = 30, Troops = 4, Speed = 8f, Build = 120f,
                Cost = new Dictionary<string, int> { { "FineWood", 30 }, { "BronzeNails", 80 }, { "DeerHide", 10 }, { "Resin", 20 } } },
            new ShipKind { Prefab = "VikingShip", Name = "Longship", Desc = "Fast and roomy: a whole war band or a full hold.",
                Age = 2, Cap = 60, Troops = 10, Speed = 10f, Build = 240f,
                Cost = new Dictionary<string, int> { { "FineWood", 40 }, { "ElderBark", 40 }, { "IronNails", 100 }, { "DeerHide", 10 } } },
            new ShipKind { Prefab = "VikingShip_Ashlands", Name = "Drakkar", Desc = "The greatest ship of the north.",
                Age = 6, Cap = 80, Troops = 16, Speed = 12f, Build = 360f,
                Cost = new Dictionary<string, int> { { "Blackwood", 60 }, { "IronNails", 120 }, { "Tar", 20 } } },
        };

        static readonly string[] Names = { "Sea Wolf", "Wave Rider", "Raven", "Storm Maiden", "Fjord Serpent", "Whale Road", "Salt Hawk", "Frost Gull" };

        public static List<ShipData> All => AnnoWorld.Data.Ships;

        public static ShipData Get(int id) => All.FirstOrDefault(s => s.Id == id);

        public static ShipKind Kind(int i) => Kinds[Mathf.Clamp(i, 0, Kinds.Length - 1)];

        public static bool KindUnlocked(int i) => DevTools.AllTiers || Ages.Current >= Kind(i).Age;

        /// <summary>Finished harbors, where ships berth and routes start.</summary>
        public static List<AnnoBuilding> Harbors() => Economy.Of(BType.Hafen).Where(b => b.Done).ToList();

        /// <summary>Known settlements with a landing place.</summary>
        public static IEnumerable<SiteData> PortSites() => Sites.All.Where(s => s.Discovered && s.Kind != 0 && Coast.Port(s, out _));

        /// <summary>Why a ship can't trade with the site, or null.</summary>
        public static string Partners(SiteData site)
        {
            if (Harbors().Count == 0) return "Build a harbor first";
            if (!Sites.CanTrade(site, out string why)) return why;
            return Coast.Port(site, out _) ? null : site.Name + " has no landing place";
        }

        /// <summary>Orders a ship at the shipyard; the reason it can't, or null.</summary>
        public static string Order(int i)
        {
            var k = Kind(i);
            if (!KindUnlocked(i)) return k.Name + " needs " + Ages.Name(k.Age);
            if (All.Count + AnnoWorld.Data.ShipQueue.Count >= Fleet) return "The fleet is full (" + Fleet + " ships)";
            if (!DevTools.FreeBuild)
            {
                if (!Economy.Has(k.Cost)) return "Missing: " + Economy.Missing(k.Cost);
                Economy.Spend(k.Cost);
            }
            AnnoWorld.Data.ShipQueue.Add(i);
            return null;
        }

        public static string YardStatus
        {
            get
            {
                var q = AnnoWorld.Data.ShipQueue;
                if (q.Count == 0) return "";
                var k = Kind(q[0]);
                return "Building " + k.Name + "  ·  " + Mathf.CeilToInt(k.Build - AnnoWorld.Data.ShipYard) + " s left";
            }
        }

        public static float QueueProgress
        {
            get
            {
                var q = AnnoWorld.Data.ShipQueue;
                return q.Count == 0 ? 0f : Mathf.Clamp01(AnnoWorld.Data.ShipYard / Kind(q[0]).Build);
            }
        }

        /// <summary>Sends the ship on a route to the site; the reason it can't, or null.</summary>
        public static string StartRoute(ShipData s, int site)
        {
            if (s.Troops != 0) return s.Name + " is on war duty";
            s.Site = site;
            string why = Chart(s);
            if (why != null) return why;
            s.Active = true;
            if (s.Phase == 0) Set(s, 1, Stay);
            return null;
        }

        /// <summary>The ship ends its route once it is back in the harbor.</summary>
        public static void StopRoute(ShipData s)
        {
            s.Active = false;
            s.Resume = false;
        }

        /// <summary>Seconds of one round trip, or 0 while the course is not charted.</summary>
        public static float TripSeconds(ShipData s) =>
            s.PathSite == s.Site && s.Path.Count >= 4 ? 2f * Sail(s) + 3f * Stay : 0f;

        public static bool Moving(int phase) => phase == 2 || phase == 4 || phase == 6;

        public static string StatusText(ShipData s)
        {
            string to = Sites.Get(s.PathSite)?.Name ?? "the site";
            switch (s.Phase)
            {
                case 1: return "Loading at the harbor";
                case 2: return "Sailing to " + to;
                case 3: return "Trading at " + to;
                case 4: return "Sailing home";
                case 5: return "Unloading at the harbor";
                case 6: return "Carrying the army to " + to;
                case 7: return "Waiting off " + to + " for the army";
                default: return "In the harbor";
            }
        }

        /// <summary>A flat list of floats read as x/z pairs.</summary>
        public static List<Vector2> PathOf(List<float> path)
        {
            var pts = new List<Vector2>();
            for (int i = 0; i + 1 < path.Count; i += 2) pts.Add(new Vector2(path[i], path[i + 1]));
            return pts;
        }

        /// <summary>A course over water from a to b as x/z pairs, or null when land is in the way:
        /// a search over 16 m cells, keeping only the points where the course turns.</summary>
        public static List<float> Course(Vector3 a, Vector3 b)
        {
            const float C = 16f, Margin = 400f;
            float x0 = Mathf.Min(a.x, b.x) - Margin, z0 = Mathf.Min(a.z, b.z) - Margin;
            int w = (int)((Mathf.Abs(a.x - b.x) + 2 * Margin) / C) + 1, h = (int)((Mathf.Abs(a.z - b.z) + 2 * Margin) / C) + 1;
            int start = (int)((a.x - x0) / C) + (int)((a.z - z0) / C) * w, goal = (int)((b.x - x0) / C) + (int)((b.z - z0) / C) * w;
            // Cell -> the cell it was reached from; land cells are kept as -1 so they are tested once.
            var from = new Dictionary<int, int> { { start, start } };
            var open = new Queue<int>();
            open.Enqueue(start);
            while (open.Count > 0 && !from.ContainsKey(goal))
            {
                int c = open.Dequeue(), cx = c % w, cz = c / w;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        int nx = cx + dx, nz = cz + dz, n = nx + nz * w;
                        if (nx < 0 || nz < 0 || nx >= w || nz >= h || from.ContainsKey(n)) continue;
                        bool wet = n == goal || AnnoWorld.Height(Centre(n, w, x0, z0, C)) < AnnoWorld.Water - 1.5f;
                        from[n] = wet ? c : -1;
                        if (wet) open.Enqueue(n);
                    }
            }
            if (!from.ContainsKey(goal)) return null;
            var cells = new List<int> { goal };
            while (cells[cells.Count - 1] != start) cells.Add(from[cells[cells.Count - 1]]);
            cells.Reverse();
            var path = new List<float> { a.x, a.z };
            for (int i = 1; i < cells.Count - 1; i++)
                if (cells[i] - cells[i - 1] != cells[i + 1] - cells[i])
                {
                    var p = Centre(cells[i], w, x0, z0, C);
                    path.Add(p.x);
                    path.Add(p.z);
                }
            path.Add(b.x);
            path.Add(b.z);
            return path;
        }

        static Vector3 Centre(int cell, int w, float x0, float z0, float c) =>
            new Vector3(x0 + (cell % w + 0.5f) * c, 0f, z0 + (cell / w + 0.5f) * c);

        /// <summary>Runs the shipyard and moves every ship through its phases.</summary>
        public static void Tick(float dt)
        {
            if (!AnnoWorld.Loaded) return;
            var q = AnnoWorld.Data.ShipQueue;
            if (q.Count > 0 && (AnnoWorld.Data.ShipYard += dt) >= Kind(q[0]).Build)
            {
                Launch(q[0]);
                q.RemoveAt(0);
                AnnoWorld.Data.ShipYard = 0f;
            }
            foreach (var s in All) Step(s, dt);
        }

        static void Launch(int kind)
        {
            int id = All.Count == 0 ? 1 : All.Max(x => x.Id) + 1;
            var home = Harbors().FirstOrDefault();
            var s = new ShipData
            {
                Id = id,
                Kind = kind,
                Home = home != null ? home.Bid : 0,
                Name = Names[(id - 1) % Names.Length],
            };
            var p = Dock(s);
            s.X = p.x;
            s.Z = p.z;
            All.Add(s);
            string msg = "The " + Kind(kind).Name + " '" + s.Name + "' was launched";
            AnnoWorld.Note(msg);
            AnnoMode.Toast(msg);
        }

        static void Step(ShipData s, float dt)
        {
            if (s.Phase == 0 || s.Phase == 7) return;
            s.T += dt;
            if (Moving(s.Phase)) Move(s);
            if (s.T < s.Dur) return;
            switch (s.Phase)
            {
                case 1:
                    foreach (var kv in s.Export.Where(kv => !string.IsNullOrEmpty(kv.K)))
                    {
                        int n = Economy.Spend(kv.K, kv.V);
                        if (n > 0) Put(s.Cargo, kv.K, n);
                    }
                    Set(s, 2, Sail(s));
                    break;
                case 2: Set(s, 3, Stay); break;
                case 3:
                    var site = Sites.Get(s.Site);
                    if (site != null) Trade(s, site);
                    Set(s, 4, Sail(s));
                    break;
                case 4: Set(s, 5, Stay); break;
                case 5: Unload(s); break;
                case 6: Set(s, 7, 0f); break;
            }
        }

        /// <summary>Sells the cargo for the site's coins, then buys the imports with the trip's
        /// earnings and, past those, the colony's coins.</summary>
        static void Trade(ShipData s, SiteData site)
        {
            int earned = 0, bought = 0;
            foreach (var kv in s.Cargo.Where(kv => kv.K != "Coins" && kv.V > 0))
            {
                int p = Sites.SellPrice(site, kv.K);
                int n = p > 0 ? Mathf.Min(kv.V, Sites.Stock(site, "Coins") / p) : 0;
                if (n <= 0) continue;
                Put(site.Stock, kv.K, n);
                Put(site.Stock, "Coins", -n * p);
                kv.V -= n;
                earned += n * p;
            }
            int purse = earned;
            foreach (var kv in s.Import.Where(kv => !string.IsNullOrEmpty(kv.K)))
            {
                int p = Sites.BuyPrice(site, kv.K);
                int n = Mathf.Min(kv.V, Sites.Stock(site, kv.K), p > 0 ? (purse + Economy.Count("Coins")) / p : kv.V);
                if (n <= 0) continue;
                int cost = n * p, paid = Mathf.Min(purse, cost);
                purse -= paid;
                Economy.Spend("Coins", cost - paid);
                Put(site.Stock, kv.K, -n);
                Put(site.Stock, "Coins", cost);
                Put(s.Cargo, kv.K, n);
                bought += n;
            }
            Put(s.Cargo, "Coins", purse);
            s.Profit += earned;
            s.Trips++;
            s.Last = "Last trip: sold for " + earned + " coins, bought " + bought + " goods at " + site.Name;
        }

        /// <summary>Brings the cargo into the warehouse, then starts the next trip while the route
        /// runs (again, after war duty, when it ran before).</summary>
        static void Unload(ShipData s)
        {
            foreach (var kv in s.Cargo.Where(kv => kv.V > 0)) Economy.Add(kv.K, kv.V);
            s.Cargo.Clear();
            s.Troops = 0;
            if (s.Resume) s.Active = true;
            s.Resume = false;
            string why = s.Active ? Chart(s) : null;
            if (why != null)
            {
                s.Active = false;
                s.Last = why;
            }
            Set(s, s.Active ? 1 : 0, s.Active ? Stay : 0f);
        }

        /// <summary>Charts the course to the partner unless it is charted; the reason it can't, or null.</summary>
        static string Chart(ShipData s)
        {
            var site = Sites.Get(s.Site);
            if (site == null) return "Choose a partner first";
            string why = Partners(site);
            if (why != null) return why;
            if (s.PathSite == s.Site && s.Path.Count >= 4) return null;
            Coast.Port(site, out Vector3 port);
            var path = Course(Dock(s), port);
            if (path == null) return "No sea route to " + site.Name;
            s.Path = path;
            s.PathSite = s.Site;
            return null;
        }

        /// <summary>Puts the ship on its course: out on phases 2 and 6, back on phase 4.</summary>
        static void Move(ShipData s)
        {
            var pts = PathOf(s.Path);
            bool back = s.Phase == 4;
            float f = Mathf.Clamp01(s.T / s.Dur), d = Coast.Length(pts) * (back ? 1f - f : f);
            for (int i = 1; i < pts.Count; i++)
            {
                var seg = pts[i] - pts[i - 1];
                if (d > seg.magnitude && i < pts.Count - 1)
                {
                    d -= seg.magnitude;
                    continue;
                }
                var p = pts[i - 1] + seg.normalized * Mathf.Min(d, seg.magnitude);
                s.X = p.x;
                s.Z = p.y;
                if (seg.sqrMagnitude > 0f) s.Yaw = Mathf.Atan2(seg.x, seg.y) * Mathf.Rad2Deg + (back ? 180f : 0f);
                return;
            }
        }

        static float Sail(ShipData s) => Mathf.Max(1f, Coast.Length(PathOf(s.Path)) / Kind(s.Kind).Speed);

        static void Set(ShipData s, int phase, float dur)
        {
            s.Phase = phase;
            s.T = 0f;
            s.Dur = dur;
        }

        /// <summary>Where the ship berths: off its harbor, else any harbor or the shipyard, each
        /// ship a few metres beside the others.</summary>
        static Vector3 Dock(ShipData s)
        {
            var harbors = Harbors();
            var b = harbors.FirstOrDefault(h => h.Bid == s.Home) ?? harbors.FirstOrDefault() ?? Economy.Of(BType.Werft).FirstOrDefault();
            if (b == null) return AnnoWorld.Home;
            var t = b.transform;
            var start = t.position + t.right * ((s.Id % 3 - 1) * 9f);
            for (float d = 0f; d < 80f; d += 4f)
            {
                var p = start + t.forward * d;
                if (AnnoWorld.Height(p) < AnnoWorld.Water - 1.5f) return p;
            }
            return start;
        }

        static void Put(List<KV> list, string k, int v)
        {
            var kv = list.FirstOrDefault(x => x.K == k);
            if (kv != null) kv.V += v;
            else list.Add(new KV(k, v));
        }
    }
}
