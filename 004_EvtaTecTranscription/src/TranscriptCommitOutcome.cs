/*
 * Plain enums without explicit values, so the order of the members sets their integer values and
 * reordering changes them.
 */
namespace EvtaTec.Transcription
{
public enum TranscriptionEngine { Whisper, Sherpa }
public enum DownloadOrigin { OnDemand, Auto, Manual, Launch, AutoStartup }
public enum TranscriptCommitOutcome { Written, SkippedCancelled, SkippedAudioMissing }
public enum GgmlModelType { Tiny, Base, Small, Medium, LargeV3, LargeV3Turbo, ParakeetV3, SenseVoice }
public enum SherpaModelKind { NemoTransducer, SenseVoice }
}
