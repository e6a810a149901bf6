/*
 * Draws the selection panel for the AnnoMode component on every GUI pass, picking exactly one
 * panel from what is currently selected. DrawPanel first prunes dead selections, then routes to
 * the merchant, ship, squad, single-building or multi-selection panel in a fixed priority order,
 * and zeroes panelRect when nothing is shown. ObjectMenu builds the single-building window: a
 * header, a status plate, rebuild, restyle and level-upgrade buttons, a type-specific info block,
 * a problem banner and footer actions. The info helpers share a vertical cursor passed by ref, and
 * each one advances it so the next block stacks below. Tooltips go into the shared tip field, so
 * the last hovered control drawn wins, and AgeCached and NearCached reuse per-building results for
 * a few seconds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Called every GUI pass. The order of the checks below is the priority: merchant, then
        /// ship, then squad, then one building, then any mixed selection.
        /// </summary>
        private void DrawPanel()
        {
            // filter out destroyed ones
            selBuildings.RemoveAll(b => b == null || !b.Valid);
            selTrees.RemoveAll(t => t == null);

            // The player-worker strip is drawn before every early return, so it shows on top of
            // whichever panel follows, including the merchant panel.
            if (PlayerWorker.Busy)
            {
                var pr = Reg(new Rect(UI.W - 350f, 84f, 334f, 48f));
                UI.Frame(pr);
                UI.Icon(new Rect(pr.x + 12f, pr.y + 10f, 28f, 28f), Icons.Item("AxeStone"), 1f);
                UI.Text(new Rect(pr.x + 48f, pr.y, 200f, pr.height), "<color=#f5d07a>Your Viking</color>  " + PlayerWorker.StateText, UI.Small);
                // Stop is handled in the same pass as the click, so the strip disappears on the
                // next pass once Busy turns false.
                if (UI.Button(new Rect(pr.xMax - 72f, pr.y + 11f, 60f, 26f), "Stop"))
                    PlayerWorker.Stop();
            }
            // The merchant and ship panels take precedence over any building, tree or soldier
            // selection, and they return before panelRect is touched here.
            if (merchantOpen) { MerchantPanel(); return; }
            if (selShip != 0) { ShipPanel(); return; }
            selSoldiers.RemoveAll(s => s == null || !s.Valid);
            // The squad panel opens only when soldiers are the whole selection. Soldiers plus even
            // one building or tree fall through to the menus below.
            if (selSoldiers.Count > 0 && selBuildings.Count == 0 && selTrees.Count == 0) { SquadPanel(); return; }
            // Exactly one building and no trees opens the detailed menu. One building plus one
            // tree goes to SelectionMenu instead.
            if (selBuildings.Count == 1 && selTrees.Count == 0) { ObjectMenu(selBuildings[0]); return; }
            if (selBuildings.Count > 0 || selTrees.Count > 0) { SelectionMenu(); return; }
            // Nothing is left to show, so the panel rectangle is reset and no earlier panel's area
            // lingers.
            panelRect = Rect.zero;
        }

        /// <summary>
        /// Scans Settler.All for the first settler whose HutBid matches this building's Bid and
        /// whose job is not Walker. Returns null when none matches.
        /// </summary>
        GameObject WorkerGo(AnnoBuilding b)
        {
            int bid = b.Bid;
            var w = Settler.All.FirstOrDefault(x => x != null && x.HutBid == bid && x.Job != Job.Walker);
            return w != null ? w.gameObject : null;
        }

        /// <summary>
        /// Houses show their tier name, and the listed special types get fixed labels. Everything
        /// else shows its category, plus the worker tier when the def has a job; a Job.None def
        /// shows the bare category.
        /// </summary>
        static string Subtitle(BDef d)
        {
            if (d.IsHouse) return "Residence  ·  " + Defs.TierNames[d.HouseTier];
            if (d.Type == BType.Lager) return "Logistics";
            if (d.Type == BType.Kaserne) return "Military  ·  Spearmen";
            if (d.Type == BType.Spaeherhuette) return "Military  ·  Scouts";
            if (d.Type == BType.Skaldenfeuer) return "Public  ·  Knowledge";
            if (d.Type == BType.Hafen) return "Harbor  ·  Sea trade";
            if (d.Type == BType.Wachturm) return "Military  ·  Archers";
            if (d.Type == BType.Werft) return "Harbor  ·  Shipbuilding";
            return d.Category + (d.Job != Job.None ? "  ·  " + SingularTier(d.WorkerTier) + " workforce" : "");
        }

        // ---------- object panel ----------

        void ObjectMenu(AnnoBuilding b)
        {
            var d = b.Def;
            // The height is picked per type: house 410, harbor 460, shipyard 450, warehouse 400,
            // barracks 420, scout lodge 400, timed producers 400, and 370 otherwise. The footer
            // and the banner are placed from r.yMax, so this value moves them.
            float w = 660f, h = d.IsHouse ? 410f : b.Type == BType.Hafen ? 460f : b.Type == BType.Werft ? 450f : b.Type == BType.Lager ? 400f : b.Type == BType.Kaserne ? 420f : b.Type == BType.Spaeherhuette ? 400f : (d.Seconds > 0f ? 400f : 370f);
            // Centers the window on screen from UI.W and UI.H.
            var r = new Rect((UI.W - w) / 2f, (UI.H - h) / 2f, w, h);
            panelRect = Reg(r);
            UI.Frame(r);

            UI.TextShadow(new Rect(r.x, r.y + 12f, w, 32f), d.Name, UI.Title);
            bool upgradeable = Levels.Upgradeable(d);
            // Buildings outside the level system count as level 1, so the subtitle and upgrade
            // logic never see level 0.
            int lvl = upgradeable ? Levels.Of(b) : 1;
            // A style index of 0 adds no style text. Any higher index is looked up in Ages.Lands.
            int bStyle = Styles.Of(b);
            UI.Text(new Rect(r.x, r.y + 44f, w, 18f), Subtitle(d) + (upgradeable ? "  ·  Level " + lvl + " / " + Levels.Max : "")
                + (bStyle > 0 ? "  ·  " + Ages.Lands[bStyle] + " style" : ""), UI.TinyC);
            UI.Divider(r.x + 40f, r.y + 70f, w - 80f);

            // Closing clears the selection and returns at once, so nothing else is drawn this
            // pass. The next DrawPanel call then finds no building and clears panelRect.
            if (UI.CloseButton(new Rect(r.xMax - 46f, r.y + 14f, 30f, 30f))) { selBuildings.Clear(); return; }

            var icon = new Rect(r.x + 28f, r.y + 92f, 112f, 112f);
            if (UI.Repaint) GUI.DrawTexture(icon, UI.Round);
            UI.Icon(new Rect(icon.x + 23f, icon.y + 23f, 66f, 66f), Icons.Piece(d.Anchor), 1f);

            // A null result means no problem. It drives the green or red dot, the plate text and
            // the red banner drawn further down.
            string prob = Problem(b);
            var sw = new Rect(r.x + 18f, icon.yMax + 12f, 132f, 28f);
            UI.PlateBox(sw);
            UI.Tex(new Rect(sw.x + 10f, sw.y + 8f, 12f, 12f), UI.Dot, prob == null ? UI.Green : UI.Red);
            UI.Text(new Rect(sw.x + 28f, sw.y, sw.width - 30f, sw.height), prob == null ? StatusShort(b) : "Attention", UI.Small);

            if (Ruins.Is(b))
            {
                var rb = new Rect(sw.x, sw.yMax + 8f, sw.width, 28f);
                Name("btn:rebuild", rb);
                var rc = Ruins.RebuildCost(d);
                // The button is enabled when free build is on or the warehouse holds the rebuild
                // cost.
                if (UI.Button(rb, "Rebuild", false, DevTools.FreeBuild || Economy.Has(rc)))
                {
                    // Rebuild returns an error string or null. On error the selection is kept, so
                    // the menu stays open with the toast.
                    string err = Ruins.Rebuild(b, this);
                    if (err != null) { Toast(err); return; }
                    selBuildings.Clear(); Toast(d.Name + " is being rebuilt"); return;
                }
                if (UI.Hover(rb)) tip = "<b>Rebuild</b>\nThe ruin is cleared and the " + d.Name + " is built again on the same spot.\n\n" + Req(DevTools.FreeBuild || Economy.Has(rc), "Cost: " + Defs.CostText(rc));
            }
            // The building's age is cached for 5 s and compared with the age its def expects now.
            // Restyle is offered only when the building's age index is higher, and never for
            // coastal buildings.
            int bAge = AgeCached(b), curAge = Ages.ForBuilding(b.Def);
            if (bAge > curAge && !d.Coastal)
            {
                var rs = new Rect(sw.x, sw.yMax + 8f, sw.width, 28f);
                // Restyle is always enabled because it is free, as the tooltip below states.
                if (UI.Button(rs, "Restyle", false, true))
                {
                    string err = HouseGen.Rebuild(b, this);
                    if (err != null) { Toast(err); return; }
                    selBuildings.Clear(); Toast(d.Name + " is rebuilt in " + Ages.Name(curAge) + " style"); return;
                }
                if (UI.Hover(rs)) tip = "<b>Restyle (free)</b>\nThis building uses parts from " + Ages.Name(bAge) + ". Rebuild it with materials of " + Ages.Name(curAge) + ". Residents and workers stay.";
            }
            if (upgradeable)
            {
                // Restyle or Rebuild takes the same slot below the status plate when the building's
                // age is older than the current one or it is a ruin, so the upgrade button moves 36 px
                // further down (8 + 28 px button height) to clear it.
                var ub = new Rect(sw.x, sw.yMax + (bAge > curAge || Ruins.Is(b) ? 44f : 8f), sw.width, 28f);
                // At max level a permanently disabled button acts as a label. Its tooltip is set
                // after the else branch.
                if (lvl >= Levels.Max) UI.Button(ub, "Max level", false, false);
                else
                {
                    // Blocker returns null when nothing stands in the way. Any non-null reason
                    // disables the button.
                    string lb = Levels.Blocker(b);
                    Name("btn:upgrade", ub);
                    if (UI.Button(ub, "Upgrade to Lv " + (lvl + 1), false, lb == null))
                    {
                        // On success the selection is kept, unlike after a rebuild or restyle. The
                        // return stops drawing for this pass.
                        string uerr = Levels.Upgrade(b, this);
                        if (uerr != null) { Toast(uerr); return; }
                        Toast(d.Name + " is being upgraded to level " + (lvl + 1));
                        return;
                    }
                    if (UI.Hover(ub))
                    {
                        int ageReq = Levels.AgeNeeded(d, lvl + 1);
                        var lcost = Levels.Cost(d, lvl + 1);
                        // The dev flags bypass each check, so the tooltip shows both lines green
                        // when AllTiers and FreeBuild are set.
                        bool ageOk = DevTools.AllTiers || Ages.Current >= ageReq, costOk = DevTools.FreeBuild || Economy.Has(lcost);
                        string styleName = Styles.Describe(Ages.Current);
                        // The rebuild note is used only for target levels 3 and up, once the age
                        // is reached and AgeDesign returns a design. Going from level 1 to 2
                        // always shows the annex note, and swapAge is read only in the rebuild
                        // branch.
                        string upgradeNote = (lvl + 1) >= 3 && ageOk && Levels.AgeDesign(d, out int swapAge) != null
                            ? "The building is torn down and rebuilt as a new " + Ages.Lands[swapAge] + " building on the same plot. Workers, fields and goods stay."
                            : "A small annex is built on the side if there is room" + (styleName != null ? ", and the building is renovated with " + Ages.Lands[Ages.Current] + " materials: " + styleName : "") + ". The building keeps working, workers stay.";
                        tip = "<b>Upgrade to level " + (lvl + 1) + "</b>\n" + Levels.Effect(d, lvl + 1)
                            + "\n\n" + Req(ageOk, "Reached " + Ages.Name(ageReq))
                            + "\n" + Req(costOk, "Cost: " + Defs.CostText(lcost))
                            + "\n\n<color=#b3b0a3>" + upgradeNote + "</color>";
                    }
                }
                if (lvl >= Levels.Max && UI.Hover(ub)) tip = "<b>Fully upgraded</b>\n" + Levels.Effect(d, Levels.Max);
            }

            // The info column starts 172 px in, to the right of the 112 px icon. A width of w -
            // 196 leaves a 24 px right margin: 172 + 464 = 636 of 660.
            float ix = r.x + 172f, iy = r.y + 88f, iw = w - 196f;
            // Exactly one info block is drawn. The house check comes first, and any type not
            // listed gets the generic WorkInfo.
            if (d.IsHouse) HouseInfo(b, ix, ref iy, iw);
            else if (b.Type == BType.Lager) WarehouseInfo(b, ix, ref iy, iw);
            else if (b.Type == BType.Kaserne) BarracksInfo(b, ix, ref iy, iw);
            else if (b.Type == BType.Spaeherhuette) ScoutLodgeInfo(b, ix, ref iy, iw);
            else if (b.Type == BType.Skaldenfeuer) SkaldInfo(b, ix, ref iy, iw);
            else if (b.Type == BType.Hafen) HarborInfo(b, ix, ref iy, iw);
            else if (b.Type == BType.Wachturm) TowerInfo(b, ix, ref iy, iw);
            else if (b.Type == BType.Werft) ShipyardInfo(b, ix, ref iy, iw);
            else WorkInfo(b, ix, ref iy, iw);

            // The banner is anchored at r.yMax - 94 rather than at the cursor, so it always sits
            // just above the footer row at r.yMax - 52.
            if (prob != null)
            {
                var bw = new Rect(ix, r.yMax - 94f, iw, 30f);
                UI.PlateBox(bw);
                if (UI.Repaint) GUI.DrawTexture(new Rect(bw.x + 6f, bw.y + 4f, 22f, 22f), UI.Badge);
                UI.Text(new Rect(bw.x + 6f, bw.y + 4f, 22f, 22f), "<b>!</b>", UI.SmallC);
                UI.Text(new Rect(bw.x + 36f, bw.y, iw - 40f, bw.height), "<color=#ff7a62>" + prob + "</color>", UI.Small);
            }

            if (UI.Hover(icon)) tip = "Click to focus the camera";
            // Clicking the round icon only sets focusTarget to the building's position; the camera
            // move is handled elsewhere.
            if (UI.Click(icon)) focusTarget = b.transform.position;

            // Footer buttons are right-aligned from r.xMax: Demolish, then Move, then Duplicate
            // going left, which leaves the left slot for one context button.
            float fy = r.yMax - 52f;
            if (UI.Button(new Rect(r.xMax - 164f, fy, 140f, 34f), "Demolish", true))
            {
                HouseGen.Demolish(b.gameObject, true, false);
                // The building object was just handed to Demolish, so the selection is cleared
                // before anything reads it again.
                selBuildings.Clear();
                Toast(d.Name + " demolished – half the cost refunded");
                return;
            }
            var mb = new Rect(r.xMax - 282f, fy, 108f, 34f);
            // Move and Duplicate are disabled for coastal buildings. The two CopyBuildings calls
            // differ only in the third argument: true for Move, false for Duplicate.
            if (UI.Button(mb, "Move", false, d.Coastal == false))
            {
                CopyBuildings(new List<AnnoBuilding> { b }, false, true, null);
                return;
            }
            if (UI.Hover(mb)) tip = "<b>Move</b>   <color=#b3b0a3>(V)</color>\nPick the building up and place it somewhere else. Free – residents, workers and goods move along.";
            var db = new Rect(r.xMax - 420f, fy, 128f, 34f);
            if (UI.Button(db, "Duplicate", false, d.Coastal == false))
            {
                CopyBuildings(new List<AnnoBuilding> { b }, false, false, null);
                return;
            }
            if (UI.Hover(db)) tip = "<b>Duplicate</b>   <color=#b3b0a3>(C)</color>\nBuild another one exactly like this, same look and rotation.";

            // This is the house tier upgrade, which is separate from the level upgrade above. It
            // uses the left footer slot and appears only when a next tier exists.
            if (d.IsHouse)
            {
                var nxt = HouseGen.NextTier(d);
                if (nxt != null)
                {
                    int curTier = d.HouseTier;
                    bool unlocked = Defs.Unlocked(nxt);
                    bool needsOk = Colony.Satisfied[curTier];
                    bool full = b.Residents >= d.Capacity;
                    var uc = HouseGen.UpgradeCost(nxt);
                    bool payOk = DevTools.FreeBuild || Economy.Has(uc);
                    // All four conditions must hold. For example, a house with 7 of 8 residents
                    // stays locked even when the cost is covered and needs are met.
                    bool canUp = unlocked && needsOk && full && payOk;
                    var ub = new Rect(r.x + 24f, fy, 206f, 34f);
                    Name("btn:upgrade", ub);
                    if (UI.Button(ub, "Upgrade to " + nxt.Name, false, canUp))
                    {
                        string fail = HouseGen.Upgrade(b, this);
                        if (fail != null) { Toast(fail); return; }
                        selBuildings.Clear(); Toast(d.Name + " is being upgraded to " + nxt.Name); return;
                    }
                    if (UI.Hover(ub))
                        tip = "<b>Upgrade to " + nxt.Name + "</b>\n"
                              + Req(unlocked, "Unlocked " + Defs.UnlockNames[nxt.Tier]) + "\n"
                              + Req(full, "House is full (" + b.Residents + " / " + d.Capacity + ")") + "\n"
                              + Req(needsOk, "All needs of your " + Defs.TierNames[curTier] + " are met") + "\n"
                              + Req(payOk, "Cost: " + Defs.CostText(uc))
                              + "\n\n<color=#b3b0a3>The house is rebuilt in place as a " + nxt.Name + " for " + nxt.Capacity + " " + Defs.TierNames[nxt.HouseTier] + ". Residents move along." + (Styles.Describe(Ages.Current) != null ? " Built with " + Ages.Lands[Ages.Current] + " materials: " + Styles.Describe(Ages.Current) + "." : "") + "</color>";
                }
            }
            // The squad button is enabled only while the barracks has at least one soldier on the
            // roster.
            if (b.Type == BType.Kaserne)
            {
                var sb = new Rect(r.x + 24f, fy, 206f, 34f);
                if (UI.Button(sb, "Select squad", false, Roster.Soldiers(b.Bid) > 0)) { SelectSquad(b.Bid); return; }
                if (UI.Hover(sb)) tip = "<b>Select squad</b>\nThen right click on the ground to march, or on an enemy to attack.";
            }
            if (d.Job != Job.None)
            {
                var worker = WorkerGo(b);
                var rbtn = new Rect(r.x + 24f, fy, 206f, 34f);
                // The button is disabled when no worker exists, which keeps worker non-null inside the
                // branch.
                if (UI.Button(rbtn, "Replace worker", false, worker != null))
                {
                    // Ownership is claimed before the networked destroy, and the worker is removed
                    // through ZNetScene rather than plain Unity destruction.
                    var z = worker.GetComponent<ZNetView>();
                    if (z != null) { z.ClaimOwnership(); ZNetScene.instance.Destroy(worker); }
                    Toast("A new worker is on the way");
                }
            }
        }

        /// <summary>
        /// Entries store the time and age per instance ID and are reused for under 5 s. An
        /// exception from BuildingAge yields age 0, and that 0 is cached too.
        /// </summary>
        int AgeCached(AnnoBuilding b)
        {
            int id = b.GetInstanceID();
            if (ageCache.TryGetValue(id, out KeyValuePair<float, int> kv) && Time.time - kv.Key < 5f) return kv.Value;
            int a = 0;
            try { a = Ages.BuildingAge(b); } catch { }
            ageCache[id] = new KeyValuePair<float, int>(Time.time, a);
            return a;
        }

        /// <summary>
        /// Formats one requirement line for tooltips: a green bullet when met, red when not.
        /// </summary>
        static string Req(bool ok, string s) { return "<color=" + (ok ? "#9ee377" : "#ff7a62") + ">•  " + s + "</color>"; }

        /// <summary>
        /// Gives the short label on the status plate when Problem returns null. Checks run in
        /// order, so a ruin reads "Ruined" whatever its type.
        /// </summary>
        string StatusShort(AnnoBuilding b)
        {
            if (Ruins.Is(b)) return "Ruined";
            // A house reads "Growing" below capacity. At capacity it reads "Ready to upgrade" when
            // a next tier exists and that tier's needs are satisfied, otherwise "Full".
            if (b.Def.IsHouse) return b.Residents < b.Def.Capacity ? "Growing" : (HouseGen.NextTier(b.Def) != null && Colony.Satisfied[b.Def.HouseTier] ? "Ready to upgrade" : "Full");
            if (b.Type == BType.Lager) return "Operating";
            if (b.Type == BType.Kaserne) return Military.Queue(b) > 0 ? "Training" : "Ready";
            if (b.Type == BType.Spaeherhuette) return Scouts.Queue(b) > 0 ? "Training" : "Ready";
            if (b.Type == BType.Skaldenfeuer) return "Telling sagas";
            if (b.Type == BType.Hafen) return Ships.All.Count + " ships";
            if (b.Type == BType.Wachturm) return Roster.Soldiers(b.Bid) < Towers.Archers ? "Recruiting" : "On watch";
            if (b.Type == BType.Werft) return AnnoWorld.Data.ShipQueue.Count > 0 ? "Building" : "Ready";
            // Timed producers are judged only by whether their status text begins with
            // "Producing".
            if (b.Def.Seconds > 0f) return b.Status.StartsWith("Producing") ? "Producing" : "Waiting";
            // A gatherer without a worker reads "Worker coming" only while the cached free-worker
            // count for its tier is above zero.
            if (!b.HasWorker) return Colony.FreeWorkersCached(b.Def.WorkerTier) > 0 ? "Worker coming" : "No worker";
            return "Working";
        }

        /// <summary>
        /// Draws a gold heading and moves the shared cursor down 22 px, so callers must pass y by
        /// ref.
        /// </summary>
        void Section(float x, ref float y, float cw, string label)
        {
            UI.Text(new Rect(x, y, cw, 18f), "<color=#f5d07a>" + label + "</color>", UI.Small);
            y += 22f;
        }

        void HouseInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            var d = b.Def;
            int tier = d.HouseTier;

            Section(x, ref y, cw, "Residents");
            UI.Icon(new Rect(x, y, 34f, 34f), Icons.Item(TierItem(tier)), 1f);
            UI.Text(new Rect(x + 42f, y - 2f, 200f, 22f), b.Residents + " <size=13><color=#b3b0a3>/ " + d.Capacity + " " + Defs.TierNames[tier] + "</color></size>", UI.Num);
            // Mathf.Max(1, …) keeps a zero-capacity def from dividing by zero. For example, 3 of 6
            // residents fills half the bar.
            UI.Bar(new Rect(x + 42f, y + 22f, 220f, 11f), (float)b.Residents / Mathf.Max(1, d.Capacity), UI.FillGreen);
            // Taxes appear only when the tier's needs are met and the house reaches the road
            // network. The amount is residents × Tax[tier], so 6 residents at 2 each shows +12.
            bool tax = Colony.Satisfied[tier] && RoadNet.Connected(b);
            UI.Icon(new Rect(x + 290f, y + 2f, 28f, 28f), Icons.Item("Coins"), 1f);
            UI.Text(new Rect(x + 324f, y, 160f, 32f), tax ? "<color=#9ee377>+" + (b.Residents * Defs.Tax[tier]) + "</color> per minute" : "<color=#b3b0a3>no taxes</color>", UI.Small);
            y += 48f;

            Section(x, ref y, cw, "Needs");
            float nx = x;
            int units = Colony.Units(tier);
            foreach (var nd in Defs.Needs[tier])
            {
                // need scales with Colony.Units(tier), and have counts any of the listed items.
                // For example, Amount 1 with 4 units needs 4; holding 3 marks the slot short with
                // -1.
                int have = Economy.CountAny(nd.Items), need = nd.Amount * units;
                var slot = new Rect(nx, y, 52f, 52f);
                UI.GoodSlot(slot, Icons.Item(BestItem(nd.Items)), UI.Fmt(have) + "/" + need, have >= need ? 1 : -1);
                UI.Text(new Rect(nx - 10f, y + 54f, 72f, 18f), nd.Label, UI.TinyC);
                if (UI.Hover(slot)) tip = "<b>" + nd.Label + "</b>  <color=#b3b0a3>" + have + " in storage</color>\n" + Breakdown(nd.Items) + "\nNeeded every minute: " + need + " <color=#b3b0a3>(1 per 2 " + Defs.TierNames[tier] + ")</color>" + (nd.Items.Any(Economy.IsInput) ? "\n<color=#b3b0a3>Goods that workshops need (honey, berries) are eaten last.</color>" : "");
                // Slots advance 72 px: a 52 px slot plus room for its 72 px label, which is
                // shifted 10 px left.
                nx += 72f;
            }
            y += 80f;
        }

        /// <summary>
        /// Same scheme as AgeCached, but with a 1 s lifetime, since the count of nearby resources
        /// changes as they are gathered.
        /// </summary>
        int NearCached(AnnoBuilding b)
        {
            int id = b.GetInstanceID();
            if (nearCache.TryGetValue(id, out KeyValuePair<float, int> kv) && Time.time - kv.Key < 1f) return kv.Value;
            int n = Regrowth.CountNear(b.Def.Job, b.transform.position);
            nearCache[id] = new KeyValuePair<float, int>(Time.time, n);
            return n;
        }

        void WorkInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            var d = b.Def;

            // Defs with a cycle time show productivity and their chain. Defs without one are
            // treated as gatherers.
            if (d.Seconds > 0f)
            {
                bool work = b.Status.StartsWith("Producing");
                Section(x, ref y, cw, "Productivity");
                // Productivity is binary here: 100% while the status starts with "Producing",
                // otherwise 0%.
                UI.Text(new Rect(x, y - 2f, 70f, 24f), work ? "<color=#9ee377>100%</color>" : "<color=#ff7a62>0%</color>", UI.Num);
                // The bar shows the cycle's progress. For example, ProdTimer 15 with Seconds 60
                // fills a quarter.
                UI.Bar(new Rect(x + 72f, y + 4f, cw - 80f, 14f), b.ProdTimer / d.Seconds, work ? UI.FillGreen : UI.FillRed);
                y += 34f;
                Section(x, ref y, cw, "Production chain");
                ChainRow(d, x, y, 52f, true);
                y += 84f;
            }
            else
            {
                Section(x, ref y, cw, "Gathers");
                ChainRow(d, x, y, 52f, false);
                // Farms skip the nearby count and richness lines that other gatherers show.
                if (d.Job != Job.Farm)
                {
                    int near = NearCached(b);
                    float rich = Regrowth.Richness(b);
                    UI.Text(new Rect(x + 200f, y + 4f, cw - 200f, 22f), near + " " + NearbyWord(d.Job) + " in range", UI.Small);
                    UI.Text(new Rect(x + 200f, y + 26f, cw - 200f, 18f), RichWord(rich) + " spot  ·  " + Regrowth.RateText(d.Job, rich), UI.Tiny);
                    if (UI.Hover(new Rect(x + 200f, y + 4f, cw - 200f, 40f)))
                        tip = "<b>" + RichWord(rich) + " spot</b>\nHow much was around when the building was placed decides how fast things regrow here." + (d.Job == Job.Sammeln ? "\nBerries, mushrooms and flint always come back." : d.Job == Job.Jagd ? "\nWithout game nearby the hunter goes on hunting trips into the wild." : "");
                }
                y += 70f;
            }

            Section(x, ref y, cw, "Workforce");
            var w = WorkerGo(b);
            var sw = w != null ? w.GetComponent<Settler>() : null;
            UI.Icon(new Rect(x, y, 30f, 30f), Icons.Item(TierItem(d.WorkerTier)), 1f);
            string prob = Problem(b);
            // A live Settler component shows its job and state. Otherwise HasWorker means one is
            // walking over, and with no worker the problem text, if any, is shown instead of the
            // default.
            string state = sw != null ? "<color=#f5d07a>" + Settler.JobName(sw.Job) + "</color>  " + sw.StateText : (b.HasWorker ? "on the way" : (prob != null ? "<color=#ff7a62>" + prob + "</color>" : "<color=#b3b0a3>a worker is on the way…</color>"));
            UI.Text(new Rect(x + 38f, y, cw - 40f, 30f), state, UI.Small);
            y += 40f;
        }

        // ---------- barracks ----------

        void BarracksInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            // The squad list holds live soldiers with health, while the roster count, which can
            // differ, sets the headline.
            var squad = Military.Squad(b.Bid);
            int soldiers = Roster.Soldiers(b.Bid);
            int queue = Military.Queue(b);

            Section(x, ref y, cw, "Squad");
            UI.Icon(new Rect(x, y, 34f, 34f), Icons.Item("SpearFlint"), 1f);
            int maxS = Military.SquadMaxOf(b);
            UI.Text(new Rect(x + 42f, y - 2f, 260f, 22f), soldiers + " <size=13><color=#b3b0a3>/ " + maxS + " Spearmen</color></size>", UI.Num);
            UI.Text(new Rect(x + 42f, y + 18f, 300f, 16f), "Upkeep: " + 1 + " coin per soldier per minute", UI.Tiny);
            y += 42f;
            // Each cell is at most 46 px, or the width split into maxS cells with 6 px gaps. With
            // cw 464: 8 slots give 470/8 - 6 = 52.75, so 46; 12 slots give about 33.2.
            float cell = Mathf.Min(46f, (cw + 6f) / maxS - 6f);
            for (int i = 0; i < maxS; i++)
            {
                var slot = new Rect(x + i * (cell + 6f), y, cell, cell);
                bool live = i < squad.Count;
                // Training placeholders fill indices from soldiers up to soldiers + queue - 1.
                // With 3 soldiers and 2 queued, slots 3 and 4 show dots.
                bool training = !live && i < soldiers + queue && i >= soldiers;
                UI.Nine(slot, live ? UI.SlotHi : UI.Slot, 9);
                if (live)
                {
                    UI.Icon(new Rect(slot.x + 8f, slot.y + 6f, 30f, 30f), Icons.Item("SpearFlint"), 1f);
                    // Hp is a 0–1 fraction. The bar turns red at 0.4 or below.
                    UI.Bar(new Rect(slot.x + 4f, slot.yMax - 9f, slot.width - 8f, 6f), squad[i].Hp, squad[i].Hp > 0.4f ? UI.FillGreen : UI.FillRed);
                    if (UI.Hover(slot)) tip = "<b>Spearman</b>\n" + Mathf.RoundToInt(squad[i].Hp * 100f) + "% health  ·  " + squad[i].StateText;
                }
                else if (training) { UI.Text(slot, "<color=#f5d07a>…</color>", UI.TxtC); if (UI.Hover(slot)) tip = "In training"; }
            }
            y += 56f;

            if (queue > 0)
            {
                UI.Text(new Rect(x, y, 200f, 18f), "Training (" + queue + " waiting)", UI.Small);
                // Progress of the current trainee is ProdTimer over TrainSeconds.
                UI.Bar(new Rect(x + 200f, y + 4f, cw - 210f, 11f), b.ProdTimer / Military.TrainSeconds, null);
                y += 26f;
            }

            Section(x, ref y, cw, "Train a Spearman");
            // CostRow returns the x just past the drawn cost, so the Viking icon follows it on the
            // same row.
            float tx = UI.CostRow(x, y, Military.TrainCost, 22f, UI.Small);
            // Clamped at 0 so a negative free-worker count never shows in the label or passes the
            // freeVikings > 0 check.
            int freeVikings = System.Math.Max(0, Economy.FreeWorkers(1));
            UI.Icon(new Rect(tx + 10f, y - 1f, 24f, 24f), Icons.Item(TierItem(1)), 1f);
            UI.Text(new Rect(tx + 38f, y, 220f, 22f), "1 Viking  <size=12><color=#b3b0a3>(" + freeVikings + " free)</color></size>", UI.Small);
            var tb = new Rect(x + cw - 150f, y - 6f, 150f, 32f);
            // Training needs room below the maximum counting queued trainees, a free Viking and
            // the cost; free build overrides all three.
            bool canT = DevTools.FreeBuild || (soldiers + queue < maxS && freeVikings > 0 && Economy.Has(Military.TrainCost));
            // Train returns an error string or null, and ?? turns null into the success toast.
            if (UI.Button(tb, "Train", false, canT)) Toast(Military.Train(b) ?? "Spearman in training");
            if (UI.Hover(tb)) tip = "<b>Train a Spearman</b>\nTakes " + Mathf.RoundToInt(Military.TrainSeconds) + " s. A free Viking leaves his job pool and takes a spear and shield from the warehouse.\n\n<color=#b3b0a3>The Weaponsmith makes spears and shields.</color>";
            y += 34f;
        }
    }
}
