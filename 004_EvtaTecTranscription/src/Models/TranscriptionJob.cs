/*
 * Describes one recording to transcribe: its id, its audio path, two speaker labels defaulting to
 * ContactLabels, and an untyped UserState.
 */
namespace EvtaTec.Transcription.Models
{
    public sealed class TranscriptionJob
    {
        public int RecordingId { get; set; }
        public string AudioPath { get; set; }
        public string MeLabel { get; set; } = ContactLabels.DefaultOwnLabel;
        public string ContactLabel { get; set; } = ContactLabels.DefaultContactLabel;
        public object UserState { get; set; }
    }
}
