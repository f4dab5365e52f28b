/*
 * Splash window that fades in its progress bar and status text once a fixed delay has passed after
 * loading, animates forward-only progress updates, and fades itself out before closing. The flags
 * currentProgress, isRevealed and isClosing are shared by the timer callback and the public
 * methods. Callers show it with DisplayWindow, feed SetProgress, then call BeginFadeOut.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace App.Views
{
    /// <summary>
    ///     Interaction logic for SplashWindow.xaml
    /// </summary>
    public sealed partial class SplashWindow : Window
    {
        /// <summary>
        /// The fade-in waits this long after Loaded; either the timer tick or a later SetProgress
        /// call starts it, whichever runs first.
        /// </summary>
        private static readonly TimeSpan RevealDelay = TimeSpan.FromMilliseconds(900);
        private static readonly TimeSpan ProgressAnimationDuration = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan FadeInDuration = TimeSpan.FromMilliseconds(150);
        private static readonly TimeSpan FadeOutDuration = TimeSpan.FromMilliseconds(250);
        private readonly Stopwatch shownStopwatch = new Stopwatch();
        private readonly DispatcherTimer revealTimer;
        private double currentProgress;
        private bool isRevealed;
        private bool isClosing;

        public SplashWindow()
        {
            InitializeComponent();

            revealTimer = new DispatcherTimer { Interval = RevealDelay };
            revealTimer.Tick += (sender, e) =>
            {
                revealTimer.Stop();
                RevealContent();
            };

            Loaded += (sender, e) =>
            {
                shownStopwatch.Start();
                revealTimer.Start();
            };
        }

        public void DisplayWindow()
        {
            Show();
            // Invoking an empty action at Render priority blocks until pending work at that
            // priority has run, so the window paints even while the caller keeps the UI thread
            // busy.
            Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }

        public void SetProgress(double value)
        {
            // Progress only moves forward: 0.4 after 0.5 is dropped, as is every call once fading
            // out.
            if (isClosing || value <= currentProgress) return;
            currentProgress = value;

            // While the UI thread is busy the timer tick may not run, so a call at 950 ms with
            // isRevealed still false reveals the content here.
            if (!isRevealed && shownStopwatch.IsRunning && shownStopwatch.Elapsed >= RevealDelay) RevealContent();
            var animation = new DoubleAnimation(value, ProgressAnimationDuration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            progressBar.BeginAnimation(RangeBase.ValueProperty, animation);
            Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }

        public void BeginFadeOut()
        {
            if (isClosing) return;
            // Setting isClosing also makes later SetProgress and RevealContent calls return early.
            isClosing = true;
            revealTimer.Stop();

            var animation = new DoubleAnimation(0, FadeOutDuration);
            // Close runs only once the opacity animation reaches 0.
            animation.Completed += (sender, e) => { Close(); };
            BeginAnimation(OpacityProperty, animation);
        }

        private void RevealContent()
        {
            // These guards keep the fade-in from running twice or starting on a window that is
            // fading out.
            if (isClosing || isRevealed) return;

            isRevealed = true;
            var animation = new DoubleAnimation(1, FadeInDuration);
            progressBar.BeginAnimation(OpacityProperty, animation);
            statusText.BeginAnimation(OpacityProperty, animation);
        }
    }
}
