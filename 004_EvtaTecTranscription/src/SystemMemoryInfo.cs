using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EvtaTec.Transcription
{
    /// <summary>The memory installed in this machine.</summary>
    public static class SystemMemoryInfo
    {
        /// <summary>Installed memory in megabytes, or 0 when it cannot be read.</summary>
        public static long TotalInstalledMegabytes
        {
            get
            {
                try
                {
                    if (OperatingSystem.IsWindows())
                    {
                        // The Windows call reports kilobytes, so 16777216 kB gives 16384 MB; a
                        // failed call gives 0.
                        return GetPhysicallyInstalledSystemMemory(out long kilobytes) ? kilobytes / 1024 : 0;
                    }
                    // The MemTotal line is the only one read. A file with no such line, a missing
                    // file or a parse error all end in 0.
                    foreach (string line in File.ReadLines("/proc/meminfo"))
                    {
                        // "MemTotal:       24576000 kB"
                        if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                        {
                            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            // For "MemTotal:       24576000 kB", parts[1] is "24576000", which
                            // gives 24000 MB.
                            return long.Parse(parts[1]) / 1024;
                        }
                    }
                }
                catch (Exception) { }
                return 0;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetPhysicallyInstalledSystemMemory(out long totalMemoryInKilobytes);
    }
}
