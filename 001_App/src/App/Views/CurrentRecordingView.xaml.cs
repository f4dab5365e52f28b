/*
 * Code-behind for a reusable recording control that, once activated, links the view model's call
 * and recording status, button visibility, commands, microphone mute state and audio levels to
 * named XAML elements. Every binding and subscription is added to the activation disposable, so
 * all of them are removed when the control deactivates and rebuilt on the next activation.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;
using ReactiveUI;
using EvtaTec.RxUiWpf.ViewModels;

namespace App.Views
{
    /// <summary>
    /// Reutilizowana kontrolka sterująca nagrywaniem.
    /// </summary>
    public sealed partial class CurrentRecordingView : ReactiveUserControl<CurrentRecordingViewModel>
    {
        public CurrentRecordingView()
        {
            // Inicjalizuj komponenty XAML
            this.InitializeComponent();
            // Runs on each activation; disposing d on deactivation detaches the control from a
            // view model that may outlive it.
            this.WhenActivated(d =>
            {
                // The target is a Visibility, so the source must be a Visibility or a type
                // ReactiveUI can convert to one.
                this.OneWayBind(this.ViewModel, x => x.IsOnCall, x => x.OnCallPanel.Visibility)
                    .DisposeWith(d);

                this.OneWayBind(this.ViewModel, x => x.CallStatus, x => x.CallStatusText.Text)
                    .DisposeWith(d);

                this.OneWayBind(this.ViewModel, x => x.RecStatus, x => x.RecStatusText.Text)
                    .DisposeWith(d);

                this.OneWayBind(this.ViewModel, x => x.RecSize, x => x.RecSizeText.Text)
                    .DisposeWith(d);

                this.OneWayBind(this.ViewModel, x => x.RecTime, x => x.RecTimeText.Text)
                    .DisposeWith(d);

                this.OneWayBind(this.ViewModel, x => x.PauseVisible, x => x.PauseButton.Visibility)
                    .DisposeWith(d);

                this.OneWayBind(this.ViewModel, x => x.StartVisible, x => x.StartButton.Visibility)
                    .DisposeWith(d);

                this.OneWayBind(this.ViewModel, x => x.StopVisible, x => x.StopButton.Visibility)
                    .DisposeWith(d);

                this.OneWayBind(this.ViewModel, x => x.MuteVisible, x => x.MuteButton.Visibility)
                    .DisposeWith(d);

                // Sets the button's Command, so the command's CanExecute also decides whether the
                // button is enabled.
                this.BindCommand(this.ViewModel, x => x.PauseCommand, x => x.PauseButton)
                    .DisposeWith(d);

                this.BindCommand(this.ViewModel, x => x.StartCommand, x => x.StartButton)
                    .DisposeWith(d);

                this.BindCommand(this.ViewModel, x => x.StopCommand, x => x.StopButton)
                    .DisposeWith(d);

                this.BindCommand(this.ViewModel, x => x.MuteCommand, x => x.MuteButton)
                    .DisposeWith(d);

                // Emits the current value at once, on each change, and again when ViewModel is
                // replaced. One flag drives two icons, a tooltip and an automation name, so it is
                // handled by hand rather than bound.
                this.WhenAnyValue(x => x.ViewModel.IsMicMuted)
                    .Subscribe(isMuted =>
                    {
                        MicIcon.Visibility = isMuted ? Visibility.Collapsed : Visibility.Visible;
                        MicMutedIcon.Visibility = isMuted ? Visibility.Visible : Visibility.Collapsed;
                        var tip = isMuted ? "Unmute microphone" : "Mute microphone";
                        MuteButton.ToolTip = tip;
                        // Keeps the accessible name equal to the tooltip, so a screen reader
                        // announces the action the button will perform.
                        AutomationProperties.SetName(MuteButton, tip);
                    })
                    .DisposeWith(d);

                // The meter shows the microphone on its left side and the speaker on its right.
                this.OneWayBind(this.ViewModel, x => x.MicLevel, x => x.MeterView.LeftLevel)
                    .DisposeWith(d);

                this.OneWayBind(this.ViewModel, x => x.SpkLevel, x => x.MeterView.RightLevel)
                    .DisposeWith(d);
            });
        }
    }
}
