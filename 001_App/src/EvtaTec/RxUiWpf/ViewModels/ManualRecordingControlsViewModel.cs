/*
 * Shows the manual recording controls. It keeps the microphone and speaker device lists and their
 * availability flags in step with an audio device source, and it offers a command that records
 * with the chosen pair. Four subscriptions refresh the view model from audioLister: on settings
 * changes, on RecorderOn changes, on device source events and on app watcher events, and the last
 * two are moved to the UI thread. The command is enabled only while HasMic and HasSpk are both
 * true. It writes the SelectedMic and SelectedSpk choices into the settings service before it
 * starts the recorder.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using EvtaTec.RecorderPlayer;
using EvtaTec.RxUiWpf.Services;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public partial class ManualRecordingControlsViewModel : ReactiveObject
    {
        [Reactive]
        public partial List<string> micList { get; set; }

        [Reactive]
        public partial List<string> spkList { get; set; }

        [Reactive]
        public partial bool HasMic { get; set; }

        [Reactive]
        public partial bool HasSpk { get; set; }

        private bool _isVisible;
        /// <summary>
        /// IsVisible uses a hand-written backing field with RaiseAndSetIfChanged, so setting it to
        /// the value it already has raises no change notification.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => this.RaiseAndSetIfChanged(ref _isVisible, value);
        }

        [Reactive]
        public partial bool RecorderOn { get; set; }

        [Reactive]
        public partial string SelectedMic { get; set; }

        [Reactive]
        public partial string SelectedSpk { get; set; }

        private ReactiveCommand<Unit, Unit> _startRecordingManually;

        public ReactiveCommand<Unit, Unit> StartRecordingManually
        {
            get => _startRecordingManually;
            set => _startRecordingManually = value;
        }

        public ManualRecordingControlsViewModel(AudioDeviceSource audioLister, IValueObservable recorderSettingsService, IObservableState appWatcher, CallRecorder recorder)
        {
            IsVisible = true;
            micList = new List<string>();
            spkList = new List<string>();

            // Settings changes refresh only the two lists. HasMic and HasSpk keep their last
            // values until one of the other subscriptions runs.
            recorderSettingsService.Subscribe(_ =>
            {
                micList = audioLister.MicDevList;
                spkList = audioLister.SpkDevList;
            });
            // WhenAnyValue emits the current RecorderOn value when subscribed, so this handler
            // also runs once here in the constructor. It fills the lists and flags before
            // canRecord is built from them.
            this.WhenAnyValue(vm => vm.RecorderOn).Subscribe(_ =>
            {
                micList = audioLister.MicDevList;
                spkList = audioLister.SpkDevList;
                HasMic = audioLister.HasMic;
                HasSpk = audioLister.HasSpk;
            });
            audioLister.ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
            {
                micList = audioLister.MicDevList;
                spkList = audioLister.SpkDevList;
                HasMic = audioLister.HasMic;
                HasSpk = audioLister.HasSpk;
            });

            appWatcher.ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
                {
                    micList = audioLister.MicDevList;
                    spkList = audioLister.SpkDevList;
                HasMic = audioLister.HasMic;
                HasSpk = audioLister.HasSpk;
            });

            // canRecord combines the two flags: HasMic true with HasSpk false yields false, and
            // the command stays disabled until both kinds of device are reported.
            var canRecord = this.WhenAnyValue(vm => vm.HasMic, vm => vm.HasSpk,
                (hasMic, hasSpk) => hasMic && hasSpk);

            // Both sources are switched on and both chosen devices are set before SaveSettings.
            // The saved settings therefore always hold the full manual selection the recording
            // then starts with.
            StartRecordingManually = ReactiveCommand.Create(() =>
            {
                recorderSettingsService.SetRecordMicrophone(true);
                recorderSettingsService.SetRecordSpeakers(true);
                recorderSettingsService.SetMicSourceDevice(SelectedMic);
                recorderSettingsService.SetSpkSourceDevice(SelectedSpk);
                recorderSettingsService.SaveSettings();
                recorder.Start();
            }, canRecord);
        }
    }
}
