/*
 * Starts the Worker executable as a child process for one URL. The settings are written as JSON
 * into a fresh folder, and that folder is passed to the child as XDG_CONFIG_HOME, so runs never
 * share settings or logs. The constructor starts the process at once. Output or Result waits for
 * the exit and reads the reply, and Log reads files from the same folder afterwards. The stubs
 * folder goes first on the child's PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace MisaLio.Tests
{
    /// <summary>
    /// One run of the Worker program as a child process, with its own settings folder.
    /// </summary>
    internal class WorkerRun
    {
        /// <summary>
        /// Found once, when the class is first used, by walking up from the build output.
        /// </summary>
        private static readonly string stubsFolder = FindStubsFolder();

        public string ConfigFolder { get; }

        public Process Process { get; }

        public WorkerRun(string url, object settings, IDictionary<string, string> environment = null)
        {
            // A unique folder per run inside the shared temporary folder, so logs read later
            // belong to this run only.
            ConfigFolder = Path.Combine(TestConfigFolder.Path, "worker-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(ConfigFolder, "MisaLio"));
            File.WriteAllText(Path.Combine(ConfigFolder, "MisaLio", "ehub_config.json"), JsonConvert.SerializeObject(settings));

            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MisaLio.Worker"))
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(url);
            startInfo.Environment["XDG_CONFIG_HOME"] = ConfigFolder;
            // PATH is searched in order, so executables in the stubs folder are found before
            // same-named ones elsewhere.
            startInfo.Environment["PATH"] = stubsFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // Caller entries are applied last, so they can override XDG_CONFIG_HOME or PATH; a
            // null dictionary adds nothing.
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }
            Process = Process.Start(startInfo);
        }

        /// <summary>
        /// Waits for the end of the run and returns what it printed.
        /// </summary>
        public string Output()
        {
            // Standard output is read to the end before waiting, because waiting first could block
            // once the child fills the pipe buffer.
            string output = Process.StandardOutput.ReadToEnd();
            Process.WaitForExit();
            return output;
        }

        /// <summary>
        /// The hub_result that the run printed for cbid=ekonom.
        /// </summary>
        public XElement Result()
        {
            // Whitespace around the printed XML is trimmed; a run that prints nothing cannot be
            // parsed, so such runs use Output instead.
            return XDocument.Parse(Output().Trim()).Root;
        }

        public string Log(string name)
        {
            return File.ReadAllText(Path.Combine(ConfigFolder, "MisaLio", name));
        }

        public static XElement Run(string url, object settings, IDictionary<string, string> environment = null)
        {
            return new WorkerRun(url, settings, environment).Result();
        }

        private static string FindStubsFolder()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Stops at the first folder, going upwards, that holds MisaLio.sln; the stubs folder
            // sits beside it.
            while (!File.Exists(Path.Combine(folder.FullName, "MisaLio.sln")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "stubs");
        }
    }
}
