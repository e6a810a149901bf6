/*
 * Tests the city view's build bar end to end, through scripted clicks and keys on the shared test
 * world. A locked card must name the research it waits for. A placed warehouse must start as an
 * unfinished construction site and be gone from the site list, as a finished building, after
 * twenty simulated seconds. A hut must be refused while the store holds no wood and charged once
 * wood is there. Each test closes the view in finally.
 */
using System.Linq;
using UnityEngine;
using ValheimAnnoExample;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>The build bar's jobs, driven by keys and clicks as a player does.</summary>
    public class BuildJobTests
    {
        public BuildJobTests() => TestWorld.Start();

        /// <summary>Places the selected building on the first free spot of a row in front of the camera.</summary>
        static bool PlaceOnFreeGround()
        {
            // Tries seven spots 10 m apart, from x −30 to 30, 20 m ahead of the focus. A spot
            // counts as placed only when the number of construction sites grows, because a refused
            // click leaves that count unchanged.
            for (float x = -30f; x <= 30f; x += 10f)
            {
                var p = AnnoMode.Focus + new Vector3(x, 0f, 20f);
                p.y = Util.Ground(p);
                int sites = HouseGen.Sites.Count;
                TestWorld.ClickAt(p);
                if (HouseGen.Sites.Count > sites) return true;
            }
            return false;
        }

        [Fact]
        public void ALockedCardNamesTheResearchItWaitsFor()
        {
            TestWorld.CityView(true);
            try
            {
                TestWorld.Click("cat:Military");
                Assert.True(TestWorld.OnScreen("with Scouting"));
                TestWorld.Click("card:Spaeherhuette");
                Assert.True(TestWorld.OnScreen("Scout Lodge unlocks with Scouting"));
            }
            finally
            {
                Program.Run("key Escape");
                TestWorld.CityView(false);
            }
        }

        [Fact]
        public void APlacedBuildingRisesPieceByPieceAndIsPaidFor()
        {
            TestWorld.CityView(true);
            try
            {
                TestWorld.Click("cat:Public");
                TestWorld.Click("card:Lager");
                Assert.True(PlaceOnFreeGround());
                Assert.True(TestWorld.OnScreen("Warehouse: construction site set up"));
                var site = HouseGen.Sites.Last();
                // Freshly placed, the site has fewer finished parts than it needs; the wait below
                // must complete it.
                Assert.True(site.Done < site.Total);
                Program.Run("wait 20");
                Assert.DoesNotContain(site, HouseGen.Sites);
                var lager = AnnoBuilding.All.Last(b => b.Type == BType.Lager);
                Assert.True(lager.Done);

                // A hut costs wood: refused without it, paid with it.
                AnnoWorld.Data.Store.Clear();
                Program.Run("key Escape");
                TestWorld.Click("cat:Residences");
                TestWorld.Click("card:Huette");
                var p = lager.transform.position + new Vector3(0f, 0f, 25f);
                // The store was emptied just above, so this click 25 m past the warehouse is
                // refused and names the hut's cost of 10 wood.
                TestWorld.ClickAt(p);
                Assert.True(TestWorld.OnScreen("Missing: 10 Wood"));
                Economy.Add("Wood", 15);
                Assert.True(PlaceOnFreeGround());
                // 15 added minus the hut's 10 leaves 5.
                Assert.Equal(5, Economy.Count("Wood"));
                Program.Run("key Escape");
                HouseGen.FinishAll();
                HouseGen.Demolish(AnnoBuilding.All.Last(b => b.Type == BType.Huette).gameObject, false);
                HouseGen.Demolish(lager.gameObject, false);
            }
            finally
            {
                AnnoWorld.Data.Store.Clear();
                TestWorld.CityView(false);
                // The ledger is rescanned after the store is cleared and the buildings are taken
                // down, so later tests start from the emptied state.
                Ledger.Rescan();
            }
        }
    }
}
