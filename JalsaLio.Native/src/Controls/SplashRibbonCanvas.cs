/*
 * Draws a decorative splash background: translucent corner ribbons, a soft glow, two diamond
 * outlines and 18 drifting dots, all painted in OnRender. The animation state is two numbers.
 * _timeline runs once from 0 to 1 for the entrance sweep, and _streamPhase grows steadily to
 * move the dots. A CompositionTarget.Rendering handler advances both from a Stopwatch on every
 * frame; it is hooked only while the control is loaded and motion is allowed. SetTheme swaps whole
 * sets of frozen brushes and pens, and PlayEntrance either restarts the entrance or, under reduced
 * motion, jumps straight to a still final frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace JalsaLio.Native.Controls
{
    public sealed class SplashRibbonCanvas : FrameworkElement
    {
        /// <summary>
        /// Per-dot parameters fixed at construction: Lane (about 0 to 0.84) shifts the dot's path
        /// sideways, Offset is its starting point in the loop, Speed multiplies the shared phase,
        /// and Kind picks the brush.
        /// </summary>
        private sealed class StreamParticle
        {
            public double Lane { get; init; }
            public double Offset { get; init; }
            public double Speed { get; init; }
            public double Radius { get; init; }
            public int Kind { get; init; }
        }
        private readonly List<StreamParticle> _particles = new();
        private readonly Stopwatch _clock = new();
        /// <summary>
        /// Starts at 1 so a canvas that never gets PlayEntrance is drawn in its settled, final
        /// layout.
        /// </summary>
        private double _timeline = 1;
        /// <summary>
        /// Grows without wrapping; OnRender wraps each dot's own step into [0, 1).
        /// </summary>
        private double _streamPhase;
        private double _lastSeconds;
        /// <summary>
        /// Tracks the Rendering subscription so the handler is never added twice or removed when it
        /// is absent.
        /// </summary>
        private bool _isHooked;
        private bool _isDarkMode;
        private bool _reducedMotion;
        
        /// <summary>
        /// Brushes start transparent; SetTheme compares _topRightCrimson against
        /// Brushes.Transparent to tell whether a palette has been built.
        /// </summary>
        private Brush _topRightCrimson = Brushes.Transparent;
        private Brush _topRightEmber = Brushes.Transparent;
        private Brush _topRightSlate = Brushes.Transparent;
        
        private Brush _bottomLeftCrimson = Brushes.Transparent;
        private Brush _bottomLeftEmber = Brushes.Transparent;
        
        private Brush _apertureGlow = Brushes.Transparent;
        
        private Brush _particleRed = Brushes.Red;
        private Brush _particleOrange = Brushes.Orange;
        private Brush _particleSlate = Brushes.Gray;
        private Pen _diamondPen = new Pen(Brushes.Gray, 1.0);
        private Pen _innerDiamondPen = new Pen(Brushes.Red, 1.2);

        public SplashRibbonCanvas()
        {
            // The canvas is purely visual: it never takes mouse input, and ribbons placed beyond
            // its edges are cut off.
            IsHitTestVisible = false;
            ClipToBounds = true;
            InitializeParticles();
            RebuildPalette();

            // Rendering is a static event, so the handler is detached on Unload; otherwise it
            // would keep firing for a removed control.
            Loaded += (_, _) => StartLoopIfNeeded();
            Unloaded += (_, _) => StopLoop();
        }

        public void SetTheme(bool isDarkMode)
        {
            // Skips the rebuild when the mode is unchanged and a palette already exists.
            if (_isDarkMode == isDarkMode && _topRightCrimson != Brushes.Transparent) return;
            _isDarkMode = isDarkMode;
            RebuildPalette();
            InvalidateVisual();
        }

        public void PlayEntrance(bool reducedMotion = false)
        {
            // System-wide disabled client-area animation also counts as reduced motion.
            _reducedMotion = reducedMotion || !SystemParameters.ClientAreaAnimation;
            if (_reducedMotion)
            {
                // Reduced motion shows the finished entrance with the dots frozen at phase 0.35.
                _timeline = 1.0;
                _streamPhase = 0.35;
                StopLoop();
                InvalidateVisual();
                return;
            }

            // Resets the entrance and zeroes the time baseline so the first frame's delta is
            // measured from the restart.
            _timeline = 0;
            _clock.Restart();
            _lastSeconds = 0;
            StartLoopIfNeeded();
            InvalidateVisual();
        }

        /// <summary>
        /// Sets _reducedMotion, so a later Loaded event will not restart the loop until
        /// PlayEntrance is called with motion allowed.
        /// </summary>
        public void ShowResolvedFrame()
        {
            _reducedMotion = true;
            _timeline = 1.0;
            _streamPhase = 0.45;
            StopLoop();
            InvalidateVisual();
        }

        private void StartLoopIfNeeded()
        {
            // Before Loaded this does nothing; the Loaded handler starts the loop later.
            if (_reducedMotion || _isHooked || !IsLoaded) return;
            _isHooked = true;
            // After PlayEntrance the clock is already running from Restart; only a stopped clock
            // is started and given a new baseline.
            if (!_clock.IsRunning)
            {
                _clock.Start();
                _lastSeconds = _clock.Elapsed.TotalSeconds;
            }
            CompositionTarget.Rendering += OnRendering;
        }

        private void StopLoop()
        {
            if (!_isHooked) return;
            _isHooked = false;
            CompositionTarget.Rendering -= OnRendering;
            // Stopping the clock means paused time is not counted as animation time when the loop
            // resumes.
            _clock.Stop();
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            var now = _clock.Elapsed.TotalSeconds;
            // Limits each step to 0–50 ms, so a stalled frame cannot jump the animation; for
            // example, a 0.3 s gap advances _timeline by only 0.05 / 0.95 ≈ 0.053.
            var delta = Math.Clamp(now - _lastSeconds, 0, 0.05);
            _lastSeconds = now;

            if (_timeline < 1.0)
            {
                // The entrance therefore takes about 0.95 s of clamped frame time.
                _timeline = Math.Min(1, _timeline + delta / 0.95);
            }

            // The phase grows 0.22 per second, so one loop takes about 4.5 s. It is not wrapped
            // here: each dot wraps its own step, so no dot jumps when a loop ends.
            _streamPhase += delta * 0.22;
            // Redraws on every frame even after the entrance ends, because the dots keep moving.
            InvalidateVisual();
        }

        private void InitializeParticles()
        {
            // A fixed seed gives the same particle layout on every run.
            var random = new Random(20261204);
            // 18 highly restrained particles flowing along the main diagonal corridor
            for (var index = 0; index < 18; index++)
            {
                // Lane is index % 5 / 5 (0, 0.2, …, 0.8) plus up to ±0.04 of jitter; Speed falls
                // in 0.45–1.0, Radius in 1.3–3.1, and Kind cycles 0, 1, 2.
                _particles.Add(new StreamParticle
                {
                    Lane = (index % 5) / 5.0 + (random.NextDouble() - 0.5) * 0.08,
                    Offset = random.NextDouble(),
                    Speed = 0.45 + random.NextDouble() * 0.55,
                    Radius = 1.3 + random.NextDouble() * 1.8,
                    Kind = index % 3
                });
            }
        }

        private void RebuildPalette()
        {
            // The dark palette uses higher alpha values than the light one; every blade brush
            // fades from its strongest colour to alpha 0.
            if (_isDarkMode)
            {
                // Top-right blades run their gradient from (1,0) to (0,1) of their bounding box,
                // so they are strongest at the upper-right; bottom-left blades run the reverse.
                _topRightCrimson = CreateDirectionalBladeBrush(new Point(1, 0), new Point(0, 1), Color.FromArgb(128, 225, 29, 46), Color.FromArgb(42, 225, 29, 46), Color.FromArgb(0, 225, 29, 46));
                _topRightEmber = CreateDirectionalBladeBrush(new Point(1, 0), new Point(0, 1), Color.FromArgb(110, 249, 115, 22), Color.FromArgb(36, 249, 115, 22), Color.FromArgb(0, 249, 115, 22));
                _topRightSlate = CreateDirectionalBladeBrush(new Point(1, 0), new Point(0, 1), Color.FromArgb(72, 148, 163, 184), Color.FromArgb(20, 148, 163, 184), Color.FromArgb(0, 148, 163, 184));

                _bottomLeftCrimson = CreateDirectionalBladeBrush(new Point(0, 1), new Point(1, 0), Color.FromArgb(100, 225, 29, 46), Color.FromArgb(30, 225, 29, 46), Color.FromArgb(0, 225, 29, 46));
                _bottomLeftEmber = CreateDirectionalBladeBrush(new Point(0, 1), new Point(1, 0), Color.FromArgb(88, 249, 115, 22), Color.FromArgb(26, 249, 115, 22), Color.FromArgb(0, 249, 115, 22));

                _apertureGlow = CreateRadialGlow(Color.FromArgb(60, 225, 29, 46), Color.FromArgb(18, 249, 115, 22), Color.FromArgb(0, 15, 23, 42));

                _particleRed = FreezeBrush(Color.FromArgb(86, 248, 113, 113));
                _particleOrange = FreezeBrush(Color.FromArgb(78, 251, 146, 60));
                _particleSlate = FreezeBrush(Color.FromArgb(62, 148, 163, 184));

                _diamondPen = FreezePen(Color.FromArgb(44, 148, 163, 184), 1.0);
                _innerDiamondPen = FreezePen(Color.FromArgb(92, 225, 29, 46), 1.25);
            }
            else
            {
                _topRightCrimson = CreateDirectionalBladeBrush(new Point(1, 0), new Point(0, 1), Color.FromArgb(68, 225, 29, 46), Color.FromArgb(22, 225, 29, 46), Color.FromArgb(0, 225, 29, 46));
                _topRightEmber = CreateDirectionalBladeBrush(new Point(1, 0), new Point(0, 1), Color.FromArgb(58, 249, 115, 22), Color.FromArgb(18, 249, 115, 22), Color.FromArgb(0, 249, 115, 22));
                _topRightSlate = CreateDirectionalBladeBrush(new Point(1, 0), new Point(0, 1), Color.FromArgb(30, 30, 32, 40), Color.FromArgb(8, 30, 32, 40), Color.FromArgb(0, 30, 32, 40));

                _bottomLeftCrimson = CreateDirectionalBladeBrush(new Point(0, 1), new Point(1, 0), Color.FromArgb(52, 225, 29, 46), Color.FromArgb(14, 225, 29, 46), Color.FromArgb(0, 225, 29, 46));
                _bottomLeftEmber = CreateDirectionalBladeBrush(new Point(0, 1), new Point(1, 0), Color.FromArgb(46, 249, 115, 22), Color.FromArgb(12, 249, 115, 22), Color.FromArgb(0, 249, 115, 22));

                _apertureGlow = CreateRadialGlow(Color.FromArgb(34, 225, 29, 46), Color.FromArgb(12, 249, 115, 22), Color.FromArgb(0, 255, 255, 255));

                _particleRed = FreezeBrush(Color.FromArgb(64, 215, 25, 45));
                _particleOrange = FreezeBrush(Color.FromArgb(56, 240, 90, 0));
                _particleSlate = FreezeBrush(Color.FromArgb(42, 51, 65, 85));

                _diamondPen = FreezePen(Color.FromArgb(30, 15, 23, 42), 1.0);
                _innerDiamondPen = FreezePen(Color.FromArgb(72, 215, 25, 45), 1.2);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            var width = ActualWidth;
            var height = ActualHeight;
            // Nothing is drawn until layout gives a size larger than 1 px.
            if (width <= 1 || height <= 1) return;

            // Rounded clip with an 11 px radius; the finally block pops it so the push stays
            // balanced even if drawing throws.
            var clip = new RectangleGeometry(new Rect(0, 0, width, height), 11, 11);
            clip.Freeze();
            dc.PushClip(clip);

            try
            {
                // Cubic ease-out. For example, timeline 0.5 gives eased = 1 − 0.5³ = 0.875 and
                // sweep = 0.125 × 68 = 8.5 px. At the start the sweep is 68 px, which pushes the
                // blades outward past their corners; at the end it is 0.
                var eased = 1 - Math.Pow(1 - Math.Clamp(_timeline, 0, 1), 3);
                var sweep = (1 - eased) * 68.0;

                // The aperture sits horizontally centred at 36% of the height.
                var center = new Point(width * 0.5, height * 0.36);

                // Ultra-soft ambient glow behind the Aperture
                dc.DrawEllipse(_apertureGlow, null, center, width * 0.28, height * 0.34);

                // Top-Right geometric sharp corner blades (long continuous diagonal strokes)
                DrawDiagonalRibbon(dc, new Point(width - 132 + sweep, -24 - sweep * 0.45), new Point(width + 36 + sweep, -24 - sweep * 0.45), new Point(width - 108 + sweep, 170 - sweep * 0.45), new Point(width - 235 + sweep, 146 - sweep * 0.45), _topRightCrimson);
                // Each blade scales sweep by its own factor (1, 0.85, 0.7), so the blades settle
                // at different rates; top-right blades move right and up with sweep, bottom-left
                // ones move left and down.
                DrawDiagonalRibbon(dc, new Point(width - 72 + sweep * 0.85, -24 - sweep * 0.35), new Point(width - 18 + sweep * 0.85, -24 - sweep * 0.35), new Point(width - 160 + sweep * 0.85, 170 - sweep * 0.35), new Point(width - 210 + sweep * 0.85, 170 - sweep * 0.35), _topRightEmber);
                DrawDiagonalRibbon(dc, new Point(width - 14 + sweep * 0.7, -6 - sweep * 0.3), new Point(width + 32 + sweep * 0.7, -6 - sweep * 0.3), new Point(width - 102 + sweep * 0.7, 178 - sweep * 0.3), new Point(width - 148 + sweep * 0.7, 178 - sweep * 0.3), _topRightSlate);

                // Bottom-Left geometric sharp corner blades
                DrawDiagonalRibbon(dc, new Point(-28 - sweep, height + 22 + sweep * 0.45), new Point(100 - sweep, height - 112 + sweep * 0.45), new Point(132 - sweep, height - 112 + sweep * 0.45), new Point(6 - sweep, height + 22 + sweep * 0.45), _bottomLeftEmber);
                DrawDiagonalRibbon(dc, new Point(-28 - sweep * 0.8, height - 18 + sweep * 0.35), new Point(72 - sweep * 0.8, height - 122 + sweep * 0.35), new Point(96 - sweep * 0.8, height - 122 + sweep * 0.35), new Point(-4 - sweep * 0.8, height - 8 + sweep * 0.35), _bottomLeftCrimson);

                // The Aperture: two thin, razor-sharp diamond outlines
                var outerR = 49 + (1 - eased) * 24;
                // As eased goes from 0 to 1, the outer radius shrinks from 73 to 49 and the inner
                // from 50 to 38.
                var innerR = 38 + (1 - eased) * 12;

                DrawDiamondOutline(dc, center.X, center.Y, outerR, _diamondPen);
                DrawDiamondOutline(dc, center.X, center.Y, innerR, _innerDiamondPen);

                // Clean streaming particles
                foreach (var p in _particles)
                {
                    // Wraps into [0, 1); for example, Offset 0.9 with phase 0.3 and Speed 0.5
                    // gives 1.05 % 1 = 0.05, which restarts the dot at the lower-left.
                    var step = (p.Offset + _streamPhase * p.Speed) % 1.0;
                    // Step 0 sits at (8% width, 85% height) and step 1 at (92% width, 13% height);
                    // Lane shifts the dot by up to ±60 px in x and ±45 px in y.
                    var x = width * 0.08 + step * (width * 0.84) + (p.Lane - 0.5) * 120;
                    var y = height * 0.85 - step * (height * 0.72) + (p.Lane - 0.5) * 90;

                    var brush = p.Kind switch
                    {
                        0 => _particleRed,
                        1 => _particleOrange,
                        _ => _particleSlate
                    };

                    dc.DrawEllipse(brush, null, new Point(x, y), p.Radius, p.Radius);
                }
            }
            finally
            {
                dc.Pop();
            }
        }

        /// <summary>
        /// Fills a closed quadrilateral with no outline, since every segment is drawn unstroked.
        /// </summary>
        private static void DrawDiagonalRibbon(DrawingContext dc, Point p0, Point p1, Point p2, Point p3, Brush brush)
        {
            var ribbon = new StreamGeometry();
            using (var stream = ribbon.Open())
            {
                stream.BeginFigure(p0, true, true);
                stream.LineTo(p1, false, false);
                stream.LineTo(p2, false, false);
                stream.LineTo(p3, false, false);
            }
            ribbon.Freeze();
            dc.DrawGeometry(brush, null, ribbon);
        }

        /// <summary>
        /// Draws outline only: the figure is unfilled, and its four stroked edges close back to the
        /// top point.
        /// </summary>
        private static void DrawDiamondOutline(DrawingContext dc, double cx, double cy, double r, Pen pen)
        {
            var diamond = new StreamGeometry();
            using (var stream = diamond.Open())
            {
                stream.BeginFigure(new Point(cx, cy - r), false, true);
                stream.LineTo(new Point(cx + r, cy), true, true);
                stream.LineTo(new Point(cx, cy + r), true, true);
                stream.LineTo(new Point(cx - r, cy), true, true);
            }
            diamond.Freeze();
            dc.DrawGeometry(null, pen, diamond);
        }

        /// <summary>
        /// Stops at 0, 0.48 and 0.92; past 0.92 the last, fully transparent colour holds.
        /// </summary>
        private static LinearGradientBrush CreateDirectionalBladeBrush(Point start, Point end, Color c0, Color c1, Color c2)
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = start,
                EndPoint = end
            };
            brush.GradientStops.Add(new GradientStop(c0, 0));
            brush.GradientStops.Add(new GradientStop(c1, 0.48));
            brush.GradientStops.Add(new GradientStop(c2, 0.92));
            // Frozen brushes can be shared between frames without change tracking.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The glow runs from its centre out to the edge of whatever ellipse it fills.
        /// </summary>
        private static RadialGradientBrush CreateRadialGlow(Color inner, Color mid, Color outer)
        {
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(inner, 0));
            brush.GradientStops.Add(new GradientStop(mid, 0.45));
            brush.GradientStops.Add(new GradientStop(outer, 1.0));
            brush.Freeze();
            return brush;
        }

        private static SolidColorBrush FreezeBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static Pen FreezePen(Color color, double thickness)
        {
            // The pen's brush is frozen as well, so the whole pen can be frozen.
            var pen = new Pen(FreezeBrush(color), thickness);
            pen.Freeze();
            return pen;
        }
    }
}
