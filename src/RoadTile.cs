using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// On a road piece (ZDO anno_road): keeps the road grid in step with the pieces, adding its
    /// cell when it wakes and dropping it when the piece is demolished.
    /// </summary>
    public class RoadTile : MonoBehaviour
    {
        ZDO zdo;
        Vector2Int cell;

        /// <summary>Adds the component to a piece whose ZDO marks a road, once.</summary>
        public static void Attach(GameObject go)
        {
            if (go == null || go.GetComponent<RoadTile>() != null) return;
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool("anno_road", false)) return;
            go.AddComponent<RoadTile>();
        }

        void Awake()
        {
            var nv = GetComponent<ZNetView>();
            if (!Col.Mine(nv)) return;
            zdo = nv.GetZDO();
            cell = Roads.CellOf(transform.position);
            Roads.grid[cell] = Mathf.Clamp(zdo.GetInt("anno_rk", 0), 0, Roads.All.Length - 1);
        }

        void OnDestroy()
        {
            // A piece that only leaves the loaded area keeps its ZDO, and its cell stays.
            if (zdo != null && !zdo.IsValid()) Roads.grid.Remove(cell);
        }
    }
}
