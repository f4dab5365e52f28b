using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public class CurrentRecordingViewModel : ReactiveObject
    {
        #region Fields

        private int _bitsPerSecond = 64000;
        private bool _isOnCall;
        private string _callStatus;
        private string _recStatus;
        private string _recSize;
        private string _recTime;
        private TimeSpan _recordingTime = TimeSpan.Zero;
        private DateTime _recStartTime = DateTime.MinValue;
        private DateTime? _recEndTime = null;

        private readonly ReactiveCommand<Unit, Unit> _pauseCommand;
        private readonly ReactiveCommand<Unit, Unit> _startCommand;
        private readonly ReactiveCommand<Unit, Unit> _stopCommand;
        private readonly ReactiveCommand<Unit, Unit> _muteCommand;

        private bool _pauseVisible;
        private bool _startVisible;
        private bool _stopVisible;
        private bool _muteVisible;
        private bool _isMicMuted;
        private double _micLevel;
        private double _spkLevel;
        private SelectionState _selection;

        #endregion

        public CurrentRecordingViewModel(
            IObservableState appWatcher,
            IValueObservable recorderSettingsService,
            CallRecorder recorder)
        {
            _pauseCommand = ReactiveCommand.Create(recorder.TogglePause);
            _startCommand = ReactiveCommand.Create(() => { recorder.Start(); });
            _stopCommand = ReactiveCommand.Create(() => { recorder.Stop(); });
            _muteCommand = ReactiveCommand.Create(recorder.ToggleMicMute);

            // Settings hold the rate in kilobits; stored here in bits per second so GetRecordingTime
            // can divide bits by it directly, e.g. 64 becomes 64000.
            _bitsPerSecond = recorderSettingsService.GetSettings().BitRateKb * 1000;

            // recorderSettingsService is an observable that emits AppSettings
            // when those settings are changed. When those settings are changed,
            // signal a refresh.
            // 
            // Observer.Create creates an observer from a callback immplementation.
            var settingObserver = Observer.Create<AppSettings>(_ => this.RefreshValues());
            
            // Subscribe your observer to receive notifications when the data
            // source (AppSettings) raises events.
            recorderSettingsService.ObserveOn(RxApp.MainThreadScheduler).Subscribe(settingObserver);

            // appWatcher is an observable that emits SelectionState
            // when call state changes. When this happens, signal a refresh.
            var callStateObserver = Observer.Create<SelectionState>(selection => { _selection = selection; this.RefreshValues(); });
            // Both subscriptions marshal onto the UI thread before RefreshValues runs, because it
            // sets bound properties; neither subscription is kept, so they last as long as the
            // sources.
            appWatcher.ObserveOn(RxApp.MainThreadScheduler).Subscribe(callStateObserver);
        }

        /// <summary>
        /// Advice that call status is in progress
        /// </summary>
        [Reactive] public bool IsOnCall
        {
            get => _isOnCall;
            set => this.RaiseAndSetIfChanged(ref _isOnCall, value);
        }

        /// <summary>
        /// Get call status
        /// </summary>
        [Reactive] public string CallStatus
        {
            get => _callStatus;
            set => this.RaiseAndSetIfChanged(ref _callStatus, value);
        }

        /// <summary>
        /// Get current recording status field
        /// </summary>
        [Reactive] public string RecStatus
        {
            get => _recStatus;
            set => this.RaiseAndSetIfChanged(ref _recStatus, value);
        }

        /// <summary>
        /// Get the size of the current recording
        /// </summary>
        [Reactive] public string RecSize
        {
            get => _recSize;
            set => this.RaiseAndSetIfChanged(ref _recSize, value);
        }

        /// <summary>
        /// Get the time of the current recording
        /// </summary>
        [Reactive] public string RecTime
        {
            get => _recTime;
            set => this.RaiseAndSetIfChanged(ref _recTime, value);
        }

        /// <summary>
        /// Enable/Disable the Pause button
        /// </summary>
        [Reactive] public bool PauseVisible
        {
            get => _pauseVisible;
            set => this.RaiseAndSetIfChanged(ref _pauseVisible, value);
        }

        /// <summary>
        /// Enable/Disable Start button
        /// </summary>
        [Reactive] public bool StartVisible
        {
            get => _startVisible;
            set => this.RaiseAndSetIfChanged(ref _startVisible, value);
        }

        /// <summary>
        /// Enable/Disable Stop button
        /// </summary>
        [Reactive] public bool StopVisible
        {
            get => _stopVisible;
            set => this.RaiseAndSetIfChanged(ref _stopVisible, value);
        }

        /// <summary>
        /// Enable/Disable Mute button
        /// </summary>
        [Reactive] public bool MuteVisible
        {
            get => _muteVisible;
            set => this.RaiseAndSetIfChanged(ref _muteVisible, value);
        }
        
        /// <summary>
        /// Whether we are currently muting the mic
        /// </summary>
        [Reactive] public bool IsMicMuted
        {
            get => _isMicMuted;
            set => this.RaiseAndSetIfChanged(ref _isMicMuted, value);
        }
        
        /// <summary>
        /// Mic level 0-1
        /// </summary>
        [Reactive] public double MicLevel
        {
            get => _micLevel;
            set => this.RaiseAndSetIfChanged(ref _micLevel, value);
        }
        
        /// <summary>
        /// Speaker level 0-1
        /// </summary>
        [Reactive] public double SpkLevel
        {
            get => _spkLevel;
            set => this.RaiseAndSetIfChanged(ref _spkLevel, value);
        }
        public ReactiveCommand<Unit, Unit> PauseCommand => _pauseCommand;
        public ReactiveCommand<Unit, Unit> StartCommand => _startCommand;
        public ReactiveCommand<Unit, Unit> StopCommand => _stopCommand;
        public ReactiveCommand<Unit, Unit> MuteCommand => _muteCommand;

        /// <summary>
        /// Get the recording time that the current file size stands for at the bit rate
        /// </summary>
        private string GetRecordingTime(long fileSize, int bps)
        {
            //compute record time
            TimeSpan t = TimeSpan.FromSeconds( fileSize * 8 / bps);
            return this.FormatDuration(t);
        }

        // hours minutes seconds
        private string FormatDuration(TimeSpan t)
        {
            var format = @"{0}{1}{2}";
            // Hours and minutes are tested on Duration() but printed from the signed components,
            // so a negative span prints negative numbers.
            var hoursString = (t.Duration().Hours <= 0) ? string.Empty : string.Format("{0} h{1} ", t.Hours, t.Hours == 1 ? string.Empty : "s");
            var minutesString = (t.Duration().Minutes <= 0) ? string.Empty : string.Format("{0} min{1} ", t.Minutes, t.Minutes == 1 ? string.Empty : "s");
            // Seconds are left out once the span reaches an hour, so 1:02:05 shows as "1 h 2 mins
            // ".
            var secondsString = (t.Duration().Hours > 0 || t.Duration().Seconds <= 0) ? string.Empty : string.Format("{0} sec{1}", t.Seconds, t.Seconds == 1 ? string.Empty : "s");
            var ret = string.Format(format, hoursString, minutesString, secondsString);
            // None of the pieces above ends in ", ", so this trim only matters if the formats
            // change.
            if (ret.EndsWith(", ")) { ret = ret.Substring(0, ret.Length - 2); }
            // An empty result, for a span under one second, reads "0 seconds" rather than blank.
            if (string.IsNullOrEmpty(ret)) { ret = "0 seconds"; }
            return ret;
        }

        /// <summary>
        /// Puts every display field back to its idle value, then shows the recording the last
        /// call state carries, if any; both the settings and call-state notifications land here.
        /// </summary>
        private void RefreshValues()
        {
            this.IsOnCall = false;
            this.CallStatus = "";

            this.RecStatus = string.Empty;
            this.RecSize = string.Empty;
            this.RecTime = string.Empty;
            this.PauseVisible = false;
            this.StartVisible = false;
            this.StopVisible = false;
            this.MuteVisible = false;
            this.IsMicMuted = false;
            this.MicLevel = 0;
            this.SpkLevel = 0;

            if (!(_selection.Selected?.state is TrackInfo track))
            {
                this.StartVisible = true;
                return;
            }
            SetRecording();
            this.IsOnCall = true;
            this.CallStatus = _selection.Selected.Value.name;
            this.RecStatus = track.IsPaused ? "Paused" : "Recording";
            this.RecTime = GetRecordingTime(track.Offset, _bitsPerSecond);
            this.RecSize = string.Format("{0:0.0} MB", track.Offset / (1024.0 * 1024.0));
            this.StartVisible = false;
            this.PauseVisible = true;
            this.StopVisible = true;
            this.MuteVisible = true;
            this.IsMicMuted = track.IsMicMuted;
            this.MicLevel = track.Volume;
            this.SpkLevel = track.Gain;
        }

        /// <summary>
        /// Enables/Disables recording
        /// Sets labels
        /// </summary>
        private void SetRecording()
        {
            this.RecStatus = "Recording";

            this.PauseVisible = false;
            this.StartVisible = true;
            this.StopVisible = false;
            this.MuteVisible = false;
            this.IsMicMuted = false;

            //empty the recording status labels
            this.RecSize = string.Empty;
            this.RecTime = string.Empty;
            this.MicLevel = 0;
            this.SpkLevel = 0;
       }
    }
}
