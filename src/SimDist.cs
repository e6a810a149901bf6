using UnityEngine;

namespace ValheimAnno
{
    /// <summary>How many 64 m zones around the Viking the game fully simulates (config AktiverBereich).</summary>
    public static class SimDist
    {
        /// <summary>The game's simulated zones now; 0 before the zone system starts.</summary>
        internal static int Area => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 0;

        /// <summary>Sets the configured area once the zone system stands.</summary>
        public static void Ensure() => Set(Plugin.ActiveArea.Value);

        /// <summary>Sets the simulated area, at least the game's own single zone.</summary>
        internal static void Set(int zones)
        {
            zones = Mathf.Max(1, zones);
            if (ZoneSystem.instance == null || ZoneSystem.instance.m_activeArea == zones) return;
            ZoneSystem.instance.m_activeArea = zones;
            Plugin.Log("[Welt] Simulationsbereich: " + zones + " Zonen");
        }
    }

    /// <summary>Keeps the game fluid: a slow frame rate shrinks the simulated area, a good one lets it
    /// grow back to the configured size.</summary>
    public static class Perf
    {
        const float Window = 10f, Slow = 25f, Good = 50f;
        static float t;
        static int frames;

        /// <summary>Counts frames and weighs the frame rate every ten real seconds.</summary>
        public static void Tick(float dt)
        {
            // Real time, since the dev tools may run the game's clock faster.
            frames++;
            t += Time.unscaledDeltaTime;
            if (t < Window) return;
            float fps = frames / t;
            frames = 0;
            t = 0f;
            int area = SimDist.Area;
            if (area == 0) return;
            if (fps < Slow && area > 1) SimDist.Set(area - 1);
            else if (fps > Good && area < Plugin.ActiveArea.Value) SimDist.Set(area + 1);
        }
    }
}
