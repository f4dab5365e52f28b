/*
 * A WPF control that shows a view model's renewal status. Three borders appear or collapse
 * according to the view model's expired, expiring and auto-renewing flags. Text runs show the
 * expiration date and the days left. Link elements run the account and renew commands. All
 * bindings are made when the view activates and are released together when it deactivates.
 */
using System.Reactive.Disposables;
using ReactiveUI;

namespace App.Views {
    public sealed partial class RenewAlertView : ReactiveUI.ReactiveUserControl<EvtaTec.RxUiWpf.ViewModels.RenewAlertViewModel> {

        public RenewAlertView() {
            this.InitializeComponent();
            // Each activation runs BindViewModel, and deactivation disposes everything added to
            // the disposables, so the bindings never outlive the view.
            ReactiveUI.ViewForMixins.WhenActivated(this, BindViewModel);
        }

        private void BindViewModel(System.Reactive.Disposables.CompositeDisposable disposables) {
            // The converter turns true into visible and false into collapsed. Each flag is bound
            // on its own, so more than one border can show at once.
            _ = this.OneWayBind(this.ViewModel, x => x.IsExpired, x => x.ExpiredBorder.Visibility, new ReactiveUI.BooleanToVisibilityTypeConverter()).DisposeWith(disposables);
            _ = this.OneWayBind(this.ViewModel, x => x.IsExpiring, x => x.ExpiringBorder.Visibility, new ReactiveUI.BooleanToVisibilityTypeConverter()).DisposeWith(disposables);
            _ = this.OneWayBind(this.ViewModel, x => x.IsAutoRenewing, x => x.AutoRenewBorder.Visibility, new ReactiveUI.BooleanToVisibilityTypeConverter()).DisposeWith(disposables);
            // ExpirationDate is bound again below to the detail run, so both texts always show the
            // same value.
            _ = this.OneWayBind(this.ViewModel, x => x.ExpirationDate, x => x.ExpirationDateRun.Text).DisposeWith(disposables);
            // The command runs on the event named by the stored string, not on the control's
            // default event. All three command bindings use that same string.
            _ = this.BindCommand(this.ViewModel, x => x.GotoAccountCommand, x => x.AccountLinkText, StringTable.ape(-666992358)).DisposeWith(disposables);
            _ = this.OneWayBind(this.ViewModel, x => x.DaysLeft, x => x.DaysLeftRun.Text).DisposeWith(disposables);
            _ = this.OneWayBind(this.ViewModel, x => x.ExpirationDate, x => x.ExpirationDateDetailRun.Text).DisposeWith(disposables);
            // GotoRenewCommand is bound to two elements, so either one starts the same renew
            // action.
            _ = this.BindCommand(this.ViewModel, x => x.GotoRenewCommand, x => x.RenewLinkText, StringTable.ape(-666992358)).DisposeWith(disposables);
            _ = this.BindCommand(this.ViewModel, x => x.GotoRenewCommand, x => x.RenewActionText, StringTable.ape(-666992358)).DisposeWith(disposables);
        }
    }
}
