/*
 * Holds the fixed catalogue of buildings, most entries made by the House, Gatherer and Workshop
 * helpers, along with the residents' needs, taxes and tier names. Other code finds an entry by its
 * BType or by its icon prefab, and asks Unlocked and UnlockName whether and when it can be built,
 * which joins the current age from Ages, research from Tech and the DevTools switch. Nice and
 * CostText turn prefab names and cost maps into the words shown in descriptions and messages.
 * Every caller shares the same BDef instances held in All.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValheimAnno
{
    /// <summary>A need of residents or a production input: any of Items, Amount per unit.</summary>
    public class Need
    {
        /// <summary>
        /// The text shown for the need in messages and in workshop descriptions, such as "Meat or
        /// fish".
        /// </summary>
        public string Label;
        public int Amount;
        public string[] Items;

        /// <summary>
        /// Items are interchangeable goods, any of which meets the need; BDef.Inputs takes Items[0]
        /// to stand for the whole input.
        /// </summary>
        public Need(string label, int amount, params string[] items)
        {
            Label = label;
            Amount = amount;
            Items = items;
        }
    }

    /// <summary>A building the build bar offers: what it costs, who works there, what it makes.</summary>
    public class BDef
    {
        public BType Type;
        /// <summary>
        /// Category groups the catalogue as Residences, Raw Materials, Production, Public, Military
        /// and Harbor.
        /// </summary>
        public string Name, Desc, Category;
        /// <summary>Age the building unlocks at (index into Ages and Defs.UnlockNames).</summary>
        public int Tier;
        /// <summary>Piece whose icon stands for the building.</summary>
        public string Anchor = "piece_workbench";
        /// <summary>
        /// Item prefab name to count; an empty map, as the warehouse keeps, reads "free" in
        /// CostText.
        /// </summary>
        public Dictionary<string, int> Cost = new Dictionary<string, int>();
        public Job Job = Job.None;
        /// <summary>
        /// Resident tier of the worker: 1 unless set, 2 for the store and market, 3 for the castle.
        /// </summary>
        public int WorkerTier = 1;
        /// <summary>Resident tier for a house, 0 for other buildings.</summary>
        public int HouseTier;
        /// <summary>
        /// Residents a house holds; House also writes it into the description.
        /// </summary>
        public int Capacity;
        /// <summary>Production: In is spent and Out made every Seconds; no more once every Out is at OutCap.</summary>
        public List<Need> In = new List<Need>();
        /// <summary>
        /// Item to count made per cycle; the armoury makes two different items each cycle.
        /// </summary>
        public Dictionary<string, int> Out = new Dictionary<string, int>();
        /// <summary>
        /// Seconds and OutCap are set only for the fisher and the workshops, where OutCap is always
        /// 50; both stay 0 for other buildings.
        /// </summary>
        public float Seconds;
        public int OutCap;
        /// <summary>
        /// Set for the fisher, harbour and shipyard, the three entries whose descriptions say they
        /// are built at the shore.
        /// </summary>
        public bool Coastal;
        /// <summary>Stores goods (warehouses and storage).</summary>
        public bool Container;
        /// <summary>A farm's plant prefab, its harvested item and the side of its field in metres.</summary>
        public string Crop, CropItem;
        public float FieldSize;
        /// <summary>File stems of the authored blueprints for this building.</summary>
        public string[] Variants = new string[0];
        /// <summary>A community blueprint picked in the Blueprints tab.</summary>
        public ImportedBP Import;
        /// <summary>Research the building needs besides its age, if any.</summary>
        public string Tech;

        /// <summary>
        /// True only for entries made by House, whose resident tiers run 1 to 3.
        /// </summary>
        public bool IsHouse => HouseTier > 0;
        /// <summary>The first accepted good of each input.</summary>
        public List<string> Inputs => In.Select(n => n.Items[0]).ToList();
    }

    /// <summary>The catalogue of buildings, the residents' needs and tiers, and item names.</summary>
    public static class Defs
    {
        /// <summary>
        /// Index 0 is empty so that a HouseTier of 1 to 3 picks its name directly, as House does.
        /// </summary>
        public static readonly string[] TierNames = { "", "Thralls", "Karls", "Jarls" };
        /// <summary>
        /// Indexed by BDef.Tier, so every Tier must stay within 0 to 6; the catalogue uses 0, 1, 2
        /// and 4.
        /// </summary>
        public static readonly string[] UnlockNames =
        {
            "from the start", "after Eikthyr", "after The Elder", "after Bonemass",
            "after Moder", "after Yagluth", "after the Queen",
        };
        /// <summary>Coins a resident of each tier pays per minute.</summary>
        public static readonly int[] Tax = { 0, 1, 2, 3 };

        /// <summary>
        /// One Need instance shared by tiers 1 to 3; Events.FestivalCost lists the same goods with
        /// an amount of 20.
        /// </summary>
        static readonly Need Food = new Need("Food", 1, "Raspberry", "Blueberries", "Mushroom", "Carrot", "Honey");
        static readonly Need Meat = new Need("Meat or fish", 1, "CookedMeat", "CookedDeerMeat", "FishCooked");
        /// <summary>What two residents of each tier use up per minute.</summary>
        public static readonly List<Need>[] Needs =
        {
            new List<Need>(),
            new List<Need> { Food },
            new List<Need> { Food, Meat },
            new List<Need> { Food, Meat, new Need("Mead", 1, "MeadHealthMinor"), new Need("Bread", 1, "Bread") },
        };

        /// <summary>
        /// Builds a cost or output map of one or two entries: C("Wood", 20, "Stone", 5) gives Wood
        /// 20 and Stone 5; with b null only the first entry is made, and b equal to a overwrites
        /// the first amount.
        /// </summary>
        static Dictionary<string, int> C(string a, int n, string b = null, int m = 0)
        {
            var d = new Dictionary<string, int> { { a, n } };
            if (b != null) d[b] = m;
            return d;
        }

        /// <summary>
        /// age becomes the unlock Tier and tier the resident HouseTier: the Hut, tier 1 at age 0
        /// with room for 4, unlocks from the start and reads "Home for up to 4 Thralls. ..." All
        /// three houses share the anchor "bed".
        /// </summary>
        static BDef House(BType t, string name, int tier, int age, int cap, Dictionary<string, int> cost) => new BDef
        {
            Type = t, Name = name, Category = "Residences", Tier = age, HouseTier = tier, Capacity = cap, Cost = cost,
            Anchor = "bed", Desc = "Home for up to " + cap + " " + TierNames[tier] + ". They pay taxes when their needs are met.",
        };

        /// <summary>
        /// Gatherers all cost 10 wood, unlock at age 0 and set no production fields; only their Job
        /// tells them apart.
        /// </summary>
        static BDef Gatherer(BType t, string name, Job job, string anchor, string desc) => new BDef
        {
            Type = t, Name = name, Category = "Raw Materials", Job = job, Anchor = anchor, Cost = C("Wood", 10), Desc = desc,
        };

        /// <summary>
        /// The description names the first output key: the Apiary, without inputs, reads "Makes
        /// Honey.", and the Mead Hall reads "Turns Honey and Berries into Mead health minor." Every
        /// workshop costs 20 wood and 5 stone, with Job.Station and OutCap 50.
        /// </summary>
        static BDef Workshop(BType t, string name, int age, string anchor, float seconds, Dictionary<string, int> output, params Need[] input) => new BDef
        {
            Type = t, Name = name, Category = "Production", Tier = age, Job = Job.Station, Anchor = anchor, Seconds = seconds,
            Out = output, In = input.ToList(), OutCap = 50, Cost = C("Wood", 20, "Stone", 5),
            Desc = input.Length == 0 ? "Makes " + Nice(output.Keys.First()) + "."
                : "Turns " + string.Join(" and ", input.Select(n => n.Label)) + " into " + Nice(output.Keys.First()) + ".",
        };

        /// <summary>
        /// Order matters where lookups take the first match: Get("bed") returns the Hut, the first
        /// of the three houses with that anchor.
        /// </summary>
        public static readonly List<BDef> All = new List<BDef>
        {
            House(BType.Huette, "Hut", 1, 0, 4, C("Wood", 10)),
            House(BType.Haus, "House", 2, 1, 6, C("Wood", 30, "Stone", 10)),
            House(BType.Langhaus, "Longhouse", 3, 2, 10, C("Wood", 60, "Stone", 30)),
            Gatherer(BType.Holzfaeller, "Woodcutter", Job.Holz, "piece_chopping_block", "A lumberjack fells trees nearby and hauls the wood to the warehouse."),
            Gatherer(BType.Steinmetz, "Stone Mason", Job.Stein, "piece_stonecutter", "A stonecutter breaks rocks nearby for stone and flint."),
            Gatherer(BType.Sammler, "Gatherer", Job.Sammeln, "piece_cookingstation", "A forager picks berries and mushrooms nearby."),
            Gatherer(BType.Jaeger, "Hunter", Job.Jagd, "piece_banner01", "A hunter stalks deer and boar for meat and hides."),
            new BDef
            {
                Type = BType.Farm, Name = "Farm", Category = "Raw Materials", Tier = 1, Job = Job.Farm, Anchor = "piece_cultivator",
                Crop = "sapling_carrot", CropItem = "Carrot", FieldSize = 8f, Cost = C("Wood", 20),
                Desc = "A farmer plants and harvests carrots on the field beside the farm.",
            },
            new BDef
            {
                Type = BType.Fischer, Name = "Fisher", Category = "Raw Materials", Job = Job.Station, Coastal = true, Anchor = "fishingrod",
                Seconds = 40f, Out = C("FishCooked", 1), OutCap = 50, Cost = C("Wood", 20),
                Desc = "Built at the shore: a fisher catches and smokes fish.",
            },
            Workshop(BType.Raeucherei, "Smokehouse", 0, "piece_cookingstation_iron", 30f, C("CookedMeat", 1),
                new Need("Meat", 1, "RawMeat", "DeerMeat")),
            Workshop(BType.Imkerei, "Apiary", 0, "piece_beehive", 60f, C("Honey", 1)),
            Workshop(BType.Koehlerei, "Charcoal Kiln", 1, "charcoal_kiln", 30f, C("Coal", 1), new Need("Wood", 3, "Wood")),
            Workshop(BType.Metbrauerei, "Mead Hall", 1, "fermenter", 45f, C("MeadHealthMinor", 1),
                new Need("Honey", 1, "Honey"), new Need("Berries", 2, "Raspberry", "Blueberries")),
            Workshop(BType.Muehle, "Mill", 4, "windmill", 30f, C("BarleyFlour", 1), new Need("Barley", 2, "Barley")),
            Workshop(BType.Baeckerei, "Bakery", 4, "piece_oven", 40f, C("Bread", 1), new Need("Flour", 2, "BarleyFlour")),
            Workshop(BType.Waffenschmiede, "Armoury", 0, "piece_workbench", 60f, C("SpearFlint", 1, "ShieldWood", 1),
                new Need("Wood", 4, "Wood"), new Need("Flint", 2, "Flint"), new Need("Leather", 1, "LeatherScraps", "DeerHide")),
            new BDef
            {
                Type = BType.Lager, Name = "Warehouse", Category = "Public", Anchor = "piece_chest_wood", Container = true,
                Desc = "Stores the colony's goods. Workers bring their loads to the nearest one. Free, so a colony can start.",
            },
            new BDef
            {
                Type = BType.Speicher, Name = "Storage", Category = "Public", Tier = 1, Job = Job.Storage, Anchor = "piece_chest",
                Container = true, Cost = C("Wood", 30, "Stone", 10), Desc = "More room for goods in every warehouse.",
            },
            new BDef
            {
                Type = BType.Laden, Name = "Store", Category = "Public", Tier = 1, Job = Job.Store, WorkerTier = 2,
                Anchor = "piece_table", Cost = C("Wood", 30), Desc = "A shopkeeper serves the neighbourhood.",
            },
            new BDef
            {
                Type = BType.Markt, Name = "Market", Category = "Public", Tier = 1, Job = Job.Market, WorkerTier = 2,
                Anchor = "piece_banner02", Cost = C("Wood", 40, "Stone", 10), Desc = "Where the colony meets and trades.",
            },
            new BDef
            {
                Type = BType.Skaldenfeuer, Name = "Skald Fire", Category = "Public", Anchor = "fire_pit", Cost = C("Stone", 10, "Wood", 5),
                Desc = "A skald tells the old tales: knowledge for research, more with houses nearby.",
            },
            new BDef
            {
                Type = BType.Burg, Name = "Castle", Category = "Public", Tier = 2, Job = Job.Castle, WorkerTier = 3,
                Anchor = "piece_throne01", Cost = C("Wood", 120, "Stone", 80), Desc = "The jarl's seat, the pride of the colony.",
            },
            new BDef
            {
                Type = BType.Kaserne, Name = "Barracks", Category = "Military", Anchor = "piece_banner03", Cost = C("Wood", 40, "Stone", 10),
                Desc = "Trains spearmen from free Vikings.",
            },
            new BDef
            {
                Type = BType.Wachturm, Name = "Watchtower", Category = "Military", Anchor = "piece_watchtower", Cost = C("Wood", 30),
                Desc = "Archers on the tower shoot at enemies that come near.",
            },
            new BDef
            {
                Type = BType.Spaeherhuette, Name = "Scout Lodge", Category = "Military", Anchor = "piece_banner04", Tech = "scouting",
                Cost = C("Wood", 25), Desc = "Scouts explore the fog and find other settlements.",
            },
            new BDef
            {
                Type = BType.Hafen, Name = "Harbour", Category = "Harbor", Coastal = true, Anchor = "wood_dock", Cost = C("Wood", 40),
                Desc = "Built at the shore: ships trade from here with the sites along the coast.",
            },
            new BDef
            {
                Type = BType.Werft, Name = "Shipyard", Category = "Harbor", Tier = 1, Coastal = true, Anchor = "piece_shipyard",
                Cost = C("Wood", 60, "Stone", 10), Desc = "Built at the shore: ships are built here.",
            },
        };

        /// <summary>
        /// First entry of that type, or null when the catalogue has none.
        /// </summary>
        public static BDef Get(BType t) => All.FirstOrDefault(d => d.Type == t);

        /// <summary>The building whose icon piece is this prefab, or null.</summary>
        public static BDef Get(string prefab) => All.FirstOrDefault(d => d.Anchor == prefab);

        /// <summary>
        /// False, instead of a null dereference, while no ZoneSystem exists.
        /// </summary>
        public static bool GlobalKey(string key) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

        /// <summary>What a locked building waits for: its age, or once that is reached its research ("with Scouting").</summary>
        public static string UnlockName(BDef d) =>
            Ages.Current >= d.Tier && d.Tech != null ? "with " + Tech.Get(d.Tech).Name : UnlockNames[d.Tier];

        /// <summary>Reached age and research, or the dev switch.</summary>
        public static bool Unlocked(BDef d) =>
            DevTools.AllTiers || (Ages.Current >= d.Tier && (d.Tech == null || Tech.Has(d.Tech)));

        /// <summary>Display name of an item: its prefab name in words ("DeerHide" is "Deer hide").</summary>
        public static string Nice(string item)
        {
            // Null and empty both give an empty string.
            if (string.IsNullOrEmpty(item)) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < item.Length; i++)
            {
                char c = item[i];
                // A space and lower case only where a capital follows a non-capital:
                // "CookedDeerMeat" gives "Cooked deer meat", a run of capitals such as "ABC" stays
                // together, and an underscore becomes a space, so "piece_oven" gives "piece oven".
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(item[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(c));
                else sb.Append(c == '_' ? ' ' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each entry as amount and nice name, joined by commas: C("Wood", 30, "Stone", 10) gives
        /// "30 Wood, 10 Stone".
        /// </summary>
        public static string CostText(Dictionary<string, int> cost) =>
            cost == null || cost.Count == 0 ? "free" : string.Join(", ", cost.Select(kv => kv.Value + " " + Nice(kv.Key)).ToArray());
    }
}
