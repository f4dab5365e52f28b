using System;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using EvtaTec.RecorderPlayer.Models;
using EvtaTec.RxUiWpf.ViewModels;
using ReactiveUI;
using Xunit;

namespace DesktopCallRecorder.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time. These tests share static state:
    /// DiagnosticLog, RecorderPaths.SettingsPath and the recorder database.
    /// </summary>
    [Collection("Shared files")]
    public class AppInfrastructureTests
    {
        [Fact]
        public void TheLogFillsTemplatesWritesItsFileAndKeepsTheEntries()
        {
            // Before Start and after Stop a message is kept in memory only, and nothing throws.
            DiagnosticLog.LogFormat("early {0}", 1);
            // "early 1" was logged before Start. It must show in the entries but never in the
            // file.
            string file = Path.Combine(TestEnvironment.NewFolder(), "logs", "App.log");
            DiagnosticLog.Start(file, "header");
            DiagnosticLog.LogFormat("DBUpdater.OnCreated, File Created {name}", "a.mp3");
            // Placeholders with $ or # in front are filled by position like plain ones, giving
            // "Mic capture failed boom after 3".
            DiagnosticLog.LogWarning("{$deviceType} capture failed {$exception} after {#count}", "Mic", "boom", 3);
            DiagnosticLog.LogError("[REFRESH] Calling POST {0} for device {1}", "/api", "dev");
            // With no placeholder to take it, the exception is appended in parentheses as "Type:
            // Message".
            DiagnosticLog.LogWarning("#-666962539", new InvalidOperationException("lost"));
            // Two placeholders and one argument: the unfilled placeholder stays as written instead
            // of throwing.
            DiagnosticLog.LogFormat("{message} {isTerminating}", "only one");
            DiagnosticLog.Stop();
            DiagnosticLog.LogFormat("after stop");
            // A second Stop must not throw.
            DiagnosticLog.Stop();

            var entries = DiagnosticLog.GetEntries().ToList();
            // A run that opened its file leaves no current message.
            Assert.Null(DiagnosticLog.GetCurrentMessage());
            Assert.Contains(entries, e => e.EndsWith("[INF] DBUpdater.OnCreated, File Created a.mp3"));
            Assert.Contains(entries, e => e.EndsWith("[WRN] Mic capture failed boom after 3"));
            Assert.Contains(entries, e => e.EndsWith("[ERR] [REFRESH] Calling POST /api for device dev"));
            Assert.Contains(entries, e => e.EndsWith("[WRN] #-666962539 (System.InvalidOperationException: lost)"));
            Assert.Contains(entries, e => e.EndsWith("only one {isTerminating}"));
            Assert.Contains(entries, e => e.EndsWith("early 1"));
            Assert.Contains(entries, e => e.EndsWith("after stop"));
            var written = File.ReadAllLines(file);
            Assert.EndsWith("header", written[0]);
            Assert.Contains(written, l => l.EndsWith("only one {isTerminating}"));
            Assert.DoesNotContain(written, l => l.EndsWith("early 1") || l.EndsWith("after stop"));
        }

        [Fact]
        public void ALogFileThatCannotBeOpenedIsTheCurrentMessage()
        {
            // A plain file stands where the log's folder would be, so App.log cannot be created
            // under it.
            string blocker = Path.Combine(TestEnvironment.NewFolder(), "file");
            File.WriteAllText(blocker, "");
            DiagnosticLog.Start(Path.Combine(blocker, "App.log"), "header");
            DiagnosticLog.LogFormat("still kept");

            Assert.StartsWith("The log file", DiagnosticLog.GetCurrentMessage());
            // Even without a file, messages are still kept in memory.
            Assert.EndsWith("still kept", DiagnosticLog.GetEntries().Last());
            DiagnosticLog.Stop();
        }

        [Fact]
        public void SettingsSavedByTheAppAreReadBackAndThePlayerFindsTheFolder()
        {
            // The settings file is removed so the service starts from its defaults.
            File.Delete(RecorderPaths.SettingsPath);
            var service = new RecorderSettingsService();
            AppSettings published = null;
            service.Subscribe(s => published = s);
            Assert.Equal(RecorderPaths.DefaultRecordingsPath, service.GetSettings().Folder);

            string folder = TestEnvironment.NewFolder();
            service.Change(s => { s.Folder = folder; s.BitRateKb = 128; s.Password = "pw"; });
            service.SetMicSourceDevice("Headset");
            service.SaveSettings();
            // The toggle is saved as well as published: the fresh service below reads toRecord
            // false, although SwitchOnOff came after SaveSettings.
            service.SwitchOnOff();

            Assert.Equal(folder, RecorderPaths.GetCurrentRecordingsPath());
            Assert.False(published.toRecord);
            var again = new RecorderSettingsService().GetSettings();
            Assert.Equal((folder, folder, 128, "Headset", false), (again.Folder, again.RecordFolderPath, again.BitRateKb, again.MicSourceDevice, again.toRecord));
            Assert.True(service.RequiresPassword());
            Assert.True(service.CheckPassword("pw"));
            // The password check is case-sensitive.
            Assert.False(service.CheckPassword("PW"));
        }

        private static void WaitFor(Func<bool> condition)
        {
            // This polls up to 100 times every 50 ms, about 5 seconds. The final assert makes a
            // timeout fail on the condition itself.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void CardsShowUpdateAndHideAndTheListFollowsThem()
        {
            // The task pool takes the place of a UI thread, so list updates arrive asynchronously
            // and each check goes through WaitFor.
            RxApp.MainThreadScheduler = TaskPoolScheduler.Default;
            var center = new NotificationCenter();
            var list = new NotificationsListViewModel(center);
            Assert.False(list.Visible);

            int hidden = 0;
            var card = new InAppAdvancedNotification { Severity = NotificationLevel.Progress, Title = "Model", Text = "0 MB", Progress = 0, OnHide = () => hidden++ };
            center.Show(card);
            WaitFor(() => list.Visible && list.Notifications.Count == 1);
            var shown = list.Notifications.Single();
            card.Text = "5 MB";
            card.Progress = 40;
            // Changes to the card after Show reach the row already shown.
            Assert.Equal(("5 MB", 40, true, "Progress"), (shown.Text, shown.Progress, shown.HasProgress, shown.Severity));

            shown.Hide.Execute().Subscribe();
            WaitFor(() => !list.Visible);
            Assert.Equal(1, hidden);
            // Hiding the same id again after the row was closed must not run OnHide a second time.
            center.Hide(card.Id);
            Assert.Equal(1, hidden);

            // A card with AutoHideSeconds goes by itself.
            bool autoHidden = false;
            // One second is well within WaitFor's roughly 5 seconds.
            center.Show(new InAppAdvancedNotification { Severity = NotificationLevel.Success, Title = "Done", AutoHideSeconds = 1, OnHide = () => autoHidden = true });
            WaitFor(() => autoHidden && !list.Visible && list.Notifications.Count == 0);
        }
    }
}
