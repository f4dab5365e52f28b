/*
 * Plays one opened recording through a chain of file reader, optional mono mix, tempo stage and
 * gain into a WaveOutEvent on the device chosen in PlayerSettings, and reports length, position
 * and end to the UI through events. Open builds the chain and the output, Play, Pause, Stop and
 * Seek drive them, and Close or Dispose tear them down. The reported position comes from what the
 * device has played, not what the reader has read, using a base pair that Open, Seek, Stop, speed
 * changes and every reopen reset together. When the device errors, stalls, disappears, or the
 * saved or default device changes, ReopenOutput rebuilds the output at the heard position and
 * resumes if it was playing. Endpoint callbacks and settings changes are posted to the dispatcher
 * of the thread that created the service.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvtaTec.RecorderPlayer.Models;

namespace EvtaTec.RecorderPlayer.Services
{
    /// <summary>
    /// Plays WAV/MP3 recordings with pitch-preserving speed control.
    /// Pipeline: AudioFileReader (IEEE float, native rate, 1-2ch) -> mono mix -> SoundTouch -> gain -> ToWaveProvider -> WaveOutEvent.
    /// Speed never changes pitch (SoundTouch); the digital gain at the very end is the volume boost.
    /// </summary>
    public sealed class PlaybackService : IDisposable
    {
        /// <summary>
        /// How long the position may stay still while playing before OnTick treats playback as
        /// stalled and reopens the output.
        /// </summary>
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(2);

        private readonly DispatcherTimer _timer;
        private readonly Dispatcher _dispatcher;
        private WaveOutEvent _output;
        private AudioFileReader _reader;
        private SoundTouchSampleProvider _tempo;
        private GainSampleProvider _gainStage;
        private MonoMixSampleProvider _mix;
        private bool _mixToMono;
        private bool _manualStop;
        private MMDeviceEnumerator _deviceEnumerator;
        private DeviceNotificationClient _deviceNotifications;
        private bool _reopenPending;
        /// <summary>
        /// Stall reopens since the position last moved; OnTick gives up on the third stall in a
        /// row.
        /// </summary>
        private int _stallRecoveries;
        /// <summary>
        /// Position base: the source second at the last rebase; _basePlayedSec is the device-played
        /// second at that moment.
        /// </summary>
        private double _baseSourceSec;
        private double _basePlayedSec;
        /// <summary>
        /// Device id read from settings at the last CreateOutput; Play and OnPlayerSettingsChanged
        /// compare the current setting against it to detect a change.
        /// </summary>
        private string _savedDeviceId = "";
        /// <summary>
        /// Endpoint actually in use: the default endpoint's id when on the Windows default, so
        /// OnDeviceEvent can match its removal.
        /// </summary>
        private string _activeEndpointId = "";
        private bool _onWindowsDefault = true;
        /// <summary>
        /// No real position is -1, so the first tick after ResetWatchdog always counts as movement.
        /// </summary>
        private double _lastTickPosition = -1.0;
        /// <summary>
        /// MaxValue means no stall is being timed.
        /// </summary>
        private DateTime _stalledSince = DateTime.MaxValue;

        public event Action<double> PositionChanged;
        public event Action<double> MediaOpened;
        public event Action MediaEnded;

        public Action<string> DiagnosticLog { get; set; }

        public PlaybackService()
        {
            // Captured so endpoint callbacks, which may arrive on other threads, can be posted
            // back to this thread.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _timer.Tick += (_, __) => OnTick();
            // A static event holds a reference to this service until Dispose unsubscribes.
            PlayerSettings.Changed += OnPlayerSettingsChanged;
            try
            {
                _deviceEnumerator = new MMDeviceEnumerator();
                _deviceNotifications = new DeviceNotificationClient(this);
                _deviceEnumerator.RegisterEndpointNotificationCallback(_deviceNotifications);
            }
            catch (Exception ex)
            {
                // A null client tells Dispose there is nothing to unregister; playback still
                // works, and the watchdog and the check in Play still catch device changes.
                _deviceNotifications = null;
                Log("Device change notifications unavailable: " + ex.Message);
            }
        }

        public bool IsPlaying { get; private set; }

        public double PositionSec
        {
            get
            {
                if (_reader == null) return 0.0;
                double played = DevicePlayedSec;
                // NaN means no output or a failed position query; the reader position is used
                // instead, though it runs ahead by the buffered audio.
                if (double.IsNaN(played)) return _reader.CurrentTime.TotalSeconds;

                // the reader runs ahead of the device by the output buffer, so count what the device played
                double position = _baseSourceSec + (played - _basePlayedSec) * _speed;
                // Example: after a seek to 10 s at speed 1.5 with 4 s played on the device,
                // position is 10 + 4 × 1.5 = 16 s; if the reader has only reached 15.8 s the
                // result is 15.8, then clamped to between 0 and the total length.
                double readSec = _reader.CurrentTime.TotalSeconds;
                if (position > readSec) position = readSec;
                double total = _reader.TotalTime.TotalSeconds;
                if (position < 0) return 0.0;
                return position > total ? total : position;
            }
        }

        private double DevicePlayedSec
        {
            get
            {
                WaveOutEvent output = _output;
                if (output == null) return double.NaN;
                try
                {
                    // GetPosition counts bytes in the output format, so dividing by bytes per
                    // second gives seconds played.
                    return (double)output.GetPosition() / output.OutputWaveFormat.AverageBytesPerSecond;
                }
                catch
                {
                    return double.NaN;
                }
            }
        }

        private double _speed = 1.0;
        public double Speed
        {
            get => _speed;
            set
            {
                // With no file open only the stored speed changes; Open applies it to the next
                // tempo stage.
                if (_tempo != null)
                {
                    // rebase so the position stays continuous across the tempo change
                    _baseSourceSec = PositionSec;
                    // The rebase must run before _speed changes, because PositionSec above still
                    // scales by the old speed.
                    double played = DevicePlayedSec;
                    _basePlayedSec = double.IsNaN(played) ? 0.0 : played;
                    _tempo.Tempo = value;
                }
                _speed = value;
            }
        }

        private double _gain = 1.0;
        public double Gain
        {
            get => _gain;
            // Stored so Open can apply it to the next file's gain stage.
            set { _gain = value; if (_gainStage != null) _gainStage.Gain = value; }
        }

        public bool MixToMono
        {
            get => _mixToMono;
            set { _mixToMono = value; if (_mix != null) _mix.Enabled = value; }
        }

        public void Open(string path)
        {
            // The previous file's output and reader are released before the new ones are made.
            CloseCurrent();

            // AudioFileReader gives 32-bit float samples at the file's native rate.
            _reader = new AudioFileReader(path);
            _mix = new MonoMixSampleProvider(_reader) { Enabled = _mixToMono };
            _tempo = new SoundTouchSampleProvider(_mix) { Tempo = _speed };
            _gainStage = new GainSampleProvider(_tempo) { Gain = _gain };

            // CreateOutput reads from _gainStage, so the chain must exist first; if it throws,
            // Open throws with the reader still open.
            CreateOutput();
            _baseSourceSec = 0.0;
            _basePlayedSec = 0.0;
            // Reports the total length in seconds.
            MediaOpened?.Invoke(_reader.TotalTime.TotalSeconds);
        }

        public void Play()
        {
            if (_output == null) return;
            // The device setting is re-read from the file on each Play; a mismatch reopens without
            // forcing play, since IsPlaying is still false here.
            if (!string.Equals(PlayerSettings.Load().PlaybackDeviceId, _savedDeviceId, StringComparison.OrdinalIgnoreCase))
                ReopenOutput("playback device setting changed", false, false);
            // A reopen that found no device has already ended playback.
            if (_output == null) return;
            try { _output.Play(); }
            catch (Exception ex)
            {
                Log("Play failed on the current device, reopening: " + ex.Message);
                // Treats the device as gone, so the old output is disposed in the background, then
                // tries playing once on the new output.
                ReopenOutput("play failed", false, true);
                if (!TryOutput(o => o.Play()))
                {
                    // With no output left the reopen has already ended playback.
                    if (_output != null) Ended();
                    return;
                }
            }
            IsPlaying = true;
            // Makes the first tick count as movement so the stall clock starts fresh.
            ResetWatchdog();
            _timer.Start();
        }

        public void Pause()
        {
            if (_output == null) return;
            // A failing device call is only logged; the service still counts itself as paused.
            TryOutput(o => o.Pause());
            IsPlaying = false;
            _timer.Stop();
            PositionChanged?.Invoke(PositionSec);
        }

        public void Stop()
        {
            if (_output == null) return;
            // Suppresses the PlaybackStopped event this Stop will raise, so it is not taken for
            // the end of the file. An output that is already stopped raises none.
            _manualStop = _output.PlaybackState != PlaybackState.Stopped;
            // Rewinding the reader and clearing the tempo stage's buffers lets the next Play start
            // at zero with no leftover audio.
            TryOutput(o => o.Stop());
            _reader.CurrentTime = TimeSpan.Zero;
            _tempo.Reset();
            _baseSourceSec = 0.0;
            _basePlayedSec = 0.0;
            IsPlaying = false;
            _timer.Stop();
            PositionChanged?.Invoke(0);
        }

        public void Seek(double seconds)
        {
            if (_reader == null) return;
            bool wasPlaying = IsPlaying;
            // Stopping the output drops audio already buffered from the old position.
            _manualStop = _output != null && _output.PlaybackState != PlaybackState.Stopped;
            TryOutput(o => o.Stop());
            _tempo.Reset();
            // Example: -3 becomes 0, and 500 on a 120 s file becomes 120.
            seconds = Math.Max(0, Math.Min(seconds, _reader.TotalTime.TotalSeconds));
            _reader.CurrentTime = TimeSpan.FromSeconds(seconds);
            _baseSourceSec = seconds;
            _basePlayedSec = 0.0;
            // Play re-checks the device setting and restarts the timer and watchdog.
            if (wasPlaying) Play();
            PositionChanged?.Invoke(PositionSec);
        }

        private void OnPlaybackStopped(object sender, StoppedEventArgs e)
        {
            if (_manualStop)
            {
                // The flag is consumed by exactly one stop event.
                _manualStop = false;
                return;
            }
            if (e.Exception != null)
            {
                Log("Playback stopped with an error, reopening: " + e.Exception.Message);
                // An error stop happens mid-play, so playback resumes, and the failed device is
                // released in the background.
                ReopenOutput("output error", true, true);
                return;
            }
            // the read stream drained: playback reached the end
            Ended();
        }

        private void Ended()
        {
            IsPlaying = false;
            _timer.Stop();
            MediaEnded?.Invoke();
        }

        /// <summary>
        /// Runs every 200 ms while the timer is on; also serves as the stall watchdog.
        /// </summary>
        private void OnTick()
        {
            double position = PositionSec;
            PositionChanged?.Invoke(position);
            if (!IsPlaying || _reader == null) return;

            // watchdog: the position must keep moving while playing
            if (Math.Abs(position - _lastTickPosition) > 0.01)
            {
                // More than 0.01 s of movement clears the stall clock and the recovery count.
                _lastTickPosition = position;
                _stalledSince = DateTime.MaxValue;
                _stallRecoveries = 0;
                return;
            }
            if (_stalledSince == DateTime.MaxValue)
            {
                // The first still tick only starts the clock, so a stall needs at least
                // StallTimeout of still ticks.
                _stalledSince = DateTime.UtcNow;
                return;
            }
            if (DateTime.UtcNow - _stalledSince < StallTimeout) return;

            if (_stallRecoveries >= 2)
            {
                Log("Playback is not progressing on any device, stopping");
                // The stuck output is released in the background and a fresh idle one made, so a
                // later Play has an output; if none can be made, _output stays null and the
                // controls do nothing until the next Open.
                ReleaseOutput(true);
                try { CreateOutput(); }
                catch (Exception ex) { Log("No playback device available: " + ex.Message); }
                Ended();
                return;
            }
            _stallRecoveries++;
            ReopenOutput("playback stalled", true, true);
        }

        private void ResetWatchdog()
        {
            _lastTickPosition = -1.0;
            _stalledSince = DateTime.MaxValue;
        }

        private void CreateOutput()
        {
            // Settings are read from the file on every output creation, not cached.
            PlayerSettings settings = PlayerSettings.Load();
            _savedDeviceId = settings.PlaybackDeviceId ?? "";
            // -1 is the WaveOut default device; it is returned here when the saved id is empty or
            // not connected.
            int deviceNumber = PlaybackDeviceResolver.Resolve(_savedDeviceId);
            if (deviceNumber == -1 && _savedDeviceId.Length > 0)
                Log("Playback device '" + settings.PlaybackDeviceName + "' not connected, using the Windows default");
            try
            {
                OpenOutputOn(deviceNumber);
            }
            catch (Exception ex) when (deviceNumber != -1)
            {
                Log("Opening playback device '" + settings.PlaybackDeviceName + "' failed, using the Windows default: " + ex.Message);
                deviceNumber = -1;
                OpenOutputOn(deviceNumber);
            }
            _onWindowsDefault = deviceNumber == -1;
            _activeEndpointId = _onWindowsDefault ? DefaultEndpointId() : _savedDeviceId;
        }

        private void OpenOutputOn(int deviceNumber)
        {
            // The 200 ms latency sets how far the reader runs ahead of the device, which
            // PositionSec corrects for.
            var output = new WaveOutEvent { DesiredLatency = 200, DeviceNumber = deviceNumber };
            try
            {
                output.Init(_gainStage.ToWaveProvider());
            }
            catch
            {
                // The half-initialised output is disposed so it is not leaked; _output keeps its
                // previous null.
                try { output.Dispose(); } catch { }
                throw;
            }
            output.PlaybackStopped += OnPlaybackStopped;
            _output = output;
        }

        private void ReleaseOutput(bool inBackground = false)
        {
            WaveOutEvent output = _output;
            // Clearing the field and unhooking the handler first keeps this output's stop event
            // from being taken as the end of the file.
            _output = null;
            if (output == null) return;
            output.PlaybackStopped -= OnPlaybackStopped;

            Action close = () =>
            {
                try { output.Dispose(); }
                catch (Exception ex) { Log("Closing the playback device failed: " + ex.Message); }
            };
            // a device that is gone is closed off the UI thread
            if (inBackground)
            {
                // Closing failures are then logged from a worker thread, so DiagnosticLog may be
                // called off the UI thread.
                Task.Run(close);
                return;
            }
            close();
        }

        private void ReopenOutput(string reason, bool forcePlay, bool deviceGone)
        {
            if (_reader == null || _gainStage == null) return;
            bool resume = forcePlay || IsPlaying;
            // Read before the release, since PositionSec needs the old output's played count.
            double position = PositionSec;
            ReleaseOutput(deviceGone);
            _tempo.Reset();
            // Moves the reader back to what was heard, so audio buffered but not yet played is
            // played again.
            _reader.CurrentTime = TimeSpan.FromSeconds(position);
            _baseSourceSec = position;
            _basePlayedSec = 0.0;
            try
            {
                CreateOutput();
            }
            catch (Exception ex)
            {
                Log("No playback device available (" + reason + "): " + ex.Message);
                // With no output left, playback ends and _output stays null.
                Ended();
                return;
            }
            Log("Playback moved to " + (_onWindowsDefault ? "the Windows default device" : "the chosen playback device") + " (" + reason + ")");
            if (resume)
            {
                if (TryOutput(o => o.Play()))
                {
                    IsPlaying = true;
                    ResetWatchdog();
                    _timer.Start();
                }
                else
                {
                    Ended();
                }
            }
            PositionChanged?.Invoke(PositionSec);
        }

        private bool TryOutput(Action<WaveOutEvent> action)
        {
            // A local copy, so the call uses the output seen when the check was made.
            WaveOutEvent output = _output;
            if (output == null) return false;
            try
            {
                action(output);
                return true;
            }
            catch (Exception ex)
            {
                Log("Playback device call failed: " + ex.Message);
                return false;
            }
        }

        private string DefaultEndpointId()
        {
            try
            {
                // Empty when there is no enumerator or the lookup fails; a removal of the default
                // endpoint then matches nothing, leaving the default-change event and the
                // watchdog.
                return _deviceEnumerator?.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)?.ID ?? "";
            }
            catch
            {
                return "";
            }
        }

        private bool EndpointIsActive(string endpointId)
        {
            if (string.IsNullOrEmpty(endpointId) || _deviceEnumerator == null) return false;
            try
            {
                return _deviceEnumerator.GetDevice(endpointId).State == DeviceState.Active;
            }
            catch
            {
                return false;
            }
        }

        private void OnPlayerSettingsChanged()
        {
            if (_output == null) return;
            // Changes that leave the device id alone, such as MixToMono, do not reopen the output.
            if (string.Equals(PlayerSettings.Load().PlaybackDeviceId, _savedDeviceId, StringComparison.OrdinalIgnoreCase)) return;
            ScheduleReopen("playback device setting changed");
        }

        private void ScheduleReopen(string reason)
        {
            // Several events in a row lead to one reopen; Background priority runs it after more
            // urgent dispatcher work.
            if (_reopenPending) return;
            _reopenPending = true;
            _dispatcher.BeginInvoke(new Action(() =>
            {
                _reopenPending = false;
                // Close may have run meanwhile; the old device counts as gone when its endpoint is
                // no longer Active.
                if (_output != null)
                    ReopenOutput(reason, false, !EndpointIsActive(_activeEndpointId));
            }), DispatcherPriority.Background);
        }

        private void OnDeviceEvent(string deviceId, bool becameAvailable)
        {
            if (string.IsNullOrEmpty(deviceId)) return;
            // The endpoint in use went away.
            if (!becameAvailable && string.Equals(deviceId, _activeEndpointId, StringComparison.OrdinalIgnoreCase))
            {
                ScheduleReopen("playback device disconnected");
                return;
            }
            // The saved device came back while playback had fallen back to the Windows default.
            if (becameAvailable && _onWindowsDefault && _savedDeviceId.Length > 0
                && string.Equals(deviceId, _savedDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                ScheduleReopen("chosen playback device connected again");
            }
        }

        private void OnDefaultDeviceChanged()
        {
            // A new default matters only while following the default.
            if (_onWindowsDefault) ScheduleReopen("Windows default playback device changed");
        }

        private void Log(string line)
        {
            // A throwing log sink must not break playback.
            try { DiagnosticLog?.Invoke(line); }
            catch { }
        }

        public void Close()
        {
            CloseCurrent();
        }

        private void CloseCurrent()
        {
            _timer.Stop();
            IsPlaying = false;
            ReleaseOutput();
            _reader?.Dispose();
            // Nulling the stages makes the property setters only store their values until the next
            // Open.
            _reader = null; _mix = null; _tempo = null; _gainStage = null;
        }

        public void Dispose()
        {
            CloseCurrent();
            PlayerSettings.Changed -= OnPlayerSettingsChanged;
            // Device events stop reaching this service once it is disposed.
            if (_deviceNotifications != null) _deviceEnumerator.UnregisterEndpointNotificationCallback(_deviceNotifications);
            // Disposed even when registration failed and the enumerator was kept.
            _deviceEnumerator?.Dispose();
        }

        /// <summary>Forwards Windows audio endpoint events to the owner's UI thread.</summary>
        private sealed class DeviceNotificationClient : IMMNotificationClient
        {
            /// <summary>
            /// The service receiving the events; each callback only posts to its dispatcher.
            /// </summary>
            private readonly PlaybackService _owner;

            public DeviceNotificationClient(PlaybackService owner)
            {
                _owner = owner;
            }

            private void Post(Action action)
            {
                // Posting errors are swallowed, so a callback cannot throw back into the audio
                // system.
                try { _owner._dispatcher.BeginInvoke(action); }
                catch { }
            }

            public void OnDeviceStateChanged(string deviceId, DeviceState newState)
            {
                // Any state other than Active counts as the device becoming unavailable.
                Post(() => _owner.OnDeviceEvent(deviceId, newState == DeviceState.Active));
            }

            public void OnDeviceAdded(string pwstrDeviceId)
            {
                Post(() => _owner.OnDeviceEvent(pwstrDeviceId, true));
            }

            public void OnDeviceRemoved(string deviceId)
            {
                Post(() => _owner.OnDeviceEvent(deviceId, false));
            }

            public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
            {
                // Only the render/multimedia default matters, matching DefaultEndpointId.
                if (flow == DataFlow.Render && role == Role.Multimedia)
                    Post(() => _owner.OnDefaultDeviceChanged());
            }

            /// <summary>
            /// Property changes need no action.
            /// </summary>
            public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
            {
            }
        }
    }
}
