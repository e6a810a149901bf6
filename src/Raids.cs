/*
 * Holds three static helpers. Raids scales raid enemy lists by the current age and estimates
 * expedition travel time and compass direction. DevTools is an F8 IMGUI window whose static flags
 * and undo stack can be read or filled from outside; Undo pops the newest entry of History. Diplo
 * decides which hits between peers count and whether a build point is too close to a foreign
 * settlement. DevTools.Instance is only set in Awake, so WindowRect must not be read while Open is
 * true before that component has woken.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno;

/// <summary>Raid scaling by age and expedition timing helpers.</summary>
public static class Raids
{
    // Extra enemies per age reached.
    private static readonly string[][] AgeExtra =
    {
        new string[0],
        new[] { "Greydwarf_Elite:1" },
        new[] { "Draugr:2" },
        new[] { "Wolf:2" },
        new[] { "Goblin:2", "GoblinBrute:1" },
        new[] { "Seeker:2" },
        new[] { "Charred_Melee:2", "Charred_Archer:1" },
    };

    /// <summary>Enemy count multiplier from current age: +20% per age.</summary>
    public static float AgeMult => 1f + 0.2f * Ages.Current;

    /// <summary>Scales a raid up with the age you're in.</summary>
    public static void AddAgeExtras(List<KV> enemies, bool clan)
    {
        // Clan raids get no age extras. Otherwise entries are appended to the caller's list in
        // place.
        if (clan) return;
        // Clamping keeps the index inside the table: age 9 uses the last row (index 6), and a
        // negative age uses row 0, which adds nothing.
        int age = Mathf.Clamp(Ages.Current, 0, AgeExtra.Length - 1);
        foreach (var s in AgeExtra[age])
        {
            // Each entry has the form "Name:count", so "Goblin:2" becomes KV("Goblin", 2).
            var p = s.Split(':');
            enemies.Add(new KV(p[0], int.Parse(p[1])));
        }
    }

    /// <summary>
    /// Total head count across all entries; an empty enemy list gives 0.
    /// </summary>
    public static int Count(ExpeditionData e) => e.Enemies.Sum(kv => kv.V);

    public static string Compass(Vector3 from, Vector3 home)
    {
        var d = from - home;
        // Atan2(x, z) measures the angle clockwise from +z toward +x, so +z reads as north and +x
        // as east. For example, d = (1, 0, 1) gives 45°, which maps to "north-east".
        float a = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        // Shifts the -180..180 range into 0..360 so the sector index is never negative.
        if (a < 0) a += 360;
        string[] dir = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        // Rounds to the nearest 45° sector. 350° rounds to 8, and % 8 wraps it back to "north".
        return dir[Mathf.RoundToInt(a / 45f) % 8];
    }

    /// <summary>How long the party needs to reach the target (walk + boat).</summary>
    public static float SecondsLeft(ExpeditionData e)
    {
        var home = AnnoWorld.Home;
        // Only horizontal distance counts; y is zeroed.
        var to = new Vector3(e.X, 0, e.Z) - home; to.y = 0;
        // The sea route is used only when Sea is 2 and the path has at least 4 entries; anything
        // else falls back to a straight march.
        if (e.Sea == 2 && e.Path.Count >= 4)
        {
            var pts = Ships.PathOf(e.Path);
            float len = Coast.Length(pts);
            // Path points are 2D, with y carrying the world z coordinate, as the next line shows.
            var end = pts[pts.Count - 1];
            var back = new Vector3(end.x, 0, end.y) - home; back.y = 0;
            // Wait, plus the unsailed remainder (len minus T times Sail) divided by Sail, plus the
            // march from the landing point beyond 25 m. With Wait 10, len 300, T 5, Sail 10, a 125
            // m walk and March 5, the result is 10 + 25 + 20 = 55 s.
            return Mathf.Max(0, e.Wait) + Mathf.Max(0, len - e.T * Expeditions.Sail) / Expeditions.Sail
                 + Mathf.Max(0, back.magnitude - 25f) / Expeditions.March;
        }
        // The first 25 m are free: a target 75 m away with March 5 and Wait 0 gives 10 s.
        return Mathf.Max(0, e.Wait) + Mathf.Max(0, to.magnitude - 25f) / Expeditions.March;
    }
}

/// <summary>F8 dev tools: resources, time, building undo, blueprint capture.</summary>
public class DevTools : MonoBehaviour
{
    /// <summary>
    /// Works as a stack of per-building piece lists. Undo removes only the most recent one.
    /// </summary>
    public static readonly List<List<GameObject>> History = new();   // one list per placed building
    /// <summary>
    /// Static so other code can read the toggles without holding the component.
    /// </summary>
    public static bool Open, FreeBuild, AllTiers, InstantBuild, Sated, HideBadges, NoRaids;

    /// <summary>
    /// Returns Rect.zero while closed, so callers get an empty area instead of the stale window
    /// position.
    /// </summary>
    public static Rect WindowRect => Open ? Instance.win : Rect.zero;
    private static DevTools Instance;

    private Rect win = new(20, 80, 300, 10);
    private bool god;
    private float timeScale = 1f;
    private string captureName = "MyHouse";
    private float captureRadius = 12f;
    private Vector2 scroll;

    private void Awake() { Instance = this; }

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        // Hotkeys are ignored until a local player exists.
        if (In.Pressed(Key.F8)) Open = !Open;
        // Ctrl+Z undo works only while AnnoMode is active.
        if (AnnoMode.Active && (In.Held(Key.LeftCtrl) || In.Held(Key.RightCtrl)) && In.Pressed(Key.Z))
            Undo();
    }

    private void OnGUI()
    {
        if (!Open || Player.m_localPlayer == null) return;
        // Unlocks and shows the cursor so the window's buttons can be clicked.
        if (AnnoMode.Active || !Cursor.visible) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        // GUILayout grows the window from its initial height of 10 to fit the content.
        win = GUILayout.Window(77001, win, Draw, "Dev Tools (F8)", GUILayout.Width(300));
    }

    private void Draw(int id)
    {
        GUILayout.Label("Resources");
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("+50 Wood")) AddWood(50);
        if (GUILayout.Button("+500 Wood")) AddWood(500);
        GUILayout.EndHorizontal();
        if (GUILayout.Button("Starter pack (wood, stone, coins, food, mead)"))
        {
            // Every item is attempted; given ends up false if any single Give failed, and then the
            // success toast is skipped.
            bool given = true;
            foreach (var (k, n) in new[] { ("Wood", 300), ("Stone", 150), ("Coins", 300), ("CookedMeat", 30),
                ("Raspberry", 40), ("Honey", 30), ("MeadHealthMinor", 20), ("Coal", 20) })
                given &= Give(k, n);
            if (given) AnnoMode.Toast("Starter pack added to the warehouse");
        }
        FreeBuild = GUILayout.Toggle(FreeBuild, " Free construction");
        AllTiers = GUILayout.Toggle(AllTiers, " Unlock all tiers");
        InstantBuild = GUILayout.Toggle(InstantBuild, " Instant build (no construction site)");
        bool req = GUILayout.Toggle(Plugin.RoadsRequired.Value, " Roads required");
        // The config entry is written only when the toggle actually changed, not on every OnGUI
        // pass.
        if (req != Plugin.RoadsRequired.Value) Plugin.RoadsRequired.Value = req;
        bool walk = GUILayout.Toggle(Plugin.Walkers.Value, " Residents walk around");
        if (walk != Plugin.Walkers.Value) Plugin.Walkers.Value = walk;
        if (GUILayout.Button("Check needs now")) Colony.ForceNeedTick();

        GUILayout.Space(6);
        GUILayout.Label($"Time: x{timeScale}");
        GUILayout.BeginHorizontal();
        foreach (var v in new[] { 1f, 3f, 10f })
            if (GUILayout.Button($"x{v}")) { timeScale = v; Time.timeScale = v; }
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Noon")) SetTimeOfDay(0.5f);
        if (GUILayout.Button("Evening")) { Plugin.AlwaysDay.Value = false; SetTimeOfDay(0.78f); }
        if (GUILayout.Button("Normal day cycle")) { Plugin.AlwaysDay.Value = false; SetTimeOfDay(-1f); }
        GUILayout.EndHorizontal();
        bool alwaysDay = GUILayout.Toggle(Plugin.AlwaysDay.Value, " Always day");
        if (alwaysDay != Plugin.AlwaysDay.Value)
        {
            Plugin.AlwaysDay.Value = alwaysDay;
            // Switching always-day off also hands time back to the normal cycle.
            if (!alwaysDay) SetTimeOfDay(-1f);
        }
        // Any exception from the environment call is swallowed.
        if (GUILayout.Button("Weather: clear")) { try { EnvMan.instance.SetForceEnvironment("Clear"); } catch { } }

        GUILayout.Space(6);
        bool miniature = GUILayout.Toggle(Miniature.Enabled, " Miniature look (F9)");
        if (miniature != Miniature.Enabled) { Miniature.Enabled = miniature; Plugin.MiniOn.Value = miniature; }
        GUILayout.BeginHorizontal();
        GUILayout.Label($"Strength {Miniature.Strength:F1}", GUILayout.Width(90));
        float s = GUILayout.HorizontalSlider(Miniature.Strength, 0.2f, 1.5f);
        // The 0.01 threshold keeps tiny slider jitter from rewriting config every frame.
        if (Mathf.Abs(s - Miniature.Strength) > 0.01f) { Miniature.Strength = s; Plugin.MiniStrength.Value = s; }
        GUILayout.EndHorizontal();

        GUILayout.Space(6);
        bool g = GUILayout.Toggle(god, " God mode");
        if (g != god) { god = g; SetGod(g); }

        GUILayout.Space(6);
        GUILayout.Label("Buildings");
        if (GUILayout.Button("Undo last building (Ctrl+Z)")) Undo();
        if (GUILayout.Button("Respawn all settlers")) RespawnSettlers();
        if (GUILayout.Button($"Reload blueprints ({Imports.All.Count})"))
        {
            Imports.Reload();
            AnnoMode.Toast($"{Imports.All.Count} blueprints loaded");
        }

        GUILayout.Space(6);
        GUILayout.Label($"Capture (around the mouse cursor)");
        captureName = GUILayout.TextField(captureName);
        GUILayout.BeginHorizontal();
        GUILayout.Label($"Radius {captureRadius:F0} m", GUILayout.Width(90));
        captureRadius = GUILayout.HorizontalSlider(captureRadius, 4f, 40f);
        GUILayout.EndHorizontal();
        if (GUILayout.Button("Save as blueprint")) Capture();

        GUILayout.Space(6);
        GUILayout.Label($"<size=11>Settlers: {Settler.All.Count}  Buildings: {AnnoBuilding.All.Count}  Wood in storage: {Economy.Count("Wood")}</size>");
        // Called last so the buttons above get their clicks before dragging takes the event.
        GUI.DragWindow();
    }

    private static bool Give(string prefab, int n)
    {
        // Without a warehouse nothing is added; the goods are delivered relative to the player's
        // position.
        if (Economy.NearestLager(Player.m_localPlayer.transform.position) == null)
        { AnnoMode.Toast("Build a warehouse first"); return false; }
        Economy.Add(prefab, n, Player.m_localPlayer.transform.position);
        return true;
    }

    private static void AddWood(int n)
    {
        int left = Economy.Add("Wood", n);
        // Add returns the amount that did not fit. +500 with 120 left over toasts "+380 wood
        // (storage full)".
        AnnoMode.Toast($"+{n - left} wood" + (left > 0 ? " (storage full)" : ""));
    }

    private static void SetTimeOfDay(float t)
    {
        try
        {
            var e = EnvMan.instance;
            // A negative t such as -1 turns the debug time off and resumes the normal cycle.
            // Otherwise t is a day fraction, for example 0.5 for noon.
            Traverse.Create(e).Field("m_debugTimeOfDay").SetValue(t >= 0);
            if (t >= 0) Traverse.Create(e).Field("m_debugTime").SetValue(t);
        }
        catch { }
    }

    private static void SetGod(bool on)
    {
        try
        {
            // Looked up by reflection. If the method is not found nothing happens, but the toast
            // still shows.
            var m = AccessTools.Method(typeof(Player), "SetGodMode");
            if (m != null) m.Invoke(Player.m_localPlayer, new object[] { on });
            AnnoMode.Toast(on ? "God mode on" : "God mode off");
        }
        catch { }
    }

    // ---- undo ----

    public static void Undo()
    {
        if (History.Count == 0) { AnnoMode.Toast("Nothing to undo"); return; }
        var pieces = History[History.Count - 1];
        // Popped before destroying, so a second Undo moves on to the previous building.
        History.RemoveAt(History.Count - 1);
        int n = 0;
        foreach (var go in pieces)
        {
            // Pieces that are already gone are skipped and left out of the count.
            if (go == null) continue;
            var nv = go.GetComponent<ZNetView>();
            // Networked pieces are claimed first and removed through ZNetScene; anything without a
            // valid view is removed with a plain Unity Destroy.
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            else Destroy(go);
            n++;
        }
        AnnoMode.Toast($"Building removed ({n} pieces)");
    }

    private static void RespawnSettlers()
    {
        // ToArray iterates a copy, so changes to Settler.All while settlers are destroyed do not
        // break the loop.
        foreach (var s in Settler.All.ToArray())
        {
            if (s == null) continue;
            var nv = s.GetComponent<ZNetView>();
            // Settlers without a valid network view are left in place.
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(s.gameObject); }
        }
        AnnoMode.Toast("Settlers removed - huts will send new ones");
    }

    private void Capture()
    {
        Vector3 c;
        // Falls back to the player's position when the cursor is not over ground.
        if (!AnnoMode.MouseGround(out c)) c = Player.m_localPlayer.transform.position;
        string n = string.IsNullOrEmpty(captureName) ? "Blueprint" : captureName;
        string path = Imports.Capture(c, captureRadius, n);
        // A null path means nothing was captured. On success, Reload makes the new blueprint show
        // up in the list.
        if (path == null) AnnoMode.Toast("No building pieces in range");
        else { Imports.Reload(); AnnoMode.Toast($"Saved: {n}"); }
    }
}

/// <summary>Multiplayer diplomacy: who may hurt whom, and keeping new buildings away
/// from foreign settlements.</summary>
public static class Diplo
{
    /// <summary>The smallest gap kept free of anyone else's buildings.</summary>
    public const float MinGap = 60f;

    /// <summary>No alliances - every foreign town is a potential enemy.</summary>
    public static bool Allied(long a, long b) => false;

    /// <summary>
    /// Because this is always false, MayHurt only ever returns true for self-hits.
    /// </summary>
    public static bool AtWar(long a, long b) => false;   // no diplomacy in this version

    /// <summary>Does a hit from the attacker peer count against the target peer?
    /// Hits on oneself always count; otherwise both sides must be at war and online.</summary>
    public static bool MayHurt(long attacker, long target)
    {
        if (attacker == target) return true;
        if (!AtWar(attacker, target)) return false;
        // The local colony needs no peer lookup; it always counts as online.
        var a = attacker == Col.Me ? null : Peers.Of(attacker);
        var t = target == Col.Me ? null : Peers.Of(target);
        // && binds tighter than ||, so this reads as: the attacker is me, or the attacker is a
        // known peer who is online.
        bool attackerOn = attacker == Col.Me || a != null && a.Online;
        bool targetOn = target == Col.Me || t != null && t.Online;
        return attackerOn && targetOn;
    }

    /// <summary>The name of the foreign colony too close to this point, or null.</summary>
    public static string TooClose(Vector3 p, float extra)
    {
        // First pass checks individual foreign buildings on the XZ plane. With extra 10, a
        // building 65 m away is inside 70 m, so its colony's name is returned.
        foreach (var b in AnnoBuilding.Others)
        {
            if (b == null || !b.Valid) continue;
            long c = b.Colony;
            if (Allied(Col.Me, c)) continue;
            var d = new Vector2(b.transform.position.x - p.x, b.transform.position.z - p.z);
            if (d.magnitude < MinGap + extra) return Peers.NameOf(c);
        }
        foreach (var peer in Peers.All.Values)
        {
            // Skips my own colony, peers with no buildings, and allies (none, since Allied is
            // always false).
            if (peer.Colony == Col.Me || peer.Buildings == 0 || Allied(Col.Me, peer.Colony)) continue;
            var d = new Vector2(peer.X - p.x, peer.Z - p.z);
            // The settlement's Radius widens the gap, so a peer centre at radius 30 has to be at
            // least 90 + extra away.
            if (d.magnitude < peer.Radius + MinGap + extra) return peer.Name;
        }
        return null;
    }
}
