/*
 * Draws the in-world overlays (health bars over soldiers and hostile characters, name plates,
 * warning badges and progress bars) and runs the copy, move and paste tools for buildings, from
 * hotkeys as well as from the Remote entry points. Copying goes through CopyBuildings, which
 * captures each building's blueprint and position into a Clip, picks a shared pivot, can gather
 * road cells, then hands the clip to StartPaste. StartPaste sets clip, builds the ghost and
 * switches the tool to Paste; UpdatePaste then follows the mouse or remotePivot each frame,
 * re-places the ghost and calls DoPaste on a click. EndPaste clears the shared paste state: clip,
 * the ghost lists, pivot, yaw, moveGroups and remotePivot. The copy-area tool fills areaCenters in
 * EnterCopyArea, and UpdateCopyArea tests those centres against the rectangle being marked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        void DrawCombatLabels(Camera cam)                   // a tag above anything that's hurting
        {
            foreach (Soldier s in Soldier.All)              // every soldier gets a plate while it's wounded or selected
                if (s != null && s.Valid && (selSoldiers.Contains(s) || s.Hp < 0.999f)) 
                { 
                    // the plate sits 2.3 m above the soldier's origin, and it is skipped when
                    // ToScreen fails
                    if (ToScreen(cam, s.transform.position + Vector3.up * 2.3f, out Vector2 p)) 
                    { 
                        // a selected soldier also gets a diamond 14 px above its bar
                        if (selSoldiers.Contains(s)) UI.Tex(new Rect(p.x - 6, p.y - 22, 12, 12), UI.Diamond, Color.white);
                        // the bar turns red at 40% or below: Hp 0.5 draws green, Hp 0.4 draws red
                        UI.Bar(new Rect(p.x - 18, p.y - 8, 36, 6), s.Hp, s.Hp > 0.4f ? UI.FillGreen : UI.FillRed); 
                    } 
                }
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Military.Hostile(c)) continue;
                // only hostiles within 90 m of Focus on the ground plane count; height is zeroed,
                // so an offset of (60, 30, 70) measures about 92.2 m and is skipped
                Vector3 off = c.transform.position - Focus;
                off.y = 0;
                if (off.magnitude > 90f) continue;
                float hp = c.GetHealthPercentage();
                // anything under 0.999 counts as wounded, which allows for float rounding just
                // below full; being the order target or the fight target of any soldier counts as
                // hurt too
                bool hurt = hp < 0.999f || Soldier.All.Any(s => s != null && (s.OrderTarget == c || s.Target == c));
                if (!hurt) 
                { 
                    // an exception from the AI query just leaves hurt false, and a character
                    // without a BaseAI stays unhurt as well
                    try 
                    { 
                        BaseAI ba = c.GetBaseAI(); 
                        hurt = ba != null && (ba.IsAlerted() || ba.HaveTarget()); 
                    } 
                    catch { } 
                }
                if (!hurt) 
                    continue;
                // the enemy bar floats 0.4 m above the character's height
                if (!ToScreen(cam, c.transform.position + Vector3.up * (c.GetHeight() + .4f), out Vector2 p)) continue;
                UI.Bar(new Rect(p.x - 22, p.y - 8, 44, 6), hp, UI.FillRed);
                // the name sits 18 px above the bar, in a 120 px box centred on the point
                UI.Text(new Rect(p.x - 60, p.y - 26, 120, 16), "<size=11>" + Military.NameOf(c) + "</size>", UI.TinyC);
            }
        }

        // ---------- own controls ----------
        void WorldPlate(Camera cam, Vector3 world, string line1, string line2 = null)
        {
            // the plate fits the wider line plus 28 px of padding and is 28 px tall for one line
            // or 44 for two; its bottom edge sits on the screen point, so a 100 px first line and
            // a 130 px second line make it 158 px wide
            if (!ToScreen(cam, world, out Vector2 s)) return;
            Vector2 a = UI.Small.CalcSize(new GUIContent(line1));
            Vector2 b = line2 != null ? UI.Tiny.CalcSize(new GUIContent(line2)) : Vector2.zero;
            float w = Mathf.Max(a.x, b.x) + 28, h = line2 != null ? 44 : 28;
            Rect l = new Rect(s.x - w / 2, s.y - h, w, h);
            UI.PlateBox(l);
            UI.Text(new Rect(l.x, l.y + 3, w, 22), line1, UI.SmallC);
            if (line2 != null) UI.Text(new Rect(l.x, l.y + 23, w, 17), line2, UI.TinyC);
        }

        // a badge with an exclamation point, its warning on the tip
        void WorldBadge(Camera cam, Vector3 world, string problem)
        {
            if (!ToScreen(cam, world, out Vector2 s)) return;
            Rect r = new Rect(s.x - 15, s.y - 30, 30, 30);
            // the badge texture is drawn only when UI.Repaint holds, while the text and the hover
            // check run on every pass
            if (UI.Repaint) GUI.DrawTexture(r, UI.Badge);
            UI.Text(r, "<b>!</b>", UI.TxtC);
            // hovering sets the shared tip field to the problem in red
            if (UI.Hover(r)) tip = "<color=#ff7a62>" + problem + "</color>";
        }

        // how far along a build, or an upgrade, has got
        void WorldProgress(Camera cam, Vector3 world, string name, float f)
        {
            if (!ToScreen(cam, world, out Vector2 s)) return;
            // a fixed 160 by 40 plate above the point; the bar is inset 10 px on each side and f
            // is the fraction handed to UI.Bar
            Rect l = new Rect(s.x - 80, s.y - 40, 160, 40);
            UI.PlateBox(l);
            UI.Text(new Rect(l.x, l.y + 3, l.width, 18), "<size=12>" + name + "</size>", UI.SmallC);
            UI.Bar(new Rect(l.x + 10, l.y + 24, l.width - 20, 10), f);
        }

        static bool Ctrl { get { return In.Held(Key.LeftCtrl) || In.Held(Key.RightCtrl); } }

        // ---------- remote control ----------
        // Entry points for driving the editor from outside, through the same copy, paste and build paths the keys use.
        public string RemoteCopyArea(Rect r)
        {
            // EnterCopyArea is called here to refill areaCenters with one centre per group; its
            // toast and the reset of areaStarted come along with it
            EnterCopyArea();
            // a rect's y holds world z, so each centre is tested as (x, z); passing r as the area
            // makes the whole rectangle count and takes roads without padding
            CopyBuildings(areaCenters.Where(kv => kv.Key != null && kv.Key.Valid && r.Contains(new Vector2(kv.Value.x, kv.Value.z))).Select(kv => kv.Key).ToList(),
                          true, false, r);
            // clip stays null when CopyBuildings gave up
            return clip == null ? "nothing" : Describe(clip);
        }

        /// <summary>Copy, or move, one building and start placing it.</summary>
        public string RemoteCopy(AnnoBuilding b, bool move)
        { if (b == null) return "no building"; CopyBuildings(new List<AnnoBuilding>{ b }, false, move); return clip == null ? "nothing" : Describe(clip); }

        /// <summary>The nearest building within max metres of a point, measured on the ground.</summary>
        public static AnnoBuilding NearestBuilding(Vector3 p, float max)
        {
            // bd starts at max, so only a building closer than max can win, and null comes back
            // when none does
            AnnoBuilding best = null; float bd = max;
            HashSet<int> seen = new HashSet<int>();
            foreach (AnnoBuilding b in AnnoBuilding.All)
            {
                if (b == null || !b.Valid) continue;
                // Group 0 means ungrouped and is always measured; for a group only the first
                // member met is measured, through its Primary
                if (b.Group == 0 || seen.Add(b.Group))                   // one entry per group
                {
                    AnnoBuilding m = Primary(b);
                    // the centre's height is dropped so the distance is flat
                    HouseGen.CenterOf(m, out Vector3 c, out _); c.y = 0;
                    float d = (c - new Vector3(p.x, 0, p.z)).magnitude;    // distance on the ground plane
                    if (d < bd) { bd = d; best = m; }
                }
            }
            return best;
        }

        /// <summary>
        /// while remotePivot is set, UpdatePaste uses it in place of the mouse; EndPaste clears it
        /// </summary>
        public void RemotePreview(Vector3 p, float y) { remotePivot = p; pasteYaw = y; }

        public string RemotePaste(Vector3 p, float y)
        {
            if (clip == null) return "no clip";
            // The clip is kept in pasted so the description still works if DoPaste ends the paste and
            // clears clip.
            pastePivot = clip.OnRoadGrid ? Roads.Snap(p) : p; pasteYaw = y; pasteLastYaw = y; Clip pasted = clip; DoPaste();
            // pasteBlocked is read after DoPaste has run
            return "pasted " + Describe(pasted) + " blocked=" + pasteBlocked;
        }
        /// <summary>
        /// ends whatever tool is active, a paste included
        /// </summary>
        public void RemoteEndTool() => SetTool(Tool.None);

        /// <summary>Builds a building of the given type at a point and yaw, from the chosen import plan or a
        /// generated one. Coastal buildings find their own heading and dock; blocked ground or a neighbour's
        /// claim stops the build.</summary>
        public string RemoteBuild(BType t, Vector3 p, float yaw, int index = 0)
        {
            // an unknown type returns at once with nothing built
            BDef d = Defs.Get(t);
            if (d == null) return "no such building";
            List<Imports.Choice> ch = Imports.Choices(d, Ages.ForBuilding(d));
            // the index is clamped, so 5 with three choices takes the last one and a negative
            // index takes the first; with no import plans a plan is generated with the fixed seed
            // 12345
            Blueprint bp = ch.Count > 0 ? ch[Mathf.Clamp(index, 0, ch.Count - 1)].Plan : HouseGen.Make(d, 12345);
            Quaternion rot = Quaternion.Euler(0, yaw, 0);
            float jettyLen = 0;
            if (d.Coastal)
            {
                // On the coast the found heading replaces the yaw passed in, and jettyLen is kept for
                // the dock.
                if (!Coast.Find(p, bp, d, false, out float foundYaw, out jettyLen, out string miss)) return "coast: " + miss;
                // Coast.Find failing returns its reason and builds nothing
                rot = Quaternion.Euler(0, foundYaw, 0);
            }
            // x and z stay as passed; only the height is worked out, from the coast or from the
            // ground under the plan
            Vector3 c = new Vector3(p.x, d.Coastal ? Coast.Height(p, rot, bp) : HouseGen.TargetHeight(p, rot, bp), p.z);
            // blocking and closeness are checked on the plan before the dock is added, so the
            // jetty itself is not tested
            if (Blocked(bp, c, rot)) return "blocked";
            // the closeness radius is the larger of half-width and half-depth
            string near = Diplo.TooClose(c, Mathf.Max(bp.HalfW, bp.HalfD));
            if (near != null) return "too close to " + near;
            if (d.Coastal) bp = Coast.WithDock(bp, d, jettyLen);
            // the build runs as a coroutine, so this returns before any part is placed
            StartCoroutine(HouseGen.Build(bp, c, rot, d.Name, d));
            if (d.Coastal) Plugin.Log("[Kueste] " + d.Name + " yaw " + rot.eulerAngles.y.ToString("F0") + " Steg " + jettyLen + " m, Hoehe " + c.y.ToString("F1"));
            // the label repeats the same clamp used to pick the plan
            return "building " + d.Name + " (" + bp.Parts.Count + " parts, " + (ch.Count > 0 ? ch[Mathf.Clamp(index, 0, ch.Count - 1)].Label : "generated") + ", " + ch.Count + " choices)";
        }

        public string RemoteUpgradeAll()
        {
            // Primary and Distinct count each grouped house once
            List<AnnoBuilding> hs = AnnoBuilding.All.Where(b => b != null && b.Valid && b.Def.IsHouse).Select(Primary).Distinct().ToList();
            // readiness is counted before UpgradeAll runs, so n reflects the houses as they were
            int n = hs.Count(ReadyToUpgrade);
            UpgradeAll(hs);
            return hs.Count + " houses, " + n + " ready";
        }

        void BuildHotkeys()
        {
            // while pasting or marking an area these keys are ignored, so C and V cannot restart a
            // copy mid-tool
            if (tool == Tool.Paste || tool == Tool.CopyArea) return;
            if (Ctrl && In.Pressed(Key.C))
            {
                // a selection copies as a whole, roads and all; with nothing selected a box on the ground lifts the area
                if (selBuildings.Count > 0) CopyBuildings(selBuildings, true, false);
                else SetTool(Tool.CopyArea);
                return;
            }
            if (Ctrl && In.Pressed(Key.V))
            {
                // lastClip outlives the paste, so Ctrl+V places the last copy again; moves never
                // set it
                if (lastClip != null) StartPaste(lastClip);
                else Toast("Nothing copied yet");
                return;
            }
            // with Ctrl held but neither C nor V pressed, the plain C and V keys are left alone
            if (Ctrl) return;
            // C copies and V moves the building under the cursor, or the single selected one, or the whole selection
            AnnoBuilding target = hoverBuilding ?? (selBuildings.Count == 1 ? selBuildings[0] : null);
            // C works with no tool or while placing; a single target cancels the placement first,
            // while a copy of the whole selection does not
            if (In.Pressed(Key.C) && (tool == Tool.None || tool == Tool.Place))
            {
                if (target != null) { CancelPlacement(); CopyBuildings(new List<AnnoBuilding> { target }, false, false); }
                else if (selBuildings.Count > 1) CopyBuildings(selBuildings, true, false);
            }
            // V starts a move only when no tool is active
            if (In.Pressed(Key.V) && tool == Tool.None)
            {
                if (selBuildings.Count > 1) CopyBuildings(selBuildings, false, true);
                else if (target != null) CopyBuildings(new List<AnnoBuilding> { target }, false, true);
            }
        }

        /// <summary>Captures buildings into a clip and starts placing it. With roads, the road tiles within
        /// their bounds come along too. Move keeps the originals as the source instead of making a copy.</summary>
        public void CopyBuildings(IEnumerable<AnnoBuilding> src, bool withRoads, bool move, Rect? area = null)
        {
            // Primary and Distinct collapse a group to its primary, so a group is captured once
            List<AnnoBuilding> chosen = src.Where(b => b != null && b.Valid).Select(Primary).Distinct().ToList();
            // with an area and roads an empty list still goes on, since road tiles alone can fill
            // the clip
            if (chosen.Count == 0 && (area == null || !withRoads)) { Toast("Nothing to copy"); return; }
            Clip c = new Clip { Move = move };
            List<KeyValuePair<AnnoBuilding, KeyValuePair<Blueprint, Vector4>>> got = new List<KeyValuePair<AnnoBuilding, KeyValuePair<Blueprint, Vector4>>>();
            // the bounds start inverted so the first building sets them; if none does and there is
            // no area, x0 stays above x1
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (AnnoBuilding b in chosen)
            {
                Blueprint bp;
                Vector3 at; float atYaw;
                // a capture that throws is logged and that building skipped
                try { bp = HouseGen.Capture(b, move, out at, out atYaw); }
                catch (Exception e) { Plugin.Warn("Copy: " + e.Message); continue; }
                // a copied workplace at its top level takes the first import plan for its age
                if (!move && Levels.Upgradeable(b.Def) && Levels.Of(b) >= Levels.Max)
                { List<Imports.Choice> choices = Imports.Choices(b.Def, Ages.ForBuilding(b.Def)); if (choices.Count > 0) bp = choices[0].Plan; }
                // an empty plan adds nothing and leaves the bounds alone
                if (bp.Parts.Count == 0) continue;
                // HalfW 4, HalfD 6 and a crop with FieldSize 5 give r = 6 + 6 = 12 m
                float r = Mathf.Max(bp.HalfW, bp.HalfD) + (b.Def.Crop != null ? b.Def.FieldSize + 1f : 0f);   // a field runs out to every side
                x0 = Mathf.Min(x0, at.x - r); x1 = Mathf.Max(x1, at.x + r);
                z0 = Mathf.Min(z0, at.z - r); z1 = Mathf.Max(z1, at.z + r);
                got.Add(new KeyValuePair<AnnoBuilding, KeyValuePair<Blueprint, Vector4>>(b, new KeyValuePair<Blueprint, Vector4>(bp, new Vector4(at.x, at.y, at.z, atYaw))));
            }
            // the rect's y values are world z here too
            if (area != null)                                    // the chosen area counts in full, empty ground too
            {
                Rect ar = area.Value;
                x0 = Mathf.Min(x0, ar.xMin); x1 = Mathf.Max(x1, ar.xMax);
                z0 = Mathf.Min(z0, ar.yMin); z1 = Mathf.Max(z1, ar.yMax);
            }
            // with an area this never trips, since the area always sets the bounds
            if (x0 > x1) { Toast("Nothing to copy"); return; }   // every chosen building held no pieces
            c.OnRoadGrid = withRoads || got.Count > 1;           // roads, or more than one building
            Vector3 co = new Vector3((x0 + x1) / 2, 0, (z0 + z1) / 2);   // the layout's own middle
            // a lone building without roads pivots on its own centre, so it lands right under the
            // cursor
            if (got.Count == 1 && !withRoads) co = new Vector3(got[0].Value.Value.x, 0, got[0].Value.Value.z);  // one building: its middle
            // if Roads.Cell were 4, a middle at x 10.3 gives pcx 3 and a pivot at x 12, so offsets
            // and road cells keep whole-cell positions
            int pcx = Mathf.RoundToInt((co.x) / Roads.Cell), pcz = Mathf.RoundToInt((co.z) / Roads.Cell);   // whole cells, so pasting keeps them
            Vector3 pivot = c.OnRoadGrid ? new Vector3(pcx * Roads.Cell, 0, pcz * Roads.Cell) : co;

            foreach (var kv in got)
            {
                AnnoBuilding b = kv.Key; Blueprint bp = kv.Value.Key; Vector4 at = kv.Value.Value;
                // the free flag is read from the building's ZDO, false when unset
                bool free = b.NV.GetZDO().GetBool("anno_free", false);
                if (!move)                                       // a copy gets materials the wanted age offers; without them skip it
                {
                    Ages.Result ar = Ages.Adapt(bp, Ages.ForBuilding(b.Def));
                    // a copy whose materials no age can supply is dropped with a toast, while the
                    // rest of the clip goes on
                    if (ar.Plan == null) { Toast(b.Def.Name + " needs " + Ages.Name(Ages.MinAge(bp)) + " materials – skipped"); continue; }
                    bp = ar.Plan;
                }
                // offsets keep x and z only; the height is found again at paste time in
                // PasteCenter; a move carries no cost and keeps the original as Source
                c.Items.Add(new ClipItem
                {
                    Def = b.Def, Plan = bp,
                    Off = new Vector3(at.x - pivot.x, 0, at.z - pivot.z),
                    Yaw = at.w, Free = free, Cost = move ? new Dictionary<string, int>() : HouseGen.PlanCost(b.Def, free, bp),
                    Source = move ? b : null,                    // the original, when moving
                    Group = b.Group, SrcCenter = new Vector3(at.x, at.y, at.z), SrcYaw = at.w
                });
            }
            // roads are only copied, never moved
            if (withRoads && !move)                              // roads are only copied, never moved
            {
                float roadPad = area != null ? 0f : 3f;           // without an area, roads just outside the buildings come along
                // road cells are stored relative to the pivot cell (pcx, pcz)
                foreach (var rc in Roads.CellsIn(x0 - roadPad, x1 + roadPad, z0 - roadPad, z1 + roadPad))
                    c.Roads.Add(new KeyValuePair<Vector2Int, int>(new Vector2Int(rc.Key.x - pcx, rc.Key.y - pcz), rc.Value));
            }
            // everything may have been skipped for its age, leaving nothing to place
            if (c.Items.Count == 0 && c.Roads.Count == 0) { Toast("Nothing to copy"); return; }
            c.Name = c.Items.Count == 1 && c.Roads.Count == 0 ? c.Items[0].Def.Name : c.Items.Count + " buildings";
            // only copies become lastClip, so Ctrl+V never repeats a move
            if (!move) lastClip = c;
            ClearSelection();                                    // the selection is dropped once placing starts
            // the toast comes after StartPaste so it follows the paste setup
            StartPaste(c);
            Toast(move ? "Move: pick a new spot (R rotate, right click cancel)" : "Copied " + Describe(c) + "  ·  click to place, R rotate");
        }

        static string Describe(Clip c)
        {
            // one item shows its name, more show a count, and road tiles are added on when there
            // are any
            string s = c.Items.Count == 1 ? c.Items[0].Def.Name : c.Items.Count + " buildings";
            if (c.Roads.Count > 0) s += " + " + c.Roads.Count + " road tiles";
            return s;
        }

        /// <summary>Two clicks mark a rectangle of ground to copy everything in it, roads and all.</summary>
        void EnterCopyArea()
        {
            // starts with no first corner and empty hits and centres
            areaStarted = false;
            areaHits.Clear();
            areaCenters.Clear();
            HashSet<int> grouped = new HashSet<int>();
            foreach (AnnoBuilding b in AnnoBuilding.All)
            {
                if (b == null || !b.Valid) continue;
                AnnoBuilding prim = Primary(b);
                // one centre per group, so a grouped building is counted once in the area
                if (prim.Group != 0 && !grouped.Add(prim.Group)) continue;
                HouseGen.CenterOf(prim, out Vector3 c, out _);
                areaCenters.Add(new KeyValuePair<AnnoBuilding, Vector3>(prim, c));
            }
            Toast("Copy area: click two corners (right click to stop)");
        }

        void UpdateCopyArea()
        {
            // right click or Escape steps back: with a first corner set it drops that corner,
            // otherwise it leaves the tool
            if (In.RightDown || In.Pressed(Key.Escape))
            {
                if (areaStarted) { areaStarted = false; areaHits.Clear(); Roads.HidePreview(); }
                else SetTool(Tool.None);
                return;
            }
            // with no ground under the mouse nothing happens this frame
            if (!MouseGround(out Vector3 mouse)) return;
            mouse = Roads.Snap(mouse);
            GridOverlay.Show(mouse);
            if (!areaStarted)
            {
                Roads.Preview(new List<Vector3> { mouse }, true, true);
                hoverText = "Copy area: click the first corner";
                if (In.LeftDown && !MouseOverUI()) { areaStart = mouse; areaStarted = true; }
                return;
            }
            // the rectangle runs between the two snapped corners grown by 1 m on each side, so
            // corners at x 8 and 20 cover 7 to 21 and centres or cells on the edge fall inside
            Rect r = Rect.MinMaxRect(Mathf.Min(areaStart.x, mouse.x) - 1, Mathf.Min(areaStart.z, mouse.z) - 1,
                                     Mathf.Max(areaStart.x, mouse.x) + 1, Mathf.Max(areaStart.z, mouse.z) + 1);
            // hits are rebuilt every frame from the cached centres
            areaHits.Clear();
            foreach (var kv in areaCenters)
            {
                if (kv.Key == null || !kv.Key.Valid || !r.Contains(new Vector2(kv.Value.x, kv.Value.z))) continue;
                areaHits.Add(kv.Key);
            }
            int tiles = Roads.CellsIn(r.xMin, r.xMax, r.yMin, r.yMax).Count;
            Roads.Preview(new List<Vector3> { areaStart, mouse }, true, areaHits.Count + tiles > 0);
            hoverText = "Copy area: " + areaHits.Count + " buildings, " + tiles + " road tiles  ·  click the second corner";
            if (In.LeftDown && !MouseOverUI())
            {
                // the hits are copied out before they are cleared
                List<AnnoBuilding> got = areaHits.ToList();
                areaStarted = false; areaHits.Clear(); Roads.HidePreview();
                if (got.Count + tiles == 0) { Toast("Nothing in this area"); return; }
                // passing r as the area makes empty ground count and the roads come without
                // padding
                CopyBuildings(got, true, false, r);
            }
        }

        void StartPaste(Clip c)
        {
            // the tool is set to Paste only after the ghost is built, since BuildPasteGhost reads
            // clip
            SetTool(Tool.None);
            CancelPlacement();
            clip = c;
            pasteYaw = 0;
            // moveGroups holds the non-zero groups of moved items, and is null for a copy
            moveGroups = c.Move ? new HashSet<int>(c.Items.Where(i => i.Group != 0).Select(i => i.Group)) : null;
            BuildPasteGhost();
            tool = Tool.Paste;
        }
        void EndPaste()
        {
            if (pasteGhost) Destroy(pasteGhost);
            pasteGhost = null; pasteItemGhosts.Clear(); pasteItemBlocked.Clear(); pasteRoadGhosts.Clear();
            // an infinite pivot and a NaN yaw make the next check always see a change, since NaN
            // never equals pasteYaw
            pastePivot = Vector3.positiveInfinity; pasteLastYaw = float.NaN;
            clip = null; moveGroups = null; remotePivot = null;
        }

        static Material GhostMat(Color c)
        {
            // the base material is made once and kept in the static ghostMat; each call returns a
            // new copy in the given colour, or null when the shader is not found
            if (!ghostMat)
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh != null) ghostMat = new Material(sh);
            }
            return !ghostMat ? null : new Material(ghostMat) { color = c };
        }

        void BuildPasteGhost()
        {
            if (pasteGhost) Destroy(pasteGhost);
            pasteItemGhosts.Clear(); pasteItemBlocked.Clear(); pasteRoadGhosts.Clear();
            pasteGhost = new GameObject("AnnoPasteGhost");
            // clips of more than 2500 parts get the lighter ghost
            bool big = clip.Parts > 2500;                    // clips of more than 2500 parts get the lighter ghost
            foreach (ClipItem it in clip.Items)
            {
                GameObject g = HouseGen.MakeGhost(it.Plan, big);
                g.transform.SetParent(pasteGhost.transform, false);
                if (it.Def.Crop != null) AddFieldGhost(g, it.Plan, it.Def.FieldSize);   // field out to any side
                // pasteItemGhosts and pasteItemBlocked stay index-aligned with clip.Items
                pasteItemGhosts.Add(g); pasteItemBlocked.Add(false);
            }
            Material m = GhostMat(new Color(0.95f, 0.78f, 0.38f, 0.42f));
            foreach (var rc in clip.Roads)
            {
                // road ghosts are cubes without colliders, one per road cell in clip.Roads; their
                // position is set when the ghost is placed
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(g.GetComponent<Collider>());
                g.transform.SetParent(pasteGhost.transform, false);
                g.transform.localScale = new Vector3(1.88f, 1.88f, 1f);
                Renderer r = g.GetComponent<Renderer>();
                if (m) r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pasteRoadGhosts.Add(g);
            }
            // forces the next UpdatePaste to place the fresh ghost
            pastePivot = Vector3.positiveInfinity; pasteLastYaw = float.NaN;
        }

        static void Tint(GameObject g, bool bad)
        {
            // Renderer.materials hands back per-renderer instances, so tinting one ghost leaves
            // the shared materials alone
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.materials)
                    if (m.HasProperty("_Color"))
                    {
                        // blocked parts go red and others white, both at alpha 0.55
                        m.color = bad ? new Color(1f, 0.35f, 0.3f, 0.55f) : new Color(1f, 1f, 1f, 0.55f);
                    }
        }

        void UpdatePaste()
        {
            // a paste that lost its clip drops back to no tool
            if (clip == null) { SetTool(Tool.None); return; }
            if (In.RightDown || In.Pressed(Key.Escape)) { SetTool(Tool.None); return; }
            // R turns in 90° steps, wrapping 270 back to 0
            if (In.Pressed(Key.R)) pasteYaw = (pasteYaw + 90) % 360;
            Vector3 mouse;
            // remotePivot overrides the mouse; without it and with no ground under the cursor the
            // ghost is hidden
            if (remotePivot != null) mouse = remotePivot.Value;
            else if (!MouseGround(out mouse)) { if (pasteGhost) pasteGhost.SetActive(false); return; }
            if (pasteGhost) pasteGhost.SetActive(true);
            // grid clips snap to road cells, and other clips use Snap
            mouse = clip.OnRoadGrid ? Roads.Snap(mouse) : Snap(mouse);
            if (clip.OnRoadGrid) GridOverlay.Show(mouse);
            // unscaled time keeps the 0.4 s recheck running whatever the time scale
            pasteRecheck -= Time.unscaledDeltaTime;              // the ghost is placed again when the pivot or the turn moves, and now and then
            // A squared distance of 1e-4 is a move of 1 cm.
            if ((mouse - pastePivot).sqrMagnitude > 1e-4f || pasteYaw != pasteLastYaw || pasteRecheck <= 0)
            {
                // the recheck restarts on every placement
                pasteRecheck = 0.4f;
                pastePivot = mouse; pasteLastYaw = pasteYaw;
                PlacePasteGhost();
            }
            // a single workplace being pasted shows its working range
            if (clip.Items.Count == 1 && clip.Items[0].Def.Job != Job.None && clip.Items[0].Def.Job != Job.Station && clip.Items[0].Def.Job != Job.Farm)
            {
                var it = clip.Items[0];
                // the range is shown around the item's pasted centre
                ShowRange(PasteCenter(it), it.Def.Job, true);
            }
            if (In.LeftDown && !MouseOverUI())
            {
                // closeness is checked at the pivot with a 10 m radius before anything is pasted
                string near = Diplo.TooClose(mouse, 10);
                if (near != null) { Toast("Too close to " + near + " – keep 60 m away (or form an alliance)"); return; }
                DoPaste();
            }
        }

        Vector3 PasteCenter(ClipItem it)
        {
            // the offset turns with pasteYaw around the pivot, so Off (4, 0, 0) at 90° lands at
            // (0, 0, -4) from it
            Vector3 c = pastePivot + Quaternion.Euler(0, pasteYaw, 0) * it.Off;
            // the height comes from the ground under the turned position, not from the source
            // building
            c.y = Util.Ground(c);
            return c;
        }
    }
}
