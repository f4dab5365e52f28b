/*
 * Turns a library's recordings into a date-sorted collection bound to the UI and derives the
 * view's display flags from it. The constructor wires everything together: changes are moved to
 * the UI thread, each recording is wrapped in a RecordingViewModel, the list is sorted with the
 * newest call first and bound into Recordings. Any change swaps the tips for the list, and a
 * separate library callback sets ListLoaded.
 */
using System;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI.SourceGenerators;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public partial class RecordingsListViewModel : ReactiveObject
    {
        public RecordingsListViewModel(IRecordingLibrary recordingsManager, IValueObservable? recorderSettingsService)
        {
            // Descending on DateTimeOfCall, so the most recent call sits at index 0 of the bound
            // list.
            _sortHandler = DynamicData.Binding.SortExpressionComparer<RecordingViewModel>
                .Descending(recording => recording.DateTimeOfCall);

            // The callback's arguments are ignored, so any notification from the library marks the
            // list as loaded, whether or not it holds recordings.
            recordingsManager.Subscribe((_, _) => ListLoaded = true);
            ShowTips = true;

            recordingsManager.Recordings
                .Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Transform(recording => new RecordingViewModel(recording))
                .Sort(_sortHandler)
                .Bind(out _recordings)
                .Do(_ =>
                {
                    // Runs for every change set, including removals, so the tips stay hidden even
                    // after the list empties again.
                    ShowTips = false;
                    ShowRecordingList = true;
                })
                .Subscribe();

            Recordings.ToObservableChangeSet().Subscribe(Observer.Create<IChangeSet<RecordingViewModel>>(_ =>
            {
                ShowTips = false;
                ShowRecordingList = true;
            }));

            // Handles the case where items were already bound when the constructor got here, so no
            // later change set would flip the flags.
            if (_recordings.Count > 0)
            {
                ShowTips = false;
                ShowRecordingList = true;
            }

            recorderSettingsService.Subscribe(settings => RecPath = settings.RecordFolderPath);
        }

        public ReadOnlyObservableCollection<RecordingViewModel> Recordings => _recordings;

        [Reactive] public partial bool ShowTips { get; set; }
        [Reactive] public partial bool ShowRecordingList { get; set; }
        [Reactive] public partial string? RecPath { get; set; }
        [Reactive] public partial RecordingViewModel? Selected { get; set; }
        [Reactive] public partial bool ListLoaded { get; set; }

        private readonly ReadOnlyObservableCollection<RecordingViewModel> _recordings;
        private SortExpressionComparer<RecordingViewModel> _sortHandler;
    }
}
