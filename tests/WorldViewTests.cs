/*
 * Tests world-level features: fog of war, whose revealed land sits in the world data and blocks
 * building outside it; flattening, which squeezes heights in listed worlds; and adding a new
 * world's name to the list of flat worlds.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimAnno;
using Xunit;

namespace ValheimAnno.Tests
{
    public class WorldViewTests
    {
        public WorldViewTests() => TestWorld.Start();

        [Fact]
        public void RevealedLandIsExploredAndTheFogBlocksBuilding()
        {
            Plugin.FogOn.Value = true;
            AnnoWorld.Data = new WorldData();
            var p = new Vector3(1000f, 0f, -2000f);
            Assert.False(Fog.AreaExplored(p, 10f));

            // A reveal of radius 48 covers a 10-radius area at p but not one 200 away or one of
            // radius 80.
            Fog.Reveal(p, 48f);
            Assert.True(Fog.AreaExplored(p, 10f));
            Assert.False(Fog.AreaExplored(p + new Vector3(200f, 0f, 0f), 10f));
            // A plan reaching out of the revealed circle is refused too.
            Assert.False(Fog.AreaExplored(p, 80f));

            // The explored land lives in the world's data.
            AnnoWorld.Data = new WorldData { Explored = new List<int>(AnnoWorld.Data.Explored) };
            Assert.True(Fog.AreaExplored(p, 10f));
            AnnoWorld.Data = new WorldData();
            Assert.False(Fog.AreaExplored(p, 10f));
            // With the fog off every area counts as explored, even with empty world data.
            Plugin.FogOn.Value = false;
            Assert.True(Fog.AreaExplored(p, 10f));
            Plugin.FogOn.Value = true;
        }

        [Fact]
        public void AFlatWorldIsSqueezedBelowFlachBisAndKeptAbove()
        {
            string world = Flat.WorldName;
            Plugin.FlatAll.Value = false;
            Plugin.FlatFactor.Value = 0.01f;
            Plugin.FlatRange.Value = 70f;
            float w = AnnoWorld.Water;

            // A world name not in the list leaves flattening off, so heights pass through
            // unchanged.
            Flat.OnWorld("Heimstadt");
            Assert.False(Flat.Active);
            Assert.Equal(w + 50f, Flat.Apply(w + 50f));

            Flat.OnWorld("Mein Flachland");
            Assert.True(Flat.Active);
            Assert.Equal("Mein Flachland", Flat.WorldName);
            // With factor 0.01 and range 70, heights 50 and 70 above water map to 2.48 and 2.68
            // above it.
            Assert.Equal(w + 2.48f, Flat.Apply(w + 50f), 3);
            Assert.Equal(w + 2.68f, Flat.Apply(w + 70f), 3);
            // One above water and all heights below water stay as they are.
            Assert.Equal(w + 1f, Flat.Apply(w + 1f));
            // Above FlachBis the mountains keep their height over the squeezed land.
            Assert.Equal(50f, Flat.Apply(w + 170f) - Flat.Apply(w + 120f), 3);
            Assert.Equal(w - 10f, Flat.Apply(w - 10f));
            Flat.OnWorld(world);
        }

        [Fact]
        public void ANewWorldsNameIsAddedToFlacheWeltenOnce()
        {
            string world = Flat.WorldName, worlds = Plugin.FlatWorlds.Value;
            Plugin.FlatAll.Value = false;
            Plugin.FlatNewWorlds.Value = true;
            Plugin.FlatWorlds.Value = "Vanaheim";
            var menu = new GameObject("menu").AddComponent<FejdStartup>();
            // The name field and the done handler are reached by reflection; the handler gets one
            // null argument per parameter.
            object input = AccessTools.Field(typeof(FejdStartup), "m_newWorldName").GetValue(menu);
            input.GetType().GetProperty("text").SetValue(input, "Asgard");
            var done = AccessTools.Method(typeof(FejdStartup), "OnNewWorldDone");
            done.Invoke(menu, new object[done.GetParameters().Length]);
            // The second call checks that a name already in the list is not added again.
            done.Invoke(menu, new object[done.GetParameters().Length]);

            Assert.Equal("Vanaheim,Asgard", Plugin.FlatWorlds.Value);
            // The lowercase name still turns flattening on, so the check ignores case.
            Flat.OnWorld("asgard");
            Assert.True(Flat.Active);
            Plugin.FlatWorlds.Value = worlds;
            Flat.OnWorld(world);
            Object.Destroy(menu.gameObject);
        }
    }
}
