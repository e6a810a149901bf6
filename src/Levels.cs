using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Workplace levels 1 to 3 (ZDO anno_lvl): each level works faster and needs a later age.</summary>
    public static class Levels
    {
        public const int Max = 3;

        /// <summary>Workplaces, barracks, lodges and skald fires have levels; houses and warehouses don't.</summary>
        public static bool Upgradeable(BDef d) =>
            d != null && !d.IsHouse && (d.Job != Job.None || d.Seconds > 0f
                || d.Type == BType.Kaserne || d.Type == BType.Spaeherhuette || d.Type == BType.Skaldenfeuer);

        public static int Of(ZDO z) => z == null ? 1 : Mathf.Clamp(z.GetInt("anno_lvl", 1), 1, Max);

        public static int Of(AnnoBuilding b) => b != null && b.Valid ? Of(b.NV.GetZDO()) : 1;

        /// <summary>Work speed of a level: 1, 1.5 and 2.</summary>
        public static float Mult(int level) => 1f + 0.5f * (Mathf.Clamp(level, 1, Max) - 1);

        public static float Mult(AnnoBuilding b) => Mult(Of(b));

        /// <summary>Age a level needs: one age past the building's own per level.</summary>
        public static int AgeNeeded(BDef d, int level) => Mathf.Min(Ages.Max, d.Tier + level - 1);

        /// <summary>The building's cost again, times the level.</summary>
        public static Dictionary<string, int> Cost(BDef d, int level) => d.Cost.ToDictionary(kv => kv.Key, kv => kv.Value * level);

        public static string Effect(BDef d, int level)
        {
            string what = d.Type == BType.Spaeherhuette ? "Trains faster and houses " + Scouts.PerLodgeFor(level) + " scouts"
                : d.Type == BType.Skaldenfeuer ? "Gives more knowledge"
                : d.Type == BType.Kaserne ? "Trains faster and holds more spearmen"
                : "Works faster";
            return what + "  ·  speed ×" + Mult(level).ToString("0.#");
        }

        /// <summary>The authored design of the building for the age it is planned at, with that age, or null.</summary>
        public static Blueprint AgeDesign(BDef d, out int age)
        {
            age = Ages.ForBuilding(d);
            var ch = Imports.Choices(d, age);
            return ch.Count > 0 ? ch[0].Plan : null;
        }

        /// <summary>Why the building can't go up a level now, or null.</summary>
        public static string Blocker(AnnoBuilding b)
        {
            var d = b.Def;
            int next = Of(b) + 1;
            if (!Upgradeable(d)) return "Has no levels";
            if (next > Max) return "Max level";
            if (!b.Done) return "Under construction";
            if (Ruins.Is(b)) return "Ruined";
            if (!DevTools.AllTiers && Ages.Current < AgeNeeded(d, next)) return "Needs " + Ages.Name(AgeNeeded(d, next));
            var cost = Cost(d, next);
            if (!DevTools.FreeBuild && !Economy.Has(cost))
                return "Missing: " + Economy.Missing(cost);
            return null;
        }

        /// <summary>
        /// Pays and raises the level; the building is renovated in the current age's style, and at
        /// level 3 rebuilt as the age's own design where there is one. Returns an error or null.
        /// </summary>
        public static string Upgrade(AnnoBuilding b, MonoBehaviour runner)
        {
            string block = Blocker(b);
            if (block != null) return block;
            int next = Of(b) + 1;
            if (!DevTools.FreeBuild) Economy.Spend(Cost(b.Def, next));
            var z = b.NV.GetZDO();
            z.Set("anno_lvl", next);
            if (Styles.Describe(Ages.Current) != null) z.Set("anno_style", Ages.Current);
            if (next == Max && AgeDesign(b.Def, out _) != null) return HouseGen.Rebuild(b, runner);
            return null;
        }
    }

    /// <summary>The age whose materials a building was last renovated with (ZDO anno_style).</summary>
    public static class Styles
    {
        static readonly string[] Materials =
        {
            null, "fine wood and bronze", "stone and iron", "silver and wolf pelts",
            "black metal and linen", "black marble and yggdrasil wood", "flametal and ashen stone",
        };

        public static int Of(AnnoBuilding b) => b != null && b.Valid ? b.NV.GetZDO().GetInt("anno_style", 0) : 0;

        /// <summary>What an age's renovation uses, or null for the first age.</summary>
        public static string Describe(int age) => Materials[Mathf.Clamp(age, 0, Materials.Length - 1)];
    }
}
