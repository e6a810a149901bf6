/*
 * Exercises the rules for neighbouring sites: why trade is refused, how prices follow the
 * relation, the order of diplomatic steps, how site strength is summed and how raid parties scale
 * with the age. The constructor records the world that is live after TestWorld.Start, and Dispose
 * puts it back. Each test then swaps in a fresh WorldData before calling Site, because Site
 * appends to whatever world is current. Site ids come from the current site count, so in one test
 * they run 1, 2, 3 in creation order.
 */
using System.Linq;
using UnityEngine;
using ValheimAnno;
using Xunit;

namespace ValheimAnno.Tests
{
    public class OutsideWorldTests : System.IDisposable
    {
        /// <summary>
        /// The world that was live before the test; restoring it in Dispose keeps this class's
        /// fresh worlds from leaking into other tests.
        /// </summary>
        readonly WorldData kept;

        public OutsideWorldTests()
        {
            TestWorld.Start();
            kept = AnnoWorld.Data;
        }

        public void Dispose() => AnnoWorld.Data = kept;

        /// <summary>
        /// Makes a tier-1 site of the given kind at the x and z of the position and drops y. It
        /// fills the garrison and registers the site. In a fresh world the first call gets Id 1,
        /// because Sites.Count is still 0.
        /// </summary>
        static SiteData Site(int kind, Vector3 at, string name = "Hrafnheim")
        {
            var s = new SiteData { Id = AnnoWorld.Data.Sites.Count + 1, Kind = kind, Name = name, X = at.x, Z = at.z, Tier = 1 };
            // The garrison is computed from the finished site object, so every field it may read
            // is set beforehand.
            s.Garrison = Sites.BaseGarrison(s);
            AnnoWorld.Data.Sites.Add(s);
            return s;
        }

        [Fact]
        public void TradeIsRefusedWithoutStockOrALandRoute()
        {
            AnnoWorld.Data = new WorldData();
            var home = AnnoWorld.Home;
            var near = Site(1, home + new Vector3(30f, 0f, 0f));
            // A site with no stock refuses before any route or tech check; only the message prefix
            // is pinned.
            Assert.StartsWith("They have no", Sites.Buy(near, "Iron", 1));

            // Reasons come in a fixed order. Without the "barter" tech the reason names Barter;
            // once it is known, a near site is refused for lacking a warehouse.
            Assert.False(Sites.CanTrade(near, out string why));
            Assert.Contains("Barter", why);
            AnnoWorld.Data.Techs.Add("barter");
            Assert.False(Sites.CanTrade(near, out why));
            Assert.Contains("warehouse", why);

            // Probes up to 80 sites at 100-unit steps east of home and takes the first whose
            // straight line from home crosses more than 40 units of water. Every probe is added to
            // the world as it is made. If no probe qualifies, NotNull fails.
            var far = Enumerable.Range(1, 80).Select(i => Site(1, home + new Vector3(i * 100f, 0f, 0f)))
                .FirstOrDefault(s => Coast.WaterOnLine(home, Sites.Pos(s)) > 40f);
            Assert.NotNull(far);
            // This world still has no warehouse, yet the far site is refused for its route, so the
            // land-route check runs before the warehouse check.
            Assert.False(Sites.CanTrade(far, out why));
            Assert.Contains("land route", why);
        }

        [Fact]
        public void PricesMoveWithTheRelation()
        {
            AnnoWorld.Data = new WorldData();
            var s = Site(1, new Vector3(400f, 0f, 0f));
            // Relation is pushed to the ends of its range. At +100, buying gets cheaper and
            // selling pays more, but selling must still pay less than buying.
            s.Relation = -100f;
            int buy = Sites.BuyPrice(s, "Iron"), sell = Sites.SellPrice(s, "Iron");
            s.Relation = 100f;
            Assert.True(Sites.BuyPrice(s, "Iron") < buy);
            Assert.True(Sites.SellPrice(s, "Iron") > sell);
            Assert.True(Sites.SellPrice(s, "Iron") < Sites.BuyPrice(s, "Iron"));
            int friends = Sites.BuyPrice(s, "Iron");
            // Status 1, the value a trade agreement sets in the diplomacy test, lowers the buy
            // price below even the best-relation price.
            s.Status = 1;
            Assert.True(Sites.BuyPrice(s, "Iron") < friends);
        }

