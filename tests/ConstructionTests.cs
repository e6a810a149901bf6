/*
 * Checks how building layouts are stored and rebuilt: a clipboard layout saved and loaded back, a
 * blueprint captured from placed pieces, generated house plans staying within their extents, and
 * the coastal site search for a harbour. The constructor points the config path at a fresh
 * temporary folder, so saved layouts and captured blueprints from one test never meet another's.
 * PieceAt makes bare game objects with a Piece component, and these are destroyed in finally so
 * later scans do not find them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using ValheimAnno;
using Xunit;

namespace ValheimAnno.Tests
{
    public class ConstructionTests
    {
        public ConstructionTests()
        {
            TestWorld.Start();
            // A random folder per instance makes Layouts.All start empty, which the single-entry
            // assertion below relies on.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "anno-construction-" + Path.GetRandomFileName());
        }

        [Fact]
        public void ALayoutWrittenBySaveLayoutLoadsBackTheSame()
        {
            var plan = new Blueprint { Type = BType.Lager, HalfW = 3.5f, HalfD = 2.25f };
            plan.Parts.Add(new BPPart { Prefab = "wood_floor", Pos = new Vector3(1.5f, 0f, -0.75f), Rot = Quaternion.Euler(0f, 90f, 0f), Tag = (int)BType.Lager });
            // A rotation given as raw quaternion components checks that values not built from
            // Euler angles also survive the round trip.
            plan.Parts.Add(new BPPart { Prefab = "woodwall", Pos = new Vector3(-3.5f, 0.25f, 2.25f), Rot = new Quaternion(0f, 0.3826834f, 0f, 0.9238795f) });
            var clip = new AnnoMode.Clip { Name = "x" };
            clip.Items.Add(new AnnoMode.ClipItem { Def = Defs.Get(BType.Lager), Plan = plan, Off = new Vector3(4f, 0f, -6f), Yaw = 90f });
            clip.Roads.Add(new KeyValuePair<Vector2Int, int>(new Vector2Int(-2, 3), 1));

            // SaveLayout is private and belongs to an instance, so it is called through reflection
            // on an AnnoMode made without running its constructor; its fields hold default values
            // while SaveLayout runs.
            typeof(AnnoMode).GetMethod("SaveLayout", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(RuntimeHelpers.GetUninitializedObject(typeof(AnnoMode)), new object[] { clip });

            Layouts.Entry entry = Assert.Single(Layouts.All);
            Assert.Equal(1, entry.Buildings);
            Assert.Equal(1, entry.Roads);
            AnnoMode.Clip back = Layouts.Load(entry);
            AnnoMode.ClipItem it = Assert.Single(back.Items);
            Assert.Equal(BType.Lager, it.Def.Type);
            Assert.Equal(new Vector3(4f, 0f, -6f), it.Off);
            Assert.Equal(90f, it.Yaw);
            Assert.Equal(3.5f, it.Plan.HalfW);
            Assert.Equal(2.25f, it.Plan.HalfD);
            // Parts are compared as tuples in order, so loading must keep their sequence as well
            // as their values.
            Assert.Equal(plan.Parts.Select(p => (p.Prefab, p.Pos, p.Rot, p.Tag)), it.Plan.Parts.Select(p => (p.Prefab, p.Pos, p.Rot, p.Tag)));
            Assert.Equal(clip.Roads, back.Roads);
        }

        [Fact]
        public void ACapturedBlueprintReloads()
        {
            var at = new Vector3(7000f, 40f, 7000f);
            GameObject floor = PieceAt("wood_floor", at + new Vector3(2f, 0f, 0f), Quaternion.identity);
            // The "(Clone)" suffix on this name is expected to be dropped, since the plan below
            // lists plain "woodwall".
            GameObject wall = PieceAt("woodwall(Clone)", at + new Vector3(-2f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f));
            // The door lies 30 units from the centre, outside the 10-unit capture radius, so only
            // two piece lines are written.
            GameObject far = PieceAt("wood_door", at + new Vector3(30f, 0f, 0f), Quaternion.identity);
            try
            {
                Assert.NotNull(Imports.Capture(at, 10f, "Test Hut"));
                Imports.Reload();
                ImportedBP imp = Imports.ByStem("Test Hut");
                Assert.Equal("Test Hut", imp.Name);
                Assert.Equal(2, imp.PieceLines);
                Blueprint plan = Imports.FreePlan(imp);
                Assert.Equal(new[] { "wood_floor", "woodwall" }, plan.Parts.Select(p => p.Prefab).OrderBy(n => n));
                BPPart w = plan.Parts.Single(p => p.Prefab == "woodwall");
                // The pieces come back around the middle of their footprint, the lowest at 0.
                Assert.Equal(new Vector3(-2f, 1f, 0f), w.Pos);
                Assert.Equal(90f, w.Yaw, 2);
                // Floor and wall sit 2 units to either side of the capture point, so the
                // footprint's middle is the point itself and the half width is 2.
                Assert.Equal(2f, plan.HalfW);
            }
            finally
            {
                Object.Destroy(floor);
                Object.Destroy(wall);
                Object.Destroy(far);
            }
        }

        [Theory]
        [InlineData(BType.Huette)]
        [InlineData(BType.Langhaus)]
        [InlineData(BType.Lager)]
        [InlineData(BType.Holzfaeller)]
        public void AGeneratedPlanStaysInsideItsHalfExtents(BType t)
        {
            BDef def = Defs.Get(t);
            // Three fixed seeds check the bounds over different random layouts, and each plan must
            // carry exactly one part tagged with its building type.
            foreach (int seed in new[] { 1, 2, 12345 })
            {
                Blueprint bp = HouseGen.Make(def, seed);
                Assert.All(bp.Parts, p => Assert.True(Mathf.Abs(p.Pos.x) <= bp.HalfW && Mathf.Abs(p.Pos.z) <= bp.HalfD, p.Prefab + " at " + p.Pos));
                Assert.Single(bp.Parts, p => p.Tag == (int)t);
            }
        }

        [Fact]
        public void ACoastalSiteWithoutShoreIsRefused()
        {
            BDef def = Defs.Get(BType.Hafen);
            Blueprint plan = HouseGen.Make(def, 1);
            // The world's coast lies east of the spawn point: the first x where the ground dips
            // under the water.
            float x = 0f;
            while (WorldGenerator.instance.GetHeight(x, 0f) > AnnoWorld.Water) x += 1f;
            Vector3 inland = WorldGenerator.instance.GetSpawnPoint();
            // The spawn point is treated as inland; a refused site reports a jetty length of zero
            // and a reason.
            Assert.False(Coast.Find(inland, plan, def, false, out _, out float len, out string why));
            Assert.Equal(0f, len);
            Assert.NotNull(why);
            // Four units back from the water line puts the site on land with the shore to the
            // east, which the yaw of 90 confirms.
            var shore = new Vector3(x - 4f, 0f, 0f);
            shore.y = Util.Ground(shore);
            Assert.True(Coast.Find(shore, plan, def, true, out float yaw, out len, out why), why);
            Assert.Equal(90f, yaw);
            Assert.InRange(len, 0f, Coast.MaxJetty);
        }

        /// <summary>
        /// Makes a bare object with only a Piece component at a given position and rotation, enough
        /// for the capture to see it as a placed piece.
        /// </summary>
        static GameObject PieceAt(string name, Vector3 p, Quaternion r)
        {
            var g = new GameObject(name);
            g.AddComponent<Piece>();
            g.transform.SetPositionAndRotation(p, r);
            return g;
        }

    }
}
