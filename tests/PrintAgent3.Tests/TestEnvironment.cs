using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDERIX.ServerConnection.Tests
{
    /// <summary>
    /// Points the agent's data folder (under LocalApplicationData, which Mono takes from
    /// XDG_DATA_HOME) at a fresh temporary folder, so no test touches a real agent's settings.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "pa3-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public static void Init()
        {
        }
    }
}
