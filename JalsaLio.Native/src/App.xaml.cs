/*
 * Boots a WPF desktop application as a single instance. It builds the dependency-injection
 * container, installs three global exception handlers that log and record failures, and then tries
 * to take a named mutex. A process that loses the mutex signals a named wakeup event and exits.
 * The owner shows a splash window, listens in the background for that event, resolves the server
 * and main window, then fades the main window in over the splash. Fields shared between startup
 * and OnExit decide what OnExit releases and records.
 */
using System.Windows;
using JalsaLio.Native.Infrastructure;
using JalsaLio.Native.Services;
using JalsaLio.Native.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace JalsaLio.Native;

public partial class App : Application
{
    /// <summary>
    /// Session-local name shared by every launch in the same logon session; whichever process
    /// creates it first is the running instance.
    /// </summary>
    internal const string SingleInstanceMutexName = @"Local\DorvaLio.JalsaLioDesktop.App";

    private System.Threading.Mutex? _singleInstanceMutex;
    private ServiceProvider? _serviceProvider;
    private IAppRecoveryService? _recovery;
    /// <summary>
    /// Set only after MarkApplicationStarted, so a losing second instance or a suppressed start
    /// never records a clean exit in OnExit.
    /// </summary>
    private bool _recoveryStarted;
    /// <summary>
    /// True when the fatal handler got a true result from ScheduleRestartAfterFatalFailure; OnExit
    /// then skips MarkCleanExit.
    /// </summary>
    private bool _fatalRecoveryScheduled;
    /// <summary>
    /// True only for the process that created the mutex, because ReleaseMutex throws when called by
    /// a thread that does not own it.
    /// </summary>
    private bool _ownsSingleInstance;
    private System.Threading.EventWaitHandle? _wakeupEvent;
    private readonly bool _suppressStartup;

    public App()
    {
    }

    /// <summary>
    /// Passing true makes OnStartup run only the base startup, so no container, handlers, mutex or
    /// windows are created.
    /// </summary>
    internal App(bool suppressStartup)
    {
        _suppressStartup = suppressStartup;
    }

    internal bool SuppressShutdownForTests => _suppressStartup;

