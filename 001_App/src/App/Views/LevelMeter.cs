using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Threading;

namespace App.Views;

/// <summary>
/// Metronome-style L/R level bars. Same display for live recording and
/// playback. Caller pushes target levels; rendering drives off a 100ms
/// <see cref="DispatcherTimer"/> on <see cref="DispatcherPriority.Render"/>.
/// </summary>
public sealed class LevelMeter : FrameworkElement
{
    public static readonly DependencyProperty LeftLevelProperty =
        DependencyProperty.Register(nameof(LeftLevel), typeof(double), typeof(LevelMeter),
            new PropertyMetadata(0.0));
    public static readonly DependencyProperty RightLevelProperty =
        DependencyProperty.Register(nameof(RightLevel), typeof(double), typeof(LevelMeter),
            new PropertyMetadata(0.0));
    public static readonly DependencyProperty BarBrushProperty =
        DependencyProperty.Register(nameof(BarBrush), typeof(Brush), typeof(LevelMeter),
            new FrameworkPropertyMetadata(Brushes.Gray,
                FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CenterBrushProperty =
        DependencyProperty.Register(nameof(CenterBrush), typeof(Brush), typeof(LevelMeter),
            new FrameworkPropertyMetadata(Brushes.LightGray,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Current L-channel level. 0 silence, 1 clipping. Setter just
    /// stores the value — the tick timer reads it on its own schedule.</summary>
    public double LeftLevel
    {
        get => (double)GetValue(LeftLevelProperty);
        set => SetValue(LeftLevelProperty, value);
    }
    public double RightLevel
    {
        get => (double)GetValue(RightLevelProperty);
        set => SetValue(RightLevelProperty, value);
    }
    public Brush BarBrush
    {
        get => (Brush)GetValue(BarBrushProperty);
        set => SetValue(BarBrushProperty, value);
    }
    public Brush CenterBrush
    {
        get => (Brush)GetValue(CenterBrushProperty);
        set => SetValue(CenterBrushProperty, value);
    }

    /// <summary>Drives the render schedule at a fixed 10Hz. Stopped in
    /// <c>OnIsVisible=false</c> and <c>OnUnloaded</c> — a hidden control
    /// must not keep the dispatcher busy.</summary>
    private readonly DispatcherTimer _tick;
    /// <summary>History of the L/R levels sampled at each tick, capped at
    /// 4096 entries.</summary>
    private readonly List<double> _leftBars = new();
    private readonly List<double> _rightBars = new();

    public LevelMeter()
    {
        // Purely visual, so mouse input passes through to elements underneath.
        IsHitTestVisible = false;
        SetResourceReference(BarBrushProperty, "BarBrush");
        SetResourceReference(CenterBrushProperty, "CenterBrush");

        // Render priority puts each tick in the same queue band as layout and drawing.
        _tick = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _tick.Tick += OnTick;

        IsVisibleChanged += OnIsVisible;
        Unloaded += OnUnloaded;
    }

    /// <summary>Render driven by a fixed-interval tick so that the animation
    /// is independent of how often the data signal is pushed. Each tick
    /// samples the current target and draws a metronome-bar.</summary>
    private void OnTick(object? sender, EventArgs e)
    {
        _leftBars.Add(LeftLevel);
        _rightBars.Add(RightLevel);
        // Only the left count is checked because both lists always grow and shrink together, so
        // they stay the same length and share indices.
        if (_leftBars.Count > 4096)
        {
            _leftBars.RemoveRange(0, _leftBars.Count - 4096);
            _rightBars.RemoveRange(0, _rightBars.Count - 4096);
        }
        InvalidateVisual();
    }

    private void OnIsVisible(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue)
        {
            // History is dropped on becoming visible, so bars sampled before hiding never appear
            // next to fresh ones.
            _leftBars.Clear();
            _rightBars.Clear();
            _tick.Start();
        }
        else
        {
            _tick.Stop();
        }
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        _tick.Stop();
    }


    /// <summary>
    /// Metronome-style bars that visualize L/R channel levels.
    /// Each tick adds a new bar pair; older bars slide to the right.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Nothing to draw before layout gives the control a size.
        if (w <= 0 || h <= 0) return;

        var centerY = h / 2;
        dc.DrawLine(new Pen(CenterBrush, 1.0),
            new Point(0, centerY), new Point(w, centerY));

        // Leaves one pixel between each bar and the 1 px center line; the right bar starts at
        // centerY + 1 for the same reason.
        var halfH = centerY - 1.0;
        var brush = BarBrush;

        var barWidth = 2.0;
        var barGap = 1.0;
        var step = barWidth + barGap;
        // Keeps at least one bar even when the control is narrower than one step. At 300 px wide
        // with a 3 px step, 100 bars fit.
        var maxBars = Math.Max(1, (int)(w / step));
        var n = Math.Min(_leftBars.Count, maxBars);
        for (var i = 0; i < n; i++)
        {
            // Newest bar on the left, oldest on the right (scroll-right over time)
            var barIdx = _leftBars.Count - 1 - i;
            var x = i * step;
            // Square root lifts quiet levels so they stay visible. With halfH 49, a level of 0.25
            // draws 24.5 px instead of 12.25 px.
            var left = Math.Sqrt(_leftBars[barIdx]) * halfH;
            var right = Math.Sqrt(_rightBars[barIdx]) * halfH;
            // Skips bars under 0.4 px, so silence draws only the center line.
            if (left > 0.4)
                dc.DrawRectangle(brush, null, new Rect(x, centerY - left, barWidth, left));
            if (right > 0.4)
                dc.DrawRectangle(brush, null, new Rect(x, centerY + 1, barWidth, right));
        }
    }
}
