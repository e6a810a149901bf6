/*
 * Moves armies held in AnnoWorld.Data.Expeditions: Kind 1 entries are raids advanced by RaidStep,
 * all others the colony's attacks advanced by ArmyStep, both from a Tick that steps at most every
 * half second. A soldier belongs to an expedition through his ZDO int anno_exp, 0 at home, the
 * entry's id while out and -1 once killed, and keeps his formation place in anno_slot. A sea
 * army's Sea runs 1, 2, 3, 5 and back to 0 while a ship carries it out and home; State runs 0, 1,
 * 2 as it marches, fights and returns. Control steers campaigning soldiers; Aboard hides those at
 * sea.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Armies on the way: your soldiers marching or sailing against a site, and raiders
    /// coming for the colony (config Ueberfaelle).</summary>
    public static class Expeditions
    {
        /// <summary>Metres per second on foot and at sea, as Raids.SecondsLeft counts them.</summary>
        public const float March = 2.8f, Sail = 9f;
        /// <summary>
        /// Seconds gathered since the last step; the whole sum is passed on, so 0.3 s frames give
        /// steps of 0.6 s.
        /// </summary>
        static float t;

        /// <summary>A spearman's share of an army's power.</summary>
        static float Power => 12f * Tech.SoldierMult;

        public static List<ExpeditionData> All => AnnoWorld.Data.Expeditions;

        /// <summary>
        /// Id 0 stands for none, as in anno_exp and ship.Troops.
        /// </summary>
        public static ExpeditionData Get(int id) => id == 0 ? null : All.FirstOrDefault(e => e.Id == id);

        /// <summary>
        /// One more than the highest id in use, 1 when empty: ids 1 and 3 give 4.
        /// </summary>
        static int NextId() => All.Count == 0 ? 1 : All.Max(e => e.Id) + 1;

        /// <summary>The colony's spearmen, tower archers left out.</summary>
        static IEnumerable<ZDO> Army => Roster.SoldierZdos.Where(z => z != null && z.IsValid() && !z.GetBool(Towers.ArcherKey, false));

        public static List<ZDO> FreeSoldiers(int bid) => Army.Where(z => z.GetInt("anno_hbid", 0) == bid && z.GetInt("anno_exp", 0) == 0).ToList();

        public static IEnumerable<ZDO> Members(ExpeditionData ex) => Army.Where(z => z.GetInt("anno_exp", 0) == ex.Id);

        /// <summary>
        /// Counts only soldiers at home, so those on campaign and the killed (-1) add nothing.
        /// </summary>
        public static float HomePower() => Army.Count(z => z.GetInt("anno_exp", 0) == 0) * Power;

        /// <summary>A war ship in the harbor with no troops aboard, and the landing place near the site.</summary>
        public static ShipData SeaShip(SiteData s, out Vector3 port)
        {
            port = Vector3.zero;
            if (Ships.Harbors().Count == 0 || !Coast.Port(s, out port)) return null;
            // The first ship with no troops aboard, of a kind that carries troops, in Phase 0 or
            // 1; null without a harbour or a port near the site.
            return Ships.All.FirstOrDefault(sh => sh.Troops == 0 && Ships.Kind(sh.Kind).Troops > 0 && (sh.Phase == 0 || sh.Phase == 1));
        }

        /// <summary>Sends the ready soldiers of the squads against the site; the reason it can't, or null.</summary>
        public static string StartAttack(SiteData s, List<int> squads, bool sea)
        {
            // Every check that can fail comes before any change, so a refusal leaves ships and
            // soldiers as they were.
            if (!Sites.CanAttack(s, out string why)) return why;
            var men = squads.SelectMany(FreeSoldiers).ToList();
            if (men.Count == 0) return "Pick a squad with soldiers ready";
            Vector3 home = AnnoWorld.Home, to = Sites.Pos(s);
            var ex = new ExpeditionData { Id = NextId(), TargetId = s.Id, Label = "Army against " + s.Name, X = home.x, Z = home.z, TX = to.x, TZ = to.z };
            if (sea)
            {
                var ship = SeaShip(s, out Vector3 port);
                if (ship == null) return "No war ship free in the harbor";
                var course = Ships.Course(new Vector3(ship.X, 0f, ship.Z), port);
                if (course == null) return "No sea route to " + s.Name;
                // Only as many soldiers as the ship's kind carries go; the rest stay free at home.
                men = men.Take(Ships.Kind(ship.Kind).Troops).ToList();
                ship.Troops = ex.Id;
                // The ship's Active flag is kept in Resume for SailHome to give back.
                ship.Resume = ship.Active;
                ship.Active = false;
                ship.Phase = 0;
                ship.T = 0f;
                ship.Path = course;
                ship.PathSite = s.Id;
                ex.Ship = ship.Id;
                ex.Sea = 1;
                // Path is a flat list of x, z pairs: the army boards at its first pair and lands
                // at its last (Landing); the ship keeps its own list.
                ex.Path = new List<float>(course);
            }
            // War is declared for sites whose Kind is neither 0 nor 3 and whose Status is not
            // already -1.
            if (s.Kind != 0 && s.Kind != 3 && s.Status != -1) Sites.DeclareWar(s);
            for (int i = 0; i < men.Count; i++)
            {
                Own(men[i]);
                men[i].Set("anno_exp", ex.Id);
                men[i].Set("anno_slot", i);
            }
            All.Add(ex);
            AnnoWorld.Note("Your army set out against " + s.Name);
            return null;
        }

        /// <summary>The army turns home; one at sea turns the ship around.</summary>
        public static void Recall(ExpeditionData ex)
        {
            // State 2 sends the army home; Sea 1 (still marching to the ship) drops back to land
            // and Sea 2 (sailing out) turns to 5, both releasing the ship through SailHome; other
            // Sea values change nothing more.
            ex.State = 2;
            if (ex.Sea == 1) ex.Sea = 0;
            else if (ex.Sea == 2) ex.Sea = 5;
            else return;
            SailHome(ex);
        }

        /// <summary>Raiders from the site (null: a horde from the wilds) set out for the colony.</summary>
        public static ExpeditionData Raid(SiteData s, string label)
        {
            Vector3 home = AnnoWorld.Home;
            float a = Random.Range(0f, Mathf.PI * 2f);
            Vector3 from = s != null ? Sites.Pos(s) : home + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 250f;
            // Wait holds the raid still for its first 60 s before it moves.
            var ex = new ExpeditionData
            {
                Id = NextId(), Kind = 1, Site = s != null ? s.Id : 0, Label = label, Enemies = RaidParty(s),
                X = from.x, Z = from.z, TX = home.x, TZ = home.z, Wait = 60f,
            };
            // Over 40 of water on the straight line makes a sea raid, launched at the first deep
            // water from the start and landing at the first deep water out from home; without a
            // course it walks overland.
            if (Coast.WaterOnLine(from, home) > 40f)
            {
                Vector3 launch = Shore(from, home);
                var course = Ships.Course(launch, Shore(home, from));
                if (course != null)
                {
                    ex.Path = course;
                    ex.Sea = 2;
                    ex.X = launch.x;
                    ex.Z = launch.z;
                }
            }
            All.Add(ex);
            AnnoMode.Notify(label + ": " + Raids.Count(ex) + " enemies are coming from the " + Raids.Compass(from, home), "Show", () => AnnoMode.LookAt(from));
            return ex;
        }

        /// <summary>Half the site's garrison; camps and hordes grow with the age, clans do not.</summary>
        public static List<KV> RaidParty(SiteData s)
        {
            // Site raids take half the garrison, each kind at least one; camps (Kind 3) and hordes
            // also scale with Raids.AgeMult, so a horde at AgeMult 1 is 4 Greydwarf and 2 Skeleton
            // before AddAgeExtras.
            bool clan = s != null && s.Kind != 3;
            float mult = clan ? 0.5f : 0.5f * Raids.AgeMult;
            var party = (s != null ? Sites.BaseGarrison(s) : Sites.Parse("Greydwarf:8 Skeleton:4"))
                .Select(kv => new KV(kv.K, Mathf.Max(1, Mathf.RoundToInt(kv.V * mult)))).ToList();
            Raids.AddAgeExtras(party, clan);
            return party;
        }

        /// <summary>The first deep water on the way from one place to another.</summary>
        static Vector3 Shore(Vector3 from, Vector3 to)
        {
            // Steps every 8 m along the horizontal line and returns the first point more than 1.5
            // below the water level; with no such point, or a zero length, it returns the
            // destination.
            Vector3 dir = to - from;
            dir.y = 0f;
            float len = dir.magnitude;
            for (float d = 0f; d < len; d += 8f)
            {
                Vector3 p = from + dir * (d / len);
                if (AnnoWorld.Height(p) < AnnoWorld.Water - 1.5f) return p;
            }
            return to;
        }

        public static void Tick(float dt)
        {
            if (!AnnoWorld.Loaded || ZNetScene.instance == null || !Roster.Ready) return;
            if ((t += dt) < 0.5f) return;
            float step = t;
            t = 0f;
            // Steps a copy, since both step methods may remove entries from All.
            foreach (var ex in All.ToList())
                if (ex.Kind == 1) RaidStep(ex, step);
                else ArmyStep(ex, step);
        }

        /// <summary>
        /// Moves on the ground plane by d toward goal, snapping onto it and returning true once
        /// within d: 5 m away with d 1.4 leaves 3.6 m and false.
        /// </summary>
        static bool Walk(ExpeditionData ex, Vector3 goal, float d)
        {
            var v = new Vector2(goal.x - ex.X, goal.z - ex.Z);
            if (v.magnitude <= d) { ex.X = goal.x; ex.Z = goal.z; return true; }
            v = v.normalized * d;
            ex.X += v.x;
            ex.Z += v.y;
            return false;
        }

        static Vector3 Landing(ExpeditionData ex) => new Vector3(ex.Path[ex.Path.Count - 2], 0f, ex.Path[ex.Path.Count - 1]);

        static void ArmyStep(ExpeditionData ex, float step)
        {
            var men = Members(ex).ToList();
            var s = Sites.Get(ex.TargetId);
            // A dead army or a vanished site ends the expedition.
            if (men.Count == 0 || s == null)
            {
                if (s != null) AnnoWorld.Note("Your army against " + s.Name + " fell");
                Finish(ex, men);
                return;
            }
            var ship = Ships.Get(ex.Ship);
            // March speed times Tech.MarchMult: a 0.5 s step at multiplier 1 covers 1.4 m.
            float walk = March * Tech.MarchMult * step;
            if (ex.Sea == 1)
            {
                // Sea 1 marches to Path's first point; on arrival the men board and the ship
                // leaves with Phase 6 and a Dur of SailTime.
                if (!Walk(ex, new Vector3(ex.Path[0], 0f, ex.Path[1]), walk)) { Place(ex, men); return; }
                ex.Sea = 2;
                men.ForEach(z => Aboard.Set(z, true));
                ship.Phase = 6;
                ship.T = 0f;
                ship.Dur = SailTime(ex, ship);
            }
            else if (ex.Sea == 2 || ex.Sea == 5)
            {
                // At sea the army's place is the ship's, until Phase 7 lands it at the path's end
                // or, sailing home (Sea 5), any Phase but 4 puts it at the first harbour, or at
                // home without one.
                ex.X = ship.X;
                ex.Z = ship.Z;
                if (ex.Sea == 2 && ship.Phase == 7)
                {
                    var p = Landing(ex);
                    ex.X = p.x;
                    ex.Z = p.z;
                    ex.Sea = 3;
                    Ashore(men);
                }
                else if (ex.Sea == 5 && ship.Phase != 4)
                {
                    var h = Ships.Harbors().FirstOrDefault();
                    var p = h != null ? h.transform.position : AnnoWorld.Home;
                    ex.X = p.x;
                    ex.Z = p.z;
                    ex.Sea = 0;
                    Ashore(men);
                }
            }
            else if (ex.State == 0)
            {
                if (Walk(ex, new Vector3(ex.TX, 0f, ex.TZ), walk)) { ex.State = 1; ex.T = 0f; }
            }
            else if (ex.State == 1)
            {
                // A watched site with no units spawned gets its camp raised, so the fight becomes
                // a real one.
                if (ex.Watched && !s.Spawned && AnnoWorld.Live(Sites.Pos(s))) BossCamp.Raise(s);
                if (s.Defeated || Sites.Strength(s) <= 0f)
                {
                    // Won: State 2 turns the army home; one that landed (Sea 3) walks back to its
                    // landing place and sails home.
                    Sites.Conquered(s);
                    ex.State = 2;
                    AnnoMode.Toast("Your army won at " + s.Name);
                }
                else if (Physical(s)) return;
                else Fight(ex, s, men, step);
            }
            else if (ex.Sea == 3)
            {
                // Reached only in State 2, since the earlier branches catch the others: the landed
                // army walks to Landing, boards and sails home as Sea 5.
                if (Walk(ex, Landing(ex), walk))
                {
                    ex.Sea = 5;
                    men.ForEach(z => Aboard.Set(z, true));
                    SailHome(ex);
                }
            }
            else if (Walk(ex, AnnoWorld.Home, walk))
            {
                AnnoWorld.Note("Your army is back from " + s.Name);
                Finish(ex, men);
                return;
            }
            // Every branch that keeps the expedition ends by placing its bodies.
            Place(ex, men);
        }

        /// <summary>True while the site's units stand in the loaded world, so the fight is a real one.</summary>
        static bool Physical(SiteData s) => SiteUnit.All.Any(u => u.Site == s.Id && u.Raid == 0);

        /// <summary>A fight nobody watches: each side wears the other down by a twentieth of its power a
        /// second. The guards fall this way; their boss only to a real fight.</summary>
        static void Fight(ExpeditionData ex, SiteData s, List<ZDO> men, float step)
        {
            bool guarded = Sites.Guards(s) > 0;
            // A twentieth of each side's power per second: 3 spearmen at Power 12 deal 0.9 in a
            // 0.5 s step.
            ex.Dealt += men.Count * Power * 0.05f * step;
            ex.Taken += Sites.Power(s.Garrison) * 0.05f * step;
            // Dealt pays for garrison units one at a time at their UnitPower, entry by entry; the
            // rest carries into the next step.
            foreach (var kv in s.Garrison)
                for (int p = Sites.UnitPower(kv.K); kv.V > 0 && ex.Dealt >= p; ex.Dealt -= p) kv.V--;
            // Each full Power of Taken kills the last soldier in the list.
            for (; ex.Taken >= Power && men.Count > 0; ex.Taken -= Power)
            {
                Kill(men[men.Count - 1]);
                men.RemoveAt(men.Count - 1);
            }
            // Shown once, in the step that kills the last guard of a Kind 0 site.
            if (guarded && s.Kind == 0 && Sites.Guards(s) == 0)
                AnnoMode.Toast(BossAltar.Names[s.Boss] + "'s guards are dead. Watch the battle to face him.");
        }

        static void Kill(ZDO z)
        {
            // -1 takes the soldier out of Members, FreeSoldiers and HomePower.
            z.Set("anno_exp", -1);
            var nv = ZNetScene.instance.FindInstance(z);
            // A loaded body is destroyed as its owner; an unloaded one only as its ZDO.
            if (nv != null)
            {
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
            }
            else ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>Puts the army's bodies in formation around its place; watched ones close by walk there
        /// themselves (Control), those aboard ride with the ship.</summary>
        static void Place(ExpeditionData ex, List<ZDO> men)
        {
            bool aboard = ex.Sea == 2 || ex.Sea == 5;
            var c = new Vector3(ex.X, 0f, ex.Z);
            foreach (var z in men)
            {
                // Aboard, every man sits at the ship's place at water height; ashore each takes
                // his slot around the army's place.
                Vector3 p = aboard ? new Vector3(ex.X, AnnoWorld.Water, ex.Z) : Military.Slot(c, z.GetInt("anno_slot", 0));
                var nv = ZNetScene.instance.FindInstance(z);
                if (nv == null)
                {
                    Own(z);
                    z.SetPosition(p);
                    continue;
                }
                Vector3 at = nv.transform.position;
                // A watched body within 30 m of its slot is left to walk there through Control;
                // only the owner teleports the rest.
                if (!aboard && Scouts.Watched(at) && Sites.Dist(at, p) < 30f) continue;
                if (nv.IsOwner()) MoveBody(nv.gameObject, p);
            }
        }

        static void Ashore(List<ZDO> men)
        {
            foreach (var z in men)
            {
                Aboard.Set(z, false);
                var nv = ZNetScene.instance.FindInstance(z);
                if (nv != null) Aboard.Show(nv.gameObject);
            }
        }

        /// <summary>Over: the soldiers go back to their barracks and the ship home.</summary>
        static void Finish(ExpeditionData ex, List<ZDO> men)
        {
            Ashore(men);
            foreach (var z in men)
            {
                Own(z);
                z.Set("anno_exp", 0);
                var nv = ZNetScene.instance.FindInstance(z);
                var sol = nv != null ? nv.GetComponent<Soldier>() : null;
                var bar = sol != null ? sol.Barracks() : null;
                if (bar != null) sol.MoveTo(Military.Rally(bar));
            }
            // SailHome runs before removal, while ship.Troops still names this expedition.
            SailHome(ex);
            All.Remove(ex);
        }

        /// <summary>
        /// Path length over the ship kind's speed, never under one second.
        /// </summary>
        static float SailTime(ExpeditionData ex, ShipData ship) =>
            Mathf.Max(1f, Coast.Length(Ships.PathOf(ex.Path)) / Ships.Kind(ship.Kind).Speed);

        /// <summary>The army's ship leaves war duty: still in the harbor it is free at once, out at sea it
        /// sails home from where it is and unloads there.</summary>
        static void SailHome(ExpeditionData ex)
        {
            var ship = Ships.Get(ex.Ship);
            if (ship == null || ship.Troops != ex.Id) return;
            // Still in the harbour (Phase 0): freed at once and given back its saved Active flag.
            if (ship.Phase == 0)
            {
                ship.Troops = 0;
                ship.Active = ship.Resume;
                ship.Resume = false;
                return;
            }
            // Any Phase other than 0, 6 and 7 leaves the ship alone.
            if (ship.Phase != 6 && ship.Phase != 7) return;
            float dur = SailTime(ex, ship);
            // Sailing out (Phase 6) the time sailed is mirrored, so 20 s into a 60 s voyage gives
            // T 40; landed (Phase 7) it starts from 0.
            ship.T = ship.Phase == 6 ? dur - ship.T : 0f;
            ship.Phase = 4;
            ship.Dur = dur;
        }

        static void RaidStep(ExpeditionData ex, float step)
        {
            Vector3 home = AnnoWorld.Home, at = new Vector3(ex.X, 0f, ex.Z);
            string who = Sites.Get(ex.Site)?.Name ?? "the wilds";
            // The beaten check comes first, so a raid emptied by Resolve or by fighting is removed
            // even during its wait.
            if (Raids.Count(ex) <= 0)
            {
                AnnoWorld.Note("The raid from " + who + " was beaten back");
                AnnoMode.Toast("The raiders from " + who + " are beaten!");
                All.Remove(ex);
                return;
            }
            if (ex.Wait > 0f) { ex.Wait -= step; return; }
            if (ex.State == 3)
            {
                // After Resolve, State 3 keeps the entry 30 s more before removing it.
                if ((ex.T += step) > 30f) All.Remove(ex);
                return;
            }
            if (ex.State == 1)
            {
                ex.T += step;
                // Ends when none of its units stands in the world, or after 120 s.
                bool here = SiteUnit.All.Any(u => u.Raid == ex.Id);
                if (!here || ex.T > 120f) Resolve(ex, who, here);
                return;
            }
            if (ex.Sea == 2)
            {
                var pts = Ships.PathOf(ex.Path);
                ex.T += step;
                // Position along the sea path at T times Sail: segment lengths are subtracted
                // until d falls inside one, the last segment clamped; with segments of 90 and 90,
                // T 12 gives d 108, 18 m into the second.
                float d = ex.T * Sail;
                for (int i = 1; i < pts.Count; i++)
                {
                    float l = Vector2.Distance(pts[i - 1], pts[i]);
                    if (d > l && i < pts.Count - 1) { d -= l; continue; }
                    var p = Vector2.Lerp(pts[i - 1], pts[i], l > 0f ? Mathf.Clamp01(d / l) : 1f);
                    ex.X = p.x;
                    ex.Z = p.y;
                    break;
                }
                // Reaching the end sets Sea 3, after which the raid walks overland from the
                // landing.
                if (ex.T * Sail >= Coast.Length(pts)) ex.Sea = 3;
                return;
            }
            Walk(ex, home, March * step);
            if (Sites.Dist(new Vector3(ex.X, 0f, ex.Z), home) > 25f) return;
            // In the settlement: the raiders step into the world where it is loaded.
            ex.State = 1;
            ex.T = 0f;
            AnnoMode.Toast("Raiders from " + who + " are in the settlement!");
            // With home not loaded nothing spawns, so the next step finds no units and Resolve
            // decides.
            if (!AnnoWorld.Live(home)) return;
            int n = 0;
            // One unit per enemy, in formation slots around the place before this step's walk;
            // hordes get site -1.
            foreach (var kv in ex.Enemies)
                for (int k = 0; k < kv.V; k++)
                    SiteUnit.Spawn(kv.K, Military.Slot(at, n++), ex.Site != 0 ? ex.Site : -1, ex.Id, false);
        }

        /// <summary>Raiders nobody fights in the loaded world meet the soldiers at home in numbers; those
        /// left standing too long, or stronger, burn buildings and carry off coins.</summary>
        static void Resolve(ExpeditionData ex, string who, bool here)
        {
            // Counts every soldier at home, tower archers too, unlike Army.
            float guard = Roster.SoldierZdos.Count(z => z != null && z.IsValid() && z.GetInt("anno_exp", 0) == 0) * Power;
            // Unfought raiders no stronger than the home guard are wiped out; the next step
            // reports them beaten.
            if (!here && guard >= Sites.Power(ex.Enemies)) { ex.Enemies.Clear(); return; }
            // 1 + count / 4 buildings burn, so 9 raiders burn 3, and 10 coins per raider times
            // Tech.RaidLootMult are taken, capped at what the colony has.
            int burned = Ruins.AfterRaid(new Vector3(ex.X, 0f, ex.Z), 1 + Raids.Count(ex) / 4, who);
            int loot = Mathf.Min(Economy.Count("Coins"), Mathf.RoundToInt(Raids.Count(ex) * 10f * Tech.RaidLootMult));
            if (loot > 0) Economy.Spend("Coins", loot);
            AnnoWorld.Note("Raiders from " + who + " burned " + burned + " buildings and carried off " + loot + " coins");
            foreach (var u in SiteUnit.All.Where(u => u.Raid == ex.Id).ToList()) ZNetScene.instance.Destroy(u.gameObject);
            ex.State = 3;
            ex.T = 0f;
        }

        /// <summary>Drives a campaigning soldier from the AI patch: false leaves him to the game's AI,
        /// true holds him (aboard a ship).</summary>
        public static bool Control(Soldier sol, float dt)
        {
            ZDO z = sol.ZdoRef;
            int id = z != null ? z.GetInt("anno_exp", 0) : 0;
            // Soldiers at home are left to the game's AI.
            if (id == 0) return false;
            var ex = Get(id);
            // A stale id is reset so the soldier counts as home again.
            if (ex == null)
            {
                z.Set("anno_exp", 0);
                return false;
            }
            // True holds the soldier while a ship carries him.
            if (ex.Sea == 2 || ex.Sea == 5) return true;
            if (ex.State != 1)
            {
                // Not fighting: he is sent to his formation slot while the AI keeps running.
                sol.MoveTo(Military.Slot(new Vector3(ex.X, 0f, ex.Z), z.GetInt("anno_slot", 0)));
                return false;
            }
            if (sol.Target != null) return false;
            // A soldier without a target takes a unit of the attacked site, raiders excluded,
            // ordered by Boss and then nearest first.
            var foe = SiteUnit.All.Where(u => u.Site == ex.TargetId && u.Raid == 0)
                .OrderBy(u => u.Boss).ThenBy(u => Sites.Dist(u.transform.position, sol.transform.position)).FirstOrDefault();
            if (foe != null) sol.Attack(foe.GetComponent<Character>());
            return false;
        }

        /// <summary>Moves a body at once, its rigidbody and its ZDO along.</summary>
        public static void MoveBody(GameObject go, Vector3 p)
        {
            go.transform.position = p;
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = p;
                // Velocity is zeroed so the body does not keep moving from the old place; the ZDO
                // gets the position too.
                rb.velocity = Vector3.zero;
            }
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().SetPosition(p);
        }

        static void Own(ZDO z)
        {
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
        }
    }

    /// <summary>Soldiers riding a ship (ZDO anno_aboard): hidden until they land.</summary>
    public static class Aboard
    {
        const string Key = "anno_aboard";

        public static bool Is(ZNetView nv) => nv != null && nv.IsValid() && nv.GetZDO().GetBool(Key, false);

        public static void Set(ZDO z, bool on) => z.Set(Key, on);

        public static void Hide(GameObject go) => Show(go, false);

        public static void Show(GameObject go, bool on = true)
        {
            // Toggles every renderer in the object's children; Hide is Show with false.
            foreach (var r in go.GetComponentsInChildren<Renderer>()) r.enabled = on;
        }
    }
}
