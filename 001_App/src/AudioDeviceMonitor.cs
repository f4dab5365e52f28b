/*
 * Tracks the machine's active playback and recording endpoints and their default devices, and
 * pushes a fresh snapshot to observers whenever the system reports a device change. The
 * constructor takes a first snapshot, then registers a change notifier whose events rebuild the
 * whole snapshot. Each rebuild replaces the shared snapshot object and delivers it to every
 * observer under the observer-list lock. New subscribers get the current snapshot at once.
 */
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class AudioDeviceMonitor : IObservable<AudioDeviceSnapshot>, AudioDeviceSource
{
    /// <summary>
    /// Replaced by a new object on each rebuild; MicDevList, SpkDevList, HasMic and HasSpk read
    /// whichever snapshot is current.
    /// </summary>
    private AudioDeviceSnapshot status;
    private DeviceChangeNotifier mDeviceNotificationClient;
    // The enumerator holds the endpoint registration, so it is kept as long as the monitor.
    private MMDeviceEnumerator deviceEnumerator;
    private IList<IObserver<AudioDeviceSnapshot>> observers = new List<IObserver<AudioDeviceSnapshot>>();

    public List<string> MicDevList => status.RecordingDeviceList;
    public List<string> SpkDevList => status.PlaybackDeviceList;
    public bool HasMic => MicDevList.Count > 0;
    public bool HasSpk => SpkDevList.Count > 0;

    public AudioDeviceMonitor()
    {
        // Runs before any observer can subscribe, so this first snapshot is only stored, not
        // delivered.
        GetAudioDevices();
        deviceEnumerator = new MMDeviceEnumerator();
        mDeviceNotificationClient = new DeviceChangeNotifier();
        mDeviceNotificationClient.Subscribe(OnDevicesChanged);

        try
        {
            // If registration fails, the warning is logged and the monitor keeps the initial
            // snapshot but gets no system change notifications.
            deviceEnumerator.RegisterEndpointNotificationCallback(mDeviceNotificationClient);
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning("Unable to register audio device notification callback: {0}", new object[] { ex.Message });
        }
    }

    private void GetAudioDevices()
    {
        var devices = new MMDeviceEnumerator();
        devices.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active);
        status = new AudioDeviceSnapshot();

        var playbackDevices = devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        status.PlaybackDeviceList = GetDevicesNamesList(playbackDevices);
        var recordingDevices = devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();
        status.RecordingDeviceList = GetDevicesNamesList(recordingDevices);
        // Default names come from separate lookups that return an empty string on failure, so a
        // snapshot can list devices and still have no default.
        status.DefaultSpeakers = GetDefaultRenderDeviceName();
        status.DefaultMicrophone = GetDefaultCaptureDeviceName();

        // OnNext runs while the lock is held, so Subscribe and unsubscribing on other threads wait
        // until delivery finishes.
        lock (observers)
        {
            foreach (var observer in observers)
            {
                observer.OnNext(status);
            }
        }
    }

    /// <summary>
    /// Devices whose friendly name throws are skipped; e.g. three endpoints with one failing give
    /// two names.
    /// </summary>
    private List<string> GetDevicesNamesList(List<MMDevice> devices)
    {
        var names = new List<string>();
        foreach (var device in devices)
        {
            try
            {
                names.Add(device.FriendlyName);
            }
            catch { }
        }
        return names;
    }

    /// <summary>
    /// Prefers the Communications default and asks for the Multimedia default only when that name
    /// is null; any exception leaves the empty string.
    /// </summary>
    public string GetDefaultRenderDeviceName()
    {
        string defaultOutputDevice = string.Empty;

        try
        {
            var devices = new MMDeviceEnumerator();
            defaultOutputDevice = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications).FriendlyName;

            if (defaultOutputDevice == null)
                defaultOutputDevice = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).FriendlyName;

            DiagnosticLog.LogFormat("[NOTIFY] Default Output Device is : {0}", new object[] { defaultOutputDevice });
        }
        catch (Exception e)
        {
            DiagnosticLog.LogWarning("[NOTIFY] Okay eh?: {0}", new object[] { e.Message });
        }

        return defaultOutputDevice;
    }

    /// <summary>
    /// Uses the same lookup order and failure result as GetDefaultRenderDeviceName, for capture
    /// endpoints.
    /// </summary>
    public string GetDefaultCaptureDeviceName()
    {
        string defaultRecordDevice = string.Empty;

        try
        {
            var devices = new MMDeviceEnumerator();
            defaultRecordDevice = devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).FriendlyName;

            if (defaultRecordDevice == null)
                defaultRecordDevice = devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia).FriendlyName;

            DiagnosticLog.LogFormat("[NOTIFY] Default Capture Device is : {0}", new object[] { defaultRecordDevice });
        }
        catch (Exception e)
        {
            DiagnosticLog.LogWarning("[NOTIFY] Okay eh?: {0}", new object[] { e.Message });
        }

        return defaultRecordDevice;
    }

    public IDisposable Subscribe(IObserver<AudioDeviceSnapshot> observer)
    {
        lock (observers)
        {
            if (!observers.Contains(observer))
            {
                observers.Add(observer);
                // A duplicate subscription gets no snapshot but still returns an unsubscriber.
                observer.OnNext(status);
            }
        }
        return new AudioDeviceUnsubscriber(observers, observer);
    }

    /// <summary>
    /// Any device event, whatever its kind, triggers a full re-enumeration.
    /// </summary>
    private void OnDevicesChanged(object sender, EventArgs e)
    {
        GetAudioDevices();
    }

    private sealed class AudioDeviceUnsubscriber : IDisposable
    {
        private IList<IObserver<AudioDeviceSnapshot>> _observers;
        private IObserver<AudioDeviceSnapshot> _observer;

        public AudioDeviceUnsubscriber(IList<IObserver<AudioDeviceSnapshot>> observers, IObserver<AudioDeviceSnapshot> observer)
        {
            this._observers = observers;
            this._observer = observer;
        }

        public void Dispose()
        {
            lock (_observers)
            {
                // Checking under the same lock as Subscribe and the broadcast makes repeated
                // Dispose calls do nothing.
                if (_observer != null && _observers.Contains(_observer))
                    _observers.Remove(_observer);
            }
        }
    }
}
