using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ReactiveUI;

/// <summary>
/// Sequential layout with fixed-size string and array fields: field order and SizeConst values set
/// the native byte layout, so neither can change without breaking the matching native structure.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal sealed class NativeRecord
{
	public byte Version;

	public byte Revision;

	public byte Flags;

	public byte State;

	public byte Mode;

	public byte Channel;

	public ushort Port;

	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
	public string Name;

	public byte Kind;

	public byte Category;

	public byte Priority;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 125)]
	public byte[] Payload = new byte[125];
}

internal sealed partial class AudioCaptureManager : AudioEncoder
{
	private const int DeviceLostState = 4;

	private EncoderSettings settings;

	private string outputPath = string.Empty;

	private string captureDeviceName;

	private string renderDeviceName;

	private string captureDeviceId;

	private string renderDeviceId;

	private string firstTrackPath;

	private string secondTrackPath;

	private FileStream outputStream;

	public RecordingState Status;

	private ReconnectingRecorder captureRecorder;

	private ReconnectingRecorder renderRecorder;

	private EchoCancelledCapture combinedCapture;

	private RecordingBuffer captureBuffer;

	private volatile bool isPaused;

	private volatile bool isSuspended;

	private Role? captureRole;

	private Role? renderRole;

	private Mp3Recorder recorder = new Mp3Recorder();

	private readonly DeviceChangeTracker captureTracker = new DeviceChangeTracker();

	private readonly DeviceChangeTracker renderTracker = new DeviceChangeTracker();

	private DeviceTarget captureTarget;

	private DeviceTarget renderTarget;

	private IStringListSource deviceNames;

	private Timer watchTimer;

	private int checking;

	private float captureGain = 1f;

	private float renderGain = 1f;

	private ActivationReport report;

	internal static readonly TimeSpan DeviceWaitTimeout = TimeSpan.FromSeconds(3.0);

