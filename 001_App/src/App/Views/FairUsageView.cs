/*
 * Displays a fair-usage banner whose text, buttons, colours and meter all follow a ReactiveUI view
 * model. Each time the view activates, it binds the view model's text, bar visibility and two
 * commands. It also watches Severity and MeterFraction on the UI thread. All of these
 * subscriptions go into the activation's disposables, so they end when the view deactivates.
 * Severity picks which parts show and which brush set applies; MeterFraction sets the meter's fill
 * width.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using EvtaTec.RxUiWpf.ViewModels;

namespace App.Views
{
    public sealed partial class FairUsageView
    {
        public FairUsageView()
        {
            InitializeComponent();
            this.WhenActivated(OnActivated);
        }

        /// <summary>
        /// The brushes are resource references, not fixed values, so they update if the named
        /// resources change later. A null meter key leaves MeterFill with the brush it last had.
        /// </summary>
        private void ApplyBrushes(string background, string border, string? meter)
        {
            BarBorder.SetResourceReference(Border.BackgroundProperty, background);
            BarBorder.SetResourceReference(Border.BorderBrushProperty, border);
            if (meter != null)
            {
                MeterFill.SetResourceReference(Border.BackgroundProperty, meter);
            }
        }

        private void OnActivated(CompositeDisposable disposables)
        {
            this.OneWayBind(ViewModel!, vm => vm.PrefixText, v => v.PrefixRun.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel!, vm => vm.BoldText, v => v.BoldRun.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel!, vm => vm.MidText, v => v.MidRun.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel!, vm => vm.Bold2Text, v => v.Bold2Run.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel!, vm => vm.RestText, v => v.RestRun.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel!, vm => vm.ActionText, v => v.ActionButton.Content).DisposeWith(disposables);
            this.OneWayBind(ViewModel!, vm => vm.IsBarVisible, v => v.BarBorder.Visibility).DisposeWith(disposables);
            this.BindCommand(ViewModel!, vm => vm.GetSubscription, v => v.ActionButton).DisposeWith(disposables);
            this.BindCommand(ViewModel!, vm => vm.Dismiss, v => v.DismissButton).DisposeWith(disposables);
            // ObserveOn moves both handlers onto the main thread because they change WPF elements.
            this
                .WhenAnyValue(v => v.ViewModel!.Severity)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnSeverityChanged)
                .DisposeWith(disposables);
            this
                .WhenAnyValue(v => v.ViewModel!.MeterFraction)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnMeterFractionChanged)
                .DisposeWith(disposables);
        }

        private void OnSeverityChanged(int severity)
        {
            // Severity 3, for example, hides the header and warning icon, shows the header icon,
            // dismiss button, details and action button, and uses the error brushes. Severity 2
            // shows only the warning icon and the action button. Any other value not listed gets
            // the info brushes.
            HeaderBorder.Visibility = severity is 0 or 5 ? Visibility.Visible : Visibility.Collapsed;
            HeaderIconViewbox.Visibility = severity is 1 or 3 or 4 ? Visibility.Visible : Visibility.Collapsed;
            WarningViewbox.Visibility = severity is 2 ? Visibility.Visible : Visibility.Collapsed;
            DismissButton.Visibility = severity is 0 or >= 3 ? Visibility.Visible : Visibility.Collapsed;
            DetailsGrid.Visibility = severity is 2 or >= 4 ? Visibility.Collapsed : Visibility.Visible;
            ActionButton.Visibility = severity is 5 ? Visibility.Collapsed : Visibility.Visible;
            if (severity is 1 or 3 or 4)
            {
                ApplyBrushes("ErrorForegroundBrush", "ErrorBorderBrush", "ErrorBackgroundBrush");
                return;
            }

            if (severity is 2)
            {
                ApplyBrushes("WarningForegroundBrush", "WarningBorderBrush", null);
                return;
            }

            ApplyBrushes("InfoForegroundBrush", "InfoBorderBrush", "InfoBackgroundBrush");
        }

        private void OnMeterFractionChanged(double fraction)
        {
            // The fraction is clamped to the range 0 to 1 and then scaled to 64 units: 0.25 gives
            // 16, 1.3 gives 64 and -0.2 gives 0.
            MeterFill.Width = Math.Min(1, Math.Max(0, fraction)) * 64;
        }
    }
}
