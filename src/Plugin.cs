/*
 * Registers the mod with BepInEx. Awake binds every configuration entry into static fields that
 * the rest of the mod reads, copies the miniature settings into Miniature, applies the Harmony
 * patches and attaches AnnoMode and DevTools to the plugin's own GameObject. On quit the world
 * state is saved, and on destroy the patches are removed. The In class wraps the Input System
 * keyboard and mouse, so that a built-in test can inject keys, clicks and a cursor position by
 * frame number instead of real devices.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    [BepInPlugin(Guid, DisplayName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony id.
        /// </summary>
        public const string Guid = "modmaker.valheimcitybuilder";
        public const string DisplayName = "Valheim City Builder";
        public const string DataFolder = "ValheimCityBuilder";
        public const string LookSection = "City Look";
        public const string FlatDefault = "";
        public const string Version = "1.2.2";
        /// <summary>
        /// Set in Awake; Log and Warn do nothing while it is still null.
        /// </summary>
        public static Plugin I;

        public static ConfigEntry<Key> ToggleKey;
        public static ConfigEntry<string> SettlerPrefab;
        public static ConfigEntry<float> ChopDamage, WorkRadius;
        public static ConfigEntry<int> CarryMax;
        public static ConfigEntry<bool> SwingAnimation;
        public static ConfigEntry<bool> MiniOn, AlwaysDay, ClearWeather, HideHud, SupportLink;
        public const string KofiUrl = "https://ko-fi.com/zentano";
        public static ConfigEntry<string> FlatWorlds;
        public static ConfigEntry<bool> FlatAll, FlatNewWorlds;
        public static ConfigEntry<float> FlatFactor, FlatRange;
        public static ConfigEntry<int> ActiveArea;
        public static ConfigEntry<float> FieldGrow, DayTime, AnnoFov, UiScale;
        public static ConfigEntry<float> RegrowTime, MiniStrength;
        public static ConfigEntry<bool> RoadsRequired, Walkers, RegrowOn, FogOn, RaidsOn, BossCamps, EventsOn;
        public static ConfigEntry<bool> GridOn;
        public static ConfigEntry<float> GridSize;
        public static ConfigEntry<bool> SmallNature;
        public static ConfigEntry<float> TreeHeightMin, TreeHeightMax, GrassScale;
        public static ConfigEntry<bool> AnnoLight, HumanSettlers;

        public static bool UiHidden;

        private Harmony harmony;

        void Awake()
        {
            I = this;
            // Each Bind returns the value stored in the config file when the section and key
            // already exist there, and otherwise writes the given default; renaming a section or
            // key therefore starts from the default again.
            ToggleKey = Config.Bind("Steuerung", "AnnoAnsicht", Key.F7,
                "Key that switches between the top-down city view and the Viking view");
            SettlerPrefab = Config.Bind("Siedler", "Prefab", "Dverger",
                "Vanilla-Prefab, das als Siedler-Modell benutzt wird");
            ChopDamage = Config.Bind("Siedler", "HackSchaden", 25f, "Hack-Schaden pro Schlag eines Holzfaellers");
            WorkRadius = Config.Bind("Siedler", "Arbeitsradius", 35f, "Radius um die Huette, in dem gearbeitet wird (Meter)");
            CarryMax = Config.Bind("Siedler", "Traglast", 20, "Wie viel Holz ein Arbeiter traegt, bevor er ins Lager geht");
            // Counted in 64 m zones around the player; the value is only stored here.
            ActiveArea = Config.Bind("Welt", "AktiverBereich", 2,
                "How many 64 m zones around your Viking are fully simulated (Valheim: 1). 2 = soldiers, scouts and creatures up to ~160 m from your Viking keep moving. Higher costs performance.");
            SwingAnimation = Config.Bind("Siedler", "SchlagAnimation", true, "Siedler spielen beim Hacken ihre Angriffsanimation");
            MiniOn = Config.Bind("Optik", "Miniatur", true, "Tilt-Shift-Miniatur-Look in der Stadtansicht (F9)");
            MiniStrength = Config.Bind("Optik", "MiniaturStaerke", 1f, "Staerke des Miniatur-Looks (0.2 - 1.5)");
            AlwaysDay = Config.Bind("Welt", "ImmerTag", true, "Haelt die Tageszeit auf Mittag");
            DayTime = Config.Bind("Welt", "Tageszeit", 0.42f, "Feste Tageszeit fuer ImmerTag (0.5 = Mittag, 0.42 = Vormittag mit schoenen Schatten)");
            AnnoFov = Config.Bind("Optik", "Sichtfeld", 32f, "Kamera-Sichtfeld in der Stadtansicht (klein = Teleobjektiv-Look)");
            ClearWeather = Config.Bind("Optik", "KlaresWetter", true, "In der Stadtansicht immer klares Wetter");
            HideHud = Config.Bind("Optik", "ValheimHudAus", true, "Valheims HUD in der Stadtansicht ausblenden");
            SupportLink = Config.Bind("UI", "ShowSupportLink", true,
                "Show the small 'Support the mod on Ko-fi' link in the city view");
            // The flat-world entries are only bound here; the text notes that they affect newly
            // created worlds.
            FlatWorlds = Config.Bind("Welt", "FlacheWelten", FlatDefault,
                "Extra world names with flat terrain (comma separated). Names containing flat or flach are flat automatically. Only for NEW worlds!");
            FlatAll = Config.Bind("Welt", "AlleWeltenFlach", false,
                "Jede Welt flach machen (Vorsicht bei bestehenden Welten)");
            FlatNewWorlds = Config.Bind("Welt", "NeueWeltenFlach", true,
                "Worlds you create while this mod is installed get flat terrain automatically (their names are added to FlacheWelten). Existing worlds stay untouched.");
            FlatFactor = Config.Bind("Welt", "FlachFaktor", 0.01f,
                "Wie stark Huegel im Flachland bleiben (0.2 = auf 20% gestaucht)");
            FlatRange = Config.Bind("Welt", "FlachBis", 70f,
                "Bis zu dieser Hoehe ueber dem Meer wird gestaucht, darueber bleiben Berge hoch");
            FieldGrow = Config.Bind("Felder", "Wachstumszeit", 150f, "Sekunden bis eine Feldpflanze reif ist");
            UiScale = Config.Bind("Interface", "UiScale", 1f, "Size of the city-builder interface (1 = automatic for your resolution)");

            FogOn = Config.Bind("Welt", "Nebel", true,
                "Unexplored land is covered by clouds in the city view (scouts uncover it)");
            RaidsOn = Config.Bind("Welt", "Ueberfaelle", true,
                "Clans at war and hostile tribes raid your settlement");
            EventsOn = Config.Bind("Welt", "Ereignisse", true,
                "Random events: fire, harvest festival, travelling merchant, thief, blood moon, treasure");
            BossCamps = Config.Bind("Welt", "BossLager", true,
                "Bosses live in guarded camps and are defeated with your army (summoning at the altar is off)");
            RegrowOn = Config.Bind("Wirtschaft", "Nachwachsen", true,
                "Baeume, Steine, Beeren und Wild kommen rund um die Huetten nach");
            RegrowTime = Config.Bind("Wirtschaft", "BaumWachstum", 240f, "Sekunden bis ein nachgewachsener Setzling ein Baum ist");
            RoadsRequired = Config.Bind("Wirtschaft", "Strassenpflicht", true, "Gebaeude brauchen einen Weg zum Lager");
            Walkers = Config.Bind("Wirtschaft", "BewohnerLaufen", true, "Bewohner spazieren durch die Siedlung");
            GridOn = Config.Bind("Bauen", "Raster", true, "Gebaeude am Raster ausrichten (G)");
            GridSize = Config.Bind("Bauen", "RasterGroesse", 2f, "Rastergroesse in Metern");

            // Entries from here on share the LookSection section.
            SmallNature = Config.Bind(LookSection, "SmallNature", true,
                "City-builder scale: small trees, smaller rocks and bushes, short grass");
            TreeHeightMin = Config.Bind(LookSection, "TreeHeightMin", 9f, "Smallest tree height in meters");
            TreeHeightMax = Config.Bind(LookSection, "TreeHeightMax", 14f, "Tallest tree height in meters");
            GrassScale = Config.Bind(LookSection, "GrassScale", 0.5f, "Grass height factor (1 = Valheim default)");
            AnnoLight = Config.Bind(LookSection, "AnnoLight", true,
                "Warm sunlight, less fog and saturated colors in the city view");
            // A stored pair of exactly 5.5 and 9 is replaced by the current defaults 9 and 14; any
            // other pair is kept as the user set it.
            if (Mathf.Approximately(TreeHeightMin.Value, 5.5f) &&
                Mathf.Approximately(TreeHeightMax.Value, 9f))
            {
                TreeHeightMin.Value = 9f;
                TreeHeightMax.Value = 14f;
            }
            HumanSettlers = Config.Bind(LookSection, "HumanVikings", true,
                "Settlers and residents are human Vikings (clothes by tier) instead of Dvergr");
            // These values are copied into Miniature once, at startup.
            Miniature.Enabled = MiniOn.Value;
            Miniature.Strength = MiniStrength.Value;

            // The Harmony id is the plugin Guid, so UnpatchAll(Guid) in OnDestroy removes only the
            // patches made here.
            harmony = new Harmony(Guid);
            // Patches are applied before the components are added, so both components start with
            // the patches already in place.
            Patches.Apply(harmony);
            gameObject.AddComponent<AnnoMode>();
            gameObject.AddComponent<DevTools>();
            Logger.LogInfo("Valheim City Builder 1.2.2 geladen");
        }

        private void OnApplicationQuit()
        {
            // Saving runs on quit with every exception caught and logged, so a failed save never
            // blocks the game from closing.
            try { AnnoWorld.Save(); } catch (System.Exception e) { Warn("Save: " + e.Message); }
        }

        void OnDestroy()
        {
            // Null-safe in case Awake never created the Harmony instance.
            harmony?.UnpatchAll(Guid);
        }

        /// <summary>
        /// Routes messages through the plugin's BepInEx logger.
        /// </summary>
        public static void Log(string s) { I?.Logger.LogInfo(s); }
        public static void Warn(string s) { I?.Logger.LogWarning(s); }
    }

    /// <summary>
    /// Input access for the mod; when Fake is true, the mouse state comes from the Fake fields
    /// instead of the devices.
    /// </summary>
    public static class In
    {
        /// <summary>Used by the built-in test: input comes from the plugin instead of the keyboard.</summary>
        public static bool Fake;
        public static Vector2 FakePos;
        public static Key FakeKey = Key.None;
        public static int FakeKeyFrame = -10;
        public static bool FakeHeld;
        /// <summary>
        /// -10 never equals Time.frameCount, so no fake event fires until a test sets a frame.
        /// </summary>
        public static int FakeDownFrame = -10, FakeUpFrame = -10, GuiClickFrame = -10;
        private static int guiClickUsed = -10;

        /// <summary>
        /// Always reads the real keyboard, even in fake mode; returns false when no keyboard is
        /// present.
        /// </summary>
        public static bool Held(Key k)
        {
            var kb = Keyboard.current; return kb != null && kb[k].isPressed;
        }

        public static bool Pressed(Key k)
        {
            // The fake key is checked whatever Fake says, and it counts as pressed only on the
            // frame FakeKeyFrame.
            if (k == FakeKey && Time.frameCount == FakeKeyFrame) return true;
            var kb = Keyboard.current; return kb != null && kb[k].wasPressedThisFrame;
        }

        public static bool LeftDown => Fake ? Time.frameCount == FakeDownFrame
            : Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
        public static bool LeftUp => Fake ? Time.frameCount == FakeUpFrame
            : Mouse.current != null && Mouse.current.leftButton.wasReleasedThisFrame;
        public static bool LeftHeld => Fake ? FakeHeld
            : Mouse.current != null && Mouse.current.leftButton.isPressed;
        public static bool Shift => Held(Key.LeftShift) || Held(Key.RightShift);
        /// <summary>
        /// In fake mode the right and middle buttons always read false.
        /// </summary>
        public static bool RightDown => !Fake && Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame;
        public static bool MiddleHeld => !Fake && Mouse.current != null && Mouse.current.middleButton.isPressed;
        /// <summary>
        /// Without a mouse device, the position and delta read as zero.
        /// </summary>
        public static Vector2 MousePos => Fake ? FakePos : Mouse.current?.position.ReadValue() ?? Vector2.zero;
        public static Vector2 MouseDelta => Fake ? Vector2.zero : Mouse.current?.delta.ReadValue() ?? Vector2.zero;
        public static float Scroll
        {
            get
            {
                if (Fake) return 0f;
                var m = Mouse.current; if (m == null) return 0f;
                float y = m.scroll.ReadValue().y;
                // Small values pass through unchanged; a raw reading of 120 becomes 1 and -240
                // becomes -2.
                return Mathf.Abs(y) < 10f ? y : y / 120f; // some mice report raw ticks
            }
        }

        /// <summary>A faked click for the in-game GUI (IMGUI reads the old Input system internally).</summary>
        public static bool GuiClick(Rect r)
        {
            // Fires only in fake mode, only on GuiClickFrame, and at most once for that frame.
            if (!Fake || Time.frameCount != GuiClickFrame || guiClickUsed == GuiClickFrame) return false;
            // Only the Repaint event is used, so the click is seen once per OnGUI pass.
            if (Event.current == null || Event.current.type != EventType.Repaint) return false;
            if (!r.Contains(Event.current.mousePosition)) return false;
            // The first rect containing the cursor takes the click, and later checks in the same
            // frame return false.
            guiClickUsed = GuiClickFrame;
            return true;
        }
    }
}
