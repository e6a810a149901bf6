/*
 * Checks the placement geometry that other systems build on: road lines snapped to grid cells and
 * their cost, road connectivity between buildings, walls cut into segments, field planting spots
 * and the regrowth timer's cap. Tests work far from the origin, at x around 5000 or 6000, so their
 * objects stay apart from those of other tests. The connectivity test destroys everything beyond x
 * = 5900 afterwards.
 */
using System.Linq;
using UnityEngine;
using ValheimAnno;
using Xunit;

namespace ValheimAnno.Tests
{
    public class GroundTests
    {
        public GroundTests() => TestWorld.Start();

        /// <summary>
        /// Distance on the ground plane, with height ignored.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        [Fact]
        public void RoadLineSnapsToCellsAndCostsPerCell()
        {
            var a = new Vector3(5000.7f, 0f, 1.2f);
            var b = new Vector3(5009.1f, 0f, 5.3f);
            var cells = Roads.Route(a, b);
            // From cell (2500, 1) to (2505, 3): five steps along x, then two along z.
            Assert.Equal(8, cells.Count);
            Assert.All(cells, p => { Assert.Equal(0f, p.x % Roads.Cell); Assert.Equal(0f, p.z % Roads.Cell); });
            Assert.Equal(new Vector2(5000f, 2f), new Vector2(cells[0].x, cells[0].z));
            Assert.Equal(new Vector2(5010f, 6f), new Vector2(cells[7].x, cells[7].z));
            // Consecutive cells are exactly one cell apart, so the route never moves diagonally.
            for (int i = 1; i < cells.Count; i++) Assert.Equal(Roads.Cell, Flat(cells[i], cells[i - 1]), 3);
            // Cell 5 is the corner: x finishes first, then z climbs from 2 to 6.
            Assert.Equal(new Vector2(5010f, 2f), new Vector2(cells[5].x, cells[5].z));
            var paid = Roads.All.First(r => r.CostItem != null);
            // Cost is per cell, so eight cells cost eight times the price per tile.
            Assert.Equal(8 * paid.CostPerTile, Roads.Cost(paid, cells));
            // The area from a to b covers x cells 2500 to 2505 and z cells 1 to 3, six by three.
            Assert.Equal(6 * 3, Roads.AreaCells(a, b).Count);
        }

        static AnnoBuilding Building(BType type, Vector3 at)
        {
            var go = new GameObject("piece");
            go.transform.position = at;
            // TryAttach finds the type stored under anno_bld and adds the AnnoBuilding component
            // that is returned.
            go.AddComponent<ZNetView>().GetZDO().Set("anno_bld", (int)type);
            AnnoBuilding.TryAttach(go);
            return go.GetComponent<AnnoBuilding>();
        }

        [Fact]
        public void BuildingOffTheRoadNetworkIsNotConnected()
        {
            Building(BType.Lager, new Vector3(6000f, 0f, 0f));
            var linked = Building(BType.Huette, new Vector3(6030f, 0f, 0f));
            var apart = Building(BType.Huette, new Vector3(6030f, 0f, 40f));
            // The road from 6008 to 6022 bridges only the gap between the warehouse and the first
            // hut; the second hut stands 40 units to the side.
            Roads.Build(Roads.All.First(r => !r.Area), Roads.Route(new Vector3(6008f, 0f, 0f), new Vector3(6022f, 0f, 0f)));
            // Rescan and Update refresh the building list and the road network before connection
            // is asked about.
            Ledger.Rescan();
            RoadNet.Update(10f);
            Assert.True(RoadNet.Connected(linked));
            Assert.False(RoadNet.Connected(apart));
            foreach (var nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (nv.transform.position.x > 5900f) ZNetScene.instance.Destroy(nv.gameObject);
            Ledger.Rescan();
        }

        [Fact]
        public void WallLineIsCutIntoPieces()
        {
            var wall = Walls.All.First(d => !d.Gate);
            var segs = Walls.Line(wall, Vector3.zero, new Vector3(0f, 0f, wall.Seg * 5f + 0.4f));
            Assert.Equal(5, segs.Count);
            for (int i = 0; i < segs.Count; i++)
            {
                // Each piece sits at the middle of its stretch, the first at half a segment along
                // z.
                Assert.Equal(wall.Seg * (i + 0.5f), segs[i].position.z, 3);
                Assert.Equal(0f, segs[i].position.x, 3);
                // Each piece is turned so its local right axis points along the line.
                Assert.Equal(1f, (segs[i].rotation * Vector3.right).z, 3);
            }
            var cost = Walls.Cost(wall, segs.Count);
            foreach (var kv in wall.Cost) Assert.Equal(kv.Value * 5, cost[kv.Key]);
            // A gate yields a single piece however long the line is.
            Assert.Single(Walls.Line(Walls.All.First(d => d.Gate), Vector3.zero, new Vector3(20f, 0f, 0f)));
        }

        [Fact]
        public void FieldYieldsEachSpotOnce()
        {
            var c = new Vector3(300f, 0f, -40f);
            // A 6-unit square field turned by 30 degrees yields 16 spots.
            var spots = Fields.Spots(c, Quaternion.Euler(0f, 30f, 0f), 6f);
            Assert.Equal(16, spots.Count);
            for (int i = 0; i < spots.Count; i++)
            {
                // No spot lies farther from the centre than half the diagonal, 3 times the square
                // root of 2, and no two spots are closer than the spacing.
                Assert.True(Flat(spots[i], c) <= 3f * Mathf.Sqrt(2f));
                for (int k = i + 1; k < spots.Count; k++) Assert.True(Flat(spots[i], spots[k]) > Fields.Spacing - 0.01f);
            }
        }

        [Fact]
        public void RegrowthStopsAtItsCap()
        {
            float rich = 6f, waited = 0f;
            int have = 0;
            // Waiting one second less than the interval does not grow anything.
            Assert.False(Regrowth.Grows(rich, have, Regrowth.Interval(rich) - 1f));
            // 1000 steps of 5 seconds leave ample time to reach the cap, so the count has to stop
            // there.
            for (int step = 0; step < 1000; step++)
            {
                waited += 5f;
                if (Regrowth.Grows(rich, have, waited)) { have++; waited = 0f; }
            }
            Assert.Equal(Regrowth.Cap(rich), have);
            // The cap is at least the richness, here 6.
            Assert.True(have >= rich);
        }
    }
}
