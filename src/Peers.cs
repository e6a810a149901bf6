using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The colonies of this world as this game knows them: its own, those of the players
    /// online, and those whose buildings were seen.</summary>
    public static class Peers
    {
        /// <summary>One colony: its owner, whether he plays now, and where its town lies.</summary>
        public class Info
        {
            public long Colony, PlayerId;
            public string Owner;
            public bool IsHost, Online;
            public int Buildings;
            public float X, Z, Radius;
            /// <summary>The town's name after its owner, null while he is unknown.</summary>
            public string Name => Owner != null ? Owner + "'s settlement" : null;
        }

        /// <summary>Every known colony by its ID, kept for the session.</summary>
        public static readonly Dictionary<long, Info> All = new Dictionary<long, Info>();
        static readonly int HPlayerId = "playerID".GetStableHashCode();
        static float wait;

        public static Info Of(long colony) => All.TryGetValue(colony, out var i) ? i : null;

        public static string NameOf(long colony) =>
            Of(colony)?.Name ?? (colony == 0 ? "the host's settlement" : "a foreign settlement");

        /// <summary>The colony a player belongs to; a player not yet known owns the colony of his ID.</summary>
        public static long ColonyOfPlayer(long playerId)
        {
            foreach (var i in All.Values)
                if (i.PlayerId == playerId) return i.Colony;
            return playerId;
        }

        /// <summary>Every two seconds: marks this player's character with his colony, notes who is
        /// online, and sums up the foreign towns whose buildings are loaded.</summary>
        public static void Tick(float dt)
        {
            wait -= dt;
            if (wait > 0f) return;
            wait = 2f;
            foreach (var i in All.Values) i.Online = false;
            Info me = Get(Col.Me);
            me.Online = true;
            me.PlayerId = Col.PlayerId();
            // Others tell this player's colony by his character.
            if (Player.m_localPlayer != null) Col.Stamp(Player.m_localPlayer.gameObject);
            if (ZNet.instance != null && ZDOMan.instance != null)
                foreach (var p in ZNet.instance.GetPlayerList())
                {
                    ZDO z = ZDOMan.instance.GetZDO(p.m_characterID);
                    if (z == null) continue;
                    Info i = Get(Col.Of(z));
                    i.Online = true;
                    i.Owner = p.m_name;
                    i.PlayerId = z.GetLong(HPlayerId, 0L);
                }
            foreach (var town in AnnoBuilding.Others.Where(b => b != null && b.Valid).GroupBy(b => b.Colony))
            {
                Info i = Get(town.Key);
                Vector3 c = Vector3.zero;
                foreach (var b in town) c += b.transform.position;
                i.Buildings = town.Count();
                c /= i.Buildings;
                i.X = c.x;
                i.Z = c.z;
                i.Radius = town.Max(b => new Vector2(b.transform.position.x - c.x, b.transform.position.z - c.z).magnitude);
            }
        }

        static Info Get(long colony)
        {
            if (!All.TryGetValue(colony, out var i)) All[colony] = i = new Info { Colony = colony, IsHost = colony == 0 };
            return i;
        }
    }
}
