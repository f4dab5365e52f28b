using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using App.Views;
using Autofac;
using EvtaTec.RxUiWpf.ActivationPro;
using EvtaTec.RxUiWpf.Models;
using EvtaTec.RxUiWpf.Services;
using EvtaTec.RxUiWpf.ViewModels;
using Microsoft.EntityFrameworkCore;
using Recorder.Toaster;
using Splat;

/// <summary>
/// Builds the program: one shared instance of every service and view model in the Autofac
/// container, the same instances in Splat's locator where the views look them up, the window
/// requests' handlers, and the services started in order behind the splash.
/// </summary>
public sealed class AppBootstrapper : IDisposable
{
    /// <summary>The types the views and the main window look up through Splat.</summary>
    private static readonly Type[] LocatorTypes =
    {
        typeof(IObservableState), typeof(IValueObservable), typeof(INotificationCenter),
        typeof(RenewAlertViewModel), typeof(FairUsageViewModel), typeof(MenuViewModel),
        typeof(ManualRecordingControlsViewModel), typeof(CurrentRecordingViewModel), typeof(FolderAccessViewModel),
        typeof(NotificationsListViewModel), typeof(RecordingsListViewModel), typeof(LicenseViewModel),
    };

    private IContainer container;

    /// <summary>Builds the container and the locator; touches no window and no device.</summary>
    public void InitializeState()
    {
        var builder = new ContainerBuilder();
        builder.RegisterType<RecorderSettingsService>().AsSelf().As<IValueObservable>().SingleInstance();
        builder.RegisterType<NotificationCenter>().As<INotificationCenter>().SingleInstance();
        builder.RegisterType<RefreshNotifier>().AsSelf().As<IObservableState>().SingleInstance();
        builder.Register(_ => RecordingDatabase.EnsureCreated()).As<DbContextOptions<NotificationDbContext>>().SingleInstance();
        // The service stores the answers the monitor reads: one cache for both.
        builder.RegisterType<RangeCacheStore>().As<ActivationCache>().SingleInstance();
        builder.RegisterType<ActivationKeyStore>().As<KeyStore>().SingleInstance();
        builder.RegisterType<ActivationStateFile>().As<ActivationFileStore>().SingleInstance();
        builder.RegisterType<MachineIdentity>().As<DeviceIdentityProvider>().SingleInstance();
        builder.RegisterType<ActivationService>().AsSelf().As<ActivationClient>().SingleInstance();
        builder.RegisterType<ActivationMonitor>().AsSelf().As<ActivationSource>().SingleInstance();
        // The recording state follows the fair usage's readings: a recording starts while some are left.
        builder.RegisterType<FairUsageMonitor>().AsSelf().As<IFairUsageCalculator>().SingleInstance()
            .OnActivated(e => e.Instance.Subscribe(e.Context.Resolve<RefreshNotifier>()));
        builder.RegisterType<RecordingLibrary>().As<IRecordingLibrary>().SingleInstance();
        builder.RegisterType<AudioDeviceMonitor>().As<AudioDeviceSource>().SingleInstance();
        builder.RegisterType<CallRecorder>().SingleInstance();
        builder.RegisterType<CurrentVersion>().As<IActivatable>().SingleInstance();
        builder.RegisterType<GlobalHotKey>().As<IHotKeySource>().SingleInstance();

        builder.RegisterType<MainViewModel>().SingleInstance();
        builder.RegisterType<RenewAlertViewModel>().SingleInstance();
        builder.RegisterType<FairUsageViewModel>().SingleInstance();
        builder.RegisterType<MenuViewModel>().SingleInstance();
        builder.RegisterType<ManualRecordingControlsViewModel>().SingleInstance();
        builder.RegisterType<CurrentRecordingViewModel>().SingleInstance();
        builder.RegisterType<FolderAccessViewModel>().SingleInstance();
        builder.RegisterType<NotificationsListViewModel>().SingleInstance();
        builder.RegisterType<RecordingsListViewModel>().SingleInstance();
        builder.RegisterType<LicenseViewModel>().SingleInstance();
        builder.RegisterType<SettingsViewModel>();
        builder.RegisterType<BugReportViewModel>();

        var locatorTypes = LocatorTypes.ToList();
        // Without WPF (the tests on Linux) the windows' types can't even load.
        if (Type.GetType("System.Windows.Window, PresentationFramework", throwOnError: false) != null)
            RegisterWindows(builder, locatorTypes);
        container = builder.Build();

        // Splat.Autofac is not served: each type the views look up resolves from the container.
        foreach (Type type in locatorTypes)
        {
            Type service = type;
            Locator.CurrentMutable.Register(() => container.Resolve(service), service);
        }
        ReactiveUI.Wpf.Registrations.Initialize();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterWindows(ContainerBuilder builder, System.Collections.Generic.List<Type> locatorTypes)
    {
        builder.RegisterType<MainWindow>().SingleInstance();
        builder.RegisterType<LicenseWindow>();
        builder.RegisterType<SettingsWindow>();
        builder.RegisterType<BugReportWindow>();
        locatorTypes.AddRange(new[] { typeof(LicenseWindow), typeof(SettingsWindow), typeof(BugReportWindow) });
    }

    /// <summary>
    /// The program was started to show the licence window (its command-line switch): no splash and
    /// no setup card then.
    /// </summary>
    public bool IsMonitoringActivation()
    {
        return Environment.GetCommandLineArgs().Contains(StringTable.Get(-666992490));
    }

    /// <summary>Makes sure the database exists and starts the services, reporting 15 to 90.</summary>
    public async Task RunStartupAsync(Action<double> progress)
    {
        await Task.Run(() => container.Resolve<DbContextOptions<NotificationDbContext>>());
        progress(30);
        await Task.Run(() => container.Resolve<ActivationMonitor>());
        progress(50);
        await Task.Run(() => container.Resolve<FairUsageMonitor>());
        progress(65);
        var recorder = container.Resolve<CallRecorder>();
        RegisterWindowRequests();
        try
        {
            ToasterMethods.Initialize(
                () => OnUi(() => recorder.Stop()),
                path => OnUi(() => WindowService.DeleteRecording.Handle(path)),
                path => OnUi(() => WindowService.OpenRecording.Handle(path)));
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning("Startup: toasts unavailable. {message}", ex.Message);
        }
        progress(90);
    }

    /// <summary>Shows the main window as the application's main window.</summary>
    public void ShowMainWindow(Action<double> progress)
    {
        var window = container.Resolve<MainWindow>();
        // The splash was the first window, so WPF took it for the main window.
        Application.Current.MainWindow = window;
        window.Show();
        progress(95);
    }

    /// <summary>The notification centre.</summary>
    public INotificationCenter GetNotificationCenter() => container.Resolve<INotificationCenter>();

    public IContainer GetContainer() => container;

    public void Dispose() => container?.Dispose();

    private void RegisterWindowRequests()
    {
        WindowService.OpenSettings.Register(() => ShowOwned(container.Resolve<SettingsWindow>()));
        WindowService.OpenLicense.Register(() => ShowOwned(container.Resolve<LicenseWindow>()));
        WindowService.OpenBug.Register(() => ShowOwned(container.Resolve<BugReportWindow>()));
        WindowService.OpenLink.Register(ProcessLauncher.OpenUrl);
        WindowService.OpenRecording.Register(path =>
        {
            var main = Application.Current.MainWindow as MainWindow;
            var player = main?.PlayerView?.ViewModel;
            if (player == null) return;
            main.ActivateOrRestore();
            player.Rescan(path);
            if (string.Equals(player.Selected?.Path, path, StringComparison.OrdinalIgnoreCase) && !player.IsPlaying)
                player.PlayPauseCommand.Execute(player.Selected);
        });
        WindowService.DeleteRecording.Register(path =>
        {
            var player = (Application.Current.MainWindow as MainWindow)?.PlayerView?.ViewModel;
            var row = player?.Recordings.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
            if (row != null) player.DeleteCommand.Execute(row);
        });
    }

    private static void ShowOwned(Window window)
    {
        window.Owner = Application.Current.MainWindow;
        window.Show();
    }

    /// <summary>Toast buttons arrive on a worker thread; windows live on the UI thread.</summary>
    private static void OnUi(Action action)
    {
        Application.Current?.Dispatcher.BeginInvoke(action);
    }
}
