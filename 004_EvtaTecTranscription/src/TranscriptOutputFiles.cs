namespace EvtaTec.Transcription
{
    /// <summary>The files TranscriptWriter wrote beside a recording.</summary>
    public sealed class TranscriptOutputFiles
    {
        public string Txt { get; set; }
        public string Srt { get; set; }
    }
}
