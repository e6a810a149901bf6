using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Trees, rocks, berry bushes and game coming back around the gathering huts. A hut's
    /// richness is what stood in its range when it was placed: it sets how fast things come back
    /// and how many at most.
    /// </summary>
    public static class Regrowth
    {
        /// <summary>ZDO flag of what regrowth set out.</summary>
        public const string Key = "anno_regrow";
        const float Step = 5f;
        static readonly Dictionary<Job, string> Seed = new Dictionary<Job, string>
        {
            { Job.Holz, "Beech_Sapling" }, { Job.Stein, "Rock_3" }, { Job.Sammeln, "RaspberryBush" }, { Job.Jagd, "Deer" },
        };
        static readonly Dictionary<int, float> timers = new Dictionary<int, float>();
        static float t;

        static float Radius(Job j) => Plugin.WorkRadius.Value * (j == Job.Jagd ? 1.8f : 1f);

        /// <summary>Trees, rocks, bushes and pickables, or prey in range of a point for the job.</summary>
        public static int CountNear(Job j, Vector3 c) => Count(j, c, false);

        /// <summary>As CountNear; with young, saplings count as trees.</summary>
        static int Count(Job j, Vector3 c, bool young)
        {
            float r = Radius(j);
            if (j == Job.Jagd)
                return Character.GetAllCharacters().Count(ch => ch != null && !ch.IsDead() && !ch.IsTamed() && Settler.Prey.Contains(ch.m_name)
                    && new Vector2(ch.transform.position.x - c.x, ch.transform.position.z - c.z).magnitude <= r);
            if (!Seed.ContainsKey(j)) return 0;
            var found = new HashSet<GameObject>();
            foreach (var col in Physics.OverlapSphere(c, r, -1, QueryTriggerInteraction.Collide))
            {
                Component x = j == Job.Holz ? col.GetComponentInParent<TreeBase>()
                    : j == Job.Sammeln ? col.GetComponentInParent<Pickable>()
                    : (Component)col.GetComponentInParent<MineRock5>() ?? col.GetComponentInParent<MineRock>();
                if (x == null && j == Job.Holz && young) x = col.GetComponentInParent<Plant>();
                if (x == null && j == Job.Stein)
                {
                    var d = col.GetComponentInParent<Destructible>();
                    if (d != null && d.name.ToLowerInvariant().Contains("rock")) x = d;
                }
                if (x != null) found.Add(x.gameObject);
            }
            return found.Count;
        }

        /// <summary>The hut's richness: counted in its range the first time it is asked, then kept in its ZDO (anno_rich).</summary>
        public static float Richness(AnnoBuilding b)
        {
            var z = b.NV.GetZDO();
            float r = z.GetFloat("anno_rich", -1f);
            if (r >= 0f) return r;
            var j = b.Def.Job;
            // Game roams, so a hunter's spot counts a little more than what is in sight.
            r = CountNear(j, b.transform.position) + (j == Job.Jagd ? 3 : 0);
            if (b.NV.IsOwner()) z.Set("anno_rich", r);
            return r;
        }

        /// <summary>Richness taken for a hut that never counted its range.</summary>
        public static float DefaultRich(Job j) => j == Job.Jagd ? 8f : 15f;

        /// <summary>Most of a kind that regrowth keeps in a hut's range.</summary>
        public static int Cap(float rich) => Mathf.Max(3, Mathf.RoundToInt(rich));

        /// <summary>True when a hut that waited this long with this many in range sets one more out.</summary>
        public static bool Grows(float rich, int have, float waited) => waited >= Interval(rich) && have < Cap(rich);

        /// <summary>Seconds between two things coming back: 35 s for a very rich spot, 300 s for a bare one.</summary>
        public static float Interval(float rich) => Mathf.Clamp(1200f / (rich + 4f), 30f, 300f);

        public static string RateText(Job j, float rich)
        {
            string noun = j == Job.Holz ? "tree" : j == Job.Stein ? "rock" : j == Job.Sammeln ? "bush" : j == Job.Jagd ? "animal" : null;
            if (noun == null) return "";
            if (!Plugin.RegrowOn.Value) return "no regrowth";
            float s = Interval(rich);
            return "1 " + noun + " back every " + (s < 90f ? Mathf.RoundToInt(s) + " s" : Mathf.RoundToInt(s / 60f) + " min") + ", up to " + Cap(rich);
        }

        /// <summary>Seconds a hunting trip into the wild takes: longer where game is scarce.</summary>
        public static float HuntTrip(float rich) => Mathf.Lerp(150f, 60f, Mathf.Clamp01(rich / 30f));

        /// <summary>
        /// What a hut brings in per minute while its worker is outside the simulated area: by
        /// richness and by the share of land around it; a farm by its field's spots and growth time.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, float>> AbstractYield(BDef d, float rich, Vector3 pos)
        {
            if (d.Job == Job.Farm)
            {
                if (d.CropItem == null) return new KeyValuePair<string, float>[0];
                float spots = Fields.PerSide(d.FieldSize) * Fields.PerSide(d.FieldSize);
                return new[] { Y(d.CropItem, Mathf.Min(8f, spots * 60f / (Plugin.FieldGrow.Value * Tech.FieldMult))) };
            }
            float land = 0f;
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                if (AnnoWorld.Height(pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius(d.Job) * 0.6f) > AnnoWorld.Water) land += 1f / 8f;
            }
            float r = Mathf.Clamp(rich / 20f, 0.25f, 1.5f) * land;
            switch (d.Job)
            {
                case Job.Holz: return new[] { Y("Wood", 6f * r) };
                case Job.Stein: return new[] { Y("Stone", 5f * r) };
                case Job.Sammeln: return new[] { Y("Raspberry", 2f * r), Y("Mushroom", r), Y("Flint", r) };
                case Job.Jagd: return new[] { Y("RawMeat", 1.5f * r), Y("DeerHide", r) };
                default: return new KeyValuePair<string, float>[0];
            }
        }

        static KeyValuePair<string, float> Y(string item, float n) => new KeyValuePair<string, float>(item, n);

        /// <summary>
        /// Around each loaded gathering hut, sets out one sapling, rock, bush or animal each time
        /// its interval has passed, while fewer than its cap stand in range.
        /// </summary>
        public static void Update(float dt)
        {
            t += dt;
            if (t < Step) return;
            float passed = t;
            t = 0f;
            if (!Plugin.RegrowOn.Value || ZNetScene.instance == null) return;
            foreach (var b in AnnoBuilding.All)
            {
                if (b == null || !b.Valid || !Seed.ContainsKey(b.Def.Job)) continue;
                var j = b.Def.Job;
                var home = b.transform.position;
                if (!AnnoWorld.Live(home)) continue;
                int id = b.GetInstanceID();
                timers.TryGetValue(id, out float w);
                w += passed;
                bool grow = Grows(Richness(b), Count(j, home, true), w);
                timers[id] = grow ? 0f : w;
                if (grow) Spawn(j, home);
            }
        }

        /// <summary>Sets one out on open land in the hut's range, off roads and buildings.</summary>
        static void Spawn(Job j, Vector3 home)
        {
            var prefab = ZNetScene.instance.GetPrefab(Seed[j]);
            if (prefab == null) return;
            for (int i = 0; i < 8; i++)
            {
                var r = Random.insideUnitCircle.normalized * Radius(j) * Random.Range(0.4f, 0.95f);
                var p = home + new Vector3(r.x, 0f, r.y);
                p.y = Util.Ground(p);
                if (p.y < AnnoWorld.Water + 0.5f || Roads.IsRoadCell(p)
                    || Physics.OverlapSphere(p, 2f, -1, QueryTriggerInteraction.Ignore).Any(c => c.GetComponentInParent<Piece>() != null)) continue;
                var nv = Object.Instantiate(prefab, p, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                nv.GetZDO().Set(Key, true);
                // A sapling woke before it was marked, so its growth time is set here.
                var plant = nv.GetComponent<Plant>();
                if (plant != null) Fields.Tune(plant);
                return;
            }
        }
    }
}
