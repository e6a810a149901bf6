/*
 * Keeps the world's outside settlements (boss camps, clans, traders, hostile camps and a Dvergr
 * outpost), creating them once for a world and then driving them from a periodic Tick. Tick runs
 * every two seconds: it discovers and scouts sites, raises boss camps near the player, and once a
 * game minute runs each site's economy, garrison regrowth, mood and raid timer. Trade and
 * diplomacy calls change a site's stock, Relation and Status, and they queue caravans in
 * AnnoWorld.Data.Deliveries, which Deliveries later brings into the colony's Economy. Combat hooks
 * (OnUnitDeath, Shielded, Conquered, Beaten) count down garrisons and mark camps defeated. Kind
 * indexes KindNames, and Status is -1 war, 0 neutral, 1 trade agreement, 2 alliance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The places of the world beyond the colony: made once per world, then traded with,
    /// talked to and fought.</summary>
    public static class Sites
    {
        /// <summary>
        /// Indexed by SiteData.Kind, so kind 0 is a boss camp, 1 a clan, 2 a trader, 3 a camp and 4
        /// the Dvergr outpost; other code tests those numbers directly.
        /// </summary>
        public static readonly string[] KindNames = { "Boss camp", "Clan", "Trader", "Camp", "Dvergr outpost" };
        /// <summary>
        /// Indexed by SiteData.Personality; index 1 (Hot-tempered) goes to war at a higher relation
        /// than the others.
        /// </summary>
        public static readonly string[] PersonalityNames = { "Calm", "Hot-tempered", "Proud" };
        /// <summary>
        /// Same order as KindNames; KindColor clamps the kind into 0..4 before indexing.
        /// </summary>
        static readonly Color[] KindColors =
        {
            new Color(0.96f, 0.6f, 0.2f), new Color(0.55f, 0.8f, 1f), new Color(0.96f, 0.82f, 0.48f),
            new Color(0.85f, 0.3f, 0.25f), new Color(0.72f, 0.6f, 0.95f),
        };
        /// <summary>Boss prefabs by boss index, and the guards of each boss's camp.</summary>
        public static readonly string[] BossPrefabs = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };
        /// <summary>
        /// Entry i belongs to BossPrefabs[i], so both arrays must keep the same order and length.
        /// </summary>
        static readonly string[] BossGuards =
        {
            "Greyling:6 Greydwarf:4", "Greydwarf:6 Greydwarf_Elite:2 Greydwarf_Shaman:2", "Draugr:6 Draugr_Elite:2 Blob:3",
            "Wolf:6 Hatchling:3", "Goblin:6 GoblinBrute:2 GoblinShaman:2", "Seeker:6 SeekerBrute:2", "Charred_Melee:6 Charred_Archer:3",
        };
        /// <summary>Camp peoples, nearest first, and their guards.</summary>
        static readonly string[] Cultures = { "Greydwarf", "Draugr", "Drake", "Fuling" };
        /// <summary>
        /// Entry i guards the camps of Cultures[i]; BaseGarrison finds the culture from the start
        /// of the camp's name.
        /// </summary>
        static readonly string[] CampGuards = { "Greydwarf:5 Greydwarf_Shaman:1", "Draugr:4 Skeleton:3", "Hatchling:4", "Goblin:5 GoblinShaman:1" };
        /// <summary>
        /// Strength per unit, summed into army power; prefabs missing here count as 10 in
        /// UnitPower.
        /// </summary>
        static readonly Dictionary<string, int> Powers = Parse(
            "Greyling:4 Greydwarf:6 Greydwarf_Shaman:8 Greydwarf_Elite:14 Skeleton:8 Draugr:14 Draugr_Elite:24 Blob:10 Wolf:14 " +
            "Hatchling:16 Goblin:18 GoblinShaman:16 GoblinBrute:30 Seeker:30 SeekerBrute:40 Charred_Melee:34 Charred_Archer:30 " +
            "AnnoViking:12 Dverger:20 Eikthyr:40 gd_king:80 Bonemass:140 Dragon:200 GoblinKing:260 SeekerQueen:320 Fader:400")
            .ToDictionary(kv => kv.K, kv => kv.V);
        /// <summary>Coins a good is worth, before the site's mood.</summary>
        static readonly Dictionary<string, int> Values = Parse(
            "Coins:1 Wood:1 Stone:1 Resin:2 Flint:2 Raspberry:1 Blueberries:1 Mushroom:2 Carrot:2 Honey:4 LeatherScraps:2 DeerHide:3 " +
            "RawMeat:2 CookedMeat:4 FishCooked:4 Bread:7 MeadHealthMinor:9 Coal:2 Copper:6 Tin:6 Bronze:14 Iron:18 Silver:24 " +
            "BlackMetal:30 SpearFlint:8 ShieldWood:8 Barley:2 BarleyFlour:3 FineWood:3")
            .ToDictionary(kv => kv.K, kv => kv.V);
        /// <summary>
        /// Clan names join one start and one end, such as a start of Skog and an end of dal making
        /// Skogdal.
        /// </summary>
        static readonly string[] ClanStarts = { "Hrafn", "Ulf", "Bjorn", "Skog", "Grim", "Hal", "Stein", "Ask" };
        static readonly string[] ClanEnds = { "heim", "vik", "stad", "by", "fjord", "dal" };
        static readonly string[] Jarls = { "Sigurd", "Ragna", "Ivar", "Astrid", "Harald", "Freydis", "Orm", "Sigrid" };
        static readonly string[] Traders = { "Sven", "Gudrun", "Tove", "Leif" };
        /// <summary>
        /// Replaced by a world-seeded generator in Create; every later draw (names, prices of
        /// nothing, raid timers) comes from this shared generator.
        /// </summary>
        static System.Random rnd = new System.Random();
        /// <summary>
        /// t gathers frame time until two seconds have passed, minute gathers those steps into game
        /// minutes, and askT counts down to the next boss location query.
        /// </summary>
        static float t, minute, askT;

        /// <summary>
        /// The list lives in the world data, so every method here reads and writes the same loaded
        /// world.
        /// </summary>
        public static List<SiteData> All => AnnoWorld.Data.Sites;

        /// <summary>
        /// Returns null for an unknown id; ids start at 1, so an id of 0 never matches.
        /// </summary>
        public static SiteData Get(int id) => All.FirstOrDefault(s => s.Id == id);

        /// <summary>
        /// Only X and Z are stored; the height is looked up each call so the point sits on the
        /// ground.
        /// </summary>
        public static Vector3 Pos(SiteData s)
        {
            var p = new Vector3(s.X, 0f, s.Z);
            p.y = AnnoWorld.Height(p);
            return p;
        }

        /// <summary>
        /// Defeat wins over war: a beaten site is grey even if its Status is still -1.
        /// </summary>
        public static Color KindColor(SiteData s) =>
            s.Defeated ? new Color(0.6f, 0.6f, 0.6f) : s.Status == -1 ? new Color(1f, 0.3f, 0.25f) : KindColors[Mathf.Clamp(s.Kind, 0, 4)];

        /// <summary>
        /// Boss camps and camps never have treaties, so they show only Hostile or Defeated whatever
        /// their Status holds.
        /// </summary>
        public static string StatusName(SiteData s)
        {
            if (s.Kind == 0 || s.Kind == 3) return s.Defeated ? "Defeated" : "Hostile";
            return s.Status == -1 ? "At war" : s.Status == 1 ? "Trade agreement" : s.Status == 2 ? "Alliance" : "Neutral";
        }

        /// <summary>"prefab:count" entries, separated by spaces.</summary>
        public static List<KV> Parse(string s) =>
            s.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':'))
                .Select(p => new KV(p[0], int.Parse(p[1]))).ToList();

        /// <summary>Flat distance on the ground plane.</summary>
        public static float Dist(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// Unlisted prefabs count as 10.
        /// </summary>
        public static int UnitPower(string prefab) => Powers.TryGetValue(prefab, out int p) ? p : 10;

        /// <summary>
        /// Count times unit power, e.g. Greyling:6 Greydwarf:4 gives 6*4 + 4*6 = 48.
        /// </summary>
        public static float Power(List<KV> units) => units.Sum(kv => kv.V * UnitPower(kv.K));

        /// <summary>The garrison's power, and the boss's while he lives.</summary>
        public static float Strength(SiteData s) =>
            Power(s.Garrison) + (s.Kind == 0 && !s.Defeated && s.Boss >= 0 ? UnitPower(BossPrefabs[s.Boss]) : 0);

        /// <summary>
        /// Counts living guards; a null site counts as none, which GuardsLeft relies on.
        /// </summary>
        public static int Guards(SiteData s) => s == null ? 0 : s.Garrison.Sum(kv => kv.V);

        /// <summary>The full garrison of the site, which it regrows to.</summary>
        public static List<KV> BaseGarrison(SiteData s) => Parse(
            s.Kind == 0 ? BossGuards[Mathf.Clamp(s.Boss, 0, BossGuards.Length - 1)]
            : s.Kind == 1 ? "AnnoViking:" + (3 + 3 * s.Tier)
            : s.Kind == 3 ? CampGuards[Mathf.Max(0, System.Array.FindIndex(Cultures, c => s.Name.StartsWith(c)))]
            : s.Kind == 4 ? "Dverger:6" : "");

        /// <summary>
        /// Caravans cover 6 units a second with a 20 second minimum: a site 600 away takes 100
        /// seconds, one 90 away still takes 20.
        /// </summary>
        public static float TravelSeconds(SiteData s) => Mathf.Max(20f, Dist(Pos(s), AnnoWorld.Home) / 6f);

        /// <summary>
        /// Missing goods read as 0 without adding an entry.
        /// </summary>
        public static int Stock(SiteData s, string g) => s.Stock.Find(kv => kv.K == g)?.V ?? 0;

        /// <summary>
        /// Returns the list's entry for k, adding one at 0 first, so callers can add or subtract
        /// without a null check.
        /// </summary>
        static KV Slot(List<KV> l, string k)
        {
            var kv = l.Find(x => x.K == k);
            if (kv == null) l.Add(kv = new KV(k, 0));
            return kv;
        }

        /// <summary>
        /// Keeps only the six newest lines by dropping the oldest.
        /// </summary>
        static void News(SiteData s, string text)
        {
            s.News.Add(text);
            if (s.News.Count > 6) s.News.RemoveAt(0);
        }

        /// <summary>Spends the colony's coins; false when there are too few.</summary>
        public static bool Pay(int coins)
        {
            // Free build and zero or negative amounts succeed without touching the warehouse.
            if (DevTools.FreeBuild || coins <= 0) return true;
            if (Economy.Count("Coins") < coins) return false;
            Economy.Spend("Coins", coins);
            return true;
        }

        // ------------------------------------------------------------ the world's sites

        public static void Tick(float dt)
        {
            // Nothing runs until a world's data is loaded.
            if (!AnnoWorld.Loaded) return;
            // Once a minute, asks where every boss without a camp is; the answers arrive through
            // OnBossFound. It waits until the other sites exist.
            if (Plugin.BossCamps.Value && All.Count > 0 && (askT -= dt) <= 0f)
            {
                // Resets the countdown before the queries are sent.
                askT = 60f;
                for (int b = 0; b < BossPrefabs.Length; b++)
                    if (!All.Any(s => s.Kind == 0 && s.Boss == b)) LocQuery.Ask(b, AnnoWorld.Home);
            }
            // The rest runs at most every two seconds, with the whole gathered time used as one
            // step.
            if ((t += dt) < 2f) return;
            float step = t;
            t = 0f;
            // An empty list means a new world, so the neighbours are placed once the world
            // generator is available.
            if (All.Count == 0 && WorldGenerator.instance != null) Create();
            minute += step;
            bool grow = minute >= 60f;
            // Only one game minute runs per step even if the step was longer.
            if (grow) minute -= 60f;
            // Walks a copy, so the loop isn't disturbed if the list changes while it runs.
            foreach (var s in All.ToList())
            {
                Look(s);
                // A boss camp is raised only once, when its place is live around the player and
                // the option is on.
                if (s.Kind == 0 && !s.Spawned && !s.Defeated && Plugin.BossCamps.Value && AnnoWorld.Live(Pos(s))) BossCamp.Raise(s);
                if (grow) Minute(s);
            }
        }

        /// <summary>Places the clans, traders, camps and the outpost around home; boss camps come
        /// with the game's answers to where the bosses are.</summary>
        static void Create()
        {
            // Seeded by the world, so a world gets the same neighbours each time it is made.
            rnd = new System.Random((Flat.WorldName ?? "").GetStableHashCode());
            // The kinds list places four clans, two traders, five camps and one outpost, in that
            // order.
            var home = AnnoWorld.Home;
            // Each site gets up to 40 random tries; when all fail, that site is left out of this
            // world.
            foreach (int k in new[] { 1, 1, 1, 1, 2, 2, 3, 3, 3, 3, 3, 4 })
                for (int i = 0; i < 40; i++)
                {
                    float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                    // The outpost lies 1200 to 2000 from home, camps 250 to 1400, clans and
                    // traders 350 to 1500.
                    float r = k == 4 ? 1200f + (float)rnd.NextDouble() * 800f : (k == 3 ? 250f : 350f) + (float)rnd.NextDouble() * 1150f;
                    var p = home + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    // A spot is rejected if it is less than 2 above water or within 150 of a site
                    // already placed.
                    if (AnnoWorld.Height(p) < AnnoWorld.Water + 2f || All.Any(o => Dist(Pos(o), p) < 150f)) continue;
                    New(k, p, -1);
                    break;
                }
        }

        /// <summary>A boss's place, from the game's answer to a location query.</summary>
        public static void OnBossFound(int boss, Vector3 p)
        {
            // Ignores boss indexes outside BossPrefabs and any boss that already has a camp, so
            // repeated answers make no duplicates.
            if (boss >= 0 && boss < BossPrefabs.Length && !All.Any(s => s.Kind == 0 && s.Boss == boss)) New(0, p, boss);
        }

        /// <summary>
        /// Draws from the shared generator, so during Create the names follow the world seed.
        /// </summary>
        static string Pick(string[] a) => a[rnd.Next(a.Length)];

        /// <summary>
        /// Makes a site with random traits, names it by kind, gives it its full garrison and adds
        /// it to the world.
        /// </summary>
        static SiteData New(int kind, Vector3 p, int boss)
        {
            // The id is one past the highest id in use, so it stays unique even when lower ids are
            // gone; the first site gets 1.
            var s = new SiteData
            {
                Id = All.Count == 0 ? 1 : All.Max(x => x.Id) + 1, Kind = kind, X = p.x, Z = p.z, Boss = boss,
                Banner = rnd.Next(1, 11), Personality = rnd.Next(PersonalityNames.Length), Pop = rnd.Next(12, 41),
                Style = rnd.Next(1, 4), RaidT = 900f + rnd.Next(600),
            };
            // Pop runs from 12 to 40: 35 gives tier 3, 25 tier 2 and 15 tier 1.
            s.Tier = s.Pop >= 32 ? 3 : s.Pop >= 20 ? 2 : 1;
            switch (kind)
            {
                case 0: s.Name = BossAltar.Names[boss] + "'s camp"; break;
                case 1:
                    s.Name = Pick(ClanStarts) + Pick(ClanEnds);
                    s.Leader = "Jarl " + Pick(Jarls);
                    Goods(s, "Wood Stone Flint Raspberry Honey LeatherScraps DeerHide Mushroom Resin", "CookedMeat Bronze MeadHealthMinor Bread Iron Flint Honey");
                    break;
                case 2:
                    s.Name = Pick(Traders) + "'s trading post";
                    Goods(s, "Bronze Iron MeadHealthMinor Bread Copper Tin", "DeerHide LeatherScraps Honey Wood Resin");
                    break;
                // The camp's people follow its distance in bands of 350 past 250: at 950 from
                // home, (950 - 250) / 350 = 2 picks Drake.
                case 3: s.Name = Cultures[Mathf.Clamp((int)((Dist(p, AnnoWorld.Home) - 250f) / 350f), 0, 3)] + " camp"; break;
                default:
                    s.Name = "Dvergr outpost";
                    Goods(s, "Iron Copper Silver BlackMetal", "MeadHealthMinor Bread CookedMeat Wood");
                    break;
            }
            // Set after the name, because a camp's guards are found from its name.
            s.Garrison = BaseGarrison(s);
            All.Add(s);
            return s;
        }

        /// <summary>Two or three goods made, two wanted, and a first stock of coins and wares.</summary>
        static void Goods(SiteData s, string makes, string wants)
        {
            // Shuffles the list and keeps two or three goods.
            s.Makes = makes.Split(' ').OrderBy(_ => rnd.Next()).Take(rnd.Next(2, 4)).ToList();
            // Wanted goods exclude the ones the site makes, so no good is both bought low and sold
            // high by the same site.
            s.Wants = wants.Split(' ').Where(g => !s.Makes.Contains(g)).OrderBy(_ => rnd.Next()).Take(2).ToList();
            // Starting purse of 300 to 599 coins, which limits what the site can pay for your
            // goods.
            s.Stock.Add(new KV("Coins", 300 + rnd.Next(300)));
            foreach (var g in s.Makes) s.Stock.Add(new KV(g, 20));
        }

        /// <summary>Found by the fog lifting over it; scouted once a scout came close.</summary>
        static void Look(SiteData s)
        {
            var p = Pos(s);
            // Found once the fog is cleared within 8 of the site; the notice offers to open its
            // page.
            if (!s.Discovered && Fog.AreaExplored(p, 8f))
            {
                s.Discovered = true;
                AnnoWorld.Note("Discovered " + s.Name);
                AnnoMode.Notify("Discovered: " + s.Name + " (" + KindNames[s.Kind] + ")", "Open", () => AnnoMode.OpenSite(s.Id));
            }
            // Scouted once any valid scout object comes within 60; this never resets.
            if (!s.Scouted && Roster.ScoutZdos.Any(z => z != null && z.IsValid() && Dist(z.GetPosition(), p) < 60f)) s.Scouted = true;
        }

        /// <summary>A minute of the site's life: goods made and used, guards regrown, anger fading
        /// into a peace offer or boiling over into war, raids sent.</summary>
        static void Minute(SiteData s)
        {
            // Made goods grow by 3 while under 40, so a stock can end at 40 to 42.
            foreach (var g in s.Makes) if (Stock(s, g) < 40) Slot(s.Stock, g).V += 3;
            // Each wanted good is used up by one a minute while any is left.
            foreach (var g in s.Wants) if (Stock(s, g) > 0) Slot(s.Stock, g).V--;
            // Clans, camps and the outpost regrow one guard a minute, filling the first unit type
            // that is short in BaseGarrison order; boss camps and defeated sites don't.
            if (!s.Defeated && (s.Kind == 1 || s.Kind == 3 || s.Kind == 4))
                foreach (var b in BaseGarrison(s))
                {
                    var kv = Slot(s.Garrison, b.K);
                    if (kv.V < b.V) { kv.V++; break; }
                }
            if (s.Kind == 1 || s.Kind == 4)
            {
                // Hot-tempered sites declare war below -35, others below -55.
                if (s.Status != -1 && s.Relation < (s.Personality == 1 ? -35f : -55f))
                {
                    War(s, "They declared war on you");
                    AnnoMode.Notify(s.Name + " declared war on you!", "Open", () => AnnoMode.OpenSite(s.Id));
                }
                else if (s.Status == -1 && !s.PeaceOffered && s.Relation >= -20f)
                {
                    s.PeaceOffered = true;
                    News(s, "They offer peace");
                    AnnoMode.Notify(s.Name + " offers peace", "Open", () => AnnoMode.OpenSite(s.Id));
                }
                // Negative relations recover one point a minute toward 0; positive ones don't
                // fade. After war's -60 it takes 40 minutes to reach the peace offer.
                if (s.Relation < 0f) s.Relation = Mathf.Min(0f, s.Relation + 1f);
            }
            // A beaten camp waits out its RaidT (1800 from Beaten, so 30 minutes) and then comes
            // back with a full garrison.
            if (s.Kind == 3 && s.Defeated)
            {
                if ((s.RaidT -= 60f) > 0f) return;
                s.Defeated = s.Spawned = false;
                s.Garrison = BaseGarrison(s);
                s.RaidT = 900f;
                AnnoWorld.Note(s.Name + " is settled again");
                return;
            }
            // Camps are always hostile; clans and the outpost only while at war.
            bool hostile = s.Kind == 3 || (s.Kind == 1 || s.Kind == 4) && s.Status == -1;
            // The raid clock runs only while every condition holds: raids enabled, a warehouse
            // built, the site within 1500 of home and no raid (expedition kind 1) from this site
            // under way.
            if (!hostile || !Plugin.RaidsOn.Value || DevTools.NoRaids || !Economy.HasWarehouse
                || Dist(Pos(s), AnnoWorld.Home) > 1500f || Expeditions.All.Any(e => e.Kind == 1 && e.Site == s.Id)) return;
            if ((s.RaidT -= 60f) > 0f) return;
            // The next raid comes 600 to 1199 seconds later.
            s.RaidT = 600f + rnd.Next(600);
            News(s, "They sent raiders against you");
            Expeditions.Raid(s, "Raid from " + s.Name);
        }

        // ------------------------------------------------------------ trade

        public static bool CanTrade(SiteData s, out string why)
        {
            // The first failing check gives the reason, so the order decides which message the
            // player sees.
            why = s.Kind == 0 || s.Kind == 3 ? "They don't trade. Only steel speaks here."
                : s.Status == -1 ? "You are at war with " + s.Name + "."
                : !Tech.Has("barter") ? "Research Barter to trade with other settlements."
                : Ships.Harbors().Count == 0 && Coast.WaterOnLine(AnnoWorld.Home, Pos(s)) > 40f
                    ? "No land route: caravans can't cross the water. Build a harbor."
                : !Economy.HasWarehouse ? "Build a warehouse first: the caravans deliver there."
                : null;
            // True only when no check failed.
            return why == null;
        }

        /// <summary>Relation and agreements move prices by up to a fifth either way.</summary>
        static float Mood(SiteData s) => Mathf.Clamp(s.Relation, -100f, 100f) / 100f * 0.15f + (s.Status >= 1 ? 0.05f : 0f);

        /// <summary>
        /// Unlisted goods are worth 3.
        /// </summary>
        public static int Value(string g) => Values.TryGetValue(g, out int v) ? v : 3;

        /// <summary>
        /// Goods the site makes are cheaper (0.8) and goods it wants dearer (1.5).
        /// </summary>
        static float Worth(SiteData s, string g) => Value(g) * (s.Makes.Contains(g) ? 0.8f : s.Wants.Contains(g) ? 1.5f : 1f);

        /// <summary>Coins one piece costs from them.</summary>
        public static int BuyPrice(SiteData s, string g) => Mathf.Max(1, Mathf.RoundToInt(Worth(s, g) * (1.3f - Mood(s))));

        /// <summary>Coins they pay for one piece.</summary>
        public static int SellPrice(SiteData s, string g) => Mathf.Max(1, Mathf.RoundToInt(Worth(s, g) * (0.7f + Mood(s))));

        /// <summary>Buys up to n of their stock; the caravan brings it later. The reason it can't, or null.</summary>
        public static string Buy(SiteData s, string g, int n)
        {
            // Clamped to what they hold before anything is checked or paid.
            n = Mathf.Min(n, Stock(s, g));
            if (n <= 0) return "They have no " + Defs.Nice(g) + " left";
            if (!CanTrade(s, out string why)) return why;
            // The unit price is fixed for the whole lot.
            int cost = BuyPrice(s, g) * n;
            if (!Pay(cost)) return "Not enough coins (" + cost + " needed)";
            Slot(s.Stock, g).V -= n;
            Slot(s.Stock, "Coins").V += cost;
            // Goods take a single leg, one travel time.
            Send(s, g, n, 1f);
            s.Relation = Mathf.Min(100f, s.Relation + 1f);
            return null;
        }

        /// <summary>Sells up to n from the warehouse; the coins come back with the caravan.</summary>
        public static string Sell(SiteData s, string g, int n)
        {
            // Clamped to what the warehouse holds.
            n = Mathf.Min(n, Economy.Count(g));
            if (n <= 0) return "You have no " + Defs.Nice(g);
            if (!CanTrade(s, out string why)) return why;
            int price = SellPrice(s, g);
            // Further clamped by their purse with integer division: 300 coins at price 9 buys 33.
            n = Mathf.Min(n, Stock(s, "Coins") / price);
            if (n <= 0) return s.Name + " has no coins left to pay";
            Economy.Spend(g, n);
            Slot(s.Stock, g).V += n;
            Slot(s.Stock, "Coins").V -= n * price;
            // Coins take two legs, so a sale pays out after twice the travel time.
            Send(s, "Coins", n * price, 2f);
            s.Relation = Mathf.Min(100f, s.Relation + (s.Wants.Contains(g) ? 2f : 1f));
            return null;
        }

        /// <summary>A caravan on its way; coins take the way there and back.</summary>
        static void Send(SiteData s, string item, int n, float legs) =>
            AnnoWorld.Data.Deliveries.Add(new Delivery { From = s.Id, Item = item, Count = n, Due = AnnoWorld.Data.Clock + TravelSeconds(s) * legs });

        /// <summary>Brings in the caravans that are due.</summary>
        public static void Deliveries(float dt)
        {
            if (!AnnoWorld.Loaded) return;
            // Takes a list of the due deliveries first, so removing them doesn't disturb the loop.
            foreach (var d in AnnoWorld.Data.Deliveries.Where(d => d.Due <= AnnoWorld.Data.Clock).ToList())
            {
                AnnoWorld.Data.Deliveries.Remove(d);
                // A site that no longer exists is named "afar".
                string from = Get(d.From)?.Name ?? "afar";
                // Lost caravans, marked by War, are dropped with only a note.
                if (d.Loss) { AnnoWorld.Note("The caravan from " + from + " never arrived"); continue; }
                Economy.Add(d.Item, d.Count);
                AnnoMode.Toast("Caravan from " + from + ": +" + d.Count + " " + Defs.Nice(d.Item));
            }
        }

        // ------------------------------------------------------------ diplomacy

        public static string Gift(SiteData s, int coins)
        {
            if (s.Kind != 1 && s.Kind != 4) return "Only clans and the Dvergr take gifts";
            if (!Pay(coins)) return "Not enough coins";
            Slot(s.Stock, "Coins").V += coins;
            // Ten coins buy one relation point times the tech multiplier, capped at 100: 100 coins
            // with a multiplier of 1 give +10.
            s.Relation = Mathf.Min(100f, s.Relation + coins / 10f * Tech.GiftMult);
            News(s, "You sent a gift of " + coins + " coins");
            return null;
        }

        public static string OfferPeace(SiteData s)
        {
            if (s.Status != -1) return "You are not at war with " + s.Name;
            // Free if they offered peace first; otherwise you pay 100 coins.
            if (!s.PeaceOffered && !Pay(100)) return "They want 100 coins in compensation";
            s.Status = 0;
            s.PeaceOffered = false;
            // Relation is lifted to at least -20, above the war threshold, so peace doesn't flip
            // back into war on the next minute.
            s.Relation = Mathf.Max(s.Relation, -20f);
            News(s, "Peace was made with you");
            AnnoWorld.Note("Peace with " + s.Name);
            return null;
        }

        public static string Agreement(SiteData s)
        {
            // Needs relation 30 and costs 100 coins.
            string why = Talks(s, 1, 30f);
            if (why != null) return why;
            if (!Pay(100)) return "Not enough coins (100)";
            Sign(s, 1, "a trade agreement");
            return null;
        }

        public static string Alliance(SiteData s)
        {
            // Needs relation 70, an existing trade agreement and 300 coins.
            string why = Talks(s, 2, 70f);
            if (why != null) return why;
            if (s.Status != 1) return "Needs a trade agreement first";
            if (!Pay(300)) return "Not enough coins (300)";
            Sign(s, 2, "an alliance");
            return null;
        }

        /// <summary>Why a treaty of this status can't be signed, or null.</summary>
        static string Talks(SiteData s, int status, float relation)
        {
            if (s.Kind != 1 && s.Kind != 4) return "Only clans and the Dvergr sign treaties";
            if (!Tech.Has("envoys")) return "Research Envoys first";
            if (s.Status == -1) return "You are at war with " + s.Name;
            // Also refuses a lower treaty than the one held, so an alliance can't be downgraded
            // here.
            if (s.Status >= status) return "You already have " + (status == 1 ? "a trade agreement" : "an alliance") + " with " + s.Name;
            return s.Relation < relation ? "Relation too low (needs " + relation + ")" : null;
        }

        static void Sign(SiteData s, int status, string what)
        {
            s.Status = status;
            News(s, "They signed " + what + " with you");
            AnnoWorld.Note("Signed " + what + " with " + s.Name);
        }

        /// <summary>They pay if your army at home is twice their strength; it hurts the relation either way.</summary>
        public static string DemandTribute(SiteData s)
        {
            if (s.Kind != 1) return "Only clans pay tribute";
            if (s.Status == -1) return "They are at war with you";
            // The 15 point loss comes before the strength check, so a refused demand still costs
            // relation.
            s.Relation = Mathf.Max(-100f, s.Relation - 15f);
            // Your home army must reach twice their garrison's power.
            if (Expeditions.HomePower() < Strength(s) * 2f)
            {
                News(s, "They laughed at your demand for tribute");
                return s.Name + " refuses: your army is not strong enough";
            }
            // Takes 50 plus two per inhabitant, up to what they hold: Pop 30 pays 110.
            int coins = Mathf.Min(Stock(s, "Coins"), 50 + s.Pop * 2);
            Slot(s.Stock, "Coins").V -= coins;
            Send(s, "Coins", coins, 1f);
            News(s, "They paid you " + coins + " coins in tribute");
            return s.Name + " pays " + coins + " coins in tribute";
        }

        public static void DeclareWar(SiteData s) => War(s, "You declared war on them");

        /// <summary>Ends every treaty; their caravans on the way are lost and raids come soon.</summary>
        static void War(SiteData s, string news)
        {
            s.Status = -1;
            s.PeaceOffered = false;
            // Relation drops to at most -60, deep enough that a peace offer needs time.
            s.Relation = Mathf.Min(s.Relation, -60f);
            // Shortens the raid timer to at most 300 seconds, so the first raid comes within five
            // minutes.
            s.RaidT = Mathf.Min(s.RaidT, 300f);
            // Coins and goods still travelling from this site are marked lost and arrive as
            // nothing.
            foreach (var d in AnnoWorld.Data.Deliveries.Where(d => d.From == s.Id)) d.Loss = true;
            News(s, news);
            AnnoWorld.Note("War with " + s.Name);
        }

        // ------------------------------------------------------------ war

        public static bool CanAttack(SiteData s, out string why)
        {
            // Only traders, beaten sites and allies can't be attacked; neutral and treaty partners
            // can.
            why = s.Kind == 2 ? "Traders are under the protection of the gods."
                : s.Defeated ? s.Name + " is already defeated."
                : s.Status == 2 ? s.Name + " is your ally."
                : null;
            return why == null;
        }

        /// <summary>Your army won at the site: loot comes home and camps and bosses are done for.</summary>
        public static void Conquered(SiteData s)
        {
            if (s.Kind == 1 || s.Kind == 4)
            {
                // Clans and the outpost are plundered for 100 plus three per inhabitant, up to
                // their purse, and left at -100 relation but not defeated.
                int coins = Mathf.Min(Stock(s, "Coins"), 100 + s.Pop * 3);
                Slot(s.Stock, "Coins").V -= coins;
                Send(s, "Coins", coins, 1f);
                s.Relation = -100f;
                News(s, "Your army plundered them and took " + coins + " coins");
                AnnoWorld.Note("Your army plundered " + s.Name);
                return;
            }
            // A camp yields a fixed 40 coins, while a boss camp yields none, before both are
            // beaten.
            if (s.Kind == 3) Send(s, "Coins", 40, 1f);
            Beaten(s);
        }

        /// <summary>A camp wiped out or a boss slain: it comes back after a while, the boss never.</summary>
        public static void Beaten(SiteData s)
        {
            // Runs once per defeat, so a boss death and an empty garrison don't both announce it.
            if (s.Defeated) return;
            s.Defeated = true;
            // Only camps use this timer to return; a boss camp's Minute never revives it.
            s.RaidT = 1800f;
            // Entries are zeroed rather than removed, so regrowth later finds them by name.
            s.Garrison.ForEach(kv => kv.V = 0);
            AnnoWorld.Note(s.Name + " was defeated");
            AnnoMode.Toast(s.Name + " was defeated!");
        }

        /// <summary>The boss of a camp can't be hurt while his guards live.</summary>
        public static bool Shielded(Character c)
        {
            var u = SiteUnit.Of(c);
            // Only a boss unit is shielded, and only while boss camps are on and its site still
            // has guards.
            return u != null && u.Boss && Plugin.BossCamps.Value && Guards(Get(u.Site)) > 0;
        }

        /// <summary>
        /// A character with no site unit looks up site 0, which doesn't exist, and so counts 0
        /// guards.
        /// </summary>
        public static int GuardsLeft(Character c) => Guards(Get(SiteUnit.Of(c)?.Site ?? 0));

        /// <summary>A site's unit died: one less in its raid or garrison; a boss's death wins his camp.</summary>
        public static void OnUnitDeath(Character c)
        {
            var u = SiteUnit.Of(c);
            if (u == null) return;
            var ex = Expeditions.Get(u.Raid);
            // Raid members count against their raid, not the home site's garrison.
            if (ex != null) { Take(ex.Enemies, u.Prefab); return; }
            var s = Get(u.Site);
            if (s == null) return;
            if (u.Boss) { Beaten(s); return; }
            Take(s.Garrison, u.Prefab);
            // Nothing more happens until the last guard is dead.
            if (Guards(s) > 0) return;
            if (s.Kind == 3) Beaten(s);
            // Clans and the outpost losing all guards are not defeated by this.
            if (s.Kind != 0) return;
            AnnoMode.Toast(BossAltar.Names[s.Boss] + "'s guards are dead: now he can be hurt");
            // Strips the Idler component from every boss unit of this camp.
            foreach (var b in SiteUnit.All.Where(x => x.Site == s.Id && x.Boss)) Object.Destroy(b.GetComponent<Idler>());
        }

        static void Take(List<KV> l, string k)
        {
            // Skips entries already at 0, so deaths beyond the count change nothing.
            var kv = l.Find(x => x.K == k && x.V > 0);
            if (kv != null) kv.V--;
        }

        /// <summary>With boss camps on, the altars near an unbeaten boss's camp don't summon.</summary>
        public static bool AltarBlocked(OfferingBowl bowl, Humanoid user)
        {
            // With boss camps off, altars work as usual.
            if (!Plugin.BossCamps.Value) return false;
            // Blocks any altar within 150 of a boss camp that is still unbeaten, whichever boss
            // the altar summons.
            var s = All.FirstOrDefault(x => x.Kind == 0 && !x.Defeated && Dist(Pos(x), bowl.transform.position) < 150f);
            if (s == null) return false;
            (user as Player)?.Message(MessageHud.MessageType.Center, "Summoning does not work here: " + BossAltar.Names[s.Boss]
                + " waits in his camp. Kill his guards or send your army.", 0, null, false);
            return true;
        }
    }
}
