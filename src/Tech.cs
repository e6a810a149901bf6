/*
 * Defines a fixed list of research techs and decides which can be researched, spending stored
 * knowledge and goods when one is. Has is the single ownership test: while DevTools.AllTiers is
 * set it is true for every tech; otherwise it is true only for ids in the loaded world's Techs
 * collection. Every effect property below reads through Has. Blocker gives the first reason a tech
 * cannot be taken, and Research calls it before deducting anything. Tick adds knowledge every five
 * seconds from skald hearths and from sites with Status 1 or 2, and stores the per-minute rate in
 * PerMinute.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    // The research tree: three branches, three rows. Rows past the first open as boss ages are reached.
    public static class Tech
    {
        /// <summary>
        /// These names match the Branch strings used by the entries in All.
        /// </summary>
        public static readonly string[] Branches = { "Economy", "Community", "War" };
        /// <summary>
        /// Indexed by row number, and Blocker clamps the index to the last entry. Rows 0 and 1 have
        /// empty text because RowOpen always treats them as open.
        /// </summary>
        public static readonly string[] RowGate = { "", "", "after Eikthyr", "after The Elder", "after Bonemass" };

        /// <summary>
        /// Builds a goods dictionary from alternating name and amount arguments, so C("Flint",10)
        /// gives {Flint:10}. A trailing unpaired argument is ignored and a repeated name keeps its
        /// last amount. An argument of the wrong type throws when the cast runs during static
        /// initialization.
        /// </summary>
        static Dictionary<string, int> C(params object[] kv)
        {
            var d = new Dictionary<string, int>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = (int)kv[i + 1];
            return d;
        }

        /// <summary>
        /// Each Id is unique across the array, so Get, Has and the Techs collection can key on it.
        /// Research can never succeed on an entry marked Ready=false, because Blocker rejects it
        /// before any row, knowledge or goods check.
        /// </summary>
        public static readonly TechDef[] All =
        {
            new TechDef { Id="barter", Row=1, Branch="Economy", Name="Barter", Icon="Coins", Cost=25,
                Desc="Trade goods with clans, traders and the Dvergr. Caravans carry the goods." },
            new TechDef { Id="flinttools", Row=1, Branch="Economy", Name="Flint Tools", Icon="AxeFlint", Cost=45, Goods=C("Flint",10),
                Desc="Lumberjacks, foragers, hunters and stonecutters work 25% faster." },
            new TechDef { Id="frames", Row=1, Branch="Economy", Name="Carrying Frames", Icon="Wood", Cost=40, Goods=C("Wood",25),
                Desc="Workers carry 5 more goods per trip." },
            new TechDef { Id="hospitality", Row=1, Branch="Community", Name="Hospitality", Icon="MeadHealthMinor", Cost=30,
                Desc="+20 relation with every clan. Gifts count twice." },
            new TechDef { Id="envoys", Row=1, Branch="Community", Name="Envoys", Icon="piece_banner02", Cost=50,
                Desc="Sign trade agreements and alliances with clans and the Dvergr." },
            new TechDef { Id="midwives", Row=1, Branch="Community", Name="Midwives", Icon="bed", Cost=40, Goods=C("Honey",5),
                Desc="Homes fill up twice as fast." },
            new TechDef { Id="scouting", Row=1, Branch="War", Name="Scouting", Icon="ArmorRagsChest", Cost=20,
                Desc="Build a Scout's Lodge. Scouts explore the fog and find other settlements." },
            new TechDef { Id="speardrill", Row=1, Branch="War", Name="Spear Drill", Icon="SpearFlint", Cost=50, Goods=C("Flint",10),
                Desc="Spearmen deal 25% more damage and have 25% more health." },
            new TechDef { Id="palisade", Row=1, Branch="War", Name="Palisade", Icon="stake_wall", Cost=40, Goods=C("Wood",30),
                Desc="Raiders carry off only half as much loot." },

            new TechDef { Id="sharpaxes", Row=2, Branch="Economy", Name="Sharp Axes", Icon="AxeBronze", Cost=120, Goods=C("Bronze",5),
                Desc="Lumberjacks work 25% faster." },
            new TechDef { Id="wheelbarrows", Row=2, Branch="Economy", Name="Wheelbarrows", Icon="Cart", Cost=120, Goods=C("Wood",40),
                Desc="Workers carry 5 more goods per trip." },
            new TechDef { Id="croprotation", Row=2, Branch="Economy", Name="Crop Rotation", Icon="Carrot", Cost=140,
                Desc="Fields grow 20% faster." },
            new TechDef { Id="meadhall", Row=2, Branch="Community", Name="Mead Hall", Icon="MeadHealthMinor", Cost=150, Ready=false,
                Desc="Karls nearby are happier with mead." },
            new TechDef { Id="thing", Row=2, Branch="Community", Name="Thing", Icon="Coins", Cost=150, Goods=C("Coins",100),
                Desc="+10% taxes." },
            new TechDef { Id="skaldfeast", Row=2, Branch="Community", Name="Skald Feast", Icon="piece_cauldron", Cost=160, Ready=false,
                Desc="Three minutes of double taxes." },
            new TechDef { Id="archery", Row=2, Branch="War", Name="Archery", Icon="Bow", Cost=150, Ready=false,
                Desc="Train archers from Karls." },
            new TechDef { Id="shieldwall", Row=2, Branch="War", Name="Shield Wall", Icon="ShieldBronzeBuckler", Cost=170, Ready=false,
                Desc="Bronze-clad shield troops." },
            new TechDef { Id="warhorn", Row=2, Branch="War", Name="War Horn", Icon="piece_banner04", Cost=140,
                Desc="Your armies march 20% faster." },

            new TechDef { Id="irontools", Row=3, Branch="Economy", Name="Iron Tools", Icon="PickaxeIron", Cost=300, Ready=false,
                Desc="Quarries work 30% faster." },
            new TechDef { Id="bigstore", Row=3, Branch="Economy", Name="Great Warehouse", Icon="piece_chest", Cost=300, Ready=false,
                Desc="+50% storage." },
            new TechDef { Id="pavedroads", Row=3, Branch="Economy", Name="Paved Roads", Icon="Stone", Cost=320, Ready=false,
                Desc="Carriers walk 20% faster." },
            new TechDef { Id="biggerhouses", Row=3, Branch="Community", Name="Bigger Houses", Icon="bed", Cost=300, Ready=false,
                Desc="+1 resident per house." },
            new TechDef { Id="freya", Row=3, Branch="Community", Name="Freya's Shrine", Icon="Dandelion", Cost=300, Ready=false,
                Desc="+50% growth." },
            new TechDef { Id="seers", Row=3, Branch="Community", Name="Order of Seers", Icon="GreydwarfEye", Cost=350, Ready=false,
                Desc="Seers move in." },
            new TechDef { Id="maces", Row=3, Branch="War", Name="Mace Smith", Icon="MaceBronze", Cost=320, Ready=false,
                Desc="Mace bearers." },
            new TechDef { Id="healing", Row=3, Branch="War", Name="Healing", Icon="MeadHealthMedium", Cost=320, Ready=false,
                Desc="A healer in every squad." },
            new TechDef { Id="watchtower", Row=3, Branch="War", Name="Watchtower", Icon="piece_walltorch", Cost=300, Ready=false,
                Desc="Towers shoot at enemies." },
        };

        /// <summary>
        /// Linear search that returns the first match, or null for an unknown id.
        /// </summary>
        public static TechDef Get(string id)
        {
            return System.Linq.Enumerable.FirstOrDefault(All, _ => _.Id == id);
        }

        /// <summary>
        /// With DevTools.AllTiers every tech counts as owned, so all effect multipliers apply at
        /// once; without a loaded world nothing counts.
        /// </summary>
        public static bool Has(string id)
        {
            return DevTools.AllTiers || (AnnoWorld.Loaded && AnnoWorld.Data.Techs.Contains(id));
        }

        // Row n opens once the current age reaches n - 1.
        public static bool RowOpen(int row)
        {
            // Row 2 needs Ages.Current of at least 1 and row 3 needs at least 2. AllTiers opens
            // every row.
            return row <= 1 || DevTools.AllTiers || Ages.Current >= row - 1;
        }

        public static float Knowledge { get { return AnnoWorld.Data.Knowledge; } }

        public static void AddKnowledge(float k, string why = null)
        {
            // Zero or negative gains are dropped, and so is any gain when no world is loaded.
            // KnowledgeTotal only ever grows, keeping a lifetime sum while Research spends
            // Knowledge.
            if (k <= 0 || !AnnoWorld.Loaded) return;
            AnnoWorld.Data.Knowledge += k;
            AnnoWorld.Data.KnowledgeTotal += k;
            // A toast appears only when a reason is given and the gain is at least 5, so the
            // untitled gains passed by Tick never toast.
            if (why != null && k >= 5) AnnoMode.Toast("+" + Mathf.RoundToInt(k) + " knowledge  ·  " + why);
        }

        /// <summary>
        /// Checks run in a fixed order (owned, not ready, row closed, too little knowledge, missing
        /// goods), and the first failure is returned. Null means every check passed, which Research
        /// relies on. DevTools.FreeBuild skips only the goods check, never the knowledge check.
        /// </summary>
        public static string Blocker(TechDef t)
        {
            if (Has(t.Id)) return "Researched";
            if (!t.Ready) return "Coming in a later update";
            // For example, a closed row-2 tech reads "Unlocks after Eikthyr", taken from
            // RowGate[2].
            if (!RowOpen(t.Row)) return "Unlocks " + RowGate[Mathf.Min(t.Row, RowGate.Length - 1)];
            if (Knowledge < t.Cost) return "Needs " + t.Cost + " knowledge";
            // Lists only the shortfall per good.
            if (!DevTools.FreeBuild && !Economy.Has(t.Goods))
                return "Missing: " + Economy.Missing(t.Goods);
            return null;
        }

        public static string Research(TechDef t)
        {
            string b = Blocker(t);
            if (b != null) return b;
            // Costs are taken only after Blocker returned null. Knowledge was at least Cost, so it
            // cannot drop below zero here, and goods were confirmed before Economy.Spend.
            AnnoWorld.Data.Knowledge -= t.Cost;
            if (!DevTools.FreeBuild) Economy.Spend(t.Goods);
            AnnoWorld.Data.Techs.Add(t.Id);
            AnnoWorld.Note("Researched " + t.Name);
            // The hospitality bonus is applied once, at research time, to sites of Kind 1 and
            // capped at 100, so a relation of 90 becomes 100. Sites added afterwards do not
            // receive it.
            if (t.Id == "hospitality")
                foreach (var s in System.Linq.Enumerable.Where(AnnoWorld.Data.Sites, x => x.Kind == 1))
                    s.Relation = Mathf.Min(100f, s.Relation + 20f);
            // Saving right after the unlock stores the spent knowledge, spent goods and new tech
            // together.
            AnnoWorld.Save();
            return null;
        }

        // ---------------------------------------------------------------- effects
        public static float GatherSpeed(Job j)
        {
            // The bonuses stack multiplicatively. With both techs owned, Job.Holz gets 1.25 × 1.25
            // = 1.5625, while Job.Stein, Job.Sammeln and Job.Jagd get only the 1.25 from
            // flinttools.
            float m = 1f;
            if (Has("flinttools") && (j == Job.Holz || j == Job.Stein || j == Job.Sammeln || j == Job.Jagd)) m *= 1.25f;
            if (Has("sharpaxes") && j == Job.Holz) m *= 1.25f;
            return m;
        }

        /// <summary>
        /// Each of the two techs adds 5, so owning both gives 10.
        /// </summary>
        public static int CarryBonus { get { return (Has("frames") ? 5 : 0) + (Has("wheelbarrows") ? 5 : 0); } }
        public static float TaxMult { get { return Has("thing") ? 1.10f : 1f; } }
        public static float SoldierMult { get { return Has("speardrill") ? 1.25f : 1f; } }
        public static float MarchMult { get { return Has("warhorn") ? 1.20f : 1f; } }
        public static float RaidLootMult { get { return Has("palisade") ? 0.5f : 1f; } }
        public static float GrowthMult { get { return Has("midwives") ? 2f : 1f; } }
        /// <summary>
        /// Unlike TaxMult or MarchMult, owning this tech lowers the value, from 1 to 0.8.
        /// </summary>
        public static float FieldMult { get { return Has("croprotation") ? 0.8f : 1f; } }
        public static float GiftMult { get { return Has("hospitality") ? 2f : 1f; } }

        /// <summary>
        /// Holds the rate found by the most recent Tick, and is zero until the first tick runs.
        /// </summary>
        public static float PerMinute;                  // knowledge per minute

        public static void Tick(float dt)
        {
            // The timer t starts at 0, so the first call after load ticks at once. After that a
            // tick runs every 5 seconds, and any overshoot past zero is discarded.
            if (!AnnoWorld.Loaded) return;
            t -= dt;
            if (t > 0) return;
            t = 5f;
            float k = 0f;
            // Each skald hearth adds its SkaldRate scaled by Levels.Mult for its level. A site
            // with Status 1 adds 1 per minute, Status 2 adds 2, and any other status adds nothing.
            foreach (var e in Ledger.Of(BType.Skaldenfeuer)) k += SkaldRate(e.Pos) * Levels.Mult(Levels.Of(e.Z));
            foreach (var s in AnnoWorld.Data.Sites)
                if (s.Status == 1) k += 1f;
                else if (s.Status == 2) k += 2f;
            PerMinute = k;
            // Converts the per-minute rate into a five-second share: a rate of 6 gives 6 × 5 / 60
            // = 0.5 knowledge per tick. No reason is passed, so no toast appears.
            AddKnowledge(k * 5f / 60f);
        }
        /// <summary>
        /// Seconds left until the next knowledge tick, shared by all Tick calls.
        /// </summary>
        static float t;

        // One point for the hearth, plus half a point for each house within 30 m (at most 12).
        public static float SkaldRate(AnnoBuilding b) { return SkaldRate(b.transform.position) * Levels.Mult(b); }
        /// <summary>
        /// Houses are counted by squared distance, so a house at exactly 30 m is left out. With 8
        /// houses nearby the rate is 1 + 0.5 × 8 = 5; with 20 it is 1 + 0.5 × 12 = 7.
        /// </summary>
        public static float SkaldRate(Vector3 p)
        {
            int houses = System.Linq.Enumerable.Count(Ledger.Buildings,
                h => h.Def.IsHouse && (h.Pos - p).sqrMagnitude < 30f * 30f);
            return 1f + 0.5f * Mathf.Min(12, houses);
        }
    }
}
