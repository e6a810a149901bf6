/*
 * Draws and drives the ship, map and wall features of the Anno mode: the dock preview on the
 * placement ghost, a short list of toast notes, the animated world-map zoom, the harbor, shipyard
 * and ship panels, and the two-click wall tool. The panels share the ship selection in selShip and
 * write hover help into tip, while the world pickers and the wall tool write into hoverText.
 * RemoteMapZoom stores a start and a target; TickMapZoom then moves mapZoom and mapCenter toward
 * them on each call until the time runs out. The wall tool keeps wallDef, wallStarted and
 * wallStart between calls of UpdateWall, and ShowWallLine reuses one LineRenderer for its preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    /// <summary>The Anno mode's dock ghost, notes with buttons, map zoom, the harbor, shipyard
    /// and ship panels and the wall tool.
    /// </summary>
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Keeps one flat cube under the placement ghost that marks the dock strip. It is rebuilt
        /// whenever the ghost object changes, which shows up as a different parent. CreatePrimitive
        /// adds a collider, so that collider is destroyed to leave the preview without one.
        /// </summary>
        private void DockGhost()
        {
            if (ghost == null) return;
            if (dockGhost == null || dockGhost.transform.parent != ghost.transform)
            {
                dockGhost = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(dockGhost.GetComponent<Collider>());
                dockGhost.transform.SetParent(ghost.transform, false);
                Shader sh = Shader.Find("Sprites/Default"); var r = dockGhost.GetComponent<Renderer>();
                if (sh != null && r != null) r.material = new Material(sh);
            }
            // A fishing hut gets a 2 wide strip and every other building a 4 wide one; with no
            // measured coast length the strip falls back to 8.
            bool fisher = selected != null && selected.Type == BType.Fischer;
            float cl = coastLen > 0 ? coastLen : 8f;
            dockGhost.transform.localScale = new Vector3(fisher ? 2f : 4f, 0.15f, cl);
            // The strip starts 1 unit inside the front edge and reaches cl outward. With HalfD 3
            // and cl 8 the centre is at z = 3 - 1 + 4 = 6, so it spans z 2 to 10.
            dockGhost.transform.localPosition = new Vector3(0f, 0.1f, plan.HalfD - 1f + cl / 2f);
            var rr = dockGhost.GetComponent<Renderer>();
            // Light blue when a coast length was found and red when it was not, both at alpha
            // 0.45.
            if (rr != null) rr.material.color = coastLen > 0 ? new Color(.55f, .85f, 1f, .45f)
                                                            : new Color(1f, .35f, .30f, .45f);
        }

        // ===== Toasts oben, mit Knöpfen drunter wenn die Meldung sie hat =====
        public static void Notify(string text, string label, Action act)
        {
            // Empty text is dropped. A note with the same text is removed first, so repeating a
            // message moves it to the end with a new timer rather than adding a copy.
            if (string.IsNullOrEmpty(text)) return;
            notes.RemoveAll(n => n.Text == text);
            // Notes with a button stay for 14 seconds and plain ones for 8. Past six notes the
            // oldest, at index 0, is dropped.
            notes.Add(new Note { Text = text, Until = Time.time + (act != null ? 14f : 8f), Label = label, Act = act });
            while (notes.Count > 6) notes.RemoveAt(0);
        }

        /// <summary>Moves the camera to a point on the ground and closes the world map.</summary>
        public static void LookAt(Vector3 p)
        {
            // The height comes from Util.Ground, so the camera target sits on the terrain whatever
            // y was passed in.
            focusTarget = new Vector3(p.x, Util.Ground(p), p.z);
            if (Instance != null) Instance.mapOpen = false;
        }
        /// <summary>
        /// Opens the window of site id on its first tab, closes the map and research windows and
        /// clears attackPick. A site id of 0 counts as no window, as WorldWindowOpen shows.
        /// </summary>
        public static void OpenSite(int id)
        {
            if (Instance == null) return;
            Instance.siteOpen = id; Instance.siteTab = 0;
            Instance.mapOpen = false; Instance.researchOpen = false;
            Instance.attackPick.Clear();
        }

        private bool WorldWindowOpen => mapOpen || researchOpen || siteOpen != 0;

        /// <summary>Zooms and moves the map over the given seconds; a short time jumps at once.</summary>
        public void RemoteMapZoom(float z, float secs, float cx, float cz)
        {
            // A NaN x marks a map centre that was never set, so the centre starts at the home
            // position.
            if (float.IsNaN(mapCenter.x)) { var c = AnnoWorld.Home; mapCenter = new Vector2(c.x, c.z); }
            // Passing NaN for cx keeps the current centre and only changes the zoom.
            centerMove = !float.IsNaN(cx);
            centerFrom = mapCenter; centerTo = centerMove ? new Vector2(cx, cz) : mapCenter;
            // The target zoom is held between 0.2 and 40.
            zoomFrom = mapZoom; zoomTo = Mathf.Clamp(z, .2f, 40f); zoomT0 = Time.time;
            zoomDur = Mathf.Max(0.01f, secs);
            // A time of 0.01 seconds or less applies the target at once. Setting zoomDur to -1
            // then makes TickMapZoom return without doing anything.
            if (secs <= 0.01f) { mapZoom = zoomTo; mapCenter = centerTo; zoomDur = -1f; }
        }
        /// <summary>Opens or closes the world windows; what=tab picks the tab inside them.</summary>
        public void RemoteWorldUi(string what, int tab)
        {
            // Both flags are set straight from what, so every other value, "tab" included, closes
            // the map and research windows; siteOpen is kept only for "tab" and for unknown
            // values.
            mapOpen = what == "map"; researchOpen = what == "research";
            if (what == "close" || what == "map" || what == "research") siteOpen = 0;
            // One tab number serves both the site window and the research row.
            if (what == "tab") { siteTab = tab; researchRow = tab; }
        }
        private void TickMapZoom()
        {
            if (zoomDur <= 0f) return;
            // k is the share of the zoom time that has passed, held between 0 and 1.
            float k = Mathf.Clamp01((Time.time - zoomT0) / zoomDur);
            // Smoothstep easing, 3k² - 2k³: k 0.25 gives about 0.156 and k 0.5 gives 0.5, so the
            // motion starts and ends slowly.
            float e = k * k * (3 - 2 * k);
            // The zoom is blended in log space, so it grows by even factors. Going from 1 to 4,
            // the midpoint is exp(0.5·ln 4) = 2, not 2.5.
            mapZoom = Mathf.Exp(Mathf.Lerp(Mathf.Log(zoomFrom), Mathf.Log(zoomTo), e));
            if (centerMove) mapCenter = Vector2.Lerp(centerFrom, centerTo, e);
            // Once the time is up, zoomDur -1 stops any further updates.
            if (k >= 1f) zoomDur = -1f;
        }

        // ---------------- Harbor + Fleet ----------------
        private void HarborInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            // Draws into the building panel and moves y down past each row, so the caller can keep
            // drawing below it.
            Section(x, ref y, cw, "Fleet");
            var fleet = Ships.All;
            if (fleet.Count == 0)
            {
                UI.Text(new Rect(x, y, cw, 40), "<color=#b3b0a3>No ships yet. Build a Shipyard on the coast and order a ship there.</color>", WrapL); y += 48;
            }
            // Only the first five ships get rows. Clicking a row opens that ship and returns at
            // once, which skips the rest of this pass.
            foreach (var s in fleet.Take(5))
            {
                var r = new Rect(x, y, cw, 30f);
                bool hov = UI.Hover(r);
                if (hov) UI.Nine(r, UI.SlotHi, 9);
                UI.Icon(new Rect(x + 4f, y + 2f, 26f, 26f), Icons.Piece(Ships.Kind(s.Kind).Prefab));
                UI.Text(new Rect(x + 36f, y, 170f, 30f), "<color=#f5d07a>" + s.Name + "</color>", UI.Small);
                UI.Text(new Rect(x + 200f, y, cw - 200f, 30f), Ships.StatusText(s), UI.Tiny);
                if (hov) tip = "<b>" + s.Name + "</b>  (" + Ships.Kind(s.Kind).Name + ")\nClick to open the ship and set up a trade route.";
                if (UI.Click(r)) { OpenShip(s.Id); return; }
                y += 32f;
            }
            // Ships beyond the first five are only counted.
            if (fleet.Count > 5) { UI.Text(new Rect(x, y, cw, 18), "+" + (fleet.Count - 5) + " more", UI.Tiny); y += 20f; }
            y += 6f; Section(x, ref y, cw, "Sea trade");
            int ports = Ships.PortSites().Count();
            UI.Text(new Rect(x, y, cw, 40), ports > 0
                ? ports + " known settlements can be reached by sea. Ships sell your goods there and bring back what you buy."
                : "<color=#b3b0a3>No known settlement at the coast yet – send scouts along the shore.</color>", WrapL); y += 44f;
        }

        private void ShipyardInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            Section(x, ref y, cw, "Order a ship");
            // Four card columns share the width with three gaps of 6. With cw 418 each card is 100
            // wide, at offsets 0, 106, 212 and 318.
            float w = (cw - 18) / 4f;
            for (int i = 0; i < Ships.Kinds.Length; i++)
            {
                var k = Ships.Kinds[i]; var r = new Rect(x + i * (w + 6), y, w, 112f);
                bool ok = Ships.KindUnlocked(i), hov = UI.Hover(r);
                UI.Nine(r, hov && ok ? UI.SlotHi : UI.Slot, 9);
                UI.Icon(new Rect(r.x + (r.width - 40) / 2, r.y + 6, 40, 40), Icons.Piece(k.Prefab), ok ? 1f : 0.3f);
                UI.Text(new Rect(r.x, r.y + 48, r.width, 18), ok ? k.Name : "<color=#b3b0a3>" + k.Name + "</color>", UI.SmallC);
                // A locked kind shows the Roman numeral of the age it needs in place of its cargo
                // size.
                UI.Text(new Rect(r.x, r.y + 66, r.width, 16), ok ? k.Cap + " cargo" : "<color=#ff7a62>Age " + Ages.Roman[k.Age] + "</color>", UI.TinyC);
                Name("btn:ship" + i, r);
                if (ok && UI.Button(new Rect(r.x + 6, r.yMax - 28, r.width - 12, 24), "Build", false, true))
                    Toast(Ships.Order(i) ?? k.Name + " ordered");
                // Each requirement line goes through Req, which is given whether it is met; free
                // build mode counts the cost as paid.
                if (hov) tip = "<b>" + k.Name + "</b>\n" + k.Desc + "\n\nCargo: " + k.Cap + " goods per trip\nSpeed: "
                    + k.Speed.ToString("F1") + " m/s\nBuild time: " + Mathf.RoundToInt(k.Build) + " s\n"
                    + Req(DevTools.FreeBuild || Economy.Has(k.Cost), "Cost: " + Defs.CostText(k.Cost))
                    + "\n" + Req(ok, "Reached " + Ages.Name(k.Age));
            }
            y += 120f; Section(x, ref y, cw, "In the yard");
            // The first queue entry gets the status text and progress bar; entries after it are
            // listed as waiting by name.
            var q = AnnoWorld.Data.ShipQueue;
            if (q.Count == 0)
            {
                UI.Text(new Rect(x, y, cw, 22), "<color=#b3b0a3>Nothing ordered  ·  fleet " + Ships.All.Count + " / " + Ships.Fleet + "</color>", UI.Small);
            }
            else
            {
                UI.Text(new Rect(x, y, 260f, 22), Ships.YardStatus, UI.Small);
                UI.Bar(new Rect(x + 270, y + 5, cw - 280, 12), Ships.QueueProgress, UI.FillGreen);
                if (q.Count > 1) UI.Text(new Rect(x, y + 20, cw, 18), (q.Count - 1) + " more waiting: " + string.Join(", ", q.Skip(1).Select(k => Ships.Kind(k).Name).ToArray()), UI.Tiny);
            }
            y += 42f;
        }

        /// <summary>
        /// Draws the centred window for the ship in selShip. If that ship no longer exists, selShip
        /// is cleared and nothing is drawn.
        /// </summary>
        private void ShipPanel()
        {
            var s = Ships.Get(selShip);
            if (s == null) { selShip = 0; return; }
            var k = Ships.Kind(s.Kind);
            float w = 700f, h = 500f;
            // The rect is passed through Reg and also kept in panelRect.
            var r = Reg(new Rect((UI.W - w) / 2, (UI.H - h) / 2, w, h)); panelRect = r;
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x, r.y + 12, w, 32f), s.Name, UI.Title);
            UI.Text(new Rect(r.x, r.y + 44f, w, 18f),
                k.Name + "  ·  " + k.Cap + " cargo" + (k.Troops > 0 ? "  ·  " + k.Troops + " soldiers" : "") + "  ·  " + k.Speed.ToString("F1") + " m/s", UI.TinyC);
            UI.Divider(r.x + 40f, r.y + 70f, w - 80f);
            if (UI.CloseButton(new Rect(r.xMax - 46f, r.y + 14f, 30f, 30f))) { selShip = 0; return; }
            // left column = portrait + buttons, stays for both tabs
            var port = new Rect(r.x + 28, r.y + 92f, 112f, 112f);
            if (UI.Repaint) GUI.DrawTexture(port, UI.Round);
            UI.Icon(new Rect(port.x + 20, port.y + 20, 72, 72), Icons.Piece(k.Prefab));
            if (UI.Hover(port)) tip = "Click to focus the camera";
            // The camera only moves if ShipViews has a position under "own:" plus the ship id. It
            // then targets that point at water height.
            if (UI.Click(port) && ShipViews.Positions.TryGetValue("own:" + s.Id, out var wp))
                focusTarget = new Vector3(wp.x, AnnoWorld.Water, wp.z);
            var status = new Rect(r.x + 18, port.yMax + 12, 132, 28);
            UI.PlateBox(status);
            bool sea = Ships.Moving(s.Phase);
            // The status colour goes by priority: war duty is red, then an active route is green,
            // and an idle ship is gold.
            UI.Tex(new Rect(status.x + 10, status.y + 8, 12, 12), UI.Dot, s.Troops != 0 ? UI.Red : s.Active ? UI.Green : UI.Gold);
            UI.Text(new Rect(status.x + 28, status.y, status.width - 30, status.height), s.Troops != 0 ? "War duty" : (s.Active ? (sea ? "At sea" : "On route") : "Idle"), UI.Small);
            UI.Text(new Rect(r.x + 18, status.yMax + 10, 132, 40), "Trips: " + s.Trips + "\nSold for: " + UI.Fmt(s.Profit), UI.Tiny);
            // right pane
            float rx = r.x + 172, ry = r.y + 88f, rw = w - 196;
            Section(rx, ref ry, rw, "Status");
            // The progress bar is drawn only for a positive duration and for phases other than 0
            // and 7. The fill is T / Dur.
            UI.Text(new Rect(rx, ry, rw, 22), Ships.StatusText(s), UI.Small); if (s.Dur > 0 && s.Phase != 0 && s.Phase != 7) UI.Bar(new Rect(rx, ry + 24, rw - 10, 8f), s.T / s.Dur, UI.FillGreen); ry += 36;
            if (!string.IsNullOrEmpty(s.Last)) { UI.Text(new Rect(rx, ry, rw, 34), "<color=#b3b0a3>" + s.Last + "</color>", WrapL); ry += 34; }
            // A ship on troop duty shows only its army and returns, so its cargo and route cannot
            // be seen or edited.
            if (s.Troops != 0)
            {
                var service = Expeditions.Get(s.Troops); int n = service != null ? Expeditions.Members(service).Count() : 0;
                Section(rx, ref ry, rw, "Army");
                UI.Icon(new Rect(rx, ry, 40, 40), Icons.Item("SpearFlint"));
                UI.Text(new Rect(rx + 50, ry, rw - 50, 40), n + " soldiers  ·  " + (service != null ? service.Label : "") + (s.Resume ? "\n<color=#b3b0a3>The trade route goes on when the army is back</color>" : ""), WrapL);
                return;
            }
            Section(rx, ref ry, rw, "Cargo");
            float gx = rx;
            // Only goods with an amount above zero are listed, at most eight slots of 50 px each.
            var load = s.Cargo.Where(kv => kv.V > 0).ToList();
            if (load.Count == 0) UI.Text(new Rect(rx, ry + 10, rw, 22), "<color=#b3b0a3>empty</color>", UI.Small);
            foreach (var kv in load.Take(8)) { UI.GoodSlot(new Rect(gx, ry, 44, 44), Icons.Item(kv.K), UI.Fmt(kv.V)); gx += 50f; }
            ry += 54f;
            // trade route
            Section(rx, ref ry, rw, "Trade route");
            var ports = Ships.PortSites().ToList();
            var cur = Sites.Get(s.Site);
            // With no reachable port the panel ends here, and neither the partner picker nor the
            // start button is drawn.
            if (ports.Count == 0)
            {
                UI.Text(new Rect(rx, ry, rw, 40), "<color=#b3b0a3>No trading partner at the coast known yet. Explore the shore with scouts.</color>", WrapL);
                return;
            }
            // The partner and the goods are locked while the route runs or the ship is in any
            // phase other than 0; locked controls are not drawn.
            bool locked = s.Active || s.Phase != 0;
            UI.Text(new Rect(rx, ry, 60, 26), "Partner", UI.Small);
            // With no partner picked, idx0 is -1. ">" then goes to index 0 and "<" wraps to the
            // last one: (0 - 1 + 3) % 3 = 2 for three ports, as from index 0. The extra + Count
            // keeps the index from going negative.
            int idx0 = cur != null ? ports.IndexOf(cur) : -1;
            // The panel returns right after SetPartner, so the rest is not drawn with the old
            // partner in cur on this pass.
            if (!locked && UI.Button(new Rect(rx + 64, ry, 28, 26), "<", false, true)) { SetPartner(s, ports[(Mathf.Max(idx0, 0) - 1 + ports.Count) % ports.Count]); return; }
            string pname = cur != null ? cur.Name + "  <color=#b3b0a3>(" + Sites.KindNames[cur.Kind] + ", " + Sites.StatusName(cur) + ")</color>" : "<color=#b3b0a3>choose a partner</color>";
            UI.Text(new Rect(rx + 98, ry, rw - 136, 26), pname, UI.Small);
            // From the last port, ">" wraps back to index 0, and with no partner picked it goes
            // from -1 to index 0.
            if (!locked && UI.Button(new Rect(rx + rw - 34, ry, 28, 26), ">", false, true)) { SetPartner(s, ports[(idx0 + 1) % ports.Count]); return; }
            ry += 32f;
            if (cur != null)
            {
                GoodRow(s, s.Export, true, cur, rx, ref ry, rw, locked);
                GoodRow(s, s.Import, false, cur, rx, ref ry, rw, locked);
                float trip = Ships.TripSeconds(s);
                // Ships.Partners gives a reason the partner cannot be reached, or null when it
                // can; that reason takes the place of the trip time.
                string blocked = Ships.Partners(cur);
                // The trip time is rounded up to whole minutes, so 130 seconds shows as about 3
                // min.
                UI.Text(new Rect(rx, ry, rw, 20), blocked != null ? "<color=#ff7a62>" + blocked + "</color>"
                    : (trip > 0 ? "<color=#b3b0a3>Round trip about " + Mathf.CeilToInt(trip / 60f) + " min</color>" : "<color=#b3b0a3>The course is charted when the route starts</color>"), UI.Tiny);
            }
            float by = r.yMax - 52f;
            var go = new Rect(r.xMax - 224f, by, 200f, 34f); Name("btn:route", go);
            if (s.Active) { if (UI.Button(go, "Stop route", true, true)) { Ships.StopRoute(s); Toast(s.Name + " returns to the harbor after this trip"); } }
            else if (UI.Button(go, "Start route", false, cur != null && Ships.Partners(cur) == null))
                Toast(Ships.StartRoute(s, s.Site) ?? s.Name + " sets sail for " + cur.Name);
        }

        /// <summary>
        /// Picking the partner already set, or null, changes nothing. A new partner clears the
        /// stored path and fills in one default good to sell and one to buy.
        /// </summary>
        private void SetPartner(ShipData s, SiteData site)
        {
            if (site == null || s.Site == site.Id) return;
            s.Site = site.Id; s.Path.Clear();
            // Each default amount is half the cargo. A capacity of 50 gives 25 to sell and 25 to
            // buy.
            int cap = Ships.Kind(s.Kind).Cap / 2;
            // The sell default is the wanted good you hold the most of. On a tie, the sort keeps
            // the one listed first in Wants.
            string sell = site.Wants.OrderByDescending(g => Economy.Count(g)).FirstOrDefault();
            // The buy default is the first good the site makes that is not Coins.
            string buy = site.Makes.FirstOrDefault(g => g != "Coins");
            s.Export.Clear(); s.Import.Clear();
            // A list stays empty when no good qualifies; GoodRow later adds an empty entry to it.
            if (sell != null) s.Export.Add(new KV(sell, cap)); if (buy != null) s.Import.Add(new KV(buy, cap));
        }

        /// <summary>
        /// Edits only the first entry of the slot list. An empty list gets a blank entry first, so
        /// slot[0] always exists.
        /// </summary>
        private void GoodRow(ShipData s, List<KV> slot, bool sell, SiteData site, float x, ref float y, float cw, bool locked)
        {
            UI.Text(new Rect(x, y + 8, 60, 26), sell ? "Sell" : "Buy", UI.Small);
            if (slot.Count == 0) slot.Add(new KV("", 0));
            KV kv = slot[0];
            // alle Gueter die man brauchen kann: lagert man welche ODER will es die Gegenseite
            var goods = sell
                ? StorageGoods.Where(g => g != "Coins" && (Economy.Count(g) > 0 || site.Wants.Contains(g))).Concat(site.Wants).Distinct().ToList()
                : site.Makes.Concat(site.Stock.Where(st => st.V > 0 && st.K != "Coins").Select(st => st.K)).Distinct().ToList();
            // The empty name at index 0 puts "nothing" into the cycle of the arrow buttons.
            goods.Insert(0, "");
            // A good that is no longer offered maps to index 0, so the arrows restart from
            // "nothing".
            int gi = Mathf.Max(0, goods.IndexOf(kv.K ?? ""));
            // Picking a good with no amount set gives it half the ship's cargo.
            if (!locked && UI.Button(new Rect(x + 64, y + 8, 28, 26), "<", false, true)) { kv.K = goods[(gi - 1 + goods.Count) % goods.Count]; if (kv.V <= 0) kv.V = Ships.Kind(s.Kind).Cap / 2; }
            var slotR = new Rect(x + 98, y, 42, 42);
            if (string.IsNullOrEmpty(kv.K)) UI.Nine(slotR, UI.Slot, 9);
            else UI.GoodSlot(slotR, Icons.Item(kv.K), "", sell && site.Wants.Contains(kv.K) ? 1 : 0, false);
            if (!locked && UI.Button(new Rect(x + 146, y + 8, 28, 26), ">", false, true)) { kv.K = goods[(gi + 1) % goods.Count]; if (kv.V <= 0) kv.V = Ships.Kind(s.Kind).Cap / 2; }
            // With nothing chosen, the amount buttons and the price are skipped, but the row still
            // takes its full 50 px height.
            if (string.IsNullOrEmpty(kv.K)) { UI.Text(new Rect(x + 184, y + 8, cw - 184, 26), "<color=#b3b0a3>nothing</color>", UI.Small); y += 50; return; }
            int cap = Ships.Kind(s.Kind).Cap;
            // The amount moves in steps of 5, between 5 and the full cargo. At 48 with a cargo of
            // 50, "+" gives 50; at 3, "-" gives 5.
            if (!locked && UI.Button(new Rect(x + 184, y + 8, 26, 26), "-", false, true)) kv.V = Mathf.Max(5, kv.V - 5);
            UI.Text(new Rect(x + 212, y + 8, 44, 26), kv.V.ToString(), UI.SmallC);
            if (!locked && UI.Button(new Rect(x + 258, y + 8, 26, 26), "+", false, true)) kv.V = Mathf.Min(cap, kv.V + 5);
            // The price per unit comes from the site: its sell price when selling and its buy
            // price when buying.
            int price = sell ? Sites.SellPrice(site, kv.K) : Sites.BuyPrice(site, kv.K);
            string info = sell ? (site.Wants.Contains(kv.K) ? "  <color=#9ee377>wanted</color>" : "") + "  ·  you have " + Economy.Count(kv.K)
                               : "  ·  they have " + Sites.Stock(site, kv.K);
            UI.Text(new Rect(x + 294, y + 2, cw - 294, 20), Defs.Nice(kv.K), UI.Small);
            UI.Text(new Rect(x + 294, y + 20, cw - 294, 20), "<color=#b3b0a3>" + price + " coins each" + info + "</color>", UI.Tiny);
            y += 50f;
        }

        /// <summary>
        /// Returns true only when a ship was hit and its panel opened, so the caller can tell the
        /// click was used.
        /// </summary>
        private bool ShipClick()
        {
            var cam = Cam();
            if (cam == null) return false;
            string hit = ShipViews.Pick(cam, In.MousePos, 40f);
            // The picked key carries a four-character prefix before the id, as in "own:12". A rest
            // that is not a number counts as no hit.
            if (hit == null || !int.TryParse(hit.Substring(4), out int id)) return false;
            OpenShip(id); return true;
        }

        private void ShipHover()
        {
            if (hoverText != null || hoverBuilding != null) return;   // Bauplaetze gewinnen
            var cam = Cam();
            if (cam == null) return;
            string hit = ShipViews.Pick(cam, In.MousePos, 40f);
            if (hit == null || !int.TryParse(hit.Substring(4), out int id)) return;
            var s = Ships.Get(id);
            // The hover text is set only if the id still points to a ship.
            if (s != null) hoverText = s.Name + " (" + Ships.Kind(s.Kind).Name + ")  ·  " + Ships.StatusText(s);
        }

        // Walz: zwei Klicks ziehen eine Reihe Mauerstuecke am Anno 1800 Strassenwerkzeug entlang
        private void SelectWall(Walls.WDef d)
        {
            // Clears any other tool, placement and selection before arming the wall tool, and
            // starts with no start point.
            SetTool(Tool.None); CancelPlacement(); ClearSelection();
            wallDef = d; wallStarted = false; tool = Tool.Wall;
            Toast(d.Name + ": click start, then end (right click to stop)");
        }

        private void HideWallLine()
        {
            if (wallLine != null) wallLine.gameObject.SetActive(false);
        }

        /// <summary>Zeichnet die Walz Vorschau als gelbe Linie ueber der gewaehlten Strecke.</summary>
        private void ShowWallLine(List<Pose> segs, bool ok)
        {
            // The LineRenderer is made on first use and then only hidden and shown again.
            if (wallLine == null)
            {
                var go = new GameObject("AnnoWallLine");
                wallLine = go.AddComponent<LineRenderer>();
                wallLine.material = new Material(Shader.Find("Sprites/Default"));
                wallLine.widthMultiplier = 0.7f; wallLine.numCapVertices = 2;
            }
            wallLine.gameObject.SetActive(true);
            var col = ok ? new Color(0.95f, .78f, .30f, .8f) : new Color(1f, .30f, .25f, .8f);
            wallLine.startColor = wallLine.endColor = col;
            var pts = new List<Vector3>();
            foreach (var p in segs)
            {
                // Each segment pose adds two points, half a segment to either side along its local
                // right. With Seg 4 they sit 2 m from the centre, at the pose's height minus Lift
                // plus 1.2.
                Vector3 off = p.rotation * Vector3.right * wallDef.Seg * 0.5f; float hy = p.position.y - wallDef.Lift + 1.2f;
                pts.Add(new Vector3(p.position.x, hy, p.position.z) - off);
                pts.Add(new Vector3(p.position.x, hy, p.position.z) + off);
            }
            // All points go in as one line, so the ends of neighbouring segments join.
            wallLine.positionCount = pts.Count; wallLine.SetPositions(pts.ToArray());
        }

        private void UpdateWall()
        {
            // Right click or Escape first drops a started line. A second press leaves the wall
            // tool.
            if (In.RightDown || In.Pressed(Key.Escape))
            {
                if (wallStarted) { wallStarted = false; HideWallLine(); }
                else { HideWallLine(); SetTool(Tool.None); }
                return;
            }
            if (!MouseGround(out Vector3 at)) return;
            // With the grid on, the point snaps to whole units in x and z.
            if (Plugin.GridOn.Value)
            {
                at.x = Mathf.Round(at.x);
                at.z = Mathf.Round(at.z);
            }
            if (!wallStarted)
            {
                hoverText = wallDef.Name + ": click the start point";
                // Before the first click, the preview is one segment running along +x from the
                // cursor.
                ShowWallLine(Walls.Line(wallDef, at, at + Vector3.right * wallDef.Seg), true);
                // Clicks over the UI do not set a start point.
                if (In.LeftDown && !MouseOverUI()) { wallStart = at; wallStarted = true; }
                return;
            }
            var segs = Walls.Line(wallDef, wallStart, at);
            var cost = Walls.Cost(wallDef, segs.Count);
            bool ok = DevTools.FreeBuild || Economy.Has(cost);
            ShowWallLine(segs, ok);
            hoverText = wallDef.Name + " – " + segs.Count + (segs.Count == 1 ? " piece" : " pieces") + ", " + Defs.CostText(cost);
            if (In.LeftDown && !MouseOverUI())
            {
                // Without enough goods nothing is built, and the start point stays so the player
                // can try again.
                if (!ok) { Toast("Missing: " + Economy.Missing(cost)); return; }
                int n = Walls.Build(wallDef, segs);
                // Goods are paid after Walls.Build. The number of pieces it returns is only
                // logged.
                if (!DevTools.FreeBuild) Economy.Spend(cost);
                Plugin.Log("[Mauer] " + wallDef.Name + ": " + n + " Stuecke");
                // A gate ends the tool's line after one build. Other walls carry on from where
                // they ended.
                if (wallDef.Gate) { wallStarted = false; }
                // weitermachen: der Endpunkt wird der neue Start (der Pivot sitzt in der Mitte des Stuecks)
                else { var last = segs[segs.Count - 1]; wallStart = new Vector3(last.position.x, 0f, last.position.z) + last.rotation * Vector3.right * wallDef.Seg * 0.5f; }
            }
        }

        /// <summary>
        /// Lays the wall cards into the tray grid after start cards already placed. The column is
        /// slot % cols and the row is slot / cols, so with 5 columns slot 7 lands in column 2, row
        /// 1.
        /// </summary>
        private void DrawWallCards(Rect tray, int start, int cols, float cw, float ch)
        {
            for (int i = 0; i < Walls.All.Length; i++)
            {
                var d = Walls.All[i];
                int slot = start + i;
                var cr = new Rect(tray.x + 22 + (slot % cols) * (cw + 10), tray.y + 58 + (slot / cols) * (ch + 10), cw, ch);
                Name("wall:" + i, cr);
                // A card counts as active only when the wall tool is on and its definition is the
                // same object as wallDef.
                bool available = Walls.Unlocked(d), active = tool == Tool.Wall && ReferenceEquals(wallDef, d);
                bool hov = UI.Hover(cr);
                UI.Nine(cr, active ? UI.SlotOn : hov ? UI.SlotHi : UI.Slot, 9);
                UI.Icon(new Rect(cr.x + (cr.width - 62) / 2, cr.y + 10, 62, 62), Icons.Piece(d.Icon), available ? 1f : 0.3f);
                GUI.Label(new Rect(cr.x + 6, cr.y + 76, cr.width - 12, 40), available ? d.Name : "<color=#b3b0a3>" + d.Name + "</color>", WrapC);
                if (available) UI.CostRow(cr.x + 10, cr.y + 121, d.Cost, 18f, UI.Tiny);
                else UI.Text(new Rect(cr.x, cr.y + 120, cr.width, 20), "<color=#ff7a62>Age " + Ages.Roman[d.Age] + "</color>", UI.TinyC);
                // Walls are priced per segment length in the tip, gates per piece.
                if (hov) tip = "<b>" + d.Name + "</b>\n" + d.Desc + "\n\nCost: " + Defs.CostText(d.Cost) + (d.Gate ? "" : " per " + d.Seg.ToString("0") + " m")
                    + "\n\n<color=#b3b0a3>" + (d.Gate ? "Click two points to set the direction." : "Click a start point, then the end. Keeps going from the end point.") + "</color>";
                if (UI.Click(cr) && available)
                {
                    // Clicking the active card turns the tool off; any other unlocked card selects
                    // its wall.
                    if (active) { HideWallLine(); SetTool(Tool.None); } else SelectWall(d);
                }
            }
        }
    }
}
