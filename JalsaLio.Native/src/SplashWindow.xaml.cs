/*
 * Shows a borderless, always-on-top splash card while the app starts. The constructor themes the
 * card and sets an initial status, and the Loaded handler starts a stopwatch and plays the emblem
 * entrance. Callers then push progress with SetLoadingStatus, await WaitForMinimumRevealAsync so
 * the card stays up long enough to be seen, and finish with CrossfadeOutAsync, which closes the
 * window. A single reduced-motion flag, taken from the caller or from the system animation
 * setting, is read by every animated path and makes each one jump straight to its end state.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Diagnostics;
using JalsaLio.Native.Services;

namespace JalsaLio.Native
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Fallback width for the progress fill while the track has not been laid out yet, that is
        /// while its ActualWidth is still 10 or less.
        /// </summary>
        private const double ProgressBarFullWidth = 390;
        /// <summary>
        /// Minimum time the splash stays visible, measured from Loaded; the reduced-motion value is
        /// much shorter since nothing animates in that mode.
        /// </summary>
        private const int MinimumAnimatedRevealMs = 1100;
        private const int MinimumReducedMotionRevealMs = 150;

        private readonly WindowFitHelper _windowFitHelper;
        private readonly Stopwatch _shownWatch = new();
        
        private bool _reducedMotion;
        /// <summary>
        /// These defaults match the light-theme values; ApplyTheme replaces both brushes for
        /// whichever theme is chosen.
        /// </summary>
        private Brush _inkBrush = CreateFrozenBrush(15, 23, 42);
        private Brush _mutedBrush = CreateFrozenBrush(71, 85, 105);

        public SplashWindow(bool isDarkMode, string versionText, bool reducedMotion = false)
        {
            InitializeComponent();

            _windowFitHelper = WindowFitHelper.Attach(
                this,
                504,
                316,
                320,
                200);

            // With ClientAreaAnimation off at system level, reduced motion is used even when the
            // caller did not ask for it.
            _reducedMotion = reducedMotion || !SystemParameters.ClientAreaAnimation;

            SplashVersionText.Text = FormatVersionTag(versionText);
            ApplyTheme(isDarkMode);
            SetLoadingStatus("Loading...", 0.25);

            Loaded += (_, _) =>
            {
                // Restarting here measures the minimum reveal from when the window is shown, not
                // from construction; if Loaded never fires the watch stays at zero and the full
                // target is waited.
                _shownWatch.Restart();
                PlayEmblemEntrance();
            };
        }

        /// <summary>
        /// Both branches assign the same set of properties, so switching theme at runtime leaves
        /// nothing over from the previous theme; version, title and status text share the ink
        /// brush.
        /// </summary>
        public void ApplyTheme(bool isDarkMode)
        {
            RibbonStage.SetTheme(isDarkMode);

            if (isDarkMode)
            {
                _inkBrush = CreateFrozenBrush(248, 250, 252);
                _mutedBrush = CreateFrozenBrush(148, 163, 184);

                ShadowHost.Background = CreateFrozenBrush(15, 23, 42);
                SplashCard.Background = CreateFrozenBrush(15, 23, 42);
                SplashCard.BorderBrush = CreateFrozenBrush(30, 41, 59);

                SplashKickerText.Foreground = CreateFrozenBrush(248, 113, 113);
                SplashVersionBadge.Background = CreateFrozenBrush(30, 41, 59);
                SplashVersionBadge.BorderBrush = CreateFrozenBrush(51, 65, 85);
                SplashVersionText.Foreground = _inkBrush;

                SplashTitleText.Foreground = _inkBrush;
                SplashTelemetryPanel.Background = CreateFrozenBrush(11, 17, 30);
                SplashTelemetryPanel.BorderBrush = CreateFrozenBrush(30, 41, 59);
                SplashProgressTrack.Background = CreateFrozenBrush(30, 41, 59);

                SplashStatusText.Foreground = _inkBrush;
                SplashFooterBrandText.Foreground = _mutedBrush;
                return;
            }

            _inkBrush = CreateFrozenBrush(15, 23, 42);
            _mutedBrush = CreateFrozenBrush(71, 85, 105);

            ShadowHost.Background = CreateFrozenBrush(255, 255, 255);
            SplashCard.Background = CreateFrozenBrush(255, 255, 255);
            SplashCard.BorderBrush = CreateFrozenBrush(226, 232, 240);

            SplashKickerText.Foreground = CreateFrozenBrush(200, 20, 39);
            SplashVersionBadge.Background = CreateFrozenBrush(241, 245, 249);
            SplashVersionBadge.BorderBrush = CreateFrozenBrush(226, 232, 240);
            SplashVersionText.Foreground = _inkBrush;

            SplashTitleText.Foreground = _inkBrush;
            SplashTelemetryPanel.Background = CreateFrozenBrush(248, 250, 252);
            SplashTelemetryPanel.BorderBrush = CreateFrozenBrush(226, 232, 240);
            SplashProgressTrack.Background = CreateFrozenBrush(226, 232, 240);

            SplashStatusText.Foreground = _inkBrush;
            SplashFooterBrandText.Foreground = _mutedBrush;
        }

        public void SetLoadingStatus(string statusText, double progress)
        {
            // The clamp keeps a sliver of bar visible. Example with the track not yet measured:
            // 0.25 gives Math.Round(390 × 0.25) = Math.Round(97.5) = 98 under round-half-to-even,
            // and 0 becomes 0.08, giving 31.2, rounded to 31.
            var normalizedProgress = Math.Clamp(progress, 0.08, 1);
            SplashStatusText.Text = string.IsNullOrWhiteSpace(statusText) ? "Loading..." : statusText;

            var width = Math.Round((SplashProgressTrack.ActualWidth > 10 ? SplashProgressTrack.ActualWidth : ProgressBarFullWidth) * normalizedProgress);
            // Before the window is loaded, or in reduced motion, the width is set outright with no
            // animation.
            if (_reducedMotion || !IsLoaded)
            {
                SplashProgressFill.Width = width;
                return;
            }

            var animation = new DoubleAnimation
            {
                To = width,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // With no From value, each new animation starts at the bar's current animated width
            // and replaces the running one, so quick successive updates glide on from wherever the
            // bar is.
            SplashProgressFill.BeginAnimation(WidthProperty, animation);
        }

        public async Task WaitForMinimumRevealAsync()
        {
            var target = _reducedMotion ? MinimumReducedMotionRevealMs : MinimumAnimatedRevealMs;
            // Example in animated mode, shown 400 ms ago: 1100 − 400 = 700 ms delay. Once the
            // target has passed, remaining is zero or negative and the method returns at once.
            var remaining = target - (int)_shownWatch.ElapsedMilliseconds;
            if (remaining > 0) await Task.Delay(remaining);
        }

        public async Task CrossfadeOutAsync()
        {
            if (_reducedMotion)
            {
                Close();
                return;
            }

            var animation = new DoubleAnimation
            {
                From = Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Completed resolves the task, so callers can await the whole fade before Close runs.
            var tcs = new TaskCompletionSource<bool>();
            animation.Completed += (_, _) => tcs.TrySetResult(true);

            BeginAnimation(OpacityProperty, animation);
            await tcs.Task;
            Close();
        }

        internal void RenderResolvedSnapshot(bool isDarkMode, string statusText = "Ready", double progress = 1)
        {
            // Forcing reduced motion makes the SetLoadingStatus call below, and any later
            // CrossfadeOutAsync, skip animation.
            _reducedMotion = true;
            ApplyTheme(isDarkMode);
            RibbonStage.ShowResolvedFrame();
            LeftPlaneOffset.X = 0;
            LeftPlaneOffset.Y = 0;
            RightPlaneOffset.X = 0;
            RightPlaneOffset.Y = 0;
            SetLoadingStatus(statusText, progress);
        }

        private void PlayEmblemEntrance()
        {
            RibbonStage.PlayEntrance(_reducedMotion);

            if (_reducedMotion)
            {
                LeftPlaneOffset.X = 0;
                LeftPlaneOffset.Y = 0;
                RightPlaneOffset.X = 0;
                RightPlaneOffset.Y = 0;
                return;
            }

            // The planes start 5 units apart along the diagonal, the left one up-left and the
            // right one down-right, and slide back to zero over 600 ms with an ease-out.
            LeftPlaneOffset.X = -5;
            LeftPlaneOffset.Y = -5;
            RightPlaneOffset.X = 5;
            RightPlaneOffset.Y = 5;

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var duration = new Duration(TimeSpan.FromMilliseconds(600));

            LeftPlaneOffset.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-5, 0, duration) { EasingFunction = ease });
            LeftPlaneOffset.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(-5, 0, duration) { EasingFunction = ease });

            RightPlaneOffset.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(5, 0, duration) { EasingFunction = ease });
            RightPlaneOffset.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(5, 0, duration) { EasingFunction = ease });
        }

        /// <summary>
        /// Strips the product name and adds a missing 'v': 'JalsaLio Desktop 1.4.0' becomes
        /// 'v1.4.0'. Null or blank input gives the fixed fallback tag. A leading 'V' is kept as is,
        /// because the check ignores case.
        /// </summary>
        private static string FormatVersionTag(string? versionText)
        {
            var normalized = (versionText ?? string.Empty)
                .Replace("JalsaLio Desktop", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();

            if (string.IsNullOrWhiteSpace(normalized)) return "v0.2.15";
            if (!normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase)) return "v" + normalized;
            return normalized;
        }

        /// <summary>
        /// Frozen brushes are immutable, so WPF skips change tracking and one instance can be
        /// shared by several elements.
        /// </summary>
        private static Brush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
