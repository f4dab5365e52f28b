/*
 * Holds the main window's state: a versioned title, the IsPro flag and the fair-usage flags, plus
 * child view models for the window's sections. Two streams feed it on the UI thread, activation
 * records and fair-usage options, and each handler caches its latest value. This lets
 * FairUsageRestrictionsNotApplied be recomputed from both inputs whichever one changes. Outdated
 * and HideRecordings are fixed once at construction from the trial checker.
 */
using System;
using EvtaTec.RxUiWpf.Models;
using EvtaTec.RxUiWpf.Services;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using EvtaTec.RxUiWpf.ActivationPro;
using System.Reactive;
using System.Reactive.Linq;
using Microsoft.VisualBasic.FileIO;
using SearchOption = Microsoft.VisualBasic.FileIO.SearchOption;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public partial class MainViewModel : ReactiveObject
    {
        /// <summary>
        /// Major and minor versions are padded to two digits, so version 3.7 gives "DeskCast
        /// Recorder v03.07".
        /// </summary>
        private string _title =
            $"DeskCast Recorder v{typeof(MainViewModel).Assembly.GetName().Version.Major:00}.{typeof(MainViewModel).Assembly.GetName().Version.Minor:00}";


        /// <summary>
        /// True when the trial checker reports not active; read-only after construction.
        /// </summary>
        readonly bool _outdated;

        readonly bool _hideRecordings;

        IObserver<ActivationRecord2> activationStateObserver;
        IObserver<StreamOptions> fairUsageInfoObserver;
        /// <summary>
        /// Latest activation record, replaced on each emission.
        /// </summary>
        private ActivationRecord2 actState;
        /// <summary>
        /// Null until the calculator first emits; UpdateActivation skips the fair-usage recompute
        /// while it is null.
        /// </summary>
        private StreamOptions fairUsageInfo;

        [Reactive]
        public partial FairUsageViewModel FairUsageViewModelProp { get; set; }

        [Reactive]
        public partial RenewAlertViewModel RenewAlertViewModelProp { get; set; }

        [Reactive]
        public partial NotificationsListViewModel NotificationsListViewModel { get; set; }

        [Reactive]
        public partial MenuViewModel MenuViewModelProp { get; set; }

        [Reactive]
        public partial SettingsViewModel SettingsModelProp { get; set; }

        [Reactive]
        public partial ManualRecordingControlsViewModel ManualRecordingControlsViewModelProp { get; set; }

        [Reactive]
        public partial CurrentRecordingViewModel CurrentRecordingViewModelProp { get; set; }

        [Reactive]
        public partial FolderAccessViewModel FolderAccessViewModelProp { get; set; }

        public bool Outdated => _outdated;

        [Reactive]
        public partial bool IsPro { get; set; }



        [Reactive]
        public partial bool ShowFairUsage { get; set; }

        [Reactive]
        public partial bool FairUsageRestrictionsNotApplied { get; set; }

        public bool HideRecordings => _hideRecordings;

        public MainViewModel(
            IObservableState appWatcher,
            IActivatable trialChecker,
            ActivationSource proActivatorObservable,
            IFairUsageCalculator fairUsageCalculator,
            IValueObservable recorderSettingsService
        )
        {
            _outdated = !trialChecker.IsActive();
            _hideRecordings = trialChecker.IsActive();
            // Starts true, so no restriction applies before either stream has delivered data.
            FairUsageRestrictionsNotApplied = true;
            this.activationStateObserver = Observer.Create<ActivationRecord2>(v => this.UpdateActivation(v));
            proActivatorObservable
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(activationStateObserver);

            this.fairUsageInfoObserver = Observer.Create<StreamOptions>(v => this.UpdateFairUsageViewModel(v));

            // Assigning to IObservable<StreamOptions> selects the calculator's stream of options
            // for subscription.
            IObservable<StreamOptions> calculator = fairUsageCalculator;
            calculator
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(fairUsageInfoObserver);
        }

        public string Title
        {
            get => _title;
            // Raises change notification only when the text actually differs.
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private void UpdateActivation(ActivationRecord2 v)
        {
            // Activated yields no suffix, Expired yields " (Expired)", and every other status
            // yields " (Not Activated)".
            var status = v.ActivationStatus == ActivationStateStatus.Activated ? "" : " (Not Activated)";
            status = v.ActivationStatus == ActivationStateStatus.Expired ? " (Expired)" : status;

            actState = v;
            try
            {
                // IsPro is true only for Activated. ShowFairUsage turns on with the first record
                // and is never turned off here.
                IsPro = v.ActivationStatus == ActivationStateStatus.Activated;
                ShowFairUsage = true;
                if (fairUsageInfo != null)
                {
                    // Example: options disabled but IsPro true gives true; options disabled and
                    // not Pro gives false.
                    FairUsageRestrictionsNotApplied = fairUsageInfo.GetEnabled() || IsPro;
                }
            }
            catch (Exception ex)
            {

                // A failure in the property updates is only logged, and the title below is still
                // rebuilt.
                Console.WriteLine(ex.Message);
            }

            // Example: an expired record under version 3.7 gives "DeskCast Recorder v03.07
            // (Expired)".
            Title =
                $"DeskCast Recorder v{typeof(MainViewModel).Assembly.GetName().Version.Major:00}.{typeof(MainViewModel).Assembly.GetName().Version.Minor:00}{status}";
        }

        private void UpdateFairUsageViewModel(StreamOptions v)
        {
            // Cached so a later activation record can recombine it with the new IsPro value.
            fairUsageInfo = v;
            // Uses the current IsPro, which stays false until an Activated record has arrived.
            FairUsageRestrictionsNotApplied = v.GetEnabled() || IsPro;
        }
    }
}
