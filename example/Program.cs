// The example host's script runner: one command a line (see README), from a file or standard input.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnnoExample
{
    public static class Program
    {
        /// <summary>
        /// Index of the first log line not yet printed; PrintLog moves it forward, so each call
        /// prints only what was logged since the last one.
        /// </summary>
        static int logShown;

        public static int Main(string[] args)
        {
            // The data folder defaults to a fixed folder under the temp directory; "--data dir"
            // replaces it, any other argument is the script path (the last one wins), and with
            // none the script is read from standard input.
            string data = Path.Combine(Path.GetTempPath(), "valheim-anno-example");
            string script = null;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else script = args[i];
            // Standard input is split on '\n' alone; the Trim below strips the '\r' that Windows
            // line endings leave.
            var lines = script != null ? File.ReadAllLines(script) : System.Console.In.ReadToEnd().Split('\n');
            Host.Start(data);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // "quit" only stops reading; Host.Quit and the final log print still run.
                if (!Run(line)) break;
            }
            Host.Quit();
            PrintLog();
            return 0;
        }

        /// <summary>
        /// Invariant culture, so "0.5" is one half whatever the machine's locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Key enum names of the Input System, matched without regard to case: "space" and "Space"
        /// are the same key.
        /// </summary>
        static Key K(string s) => (Key)Enum.Parse(typeof(Key), s, true);

        /// <summary>Runs one command; false on quit.</summary>
        public static bool Run(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Everything after the command word and the one space after it, so "type hello world"
            // types "hello world" with its inner space kept.
            string rest = line.Length > a[0].Length ? line.Substring(a[0].Length + 1) : "";
            switch (a[0].ToLowerInvariant())
            {
                // Every input command ends with at least one frame so the game reads the changed
                // input before the next line runs.
                case "key": InputFeed.KeyDown(K(a[1])); InputFeed.KeyUp(K(a[1])); Host.Frames(1); break;
                case "down": InputFeed.KeyDown(K(a[1])); Host.Frames(1); break;
                case "up": InputFeed.KeyUp(K(a[1])); Host.Frames(1); break;
                case "mouse": InputFeed.MoveMouse(F(a[1]), F(a[2])); Host.Frames(1); break;
                case "click": Click(0, F(a[1]), F(a[2])); break;
                case "rclick": Click(1, F(a[1]), F(a[2])); break;
                case "drag":
                    InputFeed.MoveMouse(F(a[1]), F(a[2]));
                    InputFeed.MouseDown(0);
                    Host.Frames(1);
                    for (int i = 1; i <= 10; i++)
                    {
                        // Ten equal steps with a frame after each: "drag 0 0 100 50" passes
                        // (10,5), (20,10) and so on, and step 10 lands exactly on (100,50) before
                        // the release.
                        InputFeed.MoveMouse(F(a[1]) + (F(a[3]) - F(a[1])) * i / 10f, F(a[2]) + (F(a[4]) - F(a[2])) * i / 10f);
                        Host.Frames(1);
                    }
                    InputFeed.MouseUp(0);
                    Host.Frames(1);
                    break;
                case "scroll": InputFeed.Scroll(F(a[1])); Host.Frames(1); break;
                case "type": InputFeed.Type(rest); Host.Frames(1); break;
                // Seconds become frames, never fewer than one: with a frame time of 0.02 s, "wait
                // 0.5" runs 25 frames and "wait 0" still runs one.
                case "wait": Host.Frames(Mathf.Max(1, Mathf.RoundToInt(F(a[1]) / Host.FrameTime))); break;
                case "frames": Host.Frames(int.Parse(a[1])); break;
                case "screen":
                    foreach (var d in GUI.Drawn) System.Console.WriteLine(d);
                    break;
                case "log": PrintLog(); break;
                case "call": Call(a[1], a.Skip(2).ToArray()); break;
                case "client":
                    // A second player joins the same world: this game is no longer the server, its profile is the
                    // player's, and the plug-in works out its colony again; as a client's game does, it starts the
                    // world and makes the world's objects anew (its own Viking aside).
                    ZNet.instance.m_isServer = false;
                    Game.instance.m_playerProfile.m_playerID = long.Parse(a[1]);
                    ValheimAnno.Col.Reset();
                    WorldGenerator.Initialize(ZNet.m_world);
                    // Every networked object but the local player's is destroyed so CreateObjects
                    // builds them anew; Unity carries out Destroy at the end of the frame, hence
                    // the frame before CreateObjects.
                    foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                        if (nv.gameObject != Player.m_localPlayer.gameObject) UnityEngine.Object.Destroy(nv.gameObject);
                    Host.Frames(1);
                    ZNetScene.instance.CreateObjects();
                    Host.Frames(1);
                    break;
                case "quit": return false;
                default: System.Console.WriteLine("unknown command: " + line); break;
            }
            return true;
        }

        /// <summary>
        /// Press and release fall on different frames, so the game sees the button held for one
        /// frame.
        /// </summary>
        static void Click(int button, float x, float y)
        {
            InputFeed.MoveMouse(x, y);
            InputFeed.MouseDown(button);
            Host.Frames(1);
            InputFeed.MouseUp(button);
            Host.Frames(1);
        }

        /// <summary>Calls a public method of the plug-in as another plug-in or a console would: a static one, or one
        /// on the class's static Instance; prints what it returns and starts a returned IEnumerator as a coroutine.</summary>
        static void Call(string target, string[] args)
        {
            // The last dot splits class from method: "Events.Celebrate" looks for the type
            // ValheimAnno.Events in the plug-in's assembly and a method named Celebrate.
            int dot = target.LastIndexOf('.');
            var type = typeof(ValheimAnno.Plugin).Assembly.GetType("ValheimAnno." + target.Substring(0, dot));
            // The first public static or instance method of that name taking at least as many
            // parameters as the script gives, with only optional ones beyond them.
            var method = type?.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).FirstOrDefault(m =>
                m.Name == target.Substring(dot + 1) && args.Length <= m.GetParameters().Length
                && m.GetParameters().Skip(args.Length).All(p => p.IsOptional));
            if (method == null)
            {
                System.Console.WriteLine("no such call: " + target + " with " + args.Length + " arguments");
                return;
            }
            var ps = method.GetParameters();
            // Given arguments are converted to each parameter's type; the parameters left over
            // take their declared defaults.
            var values = ps.Select((p, i) => i < args.Length ? Arg(args[i], p.ParameterType) : p.DefaultValue).ToArray();
            // Instance methods run on the value of the class's public static Instance field, or on
            // null when it has none.
            object self = method.IsStatic ? null : type.GetField("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            object result;
            try { result = method.Invoke(self, values); }
            catch (TargetInvocationException e) { result = e.InnerException.GetType().Name + ": " + e.InnerException.Message; }
            // A returned IEnumerator is started as a coroutine on Host.Plugin instead of being
            // printed; the frame after the call lets it begin.
            if (result is IEnumerator routine) Host.Plugin.StartCoroutine(routine);
            else if (method.ReturnType != typeof(void)) System.Console.WriteLine(result ?? "null");
            Host.Frames(1);
        }

        /// <summary>A script's argument as a parameter's type: numbers, true/false, enum names, x,y,z vectors,
        /// Euler angles x,y,z for rotations, x,y,w,h rects.</summary>
        static object Arg(string s, Type t)
        {
            // n holds the ToArray method itself, so the comma parts are parsed as floats only for
            // the three types below; "3" or "true" meant for other types never pass through F.
            var n = s.Split(',').Select(F).ToArray;
            if (t == typeof(Vector3)) { var v = n(); return new Vector3(v[0], v[1], v[2]); }
            // Euler angles in degrees: "0,90,0" turns 90 degrees about the y axis.
            if (t == typeof(Quaternion)) { var v = n(); return Quaternion.Euler(v[0], v[1], v[2]); }
            if (t == typeof(Rect)) { var v = n(); return new Rect(v[0], v[1], v[2], v[3]); }
            // Enums parse by name regardless of case; anything else goes through
            // Convert.ChangeType with the invariant culture, so "12" becomes an int and "true" a
            // bool.
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        static void PrintLog()
        {
            var lines = ManualLogSource.Lines;
            for (; logShown < lines.Count; logShown++) System.Console.WriteLine(lines[logShown]);
        }
    }
}
