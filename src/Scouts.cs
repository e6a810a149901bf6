using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // Scouting for all lodges – training, spawning and moving scouts.
    public static class Scouts
    {
        public const int PerLodge = 2;
        public const float TrainSeconds = 20f;
        public const float Sight = 48f;
        public const float MaxRange = 2200f;
        public const float Speed = 6f;

        private static float tickTimer;

        /// <summary>
        /// The cost is charged once per queued scout, when training is requested.
        /// </summary>
        public static readonly Dictionary<string, int> TrainCost = new Dictionary<string, int> { { "Coins", 10 }, { "Wood", 5 } };
        private static readonly System.Random rnd = new System.Random();
        public static string LastInfo = "";

        public static int PerLodgeFor(int lv)
        {
            // two at level 1, one more per level up to level 3
            return PerLodge + (Mathf.Clamp(lv, 1, Levels.Max) - 1);
        }

        public static int PerLodgeOf(AnnoBuilding b) { return PerLodgeFor(Levels.Of(b)); }

        // Last known position of each lodge, by id.
        static readonly Dictionary<int, Vector3> lodgePos = new Dictionary<int, Vector3>();

        public static AnnoBuilding LodgeOf(int bid)
        {
            return AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Bid == bid && b.Type == BType.Spaeherhuette);
        }

        // Confirmed gone, not merely not loaded – same rule as everywhere else.
        public static bool LodgeKnownGone(int bid)
        {
            Vector3 pos;
            if (!lodgePos.TryGetValue(bid, out pos)) return false;
            // The lodge counts as gone only if its last known zone is loaded now and still holds
            // no lodge. A lodge that was never seen, or is being rebuilt or moved, never counts as gone.
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(pos) && LodgeOf(bid) == null
                && !HouseGen.PendingBids.Contains(bid);
        }

        // All scouts belonging to one lodge, per the roster.
        public static List<ZDO> Of(int bid)
        {
            return Roster.ScoutZdos.Where(z => z != null && z.IsValid() && z.GetInt("anno_hbid", 0) == bid).ToList();
        }

        // Where this scout should be heading, and whether there is currently
        // anywhere to head – read from the ZDO so the target survives an owner
        // change mid-trip.
        public static bool Goal(ZDO z, Vector3 pos, out Vector3 goal)
        {
            int mode = z.GetInt(Scout.ModeKey, Scout.Home), bid = z.GetInt("anno_hbid", 0);
            goal = pos;
            // A scout whose lodge is confirmed gone has nowhere to head.
            if (LodgeKnownGone(bid)) return false;
            if (mode == Scout.Home)
            {
                Vector3 at;
                AnnoBuilding b = LodgeOf(bid);
                // Scouts wait 3 m in front of the lodge. Its position is remembered for when it
                // unloads.
                if (b != null) { at = b.transform.position + b.transform.forward * 3f; lodgePos[bid] = b.transform.position; }
                else if (!lodgePos.TryGetValue(bid, out at)) at = AnnoWorld.Home;
                goal = at;
                return true;
            }
            float tx = z.GetFloat(Scout.TxKey, float.NaN), tz = z.GetFloat(Scout.TzKey, float.NaN);
            // NaN marks "no target yet": a scout newly set to Auto picks a frontier on its next
            // tick.
            if (float.IsNaN(tx))
            {
                NewFrontier(z, pos);
                // Without a frontier the scout was sent home, and heads for its lodge.
                if (z.GetInt(Scout.ModeKey, Scout.Home) == Scout.Home) return Goal(z, pos, out goal);
                tx = z.GetFloat(Scout.TxKey, pos.x); tz = z.GetFloat(Scout.TzKey, pos.z);
            }
            goal = new Vector3(tx, 0, tz);
            goal.y = AnnoWorld.Height(goal);
            return true;
        }

        public static void Reached(ZDO z, Vector3 pos)
        {
            int mode = z.GetInt(Scout.ModeKey, Scout.Home);
            if (mode == Scout.Home) return;
            // Reaching a manual target switches the scout to automatic exploring.
            if (mode == Scout.Target) { Own(z); z.Set(Scout.ModeKey, Scout.Auto); } // a one-off request is a one-off
            NewFrontier(z, pos);
        }

        // The way ahead is water: try a random spot on land 30–70 m away,
        // otherwise pick a new frontier.
        public static void Blocked(ZDO z, Vector3 pos)
        {
            int mode = z.GetInt(Scout.ModeKey, Scout.Home);
            if (mode == Scout.Home) return;
            Own(z);
            z.Set(Scout.ModeKey, Scout.Auto);
            float water = AnnoWorld.Water;
            // Up to 12 random tries, each 30–70 m from pos. This needs 0.8 m above water, which is
            // stricter than the 0.4 m move test, so a chosen spot is not refused at once.
            for (int i = 0; i < 12; i++)
            {
                float bearing = (float)(rnd.NextDouble() * Mathf.PI * 2);
                float ring = 30f + (float)rnd.NextDouble() * 40f;
                Vector3 p = new Vector3(pos.x + Mathf.Cos(bearing) * ring, 0, pos.z + Mathf.Sin(bearing) * ring);
                if (AnnoWorld.Height(p) < water + 0.8f) continue;
                z.Set(Scout.TxKey, p.x); z.Set(Scout.TzKey, p.z);
                return;
            }
            NewFrontier(z, pos);
        }

        // Pick a frontier and aim at it. With none left the scout returns home.
        static void NewFrontier(ZDO z, Vector3 pos)
        {
            Own(z);
            Vector3 frontier;
            if (Fog.Frontier(pos, AnnoWorld.Home, MaxRange, rnd, out frontier))
            {
                z.Set(Scout.TxKey, frontier.x); z.Set(Scout.TzKey, frontier.z);
                return;
            }
            // Without a frontier the old target stays on the ZDO, but Home mode ignores it.
            z.Set(Scout.ModeKey, Scout.Home);
            AnnoMode.Toast("A scout found no more land to explore and returns");
        }

        public static void Order(ZDO z, int mode, Vector3 target)
        {
            if (z == null) return;
            Own(z);
            z.Set(Scout.ModeKey, mode);
            if (mode == Scout.Target)
            {
                z.Set(Scout.TxKey, target.x); z.Set(Scout.TzKey, target.z);
                return;
            }
            // Clears the target so Goal picks a new frontier on demand. Home keeps the old target.
            if (mode == Scout.Auto) z.Set(Scout.TxKey, float.NaN);
        }

        private static void Own(ZDO z)
        {
            try { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); } catch { }
        }

        // Within 60 m of the camera focus in anno mode, else of the local player.
        public static bool Watched(Vector3 p)
        {
            Vector3 focus = AnnoMode.Active ? AnnoMode.Focus
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : p;
            Vector3 d = p - focus; d.y = 0;
            return d.magnitude < 60f;
        }

        // Moves scouts nobody is watching directly along the ZDO, twice a second.
        public static void Tick(float dt)
        {
            if (!AnnoWorld.Loaded || ZNetScene.instance == null) return;
            tickTimer += dt;
            if (tickTimer < 0.5f) return;
            // The time actually elapsed is used, so the step length stays right even if ticks come
            // late.
            float elapsed = tickTimer;
            tickTimer = 0f;

            float water = AnnoWorld.Water;
            foreach (ZDO z in Roster.ScoutZdos.ToList())
            {
                if (z == null || !z.IsValid()) continue;
                ZNetView znv = ZNetScene.instance.FindInstance(z);
                // The watchdog runs for every scout, watched or not.
                Watchdog(z, znv != null ? znv.transform.position : z.GetPosition(), elapsed);
                // Watched, loaded scouts are left to Scout.Tick.
                if (znv != null && AnnoWorld.Live(znv.transform.position) && Watched(znv.transform.position)) continue;

                Vector3 pos = znv != null ? znv.transform.position : z.GetPosition();
                Vector3 goal;
                if (!Goal(z, pos, out goal)) continue;

                Vector3 d = new Vector3(goal.x - pos.x, 0, goal.z - pos.z);
                if (d.magnitude < 3f) { Reached(z, pos); continue; }

                // The step is Speed times elapsed time and never overshoots. For example, 6 m/s
                // over 0.5 s moves 3 m.
                Vector3 np = pos + d.normalized * Mathf.Min(d.magnitude, Speed * elapsed);
                float h = AnnoWorld.Height(np);
                // The step is tested before moving, so a scout never walks into water.
                if (h < water + 0.4f) { Blocked(z, pos); continue; }
                np.y = h + 0.2f;

                Own(z);
                if (znv != null)
                {
                    if (znv.IsValid() && !znv.IsOwner()) znv.ClaimOwnership();
                    Expeditions.MoveBody(znv.gameObject, np);
                }
                z.SetPosition(np);
                Fog.Reveal(np, Sight);
            }
        }

        // A scout that has not moved 3 m in 12 s is sent to a fresh frontier.
        static void Watchdog(ZDO z, Vector3 pos, float dt)
        {
            // Home scouts are not tracked, so a scout sent out again starts fresh.
            if (z.GetInt(Scout.ModeKey, Scout.Home) == Scout.Home) { track.Remove(z.m_uid); return; }
            Track tr;
            // The first sighting only records the position and starts timing on the next tick.
            if (!track.TryGetValue(z.m_uid, out tr)) { track[z.m_uid] = new Track { Pos = pos }; return; }
            Vector3 dv = pos - tr.Pos; dv.y = 0;
            if (dv.magnitude > 3f) { tr.Pos = pos; tr.StillFor = 0f; return; }
            tr.StillFor += dt;
            if (tr.StillFor < 12f) return;
            tr.StillFor = 0f;
            tr.Pos = pos;
            // A stuck Home scout never gets here. Auto or Target scouts are forced to Auto with a
            // new frontier.
            Order(z, Scout.Auto, Vector3.zero);
            NewFrontier(z, pos);
        }

        private class Track { public Vector3 Pos; public float StillFor; }

        private static readonly Dictionary<ZDOID, Track> track = new Dictionary<ZDOID, Track>();

        public static int Queue(AnnoBuilding b)
        {
            if (b == null || !b.Valid) return 0;
            // Unlike SetQueue, this reads the queue without checking ownership.
            return b.NV.GetZDO().GetInt("anno_queue", 0);
        }

        private static void SetQueue(AnnoBuilding b, int n)
        {
            // Only the owner writes the queue, and it never goes below zero.
            if (b != null && b.Valid && b.NV.IsOwner()) b.NV.GetZDO().Set("anno_queue", Mathf.Max(0, n));
        }

        public static int QueuedTotal()
        {
            return Ledger.Of(BType.Spaeherhuette).Sum(e => e.Z.GetInt("anno_queue", 0));
        }

        // Queues one scout at the lodge; returns why not, or null.
        public static string Train(AnnoBuilding b)
        {
            // Queued scouts count toward the cap, so paying for more than the lodge can hold is
            // refused.
            if (Roster.Scouts(b.Bid) + Queue(b) >= PerLodgeOf(b))
                return "This lodge already has " + PerLodgeOf(b) + " scouts";
            if (!DevTools.FreeBuild)
            {
                if (Economy.FreeWorkers(1) <= 0) return "No free Vikings – every Viking already has a job";
                if (!Economy.Has(TrainCost))
                {
                    return "Missing: " + Economy.Missing(TrainCost);
                }
                // Payment is taken before the queue is bumped. If the owner claim fails, SetQueue
                // writes nothing and the payment is not returned.
                Economy.Spend(TrainCost);
            }
            b.NV.ClaimOwnership();
            SetQueue(b, Queue(b) + 1);
            return null;
        }

        public static void TickLodge(AnnoBuilding b, float dt)
        {
            // Ticking a lodge refreshes its last known position for LodgeKnownGone.
            lodgePos[b.Bid] = b.transform.position;
            int queued = Queue(b);
            if (queued <= 0) { b.ProdTimer = 0f; b.Status = "Ready"; return; }
            // A full lodge drops its whole queue, and the payment for it is not returned.
            if (Roster.Scouts(b.Bid) >= PerLodgeOf(b)) { SetQueue(b, 0); return; }
            // Higher levels train faster. With a multiplier of 2, 20 s of training takes 10 s.
            b.ProdTimer += dt * Levels.Mult(b);
            b.Status = "Training " + Mathf.RoundToInt(b.ProdTimer / TrainSeconds * 100f) + "%";
            if (b.ProdTimer < TrainSeconds) return;
            b.ProdTimer = 0f;
            // The queue goes down before the spawn, so a failed spawn still uses up the slot.
            SetQueue(b, queued - 1);
            try { Spawn(b); }
            catch (Exception e) { Plugin.Warn("Scout spawn: " + e); }
        }

        private static void Spawn(AnnoBuilding b)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("AnnoViking") : null;
            if (prefab == null) return;
            Vector3 at = b.transform.position + b.transform.right * 2f;
            at.y = Util.Ground(at) + 0.3f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            ZNetView znv = go.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return;
            ZDO z = znv.GetZDO();
            // These fields match what Roster reads: anno_scout routes it into the scout tally, and
            // anno_hbid ties it to this lodge.
            z.Set("anno_scout", true);
            Col.Stamp(z);
            z.Set("anno_hbid", b.Bid);
            z.Set("anno_job", (int)Job.Walker);
            z.Set("anno_tier", 2);
            // Noted at once, so the lodge cap holds before the next roster scan.
            Roster.NoteScout(b.Bid, z);
            Order(z, Scout.Auto, Vector3.zero);
            try { NewFrontier(z, at); } catch { }
            if (go.GetComponent<Scout>() == null) go.AddComponent<Scout>();
            AnnoMode.Notify("A scout is ready and heads into the fog", null, null);
        }
    }
}
