/*
 * A WPF user control that gets its view model from the Splat locator and, while active, lists the
 * model's notifications and ties the root grid's visibility to it.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Splat;
using EvtaTec.RxUiWpf.ViewModels;

namespace App.Views;

/// <summary>
///     Interaction logic for NotificationsListView.xaml
/// </summary>
public sealed partial class NotificationsListView : ReactiveUserControl<NotificationsListViewModel>
{
    public NotificationsListView()
    {
        ViewModel = Locator.Current.GetService<NotificationsListViewModel>();
        InitializeComponent();

        // Bindings are made on each activation, and DisposeWith drops them on deactivation so a
        // detached view stops tracking the view model.
        this.WhenActivated(d =>
        {
            this.OneWayBind(ViewModel, vm => vm.Notifications, view => view.NotificationsListBox.ItemsSource)
                .DisposeWith(d);
            this.OneWayBind(ViewModel, vm => vm.Visible, view => view.RootGrid.Visibility)
                .DisposeWith(d);
        });
    }
}
