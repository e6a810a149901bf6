using System;
using System.Linq;

namespace ValheimAnno
{
    /// <summary>Flat worlds: land between the shore and FlachBis above the sea is squeezed by
    /// FlachFaktor onto a plain a little above the sea, the mountains above keep their shape.</summary>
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

        /// <summary>Land up to this height above the sea keeps its shape, so the plain stays dry land.</summary>
        const float Shore = 2f;

        /// <summary>The terrain height h as the flat world has it; the sea floor and the shore stay as they are.</summary>
        public static float Apply(float h)
        {
            if (!Active) return h;
            float water = AnnoWorld.Water, above = h - water;
            if (above <= Shore) return h;
            float range = Plugin.FlatRange.Value, f = Plugin.FlatFactor.Value;
            // Above the range the land rises as before from the squeezed edge, so no cliff forms there.
            return water + Shore + (above < range ? (above - Shore) * f : (range - Shore) * f + above - range);
        }
    }
}
