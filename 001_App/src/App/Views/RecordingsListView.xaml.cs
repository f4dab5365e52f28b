/*
 * Shows the recordings list view model's recordings, tips, path and list visibility through
 * one-way bindings made while the view is active. Changes to the list box's items are throttled,
 * and once five seconds pass with no change, a handler is attached that scrolls each newly added
 * item into view and the throttle subscription is disposed.
 */
using System;
using System.Collections.Specialized;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using EvtaTec.RxUiWpf.ViewModels;
using Splat;

namespace App.Views;

public sealed partial class RecordingsListView : ReactiveUserControl<RecordingsListViewModel>, IViewFor<RecordingsListViewModel>
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(RecordingsListViewModel), typeof(RecordingsListView));

    public new RecordingsListViewModel? ViewModel
    {
        get => (RecordingsListViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (RecordingsListViewModel?)value;
    }

    private IDisposable? _scrollDebouncer;

    public RecordingsListView()
    {
        // Resolved from the Splat locator before InitializeComponent, so the bindings below start
        // from this instance.
        ViewModel = Locator.Current.GetService<RecordingsListViewModel>();
        InitializeComponent();

        this.WhenActivated(d =>
        {
            d(this.OneWayBind(ViewModel, x => x.Recordings, x => x.RecordingsListBox.ItemsSource));
            d(this.OneWayBind(ViewModel, x => x.ShowTips, x => x.TipsGrid.Visibility));
            d(this.OneWayBind(ViewModel, x => x.RecPath, x => x.RecPathText.Text));
            d(this.OneWayBind(ViewModel, x => x.ShowRecordingList, x => x.RecordingsListBox.Visibility));
        });

        var notifyChanged = Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
            h => ((INotifyCollectionChanged)RecordingsListBox.Items).CollectionChanged += h,
            h => ((INotifyCollectionChanged)RecordingsListBox.Items).CollectionChanged -= h);

        // Throttle emits only after five quiet seconds, so a run of changes closer together than
        // that yields one call, five seconds after the last.
        _scrollDebouncer = notifyChanged
            .Throttle(TimeSpan.FromSeconds(5))
            .Subscribe(_ => StartScrollingToNewRecordings());
    }

    private void StartScrollingToNewRecordings()
    {
        ((INotifyCollectionChanged)RecordingsListBox.Items).CollectionChanged += ScrollToAddedRecording;
        // Disposing ends the throttle, so the scroll handler is attached only once.
        _scrollDebouncer?.Dispose();
    }

    private void ScrollToAddedRecording(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            // For an Add carrying several items, only the first is scrolled to.
            RecordingsListBox.ScrollIntoView(e.NewItems![0]);
        }
    }
}
