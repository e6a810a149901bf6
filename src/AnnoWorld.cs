using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>The colony's own persistent data for one world, saved as one file.</summary>
    [System.Serializable]
    public class WorldData
    {
        /// <summary>Warehouse stock: prefab name and count.</summary>
        public List<KV> Store = new List<KV>();
        /// <summary>Chronicle of the colony, newest last.</summary>
        public List<string> Log = new List<string>();
        /// <summary>Seconds of world time the colony has run.</summary>
        public float Clock;
        public List<string> Techs = new List<string>();
        public float Knowledge, KnowledgeTotal;
        public List<SiteData> Sites = new List<SiteData>();
        public List<Delivery> Deliveries = new List<Delivery>();
        /// <summary>Ship kinds ordered at the shipyard, the one being built first.</summary>
        public List<int> ShipQueue = new List<int>();
        public List<ShipData> Ships = new List<ShipData>();
        /// <summary>Seconds the shipyard has worked on the first ship of the queue.</summary>
        public float ShipYard;
        public string EventId = "";
        public List<KV> EventOffers = new List<KV>();
        public bool EventAccepted;
        public float EventX, EventZ;
        /// <summary>Seconds the running event has left (Events).</summary>
        public float EventLeft;
        /// <summary>Armies and raids on the way (Expeditions).</summary>
        public List<ExpeditionData> Expeditions = new List<ExpeditionData>();
        /// <summary>Explored 32 m cells of the fog (Fog).</summary>
        public List<int> Explored = new List<int>();
    }

    /// <summary>The world the colony lives in: its saved data, home, water level and heights.</summary>
    public static class AnnoWorld
    {
        public static WorldData Data = new WorldData();
        /// <summary>True once a world's data is loaded (or started fresh) for the running world.</summary>
        public static bool Loaded;
        static string worldName;
        const int LogMax = 200;
        const float SaveEvery = 120f;
        static float saveT;

        /// <summary>Folder of the world files, under the BepInEx config folder.</summary>
        public static string Dir => Path.Combine(Paths.ConfigPath, Plugin.DataFolder, "worlds");

        static string FileOf(string world, long colony) =>
            Path.Combine(Dir, world + (colony != 0 ? "_" + colony : "") + ".json");

        /// <summary>The colony's centre: its first warehouse, else the world's spawn point.</summary>
        public static Vector3 Home
        {
            get
            {
                var lager = Economy.Of(BType.Lager);
                if (lager.Count > 0) return lager[0].transform.position;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out var p)) return p;
                return Vector3.zero;
            }
        }

        public static float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>Terrain height anywhere in the world, also where no zone is loaded.</summary>
        public static float Height(Vector3 p) =>
            WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : Util.Ground(p);

        /// <summary>True where the game simulates the world right now (a loaded zone).</summary>
        public static bool Live(Vector3 p) => ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(p);

        /// <summary>Adds a line to the chronicle, with the day it happened.</summary>
        public static void Note(string s)
        {
            Data.Log.Add("Day " + (1 + (int)(Data.Clock / 1800f)) + ": " + s);
            if (Data.Log.Count > LogMax) Data.Log.RemoveAt(0);
        }

        /// <summary>A world starts: its data is loaded, or started fresh for a new world.</summary>
        public static void OnWorld(World world)
        {
            Save();
            worldName = world?.m_name;
            Data = Read(FileOf(worldName ?? "", Col.Me)) ?? new WorldData();
            Loaded = worldName != null;
            saveT = 0f;
        }

        /// <summary>Takes over the data of the world's unclaimed single-player colony when this colony has none yet.</summary>
        public static void ImportLegacy()
        {
            if (!Loaded || Col.Me == 0) return;
            var old = Read(FileOf(worldName, 0));
            if (old == null || Data.Store.Count > 0 || Data.Log.Count > 0) return;
            Data = old;
            Note("Took over the old colony's records");
            Save();
        }

        public static void Save()
        {
            if (!Loaded) return;
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FileOf(worldName, Col.Me), JsonUtility.ToJson(Data, true));
        }

        static WorldData Read(string file) =>
            File.Exists(file) ? JsonUtility.FromJson<WorldData>(File.ReadAllText(file)) : null;

        /// <summary>Runs the world clock and saves now and then.</summary>
        public static void Tick(float dt)
        {
            if (!Loaded) return;
            Data.Clock += dt;
            saveT += dt;
            if (saveT < SaveEvery) return;
            saveT = 0f;
            Save();
        }
    }
}
