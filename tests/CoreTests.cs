/*
 * Covers the colony's core rules without time passing: stock limits and spending at the warehouse,
 * the order in which need goods are eaten, unlock and upgrade checks tied to the age and techs,
 * and world data saved per world. Each test clears the shared store. Where a test changes
 * Ages.Override or the tech list, its finally block puts them back, since those values are global
 * and other tests read them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimAnnoExample;
using Xunit;

namespace ValheimAnno.Tests
{
    public class CoreTests
    {
        public CoreTests() => TestWorld.Start();

        [Fact]
        public void StockThatDoesNotFitAndSpendingMoreThanIsThere()
        {
            AnnoWorld.Data.Store.Clear();
            // Add returns what did not fit; with no warehouse nothing is stored, so all five come
            // back.
            Assert.Equal(5, Economy.Add("Wood", 5));
            var lager = TestWorld.Build(BType.Lager, new Vector3(-60f, 0f, -40f));
            try
            {
                Assert.True(Economy.HasWarehouse);
                Assert.Equal(lager, Economy.NearestLager(lager.transform.position + Vector3.right * 50f));
                // Cap plus 50 into a store with no wood leaves exactly 50 over, and the count
                // stops at the cap.
                Assert.Equal(50, Economy.Add("Wood", Economy.Cap("Wood") + 50));
                Assert.Equal(Economy.Cap("Wood"), Economy.Count("Wood"));
                // Coins come back with nothing over, so all 100000 are taken in.
                Assert.Equal(0, Economy.Add("Coins", 100000));

                // Spend takes at most what is there and returns the amount taken, here the full
                // cap.
                Assert.Equal(Economy.Cap("Wood"), Economy.Spend("Wood", 100000));
                Assert.Equal(0, Economy.Count("Wood"));
                Assert.False(Economy.Has(new Dictionary<string, int> { { "Wood", 1 } }));

                // Residents eat what no workshop needs first: mushrooms before honey.
                Economy.Add("Honey", 5);
                Economy.Add("Mushroom", 5);
                // Has with a count checks the need group as a whole: 5 honey and 5 mushrooms make
                // the 10 asked for.
                Assert.True(Economy.Has(Defs.Needs[1], 10));
                // Spending 7 takes all 5 mushrooms first and then 2 honey, which leaves 3.
                Economy.Spend(Defs.Needs[1], 7);
                Assert.Equal(0, Economy.Count("Mushroom"));
                Assert.Equal(3, Economy.Count("Honey"));
            }
            finally
            {
                TestWorld.Remove(lager);
                AnnoWorld.Data.Store.Clear();
            }
        }

        [Fact]
        public void UnlockAndLevelRules()
        {
            AnnoWorld.Data.Store.Clear();
            // Override 0 fixes the age for this test; the finally block sets it back to -1.
            Ages.Override = 0;
            var lager = TestWorld.Build(BType.Lager, new Vector3(-60f, 0f, -40f));
            var hut = TestWorld.Build(BType.Holzfaeller, new Vector3(-60f, 0f, -40f));
            try
            {
                Assert.False(Defs.Unlocked(Defs.Get(BType.Farm)));
                Assert.False(Defs.Unlocked(Defs.Get(BType.Spaeherhuette)));
                AnnoWorld.Data.Techs.Add("scouting");
                Assert.True(Defs.Unlocked(Defs.Get(BType.Spaeherhuette)));

                Assert.Equal(1, Levels.Of(hut));
                Assert.StartsWith("Needs Age II", Levels.Blocker(hut));
                Ages.Override = 1;
                Assert.True(Defs.Unlocked(Defs.Get(BType.Farm)));
                Assert.StartsWith("Missing: 20 Wood", Levels.Blocker(hut));
                // With the age met, the blocker is the cost; 25 wood against a cost of 20 leaves 5
                // after the upgrade.
                Economy.Add("Wood", 25);
                // Upgrade returns null on success and the blocker text otherwise, and a failed
                // upgrade leaves the level as it was.
                Assert.Null(Levels.Upgrade(hut, AnnoMode.Instance));
                Assert.Equal(2, Levels.Of(hut));
                // At level 2 the multiplier is 1.5.
                Assert.Equal(1.5f, Levels.Mult(hut));
                Assert.Equal(5, Economy.Count("Wood"));
                Assert.StartsWith("Needs Age III", Levels.Upgrade(hut, AnnoMode.Instance));
                Assert.Equal(2, Levels.Of(hut));
            }
            finally
            {
                Ages.Override = -1;
                AnnoWorld.Data.Techs.Remove("scouting");
                TestWorld.Remove(hut);
                TestWorld.Remove(lager);
                AnnoWorld.Data.Store.Clear();
            }
        }

        [Fact]
        public void WorldDataIsSavedAndLoadedPerWorld()
        {
            AnnoWorld.Data.Store.Add(new KV("Flint", 7));
            AnnoWorld.Note("Test note");
            // Switching to another world loads that world's data, which starts empty.
            AnnoWorld.OnWorld(new World("Other", 1));
            Assert.True(AnnoWorld.Loaded);
            Assert.Empty(AnnoWorld.Data.Store);
            // Returning to the host's world name brings back the flint and the log line written
            // before the switch.
            AnnoWorld.OnWorld(new World(Host.WorldName, 12345));
            Assert.Contains(AnnoWorld.Data.Store, k => k.K == "Flint" && k.V == 7);
            Assert.EndsWith("Test note", AnnoWorld.Data.Log.Last());
            AnnoWorld.Data.Store.Clear();
        }
    }
}
