/*
 * Drives the colony simulation from a per-frame Update(dt). It passes dt on to the ledger,
 * economy, roads, roster and other subsystems, runs production and gathering about once per second
 * with the accumulated time, and settles population needs and taxes every NeedInterval seconds.
 * Buildings and houses come from Ledger, and goods are counted, spent and added through Economy.
 * Per-building progress lives in dictionaries keyed by ZDOID, so it outlasts the live component
 * and is copied onto the live AnnoBuilding whenever one exists. The tier arrays have four slots
 * and are indexed by tier 1 to 3.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    public static class Colony
    {
        /// <summary>
        /// Result of the last need settlement per tier; a tier without houses is marked unsatisfied
        /// with no missing text.
        /// </summary>
        public static readonly bool[] Satisfied = new bool[4];
        public static readonly string[] Missing = new string[4];             // Text wenn nicht
        /// <summary>
        /// Production progress in seconds per building; it is kept while a building is blocked, so
        /// work resumes where it stopped.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> prodTimers = new Dictionary<ZDOID, float>();
        public static readonly Dictionary<ZDOID, string> Statuses = new Dictionary<ZDOID, string>();
        // Fortschritt je Gebäude und Ware
        private static readonly Dictionary<ZDOID, Dictionary<string, float>> gatherBank = new Dictionary<ZDOID, Dictionary<string, float>>();

        public const float NeedInterval = 60f;
        private static float needTimer;
        /// <summary>
        /// Seconds until the next need settlement; ForceNeedTick brings it to 0.
        /// </summary>
        public static float NextNeedIn { get { return NeedInterval - needTimer; } }
        public static int LastTax;
        private static float prodT;
        private static readonly string[] missNow = new string[4];
        private static readonly float[] missT = new float[4];
        private static readonly int[] freeW = new int[4];
        private static readonly float[] freeT = new float[4];

        public static void Update(float dt)
        {
            if (ZNetScene.instance == null) return;
            Ledger.Update(dt);
            Economy.AbsorbChests(dt);
            RoadNet.Update(dt);
            Roster.Update(dt);
            Regrowth.Update(dt);
            try { BossAltar.Update(dt); } catch { }
            TerrainTools.Sweep(dt);
            Roads.RestoreTick(dt);

            // Frame times add up until a full second has passed, and the whole sum is then used as
            // one step. Example: frames of 0.4 s give a step of 1.2 s on the third frame.
            prodT += dt;
            if (prodT >= 1f)
            {
                float step = prodT; prodT = 0f;
                // Each pass is guarded separately, so an exception in production still lets
                // gathering run.
                try { Production(step); } catch (System.Exception e) { Plugin.Warn("Produktion: " + e.Message); }
                try { Gathering(step); } catch (System.Exception e) { Plugin.Warn("Sammeln: " + e.Message); }
            }
            needTimer += dt;
            if (needTimer < NeedInterval) return;
            needTimer = 0f;
            int tax = 0;
            for (int tier = 1; tier <= 3; tier++)
            {
                // Bedarf nach Bewohnern (je 2 = 1 Einheit)
                Ledger.Entry[] houses = Ledger.Houses(tier).ToArray();
                if (houses.Length == 0) { Satisfied[tier] = false; Missing[tier] = null; continue; }
                List<Need> needs = Defs.Needs[tier];
                int residents = houses.Sum(h => h.Residents);
                // One unit per two residents, rounded up and at least 1. Example: 5 residents give
                // 3 units, so each need costs Amount × 3; houses with no residents still ask for
                // one unit.
                int units = Mathf.Max(1, Mathf.CeilToInt(residents / 2f));
                bool ok = DevTools.Sated || Economy.Has(needs, units);
                Satisfied[tier] = ok;
                // The missing list is built before anything is spent and uses the same unit count.
                Missing[tier] = ok ? null
                    : string.Join(", ", needs.Where(n => Economy.CountAny(n.Items) < n.Amount * units).Select(n => n.Label).ToArray());
                // Goods are spent only when every need is met; with DevTools.Sated nothing is
                // spent.
                if (ok && !DevTools.Sated) Economy.Spend(needs, units);
                foreach (Ledger.Entry h in houses)
                {
                    // Ruined houses lose all residents and pay no tax.
                    if (Ruins.Is(h.Z)) { if (h.Residents > 0) h.Residents = 0; continue; }
                    if (ok && h.Connected)
                    {
                        // Growth per settlement is the rounded growth factor, doubled while the
                        // event tax factor is above 1, and capped at capacity. Example: capacity
                        // 8, 7 residents, factor 1 and event factor 1.5 give min(8, 7 + 2) = 8.
                        if (h.Residents < h.Def.Capacity)
                            h.Residents = Mathf.Min(h.Def.Capacity,
                                h.Residents + Mathf.RoundToInt(Tech.GrowthMult) * (Events.TaxMult > 1f ? 2 : 1));
                        // Tax uses the resident count after growth, and only supplied, connected
                        // houses pay.
                        tax += h.Residents * Defs.Tax[tier];
                    }
                    else if (h.Residents > 1) h.Residents -= 1;            // nicht versorgt: zieht weg
                }
            }
            // Steuern mit Technik- und Ereignis-Faktor, abzüglich Sold
            tax = Mathf.RoundToInt(tax * Tech.TaxMult * Events.TaxMult);
            // Upkeep is charged at every settlement; the coins added below are the gross tax,
            // while LastTax is net of upkeep.
            LastTax = tax - Military.PayUpkeep();
            // Without a warehouse the tax is worked out but no coins are added.
            if (tax > 0 && Economy.HasWarehouse)
            {
                Economy.Add("Coins", tax);
                AnnoMode.Toast("Taxes: +" + tax + " coins");
            }
        }

        /// <summary>Produktionsgebäude: je nach Einsatzzeit Waren verbrauchen und erzeugen.</summary>
        private static void Production(float step)
        {
            bool hasWarehouse = Economy.HasWarehouse;
            foreach (Ledger.Entry be in Ledger.Buildings)
            {
                BDef d = be.Def;
                // Buildings without a cycle time are not producers.
                if (d.Seconds <= 0) continue;
                if (Ruins.Is(be.Z)) { Statuses[be.Uid] = "Ruined"; continue; }
                prodTimers.TryGetValue(be.Uid, out float progress);
                string st;
                // The checks run in priority order and only the first failing one sets the status;
                // a missing worker sets none, so the previous text stays visible.
                if (d.Job != Job.None && !be.HasWorker) st = null;
                else if (!hasWarehouse) st = "No warehouse";
                else if (!be.Connected) st = "No road to a warehouse";
                else if (d.OutCap > 0 && d.Out.All(kv => Economy.Count(kv.Key) >= d.OutCap)) st = "Enough in stock (" + d.OutCap + ")";
                else if (!Economy.Has(d.In, 1))
                    st = "Missing: " + string.Join(", ",
                        d.In.Where(n => Economy.CountAny(n.Items) < n.Amount).Select(n => n.Label).ToArray());
                else
                {
                    // With a higher level, Mult grows, so cycleSeconds shrinks and the step below grows;
                    // Mult 2 means double progress per second.
                    float cycleSeconds = d.Seconds / Levels.Mult(Levels.Of(be.Z));   // höhere Stufe braucht weniger Zeit
                    // Progress is kept in the same unit as d.Seconds. Example: Seconds 30 and Mult
                    // 2 give cycleSeconds 15, so a 1 s step adds 2 and a batch comes out after 15
                    // s.
                    progress += step * d.Seconds / cycleSeconds;
                    if (progress >= d.Seconds)
                    {
                        // Any overshoot past a full cycle is dropped, so one step yields at most
                        // one batch.
                        progress = 0f;
                        Economy.Spend(d.In, 1);
                        foreach (KeyValuePair<string, int> kv in d.Out) Economy.Add(kv.Key, kv.Value);
                    }
                    st = "Producing " + Mathf.RoundToInt(progress / d.Seconds * 100f) + "%";
                }
                prodTimers[be.Uid] = progress;
                if (st != null) Statuses[be.Uid] = st;
                // ins laufende Objekt übernehmen
                ValheimAnno.AnnoBuilding live = be.Live;
                // The live building is updated only while it is loaded, and its status keeps the
                // old text when st is null.
                if (live != null) { if (st != null) live.Status = st; live.ProdTimer = progress; }
            }
        }

        /// <summary>Sammelgebäude: abstrakter Ertrag, ausgesetzt solange ein Arbeiter der Station aktiv ist.</summary>
        private static void Gathering(float step)
        {
            if (!Economy.HasWarehouse) return;
            foreach (Ledger.Entry be in Ledger.Buildings)
            {
                BDef d = be.Def;
                // Only these gathering jobs produce abstract yield.
                if (d.Job != Job.Holz && d.Job != Job.Stein && d.Job != Job.Sammeln && d.Job != Job.Jagd && d.Job != Job.Farm) continue;
                if (Ruins.Is(be.Z)) continue;
                int bid = be.Bid;
                // Skipped when the building has no id, no assigned workers or no road link, or
                // while one of its workers is active.
                if (bid == 0 || Roster.Count(bid, false) <= 0 || !be.Connected || Roster.WorkerActive(bid)) continue;
                // Richness comes from the building's ZDO, with a per-job default when it is unset.
                float rich = be.Z.GetFloat("anno_rich", Regrowth.DefaultRich(d.Job));
                // frac is the share of one need interval in this step, so AbstractYield amounts
                // are per 60 s. Example: a yield of 6, a 1 s step and speed and level factors of 1
                // give 0.1 per step, one whole item every 10 s.
                float frac = step / NeedInterval * Tech.GatherSpeed(d.Job) * Levels.Mult(Levels.Of(be.Z));
                if (!gatherBank.TryGetValue(be.Uid, out Dictionary<string, float> got)) gatherBank[be.Uid] = got = new Dictionary<string, float>();
                foreach (KeyValuePair<string, float> kv in Regrowth.AbstractYield(d, rich, be.Pos))
                    Put(got, kv.Key, kv.Value * frac);
            }
        }

        private static void Put(Dictionary<string, float> bank, string item, float amount)
        {
            // Fractions add up per item until at least one whole item can be handed to Economy.
            bank.TryGetValue(item, out float have);
            have += amount;
            if (have >= 1f)
            {
                int whole = Mathf.FloorToInt(have);
                // Example: a bank of 1.3 gives whole 1; if it fits, 0.3 stays banked; if nothing
                // fits, added is 1, the bank stays at 1.3 and is then cut to 1.
                int added = Economy.Add(item, whole);
                // Economy.Add returns what did not fit. Only the amount the warehouse actually
                // accepted is taken off; the rest stays banked.
                have -= whole - added;                 // Teilmenge behalten wenn das Warenlager voll ist
                // When some did not fit, the bank is capped at 1, so a long-full warehouse does
                // not release a large backlog at once.
                if (added > 0) have = Mathf.Min(have, 1f);
            }
            bank[item] = have;
        }

        /// <summary>Fürs Debug-Menü: beim nächsten Tick den Bedarf sofort abrechnen.</summary>
        public static void ForceNeedTick() { needTimer = NeedInterval; }

        /// <summary>Bewohner dieser Stufe in allen Haeusern, in Einheiten (wie im Nahrungsbedarf).</summary>
        public static int Units(int tier)
        {
            // Same formula as the settlement in Update, so the displayed need matches what is
            // charged.
            int residents = Ledger.Houses(tier).Sum(h => h.Residents);
            return Mathf.Max(1, Mathf.CeilToInt(residents / 2f));
        }

        public static string MissingNow(int tier)
        {
            if (tier < 1 || tier > 3) return null;
            // Worked out at most once per second per tier, and the cached text is returned in
            // between; tiers outside 1..3 give null.
            if (Time.time - missT[tier] < 1f) return missNow[tier];
            missT[tier] = Time.time;
            int units = Units(tier);
            string[] left = Defs.Needs[tier].Where(n => Economy.CountAny(n.Items) < n.Amount * units)
                .Select(n => n.Label + " (" + Economy.CountAny(n.Items) + " / " + (n.Amount * units) + ")").ToArray();
            // null when every need is covered.
            missNow[tier] = left.Length > 0 ? string.Join(", ", left) : null;
            return missNow[tier];
        }

        /// <summary>Freie Arbeiter der Stufe, höchstens halbsekündlich gezählt.</summary>
        public static int FreeWorkersCached(int tier)
        {
            if (tier < 1 || tier > 3) return 0;
            // Economy.FreeWorkers is asked at most once every half second per tier.
            if (Time.time - freeT[tier] < 0.5f) return freeW[tier];
            freeT[tier] = Time.time;
            freeW[tier] = Economy.FreeWorkers(tier);
            return freeW[tier];
        }
    }
}
