// Stand-in for MahApps.Metro.IconPacks' PackIconMaterial: the package is not served.
// A Control with Kind that draws the kind's glyph (see MaterialGlyphs) in its Foreground.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.IconPacks
{
    /// <summary>
    /// Draws the glyph of <see cref="Kind"/>, filled and stroked with
    /// <see cref="Control.Foreground"/>, as a square centred in the space it is given. Without a
    /// size of its own it asks for 16 x 16.
    /// </summary>
    public class PackIconMaterial : Control
    {
        private const double DefaultSize = 16;

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial),
            new FrameworkPropertyMetadata(PackIconMaterialKind.None, FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIconMaterial()
        {
            // An icon is decoration: it takes no focus and no tab stop.
            FocusableProperty.OverrideMetadata(typeof(PackIconMaterial), new FrameworkPropertyMetadata(false));
            IsTabStopProperty.OverrideMetadata(typeof(PackIconMaterial), new FrameworkPropertyMetadata(false));
        }

        /// <summary>Which glyph to draw; <see cref="PackIconMaterialKind.None"/> draws nothing.</summary>
        public PackIconMaterialKind Kind
        {
            get => (PackIconMaterialKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(Math.Min(DefaultSize, constraint.Width), Math.Min(DefaultSize, constraint.Height));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return arrangeBounds;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Foreground is inherited and often set by a resource reference, so a change of it
            // must redraw.
            if (e.Property == ForegroundProperty)
            {
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            MaterialGlyphs.Glyph glyph = MaterialGlyphs.For(Kind);
            Brush brush = Foreground;
            double side = Math.Min(ActualWidth, ActualHeight);
            if (glyph == null || brush == null || side <= 0)
            {
                return;
            }

            // Glyphs are drawn on a 24 x 24 grid, scaled to the square and centred.
            double scale = side / MaterialGlyphs.GridSize;
            drawingContext.PushTransform(new TranslateTransform((ActualWidth - side) / 2, (ActualHeight - side) / 2));
            drawingContext.PushTransform(new ScaleTransform(scale, scale));
            if (glyph.Fill != null)
            {
                drawingContext.DrawGeometry(brush, null, glyph.Fill);
            }

            if (glyph.Stroke != null)
            {
                var pen = new Pen(brush, MaterialGlyphs.StrokeWidth)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                drawingContext.DrawGeometry(null, pen, glyph.Stroke);
            }

            drawingContext.Pop();
            drawingContext.Pop();
        }
    }
}
