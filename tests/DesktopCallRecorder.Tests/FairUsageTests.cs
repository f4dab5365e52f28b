using System;
using System.Linq;
using System.Reactive.Concurrency;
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
            RxApp.MainThreadScheduler = ImmediateScheduler.Instance;
            _db = RecordingDatabase.EnsureCreated();
            var cache = new RangeCacheStore();
            cache.Clear();
            var keys = new ActivationKeyStore(cache);
            keys.ClearActivation();
            var identity = new MachineIdentity();
            _licence = new ActivationMonitor(new ActivationStateFile(), keys, new ActivationService(cache, identity), cache, identity, _state);
            _licence.SetState(string.Empty, EvtaTec.RxUiWpf.ActivationPro.ActivationStateStatus.NotActivated);
        }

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

            Assert.Equal((true, 3, 27), (reading.GetEnabled(), reading.GetRetryCount(), reading.GetPriority()));
        }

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
        public void TheRecorderDoesNotStartOverTheFreeLimitWithoutALicence()
        {
            Recordings(31);
            new FairUsageMonitor(new RecorderSettingsService(), _db, _state);
            var recorder = new CallRecorder(new RecorderSettingsService(), _state);

            string refused = recorder.Start();

            Assert.StartsWith("Recording is not possible", refused);
            Assert.False(recorder.IsRecording);

            // Within the limit the recorder goes on to the devices (which this machine lacks).
            Recordings(3);
            new FairUsageMonitor(new RecorderSettingsService(), _db, _state);
            string failed = recorder.Start();
            Assert.DoesNotContain("Recording is not possible", failed);
            Assert.False(recorder.IsRecording);
        }
    }
}