	private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1.0);

	/// <summary>
	/// The recorder's buffer wins over the combined-capture buffer; only one of them is set at a
	/// time.
	/// </summary>
	private RecordingBuffer GetCaptureBuffer()
	{
		return captureRecorder?.GetCurrentBuffer() ?? captureBuffer;
	}

	public float GetCaptureVolume()
	{
		return GetCaptureBuffer()?.TakePeak() ?? 0f;
	}

	/// <summary>
	/// Returns 0 when there is no render recorder or buffer.
	/// </summary>
	public float GetRenderVolume()
	{
		return renderRecorder?.GetCurrentBuffer()?.TakePeak() ?? 0f;
	}

	public bool IsPaused
	{
		get
		{
			return isPaused;
		}
		set
		{
			isPaused = value;
			ApplyMute();
		}
	}

	public bool IsSuspended
	{
		get
		{
			return isSuspended;
		}
		set
		{
			isSuspended = value;
			ApplyMute();
		}
	}

	/// <summary>
	/// Audio is muted while either flag is set; clearing one flag leaves it muted if the other is
	/// still set.
	/// </summary>
	private bool IsMuted()
	{
		return isPaused || isSuspended;
	}

	private void ApplyMute()
	{
		bool muted = IsMuted();
		captureRecorder?.SetMuted(muted);
		if (captureBuffer != null)
		{
			captureBuffer.muted = muted;
		}
	}

	public AudioCaptureManager()
	{
	}

	public AudioCaptureManager(EncoderSettings encoderSettings)
	{
		settings = encoderSettings;
	}

	/// <summary>
	/// Every start resets the device trackers and targets, so state learned in an earlier session
	/// never leaks into this one. Errors from either capture path end up in the catch below, which
	/// stops the timer and recorders, closes the file and returns a report with IsCleared false.
	/// </summary>
	public ActivationReport StartCapture(string captureName, string renderName, string captureId, string renderId, string path, bool resume = false, IStringListSource names = null)
	{
		Status = RecordingState.Recording;
		isPaused = false;
		isSuspended = false;
		try
		{
			outputPath = path;
			captureDeviceName = captureName;
			renderDeviceName = renderName;
			captureDeviceId = captureId;
			renderDeviceId = renderId;
			deviceNames = names;
			captureTracker.lastDeviceId = (renderTracker.lastDeviceId = null);
			captureTarget = (renderTarget = null);
			captureRole = FindRole(DataFlow.Capture, captureName, captureId);
			renderRole = FindRole(DataFlow.Render, renderName, renderId);
			// Either setting sends capture through the combined path. If that path throws, it logs
			// the error, stops the combined capture, closes its file and falls back to separate
			// recorders started fresh, so a new file is created.
			if (this.settings.HighQualityResample || this.settings.NoiseShaping)
			{
				try
				{
					StartCombinedCapture();
				}
				catch (Exception ex)
				{
					DiagnosticLog.LogWarning(StringLookup.ape(-666972976) + ex.Message + ex.InnerException?.ToString());
					combinedCapture?.Dispose();
					combinedCapture = null;
					outputStream?.Close();
					StartRecorders(false);
				}
			}
			else
			{
				StartRecorders(false);
			}
			return report;
		}
		catch (Exception ex)
		{
			DiagnosticLog.LogWarning(ex.Message + ex.InnerException?.ToString());
			StopWatchTimer();
			StopRecorders();
			if (outputStream != null)
			{
				outputStream.Close();
			}
			Status = RecordingState.Stopped;
			if (report == null)
			{
				report = new ActivationReport
				{
					key = captureDeviceName,
					machineName = renderDeviceName
				};
			}
			report.IsCleared = false;
			report.message = ex.Message + ex.InnerException?.ToString();
			return report;
		}
	}

	/// <summary>
	/// With reuseExisting true, the earlier DeviceTarget is kept, so a device ID resolved earlier
	/// survives a restart. Otherwise a new target is built from the configured name and ID.
	/// </summary>
	private ReconnectingRecorder CreateRecorder(DataFlow flow, bool reuseExisting)
	{
		CaptureContext context = new CaptureContext();
		context.reuseExisting = reuseExisting;
		context.flow = flow;
		context.owner = this;
		context.isCapture = context.flow == DataFlow.Capture;
		context.label = (context.isCapture ? StringLookup.ape(-666964578) : StringLookup.ape(-666964576));
		context.volume = (context.isCapture ? captureGain : renderGain);
		context.role = (context.isCapture ? captureRole : renderRole);
		context.preference = deviceNames;
		context.selectedId = null;
		DeviceTarget target = context.reuseExisting ? (context.isCapture ? captureTarget : renderTarget) : null;
		if (target == null)
		{
			target = new DeviceTarget
			{
				deviceName = (context.isCapture ? captureDeviceName : renderDeviceName),
				deviceId = (context.isCapture ? captureDeviceId : renderDeviceId)
			};
		}
		// The target is published with a volatile write so other threads see it fully set up.
		Volatile.Write(ref context.target, target);
		if (context.isCapture)
		{
			captureTarget = context.target;
		}
		else
		{
			renderTarget = context.target;
		}
		DiagnosticLog.LogFormat(StringLookup.ape(-666972353), context.label, ((context.preference != null) ? StringLookup.ape(-666972302) : (StringLookup.ape(-666972388) + context.target.deviceName)));
		ReconnectingRecorder source = new ReconnectingRecorder(context.label, context.SelectDevice, context.CreateCapture, null);
		// A new capture recorder inherits the current pause or suspend state at once, so no
		// unmuted audio slips through between creation and the next ApplyMute.
		if (context.isCapture)
		{
			source.SetMuted(IsMuted());
		}
		return source;
	}

	/// <summary>
	/// Returns null until the wait reaches DeviceWaitTimeout, giving a missing device time to come
	/// back. After that it falls back to the default communications device, then the default
	/// multimedia device. A match also updates target.deviceId, so later lookups use the ID found.
	/// </summary>
	private static MMDevice ResolveDevice(DataFlow flow, string label, DeviceTarget target, TimeSpan waited)
	{
		MMDevice device = AudioDeviceLocator.TryFindActiveDevice(flow, target.deviceName, target.deviceId);
		if (device != null)
		{
			target.deviceId = device.ID;
			return device;
		}
		if (waited < DeviceWaitTimeout)
		{
			return null;
		}
		device = AudioDeviceLocator.GetDefaultDevice(flow, Role.Communications) ?? AudioDeviceLocator.GetDefaultDevice(flow, Role.Multimedia);
		if (device != null)
		{
			DiagnosticLog.LogFormat(StringLookup.ape(-666972330), label, target.deviceName, device.FriendlyName);
		}
		return device;
	}

	private static MMDevice FindListedDevice(DataFlow flow, IStringListSource names, string currentId)
	{
		DeviceSelection selection = new DeviceSelection();
		selection.targetId = currentId;
		foreach (string id in names.GetDeviceIds(flow == DataFlow.Capture).OrderBy(selection.IsNotTarget))
		{
			MMDevice device = AudioDeviceLocator.TryFindActiveDevice(flow, null, id);
			if (device != null)
			{
				return device;
			}
		}
		return null;
	}

	/// <summary>
	/// Any lookup failure is logged and gives null, so startup does not fail on role detection.
	/// </summary>
	private static Role? FindRole(DataFlow flow, string name, string id)
	{
		try
		{
			MMDevice device = AudioDeviceLocator.FindDevice(flow, name, id);
			return (device != null) ? AudioDeviceLocator.FindRoleByDeviceId(flow, device.ID) : null;
		}
		catch (Exception ex)
		{
			DiagnosticLog.LogWarning(StringLookup.ape(-666972172), ex.Message);
			return null;
		}
	}

	private void StartWatchTimer()
	{
		StopWatchTimer();
		watchTimer = new Timer(OnWatchTimer, null, PollInterval, PollInterval);
	}

	private void StopWatchTimer()
	{
		watchTimer?.Dispose();
		watchTimer = null;
	}

	/// <summary>
	/// The timer callback can fire again while a check is still running. The exchange lets only one
	/// check run at a time, and overlapping ticks are dropped, not queued. The finally block always
	/// clears the flag, even after an exception.
	/// </summary>
	private void CheckDevices()
	{
		if (Interlocked.Exchange(ref checking, 1) == 1)
		{
			return;
		}
		try
		{
			// The source is read once into a local, so one pass uses the same list for both flows.
			IStringListSource names = deviceNames;
			if (names != null)
			{
				FollowListedDevice(captureRecorder, DataFlow.Capture, names, captureRole, captureTracker);
				FollowListedDevice(renderRecorder, DataFlow.Render, names, renderRole, renderTracker);
			}
			else
			{
				FollowNamedDevice(captureRecorder, DataFlow.Capture, captureTarget);
				FollowNamedDevice(renderRecorder, DataFlow.Render, renderTarget);
			}
		}
		catch (Exception ex)
		{
			DiagnosticLog.LogWarning(StringLookup.ape(-666972218), ex.Message);
		}
		finally
		{
			Interlocked.Exchange(ref checking, 0);
		}
	}

	/// <summary>
	/// When the recorder is already on the target ID (compared case-insensitively), it is told
	/// null, meaning no switch. Otherwise it is given the active device's ID, if one exists.
	/// </summary>
	private static void FollowNamedDevice(ReconnectingRecorder source, DataFlow flow, DeviceTarget target)
	{
		if (source != null && target != null)
		{
			string currentId = source.GetDeviceId();
			if (currentId != null)
			{
				string newId = null;
				if (!string.Equals(currentId, target.deviceId, StringComparison.OrdinalIgnoreCase))
				{
					newId = AudioDeviceLocator.TryFindActiveDevice(flow, target.deviceName, target.deviceId)?.ID;
				}
				source.SwitchToDevice(newId, (newId == null) ? null : (StringLookup.ape(-666972639) + target.deviceName + StringLookup.ape(-666972658)));
			}
		}
	}

	private static void FollowListedDevice(ReconnectingRecorder source, DataFlow flow, IStringListSource names, Role? role, DeviceChangeTracker tracker)
	{
		if (source != null)
		{
			DefaultDeviceLookup lookup = new DefaultDeviceLookup();
			lookup.flow = flow;
			lookup.deviceId = source.GetDeviceId();
			if (lookup.deviceId == null)
			{
				return;
			}
			IReadOnlyList<string> candidates = names.GetDeviceIds(lookup.flow == DataFlow.Capture);
			if (!candidates.Any(lookup.IsRecordedDevice))
			{
				candidates = candidates.Where(lookup.IsActiveDevice).ToList();
			}
			string nextId = CandidateSelector.SelectFirstUnlisted(lookup.deviceId, candidates);
			source.SwitchToDevice(nextId, (nextId == null) ? null : (StringLookup.ape(-666972551) + GetDeviceName(nextId)));
			TrackDefaultDevice(source, lookup.flow, role, tracker);
		}
	}

	/// <summary>
	/// Logs once when the system default device has stayed the same for five polls in a row (about
	/// five seconds at the one-second interval) and differs from the device being recorded. The
	/// first ID ever seen sets the count to -1, so the startup default is never reported. Any later
	/// change resets the count to 0 and starts a new wait.
	/// </summary>
	private static void TrackDefaultDevice(ReconnectingRecorder source, DataFlow flow, Role? role, DeviceChangeTracker tracker)
	{
		// A null role, for example when FindRole failed, falls back to the enum's zero value.
		MMDevice device = AudioDeviceLocator.GetDefaultDevice(flow, role.GetValueOrDefault());
		if (device == null)
		{
			return;
		}
		if (!string.Equals(device.ID, tracker.lastDeviceId, StringComparison.OrdinalIgnoreCase))
		{
			tracker.stableCount = ((tracker.lastDeviceId == null) ? (-1) : 0);
			tracker.lastDeviceId = device.ID;
			return;
		}
		// The count stops mattering after 5, so the message is written only once for each stable
		// default.
		if (tracker.stableCount < 0 || ++tracker.stableCount != 5)
		{
			return;
		}
		string recordedId = source.GetDeviceId();
		if (recordedId != null && !string.Equals(device.ID, recordedId, StringComparison.OrdinalIgnoreCase))
		{
			DiagnosticLog.LogFormat(StringLookup.ape(-666972582), (flow == DataFlow.Capture) ? StringLookup.ape(-666964578) : StringLookup.ape(-666964576), device.FriendlyName, GetDeviceName(recordedId));
		}
	}

	/// <summary>
	/// If the ID cannot be resolved, the ID itself is returned as the name.
	/// </summary>
	private static string GetDeviceName(string deviceId)
	{
		try
		{
			return new MMDeviceEnumerator().GetDevice(deviceId).FriendlyName;
		}
		catch
		{
			return deviceId;
		}
	}

	private void StopRecorders()
	{
		captureRecorder?.Stop();
		renderRecorder?.Stop();
	}

	/// <summary>
	/// Missing IDs are filled in before the combined capture is built. FindDevice returning null
	/// would throw here, and StartCapture catches that and falls back.
	/// </summary>
	private void StartCombinedCapture()
	{
		DiagnosticLog.LogFormat(StringLookup.ape(-666972423), captureDeviceName, renderDeviceName);
		report = new ActivationReport
		{
			IsCleared = false,
			IsActive = false,
			IsRevoked = false,
			IsBlocked = false,
			key = captureDeviceName,
			machineName = renderDeviceName
		};
		IObserver<CaptureState> observer = Observer.Create<CaptureState>(OnCaptureStateChanged);
		if (captureDeviceId == null)
		{
			MMDevice device = AudioDeviceLocator.FindDevice(DataFlow.Capture, captureDeviceName, captureDeviceId);
			captureDeviceId = device.ID;
		}
		if (renderDeviceId == null)
		{
			MMDevice device = AudioDeviceLocator.FindDevice(DataFlow.Render, renderDeviceName, renderDeviceId);
			renderDeviceId = device.ID;
		}
		combinedCapture = new EchoCancelledCapture(captureDeviceName, renderDeviceName, captureDeviceId, renderDeviceId, settings);
		combinedCapture.GetStateChanges().ObserveOn(Scheduler.CurrentThread).Subscribe(observer);
		RecordingBuffer buffer = combinedCapture.Start();
		if (buffer != null)
		{
			buffer.muted = IsMuted();
		}
		// Capture now comes from the combined buffer and captureRecorder stays null, so ApplyMute
		// reaches the microphone through captureBuffer.
		captureBuffer = buffer;
		captureRecorder = null;
		renderRecorder = CreateRecorder(DataFlow.Render, false);
		bool renderConnected = renderRecorder.TryConnect(false);
		if (buffer == null || !renderConnected)
		{
			report.IsCleared = false;
			report.IsRevoked = (buffer == null);
			report.IsBlocked = !renderConnected;
			report.message = DescribeDeviceFailure(report);
		}
		else
		{
			// The capture buffer is resampled to 16000 Hz mono 16-bit and joined with the buffer
			// itself, giving the first input of the writer.
			ConcatenatedWaveProvider provider = new ConcatenatedWaveProvider(CreateResampledProvider(buffer, ReconnectingRecorder.SampleRate, captureGain), buffer);
			StartWriting(provider, renderRecorder.GetPlaybackHandle(), false);
		}
	}

	private void StartRecorders(bool reuseExisting)
	{
		DiagnosticLog.LogFormat(StringLookup.ape(-666972458), captureDeviceName, renderDeviceName);
		report = new ActivationReport
		{
			IsCleared = false,
			IsActive = false,
			IsRevoked = false,
			IsBlocked = false,
			key = captureDeviceName,
			machineName = renderDeviceName
		};
		// Old recorders are stopped before new ones are made; captureBuffer is cleared so muting
		// and peak reads go to the new capture recorder.
		StopRecorders();
		captureBuffer = null;
		captureRecorder = CreateRecorder(DataFlow.Capture, reuseExisting);
		renderRecorder = CreateRecorder(DataFlow.Render, reuseExisting);
		// Both recorders are always tried, so the report can flag capture (IsRevoked) and render
		// (IsBlocked) failures together.
		bool captureConnected = captureRecorder.TryConnect(reuseExisting);
		bool renderConnected = renderRecorder.TryConnect(reuseExisting);
		if (!captureConnected || !renderConnected)
		{
			report.IsCleared = false;
			report.IsRevoked = !captureConnected;
			report.IsBlocked = !renderConnected;
			report.message = DescribeDeviceFailure(report);
		}
		else
		{
			StartWriting(captureRecorder.GetPlaybackHandle(), renderRecorder.GetPlaybackHandle(), reuseExisting);
		}
	}

	/// <summary>
	/// The start report's message when a device failed: IsRevoked stands for the microphone and
	/// IsBlocked for the speakers here, so the report's own GetMessage would give licence texts.
	/// </summary>
	private static string DescribeDeviceFailure(ActivationReport failed)
	{
		if (failed.IsRevoked && failed.IsBlocked)
		{
			return "Neither the microphone " + failed.key + " nor the speakers " + failed.machineName + " could be recorded.";
		}
		return failed.IsRevoked ? ("The microphone " + failed.key + " could not be recorded.") : ("The speakers " + failed.machineName + " could not be recorded.");
	}

	/// <summary>
	/// The file is appended only when append is requested and the file exists; otherwise it is
	/// created or truncated. The previous recorder is stopped before it is replaced, so two
	/// recorders never write at once.
	/// </summary>
	private void StartWriting(ConcatenatedWaveProvider first, ConcatenatedWaveProvider second, bool append)
	{
		FileMode fileMode = ((append && File.Exists(outputPath)) ? FileMode.Append : FileMode.Create);
		outputStream = new FileStream(outputPath, fileMode);
		SetTrackPaths(outputStream);
		recorder.StopRecording();
		recorder = new Mp3Recorder();
		recorder.SetOutputPaths(firstTrackPath, secondTrackPath);
		recorder.StartWithStreams(settings, first, second, outputStream);
		StartWatchTimer();
		// The watch timer and the success flag are set only after writing has started.
		report.IsCleared = true;
		report.message = string.Format(StringLookup.ape(-666975961), report.key, report.machineName, ReconnectingRecorder.SampleRate);
	}

	private IWaveProvider CreateResampledProvider(RecordingBuffer buffer, int sampleRate, float gain)
	{
		Console.WriteLine(StringLookup.ape(-666975877), buffer.WaveFormat.BitsPerSample, buffer.WaveFormat.SampleRate, buffer.WaveFormat.Channels, sampleRate);
		return new SampleToWaveProvider16(new MediaFoundationResampler(buffer, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1)).ToSampleProvider());
	}

	public void Shutdown()
	{
		try
		{
			StopWatchTimer();
			StopRecorders();
			if (combinedCapture != null)
			{
				combinedCapture.Stop();
			}
			if (recorder != null)
			{
				recorder.StopRecording();
			}
			Status = RecordingState.Stopped;
		}
		catch (Exception ex)
		{
			DiagnosticLog.LogWarning(ex.Message + ex.InnerException?.ToString());
		}
	}

	public void Pause()
	{
		try
		{
			captureRecorder?.StopSource();
			renderRecorder?.StopSource();
			combinedCapture?.Pause();
			recorder?.StopTimer();
			Status = RecordingState.Paused;
		}
		catch (Exception ex)
		{
			DiagnosticLog.LogWarning(ex.Message + ex.InnerException?.ToString());
		}
	}

	public void Resume()
	{
		try
		{
			captureRecorder?.StartSource();
			renderRecorder?.StartSource();
			combinedCapture?.Resume();
			recorder?.ResumeTimer();
			Status = RecordingState.Recording;
		}
		catch (Exception ex)
		{
			DiagnosticLog.LogWarning(ex.Message + ex.InnerException?.ToString());
		}
	}

	private void SetTrackPaths(FileStream stream)
	{
		string baseName = Path.GetFileNameWithoutExtension(stream.Name);
		string directoryName = Path.GetDirectoryName(stream.Name);
		firstTrackPath = Path.Combine(directoryName, baseName + StringLookup.ape(-666975830));
		secondTrackPath = Path.Combine(directoryName, baseName + StringLookup.ape(-666975835));
	}

	private void OnWatchTimer(object state)
	{
		CheckDevices();
	}

	/// <summary>
	/// When the combined capture reports the lost-device state, it is disposed and the current file
	/// is stopped. Recording then carries on through separate recorders with reuseExisting true.
	/// Those recorders keep the resolved targets and append to the existing output file.
	/// </summary>
	private void OnCaptureStateChanged(CaptureState state)
	{
		if ((int)state == DeviceLostState)
		{
			DiagnosticLog.LogWarning(StringLookup.ape(-666975852));
			combinedCapture?.Dispose();
			combinedCapture = null;
			recorder?.StopRecording();
			// Separate recorders are not started once Status is Stopped.
			if (Status != RecordingState.Stopped)
			{
				StartRecorders(true);
			}
		}
	}

	private sealed partial class CaptureContext
	{
		public bool reuseExisting;

		public DataFlow flow;

		public DeviceTarget target;

		public IStringListSource preference;

		public string selectedId;

		public Role? role;

		public string label;

		public bool isCapture;

		public AudioCaptureManager owner;

		public float volume;
	}

	private sealed partial class DeviceSelection
	{
		public string targetId;
	}

	private sealed partial class DefaultDeviceLookup
	{
		public string deviceId;

		public DataFlow flow;
	}

	private sealed class DeviceTarget
	{
		public volatile string deviceName;

		public volatile string deviceId;
	}

	private sealed class DeviceChangeTracker
	{
		public string lastDeviceId;

		public int stableCount;
	}
}

