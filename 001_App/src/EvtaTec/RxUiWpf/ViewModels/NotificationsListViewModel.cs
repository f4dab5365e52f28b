using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace EvtaTec.RxUiWpf.ViewModels
{
    public partial class NotificationsListViewModel : ReactiveObject
    {
        private readonly ReadOnlyObservableCollection<NotificationViewModel> _notifications;
        public ReadOnlyObservableCollection<NotificationViewModel> Notifications => _notifications;
        [Reactive] 
        public partial bool Visible { get; set; }
        /// <summary>
        /// Orders notifications by ascending Id.
        /// </summary>
        private SortExpressionComparer<NotificationViewModel> _sorter = SortExpressionComparer<NotificationViewModel>.Ascending(n => n.Id);

        public NotificationsListViewModel(INotificationCenter notificationManager)
        {
            // Each cached entry becomes a NotificationViewModel on the UI thread. The list is
            // sorted by Id and bound into Notifications, and the view models are rebuilt through
            // Transform as the cache changes. The list shows while it holds a card.
            notificationManager.GetNotifications().Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Transform(n => new NotificationViewModel(notificationManager, n))
                .Sort(_sorter)
                .Bind(out _notifications)
                .Subscribe(_ => Visible = _notifications.Count > 0);
        }
    }
}
