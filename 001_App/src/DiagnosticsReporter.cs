using System;

internal sealed partial class DiagnosticsReporter {
	internal static ReportData BuildReport() {
		System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
		ReportData report = new ReportData();
		report.Product = StringLookup.ape(-666976980);
		report.Version = assembly.GetName().Version.Major.ToString() + StringLookup.ape(-666969288) + assembly.GetName().Version.Minor.ToString() + StringLookup.ape(-666969288) + assembly.GetName().Version.Build.ToString();
		try {
			report.Log = DiagnosticsReporter.GetLogText();
		}
		catch (System.Exception ex) {
			report.Log = StringLookup.ape(-666976998) + ex.Message;
		}
		try {
			report.OS = System.Environment.OSVersion.ToString();
		}
		catch (System.Exception) {
			report.OS = StringLookup.ape(-666977024);
		}
		try {
			report.WasapiDevices = AudioDeviceList.DescribeRenderDevices();
			report.WasapiDevices += AudioDeviceList.DescribeCaptureDevices();
		}
		catch (System.Exception ex) {
			report.WasapiDevices = ex.Message;
		}
		return report;
	}
	public static string GetLogText() {
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		string currentMessage = DiagnosticLog.GetCurrentMessage();
		if (currentMessage != null) {
			builder.AppendLine(StringLookup.ape(-666976925));
			builder.AppendLine(currentMessage);
			builder.AppendLine(StringLookup.ape(-666976841));
		}
		foreach (string entry in DiagnosticLog.GetEntries()) {
			builder.AppendLine(entry);
		}
		return builder.ToString();
	}
	internal static System.IObservable<string> SendReport(ReportData report) {
		DiagnosticsReporter.UploadState state = new DiagnosticsReporter.UploadState();
		state.resultSubject = new System.Reactive.Subjects.Subject<string>();
		System.Uri uri = new System.Uri(StringLookup.ape(-666976879));
		state.webClient = new System.Net.WebClient();
		state.webClient.Headers[System.Net.HttpRequestHeader.ContentType] = StringLookup.ape(-666976811);
		state.webClient.Encoding = System.Text.Encoding.UTF8;
		string body = Newtonsoft.Json.JsonConvert.SerializeObject(report);
		state.webClient.UploadStringCompleted += state.OnUploadCompleted;
		try {
			state.webClient.UploadStringAsync(uri, body);
		}
		catch (System.Net.WebException ex) {
			state.resultSubject.OnNext(StringLookup.ape(-666977233) + ex.Message);
			state.resultSubject.OnCompleted();
			state.webClient.Dispose();
		}
		return state.resultSubject;
	}
	private sealed partial class UploadState {
		public System.Reactive.Subjects.Subject<string> resultSubject;
		public System.Net.WebClient webClient;
	}
}

internal sealed partial class DiagnosticsReporter {
	private sealed partial class UploadState {
		/// <summary>The server's answer, or what went wrong, is the one result; then the client goes.</summary>
		public void OnUploadCompleted(object sender, System.Net.UploadStringCompletedEventArgs e) {
			this.resultSubject.OnNext(e.Error != null ? StringLookup.ape(-666977233) + e.Error.Message : e.Result);
			this.resultSubject.OnCompleted();
			this.webClient.Dispose();
		}
	}
}
