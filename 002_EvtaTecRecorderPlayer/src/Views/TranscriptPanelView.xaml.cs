/*
 * Keeps the transcript list scrolled to the line the view model marks as active or found, turns a
 * double-click on a line into a seek, and moves keyboard focus into the edit and find boxes when
 * they appear. It also shows a one-line summary of the saved transcription settings. That summary
 * is refreshed on load and whenever the setup window or the pending model downloads raise their
 * static events. Those static subscriptions are added on Loaded and removed on Unloaded, while the
 * view-model subscriptions follow DataContextChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvtaTec.Transcription;
using EvtaTec.RecorderPlayer.ViewModels;

namespace EvtaTec.RecorderPlayer.Views
{
    /// <summary>Shows transcript lines and keeps the active line in view.</summary>
    public partial class TranscriptPanelView : UserControl
    {
        /// <summary>
        /// The default is an empty string, so a bound label shows nothing until RefreshStatusLine
        /// first runs on Loaded.
        /// </summary>
        public static readonly DependencyProperty TranscriptionStatusLineProperty =
            DependencyProperty.Register(
                nameof(TranscriptionStatusLine),
                typeof(string),
                typeof(TranscriptPanelView),
                new PropertyMetadata(string.Empty));

        public TranscriptPanelView()
        {
            // The static events outlive this control, so the handlers are attached on Loaded and
            // detached on Unloaded to stop a view that has left the tree from still being called.
            Loaded += (_, __) =>
            {
                RefreshStatusLine();
                TranscriptionSetupWindow.SetupChanged += OnSetupChanged;
                PendingModelDownloads.ModelSelected += OnSetupChanged;
            };
            Unloaded += (_, __) =>
            {
                TranscriptionSetupWindow.SetupChanged -= OnSetupChanged;
                PendingModelDownloads.ModelSelected -= OnSetupChanged;
            };
            InitializeComponent();
            // Handlers move from the old view model to the new one, so only the current view model
            // drives scrolling; both events share the one scroll handler.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is MainViewModel oldVm)
                {
                    oldVm.ActiveLineChanged -= OnActiveLineChanged;
                    oldVm.FindCurrentLineChanged -= OnActiveLineChanged;
                }
                if (e.NewValue is MainViewModel newVm)
                {
                    newVm.ActiveLineChanged += OnActiveLineChanged;
                    newVm.FindCurrentLineChanged += OnActiveLineChanged;
                }
            };
        }

        private void OnActiveLineChanged(TranscriptLineViewModel line)
        {
            // The scroll is queued on the dispatcher, so it runs on the UI thread after pending
            // work, whichever thread raised the event.
            Dispatcher.BeginInvoke(new Action(() => TranscriptListBox.ScrollIntoView(line)));
        }

        /// <summary>Double-click on a line seeks playback to it (the view model ignores it while editing).</summary>
        private void TranscriptListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(DataContext is MainViewModel vm)) return;
            // Only a click on a line counts, not one on the scroll bar or the empty space below.
            var container = ItemsControl.ContainerFromElement(TranscriptListBox, e.OriginalSource as DependencyObject) as ListBoxItem;
            // CanExecute is checked first so that a refused seek, for example while editing, is
            // silently dropped.
            if (container?.DataContext is TranscriptLineViewModel line && vm.SeekToLineCommand.CanExecute(line))
                vm.SeekToLineCommand.Execute(line);
        }

        private void EditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus and select-all are deferred at Input priority because the box has only just
            // become visible when this fires.
            if (e.NewValue is bool vis && vis && sender is TextBox box)
                Dispatcher.BeginInvoke(new Action(() => { box.Focus(); box.SelectAll(); }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void FindBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool vis && vis && sender is TextBox box)
            {
                // FocusFindOnOpen is a one-shot flag: it is cleared here, so only the opening that
                // set it takes focus and later visibility changes leave focus alone.
                if (!(DataContext is MainViewModel vm) || !vm.FocusFindOnOpen)
                    return;
                vm.FocusFindOnOpen = false;
                Dispatcher.BeginInvoke(new Action(() => { box.Focus(); box.SelectAll(); }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        public string TranscriptionStatusLine
        {
            get => (string)GetValue(TranscriptionStatusLineProperty);
            set => SetValue(TranscriptionStatusLineProperty, value);
        }

        /// <summary>what is set now, or that it isn't</summary>
        private void RefreshStatusLine()
        {
            try
            {
                TranscriptionSettings settings = TranscriptionSettings.Load();
                List<string> names = settings.CallLanguages.Select(CallLanguageCatalogue.NameOf).ToList();
                // With no languages the line reads "Language auto-detected · model " plus the
                // model; with two languages whose names are A and B it reads "A, B · " plus the
                // model.
                TranscriptionStatusLine = names.Count == 0
                    ? "Language auto-detected · model " + settings.Model
                    : string.Join(", ", names) + " · " + settings.Model;
            }
            catch
            {
                // Any failure while loading or formatting blanks the line instead of letting the
                // exception escape from Loaded or a dispatcher callback.
                TranscriptionStatusLine = string.Empty;
            }
        }

        /// <summary>
        /// The refresh is queued on the dispatcher, so a raiser on another thread never touches the
        /// dependency property directly.
        /// </summary>
        private void OnSetupChanged(object sender, EventArgs e) => Dispatcher.BeginInvoke(
            new Action(RefreshStatusLine));

        private void SetupLink_Click(object sender, RoutedEventArgs e)
        {
            // Opening is deferred until the click handler has returned; because Open is modal,
            // RefreshStatusLine runs only after the dialog closes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TranscriptionSetupWindow.Open(Window.GetWindow(this));
                RefreshStatusLine();
            }));
        }

        private void SettingsLink_Click(object sender, RoutedEventArgs e)
        {
            Window owner = Window.GetWindow(this);
            TranscriptionSettingsWindow window = new TranscriptionSettingsWindow();
            if (owner != null)
                window.Owner = owner;
            // The dialog is modal and the status line is not refreshed here.
            window.ShowDialog();
        }
    }
}
