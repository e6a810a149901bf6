using System.Collections.Generic;

namespace ValheimAnno
{
    /// <summary>A place of the world beyond the colony, kept in AnnoWorld.Data.Sites.</summary>
    [System.Serializable]
    public class SiteData
    {
        public int Id;
        /// <summary>0 boss camp, 1 clan, 2 trader, 3 camp, 4 outpost.</summary>
        public int Kind;
        public string Name = "", Leader = "";
        public float X, Z;
        /// <summary>Index of the boss (BossAltar.Names) of a boss camp, else -1.</summary>
        public int Boss = -1;
        public int Banner, Personality, Pop, Tier, Style;
        public bool Discovered, Scouted, Defeated;
        /// <summary>True once the site's units stand in the world.</summary>
        public bool Spawned;
        /// <summary>-100 to 100.</summary>
        public float Relation;
        /// <summary>-1 at war, 0 neutral, 1 trade agreement, 2 alliance.</summary>
        public int Status;
        public bool PeaceOffered;
        /// <summary>Seconds to the next raid, or to a wiped-out camp's return.</summary>
        public float RaidT;
        public List<KV> Garrison = new List<KV>();
        public List<KV> Stock = new List<KV>();
        public List<string> Makes = new List<string>();
        public List<string> Wants = new List<string>();
        public List<string> News = new List<string>();
    }

    /// <summary>Goods on their way to the warehouse, due at a time of the world clock.</summary>
    [System.Serializable]
    public class Delivery
    {
        public int From;
        public string Item = "";
        public int Count;
        public float Due;
        /// <summary>The caravan was lost on the way: nothing arrives.</summary>
        public bool Loss;
    }

    /// <summary>An army on its way: your soldiers against a site, or raiders against the colony.</summary>
    [System.Serializable]
    public class ExpeditionData
    {
        public int Id;
        /// <summary>0 your army, 1 a raid.</summary>
        public int Kind;
        /// <summary>The raiders' site (0: the wilds), and your army's target.</summary>
        public int Site, TargetId;
        public string Label = "";
        /// <summary>0 on the way, 1 fighting, 2 heading home, 3 raiders retreating.</summary>
        public int State;
        /// <summary>0 on land, 1 boarding, 2 at sea, 3 landed, 5 sailing home.</summary>
        public int Sea;
        public int Ship;
        public float X, Z, TX, TZ;
        /// <summary>Seconds before raiders set out; T: seconds at sea, or in the settlement.</summary>
        public float Wait, T;
        public bool Watched, Spawned;
        /// <summary>Damage dealt and taken in a fight not yet enough to fell a unit.</summary>
        public float Dealt, Taken;
        public List<KV> Enemies = new List<KV>();
        /// <summary>The sea leg as x/z pairs.</summary>
        public List<float> Path = new List<float>();
    }
}
