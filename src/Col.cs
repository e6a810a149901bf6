/*
 * Tags networked objects with the colony they belong to and answers ownership questions from that
 * tag. A colony is a long ID: 0 for the server or a game without networking, otherwise the local
 * player's profile ID, which Ensure works out once and caches until Reset. Of reads the tag, Mine
 * compares it with Me, Stamp writes Me, and IsColonyObject decides from a set of marker keys
 * whether the tag matters at all. ClaimLegacy moves untagged colony objects near a point into the
 * caller's colony and rebuilds their components one frame later, while OwnKeeper keeps network
 * ownership with the colony's player.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Kennung einer Kolonie = Valheim-Spielerprofil-ID. Host = 0. Geteilt über ZDO "anno_col".</summary>
    public static class Col
    {
        public const string Key = "anno_col";
        /// <summary>
        /// Hashes are computed once so ZDO reads and writes use integer keys; several of the same
        /// names are also used as plain strings in Reattach, ForeignUnit and Towers.
        /// </summary>
        public static readonly int KeyHash = Key.GetStableHashCode();
        private static readonly int HGroup = "anno_grp".GetStableHashCode();
        private static readonly int HRoad = "anno_road".GetStableHashCode();
        private static readonly int HField = "anno_field".GetStableHashCode();
        private static readonly int HBuilding = "anno_bld".GetStableHashCode();
        private static readonly int HSettler = "anno_settler".GetStableHashCode();
        private static readonly int HSoldier = "anno_soldier".GetStableHashCode();
        private static readonly int HScout = "anno_scout".GetStableHashCode();
        private static readonly int HSite = "anno_site".GetStableHashCode();

        /// <summary>
        /// Makes Ensure work out the identity again on the next access of Me or Host.
        /// </summary>
        public static void Reset() { ready = false; }

        private static bool ready;
        private static long me;
        private static bool host;
        private static System.Reflection.FieldInfo objectsFld;

        /// <summary>
        /// Works out the host flag and colony ID lazily. Without ZNet it reports host with ID 0 but
        /// leaves ready false, so the next call checks again once networking exists. A client whose
        /// profile ID reads 0 also stays unready, and Me returns 0 until a later call succeeds.
        /// </summary>
        private static void Ensure()
        {
            if (ready) return;
            if (ZNet.instance == null) { host = true; me = 0; return; }   // vor dem Start: so verhalten wie Einzelspieler
            host = ZNet.instance.IsServer();
            me = host ? 0 : PlayerId();
            if (!host && me == 0) return;                                 // Profil noch nicht lesbar: ready bleibt false
            ready = true;
            Plugin.Log("[MP] " + (host ? "Gastgeber/Einzelspieler - Kolonie 0" : "Mitspieler - eigene Kolonie " + me));
        }

        /// <summary>
        /// Returns 0 when there is no game, no profile, or the lookup throws, so 0 here also means
        /// the ID is not known yet.
        /// </summary>
        public static long PlayerId()
        {
            try { PlayerProfile pp = Game.instance != null ? Game.instance.GetPlayerProfile() : null; return pp != null ? pp.GetPlayerID() : 0L; }
            catch { return 0; }
        }

        public static long Me { get { Ensure(); return me; } }
        public static bool Host { get { Ensure(); return host; } }
        /// <summary>
        /// True for a client, or for a server with at least one peer; OwnKeeper uses it to skip
        /// ownership claims when alone.
        /// </summary>
        public static bool Multi
        {
            get
            {
                if (ZNet.instance == null) return false;
                if (!ZNet.instance.IsServer()) return true;               // dort sind wir Mitspieler
                try { return ZNet.instance.GetPeers().Count > 0; } catch { return false; }
            }
        }

        /// <summary>
        /// Untagged objects read as 0, which is the host's colony, so on the host every untagged
        /// object counts as mine.
        /// </summary>
        public static long Of(ZDO z) { return z == null ? 0L : z.GetLong(KeyHash, 0L); }
        public static long Of(ZNetView nv) { return nv != null && nv.IsValid() ? Of(nv.GetZDO()) : 0L; }
        public static long Of(GameObject go) { return go == null ? 0L : Of(go.GetComponent<ZNetView>()); }
        public static bool Mine(ZDO z) { return z != null && Of(z) == Me; }
        public static bool Mine(ZNetView nv) { return nv != null && nv.IsValid() && Mine(nv.GetZDO()); }
        public static bool Mine(GameObject go) { return go != null && Mine(go.GetComponent<ZNetView>()); }

        /// <summary>
        /// Writes nothing while Me is 0, so the host never tags its objects; they stay untagged,
        /// which Of reads as 0.
        /// </summary>
        public static void Stamp(ZDO z) { if (z != null && Me != 0) z.Set(KeyHash, Me); }
        public static void Stamp(ZNetView nv) { if (nv != null && nv.IsValid()) Stamp(nv.GetZDO()); }
        public static void Stamp(GameObject go) { if (go != null) Stamp(go.GetComponent<ZNetView>()); }

        /// <summary>Gehört das Objekt zu irgendeiner Siedlung?</summary>
        public static bool IsColonyObject(ZDO z)
        {
            if (z == null) return false;
            if (z.GetInt(HSite, 0) != 0) return false;   // Stationierungs-Punkt der Truppe, ist kein Gebäude
            return z.GetInt(HGroup, 0) != 0 || z.GetBool(HRoad, false) || z.GetBool(HField, false)
                || z.GetInt(HBuilding, 0) > 0 || z.GetBool(HSettler, false) || z.GetBool(HSoldier, false)
                || z.GetBool(HScout, false);
        }

        /// <summary>
        /// Plain world objects without any marker are never foreign, whatever their tag says.
        /// </summary>
        public static bool Foreign(ZDO z) { return z != null && IsColonyObject(z) && !Mine(z); }
        public static bool Foreign(ZNetView nv) { return nv != null && nv.IsValid() && Foreign(nv.GetZDO()); }
        public static bool Foreign(GameObject go) { return go != null && Foreign(go.GetComponent<ZNetView>()); }

        /// <summary>Ist der Gastgeber online?</summary>
        public static bool HostOnline
        {
            get
            {
                // The host counts as online for itself; a client looks for a peer entry flagged
                // both host and online.
                if (Host) return true;
                foreach (Peers.Info p in Peers.All.Values)
                    if (p.IsHost && p.Online) return true;
                return false;
            }
        }

        /// <summary>Übernimmt vorhandene Objekte in die eigene Kolonie (Einzelspieler-Spielstände, deren Objekte
        /// noch keine Kennzeichnung haben). Nur solche, die noch niemandem gehören, und nur in der Nähe.
        /// Gibt die Anzahl zurück.</summary>
        public static int ClaimLegacy(Vector3 center, float radius)
        {
            // Only a client with a known ID claims; on the host, untagged objects already count as
            // its own.
            if (Host || Me == 0 || ZDOMan.instance == null) return 0;
            // The object table is a private ZDOMan field, read by reflection and cached after the
            // first lookup; if the cast fails, nothing is claimed.
            if (objectsFld == null) objectsFld = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            Dictionary<ZDOID, ZDO> objs = objectsFld.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (objs == null) return 0;
            int n = 0;
            // Iterates a copy of the values so changes to the table during the loop do not break
            // enumeration.
            foreach (ZDO z in new List<ZDO>(objs.Values))
            {
                if (z == null || !z.IsValid() || !IsColonyObject(z) || Of(z) != 0) continue;
                Vector3 p = z.GetPosition();
                // Distance is measured on the ground plane. Example: center (0,0,0) and an object
                // at (30,5,40) give 50, so with radius 50 it is claimed, since only distances
                // above the radius are skipped.
                if (new Vector2(p.x - center.x, p.z - center.z).magnitude > radius) continue;
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(KeyHash, Me);
                n++;
            }
            // World and ledger data are rebuilt after tagging so they pick up the new colony IDs.
            AnnoWorld.ImportLegacy();
            Ledger.Rescan();
            // Gebäude, die jetzt mir gehören: Komponente entfernen und später neu anhängen
            List<GameObject> builds = new List<GameObject>();
            foreach (AnnoBuilding b in new List<AnnoBuilding>(AnnoBuilding.Others))
            {
                if (b == null || !b.Valid || !Mine(b.NV)) continue;
                // Unity defers Destroy to the end of the frame, so the component cannot be added
                // back in the same frame; Reattach therefore runs as a coroutine.
                builds.Add(b.gameObject); Object.Destroy(b);     // Komponente weg, GameObject bleibt
            }
            // eigene Vikinger: Fremd-Kennzeichnung entfernen, Klassen später setzen
            List<GameObject> units = new List<GameObject>();
            foreach (ForeignUnit fu in Object.FindObjectsByType<ForeignUnit>(FindObjectsSortMode.None))
            {
                if (fu == null || !Mine(fu.GetComponent<ZNetView>())) continue;
                units.Add(fu.gameObject); Object.Destroy(fu);
            }
            // Without an AnnoMode instance, the removed components are not restored.
            if (AnnoMode.Instance != null) AnnoMode.Instance.StartCoroutine(Reattach(builds, units));
            Plugin.Log("[MP] Siedlung uebernommen: " + n + " Objekte");
            return n;
        }

        /// <summary>Einen Frame später, wenn die entfernten Komponenten wirklich weg sind.</summary>
        private static System.Collections.IEnumerator Reattach(List<GameObject> builds, List<GameObject> units)
        {
            // Waits one frame so the Destroy calls made in ClaimLegacy have taken effect.
            yield return null;
            foreach (GameObject go in builds) if (go != null) AnnoBuilding.TryAttach(go);
            foreach (GameObject go in units)
            {
                if (go == null) continue;
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                // Each reclaimed unit gets an OwnKeeper, then at most one role component, checked
                // in the order settler, soldier, scout.
                if (go.GetComponent<OwnKeeper>() == null) go.AddComponent<OwnKeeper>();
                if (z.GetBool("anno_settler", false)) { if (go.GetComponent<Settler>() == null) go.AddComponent<Settler>(); }
                else if (z.GetBool("anno_soldier", false)) { if (go.GetComponent<Soldier>() == null) go.AddComponent<Soldier>(); }
                else if (z.GetBool("anno_scout", false)) { if (go.GetComponent<Scout>() == null) go.AddComponent<Scout>(); }
            }
        }

        /// <summary>Kolonie eines Spielers (lokal: eigene, sonst laut Mitspielerliste).</summary>
        public static long OfPlayer(Player p)
        {
            // A missing player gives -1 rather than 0, so it does not match the host's colony.
            if (p == null) return -1;
            if (p == Player.m_localPlayer) return Me;
            return Peers.ColonyOfPlayer(p.GetPlayerID());
        }
    }

    /// <summary>Vikinger einer Fremdkolonie: Name und Ausrüstung nach deren Kennzeichnung.</summary>
    public class ForeignUnit : MonoBehaviour
    {
        /// <summary>
        /// Colony ID read from the unit's tag in Awake; 0 when the unit is untagged.
        /// </summary>
        public long Colony;

        private void Awake()
        {
            ZNetView nv = GetComponent<ZNetView>();
            Humanoid h = GetComponent<Humanoid>();
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            Colony = Col.Of(z);
            // The archer flag wins over the soldier flag, which wins over the stored job; with
            // none of them set, the job is Walker.
            Job job = z.GetBool("anno_archer", false) ? Job.Archer
                : z.GetBool("anno_soldier", false) ? Job.Soldier : (Job)z.GetInt("anno_job", (int)Job.Walker);
            if (h != null)
            {
                // Tier is clamped to 1..3 before indexing TierNames, and TrimEnd strips every
                // trailing s from the tier name.
                int tier = Mathf.Clamp(z.GetInt("anno_tier", 1), 1, 3);
                h.m_name = Defs.TierNames[tier].TrimEnd('s') + " of " + Peers.NameOf(Colony);
                // Outfit errors are swallowed, so the name stays set and Awake still completes.
                try { Vikings.Outfit(h, nv, job); } catch { }
            }
        }
    }

    /// <summary>Prüft periodisch: gehört das Objekt mir, ist hier aber nicht Besitzer? Dann übernehmen.</summary>
    public class OwnKeeper : MonoBehaviour
    {
        private ZNetView nv;
        private float t;

        private void Awake()
        {
            nv = GetComponent<ZNetView>();
            // A random first delay spreads the checks of many objects over different frames; after
            // that, each check comes every 2 seconds.
            t = Random.Range(0.5f, 2f);
        }

        private void Update()
        {
            t -= Time.deltaTime;
            if (t > 0f) return;
            t = 2f;
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return;
            if (!Col.Multi) return;                       // allein: Besitz gehört mir, bleibt so
            // An object of another colony switches the keeper off for good; nothing here turns it
            // back on.
            if (!Col.Mine(nv.GetZDO())) { enabled = false; return; }
            nv.ClaimOwnership();
        }
    }
}
