/*
 * Draws a QR code as square particles that start scattered around the centre and fly to their grid
 * cells over 0.45 seconds. PlayReveal turns every dark module of the QRCodeData matrix into a
 * ParticleModule with a hash-derived start point, delay and colour. It then either shows the
 * finished code at once or hooks CompositionTarget.Rendering, where a stopwatch drives _progress
 * from 0 to 1. Each frame invalidates the visual, and OnRender places every particle from that one
 * shared progress value. RevealCompleted fires once the code is fully drawn, whether by timeout,
 * by CompleteImmediately or by an instant reveal.
 */
using System.Collections;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using QRCoder;

namespace JalsaLio.Native.Controls;

public sealed class QrParticleRevealControl : FrameworkElement
{
    private const double RevealDurationSeconds = 0.45;

    private readonly List<ParticleModule> _modules = new List<ParticleModule>();
    private readonly Stopwatch _stopwatch = new Stopwatch();

    private int _gridSize;
    private double _progress = 1.0;
    private bool _isAnimating;
    /// <summary>
    /// Bumped on each non-empty reveal and fed into the hash, so replaying the same code scatters
    /// its particles differently.
    /// </summary>
    private int _revealGeneration;
    private SolidColorBrush _inkBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42));
    private SolidColorBrush _accentBrush = new SolidColorBrush(Color.FromRgb(220, 30, 50));
    private SolidColorBrush _emberBrush = new SolidColorBrush(Color.FromRgb(249, 115, 22));

    public event Action? RevealCompleted;

    public bool IsAnimating => _isAnimating;

    public QrParticleRevealControl()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
        // Frozen brushes cannot change, which lets OnRender reuse them every frame without change
        // tracking.
        _inkBrush.Freeze();
        _accentBrush.Freeze();
        _emberBrush.Freeze();
        // CompositionTarget.Rendering is a static event, so an unloaded control would otherwise
        // keep receiving frames and stay referenced; a reveal cut short this way is finished at
        // once, so the code is left whole and RevealCompleted still fires.
        Unloaded += (_, _) => CompleteImmediately();
    }

    public void PlayReveal(QRCodeData data, Color inkColor, Color accentColor, bool immediate = false)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Stops any running reveal first, so a second call never leaves two Rendering handlers
        // attached.
        StopRenderingHook();
        _modules.Clear();

        _gridSize = data.ModuleMatrix.Count;
        _inkBrush = new SolidColorBrush(inkColor);
        _inkBrush.Freeze();
        _accentBrush = new SolidColorBrush(accentColor);
        _accentBrush.Freeze();

        // An empty matrix leaves nothing to animate; the control draws nothing but still reports
        // completion so callers waiting on the event go on.
        if (_gridSize <= 0)
        {
            _progress = 1;
            InvalidateVisual();
            RevealCompleted?.Invoke();
            return;
        }

        _revealGeneration++;

        for (int row = 0; row < _gridSize; row++)
        {
            BitArray rowBits = data.ModuleMatrix[row];

            for (int col = 0; col < _gridSize; col++)
            {
                if (!rowBits[col])
                {
                    continue;
                }

                double targetX = (col + 0.5) / _gridSize;
                double targetY = (row + 0.5) / _gridSize;

                uint hash = HashCoords(row, col, _revealGeneration);
                // The low and high 16 bits of one hash give two values in 0..1; a second hash with
                // swapped coordinates and a changed seed gives the third.
                double noiseA = (hash & 0xFFFF) / 65535.0;
                double noiseB = ((hash >> 16) & 0xFFFF) / 65535.0;
                double noiseC = (HashCoords(col, row, _revealGeneration ^ 0x517CC1B7) & 0xFFFF) / 65535.0;

                double dx = targetX - 0.5;
                double dy = targetY - 0.5;
                double radialDistance = System.Math.Sqrt(dx * dx + dy * dy);

                // Starts from the module's direction out from the centre, twisted by noise and by
                // the distance term, so particles sit on a swirling ring of radius 0.08 to 0.44
                // rather than on straight rays.
                double angle = System.Math.Atan2(dy, dx) + (noiseA - 0.5) * 3.4 + (RevealDurationSeconds - radialDistance) * 1.8;
                double orbitRadius = 0.08 + noiseB * 0.36;

                double startX = System.Math.Clamp(0.5 + System.Math.Cos(angle) * orbitRadius + (noiseC - 0.5) * 0.14, 0.05, 0.95);
                double startY = System.Math.Clamp(0.5 + System.Math.Sin(angle) * orbitRadius + (noiseA - 0.5) * 0.14, 0.05, 0.95);

                // Outer modules start later: the centre module with noiseC 0.5 gets delay 0.07,
                // while one at distance 0.6 gets 0.6 / 0.7071 * 0.22 ≈ 0.187 plus up to 0.14 of
                // noise, capped at 0.36.
                double delay = System.Math.Clamp(System.Math.Min(1.0, radialDistance / 0.7071) * 0.22 + noiseC * 0.14, 0.0, 0.36);
                // Values 0 and 1 (two in twelve) are drawn in the accent colour early in flight, 2
                // in ember, and the rest in ink.
                byte colorVariant = (byte)(hash % 12);

                _modules.Add(new ParticleModule(row, col, startX, startY, targetX, targetY, delay, colorVariant));
            }
        }

        // With client-area animation turned off in Windows, or when asked, the finished code is
        // drawn at once and RevealCompleted fires before this call returns.
        if (immediate || !SystemParameters.ClientAreaAnimation)
        {
            _progress = 1;
            _isAnimating = false;
            InvalidateVisual();
            RevealCompleted?.Invoke();
            return;
        }

        _progress = 0;
        _isAnimating = true;
        _stopwatch.Restart();
        CompositionTarget.Rendering += OnCompositionRendering;
        InvalidateVisual();
    }

    public void CompleteImmediately()
    {
        // Already finished and not animating: there is nothing to skip, and the event is not
        // raised a second time.
        if (!_isAnimating && _progress >= 1.0)
        {
            return;
        }

        StopRenderingHook();
        _progress = 1;
        InvalidateVisual();
        RevealCompleted?.Invoke();
    }

    public void Clear()
    {
        StopRenderingHook();
        _modules.Clear();
        _gridSize = 0;
        _progress = 1;
        InvalidateVisual();
    }

    internal void SetProgressForTest(double progress)
    {
        StopRenderingHook();
        _progress = System.Math.Clamp(progress, 0, 1);
        _isAnimating = _progress < 1;
        InvalidateVisual();
    }

    private void OnCompositionRendering(object? sender, EventArgs e)
    {
        if (!_isAnimating)
        {
            StopRenderingHook();
            return;
        }

        // Progress comes from elapsed time, not frame count, so the reveal takes 0.45 seconds at
        // any frame rate.
        double progress = System.Math.Clamp(_stopwatch.Elapsed.TotalSeconds / RevealDurationSeconds, 0, 1);
        _progress = progress;
        InvalidateVisual();

        if (progress >= 1)
        {
            StopRenderingHook();
            RevealCompleted?.Invoke();
        }
    }

    private void StopRenderingHook()
    {
        // The handler is detached only while marked as animating; the stopwatch is stopped either
        // way.
        if (_isAnimating)
        {
            CompositionTarget.Rendering -= OnCompositionRendering;
            _isAnimating = false;
        }

        _stopwatch.Stop();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 0 || height <= 0 || _gridSize <= 0 || _modules.Count == 0)
        {
            return;
        }

        // Draws into the largest centred square so the code keeps its aspect ratio; module
        // coordinates are fractions of that square.
        double side = System.Math.Min(width, height);
        double offsetX = (width - side) * 0.5;
        double offsetY = (height - side) * 0.5;
        double moduleSize = side / _gridSize;
        // The extra 0.18 units make neighbouring modules overlap slightly, so no seams show
        // between them in the finished code.
        double sealedSize = moduleSize + 0.18;

        // At the end every module is a plain square at its cell.
        if (_progress >= 0.999)
        {
            foreach (ParticleModule module in _modules)
            {
                var rect = new Rect(
                    offsetX + module.Col * moduleSize,
                    offsetY + module.Row * moduleSize,
                    sealedSize,
                    sealedSize);
                drawingContext.DrawRectangle(_inkBrush, null, rect);
            }

            return;
        }

        foreach (ParticleModule module in _modules)
        {
            // Each module moves from its own delay to the end; with delay 0.2 the span is 0.8, so
            // at overall progress 0.6 it is halfway (0.5).
            double span = System.Math.Max(0.05, 1.0 - module.Delay);
            double localProgress = System.Math.Clamp((_progress - module.Delay) / span, 0, 1);

            if (localProgress <= 0.001)
            {
                // Still waiting: drawn as a round dot at its start point, whose size factor grows
                // from 0.469 to 0.62 of a module over the first quarter of the reveal.
                double cloudOpacity = 0.42 + 0.58 * SmoothStep(0, 0.25, _progress);
                double cx = offsetX + module.StartX * side;
                double cy = offsetY + module.StartY * side;
                double cloudSize = moduleSize * (0.36 + 0.26 * cloudOpacity);
                var rect = new Rect(cx - cloudSize * 0.5, cy - cloudSize * 0.5, cloudSize, cloudSize);
                Brush cloudBrush = module.ColorVariant <= 1 ? _accentBrush : (module.ColorVariant == 2 ? _emberBrush : _inkBrush);
                drawingContext.DrawRoundedRectangle(cloudBrush, null, rect, cloudSize * 0.5, cloudSize * 0.5);
                continue;
            }

            double invT = 1.0 - localProgress;
            // Cubic ease-out gives a fast start and a slow landing; local progress 0.5 gives eased
            // 0.875.
            double eased = 1.0 - invT * invT * invT;

            double px = offsetX + (module.StartX + (module.TargetX - module.StartX) * eased) * side;
            double py = offsetY + (module.StartY + (module.TargetY - module.StartY) * eased) * side;
            // Grows from 0.58 to 1.02 module sizes and snaps to the sealed size for the last
            // tenth, so it meets its neighbours.
            double particleSize = localProgress >= 0.9 ? sealedSize : moduleSize * (0.58 + 0.44 * eased);
            // Corners go from nearly round to square, reaching zero at local progress 0.86.
            double cornerRadius = localProgress >= 0.86 ? 0 : particleSize * 0.48 * (1 - System.Math.Min(1.0, localProgress / 0.86));

            // Accent particles turn to ink at local progress 0.72, ember ones at 0.58.
            Brush brush = localProgress < 0.72 && module.ColorVariant <= 1
                ? _accentBrush
                : (localProgress < 0.58 && module.ColorVariant == 2 ? _emberBrush : _inkBrush);

            var drawRect = new Rect(px - particleSize * 0.5, py - particleSize * 0.5, particleSize, particleSize);
            if (cornerRadius <= 0.05)
            {
                drawingContext.DrawRectangle(brush, null, drawRect);
            }
            else
            {
                drawingContext.DrawRoundedRectangle(brush, null, drawRect, cornerRadius, cornerRadius);
            }
        }
    }

    private static double SmoothStep(double edge0, double edge1, double x)
    {
        // Hermite smoothstep of x between the edges, clamped to 0..1; the two edges must differ.
        double t = System.Math.Clamp((x - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    private static uint HashCoords(int a, int b, int seed)
    {
        // Deterministic integer mix: the same coordinates and seed always give the same hash, so a
        // reveal's layout depends only on the matrix and the generation.
        uint h = unchecked((uint)(seed * unchecked((int)0x9E3779B9)));
        h ^= unchecked((uint)(a * 73856093));
        h = (h << 13) | (h >> 19);
        h ^= unchecked((uint)(b * 19349663));
        h *= 2246822507u;
        h ^= h >> 13;
        h *= 3266489909u;
        h ^= h >> 16;
        return h;
    }

    /// <summary>
    /// One dark module: its grid cell, its start and target as fractions of the drawing square, its
    /// start delay in progress units, and its colour pick.
    /// </summary>
    private readonly record struct ParticleModule(
        int Row,
        int Col,
        double StartX,
        double StartY,
        double TargetX,
        double TargetY,
        double Delay,
        byte ColorVariant);
}
