/*
 * Holds plain data about ships: ShipData is a serializable record for one ship, with position,
 * timing, trips and cargo lists, and ShipKind holds a ship type's stats and cost. Neither has
 * behavior, so other code reads and writes the fields directly.
 */
using System.Collections.Generic;

namespace ValheimAnno
{
    [System.Serializable]
    public class ShipData
    {
        public int Id;
        public int Kind;
        public int Home;
        public int Site;
        public int PathSite;
        public int Phase;
        public float T;
        public float Dur;
        public float X, Z;
        public bool Active;
        public int Trips;
        public int Profit;
        public float Yaw;
        public int Troops;
        public bool Resume;
        /// <summary>
        /// Name, Last and the four lists start as empty instances, so a new record holds no null
        /// references in them.
        /// </summary>
        public string Name = "";
        public List<float> Path = new List<float>();
        public List<KV> Cargo = new List<KV>();
        public List<KV> Export = new List<KV>();
        public List<KV> Import = new List<KV>();
        public string Last = "";
    }

    public class ShipKind
    {
        public string Prefab;
        public string Name;
        public string Desc;
        public int Age, Cap, Troops;
        public float Speed, Build, YOff;
        /// <summary>
        /// Unlike ShipData's lists, Cost has no initializer and stays null until something assigns
        /// it.
        /// </summary>
        public Dictionary<string, int> Cost;
    }
}
