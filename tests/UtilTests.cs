using UnityEngine;
using ValheimAnno;
using Xunit;

namespace ValheimAnno.Tests
{
    public class UtilTests
    {
        [Fact]
        public void GroundFallsBackToARayAndThenToThePointsHeight()
        {
            var p = new Vector3(3f, 7f, 3f);
            Assert.Equal(7f, Util.Ground(p));

            var roof = new GameObject("roof") { layer = LayerMask.NameToLayer("piece") };
            roof.transform.position = new Vector3(3f, 4f, 3f);
            roof.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
            Assert.Equal(5f, Util.Ground(p), 3);

            roof.layer = LayerMask.NameToLayer("UI");
            Assert.Equal(7f, Util.Ground(p));
            Object.Destroy(roof);
        }

        [Fact]
        public void PrefabNameCutsTheCloneSuffixButNotALeadingBracket()
        {
            Assert.Equal("Beech1", Util.PrefabName(new GameObject("Beech1(Clone)")));
            Assert.Equal("piece_wall", Util.PrefabName(new GameObject("piece_wall (1)")));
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
            Assert.True(Util.OwnIfOrphan(nv));

            net.m_peers.Add(new ZNetPeer { m_uid = 42 });
            nv.GetZDO().SetOwner(42);
            Assert.False(Util.OwnIfOrphan(nv));
            Assert.False(nv.IsOwner());

            net.m_peers.Clear();
            Assert.True(Util.OwnIfOrphan(nv));
            Assert.Equal(ZDOMan.GetSessionID(), nv.GetZDO().GetOwner());
            ZNet.instance = null;
            Object.Destroy(net.gameObject);
            Object.Destroy(nv.gameObject);
        }
    }
}
