using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno;

/// <summary>After a lost raid buildings burn down: the building can be rebuilt at half cost.</summary>
public static class Ruins
{
    public const string Key = "anno_ruin";      // int on the piece's ZDO
    public const string VisKey = "anno_ruinv";  // piece damage already applied
    public const string CauseKey = "anno_ruinc";

    private static MethodInfo miDestroy;

    public static bool Is(ZDO z) => z != null && z.GetInt(Key, 0) > 0;
    public static bool Is(AnnoBuilding b) => b != null && b.Valid && Is(b.NV.GetZDO());

    public static string Cause(AnnoBuilding b)
        => b != null && b.Valid ? b.NV.GetZDO().GetString(CauseKey, "raiders") : "";

    /// <summary>Warehouse and harbour are untouchable - you don't lose your base.</summary>
    public static bool CanRuin(BDef d) => d != null && d.Type != BType.Lager && d.Type != BType.Hafen;

    /// <summary>Takes ownership of the ZDO first - set(int) alone doesn't move ownership, and raid
    /// targets are sometimes taken by clan members (DestroyRequest).</summary>
    public static void Ruin(ZDO z, string cause)
    {
        // A building that is already a ruin is skipped, so its cause is never overwritten.
        if (z == null || Is(z)) return;
        var t = (BType)z.GetInt("anno_bld", 0);
        if (!CanRuin(Defs.Get(t))) return;
        // Set(int) does not move ownership, and raid targets may be owned by a clan member. A
        // failed claim is ignored and the flags are written anyway.
        if (!z.IsOwner()) try { z.SetOwner(ZDOMan.GetSessionID()); } catch { }
        z.Set(Key, 1); z.Set(CauseKey, cause ?? "raiders");
        z.Set("anno_res", 0);            // residents of a ruin don't work
        // A hut id of 0 matches no settler. Without that check, settlers whose HutBid is 0 would
        // be dismissed too.
        int hut = z.GetInt("anno_bid", 0);
        // The list is copied with ToList because destroying settlers can change Settler.All while
        // it is being read.
        foreach (var s in Settler.All.ToList())
            if (s != null && s.HutBid == hut && hut != 0)
            {
                var snv = s.GetComponent<ZNetView>();        // servant dismissed
                if (snv != null && snv.IsValid()) { snv.ClaimOwnership(); ZNetScene.instance.Destroy(s.gameObject); }
            }
        var nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
        var b = nv != null ? nv.GetComponent<AnnoBuilding>() : null;
        if (b != null) Apply(b);
        var def = Defs.Get(t);
        AnnoWorld.Note((def != null ? def.Name : "A building") + " destroyed by " + cause);
    }

    /// <summary>Tears down part of the building's own pieces (its group), skipping floors,
    /// stairs and pieces that belong to another building.</summary>
    public static void Apply(AnnoBuilding b)
    {
        // Only the owner tears pieces down. Ruin claims ownership first, so its own call gets
        // through.
        if (b == null || !b.Valid || !b.NV.IsOwner()) return;
        var z = b.NV.GetZDO();
        if (!Is(z) || z.GetInt(VisKey, 0) > 0) return;
        // The flag is set before any piece is torn down, so a second call never strikes the same
        // building again. It is also set when the group is 0 and nothing falls.
        z.Set(VisKey, 1);
        int g = b.Group;
        if (g == 0) return;
        if (miDestroy == null) miDestroy = AccessTools.Method(typeof(WearNTear), "Destroy", new[] { typeof(HitData), typeof(bool) });
        int n = 0;
        foreach (var wnt in Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
        {
            if (wnt == null) continue;
            var nv = wnt.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            if (nv.GetZDO().GetInt("anno_grp", 0) != g) continue;
            // A piece that carries its own anno_bld is another building placed inside this group,
            // so it stays.
            if (nv.GetZDO().GetInt("anno_bld", 0) > 0) continue;   // walk-ins belong to another building
            string pn = Util.PrefabName(wnt.gameObject).ToLowerInvariant();
            if (pn.Contains("floor") || pn.Contains("stair")) continue;
            // deterministic per-piece roll so all clients agree
            bool post = pn.Contains("pole") || pn.Contains("beam");
            // The roll comes from the piece's ZDO uid, so every client picks the same pieces.
            // Poles and beams fall when it is below 40 and other pieces below 80, which keeps some
            // of the frame standing.
            int roll = (nv.GetZDO().m_uid.GetHashCode() & 0x7fffffff) % 100;
            if (roll >= (post ? 40 : 80)) continue;
            nv.ClaimOwnership();
            try
            {
                if (miDestroy != null) miDestroy.Invoke(wnt, new object[] { null, true });
                else ZNetScene.instance.Destroy(wnt.gameObject);
            }
            catch { ZNetScene.instance.Destroy(wnt.gameObject); }
            n++;
        }
        Plugin.Log($"[Ruine] {b.Def.Name}: {n} Teile eingerissen");
    }

    // ---- rebuild at half cost ----

    /// <summary>Half the build cost, rounded down per item, but at least 1 item.</summary>
    public static Dictionary<string, int> RebuildCost(BDef d)
    {
        var c = new Dictionary<string, int>();
        // Half the cost, rounded down, but at least 1. For example, 5 stone becomes 2 and 1 coin
        // stays 1.
        foreach (var kv in Economy.CostOf(d)) c[kv.Key] = Mathf.Max(1, kv.Value / 2);
        // A definition with no cost still asks for 10 wood to rebuild.
        if (c.Count == 0) c["Wood"] = 10;
        return c;
    }

    public static string Rebuild(AnnoBuilding b, MonoBehaviour runner)
    {
        var cost = RebuildCost(b.Def);
        // Missing items are listed only when something is short. Under FreeBuild the check and the
        // spending are both skipped.
        if (!DevTools.FreeBuild && !Economy.Has(cost))
            return "Missing: " + Economy.Missing(cost);
        string err = HouseGen.Rebuild(b, runner);
        if (err != null) return err;
        // Resources are spent only after HouseGen.Rebuild succeeds, so a failed rebuild costs
        // nothing.
        if (!DevTools.FreeBuild) Economy.Spend(cost);
        return null;
    }

    // ---- after a raid ----

    /// <summary>Burns up to <paramref name="count"/> of the six ruinable buildings nearest
    /// to the attacking camp, picked at random.</summary>
    public static int AfterRaid(Vector3 near, int count, string who)
    {
        // Only the six nearest intact, ruinable buildings are candidates. The random pick is made
        // from them, so a raid never burns something across the map.
        var cand = Ledger.Buildings.Where(e => CanRuin(e.Def) && !Is(e.Z))
            .OrderBy(e => (e.Pos - near).sqrMagnitude).Take(6).ToList();
        int n = 0;
        foreach (var e in cand.OrderBy(_ => Random.value).Take(count))
        {
            Ruin(e.Z, who);
            n++;
            AnnoMode.Notify($"{e.Def.Name} was burned down by {who} – rebuild it", "Show",
                () => AnnoMode.LookAt(e.Pos));
        }
        return n;
    }
}
