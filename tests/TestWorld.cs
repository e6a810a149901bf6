using System.IO;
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
        }
    }
}
