using System;
using System.IO;
using System.Threading;
using AudioStreamer.Mp3;
using EvtaTec.Transcription;
using Recorder.Toaster;

/// <summary>
/// The program's recorder: records a call from the chosen microphone and speakers into an MP3 in
/// the recordings folder, when the recorder is on and the licence or the free limit allows it, and
/// sends what it records to the program's recording state, which the tray icon, the taskbar, the
/// recording panel and the fair usage follow. A finished recording carries the title and app tags
/// the library reads.
/// </summary>
public sealed class CallRecorder : IDisposable
{
    /// <summary>The app a recording started by hand is filed under.</summary>
    public const string ManualApp = "Manual";

    private readonly IValueObservable settings;
    private readonly IObservableState state;
    private readonly FairUsageMonitor fairUsage;
    private readonly Func<EncoderSettings, AudioEncoder> createEncoder;
    private readonly object gate = new object();
    private AudioEncoder encoder;
    private Timer ticker;
    private string app;
    private DateTime pausedAt;
    private TimeSpan pausedFor;

    public CallRecorder(IValueObservable settings, IObservableState state, FairUsageMonitor fairUsage)
        : this(settings, state, fairUsage, encoderSettings => new AudioCaptureManager(encoderSettings))
    {
    }

    internal CallRecorder(IValueObservable settings, IObservableState state, FairUsageMonitor fairUsage, Func<EncoderSettings, AudioEncoder> createEncoder)
    {
        this.settings = settings;
        this.state = state;
        this.fairUsage = fairUsage;
        this.createEncoder = createEncoder;
    }

    public bool IsRecording => encoder != null;
    public bool IsPaused { get; private set; }
    public bool IsMicMuted { get; private set; }
    /// <summary>The file being recorded, or the last one.</summary>
    public string CurrentPath { get; private set; }
    public DateTime StartedAt { get; private set; }

    /// <summary>Starts recording; null when it started (or already runs), else why it did not.</summary>
    public string Start(string appName = ManualApp)
    {
        lock (gate)
        {
            if (encoder != null) return null;
            AppSettings current = settings.GetSettings();
            if (!current.toRecord)
            {
                const string off = "Recording is not possible: the recorder is off. Turn it on in the menu or the settings to record.";
                DiagnosticLog.LogWarning("Recorder: {message}", off);
                return off;
            }
            // The recordings in the database now, the one just finished included.
            fairUsage.Recalculate();
            if (!state.RecordingAllowed())
            {
                const string refused = "Recording is not possible: the free version's 30 recordings in 30 days are used up. Activate a licence to record again.";
                DiagnosticLog.LogWarning("Recorder: {message}", refused);
                return refused;
            }

            DateTime started = DateTime.Now;
            Directory.CreateDirectory(current.Folder);
            string path = RecordingFileNames.BuildRenamedPath(Path.Combine(current.Folder, ".mp3"), appName + " recording", started);
            AudioEncoder capture = createEncoder(new EncoderSettings { Bitrate = current.BitRateKb, Mode = MpegMode.STEREO });
            ActivationReport report = capture.StartCapture(current.MicSourceDevice, current.SpkSourceDevice, null, null, path);
            if (!report.IsCleared)
            {
                capture.Shutdown();
                DiagnosticLog.LogWarning("Recorder: could not start. {message}", report.message);
                return report.message;
            }

            capture.IsSuspended = !current.RecordMicrophone;
            encoder = capture;
            app = appName;
            CurrentPath = path;
            StartedAt = started;
            IsPaused = false;
            IsMicMuted = false;
            pausedFor = TimeSpan.Zero;
            ticker = new Timer(_ => Publish(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }
        DiagnosticLog.LogFormat("Recorder: recording {path}", CurrentPath);
        Toast(() => ToasterMethods.ShowStartOfRecordingToast(appName));
        return null;
    }

    /// <summary>Pauses, or resumes a paused recording; the paused time is left out of the file.</summary>
    public void TogglePause()
    {
        lock (gate)
        {
            if (encoder == null) return;
            if (IsPaused)
            {
                encoder.Resume();
                pausedFor += DateTime.Now - pausedAt;
            }
            else
            {
                encoder.Pause();
                pausedAt = DateTime.Now;
            }
            IsPaused = !IsPaused;
        }
        Publish();
    }

    /// <summary>Mutes or unmutes the microphone; the speakers go on.</summary>
    public void ToggleMicMute()
    {
        lock (gate)
        {
            if (encoder == null) return;
            IsMicMuted = !IsMicMuted;
            encoder.IsPaused = IsMicMuted;
        }
        Publish();
    }

    /// <summary>Stops recording, tags the file and returns its path; null when nothing was recording.</summary>
    public string Stop()
    {
        string path;
        string appName;
        lock (gate)
        {
            if (encoder == null) return null;
            ticker?.Dispose();
            ticker = null;
            encoder.Shutdown();
            encoder = null;
            path = CurrentPath;
            appName = app;
        }
        // The library may be reading the new file and keep it from being saved: up to 5 tries, 500 ms apart, as its import does.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                using (var file = TagLib.File.Create(path))
                {
                    file.Tag.Title = appName + " recording";
                    file.Tag.Album = "mic+loopback|" + appName;
                    file.Tag.DateTagged = StartedAt;
                    file.Save();
                }
                // Once more after the tags are in: the library's read on the tagging can meet the file still held.
                File.SetLastWriteTime(path, DateTime.Now);
                break;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("Recorder: could not tag {path}. {message}", path, ex.Message);
                break;
            }
        }
        Publish();
        DiagnosticLog.LogFormat("Recorder: finished {path}", path);
        Toast(() => ToasterMethods.ShowEndOfRecordingToast(appName, path));
        return path;
    }

    /// <summary>Sends what is being recorded, with the levels since the last time, to the recording state.</summary>
    private void Publish()
    {
        var selection = new SelectionState();
        lock (gate)
        {
            if (encoder != null)
            {
                TimeSpan paused = pausedFor + (IsPaused ? DateTime.Now - pausedAt : TimeSpan.Zero);
                selection.Selected = (app, new TrackInfo
                {
                    Timestamp = StartedAt,
                    Label = app,
                    Detail = CurrentPath,
                    IsPaused = IsPaused,
                    IsMicMuted = IsMicMuted,
                    Length = (long)(DateTime.Now - StartedAt - paused).TotalMilliseconds,
                    Offset = File.Exists(CurrentPath) ? new FileInfo(CurrentPath).Length : 0,
                    Volume = encoder.GetCaptureVolume(),
                    Gain = encoder.GetRenderVolume(),
                });
            }
        }
        state.Publish(selection);
    }

    private static void Toast(Action show)
    {
        // Toasts are Windows' own; elsewhere (the tests) touching WinRT ends the process at exit.
        if (!OperatingSystem.IsWindows()) return;
        try { show(); }
        catch (Exception ex) { DiagnosticLog.LogWarning("Recorder: no toast. {message}", ex.Message); }
    }

    public void Dispose()
    {
        Stop();
    }
}
