using System;
using System.Diagnostics;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public class FolderAccessViewModel : ReactiveObject
    {
        #region Fields

        private readonly ReactiveCommand<Unit, Unit> _openFolderCommand;
        private string _folderPath;

        #endregion

        public FolderAccessViewModel(
            IValueObservable recorderSettingsService)
        {
            _openFolderCommand = ReactiveCommand.Create(OpenFolder);

            // recorderSettingsService is an observable that emits AppSettings
            // when those settings are changed.
            // 
            // Observer.Create creates an observer from a callback immplementation.
            // Subscribe your observer to receive notifications when the data
            // source (AppSettings) raises events.
            recorderSettingsService.Subscribe(Observer.Create<AppSettings>(RefreshValues));

            // Get initial values
            recorderSettingsService.Publish();
        }

        [Reactive]
        public string FolderPath
        {
            get => _folderPath;
            set { this.RaiseAndSetIfChanged(ref _folderPath, value); }
        }

        public ReactiveCommand<Unit, Unit> OpenFolderCommand => _openFolderCommand;

        private void OpenFolder()
        {
            // Starting a folder path opens it through the shell; a null or empty FolderPath throws
            // here.
            Recorder.Toaster.ProcessLauncher.OpenUrl(FolderPath);
        }

        /// <summary>
        /// Update this instance with values from the settings
        /// </summary>
        private void RefreshValues(AppSettings settings)
        {
            FolderPath = settings.Folder;
        }
    }
}
