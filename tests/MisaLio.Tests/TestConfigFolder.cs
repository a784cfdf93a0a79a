using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace MisaLio.Tests
{
    /// <summary>
    /// Points the settings and logs at a temporary folder before any settings class is used, so
    /// no test touches the user's own configuration.
    /// </summary>
    internal static class TestConfigFolder
    {
        public static string Path { get; private set; }

        [ModuleInitializer]
        internal static void Initialize()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "misalio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path);
        }
    }
}
