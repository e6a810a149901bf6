/*
 * Keeps per-lodge tallies of settlers, soldiers and scouts by scanning the settler ZDOs, so bodies
 * in unloaded zones are counted as well. Update rebuilds every map and list from a fresh scan
 * every three seconds, then swaps them in and removes surplus settlers. Between scans, NoteSoldier
 * and NoteScout bump the tallies so a new spawn shows up at once, and the next scan overwrites
 * them. Reset empties everything and sets the first scan for two seconds later.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Sizes the "jobs / settlers" line. The count comes from ZDOs, so Vikings
    // out of view are counted too.
    //
    // Counts one worker and one walker per lodge rather than bodies; further
    // copies for the same lodge are removed.
    public static class Roster
    {
        /// <summary>
        /// Settler tally keyed by Key(bid, walker). After a scan every kept entry is 1.
        /// </summary>
        private static readonly Dictionary<long, int> count = new Dictionary<long, int>();
        /// <summary>
        /// The single kept worker (non-walker) ZDO per lodge id.
        /// </summary>
        private static readonly Dictionary<int, ZDO> workers = new Dictionary<int, ZDO>();
        
        public static int SoldiersTotal;
        public static int ScoutsTotal;
        private static readonly Dictionary<int, int> soldiers = new Dictionary<int, int>();
        public static readonly List<ZDO> SoldierZdos = new List<ZDO>();
        public static readonly List<ZDO> ScoutZdos = new List<ZDO>();
        private static readonly Dictionary<int, int> scouts = new Dictionary<int, int>();
        
        /// <summary>
        /// Lodge id 0 means no lodge and always reads as 0, even though soldiers with no lodge are
        /// tallied under key 0.
        /// </summary>
        public static int Soldiers(int bid) { int n; return bid != 0 && soldiers.TryGetValue(bid, out n) ? n : 0; }
        public static void NoteSoldier(int bid) { int n; soldiers.TryGetValue(bid, out n); soldiers[bid] = n + 1; SoldiersTotal++; }
        
        public static int Scouts(int bid) { int n; return bid != 0 && scouts.TryGetValue(bid, out n) ? n : 0; }
        public static void NoteScout(int bid, ZDO z) { int n; scouts.TryGetValue(bid, out n); scouts[bid] = n + 1; ScoutsTotal++; if (z != null && !ScoutZdos.Contains(z)) ScoutZdos.Add(z); }
        
        private static readonly List<ZDO> tmp = new List<ZDO>();
        public static bool Ready;
        public static int Total;
        public static int LastRemoved;
        private static float t = 2f;

        /// <summary>
        /// Same rule as the counters: id 0 or an unknown lodge gives null.
        /// </summary>
        public static ZDO Worker(int bid) { ZDO z; return bid != 0 && workers.TryGetValue(bid, out z) ? z : null; }

        /// <summary>
        /// True only if the lodge's worker has a live instance inside the active area. If that
        /// check throws, it counts as active.
        /// </summary>
        public static bool WorkerActive(int bid)
        {
            ZDO z = Worker(bid);
            if (z == null || ZNetScene.instance == null) return false;
            ZNetView nv = ZNetScene.instance.FindInstance(z);
            if (nv == null) return false;
            try { return !ZNetScene.instance.OutsideActiveArea(nv.transform.position); } catch { return true; }
        }

        /// <summary>
        /// Packs role into bit 0 below the lodge id. For example, lodge 5 gives key 10 for its
        /// worker and 11 for its walker.
        /// </summary>
        private static long Key(int bid, bool walker) { return ((long)bid << 1) | (walker ? 1L : 0L); }
        public static int Count(int bid, bool walker) { int n; return bid != 0 && count.TryGetValue(Key(bid, walker), out n) ? n : 0; }
        public static void Note(int bid, bool walker) { long k = Key(bid, walker); int n; count.TryGetValue(k, out n); count[k] = n + 1; }

        public static void Reset()
        {
            Ready = false; t = 2f;
            count.Clear(); workers.Clear(); Ledger.Reset();
            soldiers.Clear(); SoldiersTotal = 0;
            scouts.Clear(); ScoutsTotal = 0;
            SoldierZdos.Clear(); ScoutZdos.Clear();
        }

        // Runs in Update. Gathers every Viking ZDO that names a lodge and keeps
        // only the first one seen per lodge and role; the rest are removed.
        public static void Update(float dt)
        {
            // First run comes 2 s after Reset, then once every 3 s. It also waits until the world
            // and the local player exist.
            t -= dt; if (t > 0f) return; t = 3f;
            if (ZDOMan.instance == null || ZNetScene.instance == null || Player.m_localPlayer == null) return;

            // Each scan fills these locals first and copies them into the shared maps afterwards,
            // so a failed precondition above leaves the previous results intact.
            HashSet<long> kept = new HashSet<long>();
            List<ZDO> drop = new List<ZDO>();
            Dictionary<long, int> tally = new Dictionary<long, int>();
            Dictionary<int, ZDO> worker = new Dictionary<int, ZDO>();
            Dictionary<int, int> soldierTally = new Dictionary<int, int>();
            Dictionary<int, int> scoutTally = new Dictionary<int, int>();
            List<ZDO> solZ = new List<ZDO>();
            List<ZDO> scoZ = new List<ZDO>();
            int keptCount = 0, solTotal = 0, scoTotal = 0;

            // The settler prefab plus the configured one, if it differs.
            List<string> prefabs = new List<string> { "AnnoViking" };
            // A configured prefab equal to the default is skipped, so the same ZDOs are never
            // scanned twice.
            if (Plugin.SettlerPrefab.Value != "AnnoViking") prefabs.Add(Plugin.SettlerPrefab.Value);
            foreach (string prefab in prefabs)
            {
                tmp.Clear();
                int offset = 0, guard = 0;
                // The iterative fetch returns true once finished. The guard caps the number of
                // calls at 100000.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, tmp, ref offset) && guard++ < 100000) { }
                foreach (ZDO z in tmp)
                {
                    // ZDOs for which Col.Mine is false are ignored entirely, and are neither
                    // counted nor removed.
                    if (z == null || !z.IsValid() || !Col.Mine(z)) continue;
                    // Soldiers and scouts are tallied per lodge without de-duplication and are
                    // never removed here.
                    if (z.GetBool("anno_soldier", false))
                    {
                        int lodgeBid = z.GetInt("anno_hbid", 0);
                        int cur; soldierTally.TryGetValue(lodgeBid, out cur); soldierTally[lodgeBid] = cur + 1;
                        solTotal++; solZ.Add(z);
                        continue;
                    }
                    if (z.GetBool("anno_scout", false))
                    {
                        int lodgeBid = z.GetInt("anno_hbid", 0);
                        int cur; scoutTally.TryGetValue(lodgeBid, out cur); scoutTally[lodgeBid] = cur + 1;
                        scoTotal++; scoZ.Add(z);
                        continue;
                    }
                    if (!z.GetBool("anno_settler", false)) continue;
                    int bid = z.GetInt("anno_hbid", 0);
                    bool walker = z.GetInt("anno_job", 0) == (int)Job.Walker;
                    // In Vikings mode settlers of the configured prefab are removed.
                    bool replacedPrefab = Vikings.Enabled && prefab != "AnnoViking";
                    // A settler with no lodge is removed. So is every settler of the configured
                    // prefab while Vikings mode is on.
                    if (bid == 0 || replacedPrefab) { drop.Add(z); continue; }
                    long key = Key(bid, walker);
                    // Scan order decides which copy survives: the first ZDO for a lodge and role
                    // is kept and any later one is removed.
                    if (!kept.Add(key)) { drop.Add(z); continue; } // a twin
                    tally[key] = 1;
                    if (!walker) worker[bid] = z;
                    keptCount++;
                }
            }
            count.Clear();
            foreach (var kv in tally) count[kv.Key] = kv.Value;
            workers.Clear();
            foreach (var kv in worker) workers[kv.Key] = kv.Value;
            soldiers.Clear();
            foreach (var kv in soldierTally) soldiers[kv.Key] = kv.Value;
            SoldiersTotal = solTotal;
            scouts.Clear();
            foreach (var kv in scoutTally) scouts[kv.Key] = kv.Value;
            ScoutsTotal = scoTotal;
            SoldierZdos.Clear(); SoldierZdos.AddRange(solZ);
            ScoutZdos.Clear(); ScoutZdos.AddRange(scoZ);
            Total = keptCount;

            // Removal happens only after the new tallies are in place, so the counts already
            // exclude the removed ZDOs.
            foreach (ZDO z in drop) Remove(z);
            if (drop.Count > 0)
            {
                // Set only when something was removed, so it holds the size of the most recent
                // non-empty cleanup.
                LastRemoved = drop.Count;
                Plugin.Log("[Roster] removed " + drop.Count + " broken/duplicate settlers, " + keptCount + " remain");
            }
            Ready = true;
        }

        // Destroy a stray – claim it first, so the destruction is ours to make.
        private static void Remove(ZDO z)
        {
            try
            {
                // With a live instance, ownership is claimed and the object is destroyed through
                // the scene. Otherwise the bare ZDO is taken over by this session and destroyed
                // directly.
                ZNetView nv = ZNetScene.instance.FindInstance(z);
                if (nv != null)
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(nv.gameObject);
                    return;
                }
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            catch (System.Exception e) { Plugin.Warn("Roster remove: " + e.Message); }
        }
    }
}
