using System;
using System.Reactive.Disposables;
using System.Windows;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using ReactiveUI;
using EvtaTec.RxUiWpf.ViewModels;

namespace App.Views
{
    /// <summary>The recorder's settings; resolved per opening and shown modeless over the main window.</summary>
    public sealed partial class SettingsWindow : MetroWindow, IViewFor<SettingsViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(SettingsViewModel), typeof(SettingsWindow), new PropertyMetadata(null));

        public SettingsWindow(SettingsViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
            // PasswordBox.Password is no dependency property, so it is copied by hand.
            PasswordBox.Password = viewModel.Password ?? "";

            this.WhenActivated(disposables =>
            {
                this.Bind(ViewModel, vm => vm.Folder, v => v.FolderBox.Text).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.RecordMicrophone, v => v.RecordMicrophoneBox.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.RecordSpeakers, v => v.RecordSpeakersBox.IsChecked).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.MicDevices, v => v.MicCombo.ItemsSource).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.SpkDevices, v => v.SpkCombo.ItemsSource).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.MicSourceDevice, v => v.MicCombo.SelectedItem).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.SpkSourceDevice, v => v.SpkCombo.SelectedItem).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.BitRateKb, v => v.BitRateBox.Text).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.RecorderOn, v => v.RecorderOnBox.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.MinimizeToTray, v => v.MinimizeToTrayBox.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.TrayIconHidden, v => v.TrayIconHiddenBox.IsChecked).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.Save, v => v.SaveButton).DisposeWith(disposables);
                // Saved settings close the window.
                ViewModel.Save.Subscribe(_ => Close()).DisposeWith(disposables);
            });
        }

        public SettingsViewModel ViewModel
        {
            get => (SettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (SettingsViewModel)value;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { InitialDirectory = ViewModel.Folder };
            if (dialog.ShowDialog(this) == true)
            {
                ViewModel.Folder = dialog.FolderName;
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.Password = PasswordBox.Password;
        }
    }
}
