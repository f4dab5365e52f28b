using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using EvtaTec.RxUiWpf.ActivationPro;
using EvtaTec.RxUiWpf.Models;
using EvtaTec.RxUiWpf.ViewModels;
using LicenseServer;
using ReactiveUI;
using Xunit;

namespace DesktopCallRecorder.Tests
{
    /// <summary>
    /// The licence as the program joins it (monitor, service, stores) against the local licence
    /// server, which refuses every request.
    /// </summary>
    [Collection("Shared files")]
    public sealed class LicenseTests : IDisposable
    {
        /// <summary>
        /// A local server that refuses every request and counts them in Requests.
        /// </summary>
        private readonly RefusingLicenseServer _server = new RefusingLicenseServer();
        private readonly RangeCacheStore _cache = new RangeCacheStore();
        private readonly ActivationKeyStore _keys;
        private readonly ActivationService _service;
        private readonly ActivationMonitor _monitor;
        private ActivationRecord2 _state;
        private int _published;

        public LicenseTests()
        {
            RxApp.MainThreadScheduler = ImmediateScheduler.Instance;
            // The program is pointed at the local server. Dispose clears the variable again.
            Environment.SetEnvironmentVariable("DRAVEVEL_API_URL", _server.Url);
            _cache.Clear();
            _keys = new ActivationKeyStore(_cache);
            _keys.ClearActivation();
            var identity = new MachineIdentity();
            _service = new ActivationService(_cache, identity);
            _monitor = new ActivationMonitor(new ActivationStateFile(), _keys, _service, _cache, identity, new RefreshNotifier());
            // Publications may come from another thread, hence Interlocked here and Volatile.Read
            // when waiting.
            _monitor.Subscribe(s => { _state = s; System.Threading.Interlocked.Increment(ref _published); });
        }

        /// <summary>The monitor checks by itself a second after it starts; the tests act after that.</summary>
        private void WaitForFirstCheck()
        {
            // This waits up to about 5 seconds for a second publication. It never fails, so a test
            // simply goes on after the timeout.
            for (int i = 0; i < 100 && System.Threading.Volatile.Read(ref _published) < 2; i++)
                System.Threading.Thread.Sleep(50);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DRAVEVEL_API_URL", null);
            _server.Dispose();
        }

        private sealed class NoRecordings : IFairUsageCalculator
        {
            /// <summary>
            /// Never emits, so MainViewModel gets no fair-usage reading in these tests.
            /// </summary>
            public IDisposable Subscribe(IObserver<StreamOptions> observer) => Observable.Never<StreamOptions>().Subscribe(observer);
        }

        [Fact]
        public async Task AWellFormedKeyRefusedByTheServerLeavesTheProgramUnlicensed()
        {
            var main = new MainViewModel(new RefreshNotifier(), new CurrentVersion(), _monitor, new NoRecordings(), new RecorderSettingsService());
            WaitForFirstCheck();

            await _monitor.RemoteActivate(Guid.NewGuid().ToString());

            // At least one request, because the monitor's own check may also have reached the
            // server.
            Assert.True(_server.Requests >= 1);
            Assert.Equal(ActivationStateStatus.Error, _state.ActivationStatus);
            Assert.False(main.IsPro);
            Assert.EndsWith(" (Not Activated)", main.Title);
            // A key the server refused is not stored.
            Assert.False(_keys.TryGetActivationKey(out _));
        }

        [Fact]
        public async Task AMalformedKeyIsRefusedWithoutARequest()
        {
            WaitForFirstCheck();
            await _monitor.RemoteActivate("not-a-key");

            // A key that does not parse is refused locally, so the server sees no request.
            Assert.Equal(0, _server.Requests);
            Assert.Equal((ActivationStateStatus.BadActivationKey, "Invalid activation key"), (_state.ActivationStatus, _state.LicenseCode));
        }

        [Fact]
        public async Task DeactivationClearsTheStoredKey()
        {
            var key = Guid.NewGuid();
            _keys.SetActivationKey(key);

            // Even though the server refuses, deactivation clears the stored key and sets
            // NotActivated.
            await _monitor.ForceSuspend(key.ToString());

            Assert.True(_server.Requests >= 1);
            Assert.False(_keys.TryGetActivationKey(out _));
            Assert.Equal(ActivationStateStatus.NotActivated, _state.ActivationStatus);
        }

        [Fact]
        public async Task OpeningTheLicenceWindowLeavesTheStateAsItIs()
        {
            WaitForFirstCheck();
            await _monitor.RemoteActivate("not-a-key");
            var before = _state;

            var license = new LicenseViewModel(_monitor, _service);
            license.Reset();

            // Reset publishes no new state and sends no request: the same record instance is still
            // current.
            Assert.Same(before, _state);
            Assert.Equal(0, _server.Requests);
            Assert.Same(before, license.ActivationState);
            Assert.False(license.IsPro);
            Assert.False(license.IsDeleteVisible);
        }

        /// <summary>A licence state fed by hand, for the alert's own rules.</summary>
        private sealed class States : ActivationSource
        {
            public readonly Subject<ActivationRecord2> Feed = new Subject<ActivationRecord2>();
            public IObservable<bool> IsBusy => Observable.Return(false);
            public IObservable<bool> GetFreshIsPausedObservable() => Observable.Return(false);
            public Task RemoteActivate(string code) => Task.CompletedTask;
            public Task ForceCheckNow(string code) => Task.CompletedTask;
            public Task ForceSuspend(string code) => Task.CompletedTask;
            public IDisposable Subscribe(IObserver<ActivationRecord2> observer) => Feed.Subscribe(observer);
        }

        /// <summary>
        /// Without auto-renew, a one-month plan warns under 5 days and a twelve-month plan under
        /// 10. With auto-renew, only the auto-renew flag shows, and only under 3 days. Expired
        /// follows the Expired status.
        /// </summary>
        [Theory]
        // status, days until expiry, auto-renew, plan months -> expiring, expired, auto-renewing
        [InlineData(ActivationStateStatus.Activated, 4, false, 1, true, false, false)]
        [InlineData(ActivationStateStatus.Activated, 5, false, 1, false, false, false)]
        [InlineData(ActivationStateStatus.Activated, 9, false, 12, true, false, false)]
        [InlineData(ActivationStateStatus.Activated, 10, false, 12, false, false, false)]
        [InlineData(ActivationStateStatus.Activated, 2, true, 12, false, false, true)]
        [InlineData(ActivationStateStatus.Activated, 3, true, 12, false, false, false)]
        [InlineData(ActivationStateStatus.Expired, -1, false, 12, false, true, false)]
        public void TheRenewAlertShowsInItsDayWindows(ActivationStateStatus status, int days, bool autoRenew, int months,
            bool expiring, bool expired, bool autoRenewing)
        {
            var states = new States();
            var alert = new RenewAlertViewModel(states);

            states.Feed.OnNext(new ActivationRecord2
            {
                ActivationStatus = status, ValidUntil = DateTime.UtcNow.Date.AddDays(days), IsActivated = autoRenew,
                TrialDaysLeft = months, ProductToken = Guid.NewGuid().ToString(),
            });

            Assert.Equal((expiring, expired, autoRenewing), (alert.IsExpiring, alert.IsExpired, alert.IsAutoRenewing));
        }
    }
}
