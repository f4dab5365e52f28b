using System;

namespace EvtaTec.Transcription
{
    /// <summary>What this machine can actually run, gathered in one place so the model advice can be tested.</summary>
    public sealed class MachineInfo
    {
        public bool Is64BitProcess { get; set; }
        public long TotalRamMegabytes { get; set; }
        /// <summary>
        /// Environment.ProcessorCount counts logical processors, including hyperthreads.
        /// </summary>
        public int LogicalProcessors { get; set; }

        /// <summary>
        /// Reads the live machine. Tests build a MachineInfo by hand instead.
        /// </summary>
        public static MachineInfo Current()
        {
            return new MachineInfo
            {
                Is64BitProcess    = WhisperModels.Is64BitProcess(),
                TotalRamMegabytes = SystemMemoryInfo.TotalInstalledMegabytes,
                LogicalProcessors = Environment.ProcessorCount
            };
        }
    }
}
