using UnityEngine;
using ValheimAnno;
using ValheimAnnoExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ValheimAnno.Tests.ByName", "ValheimAnno.Tests")]

namespace ValheimAnno.Tests
{
    public class CineTests
    {
        public CineTests() => TestWorld.Start();

        /// <summary>The flight as another plug-in or a console starts it, through the example's call command.</summary>
        [Fact]
        public void PlayFliesTheGameCameraAlongTheKeys()
        {
            var cam = GameCamera.instance.transform;
            Program.Run("call Cine.Clear");
            Program.Run("call Cine.Add 0 0 0 10 0 10 0 40");
            Program.Run("call Cine.Add 2 20 0 10 20 10 0 60");
            // Heights are above the ground.
            Assert.Equal(Util.Ground(new Vector3(0f, 0f, 0f)) + 10f, Cine.Keys[0].Pos.y, 3);
            Program.Run("call Cine.Play false");
            Assert.True(Cine.Playing);
            Assert.True((cam.position - Cine.Keys[0].Pos).magnitude < 0.5f);
            Program.Run("wait 1");
            Assert.True(cam.position.x > 5f && cam.position.x < 15f);

            // At the end the camera stays on the last key, looking at its point, until the flight is cleared.
            Program.Run("wait 1.5");
            Assert.False(Cine.Playing);
            Assert.True((cam.position - Cine.Keys[1].Pos).magnitude < 0.01f);
            Assert.True((cam.forward - (Cine.Keys[1].Look - Cine.Keys[1].Pos).normalized).magnitude < 0.01f);
            Assert.Equal(60f, cam.GetComponent<Camera>().fieldOfView, 2);
            Assert.True(cam.GetComponent<Camera>().farClipPlane >= 900f);
            Program.Run("call Cine.Clear");
            Assert.False(Cine.Active);
        }

        [Fact]
        public void FewerThanTwoKeysChangeNothing()
        {
            Program.Run("call Cine.Clear");
            Program.Run("call Cine.Add 0 5 5 10 0 0 0 40");
            Program.Run("call Cine.Play true");
            Assert.False(Cine.Active);
        }
    }
}
