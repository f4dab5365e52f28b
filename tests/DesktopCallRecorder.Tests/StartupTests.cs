using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Autofac;
using EvtaTec.RxUiWpf.ActivationPro;
using EvtaTec.RxUiWpf.Models;
using EvtaTec.RxUiWpf.ViewModels;
using LicenseServer;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;
using Splat;
using Xunit;

namespace DesktopCallRecorder.Tests
{
    [Collection("Shared files")]
    public class StartupTests
    {
        [Fact]
        public async Task TheContainerBuildsTheProgramAndTheTitleFollowsTheRefusedLicence()
        {
            RxApp.MainThreadScheduler = ImmediateScheduler.Instance;
            using var server = new RefusingLicenseServer();
            // The activation client is pointed at a local server that refuses every request.
            Environment.SetEnvironmentVariable("DRAVEVEL_API_URL", server.Url);
            using var bootstrapper = new AppBootstrapper();
            try
            {
                bootstrapper.InitializeState();
                var container = bootstrapper.GetContainer();
                // Clearing a stored activation keeps the program from starting as Pro.
                new ActivationKeyStore(container.Resolve<ActivationCache>()).ClearActivation();

                // Every service and view model that runs without WPF or audio devices.
                foreach (var type in new[]
                {
                    typeof(IValueObservable), typeof(INotificationCenter), typeof(IObservableState), typeof(DbContextOptions<NotificationDbContext>),
                    typeof(KeyStore), typeof(ActivationFileStore), typeof(DeviceIdentityProvider), typeof(ActivationClient),
                    typeof(IFairUsageCalculator), typeof(IRecordingLibrary), typeof(CallRecorder), typeof(IActivatable), typeof(IHotKeySource),
                    typeof(RenewAlertViewModel), typeof(FairUsageViewModel), typeof(MenuViewModel), typeof(CurrentRecordingViewModel),
                    typeof(FolderAccessViewModel), typeof(NotificationsListViewModel), typeof(RecordingsListViewModel),
                    typeof(LicenseViewModel), typeof(BugReportViewModel),
                })
                    Assert.NotNull(container.Resolve(type));
                // One instance is registered under both types.
                Assert.Same(container.Resolve<ActivationMonitor>(), container.Resolve<ActivationSource>());
                // Splat's Locator must hand out the container's instances, not copies of its own.
                Assert.Same(container.Resolve<IObservableState>(), Locator.Current.GetService<IObservableState>());
                Assert.Same(container.Resolve<RenewAlertViewModel>(), Locator.Current.GetService<RenewAlertViewModel>());

                var main = container.Resolve<MainViewModel>();
                await container.Resolve<ActivationSource>().RemoteActivate(Guid.NewGuid().ToString());

                // At least one request, because the client may try more than once.
                Assert.True(server.Requests >= 1);
                Assert.False(main.IsPro);
                Assert.EndsWith(" (Not Activated)", main.Title);
            }
            finally
            {
                // Cleared in finally so later tests use the default address again.
                Environment.SetEnvironmentVariable("DRAVEVEL_API_URL", null);
            }
        }

        [Fact]
        public void TheTrayIconIsShownAtStartForItsLateSubscriptionGetsTheCurrentSettings()
        {
            using var bootstrapper = new AppBootstrapper();
            bootstrapper.InitializeState();
            var settings = bootstrapper.GetContainer().Resolve<IValueObservable>();
            bool? iconVisible = null;

            // As App.InitializeAsync subscribes, after the services have published.
            settings.Subscribe(s => iconVisible = !s.TrayIconHidden);

            // The subscription is made after the services have published. It gets a value only
            // because Subscribe hands the current settings to a late subscriber at once.
            Assert.True(iconVisible);
        }

        [Fact]
        public void ABugReportCarriesTheLogAndShowsWhatSendingGave()
        {
            RxApp.MainThreadScheduler = ImmediateScheduler.Instance;
            string marker = Guid.NewGuid().ToString();
            // The marker makes this test's log entry findable among entries from the other tests.
            DiagnosticLog.LogFormat("marker {0}", marker);
            var report = new BugReportViewModel();

            report.SendReport.Execute().Subscribe();
            // Sending an empty form highlights both fields and keeps the form open instead of
            // sending.
            Assert.Equal((1d, 1d, true), (report.EmailHighlight, report.IssueHighlight, report.ShowForm));

            report.Email = "ann@example.org";
            report.Issue = "The recording stopped by itself.";
            report.SendReport.Execute().Subscribe();

            Assert.Contains(marker, DiagnosticsReporter.BuildReport().Log);
            Assert.Equal((false, true), (report.ShowForm, report.ShowResult));
            // The upload address is a hidden string here, so sending fails and says so.
            Assert.StartsWith("The report could not be sent", report.ResultString);
        }
    }
}
