/*
 * Turns the local player into an automated worker that clears queued resource objects and hauls
 * the goods to the nearest warehouse. Order fills the queue, and a per-step Tick runs a state
 * machine that walks to the nearest target, strikes or picks it, gathers nearby drops and delivers
 * goods. Tick only records wishes (yaw, move, run, attack pulse) in static fields, and
 * ApplyControls later turns them into a reflective Player.SetControls call. Scripted yaw and run
 * values override those wishes until ScriptUntil. Stop clears the queue and state and holds back
 * delivery.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimAnno
{
    public static class PlayerWorker
    {
        /// <summary>
        /// Idle picks work, Walk approaches the target, Work swings or picks, Collect gathers drops
        /// near workSpot, and Deliver unloads at the warehouse.
        /// </summary>
        private enum State { Idle, Walk, Work, Collect, Deliver }
        private static State state = State.Idle;
        private static GameObject target;
        private static Vector3 workSpot;
        /// <summary>
        /// timer counts seconds since the last Go and drives every state timeout; swingCd counts
        /// down to the next swing.
        /// </summary>
        private static float timer, swingCd;
        /// <summary>
        /// Wishes read by ApplyControls; Tick clears wantMove and wantRun at the start of each
        /// call, while attackPulse stays set until ApplyControls consumes it.
        /// </summary>
        private static bool wantMove, wantRun, attackPulse;
        private static float wantYaw;
        private static Vector3 lastPos;
        /// <summary>
        /// pathT counts down to the next path rebuild, stuckT measures time without real progress,
        /// and detourT is the time left in a sidestep.
        /// </summary>
        private static float pathT, stuckT, detourT;
        /// <summary>
        /// Flipped before each detour, so successive sidesteps alternate between left and right.
        /// </summary>
        private static int detourSide = 1;
        private static List<Vector3> path = new List<Vector3>();
        private static int pathIdx;
        /// <summary>
        /// Starts far away so the first WalkTo call is always more than 1 m from it and builds a
        /// path.
        /// </summary>
        private static Vector3 pathGoal = new Vector3(1e9f, 0, 0);
        /// <summary>
        /// Last step length from Tick, because WalkTo has no dt parameter of its own.
        /// </summary>
        private static float tickDt = 0.02f;

        /// <summary>
        /// Pending targets; Idle takes out the nearest one, so a target that is in progress is no
        /// longer listed here.
        /// </summary>
        public static readonly List<GameObject> Queue = new List<GameObject>();

        public static bool Busy { get { return state != State.Idle || Queue.Count > 0; } }
        /// <summary>
        /// ApplyControls only drives the player while this holds or a scripted window is open.
        /// </summary>
        public static bool Controlling { get { return Busy && AnnoMode.Active; } }

        // nur Rohstoffe, keine Bauteile/Mobs; Anno-Felder ausgenommen
        public static GameObject Clearable(Component c)
        {
            // Anything under a building piece or a character is rejected first, then resource
            // component types are tried in a fixed order and the first match is the result.
            if (c == null || c.GetComponentInParent<Piece>() != null || c.GetComponentInParent<Character>() != null) return null;
            Component res = c.GetComponentInParent<TreeBase>();
            if (res == null) res = c.GetComponentInParent<TreeLog>();
            if (res == null) res = c.GetComponentInParent<MineRock5>();
            if (res == null) res = c.GetComponentInParent<MineRock>();
            if (res == null) res = c.GetComponentInParent<Destructible>();
            if (res == null) res = c.GetComponentInParent<Pickable>();
            if (res == null) return null;
            ZNetView v = res.GetComponent<ZNetView>();
            if (v != null && v.IsValid() && v.GetZDO().GetBool("anno_field", false)) return null;
            return res.gameObject;
        }

        /// <summary>
        /// Known component types decide first, and only then is the lowercased name checked. A
        /// plain Destructible named "Stump" gives "Stumps", and a null object gives an empty
        /// string.
        /// </summary>
        public static string Kind(GameObject g)
        {
            if (g == null) return "";
            if (g.GetComponent<TreeBase>() != null) return "Trees";
            if (g.GetComponent<TreeLog>() != null) return "Logs";
            if (g.GetComponent<MineRock5>() != null || g.GetComponent<MineRock>() != null) return "Rocks";
            if (g.GetComponent<Pickable>() != null) return "Pickables";
            string n = g.name.ToLowerInvariant();
            if (n.Contains("stub") || n.Contains("stump")) return "Stumps";
            if (n.Contains("rock") || n.Contains("stone")) return "Stones";
            return "Bushes & other";
        }

        public static string StateText
        {
            get
            {
                switch (state)
                {
                    // Queue.Count excludes the current target, which was already removed from the
                    // queue.
                    case State.Walk: return "walking there (" + Queue.Count + " left)";
                    case State.Work: return target != null && target.GetComponent<Pickable>() != null ? "picking" : "clearing";
                    case State.Collect: return "picking up";
                    case State.Deliver: return "hauling everything to the warehouse";
                    default: return Queue.Count > 0 ? "starting..." : "nothing to do";
                }
            }
        }

        /// <summary>
        /// Duplicates and nulls are skipped, and the toast reports the whole queue size, not the
        /// number added.
        /// </summary>
        public static void Order(IEnumerable<GameObject> things)
        {
            foreach (GameObject t in things)
                if (t != null && !Queue.Contains(t)) Queue.Add(t);
            // Clears any pause so goods can be delivered as soon as the new queue runs empty.
            deliverPause = 0f;
            AnnoMode.Toast("Your Viking is clearing " + Queue.Count + " objects");
        }

        public static void Stop()
        {
            Queue.Clear();
            state = State.Idle;
            deliverPause = Time.time + 60f;            // nach dem Abbruch eine Minute nicht liefern
            target = null;
            wantMove = attackPulse = false;
        }

        private static Player P { get { return Player.m_localPlayer; } }
        private static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

        /// <summary>
        /// Read by reflection; if the field cannot be found, Done only reports destroyed objects.
        /// </summary>
        private static readonly System.Reflection.FieldInfo fiPicked = AccessTools.Field(typeof(Pickable), "m_picked");
        private static bool Done(GameObject t)
        {
            // A destroyed Unity object also compares equal to null, so cleared targets count as
            // done.
            if (t == null) return true;
            Pickable pk = t.GetComponent<Pickable>();
            if (pk != null && fiPicked != null && (bool)fiPicked.GetValue(pk)) return true;
            return false;
        }

        /// <summary>
        /// Pickables need 1.4 m. Other objects get their largest horizontal collider half-extent
        /// plus 1.2, clamped to the range 1.8 to 7: a half-extent of 0.5 gives 1.7, raised to 1.8,
        /// and 4 gives 5.2.
        /// </summary>
        private static float Reach(GameObject t)
        {
            if (t.GetComponent<Pickable>() != null) return 1.4f;
            float r = 0f;
            foreach (Collider cl in t.GetComponentsInChildren<Collider>())
            {
                if (cl.isTrigger) continue;
                Vector3 e = cl.bounds.extents;
                r = Mathf.Max(r, Mathf.Max(e.x, e.z));
            }
            return Mathf.Clamp(r + 1.2f, 1.8f, 7f);
        }

        public static void Tick(float dt)
        {
            Player pl = P;
            // A dead or missing player cancels all work through Stop.
            if (pl == null || pl.IsDead()) { Stop(); return; }
            // Reset before the mode check, so leaving Anno mode stops walking on the next
            // ApplyControls.
            wantMove = false; wantRun = false;
            if (!AnnoMode.Active) return;       // außerhalb des Anno-Modus ruht der Helfer
            timer += dt; swingCd -= dt; tickDt = dt;

            switch (state)
            {
                case State.Idle:
                {
                    // Prunes finished targets and then picks the nearest remaining one by full 3D
                    // distance.
                    Queue.RemoveAll(Done);
                    // With an empty queue, a delivery starts only once the pause has passed, goods
                    // are carried and a warehouse exists.
                    if (Queue.Count > 0)
                    {
                        target = Queue.OrderBy(t => (t.transform.position - pl.transform.position).sqrMagnitude).First();
                        Queue.Remove(target);
                        Go(State.Walk);
                    }
                    else if (Time.time >= deliverPause && MaterialCount() > 0 && Economy.NearestLager(pl.transform.position) != null)
                        Go(State.Deliver);
                    break;
                }
                case State.Walk:
                {
                    // After a 30 s timeout the target is dropped without requeueing, and Idle
                    // moves on to the next one.
                    if (Done(target)) { Go(State.Idle); break; }
                    if (WalkTo(target.transform.position, Reach(target)))
                    {
                        // The 0.3 s delay comes before the first swing. workSpot keeps the
                        // target's position for the log search and the drop collection after the
                        // target is gone.
                        Go(State.Work); swingCd = 0.3f;
                        workSpot = target.transform.position;
                    }
                    else if (timer > 30f) { Go(State.Idle); }
                    break;
                }
                case State.Work:
                {
                    if (Done(target))
                    {
                        // Stamm gefallen: der Stumpf darunter ist abgeräumt – jetzt zum Stamm
                        GameObject log = Near<TreeLog>(workSpot, 12f);
                        // The log becomes the target without entering the queue.
                        if (log != null) { target = log; Go(State.Walk); }
                        else Go(State.Collect);
                        break;
                    }
                    Face(target.transform.position);
                    Pickable pk = target.GetComponent<Pickable>();
                    if (pk != null)
                    {
                        // A pickable is used once, and errors are ignored; the state moves to
                        // Collect either way to gather what fell.
                        try { pk.Interact(pl, false, false); }
                        catch { }
                        target = null;
                        Go(State.Collect);
                        break;
                    }
                    bool rock = target.GetComponent<MineRock5>() != null || target.GetComponent<MineRock>() != null || Kind(target) == "Stones";
                    EquipTool(pl, rock);
                    if (swingCd <= 0f)
                    {
                        // One hit every 1.15 s. The damage is applied directly here, and
                        // attackPulse only requests the attack input.
                        swingCd = 1.15f;
                        attackPulse = true;
                        IDestructible dest = target.GetComponent<IDestructible>() ?? target.GetComponentInParent<IDestructible>();
                        if (dest != null)
                        {
                            HitData hit = new HitData();
                            // Sets both chop and pickaxe damage so one hit works on trees and
                            // rocks alike.
                            hit.m_damage.m_chop = 35; hit.m_damage.m_pickaxe = 35;
                            hit.m_toolTier = 10;
                            AimHit(hit, target, pl.transform.position + Vector3.up);
                            hit.m_dir = (target.transform.position - pl.transform.position).normalized;
                            try { hit.SetAttacker(pl); } catch { }
                            try { dest.Damage(hit); }
                            catch (Exception e) { Plugin.Warn("Abbauen: " + e.Message); }
                        }
                    }
                    // Abandons a target that survives 60 s of hitting.
                    if (timer > 60f) Go(State.Idle);
                    break;
                }
                case State.Collect:
                {
                    // Searches within 10 m of workSpot, but NearDrop ranks drops by distance from
                    // the player.
                    GameObject drop = NearDrop(workSpot, 10f);
                    if (drop == null || timer > 20f)
                    {
                        // ein Rundgang geht zurück zur Lagerhalle, sobald er voll ist
                        if (Queue.Count == 0 || MaterialCount() >= 60) Go(State.Deliver);
                        else Go(State.Idle);
                        break;
                    }
                    // A reach of 0.4 m makes the player step onto the drop itself.
                    WalkTo(drop.transform.position, 0.4f);
                    break;
                }
                case State.Deliver:
                {
                    AnnoBuilding lager = Economy.NearestLager(pl.transform.position);
                    if (lager == null || MaterialCount() == 0) { Go(State.Idle); break; }
                    // After 40 s the unload happens even if the warehouse was never reached.
                    if (WalkTo(lager.transform.position, 2.5f) || timer > 40f)
                    {
                        // If nothing could be moved, a 45 s pause stops Idle from restarting the
                        // delivery at once.
                        if (Unload(pl) == 0) { deliverPause = Time.time + 45f; AnnoMode.Toast("Warehouse full – your Viking keeps the goods for now"); }
                        Go(State.Idle);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Every transition restarts timer, which all state timeouts measure.
        /// </summary>
        private static void Go(State s) { state = s; timer = 0f; }

        // Trifft den Collider des Objekts, der dem Ausgangspunkt am nächsten liegt
        public static void AimHit(HitData hit, GameObject target, Vector3 from)
        {
            // With no usable collider, the hit falls back to 1 m above the object's position with
            // a null collider.
            Collider best = null;
            float bd = float.MaxValue;
            Vector3 bp = target.transform.position + Vector3.up;
            foreach (Collider cl in target.GetComponentsInChildren<Collider>())
            {
                if (cl == null || !cl.enabled || cl.isTrigger || !cl.gameObject.activeInHierarchy) continue;
                Vector3 p;
                // If ClosestPoint throws, the collider's bounds centre is used instead.
                try { p = cl.ClosestPoint(from); } catch { p = cl.bounds.center; }
                float d = (p - from).sqrMagnitude;
                if (d < bd) { bd = d; best = cl; bp = p; }
            }
            hit.m_hitCollider = best;
            hit.m_point = bp;
            hit.m_radius = 0.5f;
        }

        /// <summary>
        /// Returns true once the horizontal distance is within reach and clears the path. Otherwise
        /// it steers toward the next waypoint, sets wantMove and wantRun, and returns false.
        /// </summary>
        private static bool WalkTo(Vector3 p, float reach)
        {
            Player pl = P;
            Vector3 pos = pl.transform.position;
            float dist = Flat(p - pos);
            if (dist <= reach) { path.Clear(); stuckT = 0f; return true; }

            pathT -= tickDt;
            // Rebuilds when the goal has moved more than 1 m or every 2.5 s; if the pathfinder is
            // absent or throws, the path is empty.
            if (Flat(p - pathGoal) > 1f || pathT <= 0f)
            {
                pathGoal = p; pathT = 2.5f;
                path.Clear(); pathIdx = 0;
                try
                {
                    if (Pathfinding.instance != null)
                        Pathfinding.instance.GetPath(pos, p, path, Pathfinding.AgentType.Humanoid, false, true);
                }
                catch { path.Clear(); }
            }
            while (pathIdx < path.Count && Flat(path[pathIdx] - pos) < 1f) pathIdx++;
            // Waypoints closer than 1 m are skipped, and with no path left the player heads
            // straight for the goal.
            Vector3 waypoint = pathIdx < path.Count ? path[pathIdx] : p;

            // Hängenbleiben erkennen: wenig Fortschritt -> Seitenschritt um Hindernisse; sehr lange -> 1,4 m versetzen
            if (Flat(pos - lastPos) > 0.35f) { lastPos = pos; stuckT = 0f; }
            else stuckT += tickDt;
            // After 1.2 s with less than 0.35 m of progress, a 0.9 s sidestep starts and the path
            // is rebuilt.
            if (stuckT > 1.2f && detourT <= 0f)
            {
                detourT = 0.9f;
                detourSide = -detourSide;
                pathT = 0f;     // frisch berechnen
            }
            if (detourT > 0f)
            {
                detourT -= tickDt;
                Vector3 to = waypoint - pos; to.y = 0;
                if (to.sqrMagnitude < 0.01f) to = pl.transform.forward;
                // Turns the heading 75° to one side and aims 3 m ahead, so an obstacle straight
                // ahead becomes a diagonal walk past it.
                waypoint = pos + Quaternion.Euler(0, 75f * detourSide, 0) * to.normalized * 3f;
            }
            // After 4 s stuck, seven directions from straight ahead out to ±140° are tried, and
            // the first free 1.4 m spot is used.
            if (stuckT > 4f)
            {
                // Versetzen: erster freier begehbarer Schritt, nicht in Felsen/Wände
                Vector3 forward = (pathIdx < path.Count ? path[pathIdx] : p) - pos; forward.y = 0;
                if (forward.sqrMagnitude < 0.01f) forward = pl.transform.forward;
                forward.Normalize();
                // Built lazily; 0 means not yet computed.
                if (BlockMask == 0) BlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
                foreach (float ang in new float[] { 0f, 50f, -50f, 95f, -95f, 140f, -140f })
                {
                    Vector3 dir = Quaternion.Euler(0, ang, 0) * forward;
                    Vector3 dest = pos + dir * 1.4f;
                    dest.y = Util.Ground(dest) + 0.1f;
                    // Skips spots more than 1.2 m above the player.
                    if (dest.y - pos.y > 1.2f) continue;
                    // The sphere cast rejects a blocked way there, and the capsule check rejects
                    // an occupied spot.
                    if (Physics.SphereCast(pos + Vector3.up * 1f, 0.3f, dir, out _, 1.4f, BlockMask)) continue;
                    if (Physics.CheckCapsule(dest + Vector3.up * 0.45f, dest + Vector3.up * 1.6f, 0.35f, BlockMask)) continue;
                    Rigidbody rb = pl.GetComponent<Rigidbody>();
                    // Moves the Rigidbody when there is one, otherwise the transform.
                    if (rb != null) rb.position = dest; else pl.transform.position = dest;
                    lastPos = dest;     // sonst als „hängen geblieben“ gewertet
                    break;
                }
                // Both timers reset even if no spot was free, so the next try comes 4 s later.
                stuckT = 0f; pathT = 0f;
            }

            Face(waypoint);
            wantMove = true;
            // Runs only when more than 8 m away.
            wantRun = dist > 8f;
            return false;
        }

        private static void Face(Vector3 p)
        {
            Vector3 d = p - P.transform.position; d.y = 0;
            // Atan2(x, z) puts +z at 0° and +x at 90°; a near-zero offset keeps the previous yaw.
            if (d.sqrMagnitude > 0.001f) wantYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Nearest object carrying T among non-trigger colliders on all layers within r, ranked by
        /// distance to c.
        /// </summary>
        private static GameObject Near<T>(Vector3 c, float r) where T : Component
        {
            GameObject best = null;
            float bd = float.MaxValue;
            foreach (Collider cl in Physics.OverlapSphere(c, r, -1, QueryTriggerInteraction.Ignore))
            {
                T comp = cl.GetComponentInParent<T>();
                if (comp == null) continue;
                float d = (comp.transform.position - c).sqrMagnitude;
                if (d < bd) { bd = d; best = comp.gameObject; }
            }
            return best;
        }

        /// <summary>
        /// Includes trigger colliders and ranks drops by distance from the player, not from c.
        /// </summary>
        private static GameObject NearDrop(Vector3 c, float r)
        {
            GameObject best = null;
            float bd = float.MaxValue;
            foreach (Collider cl in Physics.OverlapSphere(c, r, -1, QueryTriggerInteraction.Collide))
            {
                ItemDrop drop = cl.GetComponentInParent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) continue;
                float d = (drop.transform.position - P.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = drop.gameObject; }
            }
            return best;
        }

        // Ware = Material oder Verbrauchsgut mit Drop-Prefab
        private static bool IsGoods(ItemDrop.ItemData i)
        {
            // Only materials and consumables that have a drop prefab count as goods, since
            // unloading groups them by that prefab's name.
            ItemDrop.ItemData.ItemType t = i.m_shared.m_itemType;
            return (t == ItemDrop.ItemData.ItemType.Material || t == ItemDrop.ItemData.ItemType.Consumable) && i.m_dropPrefab != null;
        }
        /// <summary>
        /// Total stack count of all goods in the player's inventory.
        /// </summary>
        private static int MaterialCount() { return P.GetInventory().GetAllItems().Where(IsGoods).Sum(i => i.m_stack); }

        public static float ScriptYaw;       // von außen vorgegebene Blickrichtung + Lauf, gültig bis ScriptUntil
        public static bool ScriptRun;
        /// <summary>
        /// Negative means no scripted window is active.
        /// </summary>
        public static float ScriptUntil = -1f;
        /// <summary>
        /// Sets state directly instead of through Go, so timer keeps running.
        /// </summary>
        public static void PauseDelivery(float secs) { deliverPause = Time.time + secs; if (state == State.Deliver) state = State.Idle; }

        /// <summary>
        /// Groups goods by prefab name and offers each total to Economy.Add, which returns what did
        /// not fit. For 30 wood with 10 left over, 20 are removed by shared item name. Returns the
        /// total moved.
        /// </summary>
        private static int Unload(Player pl)
        {
            Inventory inv = pl.GetInventory();
            int moved = 0;
            foreach (var g in inv.GetAllItems().Where(IsGoods).GroupBy(i => Util.PrefabName(i.m_dropPrefab)).ToList())
            {
                int n = g.Sum(i => i.m_stack);
                string nm = g.First().m_shared.m_name;
                int left = Economy.Add(g.Key, n, pl.transform.position);
                int taken = n - left;
                if (taken > 0) inv.RemoveItem(nm, taken, -1, true);
                moved += taken;
            }
            if (moved > 0) AnnoMode.Toast("+" + moved + " goods delivered to the warehouse");
            return moved;
        }

        // Spitzhacke für Gestein, sonst Axt
        private static void EquipTool(Player pl, bool rock)
        {
            try
            {
                Skills.SkillType ty = rock ? Skills.SkillType.Pickaxes : Skills.SkillType.Axes;
                ItemDrop.ItemData w = pl.GetCurrentWeapon();
                if (w != null && w.m_shared.m_skillType == ty) return;
                // Falls back to any axe when no tool of the wanted kind is carried.
                ItemDrop.ItemData tool = pl.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_skillType == ty)
                                   ?? pl.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_skillType == Skills.SkillType.Axes);
                // Errors while equipping are ignored and the swing goes ahead anyway.
                if (tool != null && tool != w) pl.EquipItem(tool, true);
            }
            catch { }
        }

        /// <summary>
        /// Resolved lazily on first use and kept for later calls.
        /// </summary>
        private static System.Reflection.MethodInfo miSet;
        private static System.Reflection.ParameterInfo[] pars;
        private static System.Reflection.FieldInfo fiYaw;
        private static int BlockMask;
        /// <summary>
        /// Time.time before which no delivery starts.
        /// </summary>
        private static float deliverPause;

        /// <summary>
        /// Scripted values win over the worker's wishes, and a scripted window applies even outside
        /// worker control.
        /// </summary>
        public static void ApplyControls()
        {
            bool scripted = P != null && Time.time < ScriptUntil;
            if (!Controlling && !scripted || P == null) return;
            if (miSet == null)
            {
                miSet = AccessTools.Method(typeof(Player), "SetControls");
                pars = miSet != null ? miSet.GetParameters() : new ParameterInfo[0];
                fiYaw = AccessTools.Field(typeof(Player), "m_lookYaw");
                if (miSet == null) Plugin.Warn("Player.SetControls nicht gefunden");
            }
            if (miSet == null) return;
            float yaw = scripted ? ScriptYaw : wantYaw;
            bool move = scripted || wantMove;
            bool run = scripted ? ScriptRun : wantRun;
            // Writes the look yaw directly as a rotation before the controls are sent.
            if (fiYaw != null) fiYaw.SetValue(P, Quaternion.Euler(0f, yaw, 0f));
            object[] a = new object[pars.Length];
            // Arguments are filled by type and name: a Vector3 whose name contains "move" gets
            // forward when moving, bools named "attack" or "run" take their flags, and every other
            // parameter gets its default.
            for (int i = 0; i < pars.Length; i++)
            {
                Type t = pars[i].ParameterType;
                string n = pars[i].Name.ToLowerInvariant();
                if (t == typeof(Vector3)) a[i] = n.Contains("move") && move ? Vector3.forward : Vector3.zero;
                else if (t == typeof(bool)) a[i] = (n == "attack" && attackPulse && !scripted) || (n == "run" && run);
                else a[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            // Cleared after being read, so each swing sends the attack input once.
            attackPulse = false;
            miSet.Invoke(P, a);
        }
    }
}
