using System;
using EvtaTec.RxUiWpf.ActivationPro;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public partial class LicenseViewModel
    {
        private ActivationRecord2 _activationState;

        /// <summary>The licence state; setting it sets everything the licence window shows of it.</summary>
        public ActivationRecord2 ActivationState
        {
            get => _activationState;
            set
            {
                _activationState = value;
                IsPro = value.ActivationStatus == ActivationStateStatus.Activated;
                IsExpired = value.ActivationStatus == ActivationStateStatus.Expired;
                bool hasExpiry = value.ValidUntil > DateTime.MinValue;
                ExpirationDateString = hasExpiry ? value.ValidUntil.ToLocalTime().ToString("D") : string.Empty;
                DaysLeft = hasExpiry ? Math.Max(0, (value.ValidUntil.Date - DateTime.UtcNow.Date).Days) : 0;
                PlanMonths = value.TrialDaysLeft;
                PausedMessage = value.ActivationStatus == ActivationStateStatus.Paused ? value.LicenseCode : string.Empty;
                // A key on record can be checked again or deactivated.
                bool hasKey = !string.IsNullOrEmpty(value.ProductToken);
                IsRecheckVisible = hasKey;
                IsDeleteVisible = hasKey;
            }
        }
    }
}
