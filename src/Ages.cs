/*
 * Works out the player's progression era from the boss global keys and adapts building blueprints
 * to that era, swapping or dropping pieces whose materials belong to a later era. Piece ages come
 * from recipe ingredients and crafting stations, or from the prefab name when there is no recipe,
 * and are cached per prefab, as are substitutes per prefab and era and adapted plans per blueprint
 * and era. The same file holds a one-shot component that shrinks trees, rocks and bushes when they
 * start, and static look helpers for grass, vegetation density, fog, the enemy HUD and a
 * brightened copy of the Clear environment. The look helpers' Tick, Fog and EnemyHud are meant to
 * be called repeatedly, and each one-time change is guarded by the instance or state it last saw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// Progression eras, driven by the bosses the player has actually beaten. Buildings from earlier
    /// eras keep their native look; anything newer being placed is swapped for its earlier-era
    /// equivalent, matched by shape when it has a template.
    public static class Ages
    {
        /// <summary>
        /// Index i is the global key that marks age i, so Keys[0] is null because age 0 needs no
        /// boss; Roman and Lands are indexed the same way, from 0 to Max.
        /// </summary>
        public static readonly string[] Keys =
        {
            null, "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen",
        };
        public static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI", "VII" };
        public static readonly string[] Lands = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands" };
        public const int Max = 6;

        /// <summary>
        /// Current's cached result, valid until Time.time passes cachedUntil; -1 means nothing has
        /// been computed yet.
        /// </summary>
        static int cachedAge = -1;
        static float cachedUntil;
        public static int Override = -1;            // forced age; -1 follows progression
        /// <summary>
        /// Material prefab name mapped to the age it first becomes available, filled once by the
        /// static constructor.
        /// </summary>
        static readonly Dictionary<string, int> ItemAge = new Dictionary<string, int>();
        /// <summary>
        /// Crafting-station prefab name mapped to the lowest age a piece built there can have,
        /// whatever its ingredients.
        /// </summary>
        static readonly Dictionary<string, int> StationAge = new Dictionary<string, int>
        {
            { "piece_workbench", 0 }, { "forge", 1 }, { "piece_stonecutter", 2 }, { "blackforge", 5 },
            { "piece_artisanstation", 4 }, { "piece_magetable", 5 }, { "piece_cauldron", 1 }, { "piece_preptable", 4 },
        };
        /// <summary>
        /// Memo for PieceAge. Entries are never removed, so a prefab's first measurement holds for
        /// the rest of the session.
        /// </summary>
        static readonly Dictionary<string, int> pieceAge = new Dictionary<string, int>();
        /// <summary>
        /// Ingredient names missing from ItemAge, collected while measuring. They add nothing to a
        /// piece's age.
        /// </summary>
        public static readonly HashSet<string> UnknownItems = new HashSet<string>();
        static List<string> buildable;   // eligible swap targets, by prefab name
        /// <summary>
        /// Substitute cache keyed by prefab hash and age ceiling. It also stores null results, so a
        /// failed search is not repeated.
        /// </summary>
        static readonly Dictionary<long, string> subs = new Dictionary<long, string>();
        /// <summary>
        /// Adapt results per blueprint and per age, so each blueprint is adapted at most once for
        /// any given age.
        /// </summary>
        static readonly Dictionary<Blueprint, Dictionary<int, Result>> cache =
            new Dictionary<Blueprint, Dictionary<int, Result>>();

        public class Result
        {
            /// <summary>
            /// Native is the blueprint's own age, Swapped counts substituted parts, and Dropped
            /// counts parts left out. These counts are kept even when Plan is null.
            /// </summary>
            public Blueprint Plan;       // null → not worth building at this age
            public int Native;
            public int Swapped;
            public int Dropped;
        }

        /// <summary>Era a building is planned at: the current era, raised to the building's own tier.</summary>
        public static int ForBuilding(BDef d)
        {
            if (d == null) return Current;
            // Example: with Current 1 and a building of Tier 3, the building is planned at age 3.
            return Mathf.Clamp(Mathf.Max(Current, d.Tier), 0, Max);
        }

        public static string Name(int a)
        {
            a = Mathf.Clamp(a, 0, Max);
            // Example: Name(2) gives "Age III – Swamp", and out-of-range input is clamped first,
            // so Name(9) names age VI.
            return "Age " + Roman[a] + " – " + Lands[a];
        }

        public static int Current
        {
            get
            {
                // A forced age above Max is capped at Max, and any negative value falls through to
                // real progression.
                if (Override >= 0) return Mathf.Min(Override, Max);
                if (cachedAge >= 0 && Time.time < cachedUntil) return cachedAge;   // cached for two seconds
                int a = 0;
                // The loop keeps the highest index whose key is set, not a count of keys. With
                // only Eikthyr and Bonemass defeated the age is 3.
                for (int i = 1; i < Keys.Length; i++) if (Defs.GlobalKey(Keys[i])) a = i;
                cachedAge = a;
                cachedUntil = Time.time + 2f;
                return a;
            }
        }

        static void Items(int age, params string[] items)
        {
            // Later calls overwrite earlier ones, so a material listed under two ages takes the
            // age of the call that runs last.
            foreach (var i in items) ItemAge[i] = age;
        }

        static Ages()
        {
            // Age at which each material becomes available.
            Items(0, "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "Feathers", "Raspberry",
                "Mushroom", "Dandelion", "Honey", "Coins", "QueenBee", "HardAntler", "TrophyDeer", "TrophyBoar",
                "TrophyNeck", "NeckTail", "RawMeat", "DeerMeat");
            Items(1, "FineWood", "RoundLog", "Copper", "CopperOre", "Tin", "TinOre", "Bronze", "BronzeNails",
                "TrollHide", "GreydwarfEye", "SurtlingCore", "Coal", "Thistle", "Blueberries", "BoneFragments",
                "Carrot", "AncientSeed", "Amber", "AmberPearl", "Ruby", "TrophyEikthyr", "TrophyGreydwarf",
                "TrophyFrostTroll", "TrophySkeleton", "Bronze", "BeltStrength");
            Items(2, "Iron", "IronNails", "IronScrap", "ElderBark", "Chain", "Guck", "Bloodbag", "Entrails",
                "Ooze", "Turnip", "WitheredBone", "TrophyTheElder", "TrophyDraugr", "CryptKey", "Thunderstone");
            Items(3, "Silver", "SilverOre", "Obsidian", "WolfPelt", "WolfFang", "WolfClaw", "Crystal",
                "FreezeGland", "DragonEgg", "Onion", "JuteRed", "TrophyBonemass", "TrophyWolf", "TrophyHatchling");
            Items(4, "BlackMetal", "BlackMetalScrap", "LinenThread", "Flax", "Barley", "Needle", "LoxPelt",
                "Tar", "GoblinTotem", "DragonTear", "TrophyDragonQueen", "TrophyGoblin", "TrophyLox");
            Items(5, "BlackMarble", "YggdrasilWood", "Eitr", "Sap", "Carapace", "Mandible", "JuteBlue", "Wisp",
                "BlackCore", "DvergrNeedle", "Softtissue", "ScaleHide", "Bilebag", "RoyalJelly", "MechanicalSpring",
                "CopperScrap", "TrophyGoblinKing", "DvergrKeyFragment", "BlackMarbleWall");
            Items(1, "PineCone", "FirCone", "BeechSeeds", "BirchSeeds", "Acorn", "CarrotSeeds", "MushroomYellow", "FeastBlackforest_Material");
            Items(2, "Ectoplasm", "TurnipSeeds", "FeastSwamps_Material", "FeastOceans_Material");
            Items(3, "FeastMountains_Material", "SilverNecklace");
            Items(4, "Cloudberry", "CandleWick", "BarleyWine", "YagluthDrop", "FeastPlains_Material", "OnionSeeds");
            Items(5, "Lantern", "BarrelRings", "SharpeningStone", "ShieldCore", "QueenDrop", "MushroomJotunPuffs", "MushroomMagecap", "FeastMistlands_Material");
            Items(6, "Frostwood", "MooseHide", "NornThread", "Ice", "BjornHide", "SealHide", "Gold", "SulfurStone",
                "CeramicPlate", "Charredskull", "Pot_Shard_Green", "Pot_Shard_Red", "FaderDrop", "FrostCore",
                "FeastAshlands_Material", "FeastDeepNorth_Material", "TrophyMoose", "TrophyBjorn", "BjornPaw", "MooseSinew");
            Items(6, "Grausten", "Blackwood", "FlametalNew", "Flametal", "FlametalOre", "CharredBone", "CelestialFeather",
                "AskHide", "AskBladder", "MoltenCore", "ProustitePowder", "CharcoalResin", "BellFragment",
                "CharredCogwheel", "MorgenSinew", "MorgenHeart", "TrophySeekerQueen",
                "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "Vineberry", "Fiddleheadfern");
        }

        // --- measuring ---

        /// Oldest material a piece needs, floored by its crafting station. Pieces without any
        /// recipe ingredient are judged by their name instead.
        public static int PieceAge(string prefab)
        {
            int a;
            // Cached answers return at once, including answers measured before ZNetScene existed.
            if (pieceAge.TryGetValue(prefab, out a)) return a;
            a = 0;
            GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece p = g != null ? g.GetComponent<Piece>() : null;
            bool proven = false;
            if (p != null)
            {
                int s;
                // The station only raises the floor. A piece with cheap ingredients built at the
                // forge is still age 1.
                if (p.m_craftingStation != null && StationAge.TryGetValue(Util.PrefabName(p.m_craftingStation.gameObject), out s)) a = Mathf.Max(a, s);
                if (p.m_resources != null)
                    foreach (var r in p.m_resources)
                    {
                        if (r == null || r.m_resItem == null) continue;
                        // A piece counts as proven once it has any non-null ingredient, even if
                        // none of its ingredients are in ItemAge.
                        proven = true;
                        string it = Util.PrefabName(r.m_resItem.gameObject);
                        if (ItemAge.TryGetValue(it, out s)) a = Mathf.Max(a, s);
                        else UnknownItems.Add(it);
                    }
            }
            // Name matching can only raise the station floor, never lower it.
            if (!proven) a = Mathf.Max(a, AgeByName(prefab));     // un-craftable set piece: judge by name
            pieceAge[prefab] = a;
            return a;
        }

        static int AgeByName(string n)
        {
            n = n.ToLowerInvariant();
            // Checks run from the latest age down and the first match wins. "ashwood_iron_beam" is
            // age 6, not 2.
            if (n.Contains("ashland") || n.Contains("charred") || n.Contains("grausten") || n.Contains("ashwood") || n.Contains("flametal") || n.Contains("blackwood")) return 6;
            if (n.Contains("dvergr") || n.Contains("blackmarble") || n.Contains("yggdrasil") || n.Contains("mistlands")) return 5;
            if (n.Contains("goblin") || n.Contains("darkwood") || n.Contains("blackmetal")) return 4;
            if (n.Contains("crystal") || n.Contains("mountain")) return 3;
            // This is a plain substring test, so any name containing "iron" counts as age 2.
            if (n.Contains("sunken") || n.Contains("swamp") || n.Contains("iron")) return 2;
            return 0;
        }

        public static string Kind(string prefab)
        {
            string n = prefab.ToLowerInvariant();
            // The order of these checks matters, because names often match several words.
            // "wood_stair_wall" is a stair, and "darkwood_gate" is a door.
            if (n.Contains("stair") || n.Contains("ladder") || n.Contains("ramp")) return "stair";
            if (n.Contains("door") || n.Contains("gate")) return "door";
            if (n.Contains("window")) return "window";
            // Roof names split further: any name with "top" is rooftop, "wood_roof_icorner" is
            // roof_ic, other corners are roof_oc, and "wall" makes roofwall.
            if (n.Contains("roof")) return n.Contains("top") ? "rooftop" : n.Contains("corner") ? (n.Contains("icorner") ? "roof_ic" : "roof_oc") : n.Contains("wall") ? "roofwall" : "roof";
            if (n.Contains("floor")) return "floor";
            if (n.Contains("wall")) return "wall";
            if (n.Contains("beam") || n.Contains("pole") || n.Contains("log") || n.Contains("pillar") || n.Contains("column") || n.Contains("arch")) return "beam";
            if (n.Contains("fence") || n.Contains("stake")) return "fence";
            return "decor";
        }

        /// <summary>
        /// Stairs, floors, walls, beams and every roof kind count as structural. Decor, doors,
        /// windows and fences do not.
        /// </summary>
        public static bool Structural(string kind) => kind != "decor" && kind != "door" && kind != "window" && kind != "fence";

        static List<string> Buildable()
        {
            // The list is built once and then reused. If it is first built before ZNetScene
            // exists, it stays empty.
            if (buildable != null) return buildable;
            buildable = new List<string>();
            if (ZNetScene.instance == null) return buildable;
            foreach (var g in ZNetScene.instance.m_prefabs)
            {
                if (g == null) continue;
                Piece p = g.GetComponent<Piece>();
                // Only prefabs with a Piece and at least one resource entry can be swap targets,
                // so recipe-less set pieces are excluded.
                if (p == null || p.m_resources == null || p.m_resources.Length == 0) continue;
                buildable.Add(g.name);
            }
            return buildable;
        }

        /// <summary>Closest same-kind piece among buildable pieces whose measured age fits under the
        /// ceiling. Plain wood and stone pieces win near-ties.</summary>
        public static string Substitute(string prefab, int maxAge)
        {
            // The hash fills the high bits and the age ceiling the low eight bits. The ages 0 to 6
            // fit there without overlap.
            long key = ((long)prefab.GetStableHashCode() << 8) | (uint)maxAge;
            string hit;
            if (subs.TryGetValue(key, out hit)) return hit;
            hit = null;
            string kind = Kind(prefab);
            PieceMeasure src = PieceInfo.Get(prefab);
            // A candidate must beat this threshold strictly. If none does, the result is null and
            // the caller drops the part.
            float best = 0.30f;         // metres of mismatch — beyond this, snapping looks worse than a gap
            foreach (string cand in Buildable())
            {
                // Candidates are skipped when they are the prefab itself, are newer than the
                // ceiling, or are of a different Kind.
                if (cand == prefab || PieceAge(cand) > maxAge) continue;
                if (Kind(cand) != kind) continue;
                PieceMeasure m = PieceInfo.Get(cand);
                float d;
                if (src.Snaps.Count >= 2 && m.Snaps.Count >= 2)
                {
                    // The distance compares the lower and upper corners of the snap-point bounds.
                    // Corners 0.1m off each, with matching counts, give 0.2.
                    d = (src.SMin - m.SMin).magnitude + (src.SMax - m.SMax).magnitude;
                    if (src.Snaps.Count != m.Snaps.Count) d += 0.08f;   // snap seating beats an exact fit
                }
                else
                {
                    // The mesh comparison is used when either side has fewer than two snap points,
                    // and candidates without a mesh are skipped. Size and centre differences are
                    // each weighted by half.
                    if (!src.HasMesh || !m.HasMesh) continue;
                    d = (src.Mesh.size - m.Mesh.size).magnitude * 0.5f + (src.Mesh.center - m.Mesh.center).magnitude * 0.5f;
                }
                // In the example above, a wood_ or stone_ candidate scores 0.18. Because the
                // comparison is strict, exact ties go to the candidate found first in the prefab
                // list.
                if (cand.StartsWith("wood_") || cand.StartsWith("stone_")) d -= 0.02f;   // plain wood/stone wins a tie
                if (d < best) { best = d; hit = cand; }
            }
            // The result is stored whether or not a substitute was found.
            subs[key] = hit;
            return hit;
        }

        public static int NativeAge(Blueprint bp)
        {
            int a = 0;
            foreach (var p in bp.Parts)
                if (p.Tag == 0) a = Mathf.Max(a, PieceAge(p.Prefab));
            return a;
        }

        public static Result Adapt(Blueprint bp, int age)
        {
            Dictionary<int, Result> per;
            // The first call for a blueprint creates its inner dictionary.
            if (!cache.TryGetValue(bp, out per)) cache[bp] = per = new Dictionary<int, Result>();
            Result r;
            if (per.TryGetValue(age, out r)) return r;
            r = new Result { Native = NativeAge(bp) };
            // If the blueprint already fits the era, Plan is the same Blueprint object, and the
            // caller should not alter it in place.
            if (r.Native <= age) { r.Plan = bp; per[age] = r; return r; }

            Blueprint b = new Blueprint { Type = bp.Type, HalfW = bp.HalfW, HalfD = bp.HalfD };
            int totalStruct = 0, dropStruct = 0;
            foreach (var p in bp.Parts)
            {
                string kind = Kind(p.Prefab);
                bool st = Structural(kind);
                if (st) totalStruct++;
                // Tagged parts and parts that already fit the era are carried over under their own
                // prefab.
                if (p.Tag != 0 || PieceAge(p.Prefab) <= age) { b.Parts.Add(Copy(p, p.Prefab)); continue; }
                // Decor is never substituted, so any decor newer than the era is dropped.
                string sub = kind == "decor" ? null : Substitute(p.Prefab, age);
                if (sub != null) { b.Parts.Add(Copy(p, sub)); r.Swapped++; continue; }
                r.Dropped++;
                if (st) dropStruct++;
            }
            // Holes in the middle of a structure are worse than not building it: the building is
            // skipped when the structural parts that cannot be replaced exceed both two and 8% of
            // its walls/floors/roof.
            r.Plan = totalStruct > 0 && dropStruct > Mathf.Max(2f, totalStruct * 0.08f) ? null : b;
            per[age] = r;
            return r;
        }

        static BPPart Copy(BPPart p, string prefab)
        {
            // Every field is carried over except the prefab.
            return new BPPart { Prefab = prefab, Pos = p.Pos, Rot = p.Rot, Yaw = p.Yaw, Tag = p.Tag, Bid = p.Bid, Residents = p.Residents };
        }

        /// <summary>Earliest era this blueprint can be planned at — for deciding whether a commission
        /// is worth scheduling now or later.</summary>
        public static int MinAge(Blueprint bp)
        {
            // Each step fills the Adapt cache for that age. If no age gives a plan, the answer is
            // Max, the same as when only age 6 works.
            for (int a = 0; a <= Max; a++) if (Adapt(bp, a).Plan != null) return a;
            return Max;
        }

        public static int BuildingAge(AnnoBuilding b)
        {
            int a = 0;
            // The age is taken from the pieces that HouseGen.GroupViews returns for the building's
            // group with a 60f radius. Pieces whose ZDO "anno_bld" is 0, or unset, count toward
            // it.
            foreach (ZNetView v in HouseGen.GroupViews(b.gameObject, b.Group, 60f))
                if (v.GetZDO().GetInt("anno_bld", 0) == 0) a = Mathf.Max(a, PieceAge(Util.PrefabName(v.gameObject)));
            return a;
        }
    }

    // --- Smaller nature ---------------------------------------------------------------------------
    //
    // Native vegetation gets scaled DOWN once (at Start): trees to the configured height range,
    // large rocks to 1.4–2.6m, bushes to 60%. Nothing is ever scaled up.
    public class AnnoScaler : MonoBehaviour
    {
        /// <summary>
        /// Values for Kind. Attach may reclassify a Bush as a Rock.
        /// </summary>
        public const int Tree = 0, Rock = 1, Bush = 2;
        public int Kind;
        /// <summary>
        /// Scaling happens only while Flat.Active and the SmallNature setting are both true.
        /// </summary>
        public static bool On => Flat.Active && Plugin.SmallNature.Value;

        public static void Attach(Component c, int kind)
        {
            if (!On || c == null) return;
            GameObject g = c.gameObject;
            // Build pieces, objects without a ZNetView and objects that already carry a scaler are
            // skipped. The last check stops the same object from being shrunk twice.
            if (g.GetComponent<Piece>() != null || g.GetComponent<ZNetView>() == null || g.GetComponent<AnnoScaler>() != null) return;
            if (kind == Bush)
            {
                string n = Util.PrefabName(g).ToLowerInvariant();
                // A Bush stays only if its name contains bush, shrub or stub. Other names are
                // ignored, and names containing "rock" are treated as rocks.
                if (n.Contains("rock")) kind = Rock;                    // rocks passed in as bushes
                else if (!n.Contains("bush") && !n.Contains("shrub") && !n.Contains("stub")) return;
            }
            g.AddComponent<AnnoScaler>().Kind = kind;
        }

        void Start()
        {
            try
            {
                // Height returns 0 when there are no renderers, which fails the 0.5 checks below,
                // so such trees and rocks keep their scale.
                float h = Height();
                float f = Hash01(transform.position);   // seeded per position: no ZDO state to save
                float s = 1f;
                // A tree is scaled to a target height picked between the configured minimum and
                // maximum. With 4–8m and f 0.5 the target is 6m, so a 12m tree gets s = 0.5.
                if (Kind == Tree && h > 0.5f)
                    s = Mathf.Lerp(Plugin.TreeHeightMin.Value, Plugin.TreeHeightMax.Value, f) / h;
                else if (Kind == Rock && h > 0.5f)              // only big ones are a problem
                {
                    // Example: a 4m rock at f 0 has a 1.4m limit, so s = 0.35, while rocks under
                    // their limit keep s = 1.
                    float max = Mathf.Lerp(1.4f, 2.6f, f);      // 1.4–2.6m, hash-varied per spot
                    s = h > max ? max / h : 1f;
                }
                else if (Kind == Bush) s = 0.6f;
                // The clamp stops a tree shorter than its target from growing and keeps every
                // object at least 12% of its size. Changes under 2% are not applied.
                s = Mathf.Clamp(s, 0.12f, 1.0f);                // only ever shrinks
                if (s < 0.98f) transform.localScale *= s;
            }
            catch { }
            // The catch swallows any failure so that this line always runs. Only this component is
            // removed, and the GameObject keeps its new scale.
            Destroy(this);   // one-shot — never re-adjusts on a second Start
        }

        // Whole-hierarchy height above the root's pivot, particle renderers excluded.
        float Height()
        {
            // Inactive children are included. The height runs from the root pivot to the highest
            // renderer bound, so parts below the pivot do not add to it.
            float top = float.MinValue;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                top = Mathf.Max(top, r.bounds.max.y);
            }
            return top == float.MinValue ? 0f : top - transform.position.y;
        }

        static float Hash01(Vector3 p)
        {
            // x and z are scaled and rounded, multiplied by large constants, XORed, and masked to
            // 16 bits. The same spot therefore gives the same value on every load.
            int h = ((Mathf.RoundToInt(p.x * 7.13f) * 73856093) ^ (Mathf.RoundToInt(p.z * 5.71f) * 19349663)) & 0xFFFF;
            return h / 65535f;
        }
    }

    /// <summary>World look tweaks: shorter grass, less loose vegetation in new areas, thinner fog
    /// with distance, a hidden enemy HUD and a pastel clone of the Clear environment.</summary>
    public static class AnnoLook
    {
        /// <summary>
        /// Instance IDs of the ClutterSystem and ZoneSystem already processed. A new instance, such
        /// as one after a scene reload, is processed again.
        /// </summary>
        static int clutterDone, vegDone;

        public static void Tick()
        {
            if (!AnnoScaler.On) return;
            ShortGrass();
            TidyVegetation();
        }

        static void ShortGrass()
        {
            var cs = ClutterSystem.instance;
            if (cs == null || cs.GetInstanceID() == clutterDone) return;
            clutterDone = cs.GetInstanceID();
            // The clamp to 0.1–1 means grass can only shrink. Because the scales are multiplied in
            // place, the guard above keeps them from shrinking again each tick.
            float f = Mathf.Clamp(Plugin.GrassScale.Value, 0.1f, 1f);
            foreach (var c in cs.m_clutter)
                if (c != null) { c.m_scaleMin *= f; c.m_scaleMax *= f; }
            try { cs.ClearAll(); } catch { }    // re-place with shortened grass around the player
            Plugin.Log("[Look] Grass scaled to " + f);
        }

        static void TidyVegetation()     // new areas come in already groomed
        {
            ZoneSystem z = ZoneSystem.instance;
            if (z == null || z.GetInstanceID() == vegDone || z.m_vegetation == null) return;
            vegDone = z.GetInstanceID();
            int n = 0;
            foreach (var veg in z.m_vegetation)
            {
                if (veg == null || veg.m_prefab == null) continue;
                string pn = veg.m_prefab.name.ToLowerInvariant();
                // Exclusions are tested first, so a name containing both "berry" and "bush" is
                // left alone.
                if (pn.Contains("pickable") || pn.Contains("mine") || pn.Contains("berry")) continue;
                if (pn.Contains("rock") || pn.Contains("stub") || pn.Contains("log") || pn.Contains("bush") || pn.Contains("shrub"))
                {
                    // Spawn counts per zone are multiplied by 0.3, so a range of 10–20 becomes
                    // 3–6.
                    veg.m_min *= 0.3f;              // ONLY future zone generation is altered
                    veg.m_max *= 0.3f;              // existing rocks/grass/bushes/trees stay loaded
                    n++;
                }
            }
            Plugin.Log("[Look] Thinned out " + n + " kinds of loose vegetation for new areas");
        }

        /// <summary>Thins fog with view distance while the Anno view is on, faded in by blend. The
        /// baseline is relearned whenever something else changes the fog density.</summary>
        public static void Fog(bool anno, float dist, float blend = 1)
        {
            // Nothing changes while fog is disabled, and the learned baseline stays as it is.
            if (!RenderSettings.fog) return;
            float cur = RenderSettings.fogDensity;
            // lastFog starts at -1, so the first call always learns the baseline. After that, a
            // density other than the one this method last wrote means another system changed it.
            if (!Mathf.Approximately(cur, lastFog))
                baseFog = cur;                  // environment changed under us — relearn
            // 60% of the fog at 30m down to 12% at 300m.
            float want = anno && Plugin.AnnoLight.Value
                ? Mathf.Lerp(1f, Mathf.Lerp(0.6f, 0.12f, Mathf.InverseLerp(30f, 300f, dist)), Mathf.Clamp01(blend))
                : 1f;
            // The written value is remembered so the next call can tell its own write from an
            // outside change.
            lastFog = baseFog * want;
            RenderSettings.fogDensity = lastFog;
        }

        static float baseFog;
        static float lastFog = -1f;

        public static void EnemyHud(bool anno)
        {
            try
            {
                EnemyHud eh = global::EnemyHud.instance;
                // The HUD root is toggled only when its state differs from the wanted one: hidden
                // while anno is true, shown otherwise.
                if (eh != null && eh.m_hudRoot != null && eh.m_hudRoot.activeSelf == anno) eh.m_hudRoot.SetActive(!anno);
            }
            catch { }
        }

        public const string EnvName = "AnnoSunny";

        /// <summary>Add a pastel Clear clone once; returns the name to hold ("Clear" with lighting off).</summary>
        public static string EnsureEnv()
        {
            EnvMan e = EnvMan.instance;
            // "Clear" is returned without any change when EnvMan is missing, the lighting setting
            // is off, or no Clear environment exists.
            if (e == null || !Plugin.AnnoLight.Value) return "Clear";
            // An existing clone is found by name, so the clone is appended and the source values
            // logged only once per EnvMan.
            if (e.m_environments.Any(x => x != null && x.m_name == EnvName)) return EnvName;
            EnvSetup src = e.m_environments.FirstOrDefault(x => x != null && x.m_name == "Clear");
            if (src == null) return "Clear";
            Plugin.Log("[Look] Clear: fogDay=" + src.m_fogDensityDay + " light=" + src.m_lightIntensityDay + " sun=" + src.m_sunColorDay + " amb=" + src.m_ambColorDay + " fogCol=" + src.m_fogColorDay + " clouds=" + src.m_cloudOpacityDay);
            // The changes go to the clone only, so the original Clear environment keeps its
            // settings.
            EnvSetup c = src.Clone();
            c.m_name = EnvName;
            c.m_fogDensityDay = src.m_fogDensityDay * 0.30f;     // 70% less daytime fog
            c.m_fogDensityMorning = src.m_fogDensityMorning * 0.35f;
            c.m_fogDensityEvening = src.m_fogDensityEvening * 0.35f;
            c.m_fogColorDay = new Color(0.68f, 0.81f, 0.94f);    // pale blue lift
            c.m_fogColorSunDay = new Color(0.96f, 0.9f, 0.76f);
            c.m_sunColorDay = new Color(1.00f, 0.95f, 0.84f);    // soft warm sunlight
            c.m_lightIntensityDay = src.m_lightIntensityDay * 1.15f;     // brighter overall
            // The ambient colour moves 45% of the way from the original toward a cool grey-blue.
            c.m_ambColorDay = Color.Lerp(src.m_ambColorDay, new Color(0.6f, 0.68f, 0.78f), 0.45f);   // high-key bounce
            c.m_cloudOpacityDay = src.m_cloudOpacityDay * 0.5f;
            e.AppendEnvironment(c);
            return EnvName;
        }
    }
}
