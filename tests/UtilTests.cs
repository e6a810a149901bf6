/*
 * Tests Util helpers against the test world: ground height lookup with and without the zone
 * system, prefab names cut from clone names, shortened transform paths, and claiming network views
 * whose owner is no longer connected.
 */
using UnityEngine;
using ValheimAnno;
using Xunit;

namespace ValheimAnno.Tests
{
    public class UtilTests
    {
        public UtilTests() => TestWorld.Start();

        [Fact]
        public void GroundFallsBackToARayWithoutTheZoneSystem()
        {
            var zones = ZoneSystem.instance;
            var p = new Vector3(5000f, 7f, 5000f);
            // The box is 2 high at y 99, so its top is at 100; on the piece layer a downward ray
            // can hit it.
            var roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
            roof.transform.position = new Vector3(5000f, 99f, 5000f);
            roof.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
            try
            {
                // With the zone system present the roof is not reported as ground, so the result
                // is not 100.
                Assert.NotEqual(100f, Util.Ground(p), 3);
                ZoneSystem.instance = null;
                // Without the zone system the ray lands on the roof top, 100 within 3 decimals.
                Assert.Equal(100f, Util.Ground(p), 3);
                // On the UI layer the ray misses the roof and the height comes from WorldGenerator
                // instead.
                roof.layer = LayerMask.NameToLayer("UI");
                Assert.Equal(WorldGenerator.instance.GetHeight(p.x, p.z), Util.Ground(p), 1);
            }
            finally
            {
                ZoneSystem.instance = zones;
                Object.Destroy(roof);
            }
        }

        [Fact]
        public void PrefabNameCutsTheCloneSuffixButNotALeadingBracket()
        {
            Assert.Equal("Beech1", Util.PrefabName(new GameObject("Beech1(Clone)")));
            Assert.Equal("piece_wall", Util.PrefabName(new GameObject("piece_wall (1)")));
            // "(Clone)" counts as a suffix only at the end, so a name that starts with it stays
            // whole.
            Assert.Equal("(Clone)x", Util.PrefabName(new GameObject("(Clone)x")));
        }

        [Fact]
        public void PathKeepsTheLast87CharactersOfALongPath()
        {
            var root = new GameObject("root").transform;
            var leaf = new GameObject("leaf").transform;
            leaf.parent = root;
            Assert.Equal("root/leaf", Util.Path(leaf));

            var deep = new GameObject(new string('x', 100)).transform;
            deep.parent = leaf;
            string path = Util.Path(deep);
            // A 100-character leaf name gives a path longer than the limit, so only "..." plus the
            // last 87 characters, 90 in all, remain.
            Assert.Equal(90, path.Length);
            Assert.Equal("..." + new string('x', 87), path);
            Object.Destroy(root.gameObject);
        }

        [Fact]
        public void OwnIfOrphanClaimsOnlyViewsWhoseOwnerLeft()
        {
            Assert.False(Util.OwnIfOrphan(null));
            var net = new GameObject("net").AddComponent<ZNet>();
            var nv = new GameObject("piece").AddComponent<ZNetView>();
            // A fresh view with no live owner is claimed.
            Assert.True(Util.OwnIfOrphan(nv));

            net.m_peers.Add(new ZNetPeer { m_uid = 42 });
            nv.GetZDO().SetOwner(42);
            // Owner 42 is among the connected peers, so the view stays with 42 and is not claimed.
            Assert.False(Util.OwnIfOrphan(nv));
            Assert.False(nv.IsOwner());

            net.m_peers.Clear();
            // Once peer 42 is gone, the view is claimed and its owner becomes this session's ID.
            Assert.True(Util.OwnIfOrphan(nv));
            Assert.Equal(ZDOMan.GetSessionID(), nv.GetZDO().GetOwner());
            ZNet.instance = null;
            Object.Destroy(net.gameObject);
            // The test's ZNet is dropped and ZNet.instance is pointed back at the ZNet still in
            // the scene, so later tests see the usual one.
            ZNet.instance = Object.FindObjectsByType<ZNet>(FindObjectsSortMode.None)[0];
            Object.Destroy(nv.gameObject);
        }
    }
}
