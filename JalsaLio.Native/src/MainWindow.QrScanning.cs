/*
 * Renames captures to claim numbers that come from QR scans, keeps the window's capture state in
 * step when captures are renamed or deleted, and runs the QR reader dialogs and the full-screen,
 * pannable capture viewer. A scanned or typed claim number is normalized by ClaimNumberFormatter
 * and applied through _server.RenameSavedCapture to whichever capture the visible view treats as
 * active. The result is reported in a toast banner. The rename and delete handlers patch _files,
 * rebuild the visible list, and update _lastCapture, _latestSavedCapture and the viewer's tracked
 * id and path so they all agree. Full-screen mode saves the window placement before changing it
 * and restores it afterwards, with _suppressWindowPlacementSave raised during both.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using JalsaLio.Native.Models;
using JalsaLio.Native.Services;
using FormsScreen = System.Windows.Forms.Screen;

namespace JalsaLio.Native;

public partial class MainWindow
{
    /// <summary>
    /// Renames one capture to the normalized claim number. The target depends on which view is
    /// visible: the viewer's title, the list selection, or otherwise the last received capture,
    /// with the first file as a fallback. On success it patches _files, _lastCapture and the viewer
    /// title, switches to the files view and selects the renamed row. Every outcome except a blank
    /// scan ends in a toast.
    /// </summary>
    private void HandleQrCodeScanned(string qrCodeText)
    {
        // Blank or whitespace-only scans are dropped silently, with no toast.
        if (string.IsNullOrWhiteSpace(qrCodeText)) return;

        var clean = qrCodeText.Trim();
        // Validation runs on the trimmed text, and the error toast quotes the trimmed text rather
        // than the raw scan.
        if (!ClaimNumberFormatter.TryNormalizeClaimNumber(clean, out var normalized))
        {
            ShowQrRenameToast($"Invalid claim format '{clean}'. Must match xxxxx-xx-xxxxxxxx (e.g. 10985-03-20030800).", false);
            return;
        }

        SavedCapture? active = null;
        if (CaptureViewer.Visibility == Visibility.Visible)
        {
            // The viewer title may hold either a file name or a full path, so both are compared
            // case-insensitively against the server's saved list.
            active = _server.ListSavedCaptures().FirstOrDefault(c => 
                c.FileName.Equals(CaptureViewerTitle.Text, StringComparison.OrdinalIgnoreCase) || 
                c.FilePath.Equals(CaptureViewerTitle.Text, StringComparison.OrdinalIgnoreCase));
            
            // When the title matches no saved capture, the code falls back to the last received
            // capture looked up by id, and then to the first entry of _files.
            if (active == null)
            {
                active = (_lastCapture != null 
                    ? _server.ListSavedCaptures().FirstOrDefault(c => c.CaptureId == _lastCapture.CaptureId) 
                    : null) ?? _files.FirstOrDefault();
            }
        }
        else if (FilesView.Visibility == Visibility.Visible)
        {
            // In the files view, an explicit selection takes priority over the last received
            // capture.
            if (FileList.SelectedItem is SavedCapture selected)
            {
                active = selected;
            }
            else if (_lastCapture != null)
            {
                // If _lastCapture is set but its id is no longer in the server's list, active
                // stays null and the scan reports that there is no capture to rename.
                active = _server.ListSavedCaptures().FirstOrDefault(c => c.CaptureId == _lastCapture.CaptureId);
            }
            else
            {
                active = _files.FirstOrDefault() ?? _server.ListSavedCaptures().FirstOrDefault();
            }
        }
        else 
        {
            if (_lastCapture != null)
            {
                active = _server.ListSavedCaptures().FirstOrDefault(c => c.CaptureId == _lastCapture.CaptureId);
            }
            else
            {
                active = _files.FirstOrDefault() ?? _server.ListSavedCaptures().FirstOrDefault();
            }
        }

        if (active == null)
        {
            ShowQrRenameToast($"Scanned: '{normalized}' (No active capture to rename)", false);
            return;
        }

        // RenameSavedCapture returns the updated record, or null when the rename fails. Everything
        // below uses updated rather than active, because the name and path have changed.
        var updated = _server.RenameSavedCapture(active.CaptureId, normalized);
        if (updated != null)
        {
            // Only the first row with the same id is swapped. The list item is replaced, not
            // mutated, so bindings see the new record.
            for (int i = 0; i < _files.Count; i++)
            {
                if (_files[i].CaptureId == updated.CaptureId)
                {
                    _files[i] = updated;
                    break;
                }
            }

            if (_lastCapture != null && _lastCapture.CaptureId == updated.CaptureId)
            {
                // The record copy keeps all other fields of _lastCapture. FolderPath is taken from
                // the new file path, so a path like C:\x\name gives C:\x, and a path with no
                // directory part gives an empty string.
                _lastCapture = _lastCapture with
                {
                    FileName = updated.FileName,
                    FolderPath = Path.GetDirectoryName(updated.FilePath) ?? ""
                };
                _latestSavedCapture = updated;
                RenderLatestSavedCapture(updated);
            }

            if (CaptureViewer.Visibility == Visibility.Visible)
            {
                CaptureViewerTitle.Text = updated.FileName;
            }

            // When another view was showing, the list is refreshed before the switch so that the
            // row lookup below runs on current data.
            if (FilesView.Visibility != Visibility.Visible)
            {
                RefreshFilesList();
                ShowOnly(FilesView);
            }

            // The row is looked up by id in _files as it stands after any refresh, so the
            // selection targets the list's own instance.
            var row = _files.FirstOrDefault(f => f.CaptureId == updated.CaptureId);
            if (row != null)
            {
                FileList.SelectedItem = row;
                FileList.ScrollIntoView(row);
            }

            ShowQrRenameToast($"✓ Renamed active capture to: {updated.FileName}", true);
        }
        else
        {
            ShowQrRenameToast($"Failed to rename capture to '{normalized}'", false);
        }
    }

    /// <summary>
    /// Applies a rename reported for any capture. A row matches by id or by case-insensitive path.
    /// A capture not already listed is inserted at index 0, which treats it as the newest.
    /// </summary>
    private void HandleCaptureRenamed(SavedCapture updated)
    {
        var matchedExisting = false;

        for (var index = 0; index < _files.Count; index++)
        {
            if (_files[index].CaptureId == updated.CaptureId ||
                string.Equals(_files[index].FilePath, updated.FilePath, StringComparison.OrdinalIgnoreCase))
            {
                _files[index] = updated;
                matchedExisting = true;
                break;
            }
        }

        if (!matchedExisting)
        {
            _files.Insert(0, updated);
        }

        // The visible list is rebuilt before the selection is touched, so the selection is set
        // against the refreshed list.
        RebuildVisibleFiles();

        if (FileList.SelectedItem is SavedCapture selected && selected.CaptureId == updated.CaptureId)
        {
            FileList.SelectedItem = updated;
            // The details line reads name | format | size | received time, with the time in the
            // short general date format.
            FileDetailsText.Text = $"{updated.FileName} | {updated.Format} | {FormatBytes(updated.DataLength)} | {updated.ReceivedAt:g}";
        }

        if (_lastCapture != null && _lastCapture.CaptureId == updated.CaptureId)
        {
            _lastCapture = _lastCapture with
            {
                FileName = updated.FileName,
                FolderPath = Path.GetDirectoryName(updated.FilePath) ?? ""
            };
            _latestSavedCapture = updated;
            RenderLatestSavedCapture(updated);
        }

        // The latest-capture card is also refreshed when the renamed capture is the latest one or
        // is now first in _files.
        if (_latestSavedCapture?.CaptureId == updated.CaptureId || _files.FirstOrDefault()?.CaptureId == updated.CaptureId)
        {
            _latestSavedCapture = updated;
            RenderLatestSavedCapture(updated);
        }

        if (CaptureViewer.Visibility == Visibility.Visible)
        {
            // The viewer counts as showing this capture if its stored id, its stored path, or its
            // title matches either the new file name or the leaf of the new path. After a match,
            // the id, path and title are all rewritten so that later events can match by id.
            var isCurrent =
                (!string.IsNullOrWhiteSpace(_captureViewerCaptureId) &&
                 string.Equals(_captureViewerCaptureId, updated.CaptureId, StringComparison.Ordinal)) ||
                (!string.IsNullOrWhiteSpace(_captureViewerFilePath) &&
                 string.Equals(_captureViewerFilePath, updated.FilePath, StringComparison.OrdinalIgnoreCase)) ||
                CaptureViewerTitle.Text.Equals(updated.FileName, StringComparison.OrdinalIgnoreCase) ||
                CaptureViewerTitle.Text.Equals(Path.GetFileName(updated.FilePath), StringComparison.OrdinalIgnoreCase);

            if (isCurrent)
            {
                _captureViewerCaptureId = updated.CaptureId;
                _captureViewerFilePath = updated.FilePath;
                CaptureViewerTitle.Text = updated.FileName;
            }
        }

        UpdateCapturesCounterText();
    }

    /// <summary>
    /// Removes every capture matching captureId or filePath from window state. Either argument may
    /// be null or blank, and a blank argument never matches anything.
    /// </summary>
    private void HandleCaptureDeleted(string? captureId, string? filePath)
    {
        // This is worked out before anything is removed, because the fallback below needs to know
        // whether the viewer was showing the deleted capture. The title is compared against both
        // the leaf name and the full path.
        var viewerTargetsDeletedCapture = CaptureViewer.Visibility == Visibility.Visible && (
            (!string.IsNullOrWhiteSpace(captureId) && string.Equals(_captureViewerCaptureId, captureId, StringComparison.Ordinal)) ||
            (!string.IsNullOrWhiteSpace(filePath) &&
             !string.IsNullOrWhiteSpace(_captureViewerFilePath) &&
             string.Equals(_captureViewerFilePath, filePath, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(filePath) &&
             CaptureViewerTitle.Text.Equals(Path.GetFileName(filePath), StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(filePath) &&
             CaptureViewerTitle.Text.Equals(filePath, StringComparison.OrdinalIgnoreCase)));

        var deletedFromFilesIndex = -1;
        // The loop walks backwards so that RemoveAt does not shift indices it has yet to visit.
        // With several matches, the index ends at the lowest one removed: for matches at 5 and 2
        // it ends at 2.
        for (var index = _files.Count - 1; index >= 0; index--)
        {
            if ((!string.IsNullOrWhiteSpace(captureId) && _files[index].CaptureId == captureId) ||
                (!string.IsNullOrWhiteSpace(filePath) && string.Equals(_files[index].FilePath, filePath, StringComparison.OrdinalIgnoreCase)))
            {
                deletedFromFilesIndex = index;
                _files.RemoveAt(index);
            }
        }

        RebuildVisibleFiles();

        // The preview is cleared only when the current selection is the deleted capture.
        if (FileList.SelectedItem is SavedCapture selected &&
            ((!string.IsNullOrWhiteSpace(captureId) && selected.CaptureId == captureId) ||
             (!string.IsNullOrWhiteSpace(filePath) && string.Equals(selected.FilePath, filePath, StringComparison.OrdinalIgnoreCase))))
        {
            ClearFilePreview();
        }

        if (_lastCapture != null &&
            ((!string.IsNullOrWhiteSpace(captureId) && _lastCapture.CaptureId == captureId) ||
             (!string.IsNullOrWhiteSpace(filePath) && string.Equals(Path.Combine(_lastCapture.FolderPath, _lastCapture.FileName), filePath, StringComparison.OrdinalIgnoreCase))))
        {
            _lastCapture = null;
        }

        // The latest capture becomes the new head of _files, or null when the list is empty. It is
        // rendered only when no _lastCapture remains, so a surviving last capture keeps its
        // display.
        _latestSavedCapture = _files.FirstOrDefault();
        if (_lastCapture == null)
        {
            RenderLatestSavedCapture(_latestSavedCapture);
        }

        if (viewerTargetsDeletedCapture)
        {
            TryShowFallbackCaptureInViewer(deletedFromFilesIndex);
        }

        UpdateCapturesCounterText();
        // The "N0" format adds group separators, so 1234 shows as "1,234" under an en-US culture.
        ImagesReceivedText.Text = _files.Count.ToString("N0");
    }

    /// <summary>
    /// Picks a replacement image near the deleted position. The first pass walks forward from that
    /// index; the second walks backward from the index before it. The first capture that loads
    /// wins. Example: with 4 files left and a deleted index of 2, it tries 2 and 3, then 1 and 0.
    /// </summary>
    private void TryShowFallbackCaptureInViewer(int deletedIndex)
    {
        SavedCapture? nextCapture = null;
        System.Windows.Media.ImageSource? nextImage = null;

        if (_files.Count > 0)
        {
            // The index is clamped because deleting the last row leaves it equal to the count:
            // index 4 with 4 files left becomes 3. An index of -1 (nothing was removed from
            // _files) starts at 0, so the backward pass has nothing to try.
            var preferredStart = deletedIndex >= 0 ? Math.Min(deletedIndex, _files.Count - 1) : 0;
            for (var pass = 0; pass < 2 && nextImage == null; pass++)
            {
                if (pass == 0)
                {
                    for (var index = preferredStart; index < _files.Count; index++)
                    {
                        if (TryLoadFullResolutionCapture(_files[index], out nextImage))
                        {
                            nextCapture = _files[index];
                            break;
                        }
                    }
                }
                else
                {
                    for (var index = preferredStart - 1; index >= 0; index--)
                    {
                        if (TryLoadFullResolutionCapture(_files[index], out nextImage))
                        {
                            nextCapture = _files[index];
                            break;
                        }
                    }
                }
            }
        }

        if (nextCapture != null && nextImage != null)
        {
            _captureViewerCaptureId = nextCapture.CaptureId;
            _captureViewerFilePath = nextCapture.FilePath;
            CaptureViewerEmptyText.Visibility = Visibility.Collapsed;
            CaptureViewerImage.Source = nextImage;
            CaptureViewerTitle.Text = string.IsNullOrWhiteSpace(nextCapture.FileName) ? "Latest capture" : nextCapture.FileName;
            // The meta line names the fixed-zoom label whenever the viewer follows the latest
            // capture, is full screen, or takes live updates; otherwise it names the fit label.
            var zoomLabel = _captureViewerShowsLatest || _isCaptureViewerFullScreen || _captureViewerLiveUpdates
                ? CaptureViewerFixedZoomText
                : CaptureViewerFitText;
            var device = string.IsNullOrWhiteSpace(nextCapture.DeviceName) ? "Linked Android device" : nextCapture.DeviceName;
            CaptureViewerMeta.Text = $"{device} | {FormatBytes(nextCapture.DataLength)} | {zoomLabel}";
            ApplyCaptureViewerDefaultZoom();

            // The list selection follows the viewer only when the replacement is in the currently
            // visible list.
            if (_visibleFiles.Any(c => c.Id == nextCapture.Id))
            {
                FileList.SelectedItem = nextCapture;
            }

            return;
        }

        // In full screen the viewer stays open in a waiting state, with latest-tracking and live
        // updates turned back on. Outside full screen it simply closes.
        if (_isCaptureViewerFullScreen)
        {
            _captureViewerCaptureId = null;
            _captureViewerFilePath = null;
            _captureViewerShowsLatest = true;
            _captureViewerLiveUpdates = true;
            CaptureViewerImage.Source = null;
            ResetPreviewZoom(CaptureViewerImage);
            CaptureViewerTitle.Text = "No captures yet";
            CaptureViewerMeta.Text = "Deleted from Android · waiting for next capture";
            CaptureViewerEmptyText.Visibility = Visibility.Visible;
        }
        else
        {
            CloseCaptureViewer();
        }
    }

    /// <summary>
    /// Only JPEG or PNG captures whose file exists are tried. Any exception from loading or
    /// decoding becomes false, so an unreadable file just moves the fallback search on to the next
    /// candidate.
    /// </summary>
    private bool TryLoadFullResolutionCapture(SavedCapture capture, out System.Windows.Media.ImageSource? image)
    {
        image = null;
        if ((capture.Format is not ("JPEG" or "PNG")) ||
            string.IsNullOrWhiteSpace(capture.FilePath) ||
            !File.Exists(capture.FilePath))
        {
            return false;
        }

        try
        {
            image = BitmapFromBytes(_server.LoadFile(capture.FilePath));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void UpdateQrScannerUi(bool connected, string deviceName)
    {
        // Dispatcher.Invoke runs the update synchronously on the UI thread, so this method can be
        // called from any thread. The caller waits until the update is done.
        Dispatcher.Invoke(() =>
        {
            var brush = (System.Windows.Media.Brush)FindResource(connected ? "SuccessBrush" : "RedBrush");
            if (QrDialogStatusDot != null && QrDialogStatusText != null && QrDialogStatusPill != null && QrDialogDeviceNameText != null)
            {
                QrDialogStatusDot.Fill = brush;
                QrDialogStatusPill.Background = (System.Windows.Media.Brush)FindResource(connected ? "SuccessSoftBrush" : "RedSoftBrush");
                QrDialogStatusText.Text = connected ? "Connected" : "Disconnected";
                QrDialogStatusText.Foreground = (System.Windows.Media.Brush)FindResource(connected ? "SuccessTextBrush" : "RedTextBrush");
                // A blank device name is shown as a generic reader label when connected, or as a
                // not-detected message otherwise.
                QrDialogDeviceNameText.Text = string.IsNullOrWhiteSpace(deviceName) ? (connected ? "Physical QR Reader" : "No scanner detected") : deviceName;
            }
        });
    }

    private void ShowQrRenameToast(string message, bool isSuccess)
    {
        QrRenameToastText.Text = message;
        QrRenameToastGlyph.Text = isSuccess ? "✓" : "!";
        QrRenameToastGlyph.Foreground = (System.Windows.Media.Brush)FindResource(isSuccess ? "SuccessBrush" : "RedTextBrush");
        QrRenameToastBanner.BorderBrush = (System.Windows.Media.Brush)FindResource(isSuccess ? "SuccessBrush" : "RedBrush");
        QrRenameToastBanner.Visibility = Visibility.Visible;

        // Each call stops the previous toast's timer and starts its own 3.5-second timer, so a
        // newer message gets its full time. Stopping the timer inside its Tick handler makes it
        // fire only once, after which the banner hides.
        _qrRenameToastTimer?.Stop();
        var timer = _qrRenameToastTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3.5)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            QrRenameToastBanner.Visibility = Visibility.Collapsed;
        };
        timer.Start();
    }

    /// <summary>
    /// Closes the reader dialog (this can be opened from it) and clears the input while the
    /// formatting flag is raised, so TextChanged ignores the reset. The last length goes back to 0
    /// so that the next keystroke is not mistaken for a deletion.
    /// </summary>
    private void ShowTestQrScanDialog(object sender, RoutedEventArgs e)
    {
        QrScannerDialog.Visibility = Visibility.Collapsed;
        
        _isFormattingClaimInput = true;
        _lastClaimInputLength = 0;
        TestQrScanTextBox.Text = "";
        _isFormattingClaimInput = false;
        
        UpdateTestQrScanValidationState(showExplicitError: false);
        TestQrScanDialog.Visibility = Visibility.Visible;
        TestQrScanTextBox.Focus();
    }

    private void TestQrScanTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter confirms exactly like the button, and marking the event handled stops the key from
        // being processed further.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ConfirmTestQrScan(sender, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Reformats digit-style input as it is typed. Text shorter than the previous length counts as
    /// a deletion and is passed to the formatter as such. Setting Text raises TextChanged again, so
    /// the flag makes that nested call return at once. The caret is moved to the end of the
    /// reformatted text.
    /// </summary>
    private void TestQrScanTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isFormattingClaimInput) return;

        var value = TestQrScanTextBox.Text ?? string.Empty;
        bool isDeletion = value.Length < _lastClaimInputLength;

        if (!string.IsNullOrEmpty(value) && ClaimNumberFormatter.IsInteractiveDigitInput(value))
        {
            var formatted = ClaimNumberFormatter.FormatClaimNumberDigits(value, isDeletion);
            if (!string.Equals(value, formatted, StringComparison.Ordinal))
            {
                _isFormattingClaimInput = true;
                TestQrScanTextBox.Text = formatted;
                TestQrScanTextBox.CaretIndex = formatted.Length;
                _isFormattingClaimInput = false;
                value = formatted;
            }
        }

        // The length is recorded after formatting, so the next deletion check compares against the
        // text the user actually sees.
        _lastClaimInputLength = value.Length;
        UpdateTestQrScanValidationState(showExplicitError: false);
    }

    /// <summary>
    /// Returns true only when the text normalizes, and enables the confirm button only in that
    /// case. Hints are chosen in this order: valid, explicit error, empty prompt, digit progress,
    /// then a generic format error.
    /// </summary>
    internal bool UpdateTestQrScanValidationState(bool showExplicitError)
    {
        var value = TestQrScanTextBox.Text ?? string.Empty;
        if (ClaimNumberFormatter.TryNormalizeClaimNumber(value, out var normalized))
        {
            TestQrScanFormatHintText.Text = $"✓ Valid claim number: {normalized}";
            TestQrScanFormatHintText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessTextBrush");
            ConfirmTestQrScanButton.IsEnabled = true;
            return true;
        }

        ConfirmTestQrScanButton.IsEnabled = false;

        if (showExplicitError)
        {
            TestQrScanFormatHintText.Text = "Claim number must match xxxxx-xx-xxxxxxxx (e.g. 10985-03-20030800).";
            TestQrScanFormatHintText.Foreground = (System.Windows.Media.Brush)FindResource("RedTextBrush");
            return false;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            TestQrScanFormatHintText.Text = "Dashes are added automatically as you type (format: xxxxx-xx-xxxxxxxx)";
            TestQrScanFormatHintText.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
            return false;
        }

        if (ClaimNumberFormatter.IsInteractiveDigitInput(value))
        {
            var digitCount = ClaimNumberFormatter.CountDigits(value);
            TestQrScanFormatHintText.Text = $"{digitCount}/15 digits entered (format: xxxxx-xx-xxxxxxxx)";
            TestQrScanFormatHintText.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
            return false;
        }

        TestQrScanFormatHintText.Text = "Claim number must match xxxxx-xx-xxxxxxxx (15 digits) or valid claim QR";
        TestQrScanFormatHintText.Foreground = (System.Windows.Media.Brush)FindResource("RedTextBrush");
        return false;
    }

    private void CancelTestQrScan(object sender, RoutedEventArgs e)
    {
        TestQrScanDialog.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The first validation call shows an explicit error in the dialog. The second call gets the
    /// normalized value. The dialog is hidden before the value is handed to SimulateScan.
    /// </summary>
    private void ConfirmTestQrScan(object sender, RoutedEventArgs e)
    {
        if (!UpdateTestQrScanValidationState(showExplicitError: true))
        {
            TestQrScanTextBox.Focus();
            return;
        }

        if (!ClaimNumberFormatter.TryNormalizeClaimNumber(TestQrScanTextBox.Text, out var normalized))
        {
            UpdateTestQrScanValidationState(showExplicitError: true);
            TestQrScanTextBox.Focus();
            return;
        }

        TestQrScanDialog.Visibility = Visibility.Collapsed;
        _qrScannerService.SimulateScan(normalized);
    }

    private void ShowQrScannerInfo(object sender, RoutedEventArgs e)
    {
        // Devices are checked again before the dialog opens, so the status shown is current.
        _qrScannerService.CheckDevices();
        UpdateQrScannerUi(_qrScannerService.IsConnected, _qrScannerService.DeviceName);
        QrScannerDialog.Visibility = Visibility.Visible;
    }

    private void DetectQrScannersClick(object sender, RoutedEventArgs e)
    {
        _qrScannerService.CheckDevices();
        UpdateQrScannerUi(_qrScannerService.IsConnected, _qrScannerService.DeviceName);
        // Each check is also logged as an info activity. Its id is a new GUID in "N" format, which
        // is 32 hex digits with no dashes.
        AddActivity(new ActivityItem(
            Guid.NewGuid().ToString("N"),
            "info",
            "QR reader check: " + (_qrScannerService.IsConnected ? _qrScannerService.DeviceName : "No physical scanner detected (USB HID / Test scan ready)"),
            DateTimeOffset.Now));
    }

    private void OpenTestQrScanFromReaderDialog(object sender, RoutedEventArgs e)
    {
        ShowTestQrScanDialog(sender, e);
    }

    private void CloseQrScannerDialog(object sender, RoutedEventArgs e)
    {
        QrScannerDialog.Visibility = Visibility.Collapsed;
    }

    private void ToggleCaptureViewerFullScreen()
    {
        if (_isCaptureViewerFullScreen)
        {
            ExitCaptureViewerFullScreen();
        }
        else
        {
            EnterCaptureViewerFullScreen();
        }
    }

    /// <summary>
    /// Saves the window's style, state and bounds, then makes the window borderless, non-resizable
    /// and topmost over its current monitor. The state is set to Normal before the bounds are
    /// assigned, so the explicit size applies instead of a maximized layout.
    /// </summary>
    private void EnterCaptureViewerFullScreen()
    {
        if (_isCaptureViewerFullScreen)
        {
            return;
        }

        // Raising this flag keeps the temporary full-screen bounds from being saved as the window
        // placement. The finally block lowers it even if a step throws.
        _suppressWindowPlacementSave = true;
        try
        {
            _windowStateBeforeViewerFullScreen = WindowState;
            _windowStyleBeforeViewerFullScreen = WindowStyle;
            _resizeModeBeforeViewerFullScreen = ResizeMode;
            _topmostBeforeViewerFullScreen = Topmost;
            _leftBeforeViewerFullScreen = Left;
            _topBeforeViewerFullScreen = Top;
            _widthBeforeViewerFullScreen = Width;
            _heightBeforeViewerFullScreen = Height;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            WindowState = WindowState.Normal;

            // Monitor bounds are in physical pixels, and dividing by the DPI scale converts them
            // to WPF units: 3840 pixels at 150% scaling becomes 2560.
            var screen = FormsScreen.FromHandle(new WindowInteropHelper(this).Handle);
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = screen.Bounds.Left / dpi.DpiScaleX;
            Top = screen.Bounds.Top / dpi.DpiScaleY;
            Width = screen.Bounds.Width / dpi.DpiScaleX;
            Height = screen.Bounds.Height / dpi.DpiScaleY;

            _isCaptureViewerFullScreen = true;
            ApplyCaptureViewerFullScreenLayout(true);
            ApplyCaptureViewerDefaultZoom();
        }
        finally
        {
            _suppressWindowPlacementSave = false;
        }
    }

    /// <summary>
    /// Restores the window in order: Normal first so the saved bounds apply, then style, resize
    /// mode, topmost and bounds, and finally the saved state, so a window that was maximized
    /// maximizes again.
    /// </summary>
    private void ExitCaptureViewerFullScreen()
    {
        if (!_isCaptureViewerFullScreen)
        {
            return;
        }

        _suppressWindowPlacementSave = true;
        try
        {
            WindowState = WindowState.Normal;
            WindowStyle = _windowStyleBeforeViewerFullScreen;
            ResizeMode = _resizeModeBeforeViewerFullScreen;
            Topmost = _topmostBeforeViewerFullScreen;
            Left = _leftBeforeViewerFullScreen;
            Top = _topBeforeViewerFullScreen;
            Width = _widthBeforeViewerFullScreen;
            Height = _heightBeforeViewerFullScreen;
            WindowState = _windowStateBeforeViewerFullScreen;

            _isCaptureViewerFullScreen = false;
            ApplyCaptureViewerFullScreenLayout(false);
            RefreshWindowControlState();
            UpdateDashboardViewportMetrics();

            if (CaptureViewer.Visibility == Visibility.Visible)
            {
                ApplyCaptureViewerDefaultZoom();
            }
        }
        finally
        {
            _suppressWindowPlacementSave = false;
        }
    }

    /// <summary>
    /// Only the header margin and minimum height differ between the two modes; all the other
    /// settings are the same either way.
    /// </summary>
    private void ApplyCaptureViewerFullScreenLayout(bool fullScreen)
    {
        Grid.SetRow(CaptureViewerViewportContainer, 0);
        Grid.SetRowSpan(CaptureViewerViewportContainer, 2);
        CaptureViewerViewportContainer.Margin = new Thickness(0);
        CaptureViewerBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        CaptureViewerBox.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        CaptureViewerBox.Background = System.Windows.Media.Brushes.Transparent;
        CaptureViewerBox.BorderThickness = new Thickness(0);
        CaptureViewerBox.CornerRadius = new CornerRadius(0);
        CaptureViewerBox.Effect = null;
        CaptureViewerHeader.Margin = fullScreen ? CaptureViewerFullScreenHeaderMargin : CaptureViewerNormalHeaderMargin;
        CaptureViewerHeader.MinHeight = fullScreen ? 54 : 60;
        CaptureViewerHeader.Background = System.Windows.Media.Brushes.Transparent;
    }

    /// <summary>
    /// A double-click resets the zoom. A single press starts a pan and captures the mouse, so moves
    /// and the release still arrive when the pointer leaves the viewport.
    /// </summary>
    private void CaptureViewerViewport_MouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (CaptureViewerImage.Source == null)
        {
            return;
        }

        if (e.ClickCount >= 2)
        {
            ApplyCaptureViewerDefaultZoom();
            e.Handled = true;
            return;
        }

        _isPanningCaptureViewer = true;
        _panStartPoint = e.GetPosition(CaptureViewerViewport);
        CaptureViewerViewport.CaptureMouse();
        CaptureViewerViewport.Cursor = System.Windows.Input.Cursors.SizeAll;
    }

    /// <summary>
    /// Each move applies only the change since the previous event and then moves the start point
    /// forward, so the drag builds up in the transform matrix. Moving from (10,10) to (13,8)
    /// translates by (3,-2).
    /// </summary>
    private void CaptureViewerViewport_MouseMove(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_isPanningCaptureViewer || CaptureViewerImage.Source == null)
        {
            return;
        }

        var current = e.GetPosition(CaptureViewerViewport);
        var dx = current.X - _panStartPoint.X;
        var dy = current.Y - _panStartPoint.Y;
        _panStartPoint = current;

        var transform = EnsurePreviewTransform(CaptureViewerImage);
        var matrix = transform.Matrix;
        matrix.Translate(dx, dy);
        transform.Matrix = matrix;
    }

    /// <summary>
    /// Ends the pan, releases the mouse capture and restores the arrow cursor. A release with no
    /// pan in progress does nothing.
    /// </summary>
    private void CaptureViewerViewport_MouseUp(object? sender, MouseButtonEventArgs e)
    {
        if (!_isPanningCaptureViewer)
        {
            return;
        }

        _isPanningCaptureViewer = false;
        CaptureViewerViewport.ReleaseMouseCapture();
        CaptureViewerViewport.Cursor = System.Windows.Input.Cursors.Arrow;
    }
}
