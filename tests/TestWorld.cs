using System.IO;
using System.Linq;
using UnityEngine;
using ValheimAnnoExample;

namespace ValheimAnno.Tests
{
    /// <summary>One world for the whole test run, started through the example host's own start.</summary>
    public static class TestWorld
    {
        static bool started;

        public static void Start()
        {
            if (started) return;
            started = true;
            Host.Start(Path.Combine(Path.GetTempPath(), "anno-tests-" + Path.GetRandomFileName()));
            // No random fire, festival or raid strikes while the tests run; tests of them start them.
            Plugin.EventsOn.Value = false;
            DevTools.NoRaids = true;
        }

        /// <summary>Turns the city view on or off with its key.</summary>
        public static void CityView(bool on)
        {
            if (AnnoMode.Active != on) Program.Run("key F7");
            Program.Run("frames 2");
        }

        /// <summary>Clicks the middle of a control the city view named (GUI space, y down, at scale 1).</summary>
        public static void Click(string name)
        {
            var c = AnnoMode.Named[name].center;
            Program.Run($"click {c.x} {Screen.height - c.y}");
        }

        /// <summary>Clicks where a point of the world shows on the screen.</summary>
        public static void ClickAt(Vector3 p, string command = "click")
        {
            var s = Camera.main.WorldToScreenPoint(p);
            Program.Run($"mouse {s.x} {s.y}");
            Program.Run("frames 3");
            Program.Run($"{command} {s.x} {s.y}");
        }

        /// <summary>Builds a building through the city view's own build call, at once, on free ground near a point.</summary>
        public static AnnoBuilding Build(BType type, Vector3 near)
        {
            DevTools.InstantBuild = true;
            try
            {
                for (float x = 0f; x < 120f; x += 12f)
                {
                    if (!AnnoMode.Instance.RemoteBuild(type, near + new Vector3(x, 0f, 0f), 0f).StartsWith("building")) continue;
                    return AnnoBuilding.All.Last(b => b.Type == type);
                }
                return null;
            }
            finally { DevTools.InstantBuild = false; }
        }

        /// <summary>Takes buildings down again, without refund.</summary>
        public static void Remove(params AnnoBuilding[] buildings)
        {
            foreach (var b in buildings) if (b != null) HouseGen.Demolish(b.gameObject, false);
        }

        public static bool OnScreen(string text) => GUI.Drawn.Any(d => d.Text.Contains(text));

        /// <summary>Clicks the middle of a text the last frame drew, such as a button without a name.</summary>
        public static void ClickText(string text)
        {
            var c = GUI.Drawn.Last(d => d.Text.Trim() == text).Rect.center;
            Program.Run($"click {c.x} {c.y}");
        }

        /// <summary>Turns the city view on, with no tray open, centred on a point.</summary>
        public static void Look(Vector3 p)
        {
            CityView(true);
            AnnoMode.Instance.RemoteTab("none");
            AnnoMode.RemoteCamera(p, 40f, float.NaN);
            Program.Run("frames 5");
        }

        /// <summary>Opens a building's panel in the city view (a click on it may hit the Viking standing in front).</summary>
        public static void Select(AnnoBuilding b)
        {
            Look(b.transform.position);
            AnnoMode.Instance.RemoteSelect(b);
            Program.Run("wait 3");
        }

        /// <summary>A hit of blunt damage, dealt by a character or by nobody.</summary>
        public static HitData Hit(float blunt, Character by = null)
        {
            var h = new HitData();
            h.m_damage.m_blunt = blunt;
            h.SetAttacker(by);
            return h;
        }

        /// <summary>Unloads a networked object and loads it again from its ZDO, as its zone does.</summary>
        public static GameObject Reload(GameObject go)
        {
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            Object.Destroy(go);
            return ZNetScene.instance.CreateObject(zdo);
        }
    }
}

namespace ValheimAnno.Tests
{
    /// <summary>Runs the test classes in the order of their names, so the shared world sees the same run each time.</summary>
    public class ByName : Xunit.ITestCollectionOrderer
    {
        public System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(
            System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, System.StringComparer.Ordinal);
    }
}
