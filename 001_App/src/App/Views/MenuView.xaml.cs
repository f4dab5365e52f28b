using System.Reactive.Disposables;
using ReactiveUI;
using EvtaTec.RxUiWpf.ViewModels;

namespace App.Views
{
    /// <summary>The menu row: settings, licence and bug-report windows, and the recorder's on/off switch.</summary>
    public sealed partial class MenuView : ReactiveUserControl<MenuViewModel>
    {
        public MenuView()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                this.BindCommand(ViewModel, vm => vm.OpenSettingsWindow, v => v.SettingsButton).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenLicenseWindow, v => v.LicenseButton).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenBugReportWindow, v => v.BugReportButton).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.ToggleOnOffRecorder, v => v.RecorderOnOffButton).DisposeWith(disposables);
                // The label names the action the switch takes ("Recorder OFF" while it records).
                this.OneWayBind(ViewModel, vm => vm.RecorderSwitchLabel, v => v.RecorderOnOffButton.Content).DisposeWith(disposables);
            });
        }
    }
}
