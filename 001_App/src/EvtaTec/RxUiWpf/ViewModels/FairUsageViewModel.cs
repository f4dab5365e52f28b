/*
 * Drives a usage and subscription notice bar from two event sources: recording counts from the
 * fair usage calculator and the activation state from the activation source. Both are observed on
 * the UI scheduler, so their handlers run on the main thread. Each handler stores what it received
 * and calls Refresh, which picks a Severity and fills ActionText, the five text pieces,
 * MeterFraction and IsBarVisible again from scratch. The Dismiss and GetSubscription commands read
 * that Severity, and Dismiss ends with another Refresh so that visibility is worked out again.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using EvtaTec.RxUiWpf.ActivationPro;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public class FairUsageViewModel : ReactiveObject
    {
        #region Fields

        /// <summary>
        /// Opens the activation's share link only if _actId parses as a GUID and the state is
        /// expired or Severity is 4, the renewal notice; in every other case it opens the store
        /// page.
        /// </summary>
        private async Task DoGetSubscription()
        {
            // If we know an activation ID, open the link for it;
            // otherwise point at the store page.
            if ((_isExpired || Severity == 4) && Guid.TryParse(_actId, out _))
            {
                ShareLinkOpener.OpenShareLink(_actId);
                return;
            }

            Recorder.Toaster.ProcessLauncher.OpenUrl("https://recorder.example");
        }

        private readonly ReactiveCommand<Unit, Unit> _getSubscription;

        /// <summary>
        /// Hide the bar; a renewal notice is hidden for today only.
        /// </summary>
        private void DoDismiss()
        {
            // Severity 4 and 5 are the renewal notices, and their dismissal records today's local
            // date, so the bar returns the next day. Any other level sets a flag that stays set
            // for the life of this instance.
            if (Severity == 4 || Severity == 5) { _renewNotifyDismissed = DateTime.Today; }
            else { _fairUsageBarDismissed = true; }
            Refresh();
        }
        private readonly ReactiveCommand<Unit, Unit> _dismiss;
        private IObserver<StreamOptions> _fairUsageCalculatorObserver;
        private IFairUsageCalculator _calculator;
        private bool _fairUsageBarDismissed = false;
        private bool _isExpired = false;
        private bool _isActivated = false;
        /// <summary>
        /// DateTime.MinValue stays here until an activation record arrives;
        /// SubscriptionChargeStatement reports that value as "Pending".
        /// </summary>
        private DateTime _subscriptionExpiresUtc = DateTime.MinValue;
        private string _actId = string.Empty;
        private int _trialDaysLeft;
        private bool _renewalNoticeActive = false;
        /// <summary>
        /// Null means the renewal notice was never dismissed. RefreshSubscriptionNudge compares it
        /// with DateTime.Today by exact equality.
        /// </summary>
        private DateTime? _renewNotifyDismissed = null;
        private int _recordingsLast30Days = 0;
        private int _recordingLeftFor30Days = 0;
        private bool _underFairUsageLimit;
        private string _boxColor;
        private int _severity;

        private string _actionText;
        private string _prefixText;
        private string _boldText;
        private string _midText;
        private string _bold2Text;
        private string _restText;
        private double _meterFraction;
        private bool _isBarVisible;

        #endregion

        public FairUsageViewModel(
            ActivationSource proActivatorObservable,
            IFairUsageCalculator fairUsageCalculator)
        {
            BoxColor = "Transparent";

            // The observer is kept in a field; each StreamOptions emission lands in
            // OnFairUsageChanged on the main thread.
            _fairUsageCalculatorObserver = Observer.Create<StreamOptions>(OnFairUsageChanged);
            fairUsageCalculator
                .ObserveOn(RxApp.MainThreadScheduler).Subscribe(_fairUsageCalculatorObserver);

            // Wire the activation observer.
            if (proActivatorObservable != null)
            {
                // With no activation source, the activation fields keep their defaults, so the bar
                // only ever shows the usage levels 0 to 2.
                var proObserver = Observer.Create<ActivationRecord2>(OnActivationChanged);
                proActivatorObservable
                    .ObserveOn(RxApp.MainThreadScheduler).Subscribe(proObserver);
            }

            _getSubscription = ReactiveCommand.CreateFromTask(DoGetSubscription);
            _dismiss = ReactiveCommand.Create(DoDismiss);

            // Sets up the first display before any notification arrives. With all counts at zero,
            // the denominator is 1 and the result is Severity 0 with the meter at its 0.02
            // minimum.
            Refresh();
        }

        public IFairUsageCalculator _fairUsageCalculator { get => _calculator;
            set { _calculator = value; }}

        // ── Core recompute ────────────────────────────────────────────────
        //
        // Every input — recordings in window, subscription state, expiry
        // window, dismissal flags — lands here.

        private void Refresh()
        {
            var l30 = RecordingsLast30Days;
            // The total allowance is the number used plus the number left, floored at 1 so the
            // divisions below never divide by zero. For example, 25 used and 5 left give a total
            // of 30.
            var denominator = Math.Max(1, l30 + RecordingLeftFor30Days);

            // ActionText is set before the branches; the Severity 4 path in
            // RefreshSubscriptionNudge overrides it with "Renew".
            ActionText = _isExpired
                ? (_isActivated ? "Deactivate for" : "Renew")
                : "Buy";

            // When the activation is in the Activated state, only the subscription notice logic
            // applies. That path returns before the usage branches and the visibility rule at the
            // end.
            if (_renewalNoticeActive)
            {
                RefreshSubscriptionNudge();
                return;
            }
            // Going over the limit outranks expiry. The meter is drawn full, and this level can't
            // be hidden by Dismiss because it is not in the hidable set.
            if (!IsUnderFairUsageLimit)
            {
                Severity = 2;
                PrefixText = string.Empty;
                BoldText = "You're using more than your fair usage policy permits this month.";
                MidText = string.Empty;
                Bold2Text = string.Empty;
                RestText = _isExpired ? "Deactivate to allow recording again." : "Activate to allow recording again.";
                MeterFraction = 1.0;
            }
            else if (_isExpired && _isActivated)
            {
                // Expired and still activated: same level as plain expiry, but the middle text
                // asks for a renewal.
                Severity = 3;
                PrefixText = string.Empty;
                BoldText = "Your subscription has expired. " + SubscriptionChargeStatement();
                MidText = "Renew here and then ";
                Bold2Text = string.Format("{0} of {1} recordings", l30, denominator);
                RestText = " this month.";
                // The 0.02 floor keeps a small sliver of the meter visible at zero use, e.g. 0 of
                // 30 gives 0.02 instead of 0.
                MeterFraction = Math.Max(0.02, (double)l30 / denominator);
            }
            else if (_isExpired)
            {
                Severity = 3;
                PrefixText = string.Empty;
                BoldText = "Your subscription has expired. " + SubscriptionChargeStatement();
                MidText = "To record again on this device, ";
                Bold2Text = string.Format("{0} of {1} recordings", l30, denominator);
                RestText = " this month.";
                MeterFraction = Math.Max(0.02, (double)l30 / denominator);
            }
            else if (l30 >= 0.80 * denominator)
            {
                // 80-100% — calm count, no exclamation.
                Severity = 1;
                // Reached when usage is at least 80% of the total, e.g. 24 of 30 (24 >= 0.8 × 30).
                // The meter has no floor here because it is already at 0.8 or higher.
                PrefixText = string.Empty;
                BoldText = string.Format("{0} of {1} recordings", l30, denominator);
                MidText = string.Empty;
                Bold2Text = string.Empty;
                RestText = string.Format("{0} left", RecordingLeftFor30Days);
                MeterFraction = (double)l30 / denominator;
            }
            else
            {
                // Normal 0-79% — silent counting, no warning.
                Severity = 0;
                PrefixText = "You've recorded ";
                BoldText = string.Format("{0} of {1} recordings", l30, denominator);
                MidText = string.Empty;
                Bold2Text = string.Empty;
                RestText = " so far this month.";
                // Below 80%, e.g. 10 of 30 gives a meter of 0.333.
                MeterFraction = Math.Max(0.02, (double)l30 / denominator);
            }

            // Only levels 0 and 3 can be hidden by Dismiss. Levels 1 and 2 stay visible even after
            // the flag is set.
            bool severityHidable = Severity == 0 || Severity == 3;
            IsBarVisible = !(_fairUsageBarDismissed && severityHidable);
        }

        private void RefreshSubscriptionNudge()
        {
            // Uses calendar dates only, taking UTC for both the expiry and today, so the time of
            // day does not change the count.
            System.DateTime exp = _subscriptionExpiresUtc.Date;
            var today = DateTime.UtcNow.Date;
            // Whole days between the two dates, e.g. an expiry three days after today gives 3. A
            // past expiry gives a negative number and skips both notices.
            var daysLeft = (exp - today).Days;

            // Renew notice while the subscription window is closing.
            if (!_isActivated && daysLeft >= 0 && daysLeft <= RenewAlertViewModel.ExpiringWindowDays(_trialDaysLeft))
            {
                // Shown when not activated and the days left fall between 0 and the window that
                // RenewAlertViewModel.ExpiringWindowDays works out from the trial days left.
                Severity = 4;
                ActionText = "Renew";
                PrefixText = string.Empty;
                // The message checks 1 before 0: one day left reads "Last day", zero reads
                // "finishes soon", and any larger count is spelled out.
                BoldText = daysLeft == 1
                    ? "Last day of your subscription."
                    : daysLeft == 0
                    ? "Your subscription finishes soon."
                    : string.Format("{0} days left on your subscription.", daysLeft);
                MidText = string.Empty;
                Bold2Text = string.Empty;
                RestText = string.Format("Downgrades to 30 recordings a month if you let it slip to {0}", _subscriptionExpiresUtc);
                MeterFraction = 0.0;

                // Dismiss is per-day.
                bool dismissedToday = _renewNotifyDismissed.HasValue && _renewNotifyDismissed.Value == DateTime.Today;
                IsBarVisible = !dismissedToday;
                return;
            }

            // Shown when activated and expiry is today or within the next two days.
            if (_isActivated && daysLeft >= 0 && daysLeft <= 2)
            {
                Severity = 5;
                PrefixText = "Your subscription expires on ";
                // Format gives the weekday name, a two-digit day and the short month name.
                BoldText = exp.ToString("dddd dd MMM");
                MidText = string.Empty;
                Bold2Text = string.Empty;
                RestText = "The recorder will only record the 30-day trial limit. " +
                           "Re-activate to restore.";
                MeterFraction = 0.0;

                bool dismissedToday = _renewNotifyDismissed.HasValue && _renewNotifyDismissed.Value == DateTime.Today;
                IsBarVisible = !dismissedToday;
                return;
            }

            // No notice applies in the Activated state, so the bar is hidden whatever the usage
            // counts are.
            IsBarVisible = false;
        }

        /// <summary>
        /// The expiry date, or "Pending" when no date is known.
        /// </summary>
        private string SubscriptionChargeStatement()
        {
            // A year of 2000 or earlier, such as the default DateTime.MinValue, is treated as no
            // known expiry.
            if (_subscriptionExpiresUtc.Year <= 2000) { return "Pending"; }
            return _subscriptionExpiresUtc.ToString("dddd dd MMM");
        }

        public string GetSubscriptionLink => "https://recorder.example";

        [Reactive] public string BoxColor
            {
            get => _boxColor;
            set { this.RaiseAndSetIfChanged(ref _boxColor, value); }
                }

        [Reactive] public int RecordingsLast30Days
        {
            get => _recordingsLast30Days;
            set => this.RaiseAndSetIfChanged(ref _recordingsLast30Days, value);
        }

        [Reactive] public int RecordingLeftFor30Days
        {
            get => _recordingLeftFor30Days;
            set => this.RaiseAndSetIfChanged(ref _recordingLeftFor30Days, value);
        }

        [Reactive] public bool IsUnderFairUsageLimit
        {
            get => _underFairUsageLimit;
            set => this.RaiseAndSetIfChanged(ref _underFairUsageLimit, value);
        }

        public ReactiveCommand<Unit, Unit> GetSubscription => _getSubscription;

        public ReactiveCommand<Unit, Unit> Dismiss => _dismiss;

        [Reactive] public int Severity
        {
            get => _severity;
            set => this.RaiseAndSetIfChanged(ref _severity, value);
        }

        [Reactive] public string ActionText
        {
            get => _actionText;
            set => this.RaiseAndSetIfChanged(ref _actionText, value);
        }

        [Reactive] public string PrefixText
        {
            get => _prefixText;
            set => this.RaiseAndSetIfChanged(ref _prefixText, value);
        }

        [Reactive] public string BoldText
        {
            get => _boldText;
            set => this.RaiseAndSetIfChanged(ref _boldText, value);
        }

        [Reactive] public string MidText
        {
            get => _midText;
            set => this.RaiseAndSetIfChanged(ref _midText, value);
        }

        [Reactive] public string Bold2Text
        {
            get => _bold2Text;
            set => this.RaiseAndSetIfChanged(ref _bold2Text, value);
        }

        [Reactive] public string RestText
        {
            get => _restText;
            set => this.RaiseAndSetIfChanged(ref _restText, value);
        }

        [Reactive] public double MeterFraction
        {
            get => _meterFraction;
            set => this.RaiseAndSetIfChanged(ref _meterFraction, value);
        }

        [Reactive] public bool IsBarVisible
        {
            get => _isBarVisible;
            set => this.RaiseAndSetIfChanged(ref _isBarVisible, value);
        }

        // ── Fair usage observer ────────────────────────────────────────────

        private void OnFairUsageChanged(StreamOptions options)
        {
            // The StreamOptions getters are mapped as they stand: the retry count becomes
            // recordings used, the priority becomes recordings left, and the enabled flag becomes
            // under-the-limit.
            RecordingsLast30Days = options.GetRetryCount();
            RecordingLeftFor30Days = options.GetPriority();
            IsUnderFairUsageLimit = options.GetEnabled();
            // The box turns OrangeRed exactly when the limit is exceeded, which is also when
            // Refresh picks Severity 2.
            BoxColor = options.GetEnabled() ? "Transparent" : "OrangeRed";
            Refresh();
        }

        // ── Activation observer (event-driven) ─────────────────────────────

        private void OnActivationChanged(ActivationRecord2 s)
        {
            _isExpired = s.ActivationStatus == EvtaTec.RxUiWpf.ActivationPro.ActivationStateStatus.Expired;
            // The renewal notice path in Refresh is active exactly when the status is Activated;
            // IsActivated, read separately below, chooses between Severity 4 and 5 there.
            _renewalNoticeActive = s.ActivationStatus == EvtaTec.RxUiWpf.ActivationPro.ActivationStateStatus.Activated;
            _subscriptionExpiresUtc = s.ValidUntil;
            _isActivated = s.IsActivated;
            _trialDaysLeft = s.TrialDaysLeft;
            _actId = s.ProductToken;

            Refresh();
        }
    }
}
