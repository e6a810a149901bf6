using System;
using System.Linq;

namespace ValheimAnno
{
    /// <summary>Flat worlds: land up to FlachBis above the sea is squeezed by FlachFaktor, the
    /// mountains above keep their shape.</summary>
    public static class Flat
    {
        /// <summary>True while the running world is a flat one.</summary>
        public static bool Active;
        /// <summary>The running world's name, null before a world starts.</summary>
        public static string WorldName;

        /// <summary>A world starts: it is flat with AlleWeltenFlach, when its name is in FlacheWelten,
        /// or when the name holds "flat" or "flach".</summary>
        public static void OnWorld(string name)
        {
            WorldName = name;
            // The list holds new worlds' names with their commas turned to spaces.
            string n = (name ?? "").Trim().Replace(",", " ");
            Active = Plugin.FlatAll.Value
                || n.IndexOf("flat", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("flach", StringComparison.OrdinalIgnoreCase) >= 0
                || Plugin.FlatWorlds.Value.Split(',').Any(x => string.Equals(x.Trim(), n, StringComparison.OrdinalIgnoreCase));
            Plugin.Log("Welt '" + name + "'" + (Active ? " ist flach" : " hat normales Gelaende"));
        }

        /// <summary>The terrain height h as the flat world has it; the sea floor stays as it is.</summary>
        public static float Apply(float h)
        {
            if (!Active) return h;
            float water = AnnoWorld.Water, above = h - water;
            if (above <= 0f) return h;
            float range = Plugin.FlatRange.Value, f = Plugin.FlatFactor.Value;
            // Above the range the land rises as before from the squeezed edge, so no cliff forms there.
            return water + (above < range ? above * f : range * f + above - range);
        }
    }
}
