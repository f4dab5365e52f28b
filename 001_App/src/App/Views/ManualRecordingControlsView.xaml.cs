using System.Reactive.Disposables;
using ReactiveUI;
using EvtaTec.RxUiWpf.ViewModels;

namespace App.Views
{
    /// <summary>Picks the microphone and the speakers and starts a recording by hand.</summary>
    public sealed partial class ManualRecordingControlsView : ReactiveUserControl<ManualRecordingControlsViewModel>
    {
        public ManualRecordingControlsView()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                // The lists are replaced whole whenever the devices change, so ItemsSource follows them.
                this.OneWayBind(ViewModel, vm => vm.micList, v => v.MicCombo.ItemsSource).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.spkList, v => v.SpkCombo.ItemsSource).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.SelectedMic, v => v.MicCombo.SelectedItem).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.SelectedSpk, v => v.SpkCombo.SelectedItem).DisposeWith(disposables);
                // Enabled only while both a microphone and speakers are there (the command's CanExecute).
                this.BindCommand(ViewModel, vm => vm.StartRecordingManually, v => v.StartButton).DisposeWith(disposables);
            });
        }
    }
}
