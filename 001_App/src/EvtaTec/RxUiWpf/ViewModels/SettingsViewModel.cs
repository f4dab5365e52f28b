using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace EvtaTec.RxUiWpf.ViewModels
{
    /// <summary>The settings window's view model.</summary>
    /// <remarks>Holds a copy of the settings while the window is open; Save writes it and publishes it.</remarks>
    public partial class SettingsViewModel : ReactiveObject
    {
        public SettingsViewModel(RecorderSettingsService recorderSettingsService, AudioDeviceSource audioLister)
        {
            var settings = recorderSettingsService.GetSettings();
            Folder = settings.Folder;
            RecordMicrophone = settings.RecordMicrophone;
            RecordSpeakers = settings.RecordSpeakers;
            MicSourceDevice = settings.MicSourceDevice;
            SpkSourceDevice = settings.SpkSourceDevice;
            BitRateKb = settings.BitRateKb;
            MinimizeToTray = settings.MinimizeToTrayEnabled;
            TrayIconHidden = settings.TrayIconHidden;
            RecorderOn = settings.toRecord;
            Password = settings.Password;
            MicDevices = audioLister.MicDevList;
            SpkDevices = audioLister.SpkDevList;

            Save = ReactiveCommand.Create(() =>
            {
                recorderSettingsService.Change(s =>
                {
                    // A blank folder or a bit rate below 1 keeps the saved value, as loading would.
                    if (!string.IsNullOrWhiteSpace(Folder)) s.Folder = Folder.Trim();
                    if (BitRateKb > 0) s.BitRateKb = BitRateKb;
                    s.RecordMicrophone = RecordMicrophone;
                    s.RecordSpeakers = RecordSpeakers;
                    s.MicSourceDevice = MicSourceDevice ?? "";
                    s.SpkSourceDevice = SpkSourceDevice ?? "";
                    s.MinimizeToTrayEnabled = MinimizeToTray;
                    s.TrayIconHidden = TrayIconHidden;
                    s.toRecord = RecorderOn;
                    s.Password = Password ?? "";
                });
                recorderSettingsService.SaveSettings();
            });
        }

        [Reactive]
        public partial string Folder { get; set; }

        [Reactive]
        public partial bool RecordMicrophone { get; set; }

        [Reactive]
        public partial bool RecordSpeakers { get; set; }

        /// <summary>The chosen devices by name; empty means the Windows default.</summary>
        [Reactive]
        public partial string MicSourceDevice { get; set; }

        [Reactive]
        public partial string SpkSourceDevice { get; set; }

        [Reactive]
        public partial int BitRateKb { get; set; }

        [Reactive]
        public partial bool MinimizeToTray { get; set; }

        [Reactive]
        public partial bool TrayIconHidden { get; set; }

        [Reactive]
        public partial bool RecorderOn { get; set; }

        [Reactive]
        public partial string Password { get; set; }

        public List<string> MicDevices { get; }
        public List<string> SpkDevices { get; }

        public ReactiveCommand<Unit, Unit> Save { get; }
    }
}