public static class StatusText
{
	/// <summary>
	/// Both true gives null, meaning nothing to report; each other combination gives its own
	/// message.
	/// </summary>
	public static string DescribeStatus(bool first, bool second)
	{
		if (first || second)
		{
			if (!first)
			{
				return StringLookup.ape(-666977823);
			}
			if (!second)
			{
				return StringLookup.ape(-666978275);
			}
			return null;
		}
		return StringLookup.ape(-666977864);
	}

	/// <summary>
	/// Input is trimmed and lower-cased before matching; null counts as empty. Unmatched text is
	/// wrapped with its trailing periods removed.
	/// </summary>
	public static string DescribeStatus(string status)
	{
		string text = (status ?? string.Empty).Trim().ToLowerInvariant();
		if (text == StringLookup.ape(-666975804))
		{
			return StringLookup.ape(-666977823);
		}
		if (text == StringLookup.ape(-666976222))
		{
			return StringLookup.ape(-666978275);
		}
		if (text == StringLookup.ape(-666975774))
		{
			return StringLookup.ape(-666977864);
		}
		if (text == "")
		{
			return StringLookup.ape(-666978232);
		}
		return StringLookup.ape(-666978139) + status.Trim().TrimEnd('.') + StringLookup.ape(-666969288);
	}
}

