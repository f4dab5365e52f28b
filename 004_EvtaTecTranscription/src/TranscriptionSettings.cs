using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// The transcription preferences, stored as JSON in the user's application-data folder beside
    /// the player's own settings.
    /// </summary>
    public sealed class TranscriptionSettings
    {
        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorreRo",
            "TranscriptionSettings.json");

        private List<string> _callLanguages = new List<string>();

        /// <summary>The chosen model's id (WhisperModels.ModelInfo.Id).</summary>
        public string Model { get; set; } = WhisperModels.IdOf(GgmlModelType.Base);

        /// <summary>A model being downloaded, selected once it is ready; null when none is.</summary>
        public string PendingModel { get; set; }

        public string Language { get; set; }

        /// <summary>The languages spoken in calls; never null.</summary>
        public List<string> CallLanguages
        {
            get { return _callLanguages; }
            set { _callLanguages = value ?? new List<string>(); }
        }

        public bool SetupDone { get; set; }
        public bool SetupCardDismissed { get; set; }
        public bool AutoTranscribeNewRecordings { get; set; }
        public bool SnapToSpeech { get; set; }

        /// <summary>0 leaves the thread count to the engine.</summary>
        public int ThreadCount { get; set; }

        /// <summary>Start-up downloads tried so far, counted across launches.</summary>
        public int AutoDownloadAttempts { get; set; }

        public string MyName { get; set; }

        /// <summary>The label of the user's own side of a call.</summary>
        [JsonIgnore]
        public string EffectiveMyName => string.IsNullOrWhiteSpace(MyName) ? ContactLabels.DefaultOwnLabel : MyName.Trim();

        /// <summary>Changes whenever a setting that ToOptions reads changes.</summary>
        [JsonIgnore]
        public string ServiceKey => string.Join("|", Model, Language, string.Join(",", CallLanguages), ThreadCount, SnapToSpeech);

        public TranscriptionOptions ToOptions()
        {
            WhisperModels.TryParse(Model, out GgmlModelType type);
            return new TranscriptionOptions
            {
                ModelType = type,
                Language = Language,
                CallLanguages = new List<string>(CallLanguages),
                ThreadCount = ThreadCount,
                SnapSegmentsToSpeech = SnapToSpeech,
            };
        }

        /// <summary>Loads the settings; a missing or damaged file gives defaults (never throws).</summary>
        public static TranscriptionSettings Load(string path = null)
        {
            path = path ?? DefaultPath;
            try
            {
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<TranscriptionSettings>(File.ReadAllText(path)) ?? new TranscriptionSettings();
            }
            catch { /* corrupt settings file -> defaults */ }
            return new TranscriptionSettings();
        }

        /// <summary>Creates the settings folder on first save; IO errors reach the caller.</summary>
        public void Save(string path = null)
        {
            path = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
