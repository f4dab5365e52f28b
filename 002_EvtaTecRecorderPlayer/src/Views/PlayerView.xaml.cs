using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using EvtaTec.RecorderPlayer.ViewModels;

namespace EvtaTec.RecorderPlayer.Views
{
    /// <summary>
    /// The player's host view: owns the player's <see cref="MainViewModel"/> for the life of the
    /// program. The main window reads <see cref="ViewModel"/> right after its own
    /// InitializeComponent (it hands it to the transcript panel), so the view model is made in the
    /// constructor; the folder scan it starts runs once the dispatcher is free, and the view model
    /// is disposed when the program's dispatcher shuts down (the main window only ever hides).
    /// </summary>
    public partial class PlayerView : UserControl
    {
        private bool _initialized;
        private bool _disposed;

        public PlayerView()
        {
            // The Mica.* keys the views name come from the palette and surface dictionaries;
            // they are merged before the first element looks them up.
            ApplyDefaultPalette();

            ViewModel = new MainViewModel();
            InitializeComponent();
            DataContext = ViewModel;

            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            ViewModel.RecordingAdded += OnRecordingAdded;
            WaveformView.SeekRequested += OnSeekRequested;
            ApplyGrouping();

            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // Initialize scans the folder and starts the watcher. Deferred to the dispatcher (after
            // the first layout) rather than Loaded, so a window that starts hidden in the tray still
            // gets its list, watcher and automatic transcription.
            Dispatcher.BeginInvoke(new Action(InitializeOnce), DispatcherPriority.Loaded);
            Dispatcher.ShutdownStarted += OnShutdownStarted;
        }

        /// <summary>The player's view model; set in the constructor, never null.</summary>
        public MainViewModel ViewModel { get; }

        /// <summary>The user asked to pick another recordings folder; the main window opens its settings.</summary>
        public event Action ChangeFolderRequested;

        /// <summary>
        /// How the last <see cref="GetWidthNeeded"/> result was made up, for the main window's
        /// width log.
        /// </summary>
        public string LastWidthBreakdown { get; private set; } = "";

        /// <summary>
        /// The width this view needs without its own margins: the list column plus the player
        /// controls laid out on one line (the wider of the controls row and the transcript actions
        /// row). 0 while the view is not shown, so the main window leaves it out of its fit.
        /// </summary>
        /// <param name="reason">Who asks, kept with the breakdown for the log.</param>
        public double GetWidthNeeded(string reason)
        {
            if (!IsVisible)
            {
                LastWidthBreakdown = string.Format(CultureInfo.InvariantCulture, "{0}: player hidden", reason);
                return 0d;
            }

            // The list column has a fixed width; the right side is measured unconstrained, up to
            // this view, so its margins and padding are counted.
            double list = ListColumn.Width.IsAbsolute ? ListColumn.Width.Value : ListColumn.ActualWidth;
            double controls = LayoutWidth.Natural(PlayerControls, this);
            double actions = LayoutWidth.Natural(TranscriptActions, this);
            // The right side scrolls vertically; room is kept for its scroll bar.
            double right = Math.Max(controls, actions) + SystemParameters.VerticalScrollBarWidth;
            double needed = list + right;

            LastWidthBreakdown = string.Format(CultureInfo.InvariantCulture,
                "{0}: list {1:0} + player {2:0} (controls {3:0}, transcript actions {4:0}, scroll bar) = {5:0}",
                reason, list, right, controls, actions, needed);
            return needed;
        }

        /// <summary>
        /// Merges the default palette (Navy, with its light surface) into the application's
        /// resources unless a palette is already there, so a palette someone applied is kept.
        /// </summary>
        private static void ApplyDefaultPalette()
        {
            if (Application.Current == null || AccentPalette.Active() != null)
                return;

            try
            {
                AccentPalette.Apply(AccentTheme.Navy);
            }
            catch (Exception ex)
            {
                // Missing colours fall back to the controls' defaults; the player still works.
                Log("Applying the default palette failed: " + ex.Message);
            }
        }

        private void InitializeOnce()
        {
            if (_initialized || _disposed) return;
            _initialized = true;
            try
            {
                ViewModel.Initialize();
            }
            catch (Exception ex)
            {
                ViewModel.Status = "Could not read the recordings folder: " + ex.Message;
                Log("Player initialisation failed: " + ex);
            }
        }

        private void OnShutdownStarted(object sender, EventArgs e)
        {
            Dispatcher.ShutdownStarted -= OnShutdownStarted;
            if (_disposed) return;
            _disposed = true;

            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            ViewModel.RecordingAdded -= OnRecordingAdded;
            WaveformView.SeekRequested -= OnSeekRequested;
            // Stops the watcher, timers, searches and the audio output.
            ViewModel.Dispose();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.GroupMode))
                ApplyGrouping();
        }

        /// <summary>
        /// Groups the list's view by day or by messenger as GroupMode says. The view model raises
        /// GroupMode before it refills Recordings, so the rows land in the new groups.
        /// </summary>
        private void ApplyGrouping()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(ViewModel.Recordings);
            if (view == null) return;

            view.GroupDescriptions.Clear();
            switch (ViewModel.GroupMode)
            {
                case MainViewModel.ListGroupMode.Day:
                    view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RecordingItemViewModel.DayGroup)));
                    break;
                case MainViewModel.ListGroupMode.Messenger:
                    view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RecordingItemViewModel.Messenger)));
                    break;
            }
        }

        /// <summary>
        /// A recording that appeared while the program runs and that the filter shows: it is
        /// scrolled into view, not selected, so what is playing keeps playing.
        /// </summary>
        private void OnRecordingAdded(RecordingItemViewModel row)
        {
            // Deferred so the list has made the row's container first.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ViewModel.Recordings.Contains(row))
                    RecordingsList.ScrollIntoView(row);
            }), DispatcherPriority.Loaded);
        }

        private void OnSeekRequested(double seconds)
        {
            ViewModel.SeekTo(seconds);
        }

        private void ChangeFolder_Click(object sender, RoutedEventArgs e)
        {
            ChangeFolderRequested?.Invoke();
        }

        private static void Log(string line)
        {
            // Same sink as the view model's; a failing sink never breaks the view.
            try { MainViewModel.DiagnosticLog?.Invoke(line); } catch { }
        }
    }
}
