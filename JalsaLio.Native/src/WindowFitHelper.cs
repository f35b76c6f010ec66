/*
 * Keeps a window inside the work area of the monitor it opens on. Attach gives the window its
 * design size at once and fits it when its handle exists, before it is first shown: the persisted
 * normal bounds, when the caller has some, or else the design size, shrunk to the work area but
 * never below the minimum size, and placed inside that area; the main window may then come back
 * maximized over those bounds. FitNow repeats the fit for the monitor the window is on now. Monitor
 * rectangles come from Windows Forms in physical pixels and are divided by the window's DPI scale
 * into WPF units.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using DrawingRectangle = System.Drawing.Rectangle;
using FormsScreen = System.Windows.Forms.Screen;

namespace JalsaLio.Native;

internal sealed class WindowFitHelper
{
    /// <summary>
    /// The main window's design size, 1456 by 780 units; it opens at this size when the work area
    /// is large enough and no bounds were saved.
    /// </summary>
    public const double DefaultDesignWidth = 1456;
    public const double DefaultDesignHeight = 780;

    private readonly Window _window;
    private readonly double _designWidth;
    private readonly double _designHeight;
    private readonly double _minWidth;
    private readonly double _minHeight;
    private readonly bool _centerInWorkArea;
    private readonly Action? _updateDesignViewport;
    private readonly Func<Rect?>? _getPersistedNormalWindowBounds;
    private readonly Func<bool>? _shouldRestorePersistedWindowBounds;

    private WindowFitHelper(
        Window window,
        double designWidth,
        double designHeight,
        double minWidth,
        double minHeight,
        bool centerInWorkArea,
        Action? updateDesignViewport,
        Func<Rect?>? getPersistedNormalWindowBounds,
        Func<bool>? shouldRestorePersistedWindowBounds)
    {
        _window = window;
        _designWidth = designWidth;
        _designHeight = designHeight;
        _minWidth = minWidth;
        _minHeight = minHeight;
        _centerInWorkArea = centerInWorkArea;
        _updateDesignViewport = updateDesignViewport;
        _getPersistedNormalWindowBounds = getPersistedNormalWindowBounds;
        _shouldRestorePersistedWindowBounds = shouldRestorePersistedWindowBounds;
    }

    /// <summary>
    /// Sizes the window to its design size and fits it on SourceInitialized. Without saved bounds
    /// the window is centred in the work area when centerInWorkArea is true, and otherwise keeps
    /// the position its startup location gives it. getPersistedNormalWindowBounds returns the saved
    /// normal bounds or null; when shouldRestorePersistedWindowBounds returns true the window is
    /// restored maximized, with those bounds as the ones it returns to.
    /// </summary>
    public static WindowFitHelper Attach(
        Window window,
        double designWidth,
        double designHeight,
        double minWidth,
        double minHeight,
        bool centerInWorkArea = false,
        Action? updateDesignViewport = null,
        Func<Rect?>? getPersistedNormalWindowBounds = null,
        Func<bool>? shouldRestorePersistedWindowBounds = null)
    {
        var helper = new WindowFitHelper(
            window,
            designWidth,
            designHeight,
            minWidth,
            minHeight,
            centerInWorkArea,
            updateDesignViewport,
            getPersistedNormalWindowBounds,
            shouldRestorePersistedWindowBounds);
        window.MinWidth = minWidth;
        window.MinHeight = minHeight;
        window.Width = designWidth;
        window.Height = designHeight;
        window.SourceInitialized += (_, _) => helper.FitOnFirstShow();
        return helper;
    }

    /// <summary>
    /// Fits the window again to the monitor it is on, keeping its size and position where they
    /// fit; a maximized window is left as it is. With showIfHidden a hidden window is shown.
    /// </summary>
    public void FitNow(bool showIfHidden = false)
    {
        // EnsureHandle creates the handle of a window never shown, which raises SourceInitialized
        // and runs the first fit before this one.
        new WindowInteropHelper(_window).EnsureHandle();
        if (_window.WindowState == WindowState.Normal)
        {
            var width = _window.ActualWidth > 0 ? _window.ActualWidth : _window.Width;
            var height = _window.ActualHeight > 0 ? _window.ActualHeight : _window.Height;
            Fit(new Rect(_window.Left, _window.Top, width, height));
        }

        _updateDesignViewport?.Invoke();
        if (showIfHidden && !_window.IsVisible)
        {
            _window.Show();
        }
    }

    private void FitOnFirstShow()
    {
        Fit(_getPersistedNormalWindowBounds?.Invoke());
        if (_shouldRestorePersistedWindowBounds?.Invoke() == true)
        {
            _window.WindowState = WindowState.Maximized;
        }

        _updateDesignViewport?.Invoke();
    }

    /// <summary>
    /// Shrinks the bounds, or the design size when there are none, to the work area and moves them
    /// inside it. A position that is not set (NaN) is centred when asked, and otherwise left to the
    /// window's startup location.
    /// </summary>
    private void Fit(Rect? bounds)
    {
        var workArea = GetWorkArea(bounds);
        _window.MinWidth = Math.Min(_minWidth, workArea.Width);
        _window.MinHeight = Math.Min(_minHeight, workArea.Height);
        var width = Math.Clamp(bounds?.Width ?? _designWidth, _window.MinWidth, workArea.Width);
        var height = Math.Clamp(bounds?.Height ?? _designHeight, _window.MinHeight, workArea.Height);
        _window.Width = width;
        _window.Height = height;

        var left = bounds?.Left ?? _window.Left;
        var top = bounds?.Top ?? _window.Top;
        if (_centerInWorkArea && (double.IsNaN(left) || double.IsNaN(top)))
        {
            left = workArea.Left + (workArea.Width - width) / 2;
            top = workArea.Top + (workArea.Height - height) / 2;
        }

        if (!double.IsNaN(left) && !double.IsNaN(top))
        {
            _window.Left = Math.Clamp(left, workArea.Left, workArea.Right - width);
            _window.Top = Math.Clamp(top, workArea.Top, workArea.Bottom - height);
        }
    }

    /// <summary>
    /// The work area, in WPF units, of the monitor holding most of the given bounds, or of the
    /// monitor the window is on when they have no position.
    /// </summary>
    private Rect GetWorkArea(Rect? bounds)
    {
        var dpi = VisualTreeHelper.GetDpi(_window);
        var screen = bounds is { } b && !double.IsNaN(b.Left) && !double.IsNaN(b.Top)
            ? FormsScreen.FromRectangle(new DrawingRectangle(
                (int)Math.Round(b.Left * dpi.DpiScaleX),
                (int)Math.Round(b.Top * dpi.DpiScaleY),
                (int)Math.Round(b.Width * dpi.DpiScaleX),
                (int)Math.Round(b.Height * dpi.DpiScaleY)))
            : FormsScreen.FromHandle(new WindowInteropHelper(_window).Handle);
        var area = screen.WorkingArea;
        return new Rect(
            area.Left / dpi.DpiScaleX,
            area.Top / dpi.DpiScaleY,
            area.Width / dpi.DpiScaleX,
            area.Height / dpi.DpiScaleY);
    }
}
