using System;
using System.IO;

namespace EvtaTec.Transcription
{
    /// <summary>The state of one model download, passed to the download events.</summary>
    public sealed class ModelDownloadEventArgs : EventArgs
    {
        public GgmlModelType ModelType { get; internal set; }
        public string ModelFileName { get; internal set; }
        public string ModelPath { get; internal set; }
        public DownloadOrigin Origin { get; internal set; }
        public long BytesRead { get; internal set; }
        public long? TotalBytes { get; internal set; }
        public Exception Error { get; internal set; }

        /// <summary>Progress from 0 to 100, or null when the total size is not known.</summary>
        public int? Percent
        {
            get
            {
                // Covers both a missing total and a zero total, so no division by zero.
                if (!(TotalBytes > 0))
                {
                    return null;
                }
                // Clamped because more bytes than announced can arrive before the size checks run.
                // Example: 250 of 1000 bytes gives 25.
                return (int)Math.Min(100L, BytesRead * 100L / TotalBytes.Value);
            }
        }
    }

    /// <summary>A model file could not be written or is not usable.</summary>
    public sealed class ModelFileException : IOException
    {
        public ModelFileException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
