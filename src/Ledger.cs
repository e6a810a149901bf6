using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Index of the colony's own buildings in the whole world, loaded or not: every ZDO of this
    /// colony that carries anno_bld, rebuilt every two seconds.
    /// </summary>
    public static class Ledger
    {
        /// <summary>A building as its ZDO holds it.</summary>
        public class Entry
        {
            public ZDO Z;
            public BDef Def;
            public ZDOID Uid => Z.m_uid;
            public Vector3 Pos => Z.GetPosition();
            public int Bid => Z.GetInt("anno_bid", 0);
            public bool HasWorker => Roster.Count(Bid, false) > 0;
            public bool Connected => RoadNet.Connected(this);

            public int Residents
            {
                get => Z.GetInt("anno_res", 0);
                set => Z.Set("anno_res", value);
            }

            /// <summary>The building's component while it is loaded, else null.</summary>
            public AnnoBuilding Live => AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.NV.GetZDO() == Z);
        }

        static readonly List<Entry> entries = new List<Entry>();
        static readonly FieldInfo objectsFld = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        static float t;

        public static IEnumerable<Entry> Buildings => entries;

        public static IEnumerable<Entry> Of(BType type) => entries.Where(e => e.Def.Type == type);

        public static int Count(BType type) => entries.Count(e => e.Def.Type == type);

        public static IEnumerable<Entry> Houses(int tier) => entries.Where(e => e.Def.HouseTier == tier);

        public static void Update(float dt)
        {
            t -= dt;
            if (t > 0f) return;
            Rescan();
        }

        public static void Reset()
        {
            entries.Clear();
            t = 0f;
        }

        /// <summary>Reads the index anew from the world's ZDOs.</summary>
        public static void Rescan()
        {
            t = 2f;
            var objs = ZDOMan.instance != null ? objectsFld.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO> : null;
            if (objs == null) return;
            var old = entries.ToDictionary(e => e.Z);
            entries.Clear();
            foreach (var z in objs.Values)
            {
                int type = z.GetInt("anno_bld", 0);
                if (type <= 0 || !Col.Mine(z)) continue;
                var def = Defs.Get((BType)type);
                if (def == null) continue;
                if (!old.TryGetValue(z, out var e) || e.Def != def) e = new Entry { Z = z, Def = def };
                entries.Add(e);
            }
        }
    }
}
