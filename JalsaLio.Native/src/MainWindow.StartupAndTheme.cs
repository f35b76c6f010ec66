/*
 * Runs the main desktop window. Server and QR-scanner events are each routed through RunOnUiThread
 * into a render or handler method, so no controls are touched off the UI thread. The constructor
 * loads the saved theme, fills in version and About text, and binds the lists to the shared
 * collections. It then starts two one-second timers: one redraws the pairing QR while that dialog
 * is open, the other refreshes the greeting, the date and the server uptime. The asynchronous
 * Loaded handler starts the server and falls back to the dashboard if startup fails. Layout
 * methods switch grids between wide and compact arrangements at fixed width thresholds, and
 * ApplyTheme swaps every shared brush in the application resources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using JalsaLio.Native.Models;
using JalsaLio.Native.Services;
using JalsaLio.Native.Services.Interfaces;
using Forms = System.Windows.Forms;

namespace JalsaLio.Native;

public partial class MainWindow : Window
{
    /// <summary>
    /// The design size comes from WindowFitHelper's defaults and is handed back to
    /// WindowFitHelper.Attach as the window's design viewport.
    /// </summary>
    private const double DesignWindowWidth = WindowFitHelper.DefaultDesignWidth;
    private const double DesignWindowHeight = WindowFitHelper.DefaultDesignHeight;
    private CapturesDayFilter _capturesFilterState = CapturesDayFilter.All;
    private SavedCapture? _selectedCapture;
    private DateTime? _capturesFilterDate;
    private DeviceRow? _selectedDevice;
    private IReadOnlyList<SavedCapture> _previousVisibleFiles = [];
    private SavedCapture? _latestCapture;
    private ImageSource? _latestCaptureSource;
    private SavedCapture? _captureViewerCapture;
    private ImageSource? _captureViewerImageSource;
    private Forms.NotifyIcon? _notifyIcon;
    private bool _isExiting;
    private Point _capturePanOrigin;
    private double _captureViewerHorizontalOffset;
    private double _captureViewerVerticalOffset;
    private Point _capturePanPointerOrigin;
    private double _capturePanHorizontalOrigin;
    private double _capturePanVerticalOrigin;
    private IntPtr _windowHandle = IntPtr.Zero;
    private MainWindowLocationState _windowLocationState;
    private DateTime _lastWindowPlacementSaveTimeUtc = DateTime.MinValue;

    /// <summary>
    /// Subscriptions, control setup, the timers and the Loaded handler are all wired here; the
    /// server itself is started later, in Loaded.
    /// </summary>
    internal MainWindow(
        ISettingsService settingsService,
        ILoggingService logger,
        IAppInfoService appInfoService,
        ISupportInfoService supportInfoService,
        IClipboardService clipboardService,
        IQrScannerService qrScannerService,
        JalsaLioServer server)
    {
        _settingsService = settingsService;
        _logger = logger;
        _appInfoService = appInfoService;
        _supportInfoService = supportInfoService;
        _clipboardService = clipboardService;
        _qrScannerService = qrScannerService;
        _config = settingsService.Current;
        _server = server;
        // Old logs are purged before any handler can write a new entry.
        _logger.PurgeExistingLogs();
        // Each server event is routed through RunOnUiThread before it renders, because the server
        // may raise it from a thread that does not own the controls.
        _server.StateChanged += state => RunOnUiThread(() => RenderState(state));
        _server.Activity += activity => RunOnUiThread(() => AddActivity(activity));
        _server.ImageReceived += capture => RunOnUiThread(() => RenderCapture(capture));
        _server.CaptureRenamed += updated => RunOnUiThread(() => HandleCaptureRenamed(updated));
        _server.CaptureDeleted += (captureId, filePath) => RunOnUiThread(() => HandleCaptureDeleted(captureId, filePath));
        _server.DevicePaired += device => RunOnUiThread(() => HandleDevicePaired(device));
        _qrScannerService.DeviceConnectionChanged += (connected, name) => RunOnUiThread(() => UpdateQrScannerUi(connected, name));
        _qrScannerService.QrCodeScanned += qr => RunOnUiThread(() => HandleQrCodeScanned(qr));
        // Named XAML elements exist only after this call, so every step below that touches a
        // control must stay after it.
        InitializeComponent();
        InitializeVisualResources();
        // persist is false, so loading the saved theme at startup does not write the settings
        // back.
        ApplyTheme(_config.IsDarkMode, persist: false);
        RefreshGreeting();
        // This is the window's own StateChanged (minimized, maximized, normal), not the server
        // event of the same name, and it also feeds window-placement persistence.
        StateChanged += (_, _) =>
        {
            RefreshWindowControlState();
            UpdateDashboardViewportMetrics();
            HandleWindowStateChangedForPersistence();
        };
        // Each move only schedules a placement save; the timer field suggests bursts of moves are
        // gathered into one save.
        LocationChanged += (_, _) => ScheduleWindowPlacementSave();
        // The last delegate returns the saved maximized flag, and the helper also receives the
        // persisted normal bounds and the viewport update callback.
        _windowFitHelper = WindowFitHelper.Attach(
            this,
            DesignWindowWidth,
            DesignWindowHeight,
            740,
            500,
            true,
            updateDesignViewport: UpdateDashboardViewportMetrics,
            getPersistedNormalWindowBounds: GetPersistedNormalWindowBounds,
            shouldRestorePersistedWindowBounds: () => _config.IsWindowMaximized);
        KeyDown += HandleWindowKeyDown;
        WireDesktopRuntimeControls();
        // The popup list shares the dashboard activity collection, so a new item appears in both
        // without extra code.
        ActivityList.ItemsSource = _activityItems;
        PopupActivityList.ItemsSource = _activityItems;
        FileList.ItemsSource = _visibleFiles;
        DeviceList.ItemsSource = _devices;
        BlockedDeviceList.ItemsSource = _blockedDevices;
        SizeChanged += (_, _) =>
        {
            UpdateDashboardViewportMetrics();
            ScheduleWindowPlacementSave();
        };
        ContentScrollViewer.SizeChanged += (_, _) => UpdateDashboardViewportMetrics();
        DashboardHeader.SizeChanged += (_, _) => UpdateDashboardViewportMetrics();
        StayInTrayCheckBox.IsChecked = _config.StayInTray;
        // The subfolder is selected on the server first so that RefreshCaptureSubfolderText shows
        // the selection just made.
        _server.SelectCaptureSubfolder(_config.CaptureSubfolder);
        RefreshCaptureSubfolderText();
        SystemNameText.Text = Environment.MachineName;
        var appInfo = _appInfoService.Current;
        // If VersionText is the product-name prefix followed by " 1.4.2", this leaves "1.4.2", so
        // the About line gets the prefix with a registered mark and the sidebar shows "v1.4.2"; if
        // nothing remains, the raw text and a fixed sidebar label are used instead.
        var formattedVersion = appInfo.VersionText.Replace("JalsaLio Desktop", "", StringComparison.OrdinalIgnoreCase).Trim();
        AppVersionText.Text = string.IsNullOrWhiteSpace(formattedVersion) ? appInfo.VersionText : $"JalsaLio Desktop® {formattedVersion}";
        SidebarVersionText.Text = string.IsNullOrWhiteSpace(formattedVersion) ? "v0.2" : $"v{formattedVersion}";
        AppBuildText.Text = appInfo.BuildText;
        AboutRuntimeText.Text = appInfo.RuntimeText;
        AboutArchitectureText.Text = $"{appInfo.OperatingSystemText} | {appInfo.ArchitectureText}";
        if (AboutCopyrightText is not null)
        {
            const int copyrightStartYear = 2026;
            // Math.Max keeps the end year from falling below the start year, even if the system
            // clock is set back.
            var copyrightEndYear = Math.Max(copyrightStartYear, DateTime.Now.Year);
            AboutCopyrightText.Text = $"© {copyrightEndYear} Dorladex Tech. All rights reserved.";
        }
        UpdateQrScannerUi(_qrScannerService.IsConnected, _qrScannerService.DeviceName);
        // The image is only re-zoomed when the viewer is visible, is not being panned, has a real
        // size, and is showing the latest capture, live updates or full screen; otherwise a resize
        // leaves the user's transform alone.
        CaptureViewerImage.SizeChanged += (_, e) =>
        {
            if (CaptureViewer.Visibility != Visibility.Visible ||
                _isPanningCaptureViewer ||
                e.NewSize.Width <= 0 ||
                e.NewSize.Height <= 0 ||
                !(_captureViewerShowsLatest || _captureViewerLiveUpdates || _isCaptureViewerFullScreen))
                return;

            // For a new size of 800 by 600, the scale of 1.3 is anchored at (400, 300), so the
            // centre stays put and the image extends 120 px left and right and 90 px up and down.
            var centerX = e.NewSize.Width / 2;
            var centerY = e.NewSize.Height / 2;
            var defaultTransform = Matrix.Identity;
            defaultTransform.ScaleAt(LivePreviewFixedZoom, LivePreviewFixedZoom, centerX, centerY);
            EnsurePreviewTransform(CaptureViewerImage).Matrix = defaultTransform;
        };
        CaptureViewerViewport.SizeChanged += (_, e) =>
        {
            // A resize during a pan is ignored, so the default zoom never overwrites the offset
            // being dragged.
            if (CaptureViewer.Visibility != Visibility.Visible || _isPanningCaptureViewer) return;
            ApplyCaptureViewerDefaultZoom();
        };
        // The dashboard is the only view shown until Loaded switches views again.
        ShowOnly(DashboardView);
        _pairingExpiryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The tick runs every second, but the QR is redrawn only while the window is visible and
        // the link-device dialog is open.
        _pairingExpiryTimer.Tick += (_, _) =>
        {
            if (IsVisible && LinkDeviceDialog.Visibility == Visibility.Visible)
            {
                RefreshPairingQr(false);
            }
        };
        _pairingExpiryTimer.Start();
        _runtimeStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // This one-second tick keeps the greeting, the date labels and the uptime counter current.
        _runtimeStatusTimer.Tick += (_, _) => RefreshRuntimeStatus();
        _runtimeStatusTimer.Start();
        InitializeCapturesDateFilters();
        // One refresh runs now so the labels are filled before the first tick a second later.
        RefreshRuntimeStatus();
        RefreshWindowControlState();
        // An async void handler would rethrow a failure on the dispatcher, so the whole startup is
        // wrapped in try/catch.
        Loaded += async (_, _) =>
        {
            RefreshWindowControlState();
            UpdateDashboardViewportMetrics();
            try
            {
                // The tray and the storage warning come first, and the server state is rendered
                // before StartAsync so its stopped state shows while the start is awaited.
                EnsureTray();
                ShowStoragePathWarning();
                RenderState(_server.GetState());
                await _server.StartAsync();
                // Files are listed only after the server has started, and the dashboard is shown
                // on both the success and the failure path.
                RefreshFilesList();
                ShowDashboard(null, new RoutedEventArgs());
            }
            catch (Exception exception)
            {
                _logger.Write("Startup failed", exception);
                // Startup errors are also added to the activity feed, with a 32-digit hex Guid as
                // the item id, so the failure is visible without opening the log.
                AddActivity(new ActivityItem(Guid.NewGuid().ToString("N"), "error", $"Startup failed: {exception.Message}", DateTimeOffset.Now));
                RenderState(_server.GetState());
                ShowDashboard(null, new RoutedEventArgs());
            }
        };
    }

    private void InitializeVisualResources()
    {
        SetHighQualityImageScaling(LatestImage, CaptureViewerImage, FilePreviewImage);
        QrParticleReveal.RevealCompleted += OnQrParticleRevealCompleted;
    }

    /// <summary>
    /// The hour picks the salutation: 11 gives morning, 12 to 16 give afternoon, and 17 onward give
    /// evening. Because RefreshRuntimeStatus calls this every second, the text changes as soon as
    /// the hour crosses a boundary.
    /// </summary>
    private void RefreshGreeting()
    {
        var hour = DateTime.Now.Hour;
        var salutation = hour < 12
            ? "Good morning"
            : hour < 17
                ? "Good afternoon"
                : "Good evening";
        // A blank user name falls back to "there", which the next step capitalises to "There";
        // otherwise only the first character is upper-cased and the rest is kept as is.
        var rawUserName = string.IsNullOrWhiteSpace(Environment.UserName) ? "there" : Environment.UserName.Trim();
        var displayName = rawUserName.Length == 1
            ? rawUserName.ToUpperInvariant()
            : char.ToUpperInvariant(rawUserName[0]) + rawUserName[1..];
        DashboardGreetingText.Text = $"{salutation}, {displayName}";
    }

    private void ResizeDeviceCards(object sender, SizeChangedEventArgs e)
    {
        UpdateDeviceCardLayout(e.NewSize.Width);
    }

    private void OnQrParticleRevealCompleted()
    {
        // The QR image is shown at full opacity, and the particle overlay hidden, only once both
        // elements exist.
        if (PairingQrImage is null || QrParticleReveal is null)
            return;
        PairingQrImage.Opacity = 1;
        QrParticleReveal.Visibility = Visibility.Collapsed;
    }

    private void ResizeAboutLayout(object sender, SizeChangedEventArgs e)
    {
        UpdateAboutLayout(e.NewSize.Width);
    }

    /// <summary>
    /// Widths of zero or less, as reported before layout, are ignored. Below 900 px the layout is
    /// compact: the hero status card drops under the identity block across both columns, and the
    /// snapshot grid goes from 4 columns to 2.
    /// </summary>
    private void UpdateAboutLayout(double availableWidth)
    {
        if (availableWidth <= 0)
            return;

        var compact = availableWidth < 900;
        AboutHeroGrid.ColumnDefinitions[1].Width = compact ? new GridLength(0) : new GridLength(330);
        AboutHeroGrid.RowDefinitions[1].Height = compact ? GridLength.Auto : new GridLength(0);
        Grid.SetRow(AboutHeroIdentity, 0);
        Grid.SetColumn(AboutHeroIdentity, 0);
        AboutHeroIdentity.Margin = compact ? new Thickness(0) : new Thickness(0, 0, 28, 0);
        Grid.SetRow(AboutHeroStatusCard, compact ? 1 : 0);
        Grid.SetColumn(AboutHeroStatusCard, compact ? 0 : 1);
        Grid.SetColumnSpan(AboutHeroStatusCard, compact ? 2 : 1);
        AboutHeroStatusCard.Margin = compact ? new Thickness(0, 18, 0, 0) : new Thickness(0);

        AboutSnapshotGrid.Columns = compact ? 2 : 4;
        FrameworkElement[] securityCards =
        {
            SecurityCheckCardTransport, SecurityCheckCardIdentity, SecurityCheckCardSigning,
            SecurityCheckCardIntegrity, SecurityCheckCardTrustStore, SecurityCheckCardHeartbeat
        };
        // When wide, the six cards fill two columns of three (row is i % 3, column is i / 3), so
        // card 4 lands at row 1, column 1 with a 7 px left margin. When compact, they stack in
        // rows 0 to 5 with 10 px bottom gaps, except after the last card.
        for (var i = 0; i < securityCards.Length; i++)
        {
            var card = securityCards[i];
            var row = compact ? i : i % 3;
            var column = compact ? 0 : i / 3;
            Grid.SetRow(card, row);
            Grid.SetColumn(card, column);
            card.Margin = compact
                ? new Thickness(0, 0, 0, i == securityCards.Length - 1 ? 0 : 10)
                : new Thickness(column == 0 ? 0 : 7, 0, column == 0 ? 7 : 0, row == 2 ? 0 : 10);
        }

        // Column 1 is collapsed in compact mode, so nothing placed in it takes up width.
        AboutSecurityChecksGrid.ColumnDefinitions[1].Width = compact
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);

        SetAboutTwoCardLayout(AboutDiagnosticsGrid, AboutNetworkDiagnosticsCard, AboutContinuityDiagnosticsCard, compact);
        SetAboutTwoCardLayout(AboutEnvironmentGrid, AboutEnvironmentCard, AboutDeploymentCard, compact);
        SetAboutTwoCardLayout(AboutCommitmentsGrid, AboutCapabilitiesCard, AboutDataCommitmentsCard, compact);
    }

    /// <summary>
    /// In compact mode, column 1 is collapsed and row 1 is auto-sized, so the second card stacks
    /// under the first with a 12 px gap. In wide mode, row 1 is collapsed and the cards sit side by
    /// side with a 7 px margin on each inner edge, 14 px in total.
    /// </summary>
    private static void SetAboutTwoCardLayout(Grid grid, FrameworkElement firstCard, FrameworkElement secondCard, bool compact)
    {
        grid.ColumnDefinitions[1].Width = compact
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        grid.RowDefinitions[1].Height = compact ? GridLength.Auto : new GridLength(0);
        Grid.SetRow(firstCard, 0);
        Grid.SetColumn(firstCard, 0);
        firstCard.Margin = compact
            ? new Thickness(0, 0, 0, 12)
            : new Thickness(0, 0, 7, 0);
        Grid.SetRow(secondCard, compact ? 1 : 0);
        Grid.SetColumn(secondCard, compact ? 0 : 1);
        secondCard.Margin = compact
            ? new Thickness(0)
            : new Thickness(7, 0, 0, 0);
    }

    private void UpdateDeviceCardLayout(double availableWidth)
    {
        UpdateCardGridColumns(DeviceList, availableWidth);
        UpdateCardGridColumns(BlockedDeviceList, availableWidth);
    }

    /// <summary>
    /// The UniformGrid is found in the list's visual tree, so before the template is applied it is
    /// null and nothing changes. A width of 600 gives 2 columns and 640 gives 3. Columns is
    /// assigned only when it differs, which avoids needless relayouts.
    /// </summary>
    private static void UpdateCardGridColumns(ItemsControl? list, double availableWidth)
    {
        if (list is null || availableWidth <= 0)
            return;

        // Keep an even 3-per-row grid whenever there is usable card space.
        // For narrower windows, drop to 2-per-row only, not 1-per-row.
        var targetColumns = availableWidth < 640 ? 2 : 3;
        var grid = FindVisualChild<UniformGrid>(list);
        if (grid is not null && grid.Columns != targetColumns)
            grid.Columns = targetColumns;
    }

    private void RefreshRuntimeStatus()
    {
        RefreshGreeting();
        var now = DateTime.Now;
        if (TopBarDateText is not null)
            TopBarDateText.Text = now.ToString("dd MMM yyyy");
        if (FilesCurrentDateText is not null)
            FilesCurrentDateText.Text = $"Today · {now:dd MMM yyyy}";
        // The uptime shows zeros when there is no state yet, no start time, or the server is not
        // running.
        if (_lastState is not { } state || state.Stats.StartedAt is not { } startedAt || !state.Running)
        {
            TopBarUptimeText.Text = "00:00:00";
            return;
        }
        var uptime = DateTimeOffset.Now - startedAt;
        // A start time in the future, for example after a clock change, is clamped so the uptime
        // never shows a negative value.
        if (uptime < TimeSpan.Zero)
            uptime = TimeSpan.Zero;
        // A day or more adds a day prefix: 1 day, 2 h, 3 min and 4 s shows as "1.02:03:04", while
        // anything shorter shows as "02:03:04".
        TopBarUptimeText.Text = uptime.TotalDays >= 1
            ? $"{(int)uptime.TotalDays}.{uptime:hh\\:mm\\:ss}"
            : uptime.ToString("hh\\:mm\\:ss");
    }

    private void RefreshWindowControlState()
    {
        if (MaximizeWindowButton is null)
            return;
        // The glyph and tooltip follow the current window state, and the maximized window drops
        // its 1 px outer border.
        var isMaximized = WindowState == WindowState.Maximized;
        MaximizeWindowButton.Content = isMaximized ? "\uE923" : "\uE922";
        MaximizeWindowButton.ToolTip = isMaximized ? "Restore" : "Maximize";
        // Maximized window should be borderless; remove outer border when maximized
        if (WindowOuterBorder is not null)
        {
            WindowOuterBorder.BorderThickness = isMaximized ? new Thickness(0) : new Thickness(1);
        }
    }

    private void MinimizeWindow(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

    /// <summary>
    /// The system commands go through the standard window-state change, which raises StateChanged
    /// and so updates the controls and placement saving above.
    /// </summary>
    private void ToggleMaximizeWindow(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(this);
        else
            SystemCommands.MaximizeWindow(this);
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private void ToggleTheme(object sender, RoutedEventArgs e)
    {
        // The current setting is read from _config, and the default persist value saves the
        // flipped choice.
        ApplyTheme(!_config.IsDarkMode);
    }

    private void SelectLightTheme(object sender, RoutedEventArgs e)
    {
        ApplyTheme(isDarkMode: false);
    }

    private void SelectDarkTheme(object sender, RoutedEventArgs e)
    {
        ApplyTheme(isDarkMode: true);
    }

    private void ToggleNotificationsPopup(object sender, RoutedEventArgs e)
    {
        // The empty-state visibility is computed before IsOpen is toggled, so it is refreshed on
        // both opening and closing.
        NotificationsEmptyText.Visibility = _activityItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PopupActivityList.Visibility = _activityItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        NotificationsPopup.IsOpen = !NotificationsPopup.IsOpen;
    }

    private void JumpToDashboardFromPopup(object sender, RoutedEventArgs e)
    {
        NotificationsPopup.IsOpen = false;
        ShowDashboard(null, e);
    }

    private void ShowHelpGuide(object sender, RoutedEventArgs e)
    {
        HelpGuideDialog.Visibility = Visibility.Visible;
    }

    private void CloseHelpGuide(object sender, RoutedEventArgs e)
    {
        HelpGuideDialog.Visibility = Visibility.Collapsed;
    }

    private void GoToAboutFromHelp(object sender, RoutedEventArgs e)
    {
        HelpGuideDialog.Visibility = Visibility.Collapsed;
        // The help dialog is collapsed first so it does not stay over the About view.
        ShowAbout(sender, e);
    }

    /// <summary>
    /// When persisted, the choice is saved before any resource is replaced. Every key is replaced
    /// with a new frozen object rather than changed in place, because frozen brushes cannot be
    /// modified, and references that look a key up dynamically pick up the new object.
    /// </summary>
    private void ApplyTheme(bool isDarkMode, bool persist = true)
    {
        if (persist)
        {
            _config.IsDarkMode = isDarkMode;
            _settingsService.Save();
        }

        var resources = Application.Current.Resources;
        // Both branches must set the same keys; a key set in only one branch keeps the previous
        // theme's value after a switch. Eight-digit values carry alpha first, as in #AARRGGBB.
        if (isDarkMode)
        {
            SetBrushColor(resources, "PaperBrush", "#0B0F17");
            SetBrushColor(resources, "SurfaceBrush", "#131A27");
            SetBrushColor(resources, "SurfaceStrongBrush", "#1B2436");
            SetBrushColor(resources, "SurfaceGlassBrush", "#E6151D2C");
            SetBrushColor(resources, "PreviewWellBrush", "#0E141F");
            SetBrushColor(resources, "SidebarBrush", "#0E131D");
            SetBrushColor(resources, "NavBorderBrush", "#1E293B");
            SetBrushColor(resources, "SidebarActiveBrush", "#2C131C");
            SetBrushColor(resources, "SidebarActiveTextBrush", "#FB7185");
            SetBrushColor(resources, "SidebarHoverBrush", "#182131");
            SetBrushColor(resources, "ShellTextBrush", "#E2E8F0");
            SetBrushColor(resources, "ShellMutedBrush", "#94A3B8");
            SetBrushColor(resources, "InkBrush", "#F8FAFC");
            SetBrushColor(resources, "MutedBrush", "#94A3B8");
            SetBrushColor(resources, "LineBrush", "#233044");
            SetBrushColor(resources, "LineStrongBrush", "#364763");
            SetBrushColor(resources, "NavyBrush", "#0B0F17");
            SetBrushColor(resources, "RedBrush", "#D91E32");
            SetBrushColor(resources, "RedHoverBrush", "#B91526");
            SetBrushColor(resources, "RedTextBrush", "#FDA4AF");
            SetBrushColor(resources, "RedSoftBrush", "#3B1520");
            SetBrushColor(resources, "RedSoftBorderBrush", "#7F1D3A");
            SetBrushColor(resources, "ClearButtonHoverBrush", "#521C2C");
            SetBrushColor(resources, "ButtonBgBrush", "#1C263B");
            SetBrushColor(resources, "ButtonHoverBrush", "#263450");
            SetBrushColor(resources, "ButtonBorderBrush", "#364765");
            SetBrushColor(resources, "DisabledBgBrush", "#182030");
            SetBrushColor(resources, "DisabledTextBrush", "#94A3B8");
            SetBrushColor(resources, "DisabledBorderBrush", "#2A364B");
            SetBrushColor(resources, "OrangeBrush", "#FB923C");
            SetBrushColor(resources, "OrangeSoftBrush", "#362010");
            SetBrushColor(resources, "AmberBrush", "#FBBF24");
            SetBrushColor(resources, "SuccessBrush", "#22C55E");
            SetBrushColor(resources, "SuccessTextBrush", "#4ADE80");
            SetBrushColor(resources, "SuccessSoftBrush", "#112F21");
            SetBrushColor(resources, "BlueBrush", "#3B82F6");
            SetBrushColor(resources, "BlueSoftBrush", "#172542");
            SetBrushColor(resources, "PurpleBrush", "#A855F7");
            SetBrushColor(resources, "PurpleSoftBrush", "#2B1845");
            SetBrushColor(resources, "LimeBrush", "#4ADE80");
            SetBrushColor(resources, "StatusPillBgBrush", "#162B19");
            SetBrushColor(resources, "StatusPillTextBrush", "#DCFCE7");
            SetBrushColor(resources, "TitleButtonHoverBrush", "#1AFFFFFF");
            SetBrushColor(resources, "ScrollThumbBrush", "#334155");
            SetBrushColor(resources, "DialogBackdropBrush", "#B804070D");
            SetBrushColor(resources, "HeroRibbonSlateBrush", "#24CBD5E1");
            SetBrushColor(resources, "CornerCaptionScrimBrush", "#990E131D");
            SetGradientStops(resources, "PaperGradientBrush", "#0F1522", "#0B0F17");
            SetShadow(resources, "PanelShadow", 22, 4, 0.36, "#000000");
            SetShadow(resources, "HeroCardShadow", 32, 8, 0.45, "#000000");
        }
        else
        {
            SetBrushColor(resources, "PaperBrush", "#F6F7FB");
            SetBrushColor(resources, "SurfaceBrush", "#FFFFFF");
            SetBrushColor(resources, "SurfaceStrongBrush", "#F1F5F9");
            SetBrushColor(resources, "SurfaceGlassBrush", "#EEFFFFFF");
            SetBrushColor(resources, "PreviewWellBrush", "#EAECEF");
            SetBrushColor(resources, "SidebarBrush", "#FFFFFF");
            SetBrushColor(resources, "NavBorderBrush", "#E8ECF2");
            SetBrushColor(resources, "SidebarActiveBrush", "#FDECEF");
            SetBrushColor(resources, "SidebarActiveTextBrush", "#C81427");
            SetBrushColor(resources, "SidebarHoverBrush", "#F3F5F9");
            SetBrushColor(resources, "ShellTextBrush", "#1F2937");
            SetBrushColor(resources, "ShellMutedBrush", "#64748B");
            SetBrushColor(resources, "InkBrush", "#0F172A");
            SetBrushColor(resources, "MutedBrush", "#64748B");
            SetBrushColor(resources, "LineBrush", "#E2E8F0");
            SetBrushColor(resources, "LineStrongBrush", "#CBD5E1");
            SetBrushColor(resources, "NavyBrush", "#0F172A");
            SetBrushColor(resources, "RedBrush", "#C81427");
            SetBrushColor(resources, "RedHoverBrush", "#A91020");
            SetBrushColor(resources, "RedTextBrush", "#991B1B");
            SetBrushColor(resources, "RedSoftBrush", "#FEE2E2");
            SetBrushColor(resources, "RedSoftBorderBrush", "#FCA5A5");
            SetBrushColor(resources, "ClearButtonHoverBrush", "#FECACA");
            SetBrushColor(resources, "ButtonBgBrush", "#FFFFFF");
            SetBrushColor(resources, "ButtonHoverBrush", "#F1F5F9");
            SetBrushColor(resources, "ButtonBorderBrush", "#CBD5E1");
            SetBrushColor(resources, "DisabledBgBrush", "#E2E8F0");
            SetBrushColor(resources, "DisabledTextBrush", "#475569");
            SetBrushColor(resources, "DisabledBorderBrush", "#CBD5E1");
            SetBrushColor(resources, "OrangeBrush", "#F05A00");
            SetBrushColor(resources, "OrangeSoftBrush", "#FFEDD5");
            SetBrushColor(resources, "AmberBrush", "#D97706");
            SetBrushColor(resources, "SuccessBrush", "#16A34A");
            SetBrushColor(resources, "SuccessTextBrush", "#15803D");
            SetBrushColor(resources, "SuccessSoftBrush", "#DCFCE7");
            SetBrushColor(resources, "BlueBrush", "#2563EB");
            SetBrushColor(resources, "BlueSoftBrush", "#DBEAFE");
            SetBrushColor(resources, "PurpleBrush", "#9333EA");
            SetBrushColor(resources, "PurpleSoftBrush", "#F3E8FF");
            SetBrushColor(resources, "LimeBrush", "#22C55E");
            SetBrushColor(resources, "StatusPillBgBrush", "#ECF7DF");
            SetBrushColor(resources, "StatusPillTextBrush", "#1F2937");
            SetBrushColor(resources, "TitleButtonHoverBrush", "#180F172A");
            SetBrushColor(resources, "ScrollThumbBrush", "#CBD5E1");
            SetBrushColor(resources, "DialogBackdropBrush", "#990B0F17");
            SetBrushColor(resources, "HeroRibbonSlateBrush", "#2E334155");
            SetBrushColor(resources, "CornerCaptionScrimBrush", "#99FFFFFF");
            SetGradientStops(resources, "PaperGradientBrush", "#FAFBFF", "#F6F7FB");
            SetShadow(resources, "PanelShadow", 22, 4, 0.06, "#0F172A");
            SetShadow(resources, "HeroCardShadow", 32, 8, 0.09, "#0F172A");
        }

        // After the resources change, the theme controls, activity rows, scanner status and last
        // server state are redrawn. At construction _lastState is still null, so that render is
        // skipped.
        UpdateThemeControlsUi(isDarkMode);
        RebuildActivityRows();
        UpdateQrScannerUi(_qrScannerService.IsConnected, _qrScannerService.DeviceName);
        if (_lastState is not null)
            RenderState(_lastState);
    }

    private void UpdateThemeControlsUi(bool isDarkMode)
    {
        if (HeaderThemeGlyph is not null)
        {
            HeaderThemeGlyph.Text = isDarkMode ? "\uE706" : "\uE708";
            HeaderThemeButton.ToolTip = isDarkMode ? "Switch to Light mode" : "Switch to Dark mode";
        }

        if (ThemeLightButton is null || ThemeDarkButton is null)
            return;

        // FindResource throws if either style key is missing, so both segmented styles must exist
        // in the resources.
        ThemeLightButton.Style = (Style)FindResource(isDarkMode ? "SegmentedButton" : "SegmentedButtonActive");
        ThemeDarkButton.Style = (Style)FindResource(isDarkMode ? "SegmentedButtonActive" : "SegmentedButton");
    }

    private static void SetBrushColor(ResourceDictionary resources, string key, string hexColor)
    {
        // Frozen brushes are immutable and can be shared across threads and controls without
        // copying.
        var color = ColorFromHex(hexColor);
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        resources[key] = brush;
    }

    private static void SetGradientStops(ResourceDictionary resources, string key, string startHex, string endHex)
    {
        var startColor = ColorFromHex(startHex);
        var endColor = ColorFromHex(endHex);
        // The relative end point (0.4, 1) runs the gradient mostly downward with a slight
        // rightward slant.
        var brush = new LinearGradientBrush(startColor, endColor, new Point(0, 0), new Point(0.4, 1));
        brush.Freeze();
        resources[key] = brush;
    }

    private static void SetShadow(ResourceDictionary resources, string key, double blurRadius, double shadowDepth, double opacity, string hexColor)
    {
        // A direction of 270 casts the shadow straight below the element; only the opacity and
        // colour differ between the two themes.
        var shadow = new DropShadowEffect
        {
            BlurRadius = blurRadius,
            ShadowDepth = shadowDepth,
            Direction = 270,
            Opacity = opacity,
            Color = ColorFromHex(hexColor)
        };
        shadow.Freeze();
        resources[key] = shadow;
    }

    private static System.Windows.Media.Color ColorFromHex(string hex)
    {
        // ConvertFromString accepts #RGB, #ARGB, #RRGGBB and #AARRGGBB forms and throws on a
        // string it cannot parse.
        return (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
    }
}
