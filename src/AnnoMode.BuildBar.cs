/*
 * Draws the settlement mode's screen GUI. This covers the top status bar (with a settlement corner
 * and storage window on desktop), the bottom build bar with category tabs, copy and demolish
 * buttons, the trays that open above it, and the hover cards. Drawing methods register their rects
 * through Reg and tag several through Name. Hover code only writes the shared fields tip, tipDef
 * and tipAnchor, which DrawTooltip reads afterwards. DrawBuildBar resets trayTop and each tray
 * then moves it up to its own top edge, so DrawBuildTip can place its card above whatever tray was
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Lays out the status bar left to right with a running x (gx), advancing by fixed steps
        /// that must stay in step with the width formula below.
        /// </summary>
        void DrawTopBar()
        {
            // On a portrait screen the whole settlement corner, storage key and storage window are
            // skipped.
            if (!UI.Portrait)
            {
                // settlement + age in the corner on desktop. On a portrait phone the portrait itself
                // does this job, and that square corner covers the left column.
                Rect town = Reg(new Rect(18, 12, 280, 84));
                UI.Frame(town);
                UI.TextShadow(new Rect(town.x, town.y + 5, town.width, 26), Flat.WorldName ?? "Settlement", UI.HeadC);
                UI.Text(new Rect(town.x, town.y + 29, town.width, 16), "<color=#f5d07a>" + Ages.Name(Ages.Current) + "</color>", UI.TinyC);
                if (UI.Hover(new Rect(town.x, town.y, town.width, 46)))
                    tip = "<b>" + Ages.Name(Ages.Current) + "</b>\nNew buildings use the materials of this age. Each defeated boss opens the next age.\n" + BossAltar.Hint();
                // storage key at the left of the bottom row
                float sx = town.x + 18;
                // QuickGood returns the x after its own text, so Wood and Stone sit side by side
                // however wide their numbers are.
                sx = QuickGood(sx, town.y + 53, "Wood");
                sx = QuickGood(sx, town.y + 53, "Stone");
                // Flips storageOpen; the window below is drawn on every pass while it stays true.
                if (UI.Button(new Rect(town.xMax - 92, town.y + 52, 78, 22), storageOpen ? "Close" : "Storage", false, true))
                    storageOpen = !storageOpen;
                // The storage window hangs 14 px below the corner frame.
                if (storageOpen) DrawStorage(town.x, town.yMax + 14);
            }

            // top bar: coins, tax, tiers, needs countdown
            var tiers = Enumerable.Range(1, 3).Where(t => t == 1 || Economy.Capacity(t) > 0).ToList();
            bool anySites = HouseGen.Sites.Count > 0;
            // 379 covers the coins and knowledge blocks plus padding, 150 per shown tier, 90 for
            // the site counter and 120 for the needs timer. Tier 1 is always listed, tiers 2 and 3
            // only once they have capacity, so two tiers and no sites give 379 + 300 + 120 = 799.
            float w = 379 + tiers.Count * 150 + (anySites ? 90 : 0) + 120;
            // top on desktop. On a portrait phone it sits below the portrait, otherwise it lands in the
            // middle of the screen just like the build bar would.
            Rect bar = Reg(new Rect((UI.W - w) / 2, UI.Portrait ? PortraitTopY : 10, w, 54));
            Name("topbar", bar);
            UI.Frame(bar);

            // gx is replaced at the end of the coins block, so its first value here is never read.
            float gx = bar.x + 24, ty = bar.y + 10;
            float bx = bar.x + 24;
            var coinsRect = new Rect(bx, ty, 165, 34);
            UI.Icon(new Rect(bx, ty, 34, 34), Icons.Item("Coins"));
            UI.Text(new Rect(bx + 42, ty - 3, 120, 22), UI.Fmt(Economy.Count("Coins")), UI.Num);
            // The tax line turns green only when the last tax was above zero.
            UI.Text(new Rect(bx + 42, ty + 18, 120, 16),
                "<color=" + (Colony.LastTax > 0 ? "#9ee377" : "#b3b0a3") + ">+" + Colony.LastTax + " per minute</color>", UI.Tiny);
            // Hovering anywhere in the 165 px coins block shows the balance tip.
            if (UI.Hover(coinsRect))
                tip = "<b>Balance</b>\nYour residents pay taxes every minute, as long as their needs are met and they have a road to a warehouse.";
            gx = bx + 175;

            Sep(gx - 12, bar);
            // gx continues from whatever x KnowledgeChunk returns.
            gx = KnowledgeChunk(gx, ty);

            foreach (int t in tiers)
            {
                Sep(gx - 12, bar);
                var r = new Rect(gx, ty, 140, 34);
                UI.Icon(new Rect(gx, ty, 34, 34), Icons.Item(TierItem(t)));
                UI.Text(new Rect(gx + 42, ty - 3, 100, 22), Economy.Population(t) + " <size=13><color=#b3b0a3>/ " + Economy.Capacity(t) + "</color></size>", UI.Num);
                // A tier with no capacity counts as met, so an empty tier shows a green dot rather
                // than a red one.
                bool met = Colony.Satisfied[t] || Economy.Capacity(t) == 0;
                UI.Tex(new Rect(gx + 42, ty + 22, 9, 9), UI.Dot, met ? UI.Green : UI.Red);
                UI.Text(new Rect(gx + 55, ty + 18, 90, 16), Defs.TierNames[t], UI.Tiny);
                if (UI.Hover(r))
                {
                    // Each need line gets an Ok mark when the stock of any of its accepted items
                    // reaches the required amount.
                    var needs = string.Join("\n", Defs.Needs[t].Select(n => "  " + Ok(Economy.CountAny(n.Items) >= n.Amount) + "  " + n.Label).ToArray());
                    // Free workforce is clamped at zero, so a shortfall shows as 0 instead of a
                    // negative number.
                    tip = "<b>" + Defs.TierNames[t] + "</b>\nPopulation " + Economy.Population(t) + " / " + Economy.Capacity(t)
                        + "\nFree workforce: " + Mathf.Max(0, Economy.FreeWorkers(t))
                        + "\n\nNeeds:\n" + needs
                        + (Colony.Missing[t] != null ? "\n\n<color=#ff7a62>Missing: " + Colony.Missing[t] + "</color>" : "");
                }
                // Must match the 150 per tier in the width sum, or later blocks overflow the
                // frame.
                gx += 150;
            }

            if (anySites)
            {
                Sep(gx - 12, bar);
                UI.Icon(new Rect(gx, ty + 2, 30, 30), Icons.Item("Hammer"));
                UI.Text(new Rect(gx + 36, ty, 50, 34), HouseGen.Sites.Count.ToString(), UI.Num);
                // Progress is Done over Total with Total floored at 1, so a site with Total 0
                // shows 0% instead of dividing by zero; Done 3 of Total 4 shows 75%.
                if (UI.Hover(new Rect(gx, ty, 80, 34))) tip = "<b>Construction sites</b>\n" +
                    string.Join("\n", HouseGen.Sites.Select(s => s.Name + "  " + Mathf.RoundToInt(100f * s.Done / Mathf.Max(1, s.Total)) + "%").ToArray());
                gx += 90;
            }

            Sep(gx - 12, bar);
            // Rounded up, so 14.2 seconds left reads as 15.
            int secs = Mathf.CeilToInt(Colony.NextNeedIn);
            UI.Text(new Rect(gx, ty - 3, 110, 20), "Needs check", UI.Tiny);
            // The fill runs over one need interval. At NextNeedIn 15 the bar is 0.75 full.
            UI.Bar(new Rect(gx, ty + 17, 96, 11), 1 - Colony.NextNeedIn / Colony.NeedInterval);
            // The hover rect covers both the label and the progress bar.
            if (UI.Hover(new Rect(gx, ty, 110, 34)))
                tip = "<b>Needs check in " + secs + " s</b>\nEvery minute your residents consume goods from the warehouses. Satisfied homes grow and pay taxes.";
        }

        /// <summary>
        /// Draws a thin vertical gold divider at 45% opacity, inset 11 px from the top and bottom
        /// of the bar.
        /// </summary>
        void Sep(float x, Rect bar)
        {
            UI.Tex(new Rect(x, bar.y + 11, 1.5f, bar.height - 22), UI.White, new Color(UI.Gold.r, UI.Gold.g, UI.Gold.b, .45f));
        }

        /// <summary>
        /// Draws one good's icon and formatted stock, then returns the x where the next good should
        /// start.
        /// </summary>
        float QuickGood(float x, float y, string item)
        {
            UI.Icon(new Rect(x, y, 22, 22), Icons.Item(item));
            string s = UI.Fmt(Economy.Count(item));
            UI.Text(new Rect(x + 26, y, 60, 22), s, UI.Small);
            // The gap is measured from the rendered text width. A number 24 px wide returns x + 30
            // + 24 + 14 = x + 68.
            return x + 30 + UI.Small.CalcSize(new GUIContent(s)).x + 14;
        }

        /// <summary>
        /// Lays the storage goods out in a 5-column grid of 50 px cells with 6 px gaps. With 12
        /// goods there are 3 rows, a width of 5*50 + 4*6 + 36 = 310 and a height of 3*56 + 84 =
        /// 252.
        /// </summary>
        void DrawStorage(float x, float y)
        {
            int cols = 5; float cell = 50, gap = 6;
            int rows = Mathf.CeilToInt(StorageGoods.Length / (float)cols);
            var win = Reg(new Rect(x, y, cols * cell + (cols - 1) * gap + 36, rows * (cell + gap) + 84));
            UI.Frame(win);
            UI.TextShadow(new Rect(win.x, win.y + 8, win.width, 24), "Settlement Storage", UI.HeadC);
            // The warehouse count only feeds the subtitle line.
            int lagers = Ledger.Count(BType.Lager);
            UI.Text(new Rect(win.x, win.y + 32, win.width, 16),
                "<color=#b3b0a3>" + lagers + " warehouse" + (lagers == 1 ? "" : "s") + " share it  ·  up to " + Economy.Cap("Wood") + " of each good</color>", UI.TinyC);
            UI.Divider(win.x + 20, win.y + 52, win.width - 40);

            for (int i = 0; i < StorageGoods.Length; i++)
            {
                string g = StorageGoods[i];
                // Cells fill row by row: index 7 lands in column 2 of row 1.
                var r = new Rect(win.x + 18 + (i % cols) * (cell + gap), win.y + 64 + (i / cols) * (cell + gap), cell, cell);
                int n = Economy.Count(g);
                // Empty goods are dimmed only while repainting, and the colour is reset right
                // after the slot so the dimming does not leak into later drawing.
                if (n == 0 && UI.Repaint) GUI.color = new Color(1, 1, 1, .45f);
                // The last argument is -1 once the stock is at or above the cap, and 0 otherwise.
                UI.GoodSlot(r, Icons.Item(g), n > 0 ? UI.Fmt(n) : "", n >= Economy.Cap(g) ? -1 : 0);
                GUI.color = Color.white;
                // Coins show no cap in the tip, but the full warning still compares coins against
                // Cap like every other good.
                if (UI.Hover(r))
                    tip = "<b>" + Defs.Nice(g) + "</b>\nIn storage: " + n + (g == "Coins" ? "" : " / " + Economy.Cap(g))
                        + (n >= Economy.Cap(g) ? "\n<color=#ff7a62>Full – build another warehouse</color>" : "")
                        + "\n<color=#b3b0a3>Shift+click: take a stack into your backpack</color>";
                // Shift-click is read straight from the raw MouseDown event, and only for goods
                // with stock above zero.
                if (n > 0 && Event.current.type == EventType.MouseDown && Event.current.shift && r.Contains(Event.current.mousePosition))
                {
                    // TakeToPlayer's result is shown as the toast when it is not null. Otherwise a
                    // success line is shown, since ?? binds looser than the string concatenation.
                    Toast(Economy.TakeToPlayer(g) ?? Defs.Nice(g) + " taken into your backpack");
                    // Using the event keeps later controls in this pass from also reacting to the
                    // same click.
                    Event.current.Use();
                }
            }
        }

        /// <summary>
        /// Draws the bottom bar of round buttons: one per category, then copy, then demolish. The
        /// bar's position then becomes the base for whichever tray the open tab needs.
        /// </summary>
        void DrawBuildBar()
        {
            const float s = 66, g = 18;
            int n = Cats.Length + 2;    // tabs + copy button spaced away from demolish
            // With 5 categories n is 7, giving 7*66 + 6*18 + 60 = 630 px.
            float w = n * s + (n - 1) * g + 60;
            // Portrait places the bar at a fraction of the screen height, desktop 60 px above the
            // bottom.
            Rect bar = Reg(new Rect((UI.W - w) / 2, UI.Portrait ? UI.H * PortraitBarY : UI.H - 60, w, 50));
            Name("buildbar", bar);
            UI.Frame(bar);

            // Buttons start 30 px above the 50 px frame, so they stick out of its top edge.
            float x = bar.x + 30, y = bar.y - 30;
            for (int i = 0; i < Cats.Length; i++)
            {
                string c = Cats[i];
                var r = Reg(new Rect(x, y, s, s));
                Name("cat:" + c, r);
                // Only one tab is open at a time; clicking the open tab closes it.
                bool on = tab == c;
                if (UI.RoundButton(r, CatIcon(c), on))
                {
                    // A new or closed tab restarts the blueprint scroll at the top and drops any
                    // keyboard focus.
                    tab = on ? null : c;
                    bpScroll = Vector2.zero;
                    GUIUtility.keyboardControl = 0;
                }
                // Tabs show a hover tip only while closed; the Blueprints tab adds the import
                // count.
                if (UI.Hover(r) && !on) tip = "<b>" + c + "</b>" + (c == "Blueprints" ? "\n" + Imports.All.Count + " imported builds" : "");
                x += s + g;
            }
            // copy action, kept visibly away from demolish so the button cannot be mistaken.
            var copyRect = Reg(new Rect(x, y, s, s));
            Name("btn:copy", copyRect);
            // Copy stays lit while dragging a copy area and while pasting a copied clip, but not
            // while pasting a moved one.
            bool cOn = tool == Tool.CopyArea || (tool == Tool.Paste && clip != null && !clip.Move);
            // Clicking the lit copy button returns to no tool.
            if (UI.RoundButton(copyRect, null, cOn, UI.Copy, UI.Gold)) SetTool(cOn ? Tool.None : Tool.CopyArea);
            if (UI.Hover(copyRect))
                tip = "<b>Copy</b>   <color=#b3b0a3>(Ctrl+C)</color>\nDrag out an area to copy all buildings and roads in it, then place the copy anywhere."
                      + "\n\n<color=#b3b0a3>C over a building: copy just that one\nV over a building: move it\nCtrl+V: place the last copy again</color>";
            x += s + g;
            var demolishRect = Reg(new Rect(x, y, s, s));
            Name("btn:demolish", demolishRect);
            // Demolish toggles the same way, between Demolish and no tool.
            if (UI.RoundButton(demolishRect, null, tool == Tool.Demolish, UI.Cross, UI.Red)) SetTool(tool == Tool.Demolish ? Tool.None : Tool.Demolish);
            if (UI.Hover(demolishRect)) tip = "<b>Demolish</b>   <color=#b3b0a3>(Del)</color>\nClick a building or a road tile.\nHalf the construction cost is refunded.";
            trayTop = bar.y - 40;   // tray's bottom sits just above this bar, wherever that ended up

            // With no tab open only the bar is drawn.
            if (tab == null) return;
            if (tab != "Blueprints" && GUIUtility.keyboardControl != 0) GUIUtility.keyboardControl = 0;   // never leave a search field focused
            if (tab == "Blueprints") DrawBlueprintTray();
            else if (tab == "Roads") DrawRoadTray();
            else DrawBuildingTray();
        }

        /// <summary>
        /// Sizes and frames a centred tray of count cells directly above trayTop, returning its
        /// rect and the chosen column count through cols.
        /// </summary>
        Rect Tray(int count, float cw, float ch, string title, out int cols)
        {
            const float g = 10;
            // fewer columns on a narrow portrait screen
            cols = Mathf.Clamp(count, 1, UI.Portrait ? 5 : 8);
            int rows = Mathf.CeilToInt(count / (float)cols);
            float w = cols * cw + (cols - 1) * g + 44;
            float h = rows * ch + (rows - 1) * g + 76;
            // The tray's bottom edge sits on trayTop.
            Rect r = Reg(new Rect((UI.W - w) / 2, trayTop - h, w, h));
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x, r.y + 9, r.width, 28), title, UI.HeadC);
            UI.Divider(r.x + 30, r.y + 44, r.width - 60);
            // Moving trayTop to the tray's top lets DrawBuildTip place its card above the tray.
            trayTop = r.y;
            return r;
        }

        /// <summary>
        /// The card count includes the wall kits on the Military tab, so the tray is tall enough
        /// for them.
        /// </summary>
        void DrawBuildingTray()
        {
            var items = Defs.All.Where(d => d.Category == tab).ToArray();
            Rect r = Tray(items.Length + (tab == "Military" ? Walls.All.Length : 0), 116, 150, tab, out int cols);

            for (int i = 0; i < items.Length; i++)
            {
                BDef d = items[i];
                // Cell strides of 126 and 160 are the 116 by 150 card plus the tray's 10 px gap.
                var cell = new Rect(r.x + 22 + (i % cols) * 126, r.y + 58 + (i / cols) * 160, 116, 150);
                BuildCard(cell, d);
            }
            // wall kits follow the buildings
            if (tab == "Military") DrawWallCards(r, items.Length, cols, 116, 150);
        }

        /// <summary>
        /// Both wrapping styles are created once on first use and cached in static fields, copying
        /// UI.SmallC and UI.Small.
        /// </summary>
        static GUIStyle WrapC { get { if (wrapC == null) wrapC = new GUIStyle(UI.SmallC) { wordWrap = true, alignment = TextAnchor.UpperCenter }; return wrapC; } }
        static GUIStyle WrapL { get { if (wrapL == null) wrapL = new GUIStyle(UI.Small)  { wordWrap = true, alignment = TextAnchor.UpperLeft  }; return wrapL; } }

        /// <summary>
        /// Draws one building card. Locked buildings get a faded icon, grey name and the unlock
        /// label instead of a cost.
        /// </summary>
        void BuildCard(Rect r, BDef d)
        {
            Name("card:" + d.Type, r);
            bool unlocked = Defs.Unlocked(d);
            // The card is highlighted only while it is the selected building and the Place tool is
            // active.
            bool sel = tool == Tool.Place && selected == d;
            bool hover = UI.Hover(r);
            UI.Nine(r, sel ? UI.SlotOn : hover ? UI.SlotHi : UI.Slot, 9);
            UI.Icon(new Rect(r.x + (r.width - 62) / 2, r.y + 10, 62, 62), Icons.Piece(d.Anchor), unlocked ? 1 : .3f);
            GUI.Label(new Rect(r.x + 6, r.y + 76, r.width - 12, 40), unlocked ? d.Name : "<color=#b3b0a3>" + d.Name + "</color>", WrapC);
            if (unlocked)
            {
                var cost = Economy.CostOf(d);
                // An empty cost dictionary is shown as "free".
                if (cost.Count == 0) UI.Text(new Rect(r.x, r.y + 120, r.width, 20), "<color=#9ee377>free</color>", UI.TinyC);
                else UI.CostRow(r.x + 10, r.y + 121, cost, 18, UI.Tiny);
            }
            else UI.Text(new Rect(r.x, r.y + 120, r.width, 20), "<color=#ff7a62>" + Defs.UnlockName(d) + "</color>", UI.TinyC);
            // Hover fills tipDef and tipAnchor instead of tip, which makes DrawTooltip draw the
            // larger build card placed by this card's rect.
            if (hover) { tipDef = d; tipAnchor = r; }
            if (UI.Click(r))
            {
                // clicking the selected card again puts the tool away
                if (sel) CancelPlacement();
                else Select(d);
            }
        }

        /// <summary>
        /// Same grid as the building tray, with shorter 132 px cards and a row stride of 142.
        /// </summary>
        void DrawRoadTray()
        {
            Rect r = Tray(Roads.All.Length, 116, 132, "Roads", out int cols);
            for (int i = 0; i < Roads.All.Length; i++)
            {
                Roads.RDef rd = Roads.All[i];
                var cell = new Rect(r.x + 22 + (i % cols) * 126, r.y + 58 + (i / cols) * 142, 116, 132);
                Name("road:" + i, cell);
                // A road card is lit only while the Road tool is active with this road chosen.
                bool sel = tool == Tool.Road && road == rd, hover = UI.Hover(cell);
                UI.Nine(cell, sel ? UI.SlotOn : hover ? UI.SlotHi : UI.Slot, 9);
                UI.Icon(new Rect(cell.x + (cell.width - 56) / 2, cell.y + 10, 56, 56), Icons.Item(rd.Icon));
                GUI.Label(new Rect(cell.x + 6, cell.y + 70, cell.width - 12, 36), rd.Name, WrapC);
                // The per-tile cost is wrapped in a one-entry dictionary so it can reuse the
                // building cost row.
                if (rd.CostItem != null) UI.CostRow(cell.x + 14, cell.y + 104, new Dictionary<string, int> { { rd.CostItem, rd.CostPerTile } }, 18, UI.Tiny);
                else UI.Text(new Rect(cell.x, cell.y + 104, cell.width, 20), "<color=#9ee377>free</color>", UI.TinyC);
                // The hint text depends on whether the road is placed as an area or as a line
                // between two points.
                if (hover) tip = "<b>" + rd.Name + "</b>\n" + rd.Desc
                    + (rd.CostItem != null ? "\n\nCost: " + rd.CostPerTile + " " + Defs.Nice(rd.CostItem) + " per 2 m tile" : "")
                    + "\n\n<color=#b3b0a3>" + (rd.Area ? "Click two corners of the area." : "Click a start point, then the end. Turns corners automatically.") + "</color>";
                if (UI.Click(cell))
                {
                    // clicking the lit card puts the tool down
                    if (sel) SetTool(Tool.None);
                    else SelectRoad(rd);
                }
            }
        }

        /// <summary>
        /// Sizes itself instead of using Tray: at most 900 px wide and the lesser of 520 px or 55%
        /// of the screen high. Layouts and community builds sit in one two-column scroll list.
        /// </summary>
        void DrawBlueprintTray()
        {
            float w = Mathf.Min(900, UI.W - 80), h = Mathf.Min(520f, UI.H * 0.55f);
            Rect r = Reg(new Rect((UI.W - w) / 2, trayTop - h, w, h));
            trayTop = r.y;
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x + 28, r.y + 10, 500, 28), "Blueprints  <size=14><color=#b3b0a3>" + Layouts.All.Count + " layouts  ·  " + Imports.All.Count + " community builds</color></size>", UI.Head);
            // search box drawn with the themed field style
            GUI.SetNextControlName("anno_bp_search");
            var searchRect = new Rect(r.xMax - 290, r.y + 12, 262, 28);
            // The field takes at most 40 characters, and a null search is treated as empty.
            bpSearch = GUI.TextField(searchRect, bpSearch ?? "", 40, UI.Field);
            // The grey placeholder shows only while the box is empty and no control has keyboard
            // focus.
            if (string.IsNullOrEmpty(bpSearch) && GUIUtility.keyboardControl == 0)
                UI.Text(new Rect(searchRect.x + 10, searchRect.y, searchRect.width, searchRect.height), "<color=#b3b0a3>Search...</color>", UI.Small);
            // Any mouse press outside the box clears focus, so typed keys stop going into the
            // search.
            if (Event.current.type == EventType.MouseDown && !searchRect.Contains(Event.current.mousePosition))
                GUIUtility.keyboardControl = 0;
            UI.Divider(r.x + 30, r.y + 50, r.width - 60);
            // Filtering is a case-insensitive substring match on the name; an empty search keeps
            // the full lists.
            var imports = string.IsNullOrEmpty(bpSearch) ? Imports.All : Imports.All.Where(b => b.Name.IndexOf(bpSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var layouts = string.IsNullOrEmpty(bpSearch) ? Layouts.All : Layouts.All.Where(l => l.Name.IndexOf(bpSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var grid = new Rect(r.x + 20, r.y + 62, r.width - 40, r.height - 78);
            // The help text appears only when both sources are empty. A search that matches
            // nothing still shows the empty scroll area.
            if (Imports.All.Count == 0 && Layouts.All.Count == 0)
            {
                GUI.Label(grid, "No blueprints yet. Put .blueprint / .vbuild files into the blueprint folder (F8 > Open blueprint folder) and reload. Copied groups can be saved here as layouts.", WrapL);
                return;
            }
            int cols = 2;
            // Column width leaves 24 px for the scrollbar and 10 px between the two columns.
            float cw = (grid.width - 24 - 10) / cols;
            // Scroll range has to change when you search, otherwise your list stays parked wherever it was.
            int lrows = Mathf.CeilToInt(layouts.Count / (float)cols), irows = Mathf.CeilToInt(imports.Count / (float)cols);
            // Three layouts make two rows, so lsec = 28 + 104 + 8 = 140 and the community builds
            // start at isec = 168.
            float lsec = layouts.Count > 0 ? 28 + lrows * 52 + 8 : 0;      // header + rows + gap before the community ones
            float isec = lsec + (layouts.Count > 0 ? 28 : 0);
            // At least one row of height is kept, so an empty filtered list still gives a valid
            // view.
            Rect view = new Rect(0, 0, grid.width - 24, isec + Mathf.Max(1, irows) * 52);
            // Cell rects below are in scroll-view space, so hover tests use the same local mouse
            // position.
            bpScroll = GUI.BeginScrollView(grid, bpScroll, view);
            if (layouts.Count > 0)
            {
                UI.Text(new Rect(0, 0, view.width, 24), "<color=#f5d07a>Your layouts</color>", UI.Small);
                for (int i = 0; i < layouts.Count; i++)
                {
                    var c = new Rect((i % cols) * (cw + 10), 28 + (i / cols) * 52, cw, 46);
                    var lay = layouts[i];
                    bool hoverL = c.Contains(Event.current.mousePosition);
                    UI.Nine(c, hoverL ? UI.SlotHi : UI.Slot, 9);
                    UI.Tex(new Rect(c.x + 12, c.y + 13, 20, 20), UI.Copy, UI.Gold);
                    UI.Text(new Rect(c.x + 40, c.y + 4, c.width - 50, 22), lay.Name, UI.Small);
                    UI.Text(new Rect(c.x + 40, c.y + 24, c.width - 50, 18), lay.Buildings + " buildings  ·  " + lay.Roads + " road tiles", UI.Tiny);
                    if (UI.Click(c)) LoadLayout(lay);
                }
                // The community header is drawn only when there are layouts to separate it from.
                UI.Text(new Rect(0, lsec, view.width, 24), "<color=#f5d07a>Community builds</color>", UI.Small);
            }
            for (int i = 0; i < imports.Count; i++)
            {
                var c = new Rect((i % cols) * (cw + 10), isec + (i / cols) * 52, cw, 46);
                // Community cards outside the visible scroll window are skipped before any
                // drawing. Layout cards are not culled.
                if (c.yMax < bpScroll.y || c.y > bpScroll.y + grid.height) continue;   // not visible - skip the work
                var imp = imports[i];
                // A card is lit when the Place tool holds a definition that points at this same
                // import.
                bool on = tool == Tool.Place && selected != null && selected.Import == imp;
                bool hover = c.Contains(Event.current.mousePosition);
                UI.Nine(c, on ? UI.SlotOn : hover ? UI.SlotHi : UI.Slot, 9);
                // Free-build mode overrides the cost; unparsed imports have no cost figure yet.
                string cost = DevTools.FreeBuild ? "free" : imp.Parsed ? imp.Cost + " wood" : "cost shown when selected";
                if (imp.Parsed)
                {
                    // Imports needing a later age than the current one show that age in red.
                    int age = Ages.MinAge(Imports.FreePlan(imp));
                    cost += "  ·  " + (age > Ages.Current ? "<color=#ff7a62>needs Age " + Ages.Roman[age] + "</color>" : "Age " + Ages.Roman[age]);
                }
                UI.Text(new Rect(c.x + 14, c.y + 4, c.width - 20, 22), (on ? "<color=#f5d07a>" : "") + imp.Name + (on ? "</color>" : ""), UI.Small);
                UI.Text(new Rect(c.x + 14, c.y + 24, c.width - 20, 18), imp.PieceLines + " pieces  ·  " + cost + (imp.Skipped > 0 ? "  ·  " + imp.Skipped + " unknown" : ""), UI.Tiny);
                if (UI.Click(c))
                {
                    if (on) CancelPlacement();   // clicking the lit card puts the blueprint down
                    else Select(new BDef { Type = BType.None, Name = imp.Name, Import = imp, Desc = "Blueprint", Category = "Blueprints" });
                }
            }
            // Closes the scroll view opened above; the early return for the empty case happens
            // before it was opened.
            GUI.EndScrollView();
        }

        /// <summary>
        /// A hovered build card takes priority over the plain text tip.
        /// </summary>
        void DrawTooltip()
        {
            if (tipDef != null) { DrawBuildTip(tipDef); return; }
            if (tip == null) return;
            var m = Event.current.mousePosition;
            float w = 330;
            // Height comes from the wrapped text at the inner width of 298 px, plus padding.
            float h = WrapL.CalcHeight(new GUIContent(tip), w - 32) + 26;
            Rect r = new Rect(m.x + 20, m.y + 18, w, h);
            // The box flips to the left or above the cursor when it would come within 8 px of the
            // screen edge.
            if (r.xMax > UI.W - 8) r.x = m.x - w - 12;
            if (r.yMax > UI.H - 8) r.y = m.y - h - 12;
            UI.Frame(r);
            GUI.Label(new Rect(r.x + 16, r.y + 13, w - 32, h - 20), tip, WrapL);
        }

        // item card: name, description, cost, and for housing the residents and what they need
        void DrawBuildTip(BDef d)
        {
            // Height is added up first, section by section, using the same tests as the drawing
            // below. A locked house with a job and no production gets 48 + dh + 22 + 50 + 120 + 44
            // + 30.
            bool ok = Defs.Unlocked(d);
            var cost = Economy.CostOf(d);
            float w = 360;
            float dh = WrapL.CalcHeight(new GUIContent(d.Desc), w - 36);
            float h = 48 + dh + 22 + 50;
            if (d.IsHouse) h += 120;
            if (d.Job != Job.None) h += 44;
            if (d.Seconds > 0 || Gathers(d).Length > 0) h += 72;
            if (!ok) h += 30;
            // The card is centred on the hovered card, clamped 10 px inside the screen, and sits
            // 16 px above trayTop.
            Rect r = new Rect(Mathf.Clamp(tipAnchor.center.x - w / 2, 10, UI.W - w - 10), trayTop - h - 16, w, h);
            UI.Frame(r);
            float x = r.x + 18, y = r.y + 12, iw = w - 36;
            UI.TextShadow(new Rect(x, y, iw, 28), d.Name, UI.Head); y += 32;
            GUI.Label(new Rect(x, y, iw, dh), "<i>" + d.Desc + "</i>", WrapL); y += dh + 10;

            UI.Divider(x, y, iw); y += 12;
            UI.Text(new Rect(x, y, iw, 18), "Construction cost", UI.Tiny); y += 20;
            if (cost.Count == 0) UI.Text(new Rect(x, y, iw, 24), "<color=#9ee377>free</color>", UI.Small);
            else UI.CostRow(x, y, cost, 24, UI.Small);
            y += 30;

            if (d.IsHouse)
            {
                UI.Text(new Rect(x, y, iw, 18), "Residents", UI.Tiny); y += 20;
                UI.Icon(new Rect(x, y, 28, 28), Icons.Item(TierItem(d.HouseTier)));
                UI.Text(new Rect(x + 36, y, iw, 28), "Up to " + d.Capacity + " " + Defs.TierNames[d.HouseTier]
                    + "  ·  " + Defs.Tax[d.HouseTier] + " coins each per minute", UI.Small);
                y += 38;
                // needs rendered as goods cells
                UI.Text(new Rect(x, y, iw, 18), "Needs", UI.Tiny); y += 20;
                float nx = x;
                foreach (var n in Defs.Needs[d.HouseTier])
                {
                    // Each need shows only the icon of its first accepted item.
                    UI.GoodSlot(new Rect(nx, y, 36, 36), Icons.Item(n.Items[0]), "", 0);
                    nx += 42;
                }
                y += 42;
            }
            if (d.Job != Job.None)
            {
                UI.Text(new Rect(x, y, iw, 18), "Workforce", UI.Tiny); y += 18;
                UI.Icon(new Rect(x, y, 24, 24), Icons.Item(TierItem(d.WorkerTier)));
                // Each job is shown as needing one worker of its tier.
                UI.Text(new Rect(x + 32, y, iw, 24), "1 " + SingularTier(d.WorkerTier), UI.Small);
                y += 26;
            }

            if (d.Seconds > 0 || Gathers(d).Length > 0)
            {
                // Timed production is labelled Production; otherwise the row lists what is
                // gathered.
                UI.Text(new Rect(x, y, iw, 18), d.Seconds > 0 ? "Production" : "Gathers", UI.Tiny); y += 20;
                // needs -> product as goods cells
                ChainRow(d, x, y, 40, false);
                y += 50;
            }
            if (!ok) UI.Text(new Rect(x, y, iw, 24), "<color=#ff7a62>Unlocks " + Defs.UnlockName(d) + "</color>", UI.Small);
        }

        // needs -> product (or gathers -> drops) as a chain of slot cells; returns where it ended
        float ChainRow(BDef d, float x, float y, float s, bool stock)
        {
            // Timed buildings show inputs, an arrow, then outputs with the cycle time; others show
            // only gathered drops.
            if (d.Seconds > 0)
            {
                foreach (var n in d.In)
                {
                    int have = Economy.CountAny(n.Items);
                    var r = new Rect(x, y, s, s);
                    // In stock mode the slot shows BestItem's icon and is marked 1 when stock
                    // covers the amount, -1 when it does not.
                    UI.GoodSlot(r, Icons.Item(stock ? BestItem(n.Items) : n.Items[0]), n.Amount.ToString(), stock ? (have >= n.Amount ? 1 : -1) : 0);
                    if (stock)
                    {
                        UI.Text(new Rect(x - 6, y + s + 2, s + 12, 16), have + " in stock", UI.TinyC);
                        if (UI.Hover(r))
                        {
                            // The stock tip adds the per-batch amount, the item breakdown and,
                            // when known, the producing building.
                            string made = MadeBy(n.Items);
                            tip = "<b>" + n.Label + "</b>  <color=#b3b0a3>" + n.Amount + " per batch</color>\n" + Breakdown(n.Items)
                                + (made != null ? "\n<color=#b3b0a3>Comes from: " + made + "</color>" : "");
                        }
                    }
                    x += s + 8;
                }
                // The arrow is drawn only when there are inputs, so a building with none starts
                // with its outputs.
                if (d.In.Count > 0) { UI.Tex(new Rect(x, y + s / 2 - 12, 24, 24), UI.Arrow, UI.Gold); x += 32; }
                foreach (var o in d.Out)
                {
                    var r = new Rect(x, y, s, s);
                    UI.GoodSlot(r, Icons.Item(o.Key), o.Value.ToString(), 0, true);
                    x += s + 8;
                }
                // The cycle time is rounded to whole seconds by the F0 format.
                UI.Text(new Rect(x + 4, y, 120, s), "every " + d.Seconds.ToString("F0") + " s", UI.Tiny);
                return x;
            }
            // The returned x is the right edge of the last cell plus its 8 px gap.
            foreach (string res in Gathers(d))
            {
                UI.GoodSlot(new Rect(x, y, s, s), Icons.Item(res), "", 0, true);
                x += s + 8;
            }
            return x;
        }
    }
}
