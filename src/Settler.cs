/*
 * Runs one settler NPC. Awake restores the settler's home building id, home position and job from
 * the networked ZDO, then names and dresses the body. Tick runs a state machine: it picks a target
 * near home, walks there through BaseAI methods called by reflection, works the target, collects
 * the drops into a private carry dictionary and delivers them to the nearest warehouse. Station,
 * Walker and Farm jobs skip the shared switch and run their own loops. A static Claimed set shared
 * by all instances makes Closest skip targets that other settlers hold: Go claims the new target
 * and Release frees the old one. MoveTo adds stuck handling on top of BaseAI movement: it first
 * steers straight at the goal, then teleports the settler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// Bewohner mit sichtbarem Wikinger-Körper: wird neben seinem Gebäude gespawnt und nutzt
    /// BaseAI (per Reflection) für Bewegung, Bäume fällen, Felsen abbauen, Sammeln, Jagen und Feldarbeit.
    public class Settler : MonoBehaviour
    {
        /// <summary>
        /// Counts stuck-teleports across all settlers. It is only ever incremented, in MoveTo.
        /// </summary>
        public static int   Teleports;
        /// <summary>
        /// Fetched in Awake and possibly null. Every reflective movement call checks it first.
        /// </summary>
        private BaseAI   ai;
        private Humanoid hum;
        private ZNetView nv;
        /// <summary>
        /// When this is 0, HutBuilding returns null and Tick treats the settler as an orphan.
        /// </summary>
        public int HutBid; // welches Haus ist mein Zuhause
        /// <summary>
        /// Only x and z matter: Awake rebuilds it with y = 0. Tick and Debug use it to ask whether
        /// the home's zone is loaded.
        /// </summary>
        private Vector3  hutPos; // zuhause ohne Lookup
        /// <summary>
        /// Last building that HutBuilding resolved. It is reused while it stays Valid and keeps the
        /// same Bid.
        /// </summary>
        private AnnoBuilding hutCache;
        private State state;
        private GameObject target;
        /// <summary>
        /// Seconds since the last Go call, which resets it. The state branches use it for give-up
        /// limits. TickWalker sets it negative to create a random pause.
        /// </summary>
        private float timer;
        /// <summary>
        /// Counts down every tick. Idle only searches for new work once it reaches 0, so a failed
        /// search is not repeated every frame.
        /// </summary>
        private float searchCd;
        /// <summary>
        /// Time left until the next hit in Work. It is reset from the job's interval divided by
        /// Speed.
        /// </summary>
        private float hitCd;
        /// <summary>
        /// Total item count over all entries in carry. Pick, TripLoot and Deliver keep it in step
        /// with the dictionary.
        /// </summary>
        private int carried;
        /// <summary>
        /// Station toggle: picks whether the next goal is the nearest warehouse or home.
        /// </summary>
        private bool wanderToStore;
        /// <summary>
        /// Enabled, non-trigger colliders of this body. Ignore pairs them with other settlers and
        /// the local player.
        /// </summary>
        private Collider[] body;
        /// <summary>
        /// Local player whose colliders were last ignored. Tick redoes IgnorePlayer when
        /// Player.m_localPlayer no longer matches.
        /// </summary>
        private Player bodyPlayer;
        private Vector3 jitter;
        /// <summary>
        /// Sideways shift in metres that Lane applies to road path points, so walkers keep to one
        /// side of the road.
        /// </summary>
        private const float LaneOffset = 0.55f;
        private float toolCd;
        /// <summary>
        /// Seconds spent without a resolvable home. After 12 the owner may destroy the settler.
        /// </summary>
        private float orphanT;
        private bool lookDone;
        /// <summary>
        /// Grows by 1 on each Idle search that finds nothing for a hunter carrying no goods. Once
        /// it passes 12, a trip starts.
        /// </summary>
        private float noPreyT;
        /// <summary>
        /// Length in seconds of the on-site part of a hunting trip, from StartTrip.
        /// </summary>
        private float tripTime;
        private bool tripArrived;
        private Vector3 tripPoint;
        /// <summary>
        /// Random offset of up to 7 m around tripPoint. The hunter walks to it, and it is re-rolled
        /// whenever that spot is reached.
        /// </summary>
        private Vector3 stalk;
        private Vector3 walkGoal;
        private bool walking;
        /// <summary>
        /// Road path for the current walk, already shifted by Lane. walkIdx is the next point to
        /// reach, and walkGoal follows the last point.
        /// </summary>
        private List<Vector3> walkPath;
        private int walkIdx;
        /// <summary>
        /// Free field spot picked in Farm Idle. planting marks it as pending until Work plants
        /// there or gives up.
        /// </summary>
        private Vector3 plantSpot;
        private bool planting;
        /// <summary>
        /// Last position that counted as progress, together with the accumulated stuck time. MoveTo
        /// uses both.
        /// </summary>
        private Vector3 lastPos;
        private float stuckT;
        /// <summary>
        /// Time of the last MoveTo call. A gap of over 0.5 s restarts stuck tracking, so pauses do
        /// not count as being stuck.
        /// </summary>
        private float lastMoveCall;
        /// <summary>
        /// Incremented in MoveTo only for Walkers, when BaseAI's MoveTo returns true while the goal
        /// is still more than dist + 1 and at least 6 m away.
        /// </summary>
        public static int PathFails; // DIAG: wie oft die KI das Ziel nicht erreichte
        /// <summary>
        /// Accumulated time of those early Walker results. After 1.5 s the settler steers straight
        /// at the goal instead.
        /// </summary>
        private float noPathT;

        public Job Job = Job.Holz;
        /// <summary>
        /// Item prefab name mapped to count. Goods stay here until Deliver hands them to the
        /// economy.
        /// </summary>
        private readonly Dictionary<string, int> carry = new Dictionary<string, int>();
        /// <summary>
        /// Diagnostic text written when a walker finishes a walk. Debug shows it.
        /// </summary>
        public string LastEnd = "";

        /// <summary>
        /// Every enabled settler. OnEnable adds and OnDisable removes, so SetupBody can pair
        /// colliders with existing settlers.
        /// </summary>
        public static readonly List<Settler> All = new List<Settler>();
        /// <summary>
        /// Stuck-teleport log. MoveTo trims it to the newest 30 lines.
        /// </summary>
        public static readonly List<string> StuckLog = new List<string>();
        /// <summary>
        /// Targets currently held by some settler. Closest skips these, so two settlers do not work
        /// the same object.
        /// </summary>
        private static readonly HashSet<GameObject> Claimed = new HashSet<GameObject>();
        /// <summary>
        /// Handles to BaseAI methods looked up by name. Any of them may be null, and each use
        /// checks for that before invoking.
        /// </summary>
        private static readonly MethodInfo miMoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly MethodInfo miStop = AccessTools.Method(typeof(BaseAI), "StopMoving");
        private static readonly MethodInfo miTowards = AccessTools.Method(typeof(BaseAI), "MoveTowards", new Type[] { typeof(Vector3), typeof(bool) });
        private static readonly MethodInfo miLookAt = AccessTools.Method(typeof(BaseAI), "LookAt", new Type[] { typeof(Vector3) });
        /// <summary>
        /// Private picked flag of Pickable. When the lookup fails, the finders and Alive treat
        /// every pickable as unpicked.
        /// </summary>
        private static readonly FieldInfo fiPicked = AccessTools.Field(typeof(Pickable), "m_picked");
        /// <summary>
        /// Collection sets per job, matched against the drop's prefab name from Util.PrefabName.
        /// </summary>
        private static readonly HashSet<string> WoodItems = new HashSet<string> { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood" };
        private static readonly HashSet<string> StoneItems = new HashSet<string> { "Stone", "Flint" };
        private static readonly HashSet<string> GatherItems = new HashSet<string> { "Raspberry", "Blueberries", "Mushroom", "MushroomYellow", "Thistle", "Dandelion", "Flint", "Stone", "Wood", "Carrot", "CarrotSeeds" };
        private static readonly HashSet<string> HuntItems = new HashSet<string> { "RawMeat", "DeerMeat", "DeerHide", "LeatherScraps", "NeckTail", "TrophyDeer", "TrophyBoar" };
        /// <summary>
        /// Matched against Character.m_name in FindPrey. These are localization keys, not prefab
        /// names.
        /// </summary>
        public static readonly HashSet<string> Prey = new HashSet<string> { "$enemy_deer", "$enemy_boar", "$enemy_neck" };

        private enum State { Idle, ToTarget, Work, Collect, ToStore, Wander, Trip }

        /// <summary>
        /// Readable status for the current state. The Work and ToTarget wording also depends on the
        /// job.
        /// </summary>
        public string StateText {
            get {
                switch (state) {
                    case State.ToTarget: return this.Job == Job.Jagd ? "stalking prey" : "walking to work";
                    case State.Work:     return this.Job == Job.Farm ? "planting" : this.Job == Job.Holz ? "chopping" : this.Job == Job.Stein ? "mining stone" : this.Job == Job.Jagd ? "hunting" : "working";
                    case State.Collect:  return "picking up";
                    case State.ToStore:  return "hauling " + carried + " goods to the warehouse";
                    case State.Wander:   return this.Job == Job.Walker ? "strolling" : "working";
                    case State.Trip:     return "hunting in the wild";
                    default:         return "idle";
                }
            }
        }
        public static string JobName(Job j) { return j == Job.Holz ? "Lumberjack" : j == Job.Stein ? "Stonecutter" : j == Job.Sammeln ? "Forager" : j == Job.Jagd ? "Hunter" : j == Job.Farm ? "Farmer" : j == Job.Walker ? "Resident" : "Worker"; }

        /// <summary>
        /// Reads the ZDO keys written by Spawn and falls back to 0 or 1 when a key is missing. Then
        /// it names and outfits the body.
        /// </summary>
        private void Awake() {
            ai  = GetComponent<BaseAI>();
            hum = GetComponent<Humanoid>();
            nv  = GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) {
                HutBid = nv.GetZDO().GetInt("anno_hbid", 0);
                hutPos = new Vector3(nv.GetZDO().GetFloat("anno_hx", 0f), 0f, nv.GetZDO().GetFloat("anno_hz", 0f));
                this.Job = (Job)nv.GetZDO().GetInt("anno_job", 1);
            }
            if (hum != null) {
                // Tier is clamped to 1..3 before it indexes TierNames. TrimEnd removes every
                // trailing 's' of the tier name before the job is appended.
                int tier = nv != null && nv.IsValid() ? Mathf.Clamp(nv.GetZDO().GetInt("anno_tier", 1), 1, 3) : 1;
                hum.m_name = Defs.TierNames[tier].TrimEnd('s') + " (" + JobName(this.Job) + ")";
                Vikings.Outfit(hum, nv, this.Job);
            }
        }

        /// <summary>
        /// With Viking bodies enabled, the owner removes a settler built from any other prefab and
        /// skips all further setup.
        /// </summary>
        private void Start() {
            if (Vikings.Enabled && nv != null && nv.IsValid() && nv.IsOwner() && Util.PrefabName(gameObject) != "AnnoViking") {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            SetupBody();
            // Multiplicative hash of the instance id, using wrapping unchecked arithmetic. It
            // gives each settler a fixed pseudo-random seed.
            uint h = (uint)(GetInstanceID() * -1640531535);
            // The angle comes from the low bits modulo 360. The radius comes from higher bits: 0.6
            // m plus 0 to 0.99, so 0.6 to 1.59 m.
            float ang = (h % 360u) * Mathf.Deg2Rad;
            float rad = 0.6f + ((h >> 9) % 100u) / 100f;
            jitter = new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
        }

        private void SetupBody() {
            // OnEnable runs before Start, so All already contains this settler. That is why the
            // loop below skips itself.
            body = GetComponentsInChildren<Collider>().Where(c => c != null && c.enabled && !c.isTrigger).ToArray();
            // Each new settler pairs its colliders with every settler already present. Later
            // settlers do the same with this one, which covers all pairs.
            foreach (Settler s in All)
                if (s != null && s != this && s.body != null) Ignore(body, s.body);
            IgnorePlayer();
        }

        private void IgnorePlayer() {
            Player p = Player.m_localPlayer;
            bodyPlayer = p;
            // With no local player yet, bodyPlayer stays null. Tick retries once a player appears.
            if (p == null || body == null) return;
            Ignore(body, p.GetComponentsInChildren<Collider>().Where(c => c != null && c.enabled && !c.isTrigger).ToArray());
        }

        /// <summary>
        /// Disables physics contact for every pair of colliders from the two arrays. Errors from
        /// individual pairs are swallowed so the other pairs still get set.
        /// </summary>
        private static void Ignore(Collider[] a, Collider[] b) {
            foreach (Collider x in a)
                foreach (Collider y in b)
                    if (x != null && y != null && x != y) {
                        try { Physics.IgnoreCollision(x, y, true); } catch { }
                    }
        }

        /// <summary>
        /// Horizontal perpendicular pointing to the right of d. For example, a direction of (0,0,1)
        /// gives (1,0,0).
        /// </summary>
        private static Vector3 RightOf(Vector3 d) {
            d.y = 0f;
            d.Normalize();
            return new Vector3(d.z, 0f, -d.x);
        }

        /// <summary>
        /// Shifts a polyline sideways by off. Paths that are null or have fewer than 2 points come
        /// back unchanged. At a corner the offset uses the sum of the two right-normals.
        /// </summary>
        private static List<Vector3> Lane(List<Vector3> pts, float off) {
            if (pts == null || pts.Count < 2) return pts;
            var res = new List<Vector3>(pts.Count);
            for (int i = 0; i < pts.Count; i++) {
                Vector3 inDir  = i > 0 ? pts[i] - pts[i - 1] : pts[1] - pts[0];
                Vector3 outDir = i < pts.Count - 1 ? pts[i + 1] - pts[i] : inDir;
                Vector3 r = RightOf(inDir);
                Vector3 n = r + RightOf(outDir);
                // A full U-turn makes the two normals cancel, so the incoming normal is used
                // instead.
                if (n.sqrMagnitude < 0.0001f) n = r;
                n.Normalize();
                // Corners are pushed out by 1/cos of half the turn angle, capped at 2x. At a 90°
                // turn the dot product is about 0.707, so 0.55 m becomes about 0.78 m.
                float scale = 1f / Mathf.Max(0.5f, Vector3.Dot(n, r));
                Vector3 p = pts[i] + n * off * scale;
                // The shifted point is snapped back to the ground height.
                p.y = Util.Ground(p);
                res.Add(p);
            }
            return res;
        }

        private void OnEnable() { All.Add(this); }
        /// <summary>
        /// Frees the claimed target, so a disabled settler does not keep other settlers off it.
        /// </summary>
        private void OnDisable() { All.Remove(this); Release(); }

        public static void Spawn(AnnoBuilding hut) { Spawn(hut, hut.Def.Job); }

        /// <summary>
        /// Creates a settler 2.5 m to the hut's right and 0.3 m above the ground. It writes the ZDO
        /// keys that Awake reads when the settler is loaded later.
        /// </summary>
        public static void Spawn(AnnoBuilding hut, Job job) {
            string prefabName = Vikings.Enabled ? "AnnoViking" : Plugin.SettlerPrefab.Value;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { Plugin.Warn("Settler prefab not found: " + prefabName); return; }
            Vector3 pos = hut.transform.position + hut.transform.right * 2.5f;
            pos.y = Util.Ground(pos) + 0.3f;
            GameObject go = Instantiate(prefab, pos, Quaternion.identity);
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            zdo.Set("anno_settler", true);
            Col.Stamp(zdo);
            int bid = hut.Bid;
            zdo.Set("anno_hbid", bid);
            zdo.Set("anno_hx", hut.transform.position.x);
            zdo.Set("anno_hz", hut.transform.position.z);
            zdo.Set("anno_job", (int)job);
            // Walkers take the house tier, at least 1. Every other job takes the building's worker
            // tier.
            int tier = job == Job.Walker ? Mathf.Max(1, hut.Def.HouseTier) : hut.Def.WorkerTier;
            zdo.Set("anno_tier", tier);
            Roster.Note(bid, job == Job.Walker);
            // Awake of an active prefab runs inside Instantiate, before these keys exist. So the
            // fields, outfit and name are set directly here.
            Settler s = go.GetComponent<Settler>() ?? go.AddComponent<Settler>();
            s.HutBid = bid;
            s.hutPos = hut.transform.position;
            s.Job = job;
            s.hum = go.GetComponent<Humanoid>();
            Vikings.Outfit(s.hum, view, job);
            if (s.hum != null) s.hum.m_name = Defs.TierNames[tier].TrimEnd('s') + " (" + JobName(s.Job) + ")";
        }

        /// <summary>
        /// Returns the cached building while it is still valid. Otherwise it scans AnnoBuilding.All
        /// by Bid. The result is null when HutBid is 0 or no building matches.
        /// </summary>
        public AnnoBuilding HutBuilding() {
            if (HutBid == 0) return null;
            if (hutCache != null && hutCache.Valid && hutCache.Bid == HutBid) return hutCache;
            hutCache = null;
            foreach (AnnoBuilding b in AnnoBuilding.All)
                if (b != null && b.Valid && b.Bid == HutBid) { hutCache = b; break; }
            return hutCache;
        }

        /// <summary>
        /// The hut label is the building name if found. Otherwise it is NO-ID for id 0, MISSING
        /// when the home zone is loaded but has no building, and far when the zone is unloaded.
        /// </summary>
        public string Debug() {
            AnnoBuilding hut = HutBuilding();
            bool loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(hutPos);
            return JobName(this.Job) + " hut=" + (hut != null ? hut.Def.Name : HutBid == 0 ? "NO-ID" : loaded ? "MISSING" : "far")
                + " state=" + state + " t=" + timer.ToString("F1") + " walking=" + walking + " goal=" + walkGoal.ToString("F0")
                + " pathFails=" + PathFails + " last[" + LastEnd + "]";
        }

        public void Tick(float dt) {
            timer += dt;
            toolCd -= dt;
            // The tool for the job is re-equipped every 3 seconds.
            if (toolCd <= 0f) { toolCd = 3f; Vikings.EquipTool(hum, this.Job); }
            if (!lookDone) {
                // The flag is set before the call, so a failing look is logged once and not
                // retried.
                lookDone = true;
                try { Vikings.ApplyLook(hum, nv); } catch (Exception e) { Plugin.Warn("Look: " + e.Message); }
            }
            if (body != null && Player.m_localPlayer != bodyPlayer) IgnorePlayer();
            searchCd -= dt;
            hitCd -= dt;

            AnnoBuilding hut = HutBuilding();
            // Without a home the settler stands still. A bid still listed in HouseGen.PendingBids
            // keeps the orphan timer at 0.
            if (hut == null) {
                Stop();
                if (HouseGen.PendingBids.Contains(HutBid)) { orphanT = 0f; return; }
                orphanT += dt;
                bool loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(hutPos);
                // Only the owner removes the settler, after 12 s, and only if it has no id or its
                // home zone is loaded. A far, unloaded home does not count as missing.
                if (orphanT > 12f && nv != null && nv.IsOwner() && (HutBid == 0 || loaded)) {
                    Plugin.Log("[Settler] removing orphan " + JobName(this.Job));
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }
            orphanT = 0f;
            Vector3 home = hut.transform.position;

            if (this.Job == Job.Station) { TickStation(dt, hut); return; }
            if (this.Job == Job.Walker)  { TickWalker(dt, hut); return; }
            if (this.Job == Job.Farm)    { TickFarm(dt, hut); return; }

            switch (state) {
                case State.Idle: {
                    // The capacity is CarryMax plus the tech bonus. A full load goes straight to
                    // the warehouse.
                    if (carried >= Plugin.CarryMax.Value + Tech.CarryBonus) { Go(State.ToStore, null); return; }
                    if (searchCd > 0f) { MoveTo(dt, home, 4f); return; }
                    searchCd = 1f;
                    GameObject work;
                    // Priority order for lumberjacks: fallen logs, then loose drops, then job
                    // work. Other jobs take drops first. The drop search runs for every job.
                    GameObject drop = FindDrop(home, CollectSet());
                    if (this.Job == Job.Holz && (work = Find<TreeLog>(home)) != null) { Go(State.ToTarget, work); return; }
                    if (drop != null) { Go(State.Collect, drop); return; }
                    if ((work = FindWork(home)) != null) { noPreyT = 0f; Go(State.ToTarget, work); return; }
                    if (carried > 0) { Go(State.ToStore, null); return; }
                    // A hunter who finds neither prey nor drops for more than 12 consecutive
                    // searches leaves on an off-screen hunting trip.
                    if (this.Job == Job.Jagd && (noPreyT += 1f) > 12f) { StartTrip(hut); return; }
                    MoveTo(dt, home, 4f);
                    return;
                }
                case State.Trip: {
                    if (!tripArrived) {
                        // Arrival counts after reaching the point or after 30 s. The timer is
                        // reset so that tripTime measures time spent on site.
                        if (MoveTo(dt, tripPoint, 3f) || timer > 30f) { tripArrived = true; timer = 0f; }
                        return;
                    }
                    if (timer < tripTime) {
                        if (MoveTo(dt, tripPoint + stalk, 1.5f)) {
                            Vector2 r = UnityEngine.Random.insideUnitCircle * 7f;
                            stalk = new Vector3(r.x, 0f, r.y);
                        }
                        return;
                    }
                    // Once tripTime has passed, loot is granted directly and carried home.
                    TripLoot();
                    noPreyT = 0f;
                    Go(State.ToStore, null);
                    return;
                }
                case State.ToTarget: {
                    if (!Alive(target)) { Go(State.Idle, null); return; }
                    // Hunters stop at 14m and shoot; fallen logs need 3.2m because of the trunk radius;
                    // everything else 2.4m.
                    float reach = this.Job == Job.Jagd ? 14f : target.GetComponent<TreeLog>() != null ? 3.2f : 2.4f;
                    // Only hunters run.
                    bool arrived = MoveTo(dt, target.transform.position, reach, this.Job == Job.Jagd);
                    float d = Flat(target.transform.position - transform.position);
                    // Besides a reported arrival, being within reach, or within 5 m after 8 s, is
                    // also accepted. The state is set without Go, so the target stays claimed into
                    // Work.
                    if (arrived || d <= reach || (timer > 8f && d < 5f)) {
                        Stop();
                        state = State.Work;
                        timer = 0f;
                        hitCd = 0.5f;
                        return;
                    }
                    // Gives up after 40 s for hunters and 25 s for other jobs.
                    if (timer > (this.Job == Job.Jagd ? 40f : 25f)) Go(State.Idle, null);
                    return;
                }
                case State.Work: {
                    if (!Alive(target)) { Go(State.Idle, null); return; }
                    float d = Flat(target.transform.position - transform.position);
                    // Prey that gets further than 18 m away is chased again. The gap between 18 m
                    // and the 14 m reach stops the hunter switching back and forth at the edge.
                    if (this.Job == Job.Jagd && d > 18f) { state = State.ToTarget; timer = 0f; return; }
                    Stop();
                    LookAt(target.transform.position);
                    if (hitCd <= 0f) {
                        // The interval shrinks with Speed. For example, a lumberjack at Speed 2
                        // hits every 0.7 s.
                        hitCd = (this.Job == Job.Jagd ? 1.8f : 1.4f) / Speed;
                        DoWork(target);
                    }
                    // Work on one target is limited to 40 s.
                    if (timer > 40f) Go(State.Idle, null);
                    return;
                }
                case State.Collect: {
                    if (target == null) { Go(State.Idle, null); return; }
                    // Picks up within 1.3 m, or within 2.5 m after 6 s. Gives up after 20 s.
                    if (MoveTo(dt, target.transform.position, 1.3f) || (timer > 6f && Flat(target.transform.position - transform.position) < 2.5f)) {
                        Pick(target.GetComponent<ItemDrop>());
                        Go(State.Idle, null);
                        return;
                    }
                    if (timer > 20f) Go(State.Idle, null);
                    return;
                }
                case State.ToStore: {
                    // The nearest warehouse is looked up again every tick. Without one, the
                    // settler waits near home and keeps its goods.
                    AnnoBuilding store = Economy.NearestLager(transform.position);
                    if (store == null) { MoveTo(dt, home, 4f); return; }
                    if (MoveTo(dt, store.transform.position, 2.5f) || (timer > 30f && Flat(store.transform.position - transform.position) < 5f)) {
                        Stop();
                        Deliver(store);
                        Go(State.Idle, null);
                    }
                    return;
                }
                default:
                    return;
            }
        }

        /// <summary>
        /// Gathering speed for the job multiplied by the level multiplier of the home building. It
        /// divides hit intervals, search cooldowns and trip length.
        /// </summary>
        private float Speed { get { return Tech.GatherSpeed(this.Job) * Levels.Mult(HutBuilding()); } }

        /// <summary>
        /// Tries up to 12 random points on a ring of 0.8 to 1.1 times WorkRadius around home. It
        /// rejects points below water + 0.5 and road cells, and falls back to home.
        /// </summary>
        private void StartTrip(AnnoBuilding hut) {
            Vector3 home = hut.transform.position;
            float rich = Regrowth.Richness(hut);
            Vector3 point = home;
            for (int i = 0; i < 12; i++) {
                Vector2 r = UnityEngine.Random.insideUnitCircle.normalized * Plugin.WorkRadius.Value * UnityEngine.Random.Range(0.8f, 1.1f);
                Vector3 p = home + new Vector3(r.x, 0f, r.y);
                p.y = Util.Ground(p);
                if (!(p.y < AnnoWorld.Water + 0.5f) && !Roads.IsRoadCell(p)) { point = p; break; }
            }
            // Go runs first because it resets timer and target. The trip fields are set
            // afterwards.
            Go(State.Trip, null);
            tripPoint = point;
            stalk = Vector3.zero;
            tripArrived = false;
            // Example: HuntTrip gives 60, the random factor is 1 and Speed is 1.5, so the hunter
            // spends 40 s on site.
            tripTime = Regrowth.HuntTrip(rich) * UnityEngine.Random.Range(0.8f, 1.2f) / Speed;
        }

        /// <summary>
        /// Grants loot without any world drops. With 60% chance: 1 or 2 DeerMeat and 1 hide (2
        /// hides 30% of the time). Otherwise 1 or 2 RawMeat and 1 or 2 LeatherScraps, since the
        /// integer Range excludes its maximum.
        /// </summary>
        private void TripLoot() {
            Action<string, int> add = (item, n) => {
                if (n <= 0) return;
                int have;
                carry.TryGetValue(item, out have);
                carry[item] = have + n;
                carried += n;
            };
            if (UnityEngine.Random.value < 0.6f) {
                add("DeerMeat", UnityEngine.Random.Range(1, 3));
                add("DeerHide", UnityEngine.Random.value < 0.7f ? 1 : 2);
                return;
            }
            add("RawMeat", UnityEngine.Random.Range(1, 3));
            add("LeatherScraps", UnityEngine.Random.Range(1, 3));
        }

        /// <summary>
        /// Alternates between home and the nearest warehouse. Reaching the goal, or 25 s passing,
        /// stops the settler. The goal only flips once 12 s have passed since the last flip, so the
        /// settler lingers at each end. Without a warehouse the goal stays at home.
        /// </summary>
        private void TickStation(float dt, AnnoBuilding hut) {
            state = State.Wander;
            Vector3 goal = hut.transform.position;
            if (wanderToStore) {
                AnnoBuilding store = Economy.NearestLager(transform.position);
                if (store != null) goal = store.transform.position;
            }
            if (MoveTo(dt, goal, 2.5f) || timer > 25f) {
                Stop();
                if (timer > 12f) { wanderToStore = !wanderToStore; timer = 0f; }
            }
        }

        /// <summary>
        /// Rests until timer reaches 4 s. Then it picks a random valid building within 150 m other
        /// than home, or home itself if there is none, and follows a lane-shifted road path there.
        /// </summary>
        private void TickWalker(float dt, AnnoBuilding home) {
            state = State.Wander;
            if (!walking) {
                if (timer < 4f) { Stop(); return; }
                List<AnnoBuilding> others = AnnoBuilding.All.Where(b => b != null && b.Valid && b != home && Flat(b.transform.position - transform.position) < 150f).ToList();
                Vector3 dest = others.Count > 0 ? others[UnityEngine.Random.Range(0, others.Count)].transform.position : home.transform.position;
                walkPath = Lane(Roads.FindPath(transform.position, dest), LaneOffset);
                walkIdx = 0;
                Vector2 r = UnityEngine.Random.insideUnitCircle * 2.5f;
                // The final goal is scattered up to 2.5 m around the path's end, or up to 3.75 m
                // around the destination when there is no path.
                walkGoal = walkPath != null && walkPath.Count > 0
                    ? walkPath[walkPath.Count - 1] + new Vector3(r.x, 0f, r.y)
                    : dest + new Vector3(r.x * 1.5f, 0f, r.y * 1.5f);
                walking = true;
                timer = 0f;
            }
            bool onPath = walkPath != null && walkIdx < walkPath.Count;
            Vector3 goal = onPath ? walkPath[walkIdx] : walkGoal;
            // Path points are accepted at 1.3 m and the final goal at 1.8 m. Each reached point
            // advances walkIdx.
            if (MoveTo(dt, goal, onPath ? 1.3f : 1.8f)) {
                if (onPath) { walkIdx++; return; }
                LastEnd = "end t=" + timer.ToString("F2") + " d=" + Flat(goal - transform.position).ToString("F1") + " dt=" + dt.ToString("F3")
                    + " path=" + (walkPath != null ? walkPath.Count : -1) + " ai=" + DebugAI();
                Stop();
                walking = false;
                // A negative start makes the next rest last between 4 and 9 seconds.
                timer = UnityEngine.Random.Range(-5f, 0f);
                return;
            }
            // A walk is abandoned after 120 s.
            if (timer > 120f) { Stop(); walking = false; timer = 0f; }
        }

        /// <summary>
        /// The field comes from the hut's ZDO: anno_fs is the size, anno_fx and anno_fz the centre
        /// (defaulting to the hut) and anno_fyaw the rotation. A size of 0 means there is no field,
        /// and the farmer waits at home.
        /// </summary>
        private void TickFarm(float dt, AnnoBuilding hut) {
            ZDO zdo = hut.NV.GetZDO();
            float size = zdo.GetFloat("anno_fs", 0f);
            Vector3 home = hut.transform.position;
            if (size <= 0f) { MoveTo(dt, home, 4f); return; }
            Vector3 field = new Vector3(zdo.GetFloat("anno_fx", home.x), 0f, zdo.GetFloat("anno_fz", home.z));
            field.y = Util.Ground(field);
            Quaternion rot = Quaternion.Euler(0f, zdo.GetFloat("anno_fyaw", 0f), 0f);
            var crops = new HashSet<string> { hut.Def.CropItem };
            switch (state) {
                case State.Idle: {
                    planting = false;
                    // Priorities: full load, then crop drops on the field, then ripe plants, then
                    // the first free planting spot. Failing all of these, the farmer delivers any
                    // leftovers or returns home.
                    if (carried >= Plugin.CarryMax.Value + Tech.CarryBonus) { Go(State.ToStore, null); return; }
                    // Between searches, farmers stand still instead of walking home.
                    if (searchCd > 0f) { Stop(); return; }
                    searchCd = 1f;
                    GameObject drop = FindDrop(field, crops);
                    if (drop != null) { Go(State.Collect, drop); return; }
                    GameObject ripe = FindRipe(field, rot, size);
                    if (ripe != null) { Go(State.ToTarget, ripe); return; }
                    foreach (Vector3 spot in Fields.Spots(field, rot, size)) {
                        if (Fields.Free(spot)) {
                            plantSpot = spot;
                            planting = true;
                            // The state is set without Go because a spot is not a GameObject and
                            // is never claimed. Fields.Free is checked again before planting.
                            state = State.Work;
                            timer = 0f;
                            break;
                        }
                    }
                    if (!planting) {
                        if (carried > 0) { Go(State.ToStore, null); return; }
                        MoveTo(dt, home, 4f);
                        return;
                    }
                    break;
                }
                case State.ToTarget: {
                    if (!Alive(target)) { Go(State.Idle, null); return; }
                    // Harvesting happens within 1.6 m, or within 3 m after 8 s, by interacting
                    // with the plant as this settler. Later Idle searches for crop drops collect
                    // whatever lands on the field.
                    if (MoveTo(dt, target.transform.position, 1.6f) || (timer > 8f && Flat(target.transform.position - transform.position) < 3f)) {
                        Pickable pick = target.GetComponent<Pickable>();
                        if (Plugin.SwingAnimation.Value && hum != null) {
                            try { hum.StartAttack(null, false); } catch { }
                        }
                        if (pick != null) {
                            try { pick.Interact(hum, false, false); } catch { }
                        }
                        Go(State.Idle, null);
                        // A short cooldown, so the next harvest or planting search follows
                        // quickly.
                        searchCd = 0.5f;
                        return;
                    }
                    if (timer > 20f) { Go(State.Idle, null); return; }
                    break;
                }
                case State.Work: {
                    if (!planting) { Go(State.Idle, null); return; }
                    // Planting happens within 1.2 m of the spot or after 10 s. The crop is placed
                    // using the hut's crop definition and group.
                    if (MoveTo(dt, plantSpot, 1.2f) || timer > 10f) {
                        Stop();
                        if (Fields.Free(plantSpot)) Fields.Plant(hut.Def.Crop, plantSpot, hut.Group);
                        planting = false;
                        Go(State.Idle, null);
                        searchCd = 0.4f;
                        return;
                    }
                    break;
                }
                case State.Collect: {
                    if (target == null) { Go(State.Idle, null); return; }
                    if (MoveTo(dt, target.transform.position, 1.3f) || (timer > 6f && Flat(target.transform.position - transform.position) < 2.5f)) {
                        Pick(target.GetComponent<ItemDrop>());
                        Go(State.Idle, null);
                        return;
                    }
                    if (timer > 20f) { Go(State.Idle, null); return; }
                    break;
                }
                case State.ToStore: {
                    AnnoBuilding store = Economy.NearestLager(transform.position);
                    if (store == null) { MoveTo(dt, home, 4f); return; }
                    if (MoveTo(dt, store.transform.position, 2.5f) || (timer > 30f && Flat(store.transform.position - transform.position) < 5f)) {
                        Stop();
                        Deliver(store);
                        Go(State.Idle, null);
                        return;
                    }
                    break;
                }
                default:
                    // Any state this loop does not handle, such as Wander or Trip left over from
                    // another job, resets to Idle.
                    Go(State.Idle, null);
                    break;
            }
        }

        /// <summary>
        /// Box centred 1 m above the field and rotated with it. Its half extents are size/2 + 0.5
        /// horizontally and 3 vertically, so a size of 10 gives an 11 m square box 6 m tall.
        /// Triggers are included.
        /// </summary>
        private GameObject FindRipe(Vector3 center, Quaternion rot, float size) {
            var found = new List<GameObject>();
            foreach (Collider c in Physics.OverlapBox(center + Vector3.up, new Vector3(size / 2f + 0.5f, 3f, size / 2f + 0.5f), rot, -1, QueryTriggerInteraction.Collide)) {
                Pickable p = c.GetComponentInParent<Pickable>();
                if (p == null) continue;
                if (fiPicked == null || !(bool)fiPicked.GetValue(p)) found.Add(p.gameObject);
            }
            return Closest(found.Distinct());
        }

        /// <summary>
        /// Jobs without their own set get an empty set, so FindDrop returns at once.
        /// </summary>
        private HashSet<string> CollectSet() {
            switch (this.Job) {
                case Job.Holz:    return WoodItems;
                case Job.Stein:   return StoneItems;
                case Job.Sammeln: return GatherItems;
                case Job.Jagd:    return HuntItems;
                default:          return new HashSet<string>();
            }
        }

        private GameObject FindWork(Vector3 home) {
            switch (this.Job) {
                case Job.Holz:    return FindTree(home);
                case Job.Stein:   return FindRock(home);
                case Job.Sammeln: return FindPickable(home);
                case Job.Jagd:    return FindPrey(home);
                default:          return null;
            }
        }

        /// <summary>
        /// A target counts as gone when it is destroyed, its Character is dead, or its Pickable is
        /// already picked.
        /// </summary>
        private static bool Alive(GameObject t) {
            if (t == null) return false;
            Character ch = t.GetComponent<Character>();
            if (ch != null && ch.IsDead()) return false;
            Pickable p = t.GetComponent<Pickable>();
            if (p != null && fiPicked != null && (bool)fiPicked.GetValue(p)) return false;
            return true;
        }

        /// <summary>
        /// Every state change goes through here, so the old claim is always released before a new
        /// one is made.
        /// </summary>
        private void Go(State s, GameObject t) {
            Release();
            state = s;
            target = t;
            if (t != null) Claimed.Add(t);
            timer = 0f;
        }

        private void Release() {
            // A destroyed target reads as null, so the reference itself is checked.
            if (!ReferenceEquals(target, null)) Claimed.Remove(target);
            target = null;
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// Sphere of WorkRadius on all layers. Triggers are only included when asked for, which
        /// pickables and drops need.
        /// </summary>
        private Collider[] Near(Vector3 center, bool triggers = false) {
            return Physics.OverlapSphere(center, Plugin.WorkRadius.Value, -1, triggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Nearest by squared distance to the settler, not to home. Claimed objects are skipped,
        /// and null means nothing is free.
        /// </summary>
        private GameObject Closest(IEnumerable<GameObject> gos) {
            GameObject best = null;
            float bestD = float.MaxValue;
            foreach (GameObject g in gos) {
                if (g == null || Claimed.Contains(g)) continue;
                float d = (g.transform.position - transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = g; }
            }
            return best;
        }

        private GameObject Find<T>(Vector3 center) where T : Component {
            return Closest(Near(center).Select(c => c.GetComponentInParent<T>()).Where(t => t != null).Select(t => t.gameObject).Distinct());
        }

        /// <summary>
        /// Prefers trees at least 11 m from home when 3 or more of them exist, so trees near the
        /// house are left while farther ones remain.
        /// </summary>
        private GameObject FindTree(Vector3 home) {
            List<GameObject> all = Near(home).Select(c => c.GetComponentInParent<TreeBase>()).Where(t => t != null).Select(t => t.gameObject).Distinct().ToList();
            List<GameObject> far = all.Where(g => Flat(g.transform.position - home) >= 11f).ToList();
            return Closest(far.Count >= 3 ? far : all);
        }

        /// <summary>
        /// Checks MineRock5 first, then MineRock, then any Destructible whose name contains "rock".
        /// </summary>
        private GameObject FindRock(Vector3 center) {
            var found = new List<GameObject>();
            foreach (Collider c in Near(center)) {
                MineRock5 r5 = c.GetComponentInParent<MineRock5>();
                if (r5 != null) { found.Add(r5.gameObject); continue; }
                MineRock r = c.GetComponentInParent<MineRock>();
                if (r != null) { found.Add(r.gameObject); continue; }
                Destructible d = c.GetComponentInParent<Destructible>();
                if (d != null && d.name.ToLowerInvariant().Contains("rock")) found.Add(d.gameObject);
            }
            return Closest(found.Distinct());
        }

        private GameObject FindPickable(Vector3 center) {
            var found = new List<GameObject>();
            foreach (Collider c in Near(center, true)) {
                Pickable p = c.GetComponentInParent<Pickable>();
                if (p == null) continue;
                if (fiPicked == null || !(bool)fiPicked.GetValue(p)) found.Add(p.gameObject);
            }
            return Closest(found.Distinct());
        }

        /// <summary>
        /// Scans all characters rather than colliders. It accepts living, untamed prey within 1.8
        /// times WorkRadius of home.
        /// </summary>
        private GameObject FindPrey(Vector3 center) {
            var found = new List<GameObject>();
            foreach (Character c in Character.GetAllCharacters()) {
                if (c == null || c.IsDead() || c.IsTamed() || !Prey.Contains(c.m_name)) continue;
                if (Flat(c.transform.position - center) > Plugin.WorkRadius.Value * 1.8f) continue;
                found.Add(c.gameObject);
            }
            return Closest(found);
        }

        private GameObject FindDrop(Vector3 center, HashSet<string> items) {
            if (items.Count == 0) return null;
            var found = new List<GameObject>();
            foreach (Collider c in Near(center, true)) {
                ItemDrop d = c.GetComponentInParent<ItemDrop>();
                if (d != null && d.m_itemData != null && items.Contains(Util.PrefabName(d.gameObject))) found.Add(d.gameObject);
            }
            return Closest(found.Distinct());
        }

        /// <summary>
        /// Foragers harvest by interacting and go straight back to Idle, with a cooldown of 0.6 s
        /// divided by Speed. Other jobs build a hit aimed 1 m above the target, with tool tier 10
        /// and damage typed by job.
        /// </summary>
        private void DoWork(GameObject t) {
            if (Plugin.SwingAnimation.Value && hum != null) {
                try { hum.StartAttack(null, false); } catch { }
            }
            if (this.Job == Job.Sammeln) {
                Pickable p = t.GetComponent<Pickable>();
                if (p != null) {
                    try { p.Interact(hum, false, false); } catch { }
                }
                Go(State.Idle, null);
                searchCd = 0.6f / Speed;
                return;
            }
            var hit = new HitData();
            hit.m_toolTier = 10;
            hit.m_point = t.transform.position + Vector3.up * 1f;
            hit.m_dir = (t.transform.position - transform.position).normalized;
            // Stone hits are re-aimed by PlayerWorker.AimHit from chest height.
            if (this.Job == Job.Stein) PlayerWorker.AimHit(hit, t, transform.position + Vector3.up);
            switch (this.Job) {
                case Job.Holz:  hit.m_damage.m_chop = Plugin.ChopDamage.Value; break;
                case Job.Stein: hit.m_damage.m_pickaxe = Plugin.ChopDamage.Value * 1.5f; break;
                case Job.Jagd:  hit.m_damage.m_pierce = 30f; break;
            }
            Character ch = t.GetComponent<Character>();
            // Creatures take the hit and stay in Work until they die.
            if (ch != null) {
                try { ch.Damage(hit); } catch { }
                return;
            }
            // Objects are searched for IDestructible on themselves and then their parents. If none
            // is found, or the hit throws, the settler returns to Idle.
            IDestructible dest = t.GetComponent<IDestructible>() ?? t.GetComponentInParent<IDestructible>();
            if (dest == null) { Go(State.Idle, null); return; }
            try { dest.Damage(hit); }
            catch (Exception e) {
                Plugin.Warn("Arbeit fehlgeschlagen: " + e.Message);
                Go(State.Idle, null);
            }
        }

        /// <summary>
        /// Takes the whole stack and removes the drop. A networked drop is claimed first, so this
        /// client owns the object it destroys.
        /// </summary>
        private void Pick(ItemDrop drop) {
            if (drop == null || drop.m_itemData == null) return;
            string item = Util.PrefabName(drop.gameObject);
            int n = drop.m_itemData.m_stack;
            ZNetView view = drop.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(drop.gameObject);
            } else {
                Destroy(drop.gameObject);
            }
            int have;
            carry.TryGetValue(item, out have);
            carry[item] = have + n;
            carried += n;
        }

        /// <summary>
        /// Economy.Add returns the amount it could not store. Only that remainder is put back into
        /// carry, and a toast warns when anything is left over.
        /// </summary>
        private void Deliver(AnnoBuilding store) {
            var left = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> kv in carry) {
                int rest = Economy.Add(kv.Key, kv.Value, store.transform.position);
                if (rest > 0) left[kv.Key] = rest;
            }
            carry.Clear();
            carried = 0;
            foreach (KeyValuePair<string, int> kv in left) {
                carry[kv.Key] = kv.Value;
                carried += kv.Value;
            }
            if (carried > 0) AnnoMode.Toast("Warehouse full!");
        }

        /// <summary>
        /// Reads private BaseAI pathing fields through Traverse for diagnostics. On any error it
        /// returns the exception message instead.
        /// </summary>
        private string DebugAI() {
            try {
                Traverse tr = Traverse.Create(ai);
                List<Vector3> path = tr.Field("m_path").GetValue() as List<Vector3>;
                return "res=" + tr.Field("m_lastFindPathResult").GetValue()?.ToString()
                    + " lastT=" + ((float)tr.Field("m_lastFindPathTime").GetValue()).ToString("F2")
                    + " now=" + Time.time.ToString("F2")
                    + " n=" + (path != null ? path.Count : -1);
            } catch (Exception e) {
                return e.Message;
            }
        }

        /// <summary>
        /// Returns true once within dist horizontally. Stuck time only builds up while the settler
        /// is still farther than dist, inside the active area and moving less than 0.25 m.
        /// </summary>
        private bool MoveTo(float dt, Vector3 p, float dist, bool run = false) {
            float d = Flat(p - transform.position);
            if (Time.time - lastMoveCall > 0.5f) { stuckT = 0f; lastPos = transform.position; }
            lastMoveCall = Time.time;
            bool active = true;
            try { active = ZNetScene.instance == null || !ZNetScene.instance.OutsideActiveArea(transform.position); } catch { }
            if (d > dist && active) {
                if (Flat(transform.position - lastPos) > 0.25f) { lastPos = transform.position; stuckT = 0f; }
                else stuckT += dt;
            } else {
                stuckT = 0f;
            }
            // After 2.5 s stuck, BaseAI's pathing is bypassed by steering straight at the goal.
            if (stuckT > 2.5f && ai != null) {
                Vector3 dir = p - transform.position;
                dir.y = 0f;
                // After 9 s stuck, the settler is logged and teleported onto the goal if it is
                // within 6 m, otherwise 3 m toward it. It lands 0.1 m above the ground.
                if (stuckT > 9f) {
                    Teleports++;
                    StuckLog.Add(DateTime.Now.ToString("HH:mm:ss") + " " + JobName(this.Job) + " " + state + " at " + transform.position.ToString("F0") + " -> " + p.ToString("F0") + " d=" + d.ToString("F1"));
                    if (StuckLog.Count > 30) StuckLog.RemoveAt(0);
                    Vector3 to = d < 6f ? p : transform.position + dir.normalized * 3f;
                    to.y = Util.Ground(to) + 0.1f;
                    Rigidbody rb = GetComponent<Rigidbody>();
                    if (rb != null) { rb.position = to; rb.linearVelocity = Vector3.zero; }
                    transform.position = to;
                    stuckT = 0f;
                    lastPos = to;
                    return Flat(p - to) <= dist;
                }
                if (miTowards != null) {
                    try { miTowards.Invoke(ai, new object[] { dir.normalized, run }); return false; } catch { }
                }
            }
            if (ai != null && miMoveTo != null) {
                try {
                    object res = miMoveTo.Invoke(ai, new object[] { dt, p, dist, run });
                    if (res is bool) {
                        bool ok = (bool)res;
                        // Walker only: when the AI reports arrival but the goal is still far, the
                        // settler waits 1.5 s of such results, then steers straight toward the
                        // goal.
                        if (ok && d > dist + 1f && d >= 6f && this.Job == Job.Walker) {
                            PathFails++;
                            noPathT += dt;
                            if (noPathT < 1.5f) return false;
                            Vector3 ahead = p - transform.position;
                            ahead.y = 0f;
                            if (miTowards != null) {
                                try { miTowards.Invoke(ai, new object[] { ahead.normalized, run }); return false; } catch { }
                            }
                        } else {
                            noPathT = 0f;
                        }
                        return ok;
                    }
                } catch { }
            }
            // Used when reflection is missing or throws. In that case arrival is a plain distance
            // check.
            return Flat(p - transform.position) <= dist;
        }

        private void Stop() {
            if (ai != null && miStop != null) {
                try { miStop.Invoke(ai, null); } catch { }
            }
        }

        private void LookAt(Vector3 p) {
            if (ai != null && miLookAt != null) {
                try { miLookAt.Invoke(ai, new object[] { p }); } catch { }
            }
        }
    }
}
