/*
 * Drives a small colony through the test world's scripted clock and checks what settlers do on
 * their own: moving into a hut, eating stored food, paying coins, taking jobs at a lumberjack or
 * workshop and filling the warehouse. Each test builds its buildings, links them with road cells,
 * clears the shared store and seeds it with goods. It then advances time with wait commands before
 * asserting. The finally blocks destroy every settler and remove the buildings, so the shared
 * world and store start empty for the next test.
 */
using System.Linq;
using UnityEngine;
using ValheimAnnoExample;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>The colony's own life: settlers, work, needs, taxes, production.</summary>
    public class ColonyJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the test world is started before each
        /// one.
        /// </summary>
        public ColonyJobTests() => TestWorld.Start();

        [Fact]
        public void ResidentsMoveInAndALumberjackFellsTreesForTheWarehouse()
        {
            var at = new Vector3(20f, 0f, 80f);
            var lager = TestWorld.Build(BType.Lager, at);
            var wood = TestWorld.Build(BType.Holzfaeller, at + new Vector3(24f, 0f, 0f));
            var hut = TestWorld.Build(BType.Huette, at + new Vector3(0f, 0f, 20f));
            // The first road type whose Area flag is false is used to lay lines of cells from the
            // warehouse to each building.
            var road = Roads.All.First(r => !r.Area);
            Roads.Build(road, Roads.Route(lager.transform.position, hut.transform.position));
            Roads.Build(road, Roads.Route(lager.transform.position, wood.transform.position));
            Program.Run("wait 3");
            // Clearing the store after the short wait means the checks below see only the 20
            // raspberries added next.
            AnnoWorld.Data.Store.Clear();
            Economy.Add("Raspberry", 20);
            try
            {
                // Forcing a needs check at once lets the hut's residents eat and pay within the
                // 130 seconds waited next.
                Colony.ForceNeedTick();
                Program.Run("wait 130");
                Assert.True(hut.Residents >= 2);
                Assert.True(Colony.Satisfied[1]);
                Assert.True(Economy.Count("Raspberry") < 20);
                Assert.True(Economy.Count("Coins") > 0);
                Assert.True(wood.HasWorker);
                Assert.Contains(Settler.All, s => s.Job == Job.Holz && s.HutBid == wood.Bid);
                Assert.Contains(Settler.All, s => s.Job == Job.Walker && s.HutBid == hut.Bid);
                Assert.True(Economy.Count("Wood") > 0);
            }
            finally
            {
                // ToList takes a copy, so the loop does not enumerate Settler.All while its
                // entries are destroyed.
                foreach (var s in Settler.All.ToList()) ZNetScene.instance.Destroy(s.gameObject);
                TestWorld.Remove(lager, wood, hut);
                AnnoWorld.Data.Store.Clear();
            }
        }

        [Fact]
        public void AWorkshopTurnsItsInputsIntoGoods()
        {
            var lager = TestWorld.Build(BType.Lager, new Vector3(-40f, 0f, 80f));
            var smoke = TestWorld.Build(BType.Raeucherei, new Vector3(-40f, 0f, 104f));
            var hut = TestWorld.Build(BType.Huette, new Vector3(-40f, 0f, 128f));
            Roads.Build(Roads.All.First(r => !r.Area), Roads.Route(lager.transform.position, smoke.transform.position));
            AnnoWorld.Data.Store.Clear();
            // Only one raw meat is stocked, so a single cycle uses it up and the status two
            // seconds later reports the missing input.
            Economy.Add("RawMeat", 1);
            try
            {
                // Its worker is a free resident of the hut.
                Assert.False(smoke.HasWorker);
                // Setting Residents directly gives the hut people without waiting for a needs
                // check.
                hut.Residents = 2;
                Program.Run("wait 40");
                Assert.True(smoke.HasWorker);
                Assert.Equal(0, Economy.Count("RawMeat"));
                Assert.Equal(1, Economy.Count("CookedMeat"));
                Program.Run("wait 2");
                Assert.StartsWith("Missing: Meat", smoke.Status);
            }
            finally
            {
                foreach (var s in Settler.All.ToList()) ZNetScene.instance.Destroy(s.gameObject);
                TestWorld.Remove(lager, smoke, hut);
                AnnoWorld.Data.Store.Clear();
            }
        }
    }
}
