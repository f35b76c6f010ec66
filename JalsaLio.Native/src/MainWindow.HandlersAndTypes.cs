/*
 * Part of the main window: it routes server, capture, device and QR-scanner events into UI
 * updates, reacts to window and capture-viewer size changes, and runs startup when the window
 * loads. Each event handler wraps its work in RunOnUiThread, so the render and handler methods are
 * always reached through that one call. Startup builds the tray, warns about storage, renders the
 * initial state, starts the server, then lists files and shows the dashboard; if any step throws,
 * it logs, records an error activity and still shows the dashboard. Nested types draw the tray's
 * Windows Forms menu in a flat dark palette and hold row data and option enums for the views.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using JalsaLio.Native.Models;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
namespace JalsaLio.Native;

public partial class MainWindow : Window
{
    /// <summary>
    /// The full-screen header keeps the 18-pixel side padding but uses a 14-pixel top and no bottom
    /// margin, unlike the uniform 18 of the normal header.
    /// </summary>
    private static readonly Thickness CaptureViewerNormalHeaderMargin = new(18);
    private static readonly Thickness CaptureViewerFullScreenHeaderMargin = new(18, 14, 18, 0);
    private static readonly Thickness CaptureViewerNormalViewportMargin = new(0);

    /// <summary>
    /// Each event only forwards its payload; the real work runs inside RunOnUiThread.
    /// </summary>
    private void OnServerStateChanged(ServerState state) => RunOnUiThread(() => RenderState(state));
    private void OnActivityChanged(ActivityItem activity) => RunOnUiThread(() => AddActivity(activity));
    private void OnCaptureReceived(CaptureReceived capture) => RunOnUiThread(() => RenderCapture(capture));
    private void OnCaptureRenamed(SavedCapture updated) => RunOnUiThread(() => HandleCaptureRenamed(updated));
    private void OnCaptureDeleted(string captureId, string filePath) => RunOnUiThread(() => HandleCaptureDeleted(captureId, filePath));
    private void OnDevicePaired(DeviceSummary device) => RunOnUiThread(() => HandleDevicePaired(device));
    private void OnQrScannerConnectionChanged(bool connected, string? name) => RunOnUiThread(() => UpdateQrScannerUi(connected, name));
    private void OnQrCodeScanned(string qr) => RunOnUiThread(() => HandleQrCodeScanned(qr));
    /// <summary>
    /// A state change refreshes the window controls and viewport metrics before handing off to
    /// persistence handling.
    /// </summary>
    private void OnWindowStateActivity(object? sender, EventArgs e) { RefreshWindowControlState(); UpdateDashboardViewportMetrics(); HandleWindowStateChangedForPersistence(); }
    private void OnWindowLocationOrSizeChanged(object? sender, EventArgs e) => ScheduleWindowPlacementSave();
    private bool ShouldStartMaximized() => _config.IsWindowMaximized;
    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) { UpdateDashboardViewportMetrics(); ScheduleWindowPlacementSave(); }
    private void OnDashboardContentSizeChanged(object sender, SizeChangedEventArgs e) => UpdateDashboardViewportMetrics();
    private void OnDashboardScrollViewerSizeChanged(object sender, SizeChangedEventArgs e) => UpdateDashboardViewportMetrics();
    /// <summary>
    /// Resets zoom only when the viewer is shown, has a real size, is not being panned and is in
    /// latest, live-update or full-screen mode; a zero-size pass during layout is ignored.
    /// </summary>
    private void OnCaptureViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (CaptureViewer.Visibility == Visibility.Visible
            && !_isPanningCaptureViewer
            && e.NewSize.Width > 0
            && e.NewSize.Height > 0
            && (_captureViewerShowsLatest || _captureViewerLiveUpdates || _isCaptureViewerFullScreen))
        {
            // The new matrix scales 1.3 about the viewer's centre and replaces any earlier
            // transform, which drops previous pan and zoom. For an 800×600 viewer the focus is
            // (400, 300), so the image corner at (0, 0) maps to (-120, -90) while the centre stays
            // put.
            var focusScreen = new System.Windows.Point(e.NewSize.Width / 2, e.NewSize.Height / 2);
            var transform = System.Windows.Media.Matrix.Identity;
            transform.ScaleAt(LivePreviewFixedZoom, LivePreviewFixedZoom, focusScreen.X, focusScreen.Y);
            EnsurePreviewTransform(CaptureViewerImage).Matrix = transform;
        }
    }
    private void OnCaptureViewerImportantLayoutChanged(object sender, SizeChangedEventArgs e)
    {
        // Skipped while panning, so a drag is not overridden by the default zoom mid-gesture.
        if (CaptureViewer.Visibility == Visibility.Visible && !_isPanningCaptureViewer)
        {
            ApplyCaptureViewerDefaultZoom();
        }
    }
    private void OnPairingRefreshTimerTick(object? sender, EventArgs e)
    {
        // The pairing QR refreshes on a timer only while the window is visible and the link-device
        // dialog is open.
        if (IsVisible && LinkDeviceDialog.Visibility == Visibility.Visible)
        {
            RefreshPairingQr(false);
        }
    }
    private void OnRuntimeStatusTimerTick(object? sender, EventArgs e) => RefreshRuntimeStatus();
    /// <summary>
    /// Uses async void as a Loaded handler; every failure after the first two calls is caught
    /// below, so none escapes the event.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        RefreshWindowControlState();
        UpdateDashboardViewportMetrics();

        try
        {
            EnsureTray();
            ShowStoragePathWarning();
            // State is rendered before the server start is awaited, so the window shows something
            // while starting.
            RenderState(_server.GetState());
            await _server.StartAsync();
            RefreshFilesList();
            ShowDashboard(null, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            _logger.Write("Startup failed", ex);
            // The activity gets a fresh 32-hex-digit id and the "error" kind with the exception
            // message.
            AddActivity(new ActivityItem(Guid.NewGuid().ToString("N"), "error", "Startup failed: " + ex.Message, DateTimeOffset.Now));
            // State is rendered again so the view reflects whatever the server reached before
            // failing.
            RenderState(_server.GetState());
            ShowDashboard(null, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Paints the tray context menu itself instead of using the professional renderer's gradients:
    /// flat background, one-pixel border, rounded hover fill, fixed icon column and left-aligned
    /// text.
    /// </summary>
    private sealed class TrayMenuRenderer : System.Windows.Forms.ToolStripProfessionalRenderer
    {
        public const int ItemHeight = 46;
        private const int MenuWidth = 268;
        private const int IconSize = 20;
        private const int IconLeft = 14;
        private const int TextLeft = 48;
        private const int TextRightPadding = 18;

        public static readonly Color MenuBackground = Color.FromArgb(0x20, 0x20, 0x20);
        public static readonly Color MenuHover = Color.FromArgb(0x30, 0x30, 0x30);
        public static readonly Color MenuBorder = Color.FromArgb(0x3C, 0x3C, 0x3C);
        public static readonly Color MenuText = Color.FromArgb(0xF5, 0xF5, 0xF5);

        /// <summary>
        /// The custom color table covers any area this renderer does not override, keeping it in
        /// the same palette.
        /// </summary>
        public TrayMenuRenderer() : base(new TrayMenuColorTable())
        {
            RoundedEdges = true;
        }

        protected override void OnRenderToolStripBackground(System.Windows.Forms.ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(MenuBackground);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(System.Windows.Forms.ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(MenuBorder);
            // Width and height are reduced by one because DrawRectangle with a one-pixel pen
            // covers one pixel past the given size; without this the right and bottom edges fall
            // outside the strip.
            var rect = new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            e.Graphics.DrawRectangle(pen, rect);
        }

        protected override void OnRenderImageMargin(System.Windows.Forms.ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(MenuBackground);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderSeparator(System.Windows.Forms.ToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new Pen(MenuBorder);
            var midY = e.Item.Height / 2;
            // The separator is inset 10 pixels from each side at the item's vertical middle.
            e.Graphics.DrawLine(pen, 10, midY, e.Item.Width - 10, midY);
        }

        protected override void OnRenderMenuItemBackground(System.Windows.Forms.ToolStripItemRenderEventArgs e)
        {
            // Items that are not selected, or are disabled, get the plain background, so a
            // disabled item never shows the hover fill.
            if (!e.Item.Selected || !e.Item.Enabled)
            {
                using var brush = new SolidBrush(MenuBackground);
                e.Graphics.FillRectangle(brush, new Rectangle(0, 0, e.Item.Width, e.Item.Height));
                return;
            }

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The hover shape is inset 4 pixels left and right and 1 pixel top and bottom with a
            // radius of 4; for a 268×46 item that is (4, 1, 260, 44).
            using var path = RoundedRect(new Rectangle(4, 1, e.Item.Width - 8, e.Item.Height - 2), 4);
            using var hoverBrush = new SolidBrush(MenuHover);
            e.Graphics.FillPath(hoverBrush, path);
        }

        protected override void OnRenderItemImage(System.Windows.Forms.ToolStripItemImageRenderEventArgs e)
        {
            if (e.Image is null)
            {
                return;
            }

            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Centres the 20-pixel icon vertically: in a 46-pixel item the top is (46 − 20) / 2 =
            // 13.
            var top = (e.Item.Height - IconSize) / 2;
            var rect = new Rectangle(IconLeft, top, IconSize, IconSize);
            e.Graphics.DrawImage(e.Image, rect);
        }

        protected override void OnRenderItemText(System.Windows.Forms.ToolStripItemTextRenderEventArgs e)
        {
            // Text starts at 48, clear of the icon that ends at 14 + 20 = 34; at least the
            // 268-pixel menu width is assumed, so a 268-wide item gets 268 − 48 − 18 = 202 pixels.
            var textWidth = Math.Max(0, Math.Max(MenuWidth, e.Item.Width) - TextLeft - TextRightPadding);
            var bounds = new Rectangle(TextLeft, 0, textWidth, e.Item.Height);
            // NoPrefix draws an ampersand literally rather than as a mnemonic underline, and
            // EndEllipsis with SingleLine truncates long labels on one line.
            System.Windows.Forms.TextRenderer.DrawText(
                e.Graphics,
                e.Text,
                e.TextFont,
                bounds,
                e.TextColor,
                System.Windows.Forms.TextFormatFlags.VerticalCenter |
                System.Windows.Forms.TextFormatFlags.Left |
                System.Windows.Forms.TextFormatFlags.EndEllipsis |
                System.Windows.Forms.TextFormatFlags.SingleLine |
                System.Windows.Forms.TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Builds the outline from four quarter arcs going clockwise from the top-left corner, and
        /// CloseFigure adds the edge back to the start; the caller owns and disposes the returned
        /// path.
        /// </summary>
        private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            var diameter = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// Points every menu color the base renderer may use at the three renderer colors, so
    /// gradients, selection and separators all come out flat.
    /// </summary>
    private sealed class TrayMenuColorTable : System.Windows.Forms.ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => TrayMenuRenderer.MenuBackground;
        public override Color ImageMarginGradientBegin => TrayMenuRenderer.MenuBackground;
        public override Color ImageMarginGradientMiddle => TrayMenuRenderer.MenuBackground;
        public override Color ImageMarginGradientEnd => TrayMenuRenderer.MenuBackground;
        public override Color MenuBorder => TrayMenuRenderer.MenuBorder;
        public override Color MenuItemBorder => TrayMenuRenderer.MenuHover;
        public override Color MenuItemSelected => TrayMenuRenderer.MenuHover;
        public override Color MenuItemSelectedGradientBegin => TrayMenuRenderer.MenuHover;
        public override Color MenuItemSelectedGradientEnd => TrayMenuRenderer.MenuHover;
        public override Color SeparatorDark => TrayMenuRenderer.MenuBorder;
        public override Color SeparatorLight => TrayMenuRenderer.MenuBorder;
    }

    /// <summary>
    /// Defaults keep every bound property non-null for an activity list row.
    /// </summary>
    private sealed class ActivityRow
    {
        public string Icon { get; init; } = "•";
        public Brush IconBackground { get; init; } = Brushes.Transparent;
        public Brush IconForeground { get; init; } = Brushes.Black;
        public string Message { get; init; } = "";
        public string Detail { get; init; } = "";
        public string TimeText { get; init; } = "";
    }

    /// <summary>
    /// Per-device display row; trust, block-action and automation-name texts default to the
    /// trusted, unblocked wording.
    /// </summary>
    private sealed class DeviceRow
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string StatusText { get; init; } = "";
        public Brush StatusBackground { get; init; } = Brushes.Transparent;
        public Brush StatusForeground { get; init; } = Brushes.Black;
        public string TrustText { get; init; } = "Trusted";
        public string ImagesText { get; init; } = "";
        public string BytesText { get; init; } = "";
        public string AuthModeText { get; init; } = "";
        public string FingerprintText { get; init; } = "";
        public string BlockedAtText { get; init; } = "";
        public string BlockActionText { get; init; } = "Block";
        public bool IsBlocked { get; init; }
        public bool CanRestoreTrust { get; init; }
        public string RemoveAutomationName { get; init; } = "Remove device";
        public string BlockAutomationName { get; init; } = "Block device";
    }

    private enum CapturesDayFilter { All, Today, Yesterday, Custom }
    private enum PairingStatusTone { Ready, Warning, Error }
    private enum PendingDeviceActionKind { None, RemoveTrusted, RemoveBlocked, BlockTrusted, Block, Unblock }
    private enum TrayMenuIcon { Open, Quit }

    /// <summary>
    /// Kept for the window's saved location; it carries no values of its own.
    /// </summary>
    private struct MainWindowLocationState { }
}
