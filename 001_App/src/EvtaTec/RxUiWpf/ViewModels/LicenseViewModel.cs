/*
 * Shows and drives license activation: it mirrors an activation source's record, pause state and
 * busy flag into bindable properties, and shows text pushed by an activation client as a log.
 * Edits to ActivationCode start a remote activation. Recheck and Delete ask the source to re-check
 * or suspend using the current code. The activation, pause and busy streams are moved to the UI
 * thread before they set properties, and each command clears the log before it calls the source.
 */
using System;
using System.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Reactive.Linq;
using System.Reactive;
using System.Diagnostics;
using Splat;
using MahApps.Metro.Controls;
using System.Management;
using EvtaTec.RxUiWpf.ActivationPro;
using EvtaTec.RxUiWpf.Models;
using EvtaTec.RxUiWpf.Services;
using System.Security.Policy;
using System.Net.NetworkInformation;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public partial class LicenseViewModel : ReactiveObject
    {
        /// <summary>
        /// Kept in a field; activation records arrive through it and are copied into
        /// ActivationState on the UI thread.
        /// </summary>
        IObserver<ActivationRecord2> activationStateObserver;

        public LicenseViewModel(ActivationSource proActivatorObservable, ActivationClient webActivationInterfaceObservable)
        {
            // Strings start empty rather than null, so bound text fields never receive null before
            // the first update.
            this.ActivationLogVisible = false;
            this.ManualActivationOptionVisisble = false;
            this.ManualActivationFieldsVisible = false;
            this.ManualActivationResultMessage = String.Empty;
            this.ManualActivationRequestString = String.Empty;
            this.ManualActivationResponseString = String.Empty;

            // No ObserveOn here, so ActivationLog is assigned on whatever thread the client emits
            // on, and each message replaces the previous text.
            webActivationInterfaceObservable.Subscribe(e => { this.ActivationLog = e; });

            this.ActivationLogVisible = false;
            // Any log text delivered synchronously during the Subscribe above is cleared again
            // here.
            this.ActivationLog = String.Empty;
            this.ManualActivationOptionVisisble = false;
            this.activationStateObserver = Observer.Create<ActivationRecord2>(v => this.ActivationState = v);
            proActivatorObservable
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(activationStateObserver);

            // Pause state from the source overwrites IsPaused, including the false value that
            // Reset sets locally.
            proActivatorObservable.GetFreshIsPausedObservable()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e => this.IsPaused = e);

            // IsChecking follows the source's busy flag and is what enables or disables Recheck.
            proActivatorObservable.IsBusy
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(busy => this.IsChecking = busy);


            // ActivationCode is read when the command runs, not when it is created, so each run
            // uses the latest code.
            ActivateCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await proActivatorObservable.RemoteActivate(ActivationCode);
            });

            // WhenAnyValue fires once at subscription with the current code, which is null at
            // construction, and again on every edit. A blank code (at construction and after
            // Reset) starts nothing; any other edit clears the log and starts an activation. This
            // subscription must follow the ActivateCommand assignment, because the first call
            // happens immediately.
            this.WhenAnyValue(x => x.ActivationCode).Where(code => !string.IsNullOrWhiteSpace(code)).Subscribe(e =>
            {
               // Clearing the log first keeps messages from an earlier attempt out of the new
               // activation's log.
               this.ActivationLog=String.Empty; ActivateCommand.Execute(System.Reactive.Unit.Default);
            });

            GoToWebsiteCommand = ReactiveCommand.Create(() =>
            { Recorder.Toaster.ProcessLauncher.OpenUrl("http://activation.example/"); });


            // Re-checks with the current code; the canExecute stream disables it while IsChecking
            // is true, so a second check cannot start while the source reports busy.
            Recheck = ReactiveCommand.CreateFromTask(async () =>
            {
                this.ActivationLog = String.Empty;
                await proActivatorObservable.ForceCheckNow(ActivationCode);
            }, this.WhenAnyValue(x => x.IsChecking).Select(x => !x));


            // Has no canExecute condition, so a suspend can be requested even while a check is
            // running.
            Delete = ReactiveCommand.CreateFromTask(async () =>
            {
                this.ActivationLog = String.Empty;
                await proActivatorObservable.ForceSuspend(ActivationCode);
            }
            );


        }

        /// <summary>
        /// Returns the screen to its blank state. Clearing ActivationCode starts no activation.
        /// </summary>
        public void Reset()
        {
            // Clearing the code first means later property resets happen with no activation in
            // flight from this change.
            this.ActivationCode = String.Empty;
            this.ActivationLog = String.Empty;
            this.ActivationLogVisible = false;
            this.ManualActivationOptionVisisble = false;
            this.ManualActivationFieldsVisible = false;
            this.ManualActivationResultMessage = String.Empty;
            this.ManualActivationRequestString = String.Empty;
            this.ManualActivationResponseString = String.Empty;
            this.IsExpired = false;
            this.IsPaused = false;
            this.PausedMessage = String.Empty;
        }

        public ReactiveCommand<Unit, Unit> ActivateCommand { get; }

        public ReactiveCommand<Unit, Unit> ManualActivationCommand { get; }


        /// <summary>
        /// Every non-blank edit triggers ActivateCommand through the WhenAnyValue subscription in
        /// the constructor.
        /// </summary>
        [Reactive]
        public partial string ActivationCode { get; set; }

        [Reactive]
        public partial bool IsPro { get; set; }

        [Reactive]
        public partial string ExpirationDateString { get; set; }


        [Reactive]
        public partial string ActivationLog { get; set; }

        [Reactive]
        public partial bool ActivationLogVisible { get; set; }


        public ReactiveCommand<Unit, Unit> ShowManualActivation
        {
            get;
        }


        public ReactiveCommand<Unit, Unit> CopyManualActivationRequestToClipboard
        {
            get;
        }


        [Reactive]
        public partial bool ManualActivationOptionVisisble { get; set; }

        [Reactive]
        public partial bool ManualActivationFieldsVisible { get; set; }
        [Reactive]
        public partial string ManualActivationRequestString { get; set; }

        [Reactive]
        public partial string ManualActivationResponseString { get; set; }




        [Reactive]
        public partial string ManualActivationResultMessage { get; set; }

        [Reactive]
        public partial bool IsRecheckVisible { get; set; }


        [Reactive]
        public partial bool IsDeleteVisible { get; set; }


        [Reactive]
        public partial int DaysLeft { get; set; }

        [Reactive]
        public partial int PlanMonths { get; set; }



        public ReactiveCommand<Unit, Unit> EmailTo { get; }
        public ReactiveCommand<Unit, Unit> GoToWebsiteCommand { get; }

        [Reactive]
        public partial RenewAlertViewModel RenewAlertViewModelProp { get; set; }

        public ReactiveCommand<Unit, Unit> Recheck { get; }

        public ReactiveCommand<Unit, Unit> Delete { get; }

        [Reactive]
        public partial bool IsExpired { get; set; }



        /// <summary>
        /// Set by the source's pause stream and by Reset.
        /// </summary>
        [Reactive]
        public partial bool IsPaused { get; set; }


        [Reactive]
        public partial string PausedMessage { get; set; }

        /// <summary>
        /// Written only from the source's IsBusy stream; feeds Recheck's canExecute.
        /// </summary>
        [Reactive]
        public partial bool IsChecking { get; set; }

    }
}
