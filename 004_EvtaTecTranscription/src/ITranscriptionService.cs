/*
 * Contract for asynchronously transcribing an audio file into a TranscriptResult, with two labels,
 * optional progress, cancellation and an optional seconds cap.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EvtaTec.Transcription.Models;
namespace EvtaTec.Transcription
{
public interface ITranscriptionService : IDisposable
{
Task<TranscriptResult> TranscribeAsync(
string audioPath,
string meLabel,
string contactLabel,
IProgress<int> progress = null,
CancellationToken cancellationToken = default,
int? maxAudioSeconds = null);
}
}
