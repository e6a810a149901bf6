// The example host: the part of the game and of BepInEx that starts a world and loads the plug-in, as
// the two do, then runs the frame loop. The plug-in is the program; this is only its host.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ValheimAnnoExample
{
    public static class Host
    {
        /// <summary>Seconds a frame lasts (30 frames a second).</summary>
        public const float FrameTime = 1f / 30f;
        public const string WorldName = "Example";
        public static BaseUnityPlugin Plugin;

        /// <summary>
        /// Loads the plug-in as BepInEx does (config under dataDir), then starts the world as the game
        /// does: the one saved under dataDir/worlds, else a new one; with the local player on land and the
        /// game camera.
        /// </summary>
        public static void Start(string dataDir)
        {
            Paths.ConfigPath = Path.Combine(dataDir, "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            // BepInEx: every BaseUnityPlugin with a BepInPlugin attribute in the plug-in's assembly
            // goes onto the manager object, whose Awake binds the config and applies the patches.
            var manager = new GameObject("BepInEx_Manager");
            foreach (var t in typeof(ValheimAnno.Plugin).Assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && Attribute.IsDefined(t, typeof(BepInPlugin))))
                Plugin = (BaseUnityPlugin)manager.AddComponent(t);

            // The start menu: the saved world is chosen, or a new one is named and chosen.
            World.m_saveFolder = Path.Combine(dataDir, "worlds");
            var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            if (File.Exists(new World(WorldName, 0).GetDBPath())) menu.m_selectedWorld = WorldName;
            else
            {
                menu.m_newWorldName.text = WorldName;
                menu.OnNewWorldDone();
            }
            var world = new World(menu.m_selectedWorld, 12345);
            // The engine's random numbers start from the world's seed, so a script plays the same way each run.
            UnityEngine.Random.InitState(world.m_seed);
            UnityEngine.Object.Destroy(menu.gameObject);

            // The game scene: the world's generator, the network scene with its prefabs, the zones,
            // and the game, which makes its HUD and camera and spawns the local player. The server
            // loads the saved world in its first frame.
            WorldGenerator.Initialize(world);
            ZNet.m_world = world;
            var scene = new GameObject("_NetScene");
            scene.AddComponent<ObjectDB>();
            scene.AddComponent<ZNet>();
            scene.AddComponent<ZNetScene>();
            scene.AddComponent<ZoneSystem>();
            var game = scene.AddComponent<Game>();
            Frames(1);
            var spawn = WorldGenerator.instance.GetSpawnPoint();
            WorldGenerator.Populate(spawn);
            game.SpawnPlayer(spawn);
            Frames(1);
        }

        /// <summary>Quits as the game does: every behaviour hears OnApplicationQuit, and the game leaves and saves the world.</summary>
        public static void Quit() => Engine.SendAll("OnApplicationQuit");

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.Frame(FrameTime);
        }
    }
}
