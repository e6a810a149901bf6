/*
 * Starts the test world and checks in one run that the plugin loaded with F7 as its toggle key, a
 * config file on disk, the patch message in its log and no failure message. It then checks that
 * one F7 press turns on the city view with its age label and a second press turns both off.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using ValheimAnnoExample;
using Xunit;

namespace ValheimAnno.Tests
{
    public class StartTests
    {
        /// <summary>
        /// xUnit creates a fresh instance for every fact, so TestWorld.Start runs before each test.
        /// </summary>
        public StartTests() => TestWorld.Start();

        [Fact]
        public void ThePluginLoadsTheWorldStartsAndF7TogglesTheCityView()
        {
            Assert.NotNull(Plugin.I);
            Assert.Equal(Key.F7, Plugin.ToggleKey.Value);
            Assert.True(File.Exists(Plugin.I.Config.ConfigFilePath));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Siedler-KI gepatcht"));
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("Nicht gefunden") || l.Contains("Patch fehlgeschlagen"));
            Assert.True(AnnoWorld.Loaded);
            Assert.True(Player.m_localPlayer.transform.position.y > AnnoWorld.Water);

            Program.Run("key F7");
            Program.Run("wait 1");
            Assert.True(AnnoMode.Active);
            Assert.Contains(GUI.Drawn, d => d.Text.StartsWith("City view"));
            Assert.Contains(GUI.Drawn, d => d.Text.StartsWith("Age I"));

            // The second toggle is checked after two frames, so the age label must be gone from
            // GUI.Drawn by then.
            Program.Run("key F7");
            Program.Run("frames 2");
            Assert.False(AnnoMode.Active);
            Assert.DoesNotContain(GUI.Drawn, d => d.Text.StartsWith("Age I"));
        }
    }
}
