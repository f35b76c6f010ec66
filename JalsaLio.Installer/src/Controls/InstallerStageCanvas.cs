/*
 * Draws an animated, decorative installer background: drifting particles linked by faint lines,
 * four rotated capsule "blades", and an expanding ring burst. The host drives it through SetTheme,
 * SetMode, SetProgress and SetPointerNormalized. Each CompositionTarget.Rendering tick advances
 * shared time, pointer smoothing, node positions and burst age, then invalidates the element.
 * OnRender turns that state into geometry scaled to the current size. The loop runs only while the
 * element is loaded and the system allows client-area animation; otherwise the element shows a
 * single static frame.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace JalsaLio.Installer.Controls;

/// <summary>
/// Installing and Uninstalling switch the nodes from free drift to a left-to-right stream; Success
/// slows the drift and fires a burst; Idle, Configuring and Error use the base drift speed.
/// </summary>
public enum InstallerStageMode
{
    Idle,
    Configuring,
    Installing,
    Uninstalling,
    Success,
    Error
}

/// <summary>
/// Decorative background that takes no input. It animates on CompositionTarget.Rendering
/// and draws everything itself in OnRender.
/// </summary>
public sealed class InstallerStageCanvas : FrameworkElement
{
    /// <summary>
    /// Holds mutable structs, so each changed node must be written back by index after it is
    /// modified.
    /// </summary>
    private readonly List<StageNode> _nodes = new();
    private readonly Stopwatch _clock = new();
    private double _lastTickSeconds;
    private double _time;
    private double _progress;
    /// <summary>
    /// The pointer target set by the host, in 0..1 units; the tick eases the smoothed
    /// _pointerX/_pointerY toward it.
    /// </summary>
    private double _targetPointerX = 0.5;
    private double _targetPointerY = 0.5;
    private double _pointerX = 0.5;
    private double _pointerY = 0.5;
    /// <summary>
    /// A negative value means no burst is running; 0 up to 1.35 is the burst's age in seconds.
    /// </summary>
    private double _burstElapsed = -1;
    /// <summary>
    /// Guards the Rendering subscription so that repeated Loaded events never attach the handler
    /// twice.
    /// </summary>
    private bool _isHooked;
    private bool _isDarkMode;
    private InstallerStageMode _mode;
    private Brush _crimsonBladeBrush = Brushes.Transparent;
    private Brush _emberBladeBrush = Brushes.Transparent;
    private Brush _slateBladeBrush = Brushes.Transparent;
    private SolidColorBrush _particleCrimson = Brushes.Red;
    private SolidColorBrush _particleEmber = Brushes.Orange;
    private SolidColorBrush _particleSlate = Brushes.Gray;
    private Pen _linkPen = new(Brushes.Gray, 1);
    private Pen _burstPen = new(Brushes.Red, 1.6);

    /// <summary>
    /// Building the palette here replaces the Transparent placeholder brushes before the first
    /// render.
    /// </summary>
    public InstallerStageCanvas()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
        InitializeNodes();
        RebuildPalette();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public void SetTheme(bool isDarkMode)
    {
        // Skips the rebuild when the theme has not changed and a palette already exists.
        if (_isDarkMode == isDarkMode && _crimsonBladeBrush != Brushes.Transparent)
        {
            return;
        }

        _isDarkMode = isDarkMode;
        RebuildPalette();
        InvalidateVisual();
    }

    public void SetMode(InstallerStageMode mode)
    {
        if (_mode == mode)
        {
            return;
        }

        _mode = mode;
        // A burst fires only when the mode changes to Success; calling SetMode(Success) again does
        // nothing.
        if (mode == InstallerStageMode.Success)
        {
            TriggerBurst();
        }

        InvalidateVisual();
    }

    /// <summary>
    /// This does not invalidate; the value affects only the stream speed in Installing mode, which
    /// the running loop reads on each tick.
    /// </summary>
    public void SetProgress(double progress01)
    {
        _progress = Math.Clamp(progress01, 0, 1);
    }

    /// <summary>
    /// Sets only the target; without the render loop the smoothed pointer never moves toward it.
    /// </summary>
    public void SetPointerNormalized(double x, double y)
    {
        _targetPointerX = Math.Clamp(x, 0, 1);
        _targetPointerY = Math.Clamp(y, 0, 1);
    }

    /// <summary>
    /// Restarting at 0 replays the burst from the start, even if one is already running.
    /// </summary>
    public void TriggerBurst()
    {
        _burstElapsed = 0;
        InvalidateVisual();
    }

    /// <summary>
    /// Stops the loop first so the injected time, burst age and fixed pointer stay frozen for a
    /// repeatable frame.
    /// </summary>
    internal void SetPreviewStateForTest(InstallerStageMode mode, double timeSeconds, double burstElapsedSeconds = -1)
    {
        StopLoop();
        _mode = mode;
        _time = timeSeconds;
        _burstElapsed = burstElapsedSeconds;
        _pointerX = 0.62;
        _pointerY = 0.34;
        InvalidateVisual();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // When client-area animation is off, nothing hooks and the element keeps its initial
        // static layout.
        if (!SystemParameters.ClientAreaAnimation || _isHooked)
        {
            return;
        }

        // Restarting the clock and zeroing the last tick makes the first delta small instead of
        // counting the time the element was unloaded.
        _clock.Restart();
        _lastTickSeconds = 0;
        CompositionTarget.Rendering += OnCompositionRendering;
        _isHooked = true;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopLoop();
    }

    private void StopLoop()
    {
        if (_isHooked)
        {
            CompositionTarget.Rendering -= OnCompositionRendering;
            _isHooked = false;
        }

        _clock.Stop();
    }

    private void OnCompositionRendering(object? sender, EventArgs e)
    {
        var elapsed = _clock.Elapsed.TotalSeconds;
        // Capping the step at 0.05 s keeps a stalled frame from making nodes jump; for example, a
        // 0.3 s hitch advances the scene by only 0.05 s.
        var deltaSeconds = Math.Clamp(elapsed - _lastTickSeconds, 0, 0.05);
        _lastTickSeconds = elapsed;
        _time += deltaSeconds;

        // Frame-rate independent easing: at 60 fps (dt ≈ 0.0167) the lerp is about 0.118, so the
        // pointer closes roughly 12% of the remaining gap on each frame.
        var lerp = 1 - Math.Exp(-7.5 * deltaSeconds);
        _pointerX += (_targetPointerX - _pointerX) * lerp;
        _pointerY += (_targetPointerY - _pointerY) * lerp;

        // Installing speeds up as progress grows: at progress 0.5 the multiplier is 1.85 + 0.7 =
        // 2.55.
        var speedMultiplier = _mode switch
        {
            InstallerStageMode.Installing => 1.85 + (_progress * 1.4),
            InstallerStageMode.Uninstalling => 1.55,
            InstallerStageMode.Success => 0.55,
            _ => 1
        };

        for (var i = 0; i < _nodes.Count; i++)
        {
            var node = _nodes[i];
            if (_mode is InstallerStageMode.Installing or InstallerStageMode.Uninstalling)
            {
                // Streaming ignores Vx/Vy and moves every node rightward at its StreamSpeed, with
                // only a small sinusoidal vertical wobble.
                node.X += node.StreamSpeed * speedMultiplier * deltaSeconds;
                node.Y += Math.Sin((_time * 1.8) + node.Phase) * 0.012 * deltaSeconds;
                // The wrap points sit outside 0..1, so nodes leave and re-enter fully off screen
                // instead of popping in at the edge.
                if (node.X > 1.06)
                {
                    node.X = -0.06;
                }
            }
            else
            {
                // Drift wraps on both axes with a 0.04 margin, so the field keeps a constant
                // density.
                node.X += node.Vx * speedMultiplier * deltaSeconds;
                node.Y += node.Vy * speedMultiplier * deltaSeconds;
                if (node.X < -0.04)
                {
                    node.X = 1.04;
                }
                else if (node.X > 1.04)
                {
                    node.X = -0.04;
                }

                if (node.Y < -0.04)
                {
                    node.Y = 1.04;
                }
                else if (node.Y > 1.04)
                {
                    node.Y = -0.04;
                }
            }

            _nodes[i] = node;
        }

        // The burst ages only while the loop runs; past 1.35 s it resets to -1, and OnRender stops
        // drawing it.
        if (_burstElapsed >= 0)
        {
            _burstElapsed += deltaSeconds;
            if (_burstElapsed > 1.35)
            {
                _burstElapsed = -1;
            }
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // Pointer offset from the center in pixels: ±13 horizontally and ±9 vertically; for
        // example, x = 0.62 gives 0.12 × 26 = 3.12 px.
        var parallaxX = (_pointerX - 0.5) * 26;
        var parallaxY = (_pointerY - 0.5) * 18;

        // Each blade moves by a different share of the parallax to suggest depth; the lower-left
        // blade moves against the pointer.
        DrawDiagonalBlade(dc, (w * 0.8) + (parallaxX * 0.55), (h * 0.06) + (parallaxY * 0.45), 76, h * 1.15, -32, _crimsonBladeBrush);
        DrawDiagonalBlade(dc, (w * 0.9) + (parallaxX * 0.95), (-h * 0.08) + (parallaxY * 0.65), 58, h * 1.12, -32, _emberBladeBrush);
        DrawDiagonalBlade(dc, (w * 0.67) + (parallaxX * 0.35), (-h * 0.12) + (parallaxY * 0.3), 44, h * 1.05, -32, _slateBladeBrush);
        DrawDiagonalBlade(dc, (w * 0.04) - (parallaxX * 0.4), (h * 0.68) - (parallaxY * 0.35), 36, h * 0.52, -32, _crimsonBladeBrush);

        for (var i = 0; i < _nodes.Count; i++)
        {
            var node = _nodes[i];
            // Deeper nodes move more: the factor runs from 0.25 + 0.2 × 0.65 = 0.38 to about 0.87.
            var px = node.X * w + (parallaxX * (0.25 + (node.Depth * 0.65)));
            var py = node.Y * h + (parallaxY * (0.25 + (node.Depth * 0.65)));

            var repelX = px - (_pointerX * w);
            var repelY = py - (_pointerY * h);
            var repelDistance = (repelX * repelX) + (repelY * repelY);
            // Squared-distance test: nodes between 2 px and 140 px of the pointer are pushed
            // outward; at 70 px the push is (1 − 0.5) × 14 = 7 px. The 2 px floor avoids dividing
            // by a near-zero length.
            if (repelDistance > 4 && repelDistance < 19600)
            {
                var distanceRoot = Math.Sqrt(repelDistance);
                var strength = (1 - (distanceRoot / 140.0)) * 14;
                px += (repelX / distanceRoot) * strength;
                py += (repelY / distanceRoot) * strength;
            }

            // Each pair is checked once (j > i), so 34 nodes give 561 tests per frame. The far
            // endpoint uses the other node's parallax position without its pointer push.
            for (var j = i + 1; j < _nodes.Count; j++)
            {
                var other = _nodes[j];
                var ox = other.X * w + (parallaxX * (0.25 + (other.Depth * 0.65)));
                var oy = other.Y * h + (parallaxY * (0.25 + (other.Depth * 0.65)));
                var dxLink = ox - px;
                var dyLink = oy - py;
                // Pairs closer than about 108.6 px (√11800) get a link line.
                if ((dxLink * dxLink) + (dyLink * dyLink) < 11800)
                {
                    dc.DrawLine(_linkPen, new Point(px, py), new Point(ox, oy));
                }
            }

            // Scales the radius between 0.56 and 1.0 of the node's base size.
            var radiusPulse = 0.78 + (0.22 * Math.Sin((_time * 2.2) + node.Phase));
            var r = node.Radius * radiusPulse;
            var brush = node.Tone switch
            {
                0 => _particleCrimson,
                1 => _particleEmber,
                _ => _particleSlate
            };

            // While installing, crimson and ember nodes become horizontal pills 4.8r wide and 1.3r
            // tall to suggest motion; slate nodes stay round.
            if (_mode == InstallerStageMode.Installing && node.Tone < 2)
            {
                dc.DrawRoundedRectangle(brush, null, new Rect(px - (r * 2.4), py - (r * 0.65), r * 4.8, r * 1.3), r * 0.65, r * 0.65);
            }
            else
            {
                dc.DrawEllipse(brush, null, new Point(px, py), r, r);
            }
        }

        if (_burstElapsed >= 0)
        {
            // Cubic ease-out: at t = 0.5, eased = 1 − 0.125 = 0.875. In an 800×600 view, maxRadius
            // is 348, so the outer ring radius is 26 + 304.5 = 330.5.
            var t = Math.Clamp(_burstElapsed / 1.35, 0, 1);
            var invT = 1 - t;
            var eased = 1 - (invT * invT * invT);
            var center = new Point(w * 0.5, h * 0.44);
            var maxRadius = Math.Min(w, h) * 0.58;
            var radius = 26 + (maxRadius * eased);
            // The inner ring starts growing only once eased passes 0.08, so it trails the outer
            // ring.
            var radius2 = 14 + (maxRadius * 0.72 * Math.Max(0, eased - 0.08));
            // Fades from 0.55 opacity to 0 over the burst; the Pop after the loop balances this
            // push.
            dc.PushOpacity(Math.Max(0, (1 - t) * 0.55));
            dc.DrawEllipse(null, _burstPen, center, radius, radius);
            dc.DrawEllipse(null, _linkPen, center, radius2, radius2);

            for (var i = 0; i < 16; i++)
            {
                var angle = (Math.PI * 2 * i / 16.0) + (eased * 0.45);
                // i % 3 staggers the dots at 0.74, 0.86 or 0.98 of the ring radius; the angle
                // offset of up to 0.45 rad makes them rotate as the ring expands.
                var dist = radius * (0.74 + (0.24 * (i % 3) / 2.0));
                var px = center.X + (Math.Cos(angle) * dist);
                var py = center.Y + (Math.Sin(angle) * dist);
                var size = (i % 2 == 0 ? 3.2 : 2.2) * (1 - (t * 0.5));
                var brush = i % 3 == 0 ? _particleCrimson : _particleEmber;
                dc.DrawEllipse(brush, null, new Point(px, py), size, size);
            }

            dc.Pop();
        }
    }

    /// <summary>
    /// Rotates around the rectangle's own center, and a corner radius of half the width turns the
    /// rectangle into a capsule.
    /// </summary>
    private static void DrawDiagonalBlade(DrawingContext dc, double x, double y, double width, double height, double angleDeg, Brush brush)
    {
        dc.PushTransform(new RotateTransform(angleDeg, x + (width * 0.5), y + (height * 0.5)));
        dc.DrawRoundedRectangle(brush, null, new Rect(x, y, width, height), width * 0.5, width * 0.5);
        dc.Pop();
    }

    private void InitializeNodes()
    {
        _nodes.Clear();
        const int count = 34;
        for (var i = 0; i < count; i++)
        {
            // Seeds come from the index alone, so the layout is the same every time the control is
            // created.
            var hash = Hash((uint)((i + 1) * -1640531527));
            var hash2 = Hash(hash ^ 2246822507);
            // The low and high 16 bits of one hash give independent start coordinates in 0..1.
            var x = (hash & 0xFFFF) / 65535.0;
            var y = ((hash >> 16) & 0xFFFF) / 65535.0;
            var angle = ((hash2 & 0xFFFF) / 65535.0) * Math.PI * 2;
            // The drift speed ranges from 0.012 to 0.030 of the view size per second, based on
            // bits 16–23 of the second hash.
            var speed = 0.012 + (((hash2 >> 16) & 0xFF) / 255.0 * 0.018);
            var radius = 1.6 + ((i % 4) * 0.55);
            // Integer modulo is evaluated before the division, giving depths of 0.2 to 0.95; for
            // example, i = 3 gives 21 % 10 = 1, so 0.2 + 0.083.
            var depth = 0.2 + ((i * 7) % 10 / 12.0);
            // Tone: 0 crimson, 1 ember, 2 slate
            var tone = (byte)(i % 6 == 0 ? 0 : (i % 6 == 2 ? 1 : 2));

            _nodes.Add(new StageNode
            {
                X = x,
                Y = y,
                Vx = Math.Cos(angle) * speed,
                Vy = Math.Sin(angle) * speed,
                StreamSpeed = 0.065 + ((i % 5) * 0.025),
                Radius = radius,
                Phase = x * 6.28,
                Depth = depth,
                Tone = tone
            });
        }
    }

    /// <summary>
    /// An integer bit-mixing function made of xor-shifts and multiplies; it is deterministic and
    /// spreads neighbouring inputs across all 32 bits.
    /// </summary>
    private static uint Hash(uint x)
    {
        x ^= x >> 16;
        x *= 0x7feb352d;
        x ^= x >> 15;
        x *= 0x846ca68b;
        x ^= x >> 16;
        return x;
    }

    /// <summary>
    /// Every brush and pen is frozen, which lets WPF reuse them across frames without change
    /// tracking; dark mode uses stronger alphas so the shapes stay visible.
    /// </summary>
    private void RebuildPalette()
    {
        if (_isDarkMode)
        {
            _crimsonBladeBrush = CreateBladeBrush(Color.FromArgb(44, 225, 29, 46), Color.FromArgb(8, 225, 29, 46));
            _emberBladeBrush = CreateBladeBrush(Color.FromArgb(36, 249, 115, 22), Color.FromArgb(6, 249, 115, 22));
            _slateBladeBrush = CreateBladeBrush(Color.FromArgb(26, 148, 163, 184), Color.FromArgb(4, 148, 163, 184));
            _particleCrimson = FreezeBrush(Color.FromArgb(148, 244, 63, 94));
            _particleEmber = FreezeBrush(Color.FromArgb(132, 251, 146, 60));
            _particleSlate = FreezeBrush(Color.FromArgb(88, 148, 163, 184));
            _linkPen = FreezePen(Color.FromArgb(30, 148, 163, 184), 0.9);
            _burstPen = FreezePen(Color.FromArgb(180, 244, 63, 94), 1.8);
        }
        else
        {
            _crimsonBladeBrush = CreateBladeBrush(Color.FromArgb(40, 200, 20, 39), Color.FromArgb(4, 200, 20, 39));
            _emberBladeBrush = CreateBladeBrush(Color.FromArgb(34, 240, 90, 0), Color.FromArgb(4, 240, 90, 0));
            _slateBladeBrush = CreateBladeBrush(Color.FromArgb(22, 100, 116, 139), Color.FromArgb(2, 100, 116, 139));
            _particleCrimson = FreezeBrush(Color.FromArgb(135, 200, 20, 39));
            _particleEmber = FreezeBrush(Color.FromArgb(125, 240, 90, 0));
            _particleSlate = FreezeBrush(Color.FromArgb(72, 100, 116, 139));
            _linkPen = FreezePen(Color.FromArgb(24, 100, 116, 139), 0.9);
            _burstPen = FreezePen(Color.FromArgb(165, 200, 20, 39), 1.8);
        }
    }

    /// <summary>
    /// A vertical top-to-bottom gradient, so each blade fades along its length before rotation.
    /// </summary>
    private static Brush CreateBladeBrush(Color top, Color bottom)
    {
        var brush = new LinearGradientBrush(top, bottom, new Point(0.5, 0), new Point(0.5, 1));
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush FreezeBrush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    private static Pen FreezePen(Color c, double thickness)
    {
        var pen = new Pen(FreezeBrush(c), thickness);
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Positions are normalized to the element size; Vx/Vy drive free drift, StreamSpeed drives
    /// streaming, and Tone selects the crimson (0), ember (1) or slate (2) brush.
    /// </summary>
    private struct StageNode
    {
        public double X;
        public double Y;
        public double Vx;
        public double Vy;
        public double StreamSpeed;
        public double Radius;
        public double Phase;
        public double Depth;
        public byte Tone;
    }
}
