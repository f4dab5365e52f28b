/*
 * Runs the main recorder window. It binds the child views to their view models, draws a custom
 * title bar with an engine badge, resizes itself around a transcript panel, and hides instead of
 * closing. The constructor fetches the child view models from the service locator and binds them
 * while the window is activated. It also subscribes to the recording-state, settings and hot-key
 * streams. Every width change goes through QueueFit, which defers one FitToContent call to the
 * dispatcher. FitToContent applies the design width once, then grows or shrinks the window as the
 * transcript panel appears or disappears, and keeps the amount it grew in _transcriptWidthGrowth
 * for the later shrink.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using EvtaTec.RecorderPlayer.Views;
using EvtaTec.RxUiWpf.ViewModels;
using ReactiveUI;
using Splat;

namespace App.Views
{
    // Main program window
    public sealed partial class MainWindow : MahApps.Metro.Controls.MetroWindow, IViewFor<MainViewModel>
    {
        /// <summary>
        /// Flag value for MonitorFromWindow that asks for the nearest monitor, so a window lying
        /// off every monitor still resolves to one instead of returning a null handle.
        /// </summary>
        private const uint MonitorDefaultToNearest = 2u;
        /// <summary>
        /// Preferred window width in WPF units while the transcript panel is hidden; it goes to
        /// MathHelpers.Clamp together with the measured controls width, the player width and the
        /// work-area width.
        /// </summary>
        private const double DesignWidth = 960d;

        /// <summary>
        /// Kept for RestoreFromTray, which asks it whether a password is required and checks the
        /// one entered.
        /// </summary>
        private readonly IValueObservable _settingsSource;

        // Width added to the window to make room for the transcript panel.
        private double _transcriptWidthGrowth;

        // Whether the window has been fitted to its design width once.
        private bool _initialWidthApplied = false;

        // Whether the width applied so far reflects the transcript panel being visible.
        private bool _widthAdjusted = false;

        // A fit is already queued on the dispatcher; further requests until it runs are dropped.
        private bool _fitQueued = false;

        /// <summary>
        /// Backing field; assign through MinimizeToSystemTrayToggled so that every change also
        /// switches the window between tool-window and taskbar style.
        /// </summary>
        private bool _minimizeToSystemTrayToggled;

        // Using a DependencyProperty as the backing store for ViewModel.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MainViewModel), typeof(MainWindow), new PropertyMetadata(null));

        // Taskbar overlays for the recording state: red while recording, amber while paused.
        private static readonly ImageSource RecOverlayIcon = CreateStateOverlay(System.Windows.Media.Color.FromRgb(0xE5, 0x48, 0x4D));
        /// <summary>
        /// Both icons are created once and frozen, so RecorderStateChanged can compare overlays by
        /// reference and skip reassigning the same one.
        /// </summary>
        private static readonly ImageSource PauseOverlayIcon = CreateStateOverlay(System.Windows.Media.Color.FromRgb(0xF5, 0xA5, 0x24));

        /// <summary>
        /// Used only by GetWorkArea to find the monitor that holds the window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        /// <summary>
        /// The caller must set MonitorInfo.Size before the call, as GetWorkArea does; the
        /// rectangles come back in device pixels.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        /// <summary>
        /// Draws a filled dot of radius 6.5 centred at (8, 8) with a 1.5-wide rim; the pen
        /// straddles the edge, so the outer edge sits 6.5 + 0.75 = 7.25 units from the centre.
        /// </summary>
        private static ImageSource CreateStateOverlay(System.Windows.Media.Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            // A frozen brush is immutable and can be shared across threads, which the frozen
            // drawing below depends on.
            brush.Freeze();

            // White halo: keeps the dot readable over the coloured icon and against a light or dark taskbar.
            var rim = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)), 1.5);
            // Freezing the pen also freezes the brush it holds.
            rim.Freeze();

            var drawing = new System.Windows.Media.DrawingImage(new System.Windows.Media.GeometryDrawing(
                brush,
                rim,
                new System.Windows.Media.EllipseGeometry(new System.Windows.Point(8, 8), 6.5, 6.5)));
            drawing.Freeze(); // required to use it from any thread, and for the taskbar to retain it
            return drawing;
        }

        public MainViewModel ViewModel
        {
            // Backed by a dependency property so that both XAML bindings and ReactiveUI's
            // WhenAnyValue can observe it.
            get => (MainViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The explicit setter casts, so assigning a view model of any other type throws an
        /// InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (MainViewModel)value;
        }

        // Whether the window hides to the tray icon when minimised or closed.
        private bool MinimizeToSystemTrayToggled
        {
            get => _minimizeToSystemTrayToggled;
            // Runs on every assignment, even when the value does not change. True hides the window
            // to a tool window at once, even if it is visible; false restores the taskbar button
            // and frame.
            set
            {
                _minimizeToSystemTrayToggled = value;
                if (value)
                    Minimise();
                else
                    ReturnToTaskbar();
            }
        }

        /// <summary>
        /// Order matters here: the child view models are set before the activation bindings run,
        /// and InitializeComponent must come before any access to named elements such as TitleText
        /// or PlayerView.
        /// </summary>
        public MainWindow(MainViewModel viewModel, IHotKeySource hotKeySource, IValueObservable settingsSource)
        {
            _settingsSource = settingsSource;

            ViewModel = viewModel;
            // Splat's GetService returns null for an unregistered type, in which case that child
            // view receives a null view model through its binding.
            ViewModel.RenewAlertViewModelProp = Locator.Current.GetService<RenewAlertViewModel>();
            ViewModel.FairUsageViewModelProp = Locator.Current.GetService<FairUsageViewModel>();
            ViewModel.MenuViewModelProp = Locator.Current.GetService<MenuViewModel>();
            ViewModel.ManualRecordingControlsViewModelProp = Locator.Current.GetService<ManualRecordingControlsViewModel>();
            ViewModel.CurrentRecordingViewModelProp = Locator.Current.GetService<CurrentRecordingViewModel>();
            ViewModel.FolderAccessViewModelProp = Locator.Current.GetService<FolderAccessViewModel>();

            // Set up bindings for various properties on view models
            this.WhenActivated(disposables =>
            {
                // Two-way bindings, so a view model the child view assigns itself flows back into
                // MainViewModel; all of them are disposed when the window deactivates.
                this.Bind(ViewModel, viewModel => viewModel.RenewAlertViewModelProp, view => view.RenewAlertView.ViewModel)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, viewModel => viewModel.MenuViewModelProp, view => view.MenuView.ViewModel)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, viewModel => viewModel.ManualRecordingControlsViewModelProp, view => view.ManualRecordingControlsView.ViewModel)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, viewModel => viewModel.CurrentRecordingViewModelProp, view => view.CurrentRecordingView.ViewModel)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, viewModel => viewModel.FolderAccessViewModelProp, view => view.FolderAccessView.ViewModel)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, viewModel => viewModel.FairUsageViewModelProp, view => view.FairUsageView.ViewModel)
                    .DisposeWith(disposables);

                // ReactiveUI converts these boolean properties into Visibility values for the
                // bound elements.
                this.OneWayBind(ViewModel, viewModel => viewModel.Outdated, view => view.OutdatedBanner.Visibility)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, viewModel => viewModel.HideRecordings, view => view.PlayerView.Visibility)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, viewModel => viewModel.HideRecordings, view => view.TranscriptPanelView.Visibility)
                    .DisposeWith(disposables);
                
                this.OneWayBind(ViewModel, viewModel => viewModel.ShowFairUsage, view => view.FairUsageView.Visibility)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, viewModel => viewModel.FairUsageRestrictionsNotApplied, view => view.ManualRecordingControlsView.Visibility)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, viewModel => viewModel.Title, view => view.Title)
                    .DisposeWith(disposables);
            });
            
            // Comes after the WhenActivated registration; activation only fires when the window
            // loads, by which time the named elements exist.
            InitializeComponent();
            
            // Watches Title whatever sets it, including the binding above, so the custom title bar
            // follows the view model's title.
            DependencyPropertyDescriptor
                .FromProperty(TitleProperty, typeof(MainWindow))
                .AddValueChanged(this, (sender, args) => ShowTitle());
            // AddValueChanged only reports later changes, so the current title is shown once here.
            ShowTitle();

            // The transcript panel shares the player's view model; the assignment happens once, at
            // construction.
            TranscriptPanelView.DataContext = PlayerView.ViewModel;
            
            // Provide diagnostics log function for MainViewModel
            EvtaTec.RecorderPlayer.ViewModels.MainViewModel.DiagnosticLog = Diagnostics.HangLog;

            // WhenAnyValue emits the current value when subscribed, so the player gets the initial
            // Pro state as well as every later change.
            this.WhenAnyValue(viewModel => viewModel.ViewModel.IsPro)
                .Subscribe(value => PlayerView_IsProUnlimited(value));

            ProStatusText.SetBinding(TextBlock.TextProperty, new Binding(StringTable.Get(-666992475)) { Source = PlayerView.ViewModel });

            // This service is optional; without it the taskbar overlay is never set.
            var recordingState = Locator.Current.GetService<IObservableState>();
            if (recordingState != null)
            {
                // Marshalled to the UI thread because TaskbarInfo belongs to the window's
                // dispatcher.
                recordingState.ObserveOn(RxApp.MainThreadScheduler).Subscribe(Observer.Create<SelectionState>(RecorderStateChanged));
            }
            
            // The license window is opened after load only when the process was started with this
            // specific command-line argument.
            if (Environment.GetCommandLineArgs().Contains(StringTable.Get(-666992490)))
            {
                Loaded += OnLoaded;
            }

            PlayerView.ChangeFolderRequested += PlayerView_ChangeFolderRequested;

            // The first fit waits until the window has loaded, because FitToContent does nothing
            // before IsLoaded is true.
            Loaded += (sender, args) => QueueFit();
            // The handler filters these events down to the panel crossing the 1-unit visibility
            // threshold.
            TranscriptPanelView.SizeChanged += TranscriptPanelView_SizeChanged;

            // If subscribing throws, the failure is logged and the window still opens, but without
            // settings or hot-key handling.
            try
            {
                settingsSource.Subscribe(Observer.Create<AppSettings>(SettingsChanged));
                hotKeySource.Subscribe(Observer.Create<Unit>(HotKeyPressed));
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("MainWindow bindings failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Splits the title with a regex: group 1 becomes the main text, group 2 the tag, and the
        /// first word of group 3 the engine name. For example, group 2 "Beta" with rest "abc large"
        /// gives the tag "ABC · Beta" and the tooltip "abc large". The badge brushes are picked by
        /// engine prefix, with a fallback for other engines, and set as resource references so
        /// theme changes restyle them.
        /// </summary>
        private void ShowTitle()
        {
            var windowTitle = Title ?? string.Empty;
            var match = System.Text.RegularExpressions.Regex.Match(windowTitle, StringTable.Get(-666991926));
            if (match.Success)
            {
                TitleText.Text = match.Groups[1].Value;
                var rest = match.Groups[3].Value.Trim();
                // An empty rest splits to a single empty string, so the engine is empty and the
                // tag shows group 2 alone.
                var engine = rest.Split(' ')[0].ToUpperInvariant();
                TagText.Text = string.IsNullOrEmpty(engine) ? match.Groups[2].Value : $"{engine} · {match.Groups[2].Value}";
                TitleBorder.ToolTip = string.IsNullOrEmpty(rest) ? null : rest;
                string badgeBgKey, badgeFgKey;
                if (engine.StartsWith("GROQ")) { badgeBgKey = "EngineBadgeGroqBackgroundBrush"; badgeFgKey = "EngineBadgeGroqForegroundBrush"; }
                else if (engine.StartsWith("WHISPER")) { badgeBgKey = "AppHoverRowBackgroundBrush"; badgeFgKey = "AppTextPrimaryBrush"; }
                else { badgeBgKey = "EngineBadgeParticipantBackgroundBrush"; badgeFgKey = "AppTextSecondaryBrush"; }
                TitleBorder.SetResourceReference(Border.BackgroundProperty, badgeBgKey);
                TagText.SetResourceReference(TextBlock.ForegroundProperty, badgeFgKey);
                TitleBorder.Visibility = Visibility.Visible;
            }
            else
            {
                TitleText.Text = Title;
                TitleBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only the left button acts: a double click toggles maximise, and a single press starts a
        /// window drag.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (e.ClickCount == 2)
            {
                ToggleMaximizeRestore();
                return;
            }

            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer down
                // at the time of the call.
                DragMove();
            }
            catch
            {
                // Ignore drags that race window state on some machines.
            }
        }

        private void MinimizeWindowButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeWindowButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximizeRestore();
        }

        private void ToggleMaximizeRestore()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Fits are skipped while the window is minimised or maximised, so returning to Normal
        /// queues one to catch up.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                QueueFit();
            }

            if (MinimizeToSystemTrayToggled && WindowState == WindowState.Minimized)
            {
                Minimise();
            }
        }

        /// <summary>
        /// Closing never ends the application: the close is always cancelled, the window is
        /// minimised, and its taskbar button is removed, even outside tray mode.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // The base runs first, so Closing handlers are raised before the cancel is forced to
            // true, which overrides whatever they chose.
            base.OnClosing(e);
            e.Cancel = true;
            // Closing minimises rather than quitting.
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;

            if (MinimizeToSystemTrayToggled)
            {
                Minimise();
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            // Any activation brings back the taskbar button that OnClosing or Minimise removed.
            ShowInTaskbar = true;
            base.OnActivated(e);
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            // Iterates over a snapshot because closing an owned window changes OwnedWindows during
            // the loop.
            foreach (var ownedWindow in OwnedWindows.Cast<Window>().ToList())
            {
                if (ownedWindow is SettingsWindow
                    || ownedWindow is LicenseWindow
                    || ownedWindow is BugReportWindow)
                {
                    try
                    {
                        ownedWindow.Close();
                    }
                    catch
                    {
                        // Ignore; the user may already be closing them.
                    }
                }
            }
        }

        /// <summary>
        /// Turning Topmost on and then off lifts the window above other applications without
        /// leaving it pinned on top.
        /// </summary>
        public void BringToFront()
        {
            if (WindowState == WindowState.Minimized || Visibility == Visibility.Hidden)
            {
                Show();
                WindowState = WindowState.Normal;
            }

            Activate();
            Topmost = true;  // Ensure window is above other applications
            Topmost = false; // Move back to other windows

            ShowInTaskbar = true;
            Focus();
        }

        // Work area of the monitor the window sits on, in WPF units; the primary work area if it can't be read.
        private Rect GetWorkArea()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var source = PresentationSource.FromVisual(this);
                if (hwnd != IntPtr.Zero && source != null)
                {
                    var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
                    var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
                    if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                    {
                        var fromDevice = source.CompositionTarget.TransformFromDevice;
                        var topLeft = fromDevice.Transform(new Point(info.WorkArea.Left, info.WorkArea.Top));
                        var bottomRight = fromDevice.Transform(new Point(info.WorkArea.Right, info.WorkArea.Bottom));
                        return new Rect(topLeft, bottomRight);
                    }
                }
            }
            catch (Exception)
            {
                // Fall back to the primary work area.
            }

            return SystemParameters.WorkArea;
        }

        // Runs one width fit once layout has settled; requests made while one is pending are merged into it.
        private void QueueFit()
        {
            if (_fitQueued) return;
            _fitQueued = true;
            Dispatcher.BeginInvoke(new Action(RunQueuedFit), DispatcherPriority.Loaded);
        }

        private void RunQueuedFit()
        {
            // The flag is cleared before fitting, so a fit requested by the resize this call
            // causes can queue again.
            _fitQueued = false;
            FitToContent();
        }

        // Widens the window while the transcript panel shows and gives the width back when it hides.
        private void FitToContent()
        {
            if (!IsLoaded || WindowState != WindowState.Normal) return;

            // Width set by ApplyInitialWidth is not reflected in ActualWidth until the next layout
            // pass, so the width it returns is taken as the current width.
            var initialWidth = ApplyInitialWidth();
            var currentWidth = initialWidth ?? ActualWidth;
            var transcriptWidth = TranscriptPanelView.ActualWidth;
            // A collapsed panel measures 0; the same 1-unit threshold is used by
            // TranscriptPanelView_SizeChanged.
            var transcriptVisible = transcriptWidth >= 1d;
            // Returns when nothing has changed, so repeated fits are harmless no-ops.
            if (transcriptVisible == _widthAdjusted) return;
            _widthAdjusted = transcriptVisible;

            var workArea = GetWorkArea();
            var controlsWidth = ControlsWidth();
            var playerWidth = PlayerWidth();

            if (transcriptVisible)
            {
                var targetWidth = MathHelpers.ClampWithLimit(currentWidth, controlsWidth, playerWidth, transcriptWidth, workArea.Width);
                DiagnosticLog.LogFormat(StringTable.Get(-666991817), currentWidth, targetWidth, controlsWidth, playerWidth, transcriptWidth, PlayerView.LastWidthBreakdown);
                _transcriptWidthGrowth = targetWidth - currentWidth;
                // Growth under 1 unit counts as none; _widthAdjusted stays true, so hiding the
                // panel later gives nothing back.
                if (_transcriptWidthGrowth < 1d)
                {
                    _transcriptWidthGrowth = 0d;
                    return;
                }

                // Shifts the window left so its right edge stays inside the work area, then clamps
                // the left edge, which wins if the target is wider than the work area. For
                // example, with a work area from 0 to 1920, Left 1000 and a target of 1300, the
                // right edge would be 2300, so Left becomes 620.
                if (Left + targetWidth > workArea.Right)
                    Left = workArea.Right - targetWidth;
                if (Left < workArea.Left)
                    Left = workArea.Left;
                Width = targetWidth;
                return;
            }

            var designWidth = MathHelpers.Clamp(controlsWidth, playerWidth, workArea.Width, DesignWidth);
            var restoredWidth = MathHelpers.ClampWithinBand(currentWidth, _transcriptWidthGrowth, designWidth);
            DiagnosticLog.LogFormat(StringTable.Get(-666991796), currentWidth, restoredWidth, _transcriptWidthGrowth, designWidth, DesignWidth, controlsWidth, playerWidth, PlayerView.LastWidthBreakdown);
            _transcriptWidthGrowth = 0d;
            // Only shrinks, and only by more than half a unit; a restored width at or above the
            // current width is ignored.
            if (restoredWidth < currentWidth - 0.5)
            {
                Width = restoredWidth;
            }
        }

        // Fits the window to its design width the first time it is shown; returns the width applied, if any.
        private double? ApplyInitialWidth()
        {
            if (_initialWidthApplied || !IsLoaded || WindowState != WindowState.Normal)
                return null;
            _initialWidthApplied = true;

            var workArea = GetWorkArea();
            var controlsWidth = ControlsWidth();
            var playerWidth = PlayerWidth();
            var width = MathHelpers.Clamp(controlsWidth, playerWidth, workArea.Width, DesignWidth);
            DiagnosticLog.LogFormat(StringTable.Get(-666992072), width, DesignWidth, controlsWidth, playerWidth, workArea.Width, PlayerView.LastWidthBreakdown);
            if (width < 1d || Math.Abs(width - ActualWidth) < 1d)
                return null;

            Left = Math.Max(workArea.Left, Math.Min(Left + (ActualWidth - width) / 2d, workArea.Right - width));
            Width = width;
            return width;
        }

        private double ControlsWidth()
        {
            // Measured relative to the window so the layout around the controls is included.
            return LayoutWidth.Natural(ManualRecordingControlsView, this);
        }

        private double PlayerWidth()
        {
            // A result of zero or less means the player needs no width, so it returns 0 and drops
            // out of the width calculation.
            var needed = PlayerView.GetWidthNeeded(StringTable.Get(-666992044));
            if (needed <= 0d)
                return 0d;

            return needed + PlayerView.Margin.Left + PlayerView.Margin.Right + LayoutWidth.Around(PlayerView, this);
        }

        private void TranscriptPanelView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Queues a fit only when the width crosses 1 unit: 0 to 420 queues one, but 420 to 500
            // does not.
            if (e.PreviousSize.Width < 1d != e.NewSize.Width < 1d)
                QueueFit();
        }

        // Hides the window down to the tray icon.
        private void Minimise()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                ShowInTaskbar = false;
                WindowStyle = WindowStyle.None;
                WindowStyleNative.MakeToolWindow(hwnd);
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("Minimise failed: {0}", ex.Message);
            }
        }

        // Gives the window its taskbar button and normal frame back.
        private void ReturnToTaskbar()
        {
            try
            {
                ShowInTaskbar = true;
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowStyleNative.MakeAppWindow(new WindowInteropHelper(this).Handle);
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning(StringTable.Get(-666991177), ex.Message);
            }
        }

        public void ActivateOrRestore()
        {
            // In tray mode the restore goes through the password check; otherwise the window is
            // simply raised.
            if (MinimizeToSystemTrayToggled)
            {
                RestoreFromTray();
            }
            else
            {
                BringToFront();
            }
        }

        // Brings the window back from the tray, asking for the password first when one is set.
        internal void RestoreFromTray()
        {
            try
            {
                if (WindowStyle != WindowStyle.None)
                {
                    return;
                }

                if (_settingsSource.RequiresPassword())
                {
                    // Raises the window above other applications before the modal password prompt
                    // opens.
                    Topmost = true;
                    Topmost = false;
                    Focus();

                    var dialog = new PasswordPromptWindow();
                    if (dialog.ShowDialog() != true || !_settingsSource.CheckPassword(dialog.Password()))
                    {
                        return;
                    }
                }

                ShowInTaskbar = true;
                WindowStyle = WindowStyle.SingleBorderWindow;
                Show();
                BringToFront();
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("RestoreFromTray failed: {0}", ex.Message);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Do this later so we don't have to block here.
            Dispatcher.BeginInvoke(new Action(ShowLicenseWindow), DispatcherPriority.ApplicationIdle);
        }

        private void ShowLicenseWindow()
        {
            // Resolved from the locator on each call and owned by this window, so a mouse press on
            // the main window closes it.
            var licenseWindow = (Window)Locator.Current.GetService<LicenseWindow>();
            licenseWindow.Owner = this;
            licenseWindow.Show();
        }

        private void PlayerView_ChangeFolderRequested()
        {
            // Each request resolves a settings window from the locator; ownership lets
            // OnPreviewMouseDown close it on the next click.
            var settingsWindow = Locator.Current.GetService<SettingsWindow>();
            settingsWindow.Owner = this;
            settingsWindow.Show();
        }
        
        /// <summary>
        /// Update Pro status.
        /// </summary>
        /// <param name="isPro"></param>
        private void PlayerView_IsProUnlimited(bool isPro)
        {
            PlayerView.ViewModel?.SetProUnlimited(isPro);
        }
        
        /// <summary>
        /// Update recording and paused overlays
        /// </summary>
        private void RecorderStateChanged(SelectionState selection)
        {
            // No selection, no track state, or a paused track all leave this null, which clears the
            // overlay.
            ImageSource requested = null;
            if (selection.Selected.HasValue)
            {
                var session = selection.Selected.Value;
                if (session.state.HasValue)
                {
                    var track = session.state.Value;
                    if (!track.IsPaused)
                        requested = track.IsMicMuted ? PauseOverlayIcon : RecOverlayIcon;
                }
            }

            // Reference comparison works because the icons are shared static instances; it avoids
            // reassigning the overlay on every emission.
            if (!ReferenceEquals(TaskbarInfo.Overlay, requested))
            {
                TaskbarInfo.Overlay = requested;
            }
        }

        private void SettingsChanged(AppSettings settings)
        {
            // Every settings emission reassigns the property and so reruns its minimise or restore
            // side effect, even when the setting is unchanged.
            MinimizeToSystemTrayToggled = settings.MinimizeToTray();
        }

        private void HotKeyPressed(Unit unit)
        {
            // Outside tray mode the hot key does nothing here.
            if (MinimizeToSystemTrayToggled)
            {
                RestoreFromTray();
            }
        }

        /// <summary>
        /// Declared in the same field order as Win32 MONITORINFO (size, monitor rect, work rect,
        /// flags), which gives 4 + 16 + 16 + 4 = 40 bytes from Marshal.SizeOf.
        /// </summary>
        private struct MonitorInfo
        {
            public int Size;
            public NativeRect Monitor;
            public NativeRect WorkArea;
            public uint Flags;
        }

        /// <summary>
        /// Edges in device pixels; GetWorkArea converts them to WPF units before use.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
