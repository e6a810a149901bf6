/*
 * Draws the panels of a selected map site and the research window with immediate-mode UI calls
 * that run every frame. Each panel method takes a left edge, a running y and a width, and moves
 * its own y down as it lays out rows. Hovering any control writes the shared tip string. Buttons
 * call into Sites, Expeditions and Economy. A non-null string from those calls is toasted in place
 * of the default success text. The attackPick set and researchRow keep the player's squad choice
 * and row choice between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimAnno;

public partial class AnnoMode : MonoBehaviour
{
    /// <summary>
    /// Site Kind picks the heading and text: 0 boss, 1 clan, 2 trader, 3 camp, and any other value
    /// the outpost text. The description box is a fixed 90 px high, and y always moves 96 whatever
    /// the text length.
    /// </summary>
    void SiteOverview(SiteData s, float x, float y, float cw)
    {
        Section(x, ref y, cw, s.Kind == 0 ? "The boss and his host" : s.Kind == 1 ? "The clan" : s.Kind == 2 ? "The trader" : s.Kind == 3 ? "The camp" : "The outpost");
        // Clan size comes from Tier: 3 or more gives a town, 2 a village, anything lower a hamlet.
        // The village summary is appended only when Style is above zero.
        string desc = s.Kind == 0 ? (s.Defeated ? "Defeated. The way into the next age is open." : "The boss waits at his altar, guarded by his host. As long as the guards stand he cannot be harmed. Summoning at the altar does not work here – lead your army against the camp.")
            : s.Kind == 1 ? s.Pop + " people  ·  " + (s.Tier >= 3 ? "a town of Jarls" : s.Tier >= 2 ? "a village of Karls" : "a hamlet of Vikings") + (s.Style > 0 ? "  ·  " + Villages.Summary(s) : "") + "\nThey make: " + string.Join(", ", s.Makes.Select(Defs.Nice).ToArray()) + "\nThey need: " + string.Join(", ", s.Wants.Select(Defs.Nice).ToArray())
            : s.Kind == 2 ? "Buys and sells goods for coins. Traders are under the protection of the gods and cannot be attacked."
            : s.Kind == 3 ? (s.Defeated ? "Wiped out. They will be back one day." : "Hostile creatures. They raid nearby settlements now and then. Wipe them out to take their loot.")
            : "The Dvergr trade rare goods and remember every slight.";
        UI.Text(new Rect(x, y, cw, 90f), desc, WrapL);
        y += 96;

        // The heading only reflects Scouted. The slots below are drawn from Garrison in both
        // cases.
        if (s.Kind != 2) // traders have nothing to show
        {
            Section(x, ref y, cw, s.Scouted ? "Garrison" : "Garrison (unknown)");
            float gx = x;
            // Only positive counts get a slot. Slots are 52 px wide on a 58 px stride, and the
            // loop stops once the next slot would cross the right edge. Example: with x=0 and
            // cw=300, slots land at 0, 58, 116, 174 and 232, then gx becomes 290, which is over
            // 248, and the loop stops.
            foreach (KV kv in s.Garrison.Where(k => k.V > 0))
            {
                Rect r = new Rect(gx, y, 52, 52);
                UI.GoodSlot(r, UnitIcon(kv.K), kv.V.ToString());
                if (UI.Hover(r)) tip = "<b>" + UnitName(kv.K) + "</b>\n" + kv.V + " in the camp";
                gx += 58;
                if (gx > x + cw - 52) break;
            }
            // The boss gets an extra slot after the guards only while his site is undefeated and
            // Boss holds a valid index into BossAltar.Names.
            if (s.Kind == 0 && !s.Defeated && s.Boss >= 0)
            {
                Rect r = new Rect(gx, y, 52, 52);
                UI.GoodSlot(r, SiteIcon(s), "", 0, true);
                if (UI.Hover(r)) tip = "<b>" + BossAltar.Names[s.Boss] + "</b>\nProtected while his guards stand";
            }
            y += 62;

            // Both figures are rounded only for display. This compares the soldiers at home with
            // the site's strength, not a chosen army.
            float us = Expeditions.HomePower(), them = Sites.Strength(s);
            UI.Text(new Rect(x, y, cw, 20f), "Their strength  <color=#ff7a62>" + Mathf.RoundToInt(them) + "</color>     Your soldiers at home  <color=#9ee377>" + Mathf.RoundToInt(us) + "</color>", UI.Small);
            y += 26;
        }

        if (s.Kind == 1 && s.News.Count > 0)
        {
            Section(x, ref y, cw, "Recently in " + s.Name);
            // Shows the last three news entries, newest first.
            foreach (string n in s.News.Reverse<string>().Take(3))
            {
                UI.Text(new Rect(x, y, cw, 18f), "<size=12><color=#b3b0a3>" + n + "</color></size>", UI.Tiny);
                y += 18;
            }
            y += 6;
        }

        // Matches any world log line whose text contains the site name as a substring, then keeps
        // the newest four.
        List<string> hist = AnnoWorld.Data.Log.Where(l => l.Contains(s.Name)).Reverse().Take(4).ToList();
        if (hist.Count > 0)
        {
            Section(x, ref y, cw, "History");
            foreach (string l in hist)
            {
                UI.Text(new Rect(x, y, cw, 18f), "<size=12><color=#b3b0a3>" + l + "</color></size>", UI.Tiny);
                y += 18;
            }
        }
    }

    /// <summary>
    /// Tries a trophy named "Trophy" plus the prefab first. If that returns null, it uses the fixed
    /// mapping, and an unlisted prefab falls back to the skeleton trophy. Example: "Greyling" gives
    /// "TrophyGreyling"; if that is null, it maps to the greydwarf trophy.
    /// </summary>
    static Sprite UnitIcon(string prefab)
    {
        if (prefab == "AnnoViking") return Icons.Item("SpearFlint");
        Sprite trophy = Icons.Item("Trophy" + prefab);
        if (trophy != null) return trophy;
        return prefab switch
        {
            "Greydwarf_Elite" => Icons.Item("TrophyGreydwarfBrute"),
            "Greydwarf_Shaman" => Icons.Item("TrophyGreydwarfShaman"),
            "Draugr_Elite" => Icons.Item("TrophyDraugrElite"),
            "GoblinBrute" => Icons.Item("TrophyGoblinBrute"),
            "GoblinShaman" => Icons.Item("TrophyGoblinShaman"),
            "Greyling" => Icons.Item("TrophyGreydwarf"),
            "Charred_Melee" or "Charred_Archer" => Icons.Item("TrophyCharredMelee"),
            _ => Icons.Item("TrophySkeleton")
        };
    }

    /// <summary>
    /// Replacements run in order and are case-sensitive. Example: "Goblin_Shaman" becomes "Goblin
    /// Shaman" and then "Fuling Shaman". "gd_king" first becomes "gd king", so the last replacement
    /// turns it into "The Elder".
    /// </summary>
    static string UnitName(string prefab) => prefab == "AnnoViking" ? "Warriors" : prefab.Replace("_", " ").Replace("Goblin", "Fuling").Replace("gd king", "The Elder");

    /// <summary>
    /// Draws a buy column and a sell column, each up to eight rows, that stop at bottom. When
    /// trading is refused, only the reason from CanTrade is shown.
    /// </summary>
    void SiteTrade(SiteData s, float x, float y, float cw, float bottom)
    {
        if (!Sites.CanTrade(s, out string why))
        {
            UI.Text(new Rect(x, y, cw, 40f), "<color=#ff7a62>" + why + "</color>", UI.Small);
            return;
        }
        UI.Text(new Rect(x, y - 6, cw - 190, 18f), "<color=#b3b0a3>Goods travel by caravan – delivery in about " + Mathf.RoundToInt(Sites.TravelSeconds(s)) + " s. Their coins: " + Sites.Stock(s, "Coins") + "</color>", UI.Tiny);
        // The ship-route button appears only when the player has a harbor and Coast.Port reports a
        // port for this site.
        if (Ships.Harbors().Count > 0 && Coast.Port(s, out _))
        {
            Rect srb = new Rect(x + cw - 180, y - 10, 180, 24);
            // Prefers a merchant ship and otherwise takes any ship. When there is none, the button
            // is drawn disabled and only its hint explains why.
            ShipData shipRoute = Ships.All.FirstOrDefault(sh => sh.Kind == Ships.Merchant) ?? Ships.All.FirstOrDefault();
            if (UI.Button(srb, "Trade route by ship", false, shipRoute != null))
            {
                // Only an inactive ship is given this site as partner, so a ship already on a
                // route keeps it. Returning after OpenShip skips the rest of this frame's trade
                // panel.
                if (!shipRoute.Active) SetPartner(shipRoute, s);
                OpenShip(shipRoute.Id);
                return;
            }
            if (UI.Hover(srb)) tip = shipRoute != null ? "<b>Trade route by ship</b>\nA ship sails back and forth on its own: it sells your goods here and brings back what you buy." : "<b>Trade route by ship</b>\nOrder a ship at the Shipyard first.";
        }
        y += 18;
        // Two equal columns with a 16 px gap between them.
        float half = (cw - 16) / 2f;
        UI.Text(new Rect(x, y, half, 20f), "<color=#f5d07a>They sell</color>", UI.Small);
        UI.Text(new Rect(x + half + 16, y, half, 20f), "<color=#f5d07a>They buy</color>", UI.Small);
        y += 26;
        float top = y;
        // their sells: fixed goods plus anything they hold
        foreach (string g in s.Makes.Concat(s.Stock.Where(k => k.K != "Coins" && k.V > 0 && Defs.Get(k.K)?.Container != true).Select(k => k.K)).Distinct().Take(8))
        {
            // The rows are the site's Makes plus any stocked good other than coins and containers,
            // deduplicated and capped at eight. `have` is the site's own stock.
            int have = Sites.Stock(s, g);
            int price = Sites.BuyPrice(s, g);
            UI.GoodSlot(new Rect(x, y, 40, 40), Icons.Item(g), have.ToString());
            UI.Text(new Rect(x + 46, y, half - 160, 20f), "<size=13>" + Defs.Nice(g) + "</size>", UI.Small);
            UI.Text(new Rect(x + 46, y + 19f, half - 160, 18f), "<size=12>" + price + " coins each</size>", UI.Tiny);
            // Buying is disabled at zero stock. The "10" message uses the stock read before the
            // purchase, so it reports at most what was there.
            if (UI.Button(new Rect(x + half - 108, y + 6, 50, 28), "1", false, have > 0)) Toast(Sites.Buy(s, g, 1) ?? "Bought 1 " + Defs.Nice(g));
            if (UI.Button(new Rect(x + half - 54, y + 6, 54, 28), "10", false, have > 0)) { string r = Sites.Buy(s, g, 10); if (r == null) r = "Bought " + Mathf.Min(10, have) + " " + Defs.Nice(g); Toast(r); }
            y += 46;
            // Stops before a row would pass bottom minus one row height.
            if (y > bottom - 46) break;
        }
        // their buys: fixed goods plus anything sellable
        y = top;
        // The sell rows are the site's Wants first, then every storage good not already wanted,
        // capped at eight.
        float rx = x + half + 16;
        foreach (string g in s.Wants.Concat(StorageGoods.Where(k => !s.Wants.Contains(k))).Distinct().Take(8))
        {
            // Here `have` is the player's own count from Economy, not the site's stock. Goods in
            // Wants are highlighted and tagged as wanted.
            int have = Economy.Count(g);
            int price = Sites.SellPrice(s, g);
            bool wanted = s.Wants.Contains(g);
            UI.GoodSlot(new Rect(rx, y, 40, 40), Icons.Item(g), have.ToString(), 0, wanted);
            UI.Text(new Rect(rx + 46, y, half - 160, 20f), "<size=13>" + Defs.Nice(g) + (wanted ? "  <color=#9ee377>wanted</color>" : "") + "</size>", UI.Small);
            UI.Text(new Rect(rx + 46, y + 19f, half - 160, 18f), "<size=12>" + price + " coins each</size>", UI.Tiny);
            if (UI.Button(new Rect(rx + half - 108, y + 6, 50, 28), "1", false, have > 0)) Toast(Sites.Sell(s, g, 1) ?? "Sold 1 " + Defs.Nice(g));
            if (UI.Button(new Rect(rx + half - 54, y + 6, 54, 28), "10", false, have > 0)) { string r = Sites.Sell(s, g, 10); if (r == null) r = "Sold " + Mathf.Min(10, have) + " " + Defs.Nice(g); Toast(r); }
            y += 46;
            if (y > bottom - 46) return;
        }
    }

    /// <summary>
    /// Only clans (Kind 1) and outposts (Kind 4) get relation controls. Traders and hostile sites
    /// only get a line of text.
    /// </summary>
    void SiteDiplomacy(SiteData s, float x, float y, float cw)
    {
        if (s.Kind != 1 && s.Kind != 4)
        {
            UI.Text(new Rect(x, y, cw, 60f), s.Kind == 2 ? "Traders don't take sides. Trade with them to build trust." : "There is nothing to talk about. Only steel speaks here.", WrapL);
            return;
        }
        Section(x, ref y, cw, "Relation  " + Mathf.RoundToInt(s.Relation) + "  ·  " + Sites.StatusName(s));
        // Maps relation from the range -100 to 100 onto a 0 to 1 fill. Example: relation 40 gives
        // (40+100)/200 = 0.7, drawn in green because it is not negative.
        UI.Bar(new Rect(x, y, cw, 12f), (s.Relation + 100f) / 200f, s.Relation >= 0 ? UI.FillGreen : UI.FillRed);
        y += 26f;
        // The war threshold shown is -35 for Personality 1 and -55 for any other personality. This
        // line only displays it.
        UI.Text(new Rect(x, y, cw, 36f), "<color=#b3b0a3>Trade and gifts improve the relation, attacks and demands hurt it. Below " + (s.Personality == 1 ? -35 : -55) + " they declare war.</color>", WrapL);
        y += 44f;
        float bw = (cw - 12f) / 2f;
        int col = 0;
        // Lays buttons out in two columns, wrapping y down 42 px after every second one. It
        // captures col and y, so the order of calls sets the positions. Every button stays
        // clickable. The req text only appears in the tooltip, and the called action returns its
        // own refusal message.
        System.Action<string, string, string, Func<string>> btn = (label, hint, req, run) =>
        {
            Rect r = new Rect(x + col * (bw + 12f), y, bw, 34f);
            if (UI.Button(r, label, label.StartsWith("Declare"), true)) Toast(run() ?? label + ": done");
            if (UI.Hover(r)) tip = "<b>" + label + "</b>\n" + hint + (req != null ? "\n<color=#ff7a62>" + req + "</color>" : "");
            if (++col > 1) { col = 0; y += 42; }
        };
        // The coin requirement is not shown while DevTools.FreeBuild is on.
        btn("Gift 50 coins", "Raises the relation" + (Tech.Has("hospitality") ? " (twice as much thanks to Hospitality)" : "") + ".", Economy.Count("Coins") < 50 && !DevTools.FreeBuild ? "Not enough coins" : null, () => Sites.Gift(s, 50));
        btn("Gift 200 coins", "A generous gift.", Economy.Count("Coins") < 200 && !DevTools.FreeBuild ? "Not enough coins" : null, () => Sites.Gift(s, 200));
        // At Status -1 only peace can be offered. Otherwise the agreement, alliance and war
        // buttons replace it.
        if (s.Status == -1)
            btn("Offer peace", "End the war. They want compensation unless they offered peace themselves.", null, () => Sites.OfferPeace(s));
        else
        {
            btn("Trade agreement (100)", "Better prices and +1 knowledge per minute. Needs relation 30 and Envoys.", !Tech.Has("envoys") ? "Research Envoys" : s.Relation < 30 ? "Relation too low" : null, () => Sites.Agreement(s));
            // The requirement checks run in order, so only the first unmet one is shown: Envoys,
            // then Status 1 (the trade agreement), then relation 70.
            btn("Alliance (300)", "No raids, +2 knowledge per minute. Needs a trade agreement, relation 70 and Envoys.", !Tech.Has("envoys") ? "Research Envoys" : s.Status != 1 ? "Needs a trade agreement" : s.Relation < 70 ? "Relation too low" : null, () => Sites.Alliance(s));
            if (s.Kind == 1) btn("Demand tribute", "If your army is much stronger they pay. Hurts the relation either way.", null, () => Sites.DemandTribute(s));
            btn("Declare war", "Ends all agreements. They will raid you.", null, () => { Sites.DeclareWar(s); return "You are at war with " + s.Name; });
        }
    }

    void SiteAttack(SiteData s, float x, float y, float cw)
    {
        bool canAttack = Sites.CanAttack(s, out string why);
        // anything already sailing / marching here
        foreach (ExpeditionData ex in Expeditions.All.Where(e => e.TargetId == s.Id).ToList())
        {
            // Turns expedition State and Sea into text. State 1 means fighting. Sea 1, 2 and 5
            // mean boarding, at sea and sailing home. State 2 means heading back. Anything else
            // shows the remaining flat XZ distance to its target point.
            string st = ex.State == 1 ? "fighting" : ex.Sea == 1 ? "boarding the ship" : ex.Sea == 2 ? ex.State == 2 ? "at sea, turning back" : "at sea" : ex.Sea == 5 ? "sailing home" : ex.State == 2 ? (ex.Sea == 3 ? "back to the ship" : "marching home") : Mathf.RoundToInt(new Vector2(ex.TX - ex.X, ex.TZ - ex.Z).magnitude) + " m to go";
            int men = Expeditions.Members(ex).Count();
            UI.Text(new Rect(x, y, cw - 230, 22f), "<color=#f5d07a>Your army</color>  " + men + " soldiers  ·  " + st, UI.Small);
            // Watching marks the army, moves the camera to it, closes the site panel and returns
            // at once.
            if (UI.Button(new Rect(x + cw - 222, y - 4, 104, 28), "Watch", false, true)) { ex.Watched = true; LookAt(new Vector3(ex.X, 0, ex.Z)); siteOpen = 0; return; }
            // Retreat is hidden for an army already heading back (State 2).
            if (ex.State != 2 && UI.Button(new Rect(x + cw - 110, y - 4, 110, 28), "Retreat", true, true)) Expeditions.Recall(ex);
            y += 34;
        }
        if (!canAttack)
        {
            UI.Text(new Rect(x, y, cw, 40f), "<color=#ff7a62>" + why + "</color>", UI.Small);
            return;
        }
        Section(x, ref y, cw, "Choose squads");
        // Only finished barracks count as squads.
        List<AnnoBuilding> barracks = Economy.Of(BType.Kaserne).Where(k => k.Done).ToList();
        if (barracks.Count == 0) { UI.Text(new Rect(x, y, cw, 40f), "<color=#b3b0a3>Build a Barracks and train Spearmen first.</color>", UI.Small); return; }
        float pow = 0;
        foreach (AnnoBuilding b in barracks)
        {
            int ready = Expeditions.FreeSoldiers(b.Bid).Count;
            Rect r = new Rect(x, y, cw, 34);
            // A barracks can stay in attackPick while it has no ready soldiers. It is then drawn
            // unselected and adds no power.
            bool on = attackPick.Contains(b.Bid) && ready > 0;
            UI.Nine(r, on ? UI.SlotOn : UI.Hover(r) ? UI.SlotHi : UI.Slot);
            UI.Icon(new Rect(r.x + 8, r.y + 5, 24, 24), Icons.Item("SpearFlint"));
            UI.Text(new Rect(r.x + 40, r.y, cw - 50, 34), (on ? "<color=#f5d07a>" : "") + "Squad  ·  " + ready + " of " + Roster.Soldiers(b.Bid) + " Spearmen ready" + (on ? "</color>" : ""), UI.Small);
            if (UI.Click(r) && ready > 0) { if (on) attackPick.Remove(b.Bid); else attackPick.Add(b.Bid); }
            // Power is ready soldiers × 12 × the tech soldier multiplier. Example: 5 ready with a
            // multiplier of 1.2 gives 72.
            if (on) pow += ready * 12f * Tech.SoldierMult;
            y += 40;
        }
        float them = Sites.Strength(s);
        y += 6;
        UI.Text(new Rect(x, y, cw, 20f), "Your army <color=#9ee377>" + Mathf.RoundToInt(pow) + "</color>   vs   their camp <color=#ff7a62>" + Mathf.RoundToInt(them) + "</color>", UI.Small);
        y += 24;
        // The fill is this army's share of the combined strength. Max(1, …) keeps the division
        // defined when both sides are zero.
        UI.Bar(new Rect(x, y, cw, 12f), pow / Mathf.Max(1f, pow + them), pow >= them ? UI.FillGreen : UI.FillRed);
        y += 22;
        // Example with their strength 100: above 160 is a sure win, 100 to 160 good, above 70 up
        // to 100 risky, and 70 or below hopeless.
        string odds = pow <= 0 ? "Pick at least one squad" : pow > them * 1.6f ? "A sure victory" : pow >= them ? "Good chances" : pow > them * 0.7f ? "Risky" : "Hopeless";
        UI.Text(new Rect(x, y, cw, 20f), "<color=#b3b0a3>" + odds + (s.Kind == 0 ? "  ·  the boss can only be hurt once his guards are dead" : "") + (s.Kind == 1 && s.Status != -1 ? "  ·  this declares war" : "") + "</color>", UI.Tiny);
        // the troops sail on a ship when there is water in between
        y += 30;
        Rect ar = new Rect(x + cw - 200, y, 200, 36);
        // Returns a free war ship if one can carry the attack. `water` is the metres of water on
        // the straight line from home to the site.
        ShipData seaShip = Expeditions.SeaShip(s, out Vector3 seaPort);
        float water = Coast.WaterOnLine(AnnoWorld.Home, Sites.Pos(s));
        if (seaShip != null)
        {
            Rect sr = new Rect(ar.x - 210, y, 200, 36);
            Name("btn:sail", sr);
            ShipKind sk = Ships.Kind(seaShip.Kind);
            // Counts each chosen barracks' Max, not its ready soldiers, to warn how many will not
            // fit on the ship.
            int waiting = barracks.Where(b => attackPick.Contains(b.Bid)).Sum(b => b.Max);
            // Sail is highlighted once the direct route crosses more than 40 m of water, and is
            // enabled whenever some power is chosen.
            if (UI.Button(sr, "Sail!", water > 40f, pow > 0))
            {
                // The final true sends the army by sea. The selection is cleared only when
                // StartAttack returns no error.
                string err = Expeditions.StartAttack(s, attackPick.ToList(), true);
                if (err != null) Toast(err);
                else { Toast("Your army sails for " + s.Name + " on the " + sk.Name + " '" + seaShip.Name + "'"); attackPick.Clear(); }
            }
            if (UI.Hover(sr))
                tip = "<b>Sail</b>\nThe soldiers board the " + sk.Name + " '" + seaShip.Name + "' at your harbor, land near " + s.Name + " and sail home after the battle.\n\nRoom for " + sk.Troops + " soldiers" + (waiting > sk.Troops ? "  ·  <color=#ff7a62>" + (waiting - sk.Troops) + " stay home</color>" : "") + (water > 40f ? "\n<color=#f5d07a>The direct way crosses " + Mathf.RoundToInt(water) + " m of water – better go by ship.</color>" : "");
        }
        else if (water > 40f)
            UI.Text(new Rect(x, y + 8, cw - 210, 20f), "<color=#b3b0a3>" + Mathf.RoundToInt(water) + " m of water on the way" + (Ships.All.Any(sh => sh.Kind >= Ships.Karve) ? " – no war ship free right now" : " – a Karve or Longship could carry the army") + "</color>", UI.Tiny);

        // March loses its highlight only when a ship is free and the water exceeds 40 m. It stays
        // usable either way.
        if (UI.Button(ar, "March!", seaShip == null || water <= 40f, pow > 0))
        {
            string err = Expeditions.StartAttack(s, attackPick.ToList(), false);
            if (err != null) Toast(err);
            else { Toast("Your army marches on " + s.Name); attackPick.Clear(); }
        }
        if (UI.Hover(ar)) tip = "<b>March</b>\nThe soldiers walk there in formation. Watch the battle, or let it play out on its own while you look elsewhere." + (water > 40f ? "\n<color=#f5d07a>They have to swim " + Mathf.RoundToInt(water) + " m on the way.</color>" : "");
    }

    /// <summary>The first open row with something ready to research, else the highest open row.</summary>
    int AutoRow()
    {
        // Example: rows 1 and 2 open, and only row 2 has a ready, unowned tech, so the result is
        // 2. With nothing ready, the highest open row is chosen, and 1 when no row is open.
        for (int row = 1; row <= 3; row++)
            if (Tech.RowOpen(row) && Tech.All.Any(t => t.Row == row && t.Ready && !Tech.Has(t.Id))) return row;
        for (int row = 3; row >= 1; row--) if (Tech.RowOpen(row)) return row;
        return 1;
    }

    void DrawResearch()
    {
        // The window is capped at 1060×720, centred on screen and raised 20 px.
        float w = Mathf.Min(1060, UI.W - 60);
        float hgt = Mathf.Min(720, UI.H - 130);
        Rect win = Reg(new Rect((UI.W - w) / 2f, (UI.H - hgt) / 2f - 20f, w, hgt));
        UI.Frame(win);
        UI.TextShadow(new Rect(win.x, win.y + 12, w, 32f), "Research", UI.Title);
        UI.Text(new Rect(win.x, win.y + 44, w, 18f), UI.Fmt(Mathf.FloorToInt(Tech.Knowledge)) + " knowledge  ·  +" + Tech.PerMinute.ToString("0.#") + " per minute  ·  Skald's Fires and treaties bring knowledge", UI.TinyC);
        UI.Divider(win.x + 40, win.y + 70, w - 80);
        if (UI.CloseButton(new Rect(win.xMax - 46, win.y + 14, 30, 30))) { researchOpen = false; return; }

        // researchRow 0 means no row was clicked yet, so the row is chosen automatically each
        // frame.
        int row = researchRow > 0 ? researchRow : AutoRow();

        // three fixed rows
        float rowW = 220f;
        // Centres the three 220 px row buttons and their two 8 px gaps, 676 px in all.
        float rx0 = win.x + (w - 3 * rowW - 16) / 2f;
        float ry = win.y + 82;
        for (int i = 1; i <= 3; i++)
        {
            Rect rb = Reg(new Rect(rx0 + (i - 1) * (rowW + 8f), ry, rowW, 34f));
            Name("row:" + i, rb);
            bool on = row == i;
            bool open = Tech.RowOpen(i);
            int done = Tech.All.Count(t => t.Row == i && Tech.Has(t.Id)), total = Tech.All.Count(t => t.Row == i);
            UI.Nine(rb, on ? UI.SlotOn : UI.Hover(rb) ? UI.SlotHi : UI.Slot);
            // Row labels index Ages.Roman from 0, while RowGate is indexed by the row number
            // itself.
            string lab = "Row " + Ages.Roman[i - 1] + "  <size=12><color=" + (open ? "#b3b0a3" : "#ff7a62") + ">" + (open ? done + "/" + total : "locked") + "</color></size>";
            UI.Text(rb, (on ? "<color=#f5d07a>" : "") + lab + (on ? "</color>" : ""), UI.SmallC);
            if (UI.Hover(rb) && !open) tip = "<b>Row " + Ages.Roman[i - 1] + "</b>\n" + Tech.RowGate[i];
            // A click stores the row, which then overrides the automatic choice from then on.
            if (UI.Click(rb)) researchRow = i;
        }
        ry += 46f;
        bool open2 = Tech.RowOpen(row);
        UI.Text(new Rect(win.x, ry, w, 18f), open2 ? "<color=#9ee377>Open for research</color>" : "<color=#ff7a62>" + Tech.RowGate[row] + "</color>", UI.TinyC);
        ry += 26;

        // three columns = three branches inside this row
        float bw = (w - 60) / 3f;
        float bx0 = win.x + 30;
        for (int b = 0; b < 3; b++)
            UI.Text(new Rect(bx0 + b * bw, ry, bw - 12, 24f), "<color=#f5d07a>" + Tech.Branches[b] + "</color>", UI.SmallC);
        ry += 30;

        // Card height is set by the branch with the most cards in this row, capped at 128 px.
        // Example: 300 px left and 4 cards give 75 px each.
        int maxCards = 1;
        for (int b = 0; b < 3; b++) maxCards = Mathf.Max(maxCards, Tech.All.Count(t => t.Row == row && t.Branch == Tech.Branches[b]));
        float cardH = Mathf.Min(128f, (win.yMax - 20 - ry) / maxCards);
        for (int b = 0; b < 3; b++)
        {
            List<TechDef> cards = Tech.All.Where(t => t.Row == row && t.Branch == Tech.Branches[b]).ToList();
            // Each card leaves 8 px of its slot empty as the gap below it.
            for (int j = 0; j < cards.Count; j++)
                TechCard(cards[j], new Rect(bx0 + b * bw, ry + j * cardH, bw - 12, cardH - 8));
        }
    }
}
