using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace DesktopCallRecorder.Tests
{
    /// <summary>
    /// Every test of this run keeps its settings, database and models under one fresh folder:
    /// APPDATA for the code that names it, and the XDG folders that .NET's special folders use on Linux.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string Root { get; private set; }

        [ModuleInitializer]
        internal static void Start()
        {
            Root = NewFolder();
            foreach (var name in new[] { "APPDATA", "LOCALAPPDATA", "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
                Environment.SetEnvironmentVariable(name, Root);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dcr-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A copy of the test MP3 (3 s, 44.1 kHz stereo: 440 Hz left, 660 Hz right).</summary>
        public static string CopyCall(string folder, string name = "call.mp3")
        {
            string path = Path.Combine(folder, name);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "call.mp3"), path, true);
            return path;
        }

        /// <summary>Starts the library and waits until its first scan of the folder is done.</summary>
        public static void StartAfterFirstScan(IRecordingLibrary library)
        {
            var scanned = new System.Threading.ManualResetEventSlim();
            library.Subscribe((_, _) => scanned.Set());
            library.Start();
            Assert.True(scanned.Wait(TimeSpan.FromSeconds(10)));
        }

        /// <summary>Waits up to 10 s for the condition, and asserts it.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < deadline)
                System.Threading.Thread.Sleep(50);
            Assert.True(condition());
        }
    }

    /// <summary>Tests that share the settings files and the database run one at a time.</summary>
    [CollectionDefinition("Shared files", DisableParallelization = true)]
    public class SharedFiles { }
}
