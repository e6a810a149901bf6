/*
 * Draws the immediate-mode GUI pieces for the tech tree card, the scout lodge and research center
 * info panels, and the world and minimap markers for sites, expeditions and scouts, and declares
 * state shared across the partial class. Each drawing method lays out icons and text relative to a
 * given rect, or to a running y cursor passed by ref that it advances past every row so callers
 * can stack sections. On hover a method writes the shared tip string, and on click it calls into
 * Tech, Scouts or Sites and shows the returned message with Toast. The fields below hold
 * selections, per-building caches, paste ghost state, camera and map zoom state and clipboard
 * types for copied buildings.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        // ----- tech tree card -----------------------------------------------------------------
        void TechCard(TechDef t, Rect cr)
        {
            Name("tech:" + t.Id, cr);
            bool done = Tech.Has(t.Id);
            // Blocker returns null when nothing stops research, so a non-null string is both the
            // lock flag and the reason printed on the card.
            string gate = Tech.Blocker(t);
            bool open = gate == null;
            bool h = UI.Hover(cr);
            // Researched cards use the "on" slot, and the highlight appears only when the card is
            // hovered and open, so locked cards never light up.
            UI.Nine(cr, done ? UI.SlotOn : (h && open) ? UI.SlotHi : UI.Slot, 9);
            // Locked cards are tinted only during repaint: ready cards in an open row get 0.92
            // alpha, all others 0.55, and GUI.color is set back to white once the card is drawn so
            // later widgets aren't tinted.
            if (!done && gate != null && UI.Repaint) GUI.color = new Color(1f, 1f, 1f, t.Ready && Tech.RowOpen(t.Row) ? 0.92f : 0.55f);

            // The icon name is tried as an item sprite first and falls back to a piece sprite.
            Sprite ic = Icons.Item(t.Icon) ?? Icons.Piece(t.Icon);
            UI.Icon(new Rect(cr.x + 10, cr.y + 10, 34, 34), ic);
            UI.Text(new Rect(cr.x + 52, cr.y + 8, cr.width - 60, 22), (done ? "<color=#9ee377>" : "") + "<size=15>" + t.Name + "</size>" + (done ? "</color>" : ""), UI.Small);

            // The checks run in order: researched, then not Ready, then blocked, so a card that is
            // not Ready shows "Coming later" even when it also has a blocker.
            string state = done ? "<color=#9ee377>Researched</color>" : !t.Ready ? "<color=#b3b0a3>Coming later</color>" : gate != null ? "<color=#ff7a62>" + gate + "</color>" : "<color=#9ee377>Click to research</color>";
            UI.Text(new Rect(cr.x + 52, cr.y + 29, cr.width - 60, 16), "<size=11>" + state + "</size>", UI.Small);

            // The body text fills whatever height the card was given, so long descriptions get the room they need instead of spilling over.
            float descY = cr.y + 50f, descH = cr.height - 50f - (done ? 8f : 30f);
            // For a 140 px card, descH is 140 - 50 - 30 = 60 while unresearched and 82 once
            // researched; heights of 14 or less draw no text.
            if (descH > 14) UI.Text(new Rect(cr.x + 12, descY, cr.width - 22, descH), "<size=12>" + t.Desc + "</size>", WrapL);

            if (!done)
            {
                // The cost row sits 24 px above the card bottom, which is why unresearched cards
                // reserve 30 px below the description.
                float cx = cr.x + 12, cy = cr.yMax - 24;
                UI.Icon(new Rect(cx, cy, 18, 18), Icons.Item("Thunderstone") ?? Icons.Item("Ruby"));
                // The knowledge cost turns red when stored knowledge is below it.
                UI.Text(new Rect(cx + 22, cy - 1, 50, 20), "<size=13><color=" + (Tech.Knowledge >= t.Cost ? "#efe6cf" : "#ff7a62") + ">" + t.Cost + "</color></size>", UI.Small);
                if (t.Goods.Count > 0) UI.CostRow(cx + 72, cy, t.Goods, 18, UI.Tiny);
            }
            GUI.color = Color.white;
            if (h) tip = "<b>" + t.Name + "</b>\n" + t.Desc + "\n\n" + state;
            // Research returns null on success, so the toast shows either its message or the
            // success line.
            if (!done && UI.Click(cr)) Toast(Tech.Research(t) ?? t.Name + " researched!");
        }

        // ----- info panel: scout lodge --------------------------------------------------------
        void ScoutLodgeInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            // Scouts owned by this lodge, found by the building's bid; their count feeds both the
            // header and the training cap.
            List<ZDO> mine = Scouts.Of(b.Bid);
            int wait = Scouts.Queue(b);
            Section(x, ref y, cw, "Scouts  " + mine.Count + " / " + Scouts.PerLodgeOf(b));
            foreach (ZDO z in mine)
            {
                UI.Icon(new Rect(x, y, 26, 26), Icons.Item("CapeDeerHide") ?? Icons.Item("ArmorLeatherChest"));
                UI.Text(new Rect(x + 32, y, cw - 300, 26), "<size=13>" + Scout.StateOf(z) + "</size>", UI.Small);
                // The three buttons are 84 + 4 + 84 + 4 + 86 = 262 px wide in total, so starting
                // at cw - 262 puts the last one flush with the right edge.
                float bx = x + cw - 262;
                if (UI.Button(new Rect(bx, y - 2, 84, 28), "Explore")) Scouts.Order(z, ScoutState.Explore, Vector3.zero);
                // The scout is remembered as the map target and the world map opens, and the
                // building selection is cleared.
                if (UI.Button(new Rect(bx + 88, y - 2, 84, 28), "Send…")) { scoutTargeting = z; mapOpen = true; selBuildings.Clear(); }
                if (UI.Button(new Rect(bx + 176, y - 2, 86, 28), "Recall")) Scouts.Order(z, ScoutState.Home, Vector3.zero);
                y += 34;
            }

            if (wait > 0)
            {
                UI.Text(new Rect(x, y, 200, 18), "Training (" + wait + " waiting)", UI.Small);
                // The timer is divided by the training time the tooltip quotes, so the bar runs
                // from 0 to 1 over one scout.
                UI.Bar(new Rect(x + 200, y + 4, cw - 210, 11), b.ProdTimer / Scouts.TrainSeconds);
                y += 26;
            }

            Section(x, ref y, cw, "Train a scout");
            float nx = UI.CostRow(x, y, Scouts.TrainCost);
            // FreeWorkers is clamped at 0 so a shortage never shows a negative count.
            int free = Mathf.Max(0, Economy.FreeWorkers(1));
            UI.Icon(new Rect(nx + 10, y - 1, 24, 24), Icons.Item(TierItem(1)));
            UI.Text(new Rect(nx + 38, y, 220, 22), "1 Viking  <size=12><color=#b3b0a3>(" + free + " free)</color></size>");
            Rect tb = new Rect(x + cw - 150, y - 6, 150, 32);
            // && binds tighter than ||, so FreeBuild alone enables the button; otherwise living
            // plus queued scouts must stay under the cap, e.g. cap 3 with 2 scouts and 1 waiting
            // gives 3 < 3, which is false.
            bool canTrain = DevTools.FreeBuild || (mine.Count + wait) < Scouts.PerLodgeOf(b) && free > 0 && Economy.Has(Scouts.TrainCost);
            // Train returns null on success, giving the "Scout in training" toast; any other
            // string is shown as is.
            if (UI.Button(tb, "Train", false, canTrain)) Toast(Scouts.Train(b) ?? "Scout in training");
            if (UI.Hover(tb)) tip = "<b>Train a scout</b>\nTakes " + Mathf.RoundToInt(Scouts.TrainSeconds) + " s. Scouts run into the fog on their own and uncover the land. Send them somewhere with the world map.";
            y += 38;
        }

        // ----- info panel: research center ----------------------------------------------------
        void SkaldInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            Section(x, ref y, cw, "Knowledge");
            float rate = Tech.SkaldRate(b);
            UI.Icon(new Rect(x, y, 34, 34), Icons.Item("Thunderstone") ?? Icons.Item("Ruby"));
            // The rate prints with at most one decimal, so 2.5 shows as "+2.5" and 2.0 as "+2".
            UI.Text(new Rect(x + 42, y - 2, 300, 22), "+" + rate.ToString("0.#") + " <size=13><color=#b3b0a3>per minute</color></size>", UI.Num);
            UI.Text(new Rect(x + 42, y + 20, cw - 50, 18), "1 base + 0.5 for every home within 30 m", UI.Tiny);
            y += 50;

            Section(x, ref y, cw, "Total");
            // Stored knowledge is floored before formatting, so 12.9 shows as 12.
            UI.Text(new Rect(x, y, cw, 22), UI.Fmt(Mathf.FloorToInt(Tech.Knowledge)) + " knowledge stored  ·  +" + Tech.PerMinute.ToString("0.#") + " per minute in total");
            y += 30;

            // Opening research also clears the building selection.
            if (UI.Button(new Rect(x, y, 200, 32), "Open research")) { researchOpen = true; selBuildings.Clear(); }
            y += 40;
        }

        // Plates over discovered sites and nearby expeditions.
        void DrawSiteLabels(Camera cam)
        {
            // Discovered sites first, then any active expeditions.
            foreach (SiteData s in Sites.All)
            {
                if (!s.Discovered) continue;
                Vector3 p = Sites.Pos(s);
                // y is zeroed so only horizontal distance from Focus counts against the 650 m
                // cutoff.
                Vector3 fl = p - Focus; fl.y = 0;
                if (fl.magnitude > 650f) continue;
                // The plate anchors 12 m above terrain, and sites that ToScreen rejects are
                // skipped.
                if (!ToScreen(cam, new Vector3(p.x, AnnoWorld.Height(p) + 12, p.z), out Vector2 sp)) continue;
                Color kc = Sites.KindColor(s);
                string nm = "<color=#" + ColorUtility.ToHtmlStringRGB(kc) + ">" + s.Name + "</color>";
                string sub = Sites.KindNames[s.Kind] + "  ·  " + Sites.StatusName(s);
                Vector2 a = UI.Small.CalcSize(new GUIContent(nm)), c = UI.Tiny.CalcSize(new GUIContent(sub));
                // The plate fits the wider of its two lines plus 28 px; text widths of 120 and 90
                // give a 148 px plate.
                float w = Mathf.Max(a.x, c.x) + 28, h = 44;
                // The plate is centred on the screen point with its bottom edge on it.
                Rect r = new Rect(sp.x - w / 2, sp.y - h, w, h);
                UI.PlateBox(r);
                UI.Text(new Rect(r.x, r.y + 3, w, 22), nm, UI.SmallC);
                UI.Text(new Rect(r.x, r.y + 23, w, 17), sub, UI.TinyC);
                Reg(r);
                if (UI.Hover(r)) tip = "Click to open";
                if (UI.Click(r)) OpenSite(s.Id);
            }
            foreach (ExpeditionData e in Expeditions.All)
            {
                Vector3 p = new Vector3(e.X, 0, e.Z);
                Vector3 ef = p - Focus; ef.y = 0;
                // Expeditions use a tighter 500 m radius than sites.
                if (ef.magnitude > 500f) continue;
                // The screen position is discarded; this ToScreen call serves only as a visibility
                // check before WorldPlate projects the point itself.
                if (!ToScreen(cam, new Vector3(p.x, AnnoWorld.Height(p) + 5, p.z), out _)) continue;
                // Kind 1 draws red, and every other kind draws light blue.
                bool hostile = e.Kind == 1;
                WorldPlate(cam, new Vector3(p.x, AnnoWorld.Height(p) + 5, p.z), hostile ? "<color=#ff7a62>" + e.Label + "</color>" : "<color=#9fd8ff>" + e.Label + "</color>");
            }
        }

        void DrawMinimapSites()
        {
            foreach (SiteData s in Sites.All)
            {
                if (s.Discovered && MapPoint(Sites.Pos(s), out Vector2 m))
                { UI.Tex(new Rect(m.x - 6, m.y - 6, 12, 12), UI.Dot, new Color(0, 0, 0, 0.6f)); UI.Tex(new Rect(m.x - 5, m.y - 5, 10, 10), UI.Dot, Sites.KindColor(s)); }
            }
            foreach (ExpeditionData e in Expeditions.All)
            {
                if (MapPoint(new Vector3(e.X, 0, e.Z), out Vector2 m))
                    UI.Tex(new Rect(m.x - 6, m.y - 6, 12, 12), UI.Diamond, e.Kind == 1 ? UI.Red : new Color(0.6f, 0.85f, 1f));
            }
            // Scouts appear as 6 px white dots, and null or invalid ZDOs are skipped.
            foreach (ZDO z in Roster.ScoutZdos)
                if (z != null && z.IsValid() && MapPoint(z.GetPosition(), out Vector2 m)) UI.Tex(new Rect(m.x - 3, m.y - 3, 6, 6), UI.Dot, Color.white);
        }

        readonly List<GameObject> selTrees = new List<GameObject>();
        readonly List<AnnoBuilding> selBuildings = new List<AnnoBuilding>();
        readonly List<Soldier> selSoldiers = new List<Soldier>();
        string bpSearch = "";
        /// <summary>
        /// Per building instance id: the time a value was worked out and the value, the age
        /// (AgeCached, kept 5 s) or the count in range (NearCached, kept 1 s).
        /// </summary>
        readonly Dictionary<int, KeyValuePair<float, int>> ageCache = new Dictionary<int, KeyValuePair<float, int>>();
        readonly Dictionary<int, KeyValuePair<float, int>> nearCache = new Dictionary<int, KeyValuePair<float, int>>();

        readonly List<GameObject> pasteItemGhosts = new List<GameObject>();
        readonly List<bool> pasteItemBlocked = new List<bool>();
        readonly List<GameObject> pasteRoadGhosts = new List<GameObject>();
        /// <summary>
        /// Positive infinity never equals a real position, so the first comparison against a pivot
        /// always differs.
        /// </summary>
        Vector3 pastePivot = Vector3.positiveInfinity;
        /// <summary>
        /// NaN compares unequal to every float, itself included, so the first yaw check can never
        /// match.
        /// </summary>
        float pasteLastYaw = float.NaN;
        readonly List<KeyValuePair<AnnoBuilding, Vector3>> areaCenters = new List<KeyValuePair<AnnoBuilding, Vector3>>();
        readonly HashSet<AnnoBuilding> areaHits = new HashSet<AnnoBuilding>();
        Vector3 rangeAt = Vector3.positiveInfinity;
        /// <summary>
        /// A NaN x component makes this vector unequal to every real position.
        /// </summary>
        Vector3 coastAt = new Vector3(float.NaN, 0, 0);

        // Barracks (by bid) picked for the next attack.
        readonly HashSet<int> attackPick = new HashSet<int>();
        static readonly string[] SiteTabs = { "Overview", "Trade", "Diplomacy", "Attack" };

        static readonly string[] Cats = { "Residences", "Raw Materials", "Production", "Public", "Military", "Harbor", "Roads", "Blueprints" };

        /// <summary>
        /// mapCenter starts with a NaN x, a value no real map centre equals.
        /// </summary>
        float mapZoom = 1f; Vector2 mapCenter = new Vector2(float.NaN, 0);
        float zoomFrom = 1f, zoomTo = 1f, zoomDur = -1f;

        /// <summary>
        /// These are static, so camera distance, target and base field of view are shared by every
        /// AnnoMode instance; baseFov starts at -1.
        /// </summary>
        static float dist = 90f, distTarget = 90f, baseFov = -1f;

        public static float PitchOverride = float.NaN;
        static Vector3 anchorPos = Vector3.positiveInfinity;

        /// <summary>
        /// Two static rect lists, uiRects and uiNext, shared by all instances.
        /// </summary>
        static readonly List<Rect> uiRects = new List<Rect>(), uiNext = new List<Rect>();
        static readonly string[] StorageGoods = { "Wood", "Stone", "Flint", "Coins", "Raspberry", "Blueberries", "Mushroom", "Carrot", "Honey", "RawMeat", "DeerMeat", "CookedMeat", "CookedDeerMeat", "FishCooked", "MeadHealthMinor", "Coal", "Barley", "BarleyFlour", "Bread", "LeatherScraps", "DeerHide", "SpearFlint", "ShieldWood" };

        /// <summary>
        /// A notice with its text, the time it lasts until, and an optional label and action.
        /// </summary>
        class Note { public string Text; public float Until; public string Label; public System.Action Act; }
        static readonly List<Note> notes = new List<Note>();
        public static bool Hints = true;
        public static readonly Dictionary<string, Rect> Named = new Dictionary<string, Rect>();
        public static float PortraitBarY = 0.8f;
        public static float PortraitTopY = 96f;

        /// <summary>
        /// One copied building: its definition or blueprint plan, its offset and yaw within the
        /// copy, its cost, the building it came from, and that building's centre and yaw.
        /// </summary>
        public class ClipItem
        {
            public BDef Def;
            public Blueprint Plan;
            public Vector3 Off;
            public float Yaw;
            public bool Free;
            public Dictionary<string, int> Cost;
            public AnnoBuilding Source;
            public int Group;
            public Vector3 SrcCenter;
            public float SrcYaw;
        }
        public class Clip
        {
            public string Name;
            public bool Move, OnRoadGrid;
            public readonly List<ClipItem> Items = new List<ClipItem>();
            /// <summary>
            /// Road cells are kept as grid coordinates paired with their road kind, separate from the
            /// building items.
            /// </summary>
            public List<KeyValuePair<Vector2Int, int>> Roads = new List<KeyValuePair<Vector2Int, int>>();
            /// <summary>
            /// Sums the part counts of every item's plan; an empty clip gives 0.
            /// </summary>
            public int Parts { get { return Items.Sum(i => i.Plan.Parts.Count); } }
        }

    }
}
