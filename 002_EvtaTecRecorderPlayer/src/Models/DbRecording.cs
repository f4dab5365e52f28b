using System;

namespace EvtaTec.RecorderPlayer.Models
{
    /// <summary>
    /// One row of the recorder's recording database, shown in the player's data grid.
    /// </summary>
    public sealed class DbRecording
    {
        public string Path { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// The recording's app_tag: the part after the "|" is the messenger and everything
        /// before it is the capture setup (see MessengerCatalog).
        /// </summary>
        public string App { get; set; }
        public DateTime? DateTimeOfCall { get; set; }
        public TimeSpan? Length { get; set; }
        public string Comment { get; set; }
    }
}
