using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Loads the sherpa-onnx speech engine before the first recognizer is created.
    ///
    /// The native library comes from runtimes/win-x64 and needs a 64-bit process. LoadLibraryEx is used
    /// with LOAD_WITH_ALTERED_SEARCH_PATH so that the library's own directory is searched for its
    /// dependencies, such as onnxruntime.dll.
    /// </summary>
    public static class SherpaNativeLoader
    {
        /// <summary>
        /// Makes the loader search the library's own folder for dependent DLLs, rather than the
        /// application's folder.
        /// </summary>
        private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
        private const string LibraryFileName = "sherpa-onnx-c-api.dll";

        /// <summary>The directory holding the native library, relative to the application directory.</summary>
        public static string RelativeFolder
        {
            get { return Path.Combine("runtimes", "win-x64", "native"); }
        }

        public static string LibraryPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RelativeFolder, LibraryFileName); }
        }

        private static bool _loaded;
        private static readonly object Lock = new object();

        /// <summary>Every sherpa-onnx call assumes the native library is already in the process.</summary>
        public static void EnsureLoaded(Action<string> log = null)
        {
            // Double-checked locking. Only one thread loads, and the check inside the lock stops a
            // second load.
            if (_loaded) return;
            lock (Lock)
            {
                if (_loaded) return;

                // Checked first, because the only native build shipped here is win-x64.
                if (!Environment.Is64BitProcess)
                    throw new ModelNotSupportedException(
                        "This transcription model needs 64-bit Windows. Please choose the small model in Transcription settings.");

                var libPath = LibraryPath;
                // Checked up front, so a missing file gets a clear path in the message instead of
                // a generic load error.
                if (!File.Exists(libPath))
                    throw new DllNotFoundException("The speech engine library is missing: '" + libPath + "'.");

                if (LoadLibraryEx(libPath, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH) == IntPtr.Zero)
                {
                    // Must be read straight after the failed call, before another call overwrites
                    // the last error.
                    var error = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new DllNotFoundException(
                        "Could not load the speech engine '" + libPath + "': " + error.Message, error);
                }

                // The VersionInfo calls go into the native library, so they can only run after it
                // is loaded.
                if (log != null) log("Speech engine loaded: " + libPath +
                                     " (sherpa-onnx " + SherpaOnnx.VersionInfo.Version +
                                     ", onnxruntime " + SherpaOnnx.VersionInfo.OnnxruntimeVersion + ")");
                // Set only after every step has succeeded, so a failed attempt can be retried on
                // the next call.
                _loaded = true;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);
    }
}
