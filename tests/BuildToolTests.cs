/*
 * Drives the city view's tools as a player would, by scripted clicks, drags and keys on free
 * ground around the fixed point At. Each test first builds its buildings through TestWorld
 * helpers. Open then places a warehouse with a chosen amount of wood and turns the view on. In
 * finally, Close leaves the view, returns the Viking, finishes sites and destroys everything near
 * At that is tagged as a group, road or wall. Most checks read on-screen messages and the wood
 * left in the store, so every cost asserted follows from the amounts given to Open and
 * Economy.Add.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimAnnoExample;
using Xunit;
using static ValheimAnno.Tests.TestWorld;

namespace ValheimAnno.Tests
{
    /// <summary>The city view's tools past placing: coast, blueprints, roads, walls, demolishing, selecting,
    /// the building panel, upgrades, restyling, copying, moving and layouts.</summary>
    public class BuildToolTests
    {
        /// <summary>Free ground near home that these tests build on.</summary>
        static readonly Vector3 At = new Vector3(-70f, 0f, -70f);
        /// <summary>Where the Viking stood before the camera carried him along.</summary>
        static Vector3 home;

        /// <summary>
        /// xUnit creates a new instance for each test, so the world is started, through the static
        /// TestWorld import, before every test.
        /// </summary>
        public BuildToolTests() => Start();

        /// <summary>
        /// G(0, 0) is At with y set to the terrain height there; other arguments are metre offsets
        /// in x and z.
        /// </summary>
        static Vector3 G(float x, float z) => OnGround(At + new Vector3(x, 0f, z));

        static Vector3 OnGround(Vector3 p) => new Vector3(p.x, Util.Ground(p), p.z);

        /// <summary>
        /// Horizontal distance from At, ignoring height. Close uses it to sweep pieces within 60 m,
        /// and the palisade test counts posts within 8 m.
        /// </summary>
        static float Flat(Vector3 p) => new Vector2(p.x - At.x, p.z - At.z).magnitude;

        /// <summary>Turns the city view on over a point, with a warehouse holding only the given wood.</summary>
        static void Open(Vector3 look, int wood)
        {
            home = Player.m_localPlayer.transform.position;
            // The warehouse is built first and the store is then emptied and refilled, so the
            // stock is exactly the given wood, whatever it held before.
            Build(BType.Lager, G(-40f, 0f));
            AnnoWorld.Data.Store.Clear();
            Economy.Add("Wood", wood);
            CityView(true);
            AnnoMode.RemoteCamera(look, 60f, 0f);
            // Within a second the land around the new home is explored.
            Program.Run("wait 1.1");
        }

        /// <summary>Leaves the view and takes down what was built around At.</summary>
        static void Close()
        {
            Program.Run("key Escape");
            AnnoMode.Instance.RemoteTab("none");
            CityView(false);
            Player.m_localPlayer.transform.position = home;
            HouseGen.FinishAll();
            // ToList walks a copy, so the loop does not depend on whether destroying a settler
            // changes Settler.All.
            foreach (var s in Settler.All.ToList()) ZNetScene.instance.Destroy(s.gameObject);
            foreach (var s in Soldier.All.ToList()) ZNetScene.instance.Destroy(s.gameObject);
            // Takes every valid networked piece within 60 m of At that carries a building group, a
            // road flag or a wall number.
            foreach (var nv in Pieces(z => Flat(z.GetPosition()) < 60f && (z.GetInt("anno_grp", 0) != 0
                || z.GetBool("anno_road", false) || z.GetInt("anno_wall", 0) != 0)).ToList()) ZNetScene.instance.Destroy(nv.gameObject);
            AnnoWorld.Data.Store.Clear();
            AnnoMode.ClearNotes();
            Ledger.Rescan();
        }

        /// <summary>Clicks a text the last frame drew, for controls without a name.</summary>
        static void ClickText(string text)
        {
            // Takes the last entry with exactly that text, so the newest drawn control wins if a
            // label appears twice. Last throws when none was drawn, which fails the test.
            var r = GUI.Drawn.Last(d => d.Text == text).Rect;
            Program.Run($"click {r.center.x} {r.center.y}");
        }

        /// <summary>
        /// Clicks 1 m above the building's pivot so the ray meets the building rather than the
        /// ground at its foot.
        /// </summary>
        static void Select(AnnoBuilding b) => ClickAt(b.transform.position + Vector3.up);

        /// <summary>
        /// The same point as Select, sent as a "mouse" move so the building is only hovered, which
        /// the V and C keys need.
        /// </summary>
        static void Hover(AnnoBuilding b) => ClickAt(b.transform.position + Vector3.up, "mouse");

        static void DragAround(params Vector3[] points)
        {
            var s = points.Select(p => Camera.main.WorldToScreenPoint(p)).ToList();
            // Drags a screen rectangle 40 px wider on each side than the points' bounding box, so
            // every point lies well inside the selection.
            Program.Run($"drag {s.Min(p => p.x) - 40f} {s.Min(p => p.y) - 40f} {s.Max(p => p.x) + 40f} {s.Max(p => p.y) + 40f}");
        }

        static IEnumerable<ZNetView> Pieces(System.Func<ZDO, bool> which) =>
            Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid() && which(v.GetZDO()));

        [Fact]
        public void ACoastalBuildingTurnsItsBackToTheSeaAndGetsAJetty()
        {
            // The coast runs north-south about 240 m east of the spawn point.
            var shore = OnGround(new Vector3(236f, 0f, 0f));
            // Scouts have explored the shore, in a copy of the world's data that is dropped afterwards.
            var world = AnnoWorld.Data;
            // Serialising and parsing gives a copy that shares nothing with the original, so
            // revealing fog changes only the copy; finally puts the original back.
            AnnoWorld.Data = JsonUtility.FromJson<WorldData>(JsonUtility.ToJson(world, false));
            Fog.Reveal(shore, 60f);
            Open(shore, 40);
            try
            {
                Click("cat:Raw Materials");
                Click("card:Fischer");
                ClickAt(OnGround(shore - new Vector3(30f, 0f, 0f)));
                Assert.True(OnScreen("Fisher must be built at the coast"));
                // The spot 30 m inland is refused and charges nothing, so all 40 wood remain.
                Assert.Equal(40, Economy.Count("Wood"));
                ClickAt(shore);
                Assert.True(OnScreen("Fisher: construction site set up"));
                // The accepted fisher charges 20 of the 40.
                Assert.Equal(20, Economy.Count("Wood"));
                Program.Run("key Escape");
                HouseGen.FinishAll();
                var fisher = AnnoBuilding.All.Last(b => b.Type == BType.Fischer);
                // The yaw must be 90° to one decimal place, the turn the coast gives it here.
                Assert.Equal(90f, fisher.transform.eulerAngles.y, 1);
                // The jetty: at least one view of the fisher's group within 60 m stands over
                // ground more than 1 m below the water level.
                Assert.Contains(HouseGen.GroupViews(fisher.gameObject, fisher.Group, 60f),
                    v => AnnoWorld.Height(v.transform.position) < AnnoWorld.Water - 1f);
            }
            finally
            {
                Remove(AnnoBuilding.All.Where(b => b.Type == BType.Fischer).ToArray());
                AnnoWorld.Data = world;
                Close();
            }
        }

        /// <summary>
        /// Builds one semicolon-separated blueprint line: the prefab, the word Building, x and y,
        /// and the remaining fields fixed.
        /// </summary>
        static string Part(string prefab, int x, int y = 0) => prefab + ";Building;" + x + ";" + y + ";0;0;0;0;1";

        [Fact]
        public void ACommunityBlueprintIsBuiltInTheMaterialsOfTheAge()
        {
            Directory.CreateDirectory(Imports.Dir);
            var hall = Path.Combine(Imports.Dir, "tj1 hall.blueprint");
            var keep = Path.Combine(Imports.Dir, "tj1 keep.blueprint");
            File.WriteAllLines(hall, new[] { "#Name:Test Hall", "#Pieces", Part("wood_floor", 0), Part("wood_floor", 2),
                Part("woodwall", 0), Part("darkwood_roof", 0, 2) });
            // No wooden piece has a stone wall's shape: this one waits for the age of stone.
            File.WriteAllLines(keep, new[] { "#Name:Stone Keep", "#Pieces", Part("stone_wall_2x1", 0),
                Part("stone_wall_2x1", 2), Part("stone_wall_2x1", 4) });
            Imports.Reload();
            Open(G(0f, 0f), 50);
            try
            {
                Click("cat:Blueprints");
                ClickText("Stone Keep");
                Assert.True(OnScreen("Stone Keep needs Age III – Swamp materials"));
                ClickText("Test Hall");
                Click("cat:Blueprints");
                ClickAt(G(0f, 0f));
                Assert.True(OnScreen("Test Hall  ·  simplified to Age I materials"));
                Assert.True(OnScreen("Test Hall: construction site set up"));
                // Wood falls by exactly the blueprint's own computed cost.
                Assert.Equal(50 - Imports.All.Single(i => i.Name == "Test Hall").Cost, Economy.Count("Wood"));
                int group = HouseGen.Sites.Last().Group;
                Program.Run("key Escape");
                Program.Run("wait 2");
                // After two seconds the group's pieces are listed by prefab name and sorted.
                // darkwood_roof has become wood_roof, while the floors and the wall stay as drawn.
                Assert.Equal("wood_floor wood_floor wood_roof woodwall",
                    string.Join(" ", Pieces(z => z.GetInt("anno_grp", 0) == group).Select(v => Util.PrefabName(v.gameObject)).OrderBy(n => n)));
            }
            finally
            {
                File.Delete(hall);
                File.Delete(keep);
                Imports.Reload();
                Close();
            }
        }

        [Fact]
        public void ARoadIsLaidBetweenTwoClicksOnceItsWoodIsThere()
        {
            Open(G(0f, 0f), 5);
            try
            {
                Click("cat:Roads");
                Click("road:0");
                ClickAt(G(0f, -10f));
                ClickAt(G(0f, 10f));
                // With 5 wood held the road is 6 short, so it costs 11. After 10 more the store
                // holds 15, and 15 − 11 leaves the 4 asserted below.
                Assert.True(OnScreen("Missing: 6 Wood"));
                Assert.False(Roads.IsRoadCell(G(0f, 0f)));
                Economy.Add("Wood", 10);
                // Clicking the same end again retries the road that was refused.
                ClickAt(G(0f, 10f));
                Assert.All(Roads.Route(G(0f, -10f), G(0f, 10f)), p => Assert.True(Roads.IsRoadCell(p)));
                Assert.Equal(4, Economy.Count("Wood"));
            }
            finally { Close(); }
        }

        [Fact]
        public void APalisadeIsSetPieceByPieceAlongTheLine()
        {
            Open(G(0f, 0f), 10);
            try
            {
                Click("cat:Military");
                Click("wall:0");
                ClickAt(G(-5f, 0f));
                ClickAt(G(5f, 0f));
                // 10 held plus 10 missing makes the wall cost 20. After 20 more the store holds
                // 30, and 10 remain.
                Assert.True(OnScreen("Missing: 10 Wood"));
                Economy.Add("Wood", 20);
                ClickAt(G(5f, 0f));
                Assert.Equal(10, Economy.Count("Wood"));
                // The 10 m line is set as 5 posts of wall type 1, all within 8 m of At.
                Assert.Equal(5, Pieces(z => z.GetInt("anno_wall", 0) == 1 && Flat(z.GetPosition()) < 8f).Count());
            }
            finally { Close(); }
        }

        [Fact]
        public void DemolishingRefundsHalfTheCostAndRemovesRoadTiles()
        {
            var hut = Build(BType.Huette, G(0f, 0f));
            var other = Build(BType.Huette, G(16f, 0f));
            Open(G(0f, 0f), 0);
            // A short palisade and a road are laid directly, without cost, so that demolishing
            // them can be checked from an empty store.
            Walls.Build(Walls.All[0], Walls.Line(Walls.All[0], G(-4f, -10f), G(-2f, -10f)));
            Roads.Build(Roads.All[0], Roads.Route(G(6f, -10f), G(8f, -10f)));
            try
            {
                Click("btn:demolish");
                Select(hut);
                Assert.True(OnScreen("Hut demolished ("));
                Assert.False(hut.Valid);
                // The hut's half refund is 5 wood.
                Assert.Equal(5, Economy.Count("Wood"));
                ClickAt(G(-3f, -10f) + Vector3.up);
                // The palisade laid from x −4 to −2 is hit at its middle and refunds 2 more, 5 →
                // 7.
                Assert.Equal(7, Economy.Count("Wood"));
                // The Viking waits on the cell nearest the settlement's middle; the other one goes.
                ClickAt(G(8f, -10f));
                // Only the clicked road cell is gone.
                Assert.False(Roads.IsRoadCell(G(8f, -10f)));
                Program.Run("key Escape");
                // Delete with a selection takes the selected buildings down.
                Select(other);
                Program.Run("key Delete");
                Assert.True(OnScreen("1 buildings demolished"));
                Assert.False(other.Valid);
            }
            finally { Close(); }
        }

        [Fact]
        public void ClicksAndBoxesSelectBuildingsResourcesAndSoldiers()
        {
            // The huts stand above the panel that the first click opens.
            var a = Build(BType.Huette, G(-10f, 25f));
            var b = Build(BType.Huette, G(10f, 25f));
            var barracks = Build(BType.Kaserne, G(0f, 0f));
            Open(G(0f, 0f), 0);
            try
            {
                DevTools.FreeBuild = true;
                Military.Train(barracks);
                // FreeBuild is on only for the training call, so the soldier costs nothing and
                // later clicks are charged normally.
                DevTools.FreeBuild = false;
                // Sixteen seconds give the trained soldier time to appear, since Soldier.All must
                // hold exactly one below.
                Program.Run("wait 16");
                Select(a);
                Assert.True(OnScreen("Residence  ·  Thralls"));
                Program.Run("down LeftShift");
                Select(b);
                // Holding LeftShift adds the second hut to the selection instead of replacing it.
                Program.Run("up LeftShift");
                Assert.True(OnScreen("2 buildings"));
                // A right click on empty ground clears the selection.
                ClickAt(G(0f, -5f), "rclick");
                Assert.False(OnScreen("Selection"));
                DragAround(a.transform.position, b.transform.position);
                Assert.True(OnScreen(" objects, 2 buildings selected"));
                Program.Run("key Escape");
                var soldier = Assert.Single(Soldier.All);
                DragAround(soldier.transform.position);
                Assert.True(OnScreen("1 soldiers selected  ·  right click to give orders"));
                Assert.True(OnScreen("Spearmen"));
            }
            finally { Close(); }
        }

        [Fact]
        public void TheBuildingPanelShowsAWorkplaceAndReplacesItsWorker()
        {
            var wc = Build(BType.Holzfaeller, G(0f, 0f));
            var hut = Build(BType.Huette, G(0f, 16f));
            Open(G(0f, 0f), 0);
            try
            {
                Select(wc);
                Assert.True(OnScreen("Raw Materials  ·  Thrall workforce  ·  Level 1 / 3"));
                // Without a worker there is nobody to replace.
                ClickText("Replace worker");
                Assert.False(OnScreen("A new worker is on the way"));
                // Two residents give the hut a settler who takes the woodcutter job within the 8 s
                // wait.
                hut.Residents = 2;
                Program.Run("wait 8");
                var worker = Settler.All.Single(s => s.HutBid == wc.Bid && s.Job == Job.Holz);
                ClickText("Replace worker");
                Assert.True(OnScreen("A new worker is on the way"));
                // Unity's == reports a destroyed object as null, so this checks that the old
                // worker was removed.
                Assert.True(worker == null);
            }
            finally { Close(); }
        }

        [Fact]
        public void FullHousesWithTheirNeedsMetAreUpgradedOneOrAllAtOnce()
        {
            var a = Build(BType.Huette, G(-8f, 0f));
            var b = Build(BType.Huette, G(8f, 0f));
            Open(G(0f, 0f), 60);
            Economy.Add("Stone", 20);
            Ages.Override = 1;
            DevTools.Sated = true;
            try
            {
                // The need tick and two frames let the huts' needs be evaluated before the upgrade
                // is tried.
                Colony.ForceNeedTick();
                Program.Run("frames 2");
                a.Residents = b.Residents = 4;
                Select(a);
                Click("btn:upgrade");
                Assert.True(OnScreen("Hut is being upgraded to House"));
                // The upgrade to House takes 30 of the 60 wood.
                Assert.Equal(30, Economy.Count("Wood"));
                HouseGen.FinishAll();
                var house = AnnoBuilding.All.Single(x => x.Type == BType.Haus);
                Colony.ForceNeedTick();
                Program.Run("frames 2");
                // A full house whose needs are met but whose next tier is still locked is not ready.
                house.Residents = 6;
                b.Residents = 4;
                DragAround(house.transform.position, b.transform.position);
                // Only the full hut counts as ready; the house is full, but its next tier is
                // locked, so the panel offers 1 of 2.
                Assert.True(OnScreen("Upgrade 1 of 2 houses"));
                Click("btn:upgradeall");
                Assert.True(OnScreen("1 house is being upgraded"));
                HouseGen.FinishAll();
                Assert.Equal(2, AnnoBuilding.All.Count(x => x.Type == BType.Haus));
                // The two hut upgrades together used all 20 stone added at the start.
                Assert.Equal(0, Economy.Count("Stone"));
            }
            finally
            {
                Ages.Override = -1;
                DevTools.Sated = false;
                Close();
            }
        }

        [Fact]
        public void AWorkplaceGoesUpALevelOnceItsAgeIsReached()
        {
            var wc = Build(BType.Holzfaeller, G(0f, 0f));
            Open(G(0f, 0f), 20);
            try
            {
                Select(wc);
                Click("btn:upgrade");
                // Before its age is reached, the first upgrade click leaves the woodcutter at
                // level 1.
                Assert.Equal(1, Levels.Of(wc));
                Ages.Override = 1;
                Program.Run("frames 2");
                Click("btn:upgrade");
                Assert.True(OnScreen("Woodcutter is being upgraded to level 2"));
                Assert.Equal(2, Levels.Of(wc));
                // Level 2 uses all 20 wood.
                Assert.Equal(0, Economy.Count("Wood"));
            }
            finally
            {
                Ages.Override = -1;
                Close();
            }
        }

        [Fact]
        public void ALaterAgesBuildingIsRestyledAndARuinRebuilt()
        {
            // Building with the override at 4 gives the hut the age-IV style; the override is
            // reset before anything else is built.
            Ages.Override = 4;
            var hut = Build(BType.Huette, G(-8f, 0f));
            Ages.Override = -1;
            var wc = Build(BType.Holzfaeller, G(10f, 0f));
            Ruins.Ruin(wc.NV.GetZDO(), "raiders");
            Open(G(0f, 0f), 0);
            try
            {
                Assert.Equal(4, Ages.BuildingAge(hut));
                Select(hut);
                ClickText("Restyle");
                Assert.True(OnScreen("Hut is rebuilt in Age I – Meadows style"));
                HouseGen.FinishAll();
                Assert.Equal(0, Ages.BuildingAge(AnnoBuilding.All.Single(x => x.Type == BType.Huette)));

                // A ruin is rebuilt for half its cost, and not without it.
                Select(wc);
                Click("btn:rebuild");
                // With an empty store the rebuild is refused and the building stays a ruin.
                Assert.True(Ruins.Is(wc));
                Economy.Add("Wood", 5);
                Click("btn:rebuild");
                Assert.True(OnScreen("Woodcutter is being rebuilt"));
                // The 5 wood added are spent exactly.
                Assert.Equal(0, Economy.Count("Wood"));
                HouseGen.FinishAll();
                Assert.False(Ruins.Is(AnnoBuilding.All.Single(x => x.Type == BType.Holzfaeller)));
            }
            finally { Close(); }
        }

        [Fact]
        public void AnAreaIsCopiedWithItsRoadsBetweenTwoCorners()
        {
            var hut = Build(BType.Huette, G(0f, 0f));
            Roads.Build(Roads.All[0], Roads.Route(G(-6f, -8f), G(6f, -8f)));
            Open(G(0f, 0f), 30);
            try
            {
                Click("btn:copy");
                ClickAt(G(20f, -10f));
                ClickAt(G(24f, -6f));
                // Two corners around empty ground copy nothing.
                Assert.True(OnScreen("Nothing in this area"));
                ClickAt(G(-8f, -10f));
                ClickAt(G(8f, 8f));
                // These corners enclose the hut and the 7 road cells between x −6 and 6.
                Assert.True(OnScreen("Copied Hut + 7 road tiles  ·  click to place, R rotate"));
                ClickAt(G(22f, 0f));
                Assert.True(OnScreen("Hut + 7 road tiles: construction started"));
                // Placing the copy charges 17 of the 30 wood.
                Assert.Equal(13, Economy.Count("Wood"));
                // Road cells keep x and z, with z in their y, so this counts the copied cells 15
                // to 30 m east of At and within 12 m of its z.
                Assert.Equal(7, Roads.AllCells().Count(c => c.x > At.x + 15f && c.x < At.x + 30f && Mathf.Abs(c.y - At.z) < 12f));
            }
            finally { Close(); }
        }

        [Fact]
        public void VMovesABuildingForFreeAlsoOntoItsOwnOldSpot()
        {
            var hut = Build(BType.Huette, G(0f, 0f));
            var from = hut.transform.position;
            int bid = hut.Bid;
            hut.Residents = 3;
            Open(G(0f, 0f), 0);
            try
            {
                Hover(hut);
                Program.Run("key V");
                Assert.True(OnScreen("Move: pick a new spot"));
                ClickAt(G(4f, 0f));
                Assert.True(OnScreen("Hut is moving"));
                HouseGen.FinishAll();
                // Moving replaces the building object, so the old one is no longer valid, while
                // the new one keeps its Bid and residents.
                Assert.False(hut.Valid);
                var moved = AnnoBuilding.All.Single(b => b.Type == BType.Huette);
                Assert.Equal(bid, moved.Bid);
                Assert.Equal(3, moved.Residents);
                // The new spot is 4 m east, to one decimal place. The store held no wood, so the
                // move was free.
                Assert.Equal(4f, moved.transform.position.x - from.x, 1);
            }
            finally { Close(); }
        }

        [Fact]
        public void CCopiesABuildingToPlaceAgainAndToKeepAsALayout()
        {
            var hut = Build(BType.Huette, G(0f, 0f));
            Open(G(0f, 0f), 20);
            string file = null;
            try
            {
                Hover(hut);
                Program.Run("key C");
                Assert.True(OnScreen("Copied Hut  ·  click to place, R rotate"));
                ClickAt(hut.transform.position);
                // The original's own spot is refused as occupied.
                Assert.True(OnScreen("Space occupied – 1 building doesn't fit here"));
                ClickAt(G(15f, 0f));
                Assert.True(OnScreen("Hut: construction started"));
                // The placed copy charges 10 of the 20 wood.
                Assert.Equal(10, Economy.Count("Wood"));
                ClickText("Save as layout");
                var layout = Layouts.All.Last();
                file = layout.Path;
                Assert.True(OnScreen("Saved as \"" + layout.Name + "\" – find it under Blueprints"));
                Program.Run("key Escape");

                Click("cat:Blueprints");
                ClickText(layout.Name);
                Assert.True(OnScreen(layout.Name + "  ·  click to place, R rotate"));
                Click("cat:Blueprints");
                ClickAt(G(-15f, 0f));
                // Placing the layout spends the last 10.
                Assert.Equal(0, Economy.Count("Wood"));
                ClickAt(G(0f, -15f));
                // With the store empty, a third hut is refused.
                Assert.True(OnScreen("Missing: 10 Wood"));
                HouseGen.FinishAll();
                // The original, the copy and the layout's hut make three.
                Assert.Equal(3, AnnoBuilding.All.Count(b => b.Type == BType.Huette));
            }
            finally
            {
                // The file exists only once a layout was saved; reloading afterwards drops it from
                // Layouts.
                if (file != null) File.Delete(file);
                Layouts.Reload();
                Close();
            }
        }
    }
}
