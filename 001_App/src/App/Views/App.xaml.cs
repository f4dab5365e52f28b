/*
 * Runs the tray-resident WPF application. Startup registers exception handlers, enforces a single
 * instance, starts logging and shows a splash, then hands off to an asynchronous sequence that
 * shows the main window. Once startup is done, it checks for updates through Squirrel (at launch
 * and on a daily timer) and tries to download a base speech model on early launches. It turns
 * model download events into in-app notification cards and offers a setup card once recordings and
 * a model both exist; a dismissal of that card is persisted. The tray icon follows the selected
 * track's state and a settings flag, and a second launch only wakes the first instance.
 */
using Autofac;
using ReactiveUI;
using Squirrel;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvtaTec.RecorderPlayer;
using EvtaTec.RecorderPlayer.Views;
using EvtaTec.Transcription;

namespace App.Views
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public sealed partial class TrayApplication : Application
    {
        /// <summary>
        /// A double, so byte counts divided by it keep their fraction instead of being truncated by
        /// integer division.
        /// </summary>
        private const double MB = 1024 * 1024;

        /// <summary>
        /// Created with the application object; its icon, text and click handler are set in
        /// OnStartup, and its visibility is set by the settings subscription in InitializeAsync.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon = new System.Windows.Forms.NotifyIcon();
        private Icon idleIcon;
        private Icon microphoneIcon;
        private Icon loopbackIcon;
        /// <summary>
        /// Defaults to Idle, the enum's first member, so a first Idle selection does not reassign
        /// the icon already set in OnStartup.
        /// </summary>
        private TrayIconState trayIconState;
        private EventWaitHandle activationEvent;
        private Mutex instanceMutex;
        private readonly AppBootstrapper bootstrapper;
        /// <summary>
        /// Set only when Squirrel reports an installed release; after that the daily timer stops
        /// triggering checks.
        /// </summary>
        private bool updateApplied;
        private IDisposable updateTimer;
        /// <summary>
        /// Holds the id of the shown setup card, or null when none is shown; it keeps
        /// ShowSetupRecommendation from stacking a second card.
        /// </summary>
        private int? setupCardId;
        /// <summary>
        /// Guards InitializeComponent so app.xaml is loaded at most once.
        /// </summary>
        private bool contentLoaded = false;

        public TrayApplication()
        {
            bootstrapper = new AppBootstrapper();
            // Interval emits its first tick one full day after subscription, not at construction,
            // so the launch-time check comes from InitializeAsync instead.
            updateTimer = Observable.Interval(TimeSpan.FromDays(1))
                .Subscribe(OnUpdateTimer);
        }

        private void OnUpdateTimer(long tick)
        {
            if (!updateApplied)
            {
                CheckForUpdates();
            }
        }

        /// <summary>
        /// An installed update stops the daily checks, and the running version is outdated until
        /// the program restarts.
        /// </summary>
        private void OnUpdateCompleted(Task<ReleaseEntry> task)
        {
            // UpdateApp's task reaches this method through ContinueWith, so a failed update is
            // logged here rather than thrown into CheckForUpdates' catch block.
            if (task.IsFaulted)
            {
                DiagnosticLog.LogWarning("App.AutoUpdate: Update failed. {message}", task.Exception?.GetBaseException().Message);
                return;
            }
            // A null release is treated as nothing installed: updateApplied stays false and the
            // daily timer keeps checking.
            if (task.Result == null) return;
            updateApplied = true;
            // The flag is set only when the container resolves IActivatable to a CurrentVersion;
            // any other registration leaves it untouched.
            if (bootstrapper.GetContainer().Resolve<EvtaTec.RxUiWpf.Models.IActivatable>() is EvtaTec.RxUiWpf.Models.CurrentVersion version)
                version.NewerVersionFound = true;
            DiagnosticLog.LogFormat("App.AutoUpdate: Updated to {version}; it runs from the next start.", task.Result.Version);
        }

        /// <summary>
        /// BeginInvoke queues the opening on the UI dispatcher, so the setup window opens after the
        /// card's action callback has returned rather than inside it.
        /// </summary>
        private void OpenSetupFromCard(INotificationCenter notificationCenter)
        {
            // The setup window raises SetupChanged when it is confirmed, which hides the card.
            Current.Dispatcher.BeginInvoke(new Action(() => TranscriptionSetupWindow.Open(Current.MainWindow)));
        }

        /// <summary>
        /// Passing isRetry skips the already-downloaded check and the launch attempt limit, and the
        /// retry does not add to the saved attempt count.
        /// </summary>
        private void RetryModelDownload()
        {
            StartModelDownload(isRetry: true);
        }

        /// <summary>
        /// The check runs on the thread pool and is fire-and-forget; callers return at once, and
        /// all outcomes end up in the log.
        /// </summary>
        private void CheckForUpdates()
        {
            // https://github.com/Squirrel/Squirrel.Windows/issues/602#issuecomment-508083621
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The manager is disposed once its update has run, not when the check is scheduled.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The update source comes from the string table; errors thrown while creating
                    // the manager are caught below.
                    using (var updateManager = new UpdateManager(StringTable.ape(-666984301)))
                    {
                        // Awaiting the continuation keeps the using block open until
                        // OnUpdateCompleted has run.
                        await updateManager.UpdateApp()
                            .ContinueWith(task => OnUpdateCompleted(task));
                    }
                    DiagnosticLog.LogFormat("App.AutoUpdate: Check update done.");
                }
                catch (Exception ex)
                {
                    DiagnosticLog.LogWarning("App.AutoUpdate: Check update error. {message}", ex.Message);
                }
            });
        }

        /// <summary>
        /// On a normal launch a model is downloaded only if none exists and fewer than five
        /// automatic attempts have been made. For example, with AutoDownloadAttempts at 4 the
        /// counter becomes 5 and a download starts; on the next launch 5 &gt;= 5 stops before any
        /// card is shown.
        /// </summary>
        private void StartModelDownload(bool isRetry)
        {
            try
            {
                var transcription_settings = TranscriptionSettings.Load();
                var transcription_options = new TranscriptionOptions();
                var model_directory = transcription_options.ModelDirectory;

                if (!isRetry)
                {
                    // Any model already on disk counts, not only the base model requested below.
                    if (WhisperModels.AnyModelDownloaded(model_directory))
                    {
                        return;
                    }

                    const int maxAttempts = 5;
                    if (transcription_settings.AutoDownloadAttempts >= maxAttempts)
                    {
                        return;
                    }

                    // The counter is saved before the download starts, so an attempt still counts
                    // if the app exits mid-download.
                    transcription_settings.AutoDownloadAttempts += 1;
                    transcription_settings.Save();
                }

                var notificationCenter = bootstrapper.GetNotificationCenter();

                var progressCard = CreateProgressNotification(StringTable.ape(-666980660));
                notificationCenter.Show(progressCard);

                var id = progressCard.Id;

                // Only progress events whose origin is AutoStartup update this card.
                // ReportModelDownloads creates no card for that origin, so each download drives
                // exactly one card.
                EventHandler<ModelDownloadEventArgs> onProgress = (_, ea) =>
                {
                    if (ea.Origin == DownloadOrigin.AutoStartup) UpdateProgressNotification(progressCard, ea);
                };

                // Subscribed before the task starts so early progress events are not missed, and
                // removed in the finally block whether the download succeeds or fails.
                WhisperModelProvider.DownloadProgress += onProgress;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await WhisperModelProvider.EnsureModelAsync(
                            GgmlModelType.Base, model_directory,
                            status => DiagnosticLog.LogFormat("App.Model: {msg}", status),
                            CancellationToken.None,
                            DownloadOrigin.AutoStartup);

                        // The progress card is hidden by the id captured before the task, and a
                        // completed card takes its place.
                        notificationCenter.Hide(id);
                        notificationCenter.Show(CreateCompletedNotification(StringTable.ape(-666980660)));

                        ShowSetupRecommendation();
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.LogWarning("App.Model: Startup download failed. {message}", ex.Message);

                        // The error card offers a retry, unlike the error cards from
                        // ReportModelDownloads, which pass no retry action.
                        notificationCenter.Hide(id);
                        // The error card's action calls StartModelDownload again with
                        // isRetry set to true.
                        notificationCenter.Show(CreateErrorNotification(ex, RetryModelDownload));
                    }
                    finally
                    {
                        WhisperModelProvider.DownloadProgress -= onProgress;
                    }
                });
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("App.Model: Startup download init failed. {message}", ex.Message);
            }
        }

        /// <summary>
        /// The model argument is used only inside the title text; the card starts at zero progress.
        /// </summary>
        private static InAppAdvancedNotification CreateProgressNotification(string model)
        {
            return new InAppAdvancedNotification()
            {
                Severity = NotificationLevel.Progress,
                Title = $"汎用言語認識モデル({model})の更新",
                Text = "バックグラウンドでモデルを取得しています ...",
                Progress = 0
            };
        }

        /// <summary>
        /// Percent drives the bar, and bytes are shown in MB. Example: BytesRead 52,428,800,
        /// TotalBytes 148,000,000 and Percent 35 give progress 35, the label "35 %" and the text "(
        /// 50.00 / 141.14 MB )".
        /// </summary>
        private static void UpdateProgressNotification(InAppAdvancedNotification notification, ModelDownloadEventArgs args)
        {
            // An unknown percent shows as an empty bar instead of leaving the last value.
            notification.Progress = args.Percent ?? 0;

            // The percent label is cleared unless both the total and the percent are known.
            notification.ProgressText = (args.TotalBytes > 0 && args.Percent != null)
                ? (args.Percent.ToString() + " %")
                : null;

            // With no total, or a total of zero, the text falls back to the bytes read alone, for
            // example "( 12.50 MB )".
            notification.Text = (args.TotalBytes > 0)
                ? $"バックグラウンドでモデルを取得しています ... ( {(args.BytesRead / MB):F2} / {(args.TotalBytes.Value / MB):F2} MB )"
                : $"バックグラウンドでモデルを取得しています ... ( {(args.BytesRead / MB):F2} MB )";
        }

        private static InAppAdvancedNotification CreateCompletedNotification(string model)
        {
            return new InAppAdvancedNotification()
            {
                Severity = NotificationLevel.Success,
                Title = "モデルの更新完了",
                Text = $"汎用言語認識モデル({model}) のダウンロードが完了しました。",
                AutoHideSeconds = 8
            };
        }

        /// <summary>
        /// A ModelFileException shows its own message with trailing periods replaced by a Japanese
        /// full stop, so "File is corrupt." becomes "File is corrupt。"; any other error shows a
        /// generic connection message. A null retry leaves both the button text and the action
        /// unset.
        /// </summary>
        private static InAppAdvancedNotification CreateErrorNotification(Exception exception, Action retry)
        {
            return new InAppAdvancedNotification()
            {
                Severity = NotificationLevel.Error,
                Title = "モデルの更新失敗",
                Text = exception is ModelFileException
                    ? exception.Message.TrimEnd('.') + "。"
                    : "汎用言語認識モデルのダウンロード中にエラーが発生しました。インターネットの接続を確認してください。",
                ActionText = (retry != null) ? "再実行" : null,
                OnAction = retry,
            };
        }

        /// <summary>
        /// Called from startup, from the end of the startup download and from HasRecordings
        /// changes, possibly off the UI thread. Every condition must hold before the card is shown,
        /// and each failed check returns quietly.
        /// </summary>
        private void ShowSetupRecommendation()
        {
            try
            {
                // Calls from background threads are re-queued on the dispatcher, so the checks and
                // the card run on the UI thread; if Current is null, the method continues on the
                // calling thread.
                if (Current != null && !Current.Dispatcher.CheckAccess())
                {
                    Current.Dispatcher.BeginInvoke(new Action(ShowSetupRecommendation));
                    return;
                }
                // In the activation-monitoring mode, which also runs without a splash, no card is
                // offered.
                if (bootstrapper.IsMonitoringActivation()) return;

                // A card already on screen blocks a duplicate.
                if (setupCardId.HasValue) return;
                // Before the main window's view model is reachable this returns false, and
                // HookMainViewModel calls again once the window exists.
                if (!HasAnyRecordings()) return;
                var settings = TranscriptionSettings.Load();
                // Both flags are persisted, so after setup is done or the card is dismissed, the
                // card does not return on later launches.
                if (settings.SetupDone || settings.SetupCardDismissed) return;

                var options = new TranscriptionOptions();
                if (!WhisperModels.AnyModelDownloaded(options.ModelDirectory)) return;

                var notificationCenter = bootstrapper.GetNotificationCenter();

                var card = new InAppAdvancedNotification()
                {
                    Severity = NotificationLevel.Info,
                    Title = "字幕の機能が追加されました",
                    Text = "過去の録音はそのままで、新しく録る音声に字幕が付けられるようになりました。" +
                           "録音後すぐに文字起こしが始まり、第三者に通知音を出さずに録音する機能や、文字起こし活用の方法を1枚に案内しています。",
                    ActionText = "案内を見る",
                    ActionIsPrimary = true,
                    OnAction = () => OpenSetupFromCard(notificationCenter),
                    OnHide = OnSetupCardHidden,
                };
                notificationCenter.Show(card);
                // The id is stored after Show so that HideSetupCard and the duplicate check can
                // find the card.
                setupCardId = card.Id;
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("App.Recommendation: Check 2026 setup error. {message}", ex.Message);
            }
        }

        /// <summary>
        /// The field is read and cleared before Hide, so it is null afterwards whether or not a
        /// card was recorded; Hide runs only when there was an id.
        /// </summary>
        private void HideSetupCard(INotificationCenter notificationCenter)
        {
            var id = setupCardId;
            setupCardId = default;
            if (id != null) notificationCenter.Hide(id.Value);
        }

        /// <summary>
        /// Returns null when the main window is missing, is not a MainWindow, or has no player
        /// view.
        /// </summary>
        private EvtaTec.RecorderPlayer.ViewModels.MainViewModel GetMainViewModel()
        {
            return (Current?.MainWindow as MainWindow)?.PlayerView?.ViewModel;
        }

        private bool HasAnyRecordings()
        {
            // Comparing with true turns a missing view model into false.
            return GetMainViewModel()?.HasRecordings == true;
        }

        /// <summary>
        /// Watches HasRecordings so that the first recording can bring up the setup card, then
        /// checks once immediately.
        /// </summary>
        private void HookMainViewModel()
        {
            try
            {
                var vm = GetMainViewModel();
                // If the view model is not available here, no handler is attached and only the
                // other triggers can show the card.
                if (vm == null) return;
                vm.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(EvtaTec.RecorderPlayer.ViewModels.MainViewModel.HasRecordings))
                        try { ShowSetupRecommendation(); }
                        catch (Exception ex) { DiagnosticLog.LogWarning("App.Recommendation: HasRecordings trigger error. {message}", ex.Message); }
                };
                ShowSetupRecommendation();
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("App.Recommendation: Hook HasRecordings error. {message}", ex.Message);
            }
        }

        private void HookSetupChanged()
        {
            try
            {
                var notificationCenter = bootstrapper.GetNotificationCenter();
                // SetupChanged is static; the notification center captured here is reused by every
                // later raise.
                TranscriptionSetupWindow.SetupChanged += (sender, e) =>
                {
                    HideSetupCard(notificationCenter);
                };
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("App.Recommendation: Hook setup change error. {message}", ex.Message);
            }
        }

        /// <summary>
        /// Shows a progress card, then a completed or error card, for every model download not
        /// started at launch. Cards are tracked by model file name, case-insensitively, in a
        /// concurrent dictionary that the handlers share without a lock.
        /// </summary>
        private void ReportModelDownloads()
        {
            try
            {
                var notificationCenter = bootstrapper.GetNotificationCenter();
                var notifications = new ConcurrentDictionary<string, InAppAdvancedNotification>(StringComparer.OrdinalIgnoreCase);
                // The startup download posts its own cards (StartModelDownload), so it is left out
                // here: one progress and one result card for each download.
                WhisperModelProvider.DownloadStarted += (sender, e) =>
                {
                    if (e.Origin == DownloadOrigin.AutoStartup) return;
                    var notification = CreateProgressNotification(e.ModelFileName);
                    notifications[e.ModelFileName] = notification;
                    notificationCenter.Show(notification);
                };
                // This handler does not check the origin; AutoStartup downloads never get an
                // entry, so TryGetValue skips them.
                WhisperModelProvider.DownloadProgress += (sender, e) =>
                {
                    if (notifications.TryGetValue(e.ModelFileName, out var notification))
                    {
                        UpdateProgressNotification(notification, e);
                    }
                };
                // The progress card is hidden only if one was tracked, but the completed card is
                // shown in either case.
                WhisperModelProvider.DownloadCompleted += (sender, e) =>
                {
                    if (e.Origin == DownloadOrigin.AutoStartup) return;
                    if (notifications.TryRemove(e.ModelFileName, out var notification))
                    {
                        notificationCenter.Hide(notification.Id);
                    }
                    notificationCenter.Show(CreateCompletedNotification(e.ModelFileName));
                };
                WhisperModelProvider.DownloadFailed += (sender, e) =>
                {
                    if (e.Origin == DownloadOrigin.AutoStartup) return;
                    if (notifications.TryRemove(e.ModelFileName, out var notification))
                    {
                        notificationCenter.Hide(notification.Id);
                    }
                    // A null retry gives this error card no action button.
                    notificationCenter.Show(CreateErrorNotification(e.Error, null));
                };
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("App.Model: Startup download report error. {message}", ex.Message);
            }
        }

        /// <summary>
        /// The exception handlers come first, so failures in the single-instance check and in
        /// startup are logged.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            RegisterExceptionHandlers();

            // A second instance returns here, before logging, icons and base.OnStartup;
            // EnsureSingleInstance has already called Shutdown.
            if (!EnsureSingleInstance())
            {
                return;
            }

            InitializeLogging();

            bootstrapper.InitializeState();

            SplashWindow splashWindow = null;
            // The splash is skipped in activation-monitoring mode; later calls use splashWindow?.
            // so a null splash is harmless.
            if (!bootstrapper.IsMonitoringActivation())
            {
                splashWindow = new SplashWindow();
                splashWindow.DisplayWindow();
                splashWindow.SetProgress(15);
            }

            string assetsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
            // All three tray icons are loaded at the system's small icon size so they swap without
            // resizing.
            var smallIconSize = System.Windows.Forms.SystemInformation.SmallIconSize;
            idleIcon = new Icon(Path.Combine(assetsFolder, "zt.ico"), smallIconSize);
            microphoneIcon = new Icon(Path.Combine(assetsFolder, "zt_usingmic_transparent.ico"), smallIconSize);
            loopbackIcon = new Icon(Path.Combine(assetsFolder, "zt_usingloopback_transparent.ico"), smallIconSize);
            notifyIcon.Icon = idleIcon;
            notifyIcon.Text = "Zoom Transcriber Recorder/Player";
            notifyIcon.Click += OnTrayIconClick;
            base.OnStartup(e);
            // InitializeAsync is async void and is not awaited, so OnStartup returns while startup
            // goes on.
            InitializeAsync(splashWindow);
        }

        /// <summary>
        /// An exception is logged, closes the splash and is rethrown. Because the method is async
        /// void, the rethrow is raised on the dispatcher's context and reaches the
        /// DispatcherUnhandledException handler.
        /// </summary>
        private async void InitializeAsync(SplashWindow splashWindow)
        {
            try
            {
                // Everything after this depends on the bootstrapper's startup, including the
                // notification center and the container.
                await bootstrapper.RunStartupAsync(progress => splashWindow?.SetProgress(progress));

                CheckForUpdates();

                // Start is called before ResumeAtLaunch.
                PendingModelDownloads.Start(line => DiagnosticLog.LogWarning(line));
                PendingModelDownloads.ResumeAtLaunch();

                // StartModelDownload runs before ReportModelDownloads subscribes; its events have
                // the AutoStartup origin, which ReportModelDownloads ignores anyway.
                StartModelDownload(false);
                ReportModelDownloads();
                HookSetupChanged();
                ShowSetupRecommendation();

                // The main window appears only after the download and recommendation hooks are in
                // place.
                bootstrapper.ShowMainWindow(progress => splashWindow?.SetProgress(progress));

                // This runs after ShowMainWindow so that GetMainViewModel can reach the view
                // model.
                HookMainViewModel();

                splashWindow?.SetProgress(100);
                splashWindow?.BeginFadeOut();

                bootstrapper.GetContainer().Resolve<IRecordingLibrary>().Start();

                // Each settings value sets the tray icon's visibility, hiding it when
                // TrayIconHidden is true.
                bootstrapper.GetContainer().Resolve<IValueObservable>()
                    .Subscribe(Observer.Create<AppSettings>(settings =>
                    {
                        if (settings.TrayIconHidden)
                        {
                            notifyIcon.Visible = false;
                            return;
                        }
                        notifyIcon.Visible = true;
                    }));

                // トレイアイコン: 録音ソースを UI と同じ規範で読む (idle/残留=素、mic=赤、他音源に触れている=緑)。
                bootstrapper.GetContainer().Resolve<IObservableState>()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(Observer.Create<SelectionState>(selection =>
                    {
                        // Example: a selected track that is not paused with the microphone muted
                        // gives Loopback; a paused track or no track state gives Idle.
                        var state = TrayIconState.Idle;
                        // The tray icon follows one rule. A selected track that is not paused shows
                        // loopback while the microphone is muted and microphone otherwise. Anything
                        // else shows idle.
                        if (selection.Selected.HasValue && selection.Selected.Value.state.HasValue)
                        {
                            var track = selection.Selected.Value.state.Value;
                            if (!track.IsPaused)
                            {
                                state = track.IsMicMuted ? TrayIconState.Loopback : TrayIconState.Microphone;
                            }
                        }

                        // The icon and text are replaced only when the state changes.
                        if (state == trayIconState)
                        {
                            return;
                        }
                        trayIconState = state;

                        // Each case sets both the icon and the tooltip text, and the default case
                        // restores the idle pair used at startup.
                        switch (state)
                        {
                            case TrayIconState.Microphone:
                                notifyIcon.Icon = microphoneIcon;
                                notifyIcon.Text = StringTable.ape(-666983948);
                                return;
                            case TrayIconState.Loopback:
                                notifyIcon.Icon = loopbackIcon;
                                notifyIcon.Text = StringTable.ape(-666984403);
                                return;
                            default:
                                notifyIcon.Icon = idleIcon;
                                notifyIcon.Text = "Zoom Transcriber Recorder/Player";
                                return;
                        }
                    }));
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("App.Init: {ex}", ex);
                splashWindow?.Close();
                throw;
            }
        }

        /// <summary>
        /// The log lives under the roaming application data folder; its header records the assembly
        /// version, process bitness and OS version.
        /// </summary>
        private static void InitializeLogging()
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DesktopCallRecorder", "logs", "App.log");

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            DiagnosticLog.Start(path, string.Format(StringTable.ape(-666983414),
                version, Environment.Is64BitProcess ? "yes" : "no", Environment.OSVersion));

            if (DiagnosticLog.GetCurrentMessage() != null)
            {
                DiagnosticLog.LogError(StringTable.ape(-666983332));
            }
        }

        /// <summary>
        /// Three handlers cover the UI thread, all threads, and faulted tasks that nobody observed.
        /// </summary>
        private void RegisterExceptionHandlers()
        {
            DispatcherUnhandledException += (sender, e) =>
            {
                LogUnhandledException(e.Exception.Message, e.Exception, false);
                MessageBox.Show(Current.MainWindow,
                    "An unhandled exception occurred in the application.\n" +
                    "Please check the log file for more information.\n\n" +
                    $"Exception: {e.Exception.GetType().Name}\n" +
                    $"Message: {e.Exception.Message}",
                    "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled stops WPF from terminating the app after the
                // message box, so the log stays open.
                e.Handled = true;
            };

            // This event can log but cannot stop termination. The log is stopped here, and the
            // empty catch also absorbs a non-Exception object that would fail the cast.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                try
                {
                    Exception exceptionObject = (Exception)e.ExceptionObject;
                    LogUnhandledException(exceptionObject.Message, exceptionObject, e.IsTerminating);
                    DiagnosticLog.Stop();
                }
                catch { }
            };

            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                LogUnhandledException(e.Exception.Message, e.Exception, false);
                // SetObserved stops the unobserved task exception from being escalated by the
                // runtime, so the app and its log go on.
                e.SetObserved();
            };
        }

        /// <summary>
        /// Logging failures are swallowed, so an exception handler never throws from its own
        /// logging; a null exception is written as "{null}".
        /// </summary>
        private static void LogUnhandledException(string message, Exception ex, bool isTerminating)
        {
            try
            {
                DiagnosticLog.LogWarning("UnhandledException: {message} {isTerminating} {exception}",
                    message, isTerminating ? "Terminated" : string.Empty, ex?.ToString() ?? "{null}");
            }
            catch { }
        }

        /// <summary>
        /// The log is stopped before the base handler runs.
        /// </summary>
        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            DiagnosticLog.Stop();

            base.OnSessionEnding(e);
        }

        /// <summary>
        /// The exit code is logged before the log is stopped. Icon disposal failures are ignored,
        /// and the bootstrapper is disposed last, after base.OnExit.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            DiagnosticLog.LogFormat("App.Exit: Exit application. {code}", e.ApplicationExitCode);
            DiagnosticLog.Stop();

            try
            {
                // Disposing the NotifyIcon removes it from the notification area.
                notifyIcon.Dispose();
                idleIcon?.Dispose();
                microphoneIcon?.Dispose();
                loopbackIcon?.Dispose();
            }
            catch { }

            base.OnExit(e);

            bootstrapper.Dispose(); // Autofac lifetime
        }

        private void OnTrayIconClick(object sender, EventArgs e)
        {
            (MainWindow as MainWindow)?.ActivateOrRestore();
        }

        /// <summary>
        /// The first process creates and owns the named mutex and starts listening on the named
        /// auto-reset event. A later process finds the mutex, signals the event so the first
        /// instance shows its window, and shuts itself down.
        /// </summary>
        private bool EnsureSingleInstance()
        {
            bool createdNew;
            instanceMutex = new Mutex(true, "DesktopCallRecorderBjdqKt8dF03hFqOcDgNNQ", out createdNew);
            activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "DesktopCallRecorderGAj4QMBkI0S_AHBoaVNGog");
            GC.KeepAlive(instanceMutex);
            // createdNew is true only for the process whose constructor created the mutex.
            if (createdNew)
            {
                new Thread(ListenForActivation) { IsBackground = true }.Start();
                return true;
            }
            // Set wakes the first instance's listener once, because an auto-reset event releases a
            // single wait per signal.
            activationEvent.Set();
            Shutdown();
            return false;
        }

        /// <summary>
        /// Loads app.xaml into this instance once; later calls return at once because of
        /// contentLoaded.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (contentLoaded)
            {
                return;
            }
            contentLoaded = true;
            Uri resourceLocator = new Uri("/DesktopCallRecorder;component/app.xaml", UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        /// <summary>
        /// The entry point builds the application, which starts the daily update timer in its
        /// constructor, loads the XAML and runs the dispatcher loop.
        /// </summary>
        [STAThread]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            TrayApplication app = new TrayApplication();
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Raised when the setup card is hidden. The id is cleared first, so a failure to save
        /// still lets a later check run; with the dismissal saved, ShowSetupRecommendation never
        /// shows the card again.
        /// </summary>
        private void OnSetupCardHidden()
        {
            setupCardId = null;
            try
            {
                var settings = TranscriptionSettings.Load();
                settings.SetupCardDismissed = true;
                settings.Save();
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("App.Recommendation: Save dismissed error. {message}", ex.Message);
            }
        }

        /// <summary>
        /// Runs on a background thread, so it does not keep the process alive. Each signal from a
        /// later launch posts ActivateOrRestore to the UI dispatcher, and the loop goes back to
        /// waiting.
        /// </summary>
        private void ListenForActivation()
        {
            while (this.activationEvent.WaitOne())
            {
                Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    (System.Windows.Application.Current.MainWindow as MainWindow)?.ActivateOrRestore();
                }));
            }
        }

        /// <summary>
        /// Idle is the default value, which the first comparison against trayIconState relies on.
        /// </summary>
        private enum TrayIconState
        {
            Idle,
            Microphone,
            Loopback
        }
    }
}
