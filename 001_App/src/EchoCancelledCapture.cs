using System;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;

/// <summary>
/// The microphone recorded through the Voice Capture DSP (EchoCancelerDevice), which takes the
/// speakers' sound out of it: the DSP captures the microphone and the speakers itself and gives
/// the cleaned microphone, 16 kHz 16-bit mono, into a RecordingBuffer. Windows only. A device lost
/// while capturing is reported as state 4, outside NAudio's CaptureState values.
/// </summary>
internal sealed class EchoCancelledCapture : IDisposable
{
    private const CaptureState DeviceLost = (CaptureState)4;

    private static readonly WaveFormat OutputFormat = new WaveFormat(ReconnectingRecorder.SampleRate, 16, 1);

    private readonly string captureName;

    private readonly string renderName;

    private readonly string captureId;

    private readonly string renderId;

    private readonly Subject<CaptureState> states = new Subject<CaptureState>();

    private EchoCancelerDevice device;

    private RecordingBuffer buffer;

    private Thread thread;

    private volatile bool running;

    private volatile bool paused;

    /// <param name="settings">Not read: the DSP gives its own format, which the writer resamples.</param>
    public EchoCancelledCapture(string captureName, string renderName, string captureId, string renderId, EncoderSettings settings)
    {
        this.captureName = captureName;
        this.renderName = renderName;
        this.captureId = captureId;
        this.renderId = renderId;
    }

    public IObservable<CaptureState> GetStateChanges()
    {
        return states;
    }

    /// <summary>Sets up the DSP for the device pair and starts capturing; throws if the DSP cannot be had or set up.</summary>
    public RecordingBuffer Start()
    {
        Exception failure = null;
        using (ManualResetEventSlim opened = new ManualResetEventSlim())
        {
            // The DSP is made and read on a thread of its own (in the multithreaded apartment, as
            // new threads are), whichever thread starts it.
            thread = new Thread(() =>
            {
                try
                {
                    Open();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                opened.Set();
                if (failure == null)
                {
                    Run();
                }
            }) { IsBackground = true };
            thread.Start();
            opened.Wait();
        }
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        states.OnNext(CaptureState.Capturing);
        return buffer;
    }

    private void Open()
    {
        device = new EchoCancelerDevice();
        device.SetSystemMode(AecSystemMode.SingleChannelAec);
        if (!device.SetDevicePair(captureId, renderId))
        {
            throw new InvalidOperationException("The echo canceller does not take the devices " + captureName + " and " + renderName + ".");
        }
        device.SetOutputFormat(0, OutputFormat);
        buffer = new RecordingBuffer(OutputFormat);
        buffer.SetMaxDuration(TimeSpan.FromMinutes(1.0));
        buffer.SetAllowOverflow(true);
        running = true;
    }

    /// <summary>Takes what the DSP has captured every 10 ms; while paused it is dropped.</summary>
    private void Run()
    {
        IMediaObject mediaObject = device.GetMediaObject();
        byte[] data = new byte[OutputFormat.AverageBytesPerSecond];
        DmoOutputDataBuffer[] outputs = { new DmoOutputDataBuffer(data.Length) };
        try
        {
            while (running)
            {
                do
                {
                    ((MediaBuffer)outputs[0].MediaBuffer).Length = 0;
                    EchoCancelerDevice.ThrowIfFailed(mediaObject.ProcessOutput(DmoProcessOutputFlags.None, 1, outputs, out int _));
                    int length = outputs[0].Length;
                    if (length > 0 && !paused)
                    {
                        outputs[0].RetrieveData(data, 0);
                        buffer.Write(data, 0, length);
                    }
                }
                while (running && outputs[0].MoreDataAvailable);
                Thread.Sleep(10);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning("Echo-cancelled capture of {capture} and {render} stopped: {message}", captureName, renderName, ex.Message);
            running = false;
            states.OnNext(DeviceLost);
        }
        finally
        {
            outputs[0].Dispose();
        }
    }

    public void Pause()
    {
        paused = true;
    }

    public void Resume()
    {
        paused = false;
    }

    /// <summary>Stops capturing and lets the devices go.</summary>
    public void Stop()
    {
        running = false;
        if (thread != null && thread != Thread.CurrentThread)
        {
            thread.Join(TimeSpan.FromSeconds(1.0));
        }
        device?.Dispose();
        device = null;
        states.OnNext(CaptureState.Stopped);
    }

    public void Dispose()
    {
        Stop();
    }
}
