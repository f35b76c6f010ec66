/*
 * Draws a circular progress gauge and animates its displayed value toward the Value dependency
 * property. A single CompositionTarget.Rendering hook eases _displayValue, advances the tick
 * ring's rotation while spinning, and releases anyone waiting in WaitUntilVisualSettledAsync. The
 * loop is hooked on demand when the value, spinning state or load state calls for it, and unhooks
 * itself once the display reaches the target and spinning is off. When client-area animation is
 * disabled or the element is not loaded, values snap at once instead of animating. Theme and error
 * flags rebuild the frozen pens.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace JalsaLio.Installer.Controls;

/// <summary>
/// Circular gauge: tick ring + progress arc + glowing tip.
/// Uses one CompositionTarget.Rendering hook; WaitUntilVisualSettledAsync completes once the
/// displayed value has reached the requested target.
/// </summary>
public sealed class OrbitalInstallGauge : FrameworkElement
{
    /// <summary>
    /// Value changes start the easing loop through OnValueChanged, and AffectsRender also triggers
    /// a redraw.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(double),
        typeof(OrbitalInstallGauge),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, OnValueChanged));

    public static readonly DependencyProperty IsDarkModeProperty = DependencyProperty.Register(
        nameof(IsDarkMode),
        typeof(bool),
        typeof(OrbitalInstallGauge),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnPaletteChanged));

    public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register(
        nameof(IsError),
        typeof(bool),
        typeof(OrbitalInstallGauge),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnPaletteChanged));

    /// <summary>
    /// Spinning is not AffectsRender; it only controls whether the loop keeps running to rotate the
    /// ticks.
    /// </summary>
    public static readonly DependencyProperty IsSpinningProperty = DependencyProperty.Register(
        nameof(IsSpinning),
        typeof(bool),
        typeof(OrbitalInstallGauge),
        new FrameworkPropertyMetadata(false, OnSpinningChanged));

    private readonly Stopwatch _clock = new();
    private double _displayValue;
    private double _orbitAngle;
    private double _lastTick;
    private bool _isHooked;
    /// <summary>
    /// The pending settle waiter, if any. Only one exists at a time, because a new wait releases
    /// the previous one.
    /// </summary>
    private TaskCompletionSource<bool>? _settleTcs;
    private double _settleTarget;

    private Pen _trackPen = new(Brushes.LightGray, 9);
    private Pen _tickPen = new(Brushes.Gray, 1.3);
    private Pen _progressPen = new(Brushes.Crimson, 9);
    private Pen _errorPen = new(Brushes.Red, 9);
    private SolidColorBrush _tipGlowBrush = Brushes.OrangeRed;
    private SolidColorBrush _tipCoreBrush = Brushes.White;

    /// <summary>
    /// The constructor rebuilds the pens, replacing the placeholder field initializers before first
    /// render.
    /// </summary>
    public OrbitalInstallGauge()
    {
        RebuildPens();
        Loaded += (_, _) =>
        {
            // EnsureLoop refuses to hook before load, so a value set earlier is picked up here
            // once the element is loaded.
            if (IsSpinning || Math.Abs(_displayValue - Value) > 0.05)
            {
                EnsureLoop();
            }
        };
        Unloaded += (_, _) =>
        {
            StopLoop();
            // Releases any waiter so that awaiting code never hangs after the gauge leaves the
            // tree.
            _settleTcs?.TrySetResult(true);
            _settleTcs = null;
        };
    }

    /// <summary>
    /// The eased value actually drawn, which lags behind Value while the animation runs.
    /// </summary>
    public double DisplayValue => _displayValue;

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        // Only this CLR setter clamps; values set through the property system directly are
        // unclamped, which is why the tick clamps again.
        set => SetValue(ValueProperty, Math.Clamp(value, 0d, 100d));
    }

    public bool IsDarkMode
    {
        get => (bool)GetValue(IsDarkModeProperty);
        set => SetValue(IsDarkModeProperty, value);
    }

    public bool IsError
    {
        get => (bool)GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public bool IsSpinning
    {
        get => (bool)GetValue(IsSpinningProperty);
        set => SetValue(IsSpinningProperty, value);
    }

    /// <summary>
    /// Setting Value can re-hook the loop through OnValueChanged; because the display already
    /// equals the target, the next tick unhooks it again unless the gauge is spinning.
    /// </summary>
    internal void SnapValueForTest(double percent)
    {
        StopLoop();
        Value = Math.Clamp(percent, 0d, 100d);
        _displayValue = Value;
        _settleTcs?.TrySetResult(true);
        _settleTcs = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Sets Value and then returns once the arc visibly reaches it, after a timeout of at least 50
    /// ms, or at once when animation cannot run.
    /// </summary>
    internal async Task WaitUntilVisualSettledAsync(double targetPercent, int maxWaitMs = 700)
    {
        var clamped = Math.Clamp(targetPercent, 0, 100);
        Value = clamped;

        if (!SystemParameters.ClientAreaAnimation || !IsLoaded)
        {
            _displayValue = clamped;
            StopLoop();
            InvalidateVisual();
            return;
        }

        // A gap under 0.1 is invisible, so the value snaps instead of starting a wait.
        if (Math.Abs(_displayValue - clamped) < 0.1)
        {
            _displayValue = clamped;
            InvalidateVisual();
            return;
        }

        // A caller still waiting on an earlier target is released before the new waiter replaces
        // it.
        _settleTcs?.TrySetResult(true);
        // Asynchronous continuations keep the awaiting code from running inline inside the render
        // tick.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _settleTarget = clamped;
        _settleTcs = tcs;
        EnsureLoop();

        // On timeout the display is forced to the target, so the caller always resumes with the
        // gauge showing the requested value.
        var completed = await Task.WhenAny(tcs.Task, Task.Delay(Math.Max(50, maxWaitMs)));
        if (completed != tcs.Task)
        {
            _displayValue = clamped;
            InvalidateVisual();
            _settleTcs = null;
        }
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not OrbitalInstallGauge gauge)
        {
            return;
        }

        // Without animation the display tracks Value directly and no loop is started.
        if (!SystemParameters.ClientAreaAnimation)
        {
            gauge._displayValue = gauge.Value;
            gauge.InvalidateVisual();
            return;
        }

        gauge.EnsureLoop();
    }

    private static void OnPaletteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is OrbitalInstallGauge gauge)
        {
            gauge.RebuildPens();
            gauge.InvalidateVisual();
        }
    }

    private static void OnSpinningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not OrbitalInstallGauge gauge)
        {
            return;
        }

        if ((bool)e.NewValue && SystemParameters.ClientAreaAnimation)
        {
            gauge.EnsureLoop();
        }
        else if (!(bool)e.NewValue && Math.Abs(gauge._displayValue - gauge.Value) < 0.05)
        {
            gauge._displayValue = gauge.Value;
            gauge.StopLoop();
            gauge.InvalidateVisual();
        }
    }

    private void EnsureLoop()
    {
        if (_isHooked || !IsLoaded)
        {
            return;
        }

        _clock.Restart();
        _lastTick = 0;
        CompositionTarget.Rendering += OnRenderTick;
        _isHooked = true;
    }

    private void StopLoop()
    {
        if (_isHooked)
        {
            CompositionTarget.Rendering -= OnRenderTick;
            _isHooked = false;
        }

        _clock.Stop();
    }

    private void OnRenderTick(object? sender, EventArgs e)
    {
        var elapsedSeconds = _clock.Elapsed.TotalSeconds;
        var dt = Math.Clamp(elapsedSeconds - _lastTick, 0, 0.05);
        _lastTick = elapsedSeconds;

        var target = Math.Clamp(Value, 0, 100);
        // At 60 fps, dt ≈ 0.0167 gives a lerp of about 0.21, so each frame closes about 21% of the
        // gap; the gap is snapped shut below 0.15.
        var lerp = 1 - Math.Exp(-14.0 * dt);
        _displayValue += (target - _displayValue) * lerp;
        if (Math.Abs(target - _displayValue) < 0.15)
        {
            _displayValue = target;
        }

        // A waiter completes only if Value is still at its target; if something else has changed
        // Value, it stays pending until its timeout.
        if (_settleTcs != null
            && Math.Abs(_settleTarget - _displayValue) < 0.25
            && Math.Abs(_settleTarget - target) < 0.25)
        {
            _displayValue = _settleTarget;
            var tcs = _settleTcs;
            _settleTcs = null;
            tcs?.TrySetResult(true);
        }

        if (IsSpinning)
        {
            // The orbit advances 38°/s; the ticks apply 0.35 of it, so the ring turns about
            // 13.3°/s.
            _orbitAngle = (_orbitAngle + dt * 38.0) % 360.0;
        }

        InvalidateVisual();

        // The final redraw happens before unhooking, so the settled value is always painted.
        if (!IsSpinning && Math.Abs(_displayValue - target) < 0.01)
        {
            StopLoop();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = ActualWidth;
        var height = ActualHeight;
        var size = Math.Min(width, height);
        // Very small sizes skip drawing, because the fixed tick lengths and the 8.5 px stroke
        // would overwhelm the ring.
        if (size <= 24)
        {
            return;
        }

        var center = new Point(width * 0.5, height * 0.5);
        // For a 200 px control, the arc radius is 80 px and the tick ring's outer radius is 94 px.
        var radius = size * 0.40;
        var outerRadius = size * 0.47;

        // 36 ticks are spaced 10° apart; every third is major and reaches 6 px inward instead of
        // 3.2 px.
        for (var i = 0; i < 36; i++)
        {
            var angle = ((i * 10.0) + (_orbitAngle * 0.35)) * Math.PI / 180.0;
            var major = i % 3 == 0;
            var inner = outerRadius - (major ? 6.0 : 3.2);
            var p1 = new Point(center.X + (Math.Cos(angle) * inner), center.Y + (Math.Sin(angle) * inner));
            var p2 = new Point(center.X + (Math.Cos(angle) * outerRadius), center.Y + (Math.Sin(angle) * outerRadius));
            dc.DrawLine(_tickPen, p1, p2);
        }

        dc.DrawEllipse(null, _trackPen, center, radius, radius);

        var fraction = Math.Clamp(_displayValue / 100.0, 0, 1);
        // Near zero, only the track is drawn, with no arc and no tip.
        if (fraction <= 0.002)
        {
            return;
        }

        var pen = IsError ? _errorPen : _progressPen;
        // ArcTo cannot draw a closed circle because its start and end would coincide, so a
        // near-full value draws an ellipse instead, with no tip.
        if (fraction >= 0.999)
        {
            dc.DrawEllipse(null, pen, center, radius, radius);
            return;
        }

        // The arc starts at the top and sweeps clockwise in screen coordinates; for example, 75%
        // sweeps 270° and ends at the left edge.
        var start = -Math.PI / 2.0;
        var sweep = fraction * Math.PI * 2.0;
        var end = start + sweep;
        var startPoint = new Point(center.X + (Math.Cos(start) * radius), center.Y + (Math.Sin(start) * radius));
        var endPoint = new Point(center.X + (Math.Cos(end) * radius), center.Y + (Math.Sin(end) * radius));

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(startPoint, false, false);
            // The large-arc flag must be set past the halfway point, or WPF picks the shorter arc
            // between the same two points.
            context.ArcTo(endPoint, new Size(radius, radius), 0, fraction > 0.5, SweepDirection.Clockwise, true, true);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);

        dc.DrawEllipse(_tipGlowBrush, null, endPoint, 7.5, 7.5);
        dc.DrawEllipse(_tipCoreBrush, null, endPoint, 3.2, 3.2);
    }

    /// <summary>
    /// Rebuilt on theme or error changes; every pen and brush is frozen for reuse in OnRender.
    /// </summary>
    private void RebuildPens()
    {
        var trackColor = IsDarkMode ? Color.FromArgb(95, 51, 65, 85) : Color.FromArgb(145, 203, 213, 225);
        var tickColor = IsDarkMode ? Color.FromArgb(90, 148, 163, 184) : Color.FromArgb(110, 100, 116, 139);
        var fillStart = IsDarkMode ? Color.FromRgb(239, 68, 68) : Color.FromRgb(200, 20, 39);
        var fillEnd = IsDarkMode ? Color.FromRgb(251, 146, 60) : Color.FromRgb(249, 115, 22);

        var trackBrush = new SolidColorBrush(trackColor);
        trackBrush.Freeze();
        _trackPen = new Pen(trackBrush, 8.5);
        _trackPen.Freeze();

        var tickBrush = new SolidColorBrush(tickColor);
        tickBrush.Freeze();
        _tickPen = new Pen(tickBrush, 1.25);
        _tickPen.Freeze();

        // The diagonal gradient maps to the bounds of each drawn shape, so its spread changes as
        // the arc grows.
        var progressBrush = new LinearGradientBrush(fillStart, fillEnd, new Point(0, 0), new Point(1, 1));
        progressBrush.Freeze();
        _progressPen = new Pen(progressBrush, 8.5)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        _progressPen.Freeze();

        var errorBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
        errorBrush.Freeze();
        _errorPen = new Pen(errorBrush, 8.5)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        _errorPen.Freeze();

        // The tip glow reuses the gradient's end colour at partial alpha, so it matches the arc's
        // leading end.
        _tipGlowBrush = new SolidColorBrush(Color.FromArgb(96, fillEnd.R, fillEnd.G, fillEnd.B));
        _tipGlowBrush.Freeze();
        _tipCoreBrush = new SolidColorBrush(Colors.White);
        _tipCoreBrush.Freeze();
    }
}
