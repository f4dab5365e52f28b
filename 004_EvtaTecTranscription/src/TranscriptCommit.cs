using System.IO;
using EvtaTec.Transcription.Models;

namespace EvtaTec.Transcription
{
    /// <summary>Saves a finished transcription beside its recording, unless the recording is gone.</summary>
    public static class TranscriptCommit
    {
        /// <summary>A null writer writes with a new TranscriptWriter.</summary>
        public static TranscriptCommitOutcome Commit(TranscriptionRun run, TranscriptResult result, TranscriptWriter writer)
        {
            if (run.IsCancelled) return TranscriptCommitOutcome.SkippedCancelled;
            if (!File.Exists(run.AudioPath)) return TranscriptCommitOutcome.SkippedAudioMissing;

            // The contact was renamed while the engine ran: its lines take the new name.
            TranscriptRelabeler.Relabel(result.Segments, run.StartContactLabel, run.ContactLabel, run.MyName);
            (writer ?? new TranscriptWriter()).WriteAll(run.AudioPath, result);
            return TranscriptCommitOutcome.Written;
        }
    }
}