    protected override async void OnStartup(StartupEventArgs e)
    {
        if (_suppressStartup)
        {
            base.OnStartup(e);
            return;
        }

        var services = new ServiceCollection();
        services.AddJalsaLioDesktop();
        _serviceProvider = services.BuildServiceProvider();
        _recovery = _serviceProvider.GetRequiredService<IAppRecoveryService>();
        _recovery.WaitForPreviousInstanceExit(e.Args);
        // These handlers are registered before the single-instance check, so failures in a losing
        // second instance are logged too.
        DispatcherUnhandledException += (_, args) =>
        {
            _recovery?.RecordHandledFailure(args.Exception, "Window operation interrupted");
            WriteCrashLog(args.Exception, "Window operation interrupted");
            // Marking the exception handled keeps the dispatcher running instead of ending the
            // process. The notice is shown only once the real main window exists, not while the
            // splash is up, and any failure while showing it is swallowed so the handler itself
            // never throws.
            args.Handled = true;
            try
            {
                if (MainWindow is MainWindow window)
                {
                    window.ShowRecoveryNotice("JalsaLio recovered from an unexpected issue and is ready to continue.");
                }
            }
            catch
            {
            }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            WriteCrashLog(args.ExceptionObject as Exception, "Application interrupted");
            // A null recovery service yields null, which compares unequal to true, so the flag
            // stays false.
            _fatalRecoveryScheduled = _recovery?.ScheduleRestartAfterFatalFailure(
                args.ExceptionObject as Exception,
                "Application interrupted") == true;
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteCrashLog(args.Exception, "Background operation interrupted");
            _recovery?.RecordHandledFailure(args.Exception, "Background operation interrupted");
            // Marking the exception observed stops it from being treated as unobserved after this
            // handler returns.
            args.SetObserved();
        };
        base.OnStartup(e);

        if (!TryAcquireSingleInstance())
        {
            try
            {
                // The running instance creates this event only after it has shown its splash, so a
                // second launch that arrives earlier cannot open it and falls into the silent
                // catch.
                using var wakeup = System.Threading.EventWaitHandle.OpenExisting(@"Local\DorvaLio.JalsaLioDesktop.App.Wakeup");
                wakeup.Set();
            }
            catch
            {
                // Silent background starts must not steal focus. If the
                // existing handle cannot be opened, fail quietly rather than
                // revealing a full window.
            }

            // With no window open this ends the process; OnExit skips both MarkCleanExit and
            // ReleaseMutex because neither flag is set here.
            Shutdown();
            return;
        }

        var recoveryStart = _recovery.MarkApplicationStarted(e.Args);
        _recoveryStarted = true;

        SplashWindow? splash = null;
        try
        {
            var settingsService = _serviceProvider.GetRequiredService<ISettingsService>();
            var appInfoService = _serviceProvider.GetRequiredService<IAppInfoService>();
            splash = new SplashWindow(settingsService.Current.IsDarkMode, appInfoService.Current.VersionText);
            MainWindow = splash;
            splash.Show();

            // Auto-reset, so each Set from a second launch releases exactly one wait and the event
            // rearms itself.
            _wakeupEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\DorvaLio.JalsaLioDesktop.App.Wakeup");
            // Listen on a background thread since MainWindow doesn't exist yet
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        if (_wakeupEvent.WaitOne())
                        {
                            // The wait happens off the UI thread, so window changes are marshalled
                            // back to the dispatcher. The real main window restores itself; the
                            // splash is only un-minimized, shown and activated.
                            this.Dispatcher.Invoke(() =>
                            {
                                if (this.MainWindow is MainWindow mainWin)
                                {
                                    mainWin.RestoreFromExternalWakeup();
                                }
                                else if (this.MainWindow is not null)
                                {
                                    if (this.MainWindow.WindowState == WindowState.Minimized)
                                    {
                                        this.MainWindow.WindowState = WindowState.Normal;
                                    }
                                    this.MainWindow.Show();
                                    this.MainWindow.Activate();
                                }
                            });
                        }
                    }
                    catch
                    {
                        // The loop ends when the wait or the invoke throws, for example once
                        // OnExit has disposed the event.
                        break;
                    }
                }
            });
            // Yielding at Loaded priority lets the dispatcher finish higher-priority layout and
            // rendering, so the splash paints before the slower work starts.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            splash.SetLoadingStatus("Loading...", 0.35);
            // JalsaLioServer is resolved on a pool thread to keep the splash responsive. MainWindow
            // below is resolved on the UI thread, because WPF windows must be created there.
            await Task.Run(() => _serviceProvider.GetRequiredService<JalsaLioServer>());
            splash.SetLoadingStatus("Preparing workspace...", 0.72);
            var main = _serviceProvider.GetRequiredService<MainWindow>();
            splash.SetLoadingStatus("Ready", 1);
            await splash.WaitForMinimumRevealAsync();

            MainWindow = main;
            var animateReveal = SystemParameters.ClientAreaAnimation;
            if (animateReveal)
            {
                // Opacity is zeroed before Show so the window never flashes at full strength
                // before the 160 ms ease-out fade raises it to 1.
                main.Opacity = 0;
            }

            main.Show();
            if (animateReveal)
            {
                main.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                    0,
                    1,
                    System.TimeSpan.FromMilliseconds(160))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                });
            }

            main.Activate();
            await splash.CrossfadeOutAsync();
            if (recoveryStart.RecoveredFromUnexpectedExit)
            {
                main.ShowRecoveryNotice(recoveryStart.Message);
            }
        }
        catch (Exception ex)
        {
            try
            {
                // Closing is guarded so an error here cannot hide the original startup failure,
                // which is then logged, shown and ends the process with exit code 1.
                splash?.Close();
            }
            catch
            {
            }

            WriteCrashLog(ex, "Startup failure");
            MessageBox.Show(ex.Message, "JalsaLio Startup Error");
            Shutdown(1);
        }
    }

    /// <summary>
    /// Appends a local-time stamp, the context and the exception text to crash.log under the
    /// roaming application-data folder. CreateDirectory does nothing when the folder already
    /// exists, a null exception prints as empty, and every I/O error is swallowed so callers inside
    /// exception handlers never throw.
    /// </summary>
    private static void WriteCrashLog(Exception? exception, string context)
    {
        try
        {
            var root = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "JalsaLio Desktop");
            System.IO.Directory.CreateDirectory(root);
            var path = System.IO.Path.Combine(root, "crash.log");
            System.IO.File.AppendAllText(path,
                $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} | {context}\n{exception}\n\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called by .NET before the process exits. Flush any diagnostic state
    /// that a graceful shutdown would have flushed so the next launch can
    /// distinguish a user-initiated close from a silent hang/crash.
    /// Also release the single-instance mutex so a relaunch is never blocked.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // A clean exit is recorded only when tracking started and no fatal restart was scheduled.
        if (_recoveryStarted && !_fatalRecoveryScheduled)
        {
            _recovery?.MarkCleanExit();
        }

        if (_ownsSingleInstance)
        {
            _singleInstanceMutex?.ReleaseMutex();
        }

        // Disposing the wakeup event makes the listener's pending wait throw, which ends its loop.
        _wakeupEvent?.Dispose();
        _singleInstanceMutex?.Dispose();
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    private bool TryAcquireSingleInstance()
    {
        _singleInstanceMutex = new System.Threading.Mutex(true, SingleInstanceMutexName, out var createdNew);
        _ownsSingleInstance = createdNew;
        return createdNew;
    }
}
