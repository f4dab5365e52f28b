using System;
using System.Threading;
using EvtaTec.Transcription;

namespace EvtaTec.RecorderPlayer
{
    /// <summary>
    /// Static bookkeeping for a model download that must survive the transcription window; the
    /// pending id lives in TranscriptionSettings so it also survives a restart.
    /// </summary>
    public static class PendingModelDownloads
    {
        private static int _started;
        private static Action<string> _log = _ => { };

        // The models live in the transcription window, but this bookkeeping outlives it, so the
        // location is fixed here. It must match TranscriptionOptions.ModelDirectory of the window.
        private static readonly string ModelDirectory = new TranscriptionOptions().ModelDirectory;

        /// <summary>Raised once the pending model is downloaded and selected; the window listens.</summary>
        public static event EventHandler ModelSelected;

        /// <summary>Wires the completion handling. Idempotent: only the first call has any effect.</summary>
        public static void Start(Action<string> log = null)
        {
            // A later caller may replace the logger even after wiring is done, because this
            // assignment comes before the started check.
            if (log != null)
            {
                _log = log;
            }

            // Exchange makes the subscription happen once even when Start races on several
            // threads; without it a completed download would select the model twice.
            if (Interlocked.Exchange(ref _started, 1) != 0)
            {
                return;
            }

            WhisperModelProvider.DownloadCompleted += OnCompleted;
            WhisperModelProvider.DownloadFailed += OnFailed;
        }

        /// <summary>After the prompt's Yes: remembers the model as pending, then downloads it.</summary>
        public static void Begin(GgmlModelType type, TranscriptionSettings settings)
        {
            Start();
            // The pending id is saved before the download starts, so a close mid-download leaves
            // it for ResumeAtLaunch to pick up.
            settings.PendingModel = WhisperModels.IdOf(type);
            settings.Save();

            Download(type);
        }

        /// <summary>
        /// At player launch, resumes a download left pending when the window was closed, or
        /// selects the pending model when its file is already there.
        /// </summary>
        public static void ResumeAtLaunch()
        {
            Start();

            TranscriptionSettings settings = TranscriptionSettings.Load();
            if (string.IsNullOrEmpty(settings.PendingModel))
            {
                return;
            }

            GgmlModelType type;
            if (!WhisperModels.TryParse(settings.PendingModel, out type)
                || !WhisperModels.Get(type).IsSupportedInThisProcess)
            {
                // A recognition mode that cannot run in this process never completes; dropping the
                // entry avoids offering a download that can only fail.
                _log("Pending model '" + settings.PendingModel + "' cannot run in this process; dropped.");
                settings.PendingModel = null;
                settings.Save();
                return;
            }

            // The file can be complete while the window was closed, and no completion event will
            // come for it then.
            if (WhisperModels.Get(type).IsDownloaded(ModelDirectory))
            {
                // Finished while the window was closed: select it now.
                Select(settings, type);
                return;
            }

            _log("Resuming the download of the pending model '" + settings.PendingModel + "'.");
            Download(type);
        }

        // Fire-and-forget: completion is handled by OnCompleted and OnFailed.
        private static void Download(GgmlModelType type)
        {
            // Runs off the caller's thread so launch and the prompt do not wait on the network;
            // exceptions are logged here because nobody awaits this task.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await WhisperModelProvider.EnsureModelAsync(type, ModelDirectory, _log,
                        CancellationToken.None, DownloadOrigin.Launch).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log("Pending model download failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Settings are reloaded rather than cached, since the window may have changed or cleared
        /// the pending model meanwhile.
        /// </summary>
        private static void OnCompleted(object sender, ModelDownloadEventArgs e)
        {
            try
            {
                TranscriptionSettings settings = TranscriptionSettings.Load();
                // Only a download of the model still pending selects anything; downloads started
                // elsewhere complete without changing the chosen model.
                if (string.Equals(settings.PendingModel, WhisperModels.IdOf(e.ModelType),
                    StringComparison.OrdinalIgnoreCase))
                {
                    Select(settings, e.ModelType);
                }
            }
            catch (Exception ex)
            {
                _log("Could not select the pending model: " + ex.Message);
            }
        }

        /// <summary>
        /// A failure clears the pending entry so the next launch does not retry it; failures of
        /// other models leave it alone.
        /// </summary>
        private static void OnFailed(object sender, ModelDownloadEventArgs e)
        {
            try
            {
                TranscriptionSettings settings = TranscriptionSettings.Load();
                if (!string.Equals(settings.PendingModel, WhisperModels.IdOf(e.ModelType),
                    StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                settings.PendingModel = null;
                settings.Save();
            }
            catch (Exception ex)
            {
                _log("Could not clear the pending model: " + ex.Message);
            }
        }

        /// <summary>
        /// The model is saved before ModelSelected is raised, so listeners that reload the settings
        /// see the new choice. The event may fire on a background thread.
        /// </summary>
        private static void Select(TranscriptionSettings settings, GgmlModelType type)
        {
            settings.Model = WhisperModels.IdOf(type);
            settings.PendingModel = null;
            settings.Save();

            _log("Model '" + settings.Model + "' is downloaded and now selected.");
            ModelSelected?.Invoke(null, EventArgs.Empty);
        }
    }
}
