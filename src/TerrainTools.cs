/*
 * Reshapes and repaints the ground by spawning TerrainOp objects locally rather than placing
 * networked hoe pieces. Op resolves settings from a prefab's TerrainOp or legacy TerrainModifier
 * and lets a caller tweak them. It logs each source once and then hands the settings to Apply,
 * which builds the op under a hidden holder. Sweep, driven by a caller-supplied time step, turns
 * existing mud_road and replant pieces into equivalent TerrainOps and destroys the originals.
 * RemoveModifiers deletes ground-tool modifiers within a radius. Reflection handles for
 * TerrainModifier methods are looked up on first use and cached in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Settlement terrain edits, applied as local TerrainOps instead of networked hoe pieces.
    // Legacy hoe modifiers are baked into TerrainOps and removed.
    public static class TerrainTools
    {
        // Prefab keys already logged, so each is reported once.
        static readonly HashSet<string> logged = new HashSet<string>();
        /// <summary>
        /// Prefab names whose cleared-ground paint StripPaint has switched off, kept so each name
        /// is logged once.
        /// </summary>
        static readonly HashSet<string> stripped = new HashSet<string>();

        /// <summary>
        /// Inactive parent for new TerrainOp objects. It is created on the first Apply and kept
        /// across scene loads.
        /// </summary>
        static GameObject holder;

        /// <summary>
        /// Returns the first name ZNetScene knows, so later names act as fallbacks, such as
        /// "mud_road" when "mud_road_v2" is absent. Returns null when no name matches or there is
        /// no scene.
        /// </summary>
        public static GameObject Find(params string[] names)
        {
            foreach (var n in names)
            {
                var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(n) : null;
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>
        /// Covers both public and non-public instance fields, so Clone and Dump see every field of
        /// TerrainOp.Settings.
        /// </summary>
        const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Copies field by field through reflection, so assigning fields on the copy leaves the
        /// prefab's settings unchanged. Reference-typed fields, such as the paint curve, still
        /// point at the prefab's objects. A null source gives default settings.
        /// </summary>
        static TerrainOp.Settings Clone(TerrainOp.Settings s)
        {
            var n = new TerrainOp.Settings();
            if (s != null) foreach (var f in typeof(TerrainOp.Settings).GetFields(InstanceMembers)) f.SetValue(n, f.GetValue(s));
            return n;
        }

        /// <summary>
        /// Produces log text listing every field as name=value, separated by commas.
        /// </summary>
        static string Dump(TerrainOp.Settings s)
        {
            return string.Join(", ", typeof(TerrainOp.Settings).GetFields(InstanceMembers).Select(f => f.Name + "=" + f.GetValue(s)));
        }

        // Copies a legacy modifier's settings into TerrainOp settings.
        static TerrainOp.Settings FromModifier(TerrainModifier m)
        {
            // Fields not set here, such as m_raise and m_paintCurve, keep their Settings defaults;
            // Apply fills in a missing paint curve later.
            return new TerrainOp.Settings {
                m_levelOffset = m.m_levelOffset, m_level = m.m_level, m_levelRadius = m.m_levelRadius, m_square = m.m_square,
                m_smooth = m.m_smooth, m_smoothRadius = m.m_smoothRadius, m_smoothPower = m.m_smoothPower,
                m_paintCleared = m.m_paintCleared, m_paintHeightCheck = m.m_paintHeightCheck, m_paintType = m.m_paintType,
                m_paintRadius = m.m_paintRadius, m_paintStrength = m.m_paintStrength };
        }

        // ---------------------------------------------------------------- direct operations
        // Settings come from the prefab's TerrainOp or legacy modifier, then the tweak adjusts them.
        public static void Op(GameObject prefab, Vector3 pos, Quaternion rot, Action<TerrainOp.Settings> tweak)
        {
            // Inactive children are searched too. A legacy TerrainModifier is looked for only when
            // no TerrainOp exists, and a null prefab yields default settings.
            var op = prefab != null ? prefab.GetComponentInChildren<TerrainOp>(true) : null;
            var legacy = op == null && prefab != null ? prefab.GetComponentInChildren<TerrainModifier>(true) : null;
            var s = op != null ? Clone(op.m_settings) : legacy != null ? FromModifier(legacy) : new TerrainOp.Settings();
            // If the tweak throws, the warning is logged and the op still runs with whatever
            // changes the tweak made before the exception.
            try { if (tweak != null) tweak(s); } catch (Exception e) { Plugin.Warn("Gelaende-Einstellung: " + e.Message); }
            // The log key adds a suffix for legacy or template-less sources, so each combination
            // of prefab and source kind is logged once.
            var k = (prefab != null ? prefab.name : "?") + (op != null ? "" : legacy != null ? " (alte Vorlage)" : " (ohne Vorlage)");
            if (logged.Add(k)) Plugin.Log("[Gelaende] " + k + " | " + Dump(s));
            Apply(s, pos, rot);
        }

        /// <summary>
        /// Missing paint values are filled in on the passed settings object itself. A null or empty
        /// curve becomes a constant 1 from 0 to 1, and a strength of zero or less becomes 1.
        /// </summary>
        public static void Apply(TerrainOp.Settings settings, Vector3 pos, Quaternion rot)
        {
            if (holder == null)
            {
                holder = new GameObject("AnnoTerrainHolder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            if (settings.m_paintCurve == null || settings.m_paintCurve.length == 0)
                settings.m_paintCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
            if (settings.m_paintStrength <= 0) settings.m_paintStrength = 1f;
            var go = new GameObject("AnnoTerrainOp");
            // Parenting under the inactive holder keeps the new object inactive while the
            // TerrainOp is added and configured.
            go.transform.SetParent(holder.transform, false);
            go.transform.position = pos;
            go.transform.rotation = rot;
            var op = go.AddComponent<TerrainOp>();
            op.m_settings = settings;
            // The op is given an empty effect list and no spawn object.
            op.m_onPlacedEffect = new EffectList();
            op.m_spawnOnPlaced = null;
            // Leaving the inactive holder activates the object, so the op runs with the settings above.
            go.transform.SetParent(null, true);
        }

        // Levelling only, no paint.
        public static void LevelNoPaint(Vector3 pos, Quaternion rot)
        {
            // A level radius under 1.5 is raised to 2, so 1.0 becomes 2 while 1.6 stays.
            // Cleared-ground paint is turned off, leaving only the height change.
            Op(Find("mud_road_v2", "mud_road"), pos, rot, s => {
                s.m_level = true;
                if (s.m_levelRadius < 1.5f) s.m_levelRadius = 2f;
                s.m_paintCleared = false;
            });
        }

        public static void Grass(Vector3 pos)
        {
            // All shaping is switched off and the paint is a Reset over 2.5 m at full strength
            // with no height check, so only the ground colour changes.
            Op(Find("replant_v2", "replant"), pos, Quaternion.identity, s => {
                s.m_level = false; s.m_raise = false; s.m_smooth = false;
                s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Reset;
                s.m_paintRadius = 2.5f; s.m_paintStrength = 1f; s.m_paintHeightCheck = false;
                if (s.m_paintCurve == null || s.m_paintCurve.length == 0)
                    s.m_paintCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
            });
        }

        // Switches off the cleared-ground paint on a piece's own terrain modifiers and re-pokes the heightmaps.
        public static void StripPaint(GameObject go)
        {
            // Changes the modifiers on the given object in place. Only modifiers with
            // m_paintCleared set are touched.
            if (go == null) return;
            foreach (var m in go.GetComponentsInChildren<TerrainModifier>(true))
                if (m.m_paintCleared)
                {
                    m.m_paintCleared = false;
                    var k = Util.PrefabName(go);
                    if (stripped.Add(k)) Plugin.Log("[Gelaende] Erdfarbe abgeschaltet an Bauteil " + k);
                    // PokeHeightmaps is looked up once and called with false. If the lookup or the
                    // call fails, the error is ignored and the paint flag still stays off.
                    try { if (poke == null) poke = AccessTools.Method(typeof(TerrainModifier), "PokeHeightmaps", null, null);
                          if (poke != null) poke.Invoke(m, new object[] { false }); } catch { }
                }
        }

        // ---------------------------------------------------------------- removing old tiles
        public static int RemoveModifiers(Vector3 center, float radius)
        {
            int n = 0;
            try
            {
                // The GetAllInstances handle is shared with Sweep; if it cannot be found, nothing
                // is removed.
                if (allInst == null) allInst = AccessTools.Method(typeof(TerrainModifier), "GetAllInstances", null, null);
                var all = allInst != null ? allInst.Invoke(null, null) as IEnumerable : null;
                if (all == null) return 0;
                // The instances are copied into an array before any of them is destroyed.
                foreach (var o in all.Cast<object>().ToArray())
                {
                    var tm = o as TerrainModifier;
                    if (tm == null) continue;
                    // Distance is measured horizontally only; height differences are ignored.
                    var flat = tm.transform.position - center; flat.y = 0;
                    if (flat.magnitude > radius) continue;
                    // Only the ground tools the player could have put here — never a building's own modifiers.
                    var name = Util.PrefabName(tm.gameObject).ToLowerInvariant();
                    if (!opNames.Any(p => name.StartsWith(p))) continue;
                    // Networked objects are claimed first and then destroyed through ZNetScene;
                    // all others are destroyed locally.
                    var nview = tm.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid()) { nview.ClaimOwnership(); ZNetScene.instance.Destroy(tm.gameObject); }
                    else UnityEngine.Object.Destroy(tm.gameObject);
                    n++;
                }
            }
            catch (Exception e) { Plugin.Warn("Alte Bodenobjekte: " + e.Message); }
            // After an exception, the removals made before it are still counted, logged and
            // returned.
            if (n > 0) Plugin.Log("[Gelaende] " + n + " alte Bodenobjekte entfernt");
            return n;
        }

        /// <summary>
        /// Only objects with a Piece component whose prefab name starts with mud_road or replant
        /// qualify; other modifiers are left in place.
        /// </summary>
        static bool IsHoe(GameObject go)
        {
            var name = Util.PrefabName(go).ToLowerInvariant();
            return (name.StartsWith("mud_road") || name.StartsWith("replant")) && go.GetComponent<Piece>() != null;
        }

        // Once a second, up to 150 legacy hoe modifiers, oldest first, are baked into TerrainOps and removed.
        static int bakedTotal;
        /// <summary>
        /// After an error the next sweep waits 10 seconds instead of 1.
        /// </summary>
        public static void Sweep(float dt)
        {
            sweepT -= dt;
            if (sweepT > 0 || ZNetScene.instance == null) return;
            sweepT = 1f;
            try
            {
                if (allInst == null) allInst = AccessTools.Method(typeof(TerrainModifier), "GetAllInstances", null, null);
                // A modifier whose creation time cannot be read sorts as 0, so it comes first in
                // the batch.
                if (creation == null) creation = AccessTools.Method(typeof(TerrainModifier), "GetCreationTime", null, null);
                var all = allInst != null ? allInst.Invoke(null, null) as IEnumerable : null;
                if (all == null) return;
                var hoed = all.OfType<TerrainModifier>().Where(tm => tm != null && IsHoe(tm.gameObject))
                    .OrderBy(tm => { try { return creation != null ? (long)creation.Invoke(tm, null) : 0L; } catch { return 0L; } })
                    .Take(150).ToList();
                int baked = 0;
                foreach (var tm in hoed)
                {
                    var nview = tm.GetComponent<ZNetView>();
                    // Modifiers with no valid network view, or with no loaded heightmap under
                    // them, are skipped and stay for a later sweep.
                    if (nview == null || !nview.IsValid() || Heightmap.FindHeightmap(tm.transform.position) == null) continue;
                    // Settings and transform are read before the destroy, so the baked op matches
                    // the removed piece.
                    var s = FromModifier(tm);
                    var at = tm.transform.position;
                    var rot = tm.transform.rotation;
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(tm.gameObject);
                    Apply(s, at, rot);
                    baked++;
                }
                if (baked > 0)
                {
                    bakedTotal += baked;
                    // Logs when the running total crossed a multiple of 600 in this batch, or when
                    // the batch was smaller than the 150 cap. For example, 590 plus 150 gives 740,
                    // and 740 % 600 = 140 is below 150, so it logs; a batch of 30 always logs.
                    if (bakedTotal % 600 < baked || baked < 150) Plugin.Log("[Gelaende] " + bakedTotal + " alte Bodenobjekte eingebrannt");
                }
            }
            catch (Exception e) { Plugin.Warn("Einbrennen: " + e.Message); sweepT = 10f; }
        }

        /// <summary>
        /// Seconds until the next sweep. It starts at 0, so the first call sweeps at once.
        /// </summary>
        static float sweepT;
        /// <summary>
        /// Cached reflection handles, null until first looked up or when the method is not found.
        /// </summary>
        static MethodInfo creation;
        static MethodInfo poke, allInst;

        /// <summary>
        /// Lowercase name prefixes that RemoveModifiers accepts, matched with StartsWith against
        /// the lowercased prefab name.
        /// </summary>
        static readonly string[] opNames = { "mud_road", "path", "paved_road", "replant", "cultivate", "raise", "digg", "level" };

        /// <summary>
        /// Covers the rectangle x0..x1, z0..z1 in the centre's local frame, rotated by rot.
        /// </summary>
        public static void GrassArea(float x0, float x1, float z0, float z1, Quaternion rot, Vector3 center, bool removeOld = false)
        {
            var mid = center + rot * new Vector3((x0 + x1) / 2f, 0, (z0 + z1) / 2f);
            // The removal radius is half the rectangle's diagonal plus 1 m. For x −3..3 and z
            // −4..4 the diagonal is 10, giving a radius of 6.
            if (removeOld) RemoveModifiers(mid, 0.5f * Mathf.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0)) + 1f);
            // Steps by 1.5 m with a 0.01 tolerance, so an edge that falls on the grid is included:
            // x from −3 to 3 gives −3, −1.5, 0, 1.5 and 3. The 2.5 m paint radius of Grass
            // overlaps neighbouring points.
            for (float x = x0; x <= x1 + 0.01f; x += 1.5f)
                for (float z = z0; z <= z1 + 0.01f; z += 1.5f)
                {
                    var p = center + rot * new Vector3(x, 0, z);
                    // Each point is set to ground height before it is painted.
                    p.y = Util.Ground(p);
                    Grass(p);
                }
        }
    }
}
