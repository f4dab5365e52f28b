using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using ReactiveUI;
using Splat;
using EvtaTec.RxUiWpf.ViewModels;

namespace App.Views
{
    public sealed partial class LicenseWindow : MetroWindow, IViewFor<LicenseViewModel>
    {
        /// <summary>
        /// Set once the Closing event fires and never cleared; CloseUnlessClosing and
        /// OnLostKeyboardFocus read it so they do not call Close again on a window that is already
        /// closing, which WPF rejects with an InvalidOperationException.
        /// </summary>
        private bool isClosing = false;
        /// <summary>
        /// Backing store for the ViewModel property below, registered with a null default; its
        /// registered name comes from StringTable.ape.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            StringTable.ape(-666989342),
            typeof(LicenseViewModel),
            typeof(LicenseWindow),
            new PropertyMetadata(null)
        );
        /// <summary>
        /// The view model is assigned, given a RenewAlertViewModel resolved through Splat's
        /// Locator, and reset before any bindings exist, because the bindings below are only
        /// created when the window activates.
        /// </summary>
        public LicenseWindow(LicenseViewModel viewModel)
        {
            ViewModel = viewModel;
            ViewModel.RenewAlertViewModelProp = Splat.Locator.Current.GetService<RenewAlertViewModel>();
            viewModel.Reset();
            // Recentres vertically only, on every size change; for example, with a work area 1040
            // high and a window 400 high, Top becomes (1040 - 400) / 2 = 320.
            this.SizeChanged += (sender, e) =>
            {
                this.Top = (SystemParameters.WorkArea.Height - this.Height) / 2d;
            };
            // Everything added to disposables is torn down when the window deactivates, so each
            // subscription here lives only while the window is active.
            this.WhenActivated(disposables =>
            {
                // Two-way binding: typing or pasting into the box writes ActivationCode back,
                // which in turn refreshes the masked display through the subscription at
                // ShowMaskedCode.
                this.Bind(ViewModel, vm => vm.ActivationCode, v => v.ActivationCodeBox.Text)
                   .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.RenewAlertViewModelProp, v => v.renewAlertView.ViewModel)
                   .DisposeWith(disposables);
                // The inverted value makes the code box read-only while IsPro is false and
                // editable only while it is true.
                this.OneWayBind(ViewModel, vm => vm.IsPro,
                    v => v.ActivationCodeBox.IsReadOnly,
                    isPro => !isPro)
                   .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsPro,
                    v => v.ProStatusText.Visibility,
                    condition => condition ? Visibility.Visible : Visibility.Collapsed)
                   .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsPro,
                    v => v.FreeStatusText.Visibility,
                    condition => condition ? Visibility.Collapsed : Visibility.Visible)
                   .DisposeWith(disposables);
                // ProgressText shows only when the user is pro and not expired, not paused and
                // without the manual activation option; ObserveOn puts the UI write on the
                // dispatcher whatever thread raised the change.
                this.WhenAnyValue(vm => vm.ViewModel.IsPro, vm => vm.ViewModel.IsExpired, vm => vm.ViewModel.ManualActivationOptionVisisble, vm => vm.ViewModel.IsPaused,
                    (pro, isExpired, manual, isPaused) => (bool?)(pro && !isExpired && !manual && !isPaused) ?? false)
                   .Select(visible => visible ? Visibility.Visible : Visibility.Collapsed)
                   .ObserveOn(RxApp.MainThreadScheduler)
                   .BindTo(this, v => v.ProgressText.Visibility)
                   .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsPro,
                    v => v.ExpirationNotice.Visibility,
                    condition => condition ? Visibility.Collapsed : Visibility.Visible)
                   .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsExpired,
                    v => v.ExpiredBorder.Visibility,
                    condition => condition ? Visibility.Visible : Visibility.Collapsed)
                   .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsExpired,
                    v => v.BuyButton.Visibility,
                    condition => condition ? Visibility.Collapsed : Visibility.Visible)
                   .DisposeWith(disposables);
                // Expired and paused share one state here, so either flag switches the code box
                // border to the first brush resource key in SetCodeBoxBorder.
                this.WhenAnyValue(v => v.ViewModel.IsExpired, v => v.ViewModel.IsPaused,
                    (isExpired, isPaused) => isExpired || isPaused)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(it => SetCodeBoxBorder(it))
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.IsPaused,
                    v => v.PausedBorder.Visibility, c => c ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);


                this.OneWayBind(ViewModel, vm => vm.PausedMessage,
                    v => v.PausedMessageText.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsPaused,
                    v => v.PausedNotice.Visibility, c => c ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsChecking,
                    v => v.CheckingPanel.Visibility, c => c ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ExpirationDateString,
                    v => v.ExpirationDateRun.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ActivationLog,
                    v => v.ActivationLogBox.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ActivationLogVisible,
                    v => v.ActivationLogBox.Visibility)
                    .DisposeWith(disposables);

                // The event name is passed explicitly, so the command fires on that event of
                // WebsiteRun rather than on ReactiveUI's default event for the control.
                this.BindCommand(ViewModel, vm => vm.GoToWebsiteCommand, v => v.WebsiteRun, StringTable.ape(-666992358))
                  .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsRecheckVisible,
                    v => v.RecheckButton.Visibility, c => c ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                // The delete button needs both flags; IsDeleteVisible alone does not show it for a
                // non-pro user.
                this.WhenAnyValue(v => v.ViewModel.IsDeleteVisible, v => v.ViewModel.IsPro,
                  (isDelete, pro) => (bool?)(isDelete && pro) ?? false)
                  .Select(visible => visible ? Visibility.Visible : Visibility.Collapsed)
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .BindTo(this, v => v.DeleteButton.Visibility)
                  .DisposeWith(disposables);
                // Every change to ActivationCode, including the one made by the two-way binding
                // above, rebuilds the masked text.
                this.WhenAnyValue(v => v.ViewModel.ActivationCode)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(it => ShowMaskedCode(it))
                    .DisposeWith(disposables);
                // Either value changing re-evaluates the alert, since the urgency threshold
                // depends on PlanMonths as well as DaysLeft.
                this.WhenAnyValue(v => v.ViewModel.DaysLeft, v => v.ViewModel.PlanMonths,
                    (daysLeft, planMonths) => Tuple.Create(daysLeft, planMonths))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(it => { UpdateRenewAlert(it); })
                    .DisposeWith(disposables);
                // RecheckButton and RecheckLinkButton are bound to the same Recheck command, so
                // both follow its executability.
                this.BindCommand(ViewModel,
                    v => v.Recheck,
                        v => v.RecheckButton)
                        .DisposeWith(disposables);
                this.BindCommand(ViewModel,
                    v => v.Recheck,
                        v => v.RecheckLinkButton)
                        .DisposeWith(disposables);
                this.BindCommand(ViewModel,
                    v => v.Delete,
                        v => v.DeleteButton)
                        .DisposeWith(disposables);
            });
            this.InitializeComponent();
        }
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Text is trimmed before it is written to the box, and the binding then copies it into
        /// ActivationCode; any clipboard exception, such as another process holding the clipboard,
        /// is swallowed and the box stays unchanged.
        /// </summary>
        private void OnPasteClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    ActivationCodeBox.Text = Clipboard.GetText().Trim();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Null or whitespace gives an empty string, trimmed codes of 8 characters or fewer are
        /// returned whole, and longer ones keep the first and last 4 characters around a separator
        /// string; for example, "ABCD1234WXYZ" becomes "ABCD" + separator + "WXYZ".
        /// </summary>
        private static string MaskCode(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            string t = raw.Trim();
            if (t.Length <= 8)
            {
                return t;
            }

            return t.Substring(0, 4) + StringTable.ape(-666992371) + t.Substring(t.Length - 4);
        }

        /// <summary>
        /// Copies the full, unmasked code from the view model rather than the masked text; a null
        /// view model or code copies an empty string.
        /// </summary>
        private void OnCopyCodeMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Clipboard.SetText(ViewModel?.ActivationCode ?? string.Empty);
            }
            catch
            {
            }
        }

        private void OnSupportLinkMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The same StringTable key is opened by the support link, the buy link and the buy
                // button, so all three lead to one URL.
                Recorder.Toaster.ProcessLauncher.OpenUrl(StringTable.ape(-666989296));
            }
            catch
            {
            }
        }

        private void OnBuyLinkMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Recorder.Toaster.ProcessLauncher.OpenUrl(StringTable.ape(-666989296));
            }
            catch
            {
            }
        }

        private void OnBuyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Recorder.Toaster.ProcessLauncher.OpenUrl(StringTable.ape(-666989296));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only a left-button press starts a drag; DragMove throws if the button is no longer down
        /// by the time it runs, and that exception is ignored.
        /// </summary>
        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            try
            {
                this.DragMove();
            }
            catch
            {
            }
        }
        public LicenseViewModel ViewModel
        {
            get => (LicenseViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The non-generic IViewFor accessor that ReactiveUI uses; the setter casts, so a value of
        /// any other type throws InvalidCastException.
        /// </summary>
        object? IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (LicenseViewModel?)value;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            this.isClosing = true;
        }

        /// <summary>
        /// The guard keeps this handler from calling Close a second time once the Closing event has
        /// already begun.
        /// </summary>
        private void CloseUnlessClosing(object sender, RoutedEventArgs e)
        {
            if (this.isClosing)
            {
                return;
            }
            this.Close();
        }

        /// <summary>
        /// Closes the window when keyboard focus moves to an element outside its visual tree; a
        /// null NewFocus, such as focus leaving the application, also counts as outside.
        /// </summary>
        private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if ((!IsDescendantOf(e.NewFocus as DependencyObject, this)) && (!this.isClosing))
            {
                this.Close();
            }
        }

        /// <summary>
        /// Walks visual parents up from dp until it reaches dp2 (true) or runs out of parents
        /// (false); an element counts as its own descendant.
        /// </summary>
        private bool IsDescendantOf(DependencyObject? dp, DependencyObject? dp2)
        {
            if (dp == null || dp2 == null)
            {
                return false;
            }
            if (dp == dp2)
            {
                return true;
            }
            return IsDescendantOf(VisualTreeHelper.GetParent(dp), dp2);
        }

        /// <summary>
        /// The brush is set by resource reference, so it follows theme changes to the named
        /// resource instead of being copied once.
        /// </summary>
        private void SetCodeBoxBorder(bool condition)
        {
            this.ActivationCodeBox.SetResourceReference(Control.BorderBrushProperty, condition
                            ? StringTable.ape(-666992238)
                            : StringTable.ape(-666992216));
        }

        private void ShowMaskedCode(string raw)
        {
            this.MaskedCodeText.Text = MaskCode(raw);
        }

        /// <summary>
        /// Item1 is the number of days left and Item2 the number of plan months; the alert is
        /// hidden at zero or fewer days, one day uses a singular string, and any other count is
        /// formatted into the second string.
        /// </summary>
        private void UpdateRenewAlert(Tuple<int, int> value)
        {
            int left = value.Item1;
            this.RenewAlertBorder.Visibility = left > 0 ? Visibility.Visible : Visibility.Collapsed;
            this.RenewAlertText.Text = left == 1 ? StringTable.ape(-666992145) : string.Format(StringTable.ape(-666992133), left);
            // Urgent means fewer days left than the plan's expiring window; for example, if
            // ExpiringWindowDays returned 7, then 5 days left would be urgent and 7 would not, and
            // the background and text brushes switch together.
            bool urgent = left < RenewAlertViewModel.ExpiringWindowDays(value.Item2);
            this.RenewAlertBorder.SetResourceReference(Border.BackgroundProperty, urgent ? StringTable.ape(-666988604) : StringTable.ape(-666992164));
            this.RenewAlertText.SetResourceReference(TextBlock.ForegroundProperty, urgent ? StringTable.ape(-666992596) : StringTable.ape(-666992583));
        }
    }
}
