/*
 * City-mode tools for the player's colony: placing a planned building, drawing roads, demolishing,
 * selecting buildings, clearable resources and soldiers, ordering soldiers, on-screen notes and
 * the OnGUI entry. Each tool method reads the mouse through In, raycasts from Cam() and the same
 * 800 m ray, and writes hoverText or calls Toast. The selection lists selBuildings, selTrees and
 * selSoldiers are shared by the click, box, squad and demolish paths, and ClearSelection resets
 * all three. During a repaint of the primary pass, rectangles recorded with Reg go into uiNext. At
 * the end of DrawUi they are copied into uiRects, so MouseOverUI tests against the rectangles of
 * the last drawn frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Key = UnityEngine.InputSystem.Key;

namespace ValheimAnno;

// City view: the build, road and demolish tools, selection and orders, notes and the GUI entry.
public partial class AnnoMode : MonoBehaviour
{
  /// <summary>
  /// Checks run in a fixed order, and the first one that fails shows a toast and returns. Nothing
  /// is spent until every check has passed, and without a plan the method returns silently.
  /// </summary>
  void Place(BDef def, Vector3 pos, Quaternion rot)
  {
    if (plan == null) return;
    if (fogBlocked) { Toast("Unexplored land – you can't build in the fog. Send scouts first."); return; }
    if (blocked) { Toast("Space occupied – something is already here"); return; }
    // A coastLen of zero or less means no usable coast was found. coastWhy gives the reason when
    // it is set, otherwise a generic message is shown.
    if (def.Coastal && coastLen <= 0f) { Toast(coastWhy ?? $"{def.Name} must be built at the coast"); return; }
    // The clash radius is the larger half-extent of the plan; for example, half sizes of 6 and 4
    // test a radius of 6.
    var clash = Diplo.TooClose(pos, Mathf.Max(plan.HalfW, plan.HalfD));
    if (clash != null)
    { Toast($"Too close to {clash} – keep {Mathf.RoundToInt(Diplo.MinGap)} m away (or form an alliance)"); return; }
    var cost = Economy.CostOf(def);
    // Lists only the shortfall per item.
    if (!Economy.Has(cost)) { Toast("Missing: " + Economy.Missing(cost)); return; }
    // The cost is taken before the build coroutine starts, so the stock is already reduced while
    // construction runs over later frames.
    Economy.Spend(cost);
    // The foundation keeps x and z from pos; only the height is computed, by Coast.Height for
    // coastal buildings and by HouseGen.TargetHeight otherwise.
    var foundation = new Vector3(pos.x, def.Coastal ? Coast.Height(pos, rot, plan) : HouseGen.TargetHeight(pos, rot, plan), pos.z);
    var built = def.Coastal ? Coast.WithDock(plan, def, coastLen) : plan;
    // The eighth argument is true only when the definition has an Import.
    StartCoroutine(HouseGen.Build(built, foundation, rot, def.Name, def, 0, null, def.Import != null, 0, 0, 1));
    Toast(def.Name + ": construction site set up");
    NewPlan(false);
  }

  /// <summary>
  /// Any other tool, pending placement and selection are cleared first, and roadStarted is reset so
  /// the next click sets a start point.
  /// </summary>
  void SelectRoad(Roads.RDef d)
  {
    SetTool(Tool.None);
    CancelPlacement();
    ClearSelection();
    road = d;
    roadStarted = false;
    tool = Tool.Road;
    Toast(d.Area ? d.Name + ": click two corners" : d.Name + ": click start, then end (right click to stop)");
  }

  void UpdateRoad()
  {
    // Cancelling takes two steps: the first press drops a started segment and its preview, and a
    // second press leaves the road tool.
    if (In.RightDown || In.Pressed(Key.Escape)) // escape stops
    {
      if (roadStarted) { roadStarted = false; Roads.HidePreview(); }
      else SetTool(Tool.None);
      return;
    }
    if (!MouseGround(out var g)) return;
    // The snapped point is used for the preview, the start and the end, so every segment lies on
    // the road grid.
    g = Roads.Snap(g);
    GridOverlay.Show(g);
    if (!roadStarted)
    {
      Roads.Preview(new List<Vector3> { g }, road.Area);
      hoverText = road.Name + ": " + (road.Area ? "click the first corner" : "click the start point");
      if (In.LeftDown && !MouseOverUI()) { roadStart = g; roadStarted = true; }
      return;
    }
    // Area roads fill the rectangle between the two corners, while other roads follow a route
    // between start and end.
    var cells = road.Area ? Roads.AreaCells(roadStart, g) : Roads.Route(roadStart, g);
    var cost = Roads.Cost(road, cells);
    // With no cost item the road is free; otherwise the stock must cover the cost. The preview is
    // drawn with this result.
    var affordable = road.CostItem == null || Economy.Count(road.CostItem) >= cost;
    Roads.Preview(cells, road.Area, affordable);
    // Line length is cells times Roads.Cell; for example, 10 cells with a Cell of 2 reads "20 m".
    // Area roads report the tile count instead.
    hoverText = road.Name + " – " + (road.Area ? cells.Count + " tiles" : cells.Count * Roads.Cell + " m")
      + (cost > 0 ? ", " + cost + " " + Defs.Nice(road.CostItem) : "");
    if (!In.LeftDown || MouseOverUI()) return;
    if (!affordable)
    { Toast("Missing: " + (cost - Economy.Count(road.CostItem)) + " " + Defs.Nice(road.CostItem)); return; }
    Roads.Build(road, cells);
    if (cost > 0) Economy.Spend(road.CostItem, cost);
    if (road.Area) roadStarted = false; // stay in tool for the next area
    else roadStart = g;                 // chain next segment
  }

  /// <summary>
  /// Hover priority is own building first, then own road tile, then own wall piece. Road tiles and
  /// walls are only looked for when no building is under the mouse.
  /// </summary>
  void UpdateDemolish()
  {
    if (In.RightDown || In.Pressed(Key.Escape)) { SetTool(Tool.None); return; }
    var b = BuildingUnderMouse();
    GameObject road = null, wall = null;
    if (b == null)
    {
      var cam = Cam();
      if (cam != null && Physics.Raycast(cam.ScreenPointToRay(In.MousePos), out var h, 800f, ~0, QueryTriggerInteraction.Ignore))
      {
        var rt = h.collider.GetComponentInParent<RoadTile>();
        if (rt != null && !Col.Foreign(rt.gameObject)) road = rt.gameObject;
        // A wall is only considered when the hit did not already find a road tile.
        if (road == null && Walls.IsWall(h.collider.gameObject)
          && !Col.Foreign(h.collider.GetComponentInParent<ZNetView>())) wall = h.collider.gameObject;
      }
    }

    hoverText = b != null ? "Demolish: " + b.Def.Name
      : road != null ? "Remove road tile"
      : wall != null ? "Remove wall piece (half the cost back)"
      : "Demolish: click a building or road";
    if (!In.LeftDown || MouseOverUI()) return;
    if (b != null)
    {
      // Demolish returns the number of pieces removed, which is shown in the toast.
      var n = HouseGen.Demolish(b.gameObject);
      Toast(b.Def.Name + " demolished (" + n + " pieces, half the cost refunded)");
      return;
    }
    if (road != null)
    {
      var nv = road.GetComponent<ZNetView>();
      // The road tile is only removed when its network view is valid; ownership is claimed before
      // the network scene destroys it.
      if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(road); }
    }
    else if (wall != null) Walls.Remove(wall);
  }

  /// <summary>
  /// Iterates over an array copy of the selection, skips null or invalid entries and counts only
  /// those actually demolished.
  /// </summary>
  void DemolishSelected()
  {
    var n = 0;
    foreach (var b in selBuildings.ToArray())
      if (b != null && b.Valid) { HouseGen.Demolish(b.gameObject); n++; }
    ClearSelection();
    Toast(n + " buildings demolished");
  }

  /// <summary>
  /// Besides the three selection lists, the ship selection and the merchant window are also reset.
  /// </summary>
  void ClearSelection()
  {
    selShip = 0;
    merchantOpen = false;
    selTrees.Clear();
    selBuildings.Clear();
    selSoldiers.Clear();
  }

  /// <summary>
  /// foreignHover is cleared on every call so no stale text stays. For a foreign colony it is
  /// filled with the name and the owner's online state, and null is returned.
  /// </summary>
  AnnoBuilding BuildingUnderMouse()
  {
    foreignHover = null;
    var cam = Cam();
    if (cam == null || !Physics.Raycast(cam.ScreenPointToRay(In.MousePos), out var h, 800f, ~0, QueryTriggerInteraction.Ignore)) return null;
    var nv = h.collider.GetComponentInParent<ZNetView>();
    if (Col.Foreign(nv))
    {
      var id = Col.Of(nv);
      var info = Peers.Of(id);
      // Without peer info only the colony name is shown.
      foreignHover = Peers.NameOf(id) + (info != null ? info.Online
        ? "  (" + info.Owner + ", online)"
        : "  (" + info.Owner + ", offline – resting)" : "");
      return null;
    }
    return BuildingOf(h.collider.gameObject);
  }

  // Only own buildings; pieces of a foreign colony return nothing.
  static AnnoBuilding BuildingOf(GameObject go)
  {
    if (Col.Foreign(go.GetComponentInParent<ZNetView>())) return null;
    var b = go.GetComponentInParent<AnnoBuilding>();
    if (b != null && b.Foreign) return null;
    if (b != null) return Primary(b);

    // a loose piece of a building group:
    // hitting any of its pieces selects THE building.
    var nv = go.GetComponentInParent<ZNetView>();
    // A loose piece counts only with a valid network view and a Piece component. Its group id
    // comes from the "anno_grp" ZDO int, and 0 means no group.
    if (nv == null || !nv.IsValid() || go.GetComponentInParent<Piece>() == null) return null;
    var grp = nv.GetZDO().GetInt("anno_grp");
    if (grp == 0) return null;
    // This returns the first valid building of that group in AnnoBuilding.All order, or null.
    return AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Group == grp);
  }

  // The first valid building of a group stands for the whole group.
  static AnnoBuilding Primary(AnnoBuilding b)
  {
    // A group of 0 means ungrouped. The ?? b fallback keeps b when no valid member of its group is
    // found.
    var grp = b.Group;
    if (grp == 0) return b;
    return AnnoBuilding.All.FirstOrDefault(x => x != null && x.Valid && x.Group == grp) ?? b;
  }

  /// <summary>
  /// Prefers the Camera on the game camera and falls back to Camera.main.
  /// </summary>
  static Camera Cam() =>
    GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() ?? Camera.main : Camera.main;

  // Selected soldiers take orders by right click; click or drag selects.
  void UpdateSelection()
  {
    // Destroyed or invalid soldiers are dropped before the list is used.
    selSoldiers.RemoveAll(s => s == null || !s.Valid);
    if (selSoldiers.Count > 0 && !MouseOverUI())
    {
      // While soldiers are selected and the mouse is not over UI, right click gives an order and
      // returns, so it does not clear the selection.
      var enemy = EnemyUnderMouse();
      hoverText = enemy != null ? "Attack: " + Military.NameOf(enemy) : "Right click: march here";
      if (In.RightDown)
      {
        if (enemy != null)
        { Military.Order(selSoldiers, enemy.transform.position, enemy); OrderMarker(enemy.transform.position, true); return; }
        if (MouseGround(out var dest))
        { Military.Order(selSoldiers, dest, null); OrderMarker(dest, false); }
        return;
      }
    }
    if (In.RightDown || In.Pressed(Key.Escape)) // right click or escape clears the selection
    {
      // A right click with no buildings or trees selected also closes the tab and the storage
      // window, so a second right click closes panels.
      if (selBuildings.Count == 0 && selTrees.Count == 0) { tab = null; storageOpen = false; }
      ClearSelection();
      return;
    }
    // A release less than 8 pixels from the press counts as a click; for example, 5 px selects by
    // click and 20 px selects by box.
    if (In.LeftDown && !MouseOverUI()) { dragging = true; dragStart = In.MousePos; }
    if (dragging && In.LeftUp)
    {
      dragging = false;
      var pos = In.MousePos;
      // Without Shift the old selection is replaced, and with Shift new hits are added.
      if (!In.Shift) ClearSelection();
      if ((pos - dragStart).magnitude < 8f) ClickSelect();
      else BoxSelect(dragStart, pos);
    }
  }

  // Click selection: the nearest hit decides. Triggers are skipped unless they
  // belong to a clearable resource.
  void ClickSelect()
  {
    var cam = Cam();
    if (cam == null) return;
    if (ShipClick()) return; // ship selected/moved

    var ray = cam.ScreenPointToRay(In.MousePos);
    // RaycastAll does not return hits in distance order, so they are sorted nearest first.
    // Triggers are included because clearable resources can be triggers.
    var hits = Physics.RaycastAll(ray, 800f, ~0, QueryTriggerInteraction.Collide);
    Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));

    foreach (var h in hits)
    {
      var s = h.collider.GetComponentInParent<Soldier>();
      // Tapping an archer selects the primary building of its barracks. If there is no barracks,
      // the check below selects the squad instead.
      if (s != null && s.Valid && s.Archer) // archer tap: select the hut for inspection
      { var barracks = s.Barracks(); if (barracks != null) { selBuildings.Add(Primary(barracks)); return; } }
      if (s != null && s.Valid) { SelectSquadOf(s); return; }

      var res = PlayerWorker.Clearable(h.collider);
      if (h.collider.isTrigger && res == null) continue; // movement area etc.
      var bld = BuildingOf(h.collider.gameObject);
      if (bld != null)
      {
        // Clicking a selected building again toggles it off.
        if (selBuildings.Contains(bld)) selBuildings.Remove(bld); else selBuildings.Add(bld);
        return;
      }
      if (res != null) { Toggle(selTrees, res); return; }
      return; // anything else ends the search
    }
  }

  // Click on a soldier selects his whole squad (Shift adds to the selection).
  void SelectSquadOf(Soldier s)
  {
    // Buildings and trees are always cleared. Soldiers are kept only with Shift, and squad members
    // already selected are not added twice.
    selBuildings.Clear();
    selTrees.Clear();
    if (!In.Shift) selSoldiers.Clear();
    foreach (var m in Military.Squad(s.HutBid))
      if (!selSoldiers.Contains(m)) selSoldiers.Add(m);
  }

  // Selects the whole squad of a hut.
  public void SelectSquad(int bid)
  {
    ClearSelection();
    selSoldiers.AddRange(Military.Squad(bid));
  }

  // Enemy character under the cursor (its collider or the nearest one within 3 m of the ground point).
  Character EnemyUnderMouse()
  {
    var cam = Cam();
    if (cam == null) return null;
    // The hits are not sorted, so the first hostile in the returned order wins.
    foreach (var h in Physics.RaycastAll(cam.ScreenPointToRay(In.MousePos), 800f, ~0, QueryTriggerInteraction.Ignore))
    {
      var c = h.collider.GetComponentInParent<Character>();
      if (Military.Hostile(c)) return c;
    }
    // fallback: ground point inside an enemy disc
    if (!MouseGround(out var g)) return null;
    // bd starts at 3, so only enemies within 3 m horizontally qualify, and height is ignored. For
    // example, an enemy 2 m east and 1 m up is chosen.
    Character best = null; float bd = 3f;
    foreach (var c in Character.GetAllCharacters())
      if (Military.Hostile(c))
      {
        var d = (c.transform.position - g); d.y = 0f;
        if (d.magnitude < bd) { bd = d.magnitude; best = c; }
      }
    return best;
  }

  // Anno-style ground marker: a ring at the waypoint, shown for 1.2 s.
  static void OrderMarker(Vector3 c, bool attack)
  {
    // The ring is created once and kept across scene loads. Without the Sprites/Default shader no
    // marker is shown.
    if (orderRing == null)
    {
      var sh = Shader.Find("Sprites/Default");
      if (sh == null) return;
      var go = new GameObject("AnnoOrder");
      DontDestroyOnLoad(go);
      orderRing = go.AddComponent<LineRenderer>();
      orderRing.sharedMaterial = new Material(sh);
      orderRing.useWorldSpace = true;
      orderRing.loop = true;
      orderRing.widthMultiplier = 0.25f;
      orderRing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
    orderRing.gameObject.SetActive(true);
    orderRing.startColor = orderRing.endColor = attack
      ? new Color(1f, .4f, .3f, .9f) : new Color(.98f, .84f, .5f, .9f);
    // Thirty-two points on a 1.6 m circle, each set 0.2 m above the local ground, so the ring
    // follows the terrain.
    orderRing.positionCount = 32;
    for (int i = 0; i < 32; i++)
    {
      var a = i * Mathf.PI * 2f / 32;
      var p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.6f;
      p.y = Util.Ground(p) + 0.2f;
      orderRing.SetPosition(i, p);
    }
    // Each new order restarts the 1.2 s window.
    orderUntil = Time.time + 1.2f;
  }

  static void Toggle(List<GameObject> list, GameObject go)
  {
    if (list.Contains(go)) list.Remove(go);
    else list.Add(go);
  }


  void BoxSelect(Vector2 a, Vector2 b)
  {
    var cam = Cam();
    if (cam == null) return;
    // The rectangle is built from the two corners in any drag direction.
    var rect = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    // p.z > 0 excludes points behind the camera, which would otherwise project into the rectangle.
    bool InBox(Vector3 w) { var p = cam.WorldToScreenPoint(w); return p.z > 0 && rect.Contains(new Vector2(p.x, p.y)); }

    // characters win
    var soldiers = Soldier.All.Where(s => s != null && s.Valid && InBox(s.transform.position + Vector3.up)).ToList();
    // Soldiers in the box take precedence: buildings and trees are cleared, and the soldiers are
    // added to those already selected.
    if (soldiers.Count > 0)
    {
      selBuildings.Clear();
      selTrees.Clear();
      foreach (var s in soldiers)
        if (!selSoldiers.Contains(s)) selSoldiers.Add(s);
      Toast($"{selSoldiers.Count} soldiers selected  ·  right click to give orders");
      return;
    }

    var trees = new HashSet<GameObject>();
    // Resources are searched in a sphere around Focus of radius max(60, dist*1.6); for example, a
    // dist of 50 gives 80 m. The HashSet counts an object with several colliders only once.
    foreach (var c in Physics.OverlapSphere(Focus, Mathf.Max(60f, dist * 1.6f), ~0, QueryTriggerInteraction.Collide))
    {
      var r = PlayerWorker.Clearable(c);
      if (r != null && InBox(r.transform.position)) trees.Add(r);
    }
    foreach (var t in trees) if (!selTrees.Contains(t)) selTrees.Add(t);
    foreach (var building in AnnoBuilding.All)
    {
      if (building == null || !building.Valid) continue;
      if (!InBox(building.transform.position)) continue;
      // Each building is replaced by its group primary, so a group enters the selection once.
      var primary = Primary(building);
      if (!selBuildings.Contains(primary)) selBuildings.Add(primary);
    }
    // The building count includes earlier selections kept with Shift, while the object count
    // covers only this box.
    if (trees.Count + selBuildings.Count > 0)
      Toast($"{trees.Count} objects, {selBuildings.Count} buildings selected");
  }

  // toasts: short notes on screen (Anno style).

  // Player left Valheim: stale notes must not reappear on the next game.
  public static void ClearNotes() => notes.Clear();

  /// <summary>
  /// Empty text is ignored, and with hints off, messages with key hints are dropped. A repeated
  /// text only refreshes its 5 s timer. At most 5 notes are kept, dropping the oldest.
  /// </summary>
  public static void Toast(string s)
  {
    if (string.IsNullOrEmpty(s)) return;
    if (!Hints && (s.Contains("WASD") || s.Contains("right click") || s.Contains("click a building")))
      return; // key hints switched off
    var n = notes.FirstOrDefault(n => n.Text == s);
    if (n != null) { n.Until = Time.time + 5f; return; } // repeat does not stack
    notes.Add(new Note { Text = s, Until = Time.time + 5f });
    while (notes.Count > 5) notes.RemoveAt(0);
  }

  /// <summary>
  /// A rectangle is recorded only during a repaint of the primary pass and is returned unchanged,
  /// so a call can wrap any rect.
  /// </summary>
  Rect Reg(Rect r)
  {
    if (UI.Repaint && UI.Pass == null) uiNext.Add(r);
    return r;
  }

  /// <summary>
  /// Always false outside city view. The dev tools check flips y because input positions start at
  /// the bottom while GUI rects start at the top.
  /// </summary>
  bool MouseOverUI()
  {
    if (!Active) return false;
    var m = UI.MouseFromInput();
    if (uiRects.Any(r => r.Contains(m))) return true;
    if (DevTools.WindowRect.Contains(new Vector2(In.MousePos.x, Screen.height - In.MousePos.y))) return true;
    return false;
  }

  /// <summary>
  /// Only the ground mask is hit; on a miss p stays zero and false is returned.
  /// </summary>
  public static bool MouseGround(out Vector3 p)
  {
    p = Vector3.zero;
    var cam = Cam();
    if (cam == null) return false;
    var ray = cam.ScreenPointToRay(In.MousePos);
    if (Physics.Raycast(ray, out var h, 800f, Util.GroundMask, QueryTriggerInteraction.Ignore))
    { p = h.point; return true; }
    return false;
  }

  /// <summary>
  /// Tier 1 or below maps to leather, 2 to bronze, and anything higher to iron.
  /// </summary>
  static string TierItem(int t) => t switch { <= 1 => "HelmetLeather", 2 => "HelmetBronze", _ => "HelmetIron" };

  static string SingularTier(int t) => Defs.TierNames[t].TrimEnd('s');

  static string Ok(bool ok) => ok ? "<color=#9ee377>OK</color>" : "<color=#ff7a62>!</color>";

  // ---------------- UI ----------------
  static Sprite CatIcon(string c) => c switch
  {
    "Residences" => Icons.Piece("bed"),
    "Raw Materials" => Icons.Item("AxeStone"),
    "Production" => Icons.Piece("fermenter") ?? Icons.Item("MeadHealthMinor"),
    "Roads" => Icons.Piece("paved_road") ?? Icons.Item("Stone"),
    "Military" => Icons.Item("SpearFlint"),
    "Harbor" => Icons.Piece("Karve") ?? Icons.Item("FishCooked"),
    "Public" => Icons.Piece("fire_pit") ?? Icons.Item("Thunderstone"),
    _ => Icons.Item("Hammer"),
  };

  // The item with the most in stock (the first one when none is in stock).
  static string BestItem(string[] items)
  {
    // bestN starts at 0, so only a positive count replaces the first item, and ties keep the
    // earlier one. For example, counts 0, 3, 3 pick the second item.
    var best = items[0]; int bestN = 0;
    foreach (var i in items) { var n = Economy.Count(i); if (n > bestN) { bestN = n; best = i; } }
    return best;
  }

  /// <summary>
  /// Lines are sorted by stock, highest first, and green when in stock or grey otherwise.
  /// </summary>
  static string Breakdown(string[] items) => string.Join("\n",
    items.Select(i => new KeyValuePair<string, int>(i, Economy.Count(i))).OrderByDescending(kv => kv.Value)
      .Select(kv => "<color=" + (kv.Value > 0 ? "#9ee377" : "#b3b0a3") + ">•  " + Defs.Nice(kv.Key) + "  " + kv.Value + "</color>").ToArray());

  static string MadeBy(string[] items)
  {
    // Counts as a producer only when its job is not one of the listed non-producing jobs and its
    // first input matches the first given item. Returns null when none matches.
    var names = Defs.All.Where(d => d.Job != Job.None && d.Job != Job.Store && d.Job != Job.Market
        && d.Job != Job.Storage && d.Job != Job.Castle && d.Inputs.Count > 0 && d.Inputs[0] == items[0])
      .Select(d => d.Name).Distinct().ToArray();
    return names.Length == 0 ? null : string.Join(", ", names);
  }

  // What a gathering building brings in.
  static string[] Gathers(BDef d) => d.Job switch
  {
    Job.Holz => new[] { "Wood" },
    Job.Stein => new[] { "Stone" },
    Job.Sammeln => new[] { "Raspberry", "Mushroom", "Flint" },
    Job.Jagd => new[] { "RawMeat", "DeerHide" },
    Job.Farm => d.CropItem != null ? new[] { d.CropItem } : new string[0],
    _ => new string[0],
  };

  /// <summary>
  /// For example, 20 reads "Rich" and 7 reads "Poor".
  /// </summary>
  static string RichWord(float r) => r >= 30 ? "Very rich" : r >= 18 ? "Rich" : r >= 8 ? "Decent" : "Poor";
  static string NearbyWord(Job j) => j switch
  {
    Job.Holz => "trees",
    Job.Stein => "rocks",
    Job.Sammeln => "bushes & pickables",
    Job.Jagd => "animals",
    _ => "resources",
  };

  /// <summary>
  /// Only repaints record; a rig pass writes into its own table and the primary pass into the
  /// static one.
  /// </summary>
  static void Name(string n, Rect r) { if (!UI.Repaint) return; if (UI.Pass != null) UI.Pass.Named[n] = r; else Named[n] = r; }

  /// <summary>
  /// The primary overlay is drawn first, then on repaint each rig with a render texture. An
  /// exception in one rig calls UI.End so the GUI state is restored for the next rig.
  /// </summary>
  void OnGUI()
  {
    if (!InGame || Plugin.UiHidden) return;
    DrawUi(null);
    // split screen: each local player gets his own overlay on his viewport
    if (Event.current.type == EventType.Repaint && Rigs.All.Count > 0)
      foreach (var r in Rigs.All)
      {
        if (r.RT == null) continue;
        try
        {
          if (r.Ui) DrawUi(r);
          // Scaling by 1/UI.S undoes the UI scale so the cursor keeps its size.
          if (r.Cursor) { UI.Begin(r); GUI.matrix *= Matrix4x4.Scale(new Vector3(1f / UI.S, 1f / UI.S, 1f)); VCursor.DrawFor(r); UI.End(r); }
        }
        catch (Exception ex) { UI.End(r); Plugin.Warn("Rig-Oberflaeche: " + ex.Message); }
      }
  }

  void DrawUi(Rig rig)
  {
    UI.Begin(rig);
    var primary = rig == null;
    // uiNext is cleared only at the start of a primary repaint, so rig passes cannot reset it.
    if (primary && UI.Repaint) uiNext.Clear();
    tip = null;
    tipDef = null;

    // Outside city view only the hint plate, notes and alerts are drawn, and the UI rectangles are
    // emptied.
    if (!Active)
    {
      // key hints next to the vanilla hotbar - Portrait HUD pushes them down
      var hint = new Rect(14f, UI.Portrait ? 58f : 10f, 330f, 30f);
      UI.PlateBox(hint);
      UI.Text(new Rect(hint.x + 12f, hint.y, hint.width - 20f, hint.height),
        $"<color=#f5d07a>{Plugin.ToggleKey.Value}</color>  City view       <color=#f5d07a>F8</color>  Dev tools", UI.Small);
      DrawNotes(false);
      DrawAlerts(true);
      if (primary) { if (UI.Repaint) uiRects.Clear(); }
      UI.End(rig);
      return;
    }

    DrawWorldLabels();
    if (primary) DrawSelectionBox(); // a single cursor per screen: drawn in the Primary pass
    DrawTopBar();
    DrawAlerts(false);

    if (!UI.Portrait) DrawMinimap(); // the Portrait HUD has no room top right
    DrawBuildBar();
    DrawPanel();
    DrawPastePanel();
    DrawWorldWindows(); // harbor + storage stay on screen after closing the city menu
    DrawNotes(true);
    if (!UI.Portrait) DrawHints();
    DrawCursorTip();
    DrawTooltip();

    if (primary)
    {
      // Keyboard capture counts only while a control has focus on the Blueprints tab.
      uiTyping = GUIUtility.keyboardControl != 0 && tab == "Blueprints";
      if (UI.Repaint) { uiRects.Clear(); uiRects.AddRange(uiNext); }
    }
    UI.End(rig);
  }
}
