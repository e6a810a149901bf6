using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The component on a building's main piece: its ZDO holds anno_bld (the BType), anno_grp (the
    /// group of its pieces), anno_bid (the id its workers and soldiers name) and anno_res. Each
    /// frame it keeps its workers, tower archers, lodge scouts and barracks spearmen coming.
    /// </summary>
    public class AnnoBuilding : MonoBehaviour
    {
        /// <summary>The own colony's buildings in the loaded world.</summary>
        public static readonly List<AnnoBuilding> All = new List<AnnoBuilding>();
        /// <summary>Buildings of other colonies in the loaded world.</summary>
        public static readonly List<AnnoBuilding> Others = new List<AnnoBuilding>();

        public ZNetView NV { get; private set; }
        public string Status = "";
        public float ProdTimer;
        float staffT;

        /// <summary>Adds the component to a piece whose ZDO names a building, once.</summary>
        public static void TryAttach(GameObject go)
        {
            if (go == null || go.GetComponent<AnnoBuilding>() != null) return;
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || nv.GetZDO().GetInt("anno_bld", 0) <= 0) return;
            go.AddComponent<AnnoBuilding>();
        }

        public bool Valid => this != null && NV != null && NV.IsValid();
        public BType Type => (BType)NV.GetZDO().GetInt("anno_bld", 0);
        public BDef Def => Defs.Get(Type);
        public int Group => NV.GetZDO().GetInt("anno_grp", 0);
        public bool Foreign => Col.Foreign(NV);
        /// <summary>The colony the building belongs to.</summary>
        public long Colony => Col.Of(NV);

        /// <summary>The building's id; a building without one takes its group as id.</summary>
        public int Bid
        {
            get
            {
                int bid = NV.GetZDO().GetInt("anno_bid", 0);
                if (bid == 0 && NV.IsOwner() && Group != 0) NV.GetZDO().Set("anno_bid", bid = Group);
                return bid;
            }
        }

        public int Residents
        {
            get => NV.GetZDO().GetInt("anno_res", 0);
            set => NV.GetZDO().Set("anno_res", value);
        }

        public bool HasWorker => Roster.Count(Bid, false) > 0;
        /// <summary>No construction site of the building is open any more.</summary>
        public bool Done => !HouseGen.Sites.Any(s => s.Group == Group);
        /// <summary>Soldiers the building's squad can hold.</summary>
        public int Max => Military.SquadMaxOf(this);

        void Awake() => NV = GetComponent<ZNetView>();

        void OnEnable()
        {
            if (!Valid) return;
            (Foreign ? Others : All).Add(this);
        }

        void OnDisable()
        {
            All.Remove(this);
            Others.Remove(this);
        }

        void Update()
        {
            if (!Valid || Foreign || !NV.IsOwner() || !Done || Ruins.Is(this)) return;
            float dt = Time.deltaTime;
            if (Type == BType.Wachturm) Towers.Tick(this, dt);
            else if (Type == BType.Spaeherhuette) Scouts.TickLodge(this, dt);
            else if (Type == BType.Kaserne) Military.TickBarracks(this, dt);
            staffT -= dt;
            if (staffT > 0f || !Roster.Ready) return;
            staffT = 3f;
            var d = Def;
            if (d.Job != Job.None && !HasWorker && ValheimAnno.Colony.FreeWorkersCached(d.WorkerTier) > 0) Settler.Spawn(this);
            if (d.IsHouse && Plugin.Walkers.Value && Residents > 0 && Roster.Count(Bid, true) == 0) Settler.Spawn(this, Job.Walker);
        }
    }
}
