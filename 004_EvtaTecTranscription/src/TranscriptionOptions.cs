using System;
using System.Collections.Generic;
using System.IO;

namespace EvtaTec.Transcription
{
    /// <summary>How one transcription service runs: which model, where models live, and the decoding choices.</summary>
    public sealed class TranscriptionOptions
    {
        /// <summary>
        /// The one folder every caller downloads models to and loads them from, so that a model
        /// fetched by one window is found by all the others.
        /// </summary>
        public static string DefaultModelDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DesktopCallRecorder",
            "Models");

        public GgmlModelType ModelType { get; set; } = GgmlModelType.Base;

        /// <summary>A model file to load instead of the ModelType's download. Null uses the download.</summary>
        public string ModelPath { get; set; }

        public string ModelDirectory { get; set; } = DefaultModelDirectory;

        /// <summary>The language reported when none is detected.</summary>
        public string Language { get; set; }

        /// <summary>The languages spoken in calls; detection chooses among them.</summary>
        public IEnumerable<string> CallLanguages { get; set; } = new List<string>();

        /// <summary>0 leaves the thread count to Whisper.net.</summary>
        public int ThreadCount { get; set; }

        public bool SnapSegmentsToSpeech { get; set; }
        public bool Translate { get; set; }
        public bool WhisperPieces { get; set; }
        public bool WhisperCarryPrompt { get; set; }
        public bool LegacyLanguageDetection { get; set; }
    }
}
