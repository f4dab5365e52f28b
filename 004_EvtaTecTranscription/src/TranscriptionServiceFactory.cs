using System;

namespace EvtaTec.Transcription
{
    /// <summary>Builds the speech engine that the chosen model is written for.</summary>
    public static class TranscriptionServiceFactory
    {
        public static ITranscriptionService Create(TranscriptionOptions options, Action<string> log, Action<string> diagnostic)
        {
            options = options ?? new TranscriptionOptions();
            // A model id that Get does not find gives null here, so it falls to the Whisper
            // service, as does every engine other than Sherpa.
            return WhisperModels.Get(options.ModelType)?.Engine == TranscriptionEngine.Sherpa
                ? new SherpaTranscriber(options, log, diagnostic)
                : new WhisperTranscriptionService(options, log, diagnostic);
        }
    }
}
