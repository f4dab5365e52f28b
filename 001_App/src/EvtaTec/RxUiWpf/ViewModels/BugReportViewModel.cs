using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace EvtaTec.RxUiWpf.ViewModels
{
    /// <summary>
    /// The bug report: an e-mail address and the issue, sent with the program's diagnostics and,
    /// when asked, its log. A missing field is highlighted instead of sending.
    /// </summary>
    public partial class BugReportViewModel : ReactiveObject
    {
        public BugReportViewModel()
        {
            ShowForm = true;
            AttachLogs = true;
            SendReport = ReactiveCommand.Create(Send);
        }

        [Reactive]
        public partial string Email { get; set; }

        [Reactive]
        public partial string Issue { get; set; }

        /// <summary>1 shows the e-mail field's highlight, 0 hides it.</summary>
        [Reactive]
        public partial double EmailHighlight { get; set; }

        [Reactive]
        public partial double IssueHighlight { get; set; }

        [Reactive]
        public partial bool AttachLogs { get; set; }

        [Reactive]
        public partial string ResultString { get; set; }

        [Reactive]
        public partial bool ShowForm { get; set; }

        [Reactive]
        public partial bool ShowResult { get; set; }

        public ReactiveCommand<Unit, Unit> SendReport { get; }

        private void Send()
        {
            EmailHighlight = string.IsNullOrWhiteSpace(Email) || !Email.Contains('@') ? 1 : 0;
            IssueHighlight = string.IsNullOrWhiteSpace(Issue) ? 1 : 0;
            if (EmailHighlight > 0 || IssueHighlight > 0) return;

            ReportData report = DiagnosticsReporter.BuildReport();
            report.email = Email.Trim();
            report.BugDescription = Issue;
            if (!AttachLogs) report.Log = string.Empty;

            ShowForm = false;
            ShowResult = true;
            ResultString = "Sending the report ...";
            try
            {
                DiagnosticsReporter.SendReport(report)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(result => ResultString = result);
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("BugReport: not sent. {message}", ex.Message);
                ResultString = "The report could not be sent: " + ex.Message;
            }
        }
    }
}
