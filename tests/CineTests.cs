using UnityEngine;
using ValheimAnno;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimAnno.Tests
{
    public class CineTests
    {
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

            Engine.Frame(1f);
            Cine.Apply(cam.transform);
            Assert.True((cam.transform.position - new Vector3(10f, 10f, 0f)).magnitude < 0.01f);
            Assert.True((cam.transform.forward - new Vector3(0f, -1f, 1f).normalized).magnitude < 0.01f);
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
