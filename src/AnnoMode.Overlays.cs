/*
 * Draws the mode's immediate-mode overlays on each GUI pass: the soldier squad panel, the
 * warehouse stock grid, the central selection menu, the minimap with click-to-pan, timed notes,
 * key hints, the cursor tooltip, the drag box and floating labels over buildings and workers.
 * Hovered elements write the shared tip field, so the last hovered element drawn wins. Buttons
 * that empty or change selBuildings, selSoldiers or notes return at once, so the rest of that pass
 * never uses the changed list. MapPoint and the minimap click handler share one yaw-rotated
 * projection around Focus scaled by AnnoMap.Range, and Problem drives both the minimap colours and
 * the world badges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        void SquadPanel()
        {
            // Anchored 236 units above the bottom edge, so the 172-high panel ends 64 units above
            // it and leaves room for the hint lines below.
            var panel = Reg(new Rect(18, UI.H - 236, 452, 172));
            UI.Frame(panel);
            int n = selSoldiers.Count;
            UI.TextShadow(new Rect(panel.x + 20, panel.y + 10, 300, 26), "Spearmen  <size=14><color=#b3b0a3>" + n + (n == 1 ? " soldier" : " soldiers") + "</color></size>", UI.Head);
            // Closing empties the selection and returns before the slot loop reads the emptied
            // list.
            if (UI.CloseButton(new Rect(panel.xMax - 44, panel.y + 10, 28, 28))) { selSoldiers.Clear(); return; }
            // At most eight slots fit: the last one ends at 18 + 7 × 52 + 46 = 428, inside the
            // 452-wide panel. Any further soldiers appear only in the header count and the state
            // summary.
            for (int i = 0; i < Mathf.Min(8, n); i++)
            {
                var s = selSoldiers[i];
                var r = new Rect(panel.x + 18 + i * 52, panel.y + 46, 46, 46);
                UI.Nine(r, UI.SlotHi, 9);
                UI.Icon(new Rect(r.x + 8, r.y + 6, 30, 30), Icons.Item("SpearFlint"));
                // Hp is used directly as the bar fraction; the bar is green above 0.4 and red at
                // or below it.
                UI.Bar(new Rect(r.x + 4, r.yMax - 9, r.width - 8, 6), s.Hp, s.Hp > 0.4f ? UI.FillGreen : UI.FillRed);
                // Health is Hp × 100 rounded, so an Hp of 0.456 reads as 46%.
                if (UI.Hover(r)) tip = "<b>Spearman</b>\n" + Mathf.RoundToInt(s.Hp * 100) + "% health  ·  " + s.StateText;
            }
            // Every state that starts with "fighting" falls into one group, whatever follows it.
            // Groups appear in the order they are first met, e.g. "3 fighting  ·  2 idle".
            var states = selSoldiers.GroupBy(s => s.StateText.StartsWith("fighting") ? "fighting" : s.StateText)
                .Select(g => g.Count() + " " + g.Key).ToArray();
            UI.Text(new Rect(panel.x + 20, panel.y + 98, panel.width - 40, 18), string.Join("  ·  ", states), UI.Tiny);
            // Soldiers are grouped by HutBid, so each barracks sends one order to its own rally
            // point. Groups whose Barracks() is null get no order.
            if (UI.Button(new Rect(panel.x + 18, panel.y + 124, 190, 30), "Back to barracks"))
                foreach (var g in selSoldiers.GroupBy(s => s.HutBid))
                {
                    // Every soldier in the group shares the same HutBid, so the first one stands
                    // for the group.
                    var b = g.First().Barracks();
                    if (b != null) Military.Order(g.ToList(), Military.Rally(b));
                }
            var dismissR = new Rect(panel.x + 218, panel.y + 124, 120, 30);
            if (UI.Button(dismissR, "Dismiss", true))
            {
                // Iterates a copy, so the loop is unaffected if Dismiss changes selSoldiers.
                foreach (var s in selSoldiers.ToList()) s.Dismiss();
                selSoldiers.Clear();
                Toast("Soldiers dismissed – their weapons are back in storage");
                return;
            }
            if (UI.Hover(dismissR)) tip = "<b>Dismiss</b>\nThe soldiers go back to being Vikings. Spears and shields return to the warehouse.";
            UI.Text(new Rect(panel.x + 350, panel.y + 124, 100, 30), "<color=#b3b0a3>RMB order</color>", UI.Tiny);
        }

        void WarehouseInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            // The heading shows the warehouse count and, as the per-warehouse limit, the cap for
            // Wood.
            int lagers = Ledger.Count(BType.Lager);
            Section(x, ref y, cw, "Shared stock of all " + lagers + " warehouse" + (lagers == 1 ? "" : "s") + "  <color=#b3b0a3>(up to " + Economy.Cap("Wood") + " each)</color>");
            // Goods with zero or negative stock are dropped, and the largest stock is listed
            // first.
            var all = AnnoWorld.Data.Store.Where(kv => kv.V > 0).OrderByDescending(kv => kv.V).ToList();
            // With nothing stored, one "empty" line is drawn and y moves down 30 instead of by a
            // grid height.
            if (all.Count == 0) { UI.Text(new Rect(x, y, cw, 24), "<color=#b3b0a3>empty</color>", UI.Small); y += 30; return; }
            int cols = 8; var size = 50f; float gap = 6; int i = 0;
            // At most 24 goods are shown, which is three full rows of eight.
            foreach (var kv in all.Take(24))
            {
                // Column is i % cols and row is i / cols; the tenth good (i = 9) lands in column 1
                // of row 1, at x + 56, y + 56.
                var r = new Rect(x + i % cols * (size + gap), y + i / cols * (size + gap), size, size);
                // The last argument is -1 only when stock has reached its cap; Coins always pass 0
                // and never show a cap.
                UI.GoodSlot(r, Icons.Item(kv.K), UI.Fmt(kv.V), kv.K == "Coins" ? 0 : kv.V >= Economy.Cap(kv.K) ? -1 : 0);
                if (UI.Hover(r)) tip = "<b>" + Defs.Nice(kv.K) + "</b>\n" + kv.V + (kv.K == "Coins" ? "" : " / " + Economy.Cap(kv.K)) + " in storage";
                i++;
            }
            // Advances y by the rows actually used; e.g. 10 goods give ceil(10/8) = 2 rows, 118
            // units.
            y += Mathf.CeilToInt(i / (float)cols) * (size + gap) + 6;
        }

        void SelectionMenu()
        {
            // One line per building name and one per tree kind; tree kinds are listed with the
            // largest count first.
            var byType = selBuildings.GroupBy(b => b.Def.Name).ToList();
            var byTree = selTrees.GroupBy(PlayerWorker.Kind).OrderByDescending(g => g.Count()).ToList();
            float pw = 470;
            // Only houses that have a next tier can be offered an upgrade. ReadyToUpgrade then
            // decides how many of them count as ready.
            var upgradable = selBuildings.Where(b => b.Def.IsHouse && HouseGen.NextTier(b.Def) != null).ToList();
            // Restyle candidates are buildings whose cached age is later than the age their def
            // belongs to.
            var restyle = selBuildings.Where(b => AgeCached(b) > Ages.ForBuilding(b.Def)).ToList();
            int ready = upgradable.Count(ReadyToUpgrade);
            // The height is summed to match the rows drawn below. For example, two building types
            // with nothing to upgrade or restyle and no trees give 92 + 40 + 2 × 30 + 50 = 242.
            float ph = 92 + (byType.Count > 0 ? 40 + byType.Count * 30 + 50 + (upgradable.Count > 0 ? 42 : 0) + (restyle.Count > 0 ? 42 : 0) : 0) +
                       (byTree.Count > 0 ? 40 + byTree.Count * 30 + 92 : 0);
            // Centred on screen; the rect is also kept in panelRect for use outside this method.
            var panel = Reg(new Rect((UI.W - pw) / 2, (UI.H - ph) / 2, pw, ph));
            panelRect = panel;
            UI.Frame(panel);
            UI.TextShadow(new Rect(panel.x, panel.y + 12, pw, 30), "Selection", UI.Title);
            UI.Divider(panel.x + 40, panel.y + 54, pw - 80);
            if (UI.CloseButton(new Rect(panel.xMax - 46, panel.y + 14, 30, 30))) { ClearSelection(); return; }
            // Content starts 30 in from each side, so cw is 470 − 60 = 410.
            float x = panel.x + 30, y = panel.y + 70, cw = pw - 60;
            if (byType.Count > 0)
            {
                Section(x, ref y, cw, selBuildings.Count + " buildings");
                foreach (var g in byType)
                {
                    UI.Icon(new Rect(x, y, 24, 24), Icons.Piece(g.First().Def.Anchor));
                    UI.Text(new Rect(x + 32, y, cw, 24), g.Count() + " × " + g.Key, UI.Small);
                    y += 30;
                }
                y += 6;
                var copy = new Rect(x, y, 120, 32);
                // Copy and Move call the same routine with the two flags swapped. Each returns at
                // once, because the selection panel should not keep drawing after the tool
                // changes.
                if (UI.Button(copy, "Copy")) { CopyBuildings(selBuildings.ToList(), true, false); return; }
                if (UI.Hover(copy)) tip = "<b>Copy</b>   <color=#b3b0a3>(Ctrl+C)</color>\nCopies these buildings together with the roads between them.";
                var move = new Rect(x + 130, y, 104, 32);
                if (UI.Button(move, "Move")) { CopyBuildings(selBuildings.ToList(), false, true); return; }
                if (UI.Hover(move)) tip = "<b>Move</b>   <color=#b3b0a3>(V)</color>\nMoves all selected buildings as a group. Free.";
                if (UI.Button(new Rect(x + 244, y, cw - 244, 32), "Demolish all", true)) { DemolishSelected(); return; }
                y += 44;
                if (restyle.Count > 0)
                {
                    // The button sits 4 units higher than the row y, because the previous button
                    // row already added its spacing.
                    var rr = new Rect(x, y - 4, cw, 32);
                    Name("btn:restyle", rr);
                    if (UI.Button(rr, "Restyle " + restyle.Count + " to " + Ages.Name(Ages.Current)))
                    {
                        // A building counts as failed when Rebuild returns anything non-null. The
                        // toast reports the total minus those failures, e.g. 5 candidates with 1
                        // failure reads "4 buildings".
                        int fail = 0;
                        foreach (var b in restyle)
                    {
                        var res = HouseGen.Rebuild(b, this);
                        if (res != null) fail++;
                    }
                        // The selection is cleared before returning, so the next frame draws no
                        // panel built on the restyled set.
                        ClearSelection();
                        Toast(restyle.Count - fail + " buildings are rebuilt with " + Ages.Name(Ages.Current) + " materials");
                        return;
                    }
                    if (UI.Hover(rr)) tip = "<b>Restyle (free)</b>\nThese buildings use parts from later ages. Rebuild them with the materials of the current age. Residents and workers stay.";
                    y += 42;
                }
                if (upgradable.Count > 0)
                {
                    var r = new Rect(x, y - 4, cw, 32);
                    Name("btn:upgradeall", r);
                    // Passes ready > 0 as the last argument, and UpgradeAll receives every
                    // upgradable house, not only the ready ones.
                    if (UI.Button(r, "Upgrade " + ready + " of " + upgradable.Count + " houses", false, ready > 0)) { UpgradeAll(upgradable); return; }
                    if (UI.Hover(r)) tip = "<b>Upgrade all ready houses</b>\nA house is ready when it is full and all needs of its residents are met.";
                    y += 42;
                }
            }
            if (byTree.Count > 0)
            {
                Section(x, ref y, cw, selTrees.Count + " objects");
                foreach (var g in byTree)
                {
                    UI.Tex(new Rect(x + 6, y + 6, 12, 12), UI.Diamond, Color.white);
                    UI.Text(new Rect(x + 32, y, cw, 24), g.Count() + " × " + g.Key, UI.Small);
                    y += 30;
                }
                y += 6;
                Name("btn:clear", new Rect(x, y, cw, 34));
                // The chosen objects go to PlayerWorker and the selection is emptied, so the tree
                // section is gone from the next pass.
                if (UI.Button(new Rect(x, y, cw, 34), "Clear them with your Viking")) { PlayerWorker.Order(selTrees); selTrees.Clear(); }
                y += 42;
                if (UI.Button(new Rect(x, y, cw, 28), "Clear selection"))
                {
                    selTrees.Clear();
                }
            }
        }

        // ---------- map ----------

        void DrawMinimap()
        {
            // Side length of the square map panel in GUI units; the drawable map is inset 10 units
            // on each side.
            const float S = 250;
            var panel = Reg(new Rect(UI.W - S - 18, UI.H - S - 18, S, S));
            UI.Frame(panel);
            // mapRect is stored in a field because MapPoint and the click handler below read it,
            // so it must be set before either runs.
            mapRect = new Rect(panel.x + 10, panel.y + 10, S - 20, S - 20);
            // The texture is drawn only in the repaint event; until it exists a placeholder line
            // is drawn instead.
            if (UI.Repaint && AnnoMap.Tex != null) GUI.DrawTexture(mapRect, AnnoMap.Tex, ScaleMode.StretchToFill, false);
            else if (UI.Repaint)
            {
                UI.Text(mapRect, "<color=#b3b0a3>drawing map...</color>", UI.TinyC);
            }

            foreach (var b in AnnoBuilding.All)
            {
                // Buildings that MapPoint places outside the visible square are skipped.
                if (b == null || !b.Valid || !MapPoint(b.transform.position, out var p)) continue;
                var c = b.Type == BType.Lager ? UI.Gold : b.Def.IsHouse ? new Color(0.65f, 0.8f, 1f) : UI.Green;
                // Any building that Problem reports takes red in place of its type colour.
                if (Problem(b) != null) c = UI.Red;
                UI.Tex(new Rect(p.x - 4, p.y - 4, 8, 8), UI.Dot, c);
            }
            DrawMinimapSites();
            if (Player.m_localPlayer != null && MapPoint(Player.m_localPlayer.transform.position, out var pl))
                UI.Tex(new Rect(pl.x - 6, pl.y - 6, 12, 12), UI.Diamond, Color.white);
            // MapPoint maps Focus to the centre of mapRect, so this ring marks the camera focus.
            UI.Tex(new Rect(mapRect.center.x - 7, mapRect.center.y - 7, 14, 14), UI.Ring, new Color(1, 1, 1, 0.8f));

            // Zooming in multiplies Range by 0.7 with a floor of 60, and zooming out divides by
            // 0.7 with a ceiling of 600; 100 becomes 70 and then 100 again.
            if (UI.Button(new Rect(panel.x + 12, panel.y - 30, 30, 24), "+")) AnnoMap.Range = Mathf.Max(60, AnnoMap.Range * 0.7f);
            if (UI.Button(new Rect(panel.x + 46, panel.y - 30, 30, 24), "–")) AnnoMap.Range = Mathf.Min(600, AnnoMap.Range / 0.7f);
            // One rect covering both zoom buttons is passed through Reg.
            Reg(new Rect(panel.x + 12, panel.y - 30, 64, 24));
            DrawWorldButtons(panel);

            var e = UnityEngine.Event.current;
            if (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
            {
                if (e.button == 0 && mapRect.Contains(e.mousePosition))
                {
                    // The click offset is scaled so that the map edge is ±1 on each axis.
                    Vector2 d = (e.mousePosition - mapRect.center) / (mapRect.width / 2);
                    // Screen y grows downward, so it is negated to become world forward, the
                    // inverse of MapPoint.
                    var offset = new Vector3(d.x, 0, -d.y) * AnnoMap.Range;
                    // The offset is rotated by yaw back into world space. With yaw 0, a click at
                    // the middle of the right edge sets focusTarget = Focus + (Range, 0, 0).
                    focusTarget = Focus + Quaternion.Euler(0, yaw, 0) * offset;
                    // The event is consumed, so the same click or drag is not also handled as a
                    // world click.
                    e.Use();
                }
            }
            if (UI.Hover(mapRect)) tip = "<b>Map</b>\nClick or drag to move the camera.";
        }

        bool MapPoint(Vector3 w, out Vector2 p)
        {
            // The point is taken relative to Focus and un-rotated by the camera yaw, so that
            // camera-forward points up on the map.
            Vector3 r = Quaternion.Euler(0, -yaw, 0) * (w - Focus);
            // With Range 200, a point 100 east of Focus at yaw 0 gives d = (0.5, 0), which lands
            // 0.5 × 115 units right of centre.
            var d = new Vector2(r.x, -r.z) / AnnoMap.Range;
            p = mapRect.center + d * (mapRect.width / 2);
            // p is written even when the point is outside, but only points within 97% of the
            // half-width count as visible, which keeps dots inside the frame.
            return Mathf.Abs(d.x) < 0.97f && Mathf.Abs(d.y) < 0.97f;
        }

        void DrawNotes(bool active)
        {
            // Expired notes are removed before layout, so only live notes take up space.
            notes.RemoveAll(n => Time.time > n.Until);
            float w = 380f;
            // kept clear of the build toolbar and off the map frame, so they never hide behind either
            float x = UI.W - w - 18, bottom = active ? UI.H - 250 - 18 - 44 : UI.H * 0.35f + 40;
            // In portrait layout, notes are centred horizontally and stack up from 24% of the
            // screen height.
            if (UI.Portrait) { x = (UI.W - w) / 2; bottom = UI.H * 0.24f; }
            float y = bottom;
            // The newest note sits at the end of the list and is drawn first, at the bottom; older
            // notes stack above it.
            for (int i = notes.Count - 1; i >= 0; i--)
            {
                var note = notes[i];
                // Alpha is the time left, clamped to 0 to 1, so a note fades out over its final
                // second.
                float t = Mathf.Clamp01(note.Until - Time.time);
                bool hasButton = active && note.Act != null && note.Label != null;
                // Text width is 380 − 42 = 338, or 254 when an action button takes the right side.
                float textW = w - 42 - (hasButton ? 84 : 0);
                float th = WrapL.CalcHeight(new GUIContent(note.Text), textW);
                // Each plate is at least 40 high, or 18 more than the wrapped text.
                float h = Mathf.Max(40, th + 18);
                y -= h;
                if (UI.Repaint) GUI.color = new Color(1, 1, 1, t);
                // the standard parchment plate with its little bead
                var panel = new Rect(x, y, w, h);
                UI.PlateBox(panel);
                UI.Tex(new Rect(panel.x + 10, panel.y + h * 0.5f - 7, 14, 14), UI.Diamond, new Color(1, 1, 1, t));
                UI.Text(new Rect(panel.x + 32, panel.y + (h - th) * 0.5f, textW, th + 2), note.Text, WrapL);
                if (hasButton)
                {
                    var br = Reg(new Rect(panel.xMax - 86, panel.y + h * 0.5f - 13, 76, 26));
                    if (UI.Button(br, note.Label, false))
                    {
                        var act = note.Act;
                        // The note is removed and the colour reset before the action runs. The
                        // method then returns, because the list it was looping over has changed.
                        notes.Remove(note);
                        GUI.color = Color.white;
                        // A failing action is logged as a warning and does not break the GUI pass.
                        try { act(); } catch (Exception ex) { Plugin.Warn("Meldung: " + ex.Message); }
                        return;
                    }
                }
                GUI.color = Color.white;
                y -= 6;
            }
        }

        void DrawHints()
        {
            UI.Text(new Rect(18, UI.H - 40, 640, 26),
                "<color=#b3b0a3>WASD move  ·  Q/E rotate  ·  Wheel zoom  ·  C copy  ·  V move  ·  Ctrl+C area  ·  Alt labels  ·  " + Plugin.ToggleKey.Value + " Viking view</color>", UI.Tiny);
            // The support line appears only when the setting exists and is switched on.
            if (Plugin.SupportLink != null && Plugin.SupportLink.Value)
            {
                var donR = Reg(new Rect(18, UI.H - 62, 170, 22));
                bool on = UI.Hover(donR);
                UI.TextShadow(donR, "<color=" + (on ? "#ffffff" : "#f5d07a") + ">Support the mod on Ko-fi</color>", UI.Tiny);
                if (on) tip = "<b>Support the mod</b>\nThe mod is free and stays free. If you want to support the work, this opens ko-fi.com/zentano in your browser.";
                // Any error from opening the browser is ignored.
                if (UI.Click(donR))
                    try { Application.OpenURL("https://ko-fi.com/zentano"); } catch { }
            }
        }

        void DrawCursorTip()
        {
            var m = UnityEngine.Event.current.mousePosition;
            // In paste mode, the paste preview tip replaces everything else here.
            if (tool == Tool.Paste && clip != null)
            {
                DrawPasteTip(m);
                return;
            }

            if (tool == Tool.Place && selected != null)
            {
                var cost = Economy.CostOf(selected);
                float w = 380f;
                // The base height is 104, and each optional line (blocked, gatherer range) adds
                // 24.
                float h = 104 + (blocked ? 24 : 0) + (IsGatherer(selected) ? 24 : 0);
                var r = new Rect(m.x + 24, m.y + 22, w, h);
                // The tip flips to the left of the cursor or above it when it would pass within 8
                // units of the screen edge.
                if (r.xMax > UI.W - 8) r.x = m.x - w - 16;
                if (r.yMax > UI.H - 8) r.y = m.y - h - 16;
                UI.Frame(r);
                UI.Text(new Rect(r.x + 16, r.y + 8, w - 30, 24), selected.Name, UI.Head);
                UI.Text(new Rect(r.x + 16, r.y + 32, w - 30, 18), planName ?? "", UI.Tiny);
                if (cost.Count > 0) UI.CostRow(r.x + 16, r.y + 52, cost, 20, UI.Small);
                else UI.Text(new Rect(r.x + 16, r.y + 52, w, 20), "<color=#9ee377>free</color>", UI.Small);
                float yy = r.y + 76;
                if (blocked)
                {
                    UI.Text(new Rect(r.x + 16, yy, w, 20), "<color=#ff7a62>" + (fogBlocked ? "Unexplored land" : "Space occupied") + "</color>", UI.Small);
                    yy += 24;
                }
                if (IsGatherer(selected))
                {
                    // The rate estimate adds 3 to the count for Job.Jagd; the colour threshold
                    // below still uses the raw count.
                    float eff = rangeCount + (selected.Job == Job.Jagd ? 3 : 0);
                    UI.Text(new Rect(r.x + 16, yy, w, 20),
                        "<color=" + (rangeCount > 5 ? "#9ee377" : "#ff7a62") + ">" + rangeCount + " " + NearbyWord(selected.Job) + " in range</color>  <color=#b3b0a3>→ " + Regrowth.RateText(selected.Job, eff) + "</color>", UI.Small);
                    yy += 24;
                }
                UI.Text(new Rect(r.x + 16, yy, w - 20, 20), "LMB build  ·  R rotate  ·  T next variant  ·  G grid  ·  RMB cancel", UI.Tiny);
            }
            else if (hoverText != null)
            {
                // The plain hover plate is sized from the measured text width, plus 28 units of
                // padding.
                var sz = UI.Small.CalcSize(new GUIContent(hoverText));
                var r = new Rect(m.x + 24, m.y + 22, sz.x + 28, 32);
                if (r.xMax > UI.W - 8) r.x = m.x - r.width - 16;
                UI.PlateBox(r);
                UI.Text(new Rect(r.x + 14, r.y, sz.x + 10, r.height), hoverText, UI.Small);
            }
        }

        void DrawSelectionBox()
        {
            if (!dragging) return;
            var a = dragStart; var b = In.MousePos;
            // Mouse positions are in pixels with y counting up. Each corner is flipped with
            // Screen.height − y and divided by UI.S into GUI units with y counting down, and
            // min/max make it work for a drag in any direction.
            var r = Rect.MinMaxRect(Mathf.Min(a.x, b.x) / UI.S, (Screen.height - Mathf.Max(a.y, b.y)) / UI.S,
                Mathf.Max(a.x, b.x) / UI.S, (Screen.height - Mathf.Min(a.y, b.y)) / UI.S);
            var c = UI.Gold;
            // A faint fill at 12% alpha, then four edges 1.5 units thick in full gold.
            UI.Tex(r, UI.White, new Color(c.r, c.g, c.b, 0.12f));
            UI.Tex(new Rect(r.x, r.y, r.width, 1.5f), UI.White, c);
            UI.Tex(new Rect(r.x, r.yMax - 1.5f, r.width, 1.5f), UI.White, c);
            UI.Tex(new Rect(r.x, r.y, 1.5f, r.height), UI.White, c);
            UI.Tex(new Rect(r.xMax - 1.5f, r.y, 1.5f, r.height), UI.White, c);
        }

        /// <summary>
        /// Checks run in order and the first match wins, so a ruin never reports a road or worker
        /// problem. Returns null when nothing is wrong.
        /// </summary>
        static string Problem(AnnoBuilding b)
        {
            if (Ruins.Is(b)) return "Destroyed by " + Ruins.Cause(b) + " – rebuild it";
            // Warehouses and Wachturm buildings are exempt from the road check.
            if (b.Type != BType.Lager && b.Type != BType.Wachturm && !RoadNet.Connected(b)) return "No road to a warehouse";
            // A tower shows its own status only while it has fewer soldiers than Towers.Archers
            // and that status begins with "No " or "Missing".
            if (b.Type == BType.Wachturm && Roster.Soldiers(b.Bid) < Towers.Archers && b.Status != null
                && (b.Status.StartsWith("No ") || b.Status.StartsWith("Missing"))) return b.Status;
            // Houses return here either way, so the worker and production checks never apply to
            // them.
            if (b.Def.IsHouse)
            {
                var m = Colony.MissingNow(b.Def.HouseTier);
                return m != null ? "Not enough " + m : null;
            }
            if (b.Def.Job != Job.None && !b.HasWorker)
                return Colony.FreeWorkersCached(b.Def.WorkerTier) > 0 ? null : "No workforce – need more " + Defs.TierNames[b.Def.WorkerTier];
            if (b.Def.Seconds > 0 && !string.IsNullOrEmpty(b.Status) && (b.Status.StartsWith("Missing") || b.Status.StartsWith("No "))) return b.Status;
            return null;
        }

        bool ToScreen(Camera cam, Vector3 w, out Vector2 p)
        {
            // When UI.Pass is set, its camera and height are used in place of the given camera and
            // the screen height.
            if (UI.Pass != null)
            {
                var d = UI.Pass.Cam.WorldToScreenPoint(w);
                p = new Vector2(d.x / UI.S, (UI.Pass.H - d.y) / UI.S);
                // Only points in front of the camera and closer than 600 count as visible.
                return d.z > 0 && d.z < 600;
            }
            var s = cam.WorldToScreenPoint(w);
            // In rotated mode, Rot.ToPortrait maps the raw pixel position; otherwise y is flipped
            // to count down.
            p = Rot.On ? Rot.ToPortrait(new Vector2(s.x, s.y)) / UI.S : new Vector2(s.x / UI.S, (Screen.height - s.y) / UI.S);
            return s.z > 0 && s.z < 600;
        }

        void DrawWorldLabels()
        {
            var cam = Cam();
            if (cam == null) return;
            // Holding either Alt key shows plates on every building and on every settler.
            bool labels = In.Held(Key.LeftAlt) || In.Held(Key.RightAlt);
            var shown = new HashSet<int>();
            foreach (var b in AnnoBuilding.All)
            {
                if (b == null || !b.Valid) continue;
                int g = b.Group;
                // Only the first building met in each non-zero group gets a label; group 0 means
                // ungrouped and is always labelled.
                if (g != 0 && !shown.Add(g)) continue;
                bool sel = selBuildings.Contains(b) || areaHits.Contains(b);
                bool hot = hoverBuilding == b;
                string prob = Problem(b);
                var head = b.transform.position + Vector3.up * 3f;
                // Labelled, selected, area-hit or hovered buildings get a full plate. Others get
                // only a problem badge, and only when badges are not hidden.
                if (labels || sel || hot)
                {
                    string title = (sel ? "<color=#f5d07a>" : "") + b.Def.Name + (sel ? "</color>" : "");
                    // Houses show residents against capacity. Producers show their status only
                    // when nothing is wrong.
                    string body = b.Def.IsHouse ? b.Residents + " / " + b.Def.Capacity + " " + Defs.TierNames[b.Def.HouseTier]
                        : b.Def.Seconds > 0 && prob == null ? b.Status : null;
                    // A problem always replaces the body text, in red.
                    if (prob != null) body = "<color=#ff7a62>" + prob + "</color>";
                    WorldPlate(cam, head, title, body);
                }
                else if (prob != null && !DevTools.HideBadges) WorldBadge(cam, head, prob);
            }
            foreach (var s in HouseGen.Sites)
                WorldProgress(cam, s.Center + Vector3.up * 5, s.Name, s.Done / (float)Mathf.Max(1, s.Total));
            DrawCombatLabels(cam);
            DrawSiteLabels(cam);
            if (labels)
                foreach (var s in Settler.All) if (s != null)
                    WorldPlate(cam, s.transform.position + Vector3.up * 2.2f, "<size=12>" + Settler.JobName(s.Job) + "</size>", "<size=11>" + s.StateText + "</size>");
            // Selected objects are marked with a white diamond 2.5 above their position when they
            // are on screen.
            foreach (var go in selTrees)
                if (go != null && ToScreen(cam, go.transform.position + Vector3.up * 2.5f, out var p))
                    UI.Tex(new Rect(p.x - 7, p.y - 7, 14, 14), UI.Diamond, Color.white);
            if (PlayerWorker.Busy && Player.m_localPlayer != null)
                WorldPlate(cam, Player.m_localPlayer.transform.position + Vector3.up * 2.4f, "<color=#f5d07a>You</color>", "<size=12>" + PlayerWorker.StateText + "</size>");
        }
    }
}
