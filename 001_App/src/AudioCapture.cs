using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;

internal sealed class AudioCapture : IDeviceCapture
{
	public bool LoopbackMode;

	public MMDevice Device;

	private WaveFormat waveFormat;

	private WasapiCapture capture;

	private RecordingBuffer buffer;

	private volatile bool stopRequested;

	public event Action<Exception> OnError;

	private string GetDeviceType()
	{
		if (!LoopbackMode)
		{
			return "MIC";
		}
		return "LOOPBACK";
	}

	/// <summary>
	/// Each call replaces any previous capture and buffer, so buffers returned by earlier calls no
	/// longer receive data; returns null if initialization fails.
	/// </summary>
	public RecordingBuffer Run(bool start = true)
	{
		if (capture != null)
		{
			capture.StopRecording();
			capture.Dispose();
		}
		try
		{
			capture = !LoopbackMode ? new WasapiCapture(Device) : new WasapiLoopbackCapture(Device);
			capture.DataAvailable += OnDataAvailable;
			capture.RecordingStopped += OnRecordingStopped;
			waveFormat = capture.WaveFormat;
			Console.WriteLine(waveFormat);
			buffer = new RecordingBuffer(waveFormat);
			// The buffer holds at most one minute of audio, and with overflow allowed further
			// writes do not fail once it is full.
			buffer.SetMaxDuration(new TimeSpan(0, 1, 0));
			buffer.SetAllowOverflow(true);
			// With start false the capture is created but idle, and marked as deliberately stopped
			// so a later stop is not reported as an error.
			stopRequested = !start;
			if (start)
			{
				capture.StartRecording();
			}
			return buffer;
		}
		catch (Exception ex)
		{
			DiagnosticLog.LogWarning("Failed to initialize {$deviceType} capture {$exception}", new object[2]
			{
				GetDeviceType(),
				ex
			});
			return null;
		}
	}

	public string DeviceId
	{
		get
		{
			return Device?.ID;
		}
	}

	public string DisplayName
	{
		get
		{
			return Device?.FriendlyName + " (" + ((waveFormat == null) ? "Uninitialized)" : $"{waveFormat.SampleRate}hz, {waveFormat.Channels}ch)");
		}
	}

	public void Cancel()
	{
		stopRequested = true;
		WasapiCapture currentCapture = capture;
		if (currentCapture != null)
		{
			if (currentCapture.CaptureState == CaptureState.Stopped)
			{
				currentCapture.Dispose();
			}
			else
			{
				// Disposing inside RecordingStopped waits until the capture has actually stopped.
				currentCapture.RecordingStopped += delegate
				{
					currentCapture.Dispose();
				};
				currentCapture.StopRecording();
			}
		}
	}

	private void OnRecordingStopped(object sender, StoppedEventArgs e)
	{
		if (e.Exception != null)
		{
			DiagnosticLog.LogWarning("{$deviceType} device raised RecordingStopped with error {$exception}", new object[2]
			{
				GetDeviceType(),
				e.Exception
			});
		}
		else
		{
			DiagnosticLog.LogFormat("{$deviceType} device raised RecordingStopped", new object[1] { GetDeviceType() });
		}
		// Errors are forwarded only for unrequested stops; Cancel and Pause set stopRequested
		// first so their stops stay silent.
		if (e.Exception == null || stopRequested)
		{
			return;
		}
		Action<Exception> handler = OnError;
		if (handler != null)
		{
			// The handler runs on a pool thread, off the capture callback thread.
			System.Threading.Tasks.Task.Run(delegate
			{
				handler(e.Exception);
			});
		}
	}

	private void OnDataAvailable(object sender, WaveInEventArgs e)
	{
		try
		{
			if (e.BytesRecorded != 0)
			{
				// A zero-length callback is ignored, and write failures are logged rather than
				// thrown into the capture thread.
				buffer.Write(e.Buffer, 0, e.BytesRecorded);
			}
		}
		catch (Exception ex)
		{
			DiagnosticLog.LogWarning("{$deviceType} device DataAvailable failed. {$exception}", new object[2]
			{
				GetDeviceType(),
				ex
			});
		}
	}

	public void Pause()
	{
		stopRequested = true;
		if (capture != null)
		{
			capture.StopRecording();
		}
	}

	public void Resume()
	{
		stopRequested = false;
		if (capture != null)
		{
			capture.StartRecording();
		}
	}
}
