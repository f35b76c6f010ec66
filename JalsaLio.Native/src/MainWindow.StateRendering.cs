/*
 * Turns receiver state and incoming captures into the main window's UI: the responsive Files pane
 * layout, the sidebar highlight, status pills, device lists, capacity badges, the pairing code,
 * the About panel, the activity feed and the latest-capture preview. RenderState is the central
 * entry point; it records _lastState, rebuilds the trusted and blocked device collections from
 * scratch, and defers device card sizing until layout has run. The activity feed keeps two
 * parallel lists, the raw items and their display rows, both newest-first and capped at 80, so
 * rows can be rebuilt from the raw items. RenderCapture updates the latest-capture panel and, when
 * the viewer is live, the capture viewer, then refreshes the files list and shows a notification.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using JalsaLio.Native.Models;
using JalsaLio.Native.Services;
using FormsClipboard = System.Windows.Forms.Clipboard;
using FormsFileDrop = System.Windows.Forms.DataFormats;
using FormsFileDropEffect = System.Windows.Forms.DragDropEffects;
using FormsDragEventArgs = System.Windows.Forms.DragEventArgs;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;

namespace JalsaLio.Native;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sizes the Files header, list, preview column and preview card from the available content
    /// width and viewport height, and returns the preview card width. It returns 0 when
    /// FilesSplitGrid or FilePreviewCard is absent. Example: contentWidth 600 gives compact mode,
    /// listWidth min(276, max(200, 380)) = 276, workspace max(496, 600) = 600, previewWidth 324.
    /// </summary>
    private double UpdateFilesLayout(double contentWidth, double viewportHeight, double topPad, double bottomPad)
    {
        if (FilesHeaderActionsPanel is not null && FilesHeaderActionsColumn is not null)
        {
            // Below 680 the header actions move to row 1, column 0, under the title. Their own
            // column collapses to zero width so it reserves no space.
            var wrapHeaderActions = contentWidth < 680;
            FilesHeaderActionsColumn.Width = wrapHeaderActions ? new GridLength(0) : GridLength.Auto;
            Grid.SetRow(FilesHeaderActionsPanel, wrapHeaderActions ? 1 : 0);
            Grid.SetColumn(FilesHeaderActionsPanel, wrapHeaderActions ? 0 : 1);
            FilesHeaderActionsPanel.HorizontalAlignment = wrapHeaderActions
                ? System.Windows.HorizontalAlignment.Left
                : System.Windows.HorizontalAlignment.Right;
            FilesHeaderActionsPanel.Margin = wrapHeaderActions
                ? new Thickness(0, 10, 0, 0)
                : new Thickness(0);
        }

        // Uses the same 680 threshold as the header wrap, so both switch together. List widths: a
        // clamped 200–276 below 680, 305 from 680 to 859, and 360 from 860 up. Example:
        // contentWidth 400 gives max(200, 180) = 200.
        var compactFiles = contentWidth < 680;
        double listWidth = compactFiles
            ? Math.Min(276, Math.Max(200, contentWidth - 220))
            : contentWidth < 860
                ? 305
                : 360;

        if (FilesListColumn is not null)
        {
            // Setting MinWidth, MaxWidth and Width to the same value pins the column, so neither
            // star nor auto sizing can stretch or shrink it.
            FilesListColumn.MinWidth = listWidth;
            FilesListColumn.MaxWidth = listWidth;
            FilesListColumn.Width = new GridLength(listWidth);

            // In the compact layout, narrower padding and a smaller font
            // keep the date filter buttons on one line.
            var filterButtonPadding = compactFiles
                ? new Thickness(7, 4, 7, 4)
                : new Thickness(10, 4, 10, 4);
            double filterButtonFontSize = compactFiles ? 11 : 12;
            foreach (var filterButton in new[] { FilesFilterAllButton, FilesFilterTodayButton, FilesFilterYesterdayButton, FilesFilterCustomButton })
            {
                if (filterButton is not null)
                {
                    filterButton.Padding = filterButtonPadding;
                    filterButton.FontSize = filterButtonFontSize;
                }
            }
        }

        // At lower widths the outer preview border gets clipped, making it look like
        // the right side vanishes instead of shrinking. Keep a stable total width and
        // slide/clip it inside the scroll viewport instead.
        double minimumFilesWorkspace = Math.Max(listWidth + 220, contentWidth);
        // The workspace is at least listWidth + 220, so the preview column is never narrower than
        // 220. Example: contentWidth 400 and listWidth 200 give a workspace of 420, wider than the
        // content, and a preview of 220.
        double previewWidth = minimumFilesWorkspace - listWidth;

        if (FilesPreviewColumn is not null)
        {
            FilesPreviewColumn.MinWidth = previewWidth;
            FilesPreviewColumn.MaxWidth = previewWidth;
            FilesPreviewColumn.Width = new GridLength(previewWidth);
        }

        if (FilesSplitGrid is not null)
        {
            FilesSplitGrid.MinWidth = minimumFilesWorkspace;
            FilesSplitGrid.MaxWidth = minimumFilesWorkspace;
            FilesSplitGrid.Width = minimumFilesWorkspace;

            // 82 is the fallback header height, used when the header grid is absent or measures
            // zero.
            var filesHeaderHeight = 82.0;
            if (FilesHeaderGrid is not null)
            {
                // Measuring at the workspace width with unbounded height gives the header's real
                // height right now. That height includes the extra row added when the actions
                // wrap, and it is known before the layout pass runs.
                FilesHeaderGrid.Measure(new System.Windows.Size(minimumFilesWorkspace, double.PositiveInfinity));
                if (FilesHeaderGrid.DesiredSize.Height > 0)
                {
                    filesHeaderHeight = FilesHeaderGrid.DesiredSize.Height;
                }
            }

            // Subtracts the padding, the header and a 28 margin from the viewport, then clamps the
            // result to 280–650. Example: viewport 900, pads 24 + 24 and header 82 give 742, which
            // clamps to 650. A very short viewport still gets 280, so the content can exceed the
            // viewport.
            var filesContentHeight = Math.Clamp(viewportHeight - (topPad + bottomPad) - filesHeaderHeight - 28, 280, MaxFilesSplitHeight);
            FilesSplitGrid.MinHeight = filesContentHeight;
            FilesSplitGrid.MaxHeight = filesContentHeight;
            FilesSplitGrid.Height = filesContentHeight;

            if (FilePreviewCard is not null)
            {
                // The card is limited both by the preview column (minus 18, never below 220) and
                // by 52% of the content height clamped to 280–420. Example: height 650 gives
                // round(338) = 338, and previewWidth 324 gives 306, so the card is 306 wide.
                var filePreviewWidth = Math.Min(
                    Math.Max(220, previewWidth - 18),
                    Math.Clamp(Math.Round(filesContentHeight * 0.52), 280, 420));

                FilePreviewCard.MinWidth = filePreviewWidth;
                FilePreviewCard.MaxWidth = filePreviewWidth;
                FilePreviewCard.Width = filePreviewWidth;
                FilePreviewCard.MinHeight = filesContentHeight;
                FilePreviewCard.MaxHeight = filesContentHeight;
                FilePreviewCard.Height = filesContentHeight;
                FilePreviewCard.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                FilePreviewCard.VerticalAlignment = VerticalAlignment.Stretch;
                return filePreviewWidth;
            }
        }

        return 0d;
    }

    /// <summary>
    /// Resets all five sidebar buttons to the normal style, then applies the active style to the
    /// one matching the view. Any view that is not Dashboard, Devices, Files or Settings highlights
    /// the About button.
    /// </summary>
    private void SetActiveButton(FrameworkElement view)
    {
        foreach (var button in new[] { DashboardButton, DevicesButton, FilesButton, SettingsButton, AboutButton })
        {
            button.Style = (Style)FindResource("SidebarButton");
        }

        var activeButton = ReferenceEquals(view, DashboardView)
            ? DashboardButton
            : ReferenceEquals(view, DevicesView)
                ? DevicesButton
                : ReferenceEquals(view, FilesView)
                    ? FilesButton
                    : ReferenceEquals(view, SettingsView)
                        ? SettingsButton
                        : AboutButton;
        activeButton.Style = (Style)FindResource("SidebarButtonActive");
    }

    private void RenderState(ServerState state)
    {
        // Stored before any UI update, so the most recently rendered state is kept even if a later
        // step fails.
        _lastState = state;

        ServerStatusText.Text = state.Running ? "Receiver listening" : "Receiver offline";
        ServerStatusText.Foreground = (System.Windows.Media.Brush)FindResource(state.Running ? "StatusPillTextBrush" : "RedTextBrush");
        ServerStatusDot.Fill = (System.Windows.Media.Brush)FindResource(state.Running ? "SuccessBrush" : "RedBrush");
        ServerStatusPill.Background = (System.Windows.Media.Brush)FindResource(state.Running ? "StatusPillBgBrush" : "RedSoftBrush");
        ServerToggleButton.Style = (Style)FindResource("TopReceiverButton");
        ServerToggleButton.Content = state.Running ? "Stop" : "Start";
        ConnectedCountText.Text = $"{state.Stats.ConnectedDevices} / {state.MaxDevices}";
        // Resolved once and reused for the top bar, the dashboard summary, the receiver network
        // line and the link badge, so all four labels agree.
        var lanTransport = LanTransportInspector.ResolveForState(state);
        TopBarPortText.Text = LanTransportInspector.FormatTopBarLabel(state.Running, lanTransport);
        ImagesReceivedText.Text = state.Stats.ImagesReceived.ToString("N0");
        BytesReceivedText.Text = FormatBytes(state.Stats.BytesReceived);
        ReceiverHealthText.Text = state.Running ? "Healthy" : "Offline";
        ReceiverHealthText.Foreground = state.Running
            ? (System.Windows.Media.Brush)FindResource("InkBrush")
            : (System.Windows.Media.Brush)FindResource("RedBrush");
        var reachableAddressCount = state.Addresses.Count;
        DashboardSummaryText.Text = LanTransportInspector.FormatDashboardSummary(
            state.Running,
            reachableAddressCount,
            lanTransport);
        RefreshRuntimeStatus();
        UpdatePairingKeyDisplay(state);
        StoragePathText.Text = state.StoragePath;
        // Writes the receiver's storage path back to the settings only when that path is non-blank
        // and differs other than by letter case. A blank reported path never overwrites the saved
        // one, and case-only differences do not trigger a save.
        if (!string.IsNullOrWhiteSpace(state.StoragePath) && !string.Equals(_config.StoragePath, state.StoragePath, StringComparison.OrdinalIgnoreCase))
        {
            _config.StoragePath = state.StoragePath;
            _settingsService.Save();
        }
        RefreshCaptureSubfolderText();

        var online = state.Running ? (System.Windows.Media.Brush)FindResource("SuccessBrush") : (System.Windows.Media.Brush)FindResource("RedBrush");
        var onlineText = state.Running ? (System.Windows.Media.Brush)FindResource("SuccessTextBrush") : (System.Windows.Media.Brush)FindResource("RedTextBrush");
        var onlineSoft = state.Running ? (System.Windows.Media.Brush)FindResource("SuccessSoftBrush") : (System.Windows.Media.Brush)FindResource("RedSoftBrush");
        DevicesReceiverNameText.Text = Environment.MachineName;
        DevicesReceiverStatusText.Text = state.Running ? "Receiver on" : "Receiver off";
        DevicesReceiverStatusText.Foreground = onlineText;
        DevicesReceiverStatusDot.Fill = online;
        DevicesReceiverStatusPill.Background = onlineSoft;
        DevicesReceiverIcon.Foreground = online;
        DevicesReceiverIconPanel.Background = onlineSoft;
        DevicesReceiverNetworkText.Text = LanTransportInspector.FormatReceiverNetworkStatus(
            state.Running,
            state.Addresses.Count,
            lanTransport);
        DevicesReceiverStorageText.Text = string.IsNullOrWhiteSpace(state.StoragePath)
            ? "Save destination unavailable"
            : "Saves to " + state.StoragePath;
        DevicesReceiverToggleButton.Content = state.Running ? "Stop receiving" : "Start receiving";
        // Negative counts are clamped to 0. Example: max 5 and trusted 3 give "3 / 5" and "2 slots
        // available". A max of 0 shows only the count and "Capacity unavailable".
        var trustedDeviceCount = Math.Max(0, state.Stats.TrustedDevices);
        var maxTrustedDevices = Math.Max(0, state.MaxDevices);
        var availableDeviceSlots = maxTrustedDevices > 0
            ? Math.Max(0, maxTrustedDevices - trustedDeviceCount)
            : 0;
        // IsDeviceLimitReached is false when MaxDevices is 0. A zero maximum therefore never
        // disables linking, even though it shows no slots.
        var deviceCapacityReached = IsDeviceLimitReached(state);
        DevicesCapacityText.Text = maxTrustedDevices > 0
            ? $"{trustedDeviceCount} / {maxTrustedDevices}"
            : trustedDeviceCount.ToString();
        DevicesCapacityExplanationText.Text = deviceCapacityReached
            ? "Capacity full · remove a trusted device to link another phone."
            : maxTrustedDevices > 0
                ? $"{availableDeviceSlots} slot{(availableDeviceSlots == 1 ? "" : "s")} available"
                : "Capacity unavailable";
        DevicesCapacityBadge.Background = deviceCapacityReached
            ? (System.Windows.Media.Brush)FindResource("OrangeSoftBrush")
            : (System.Windows.Media.Brush)FindResource("SurfaceStrongBrush");
        DevicesCapacityText.Foreground = deviceCapacityReached
            ? (System.Windows.Media.Brush)FindResource("OrangeBrush")
            : (System.Windows.Media.Brush)FindResource("InkBrush");
        var linkCapacityMessage = deviceCapacityReached
            ? "Remove a trusted device before linking another phone."
            : null;
        DevicesCapacityLinkButton.IsEnabled = !deviceCapacityReached;
        DevicesCapacityLinkButton.ToolTip = linkCapacityMessage;
        LinkCapacityText.Text = maxTrustedDevices > 0
            ? $"{trustedDeviceCount} / {maxTrustedDevices}"
            : $"{trustedDeviceCount}";
        LinkCapacityBadge.Background = (System.Windows.Media.Brush)FindResource(deviceCapacityReached ? "OrangeSoftBrush" : "SurfaceStrongBrush");
        LinkCapacityText.Foreground = (System.Windows.Media.Brush)FindResource(deviceCapacityReached ? "OrangeBrush" : "InkBrush");
        // Copying the code is allowed only while a slot is free and the pairing code has not
        // expired.
        CopyPairingCodeButton.IsEnabled = !deviceCapacityReached && !IsPairingExpired(state);

        // Both collections are rebuilt on every render. Blocked devices go only to the blocked
        // list, so the empty state reflects unblocked devices alone.
        _devices.Clear();
        _blockedDevices.Clear();
        foreach (var device in state.Devices)
        {
            if (device.IsBlocked)
            {
                _blockedDevices.Add(CreateDeviceRow(device));
            }
            else
            {
                _devices.Add(CreateDeviceRow(device));
            }
        }

        var hasDevices = _devices.Count > 0;
        DeviceEmptyState.Visibility = hasDevices ? Visibility.Collapsed : Visibility.Visible;
        DeviceList.Visibility = hasDevices ? Visibility.Visible : Visibility.Collapsed;

        var blockedCount = _blockedDevices.Count;
        var hasBlockedDevices = blockedCount > 0;
        if (BlockedDevicesSection is not null)
        {
            BlockedDevicesSection.Visibility = hasBlockedDevices ? Visibility.Visible : Visibility.Collapsed;
        }

        if (BlockedDevicesCountText is not null)
        {
            BlockedDevicesCountText.Text = $"{blockedCount} blocked";
        }

        if (DevicesBlockedSummaryButton is not null)
        {
            DevicesBlockedSummaryButton.Content = $"{blockedCount} blocked";
            DevicesBlockedSummaryButton.Visibility = hasBlockedDevices ? Visibility.Visible : Visibility.Collapsed;
        }

        // Runs at Loaded priority so ActualWidth reflects the new rows after layout. When the
        // trusted list is collapsed its width is 0, so the blocked list's width is used instead.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            var deviceListWidth = DeviceList.ActualWidth > 0 ? DeviceList.ActualWidth : BlockedDeviceList.ActualWidth;
            UpdateDeviceCardLayout(deviceListWidth);
        });

        // Holds the display names of connected devices, falling back to the Id, with duplicates
        // removed ignoring case. The list shows a placeholder when none are connected.
        var connectedDeviceNames = state.Devices
            .Where(device => device.Connected)
            .Select(device => string.IsNullOrWhiteSpace(device.Name) ? device.Id : device.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        AddressList.ItemsSource = connectedDeviceNames.Length > 0
            ? connectedDeviceNames
            : new[] { "No Android device connected" };
        LinkPrimaryAddressText.Text = LanTransportInspector.FormatPrimaryLinkBadge(
            state.Running,
            state.Addresses.Count,
            lanTransport);
        LinkPrimaryAddressText.ToolTip = null;

        RenderAboutState(state);
        // Diagnostics and deployment info are refreshed only while the About view is visible.
        if (AboutView.Visibility == Visibility.Visible)
        {
            RunDiagnostics(state);
            RenderDeploymentInfo(state);
        }

        // The flag is read and cleared before the QR refresh, so a forced particle replay happens
        // on one render only.
        var refreshQrParticles = _forceQrParticleReplay;
        _forceQrParticleReplay = false;
        RefreshPairingQr(refreshQrParticles);
    }

    /// <summary>
    /// Fills the About panel from the state: running shows green ✓ and LISTENING, otherwise red !
    /// and OFFLINE. Uptime and capabilities text come from _supportInfoService.
    /// </summary>
    private void RenderAboutState(ServerState state)
    {
        var assurance = state.Running
            ? (System.Windows.Media.Brush)FindResource("SuccessBrush")
            : (System.Windows.Media.Brush)FindResource("RedBrush");
        var assuranceText = state.Running
            ? (System.Windows.Media.Brush)FindResource("SuccessTextBrush")
            : (System.Windows.Media.Brush)FindResource("RedTextBrush");
        var assuranceSoft = state.Running
            ? (System.Windows.Media.Brush)FindResource("SuccessSoftBrush")
            : (System.Windows.Media.Brush)FindResource("RedSoftBrush");

        AboutAssuranceBadge.Background = assurance;
        AboutAssuranceBadgeGlyph.Text = state.Running ? "✓" : "!";
        AboutReceiverStatusText.Text = state.Running ? "LISTENING" : "OFFLINE";
        AboutReceiverStatusText.Foreground = assuranceText;
        AboutReceiverDot.Fill = assurance;
        AboutSignalNode.Fill = assurance;
        AboutReceiverPill.Background = assuranceSoft;

        AboutUptimeText.Text = _supportInfoService.FormatReceiverUptime(state);
        AboutTrustedDevicesText.Text = $"{state.Stats.TrustedDevices} / {state.MaxDevices}";
        AboutTrustedDevicesSubText.Text = "trusted";
        AboutConnectedDevicesText.Text = $"{state.Stats.ConnectedDevices}";
        AboutConnectedDevicesSubText.Text = "connected now";
        AboutDataReceivedText.Text = $"{state.Stats.ImagesReceived}";
        AboutDataReceivedSubText.Text = $"captures | {FormatBytes(state.Stats.BytesReceived)}";
        AboutProtocolText.Text = $"CPS1 · Signed v{state.ProtocolVersion}";
        AboutProtocolSubText.Text = "| JPEG, PNG, FILE";
        AboutCapabilitiesText.Text = _supportInfoService.FormatCapabilities(state);
        RenderSecurityStatus(state);
    }

    /// <summary>
    /// Shows "FULL" instead of the code when no trusted-device slot is free, and "EXPIRED" once the
    /// code has expired. Only a live code gets the larger font size of 25.
    /// </summary>
    private void UpdatePairingKeyDisplay(ServerState state)
    {
        var showDetails = ShouldShowPairingCredentials(state);
        var expired = IsPairingExpired(state);
        PairingKeyText.Text = showDetails
            ? expired ? "EXPIRED" : FormatPairingKeyForDisplay(state.PairingKey)
            : "FULL";
        PairingKeyText.FontSize = showDetails && !expired ? 25 : 21;
    }

    /// <summary>
    /// Keeps only the digits and splits six of them into two groups, e.g. "12-34 56" becomes "123
    /// 456". Any other digit count returns the key unchanged.
    /// </summary>
    private static string FormatPairingKeyForDisplay(string pairingKey)
    {
        var digits = new string(pairingKey.Where(char.IsDigit).ToArray());
        return digits.Length == 6 ? $"{digits[..3]} {digits[3..]}" : pairingKey;
    }

    /// <summary>
    /// PairingExpiresAt is Unix milliseconds. A value of 0 or less counts as not expired here,
    /// while IsPairingExpiringSoon and BuildPairingQrStatus treat it as expired or expiring.
    /// </summary>
    private static bool IsPairingExpired(ServerState state) =>
        state.PairingExpiresAt > 0 &&
        DateTimeOffset.Now.ToUnixTimeMilliseconds() > state.PairingExpiresAt;

    /// <summary>
    /// True when no expiry is set or when less than minimumRemaining is left before it.
    /// </summary>
    private static bool IsPairingExpiringSoon(ServerState state, TimeSpan minimumRemaining) =>
        state.PairingExpiresAt <= 0 ||
        DateTimeOffset.Now.Add(minimumRemaining).ToUnixTimeMilliseconds() >= state.PairingExpiresAt;

    /// <summary>
    /// Formats the time left as minutes and zero-padded seconds. Example: 125000 ms remaining gives
    /// 2 and 5, shown as "2:05". A missing address takes priority over the expiry message.
    /// </summary>
    private string BuildPairingQrStatus(ServerState state)
    {
        if (state.Addresses.Count == 0)
        {
            return "Waiting for network address";
        }

        var remaining = state.PairingExpiresAt - DateTimeOffset.Now.ToUnixTimeMilliseconds();
        if (state.PairingExpiresAt <= 0 || remaining <= 0)
        {
            return "Pairing code expired — select Refresh";
        }

        var minutes = remaining / 60_000;
        var seconds = (remaining % 60_000) / 1_000;
        return $"Ready to link — expires in {minutes}:{seconds:D2}";
    }

    private bool ShouldShowPairingCredentials(ServerState state)
    {
        return !IsDeviceLimitReached(state);
    }

    private static bool IsDeviceLimitReached(ServerState state)
    {
        // A MaxDevices of 0 or less means the limit is never reached.
        return state.MaxDevices > 0 && state.Stats.TrustedDevices >= state.MaxDevices;
    }

    /// <summary>
    /// Maps a device summary to a list row. Blocked overrides connected for the status pill. Known
    /// auth modes get friendly labels, other non-blank values are shown raw, and a blank value
    /// shows "Secure link". For blocked devices the auth line is replaced by whether trust can be
    /// restored.
    /// </summary>
    private DeviceRow CreateDeviceRow(Models.DeviceSummary device)
    {
        var blocked = device.IsBlocked;
        var isConnected = device.Connected;
        var statusText = blocked ? "Blocked" : isConnected ? "Connected" : "Offline";
        var statusBg = blocked
            ? (System.Windows.Media.Brush)FindResource("RedSoftBrush")
            : isConnected ? (System.Windows.Media.Brush)FindResource("SuccessSoftBrush") : (System.Windows.Media.Brush)FindResource("SurfaceStrongBrush");
        var statusFg = blocked
            ? (System.Windows.Media.Brush)FindResource("RedTextBrush")
            : isConnected ? (System.Windows.Media.Brush)FindResource("SuccessTextBrush") : (System.Windows.Media.Brush)FindResource("MutedBrush");

        var authMode = device.AuthMode switch
        {
            "signed-v2" => "Signed link",
            "pairing-secret" => "Pairing code",
            _ when !string.IsNullOrWhiteSpace(device.AuthMode) => device.AuthMode,
            _ => "Secure link"
        };

        // Falls back to the device Id so the automation names and the list never show an empty
        // name.
        var name = string.IsNullOrWhiteSpace(device.Name) ? device.Id : device.Name;
        var fingerprint = string.IsNullOrWhiteSpace(device.Fingerprint)
            ? blocked
                ? "Fingerprint unavailable after legacy block"
                : "No signed fingerprint stored"
            : device.Fingerprint;
        // A BlockedAt of DateTimeOffset.MinValue is treated as unknown and shows a generic
        // "Blocked device". Unblocked devices get an empty string.
        var blockedAt = blocked && device.BlockedAt > DateTimeOffset.MinValue
            ? $"Blocked {device.BlockedAt.ToLocalTime():MMM d, yyyy · h:mm tt}"
            : blocked ? "Blocked device" : "";
        var authModeDisplay = blocked
            ? device.CanRestoreTrust
                ? "Suspended · ready to restore"
                : "Relink required after unblock"
            : authMode;

        return new DeviceRow
        {
            Id = device.Id,
            Name = name,
            StatusText = statusText,
            StatusBackground = statusBg,
            StatusForeground = statusFg,
            TrustText = blocked ? "Access blocked" : "Trusted",
            ImagesText = device.ImagesReceived.ToString("N0"),
            BytesText = FormatBytes(device.BytesReceived),
            AuthModeText = authModeDisplay,
            FingerprintText = fingerprint,
            BlockedAtText = blockedAt,
            BlockActionText = blocked ? "Unblock" : "Block",
            RemoveAutomationName = $"Remove {name}",
            BlockAutomationName = $"{(blocked ? "Unblock" : "Block")} {name}",
            IsBlocked = blocked,
            CanRestoreTrust = device.CanRestoreTrust
        };
    }

    /// <summary>
    /// Logs the event, then inserts it at index 0 in both lists so the newest appears first. Each
    /// list is trimmed from the end to 80, dropping the oldest items. The raw items are kept so
    /// RebuildActivityRows can recreate the rows.
    /// </summary>
    private void AddActivity(Models.ActivityItem activity)
    {
        _logger.Write($"[{activity.Type.ToUpperInvariant()}] {activity.Message}");
        _rawActivityItems.Insert(0, activity);
        _activityItems.Insert(0, CreateActivityRow(activity));
        while (_rawActivityItems.Count > 80)
        {
            _rawActivityItems.RemoveAt(_rawActivityItems.Count - 1);
        }

        while (_activityItems.Count > 80)
        {
            _activityItems.RemoveAt(_activityItems.Count - 1);
        }

        UpdateActivityIndicators();
    }

    /// <summary>
    /// Recreates every row from the raw items, which resolves their brushes again. With no raw
    /// items it returns early and leaves the current rows as they are.
    /// </summary>
    private void RebuildActivityRows()
    {
        if (_rawActivityItems.Count == 0)
        {
            return;
        }

        _activityItems.Clear();
        foreach (var activity in _rawActivityItems)
        {
            _activityItems.Add(CreateActivityRow(activity));
        }

        UpdateActivityIndicators();
    }

    /// <summary>
    /// Shows the header dot and the popup list only when there is at least one event; otherwise it
    /// shows the empty text.
    /// </summary>
    private void UpdateActivityIndicators()
    {
        ActivityCountText.Text = $"{_activityItems.Count} events";
        var hasActivity = _activityItems.Count > 0;

        if (HeaderNotificationsDot is not null)
        {
            HeaderNotificationsDot.Visibility = hasActivity ? Visibility.Visible : Visibility.Collapsed;
        }

        if (NotificationsEmptyText is not null && PopupActivityList is not null)
        {
            NotificationsEmptyText.Visibility = hasActivity ? Visibility.Collapsed : Visibility.Visible;
            PopupActivityList.Visibility = hasActivity ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The type is trimmed and lowercased before matching. Unknown types become a capitalized
    /// label, e.g. "  Sync " becomes "sync" and then "Sync event". A blank type gives "Receiver
    /// event". The time uses the 24-hour HH:mm format.
    /// </summary>
    private ActivityRow CreateActivityRow(Models.ActivityItem activity)
    {
        var normalizedType = activity.Type.Trim().ToLowerInvariant();
        var (icon, bgKey, fgKey, detail) = normalizedType switch
        {
            "saved" or "capture" or "success" => ("✓", "SuccessSoftBrush", "SuccessTextBrush", "Saved locally · acknowledgement returned"),
            "verified" or "security" => ("✓", "SuccessSoftBrush", "SuccessTextBrush", "Identity and payload checks completed"),
            "export" => ("✓", "BlueSoftBrush", "BlueBrush", "Excel report exported"),
            "warning" => ("!", "OrangeSoftBrush", "OrangeBrush", "Attention may be required"),
            "error" => ("×", "RedSoftBrush", "RedTextBrush", "Operation did not complete"),
            "connect" or "connection" => ("↗", "OrangeSoftBrush", "OrangeBrush", "Device connection changed"),
            _ => (
                "•",
                "SurfaceStrongBrush",
                "MutedBrush",
                normalizedType.Length == 0
                    ? "Receiver event"
                    : $"{char.ToUpperInvariant(normalizedType[0])}{normalizedType[1..]} event")
        };

        return new ActivityRow
        {
            Icon = icon,
            IconBackground = (System.Windows.Media.Brush)FindResource(bgKey),
            IconForeground = (System.Windows.Media.Brush)FindResource(fgKey),
            Message = activity.Message,
            Detail = detail,
            TimeText = activity.Time.ToString("HH:mm")
        };
    }

    /// <summary>
    /// Clears both lists, so a later rebuild cannot bring the old events back.
    /// </summary>
    private void ClearActivityView(object sender, RoutedEventArgs e)
    {
        _rawActivityItems.Clear();
        _activityItems.Clear();
        UpdateActivityIndicators();
    }

    /// <summary>
    /// Records the capture and fills the latest-capture panel. FILE captures show the file name, or
    /// "File" when it is blank. Images show "1920 × 1080 · JPEG" when both dimensions are positive,
    /// and only the format otherwise.
    /// </summary>
    private void RenderCapture(CaptureReceived capture)
    {
        _lastCapture = capture;
        LastCaptureText.Text = capture.DeviceName;
        LastResolutionText.Text = capture.Format == "FILE"
            ? string.IsNullOrWhiteSpace(capture.FileName) ? "File" : capture.FileName
            : capture.Width > 0 && capture.Height > 0
                ? $"{capture.Width} × {capture.Height} · {capture.Format}"
                : capture.Format;
        LatestFileNameText.Text = string.IsNullOrWhiteSpace(capture.FileName) ? "Latest capture" : capture.FileName;
        LatestCategoryText.Text = BuildCaptureCategory(capture.FolderPath);
        LatestSavedMetaText.Text = $"{capture.ReceivedAt:HH:mm:ss} · {FormatBytes(capture.DataLength)}";
        LatestAckStatusText.Text = "Saved · ACK sent";
        LastCaptureTimeText.Text = capture.ReceivedAt.ToString("HH:mm");
        EmptyFeedText.Visibility = Visibility.Collapsed;

        // Only JPEG and PNG are decoded for preview. A decode failure is logged and added as an
        // error activity, and the files list and notification below still run.
        if (capture.Format is "JPEG" or "PNG")
        {
            try
            {
                var imageSource = BitmapFromBytes(capture.Pixels);
                LatestImage.Source = imageSource;
                ResetPreviewZoom(LatestImage);

                // The open viewer follows the new capture only while it is showing the latest
                // capture with live updates on. It reuses the same decoded image source.
                if (CaptureViewer.Visibility == Visibility.Visible && _captureViewerShowsLatest && _captureViewerLiveUpdates)
                {
                    _captureViewerCaptureId = capture.CaptureId;
                    _captureViewerFilePath = Path.Combine(capture.FolderPath, capture.FileName);
                    CaptureViewerEmptyText.Visibility = Visibility.Collapsed;
                    CaptureViewerImage.Source = imageSource;
                    ApplyCaptureViewerDefaultZoom();
                    CaptureViewerTitle.Text = string.IsNullOrWhiteSpace(capture.FileName) ? "Latest capture" : capture.FileName;
                    CaptureViewerMeta.Text = $"{capture.DeviceName} | {FormatBytes(capture.DataLength)} | {CaptureViewerFixedZoomText}";
                }
            }
            catch (Exception ex)
            {
                _logger.Write("Capture preview decode failed", ex);
                AddActivity(new Models.ActivityItem(
                    Guid.NewGuid().ToString("N"),
                    "error",
                    "Capture received, but its preview could not be displayed: " + ex.Message,
                    DateTimeOffset.Now));
            }
        }

        RefreshFilesList();
        ShowCaptureNotification(capture);
    }

    /// <summary>
    /// Shows at most the last three folders of the save path joined with " / ". Example:
    /// D:\Captures\Phone\Screens splits into D:, Captures, Phone and Screens and becomes "Captures
    /// / Phone / Screens". A relative path is resolved against the current directory first. If
    /// GetFullPath throws, the raw path is returned.
    /// </summary>
    private static string BuildCaptureCategory(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return "Main folder";
        }

        try
        {
            var parts = Path.GetFullPath(folderPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? "Main folder" : string.Join(" / ", parts.TakeLast(3));
        }
        catch
        {
            return folderPath;
        }
    }
}
