using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using EvtaTec.RxUiWpf.ViewModels;
using ReactiveUI;
using Xunit;

namespace DesktopCallRecorder.Tests
{
    [Collection("Shared files")]
    public class SettingsViewModelTests
    {
        private sealed class TwoDevices : AudioDeviceSource
        {
            public List<string> MicDevList { get; } = new List<string> { "Headset", "Webcam" };
            public List<string> SpkDevList { get; } = new List<string> { "Speakers" };
            public bool HasMic => true;
            public bool HasSpk => true;
            /// <summary>
            /// Never emits, so the device lists stay exactly as given.
            /// </summary>
            public IDisposable Subscribe(IObserver<AudioDeviceSnapshot> observer) => Observable.Never<AudioDeviceSnapshot>().Subscribe(observer);
        }

        [Fact]
        public void TheSettingsWindowSavesWhatItShowsAndKeepsABlankFolderOut()
        {
            RxApp.MainThreadScheduler = ImmediateScheduler.Instance;
            // A settings file of its own, so the shared one is left untouched.
            string path = Path.Combine(TestEnvironment.NewFolder(), "RSettings.json");
            var service = new RecorderSettingsService(path);
            string folder = service.GetSettings().Folder;
            AppSettings published = null;
            service.Subscribe(s => published = s);

            var vm = new SettingsViewModel(service, new TwoDevices());
            // 64 and true are a fresh file's defaults. Index 1 is the second microphone listed.
            Assert.Equal((folder, 64, true, "Webcam"), (vm.Folder, vm.BitRateKb, vm.RecorderOn, vm.MicDevices[1]));
            // A blank folder is not saved; the saved settings keep the earlier folder.
            vm.Folder = " ";
            vm.MicSourceDevice = "Webcam";
            vm.BitRateKb = 128;
            vm.RecordSpeakers = false;
            vm.MinimizeToTray = true;
            vm.Password = "pw";
            vm.Save.Execute().Subscribe();

            var saved = new RecorderSettingsService(path).GetSettings();
            // RecordMicrophone was not changed and stays true.
            Assert.Equal((folder, "Webcam", 128, false, true, true), (saved.Folder, saved.MicSourceDevice, saved.BitRateKb, saved.RecordSpeakers, saved.MinimizeToTray(), saved.RecordMicrophone));
            Assert.True(published.MinimizeToTray());
            Assert.True(service.CheckPassword("pw"));
        }
    }
}