internal static partial class ShellHostHelper
{
	[Guid("c43dc798-95d1-4bea-9030-bb99e2983a1a")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComImport]
	private interface ITaskbarList4
	{
		[PreserveSig]
		void HrInit();

		[PreserveSig]
		void AddTab(IntPtr hwnd);

		[PreserveSig]
		void DeleteTab(IntPtr hwnd);

		[PreserveSig]
		void ActivateTab(IntPtr hwnd);

		[PreserveSig]
		void SetActiveAlt(IntPtr hwnd);

		[PreserveSig]
		void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);

		[PreserveSig]
		void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);

		[PreserveSig]
		void SetProgressState(IntPtr hwnd, TaskbarProgressState state);
	}

	private static ITaskbarList4 comObject;

	private static readonly object syncRoot = new object();

	private static IntPtr mainWindowHandle;

	private static bool enabled;

	/// <summary>
	/// Double-checked lock: the COM object is created and initialized at most once, even with
	/// concurrent callers.
	/// </summary>
	private static ITaskbarList4 GetComObject()
	{
		if (comObject == null)
		{
			lock (syncRoot)
			{
				if (comObject == null)
				{
					comObject = (ITaskbarList4)new TaskbarList();
					comObject.HrInit();
				}
			}
		}
		return comObject;
	}

	/// <summary>
	/// The handle is cached only once it is non-zero, so calls made before the main window exists
	/// try again later.
	/// </summary>
	private static IntPtr GetMainWindowHandle()
	{
		if (mainWindowHandle == IntPtr.Zero)
		{
			Process currentProcess = Process.GetCurrentProcess();
			if (currentProcess == null || currentProcess.MainWindowHandle == IntPtr.Zero)
			{
				mainWindowHandle = IntPtr.Zero;
			}
			else
			{
				mainWindowHandle = currentProcess.MainWindowHandle;
			}
		}
		return mainWindowHandle;
	}

	public static bool IsEnabled()
	{
		return enabled;
	}

	public static void SetEnabled(bool value)
	{
		enabled = value;
	}

	public static bool IsSupported()
	{
		return true;
	}
}

internal static class WindowStyleNative
{
	[DllImport("user32.dll", EntryPoint = "SetWindowLong")]
	public static extern int SetWindowLong(IntPtr hWnd, int index, int value);

	[DllImport("user32.dll", EntryPoint = "GetWindowLong")]
	private static extern int GetWindowLong(IntPtr hWnd, int index);

	/// <summary>
	/// Reads the window's extended style, clears one bit (-262145 is the complement of 262144) and
	/// sets the 128 bit. MakeAppWindow does the reverse.
	/// </summary>
	public static void MakeToolWindow(IntPtr hWnd)
	{
		int style = GetWindowLong(hWnd, -20);
		style &= -262145;
		style |= 128;
		SetWindowLong(hWnd, -20, style);
	}

	public static void MakeAppWindow(IntPtr hWnd)
	{
		int style = GetWindowLong(hWnd, -20);
		style &= -129;
		style |= 262144;
		SetWindowLong(hWnd, -20, style);
	}
}
