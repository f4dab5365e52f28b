/*
 * A WPF element that draws stereo peak data as a seek bar and turns left-button presses and drags
 * into SeekRequested events that carry a time in seconds. Every dependency property is registered
 * with AffectsRender, so any change to data, position, duration, loading state or brushes triggers
 * a new OnRender pass. OnRender asks GetGeometry for one vertical stroke per pixel column, and
 * GetGeometry reuses its last result from private fields while the inputs match. Mouse capture
 * taken on press keeps drag updates coming until the button is released.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using EvtaTec.RecorderPlayer.Models;

namespace EvtaTec.RecorderPlayer.Views
{
    /// <summary>
    /// The player's timeline: a stereo waveform that doubles as the seek bar. L and R peaks draw as two
    /// mirrored bars, split by a center line; the played part is recolored up to the caret. The waveform
    /// geometry is cached and rebuilt only when the data or the drawn size changes. Click or drag to seek.
    /// </summary>
    public sealed class WaveformTimeline : FrameworkElement
    {
        /// <summary>
        /// The constructor binds each brush to a resource key with SetResourceReference, so the
        /// theme normally supplies these colors rather than the registered defaults.
        /// </summary>
        public static readonly DependencyProperty RemainingBrushProperty =
            DependencyProperty.Register(nameof(RemainingBrush), typeof(Brush), typeof(WaveformTimeline),
                new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty CenterBrushProperty =
            DependencyProperty.Register(nameof(CenterBrush), typeof(Brush), typeof(WaveformTimeline),
                new FrameworkPropertyMetadata(Brushes.DarkGray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty LabelBrushProperty =
            DependencyProperty.Register(nameof(LabelBrush), typeof(Brush), typeof(WaveformTimeline),
                new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PlayedBrushProperty =
            DependencyProperty.Register(nameof(PlayedBrush), typeof(Brush), typeof(WaveformTimeline),
                new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty CaretBrushProperty =
            DependencyProperty.Register(nameof(CaretBrush), typeof(Brush), typeof(WaveformTimeline),
                new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The geometry cache compares this value by reference, so changing peak arrays inside the
        /// same instance will not rebuild the drawing; assign a new instance instead.
        /// </summary>
        public static readonly DependencyProperty WaveformProperty =
            DependencyProperty.Register(nameof(Waveform), typeof(WaveformData), typeof(WaveformTimeline),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Not clamped here: OnRender limits PositionSec / DurationSec to 0..1, so a position past
        /// the end puts the caret at the right edge.
        /// </summary>
        public static readonly DependencyProperty PositionSecProperty =
            DependencyProperty.Register(nameof(PositionSec), typeof(double), typeof(WaveformTimeline),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// A value of zero or less turns off seeking, hides the caret line and pins the played tint
        /// at x = 0.
        /// </summary>
        public static readonly DependencyProperty DurationSecProperty =
            DependencyProperty.Register(nameof(DurationSec), typeof(double), typeof(WaveformTimeline),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Only read when there is no waveform to draw; with data present the text is never shown.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(WaveformTimeline),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush RemainingBrush { get => (Brush)GetValue(RemainingBrushProperty); set => SetValue(RemainingBrushProperty, value); }
        public Brush CenterBrush { get => (Brush)GetValue(CenterBrushProperty); set => SetValue(CenterBrushProperty, value); }
        public Brush LabelBrush { get => (Brush)GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }
        public Brush PlayedBrush { get => (Brush)GetValue(PlayedBrushProperty); set => SetValue(PlayedBrushProperty, value); }
        public Brush CaretBrush { get => (Brush)GetValue(CaretBrushProperty); set => SetValue(CaretBrushProperty, value); }

        /// <summary>Raised while the user clicks/drags along the waveform - the requested time in seconds.</summary>
        public event Action<double> SeekRequested;

        public WaveformData Waveform { get => (WaveformData)GetValue(WaveformProperty); set => SetValue(WaveformProperty, value); }
        public double PositionSec { get => (double)GetValue(PositionSecProperty); set => SetValue(PositionSecProperty, value); }
        public double DurationSec { get => (double)GetValue(DurationSecProperty); set => SetValue(DurationSecProperty, value); }
        public bool IsLoading { get => (bool)GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }

        // geometry cache - rebuild the L+R polyline only when the waveform data or drawn width changes
        private StreamGeometry _cachedGeometry;
        /// <summary>
        /// Mid and half-span come from the height, so storing them makes a height change rebuild
        /// the geometry as well as a width change.
        /// </summary>
        private WaveformData _cachedWaveform;
        private double _cachedWidth;
        private double _cachedMid;
        private double _cachedHalfSpan;

        public WaveformTimeline()
        {
            Cursor = Cursors.Hand;
            ToolTip = "Click or drag to seek";
            ClipToBounds = true;
            SetResourceReference(PlayedBrushProperty, "Mica.WaveformPlayed");
            SetResourceReference(CaretBrushProperty, "Mica.WaveformCaret");
            SetResourceReference(RemainingBrushProperty, "Mica.WaveformRemaining");
            SetResourceReference(CenterBrushProperty, "Mica.WaveformCenter");
            SetResourceReference(LabelBrushProperty, "Mica.WaveformLabel");
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Capture keeps mouse moves arriving after the pointer leaves the control, and
            // RaiseSeek clamps those outside positions to the ends.
            CaptureMouse();
            RaiseSeek(e.GetPosition(this).X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Both checks are needed: plain hovering must not seek, and a move without capture
            // could come from a press that began elsewhere.
            if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            {
                RaiseSeek(e.GetPosition(this).X);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }

        private void RaiseSeek(double x)
        {
            if (DurationSec <= 0 || ActualWidth <= 0)
            {
                return;
            }

            // The x position is mapped linearly to time: width 400, x 100 and duration 60 give
            // 0.25 × 60 = 15 s, and x -20 clamps to 0 s.
            var fraction = Math.Max(0.0, Math.Min(1.0, x / ActualWidth));
            SeekRequested?.Invoke(fraction * DurationSec);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var width = ActualWidth;
            var height = ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // transparent backing so hit testing spans the whole control
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

            // With height 40: mid = 20 + 0.5 = 20.5 and halfSpan = 18, which leaves a 2 px margin
            // above and below the tallest peak.
            var mid = Math.Round(height / 2.0) + 0.5; // centered; the +0.5 keeps the center line crisp
            var halfSpan = height / 2.0 - 2.0;

            // Example: position 30 s of 120 s across 400 px puts the caret at x = 100.
            var caretX = DurationSec > 0
                ? Math.Max(0.0, Math.Min(1.0, PositionSec / DurationSec)) * width
                : 0.0;

            var waveform = Waveform;
            // Matches only a non-null waveform that holds at least one bucket; anything else falls
            // through to the flat placeholder bar.
            if (waveform is { Buckets: > 0 })
            {
                var geometry = GetGeometry(waveform, width, mid, halfSpan);
                // The full waveform is stroked in the remaining color first, then the same
                // geometry is stroked again over it, clipped to 0..caretX.
                dc.DrawGeometry(null, new Pen(RemainingBrush, 1.0), geometry);

                // redraw the played part, clipped at the caret
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, caretX, height)));
                dc.DrawGeometry(null, new Pen(PlayedBrush, 1.0), geometry);
                dc.Pop();

                DrawChannelLabels(dc, mid, halfSpan);
            }
            else
            {
                // no waveform yet: unplayed track, played tint, loading text
                dc.DrawRectangle(RemainingBrush, null, new Rect(0, mid - 1.5, width, 3));
                // A zero caretX draws a zero-width rectangle, so nothing appears to be played.
                dc.DrawRectangle(PlayedBrush, null, new Rect(0, mid - 1.5, caretX, 3));
                if (IsLoading)
                {
                    DrawText(dc, "loading waveform…", new Point(6, 2), 10);
                }
            }

            // center line, then the caret line at the playhead
            dc.DrawLine(new Pen(CenterBrush, 1.0), new Point(0, mid), new Point(width, mid));
            if (DurationSec > 0)
            {
                dc.DrawLine(new Pen(CaretBrush, 1.5), new Point(caretX, 0), new Point(caretX, height));
            }
        }

        private StreamGeometry GetGeometry(WaveformData waveform, double width, double mid, double halfSpan)
        {
            // Exact double comparison holds here because a repeat render with unchanged size
            // yields the same width, mid and half-span values.
            if (_cachedGeometry is not null
                && ReferenceEquals(_cachedWaveform, waveform)
                && _cachedWidth == width && _cachedMid == mid && _cachedHalfSpan == halfSpan)
            {
                return _cachedGeometry;
            }

            // one column per pixel: each column takes the peak of the buckets it covers
            var buckets = waveform.Buckets;
            // Width is truncated, so 400.7 px gives 400 columns; at least one column is always
            // built.
            var columns = Math.Max(1, (int)width);

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                for (var c = 0; c < columns; c++)
                {
                    // The products are computed in long so c × buckets cannot overflow int. With
                    // 1000 buckets over 400 columns, column 0 covers buckets 0..1 and column 1
                    // covers 2..4.
                    var first = (int)((long)c * buckets / columns);
                    var last = (int)((long)(c + 1) * buckets / columns);
                    // With fewer buckets than columns a range can be empty: 100 buckets over 400
                    // columns gives column 1 the range 0..0, widened to bucket 0, so neighboring
                    // columns repeat one bucket.
                    if (last <= first)
                    {
                        last = first + 1;
                    }

                    float l = 0, r = 0;
                    // The b < buckets bound keeps a widened range from reading past the last
                    // bucket; l and r start at 0, so a column whose peaks are all zero or below
                    // stays at 0.
                    for (var b = first; b < last && b < buckets; b++)
                    {
                        if (waveform.LeftPeaks[b] > l) l = waveform.LeftPeaks[b];
                        if (waveform.RightPeaks[b] > r) r = waveform.RightPeaks[b];
                    }

                    // Centering the stroke on the half pixel keeps a 1 px line on one pixel column
                    // instead of spreading across two.
                    var x = c + 0.5;
                    // Left peaks extend upward and right peaks downward, scaled by halfSpan: a 0.5
                    // peak with halfSpan 18 reaches 9 px. The 1 px minimum leaves a visible tick
                    // even for silence.
                    ctx.BeginFigure(new Point(x, mid - Math.Max(1.0, l * halfSpan)), false, false);
                    ctx.LineTo(new Point(x, mid + Math.Max(1.0, r * halfSpan)), true, false);
                }
            }

            // Freezing makes the cached geometry read-only so it can be drawn again on later
            // renders without being rebuilt.
            geometry.Freeze();
            _cachedGeometry = geometry;
            _cachedWaveform = waveform;
            _cachedWidth = width;
            _cachedMid = mid;
            _cachedHalfSpan = halfSpan;
            return geometry;
        }

        private void DrawChannelLabels(DrawingContext dc, double mid, double halfSpan)
        {
            // L sits at the top of the upper half-span and R just below the center line, each
            // beside the channel it names.
            DrawText(dc, "L", new Point(3, mid - halfSpan - 1), 8);
            DrawText(dc, "R", new Point(3, mid + 2), 8);
        }

        private void DrawText(DrawingContext dc, string text, Point at, double size)
        {
            // Passing the element's pixels-per-dip lets the text scale correctly for the monitor's
            // DPI.
            var formatted = new FormattedText(
                text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                size,
                LabelBrush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formatted, at);
        }
    }
}
