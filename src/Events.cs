/*
 * Runs at most one random event at a time. Tick counts down to the next start, Begin picks one of
 * six, and Tick ends it early through Over or on timeout through Expire, each ending in Clear. The
 * running event's id, time left, accepted flag, position and merchant offers live in
 * AnnoWorld.Data; only the countdown to the next one is static. Deal, Extinguish and Celebrate are
 * the player's answers to the merchant, the fire and the festival. The thief is a Greyling
 * carrying a Thief component, steered through its Tick, which gives the loot back when destroyed
 * other than by escaping.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Random events (config Ereignisse): fire, harvest festival, travelling merchant, thief,
    /// blood moon and treasure. The running one lives in AnnoWorld.Data (EventId and the rest).</summary>
    public static class Events
    {
        /// <summary>
        /// Parallel to Seconds: the event at index i lasts Seconds[i], so the merchant stays 180 s
        /// and the thief 600 s.
        /// </summary>
        static readonly string[] Ids = { "fire", "festival", "merchant", "thief", "bloodmoon", "treasure" };
        static readonly float[] Seconds = { 90f, 120f, 180f, 600f, 300f, 300f };
        /// <summary>
        /// Ties the blood moon to its raid: Raid is given this label and Over looks for it.
        /// </summary>
        const string Horde = "Blood moon horde";
        public static readonly Need FestivalCost = new Need("Food", 20, "Raspberry", "Blueberries", "Mushroom", "Carrot", "Honey");
        /// <summary>
        /// Each visit the merchant sells two of Wares and buys two of Wanted, picked at random.
        /// </summary>
        static readonly string[] Wares = { "Iron", "Bronze", "Honey", "MeadHealthMinor", "Flint", "DeerHide" };
        static readonly string[] Wanted = { "Wood", "Stone", "Resin", "Raspberry", "LeatherScraps" };
        /// <summary>
        /// Seconds until the next event may start; the short-circuit in Tick lets it count down
        /// only while events are on and a warehouse stands.
        /// </summary>
        static float next = 600f;

        static WorldData D => AnnoWorld.Data;
        public static bool Active => !string.IsNullOrEmpty(D.EventId);
        public static float Left => D.EventLeft;
        /// <summary>Taxes are doubled while the festival is celebrated.</summary>
        public static float TaxMult => D.EventId == "festival" && D.EventAccepted ? 2f : 1f;

        public static void Tick(float dt)
        {
            if (!AnnoWorld.Loaded) return;
            if (Active)
            {
                // A running event ends on timeout through Expire, or earlier when Over reports it
                // done; no new event starts meanwhile.
                if ((D.EventLeft -= dt) <= 0f) Expire();
                else if (Over()) Clear();
                return;
            }
            if (!Plugin.EventsOn.Value || !Economy.HasWarehouse || (next -= dt) > 0f) return;
            // The gap after this start is 10 to 20 minutes; the int Range below excludes its upper
            // bound, so each of the six ids can come.
            next = Random.Range(600f, 1200f);
            Begin(Random.Range(0, Ids.Length));
        }

        static void Begin(int i)
        {
            var home = AnnoWorld.Home;
            D.EventId = Ids[i];
            D.EventLeft = Seconds[i];
            D.EventAccepted = false;
            // Accepted flag and offers are reset first so nothing carries over from the previous
            // event.
            D.EventOffers.Clear();
            switch (D.EventId)
            {
                case "fire":
                    // A random building that may be ruined and is not yet; only its position is
                    // kept, and Expire later burns the building nearest to it. With none, the
                    // event ends at once.
                    var b = Ledger.Buildings.Where(e => Ruins.CanRuin(e.Def) && !Ruins.Is(e.Z)).OrderBy(_ => Random.value).FirstOrDefault();
                    if (b == null) { Clear(); return; }
                    D.EventX = b.Pos.x;
                    D.EventZ = b.Pos.z;
                    AnnoMode.Notify("Fire at the " + b.Def.Name + "! Put it out before it burns down", "Show", () => AnnoMode.LookAt(b.Pos));
                    break;
                case "festival":
                    AnnoMode.Toast("Your people want a harvest festival");
                    break;
                case "merchant":
                    // Keys read "buy:item:amount" for Deal to split: five goods at 1.2 times
                    // Sites.Value each, so a value of 10 gives a price of 60; sells are twenty
                    // goods at 0.9, a value of 2 paying 36.
                    foreach (var g in Wares.OrderBy(_ => Random.value).Take(2)) D.EventOffers.Add(new KV("buy:" + g + ":5", Mathf.RoundToInt(Sites.Value(g) * 5 * 1.2f)));
                    foreach (var g in Wanted.OrderBy(_ => Random.value).Take(2)) D.EventOffers.Add(new KV("sell:" + g + ":20", Mathf.RoundToInt(Sites.Value(g) * 20 * 0.9f)));
                    AnnoMode.Notify("A travelling merchant is in town", "Trade", AnnoMode.OpenMerchant);
                    break;
                case "thief":
                    // AddComponent runs the Thief's Awake at once, so Current is set before the
                    // next Tick; with no Greyling prefab nothing spawns.
                    Thief.Spawn(home);
                    break;
                case "bloodmoon":
                    // A null site makes Raid bring a horde from a random point 250 m away.
                    Expeditions.Raid(null, Horde);
                    break;
                case "treasure":
                    // Up to 20 tries for a spot 40 to 90 m from home at least 1 m above the water
                    // level; if all fail the event is cleared.
                    for (int k = 0; k < 20; k++)
                    {
                        float a = Random.Range(0f, Mathf.PI * 2f);
                        var p = home + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(40f, 90f);
                        if (AnnoWorld.Height(p) < AnnoWorld.Water + 1f) continue;
                        D.EventX = p.x;
                        D.EventZ = p.z;
                        AnnoMode.Notify("A map to buried treasure turned up", "Show", () => AnnoMode.LookAt(p));
                        return;
                    }
                    Clear();
                    break;
            }
        }

        /// <summary>Ends an event early: the thief caught or gone, the horde beaten, the treasure dug up.</summary>
        static bool Over()
        {
            switch (D.EventId)
            {
                case "thief": return Thief.Current == null;
                // Over once no raid expedition (Kind 1) with the horde's label is left, which
                // happens when RaidStep removes it.
                case "bloodmoon": return !Expeditions.All.Any(e => e.Kind == 1 && e.Label == Horde);
                case "treasure":
                    var pl = Player.m_localPlayer;
                    // Dug up when the local player comes within 4 of the marked spot as Sites.Dist
                    // measures it; the reward is 50 to 150 coins, the int Range excluding 151.
                    if (pl == null || Sites.Dist(pl.transform.position, new Vector3(D.EventX, 0f, D.EventZ)) > 4f) return false;
                    int coins = Random.Range(50, 151);
                    Economy.Add("Coins", coins);
                    AnnoWorld.Note("Dug up a treasure of " + coins + " coins");
                    AnnoMode.Toast("Treasure! +" + coins + " coins");
                    return true;
                default: return false;
            }
        }

        /// <summary>Time is up: the fire burns the building down, the thief gets away.</summary>
        static void Expire()
        {
            if (D.EventId == "fire")
            {
                var at = new Vector3(D.EventX, 0f, D.EventZ);
                var b = Ledger.Buildings.OrderBy(e => Sites.Dist(e.Pos, at)).FirstOrDefault();
                if (b != null && !Ruins.Is(b.Z))
                {
                    Ruins.Ruin(b.Z, "fire");
                    AnnoMode.Notify(b.Def.Name + " burned down – rebuild it", "Show", () => AnnoMode.LookAt(b.Pos));
                }
            }
            // Escape sets gone, so the thief's OnDestroy keeps the coins.
            if (D.EventId == "thief" && Thief.Current != null) Thief.Current.Escape();
            Clear();
        }

        static void Clear()
        {
            D.EventId = "";
            D.EventLeft = 0f;
            D.EventAccepted = false;
            D.EventOffers.Clear();
        }

        /// <summary>Takes the merchant's offer i; the reason it can't, or null.</summary>
        public static string Deal(int i)
        {
            if (D.EventId != "merchant") return "The merchant has left";
            // i indexes the four offers, the two buys first and then the two sells.
            var kv = D.EventOffers[i];
            // A taken offer gets the prefix "done:", so each can be taken only once.
            if (kv.K.StartsWith("done:")) return "Already done";
            var p = kv.K.Split(':');
            int n = int.Parse(p[2]);
            if (p[0] == "buy")
            {
                if (!Sites.Pay(kv.V)) return "Not enough coins (" + kv.V + ")";
                Economy.Add(p[1], n);
            }
            else
            {
                // A sell needs the full amount in stock; a buy needs kv.V coins, paid through
                // Sites.Pay.
                if (Economy.Count(p[1]) < n) return "You have only " + Economy.Count(p[1]) + " " + Defs.Nice(p[1]);
                Economy.Spend(p[1], n);
                Economy.Add("Coins", kv.V);
            }
            kv.K = "done:" + kv.K;
            return null;
        }

        /// <summary>Puts out the fire for 15 coins: "no coins" when there are too few.</summary>
        public static string Extinguish()
        {
            // Null when there is no fire, so callers can tell that apart from the two texts.
            if (D.EventId != "fire") return null;
            if (!Sites.Pay(15)) return "no coins";
            Clear();
            AnnoWorld.Note("A fire was put out");
            return "The fire is out";
        }

        /// <summary>Holds the festival: taxes doubled for three minutes.</summary>
        public static void Celebrate()
        {
            var cost = new List<Need> { FestivalCost };
            if (!DevTools.FreeBuild)
            {
                if (!Economy.Has(cost, 1)) { AnnoMode.Toast("Missing: " + FestivalCost.Amount + " " + FestivalCost.Label); return; }
                Economy.Spend(cost, 1);
            }
            D.EventAccepted = true;
            // Accepting turns on TaxMult and sets the event's time to three minutes, however much
            // was left.
            D.EventLeft = 180f;
            AnnoMode.Toast("Harvest festival! Taxes are doubled for three minutes");
        }
    }

    /// <summary>The thief of the thief event: runs to the warehouse, grabs coins and flees. Caught, he
    /// gives them back.</summary>
    public class Thief : MonoBehaviour
    {
        /// <summary>
        /// The living thief, set in Awake and cleared only by its own OnDestroy, so destroying an
        /// older one cannot clear a newer one.
        /// </summary>
        public static Thief Current;
        /// <summary>
        /// Found once by its parameter types (float, Vector3, float, bool) and called through
        /// reflection in Tick.
        /// </summary>
        static readonly MethodInfo miMoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo",
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        int loot;
        /// <summary>
        /// stolen switches Tick from the warehouse to the flee point; gone marks an escape, after
        /// which the coins stay lost.
        /// </summary>
        bool stolen, gone;
        Vector3 flee;

        public static void Spawn(Vector3 home)
        {
            var pre = ZNetScene.instance.GetPrefab("Greyling");
            if (pre == null) return;
            float a = Random.Range(0f, Mathf.PI * 2f);
            var at = home + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 80f;
            at.y = Util.Ground(at);
            Object.Instantiate(pre, at, Quaternion.identity).AddComponent<Thief>();
        }

        void Awake() => Current = this;

        void OnDestroy()
        {
            if (Current == this) Current = null;
            // Any destruction but Escape counts as caught; before the theft loot is 0 and nothing
            // is paid back.
            if (gone || loot <= 0) return;
            Economy.Add("Coins", loot);
            AnnoMode.Toast("The thief was caught: " + loot + " coins are back");
        }

        /// <summary>Gets away with the loot and leaves the world.</summary>
        public void Escape()
        {
            gone = true;
            AnnoWorld.Note("A thief got away with " + loot + " coins");
            var nv = GetComponent<ZNetView>();
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Called with the Greyling's MonsterAI; without a warehouse the thief stands still.
        /// </summary>
        public void Tick(MonsterAI ai, float dt)
        {
            Vector3 at = transform.position, goal = flee;
            if (!stolen)
            {
                var lager = Economy.NearestLager(at);
                if (lager == null) return;
                goal = lager.transform.position;
                if (Sites.Dist(goal, at) < 4f)
                {
                    stolen = true;
                    // Takes 20 to 50 coins, never more than the colony has.
                    loot = Mathf.Min(Economy.Count("Coins"), Random.Range(20, 51));
                    if (loot > 0) Economy.Spend("Coins", loot);
                    AnnoMode.Toast("The thief grabbed " + loot + " coins – stop him!");
                    Vector3 away = at - AnnoWorld.Home;
                    away.y = 0f;
                    // The flee point lies 150 m further out along the line from home through the
                    // thief; within 1 m of home, where that line has no direction, world forward
                    // is used.
                    flee = at + (away.sqrMagnitude > 1f ? away.normalized : Vector3.forward) * 150f;
                }
            }
            else if (Sites.Dist(flee, at) < 6f) { Escape(); return; }
            // Heads for the warehouse first and the flee point after the theft; within 6 m of the
            // flee point he escapes instead.
            miMoveTo.Invoke(ai, new object[] { dt, goal, 1f, true });
        }
    }
}
