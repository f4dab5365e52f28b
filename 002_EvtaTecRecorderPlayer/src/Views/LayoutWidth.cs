/*
 * Measures how wide an element would be with no constraint. It then adds the horizontal margins,
 * border thicknesses and paddings of its ancestors, up to but not including a given container.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvtaTec.RecorderPlayer.Views
{
    public static class LayoutWidth
    {
        /// <summary>Width if laid out unconstrained, plus the margins and borders up to <paramref name="container"/>.</summary>
        public static double Natural(FrameworkElement element, DependencyObject container)
        {
            if (element == null || !element.IsVisible)
            {
                return 0;
            }

            // Measuring against infinity yields the unconstrained width. The element and its
            // parent are then invalidated so the next layout pass measures them again with their
            // real constraints.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = element.DesiredSize.Width;
            (VisualTreeHelper.GetParent(element) as UIElement)?.InvalidateMeasure();
            element.InvalidateMeasure();

            return width + Around(element, container);
        }

        /// <summary>The margins and borders between <paramref name="element"/> and <paramref name="container"/>.</summary>
        public static double Around(DependencyObject element, DependencyObject container)
        {
            double extra = 0;
            // The walk starts at the parent, because the element's own margin is already part of
            // DesiredSize. If the container is not an ancestor, the walk sums everything up to the
            // root.
            for (DependencyObject current = VisualTreeHelper.GetParent(element);
                 current != null && current != container;
                 current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement framework)
                {
                    extra += framework.Margin.Left + framework.Margin.Right;
                }

                if (current is Border border)
                {
                    extra += border.BorderThickness.Left + border.BorderThickness.Right
                             + border.Padding.Left + border.Padding.Right;
                }
            }

            return extra;
        }
    }
}
