/*
 * Shows a pop-up notice when a capture arrives, and keeps the saved-captures list, its day and
 * date-range filters and the latest-capture panel up to date. Every list refresh flows
 * RefreshFilesList → RebuildVisibleFiles → UpdateCapturesCounterText, and filter changes enter
 * through SetCapturesDayFilter. _files holds every saved capture, and _visibleFiles holds the
 * filtered subset the list shows. The _isInitializingCustomDateFilter flag must be raised whenever
 * the date pickers are set from code, so that their change handler does not apply the filter a
 * second time. Device buttons pass a device id in Tag and only open a confirmation dialog. The
 * selected capture is previewed at full size, the visible list can be exported to an .xlsx file,
 * and the storage folder and the capture subfolder under it are chosen here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ClosedXML.Excel;
using QRCoder;
using JalsaLio.Native.Models;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace JalsaLio.Native
{
    public partial class MainWindow : Window
    {
        private void ShowCaptureNotification(CaptureReceived capture)
        {
            // The notice is built from the saved record, looked up by CaptureId, and not from the
            // incoming message; if the capture was not saved or its file is gone, no notice
            // appears.
            var saved = _server.ListSavedCaptures().FirstOrDefault(item => item.CaptureId == capture.CaptureId);
            if (saved == null || !File.Exists(saved.FilePath)) return;
            // Only one notice is shown at a time: any earlier one is closed before the new one is
            // built.
            _captureNotificationWindow?.Close();
            var preview = TryLoadImage(saved.FilePath);
            // ShowActivated false and Topmost keep the notice above other windows without taking
            // keyboard focus from the user.
            var toast = new Window
            {
                Width = 420, Height = 132, WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize, AllowsTransparency = true,
                Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, Topmost = true
            };
            var border = new Border
            {
                CornerRadius = new CornerRadius(14), Background = (Brush)FindResource("SurfaceBrush"),
                BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1),
                Padding = new Thickness(12), Effect = FindResource("HeroCardShadow") as System.Windows.Media.Effects.Effect
            };
            var grid = new Grid();
            // The fixed 86-pixel column holds the 76-pixel preview frame plus a small gap before
            // the text column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var previewFrame = new Border
            {
                Width = 76, Height = 100, Background = (Brush)FindResource("PreviewWellBrush"),
                BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), ClipToBounds = true
            };
            // When the image cannot be decoded, the frame is left as an empty well.
            if (preview != null)
            {
                previewFrame.Child = new Image { Source = preview, Stretch = Stretch.UniformToFill };
            }
            grid.Children.Add(previewFrame);
            var textPanel = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(textPanel, 1);
            textPanel.Children.Add(new TextBlock
            {
                Text = "New capture saved", Foreground = (Brush)FindResource("SuccessTextBrush"),
                FontWeight = FontWeights.Black, FontSize = 11.5
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = saved.FileName, Foreground = (Brush)FindResource("InkBrush"),
                FontWeight = FontWeights.Bold, FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0)
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = $"{saved.DeviceName} | {FormatBytes(saved.DataLength)} | {saved.Width} x {saved.Height}",
                Foreground = (Brush)FindResource("MutedBrush"), FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 8)
            });
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var openButton = CreateToastButton("Open", primary: true);
            // The buttons open or reveal the file and then dismiss the notice, while a click
            // anywhere else on the notice only opens the file.
            openButton.Click += (_, _) => { OpenCaptureFile(saved.FilePath); toast.Close(); };
            var folderButton = CreateToastButton("Folder", primary: false);
            folderButton.Margin = new Thickness(8, 0, 0, 0);
            folderButton.Click += (_, _) => { ShowCaptureInFolder(saved.FilePath); toast.Close(); };
            buttons.Children.Add(openButton);
            buttons.Children.Add(folderButton);
            textPanel.Children.Add(buttons);
            grid.Children.Add(textPanel);
            border.Child = grid;
            toast.Content = border;
            toast.MouseLeftButtonUp += (_, _) => OpenCaptureFile(saved.FilePath);
            // The field is cleared only if it still points at this notice, so a notice that was
            // replaced cannot null out its successor.
            toast.Closed += (_, _) => { if (ReferenceEquals(_captureNotificationWindow, toast)) _captureNotificationWindow = null; };
            // The position is set on Loaded because ActualWidth and ActualHeight are known only
            // after layout; this pins the notice 18 pixels inside the bottom-right corner of the
            // work area.
            toast.Loaded += (_, _) =>
            {
                var workArea = SystemParameters.WorkArea;
                toast.Left = workArea.Right - toast.ActualWidth - 18;
                toast.Top = workArea.Bottom - toast.ActualHeight - 18;
            };
            _captureNotificationWindow = toast;
            toast.Show();
            // Each notice owns its own 7-second timer. The ReferenceEquals check stops an older
            // notice's timer from closing a newer notice that replaced it.
            var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            closeTimer.Tick += (_, _) =>
            {
                closeTimer.Stop();
                if (ReferenceEquals(_captureNotificationWindow, toast)) toast.Close();
            };
            closeTimer.Start();
        }

        private Button CreateToastButton(string text, bool primary)
        {
            return new Button
            {
                Content = text, MinWidth = 74, MinHeight = 30, Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                Style = (Style)FindResource(primary ? "PrimaryButton" : typeof(Button)),
                FontSize = 12, FontWeight = FontWeights.Bold, Effect = null
            };
        }

        /// <summary>
        /// Returns a frozen, downscaled bitmap, or null on any failure, including a missing file, a
        /// read error or undecodable data.
        /// </summary>
        private static ImageSource? TryLoadImage(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return null;
                // The bytes are read up front and CacheOption is set to OnLoad, so decoding
                // finishes inside EndInit; the stream can then be disposed and the file is not
                // held open.
                var bytes = File.ReadAllBytes(filePath);
                using var stream = new MemoryStream(bytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                // Decoding at 180 pixels wide keeps memory small for thumbnails, and the height
                // scales to keep the aspect ratio.
                bitmap.DecodePixelWidth = 180;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        private void ShowCaptureInFolderFromList(object sender, RoutedEventArgs e)
        {
            // Buttons in the saved-captures list carry their SavedCapture in Tag, and a click
            // reveals that file in its folder.
            if (sender is Button button && button.Tag is SavedCapture capture) ShowCaptureInFolder(capture.FilePath);
        }

        private void OpenCaptureFile(string filePath)
        {
            try
            {
                // With UseShellExecute the file opens in the app Windows has registered for its
                // type. A missing file does nothing, and a launch failure is logged to the
                // activity feed instead of being thrown.
                if (File.Exists(filePath)) Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AddActivity(new ActivityItem(Guid.NewGuid().ToString("N"), "error", "Unable to open capture: " + ex.Message, DateTimeOffset.Now));
            }
        }

        private void ShowCaptureInFolder(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // The "/select," argument makes Explorer open the containing folder with the
                    // file highlighted; the path is quoted so that spaces survive.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + filePath + "\"") { UseShellExecute = true });
                    return;
                }
                // When the file is gone, the containing folder is opened if it still exists;
                // otherwise nothing happens.
                var folder = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)) Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AddActivity(new ActivityItem(Guid.NewGuid().ToString("N"), "error", "Unable to open capture folder: " + ex.Message, DateTimeOffset.Now));
            }
        }

        private void RefreshFilesList()
        {
            // The selected Id is read before the reload, because the reload replaces the list
            // items.
            var selectedId = (FileList.SelectedItem as SavedCapture)?.Id;
            var shouldKeepSelection = !string.IsNullOrWhiteSpace(selectedId);

            // The flag is raised only while the collections are rebuilt, and finally lowers it
            // even if the reload throws.
            _isRefreshingFiles = true;
            try
            {
                _files.ReplaceAll(_server.ListSavedCaptures());
                RebuildVisibleFiles();
            }
            finally
            {
                _isRefreshingFiles = false;
            }

            // If the previously selected capture is no longer visible after the reload, its stale
            // preview is cleared.
            if (shouldKeepSelection && _visibleFiles.FirstOrDefault(capture => capture.Id == selectedId) == null) ClearFilePreview();
            // The first entry of the reloaded list is treated as the latest saved capture.
            _latestSavedCapture = _files.FirstOrDefault();
            // While a live capture is on show (_lastCapture set), the latest panel is left alone;
            // it falls back to the saved list only when there is none.
            if (_lastCapture == null)
            {
                RenderLatestSavedCapture(_latestSavedCapture);
            }
            UpdateCapturesCounterText();
            if (ImagesReceivedText != null) ImagesReceivedText.Text = _files.Count.ToString("N0");
            // Negative lengths are clamped to zero, so they cannot lower the total.
            if (BytesReceivedText != null) BytesReceivedText.Text = FormatBytes(_files.Sum(c => Math.Max(0L, c.DataLength)));
        }

        private void RenderLatestSavedCapture(SavedCapture? capture)
        {
            // With no capture, every field of the latest panel returns to its placeholder and the
            // empty-feed message is shown.
            if (capture == null)
            {
                LatestFileNameText.Text = "No capture received";
                LastCaptureText.Text = "—";
                LatestCategoryText.Text = "Main folder";
                LatestSavedMetaText.Text = "—";
                LastResolutionText.Text = "—";
                LatestAckStatusText.Text = "Ready for capture";
                LastCaptureTimeText.Text = "—";
                LatestImage.Source = null;
                EmptyFeedText.Text = "Waiting for confirmed captures";
                EmptyFeedText.Visibility = Visibility.Visible;
                return;
            }

            LatestFileNameText.Text = capture.FileName;
            LastCaptureText.Text = string.IsNullOrWhiteSpace(capture.DeviceName) ? "Linked Android device" : capture.DeviceName;
            LatestCategoryText.Text = BuildCaptureCategory(Path.GetDirectoryName(capture.FilePath));
            LatestSavedMetaText.Text = $"{capture.ReceivedAt:HH:mm:ss} · {FormatBytes(capture.DataLength)}";
            // The resolution appears only when both dimensions are positive: a 1080 × 1920 JPEG
            // reads "1080 × 1920 · JPEG", while an unknown size shows just the format.
            LastResolutionText.Text = capture.Width > 0 && capture.Height > 0 ? $"{capture.Width} × {capture.Height} · {capture.Format}" : capture.Format;
            LatestAckStatusText.Text = "Saved · indexed";
            LastCaptureTimeText.Text = capture.ReceivedAt.ToString("HH:mm");
            // Only JPEG and PNG are decoded for preview; other formats show the "preview
            // unavailable" message while still being listed as saved.
            var preview = capture.Format == "JPEG" || capture.Format == "PNG"
                ? TryLoadImage(capture.FilePath)
                : null;
            LatestImage.Source = preview;
            ResetPreviewZoom(LatestImage);
            EmptyFeedText.Text = preview == null ? "File saved · preview unavailable" : "";
            EmptyFeedText.Visibility = preview == null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void InitializeCapturesDateFilters()
        {
            // The flag makes CustomDateFilterChanged ignore the picker updates below, so setting
            // the defaults does not switch the view to the custom filter.
            _isInitializingCustomDateFilter = true;
            try
            {
                var today = DateTime.Today;
                // The default range runs from seven days before today through today, which is
                // eight calendar days inclusive.
                _customFilterFromDate = today.AddDays(-7);
                _customFilterToDate = today;
                if (CustomFromDatePicker != null) CustomFromDatePicker.SelectedDate = _customFilterFromDate;
                if (CustomToDatePicker != null) CustomToDatePicker.SelectedDate = _customFilterToDate;
                UpdateCustomRangeSummaryText();
            }
            finally
            {
                _isInitializingCustomDateFilter = false;
            }
        }

        private void SelectCapturesDayFilterAll(object sender, RoutedEventArgs e) => SetCapturesDayFilter(CapturesDayFilter.All);
        private void SelectCapturesDayFilterToday(object sender, RoutedEventArgs e) => SetCapturesDayFilter(CapturesDayFilter.Today);
        private void SelectCapturesDayFilterYesterday(object sender, RoutedEventArgs e) => SetCapturesDayFilter(CapturesDayFilter.Yesterday);
        private void SelectCapturesDayFilterCustom(object sender, RoutedEventArgs e) => SetCapturesDayFilter(CapturesDayFilter.Custom);

        private void CustomDateFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picker changes made from code while the flag is raised are ignored here.
            if (_isInitializingCustomDateFilter) return;
            // A cleared picker falls back to the default bound rather than leaving the range open.
            _customFilterFromDate = CustomFromDatePicker?.SelectedDate?.Date ?? DateTime.Today.AddDays(-7);
            _customFilterToDate = CustomToDatePicker?.SelectedDate?.Date ?? DateTime.Today;
            UpdateCustomRangeSummaryText();
            // Editing a date while another filter is active switches to the custom filter, which
            // also restyles the buttons and applies the range.
            if (_capturesDayFilter == CapturesDayFilter.Custom) ApplyVisibleCapturesAndRefreshSelection();
            else SetCapturesDayFilter(CapturesDayFilter.Custom);
        }

        private void ApplyCustomLast7Days(object sender, RoutedEventArgs e) => ApplyCustomPresetDays(7);
        private void ApplyCustomLast30Days(object sender, RoutedEventArgs e) => ApplyCustomPresetDays(30);

        private void ApplyCustomPresetDays(int daysBack)
        {
            _isInitializingCustomDateFilter = true;
            try
            {
                var today = DateTime.Today;
                _customFilterToDate = today;
                // The range includes today: 7 gives today and the six days before it, and 30 gives
                // thirty days. A value of 0 or less is raised to 1, which selects today only.
                _customFilterFromDate = today.AddDays(-Math.Max(1, daysBack) + 1);
                if (CustomFromDatePicker != null) CustomFromDatePicker.SelectedDate = _customFilterFromDate;
                if (CustomToDatePicker != null) CustomToDatePicker.SelectedDate = _customFilterToDate;
                UpdateCustomRangeSummaryText();
            }
            finally
            {
                _isInitializingCustomDateFilter = false;
            }
            // The filter is applied once, after the flag is lowered, instead of once for each
            // picker change.
            SetCapturesDayFilter(CapturesDayFilter.Custom);
        }

        /// <summary>
        /// The two picker dates can be chosen in either order; the earlier one is always returned
        /// as the start. The stored fields are not reordered.
        /// </summary>
        private (DateTime from, DateTime to) GetNormalizedCustomDateRange()
        {
            var first = _customFilterFromDate.Date;
            var second = _customFilterToDate.Date;
            return first <= second ? (first, second) : (second, first);
        }

        private void UpdateCustomRangeSummaryText()
        {
            if (CustomRangeSummaryText == null) return;
            var (from, to) = GetNormalizedCustomDateRange();
            // The start shows day and month and the end adds the year, using the normalized order.
            CustomRangeSummaryText.Text = $"{from:dd MMM} – {to:dd MMM yyyy}";
        }

        private void SetCapturesDayFilter(CapturesDayFilter filter)
        {
            // The stored filter drives RebuildVisibleFiles and the counter text, so it must be set
            // before the refresh at the end.
            _capturesDayFilter = filter;
            // The All button stands in for the group; the Custom button is checked separately.
            if (FilesFilterAllButton != null)
            {
                FilesFilterAllButton.Style = (Style)FindResource(filter == CapturesDayFilter.All ? "SegmentedButtonActive" : "SegmentedButton");
                FilesFilterTodayButton.Style = (Style)FindResource(filter == CapturesDayFilter.Today ? "SegmentedButtonActive" : "SegmentedButton");
                FilesFilterYesterdayButton.Style = (Style)FindResource(filter == CapturesDayFilter.Yesterday ? "SegmentedButtonActive" : "SegmentedButton");
                if (FilesFilterCustomButton != null) FilesFilterCustomButton.Style = (Style)FindResource(filter == CapturesDayFilter.Custom ? "SegmentedButtonActive" : "SegmentedButton");
            }
            // The date pickers are shown only while the custom filter is active.
            if (FilesCustomDatePanel != null) FilesCustomDatePanel.Visibility = filter == CapturesDayFilter.Custom ? Visibility.Visible : Visibility.Collapsed;
            ApplyVisibleCapturesAndRefreshSelection();
        }

        private void ApplyVisibleCapturesAndRefreshSelection()
        {
            RebuildVisibleFiles();
            UpdateCapturesCounterText();

            // If nothing is selected, or the selected capture was filtered out, the preview is
            // cleared so it never shows a hidden capture.
            if (FileList.SelectedItem is not SavedCapture selected || !_visibleFiles.Any(c => c.Id == selected.Id))
            {
                ClearFilePreview();
            }
        }

        private void RebuildVisibleFiles()
        {
            var selectedId = (FileList.SelectedItem as SavedCapture)?.Id;
            List<SavedCapture> visible;
            if (_capturesDayFilter == CapturesDayFilter.All)
            {
                visible = new List<SavedCapture>(_files);
            }
            else
            {
                // Days are compared as local calendar dates, so a capture counts as "today" by the
                // machine's clock and not by UTC.
                var today = DateTime.Now.Date;
                var yesterday = today.AddDays(-1);
                var (customFrom, customTo) = GetNormalizedCustomDateRange();
                visible = new List<SavedCapture>(_files.Count);
                foreach (var capture in _files)
                {
                    var localReceived = capture.ReceivedAt.ToLocalTime().Date;
                    bool include = _capturesDayFilter switch
                    {
                        CapturesDayFilter.Today => localReceived == today,
                        CapturesDayFilter.Yesterday => localReceived == yesterday,
                        CapturesDayFilter.Custom => localReceived >= customFrom && localReceived <= customTo,
                        _ => true
                    };
                    if (include) visible.Add(capture);
                }
            }
            // Replacing the bound collection's contents can drop the list's selection, so the
            // earlier selection is restored by matching Id when that capture is still visible.
            _visibleFiles.ReplaceAll(visible);

            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                var restored = _visibleFiles.FirstOrDefault(capture => capture.Id == selectedId);
                if (restored != null) FileList.SelectedItem = restored;
            }

            // When no captures pass the filter, the empty-state panel takes the list's place.
            if (FilesEmptyState != null && FileList != null)
            {
                var hasItems = _visibleFiles.Count > 0;
                FilesEmptyState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
                FileList.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void UpdateCapturesCounterText()
        {
            if (TotalImagesCounter == null) return;
            // The plain total is shown for All, and for Today or Yesterday when every capture
            // falls on that day. Custom always uses the filtered form, even when nothing is
            // hidden.
            if (_capturesDayFilter == CapturesDayFilter.All || (_capturesDayFilter != CapturesDayFilter.Custom && _visibleFiles.Count == _files.Count))
            {
                TotalImagesCounter.Text = _files.Count == 1 ? "1 capture" : $"{_files.Count} captures";
                return;
            }
            var suffix = _capturesDayFilter switch
            {
                CapturesDayFilter.Today => "today",
                CapturesDayFilter.Yesterday => "yesterday",
                CapturesDayFilter.Custom => "filtered",
                _ => "shown"
            };
            // For example, 3 of 10 captures from today read "3 today · 10 total".
            TotalImagesCounter.Text = $"{_visibleFiles.Count} {suffix} · {_files.Count} total";
        }

        private static bool SameFolderPath(string a, string b)
        {
            try
            {
                // Both paths are made absolute, stripped of trailing separators and compared
                // without case, so "C:\Caps\" matches "c:\caps".
                return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If either path cannot be resolved, for example because it has invalid
                // characters, the raw strings are compared without case instead.
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void ClearFilePreview()
        {
            FilePreviewImage.Source = null;
            ResetPreviewZoom(FilePreviewImage);
            FileDetailsText.Text = "";
            FileDetailsText.Visibility = Visibility.Collapsed;
            EmptyFilePreviewText.Text = "Select a capture to preview";
            EmptyFilePreviewText.Visibility = Visibility.Visible;
        }

        private void RefreshFiles(object sender, RoutedEventArgs e) => RefreshFilesList();

        /// <summary>
        /// The inverse of ClearFilePreview: it shows the selected capture at full resolution with
        /// its details line. Selection changes raised while RefreshFilesList replaces the lists
        /// are skipped, since the list restores the same selection right after.
        /// </summary>
        private void PreviewSelectedFile(object sender, SelectionChangedEventArgs e)
        {
            if (_isRefreshingFiles) return;
            if (FileList.SelectedItem is not SavedCapture capture)
            {
                ClearFilePreview();
                return;
            }

            // Only JPEG and PNG files are decoded; any other file keeps the empty-preview text.
            TryLoadFullResolutionCapture(capture, out var preview);
            FilePreviewImage.Source = preview;
            ResetPreviewZoom(FilePreviewImage);
            FileDetailsText.Text = $"{capture.FileName} | {capture.Format} | {FormatBytes(capture.DataLength)} | {capture.ReceivedAt:g}";
            FileDetailsText.Visibility = Visibility.Visible;
            EmptyFilePreviewText.Text = preview == null ? "Preview unavailable for this file" : "";
            EmptyFilePreviewText.Visibility = preview == null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the storage folder in Explorer, from the Captures header or from Settings.
        /// </summary>
        private void OpenFilesFolder(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(_server.GetState().StoragePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AddActivity(new ActivityItem(Guid.NewGuid().ToString("N"), "error", "Unable to open captures folder: " + ex.Message, DateTimeOffset.Now));
            }
        }

        /// <summary>
        /// Writes the captures the list shows now, under its current filter, to an .xlsx file the
        /// user picks: one row per capture, newest first, then an "export" activity.
        /// </summary>
        private void ExportCapturesXlsx(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export captures",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = $"JalsaLio captures {DateTime.Now:yyyy-MM-dd HHmm}.xlsx"
            };
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                using var workbook = new XLWorkbook();
                var sheet = workbook.Worksheets.Add("Captures");
                string[] headers = ["File", "Device", "Folder", "Received", "Size (bytes)", "Dimensions"];
                for (var column = 0; column < headers.Length; column++) sheet.Cell(1, column + 1).Value = headers[column];
                sheet.Row(1).Style.Font.Bold = true;
                sheet.Column(4).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                var row = 2;
                foreach (var capture in _visibleFiles)
                {
                    sheet.Cell(row, 1).Value = capture.FileName;
                    sheet.Cell(row, 2).Value = capture.DisplayDevice;
                    sheet.Cell(row, 3).Value = capture.FolderName;
                    sheet.Cell(row, 4).Value = capture.ReceivedAt.LocalDateTime;
                    sheet.Cell(row, 5).Value = capture.DataLength;
                    // Width and height are unknown (0) for FILE captures, which leaves the cell empty.
                    sheet.Cell(row, 6).Value = capture.Width > 0 && capture.Height > 0 ? $"{capture.Width} × {capture.Height}" : "";
                    row++;
                }

                workbook.SaveAs(dialog.FileName);
                AddActivity(new ActivityItem(Guid.NewGuid().ToString("N"), "export", $"Exported {_visibleFiles.Count} captures to {Path.GetFileName(dialog.FileName)}", DateTimeOffset.Now));
            }
            catch (Exception ex)
            {
                _logger.Write("Capture export failed", ex);
                AddActivity(new ActivityItem(Guid.NewGuid().ToString("N"), "error", "Export failed: " + ex.Message, DateTimeOffset.Now));
            }
        }

        /// <summary>
        /// Points the receiver at another storage folder; RenderState then writes the new path
        /// into the settings, and the captures list is read again.
        /// </summary>
        private void ChooseStorageFolder(object sender, RoutedEventArgs e)
        {
            var current = _server.GetState().StoragePath;
            var dialog = new OpenFolderDialog { Title = "Choose where captures are saved", InitialDirectory = current };
            if (dialog.ShowDialog(this) != true || SameFolderPath(dialog.FolderName, current)) return;

            _server.SetStoragePath(dialog.FolderName);
            RenderState(_server.GetState());
            RefreshFilesList();
        }

        /// <summary>
        /// New captures go to the chosen folder, which must lie under the storage folder; choosing
        /// the storage folder itself selects the main folder. The choice is kept in the settings so
        /// the receiver starts with it next time.
        /// </summary>
        private void ChooseCaptureSubfolder(object sender, RoutedEventArgs e)
        {
            var storagePath = _server.GetState().StoragePath;
            var dialog = new OpenFolderDialog { Title = "Choose a capture folder inside the storage folder", InitialDirectory = storagePath };
            if (dialog.ShowDialog(this) != true) return;

            var subfolder = SameFolderPath(dialog.FolderName, storagePath) ? "" : Path.GetRelativePath(storagePath, dialog.FolderName);
            if (Path.IsPathRooted(subfolder) || subfolder == ".." || subfolder.StartsWith(".." + Path.DirectorySeparatorChar))
            {
                ShowQrRenameToast("Choose a folder inside the storage folder", false);
                return;
            }

            _server.SelectCaptureSubfolder(subfolder);
            _config.CaptureSubfolder = subfolder;
            _settingsService.Save();
            RefreshCaptureSubfolderText();
        }

        /// <summary>
        /// Shows the folder the receiver saves into now, which a phone can also change.
        /// </summary>
        private void RefreshCaptureSubfolderText()
        {
            var selected = _server.GetState().SelectedFolder;
            CaptureSubfolderText.Text = string.IsNullOrWhiteSpace(selected) ? "Main folder" : selected;
        }

        /// <summary>
        /// Runs before the receiver starts: a storage folder that cannot be created, for example on
        /// a drive that is no longer attached, is reported in the activity feed.
        /// </summary>
        private void ShowStoragePathWarning()
        {
            try
            {
                Directory.CreateDirectory(_config.StoragePath);
            }
            catch (Exception ex)
            {
                AddActivity(new ActivityItem(Guid.NewGuid().ToString("N"), "warning", $"Storage folder unavailable: {_config.StoragePath} ({ex.Message})", DateTimeOffset.Now));
            }
        }

        /// <summary>
        /// Clearing the feed is a two-step action: this shows the confirmation overlay, and
        /// ConfirmClearFeed does the work.
        /// </summary>
        private void ClearFeedView(object sender, RoutedEventArgs e) => ClearFeedDialog.Visibility = Visibility.Visible;
        private void CancelClearFeed(object sender, RoutedEventArgs e) => ClearFeedDialog.Visibility = Visibility.Collapsed;

        private void ConfirmClearFeed(object sender, RoutedEventArgs e)
        {
            ClearFeedDialog.Visibility = Visibility.Collapsed;
            // The server's saved list is cleared first, so the reload at the end reads what
            // remains after clearing.
            _server.ClearSavedCaptures();
            // Nulling _lastCapture lets RefreshFilesList redraw the latest panel from the saved
            // list instead of keeping the previous live capture.
            _lastCapture = null;
            _latestSavedCapture = null;
            _captureViewerShowsLatest = false;
            LatestImage.Source = null;
            FilePreviewImage.Source = null;
            ResetPreviewZoom(LatestImage);
            ResetPreviewZoom(FilePreviewImage);
            // The selection is cleared before the reload, so no stale Id is carried over and
            // restored.
            FileList.SelectedItem = null;
            ClearFilePreview();
            RenderLatestSavedCapture(null);
            RefreshFilesList();
        }

        private void FocusBlockedDevicesSection(object sender, RoutedEventArgs e) => BlockedDevicesSection?.BringIntoView();

        private void RemoveDevice(object sender, RoutedEventArgs e)
        {
            // Buttons carry the device id string in Tag; any other sender or tag is ignored.
            if (sender is not Button button || button.Tag is not string deviceId) return;
            // The id is looked up among active devices first and then among blocked ones; the
            // row's IsBlocked flag decides whether the dialog removes a blocked or a trusted entry.
            var row = _devices.FirstOrDefault(d => d.Id == deviceId) ?? _blockedDevices.FirstOrDefault(d => d.Id == deviceId);
            if (row == null) return;
            ShowDeviceActionDialog(row, row.IsBlocked ? PendingDeviceActionKind.RemoveBlocked : PendingDeviceActionKind.RemoveTrusted);
        }

        private void RemoveBlockedDevice(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string deviceId) return;
            // Only blocked devices are searched here, so this path can only offer removal of a
            // blocked entry.
            var row = _blockedDevices.FirstOrDefault(d => d.Id == deviceId);
            if (row == null) return;
            ShowDeviceActionDialog(row, PendingDeviceActionKind.RemoveBlocked);
        }
    }
}
