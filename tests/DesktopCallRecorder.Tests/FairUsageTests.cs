using System;
using System.Linq;
using System.Reactive.Concurrency;
using Autofac;
using EvtaTec.Data.Model;
using EvtaTec.RxUiWpf.Models;
using EvtaTec.RxUiWpf.ViewModels;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;
using Xunit;

namespace DesktopCallRecorder.Tests
{
    /// <summary>
    /// The free version's fair usage as the program joins it: the recordings database, the fair-usage
    /// monitor, the unlicensed activation monitor and the recording state the recorder asks.
    /// </summary>
    [Collection("Shared files")]
    public class FairUsageTests
    {
        private readonly DbContextOptions<NotificationDbContext> _db;
        private readonly RefreshNotifier _state = new RefreshNotifier();
        private readonly ActivationMonitor _licence;

        public FairUsageTests()
        {
            // Observers run synchronously, so a value is already in place right after Subscribe.
            RxApp.MainThreadScheduler = ImmediateScheduler.Instance;
            _db = RecordingDatabase.EnsureCreated();
            var cache = new RangeCacheStore();
            cache.Clear();
            var keys = new ActivationKeyStore(cache);
            keys.ClearActivation();
            var identity = new MachineIdentity();
            _licence = new ActivationMonitor(new ActivationStateFile(), keys, new ActivationService(cache, identity), cache, identity, _state);
            // The program starts unlicensed, so the free version's limit applies.
            _licence.SetState(string.Empty, EvtaTec.RxUiWpf.ActivationPro.ActivationStateStatus.NotActivated);
        }

        /// <summary>
        /// All rows are replaced. Recent rows are dated one day back and old ones 40 days back,
        /// outside the 30-day window.
        /// </summary>
        private void Recordings(int recent, int old = 0)
        {
            using var db = new NotificationDbContext(_db);
            db.Recordings.RemoveRange(db.Recordings);
            for (int i = 0; i < recent + old; i++)
                db.Recordings.Add(new Recording
                {
                    Title = "call " + i, App = "mic|Skype", Path = "/calls/" + i + ".mp3", Length = TimeSpan.FromMinutes(1),
                    DateTimeOfCall = DateTime.Now - TimeSpan.FromDays(i < recent ? 1 : 40),
                });
            db.SaveChanges();
        }

        [Fact]
        public void TheMonitorCountsTheRecordingsOfTheLast30Days()
        {
            Recordings(recent: 3, old: 2);
            StreamOptions reading = null;

            new FairUsageMonitor(new RecorderSettingsService(), _db, _state).Subscribe(o => reading = o);

            // Of the 5 rows, 3 are in the window. GetRetryCount gives those 3 and GetPriority the
            // 27 left of 30.
            Assert.Equal((true, 3, 27), (reading.GetEnabled(), reading.GetRetryCount(), reading.GetPriority()));
        }

        /// <summary>
        /// Under the limit the severity rises (10 gives 0, 25 gives 1). At 31 it is 2 and the
        /// controls are hidden.
        /// </summary>
        [Theory]
        // recent recordings -> bar severity, recording controls shown
        [InlineData(10, 0, true)]
        [InlineData(25, 1, true)]
        [InlineData(31, 2, false)]
        public void WithinAndOverTheLimitTheBarAndTheControlsFollow(int recent, int severity, bool controlsShown)
        {
            Recordings(recent);
            var fairUsage = new FairUsageMonitor(new RecorderSettingsService(), _db, _state);

            var bar = new FairUsageViewModel(_licence, fairUsage);
            var main = new MainViewModel(_state, new CurrentVersion(), _licence, fairUsage, new RecorderSettingsService());

            Assert.Equal(severity, bar.Severity);
            Assert.Equal(controlsShown, main.FairUsageRestrictionsNotApplied);
        }

        [Fact]
        public void The31stRecordingIn30DaysIsRefusedAlsoRightAfterThe30thAndEachRowCarriesItsTags()
        {
            // With 28 rows, the two recordings below bring the count to exactly 30.
            Recordings(28);
            using var bootstrapper = new AppBootstrapper();
            bootstrapper.InitializeState();
            var container = bootstrapper.GetContainer();
            string folder = TestEnvironment.NewFolder();
            var recorder = ToneEncoder.Recorder(container, folder);
            var library = container.Resolve<IRecordingLibrary>();
            // The first scan of the empty folder ends before recording, so only the watcher adds the rows.
            TestEnvironment.StartAfterFirstScan(library);

            // The 29th and the 30th, one right after the other.
            for (int i = 0; i < 2; i++)
            {
                Assert.Null(recorder.Start());
                recorder.Stop();
            }
            // This waits up to 10 seconds for the watcher to store both new rows at full length.
            // At the deadline it goes on and the asserts decide.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (library.Recordings.Items.Count(r => r.Title == "Manual recording" && r.Length > TimeSpan.FromSeconds(0.9)) < 2 && DateTime.UtcNow < deadline)
                System.Threading.Thread.Sleep(50);
            string refused = recorder.Start();

            Assert.StartsWith("Recording is not possible: the free version's 30 recordings", refused);
            Assert.False(recorder.IsRecording);
            using var db = new NotificationDbContext(_db);
            var rows = db.Recordings.Where(r => r.Path.StartsWith(folder)).ToList();
            Assert.Equal(2, rows.Count);
            Assert.All(rows, row =>
            {
                Assert.Equal(("Manual recording", "mic+loopback|Manual"), (row.Title, row.App));
                // Each recording runs about one second between Start and Stop.
                Assert.InRange(row.Length.TotalSeconds, 0.9, 1.2);
            });
        }
    }
}
