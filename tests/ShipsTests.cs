/*
 * Tests ship ordering, the build queue, a sale at the end of a trip and path decoding, each
 * against a fresh WorldData. The constructor marks the world loaded, turns FreeBuild on so orders
 * cost nothing unless a test turns it off, and turns AllTiers off so age locks apply. Ships.Order
 * returns null when it accepts an order and a reason string when it refuses. An accepted order
 * appends the kind to ShipQueue, and Ships.Tick works through that queue over time. Dispose turns
 * FreeBuild off and restores the world that was kept.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimAnno;
using Xunit;

namespace ValheimAnno.Tests
{
    public class ShipsTests : System.IDisposable
    {
        readonly WorldData kept;

        public ShipsTests()
        {
            TestWorld.Start();
            kept = AnnoWorld.Data;
            AnnoWorld.Data = new WorldData();
            AnnoWorld.Loaded = true;
            DevTools.FreeBuild = true;
            DevTools.AllTiers = false;
        }

        public void Dispose()
        {
            DevTools.FreeBuild = false;
            AnnoWorld.Data = kept;
        }

        [Fact]
        public void AKindIsLockedBeforeItsAge()
        {
            // One age below the Karve's, the order is refused with a reason and nothing is queued;
            // at its age it is accepted and queued once.
            int age = Ships.Kind(Ships.Karve).Age;
            Ages.Override = age - 1;
            try
            {
                Assert.False(Ships.KindUnlocked(Ships.Karve));
                Assert.NotNull(Ships.Order(Ships.Karve));
                Assert.Empty(AnnoWorld.Data.ShipQueue);
                Ages.Override = age;
                Assert.True(Ships.KindUnlocked(Ships.Karve));
                Assert.Null(Ships.Order(Ships.Karve));
                Assert.Equal(new List<int> { Ships.Karve }, AnnoWorld.Data.ShipQueue);
            }
            finally { Ages.Override = -1; }
        }

        [Fact]
        public void AnOrderNamesOnlyWhatIsMissingAndSpendsTheCost()
        {
            // Real costs apply here. With only 100 Wood, the refusal lists just the missing goods,
            // with LeatherScraps shown as "Leather scraps".
            DevTools.FreeBuild = false;
            AnnoWorld.Data.Store.Add(new KV("Wood", 100));
            Assert.Equal("Missing: 10 Resin, 10 Leather scraps", Ships.Order(Ships.Merchant));
            Assert.Empty(AnnoWorld.Data.ShipQueue);
            AnnoWorld.Data.Store.Add(new KV("Resin", 10));
            AnnoWorld.Data.Store.Add(new KV("LeatherScraps", 10));
            Assert.Null(Ships.Order(Ships.Merchant));
            // Wood falls from 100 to 60 and all 10 Resin is used, so a Merchant costs 40 Wood and
            // 10 Resin.
            Assert.Equal(60, Economy.Count("Wood"));
            Assert.Equal(0, Economy.Count("Resin"));
        }

        [Fact]
        public void AQueuedShipIsDeliveredAfterItsBuildTime()
        {
            Assert.Null(Ships.Order(Ships.Merchant));
            float build = Ships.Kind(Ships.Merchant).Build;
            // Ticking one unit short of the build time leaves no ship but progress above 0.9. Two
            // more units deliver the ship, empty the queue and reset progress to 0.
            Ships.Tick(build - 1f);
            Assert.Empty(Ships.All);
            Assert.True(Ships.QueueProgress > 0.9f);
            Ships.Tick(2f);
            Assert.Single(Ships.All);
            Assert.Equal(Ships.Merchant, Ships.All[0].Kind);
            Assert.Empty(AnnoWorld.Data.ShipQueue);
            Assert.Equal(0f, Ships.QueueProgress);
        }

        [Fact]
        public void ATripEarnsForTheGoodsSold()
        {
            var site = new SiteData { Id = 7, Kind = 2, Name = "Haven" };
            site.Stock.Add(new KV("Coins", 10000));
            AnnoWorld.Data.Sites.Add(site);
            // Path holds flat x,z pairs, here (0,0) and (100,0). The ship serves site 7 and is in
            // Phase 3 with Dur 1, so one tick of 1 ends that phase.
            var s = new ShipData { Id = 1, Kind = Ships.Merchant, Site = 7, PathSite = 7, Phase = 3, Dur = 1f };
            s.Path.AddRange(new[] { 0f, 0f, 100f, 0f });
            s.Cargo.Add(new KV("Wood", 10));
            AnnoWorld.Data.Ships.Add(s);
            int price = Sites.SellPrice(site, "Wood");
            Assert.True(price > 0);

            Ships.Tick(1f);

            // Ten Wood sold at the site's price: the ship's profit equals the coins the site
            // loses, the site gains the Wood, and the ship moves on to Phase 4, which counts as
            // moving.
            Assert.Equal(10 * price, s.Profit);
            Assert.Equal(1, s.Trips);
            Assert.Equal(10, Sites.Stock(site, "Wood"));
            Assert.Equal(10000 - 10 * price, Sites.Stock(site, "Coins"));
            Assert.Equal(4, s.Phase);
            Assert.True(Ships.Moving(s.Phase));
        }

        [Fact]
        public void APathIsReadBackAsPoints()
        {
            // PathOf reads consecutive pairs into Vector2 x,y, so six floats give three points.
            var pts = Ships.PathOf(new List<float> { 1f, 2f, 3f, 4f, 5f, 6f });
            Assert.Equal(new List<Vector2> { new Vector2(1f, 2f), new Vector2(3f, 4f), new Vector2(5f, 6f) }, pts);
        }
    }
}
