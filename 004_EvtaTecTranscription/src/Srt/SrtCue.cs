/*
 * Holds one timed piece of text, with its start and end times, speaker and wording.
 */
namespace EvtaTec.Transcription.Srt
{
    public sealed class SrtCue
    {
        public System.TimeSpan Start { get; set; }
        public System.TimeSpan End { get; set; }
        public string Speaker { get; set; }
        public string Text { get; set; }
    }
}
