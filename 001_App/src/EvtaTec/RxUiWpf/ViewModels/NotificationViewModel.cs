/*
 * Turns one notification entry into bindable card state: text, a link or action button, severity,
 * progress and hiding. Fixed facts such as severity and whether there is an action are read once
 * in the constructor. Text and progress are read again whenever the advanced entry raises
 * PropertyChanged, so a running task can update its card in place. Hiding goes through the
 * notification center by Id, either from the Hide command or from the auto-hide timer.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using EvtaTec.RxUiWpf.Services;

namespace EvtaTec.RxUiWpf.ViewModels
{
    /// <summary>
    /// Wraps one notification entry for display. Action, severity, progress and auto-hide come from
    /// InAppAdvancedNotification when the entry is one. Otherwise the defaults apply.
    /// </summary>
    public partial class NotificationViewModel : ReactiveObject
    {
        private readonly InAppClientNotification _inAppClientNotification;
        private readonly InAppAdvancedNotification _inAppAdvancedNotification;
        public string LinkText { get; } = string.Empty;
        public NotificationViewModel(INotificationCenter notificationManager, InAppClientNotification inAppClientNotification)
        {
            _inAppClientNotification = inAppClientNotification;
            _inAppAdvancedNotification = inAppClientNotification as InAppAdvancedNotification;
            // The pattern is false when the entry is not an InAppAdvancedNotification.
            HasActionButton = _inAppAdvancedNotification is { HasAction: true };
            Text = _inAppClientNotification.Text;
            // An action counts as a link, so the same button shows for both. The label is the
            // action text, or "Open Link" when only a URL is set; otherwise LinkText stays empty.
            HasLink = HasActionButton || !string.IsNullOrEmpty(_inAppClientNotification.Link);
            if(HasActionButton)
                LinkText = _inAppAdvancedNotification.ActionText;
            else if (HasLink)
                LinkText = "Open Link";
            // A plain entry has no severity of its own, so its Warning flag picks Warning or Info.
            Severity = _inAppAdvancedNotification != null
                ? _inAppAdvancedNotification.Severity.ToString()
                : _inAppClientNotification.Warning ? NotificationLevel.Warning.ToString() : NotificationLevel.Info.ToString();
            // A null Progress means no bar, so HasProgress is false and Progress is 0.
            HasProgress = _inAppAdvancedNotification?.Progress != null;
            Progress = _inAppAdvancedNotification?.Progress ?? 0;
            ProgressText = _inAppAdvancedNotification?.ProgressText;

            // Comparing with true makes a null result from the null-conditional read count as
            // false.
            ActionIsPrimary = _inAppAdvancedNotification?.ActionIsPrimary == true;

            // This lambda reads the advanced entry without null checks; it is only attached inside
            // the null test below.
            Action RefreshProgress = () =>
            {
                Text = _inAppClientNotification.Text;
                HasProgress = _inAppAdvancedNotification.Progress != null;
                Progress = _inAppAdvancedNotification.Progress ?? 0;
                ProgressText = _inAppAdvancedNotification.ProgressText;
            };

            if (_inAppAdvancedNotification != null)
            {
                _inAppAdvancedNotification.PropertyChanged += (_, __) => RefreshProgress();
                // A positive AutoHideSeconds hides the card after that many seconds on the UI
                // thread. Null, zero or negative values set no timer.
                if (_inAppAdvancedNotification.AutoHideSeconds is { } seconds && seconds > 0)
                    Observable.Timer(TimeSpan.FromSeconds(seconds), RxApp.MainThreadScheduler).Subscribe(_ => notificationManager.Hide(_inAppClientNotification.Id));
            }

            // When the entry has both an action and a link, one click runs the action and then
            // opens the link; neither step depends on the other.
            OpenLink = ReactiveCommand.Create(() =>
            {
                if(HasActionButton)
                    _inAppAdvancedNotification.InvokeAction();
                if (!string.IsNullOrEmpty(_inAppClientNotification.Link))
                    WindowService.OpenLink.Handle(_inAppClientNotification.Link);
            });
            Hide = ReactiveCommand.Create(() =>
            {
                notificationManager.Hide(_inAppClientNotification.Id);
            });
        }
        
        public int Id => _inAppClientNotification.Id;
        /// <summary>
        /// Selected is a plain auto-property and raises no change notification.
        /// </summary>
        public bool Selected { get; set; }
        public string Title => _inAppClientNotification.Title;
        
        [Reactive]
        public partial string Text { get; set; }
        
        [Reactive]
        public partial bool HasLink { get; set; }
        
        public bool Warning => _inAppClientNotification.Warning;
        /// <summary>
        /// Severity, HasActionButton and ActionIsPrimary are get-only and are set once, so the
        /// PropertyChanged refresh leaves them unchanged.
        /// </summary>
        public string Severity { get; }
        public bool HasActionButton { get;  }
        public bool ActionIsPrimary { get;  }
        
        [Reactive]
        public partial bool HasProgress { get; set; }
        
        [Reactive]
        public partial int Progress { get; set; }
        
        [Reactive]
        public partial string ProgressText { get; set; }

        public ReactiveCommand<Unit, Unit> OpenLink { get; }
        public ReactiveCommand<Unit, Unit> Hide { get; }

    }
}
