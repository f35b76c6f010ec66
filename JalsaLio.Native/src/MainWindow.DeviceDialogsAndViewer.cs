/*
 * Handles the device-management dialogs, the capture viewer and window keys for the receiver
 * window. Block, remove and unblock requests first fill confirmation overlays and record the
 * target device in pending fields. The matching Confirm or Cancel handler reads and clears those
 * fields, then sends the change to `_server` and redraws with the state it returns. The latest or
 * selected capture opens in one shared viewer overlay, whose flags decide its default zoom and its
 * suffix label. Mouse-wheel and click zoom work by editing each image's `MatrixTransform`. Key
 * presses reach the QR scanner service first, then drive F11 fullscreen and an ordered Escape
 * chain that closes the topmost overlay. The receiver is started and stopped here as well, with
 * a confirmation while phones are connected.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using JalsaLio.Native.Models;
using JalsaLio.Native.Services;

namespace JalsaLio.Native;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Handles the block/unblock button on a device row; the row's `Tag` carries the device id. A
    /// device that is already blocked goes to the unblock dialog, and any other device gets the
    /// block confirmation.
    /// </summary>
    private void ToggleBlockDevice(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string deviceId })
        {
            return;
        }

        // Both the trusted and the blocked list are searched, so one button works in either list.
        // A missing id, for example after the list was re-rendered, just does nothing.
        var device = _devices.FirstOrDefault(row => row.Id == deviceId)
                     ?? _blockedDevices.FirstOrDefault(row => row.Id == deviceId);
        if (device is null)
        {
            return;
        }

        if (device.IsBlocked)
        {
            ShowUnblockDeviceDialog(device);
            return;
        }

        ShowDeviceActionDialog(device, PendingDeviceActionKind.BlockTrusted);
    }

    /// <summary>
    /// Test entry point that maps a short action string to a dialog kind. Any string other than
    /// "remove-blocked" or "block" falls through to `RemoveTrusted`.
    /// </summary>
    internal void ShowDeviceActionDialogForTest(object row, string action)
    {
        if (row is not DeviceRow device)
        {
            return;
        }

        var kind = action switch
        {
            "remove-blocked" => PendingDeviceActionKind.RemoveBlocked,
            "block" => PendingDeviceActionKind.BlockTrusted,
            _ => PendingDeviceActionKind.RemoveTrusted
        };

        ShowDeviceActionDialog(device, kind);
    }

    /// <summary>
    /// Fills the shared confirmation overlay with the wording for `kind`. It records the id, name
    /// and kind so that `ConfirmDeviceActionDialog` later knows what to apply.
    /// </summary>
    private void ShowDeviceActionDialog(DeviceRow device, PendingDeviceActionKind kind)
    {
        _pendingDeviceActionId = device.Id;
        _pendingDeviceActionName = device.Name;
        _pendingDeviceActionKind = kind;

        switch (kind)
        {
            case PendingDeviceActionKind.RemoveTrusted:
                DeviceActionKickerText.Text = "REMOVE TRUSTED DEVICE";
                DeviceActionTitleText.Text = $"Remove {device.Name} from trusted devices?";
                DeviceActionBodyText.Text =
                    "This disconnects the phone immediately and revokes its saved link on this PC. " +
                    "Already-saved captures stay safe in your Capture library.";
                DeviceActionNoteLabelText.Text = "To link again later";
                DeviceActionNoteText.Text =
                    "Open \"Link an Android device\" on JalsaLio Desktop and scan a new QR code or enter the 6-digit pairing code on your phone.";
                DeviceActionCancelButton.Content = "Keep Trusted";
                DeviceActionConfirmButton.Content = "Remove Device";
                break;

            case PendingDeviceActionKind.RemoveBlocked:
                DeviceActionKickerText.Text = "CLEAR BLOCKED RECORD";
                DeviceActionTitleText.Text = $"Remove {device.Name} from Blocked devices?";
                DeviceActionBodyText.Text =
                    "This clears the blocked entry and its suspended link from this PC. " +
                    "Already-saved captures stay untouched.";
                DeviceActionNoteLabelText.Text = "To connect again later";
                DeviceActionNoteText.Text =
                    "The phone cannot auto-reconnect with old credentials. Open \"Link an Android device\" to scan a new QR code or enter the 6-digit pairing code.";
                DeviceActionCancelButton.Content = "Cancel";
                DeviceActionConfirmButton.Content = "Remove Record";
                break;

            case PendingDeviceActionKind.BlockTrusted:
                DeviceActionKickerText.Text = "DEVICE ACCESS CONTROL";
                DeviceActionTitleText.Text = $"Block {device.Name}?";
                DeviceActionBodyText.Text =
                    "This disconnects the phone immediately and moves it to Blocked devices. " +
                    "Its saved captures stay in your library, and you can unblock and restore access anytime without re-scanning.";
                DeviceActionNoteLabelText.Text = "While blocked";
                DeviceActionNoteText.Text =
                    "All connection and capture uploads from this phone are automatically rejected until you unblock it under Blocked devices.";
                DeviceActionCancelButton.Content = "Keep Connected";
                DeviceActionConfirmButton.Content = "Block Device";
                break;
        }

        // Focus goes to the cancel button, so a stray Enter keeps the device as it is.
        DeviceActionDialog.Visibility = System.Windows.Visibility.Visible;
        DeviceActionCancelButton.Focus();
    }

    /// <summary>
    /// Clearing the id is enough to disarm the dialog, because the confirm handler returns when the
    /// id is blank. The kind is left unchanged.
    /// </summary>
    private void CancelDeviceActionDialog(object sender, System.Windows.RoutedEventArgs e)
    {
        _pendingDeviceActionId = null;
        _pendingDeviceActionName = null;
        DeviceActionDialog.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Reads the pending values into locals and clears the fields before acting, so a second
    /// confirm click finds no id and does nothing. A blank stored name falls back to "Android
    /// device" in the toast text.
    /// </summary>
    private void ConfirmDeviceActionDialog(object sender, System.Windows.RoutedEventArgs e)
    {
        var deviceId = _pendingDeviceActionId;
        var displayName = string.IsNullOrWhiteSpace(_pendingDeviceActionName)
            ? "Android device"
            : _pendingDeviceActionName;
        var kind = _pendingDeviceActionKind;

        _pendingDeviceActionId = null;
        _pendingDeviceActionName = null;
        DeviceActionDialog.Visibility = System.Windows.Visibility.Collapsed;

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        // Each server call returns the new state, and `RenderState` draws it at once. The toast
        // then reports the action.
        switch (kind)
        {
            case PendingDeviceActionKind.RemoveTrusted:
                RenderState(_server.RemoveTrustedDevice(deviceId));
                ShowQrRenameToast($"Removed {displayName} from trusted devices", true);
                break;

            case PendingDeviceActionKind.RemoveBlocked:
                RenderState(_server.RemoveBlockedDevice(deviceId));
                ShowQrRenameToast($"Removed {displayName} from Blocked devices", true);
                break;

            case PendingDeviceActionKind.BlockTrusted:
                RenderState(_server.BlockDevice(deviceId));
                ShowQrRenameToast($"Blocked {displayName} — moved to Blocked devices", true);
                break;
        }
    }

    /// <summary>
    /// Opens the unblock dialog from the blocked list only. Unlike `ToggleBlockDevice`, it does not
    /// search the trusted list.
    /// </summary>
    private void OpenUnblockDialog(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string deviceId })
        {
            return;
        }

        var device = _blockedDevices.FirstOrDefault(row => row.Id == deviceId);
        if (device is not null)
        {
            ShowUnblockDeviceDialog(device);
        }
    }

    /// <summary>
    /// Builds the unblock overlay from the device row and the device limit. It uses the last
    /// rendered state when there is one, and otherwise asks the server for it.
    /// </summary>
    private void ShowUnblockDeviceDialog(DeviceRow device)
    {
        _pendingUnblockDeviceId = device.Id;
        var state = _lastState ?? _server.GetState();
        var limitReached = IsDeviceLimitReached(state);

        UnblockDialogTitleText.Text = $"Unblock {device.Name}?";
        UnblockDialogBlockedAtText.Text = string.IsNullOrWhiteSpace(device.BlockedAtText)
            ? "Status: Currently blocked"
            : device.BlockedAtText;
        UnblockDialogStatsText.Text =
            $"Past activity: {device.ImagesText} captures · {device.BytesText}";
        UnblockDialogFingerprintText.Text =
            $"Key fingerprint: {device.FingerprintText}";

        // The restore button is hidden when the entry cannot restore trust. It is shown but
        // disabled when trust could be restored but every trusted slot is taken.
        var restoreEnabled = device.CanRestoreTrust && !limitReached;
        UnblockAndRestoreButton.IsEnabled = restoreEnabled;
        UnblockAndRestoreButton.Visibility = device.CanRestoreTrust
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        // The full-slots case is checked first, so it wins even for a legacy entry that cannot
        // restore trust.
        if (limitReached)
        {
            // When the state reports no positive `MaxDevices`, the notice shows 6 as the limit.
            var limit = state.MaxDevices > 0 ? state.MaxDevices : 6;
            UnblockDialogSubtitleText.Text =
                "All trusted device slots are currently occupied.";
            UnblockDialogNoticeText.Text =
                $"All {limit} trusted slots are full. Remove a trusted device first to restore " +
                $"{device.Name}, or click 'Unblock & Prepare Fresh Link' to clear this block for later pairing.";
            UnblockDialogNoticePanel.Visibility = System.Windows.Visibility.Visible;
            UnblockAndScanQrButton.Content = "Unblock & Clear Block";
        }
        else if (!device.CanRestoreTrust)
        {
            UnblockDialogSubtitleText.Text =
                "Unblocking this phone clears its block record so it can pair with a new QR scan.";
            UnblockDialogNoticeText.Text =
                "Previous signing credentials are unavailable for this legacy blocked entry, " +
                "so the phone must scan a fresh QR code after unblocking.";
            UnblockDialogNoticePanel.Visibility = System.Windows.Visibility.Visible;
            UnblockAndScanQrButton.Content = "Unblock & Scan New QR";
        }
        else
        {
            UnblockDialogSubtitleText.Text =
                "Restore this phone's trusted link immediately so it can reconnect without scanning, " +
                "or clear old keys to pair with a fresh QR code.";
            UnblockDialogNoticePanel.Visibility = System.Windows.Visibility.Collapsed;
            UnblockAndScanQrButton.Content = "Unblock & Scan New QR";
        }

        UnblockDeviceDialog.Visibility = System.Windows.Visibility.Visible;
    }

    private void CancelUnblockDialog(object sender, System.Windows.RoutedEventArgs e)
    {
        _pendingUnblockDeviceId = null;
        UnblockDeviceDialog.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Unblocks and tries to put the device back in the trusted list. The name is looked up before
    /// the new state is rendered, and the raw id is used when the row can't be found.
    /// </summary>
    private void ConfirmUnblockAndRestore(object sender, System.Windows.RoutedEventArgs e)
    {
        var deviceId = _pendingUnblockDeviceId;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            UnblockDeviceDialog.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        var deviceName = _blockedDevices.FirstOrDefault(row => row.Id == deviceId)?.Name ?? deviceId;
        _pendingUnblockDeviceId = null;
        UnblockDeviceDialog.Visibility = System.Windows.Visibility.Collapsed;

        var nextState = _server.UnblockDevice(deviceId, reconnectTrusted: true);
        RenderState(nextState);

        // If restoring failed because the trusted list filled up between dialog open and confirm,
        // surface the reason via toast instead of silently leaving the device blocked.
        if (nextState.Devices.Any(d => d.Id == deviceId && d.IsBlocked))
        {
            ShowQrRenameToast($"Could not restore {deviceName} — trusted device slots are full", false);
        }
        else
        {
            ShowQrRenameToast($"✓ Unblocked {deviceName} — restored to Trusted devices", true);
        }
    }

    /// <summary>
    /// Unblocks without keeping the old trust. The link dialog opens only if the new state has a
    /// free trusted slot, and otherwise the toast asks the user to remove a device first.
    /// </summary>
    private void ConfirmUnblockAndScanQr(object sender, System.Windows.RoutedEventArgs e)
    {
        var deviceId = _pendingUnblockDeviceId;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            UnblockDeviceDialog.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        var deviceName = _blockedDevices.FirstOrDefault(row => row.Id == deviceId)?.Name ?? deviceId;
        _pendingUnblockDeviceId = null;
        UnblockDeviceDialog.Visibility = System.Windows.Visibility.Collapsed;

        var nextState = _server.UnblockDevice(deviceId, reconnectTrusted: false);
        RenderState(nextState);

        if (!IsDeviceLimitReached(nextState))
        {
            ShowLink(sender, e);
            ShowQrRenameToast($"✓ Unblocked {deviceName} — scan QR code on Android to link", true);
        }
        else
        {
            ShowQrRenameToast($"✓ Unblocked {deviceName} — remove a trusted device before linking", true);
        }
    }

    /// <summary>
    /// Shared by the top-bar and Devices toggles. A stopped receiver starts at once, and a running
    /// one stops at once when no phone is connected; otherwise the stop dialog first says how many
    /// phones would be cut off.
    /// </summary>
    private async void ToggleServer(object sender, System.Windows.RoutedEventArgs e)
    {
        var state = _server.GetState();
        if (state.Running && state.Stats.ConnectedDevices > 0)
        {
            var count = state.Stats.ConnectedDevices;
            StopDialogDeviceCountText.Text = $"{count} connected device{(count == 1 ? "" : "s")} will be disconnected.";
            StopReceiverDialog.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        await SetReceiverRunningAsync(!state.Running);
    }

    private void CancelStopReceiver(object sender, System.Windows.RoutedEventArgs e)
    {
        StopReceiverDialog.Visibility = System.Windows.Visibility.Collapsed;
    }

    private async void ConfirmStopReceiver(object sender, System.Windows.RoutedEventArgs e)
    {
        StopReceiverDialog.Visibility = System.Windows.Visibility.Collapsed;
        await SetReceiverRunningAsync(false);
    }

    /// <summary>
    /// Starts or stops the receiver, then draws the state it ends in. A failure, such as a port
    /// already in use, is logged and added as an error activity instead of escaping the async
    /// click handlers.
    /// </summary>
    private async Task SetReceiverRunningAsync(bool run)
    {
        try
        {
            await (run ? _server.StartAsync() : _server.StopAsync());
        }
        catch (Exception ex)
        {
            _logger.Write(run ? "Receiver start failed" : "Receiver stop failed", ex);
            AddActivity(new ActivityItem(
                Guid.NewGuid().ToString("N"),
                "error",
                (run ? "Receiver start failed: " : "Receiver stop failed: ") + ex.Message,
                DateTimeOffset.Now));
        }

        RenderState(_server.GetState());
    }

    private void RefreshDevices(object sender, System.Windows.RoutedEventArgs e) => RenderState(_server.GetState());

    /// <summary>
    /// Single-click handler for the latest preview. After a double-click this handler runs once
    /// more on the following mouse-up; the suppress flag makes it swallow that event instead of
    /// reopening the viewer in windowed mode.
    /// </summary>
    private void ShowLatestCaptureViewer(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_suppressNextLatestPreviewMouseUp)
        {
            _suppressNextLatestPreviewMouseUp = false;
            e.Handled = true;
            return;
        }

        OpenLatestCaptureViewer(liveUpdates: true);
    }

    /// <summary>
    /// A double-click opens the viewer and switches it straight to fullscreen. Fullscreen is
    /// toggled only if the viewer actually became visible, since opening does nothing when there is
    /// no latest image.
    /// </summary>
    private void ShowLatestCaptureViewerOnDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount < 2)
        {
            return;
        }

        _suppressNextLatestPreviewMouseUp = true;
        OpenLatestCaptureViewer(liveUpdates: true);
        if (CaptureViewer.Visibility == System.Windows.Visibility.Visible)
        {
            ToggleCaptureViewerFullScreen();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Collects the viewer's title, device, size, id and path. A live `_lastCapture` wins over
    /// `_latestSavedCapture` for each value, with fixed fallback text or 0 bytes when both are
    /// missing.
    /// </summary>
    private void OpenLatestCaptureViewer(bool liveUpdates)
    {
        if (LatestImage.Source is null)
        {
            return;
        }

        var title = _lastCapture?.FileName ?? _latestSavedCapture?.FileName ?? "Latest capture";
        var device = _lastCapture?.DeviceName ?? _latestSavedCapture?.DeviceName ?? "Linked Android device";
        var bytes = _lastCapture?.DataLength ?? _latestSavedCapture?.DataLength ?? 0;
        string? captureId = _lastCapture?.CaptureId ?? _latestSavedCapture?.CaptureId;
        // For a live capture the path is built from its folder and file name, and for a saved
        // capture its stored `FilePath` is used as is.
        string? filePath = _lastCapture is not null
            ? Path.Combine(_lastCapture.FolderPath, _lastCapture.FileName)
            : _latestSavedCapture?.FilePath;
        ImageSource imageSource = LatestImage.Source;

        // When there is no live capture and the saved file is JPEG or PNG, the viewer loads the
        // file from disk. If loading fails, the current preview image is kept instead.
        if (_lastCapture is null &&
            _latestSavedCapture is { Format: "JPEG" or "PNG" } savedLatest &&
            File.Exists(savedLatest.FilePath))
        {
            try
            {
                imageSource = BitmapFromBytes(_server.LoadFile(savedLatest.FilePath));
            }
            catch
            {
                // Keep the captured preview if the saved file changes while opening.
            }
        }

        ShowCaptureViewer(
            imageSource,
            title,
            $"{device} | {FormatBytes(bytes)} | {CaptureViewerFixedZoomText}",
            showsLatest: true,
            liveUpdates: liveUpdates,
            captureId: captureId,
            filePath: filePath);
    }

    /// <summary>
    /// With a preview on screen, the viewer opens and follows new captures only when a live capture
    /// exists. With no preview but a saved capture, the saved file path goes to `OpenCaptureFile`
    /// instead.
    /// </summary>
    private void OpenLatestCaptureFromButton(object sender, System.Windows.RoutedEventArgs e)
    {
        if (LatestImage.Source is not null)
        {
            OpenLatestCaptureViewer(liveUpdates: _lastCapture is not null);
            return;
        }

        if (_latestSavedCapture is not null)
        {
            OpenCaptureFile(_latestSavedCapture.FilePath);
        }
    }

    /// <summary>
    /// Reveal prefers the saved capture's path and only then the live capture's path. This is the
    /// reverse of the order used to open the viewer.
    /// </summary>
    private void RevealLatestCaptureFromButton(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_latestSavedCapture is not null)
        {
            ShowCaptureInFolder(_latestSavedCapture.FilePath);
            return;
        }

        if (_lastCapture is not null)
        {
            ShowCaptureInFolder(Path.Combine(_lastCapture.FolderPath, _lastCapture.FileName));
        }
    }

    /// <summary>
    /// Shared wheel-zoom handler for the three viewports; the sender decides which image it zooms.
    /// Each notch multiplies the scale by 1.3 within the range 1 to 8. For example, 1.0 goes to 1.3
    /// and 1.69, and 6.5 is capped at 8, a factor of about 1.23.
    /// </summary>
    private void ZoomPreviewImage(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        System.Windows.Controls.Image? image = sender switch
        {
            _ when sender == LatestImageViewport => LatestImage,
            _ when sender == FilePreviewViewport => FilePreviewImage,
            _ when sender == CaptureViewerViewport => CaptureViewerImage,
            _ => null
        };

        if (image?.Source is null)
        {
            return;
        }

        var transform = EnsurePreviewTransform(image);
        var matrix = transform.Matrix;
        // A scale of zero or less is read as 1, so the factor below never divides by zero.
        var currentScale = matrix.M11 <= 0 ? 1.0 : matrix.M11;
        var nextScale = e.Delta > 0
            ? Math.Min(PreviewMaxZoom, currentScale * PreviewZoomStep)
            : Math.Max(PreviewMinZoom, currentScale / PreviewZoomStep);

        // Returning to 1x resets to the identity matrix instead of scaling, which also removes any
        // pan offset left from zooming about the cursor.
        if (Math.Abs(nextScale - PreviewMinZoom) < 0.001)
        {
            transform.Matrix = System.Windows.Media.Matrix.Identity;
            e.Handled = true;
            return;
        }

        // `ScaleAt` multiplies the current matrix, so it needs the ratio of new to old scale.
        // Scaling about the cursor keeps the point under the mouse fixed.
        var factor = nextScale / currentScale;
        var point = e.GetPosition(image);
        matrix.ScaleAt(factor, factor, point.X, point.Y);
        transform.Matrix = matrix;
        e.Handled = true;
    }

    /// <summary>
    /// Makes sure the image's render transform is a `MatrixTransform` that zoom code can edit. Any
    /// other kind of render transform is replaced by an identity matrix.
    /// </summary>
    private static MatrixTransform EnsurePreviewTransform(System.Windows.Controls.Image image)
    {
        if (image.RenderTransform is MatrixTransform existing)
        {
            return existing;
        }

        existing = new MatrixTransform(System.Windows.Media.Matrix.Identity);
        image.RenderTransform = existing;
        return existing;
    }

    private static void ResetPreviewZoom(System.Windows.Controls.Image image)
    {
        var transform = EnsurePreviewTransform(image);
        transform.Matrix = System.Windows.Media.Matrix.Identity;
    }

    /// <summary>
    /// The viewer starts at a fixed 1.3x zoom when it shows the latest capture, is fullscreen or
    /// follows live captures. Otherwise it starts at fit, which is 1x. The meta label is updated to
    /// match either way.
    /// </summary>
    private void ApplyCaptureViewerDefaultZoom()
    {
        var fixedZoom = _captureViewerShowsLatest || _isCaptureViewerFullScreen || _captureViewerLiveUpdates;
        if (fixedZoom)
        {
            ApplyFixedPreviewZoom(
                CaptureViewerImage,
                LivePreviewFixedZoom,
                retryAfterLayout: true);
        }
        else
        {
            ResetPreviewZoom(CaptureViewerImage);
        }

        UpdateCaptureViewerZoomLabel(fixedZoom);
    }

    /// <summary>
    /// Swaps only a known suffix at the end of the meta text. Text that ends with neither the fit
    /// nor the fixed-zoom constant is left alone.
    /// </summary>
    private void UpdateCaptureViewerZoomLabel(bool fixedZoom)
    {
        var current = CaptureViewerMeta.Text;
        var suffix = fixedZoom ? CaptureViewerFixedZoomText : CaptureViewerFitText;
        if (current.EndsWith(CaptureViewerFitText, StringComparison.OrdinalIgnoreCase))
        {
            CaptureViewerMeta.Text = current[..^CaptureViewerFitText.Length] + suffix;
        }
        else if (current.EndsWith(CaptureViewerFixedZoomText, StringComparison.OrdinalIgnoreCase))
        {
            CaptureViewerMeta.Text = current[..^CaptureViewerFixedZoomText.Length] + suffix;
        }
    }

    /// <summary>
    /// Sets a zoom centred on the image. Before layout the image has no size yet, so the size is
    /// estimated by fitting the source into the viewport.
    /// </summary>
    private void ApplyFixedPreviewZoom(System.Windows.Controls.Image image, double zoom, bool retryAfterLayout)
    {
        if (image.Source is null)
        {
            ResetPreviewZoom(image);
            return;
        }

        var width = image.ActualWidth;
        var height = image.ActualHeight;
        if ((width <= 0 || height <= 0) && image.Source is not null)
        {
            // Example: a 1080x2400 source in a 1120x720 viewport gives fitZoom = min(1.037, 0.3) =
            // 0.3. That makes it 324x720, with its centre at (162, 360).
            var imgWidth = image.Source.Width;
            var imgHeight = image.Source.Height;
            var viewportWidth = CaptureViewerViewport.ActualWidth > 0
                ? CaptureViewerViewport.ActualWidth
                : CaptureViewerViewportContainer.ActualWidth;
            var viewportHeight = CaptureViewerViewport.ActualHeight > 0
                ? CaptureViewerViewport.ActualHeight
                : CaptureViewerViewportContainer.ActualHeight;

            // When neither the viewport nor its container has been measured, the window size is
            // used instead, or 1120x720 if the window has no size either.
            if (viewportWidth <= 0)
            {
                viewportWidth = ActualWidth > 0 ? ActualWidth : 1120.0;
            }

            if (viewportHeight <= 0)
            {
                viewportHeight = ActualHeight > 0 ? ActualHeight : 720.0;
            }

            if (imgWidth > 0 && imgHeight > 0 && viewportWidth > 0 && viewportHeight > 0)
            {
                var fitZoom = Math.Min(viewportWidth / imgWidth, viewportHeight / imgHeight);
                width = imgWidth * fitZoom;
                height = imgHeight * fitZoom;
            }
        }
        // With no size known, the centre falls back to (0,0), so the zoom pivots on the top-left
        // corner until the retry below runs.
        var centerX = width > 0 ? width / 2 : 0;
        var centerY = height > 0 ? height / 2 : 0;

        var transform = EnsurePreviewTransform(image);
        var matrix = System.Windows.Media.Matrix.Identity;
        matrix.ScaleAt(zoom, zoom, centerX, centerY);
        transform.Matrix = matrix;

        // After layout, at Render priority, the zoom is set again about the measured centre. This
        // replaces the estimate when the real size differs.
        if (retryAfterLayout)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (image.Source is not null && image.ActualWidth > 0 && image.ActualHeight > 0)
                {
                    var w2 = image.ActualWidth / 2;
                    var h2 = image.ActualHeight / 2;
                    var m2 = System.Windows.Media.Matrix.Identity;
                    m2.ScaleAt(zoom, zoom, w2, h2);
                    EnsurePreviewTransform(image).Matrix = m2;
                }
            }), DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Opens the selected file's preview in the viewer. The viewer gets the preview image already
    /// loaded, not a new read from disk.
    /// </summary>
    private void ShowSelectedFileViewerOnDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount < 2)
        {
            return;
        }

        // Suppress the next mouse-up so single-click zoom does not toggle.
        _suppressNextFilePreviewMouseUp = true;

        // Reset zoom for clean view.
        if (FilePreviewImage.RenderTransform is System.Windows.Media.MatrixTransform existingTransform)
        {
            existingTransform.Matrix = System.Windows.Media.Matrix.Identity;
        }

        // The suppress flag is set and the zoom reset before these checks, so they happen even
        // when nothing is opened.
        var selectedCapture = FileList.SelectedItem as JalsaLio.Native.Models.SavedCapture;
        if (selectedCapture is null || FilePreviewImage.Source is null)
        {
            return;
        }

        // The viewer opens with no live updates and not as the latest capture, so it starts at fit
        // unless fullscreen is already on.
        ShowCaptureViewer(
            FilePreviewImage.Source,
            selectedCapture.FileName,
            $"{selectedCapture.DeviceName} | {FormatBytes(selectedCapture.DataLength)} | {CaptureViewerFitText}",
            showsLatest: false,
            liveUpdates: false,
            captureId: selectedCapture.CaptureId,
            filePath: selectedCapture.FilePath);
    }

    /// <summary>
    /// A click on the file preview toggles between 1x and 8x about the click point. An M11 above 1
    /// means it is zoomed, so the click resets it.
    /// </summary>
    private void ToggleFilePreviewZoom(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_suppressNextFilePreviewMouseUp)
        {
            _suppressNextFilePreviewMouseUp = false;
            return;
        }

        if (FilePreviewImage.Source is null)
        {
            return;
        }

        var transform = EnsurePreviewTransform(FilePreviewImage);
        var matrix = transform.Matrix;
        if (matrix.M11 > PreviewMinZoom)
        {
            transform.Matrix = System.Windows.Media.Matrix.Identity;
            return;
        }

        var point = e.GetPosition(FilePreviewImage);
        matrix.ScaleAt(PreviewMaxZoom, PreviewMaxZoom, point.X, point.Y);
        transform.Matrix = matrix;
    }

    /// <summary>
    /// Stores the viewer flags, id and path before applying the default zoom, because that step
    /// reads the flags to choose between fixed zoom and fit.
    /// </summary>
    private void ShowCaptureViewer(
        ImageSource imageSource,
        string title,
        string meta,
        bool showsLatest,
        bool liveUpdates,
        string? captureId = null,
        string? filePath = null)
    {
        _captureViewerShowsLatest = showsLatest;
        _captureViewerLiveUpdates = liveUpdates;
        _captureViewerCaptureId = captureId;
        _captureViewerFilePath = filePath;
        CaptureViewerEmptyText.Visibility = System.Windows.Visibility.Collapsed;
        CaptureViewerImage.Source = imageSource;
        CaptureViewerTitle.Text = string.IsNullOrWhiteSpace(title) ? "Latest capture" : title;
        CaptureViewerMeta.Text = meta;
        CaptureViewer.Visibility = System.Windows.Visibility.Visible;
        ApplyCaptureViewerDefaultZoom();
        // The viewer takes focus so keyboard input goes to it while it is open.
        CaptureViewer.Focus();
    }

    private void CloseCaptureViewer(object sender, System.Windows.RoutedEventArgs e)
    {
        CloseCaptureViewer();
    }

    /// <summary>
    /// Releases an ongoing pan's mouse capture first, so the viewport does not keep receiving mouse
    /// input after it is hidden. It then clears the image, zoom and flags and leaves fullscreen.
    /// </summary>
    private void CloseCaptureViewer()
    {
        if (_isPanningCaptureViewer)
        {
            _isPanningCaptureViewer = false;
            CaptureViewerViewport.ReleaseMouseCapture();
            CaptureViewerViewport.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        CaptureViewer.Visibility = System.Windows.Visibility.Collapsed;
        CaptureViewerEmptyText.Visibility = System.Windows.Visibility.Collapsed;
        CaptureViewerImage.Source = null;
        ResetPreviewZoom(CaptureViewerImage);
        _captureViewerShowsLatest = false;
        _captureViewerLiveUpdates = false;
        _captureViewerCaptureId = null;
        _captureViewerFilePath = null;
        ExitCaptureViewerFullScreen();
    }

    /// <summary>
    /// The QR scanner service gets every key except keys typed into a text box, and it gets them
    /// before any shortcut handling. So F11 and Escape reach the scanner too.
    /// </summary>
    private void HandleWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.OriginalSource is not System.Windows.Controls.TextBox)
        {
            _qrScannerService.ProcessKeyInput(e.Key, GetCharFromKey(e.Key));
        }

        // F11 opens the latest capture if the viewer is hidden, then toggles fullscreen only if
        // the viewer is now showing. It returns either way, so F11 never reaches the Escape chain.
        if (e.Key == Key.F11)
        {
            // F11 should work when the Capture Viewer is visible, or when not.
            if (CaptureViewer.Visibility != System.Windows.Visibility.Visible)
            {
                OpenLatestCaptureViewer(liveUpdates: true);
            }

            if (CaptureViewer.Visibility == System.Windows.Visibility.Visible)
            {
                ToggleCaptureViewerFullScreen();
                e.Handled = true;
            }

            return;
        }

        // Escape closes one overlay per press, in this order: help, unblock, device action, test
        // scan, then scanner.
        if (e.Key == Key.Escape &&
            HelpGuideDialog.Visibility == System.Windows.Visibility.Visible)
        {
            HelpGuideDialog.Visibility = System.Windows.Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape &&
            UnblockDeviceDialog.Visibility == System.Windows.Visibility.Visible)
        {
            CancelUnblockDialog(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape &&
            DeviceActionDialog.Visibility == System.Windows.Visibility.Visible)
        {
            CancelDeviceActionDialog(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape &&
            TestQrScanDialog.Visibility == System.Windows.Visibility.Visible)
        {
            TestQrScanDialog.Visibility = System.Windows.Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape &&
            QrScannerDialog.Visibility == System.Windows.Visibility.Visible)
        {
            QrScannerDialog.Visibility = System.Windows.Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        // The clear-feed and stop-receiver dialogs are not closed here, but while they are open
        // Escape cannot close the link dialog.
        var secondaryDialogVisible = ClearFeedDialog.Visibility == System.Windows.Visibility.Visible ||
                                     UnblockDeviceDialog.Visibility == System.Windows.Visibility.Visible ||
                                     DeviceActionDialog.Visibility == System.Windows.Visibility.Visible ||
                                     StopReceiverDialog.Visibility == System.Windows.Visibility.Visible ||
                                     TestQrScanDialog.Visibility == System.Windows.Visibility.Visible ||
                                     QrScannerDialog.Visibility == System.Windows.Visibility.Visible ||
                                     HelpGuideDialog.Visibility == System.Windows.Visibility.Visible;

        // Escape closes the link dialog only when the viewer is hidden and no other dialog is open
        // above it.
        if (e.Key == Key.Escape &&
            CaptureViewer.Visibility != System.Windows.Visibility.Visible &&
            LinkDeviceDialog.Visibility == System.Windows.Visibility.Visible &&
            !secondaryDialogVisible)
        {
            BeginLinkDialogExit();
            e.Handled = true;
            return;
        }

        if (CaptureViewer.Visibility != System.Windows.Visibility.Visible)
        {
            return;
        }

        // In the viewer, the first Escape leaves fullscreen and a second one closes the viewer.
        if (e.Key == Key.Escape)
        {
            if (_isCaptureViewerFullScreen)
            {
                ExitCaptureViewerFullScreen();
            }
            else
            {
                CloseCaptureViewer();
            }

            e.Handled = true;
        }
    }

    /// <summary>
    /// Turns a key into the character a scanner would type, or null for keys it does not cover. For
    /// example, Shift+A gives 'A' and NumPad7 gives '7'.
    /// </summary>
    private static char? GetCharFromKey(System.Windows.Input.Key key)
    {
        var shiftDown = System.Windows.Input.Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // A-Z
        if (key >= Key.A && key <= Key.Z)
        {
            var value = (char)('a' + (key - Key.A));
            return shiftDown ? char.ToUpperInvariant(value) : value;
        }

        // D0-D9 (not in Numpad)
        if (key >= Key.D0 && key <= Key.D9)
        {
            // Shift with a top-row digit gives null, so shifted symbols are not sent as digits.
            // Numpad digits ignore Shift.
            return shiftDown
                ? null
                : (char)('0' + (key - Key.D0));
        }

        // NumPad0-NumPad9
        if (key >= Key.NumPad0 && key <= Key.NumPad9)
        {
            return (char)('0' + (key - Key.NumPad0));
        }

        // OemMinus / Subtract (Hyphen)
        if (key == Key.OemMinus || key == Key.Subtract)
        {
            // Minus gives '_' with Shift. Period and slash give the same character with or without
            // Shift.
            return shiftDown ? '_' : '-';
        }

        // OemPeriod / Decimal (Dot)
        if (key == Key.OemPeriod || key == Key.Decimal)
        {
            return '.';
        }

        // Divide / Oem2
        if (key == Key.Divide || key == Key.Oem2)
        {
            return '/';
        }

        // Space
        if (key == Key.Space)
        {
            return ' ';
        }

        return null;
    }
}
