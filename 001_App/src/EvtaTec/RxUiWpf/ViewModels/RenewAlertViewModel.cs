/*
 * Decides which license banner to show from a stream of activation states, and supports two links:
 * one to renew and one to the account page. Each incoming state clears the three flags and then
 * sets at most one of them. That flag is auto-renewing for an activated license ending soon,
 * expired, or expiring within a window chosen by plan length. The renew command reuses the product
 * token saved by the last expired or expiring state.
 */
using System;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using EvtaTec.RxUiWpf.ActivationPro;
using ReactiveUI.SourceGenerators;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public partial class RenewAlertViewModel : ReactiveObject
    {
        // Annual plans: catch expirations ~10 days ahead.
        public const int DAYS_BEFORE_EXPIRATION_ANNUAL = 10;

        public const int DAYS_BEFORE_EXPIRATION_MONTHLY = 5;

        /// <summary>
        /// Inclusive window: a license valid until today, tomorrow or the day after counts as
        /// auto-renewing.
        /// </summary>
        public const int DAYS_BEFORE_AUTORENEW_NOTICE = 2;
        
        /// <summary>
        /// Set only by the expired and expiring branches and kept across later states, so the renew
        /// command opens the last token seen, or null if none.
        /// </summary>
        private string? urlExpired;

        /// <summary>
        /// Returns 5 days for a value of 1 and 10 days for any other value, including 0 and
        /// negative numbers.
        /// </summary>
        public static int ExpiringWindowDays(int planMonths)
        {
            return planMonths switch
            {
                1 => DAYS_BEFORE_EXPIRATION_MONTHLY,
                _ => DAYS_BEFORE_EXPIRATION_ANNUAL,
            };
        }

        public RenewAlertViewModel(ActivationSource proActivatorObservable)
        {
            proActivatorObservable.ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(state =>
                {
                    // Only the flags are reset. DaysLeft and ExpirationDate keep their earlier
                    // text until a branch overwrites them.
                    IsExpired = false;
                    IsExpiring = false;
                    IsAutoRenewing = false;

                    if (state.IsActivated)
                    {
                        if (state.ActivationStatus == ActivationStateStatus.Activated)
                        {
                            // The difference is taken on whole dates, so the time of day is
                            // ignored. For example, a license valid until the 3rd, checked on the
                            // 1st, gives 2 and shows the auto-renew notice.
                            var daysUntil = (state.ValidUntil.Date - DateTime.UtcNow.Date).Days;
                            if (daysUntil is >= 0 and <= DAYS_BEFORE_AUTORENEW_NOTICE)
                            {
                                IsAutoRenewing = true;
                                ExpirationDate = state.ValidUntil.ToString("D");
                            }
                        }
                        // Activated states stop here, so the expired and expiring checks below run
                        // only when IsActivated is false.
                        return;
                    }

                    if (state.ActivationStatus == ActivationStateStatus.Expired)
                    {
                        IsExpired = true;
                        DaysLeft = string.Empty;
                        urlExpired = state.ProductToken;
                    }
                    else if (state.ActivationStatus == ActivationStateStatus.Activated)
                    {
                        // TrialDaysLeft is passed to ExpiringWindowDays. For example, a value of
                        // 12 gives a 10-day window, so on the 1st a ValidUntil of the 8th is
                        // before the 11th and counts as expiring.
                        if (state.ValidUntil.Date < DateTime.UtcNow
                            .AddDays(ExpiringWindowDays(state.TrialDaysLeft))
                            .Date)
                        {
                            IsExpiring = true;
                            ExpirationDate = state.ValidUntil.ToString("D");
                            var timeToExpire = state.ValidUntil.Date - DateTime.UtcNow.Date;                    
                            // Continuing that example, the text reads "expires in 7 days". A
                            // difference of exactly 1 drops the plural "s".
                            DaysLeft = $"Your license key expires in {timeToExpire.Days} day{(timeToExpire.Days == 1 ? "" : "s")}";
                            urlExpired = state.ProductToken;
                        }
                    }
                });
            GotoRenewCommand = ReactiveCommand.Create(() =>
            {
                ShareLinkOpener.OpenShareLink(urlExpired);
            });
            
            GotoAccountCommand = ReactiveCommand.Create(() =>
            {
                Recorder.Toaster.ProcessLauncher.OpenUrl(Configurator.AppLinks.AccountLoginUri);
            });
        }

        [Reactive] public partial bool IsExpiring { get; set; }
        [Reactive] public partial bool IsExpired { get; set; }
        [Reactive] public partial bool IsAutoRenewing { get; set; }
        [Reactive] public partial string? DaysLeft { get; set; }
        [Reactive] public partial string? ExpirationDate { get; set; }
        [Reactive] public partial string? RenewNowButtonText { get; set; }

        public ReactiveCommand<Unit, Unit> GotoRenewCommand { get; }
        public ReactiveCommand<Unit, Unit> GotoAccountCommand { get; }
    }
}
