using System;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>A capture of one device into a RecordingBuffer (AudioCapture).</summary>
internal interface IDeviceCapture
{
    /// <summary>Raised, off the capture thread, when the device stops with an error it was not asked for.</summary>
    event Action<Exception> OnError;

    string DeviceId { get; }

    string DisplayName { get; }

    /// <summary>Opens the device and returns the buffer it fills, capturing at once unless start is false; null if it fails.</summary>
    RecordingBuffer Run(bool start = true);

    void Cancel();

    void Pause();

    void Resume();
}

/// <summary>
/// Records one side of the call (the microphone or the speakers) from a device it finds again: when
/// the device is lost or another one is wanted, a new capture takes over and its audio goes on in
/// the same ConcatenatedWaveProvider.
/// </summary>
internal sealed class ReconnectingRecorder
{
    /// <summary>The rate of the stream GetPlaybackHandle gives, which the combined capture's microphone is resampled to as well.</summary>
    internal const int SampleRate = 16000;

    private static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(250.0);

    private readonly string label;

    private readonly Func<TimeSpan, MMDevice> resolveDevice;

    private readonly Func<MMDevice, IDeviceCapture> createCapture;

    private readonly Func<RecordingBuffer, IWaveProvider> convert;

    private readonly object sync = new object();

    private IDeviceCapture capture;

    private RecordingBuffer buffer;

    private ConcatenatedWaveProvider playback;

    private bool muted;

    private volatile bool paused;

    private volatile bool stopped;

    /// <param name="resolveDevice">The device to record, given how long it has been missing; null while there is none.</param>
    /// <param name="createCapture">A capture of the device.</param>
    /// <param name="convert">Makes a device's buffer the 16-bit mono stream at SampleRate; null for Media Foundation's resampler.</param>
    public ReconnectingRecorder(string label, Func<TimeSpan, MMDevice> resolveDevice, Func<MMDevice, IDeviceCapture> createCapture, Func<RecordingBuffer, IWaveProvider> convert)
    {
        this.label = label;
        this.resolveDevice = resolveDevice;
        this.createCapture = createCapture;
        this.convert = convert ?? Resample;
    }

    public RecordingBuffer GetCurrentBuffer()
    {
        return buffer;
    }

    public void SetMuted(bool value)
    {
        lock (sync)
        {
            muted = value;
            if (buffer != null)
            {
                buffer.muted = value;
            }
        }
    }

    /// <summary>
    /// Finds the device and starts capturing. With waitForDevice a missing device is looked for
    /// again until AudioCaptureManager.DeviceWaitTimeout, before the resolver falls back to a
    /// default device; without it the fallback comes at once.
    /// </summary>
    public bool TryConnect(bool waitForDevice)
    {
        TimeSpan waited = waitForDevice ? TimeSpan.Zero : AudioCaptureManager.DeviceWaitTimeout;
        MMDevice device = resolveDevice(waited);
        while (device == null && waited < AudioCaptureManager.DeviceWaitTimeout && !stopped)
        {
            Thread.Sleep(RetryInterval);
            waited += RetryInterval;
            device = resolveDevice(waited);
        }
        return device != null && Connect(device);
    }

    private bool Connect(MMDevice device)
    {
        IDeviceCapture next = createCapture(device);
        RecordingBuffer nextBuffer = next.Run(!paused);
        if (nextBuffer == null)
        {
            next.Cancel();
            return false;
        }
        next.OnError += OnCaptureError;
        lock (sync)
        {
            IDeviceCapture previous = capture;
            nextBuffer.muted = muted;
            capture = next;
            buffer = nextBuffer;
            playback?.Switch(convert(nextBuffer), nextBuffer);
            previous?.Cancel();
        }
        DiagnosticLog.LogFormat("{label} records from {device}", label, next.DisplayName);
        return true;
    }

    /// <summary>The stream the MP3 writer reads: 16-bit mono at SampleRate, whatever the device.</summary>
    public ConcatenatedWaveProvider GetPlaybackHandle()
    {
        lock (sync)
        {
            return playback ?? (playback = new ConcatenatedWaveProvider(convert(buffer), buffer));
        }
    }

    private static IWaveProvider Resample(RecordingBuffer source)
    {
        return new SampleToWaveProvider16(new MediaFoundationResampler(source, WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1)).ToSampleProvider());
    }

    /// <summary>The ID of the device being recorded.</summary>
    public string GetDeviceId()
    {
        return capture?.DeviceId;
    }

    /// <summary>Moves to the device with the given ID; null, or the current device, changes nothing.</summary>
    public void SwitchToDevice(string deviceId, string reason)
    {
        if (deviceId == null || stopped || string.Equals(deviceId, GetDeviceId(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        DiagnosticLog.LogFormat("{label}: {reason}", label, reason);
        try
        {
            Connect(new MMDeviceEnumerator().GetDevice(deviceId));
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning("{label} could not move to {device}: {message}", label, deviceId, ex.Message);
        }
    }

    public void Stop()
    {
        stopped = true;
        lock (sync)
        {
            capture?.Cancel();
        }
    }

    /// <summary>Stops the device until StartSource, as for a pause; a device found meanwhile is opened stopped.</summary>
    public void StopSource()
    {
        paused = true;
        lock (sync)
        {
            capture?.Pause();
        }
    }

    public void StartSource()
    {
        paused = false;
        lock (sync)
        {
            capture?.Resume();
        }
    }

    private void OnCaptureError(Exception ex)
    {
        DiagnosticLog.LogWarning("{label} lost its device, reconnecting: {message}", label, ex.Message);
        if (!stopped && !TryConnect(true))
        {
            DiagnosticLog.LogWarning("{label} found no device to record", label);
        }
    }
}
