using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Building plans and construction sites: generated houses, raising a building piece by piece,
    /// demolishing, rebuilding and upgrading, and taking a standing building back into a plan.</summary>
    public static class HouseGen
    {
        /// <summary>A building going up, piece by piece.</summary>
        public class Site
        {
            public string Name;
            /// <summary>The plan's middle on the ground, where it was placed.</summary>
            public Vector3 Center;
            public int Done => Next;
            public int Total => Order.Count;
            internal Quaternion Rot;
            internal BDef Def;
            public int Group;
            internal int Residents, Next, Level;
            internal bool Free;
            internal float HalfD;
            internal BPPart Main;
            internal List<BPPart> Order;
            internal Dictionary<string, int> Stock;
            internal readonly Dictionary<BPPart, int> Bids = new Dictionary<BPPart, int>();
            internal readonly List<GameObject> Pieces = new List<GameObject>();
        }

        /// <summary>The sites still going up.</summary>
        public static readonly List<Site> Sites = new List<Site>();
        /// <summary>Ids of buildings being built or moved: their people wait for them instead of leaving.</summary>
        public static readonly HashSet<int> PendingBids = new HashSet<int>();
        /// <summary>Seconds per piece on a site.</summary>
        const float Step = 0.15f;
        /// <summary>How far a building's pieces may lie from its main piece.</summary>
        const float Reach = 60f;

        static readonly string[] Wood = { "wood_floor", "woodwall", "wood_door", "wood_roof", "wood_roof_top" };
        static readonly string[] Dark = { "wood_floor", "woodwall", "wood_door", "darkwood_roof", "darkwood_roof_top" };

        static int NewId() => Random.Range(1, int.MaxValue);

        /// <summary>The plainest working house, for when no authored plan fits: a floor, walls with the door
        /// at the front (-z) and a gable roof of the age's pieces, sized for the building. The floor piece
        /// nearest the middle is the building's main piece.</summary>
        public static Blueprint Make(BDef def, int seed)
        {
            bool big = def.Type == BType.Lager || def.Type == BType.Kaserne || def.Type == BType.Werft;
            // Half extents in metres; the pieces are 2 m, so w pieces run across. The depth stays even
            // so each roof side has whole rows.
            int w = def.IsHouse ? 2 + def.HouseTier : big ? 5 : 3 + seed % 2;
            int d = big ? 6 : 4;
            string[] kit = Ages.ForBuilding(def) >= 4 ? Dark : Wood;
            var bp = new Blueprint { Type = def.Type, HalfW = w, HalfD = d };
            void Add(int piece, float x, float y, float z, float yaw, int tag = 0) => bp.Parts.Add(new BPPart
                { Prefab = kit[piece], Pos = new Vector3(x, y, z), Rot = Quaternion.Euler(0f, yaw, 0f), Yaw = yaw, Tag = tag });
            for (int i = 0; i < w; i++)
            {
                float x = 1 - w + 2 * i;
                for (int j = 0; j < d; j++) Add(0, x, 0f, 1 - d + 2 * j, 0f, i == w / 2 && j == d / 2 ? (int)def.Type : 0);
                Add(i == w / 2 ? 2 : 1, x, 0f, -d, 0f);
                Add(1, x, 0f, d, 0f);
                for (int r = 0; r < d / 2; r++)
                {
                    Add(3, x, 2.5f + r, 1 + 2 * r - d, 0f);
                    Add(3, x, 2.5f + r, d - 1 - 2 * r, 180f);
                }
                Add(4, x, 2 + d / 2, 0f, 0f);
            }
            for (int j = 0; j < d; j++)
            {
                Add(1, -w, 0f, 1 - d + 2 * j, 90f);
                Add(1, w, 0f, 1 - d + 2 * j, 90f);
            }
            return bp;
        }

        /// <summary>A see-through preview of a plan; for big clips one box over the footprint instead of every piece.</summary>
        public static GameObject MakeGhost(Blueprint plan, bool big)
        {
            var root = new GameObject("AnnoGhost");
            if (big)
            {
                GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(box.GetComponent<Collider>());
                box.transform.SetParent(root.transform, false);
                box.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                box.transform.localScale = new Vector3(plan.HalfW * 2f, 3f, plan.HalfD * 2f);
                Shader sh = Shader.Find("Sprites/Default");
                Renderer r = box.GetComponent<Renderer>();
                if (sh != null && r != null) r.material = new Material(sh) { color = new Color(1f, 1f, 1f, 0.35f) };
                return root;
            }
            foreach (BPPart p in plan.Parts)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(p.Prefab) : null;
                if (prefab == null) continue;
                GameObject g = AnnoMode.MakeGhost(prefab);
                g.transform.SetParent(root.transform, false);
                g.transform.localPosition = p.Pos;
                g.transform.localRotation = p.Rot;
            }
            return root;
        }

        /// <summary>Height of a plan's floor: the highest ground under its middle and corners, so no part sinks in.</summary>
        public static float TargetHeight(Vector3 pos, Quaternion rot, Blueprint plan)
        {
            float h = Util.Ground(pos);
            for (int i = 0; i < 4; i++)
                h = Mathf.Max(h, Util.Ground(pos + rot * new Vector3(i % 2 == 0 ? -plan.HalfW : plan.HalfW, 0f, i < 2 ? -plan.HalfD : plan.HalfD)));
            return h;
        }

        /// <summary>Raises a plan as a construction site, a piece every Step seconds (at once with the dev tools'
        /// instant build), the main pieces last so the building starts working when it stands. Every piece
        /// carries the group; a main piece carries the building's kind, id and residents, so AnnoBuilding
        /// attaches. A moved warehouse's stock goes back into storage when it is done.</summary>
        public static IEnumerator Build(Blueprint plan, Vector3 pos, Quaternion rot, string name, BDef def, int group = 0,
            Dictionary<string, int> stock = null, bool free = false, int bid = 0, int residents = 0, float speed = 1f, int level = 1)
        {
            var s = new Site
            {
                Name = name, Center = pos, Rot = rot, Def = def, Group = group != 0 ? group : NewId(), Stock = stock,
                Free = free, Residents = residents, HalfD = plan.HalfD, Level = level,
                Order = plan.Parts.OrderBy(p => p.Tag != 0).ThenBy(p => p.Pos.y).ToList(),
                Main = plan.Parts.Where(p => p.Tag != 0).OrderBy(p => p.Tag != (int)def.Type).FirstOrDefault()
            };
            foreach (BPPart p in plan.Parts.Where(p => p.Tag != 0))
                PendingBids.Add(s.Bids[p] = p == s.Main && bid != 0 ? bid : p.Bid != 0 ? p.Bid : NewId());
            Sites.Add(s);
            float t = 0f;
            while (true)
            {
                for (; s.Next < s.Order.Count && (DevTools.InstantBuild || t >= Step); t -= Step) PlaceNext(s);
                if (s.Next >= s.Order.Count) break;
                yield return null;
                t += Time.deltaTime * speed;
            }
            Finish(s);
        }

        static void PlaceNext(Site s)
        {
            BPPart p = s.Order[s.Next++];
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(p.Prefab) : null;
            if (prefab == null) return;
            GameObject go = Object.Instantiate(prefab, s.Center + s.Rot * p.Pos, s.Rot * p.Rot);
            s.Pieces.Add(go);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            Col.Stamp(z);
            z.Set("anno_grp", s.Group);
            if (p.Tag == 0) return;
            z.Set("anno_bld", p.Tag);
            z.Set("anno_bid", s.Bids[p]);
            z.Set("anno_res", p == s.Main && s.Residents != 0 ? s.Residents : p.Residents);
            if (p == s.Main)
            {
                z.Set("anno_c", s.Center);
                z.Set("anno_yaw", s.Rot.eulerAngles.y);
                z.Set("anno_free", s.Free);
                if (s.Level > 1) z.Set("anno_lvl", s.Level);
                if (s.Def.Crop != null)
                {
                    // The field lies behind the building, as the placement ghost shows it.
                    Vector3 f = s.Center + s.Rot * new Vector3(0f, 0f, -(s.HalfD + s.Def.FieldSize / 2f + 0.5f));
                    z.Set("anno_fs", s.Def.FieldSize);
                    z.Set("anno_fx", f.x);
                    z.Set("anno_fz", f.z);
                    z.Set("anno_fyaw", s.Rot.eulerAngles.y);
                }
            }
            AnnoBuilding.TryAttach(go);
        }

        static void Finish(Site s)
        {
            if (!Sites.Remove(s)) return;
            foreach (int b in s.Bids.Values) PendingBids.Remove(b);
            DevTools.History.Add(s.Pieces);
            Ledger.Rescan();   // a new warehouse's room counts at once, before a moved one's goods go back in
            if (s.Stock == null) return;
            foreach (var kv in s.Stock) Economy.Add(kv.Key, kv.Value, s.Center);
        }

        /// <summary>Raises every site still going up at once (on logout and shutdown), so nothing stays half built.</summary>
        public static void FinishAll()
        {
            foreach (Site s in Sites.ToList())
            {
                while (s.Next < s.Order.Count) PlaceNext(s);
                Finish(s);
            }
        }

        /// <summary>The networked objects of a building group within radius of a piece; without a group, the piece alone.</summary>
        public static List<ZNetView> GroupViews(GameObject go, int group, float radius)
        {
            var views = new List<ZNetView>();
            if (group == 0)
            {
                ZNetView own = go.GetComponent<ZNetView>();
                if (own != null && own.IsValid()) views.Add(own);
                return views;
            }
            Vector3 c = go.transform.position;
            foreach (ZNetView v in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (v != null && v.IsValid() && v.GetZDO().GetInt("anno_grp", 0) == group
                    && (v.transform.position - c).sqrMagnitude <= radius * radius) views.Add(v);
            return views;
        }

        /// <summary>Tears a building down with its whole group and returns the pieces removed. Half its cost comes
        /// back unless refund is off; a move keeps its id pending, so its people wait for the new building.</summary>
        public static int Demolish(GameObject go, bool refund = true, bool move = false)
        {
            AnnoBuilding b = go.GetComponent<AnnoBuilding>();
            if (b == null || !b.Valid) return 0;
            if (refund)
                foreach (var kv in Economy.CostOf(b.Def)) Economy.Add(kv.Key, kv.Value / 2);
            if (move) PendingBids.Add(b.Bid);
            int n = 0;
            foreach (ZNetView v in GroupViews(go, b.Group, Reach))
            {
                v.ClaimOwnership();
                ZNetScene.instance.Destroy(v.gameObject);
                n++;
            }
            Ledger.Rescan();   // a removed warehouse's room goes at once
            return n;
        }

        /// <summary>Where a building's plan was placed and how it was turned.</summary>
        public static void CenterOf(AnnoBuilding b, out Vector3 center, out float yaw)
        {
            ZDO z = b.NV.GetZDO();
            center = z.GetVec3("anno_c", b.transform.position);
            yaw = z.GetFloat("anno_yaw", b.transform.rotation.eulerAngles.y);
        }

        /// <summary>A standing building as a plan around its middle (crops of its field left out). For a move its
        /// main pieces keep the building's id and residents.</summary>
        public static Blueprint Capture(AnnoBuilding b, bool move, out Vector3 at, out float atYaw)
        {
            CenterOf(b, out at, out atYaw);
            Quaternion inv = Quaternion.Inverse(Quaternion.Euler(0f, atYaw, 0f));
            var bp = new Blueprint { Type = b.Type };
            foreach (ZNetView v in GroupViews(b.gameObject, b.Group, Reach))
            {
                ZDO z = v.GetZDO();
                if (z.GetBool("anno_field", false)) continue;
                int tag = z.GetInt("anno_bld", 0);
                Quaternion r = inv * v.transform.rotation;
                bp.Parts.Add(new BPPart
                {
                    Prefab = Util.PrefabName(v.gameObject), Pos = inv * (v.transform.position - at), Rot = r, Yaw = r.eulerAngles.y, Tag = tag,
                    Bid = move && tag != 0 ? z.GetInt("anno_bid", 0) : 0, Residents = move && tag != 0 ? z.GetInt("anno_res", 0) : 0
                });
            }
            bp.Fit();
            return bp;
        }

        /// <summary>What building a plan costs: a free-form plan (a community blueprint) by its pieces, else by its kind.</summary>
        public static Dictionary<string, int> PlanCost(BDef def, bool free, Blueprint bp) =>
            free && !DevTools.FreeBuild ? new Dictionary<string, int> { { "Wood", PieceInfo.Cost(bp) } } : Economy.CostOf(def);

        /// <summary>True when a networked piece of another group stands inside the plan's footprint, inset as in
        /// the city view's own check: a move doesn't collide with the buildings it moves.</summary>
        public static bool BlockedExcept(Blueprint plan, Vector3 c, Quaternion rot, HashSet<int> groups)
        {
            var half = new Vector3(Mathf.Max(0.5f, plan.HalfW - 1.3f), 1.4f, Mathf.Max(0.5f, plan.HalfD - 1.3f));
            foreach (Collider col in Physics.OverlapBox(c + Vector3.up * 1.7f, half, rot, -1, QueryTriggerInteraction.Ignore))
            {
                Piece piece = col.GetComponentInParent<Piece>();
                ZNetView nv = piece != null ? piece.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid() && !groups.Contains(nv.GetZDO().GetInt("anno_grp", 0))) return true;
            }
            return false;
        }

        /// <summary>The share of the stock a warehouse holds: what the other warehouses could not hold alone.
        /// It is taken out of storage so it travels with the warehouse when it moves.</summary>
        public static Dictionary<string, int> TakeStock(AnnoBuilding lager)
        {
            var got = new Dictionary<string, int>();
            int n = Mathf.Max(1, Ledger.Count(lager.Type));
            foreach (KV kv in AnnoWorld.Data.Store.ToList())
            {
                int take = kv.V - (int)((long)Economy.Cap(kv.K) * (n - 1) / n);
                if (take <= 0) continue;
                Economy.Spend(kv.K, take);
                got[kv.K] = take;
            }
            return got;
        }

        /// <summary>The house of the next tier, or null for the finest house and anything not a house.</summary>
        public static BDef NextTier(BDef d) =>
            d.IsHouse ? Defs.All.FirstOrDefault(x => x.IsHouse && x.HouseTier == d.HouseTier + 1) : null;

        public static Dictionary<string, int> UpgradeCost(BDef next) => Economy.CostOf(next);

        /// <summary>Rebuilds a house in place as the next tier; its people move along. Null when it started.</summary>
        public static string Upgrade(AnnoBuilding b, MonoBehaviour runner)
        {
            BDef next = NextTier(b.Def);
            if (next == null) return b.Def.Name + " can't be upgraded";
            Dictionary<string, int> cost = UpgradeCost(next);
            if (!DevTools.FreeBuild && !Economy.Has(cost)) return "Not enough goods – " + next.Name + " costs " + Defs.CostText(cost);
            Replace(b, next, PlanFor(next), runner);
            if (!DevTools.FreeBuild) Economy.Spend(cost);
            return null;
        }

        /// <summary>Builds a building again on its spot: a ruin from a fresh plan, anything else in the materials of
        /// its age. Residents and workers stay. Null when it started.</summary>
        public static string Rebuild(AnnoBuilding b, MonoBehaviour runner)
        {
            if (b == null || !b.Valid) return "The building is gone";
            Blueprint plan = Ruins.Is(b) || b.Def.Coastal ? null : Ages.Adapt(Capture(b, false, out _, out _), Ages.ForBuilding(b.Def)).Plan;
            Replace(b, b.Def, plan ?? PlanFor(b.Def), runner);
            return null;
        }

        /// <summary>An authored plan for the building's age, else a generated one.</summary>
        static Blueprint PlanFor(BDef d)
        {
            List<Imports.Choice> ch = Imports.Choices(d, Ages.ForBuilding(d));
            return ch.Count > 0 ? ch[0].Plan : Make(d, NewId());
        }

        /// <summary>Tears a building down and raises a plan in its place, keeping its id, residents, group and stock;
        /// a coastal building gets its jetty again.</summary>
        static void Replace(AnnoBuilding b, BDef def, Blueprint plan, MonoBehaviour runner)
        {
            CenterOf(b, out Vector3 c, out float yaw);
            int bid = b.Bid, res = b.Residents, grp = b.Group, level = Levels.Of(b);
            bool free = b.NV.GetZDO().GetBool("anno_free", false);
            Dictionary<string, int> stock = b.Type == BType.Lager ? TakeStock(b) : null;
            if (def.Coastal) plan = Coast.WithDock(plan, def, Coast.Jetty(c, yaw, plan, def));
            Demolish(b.gameObject, false, true);
            runner.StartCoroutine(Build(plan, c, Quaternion.Euler(0f, yaw, 0f), def.Name, def, grp, stock, free, bid, res, 1f, level));
        }
    }
}
