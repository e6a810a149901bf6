/*
 * Drives a free top-down city view over the settlement, and runs the world simulation every frame
 * whether the view is on or not. Update first ticks the simulation and the forced-day check. Only
 * while the view is on and no text box has focus does it go on to hotkeys, camera motion, hover
 * and a per-tool dispatch to one Update method. Camera state lives in static fields, so the Remote
 * entry points and ApplyCamera, which runs after the game has placed its camera, can share it
 * without an instance. SetActive switches ghost mode, HUD, weather and focus; SetTool tears down
 * the previous tool's previews before switching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    /// <summary>
    /// The city view: a free camera over the settlement with placement tools. The player
    /// character is carried along under the camera while the view is on.
    /// </summary>
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Changed only through SetActive, so ghost mode, HUD and weather stay in step with it.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// Smoothed ground point the camera orbits; it eases toward focusTarget in
        /// UpdateCameraControls.
        /// </summary>
        public static Vector3 Focus;

        /// <summary>
        /// Where keys, remote calls and the player-distance clamp move the focus to; Focus trails
        /// behind it.
        /// </summary>
        static Vector3 focusTarget;
        static float yaw;
        // How close the camera may push in.
        const float MinDist = 15f;
        /// <summary>
        /// Upper zoom bound, and the far end of the zoom range that scales pan speed and pitch.
        /// </summary>
        const float MaxDist = 380f;

        // The active tool; only one at a time.
        enum Tool { None, Place, Road, Demolish, Paste, CopyArea, Wall }
        /// <summary>
        /// Normally changed through SetTool so the old tool's previews are removed; Select, NewPlan
        /// and CancelPlacement also assign it directly.
        /// </summary>
        Tool tool = Tool.None;

        // What is being built.
        BDef selected;
        /// <summary>
        /// Degrees. R adds 90 with the grid on or 45 with it off, and turning the grid on snaps it
        /// with Mathf.Round. Example: 135 becomes 180, while 45 becomes 0 because halves round to
        /// even.
        /// </summary>
        float placeYaw;

        /// <summary>
        /// Preview of the current plan; replaced on each NewPlan and destroyed on cancel.
        /// </summary>
        GameObject ghost;
        Blueprint plan;
        string planName;
        /// <summary>
        /// Index into the list from Imports.Choices; -1 after Select so the first NewPlan picks at
        /// random.
        /// </summary>
        int variant;
        /// <summary>
        /// Recomputed every placement frame; it includes the fog case.
        /// </summary>
        bool blocked;
        bool fogBlocked;
        Vector3 placePoint;

        /// <summary>
        /// Cleared each frame unless no tool is active and the mouse is off the UI.
        /// </summary>
        AnnoBuilding hoverBuilding;
        Roads.RDef road;
        /// <summary>
        /// Reset whenever SetTool leaves or re-enters the road tool.
        /// </summary>
        bool roadStarted;
        Vector3 roadStart;

        bool dragging;
        Vector2 dragStart;
        string hoverText;
        bool initDone;

        public static AnnoMode Instance;
        Rect panelRect;
        /// <summary>
        /// Counts down in unscaled seconds so KeepDay works once per real second.
        /// </summary>
        static float dayTimer;
        // Cached settlement centre, refreshed every few seconds.
        static float anchorT;
        /// <summary>
        /// Result of the last anchor refresh; false when no valid building existed.
        /// </summary>
        static bool anchorOk;
        /// <summary>
        /// Static, so the flat-terrain tip appears once per run, not once per activation.
        /// </summary>
        static bool flatTipShown;
        /// <summary>
        /// Name of a foreign settlement, shown only when nothing of our own is hovered and no tool
        /// is active.
        /// </summary>
        static string foreignHover;
        static LineRenderer orderRing;
        /// <summary>
        /// Time.time after which Update hides orderRing.
        /// </summary>
        static float orderUntil;

        // Sub-menu currently shown under the tools.
        string tab;
        bool storageOpen;
        Vector2 bpScroll;

        // Tooltip state.
        string tip;
        BDef tipDef;
        Rect tipAnchor;

        // Top edge of the tool tray.
        float trayTop;
        // True while a text box of our own has the keyboard, so the hotkeys do not fire.
        static bool uiTyping;

        // Label styles that wrap their text.
        static GUIStyle wrapC, wrapL;

        Rect mapRect;

        /// <summary>
        /// The most recently woken instance becomes the one the static code reaches.
        /// </summary>
        void Awake() => Instance = this;

        Clip clip, lastClip;
        float pasteYaw;
        GameObject pasteGhost;
        float pasteRecheck;
        int pasteBlocked;
        HashSet<int> moveGroups;
        Vector3? remotePivot;

        bool areaStarted;
        Vector3 areaStart;

        static Material ghostMat;
        static LineRenderer ring;
        bool ringWanted;
        float rangeT;
        int rangeCount;
        bool merchantOpen;
        int selShip;

        float coastLen;
        string coastWhy;
        float coastYaw;
        GameObject dockGhost;

        Walls.WDef wallDef;
        bool wallStarted;
        Vector3 wallStart;
        LineRenderer wallLine;

        bool mapOpen;
        bool researchOpen;
        int siteOpen;
        int siteTab;
        ZDO scoutTargeting;
        bool mapDrag;
        Vector2 mapDragFrom, mapDragCenter;
        // Map open animation.
        float zoomT0;
        Vector2 centerFrom, centerTo;
        bool centerMove;
        int researchRow;

        public static float CamDist => dist;

        public void RemoteSetActive(bool on)
        {
            // Ignored outside a game or when already in that state, so SetActive's side effects do
            // not rerun: focus reset, zoom reset and toasts.
            if (InGame && on != Active) SetActive(on);
        }

        public static void RemoteCamera(Vector3 p, float d, float y)
        {
            // Both focus and target are set, so the camera jumps without easing.
            focusTarget = p;
            Focus = p;
            // A non-positive distance leaves the zoom unchanged. The lower clamp is 4, not
            // MinDist, so remote calls may go closer than the wheel can.
            if (d > 0f) distTarget = dist = Mathf.Clamp(d, 4f, MaxDist);
            // NaN means keep the current yaw.
            if (!float.IsNaN(y)) yaw = y;
        }

        public static float CamYaw => yaw;

        public static void RemoteTeleport(Vector3 p)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            // Height comes from the world generator when present; otherwise the given y is used.
            // It is raised to at least 30, then 1.5 is added. Example: ground 12 gives y 31.5.
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
            var to = new Vector3(p.x, Mathf.Max(ground, 30f) + 1.5f, p.z);
            // If the game teleport throws, the player is moved directly instead.
            try { pl.TeleportTo(to, pl.transform.rotation, true); }
            catch { MovePlayer(pl, to); }
            focusTarget = Focus = to;
        }

        public void RemotePlaceYaw(float y) => placeYaw = y;

        public void RemoteTab(string t)
        {
            // An empty string or "none" closes the sub-menu.
            tab = string.IsNullOrEmpty(t) || t == "none" ? null : t;
        }

        public void RemoteSelect(AnnoBuilding b)
        {
            ClearSelection();
            // The selection is replaced by exactly one building, or left empty for null.
            if (b != null) selBuildings.Add(Primary(b));
        }

        /// <summary>
        /// Every game singleton the view relies on must exist; Update bails out otherwise.
        /// </summary>
        bool InGame => Player.m_localPlayer != null && ZNetScene.instance != null && GameCamera.instance != null;

        void Update()
        {
            // Leaving the game turns the view off, so HUD and ghost mode are restored.
            if (!InGame)
            {
                if (Active) SetActive(false);
                return;
            }

            // One-time setup on the first in-game frame. The flag is per instance, so a new
            // AnnoMode runs it again.
            if (!initDone)
            {
                initDone = true;
                PieceInfo.Dump();
                Imports.Reload();
                StarterKit();
            }

            // These ticks run before the typing and Active checks, so the simulation never pauses
            // for chat or for the normal view.
            AnnoLook.Tick();
            Colony.Update(Time.deltaTime);
            WorldTick(Time.deltaTime);
            PlayerWorker.Tick(Time.deltaTime);
            KeepDay();

            // Hotkeys are ignored while typing, and everything below only while the city view is on.
            if (TypingSomewhere() || uiTyping) return;
            // The toggle key is read before the Active check, so it also turns the view on.
            if (In.Pressed(Plugin.ToggleKey.Value)) SetActive(!Active);
            if (!Active) return;

            if (In.Pressed(Key.F9))
            {
                Miniature.Enabled = !Miniature.Enabled;
                Plugin.MiniOn.Value = Miniature.Enabled;
                Toast(Miniature.Enabled ? "Miniature look on" : "Miniature look off");
            }
            if (In.Pressed(Key.G))
            {
                Plugin.GridOn.Value = !Plugin.GridOn.Value;
                if (Plugin.GridOn.Value) placeYaw = Mathf.Round(placeYaw / 90f) * 90f;
                Toast(Plugin.GridOn.Value ? "Grid on" : "Grid off");
            }
            if (In.Pressed(Key.Delete))
            {
                // Delete removes the selection if one exists; otherwise it toggles the demolish
                // tool.
                if (selBuildings.Count > 0) DemolishSelected();
                else SetTool(tool == Tool.Demolish ? Tool.None : Tool.Demolish);
            }
            // Reapplied every frame while the view is on.
            if (Plugin.HideHud.Value) SetHud(false);

            WorldHotkeys();
            UpdateCameraControls();
            AnnoMap.Tick(Focus, yaw);

            hoverText = null;
            // Hover only counts with no tool active and the mouse off our UI.
            hoverBuilding = tool == Tool.None && !MouseOverUI()
                ? BuildingUnderMouse()
                : null;
            // With nothing of our own under the mouse, a foreign settlement's name is shown.
            if (hoverBuilding == null && foreignHover != null && tool == Tool.None)
                hoverText = foreignHover;
            if (tool == Tool.None && !MouseOverUI()) ShipHover();

            BuildHotkeys();

            // Exactly one tool update runs per frame; with no tool, clicks go to selection.
            switch (tool)
            {
                case Tool.Place: UpdatePlacement(); break;
                case Tool.Road: UpdateRoad(); break;
                case Tool.Demolish: UpdateDemolish(); break;
                case Tool.Paste: UpdatePaste(); break;
                case Tool.CopyArea: UpdateCopyArea(); break;
                case Tool.Wall: UpdateWall(); break;
                default: UpdateSelection(); break;
            }

            // A single selected gatherer shows the area it works.
            if (tool == Tool.None && selBuildings.Count == 1 && IsGatherer(selBuildings[0].Def))
                ShowRange(selBuildings[0].transform.position, selBuildings[0].Def.Job, false);
            // Closes the range display for the frame, after any ShowRange calls above or in the
            // tool updates.
            EndFrameRange();

            // Hides the order marker once its display time has passed.
            if (orderRing != null && orderRing.gameObject.activeSelf && Time.time > orderUntil)
                orderRing.gameObject.SetActive(false);
        }

        /// <summary>The world simulation, run every frame whether or not the city view is on.
        /// Guarded, so one failing job is reported instead of breaking the frame.</summary>
        static void WorldTick(float dt)
        {
            // One try block covers every job, so a throw skips the jobs after it for that frame.
            try
            {
                FogLayer.Ensure();
                Peers.Tick(dt);
                AnnoWorld.Tick(dt);
                Fog.Tick(dt);
                Sites.Tick(dt);
                Sites.Deliveries(dt);
                Expeditions.Tick(dt);
                Ships.Tick(dt);
                ShipViews.Update();
                Events.Tick(dt);
                Scouts.Tick(dt);
                Perf.Tick(dt);
                Tech.Tick(dt);
            }
            catch (Exception e) { Plugin.Warn("Welt-Takt: " + e); }
        }

        /// <summary>Jobs that work an area around their building.</summary>
        static bool IsGatherer(BDef d)
            => d != null && (d.Job == Job.Holz || d.Job == Job.Stein
                || d.Job == Job.Sammeln || d.Job == Job.Jagd);

        // ---------------- a forced perpetual day ----------------

        /// <summary>While AlwaysDay is on, the time of day is held at the configured hour.
        /// Checked once a second.</summary>
        static void KeepDay()
        {
            // Unscaled time keeps the once-a-second cadence even when the game's time scale
            // changes.
            dayTimer -= Time.unscaledDeltaTime;
            // Without EnvMan the timer is not reset, so it is retried on the next frame.
            if (dayTimer > 0 || EnvMan.instance == null) return;
            dayTimer = 1f;
            if (!Plugin.AlwaysDay.Value) return;
            try
            {
                // Reflection sets the environment's private debug fields that pin the time of day.
                var et = Traverse.Create(EnvMan.instance);
                et.Field("m_debugTimeOfDay").SetValue(true);
                et.Field("m_debugTime").SetValue(Plugin.DayTime.Value);
            }
            catch { }
        }

        static bool TypingSomewhere()
        {
            try
            {
                // Any of console, chat or text input having focus counts as typing; an exception
                // counts as not typing.
                if (Console.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (TextInput.IsVisible()) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Stone axe, hammer, hoe and torch for a character that lacks them, and an
        /// axe equipped. Run once per session.</summary>
        static void StarterKit()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null) return;
            Inventory inv = p.GetInventory();

            foreach (var prefab in new[] { "AxeStone", "Hammer", "Hoe", "Torch" })
            {
                // A null name skips the item, as does already owning at least one.
                var want = Economy.SharedName(prefab);
                if (want == null || inv.CountItems(want, -1, true) > 0) continue;
                var prefabGo = ObjectDB.instance.GetItemPrefab(prefab);
                // A clone of the prefab's item data is used, so the prefab itself is unchanged.
                // The copy gets one item at full durability.
                var data = prefabGo.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = prefabGo;
                data.m_stack = 1;
                data.m_durability = data.GetMaxDurability();
                inv.AddItem(data);
            }

            try
            {
                // Equips the first item whose skill is axes, unless it is already the current
                // weapon.
                var axe = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_skillType == Skills.SkillType.Axes);
                if (axe != null && p.GetCurrentWeapon() != axe) p.EquipItem(axe, true);
            }
            catch { }
        }

        void SetActive(bool on)
        {
            Active = on;
            try
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.SetGhostMode(on);
            }
            catch { }
            // The HUD is shown when the view turns off, or when HideHud is off.
            SetHud(!on || !Plugin.HideHud.Value);
            try
            {
                if (EnvMan.instance != null && Plugin.ClearWeather.Value)
                    EnvMan.instance.SetForceEnvironment(on ? AnnoLook.EnsureEnv() : "");
            }
            catch { }
            if (on)
            {
                // Focus starts at the player, yaw matches the game camera, and zoom starts at 90
                // without easing.
                Focus = focusTarget = Player.m_localPlayer.transform.position;
                yaw = GameCamera.instance.transform.eulerAngles.y;
                dist = distTarget = 90f;
                Toast("City view  ·  WASD move, Q/E rotate, wheel zoom");
                if (!Flat.Active && !flatTipShown)
                {
                    flatTipShown = true;
                    Toast("Tip: this world has normal Valheim terrain. New worlds you create with the mod installed are flat, which makes building much easier.");
                }
            }
            else
            {
                // Leaving the view drops the tool and selection and restores the field of view
                // captured in ApplyCamera.
                SetTool(Tool.None);
                ClearSelection();
                var cam = Cam();
                if (cam != null && baseFov > 0) cam.fieldOfView = baseFov;
            }
        }

        static void SetHud(bool visible)
        {
            try
            {
                if (Hud.instance == null) return;
                // Hides the HUD's private root object found by reflection, so all HUD elements go
                // together.
                var root = Traverse.Create(Hud.instance).Field("m_rootObject").GetValue<GameObject>();
                if (root != null) root.SetActive(visible);
            }
            catch { }
        }

        void SetTool(Tool t)
        {
            // Place, Wall and Paste clean up only when switching away. Road and CopyArea clean up
            // even when re-selected, which restarts an unfinished drag.
            if (tool == Tool.Place && t != Tool.Place) CancelPlacement();
            if (tool == Tool.Road) { Roads.HidePreview(); roadStarted = false; }
            if (tool == Tool.Wall && t != Tool.Wall) { HideWallLine(); wallStarted = false; }
            if (tool == Tool.Paste && t != Tool.Paste) EndPaste();
            if (tool == Tool.CopyArea) { Roads.HidePreview(); areaStarted = false; areaHits.Clear(); }
            // The grid overlay is hidden on every switch; UpdatePlacement shows it again as
            // needed.
            GridOverlay.Hide();
            tool = t;
            if (t == Tool.Demolish)
                Toast("Demolish: click a building (right click to stop)");
            if (t == Tool.CopyArea) EnterCopyArea();
        }

        // ---------------- camera ----------------

        void UpdateCameraControls()
        {
            // Unscaled time keeps the camera moving even when the game's time scale is zero.
            float dt = Time.unscaledDeltaTime;

            // Yaw only, so movement stays horizontal whatever the pitch.
            Quaternion flat = Quaternion.Euler(0f, yaw, 0f);
            Vector3 move = Vector3.zero;
            if (In.Held(Key.W)) move += flat * Vector3.forward;
            if (In.Held(Key.S)) move += flat * Vector3.back;
            if (In.Held(Key.A)) move += flat * Vector3.left;
            if (In.Held(Key.D)) move += flat * Vector3.right;
            // Speed follows the zoom level, so the whole settlement is as quick to pass over
            // as one hut is up close; Left Shift gets it done faster still.
            float spd = Mathf.Lerp(16f, 160f, Mathf.InverseLerp(MinDist, MaxDist, dist));
            if (In.Held(Key.LeftShift)) spd *= 2.5f;
            // Normalizing keeps diagonals as fast as straight moves; with no key held, the vector
            // stays zero.
            focusTarget += move.normalized * spd * dt;

            if (In.Held(Key.Q)) yaw -= 100f * dt;
            if (In.Held(Key.E)) yaw += 100f * dt;
            // Middle-drag turns 0.25 degrees per unit of horizontal mouse delta.
            if (In.MiddleHeld) yaw += In.MouseDelta.x * 0.25f;

            float scroll = In.Scroll;
            if (Mathf.Abs(scroll) > 0.01f && !MouseOverUI())
                distTarget = Mathf.Clamp(distTarget * Mathf.Pow(0.72f, scroll), MinDist, MaxDist);
            // Keyboard zoom: Page Up or numpad plus in, Page Down or numpad minus out.
            if (In.Held(Key.PageUp) || In.Held(Key.NumpadPlus))
                distTarget = Mathf.Max(MinDist, distTarget * (1f - 2.5f * dt));
            if (In.Held(Key.PageDown) || In.Held(Key.NumpadMinus))
                distTarget = Mathf.Min(MaxDist, distTarget * (1f + 2.5f * dt));

            // The player character follows the camera, but is only moved once it is further
            // off than a threshold, so it is not replanted every frame.
            Player p = Player.m_localPlayer;
            // Horizontal offset from the player to the target focus.
            Vector3 pull = focusTarget - p.transform.position;
            pull.y = 0f;

            if (PlayerWorker.Busy)
            {
                // While the player is busy with a task, the camera stays within 90 m of it.
                if (pull.magnitude > 90f) focusTarget = p.transform.position + pull.normalized * 90f;
            }
            else
            {
                // Close to the settlement the player waits at its centre, a little further out
                // halfway to the camera, and elsewhere right under the camera.
                Vector3 target;
                float slack;
                // With no anchor, or focus 130 m or more from it, the player follows under the
                // camera. Example: focus 40 m from the anchor puts the player at the anchor; 100 m
                // puts it at the midpoint 50 m out.
                if (!(SettlementAnchor(out var anchor) && FlatDist(focusTarget - anchor) < 130f))
                {
                    target = focusTarget;
                    slack = 60f;
                }
                else if (FlatDist(focusTarget - anchor) < 50f)
                {
                    target = anchor;
                    slack = 6f;
                }
                else
                {
                    target = Vector3.Lerp(anchor, focusTarget, 0.5f);
                    slack = 20f;
                }
                // The player moves only once it is farther than the slack from its target.
                if (FlatDist(p.transform.position - target) > slack)
                    MovePlayer(p, target);
            }
            // Keep the focus on the ground.
            focusTarget.y = Util.Ground(focusTarget);

            // Exponential smoothing that does not depend on frame rate. At 60 fps it closes about
            // 18% of the gap per frame, and the zoom about 26%.
            Focus = Vector3.Lerp(Focus, focusTarget, 1f - Mathf.Exp(-12f * dt));
            dist = Mathf.Lerp(dist, distTarget, 1f - Mathf.Exp(-18f * dt));
        }

        // Horizontal distance only, so the settlements height above sea level does not count.
        static float FlatDist(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>Centre of the settlement: the road cell nearest the average building position,
        /// or that average when no road lies within 30 m. Recomputed every 5 s and held still
        /// against small shifts.</summary>
        static bool SettlementAnchor(out Vector3 p)
        {
            anchorT -= Time.unscaledDeltaTime;
            if (anchorT <= 0f)
            {
                anchorT = 5f;
                // Only valid, non-null buildings count toward the centre.
                var live = AnnoBuilding.All.Where(b => b != null && b.Valid).ToList();
                anchorOk = live.Count > 0;
                if (anchorOk)
                {
                    Vector3 centre = Vector3.zero;
                    foreach (var bld in live) centre += bld.transform.position;
                    centre /= live.Count;

                    Vector3 best = centre;
                    float bestSq = float.MaxValue;
                    // Road cells are flat Vector2 points whose y holds the world z.
                    foreach (Vector2 cell in Roads.AllCells())
                    {
                        float sq = (cell.x - centre.x) * (cell.x - centre.x) + (cell.y - centre.z) * (cell.y - centre.z);
                        if (sq < bestSq)
                        {
                            bestSq = sq;
                            best = new Vector3(cell.x, 0f, cell.y);
                        }
                    }
                    // 900 is 30 squared, so a nearest road cell beyond 30 m is ignored.
                    if (bestSq > 900f) best = centre;
                    // A new centre within 12 m of the old one keeps the old one, so the player is
                    // not shuffled. An infinite x marks no anchor yet.
                    if (!float.IsInfinity(anchorPos.x) && FlatDist(best - anchorPos) < 12f) best = anchorPos;
                    anchorPos = best;
                }
            }
            // When no buildings exist, false is returned and p holds the last anchor.
            p = anchorPos;
            return anchorOk;
        }

        static void MovePlayer(Player pl, Vector3 p)
        {
            // Falls back to 30 as sea level when no zone system exists.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            p.y = Mathf.Max(Util.Ground(p), sea) + 0.4f;   // stand on land, never below the waterline
            pl.transform.position = p;
            var rb = pl.GetComponent<Rigidbody>();
            // The Rigidbody is moved too and its velocity zeroed, so physics does not carry it on
            // from the old spot.
            if (rb != null) { rb.position = p; rb.velocity = Vector3.zero; }
        }

        /// <summary>Called after the game has placed its camera for the frame.</summary>
        public static void ApplyCamera(Transform cam)
        {
            // Pitch runs from 34 to 62 degrees over dist 15 to 266, clamped beyond that. Example:
            // dist 140.5 gives 48.
            float pitch = Mathf.Lerp(34f, 62f, Mathf.InverseLerp(MinDist, 266f, dist));
            // NaN means no override.
            if (!float.IsNaN(PitchOverride)) pitch = PitchOverride;
            var rot = Quaternion.Euler(pitch, yaw, 0f);
            // The camera sits dist back from the focus along its view direction.
            Vector3 at = Focus - rot * Vector3.forward * dist;

            float ground = Util.Ground(at) + 2f;   // never end up underground
            if (at.y < ground) at.y = ground;
            cam.SetPositionAndRotation(at, rot);

            var c = cam.GetComponent<Camera>();
            if (c != null)
            {
                // The game's own field of view is captured once, for SetActive to restore.
                if (baseFov < 0) baseFov = c.fieldOfView;
                c.fieldOfView = Plugin.AnnoFov.Value;
                // The far plane only grows, so the focus and 600 m beyond it stay drawn.
                if (c.farClipPlane < dist + 600f) c.farClipPlane = dist + 600f;
            }
        }

        // ---------------- building ----------------

        void Select(BDef def)
        {
            SetTool(Tool.None);
            ClearSelection();
            // A locked building only says what unlocks it.
            if (!Defs.Unlocked(def))
            { Toast(def.Name + " unlocks " + Defs.UnlockName(def)); return; }
            selected = def;
            // -1 makes NewPlan pick a random first variant.
            variant = -1;
            tool = Tool.Place;
            NewPlan(false);
        }

        /// <summary>The authored blueprints listed for this piece that are loaded.</summary>
        List<ImportedBP> Variants(BDef def)
        {
            return def.Variants.Select(Imports.ByStem).Where(v => v != null).ToList();
        }

        void NewPlan(bool next)
        {
            if (selected == null) return;
            if (ghost != null) Destroy(ghost);

            // Imported plans are adapted to the current age, generated ones use the
            // building's own age.
            int age = selected.Import != null ? Ages.Current : Ages.ForBuilding(selected);

            if (selected.Import != null)
            {
                var result = Ages.Adapt(Imports.FreePlan(selected.Import), age);
                // Null means the plan cannot be built with this age's materials; the tool is
                // dropped.
                if (result.Plan == null)
                {
                    Toast(selected.Import.Name + " needs " + Ages.Name(Ages.MinAge(Imports.FreePlan(selected.Import))) + " materials");
                    selected = null;
                    tool = Tool.None;
                    return;
                }
                plan = result.Plan;
                // A suffix appears when Adapt swapped or dropped any parts.
                planName = selected.Import.Name
                           + (result.Swapped + result.Dropped > 0
                               ? "  ·  simplified to Age " + Ages.Roman[age] + " materials"
                               : "");
            }
            else
            {
                var views = Imports.Choices(selected, age);
                if (views.Count > 0)
                {
                    // The first pick is random among the first 'picks' entries, where picks counts
                    // non-simplified views (at least 1); T steps through all of them with
                    // wraparound. Example: 5 views, 3 not simplified gives a random 0 to 2, and T
                    // from 4 goes to 0.
                    int picks = Mathf.Max(1, views.Count(v => !v.Simplified));
                    variant = next ? (variant + 1) % views.Count : UnityEngine.Random.Range(0, picks);
                    plan = views[variant].Plan;
                    planName = views[variant].Label + "  (" + (variant + 1) + "/" + views.Count + ")";
                }
                else
                {
                    // With no authored choice, a plan is generated from a random seed.
                    plan = HouseGen.Make(selected, UnityEngine.Random.Range(1, int.MaxValue));
                    planName = "simple " + Ages.Roman[age] + " style";
                }
            }

            ghost = HouseGen.MakeGhost(plan, false);
            // Crops get a flat field ghost next to the building.
            if (selected.Crop != null) AddFieldGhost(ghost, plan, selected.FieldSize);
        }

        static void AddFieldGhost(GameObject root, Blueprint bp, float size)
        {
            var field = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The field is only a visual, so its collider is removed.
            Destroy(field.GetComponent<Collider>());
            field.transform.SetParent(root.transform, false);
            field.transform.localScale = new Vector3(size, 0.08f, size);
            // Centred behind the back edge with a 0.5 m gap. Example: HalfD 4 and size 10 give z
            // -9.5.
            field.transform.localPosition = new Vector3(0f, 0.1f, -(bp.HalfD + size / 2f + 0.5f));

            var sh = Shader.Find("Sprites/Default");
            var r = field.GetComponent<Renderer>();
            if (sh != null && r != null)
            {
                r.material = new Material(sh);
                r.material.color = new Color(0.95f, 0.78f, 0.3f, 0.35f);
            }
        }

        void CancelPlacement()
        {
            GridOverlay.Hide();
            selected = null;
            plan = null;
            if (ghost != null) Destroy(ghost);
            ghost = null;
            // Also called from SetTool before the new tool is assigned, which then overwrites
            // this.
            if (tool == Tool.Place) tool = Tool.None;
        }

        /// <summary>A preview of a real game piece: keeping the prefab's own model and
        /// sizing, with none of its logic.</summary>
        public static GameObject MakeGhost(GameObject prefab)
        {
            // The ghost must never register itself or claim a network ID via ZNetView.Awake.
            var flag = HarmonyLib.AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
            // The static flag is cleared in finally, so a failing Instantiate does not leave later
            // network objects uninitialised.
            if (flag != null) flag.SetValue(null, true);
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(prefab); }
            finally { if (flag != null) flag.SetValue(null, false); }
            go.name = "AnnoGhost";
            // Colliders off, rigidbodies removed and scripts disabled leave only the visible
            // model.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) mb.enabled = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.materials)
                {
                    // Materials without a colour property keep their look.
                    if (!m.HasProperty("_Color")) continue;
                    var c = m.color;
                    c.a = 0.55f;   // semi-transparent
                    m.color = c;
                }
            return go;
        }

        /// <summary>
        /// Example with grid 2: x 3.1 gives Round(1.55) times 2, which is 4. y is re-grounded; with
        /// the grid off, the point is returned unchanged.
        /// </summary>
        Vector3 Snap(Vector3 p)
        {
            if (!Plugin.GridOn.Value) return p;
            // The grid size is never below 0.5, which avoids division by zero.
            float g = Mathf.Max(0.5f, Plugin.GridSize.Value);
            p.x = Mathf.Round(p.x / g) * g;
            p.z = Mathf.Round(p.z / g) * g;
            p.y = Util.Ground(p);
            return p;
        }

        void UpdatePlacement()
        {
            if (selected == null) { tool = Tool.None; return; }
            // Right click or Escape drops the whole placement, not just the rotation.
            if (In.RightDown || In.Pressed(Key.Escape)) { CancelPlacement(); return; }
            if (In.Pressed(Key.R)) placeYaw += Plugin.GridOn.Value ? 90f : 45f;
            if (In.Pressed(Key.T)) NewPlan(true);

            // With no ground under the mouse, the ghost and grid are hidden and nothing is placed.
            if (!MouseGround(out var p))
            {
                if (ghost != null) ghost.SetActive(false);
                GridOverlay.Hide();
                return;
            }
            p = Snap(p);
            if (Plugin.GridOn.Value) GridOverlay.Show(p, Mathf.Max(0.5f, Plugin.GridSize.Value));
            else GridOverlay.Hide();

            // CoastPlacement may replace the rotation for coastal pieces.
            Quaternion rot = CoastPlacement(p, Quaternion.Euler(0f, placeYaw, 0f));
            placePoint = p;
            // Fog is checked over a radius of the plan's larger half extent.
            fogBlocked = !Fog.AreaExplored(p, Mathf.Max(plan.HalfW, plan.HalfD));
            // The overlap test uses the height the building will actually get, coast or
            // terrain-fitted, while the ghost sits at the snapped point.
            blocked = fogBlocked || Blocked(plan,
                new Vector3(p.x, selected.Coastal ? Coast.Height(p, rot, plan) : HouseGen.TargetHeight(p, rot, plan), p.z),
                rot);
            if (selected.Coastal)
                hoverText = coastWhy ?? selected.Name + ": back to the sea, a jetty is built out to deep water";

            if (ghost != null)
            {
                ghost.SetActive(true);
                ghost.transform.SetPositionAndRotation(p, rot);
            }
            if (IsGatherer(selected)) ShowRange(p, selected.Job, false);
            // A click over the UI does not place.
            if (In.LeftDown && !MouseOverUI()) Place(selected, p, rot);
        }

        /// <summary>True when a networked game piece stands inside the footprint, a little
        /// inset from its edges.</summary>
        static bool Blocked(Blueprint bp, Vector3 c, Quaternion rot)
        {
            // Each side is inset 1.3 m with a minimum of 0.5. The box spans 0.3 to 3.1 m above c,
            // so touching neighbours and the ground itself do not block. Example: HalfW 5 gives a
            // half width of 3.7.
            var half = new Vector3(Mathf.Max(0.5f, bp.HalfW - 1.3f), 1.4f, Mathf.Max(0.5f, bp.HalfD - 1.3f));
            // All layers are tested and triggers are ignored.
            foreach (var col in Physics.OverlapBox(c + Vector3.up * 1.7f, half, rot, -1, QueryTriggerInteraction.Ignore))
            {
                var piece = col.GetComponentInParent<Piece>();
                // Only colliders under a Piece with a ZNetView block; terrain and plain objects do
                // not.
                if (piece != null && piece.GetComponent<ZNetView>() != null) return true;
            }
            return false;
        }
    }
}
