/*
 * Runs the example program as a separate dotnet process. It feeds the program a script of input
 * commands and reads everything it prints, to check behaviour that spans a quit and restart or a
 * second player. Each test instance gets its own temporary data folder, passed with --data, so two
 * Play calls in one test share a saved world while other tests do not.
 */
using System.Diagnostics;
using System.IO;
using ValheimAnnoExample;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>Jobs that span whole runs of the game: the example started as its own program, with a script.</summary>
    public class ExampleRunTests
    {
        readonly string data = Path.Combine(Path.GetTempPath(), "anno-run-" + Path.GetRandomFileName());

        /// <summary>Runs the example with a script on its standard input and returns what it printed.</summary>
        string Play(params string[] script)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" --data \"{data}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using var p = Process.Start(start);
            // Closing input marks the end of the script; output is read to the end before
            // WaitForExit, so the child cannot block on a full output pipe.
            p.StandardInput.Write(string.Join("\n", script));
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>
        /// Splitting on the part gives one more piece than there are matches: "a,b,c" split on ","
        /// gives three pieces and so two matches.
        /// </summary>
        static int Count(string text, string part) => text.Split(part).Length - 1;

        [Fact]
        public void QuittingSavesTheWorldAndTheNextStartLoadsIt()
        {
            Play("key F7", "wait 1",
                "call AnnoMode.RemoteBuild Lager 10,32,10 0 0", "call AnnoMode.RemoteBuild Huette 40,32,10 0 0", "call HouseGen.FinishAll",
                "wait 3", "call Economy.Add Wood 50", "call Economy.Add Raspberry 40",
                // Residents move in without roads at the next needs check; a second hut is still a construction site at quit.
                "key F8", "frames 2", "click 170 815", "click 170 764", "key F8", "wait 15",
                "call AnnoMode.RemoteBuild Huette 40,32,40 0 0", "wait 1");
            // The saved world file on disk shows that quitting wrote the data.
            Assert.True(File.Exists(Path.Combine(data, "worlds", "Example.db")));

            string second = Play("key F7", "wait 3", "down LeftAlt", "frames 2", "screen", "call Economy.Count Wood");
            Assert.Contains("label \"Warehouse\"", second);
            // Two hut labels mean the second hut, still unfinished at quit, was saved as well.
            Assert.Equal(2, Count(second, "label \"Hut\""));
            Assert.Equal(1, Count(second, "label \"Resident\""));
            // The wood count printed by the last call is the last line before the first "[Info"
            // log text, and it must read 50.
            Assert.EndsWith("\n50", second.Substring(0, second.IndexOf("[Info")).TrimEnd());
        }

        [Fact]
        public void AClientIsKeptAwayFromTheHostsTownAndBuildsItsOwn()
        {
            string output = Play("key F7", "wait 1",
                "call AnnoMode.RemoteBuild Lager 10,32,10 0 0", "call AnnoMode.RemoteBuild Huette 40,32,10 0 0", "call HouseGen.FinishAll",
                "wait 3", "client 42", "wait 3",
                "call AnnoMode.RemoteBuild Lager 60,32,40 0 0", "call AnnoMode.RemoteBuild Lager 130,32,10 0 0",
                "call Col.ClaimLegacy 20,32,10 50");
            Assert.Contains("[MP] Mitspieler - eigene Kolonie 42", output);
            Assert.Contains("too close to Viking's settlement", output);
            // The warehouse message must come after the refusal, so a build is still accepted once
            // the first one has been refused.
            Assert.Contains("building Warehouse", output.Substring(output.IndexOf("too close")));
            Assert.Contains("[MP] Siedlung uebernommen: ", output);
        }
    }
}
