/*
 * Draws and drives the world-layer windows of AnnoMode: the world map, the research screen and a
 * single site's dossier, plus the buttons and hotkeys that switch between them. The fields
 * mapOpen, researchOpen and siteOpen hold which window is wanted; opening one through a hotkey or
 * button clears the others, and DrawWorldWindows picks one by fixed precedence if several are
 * still set. The map projects world x/z onto a clipped rectangle centred on mapCenter, using a
 * span derived from mapZoom, and draws deliveries, ships, sites, labels, expeditions and scouts on
 * it. It then handles zoom, pan, site clicks, camera moves and scout orders. scoutTargeting
 * carries a chosen scout from its Send button to the next left click on the map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// TickMapZoom runs before the key checks on every call, whether or not a window is open.
        /// </summary>
        void WorldHotkeys()
        {
            TickMapZoom();
            // M and K only clear the other windows when they open theirs; closing one leaves the
            // rest as they are.
            if (In.Pressed(Key.M))
            {
                mapOpen = !mapOpen;
                if (mapOpen) { researchOpen = false; siteOpen = 0; }
            }
            if (In.Pressed(Key.K))
            {
                researchOpen = !researchOpen;
                if (researchOpen) { mapOpen = false; siteOpen = 0; }
            }
            // Escape only acts while a world window is open, and it also drops a pending scout
            // order, so a later map click no longer sends that scout.
            if (In.Pressed(Key.Escape) && WorldWindowOpen)
            { mapOpen = researchOpen = false; siteOpen = 0; scoutTargeting = null; }
        }

        /// <summary>
        /// Only one window is drawn per call: research wins over a site, and a site wins over the
        /// map, even if several flags are set at once.
        /// </summary>
        void DrawWorldWindows()
        {
            if (researchOpen) DrawResearch();
            else if (siteOpen != 0) DrawSite();
            else if (mapOpen) DrawWorldMap();
        }

        /// <summary>
        /// Both buttons sit 30 px above the given frame, offset from its left edge. Unlike the
        /// hotkeys, each click always clears the other windows, even when it closes its own.
        /// </summary>
        void DrawWorldButtons(Rect mapFrame)
        {
            // Map / Research quick-switch buttons above the frame.
            var mb = Reg(new Rect(mapFrame.x + 90f, mapFrame.y - 30f, 74f, 24f)); Name("btn:map", mb);
            if (UI.Button(mb, "Map")) { mapOpen = !mapOpen; researchOpen = false; siteOpen = 0; }
            if (UI.Hover(mb)) tip = "<b>World map</b>   <color=#b3b0a3>(M)</color>\nExplored land, other settlements, scouts and armies.";
            var rb = Reg(new Rect(mapFrame.x + 168f, mapFrame.y - 30f, 70f, 24f)); Name("btn:research", rb);
            if (UI.Button(rb, "Research")) { researchOpen = !researchOpen; mapOpen = false; siteOpen = 0; }
            if (UI.Hover(rb)) tip = "<b>Research</b>   <color=#b3b0a3>(K)</color>\nSpend knowledge on new techniques.";
        }

        /// <summary>
        /// Draws the knowledge readout at (x, y) and returns the x where the next element can
        /// start: the 150 px hit area plus a 10 px gap. The count is floored, and the rate turns
        /// green only when above zero. Clicking anywhere in the block toggles research just like K.
        /// </summary>
        float KnowledgeChunk(float x, float y)
        {
            UI.Icon(new Rect(x, y, 34, 34), Icons.Item("Thunderstone") ?? Icons.Item("Ruby"));
            UI.Text(new Rect(x + 42, y - 3, 110, 22), UI.Fmt(Mathf.FloorToInt(Tech.Knowledge)), UI.Num);
            UI.Text(new Rect(x + 42, y + 18, 110, 16),
                $"<color={(Tech.PerMinute > 0 ? "#9ee377" : "#b3b0a3")}>+{Tech.PerMinute:0.#} per minute</color>", UI.Tiny);
            var hit = new Rect(x, y, 150, 34);
            if (UI.Hover(hit)) tip = "<b>Knowledge</b>\nSpent on research (K). Comes from Skald's Fires (more with homes nearby), discoveries by scouts, trade and agreements.";
            if (UI.Click(hit)) { researchOpen = !researchOpen; mapOpen = false; siteOpen = 0; }
            return x + 160f;
        }

        // ------------------------------------------------------------ world map

        void DrawWorldMap()
        {
            // The window is at most 1000×760 and shrinks to keep 40 px side margins and 80 px
            // vertical margins. It is centred and raised by 20 px.
            float w = Mathf.Min(1000, UI.W - 80), h = Mathf.Min(760, UI.H - 160);
            var r = Reg(new Rect((UI.W - w) / 2, (UI.H - h) / 2 - 20, w, h));
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x, r.y + 10, w, 30), "World Map", UI.Title);
            // Closing also cancels scout targeting and returns at once, so nothing below is drawn
            // or handled this frame.
            if (UI.CloseButton(new Rect(r.xMax - 46, r.y + 12, 30, 30))) { mapOpen = false; scoutTargeting = null; return; }

            // The map takes the left part of the window; the remaining 300 px on the right hold
            // the settlement and scout list.
            var mr = new Rect(r.x + 24, r.y + 54, w - 300, h - 78);
            var home = AnnoWorld.Home;
            WorldMap.Ensure(home); WorldMap.EnsureOverview();
            // A NaN x in mapCenter marks an unset view, so the first draw centres on home.
            // mapCenter stores world x in .x and world z in .y.
            if (float.IsNaN(mapCenter.x)) mapCenter = new Vector2(home.x, home.z);
            float span = WorldMap.Span / mapZoom;           // metres per side at the current zoom (zoom goes below 1: full overview = 0.238)
            if (UI.Repaint)
            {
                UI.Tex(mr, UI.White, new Color(0.11f, 0.20f, 0.29f));   // sea
                if (span > 3072f)                                        // nearly all of it in view: the whole-world picture
                    WorldMap.DrawLayer(mr, WorldMap.OverviewTex, Vector2.zero, WorldMap.World, mapCenter, span);
                // The exploration layer is skipped until its texture exists and its origin has
                // been set (not NaN).
                if (WorldMap.Tex != null && !float.IsNaN(WorldMap.Origin.x))
                    WorldMap.DrawLayer(mr, WorldMap.Tex, WorldMap.Origin, WorldMap.Span, mapCenter, span);   // exploration, on top
            }

            // conversions
            Func<Vector3, Vector2> toS = wp => {
                // Both axes scale by mr.width, so a metre is the same number of pixels across and
                // down even though the rect is not square. World z grows upward, so it is
                // subtracted from the centre. Example: span 2000, width 700, a point 1000 m east
                // of centre lands 350 px right of centre.
                float sx = (wp.x - mapCenter.x) / span * mr.width + mr.center.x;
                float sy = mr.center.y - (wp.z - mapCenter.y) / span * mr.width;
                return new Vector2(sx, sy); };
            // Exact inverse of toS for screen points, with height fixed at 0.
            Func<Vector2, Vector3> toW = sp => new Vector3(mapCenter.x + (sp.x - mr.center.x) / mr.width * span, 0,
                mapCenter.y - (sp.y - mr.center.y) / mr.width * span);

            // Inside the clip, drawing coordinates and Event.current.mousePosition are relative to
            // mr's top-left. That is why every projected point subtracts off and the hover tests
            // below compare directly.
            GUI.BeginClip(mr);
            var off = new Vector2(mr.x, mr.y);
            // home
            var hp = toS(home) - off;
            UI.Tex(new Rect(hp.x - 9, hp.y - 9, 18, 18), UI.Diamond, UI.Gold);
            UI.Text(new Rect(hp.x - 80, hp.y + 8, 160, 18), $"<color=#f5d07a>{Flat.WorldName ?? "Home"}</color>", UI.TinyC);
            // focus (camera) target
            { var fp = toS(Focus) - off;
              UI.Tex(new Rect(fp.x - 7, fp.y - 7, 14, 14), UI.Ring, new Color(1, 1, 1, 0.8f)); }
            // active deliveries (moving dots, view only)
            foreach (var d in AnnoWorld.Data.Deliveries)
            {
                // Deliveries with no known source site or flagged as a loss draw nothing.
                var s = Sites.Get(d.From); if (s == null || d.Loss) continue;
                // Coin deliveries get twice the travel time. The 1 s floor keeps the division
                // below from hitting zero.
                float dur = Mathf.Max(1f, Sites.TravelSeconds(s) * (d.Item == "Coins" ? 2f : 1f));
                // Fraction done, from 0 at dispatch to 1 when due. With Due 30 s away and dur 120
                // s, done = 1 - 30/120 = 0.75.
                float done = Mathf.Clamp01(1f - (d.Due - AnnoWorld.Data.Clock) / dur);
                // For coins, PingPong(done*2, 1) rises 0→1→0, so t goes 1→0→1. The dot leaves
                // home, reaches the site at done 0.5 and is back home at 1. Other goods move
                // straight from the site to home.
                var wp = Vector3.Lerp(Sites.Pos(s), home, d.Item == "Coins" ? 1f - Mathf.PingPong(done * 2f, 1f) : done);
                var sp = toS(wp) - off;
                UI.Tex(new Rect(sp.x - 4, sp.y - 4, 8, 8), UI.Dot, UI.Gold);
            }
            // Ships: own routes as dashed lines, own ships as icons,
            // and the other ships' last known positions as diamonds.
            Color routeCol = new Color(0.55f, 0.82f, 1f);
            // Set when a ship is hovered, so the generic map hint further down does not overwrite
            // the ship's tooltip.
            bool shipTip = false;
            foreach (var sd in Ships.All)
            {
                // Routes are drawn only for active ships with at least four path entries. Each
                // returned point's x and y are used as world x and z.
                if (sd.Active && sd.Path.Count >= 4)
                {
                    var pts = Ships.PathOf(sd.Path);
                    var p0 = toS(new Vector3(pts[0].x, 0, pts[0].y)) - off;
                    for (int i = 1; i < pts.Count; i++)
                    {
                        var p1 = toS(new Vector3(pts[i].x, 0, pts[i].y)) - off;
                        var dd = p1 - p0;
                        // Segments under 8 px (64 squared) are merged into the next one, but the
                        // last point is always drawn to so the route reaches its end.
                        if (dd.sqrMagnitude < 64f && i < pts.Count - 1) continue;   // thin out dense sample points
                        DrawDashes(p0, p1, routeCol);
                        p0 = p1;
                    }
                }
                // A ship without an "own:" position entry still gets its route but no icon or
                // tooltip.
                if (ShipViews.Positions.TryGetValue("own:" + sd.Id, out var wp2))
                {
                    var sp = toS(wp2) - off;
                    var rr = new Rect(sp.x - 9, sp.y - 9, 18, 18);
                    UI.Tex(rr, UI.Dot, new Color(0.05f, 0.10f, 0.18f, 0.85f));
                    UI.Icon(new Rect(sp.x - 7, sp.y - 7, 14, 14), Icons.Piece(Ships.Kind(sd.Kind).Prefab));
                    if (rr.Contains(Event.current.mousePosition))
                    { tip = $"<b>{sd.Name}</b>  ({Ships.Kind(sd.Kind).Name})\n{Ships.StatusText(sd)}"; shipTip = true; }
                }
            }
            // Only "mp:" entries are drawn here, as plain diamonds with no tooltip.
            foreach (var kv in ShipViews.Positions)
                if (kv.Key.StartsWith("mp:"))
                {
                    var sp = toS(kv.Value) - off;
                    UI.Tex(new Rect(sp.x - 5, sp.y - 5, 10, 10), UI.Diamond, new Color(0.95f, 0.75f, 1f));
                }

            // pass 1: markers (dark circle, then the kind's fill, then its icon).
            // Text is pass 2, so everything around it can be checked for a free spot first.
            SiteData hoverSite = null;
            // textZones are areas a label must avoid: the home label plus every marker added in
            // pass 1. labels holds placed labels only. Both start seeded with home.
            var textZones = new List<Rect> { new Rect(hp.x - 80, hp.y - 10, 160, 36) };   // home label
            var labels = new List<Rect> { new Rect(hp.x - 50, hp.y + 6, 100, 20) };        // home, slot 0
            var drawn = new List<KeyValuePair<SiteData, Vector2>>();
            foreach (var s in Sites.All)
            {
                // Undiscovered sites and sites more than 20 px outside the map area get no marker,
                // cannot be hovered and get no label.
                if (!s.Discovered) continue;
                var sp = toS(Sites.Pos(s)) - off;
                if (sp.x < -20 || sp.y < -20 || sp.x > mr.width + 20 || sp.y > mr.height + 20) continue;
                var col = Sites.KindColor(s);
                var rr = new Rect(sp.x - 11, sp.y - 11, 22, 22);
                UI.Tex(new Rect(rr.x - 2, rr.y - 2, rr.width + 4, rr.height + 4), UI.Dot, new Color(0, 0, 0, 0.6f));
                UI.Tex(rr, UI.Dot, col);
                UI.Icon(new Rect(rr.x + 3, rr.y + 3, 16, 16), SiteIcon(s));
                textZones.Add(new Rect(rr.x - 2, rr.y - 2, rr.width + 4, rr.height + 4));
                // If markers overlap under the cursor, the last one drawn becomes the hover
                // target.
                if (rr.Contains(Event.current.mousePosition)) hoverSite = s;
                drawn.Add(new KeyValuePair<SiteData, Vector2>(s, sp));
            }

            // pass 2: labels, cardinal slot -> diagonal (capital only) -> any spot without
            // another label. The hover target goes first, then by kind, then closest first.
            int[] prio = { 0, 1, 2, 4, 3 };   // capital, fort, trading post, dwarven, village
            // Kinds are ranked through prio after clamping. For example, a village (kind 3) gets
            // prio[3] = 4 and is placed after dwarven halls (kind 4, rank 3). Within a rank, sites
            // nearer home (squared distance) go first.
            foreach (var kv in drawn.OrderBy(k => k.Key == hoverSite ? -1 : prio[Mathf.Clamp(k.Key.Kind, 0, prio.Length - 1)])
                                    .ThenBy(k => (Sites.Pos(k.Key) - home).sqrMagnitude))
            {
                var s = kv.Key; var sp = kv.Value;
                string label = $"<size=12><color={(s.Kind == 0 ? "#f5d07a" : "#efe6cf")}>{s.Name}</color></size>";
                float lh = 17f;
                // The capital's label has a second line, so its height grows from 17 to 31 px.
                if (s.Kind == 0)  // the capital shows its strength and state as well
                { label += $"\n<size=11><color={(s.Defeated ? "#9ee377" : "#e8a090")}>{(s.Defeated ? "Defeated" : "Strength " + Mathf.RoundToInt(Sites.Strength(s)).ToString("N0", CultureInfo.InvariantCulture))}</color></size>"; lh = 31f; }
                // Width is measured in the style the label is drawn with, plus 10 px padding.
                float lw = UI.TinyC.CalcSize(new GUIContent(label)).x + 10f;
                var slots = new[] {
                    new Rect(sp.x - lw / 2, sp.y + 13, lw, lh),              // below (cardinal)
                    new Rect(sp.x - lw / 2, sp.y - 13 - lh, lw, lh),         // above
                    new Rect(sp.x + 15, sp.y - lh / 2, lw, lh),              // right
                    new Rect(sp.x - 15 - lw, sp.y - lh / 2, lw, lh) };       // left
                Rect? rect = null;
                // The first of the four cardinal slots that touches neither a placed label nor any
                // marker is taken.
                foreach (var c in slots)
                    if (!labels.Any(t => t.Overlaps(c)) && !textZones.Any(t => t.Overlaps(c))) { rect = c; break; }
                // Every placed label is also in textZones, so the diagonal test still avoids
                // labels. The final fallback then accepts a slot that only avoids other labels,
                // even if it covers a marker.
                if (rect == null && s.Kind == 0)   // the capital only: diagonal slots
                {
                    var diag = new[] {
                        new Rect(sp.x - lw / 2, sp.y + 30, lw, lh), new Rect(sp.x - lw / 2, sp.y - 30 - lh, lw, lh),
                        new Rect(sp.x + 34, sp.y - lh / 2, lw, lh), new Rect(sp.x - 34 - lw, sp.y - lh / 2, lw, lh) };
                    foreach (var c in diag)
                        if (!textZones.Any(t => t.Overlaps(c))) { rect = c; break; }
                    if (rect == null)
                        foreach (var c in slots.Concat(diag))
                            if (!labels.Any(t => t.Overlaps(c)))
                                { rect = c; break; }
                }
                // Sites with no free slot get no label, except the hovered one, which is forced
                // below its marker even if it overlaps.
                if (rect != null || s == hoverSite)
                {
                    // A forced label is recorded too, so later labels steer around it.
                    var lr = rect ?? slots[0];
                    labels.Add(lr); textZones.Add(lr);
                    UI.Tex(lr, UI.White, new Color(0.07f, 0.08f, 0.10f, 0.78f));
                    UI.Text(lr, label, UI.TinyC);
                }
            }
            // expeditions (diamond plus a dashed line to the target; kind 1 in red)
            foreach (var ex in Expeditions.All)
            {
                // Expeditions are not culled by view. The clip hides whatever falls outside, and
                // the dashed line runs to the target at TX/TZ.
                var cp = toS(new Vector3(ex.X, 0, ex.Z)) - off;
                Color ec = ex.Kind == 1 ? UI.Red : new Color(0.6f, 0.85f, 1f);
                UI.Tex(new Rect(cp.x - 7, cp.y - 7, 14, 14), UI.Diamond, ec);
                var np = toS(new Vector3(ex.TX, 0, ex.TZ)) - off;
                DrawDashes(cp, np, ec);
            }
            // scouts (dots)
            foreach (var z in Roster.ScoutZdos)
            {
                // Null or invalid scout entries are skipped.
                if (z == null || !z.IsValid()) continue;
                var p = toS(z.GetPosition()) - off;
                UI.Tex(new Rect(p.x - 5, p.y - 5, 10, 10), UI.Dot, Color.white);
                // A gold ring marks the scout waiting for a map click.
                if (z == scoutTargeting) UI.Tex(new Rect(p.x - 9, p.y - 9, 18, 18), UI.Ring, UI.Gold);
            }
            GUI.EndClip();

            // map input (wheel zooms, left drag pans, right click moves the camera)
            var e = Event.current;
            // Input is read after EndClip, so the mouse is back in window coordinates and matches
            // mr and toW.
            bool overMap = mr.Contains(e.mousePosition);
            // Wheel down (positive delta) zooms out by 0.8 and wheel up zooms in by 1.25, clamped
            // between the full-overview zoom and 8×. Example: from 1, three steps up give 1.953.
            if (overMap && e.type == EventType.ScrollWheel) { mapZoom = Mathf.Clamp(mapZoom * (e.delta.y > 0f ? 0.8f : 1.25f), 0.23809524f, 8f); e.Use(); }
            if (overMap && e.type == EventType.MouseDown && e.button == 0)
            {
                // A site click opens it only when no scout is waiting. While targeting, any left
                // click sends the scout, even onto a marker. Otherwise a drag begins.
                if (hoverSite != null && scoutTargeting == null) { OpenSite(hoverSite.Id); e.Use(); return; }
                if (scoutTargeting != null)
                { Scouts.Order(scoutTargeting, ScoutState.Investigate, toW(e.mousePosition)); Toast("Scout sent out"); scoutTargeting = null; e.Use(); return; }
                mapDrag = true; mapDragFrom = e.mousePosition; mapDragCenter = mapCenter; e.Use();
            }
            if (mapDrag && e.type == EventType.MouseDrag)
            {
                // Pixel travel is turned into metres with the same width scale as toS. x is
                // negated so the map follows the cursor, and y keeps its sign because screen y
                // runs against world z. Example: dragging 70 px right with span 2000 and width 700
                // moves the centre 200 m west.
                var d = (e.mousePosition - mapDragFrom) / mr.width * span;
                mapCenter = mapDragCenter + new Vector2(-d.x, d.y); e.Use();
            }
            // Any mouse-up, even outside the map, ends a drag.
            if (e.type == EventType.MouseUp) mapDrag = false;
            // Right click sends the camera to the clicked world point.
            if (overMap && e.type == EventType.MouseDown && e.button == 1)
            { LookAt(toW(e.mousePosition)); e.Use(); return; }

            // Tooltip priority: hovered site, then a ship tooltip already set, then the targeting
            // prompt or the controls hint.
            if (hoverSite != null)
                tip = $"<b>{hoverSite.Name}</b>\n{Sites.KindNames[hoverSite.Kind]}  ·  {Sites.StatusName(hoverSite)}\n<color=#b3b0a3>Click to open</color>";
            else if (overMap && !shipTip)
                tip = scoutTargeting != null ? "<b>Click where the scout should go</b>" : "<color=#b3b0a3>Drag to move  ·  Wheel to zoom  ·  Right click: camera there</color>";

            // dossier list
            float lx = mr.xMax + 18, ly = mr.y, lw2 = r.xMax - lx - 22;
            UI.Text(new Rect(lx, ly, lw2, 20), "<color=#f5d07a>Known settlements</color>", UI.Small); ly += 26;
            // Sorted by true distance from home. Only the first 12 are listed, and clicking one
            // opens it and stops drawing this frame.
            var known = Sites.All.Where(s => s.Discovered).OrderBy(s => (Sites.Pos(s) - home).magnitude).ToList();
            if (known.Count == 0)
            { UI.Text(new Rect(lx, ly, lw2, 80), "<color=#b3b0a3>None yet. Research Scouting, build a Scout's Lodge and send scouts into the fog.</color>", WrapL); ly += 84; }
            foreach (var s in known.Take(12))
            {
                var rr = new Rect(lx, ly, lw2, 34);
                bool ho = UI.Hover(rr); UI.Nine(rr, ho ? UI.SlotHi : UI.Slot);
                UI.Tex(new Rect(rr.x + 8, rr.y + 11, 12, 12), UI.Dot, Sites.KindColor(s));
                UI.Text(new Rect(rr.x + 26, rr.y + 1, lw2 - 30, 18), $"<size=13>{s.Name}</size>", UI.Small);
                UI.Text(new Rect(rr.x + 26, rr.y + 17, lw2 - 30, 16),
                    $"<size=11><color=#b3b0a3>{Sites.KindNames[s.Kind]}  ·  {Sites.StatusName(s)}  ·  {Mathf.RoundToInt((Sites.Pos(s) - home).magnitude)} m</color></size>", UI.Tiny);
                if (UI.Click(rr)) { OpenSite(s.Id); return; }
                ly += 38;
            }
            // scouts
            ly += 8;
            // The header counts every entry. Take(4) runs before the validity check, so an invalid
            // entry uses up one of the four rows without drawing.
            int sc = Roster.ScoutZdos.Count;
            UI.Text(new Rect(lx, ly, lw2, 20), $"<color=#f5d07a>Scouts</color>  <color=#b3b0a3>{sc}</color>", UI.Small);
            ly += 24;
            foreach (var z in Roster.ScoutZdos.Take(4))
            {
                if (z == null || !z.IsValid()) continue;
                UI.Text(new Rect(lx, ly, lw2 - 70, 20), $"<size=12>{Scout.StateOf(z)}</size>", UI.Tiny);
                // Send only arms targeting; the next left click on the map issues the order.
                if (UI.Button(new Rect(lx + lw2 - 66, ly - 2, 66, 22), "Send")) scoutTargeting = z;
                ly += 26;
            }
            if (scoutTargeting != null)
                UI.Text(new Rect(mr.x, mr.yMax + 2, mr.width, 20), "<color=#f5d07a>Click on the map where the scout should go  ·  Esc to cancel</color>", UI.TinyC);
        }

        /// <summary>
        /// Splits a–b into about 10 px steps (at most 60) and puts a 3 px dot at every odd step, so
        /// neither end gets a dot. Example: 45 px gives n = 4 and dots at 1/4 and 3/4. Anything
        /// under 20 px draws nothing.
        /// </summary>
        void DrawDashes(Vector2 a, Vector2 b, Color c)
        {
            float d = Vector2.Distance(a, b);
            int n = Mathf.Min(60, Mathf.FloorToInt(d / 10));
            for (int i = 1; i < n; i += 2)
            {
                var p = Vector2.Lerp(a, b, (float)i / n);
                UI.Tex(new Rect(p.x - 1.5f, p.y - 1.5f, 3, 3), UI.White, new Color(c.r, c.g, c.b, 0.7f));
            }
        }

        // ------------------------------------------------------------ site screens

        // sites get rare trophies as their icon: there are 7 of them, so boss = index
        static Sprite SiteIcon(SiteData s)
        {
            // An out-of-range Boss falls back to the first or last trophy. Missing icons fall back
            // through ??. Kind 1 and any unlisted kind use the banner numbered 1–10, so Banner 3
            // becomes "piece_banner03".
            switch (s.Kind) {
                case 0: string[] boss = { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" };
                        return Icons.Item(boss[Mathf.Clamp(s.Boss, 0, boss.Length - 1)]);            // capital: the trophy of its boss
                case 2: return Icons.Item("Coins");                                                   // trading post
                case 3: return Icons.Item(s.Name.StartsWith("Fuling") ? "TrophyGoblin"
                        : s.Name.StartsWith("Draugr") ? "TrophyDraugr"
                        : s.Name.StartsWith("Drake") ? "TrophyHatchling" : "TrophyGreydwarf");        // village: its culture's lineage
                case 4: return Icons.Item("TrophyDvergr") ?? Icons.Item("Iron");                       // dwarven halls
                default: return Icons.Piece("piece_banner" + Mathf.Clamp(s.Banner, 1, 10).ToString("00")) ?? Icons.Item("ShieldWood"); // fort: the heraldic banner of its people
            }
        }

        void DrawSite()
        {
            // If the stored id no longer resolves, siteOpen is cleared and nothing is drawn this
            // frame.
            var s = Sites.Get(siteOpen); if (s == null) { siteOpen = 0; return; }
            float w = 760, h = 560;
            var r = Reg(new Rect((UI.W - w) / 2, (UI.H - h) / 2 - 20, w, h));
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x, r.y + 12, w, 32), s.Name, UI.Title);
            // Only kind 1 shows its leader and personality in the subtitle.
            string sub = Sites.KindNames[s.Kind] + (s.Kind == 1 ? $"  ·  {s.Leader}  ·  {Sites.PersonalityNames[s.Personality]}" : "");
            UI.Text(new Rect(r.x, r.y + 44, w, 18), sub, UI.TinyC);
            UI.Divider(r.x + 40, r.y + 70, w - 80);
            if (UI.CloseButton(new Rect(r.xMax - 46, r.y + 14, 30, 30))) { siteOpen = 0; return; }
            // Leaves the site and shows the world map in its place.
            if (UI.Button(new Rect(r.x + 20, r.y + 16, 92, 26), "Map")) { siteOpen = 0; mapOpen = true; return; }

            // badge: round portrait backing with the site's trophy icon
            var badge = new Rect(r.x + 28, r.y + 92, 112, 112);
            // The round backing is drawn only during repaint events.
            if (UI.Repaint) GUI.DrawTexture(badge, UI.Round);
            UI.Icon(new Rect(badge.x + 23, badge.y + 23, 66, 66), SiteIcon(s));
            if (UI.Hover(badge)) tip = "Click to focus the camera";
            // Clicking the badge moves the camera to the site and closes the window.
            if (UI.Click(badge)) { LookAt(Sites.Pos(s)); siteOpen = 0; return; }
            float bx = r.x + 18, by0 = badge.yMax + 12;
            var stat = new Rect(bx, by0, 132, 28); UI.PlateBox(stat);
            UI.Tex(new Rect(stat.x + 10, stat.y + 8, 12, 12), UI.Dot, Sites.KindColor(s));
            UI.Text(new Rect(stat.x + 28, stat.y, stat.width - 30, stat.height), $"<size=13>{Sites.StatusName(s)}</size>", UI.Small);
            by0 += 38;
            // Only kinds 1, 4 and 2 show a relation bar. Relation is mapped from −100..100 onto
            // 0..1; for example, −40 fills 0.3 of the bar, in red because it is negative.
            if (s.Kind == 1 || s.Kind == 4 || s.Kind == 2)
            {
                UI.Text(new Rect(bx, by0, 132, 18), $"Relation {Mathf.RoundToInt(s.Relation)}", UI.TinyC);
                UI.Bar(new Rect(bx + 4, by0 + 18, 124, 10), (s.Relation + 100) / 200f, s.Relation >= 0 ? UI.FillGreen : UI.FillRed);
                by0 += 36;
            }
            float dist = (Sites.Pos(s) - AnnoWorld.Home).magnitude;
            UI.Text(new Rect(bx, by0, 132, 18), $"{Mathf.RoundToInt(dist)} m away", UI.TinyC);
            UI.Text(new Rect(bx, by0 + 16, 132, 18), $"<color=#b3b0a3>caravan {Mathf.RoundToInt(Sites.TravelSeconds(s))} s</color>", UI.TinyC);

            // tabs (the board works the same everywhere)
            float tx = r.x + 172, ty = r.y + 84;
            // Tabs sit 140 px apart. siteTab is not reset when a site opens, so the chosen tab
            // carries over between sites.
            for (int i = 0; i < SiteTabs.Length; i++)
            {
                var tr = new Rect(tx + i * 140, ty, 132, 30);
                bool cur = siteTab == i;
                UI.Nine(tr, cur ? UI.SlotOn : UI.Hover(tr) ? UI.SlotHi : UI.Slot);
                UI.Text(tr, (cur ? "<color=#f5d07a>" : "") + SiteTabs[i] + (cur ? "</color>" : ""), UI.SmallC);
                if (UI.Click(tr)) siteTab = i;
            }
            float cx0 = tx, cy0 = ty + 46, cw = (r.xMax - tx - 26);
            // Tab 0 and any index without its own case show the overview. Only trade gets the
            // window's bottom edge as a bound.
            switch (siteTab)
            {
                case 1: SiteTrade(s, cx0, cy0, cw, r.yMax - 20); break;
                case 2: SiteDiplomacy(s, cx0, cy0, cw); break;
                case 3: SiteAttack(s, cx0, cy0, cw); break;
                default: SiteOverview(s, cx0, cy0, cw); break;
            }
        }
    }
}
