using System;
using System.Threading;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// One transcription of one recording. It follows the recording when it is renamed or its
    /// contact changes while the transcription runs, and it is cancelled when the recording is removed.
    /// </summary>
    public sealed class TranscriptionRun : IDisposable
    {
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public TranscriptionRun(string audioPath, string contactLabel, string myName)
        {
            AudioPath = audioPath;
            StartContactLabel = contactLabel;
            ContactLabel = contactLabel;
            MyName = myName;
        }

        /// <summary>Where the recording is now; changes on Retarget.</summary>
        public string AudioPath { get; private set; }

        /// <summary>The contact's label when the run started, which the engine writes.</summary>
        public string StartContactLabel { get; }

        /// <summary>The contact's label now.</summary>
        public string ContactLabel { get; private set; }

        public string MyName { get; }

        public CancellationToken Token => _cancel.Token;

        public bool IsCancelled => _cancel.IsCancellationRequested;

        public void Cancel() => _cancel.Cancel();

        public bool IsFor(string path) => string.Equals(AudioPath, path, StringComparison.OrdinalIgnoreCase);

        /// <summary>The recording moved to newPath; a null contact keeps the current one.</summary>
        public void Retarget(string newPath, string newContactOrNull)
        {
            AudioPath = newPath;
            if (newContactOrNull != null) ContactLabel = newContactOrNull;
        }

        public void Dispose() => _cancel.Dispose();
    }
}
