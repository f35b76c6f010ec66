/*
 * Lays out the main window and runs the animated entrance and exit of the device-link dialog.
 * Reveal, exit and instant hide all increment a shared transition counter, and every deferred
 * completion or focus callback compares its captured value with the field so that a superseded
 * transition does nothing. ShowOnly switches pages, hiding the dialog at once and then recomputing
 * layout both immediately and again after the layout pass. UpdateDashboardViewportMetrics derives
 * a workspace scale from the client size, converts the size to logical units, and picks sidebar,
 * top-bar, padding and dashboard arrangements from fixed breakpoints. The sidebar buttons and the
 * link dialog's own controls (open, close, backdrop, new code, copy) are handled here too.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using JalsaLio.Native.Controls;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using WindowsClipboard = System.Windows.Clipboard;
using WindowsCursor = System.Windows.Input.Cursor;
using WindowsCursors = System.Windows.Input.Cursors;
using WindowsDialogResult = System.Windows.MessageBoxResult;
using WindowsMessageBox = System.Windows.MessageBox;
using WindowsMessageBoxButton = System.Windows.MessageBoxButton;
using WindowsMessageBoxImage = System.Windows.MessageBoxImage;
using WindowsSystemParameters = System.Windows.SystemParameters;

namespace JalsaLio.Native;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the link dialog and animates it from a slightly shrunken, lowered and transparent pose
    /// to identity, then focuses the close button; when client-area animation is off it snaps
    /// straight to the final pose.
    /// </summary>
    private void RevealLinkDialog()
    {
        // Taking a new version invalidates any pending exit completion or focus callback that
        // captured an older value.
        var transitionVersion = ++_linkTransitionVersion;
        // Stops a running exit animation so the base values written below take effect instead of
        // being overridden by an active clock.
        StopLinkAnimations();
        LinkDeviceDialog.IsHitTestVisible = true;
        LinkDeviceDialog.Visibility = Visibility.Visible;

        if (!WindowsSystemParameters.ClientAreaAnimation)
        {
            LinkDeviceDialog.Opacity = 1;
            LinkDialogScaleTransform.ScaleX = 1;
            LinkDialogScaleTransform.ScaleY = 1;
            LinkDialogTranslateTransform.Y = 0;
            FocusLinkEntry(transitionVersion);
            return;
        }
        
        // These base values are the start pose; the movement animations use FillBehavior.Stop, so
        // the properties fall back to these base values when their clocks end, and the completion
        // handler must write the final values itself. The shorter fade holds its end value until
        // then, so the dialog does not vanish between the two.
        LinkDeviceDialog.Opacity = 0;
        LinkDialogScaleTransform.ScaleX = 0.9;
        LinkDialogScaleTransform.ScaleY = 0.9;
        LinkDialogTranslateTransform.Y = 18;
        // Opacity runs 360 ms while scale and offset run 440 ms, so the fade settles before the
        // movement does.
        var opacityDuration = new Duration(TimeSpan.FromMilliseconds(360));
        var moveDuration = new Duration(TimeSpan.FromMilliseconds(LinkEntranceDurationMilliseconds));
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var opacityAnimation = new DoubleAnimation(0d, 1d, opacityDuration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };
        var scaleXAnimation = new DoubleAnimation(0.9, 1, moveDuration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        };
        var scaleYAnimation = new DoubleAnimation(0.9, 1, moveDuration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        };
        var translateAnimation = new DoubleAnimation(18, 0, moveDuration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        };
        // Only the X-scale animation has a completion handler; it shares the longest duration with
        // the other movement animations, so it marks the end of the whole entrance.
        scaleXAnimation.Completed += (_, _) =>
        {
            // A newer reveal, exit or hide has changed the version, or the dialog was collapsed
            // meanwhile; finalizing here would undo that newer state.
            if (transitionVersion != _linkTransitionVersion ||
                LinkDeviceDialog.Visibility != Visibility.Visible)
            {
                return;
            }

            // Clearing the clocks first lets the identity values below become the effective values
            // rather than being hidden by the stopped animations.
            StopLinkAnimations();
            LinkDeviceDialog.Opacity = 1;
            LinkDialogScaleTransform.ScaleX = 1;
            LinkDialogScaleTransform.ScaleY = 1;
            LinkDialogTranslateTransform.Y = 0;
            FocusLinkEntry(transitionVersion);
        };
        LinkDeviceDialog.BeginAnimation(OpacityProperty, opacityAnimation);
        LinkDialogScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
        LinkDialogScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
        LinkDialogTranslateTransform.BeginAnimation(TranslateTransform.YProperty, translateAnimation);
    }

    /// <summary>
    /// Animates the dialog out from whatever pose it currently shows, then hides it and returns
    /// focus; calling it while the dialog is already collapsed does nothing, so repeated close
    /// requests do not restart the exit.
    /// </summary>
    private void BeginLinkDialogExit()
    {
        if (LinkDeviceDialog.Visibility != Visibility.Visible)
        {
            return;
        }

        // The return-focus element is chosen now, before hiding, and falls back to DevicesButton
        // when the stored element is missing, hidden or disabled.
        var focusTarget = _linkReturnFocus is { IsVisible: true, IsEnabled: true }
            ? _linkReturnFocus
            : DevicesButton;
        // Current values are read before stopping the animations, because stopping reverts them to
        // base values; writing them back as base values lets an exit that interrupts the entrance
        // continue smoothly from the mid-flight pose, for example from opacity 0.8 rather than
        // jumping to 0 or 1.
        var currentOpacity = LinkDeviceDialog.Opacity;
        var currentScale = LinkDialogScaleTransform.ScaleX;
        var currentY = LinkDialogTranslateTransform.Y;
        // Incrementing the version makes any pending entrance completion or entrance focus call
        // return without effect.
        var transitionVersion = ++_linkTransitionVersion;
        StopLinkAnimations();
        LinkDeviceDialog.Opacity = currentOpacity;
        LinkDialogScaleTransform.ScaleX = currentScale;
        LinkDialogScaleTransform.ScaleY = currentScale;
        LinkDialogTranslateTransform.Y = currentY;
        // Hit testing is turned off at once so clicks during the fade reach the content beneath.
        LinkDeviceDialog.IsHitTestVisible = false;
        QrParticleReveal.Clear();
        if (!WindowsSystemParameters.ClientAreaAnimation)
        {
            CompleteLinkDialogExit(focusTarget, transitionVersion);
            return;
        }

        // The exit is shorter than the entrance, 220 ms with ease-in, and ends at scale 0.93 and
        // offset 12 rather than returning exactly to the entrance start pose.
        var duration = new Duration(TimeSpan.FromMilliseconds(LinkExitDurationMilliseconds));
        var easing = new CubicEase { EasingMode = EasingMode.EaseIn };
        var opacityAnimation = new DoubleAnimation(currentOpacity, 0, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        };
        var scaleXAnimation = new DoubleAnimation(currentScale, 0.93, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        };
        var scaleYAnimation = new DoubleAnimation(currentScale, 0.93, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        };
        var translateAnimation = new DoubleAnimation(currentY, 12, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        };
        // All four exit animations share one duration, so the opacity completion alone is enough
        // to finish the exit.
        opacityAnimation.Completed += (_, _) =>
        {
            CompleteLinkDialogExit(focusTarget, transitionVersion);
        };
        LinkDeviceDialog.BeginAnimation(OpacityProperty, opacityAnimation);
        LinkDialogScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
        LinkDialogScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
        LinkDialogTranslateTransform.BeginAnimation(TranslateTransform.YProperty, translateAnimation);
    }

    /// <summary>
    /// Finishes an exit only if no other transition has started since; HideLinkDialogImmediately
    /// increments the version again, so the focus call reads the field afresh instead of reusing
    /// the captured value.
    /// </summary>
    private void CompleteLinkDialogExit(FrameworkElement? focusTarget, int transitionVersion)
    {
        if (transitionVersion != _linkTransitionVersion)
        {
            return;
        }

        HideLinkDialogImmediately();
        _linkReturnFocus = null;
        // Passing the post-hide version means the deferred focus still runs unless yet another
        // transition starts before the dispatcher reaches it.
        FocusAfterNavigation(focusTarget, _linkTransitionVersion);
    }

    private void FocusLinkEntry(int transitionVersion)
    {
        // The storyboard completion can arrive inside layout processing; focus
        // after WPF commits visibility and opacity on its next clean cycle.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The check is repeated when the deferred call runs, because a close or page switch
            // may have happened between scheduling and execution.
            if (transitionVersion == _linkTransitionVersion &&
                LinkDeviceDialog.Visibility == Visibility.Visible)
            {
                LinkDialogCloseButton.Focus();
            }
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Moves focus to the target on the dispatcher at Input priority; a null target is ignored, and
    /// the focus is skipped if the version has moved on or the target became hidden or disabled in
    /// the meantime.
    /// </summary>
    private void FocusAfterNavigation(FrameworkElement? target, int transitionVersion)
    {
        if (target is null)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (transitionVersion == _linkTransitionVersion &&
                target.IsVisible &&
                target.IsEnabled)
            {
                target.Focus();
            }
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Passing null to BeginAnimation removes the animation from each property, so the base values
    /// become effective again.
    /// </summary>
    private void StopLinkAnimations()
    {
        LinkDeviceDialog.BeginAnimation(OpacityProperty, null);
        LinkDialogScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        LinkDialogScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        LinkDialogTranslateTransform.BeginAnimation(TranslateTransform.YProperty, null);
    }

    /// <summary>
    /// Collapses the dialog with no animation and leaves it in a fresh identity pose with hit
    /// testing on, so the next reveal starts clean; the version bump cancels pending completions
    /// and focus calls from earlier transitions.
    /// </summary>
    private void HideLinkDialogImmediately()
    {
        _linkTransitionVersion++;
        StopLinkAnimations();
        QrParticleReveal.Clear();
        LinkDeviceDialog.Opacity = 1;
        LinkDialogScaleTransform.ScaleX = 1;
        LinkDialogScaleTransform.ScaleY = 1;
        LinkDialogTranslateTransform.Y = 0;
        LinkDeviceDialog.IsHitTestVisible = true;
        LinkDeviceDialog.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Puts the dialog and the QR particle reveal straight into their finished state, showing the
    /// plain QR image and collapsing the particle layer.
    /// </summary>
    internal void CompleteLinkAnimationsForTest()
    {
        StopLinkAnimations();
        LinkDeviceDialog.Opacity = 1;
        LinkDialogScaleTransform.ScaleX = 1;
        LinkDialogScaleTransform.ScaleY = 1;
        LinkDialogTranslateTransform.Y = 0;
        QrParticleReveal.CompleteImmediately();
        PairingQrImage.Opacity = 1;
        QrParticleReveal.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Holds the dialog in its final pose and shows the particle layer frozen at the given progress
    /// with the QR image hidden.
    /// </summary>
    internal void PreviewLinkParticlesAtProgressForTest(double progress)
    {
        StopLinkAnimations();
        LinkDeviceDialog.Opacity = 1;
        LinkDialogScaleTransform.ScaleX = 1;
        LinkDialogScaleTransform.ScaleY = 1;
        LinkDialogTranslateTransform.Y = 0;
        // The particle layer owns the live QR presentation while it is active.
        PairingQrImage.Opacity = 0;
        QrParticleReveal.Visibility = Visibility.Visible;
        QrParticleReveal.SetProgressForTest(progress);
    }

    /// <summary>
    /// Null, empty or whitespace messages are ignored; otherwise a system activity entry is added
    /// with a new 32-digit hyphen-free GUID as its identifier and the local time.
    /// </summary>
    internal void ShowRecoveryNotice(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        AddActivity(new JalsaLio.Native.Models.ActivityItem(
            Guid.NewGuid().ToString("N"),
            "system",
            message,
            DateTimeOffset.Now));
    }

    /// <summary>
    /// Delegates to the window fit helper and asks it to show the window if it is still hidden.
    /// </summary>
    internal void FitWindowToCurrentMonitor()
        => _windowFitHelper.FitNow(showIfHidden: true);

    /// <summary>
    /// Shows exactly one page: the link dialog is closed without animation, all five pages are
    /// collapsed, and only the requested one is made visible.
    /// </summary>
    private void ShowOnly(FrameworkElement view)
    {
        HideLinkDialogImmediately();

        DashboardView.Visibility = Visibility.Collapsed;
        DevicesView.Visibility = Visibility.Collapsed;
        FilesView.Visibility = Visibility.Collapsed;
        SettingsView.Visibility = Visibility.Collapsed;
        AboutView.Visibility = Visibility.Collapsed;

        view.Visibility = Visibility.Visible;
        // The Captures page gets no vertical scrollbar while every other page scrolls
        // automatically; each switch also scrolls back to the top.
        ContentScrollViewer.VerticalScrollBarVisibility = ReferenceEquals(view, FilesView)
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Auto;
        ContentScrollViewer.ScrollToTop();
        // Any element other than the first four pages is labelled "About".
        CurrentViewBreadcrumbText.Text = ReferenceEquals(view, DashboardView) ? "Dashboard"
            : ReferenceEquals(view, DevicesView) ? "Devices"
            : ReferenceEquals(view, FilesView) ? "Captures"
            : ReferenceEquals(view, SettingsView) ? "Settings"
            : "About";

        // Layout runs once now with the sizes already known and again at Loaded priority, after
        // WPF has measured the newly visible page, so values such as viewport and header heights
        // are current.
        UpdateDashboardViewportMetrics();
        SetActiveButton(view);
        Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(UpdateDashboardViewportMetrics));
    }

    /// <summary>
    /// Sidebar navigation. Dashboard is also reached from code with a null sender, after startup
    /// and from the notifications popup.
    /// </summary>
    private void ShowDashboard(object? sender, RoutedEventArgs e) => ShowOnly(DashboardView);
    private void ShowDevices(object sender, RoutedEventArgs e) => ShowOnly(DevicesView);
    private void ShowFiles(object sender, RoutedEventArgs e) => ShowOnly(FilesView);
    private void ShowSettings(object sender, RoutedEventArgs e) => ShowOnly(SettingsView);

    /// <summary>
    /// RenderState fills diagnostics and deployment only while About is visible, so they are
    /// rendered here once the page is shown, from one state snapshot.
    /// </summary>
    private void ShowAbout(object sender, RoutedEventArgs e)
    {
        ShowOnly(AboutView);
        var state = _lastState ?? _server.GetState();
        RunDiagnostics(state);
        RenderDeploymentInfo(state);
    }

    /// <summary>
    /// Opens the link dialog over the current page. The pressed control gets focus back when the
    /// dialog closes; a code that has expired or will within a minute is replaced first, and the
    /// forced replay makes the QR play its particle reveal once the dialog is visible.
    /// </summary>
    private void ShowLink(object sender, RoutedEventArgs e)
    {
        _linkReturnFocus = sender as FrameworkElement;
        if (IsPairingExpiringSoon(_server.GetState(), TimeSpan.FromMinutes(1)))
        {
            _server.RotatePairingKey();
        }

        RevealLinkDialog();
        _forceQrParticleReplay = true;
        RenderState(_server.GetState());
    }

    private void CloseLinkDeviceDialogClick(object sender, RoutedEventArgs e) => BeginLinkDialogExit();

    /// <summary>
    /// A press on the dimmed backdrop closes the dialog. Presses on the card are marked handled by
    /// the card's own handler, so they never bubble up to here.
    /// </summary>
    private void LinkDeviceDialogBackdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        BeginLinkDialogExit();
        e.Handled = true;
    }

    private void LinkDeviceCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// A new key and token give a new payload, so RefreshPairingQr redraws the QR with its reveal.
    /// </summary>
    private void RotatePairingKey(object sender, RoutedEventArgs e)
    {
        _server.RotatePairingKey();
        RenderState(_server.GetState());
    }

    /// <summary>
    /// The button is enabled only while a slot is free and the code is live, so the copied code is
    /// the one the dialog shows.
    /// </summary>
    private void CopyPairingCode(object sender, RoutedEventArgs e)
    {
        var state = _lastState ?? _server.GetState();
        _clipboardService.SetText(state.PairingKey);
        ShowQrRenameToast($"✓ Pairing code {FormatPairingKeyForDisplay(state.PairingKey)} copied", true);
    }

    /// <summary>
    /// A phone has just paired: the link dialog, when open, closes and a toast names the device.
    /// The server's own StateChanged redraws the device lists.
    /// </summary>
    private void HandleDevicePaired(Models.DeviceSummary device)
    {
        BeginLinkDialogExit();
        ShowQrRenameToast($"✓ Linked {(string.IsNullOrWhiteSpace(device.Name) ? device.Id : device.Name)}", true);
    }

    /// <summary>
    /// Returns 1.0 unless both client dimensions exceed their high-resolution thresholds; otherwise
    /// it takes the smaller of the two ratios, rounds it to three decimals and clamps it between
    /// 1.0 and MaxWorkspaceScale, so a client twice the threshold width but 1.5 times the threshold
    /// height scales by 1.5.
    /// </summary>
    internal static double ComputeWorkspaceScale(double clientWidth, double clientHeight)
    {
        if (clientWidth <= HighResScaleThresholdWidth
            || clientHeight <= HighResScaleThresholdHeight)
        {
            return 1.0;
        }

        var scale = Math.Min(
            clientWidth / HighResScaleThresholdWidth,
            clientHeight / HighResScaleThresholdHeight);
        return Math.Clamp(Math.Round(scale, 3), 1.0, MaxWorkspaceScale);
    }

    /// <summary>
    /// The null guard lets this run safely from callbacks that fire before the named elements have
    /// been assigned.
    /// </summary>
    internal void UpdateDashboardViewportMetrics()
    {
        if (ContentScrollViewer is null
            || ContentRoot is null
            || DashboardContentGrid is null)
        {
            return;
        }

        // Size falls back from the rendered size to an explicitly set size and finally to the
        // design size, so the method works before the first layout pass.
        var windowWidth = ActualWidth > 0 ? ActualWidth : !double.IsNaN(Width) ? Width : DesignWindowWidth;
        var windowHeight = ActualHeight > 0 ? ActualHeight : !double.IsNaN(Height) ? Height : DesignWindowHeight;
        // The left border thickness is used as the inset on both sides; Math.Max keeps the client
        // size at least 1 so the ratios and divisions stay finite.
        var borderInset = WindowOuterBorder?.BorderThickness.Left ?? 0;
        var clientWidth = Math.Max(1, windowWidth - borderInset * 2);
        var clientHeight = Math.Max(1, windowHeight - borderInset * 2);
        var workspaceScale = ComputeWorkspaceScale(clientWidth, clientHeight);
        var workspaceScaleChanged = false;
        // The transform is only written when the scale moves by more than 0.001, which avoids
        // needless relayout; the flag records a real change for the viewport choice below.
        if (WorkspaceScaleTransform is not null
            && (Math.Abs(WorkspaceScaleTransform.ScaleX - workspaceScale) > .001
                || Math.Abs(WorkspaceScaleTransform.ScaleY - workspaceScale) > .001))
        {
            WorkspaceScaleTransform.ScaleX = workspaceScale;
            WorkspaceScaleTransform.ScaleY = workspaceScale;
            workspaceScaleChanged = true;
        }

        // Popups are outside the main visual tree; the scale transform is
        // applied explicitly so detached content still follows the workspace.
        if (PopupScaleTransform is not null)
        {
            PopupScaleTransform.ScaleX = workspaceScale;
            PopupScaleTransform.ScaleY = workspaceScale;
        }

        var windowChrome = WindowChrome.GetWindowChrome(this);
        if (windowChrome is not null)
        {
            // The drag caption is 60 logical units tall and grows with the workspace scale,
            // matching the 60 units subtracted later for the top bar.
            windowChrome.CaptionHeight = 60 * workspaceScale;
        }

        // Breakpoints compare logical sizes; for example a 2400-wide client at scale 1.5 is 1600
        // logical units wide, so neither compact nor medium chrome applies.
        var logicalWidth = clientWidth / workspaceScale;
        var logicalHeight = clientHeight / workspaceScale;

        // Compact chrome always implies medium chrome, so the nested ternaries below check compact
        // first.
        var compactChrome = logicalWidth < 940;
        var mediumChrome = logicalWidth < 1120;
        var veryCompactHeader = logicalHeight < 680;

        if (SidebarColumn is not null)
        {
            SidebarColumn.Width = compactChrome
                ? new GridLength(172)
                : mediumChrome
                    ? new GridLength(192)
                    : new GridLength(216);
        }

        if (TopBarGrid is not null)
        {
            TopBarGrid.Margin = compactChrome ? new Thickness(10, 0, 6, 0) : mediumChrome ? new Thickness(18, 0, 10, 0) : new Thickness(28, 0, 10, 0);
        }

        // Uptime and port readouts disappear in compact chrome, and the date readout only below
        // 740 logical units.
        var telemetryInfoVisibility = compactChrome ? Visibility.Collapsed : Visibility.Visible;
        if (TopBarUptimeDot is not null)
        {
            TopBarUptimeDot.Visibility = telemetryInfoVisibility;
        }

        if (TopBarUptimeText is not null)
        {
            TopBarUptimeText.Visibility = telemetryInfoVisibility;
        }

        if (TopBarPortDot is not null)
        {
            TopBarPortDot.Visibility = telemetryInfoVisibility;
        }

        if (TopBarPortText is not null)
        {
            TopBarPortText.Visibility = telemetryInfoVisibility;
        }

        var timestampVisibility = logicalWidth < 740 ? Visibility.Collapsed : Visibility.Visible;
        if (TopBarDateDot is not null)
        {
            TopBarDateDot.Visibility = timestampVisibility;
        }

        if (TopBarDateText is not null)
        {
            TopBarDateText.Visibility = timestampVisibility;
        }

        if (TopBarTelemetryChip is not null)
        {
            TopBarTelemetryChip.Padding = compactChrome
                ? new Thickness(8, 4, 8, 4)
                : new Thickness(10, 5, 10, 5);
        }

        if (ServerStatusPill is not null)
        {
            ServerStatusPill.Padding = compactChrome
                ? new Thickness(9, 4, 9, 4)
                : new Thickness(12, 6, 12, 6);
            ServerStatusPill.Margin = compactChrome
                ? new Thickness(0, 0, 6, 0)
                : new Thickness(0, 0, 8, 0);
        }

        if (ServerToggleButton is not null)
        {
            ServerToggleButton.Margin = compactChrome
                ? new Thickness(0, 0, 6, 0)
                : new Thickness(0, 0, 10, 0);
        }

        if (TopBarRightControlsPanel is not null)
        {
            TopBarRightControlsPanel.Margin = compactChrome
                ? new Thickness(6, 0, 6, 0)
                : new Thickness(12, 0, 10, 0);
        }

        // Content padding shrinks with the width breakpoints and the bottom padding also shrinks
        // when the logical height is below 680.
        var horizontalPadding = compactChrome ? 16 : mediumChrome ? 22 : 32;
        var verticalPadding = veryCompactHeader ? 8 : 10;
        var bottomPadding = veryCompactHeader ? 16 : 28;
        ContentRoot.Margin = new Thickness(
            horizontalPadding,
            verticalPadding,
            horizontalPadding,
            bottomPadding);

        // The 216 fallback matches the widest sidebar setting; the available area never drops
        // below 360 by 320, and 60 is taken off the height for the top bar.
        var sidebarWidth = SidebarColumn?.Width.Value ?? 216;
        var availableWidth = Math.Max(360, logicalWidth - sidebarWidth);
        var availableHeight = Math.Max(320, logicalHeight - 60);
        // ScrollViewer may fire effective-value callbacks while its logical
        // viewport still belongs to the previous display mode.
        var useViewportWidth = !workspaceScaleChanged
            && ContentScrollViewer.ViewportWidth > 0
            && Math.Abs(ContentScrollViewer.ViewportWidth - availableWidth) <= 32;
        var useActualWidth = !workspaceScaleChanged
            && ContentScrollViewer.ActualWidth > 0
            && Math.Abs(ContentScrollViewer.ActualWidth - availableWidth) <= 32;
        // The ScrollViewer's own viewport width is preferred, then its rendered width, but only if
        // the scale did not just change and the value lies within 32 of the computed width; with
        // an available width of 1000, a viewport of 983 is used, while a stale 1300 is replaced by
        // 1000.
        var viewportWidth = useViewportWidth
            ? ContentScrollViewer.ViewportWidth
            : useActualWidth
                ? ContentScrollViewer.ActualWidth
                : availableWidth;
        // The height is chosen by the same rule and tolerance as the width.
        var useViewportHeight = !workspaceScaleChanged && ContentScrollViewer.ViewportHeight > 0 && Math.Abs(ContentScrollViewer.ViewportHeight - availableHeight) <= 32;
        var useActualHeight = !workspaceScaleChanged && ContentScrollViewer.ActualHeight > 0 && Math.Abs(ContentScrollViewer.ActualHeight - availableHeight) <= 32;
        var viewportHeight = useViewportHeight
            ? ContentScrollViewer.ViewportHeight
            : useActualHeight
                ? ContentScrollViewer.ActualHeight
                : availableHeight;
        // Above MaxWorkspaceContentWidth the content gets that fixed width and is centered; below
        // it the width is left unset so the content stretches across the viewport.
        var contentViewportWidth = Math.Max(0, viewportWidth - horizontalPadding * 2);
        var useWorkspaceMaxWidth = contentViewportWidth > MaxWorkspaceContentWidth;
        var desktopWorkspaceWidth = useWorkspaceMaxWidth ? MaxWorkspaceContentWidth : contentViewportWidth;
        ContentRoot.MaxWidth = desktopWorkspaceWidth;
        ContentRoot.Width = useWorkspaceMaxWidth ? desktopWorkspaceWidth : double.NaN;
        ContentRoot.HorizontalAlignment = useWorkspaceMaxWidth
            ? HorizontalAlignment.Center
            : HorizontalAlignment.Stretch;
        // The Captures layout is updated whatever page is visible, and the preview width it returns
        // later sizes the dashboard preview.
        var filePreviewWidth = UpdateFilesLayout(desktopWorkspaceWidth, viewportHeight, verticalPadding, bottomPadding);

        // Device and About layouts are only recomputed while their page is visible, and everything
        // after the dashboard check applies only to the dashboard.
        if (DevicesView.Visibility == Visibility.Visible)
        {
            UpdateDeviceCardLayout(desktopWorkspaceWidth);
        }

        if (AboutView.Visibility == Visibility.Visible)
        {
            UpdateAboutLayout(desktopWorkspaceWidth);
        }

        if (DashboardView.Visibility != Visibility.Visible)
        {
            return;
        }

        if (DashboardHeaderChipsColumn is not null && AddressList is not null)
        {
            // Below 740 units the address chips move under the title into the first column and
            // align left; otherwise they sit to the title's right.
            var chipsBelowTitle = desktopWorkspaceWidth < 740;
            DashboardHeaderChipsColumn.Width = chipsBelowTitle ? new GridLength(0) : GridLength.Auto;
            Grid.SetRow(AddressList, chipsBelowTitle ? 1 : 0);
            Grid.SetColumn(AddressList, chipsBelowTitle ? 0 : 1);
            AddressList.HorizontalAlignment = chipsBelowTitle ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            AddressList.Margin = chipsBelowTitle ? new Thickness(0, 10, 0, 0) : new Thickness(12, 16, 0, 0);
        }

        // Below 640 units the dashboard becomes one column with the activity card in a second row
        // under the latest-capture card; otherwise the two cards sit side by side with the right
        // column limited to 240 to 420.
        var stacked = desktopWorkspaceWidth < 640;
        if (DashboardLeftColumn is not null
            && DashboardRightColumn is not null
            && DashboardSplitBottomRow is not null
            && DashboardLatestCard is not null
            && DashboardActivityCard is not null)
        {
            if (stacked)
            {
                DashboardLeftColumn.MinWidth = 0;
                DashboardRightColumn.MinWidth = 0;
                DashboardRightColumn.MaxWidth = double.PositiveInfinity;
                DashboardRightColumn.Width = new GridLength(0);
                DashboardSplitBottomRow.Height = GridLength.Auto;
                Grid.SetRow(DashboardActivityCard, 1);
                Grid.SetColumn(DashboardActivityCard, 0);
                DashboardLatestCard.Margin = new Thickness(0);
                DashboardLatestCard.MinHeight = 250;
                DashboardActivityCard.Margin = new Thickness(0, 12, 0, 0);
                DashboardActivityCard.Height = 220;
            }
            else
            {
                DashboardLeftColumn.MinWidth = 360;
                DashboardRightColumn.MinWidth = 240;
                DashboardRightColumn.MaxWidth = 420;
                DashboardRightColumn.Width = new GridLength(1, GridUnitType.Star);
                DashboardSplitBottomRow.Height = new GridLength(0);
                Grid.SetRow(DashboardActivityCard, 0);
                Grid.SetColumn(DashboardActivityCard, 1);
                DashboardLatestCard.Margin = new Thickness(0, 0, 16, 0);
                DashboardLatestCard.MinHeight = 0;
                DashboardActivityCard.Margin = new Thickness(0);
                DashboardActivityCard.Height = double.NaN;
            }
        }

        if (DashboardKpiGrid is not null)
        {
            // KPI tiles drop from four columns to two below 660 units.
            DashboardKpiGrid.Columns = desktopWorkspaceWidth < 660 ? 2 : 4;
        }

        // Keep the complete Dashboard inside one viewport.
        if (stacked)
        {
            DashboardContentGrid.MinHeight = 0;
            DashboardContentGrid.Height = double.NaN;
        }
        else
        {
            // Header height falls back from the rendered height to the desired size and finally to
            // 68 when neither has been measured.
            var headerHeight = DashboardHeader.ActualHeight > 0
                ? DashboardHeader.ActualHeight
                : DashboardHeader.DesiredSize.Height;
            if (headerHeight <= 0)
            {
                headerHeight = 68;
            }

            const double sectionSpacing = 20;
            const double desktopGridMinHeight = 410;
            // For example a viewport height of 800 with paddings 10 and 28 leaves 762; subtracting
            // a 68 header and 20 spacing gives 674, which the clamp reduces to 650.
            var fittedGridHeight = viewportHeight - (verticalPadding + bottomPadding);
            DashboardContentGrid.MinHeight = desktopGridMinHeight;
            DashboardContentGrid.Height = Math.Clamp(
                fittedGridHeight - headerHeight - sectionSpacing,
                desktopGridMinHeight,
                MaxDashboardSplitHeight);
        }

        if (DashboardPreviewColumn is not null && DashboardPreviewBorder is not null)
        {
            // In the side-by-side layout the latest card is two thirds of the workspace minus its
            // 16-unit right margin, and never less than 360.
            var rawDashboardCardWidth = stacked
                ? desktopWorkspaceWidth
                : Math.Max(360, desktopWorkspaceWidth * (2d / 3d) - 16);
            // A fixed square preview is only used side by side, on a card at least 600 wide, with
            // a positive preview width; a 1200 workspace gives a 784 card, 784 minus 280 is 504,
            // and a limit of 450 yields a 450 square in a 474 column.
            if (!stacked
                && rawDashboardCardWidth >= 600
                && filePreviewWidth > 0)
            {
                var squarePreviewSize = Math.Min(
                    filePreviewWidth,
                    Math.Max(260, rawDashboardCardWidth - 280));
                DashboardPreviewColumn.Width = new GridLength(squarePreviewSize + 24, GridUnitType.Pixel);
                DashboardPreviewBorder.MinWidth = squarePreviewSize;
                DashboardPreviewBorder.MaxWidth = squarePreviewSize;
                DashboardPreviewBorder.Width = squarePreviewSize;
                DashboardPreviewBorder.HorizontalAlignment = HorizontalAlignment.Left;
            }
            else
            {
                // Otherwise the preview returns to a 1.18-star column and all fixed sizes are
                // cleared so it stretches.
                DashboardPreviewColumn.Width = new GridLength(1.18, GridUnitType.Star);
                DashboardPreviewBorder.MinWidth = 0;
                DashboardPreviewBorder.MaxWidth = double.PositiveInfinity;
                DashboardPreviewBorder.Width = double.NaN;
                DashboardPreviewBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }
    }
}
