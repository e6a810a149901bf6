using UnityEngine;
using ValheimAnno;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ValheimAnno.Tests.ByName", "ValheimAnno.Tests")]

namespace ValheimAnno.Tests
{
    public class CineTests
    {
        public CineTests() => TestWorld.Start();

        class Host : MonoBehaviour { }

        [Fact]
        public void PlayFliesTheCameraAlongTheKeys()
        {
            var host = new GameObject("host").AddComponent<Host>();
            var cam = new GameObject("cam").AddComponent<Camera>();
            Cine.Clear();
            Cine.Add(0f, 0f, 0f, 10f, 0f, 10f, 0f, 40f);
            Cine.Add(2f, 20f, 0f, 10f, 20f, 10f, 0f, 60f);
            host.StartCoroutine(Cine.Play(false));
            Assert.True(Cine.Playing);

            // Heights are above the ground: halfway, the camera is midway between the keys.
            Vector3 mid = (Cine.Keys[0].Pos + Cine.Keys[1].Pos) / 2f, look = (Cine.Keys[0].Look + Cine.Keys[1].Look) / 2f;
            Assert.Equal(Util.Ground(new Vector3(0f, 0f, 0f)) + 10f, Cine.Keys[0].Pos.y, 3);
            Engine.Frame(1f);
            Cine.Apply(cam.transform);
            Assert.True((cam.transform.position - mid).magnitude < 0.01f);
            Assert.True((cam.transform.forward - (look - mid).normalized).magnitude < 0.01f);
            Assert.Equal(50f, cam.fieldOfView, 2);
            Assert.Equal(1000f, cam.farClipPlane);

            Engine.Frame(1.5f);
            Assert.False(Cine.Playing);
            Object.Destroy(host.gameObject);
            Object.Destroy(cam.gameObject);
        }

        [Fact]
        public void FewerThanTwoKeysChangeNothing()
        {
            var host = new GameObject("host").AddComponent<Host>();
            var cam = new GameObject("cam").AddComponent<Camera>();
            Cine.Clear();
            Cine.Add(0f, 5f, 5f, 10f, 0f, 0f, 0f, 40f);
            host.StartCoroutine(Cine.Play(true));
            Assert.False(Cine.Active);
            Cine.Apply(cam.transform);
            Assert.Equal(Vector3.zero, cam.transform.position);
            Assert.Equal(60f, cam.fieldOfView);
            Object.Destroy(host.gameObject);
            Object.Destroy(cam.gameObject);
        }
    }
}
