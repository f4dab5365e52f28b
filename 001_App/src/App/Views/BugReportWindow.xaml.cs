/*
 * Connects a bug report view model to the window's controls: email, issue text, log toggle,
 * highlight opacities, result text and panel visibilities, plus the send command. The view model
 * sits in a dependency property and is assigned before InitializeComponent. The bindings are made
 * in WhenActivated, so they are disposed when the window is deactivated. Closing and title-bar
 * dragging are handled directly in the code-behind.
 */
using ReactiveUI;
using System.Reactive.Disposables;

namespace App.Views;

/// <summary>
/// Interaction logic for BugReportWindow.xaml.
/// </summary>
public sealed partial class BugReportWindow : MahApps.Metro.Controls.MetroWindow, ReactiveUI.IViewFor<EvtaTec.RxUiWpf.ViewModels.BugReportViewModel>
{
    public static readonly System.Windows.DependencyProperty ViewModelProperty = System.Windows.DependencyProperty.Register(nameof (ViewModel), typeof (EvtaTec.RxUiWpf.ViewModels.BugReportViewModel), typeof (BugReportWindow), new System.Windows.PropertyMetadata());

    public BugReportWindow(EvtaTec.RxUiWpf.ViewModels.BugReportViewModel viewModel)
    {
        ViewModel = viewModel;
        this.InitializeComponent();
        this.WhenActivated(this.BindControls);
    }

    public EvtaTec.RxUiWpf.ViewModels.BugReportViewModel ViewModel
    {
        get
        {
            return (EvtaTec.RxUiWpf.ViewModels.BugReportViewModel)this.GetValue(ViewModelProperty);
        }
        set
        {
            this.SetValue(ViewModelProperty, value);
        }
    }

    /// <summary>
    /// Lets ReactiveUI read and set the view model as a plain object; setting a value of any other
    /// type throws an InvalidCastException.
    /// </summary>
    object ReactiveUI.IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (EvtaTec.RxUiWpf.ViewModels.BugReportViewModel)value;
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.Close();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a left-button press starts a drag.
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
        {
            return;
        }

        // DragMove throws if the left button is already released, so any exception is swallowed
        // and the press is ignored.
        try
        {
            this.DragMove();
        }
        catch (System.Exception)
        {
        }
    }

    private void BindControls(System.Reactive.Disposables.CompositeDisposable disposables)
    {
        this.Bind(ViewModel, vm => vm.Email, v => v.EmailTextBox.Text).DisposeWith(disposables);
        this.Bind(ViewModel, vm => vm.EmailHighlight, v => v.EmailHighlightBrush.Opacity).DisposeWith(disposables);
        this.Bind(ViewModel, vm => vm.IssueHighlight, v => v.IssueHighlightBrush.Opacity).DisposeWith(disposables);
        this.Bind(ViewModel, vm => vm.Issue, v => v.IssueTextBox.Text).DisposeWith(disposables);
        this.Bind(ViewModel, vm => vm.AttachLogs, v => v.AttachLogsToggle.IsOn).DisposeWith(disposables);
        this.BindCommand(ViewModel, vm => vm.SendReport, v => v.SendButton).DisposeWith(disposables);
        this.Bind(ViewModel, vm => vm.ResultString, v => v.ResultText.Text).DisposeWith(disposables);
        // ShowForm drives both the form panel and the send button, so they always share the same
        // visibility.
        this.Bind(ViewModel, vm => vm.ShowForm, v => v.FormPanel.Visibility).DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.ShowForm, v => v.SendButton.Visibility).DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.ShowResult, v => v.ResultPanel.Visibility).DisposeWith(disposables);
    }
}
