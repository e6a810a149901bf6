using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimAnnoExample;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>The city view's jobs beyond placing buildings, each test started in the city view; afterwards its
    /// buildings and units go, the world's data is put back and so is the Viking.</summary>
    public class WorldJobTests : System.IDisposable
    {
        readonly Vector3 start;
        readonly WorldData keep;
        readonly int wood, honey;
        readonly bool events;
        readonly List<AnnoBuilding> built = new List<AnnoBuilding>();

        public WorldJobTests()
        {
            TestWorld.Start();
            // The world's data is set aside; the test starts with the explored land and the sites only, and no random events.
            keep = AnnoWorld.Data;
            AnnoWorld.Data = new WorldData { Explored = keep.Explored, Sites = keep.Sites.ToList() };
            events = Plugin.EventsOn.Value;
            Plugin.EventsOn.Value = false;
            start = Player.m_localPlayer.transform.position;
            wood = Carried("Wood");
            honey = Carried("Honey");
            TestWorld.CityView(true);
        }

        public void Dispose()
        {
            foreach (var b in built.Where(b => b != null))
            {
                var units = Military.Squad(b.Bid).Select(s => s.gameObject).Concat(Scouts.Of(b.Bid).Select(z => ZNetScene.instance.FindInstance(z)?.gameObject));
                foreach (var go in units.Where(g => g != null).ToList()) ZNetScene.instance.Destroy(go);
            }
            TestWorld.Remove(built.ToArray());
            AnnoWorld.Data = keep;
            Plugin.EventsOn.Value = events;
            var inv = Player.m_localPlayer.GetInventory();
            inv.RemoveItem(Economy.SharedName("Wood"), Carried("Wood") - wood);
            inv.RemoveItem(Economy.SharedName("Honey"), Carried("Honey") - honey);
            if (PlayerWorker.Busy) PlayerWorker.Stop();
            AnnoMap.Range = 200f;
            Run("key Escape");
            // The roster counts soldiers and scouts every 3 s.
            Run("wait 3");
            TestWorld.CityView(false);
            AnnoMode.RemoteTeleport(start);
        }

        static void Run(params string[] commands)
        {
            foreach (var c in commands) Program.Run(c);
        }

        static int Carried(string item) => Player.m_localPlayer.GetInventory().CountItems(Economy.SharedName(item), -1, true);

        AnnoBuilding Build(BType type, Vector3 near)
        {
            var b = TestWorld.Build(type, near);
            built.Add(b);
            return b;
        }

        static Vector3 Ahead(float z) => AnnoMode.Focus + new Vector3(0f, 0f, z);

        static void Select(AnnoBuilding b)
        {
            AnnoMode.Instance.RemoteSelect(b);
            Program.Run("frames 2");
        }

        /// <summary>Clicks the middle of the last text the frame drew that reads exactly so.</summary>
        static void Press(string text) => Click(GUI.Drawn.Last(d => d.Text == text).Rect);

        static void Click(Rect r) => Program.Run($"click {r.center.x} {r.center.y}");

        static bool Drawn(string text) => GUI.Drawn.Any(d => d.Text == text);

        static void Shows(params string[] texts)
        {
            foreach (var t in texts) Assert.True(TestWorld.OnScreen(t), t);
        }

        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>A discovered site, 200 m west of home unless placed, opened from the world map's list.</summary>
        static SiteData OpenSite(int kind, Vector3? at = null)
        {
            var p = at ?? AnnoWorld.Home + new Vector3(-200f, 0f, 0f);
            var s = new SiteData { Id = Sites.All.Select(x => x.Id).DefaultIfEmpty().Max() + 1, Kind = kind, Name = "Testby",
                X = p.x, Z = p.z, Tier = 1, Discovered = true, RaidT = 900f };
            s.Garrison = Sites.BaseGarrison(s);
            Sites.All.Add(s);
            Run("key M", "frames 2");
            Press("Testby");
            return s;
        }

        /// <summary>Land a few metres from the sea, on the coast east of the spawn point.</summary>
        static Vector3 Shore(float z)
        {
            float x = 0f;
            while (WorldGenerator.instance.GetHeight(x, z) > AnnoWorld.Water) x += 1f;
            return new Vector3(x - 4f, WorldGenerator.instance.GetHeight(x - 4f, z), z);
        }

        [Fact]
        public void TheCameraPansZoomsAndJumpsByTheMinimap()
        {
            Run($"mouse {Screen.width / 2} {Screen.height / 2}");
            var from = AnnoMode.Focus;
            var turn = Quaternion.Euler(0f, AnnoMode.CamYaw, 0f);
            Run("down W", "wait 1", "up W", "wait 1");
            Assert.True(Vector3.Dot(AnnoMode.Focus - from, turn * Vector3.forward) > 20f);

            // The wheel zooms in down to 15 m, where the camera looks down at 34°, above the ground.
            Run(Enumerable.Repeat("scroll 1", 12).Append("wait 1").ToArray());
            Assert.Equal(15f, AnnoMode.CamDist, 0);
            var cam = Camera.main.transform;
            Assert.Equal(34f, cam.eulerAngles.x, 0);
            Assert.True(cam.position.y >= Util.Ground(cam.position) + 1.99f);

            // Over the minimap (its centre 143 px from the bottom right corner) the wheel does not zoom, and a
            // click right of the centre moves the focus half the map's range to the right; the Viking follows.
            Run($"mouse {Screen.width - 143} 143", "scroll -3", "wait 1");
            Assert.Equal(15f, AnnoMode.CamDist, 0);
            from = AnnoMode.Focus;
            Run($"click {Screen.width - 143 + 57.5f} 143", "wait 2");
            Assert.Equal(AnnoMap.Range / 2f, Vector3.Dot(AnnoMode.Focus - from, turn * Vector3.right), 0);
            Assert.True(Flat(Player.m_localPlayer.transform.position - AnnoMode.Focus) < 60f);
            Press("+");
            Assert.Equal(140f, AnnoMap.Range, 1);
        }

        [Fact]
        public void TheTopBarCountsTheColonyAndAltLabelsTheBuildings()
        {
            var hut = Build(BType.Huette, Ahead(15f));
            hut.Residents = 3;
            AnnoMode.RemoteCamera(hut.transform.position, 0f, float.NaN);
            AnnoWorld.Data.Store.Add(new KV("Coins", 1234));
            Run("wait 1");
            Shows("1,234");
            Assert.True(Drawn("3 / 4"));
            // A hut without a road wears a "!" badge; with Alt held it shows its name and the problem.
            Assert.True(Drawn("!"));
            Run("down LeftAlt");
            Assert.True(Drawn("Hut"));
            Shows("No road to a warehouse");
            Run("up LeftAlt");

            // G and F9 turn the grid and the miniature look over and back.
            bool grid = Plugin.GridOn.Value, mini = Miniature.Enabled;
            Run("key G");
            Assert.Equal(!grid, Plugin.GridOn.Value);
            Shows(grid ? "Grid off" : "Grid on");
            Run("key G", "key F9");
            Assert.Equal(!mini, Miniature.Enabled);
            Shows(mini ? "Miniature look off" : "Miniature look on");
            Run("key F9");
            Assert.Equal(grid, Plugin.GridOn.Value);
            Assert.Equal(mini, Miniature.Enabled);
        }

        [Fact]
        public void TheVikingClearsASelectedTreeIntoHisBackpack()
        {
            // The nearest tree that nothing hides from the camera.
            var cam = Camera.main;
            var tree = Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).OrderBy(t => Flat(t.transform.position - start))
                .First(t => Physics.Raycast(cam.ScreenPointToRay(cam.WorldToScreenPoint(t.transform.position + Vector3.up)), out var hit, 800f)
                    && hit.collider.GetComponentInParent<TreeBase>() == t).gameObject;
            TestWorld.ClickAt(tree.transform.position + Vector3.up);
            TestWorld.Click("btn:clear");
            Shows("Your Viking is clearing 1 objects");
            Run("frames 2");
            Assert.Contains(GUI.Drawn, d => d.Text.StartsWith("Your Viking") && d.Text.Contains("walking there"));
            Run("wait 60");
            Assert.True(tree == null);
            Assert.True(Carried("Wood") > wood);
        }

        [Fact]
        public void ABarracksTrainsASpearmanWhoMarchesWhereSentAndIsDismissed()
        {
            var barracks = Build(BType.Kaserne, Ahead(20f));
            var hut = Build(BType.Huette, Ahead(44f));
            Build(BType.Lager, Ahead(68f));
            AnnoWorld.Data.Store.AddRange(new[] { new KV("SpearFlint", 1), new KV("ShieldWood", 1) });
            // Without a free Viking the Train button does nothing.
            Select(barracks);
            Press("Train");
            Assert.Equal(0, Military.Queue(barracks));
            hut.Residents = 1;
            Run("frames 2");
            Press("Train");
            Shows("Spearman in training");
            Assert.Equal(1, Military.Queue(barracks));
            Assert.Equal(0, Economy.Count("SpearFlint"));
            Run("wait 16");
            var man = Assert.Single(Military.Squad(barracks.Bid));
            AnnoMode.RemoteCamera(man.transform.position, 0f, float.NaN);

            // A box drawn round him selects him; a right click on the ground marches him there.
            Run("key Escape", "frames 2");
            var s = Camera.main.WorldToScreenPoint(man.transform.position + Vector3.up);
            Run($"drag {s.x - 30f} {s.y - 30f} {s.x + 30f} {s.y + 30f}");
            Shows("1 soldiers selected");
            var to = man.transform.position + new Vector3(12f, 0f, 0f);
            to.y = Util.Ground(to);
            TestWorld.ClickAt(to, "rclick");
            Run("wait 10");
            Assert.True(Flat(man.transform.position - to) < 4f);
            Press("Dismiss");
            Shows("Soldiers dismissed");
            Assert.Empty(Military.Squad(barracks.Bid));
            Assert.Equal(1, Economy.Count("SpearFlint"));
        }

        [Fact]
        public void ALodgeTrainsAScoutWhoIsSentWhereTheMapIsClicked()
        {
            var lodge = Build(BType.Spaeherhuette, Ahead(20f));
            Build(BType.Huette, Ahead(44f)).Residents = 1;
            AnnoWorld.Data.Store.AddRange(new[] { new KV("Coins", 10), new KV("Wood", 5) });
            Select(lodge);
            Press("Train");
            Shows("Scout in training");
            Assert.Equal(0, Economy.Count("Coins"));
            Run("wait 21");
            var z = Assert.Single(Scouts.Of(lodge.Bid));

            // "Send…" opens the world map; a click in its middle (834, 545) sends the scout to the map's centre.
            Press("Send…");
            Shows("Click on the map where the scout should go");
            var to = AnnoWorld.Home + new Vector3(300f, 0f, 100f);
            AnnoMode.Instance.RemoteMapZoom(1f, 0f, to.x, to.z);
            Run("click 834 545");
            Shows("Scout sent out");
            Assert.Equal(ScoutState.Investigate, z.GetInt(Scout.ModeKey));
            Assert.True(Flat(new Vector3(z.GetFloat(Scout.TxKey), 0f, z.GetFloat(Scout.TzKey)) - to) < 10f);
        }

        [Fact]
        public void TheWorldMapListsAKnownSiteAndOpensItsDossier()
        {
            var s = OpenSite(1);
            Shows("Clan  ·  ", "200 m away", "caravan 33 s", "Their strength  " + Mathf.RoundToInt(Sites.Strength(s)), "Overview", "Trade", "Diplomacy", "Attack");
            // "Map" goes back to the map; a right click in its middle moves the camera there.
            Press("Map");
            Shows("World Map");
            AnnoMode.Instance.RemoteMapZoom(1f, 0f, s.X, s.Z);
            Run("rclick 834 545", "wait 2");
            Assert.False(TestWorld.OnScreen("World Map"));
            Assert.True(Flat(AnnoMode.Focus - Sites.Pos(s)) < 10f);
        }

        [Fact]
        public void ACaravanBringsWhatWasBoughtAndCoinsSellForNoMore()
        {
            Build(BType.Lager, Ahead(20f));
            AnnoWorld.Data.Store.Add(new KV("Coins", 500));
            var s = OpenSite(1);
            s.Makes.Add("Honey");
            s.Stock.Add(new KV("Honey", 50));
            Press("Trade");
            Shows("Research Barter to trade with other settlements.");
            AnnoWorld.Data.Techs.Add("barter");
            Run("frames 2");
            // The left "10" buys from them.
            Click(GUI.Drawn.Where(d => d.Text == "10").OrderBy(d => d.Rect.x).First().Rect);
            Shows("Bought 10 Honey");
            Assert.Equal(500 - 10 * Sites.BuyPrice(s, "Honey"), Economy.Count("Coins"));
            Assert.Equal(40, Sites.Stock(s, "Honey"));
            Assert.Equal(0, Economy.Count("Honey"));
            Run($"wait {Sites.TravelSeconds(s) + 1f}");
            Assert.Equal(10, Economy.Count("Honey"));

            // Coins sold to them come back as no more coins than were sent.
            int coins = Economy.Count("Coins");
            var row = GUI.Drawn.Last(d => d.Text == "Coins").Rect;
            Click(GUI.Drawn.Last(d => d.Text == "10" && d.Rect.x > row.x && Mathf.Abs(d.Rect.center.y - row.center.y) < 20f).Rect);
            Shows("Sold 10 Coins");
            Run($"wait {2f * Sites.TravelSeconds(s) + 1f}");
            Assert.Equal(coins, Economy.Count("Coins"));
        }

        [Fact]
        public void AGiftRaisesTheRelationUntilTheCoinsRunOutAndWarEndsTheTreaties()
        {
            AnnoWorld.Data.Store.Add(new KV("Coins", 60));
            var s = OpenSite(1);
            Press("Diplomacy");
            Press("Gift 50 coins");
            Shows("Gift 50 coins: done");
            Assert.Equal(5f, s.Relation);
            Assert.Equal(10, Economy.Count("Coins"));
            // The button stays enabled; the gift itself refuses.
            Press("Gift 50 coins");
            Shows("Not enough coins");
            Assert.Equal(5f, s.Relation);
            Press("Declare war");
            Shows("You are at war with Testby");
            Assert.Equal(-1, s.Status);
            Assert.True(Drawn("Offer peace"));
            Assert.False(Drawn("Trade agreement (100)"));
        }

        [Fact]
        public void ASquadPickedOnTheAttackTabMarchesOnTheSite()
        {
            var s = OpenSite(3);
            Press("Attack");
            Shows("Build a Barracks and train Spearmen first.");
            var barracks = Build(BType.Kaserne, Ahead(20f));
            DevTools.FreeBuild = true;
            Military.Train(barracks);
            DevTools.FreeBuild = false;
            // 15 s of training, and up to 3 s before the roster counts him.
            Run("wait 19");
            Press("Squad  ·  1 of 1 Spearmen ready");
            Press("March!");
            Shows("Your army marches on Testby");
            var ex = Assert.Single(Expeditions.All, e => e.TargetId == s.Id);
            Assert.Single(Expeditions.Members(ex));
            Shows("Your army  1 soldiers");
            Press("Retreat");
            Assert.Equal(2, ex.State);
        }

        [Fact]
        public void AShipOrderedAtTheYardSailsATradeRoute()
        {
            Build(BType.Lager, Shore(-60f) + new Vector3(-30f, 0f, 0f));
            var yard = Build(BType.Werft, Shore(-30f));
            Build(BType.Hafen, Shore(0f));
            AnnoWorld.Data.Store.AddRange(new[] { new KV("Wood", 40), new KV("Resin", 10), new KV("LeatherScraps", 10) });
            AnnoWorld.Data.Techs.Add("barter");
            // Only the kinds of the age reached have a Build button; the Karve shows its age.
            Select(yard);
            Assert.Single(GUI.Drawn, d => d.Text == "Build");
            Assert.True(Drawn("Age II"));
            Press("Build");
            Shows("Cargo raft ordered");
            Assert.Equal(0, Economy.Count("Wood"));
            Shows("Building Cargo raft");
            Run("wait 61");
            var ship = Assert.Single(Ships.All);
            Shows("The Cargo raft '" + ship.Name + "' was launched");

            // A coastal site's trade tab opens the ship with the site as its partner.
            Run("key Escape");
            OpenSite(1, Shore(300f) + new Vector3(-20f, 0f, 0f)).Makes.Add("Honey");
            Press("Trade");
            Press("Trade route by ship");
            Shows("Testby  (Clan, Neutral)");
            Press("Start route");
            Shows(ship.Name + " sets sail for Testby");
            Assert.True(ship.Active);
            Assert.Equal(1, ship.Phase);
            Press("Stop route");
            Shows(ship.Name + " returns to the harbor after this trip");
            Assert.False(ship.Active);
            // On the world map, the ship's icon shows its tip.
            Run("key Escape", "key M");
            var at = ShipViews.Positions["own:" + ship.Id];
            AnnoMode.Instance.RemoteMapZoom(1f, 0f, at.x, at.z);
            Run("mouse 834 545", "frames 2");
            Shows(ship.Name + "  (Cargo raft)");
        }

        [Fact]
        public void ATechIsResearchedOnceItsKnowledgeAndGoodsAreThere()
        {
            AnnoWorld.Data.Knowledge = 30f;
            Run("key K", "frames 2");
            TestWorld.Click("tech:frames");
            Shows("Needs 40 knowledge");
            AnnoWorld.Data.Knowledge = 50f;
            TestWorld.Click("tech:frames");
            Shows("Missing: 25 Wood");
            Assert.False(Tech.Has("frames"));
            AnnoWorld.Data.Store.Add(new KV("Wood", 25));
            TestWorld.Click("tech:frames");
            Shows("Carrying Frames researched!");
            Assert.True(Tech.Has("frames"));
            Assert.Equal(10f, AnnoWorld.Data.Knowledge);
            Assert.Equal(0, Economy.Count("Wood"));
        }

        [Fact]
        public void TheEventBarTradesWithTheMerchantPutsOutFiresAndShowsRaids()
        {
            Build(BType.Lager, Ahead(20f));
            var d = AnnoWorld.Data;
            d.Store.Add(new KV("Coins", 100));
            d.EventId = "merchant";
            d.EventLeft = 180f;
            d.EventOffers.Add(new KV("buy:Iron:5", 60));
            Run("frames 2");
            Press("Trade");
            Shows("Travelling Merchant");
            Press("Buy");
            Shows("Deal!");
            Assert.Equal(5, Economy.Count("Iron"));
            Assert.Equal(40, Economy.Count("Coins"));
            Assert.True(Drawn("done"));
            // Once the merchant has left, his panel closes.
            d.EventId = "";
            Run("frames 2");
            Assert.False(TestWorld.OnScreen("Travelling Merchant"));

            // A fire is put out for 15 coins; without them the button does nothing.
            d.EventId = "fire";
            d.EventLeft = 90f;
            Economy.Spend("Coins", 30);
            Run("frames 2");
            Press("Put out (15)");
            Assert.Equal("fire", d.EventId);
            Economy.Add("Coins", 10);
            Press("Put out (15)");
            Shows("The fire is out");
            Assert.Equal("", d.EventId);
            Assert.Equal(5, Economy.Count("Coins"));

            // A raid shows as an alert line; a click on it turns the camera to the raiders.
            var raid = Expeditions.Raid(null, "Raid");
            Run("frames 2");
            Click(GUI.Drawn.Last(t => t.Text.StartsWith("Raid from the wilds")).Rect);
            Run("wait 2");
            Assert.True(Flat(AnnoMode.Focus - new Vector3(raid.X, 0f, raid.Z)) < 5f);
        }

        [Fact]
        public void AShiftClickOnAStorageSlotPutsAStackIntoTheBackpack()
        {
            // With a warehouse near, the Viking would deliver what he carries.
            Build(BType.Lager, Ahead(30f));
            AnnoWorld.Data.Store.Add(new KV("Honey", 13));
            Press("Storage");
            Shows("Settlement Storage");
            var slot = GUI.Drawn.Last(t => t.Text == "13").Rect;
            // A plain click takes nothing.
            Click(slot);
            Assert.Equal(13, Economy.Count("Honey"));
            Run("down LeftShift");
            Click(slot);
            Run("up LeftShift");
            Shows("Honey taken into your backpack");
            Assert.Equal(0, Economy.Count("Honey"));
            Assert.Equal(honey + 13, Carried("Honey"));
            // The goods stay in the backpack: the Viking's deliveries pause for a minute.
            Run("wait 20");
            Assert.Equal(0, Economy.Count("Honey"));
            Assert.Equal(honey + 13, Carried("Honey"));
        }
    }
}
