/*
 * Backs the main menu. Three commands open the settings, license and bug report windows through
 * WindowService, and a fourth toggles the recorder through the settings service. The toggle
 * command does not set the label itself; the label follows the settings stream and is recomputed
 * from toRecord each time the service emits.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using EvtaTec.RxUiWpf.Services;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public partial class MenuViewModel : ReactiveObject
    {
        private readonly ReactiveCommand<Unit, Unit> _settingsCommand;
        private readonly ReactiveCommand<Unit, Unit> _licenseCommand;
        private readonly ReactiveCommand<Unit, Unit> _bugRepCommand;
        private readonly ReactiveCommand<Unit, Unit> _recorderSwitch;

        public MenuViewModel(IValueObservable recorderSettingsService)
        {
            _settingsCommand = ReactiveCommand.Create(() => { WindowService.OpenSettings.Handle(); });
            _licenseCommand = ReactiveCommand.Create(() => { WindowService.OpenLicense.Handle(); });
            _bugRepCommand = ReactiveCommand.Create(() => { WindowService.OpenBug.Handle(); });

            recorderSettingsService.Subscribe(recorderSettings =>
            {
                RecorderSwitchLabel = OnOffLabel(recorderSettings.toRecord);
            });
            _recorderSwitch = ReactiveCommand.Create(() =>
            {
                recorderSettingsService.SwitchOnOff();
            });
            // This call comes after the label subscription is attached, so the handler is already
            // listening for anything it publishes.
            recorderSettingsService.Publish(true);
        }

        /// <summary>
        /// The label names the opposite of the current state: toRecord true gives "Recorder OFF",
        /// and false gives "Recorder ON".
        /// </summary>
        string OnOffLabel(bool state)
        {
            return state ? "Recorder OFF" : "Recorder ON";
        }

        [Reactive]
        public partial string RecorderSwitchLabel { get; set; }
            
        public ReactiveCommand<Unit, Unit> OpenSettingsWindow => _settingsCommand;
        public ReactiveCommand<Unit, Unit> OpenLicenseWindow => _licenseCommand;
        public ReactiveCommand<Unit, Unit> OpenBugReportWindow => _bugRepCommand;
        public ReactiveCommand<Unit, Unit> ToggleOnOffRecorder => _recorderSwitch;
    }
}