        [Fact]
        public void DiplomacyRefusesEachStepWithItsReason()
        {
            AnnoWorld.Data = new WorldData();
            var s = Site(1, new Vector3(400f, 0f, 0f));
            // Agreement checks in order: the Envoys tech, then relation (10 fails, 80 passes),
            // then coins, then whether an agreement already exists.
            s.Relation = 10f;
            Assert.Contains("Envoys", Sites.Agreement(s));
            AnnoWorld.Data.Techs.Add("envoys");
            Assert.Contains("Relation too low", Sites.Agreement(s));
            s.Relation = 80f;
            Assert.Contains("trade agreement first", Sites.Alliance(s));
            Assert.Contains("coins", Sites.Agreement(s));
            // With 150 coins the agreement goes through and leaves 50, so it costs 100.
            AnnoWorld.Data.Store.Add(new KV("Coins", 150));
            Assert.Null(Sites.Agreement(s));
            Assert.Equal(1, s.Status);
            Assert.Equal(50, Economy.Count("Coins"));
            Assert.Contains("already", Sites.Agreement(s));
            Assert.Contains("not at war", Sites.OfferPeace(s));

            // Declaring war sets Status to -1. After that an alliance is refused for the war, and
            // peace asks for compensation.
            Sites.DeclareWar(s);
            Assert.Equal(-1, s.Status);
            Assert.Contains("at war", Sites.Alliance(s));
            Assert.Contains("compensation", Sites.OfferPeace(s));
        }

        [Fact]
        public void StrengthIsTheGarrisonAndTheBossBehindIt()
        {
            AnnoWorld.Data = new WorldData();
            var camp = Site(3, new Vector3(300f, 0f, 0f), "Greydwarf camp");
            float full = Sites.Strength(camp);
            Assert.True(full > 0f);
            // Taking one unit from the first garrison entry lowers Strength by exactly that unit's
            // power, so Strength is a plain sum; the float check is exact.
            camp.Garrison[0].V--;
            Assert.Equal(full - Sites.UnitPower(camp.Garrison[0].K), Sites.Strength(camp));
            Assert.True(Sites.CanAttack(camp, out _));

            // This boss site is built by hand and never added to the world. Its strength is the
            // garrison's power plus the boss's own power, and it stays at the boss's power when
            // every count is zeroed.
            var boss = new SiteData { Kind = 0, Boss = 0, Name = "Eikthyr's camp" };
            boss.Garrison = Sites.BaseGarrison(boss);
            Assert.Equal(Sites.Power(boss.Garrison) + Sites.UnitPower("Eikthyr"), Sites.Strength(boss));
            boss.Garrison.ForEach(kv => kv.V = 0);
            Assert.Equal(Sites.UnitPower("Eikthyr"), Sites.Strength(boss));

            var trader = Site(2, new Vector3(500f, 0f, 0f), "Sven's trading post");
            // A kind-2 trading site cannot be attacked, and its reason mentions the gods.
            Assert.False(Sites.CanAttack(trader, out string why));
            Assert.Contains("gods", why);
        }

        [Fact]
        public void RaidPartiesGrowWithTheAgeButClansDoNot()
        {
            AnnoWorld.Data = new WorldData();
            var camp = Site(3, new Vector3(300f, 0f, 0f), "Greydwarf camp");
            var clan = Site(1, new Vector3(600f, 0f, 0f));
            try
            {
                // Ages.Override forces the age; the finally resets it to -1 even when an assertion
                // throws.
                Ages.Override = 0;
                var camp0 = Expeditions.RaidParty(camp);
                int clan0 = Expeditions.RaidParty(clan).Sum(kv => kv.V);
                Ages.Override = 2;
                var camp2 = Expeditions.RaidParty(camp);
                Assert.True(camp2.Sum(kv => kv.V) > camp0.Sum(kv => kv.V));
                // At age 2 the camp's party has exactly 2 Draugr and at age 0 none, while the
                // kind-1 clan's total stays the same.
                Assert.Contains(camp2, kv => kv.K == "Draugr" && kv.V == 2);
                Assert.DoesNotContain(camp0, kv => kv.K == "Draugr");
                Assert.Equal(clan0, Expeditions.RaidParty(clan).Sum(kv => kv.V));
            }
            finally { Ages.Override = -1; }
        }
    }
}
