/*
 * The setup window. It applies the installer theme (dark when the app's saved settings say so),
 * drives the stage backdrop and the orbital gauge from the engine's progress reports, and runs one
 * engine instance: in install mode it shows the preflight snapshot, the target and the options and
 * runs the install; in uninstall mode it removes the app and schedules the deferred delete of the
 * folder it runs from before it closes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using JalsaLio.Installer.Controls;

namespace JalsaLio.Installer;

public partial class InstallerWindow : Window
{
    private readonly InstallerEngine _engine = new();
    private readonly InstallerMode _mode;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set once the previous version was removed as its own step, so the install skips the cleanup.
    /// </summary>
    private bool _existingInstallRemoved;
    private bool _isBusy;
    private bool _isDone;
    /// <summary>
    /// False while the preflight snapshot of the chosen target says its drive is too small.
    /// </summary>
    private bool _targetHasSpace = true;

    public InstallerWindow(InstallerMode mode)
    {
        _mode = mode;
        InitializeComponent();
        var isDarkMode = ReadAppDarkMode();
        InstallerTheme.Apply(Application.Current.Resources, isDarkMode);
        Stage.SetTheme(isDarkMode);
        Gauge.IsDarkMode = isDarkMode;
        Stage.SetMode(InstallerStageMode.Configuring);
        AllUsersOption.Content = $"All users ({InstallerEngine.InstallDirectory})";
        CurrentUserOption.Content = $"Only me ({InstallerEngine.UserInstallDirectory})";

        if (_mode == InstallerMode.Uninstall)
        {
            Title = "Uninstall JalsaLio Desktop";
            TitleText.Text = "Uninstall JalsaLio Desktop";
            InstallPanel.Visibility = Visibility.Collapsed;
            PrimaryButton.Content = "Uninstall";
            SetStatus(0, "Ready to remove", "Removes the app, its shortcuts, its firewall rule and its linked devices. Your captures stay.");
        }
        else
        {
            SetStatus(0, "Ready to install", $"JalsaLio Desktop {InstallerEngine.DisplayVersion} by {InstallerEngine.PublisherName}");
            Loaded += async (_, _) => await RefreshPreflightAsync();
        }
    }

    private string SelectedTarget => CurrentUserOption.IsChecked == true
        ? InstallerEngine.UserInstallDirectory
        : InstallerEngine.InstallDirectory;

    /// <summary>
    /// The app keeps its theme in config.json under the roaming application-data folder; a missing
    /// or unreadable file means light.
    /// </summary>
    private static bool ReadAppDarkMode()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalsaLio Desktop", "config.json");
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("IsDarkMode", out var value) && value.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Registry and disk checks run off the UI thread.
    /// </summary>
    private async Task RefreshPreflightAsync()
    {
        var target = SelectedTarget;
        var snapshot = await Task.Run(() => InstallerEngine.GetPreflightSnapshot(target, InstallerEngine.FindExistingInstall()));
        SystemText.Text = $"{snapshot.OsText}, {snapshot.Architecture}";
        SpaceText.Text = snapshot.AvailableBytes > 0
            ? $"Needs {FormatBytes(snapshot.RequiredBytes)}; {FormatBytes(snapshot.AvailableBytes)} free on {snapshot.DriveRoot}"
            : $"Needs {FormatBytes(snapshot.RequiredBytes)}";
        if (!snapshot.HasEnoughSpace)
        {
            SpaceText.Text += ". Not enough free space.";
        }

        _targetHasSpace = snapshot.HasEnoughSpace;
        PrimaryButton.IsEnabled = !_isBusy && !_isDone && _targetHasSpace;

        RunningAppText.Visibility = snapshot.AppProcessRunning ? Visibility.Visible : Visibility.Collapsed;
        var existing = snapshot.ExistingInstall;
        ExistingInstallText.Text = existing is null ? "" : $"Installed already: {existing.DisplayPath}";
        ExistingInstallText.Visibility = existing is null ? Visibility.Collapsed : Visibility.Visible;
        RemoveExistingButton.Visibility = existing is null || _isDone ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Target_Checked(object sender, RoutedEventArgs e)
    {
        if (IsLoaded && !_isBusy)
        {
            await RefreshPreflightAsync();
        }
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_mode == InstallerMode.Uninstall)
        {
            await RunAsync(InstallerStageMode.Uninstalling, (progress, _) => _engine.UninstallAsync(progress, CancellationToken.None),
                "Removed", "JalsaLio Desktop was removed.");
            return;
        }

        var target = SelectedTarget;
        if (!InstallerEngine.IsSupportedTargetDirectory(target))
        {
            ShowError($"Setup cannot install into '{target}'.");
            return;
        }

        var options = new InstallOptions(
            target,
            DesktopShortcutOption.IsChecked == true,
            StartMenuShortcutOption.IsChecked == true,
            FirewallOption.IsChecked == true,
            LaunchOption.IsChecked == true);
        var installed = await RunAsync(InstallerStageMode.Installing,
            (progress, token) => _engine.InstallAsync(options, progress, token, cleanupExistingInstall: !_existingInstallRemoved),
            "Installed", "JalsaLio Desktop is ready.", cancellable: true);
        if (installed && options.LaunchAfterInstall)
        {
            try
            {
                InstallerEngine.LaunchInstalledApp(target);
            }
            catch (Exception ex)
            {
                DetailText.Text = $"Installed, but the app could not be started: {ex.Message}";
            }
        }
    }

    private async void RemoveExisting_Click(object sender, RoutedEventArgs e)
    {
        if (await RunAsync(InstallerStageMode.Uninstalling, _engine.RemoveExistingInstallAsync,
                "Previous version removed", "Setup can now install the new version.", finishes: false))
        {
            _existingInstallRemoved = true;
            await RefreshPreflightAsync();
        }
    }

    /// <summary>
    /// Runs one engine operation with the controls locked. The Progress is created here, on the UI
    /// thread, so its reports arrive on it. Returns true on success; a cancel or an error is shown
    /// and returns false.
    /// </summary>
    private async Task<bool> RunAsync(
        InstallerStageMode stageMode,
        Func<IProgress<InstallerProgress>, CancellationToken, Task> operation,
        string doneStep,
        string doneDetail,
        bool cancellable = false,
        bool finishes = true)
    {
        _cancellation = new CancellationTokenSource();
        SetBusy(true, cancellable);
        Gauge.IsError = false;
        Gauge.IsSpinning = true;
        Stage.SetMode(stageMode);
        var progress = new Progress<InstallerProgress>(report =>
        {
            SetStatus(report.Fraction, report.Step, report.Detail);
            // The engine stops checking the token once extraction ends at 0.78.
            CancelButton.IsEnabled = cancellable && report.Fraction < 0.78;
        });

        try
        {
            await operation(progress, _cancellation.Token);
            Gauge.IsSpinning = false;
            await Gauge.WaitUntilVisualSettledAsync(100);
            SetStatus(1, doneStep, doneDetail);
            Stage.SetMode(finishes ? InstallerStageMode.Success : InstallerStageMode.Configuring);
            _isDone = finishes;
            return true;
        }
        catch (OperationCanceledException)
        {
            Gauge.IsSpinning = false;
            Stage.SetMode(InstallerStageMode.Configuring);
            SetStatus(0, "Setup cancelled", "Nothing more was changed. You can start again.");
            return false;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            return false;
        }
        finally
        {
            SetBusy(false, false);
        }
    }

    private void SetBusy(bool busy, bool cancellable)
    {
        _isBusy = busy;
        CancelButton.IsEnabled = busy && cancellable;
        PrimaryButton.IsEnabled = !busy && !_isDone && _targetHasSpace;
        RemoveExistingButton.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        InstallPanel.IsEnabled = !busy && !_isDone;
        if (_isDone)
        {
            RemoveExistingButton.Visibility = Visibility.Collapsed;
        }
    }

    private void SetStatus(double fraction, string step, string detail)
    {
        Gauge.Value = fraction * 100;
        Stage.SetProgress(fraction);
        PercentText.Text = $"{Math.Round(fraction * 100)}%";
        StepText.Text = step;
        DetailText.Text = detail;
    }

    private void ShowError(string message)
    {
        Gauge.IsSpinning = false;
        Gauge.IsError = true;
        Stage.SetMode(InstallerStageMode.Error);
        StepText.Text = "Setup could not finish";
        DetailText.Text = message;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        _cancellation?.Cancel();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        if (ActualWidth > 0 && ActualHeight > 0)
        {
            Stage.SetPointerNormalized(position.X / ActualWidth, position.Y / ActualHeight);
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // An install or removal in progress must finish (or be cancelled) first.
        e.Cancel = _isBusy;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Only this engine instance knows which folders it could not empty while running inside them.
        _engine.ScheduleDeferredDeleteIfNeeded();
        base.OnClosed(e);
    }

    private static string FormatBytes(long bytes)
    {
        return bytes >= 1024L * 1024 * 1024
            ? $"{bytes / 1024.0 / 1024 / 1024:0.0} GB"
            : $"{bytes / 1024.0 / 1024:0} MB";
    }
}
