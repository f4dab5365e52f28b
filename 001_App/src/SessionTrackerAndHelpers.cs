using AudioStreamer.Mp3;
using System;
using System.Linq;
using System.Reactive.Linq;

internal sealed class SessionTracker : System.IDisposable {
	private WindowInfo session;
	private int processId;
	private string appName;
	private System.IntPtr windowHandle;
	private string content;
	private System.Collections.Generic.List<CallWindow> windows;
	private System.Collections.Generic.Dictionary<string, CallAppRules> appRules;
	private CallAppRules activeRules;
	private string preferredName;
	private string defaultName;
	private System.Nullable<CallInfo> call;
	private System.IDisposable pollSubscription;
	private bool initialized;
	private readonly System.TimeSpan pollInterval;
	public WindowInfo GetSession() {
		return this.session;
	}
	private void SetSession(WindowInfo info) {
		this.session = info;
	}
	public CallInfo GetCallOrDefault() {
		return this.call.GetValueOrDefault();
	}
	private void RefreshSession() {
		WindowInfo info = this.FindSession();
		if (info != null && info.IsUsable()) {
			this.SetSession(info);
			info.GetTitle();
		}
	}
	public WindowInfo FindSession() {
		DiagnosticLog.LogFormat(StringLookup.ape(-666963136), new object[] { this.appName, this.processId });
		WindowInfo info = null;
		try {
			info = UiAutomationHelper.ReadWindowInfo(this.windowHandle, 20);
		}
		catch (System.Exception ex) {
			DiagnosticLog.LogWarning(StringLookup.ape(-666963062), new object[] { ex.Message });
		}
		if (info != null && info.IsUsable()) {
			return info;
		}
		foreach (CallWindow window in this.windows) {
			try {
				info = UiAutomationHelper.ReadWindowInfo(window.GetHandle(), 20);
				if (info != null && info.IsUsable()) {
					this.windowHandle = window.GetHandle();
					return info;
				}
			}
			catch (System.Exception ex) {
				DiagnosticLog.LogWarning(StringLookup.ape(-666962953), new object[] { ex.Message });
			}
		}
		this.content = null;
		return null;
	}
	public static string ResolveName(string url) {
		return UiAutomationHelper.GetSecondLevelDomain(url);
	}
	private FilterSettings LoadFilterSettings() {
		this.activeRules = null;
		if (!string.IsNullOrEmpty(this.preferredName) && this.appRules.ContainsKey(this.preferredName)) {
			this.activeRules = this.appRules[this.preferredName];
		} else {
			this.activeRules = this.appRules.FirstOrDefault(this.MatchesAppName).Value;
		}
		if (this.activeRules == null) {
			return null;
		}
		return UiAutomationHelper.ExtractFromJson(this.content, this.activeRules);
	}
	private void StartPolling() {
		this.pollSubscription = Observable.Interval(this.pollInterval).Subscribe(this.OnTick);
	}
	private void Poll() {
		if (this.activeRules == null) {
			return;
		}
		FilterSettings settings = UiAutomationHelper.ExtractFromWindow(this.windowHandle, this.activeRules);
		if (settings == null) {
			foreach (CallWindow window in this.windows) {
				settings = UiAutomationHelper.ExtractFromWindow(window.GetHandle(), this.activeRules);
				if (settings != null) {
					break;
				}
			}
		}
		if (settings != null) {
			if (!this.initialized) {
				CallInfo created = default(CallInfo);
				created.AppName = this.preferredName ?? this.appName;
				created.Keys = settings.GetAllowedKeys();
				created.KeyFilter = settings.GetKeyFilter();
				created.Title = this.call?.Title ?? this.BuildDefaultName();
				this.call = created;
				this.initialized = true;
				return;
			}
			CallInfo record = this.call.Value;
			if (string.IsNullOrEmpty(record.AppName) && !string.IsNullOrEmpty(this.preferredName)) {
				record.AppName = this.preferredName;
			}
			if (string.IsNullOrEmpty(record.KeyFilter) && !string.IsNullOrEmpty(settings.GetKeyFilter())) {
				record.KeyFilter = settings.GetKeyFilter();
			}
			if (settings.GetAllowedKeys() != null && settings.GetAllowedKeys().Count > 0) {
				if (record.Keys == null) {
					record.Keys = new System.Collections.Generic.List<string>();
				}
				foreach (string key in settings.GetAllowedKeys()) {
					if (!record.Keys.Contains(key)) {
						record.Keys.Add(key);
					}
				}
			}
			this.call = record;
		}
	}
	private string BuildDefaultName() {
		if (!string.IsNullOrEmpty(this.defaultName)) {
			return this.defaultName;
		}
		if (!string.IsNullOrEmpty(this.preferredName)) {
			return this.preferredName + StringLookup.ape(-666962992);
		}
		return this.appName + StringLookup.ape(-666962992);
	}
	public string GetPreferredName() {
		return this.preferredName;
	}
	public bool HasPreferredName() {
		return !string.IsNullOrEmpty(this.preferredName);
	}
	public string GetAppName() {
		return this.appName;
	}
	public void Dispose() {
		this.pollSubscription?.Dispose();
	}
	private bool MatchesHandle(CallWindow window) {
		return window.GetHandle() == this.windowHandle;
	}
	private bool MatchesAppName(System.Collections.Generic.KeyValuePair<string, CallAppRules> entry) {
		return string.Equals(entry.Key, this.appName, System.StringComparison.OrdinalIgnoreCase);
	}
	private void OnTick(long tick) {
		this.Poll();
	}
}
internal sealed class ProgressEventArgs : System.EventArgs {
	public int Index;
	public int Total;
}
internal static class Mp3Reader {
	public static double GetDuration(string filename) {
		double seconds = 0.0;
		using (System.IO.FileStream fileStream = System.IO.File.OpenRead(filename)) {
			NAudio.Wave.Mp3Frame mp3Frame = NAudio.Wave.Mp3Frame.LoadFromStream(fileStream);
			while (mp3Frame != null) {
				seconds += (double)mp3Frame.SampleCount / mp3Frame.SampleRate;
				mp3Frame = NAudio.Wave.Mp3Frame.LoadFromStream(fileStream);
			}
		}
		return seconds;
	}
}
internal struct EdgeRect {
	public int Left;
	public int Top;
	public int Right;
	public int Bottom;
	public EdgeRect(int left, int top, int right, int bottom) {
		this.Left = left;
		this.Top = top;
		this.Right = right;
		this.Bottom = bottom;
	}
	public EdgeRect(System.Drawing.Rectangle rectangle) : this(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom) {
	}
	public int GetLeft() {
		return this.Left;
	}
	public void SetLeft(int value) {
		this.Right -= this.Left - value;
		this.Left = value;
	}
	public int GetTop() {
		return this.Top;
	}
	public void SetTop(int value) {
		this.Bottom -= this.Top - value;
		this.Top = value;
	}
	public int GetWidth() {
		return this.Right - this.Left;
	}
	public void SetWidth(int value) {
		this.Right = value + this.Left;
	}
	public int GetHeight() {
		return this.Bottom - this.Top;
	}
	public void SetHeight(int value) {
		this.Bottom = value + this.Top;
	}
	public System.Drawing.Point GetLocation() {
		return new System.Drawing.Point(this.Left, this.Top);
	}
	public void SetLocation(System.Drawing.Point location) {
		this.SetLeft(location.X);
		this.SetTop(location.Y);
	}
	public System.Drawing.Size GetSize() {
		return new System.Drawing.Size(this.GetWidth(), this.GetHeight());
	}
	public void SetSize(System.Drawing.Size size) {
		this.SetWidth(size.Width);
		this.SetHeight(size.Height);
	}
	public static implicit operator System.Drawing.Rectangle(EdgeRect rect) {
		return new System.Drawing.Rectangle(rect.Left, rect.Top, rect.GetWidth(), rect.GetHeight());
	}
	public static implicit operator EdgeRect(System.Drawing.Rectangle rectangle) {
		return new EdgeRect(rectangle);
	}
	public static bool operator ==(EdgeRect first, EdgeRect second) {
		return first.IsSameAs(second);
	}
	public static bool operator !=(EdgeRect first, EdgeRect second) {
		return !first.IsSameAs(second);
	}
	public bool IsSameAs(EdgeRect other) {
		return other.Left == this.Left && other.Top == this.Top && other.Right == this.Right && other.Bottom == this.Bottom;
	}
	public override bool Equals(object obj) {
		if (obj is EdgeRect) {
			return this.IsSameAs((EdgeRect)obj);
		}
		return obj is System.Drawing.Rectangle && this.IsSameAs(new EdgeRect((System.Drawing.Rectangle)obj));
	}
	public override int GetHashCode() {
		return ((System.Drawing.Rectangle)this).GetHashCode();
	}
	public override string ToString() {
		return string.Format(System.Globalization.CultureInfo.CurrentCulture, StringLookup.ape(-666975395), this.Left, this.Top, this.Right, this.Bottom);
	}
}
internal sealed class WaveOutNative {
	public struct WaveHeader {
		public System.IntPtr Data;
		public int BufferLength;
		public int BytesRecorded;
		public System.IntPtr UserData;
		public int Flags;
		public int Loops;
		public System.IntPtr NextHeader;
		public int Reserved;
	}
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutGetNumDevs")]
	public static extern int waveOutGetNumDevs();
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutPrepareHeader")]
	public static extern int waveOutPrepareHeader(System.IntPtr hWaveOut, ref WaveOutNative.WaveHeader lpWaveOutHdr, int uSize);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader")]
	public static extern int waveOutUnprepareHeader(System.IntPtr hWaveOut, ref WaveOutNative.WaveHeader lpWaveOutHdr, int uSize);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutWrite")]
	public static extern int waveOutWrite(System.IntPtr hWaveOut, ref WaveOutNative.WaveHeader lpWaveOutHdr, int uSize);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutOpen")]
	public static extern int waveOutOpen(out System.IntPtr hWaveOut, int uDeviceID, WaveFormatHeader lpFormat, WaveOutNative.WaveCallback dwCallback, int dwInstance, int dwFlags);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutReset")]
	public static extern int waveOutReset(System.IntPtr hWaveOut);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutClose")]
	public static extern int waveOutClose(System.IntPtr hWaveOut);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutPause")]
	public static extern int waveOutPause(System.IntPtr hWaveOut);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutRestart")]
	public static extern int waveOutRestart(System.IntPtr hWaveOut);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutGetPosition")]
	public static extern int waveOutGetPosition(System.IntPtr hWaveOut, out int pdwPosition, int mmTimeType);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutSetVolume")]
	public static extern int waveOutSetVolume(System.IntPtr hWaveOut, int dwVolume);
	[System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveOutGetVolume")]
	public static extern int waveOutGetVolume(System.IntPtr hWaveOut, out int pdwVolume);
	public delegate void WaveCallback(System.IntPtr hdrvr, int uMsg, int dwUser, ref WaveOutNative.WaveHeader wavhdr, int dwParam2);
}
internal struct DrawSize {
	public int Width;
	public int Height;
	public DrawSize(int width, int height) {
		this.Width = width;
		this.Height = height;
	}
	public static explicit operator System.Drawing.Size(DrawSize size) {
		return new System.Drawing.Size(size.Width, size.Height);
	}
	public static explicit operator DrawSize(System.Drawing.Size size) {
		return new DrawSize(size.Width, size.Height);
	}
	public override string ToString() {
		return string.Format(StringLookup.ape(-666975315), this.Width, this.Height);
	}
}
internal static class SampleMixer {
	internal static void AverageSamples(short[] left, int leftOffset, short[] right, int rightOffset, short[] output, int outputOffset, int count) {
		for (int i = 0; i < count; i++) {
			output[outputOffset + i] = (short)(left[leftOffset + i] + right[rightOffset + i] >> 1);
		}
	}
	internal static void InterleaveSamples(short[] left, int leftOffset, short[] right, int rightOffset, short[] output, int outputOffset, int count) {
		int position = outputOffset;
		for (int i = 0; i < count; i++) {
			output[position++] = left[leftOffset + i];
			output[position++] = right[rightOffset + i];
		}
	}
	internal static int ZeroTrailingSamples(byte[] first, byte[] second, int firstCount, int secondCount) {
		int count = System.Math.Max(firstCount, secondCount);
		int capacity = System.Math.Min(first.Length, second.Length) / 2;
		if (count > capacity) {
			count = capacity;
		}
		if (firstCount < count) {
			System.Array.Clear(first, firstCount * 2, (count - firstCount) * 2);
		}
		if (secondCount < count) {
			System.Array.Clear(second, secondCount * 2, (count - secondCount) * 2);
		}
		return count;
	}
	internal static void ShiftBuffers(byte[] first, byte[] second, ref int firstCount, ref int secondCount, int firstConsumed, int secondConsumed) {
		int firstRemaining = firstCount > firstConsumed ? firstCount - firstConsumed : 0;
		int secondRemaining = secondCount > secondConsumed ? secondCount - secondConsumed : 0;
		System.Buffer.BlockCopy(first, firstConsumed * 2, first, 0, firstRemaining * 2);
		System.Buffer.BlockCopy(second, secondConsumed * 2, second, 0, secondRemaining * 2);
		firstCount = firstRemaining;
		secondCount = secondRemaining;
	}
}
internal struct IntPoint {
	public int X;
	public int Y;
	public IntPoint(int x, int y) {
		this.X = x;
		this.Y = y;
	}
	public static explicit operator System.Drawing.Point(IntPoint point) {
		return new System.Drawing.Point(point.X, point.Y);
	}
	public static explicit operator IntPoint(System.Drawing.Point point) {
		return new IntPoint(point.X, point.Y);
	}
}
internal sealed class EchoCancelerDevice : System.IDisposable {
	private IMediaObject mediaObject;
	private IPropertyStore propertyStore;
	private PropertyMediaObject comObject;
	public NAudio.CoreAudioApi.PropertyStore Properties;
	public EchoCancelerDevice() {
		this.comObject = new PropertyMediaObject();
		this.mediaObject = (IMediaObject)this.comObject;
		this.propertyStore = (IPropertyStore)this.comObject;
		// NAudio makes a PropertyStore only from its own internal interface, which the DSP answers to as well.
		this.Properties = (NAudio.CoreAudioApi.PropertyStore)System.Activator.CreateInstance(typeof(NAudio.CoreAudioApi.PropertyStore), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { this.comObject }, null);
	}
	public IMediaObject GetMediaObject() {
		return this.mediaObject;
	}
	public void Dispose() {
		// The property store and the media object are the DSP itself, released once as comObject.
		if (this.propertyStore != null) {
			this.propertyStore = null;
		}
		if (this.mediaObject != null) {
			this.mediaObject.FreeStreamingResources();
			this.mediaObject = null;
		}
		if (this.comObject != null) {
			System.Runtime.InteropServices.Marshal.ReleaseComObject(this.comObject);
			this.comObject = null;
		}
	}
	public NAudio.CoreAudioApi.PropertyStoreProperty GetDevicePairProperty() {
		if (this.Properties == null) {
			return null;
		}
		if (this.Properties.Contains(PropertyKeys.DeviceIndexes)) {
			return this.Properties[PropertyKeys.DeviceIndexes];
		}
		return null;
	}
	public bool SetDevicePair(string captureId, string renderId) {
		System.Collections.BitArray bits = this.BuildDevicePairBits(captureId, renderId);
		if (bits == null) {
			return false;
		}
		int[] packed = new int[1];
		bits.CopyTo(packed, 0);
		NAudio.CoreAudioApi.PropertyKey key = PropertyKeys.DeviceIndexes;
		NAudio.CoreAudioApi.Interfaces.PropVariant value = NAudio.CoreAudioApi.Interfaces.PropVariant.FromInt(packed[0]);
		try {
			EchoCancelerDevice.ThrowIfFailed(this.propertyStore.SetValue(ref key, ref value));
		}
		catch (System.Exception) {
			return false;
		}
		return true;
	}
	private System.Collections.BitArray BuildDevicePairBits(string captureId, string renderId) {
		System.Nullable<ushort> captureIndex = this.FindDeviceIndex(captureId, NAudio.CoreAudioApi.DataFlow.Capture);
		System.Nullable<ushort> renderIndex = this.FindDeviceIndex(renderId, NAudio.CoreAudioApi.DataFlow.Render);
		if (captureIndex == null || renderIndex == null) {
			return null;
		}
		bool[] bits = new bool[32];
		System.Collections.BitArray captureBits = new System.Collections.BitArray(System.BitConverter.GetBytes(captureIndex.Value));
		System.Collections.BitArray renderBits = new System.Collections.BitArray(System.BitConverter.GetBytes(renderIndex.Value));
		captureBits.CopyTo(bits, 0);
		renderBits.CopyTo(bits, 16);
		return new System.Collections.BitArray(bits);
	}
	private System.Nullable<ushort> FindDeviceIndex(string deviceId, NAudio.CoreAudioApi.DataFlow dataFlow) {
		NAudio.CoreAudioApi.MMDeviceCollection endpoints = new NAudio.CoreAudioApi.MMDeviceEnumerator().EnumerateAudioEndPoints(dataFlow, NAudio.CoreAudioApi.DeviceState.Active);
		for (int i = 0; i < endpoints.Count; i++) {
			if (endpoints[i].ID == deviceId) {
				return (ushort)i;
			}
		}
		return null;
	}
	public NAudio.CoreAudioApi.PropertyStoreProperty GetSourceModeProperty() {
		if (this.Properties == null) {
			return null;
		}
		if (this.Properties.Contains(PropertyKeys.SourceMode)) {
			return this.Properties[PropertyKeys.SourceMode];
		}
		return null;
	}
	public NAudio.CoreAudioApi.PropertyStoreProperty GetSystemModeProperty() {
		if (this.Properties == null) {
			return null;
		}
		if (this.Properties.Contains(PropertyKeys.SystemMode)) {
			return this.Properties[PropertyKeys.SystemMode];
		}
		return null;
	}
	public NAudio.CoreAudioApi.PropertyStoreProperty GetFeatureModeProperty() {
		if (this.Properties == null) {
			return null;
		}
		if (this.Properties.Contains(PropertyKeys.FeatureMode)) {
			return this.Properties[PropertyKeys.FeatureMode];
		}
		return null;
	}
	public NAudio.CoreAudioApi.PropertyStoreProperty GetGainControlProperty() {
		if (this.Properties == null) {
			return null;
		}
		if (this.Properties.Contains(PropertyKeys.GainControl)) {
			return this.Properties[PropertyKeys.GainControl];
		}
		return null;
	}
	public NAudio.CoreAudioApi.PropertyStoreProperty GetNoiseSuppressionProperty() {
		if (this.Properties == null) {
			return null;
		}
		if (this.Properties.Contains(PropertyKeys.NoiseSuppression)) {
			return this.Properties[PropertyKeys.NoiseSuppression];
		}
		return null;
	}
	public NAudio.CoreAudioApi.PropertyStoreProperty GetEchoSuppressionProperty() {
		if (this.Properties == null) {
			return null;
		}
		if (this.Properties.Contains(PropertyKeys.EchoSuppression)) {
			return this.Properties[PropertyKeys.EchoSuppression];
		}
		return null;
	}
	public void SetFeatureMode(bool enabled) {
		NAudio.CoreAudioApi.PropertyKey key = PropertyKeys.FeatureMode;
		NAudio.CoreAudioApi.Interfaces.PropVariant value = NAudio.CoreAudioApi.Interfaces.PropVariant.FromBool(enabled);
		EchoCancelerDevice.ThrowIfFailed(this.propertyStore.SetValue(ref key, ref value));
	}
	public void SetGainControl(bool enabled) {
		NAudio.CoreAudioApi.PropertyKey key = PropertyKeys.GainControl;
		NAudio.CoreAudioApi.Interfaces.PropVariant value = NAudio.CoreAudioApi.Interfaces.PropVariant.FromBool(enabled);
		EchoCancelerDevice.ThrowIfFailed(this.propertyStore.SetValue(ref key, ref value));
	}
	public void SetSystemMode(AecSystemMode mode) {
		NAudio.CoreAudioApi.PropertyKey key = PropertyKeys.SystemMode;
		NAudio.CoreAudioApi.Interfaces.PropVariant value = NAudio.CoreAudioApi.Interfaces.PropVariant.FromInt((int)mode);
		EchoCancelerDevice.ThrowIfFailed(this.propertyStore.SetValue(ref key, ref value));
	}
	public void SetEchoSuppression(int passes) {
		NAudio.CoreAudioApi.PropertyKey key = PropertyKeys.EchoSuppression;
		NAudio.CoreAudioApi.Interfaces.PropVariant value = NAudio.CoreAudioApi.Interfaces.PropVariant.FromInt(passes);
		EchoCancelerDevice.ThrowIfFailed(this.propertyStore.SetValue(ref key, ref value));
	}
	public void SetNoiseSuppression(int level) {
		NAudio.CoreAudioApi.PropertyKey key = PropertyKeys.NoiseSuppression;
		NAudio.CoreAudioApi.Interfaces.PropVariant value = NAudio.CoreAudioApi.Interfaces.PropVariant.FromInt(level);
		EchoCancelerDevice.ThrowIfFailed(this.propertyStore.SetValue(ref key, ref value));
	}
	public void SetOutputFormat(int streamIndex, NAudio.Wave.WaveFormat format) {
		NAudio.Dmo.DmoMediaType mediaType = this.CreateMediaType(format);
		EchoCancelerDevice.ThrowIfFailed(this.mediaObject.SetOutputType(streamIndex, ref mediaType, 0));
		DmoInterop.MoFreeMediaType(ref mediaType);
		EchoCancelerDevice.ThrowIfFailed(this.mediaObject.AllocateStreamingResources());
	}
	public static void ThrowIfFailed(int result) {
		if (result < 0) {
			throw new System.InvalidOperationException(StringLookup.ape(-666976055) + result.ToString(StringLookup.ape(-666975435)));
		}
	}
	private NAudio.Dmo.DmoMediaType CreateMediaType(NAudio.Wave.WaveFormat format) {
		NAudio.Dmo.DmoMediaType mediaType = default(NAudio.Dmo.DmoMediaType);
		int size = System.Runtime.InteropServices.Marshal.SizeOf(format);
		DmoInterop.MoInitMediaType(ref mediaType, size);
		mediaType.SetWaveFormat(format);
		return mediaType;
	}
}
internal struct MonitorInfo {
	public uint Size;
	public EdgeRect WorkArea;
	public EdgeRect MonitorArea;
	public uint Flags;
	public uint Options;
	public uint State;
	public uint Status;
	public uint Kind;
	public ushort ColorDepth;
	public ushort Planes;
	public MonitorInfo(System.Nullable<bool> initialize) {
		this = default(MonitorInfo);
		this.Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(MonitorInfo));
	}
}
internal sealed class TextPair {
	private string first;
	private string second;
	public string GetFirst() {
		return this.first;
	}
	public void SetFirst(string value) {
		this.first = value;
	}
	public string GetSecond() {
		return this.second;
	}
	public void SetSecond(string value) {
		this.second = value;
	}
}
internal struct DrawExtent {
	public int Width;
	public int Height;
	public DrawExtent(int width, int height) {
		this.Width = width;
		this.Height = height;
	}
	public static explicit operator System.Drawing.Size(DrawExtent extent) {
		return new System.Drawing.Size(extent.Width, extent.Height);
	}
	public static explicit operator DrawExtent(System.Drawing.Size size) {
		return new DrawExtent(size.Width, size.Height);
	}
	public override string ToString() {
		return string.Format(StringLookup.ape(-666975315), this.Width, this.Height);
	}
}
[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[System.Diagnostics.DebuggerNonUserCode]
internal sealed class Resources {
	private static System.Resources.ResourceManager resourceManager;
	private static System.Globalization.CultureInfo resourceCulture;
	internal Resources() {
	}
	internal static System.Resources.ResourceManager GetResourceManager() {
		if (Resources.resourceManager == null) {
			Resources.resourceManager = new System.Resources.ResourceManager(StringLookup.ape(-666976296), typeof(Resources).Assembly);
		}
		return Resources.resourceManager;
	}
	internal static System.Globalization.CultureInfo GetCulture() {
		return Resources.resourceCulture;
	}
	internal static void SetCulture(System.Globalization.CultureInfo culture) {
		Resources.resourceCulture = culture;
	}
}
[Marker]
internal sealed class MarkerAttribute : System.Attribute {
}
internal sealed class PipelineStep {
	private string id;
	private RuleSet find;
	private System.Collections.Generic.List<PipelineStep> then;
	private TemplateField returnField;
	public PipelineStep() {
	}
	public PipelineStep(string id, RuleSet find, System.Collections.Generic.IEnumerable<PipelineStep> then = null, TemplateField @return = null) {
		this.Id = id;
		this.Find = find;
		this.Then = then != null ? new System.Collections.Generic.List<PipelineStep>(then) : null;
		this.Return = @return;
	}
	public string Id {
		get {
			return this.id;
		}
		set {
			this.id = value;
		}
	}
	public RuleSet Find {
		get {
			return this.find;
		}
		set {
			this.find = value;
		}
	}
	public System.Collections.Generic.List<PipelineStep> Then {
		get {
			return this.then;
		}
		set {
			this.then = value;
		}
	}
	public TemplateField Return {
		get {
			return this.returnField;
		}
		set {
			this.returnField = value;
		}
	}
}
