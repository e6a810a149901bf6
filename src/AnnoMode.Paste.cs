/*
 * Places copied or moved groups of buildings and road cells, and runs the panels and top-of-screen
 * lines that go with them: the paste panel and tip, upgrade-all, the work-radius ring, layout
 * files, the tower, merchant and ship panels, raid alerts, the event line and shore-aligned
 * placement for coast buildings. During a paste, PlacePasteGhost positions every ghost and
 * recounts the blocked ones, and DoPaste calls it again before checking the cost from PasteCost,
 * spending it and starting the builds. ShowRange may be called any number of times in a frame and
 * EndFrameRange must come after them, because it hides the ring unless some call asked for it. The
 * ring, the range count and the coast search each cache their last result and only recompute once
 * the cursor moves or a timer runs out. DrawAlerts draws the event line first and shares its y
 * cursor, so raid rows stack below it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAnno;

/// <summary>The Anno mode's paste, upgrade-all, work ranges and layouts, the watchtower and
/// merchant panels, alerts and the event line.</summary>
public partial class AnnoMode : MonoBehaviour
{
    // ---------- clipboard: copy a group of buildings (and roads) and place it elsewhere ----------
    void PlacePasteGhost()
    {
        // Every item's offset is turned about the pivot by the group yaw, so the group keeps its
        // shape while it rotates.
        var rot = Quaternion.Euler(0, pasteYaw, 0);
        // The count is rebuilt from zero on every call, and DoPaste and DrawPasteTip read it
        // afterwards.
        pasteBlocked = 0;
        for (int i = 0; i < clip.Items.Count; i++)
        {
            var it = clip.Items[i];
            // Example: with pasteYaw 90 and Off (2,0,0), the offset becomes (0,0,-2), so the item
            // sits two metres toward -z of the pivot.
            var p = pastePivot + rot * it.Off;
            var r = rot * Quaternion.Euler(0, it.Yaw, 0);
            p.y = HouseGen.TargetHeight(p, r, it.Plan);
            pasteItemGhosts[i].transform.SetPositionAndRotation(p, r);
            // When moveGroups is set, the test uses HouseGen.BlockedExcept with those groups
            // instead of the plain Blocked check.
            bool blk = moveGroups != null ? HouseGen.BlockedExcept(it.Plan, p, r, moveGroups) : Blocked(it.Plan, p, r);
            if (blk) pasteBlocked++;
            // Tint only runs when an item's blocked state flips, not on every frame the ghost is
            // updated.
            if (blk != pasteItemBlocked[i])
            {
                pasteItemBlocked[i] = blk;
                Tint(pasteItemGhosts[i], blk);
            }
        }
        // The pivot snaps to the nearest road cell, and clipboard road keys are cell offsets from
        // it. Example: if Roads.Cell were 2, a pivot x of 7.4 gives 3.7, which rounds to cell 4.
        int pcx = Mathf.RoundToInt(pastePivot.x / Roads.Cell), pcz = Mathf.RoundToInt(pastePivot.z / Roads.Cell);
        for (int i = 0; i < clip.Roads.Count; i++)
        {
            // The road offset turns by the same yaw as the buildings, so roads stay attached to
            // the rotated group.
            var d = RotCell(clip.Roads[i].Key, pasteYaw);
            var pos = new Vector3((pcx + d.x) * Roads.Cell, 0, (pcz + d.y) * Roads.Cell);
            // Road ghosts float 0.14 above the ground, and the 90° tilt below lays them flat.
            pos.y = Util.Ground(pos) + 0.14f;
            pasteRoadGhosts[i].transform.SetPositionAndRotation(pos, Quaternion.Euler(90, 0, 0));
        }
    }

    /// <summary>
    /// Turns an integer cell offset about the origin and rounds it back to whole cells. Example:
    /// (1,0) at yaw 90 becomes (0,-1). At multiples of 90° the rounding only removes float noise.
    /// </summary>
    static Vector2Int RotCell(Vector2Int c, float yaw)
    {
        var p = Quaternion.Euler(0, yaw, 0) * new Vector3(c.x, 0, c.y);
        return new Vector2Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z));
    }

    /// <summary>
    /// Adds up every item's cost and the road cost of the rotated cells. It hands those cells back,
    /// so DoPaste builds exactly the cells that were priced.
    /// </summary>
    Dictionary<string, int> PasteCost(out List<KeyValuePair<Vector2Int, int>> cells)
    {
        var tot = new Dictionary<string, int>();
        foreach (var item in clip.Items)
            foreach (var kv in item.Cost) { tot.TryGetValue(kv.Key, out int n); tot[kv.Key] = n + kv.Value; }
        int pcx = Mathf.RoundToInt(pastePivot.x / Roads.Cell), pcz = Mathf.RoundToInt(pastePivot.z / Roads.Cell);
        // Uses the same pivot snap and RotCell as PlacePasteGhost, so the priced cells match the
        // road ghosts.
        cells = clip.Roads.Select(r => { var d = RotCell(r.Key, pasteYaw); return new KeyValuePair<Vector2Int, int>(new Vector2Int(pcx + d.x, pcz + d.y), r.Value); }).ToList();
        foreach (var kv in Roads.CellCost(cells)) { tot.TryGetValue(kv.Key, out int o); tot[kv.Key] = o + kv.Value; }
        return tot;
    }

    void DoPaste()
    {
        // An infinite pivot x means no pivot has been set, and DrawPasteTip treats it the same
        // way.
        if (float.IsInfinity(pastePivot.x)) return;
        // Refreshes the ghosts and the blocked count at the current pivot, so the check below
        // never uses a stale frame's result.
        PlacePasteGhost();
        if (pasteBlocked > 0)
        {
            Toast("Space occupied – " + pasteBlocked + (pasteBlocked == 1 ? " building doesn't" : " buildings don't") + " fit here");
            return;
        }
        var cost = PasteCost(out var roadCells);
        if (!Economy.Has(cost))
        {
            Toast("Missing: " + Economy.Missing(cost));
            return;
        }
        // The cost is spent before any building goes up, and nothing below refunds it.
        Economy.Spend(cost);
        var rot = Quaternion.Euler(0, pasteYaw, 0);

        // moving means taking the buildings apart and putting them back: people move in, stock packed into crates stays
        var stock = new Dictionary<ClipItem, Dictionary<string, int>>();
        var toBuild = new List<ClipItem>();
        if (clip.Move)
        {
            foreach (var it in clip.Items)
            {
                // Items whose source is gone or invalid are skipped and not rebuilt, so placed
                // counts only the buildings that really move.
                if (it.Source == null || !it.Source.Valid) continue;
                // A Lager's stock is taken out before demolition and handed to its rebuilt copy
                // through the stock dictionary.
                if (it.Source.Type == BType.Lager) stock[it] = HouseGen.TakeStock(it.Source);
                HouseGen.Demolish(it.Source.gameObject, refund: false, move: true);
                if (it.Def.Crop != null)
                {
                    // Leave the ground under the patch so more farms can be built in its place.
                    var srot = Quaternion.Euler(0, it.SrcYaw, 0);
                    // The patch centre lies behind the building: half its depth, plus half the
                    // field size, plus 0.5 m along -z of the source rotation.
                    var sc = it.SrcCenter + srot * new Vector3(0, 0, -(it.Plan.HalfD + it.Def.FieldSize / 2f + 0.5f));
                    float half = it.Def.FieldSize / 2f + 1f;
                    // Any failure while regrassing is swallowed, so one bad patch cannot stop the
                    // move.
                    try { TerrainTools.GrassArea(-half, half, -half, half, srot, sc); } catch { }
                }
                toBuild.Add(it);
            }
        }
        else toBuild.AddRange(clip.Items);
        int placed = 0;
        foreach (var it in toBuild)
        {
            var p = pastePivot + rot * it.Off;
            var r = rot * Quaternion.Euler(0, it.Yaw, 0);
            p.y = HouseGen.TargetHeight(p, r, it.Plan);
            // Buildings that are not a Lager get null stock.
            if (!stock.TryGetValue(it, out var st)) st = null;
            // Every building is raised by its own coroutine, so this loop returns before any
            // construction finishes.
            StartCoroutine(HouseGen.Build(it.Plan, p, r, it.Def.Name, it.Def, 0, st, it.Free));
            placed++;
        }
        // All road cells are built in one call, after every building has been started.
        if (roadCells.Count > 0) Roads.BuildCells(roadCells);
        if (clip.Move)
        {
            // placed == 1 means toBuild holds exactly the one building that moves, so its name
            // stands for the move.
            Toast(placed == 1 ? toBuild[0].Def.Name + " is moving" : placed + " buildings are moving");
            // A move leaves the tool because the sources are gone. A copy stays in paste mode so
            // the group can be placed again.
            SetTool(Tool.None);
            return;
        }
        Toast(Describe(clip) + ": construction started");
    }

    /// <summary>
    /// A house is ready when a next tier exists and is unlocked, the colony is satisfied at its
    /// current tier, and it is full.
    /// </summary>
    static bool ReadyToUpgrade(AnnoBuilding b)
    {
        var next = HouseGen.NextTier(b.Def);
        return next != null && Defs.Unlocked(next) && Colony.Satisfied[b.Def.HouseTier] && b.Residents >= b.Def.Capacity;
    }

    void UpgradeAll(List<AnnoBuilding> houses)
    {
        int started = 0;
        string why = null;
        // The houses are filtered into a list first, so the loop walks a fixed set.
        foreach (var h in houses.Where(h => h != null && h.Valid && ReadyToUpgrade(h)).ToList())
        {
            var err = HouseGen.Upgrade(h, this);
            if (err == null) started++;
            else why = err;
        }
        ClearSelection();
        // Example: two upgrades start and one fails, giving "2 houses are being upgraded  ·
        // <error>". With none started, the error or the default text shows alone.
        Toast(started > 0
            ? started + (started == 1 ? " house is" : " houses are") + " being upgraded" + (why != null ? "  ·  " + why : "")
            : why ?? "No house is ready to upgrade");
    }

    // ---------- work-radius ring for gathering workplaces ----------
    static float RangeOf(Job j) => Plugin.WorkRadius.Value * (j == Job.Jagd ? 1.8f : 1f);

    /// <summary>
    /// Meant to be called every frame that the ring should show. It creates the ring lazily and
    /// gives up quietly if the sprite shader cannot be found.
    /// </summary>
    void ShowRange(Vector3 c, Job job, bool label = false)
    {
        ringWanted = true;
        float radius = RangeOf(job);
        if (ring == null)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            // DontDestroyOnLoad keeps the ring object alive across scene loads.
            var go = new GameObject("AnnoRange"); DontDestroyOnLoad(go);
            ring = go.AddComponent<LineRenderer>();
            ring.sharedMaterial = new Material(shader);
            ring.useWorldSpace = true; ring.loop = true; ring.widthMultiplier = 0.35f;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.startColor = ring.endColor = new Color(0.98f, 0.84f, 0.5f, 0.75f);
        }
        ring.gameObject.SetActive(true);
        // Rebuilding the ring every frame walks the ground on 96 points for nothing when nothing moved.
        if ((c - rangeAt).sqrMagnitude > 0.04f)
        {
            // The 0.04 threshold is on the squared distance, so the ring is redrawn only after the
            // centre moves more than 0.2 m.
            rangeAt = c;
            ring.positionCount = 96;
            for (int i = 0; i < 96; i++)
            {
                // Each of the 96 points is 3.75° apart around the full circle.
                float a = i * Mathf.PI * 2f / 96;
                var p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
                // Each point is lifted 0.25 above the ground it sits on, so the ring follows the
                // slope.
                p.y = Util.Ground(p) + 0.25f;
                ring.SetPosition(i, p);
            }
        }

        // Count what lies in range a few times a second rather than every frame.
        rangeT -= Time.unscaledDeltaTime;
        // The countdown uses unscaled time, so the count keeps refreshing while game time is
        // paused or slowed.
        if (rangeT <= 0)
        {
            rangeT = 0.35f;
            rangeCount = Regrowth.CountNear(job, c);
        }
        // hoverText is what DrawPasteTip prints under its cost row.
        if (label) hoverText = rangeCount + " " + NearbyWord(job) + " in range";
    }

    /// <summary>
    /// Must run after every ShowRange call of the frame. Setting rangeAt to infinity forces a full
    /// redraw the next time the ring appears.
    /// </summary>
    void EndFrameRange()
    {
        if (!ringWanted && ring != null && ring.gameObject.activeSelf) { ring.gameObject.SetActive(false); rangeAt = Vector3.positiveInfinity; }
        ringWanted = false;
    }

    public static string LayoutDir => Path.Combine(Imports.Dir, "layouts");

    void SaveLayout(Clip c)
    {
        try
        {
            Directory.CreateDirectory(LayoutDir);
            // Picks the first free number. Example: if "Layout 1" and "Layout 2" exist, the file
            // becomes "Layout 3".
            int i = 1; while (File.Exists(Path.Combine(LayoutDir, "Layout " + i + ".annolayout"))) i++;
            var name = "Layout " + i + " – " + Describe(c);
            // Invariant culture keeps a dot as the decimal mark, so files read back the same under
            // any locale.
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // After the version and name headers, each building writes a B line followed by its P
            // part lines, and R lines for roads come last.
            sb.AppendLine("#AnnoLayout 1");
            sb.AppendLine("#Name:" + name);
            foreach (var it in c.Items)
            {
                // B fields: type number, free flag, offset x and z, yaw, plan half width and half
                // depth.
                sb.AppendLine(string.Join(";", "B", ((int)it.Def.Type).ToString(), it.Free ? "1" : "0",
                    it.Off.x.ToString(inv), it.Off.z.ToString(inv), it.Yaw.ToString(inv),
                    it.Plan.HalfW.ToString(inv), it.Plan.HalfD.ToString(inv)));
                foreach (var p in it.Plan.Parts)
                    sb.AppendLine(string.Join(";", "P", p.Prefab, p.Pos.x.ToString(inv), p.Pos.y.ToString(inv), p.Pos.z.ToString(inv),
                        p.Rot.x.ToString(inv), p.Rot.y.ToString(inv), p.Rot.z.ToString(inv), p.Rot.w.ToString(inv), ((int)p.Tag).ToString()));
            }
            // Road keys and values are integers, so they need no culture.
            foreach (var r in c.Roads) sb.AppendLine("R;" + r.Key.x + ";" + r.Key.y + ";" + r.Value);
            File.WriteAllText(Path.Combine(LayoutDir, "Layout " + i + ".annolayout"), sb.ToString());
            // Reloads the list so the new file shows under Blueprints at once.
            Layouts.Reload();
            Toast("Saved as \"" + name + "\" – find it under Blueprints");
        }
        catch (Exception e) { Toast("Could not save layout: " + e.Message); }
    }

    void LoadLayout(Layouts.Entry e)
    {
        var c = Layouts.Load(e);
        // A layout with neither buildings nor roads is rejected, just like a file that fails to
        // load.
        if (c == null || c.Items.Count + c.Roads.Count == 0) { Toast("Layout is empty or broken"); return; }
        lastClip = c;
        StartPaste(c);
        Toast(c.Name + "  ·  click to place, R rotate");
    }

    void DrawPastePanel()
    {
        // The panel shows only while pasting. For a move it offers just Cancel, with no save
        // option.
        if (tool != Tool.Paste || clip == null) return;
        const float w = 470f, h = 86f;
        var r = Reg(new Rect((UI.W - w) / 2f, 84f, w, h));
        UI.Frame(r);
        UI.TextShadow(new Rect(r.x, r.y + 8f, w, 26f), (clip.Move ? "Move  ·  " : "Copy  ·  ") + Describe(clip), UI.HeadC);
        if (clip.Move)
        {
            if (UI.Button(new Rect(r.x + (w - 140f) / 2f, r.y + 42f, 140f, 30f), "Cancel")) SetTool(Tool.None);
            return;
        }
        if (UI.Button(new Rect(r.x + 24f, r.y + 42f, 200f, 30f), "Save as layout")) SaveLayout(clip);
        if (UI.Hover(new Rect(r.x + 24f, r.y + 42f, 200f, 30f)))
            tip = "<b>Save as layout</b>\nKeeps this group of buildings and roads under Blueprints, so you can place it again any time.";
        if (UI.Button(new Rect(r.xMax - 164f, r.y + 42f, 140f, 30f), "Done")) SetTool(Tool.None);
    }

    void DrawPasteTip(Vector2 m)
    {
        // Without a pivot there are no placed cells, so the tip shows an empty cost.
        var cost = float.IsInfinity(pastePivot.x) ? new Dictionary<string, int>() : PasteCost(out _);
        const float tw = 400f;
        // The tip grows by 24 to fit the blocked line.
        float th = 82 + (pasteBlocked > 0 ? 24 : 0);
        var r = new Rect(m.x + 24f, m.y + 22f, tw, th);
        // The tip flips to the left of the cursor, or above it, when it would pass the screen
        // edge.
        if (r.xMax > UI.W - 8) r.x = m.x - tw - 16f;
        if (r.yMax > UI.H - 8) r.y = m.y - th - 16f;
        UI.Frame(r);
        if (clip.Move) UI.Text(new Rect(r.x + 16f, r.y + 10f, tw - 30f, 22f), "<color=#9ee377>Moving is free</color>  ·  residents and goods move along", UI.Small);
        else if (cost.Count > 0) UI.CostRow(r.x + 16f, r.y + 10f, cost, 20f, UI.Small);
        else UI.Text(new Rect(r.x + 16f, r.y + 10f, tw, 20f), "<color=#9ee377>free</color>", UI.Small);
        float y = r.y + 40f;
        if (pasteBlocked > 0)
        {
            UI.Text(new Rect(r.x + 16f, y, tw, 20f), "<color=#ff7a62>" + pasteBlocked + " blocked – space occupied</color>", UI.Small);
            y += 24f;
        }
        if (hoverText != null) UI.Text(new Rect(r.x + 16f, y, tw, 18f), hoverText, UI.Tiny);
        UI.Text(new Rect(r.x + 16f, r.yMax - 24f, tw - 20f, 20f), "LMB place  ·  R rotate 90°  ·  RMB cancel", UI.Tiny);
    }

    // --- towers ---
    void TowerInfo(AnnoBuilding b, float x, ref float y, float cw)
    {
        Section(x, ref y, cw, "Archers");
        var squad = Military.Squad(b.Bid);
        int made = Roster.Soldiers(b.Bid);                                // everyone who ever earned their place here
        var bow = Icons.Item(Vikings.Tool(Job.Archer)) ?? Icons.Item("Bow");
        // One slot per archer place. Filled slots show the live squad, and empty slots below made
        // show "…".
        for (int i = 0; i < Towers.Archers; i++)
        {
            var s = new Rect(x + i * 60f, y, 52f, 52f);
            bool has = i < squad.Count;
            UI.Nine(s, has ? UI.SlotHi : UI.Slot, 9);
            if (has)
            {
                UI.Icon(new Rect(s.x + 10f, s.y + 7f, 32f, 32f), bow);
                // The health bar turns red once health drops to 0.4 or lower.
                UI.Bar(new Rect(s.x + 4f, s.yMax - 9f, s.width - 8f, 6f), squad[i].Hp, squad[i].Hp > .4f ? UI.FillGreen : UI.FillRed);
                var tgt = squad[i].Target;
                if (UI.Hover(s)) tip = "<b>Archer</b>\n" + Mathf.RoundToInt(squad[i].Hp * 100) + "% health  ·  "
                    + (tgt != null && !tgt.IsDead() ? "shooting at " + Military.NameOf(tgt) : "on watch");
            }
            else if (i < made) UI.Text(s, "<color=#f5d07a>…</color>", UI.TxtC);   // still walking home or back out
        }
        UI.Text(new Rect(x + 132f, y, cw - 132f, 52f), "<color=#b3b0a3>They shoot raiders and monsters within 45"
            + " m. Each archer is a Viking and costs 1 coin per minute.</color>", WrapL);
        y += 10 + 52;

        Section(x, ref y, cw, "Watch");
        UI.Text(new Rect(x, y, cw, 22f), string.IsNullOrEmpty(b.Status) ? "On watch" : b.Status, UI.Small);
        // The bar fills over the archer recruiting time.
        if (b.ProdTimer > 0) UI.Bar(new Rect(x, y + 24f, cw - 10f, 8f), b.ProdTimer / Towers.RecruitSeconds, UI.FillGreen);
        y += 40f;
        // Looks up the nearest enemy within Towers.Range of the tower.
        var threat = Towers.Nearest(b.transform.position, Towers.Range);
        UI.Text(new Rect(x, y, cw, 22f), threat != null ? "<color=#ff7a62>Enemy in range: " + Military.NameOf(threat) + "</color>"
            : "<color=#b3b0a3>No enemies in range</color>", UI.Small);
        y += 28f;
    }

    void DrawAlerts(bool compact)
    {
        // Only expeditions of kind 1 that still have enemies count as raids.
        var raids = Expeditions.All.Where(e => e.Kind == 1 && Raids.Count(e) > 0).ToList();
        float w = compact ? 460f : 560f, h = 34f;
        // The starting height depends on compact mode and portrait layout.
        float y = compact ? (UI.Portrait ? 96f : 48f) : (UI.Portrait ? 150f : 78f);
        // The event line draws before the raid check, so it shows even when there are no raids.
        DrawEventLine(ref y, compact);
        if (raids.Count == 0) return;
        var home = AnnoWorld.Home;
        // At most three raids are shown, soonest first.
        foreach (var e in raids.OrderBy(Raids.SecondsLeft).Take(3))
        {
            var s = Sites.Get(e.Site);
            var name = s != null ? s.Name : "the wilds";
            var pos = new Vector3(e.X, 0, e.Z);
            float left = Raids.SecondsLeft(e);
            // A raid counts as arrived when under 6 s remain and it has no wait left.
            bool soon = left < 6 && e.Wait <= 0;
            string txt;
            if (e.State == 3) txt = "Raiders from " + name + " are retreating";
            else if (soon) txt = "<b>Raiders from " + name + " are in the settlement!</b>";
            else
            {
                // Example: 125.7 s left gives m 2 and sec 5, shown as "2:05".
                int m = Mathf.FloorToInt(left / 60), sec = Mathf.FloorToInt(left % 60);
                txt = (e.Label.StartsWith("Blood moon") ? "Blood moon horde" : (e.Label.Contains("wave") ? "Next wave" : "Raid") + " from " + name)
                    + "  ·  <b>" + m + ":" + sec.ToString("00") + "</b>  ·  " + (e.Sea == 2 || e.Sea == 1 ? "by sea from the " : "from the ") + Raids.Compass(pos, home);
            }
            txt += "  ·  " + Raids.Count(e) + " enemies";
            var r = Reg(new Rect((UI.W - w) / 2f, y, w, h));
            // Under 30 s, or once arrived, the row's red pulses between 0.55 and 1.0 of full
            // strength. Otherwise it stays at 0.85.
            float pulse = soon || left < 30 ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 3f)) : 0.85f;
            UI.Tex(r, UI.White, new Color(0.35f * pulse, 0.05f, 0.04f, 0.88f));
            UI.Tex(new Rect(r.x, r.y, 4f, h), UI.White, UI.Red);
            UI.Tex(new Rect(r.x + 12, r.y + h / 2f - 8, 16, 16), UI.Diamond, UI.Red);
            UI.Text(new Rect(r.x + 36, r.y, w - 44, h), txt, UI.Small);
            // Compact rows are neither hoverable nor clickable.
            if (!compact)
            {
                if (UI.Hover(r)) tip = "Click to look at the raiders.\nWatchtowers, palisades and soldiers protect your settlement.";
                if (UI.Click(r)) LookAt(pos);
            }
            y += h + 6f;
        }
    }

    /// <summary>Opens the merchant screen.</summary>
    public static void OpenMerchant()
    {
        // With no live instance, nothing opens.
        if (Instance == null) return;
        Instance.ClearSelection();
        Instance.merchantOpen = true;
    }

    void MerchantPanel()
    {
        var d = AnnoWorld.Data;
        // The panel closes itself once the current event is no longer the merchant.
        if (d.EventId != "merchant") { merchantOpen = false; return; }
        const float w = 600f, h = 330f;
        var r = Reg(new Rect((UI.W - w) / 2f, (UI.H - h) / 2f, w, h));
        panelRect = r;
        UI.Frame(r);
        UI.TextShadow(new Rect(r.x, r.y + 12f, w, 32f), "Travelling Merchant", UI.Title);
        int s = Mathf.CeilToInt(Events.Left);
        // Example: 125 s gives "2:05".
        UI.Text(new Rect(r.x, r.y + 44f, w, 18f), "Leaves in " + s / 60 + ":" + (s % 60).ToString("00") + "  ·  each deal only once", UI.TinyC);
        UI.Divider(r.x + 40f, r.y + 70f, w - 80f);
        if (UI.CloseButton(new Rect(r.xMax - 46, r.y + 14, 30, 30))) { merchantOpen = false; return; }
        float y = r.y + 88f;
        for (int i = 0; i < d.EventOffers.Count; i++)
        {
            var kv = d.EventOffers[i];
            // Offer keys read "buy:item:amount" or "sell:item:amount", with "done:" in front once
            // taken. Example: "done:buy:Resin:10" splits into buy, Resin and 10.
            bool done = kv.K.StartsWith("done:");
            var parts = (done ? kv.K.Substring(5) : kv.K).Split(':');
            bool buy = parts[0] == "buy";
            var item = parts[1];
            int amount = int.Parse(parts[2]);
            var row = new Rect(r.x + 30f, y, w - 60f, 54f);
            UI.Nine(row, UI.Slot, 9);
            UI.GoodSlot(new Rect(row.x + 6f, row.y + 5f, 44f, 44f), Icons.Item(item), amount.ToString(), 0);
            UI.Text(new Rect(row.x + 60f, row.y + 4f, 300f, 24f), (buy ? "Buy " : "Sell ") + amount + " " + Defs.Nice(item), UI.Small);
            UI.Text(new Rect(row.x + 60f, row.y + 26f, 300f, 20f), "<color=#b3b0a3>" + (buy ? "for " + kv.V + " coins" : "he pays " + kv.V + " coins  ·  you have " + Economy.Count(item)) + "</color>", UI.Tiny);
            if (done)
            {
                UI.Text(new Rect(row.xMax - 130f, row.y, 120f, row.height), "<color=#9ee377>done</color>", UI.SmallC);
            }
            else if (UI.Button(new Rect(row.xMax - 130f, row.y + 12f, 120f, 30f), buy ? "Buy" : "Sell"))
            {
                // Events.Deal returns null on success, and that shows "Deal!".
                Toast(Events.Deal(i) ?? "Deal!");
            }
            y += 62f;
        }
    }

    void DrawEventLine(ref float y, bool compact)
    {
        var d = AnnoWorld.Data;
        if (!Events.Active) return;
        string txt = null; string act = null; Action go = null;
        // The timer rounds up to whole seconds, so it shows 0:01 until the event's time is fully
        // over.
        int s = Mathf.CeilToInt(Events.Left); var timer = s / 60 + ":" + (s % 60).ToString("00");
        switch (d.EventId)
        {
            case "fire":
                txt = "<b>Fire!</b>  The building burns down in " + timer;
                act = "Put out (15)";
                // Every result is toasted except null and "no coins".
                go = () => { var m = Events.Extinguish(); if (m != null && m != "no coins") Toast(m); };
                break;
            case "festival":
                if (d.EventAccepted) txt = "Harvest festival  ·  taxes ×2  ·  " + timer;
                else { txt = "Your people want a harvest festival  ·  " + timer; act = "Celebrate (" + Events.FestivalCost.Amount + " " + Events.FestivalCost.Label + ")"; go = Events.Celebrate; }
                break;
            case "merchant":
                txt = "A travelling merchant is in town  ·  " + timer; act = "Trade"; go = OpenMerchant;
                break;
            case "thief":
                txt = "A thief is on the loose!";
                break;
            case "bloodmoon":
                txt = "<b>Blood moon</b>  ·  a horde is coming";
                break;
            case "treasure":
                txt = "Buried treasure  ·  walk your Viking there"; act = "Show"; go = () => LookAt(new Vector3(d.EventX, 0, d.EventZ));
                break;
        }
        // Event ids not listed above draw nothing and leave y unchanged.
        if (txt == null) return;

        float w = compact ? 460f : 560f, h = 34f;
        var r = Reg(new Rect((UI.W - w) / 2f, y, w, h));
        // Fire, blood moon and thief get the orange urgent colours.
        bool urgent = d.EventId == "fire" || d.EventId == "bloodmoon" || d.EventId == "thief";
        UI.Tex(r, UI.White, urgent ? new Color(0.32f, 0.12f, 0.03f, 0.88f) : new Color(0.12f, 0.1f, 0.05f, 0.88f));
        UI.Tex(new Rect(r.x, r.y, 4f, h), UI.White, urgent ? new Color(1f, .55f, .15f) : UI.Gold);
        UI.Tex(new Rect(r.x + 12, r.y + h / 2 - 8, 16, 16), UI.Diamond, urgent ? new Color(1f, .55f, .15f) : UI.Gold);
        // The text is narrowed by 168 to leave room for the action button, which only exists
        // outside compact mode.
        UI.Text(new Rect(r.x + 36, r.y, w - 44 - (act != null && !compact ? 168 : 0), h), txt, UI.Small);
        if (act != null && !compact && UI.Button(new Rect(r.xMax - 166f, r.y + 4f, 160f, h - 8f), act)) go();
        y += h + 6f;
    }

    /// <summary>Opens the panel of one of your ships.</summary>
    public static void OpenShip(int id)
    {
        // Clears the site panel and the map, so the ship panel shows on its own.
        if (Instance == null) return;
        Instance.ClearSelection();
        Instance.selShip = id;
        Instance.siteOpen = 0;
        Instance.mapOpen = false;
    }

    /// <summary>For a dock, a shipyard or a pier: finds the shoreline nearest the cursor and points the
    /// building along it. Everything else keeps the rotation the ghost already had.</summary>
    Quaternion CoastPlacement(Vector3 p, Quaternion rot)
    {
        // For any other building, or without a plan, the coast state is cleared and the rotation
        // passes through unchanged.
        if (!Coast.Is(selected) || plan == null) { coastLen = 0; coastWhy = null; return rot; }

        // Sampling the coast walks the ground, so it only runs again once the cursor has moved.
        if (float.IsNaN(coastAt.x) || (p - coastAt).sqrMagnitude > 0.25f)
        {
            // A NaN coastAt forces the first search. After that, 0.25 on the squared distance
            // means a move of more than 0.5 m.
            coastAt = p;
            if (Coast.Find(p, plan, selected, Plugin.GridOn.Value, out float foundYaw, out float foundLen, out string why))
            {
                coastLen = foundLen;
                coastYaw = foundYaw;
                coastWhy = null;
            }
            else
            {
                // On failure the reason is kept and coastLen 0 leaves the ghost's own rotation in
                // place.
                coastLen = 0;
                coastWhy = why;
            }
        }

        // A found shore replaces the whole rotation with the coast yaw and drops any yaw the ghost
        // had.
        if (coastLen > 0) rot = Quaternion.Euler(0, coastYaw, 0);
        DockGhost();
        return rot;
    }
}
