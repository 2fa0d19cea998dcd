/*
 * Gives its child at least 1180 by 700 units of layout space and shrinks the result to fit smaller
 * windows, never enlarging it. The child is measured and arranged at the available size divided by
 * the scale, then drawn through a shared ScaleTransform anchored at the top-left corner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class AdaptiveViewport : Decorator
    {
        private readonly ScaleTransform _scale = new ScaleTransform();

        public static double GetScale(Size size)
        {
            // Example: 590 by 700 gives min(0.5, 1.0) = 0.5. The 0.01 floor keeps the later
            // divisions finite when a size is zero.
            return Math.Max(0.01, Math.Min(1.0, Math.Min(size.Width / 1180.0, size.Height / 700.0)));
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = double.IsInfinity(availableSize.Width) ? 1180.0 : availableSize.Width;
            double height = double.IsInfinity(availableSize.Height) ? 700.0 : availableSize.Height;
            var size = new Size(width, height);
            double scale = GetScale(size);
            Child?.Measure(new Size(width / scale, height / scale));
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Child != null)
            {
                double scale = GetScale(finalSize);
                _scale.ScaleX = _scale.ScaleY = scale;
                Child.RenderTransform = _scale;
                Child.RenderTransformOrigin = new Point(0.0, 0.0);
                Child.Arrange(new Rect(0.0, 0.0, finalSize.Width / scale, finalSize.Height / scale));
            }
            return finalSize;
        }
    }
}
