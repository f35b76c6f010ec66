/*
 * Declares the constants and per-instance state of the main WPF window, with no behaviour of its
 * own. The constants fix zoom limits, the design window size, high-resolution thresholds, scale
 * and split-height caps, link animation durations and the viewer caption strings. The readonly
 * fields hold injected services and the bound collections; the mutable fields hold the tray icon,
 * timers, filter choices, pending dialog targets and saved window geometry. The window's methods
 * read and write this state. Many aliases exist because WPF and Windows Forms/System.Drawing both
 * define types such as Color, Image, Point and Brushes, so unqualified names would be ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using JalsaLio.Native.Controls;
using JalsaLio.Native.Models;
using JalsaLio.Native.Services;
using JalsaLio.Native.Services.Interfaces;
using JalsaLio.Native.ViewModels;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using DrawingImage = System.Drawing.Image;
using DrawingFont = System.Drawing.Font;
using DrawingSize = System.Drawing.Size;
using DrawingSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfClipboard = System.Windows.Clipboard;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfControlsPanel = System.Windows.Controls.Panel;
using WpfDrawing = System.Windows.Media.Drawing;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPath = System.Windows.Shapes.Path;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfWindow = System.Windows.Window;
using WpfWindowStyle = System.Windows.WindowStyle;
using WpfWindowState = System.Windows.WindowState;
using WpfTabControl = System.Windows.Controls.TabControl;
using WpfListBox = System.Windows.Controls.ListBox;

namespace JalsaLio.Native;

public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// Preview zoom is bounded to the range 1.0 to 8.0, so the upper limit is eight times the
    /// lower.
    /// </summary>
    private const double PreviewMinZoom = 1.0;
    private const double PreviewMaxZoom = 8.0;
    private const double PreviewZoomStep = 1.3;
    private const double LivePreviewFixedZoom = 1.30;
    /// <summary>
    /// Thresholds of 2048 wide and 1100 high sit just below the design size scaled by 1.45 (about
    /// 2111 by 1131).
    /// </summary>
    private const double HighResScaleThresholdWidth = 2048;
    private const double HighResScaleThresholdHeight = 1100;
    private const double MaxWorkspaceScale = 1.45;
    private const double MaxWorkspaceContentWidth = 1240;
    private const double MaxDashboardSplitHeight = 650;
    private const double MaxFilesSplitHeight = 650;
    /// <summary>
    /// The entrance duration of 440 ms is exactly twice the 220 ms exit duration.
    /// </summary>
    private const int LinkEntranceDurationMilliseconds = 440;
    private const int LinkExitDurationMilliseconds = 220;
    private const string CaptureViewerFitText = "fits to current screen";
    private const string CaptureViewerFixedZoomText = "30% zoom";

    /// <summary>
    /// Readonly means these references cannot be reassigned after construction, but the
    /// collections' contents can still change.
    /// </summary>
    private readonly AppConfig _config;
    private readonly JalsaLioServer _server;
    private readonly ISettingsService _settingsService;
    private readonly ILoggingService _logger;
    private readonly IAppInfoService _appInfoService;
    private readonly ISupportInfoService _supportInfoService;
    private readonly IClipboardService _clipboardService;
    private readonly IQrScannerService _qrScannerService;
    /// <summary>
    /// _activityItems is an ObservableCollection, so bound controls are notified of changes;
    /// _rawActivityItems is a plain List that raises no notifications.
    /// </summary>
    private readonly ObservableCollection<ActivityRow> _activityItems = [];
    private readonly List<ActivityItem> _rawActivityItems = [];
    /// <summary>
    /// _files and _visibleFiles hold the same element type, SavedCapture, in two separate
    /// collections.
    /// </summary>
    private readonly BulkObservableCollection<SavedCapture> _files = [];
    private readonly BulkObservableCollection<SavedCapture> _visibleFiles = [];
    private readonly ObservableCollection<DeviceRow> _devices = [];
    private readonly ObservableCollection<DeviceRow> _blockedDevices = [];
    /// <summary>
    /// Nullable, so it has no value until one is assigned.
    /// </summary>
    private string? _pendingUnblockDeviceId;

    /// <summary>
    /// NotifyIcon comes from Windows Forms rather than WPF, which is why the icon asset is a
    /// System.Drawing.Icon.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private System.Drawing.Icon? _trayIconAsset;
    private DispatcherTimer? _pairingExpiryTimer;
    private DispatcherTimer? _runtimeStatusTimer;
    private DispatcherTimer? _qrRenameToastTimer;
    private ServerState? _lastState;
    private CaptureReceived? _lastCapture;
    private SavedCapture? _latestSavedCapture;
    private bool _isQuitting;
    private bool _isApplyingStayInTray;
    private bool _isRefreshingFiles;
    private bool _captureViewerShowsLatest;
    private bool _captureViewerLiveUpdates;
    private bool _isCaptureViewerFullScreen;
    private string? _captureViewerCaptureId;
    private string? _captureViewerFilePath;
    private bool _suppressNextLatestPreviewMouseUp;
    private bool _suppressWindowPlacementSave;
    private WpfWindow? _captureNotificationWindow;
    private DispatcherTimer? _windowPlacementSaveTimer;
    private readonly WindowFitHelper _windowFitHelper;
    /// <summary>
    /// These four fields, together with the four bounds fields further down, are named as the
    /// window's state, style, resize mode, topmost flag and bounds before viewer full screen.
    /// </summary>
    private WpfWindowState _windowStateBeforeViewerFullScreen;
    private WpfWindowStyle _windowStyleBeforeViewerFullScreen;
    private ResizeMode _resizeModeBeforeViewerFullScreen;
    private bool _topmostBeforeViewerFullScreen;
    /// <summary>
    /// An integer counter with no initializer, so it starts at zero.
    /// </summary>
    private int _linkTransitionVersion;
    private FrameworkElement? _linkReturnFocus;
    /// <summary>
    /// Defaults to CapturesDayFilter.All until another filter is chosen.
    /// </summary>
    private CapturesDayFilter _capturesDayFilter = CapturesDayFilter.All;
    private bool _isInitializingCustomDateFilter;
    private DateTime _customFilterFromDate;
    private DateTime _customFilterToDate;
    /// <summary>
    /// Read-only internal view of the full-screen flag for the rest of the assembly; it has no
    /// setter.
    /// </summary>
    internal bool IsCaptureViewerFullScreen => _isCaptureViewerFullScreen;
    private string? _lastRenderedPairingPayload;
    private bool _forceQrParticleReplay;
    private double _leftBeforeViewerFullScreen;
    private double _topBeforeViewerFullScreen;
    private double _widthBeforeViewerFullScreen;
    private double _heightBeforeViewerFullScreen;
    private string? _pendingDeviceActionId;
    private string? _pendingDeviceActionName;
    /// <summary>
    /// Starts as PendingDeviceActionKind.None, alongside the nullable id and name fields above it.
    /// </summary>
    private PendingDeviceActionKind _pendingDeviceActionKind = PendingDeviceActionKind.None;
    private bool _suppressNextFilePreviewMouseUp;
    private int _lastClaimInputLength;
    private bool _isFormattingClaimInput;
    /// <summary>
    /// A WPF point, not System.Drawing, per the alias; it is stored next to the panning flag on the
    /// line below.
    /// </summary>
    private WpfPoint _panStartPoint;
    private bool _isPanningCaptureViewer;
}
