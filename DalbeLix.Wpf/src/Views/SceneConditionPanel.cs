using System;
using System.Windows;
using System.Windows.Controls;

namespace DalbeLix.Wpf.Views;

/// <summary>
/// Wrapping grid with one column per 360 px. Each row is as tall as its tallest child.
/// </summary>
public sealed class SceneConditionPanel : Panel
{
    private int Columns(double width)
    {
        // At least one column, even with no children, and never more columns than children.
        // Example: 1000 px with 5 children gives 2 columns.
        return Math.Max(1, Math.Min(InternalChildren.Count, (int)(Math.Max(1, width) / 360)));
    }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width is measured as 1080 px, which gives 3 columns.
        double width = double.IsInfinity(available.Width) ? 1080 : available.Width;
        int columns = Columns(width);
        double height = 0;
        for (int start = 0; start < InternalChildren.Count; start += columns)
        {
            double rowHeight = 0;
            for (int i = start; i < Math.Min(start + columns, InternalChildren.Count); i++)
            {
                InternalChildren[i].Measure(new Size(width / columns, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, InternalChildren[i].DesiredSize.Height);
            }
            height += rowHeight;
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int columns = Columns(finalSize.Width);
        double y = 0;
        double w = finalSize.Width / columns;
        for (int start = 0; start < InternalChildren.Count; start += columns)
        {
            double rowHeight = 0;
            for (int i = start; i < Math.Min(start + columns, InternalChildren.Count); i++)
            {
                // Uses the sizes from MeasureOverride, so arrange relies on measure having run
                // first.
                rowHeight = Math.Max(rowHeight, InternalChildren[i].DesiredSize.Height);
            }
            for (int i = start; i < Math.Min(start + columns, InternalChildren.Count); i++)
            {
                InternalChildren[i].Arrange(new Rect((i - start) * w, y, w, rowHeight));
            }
            y += rowHeight;
        }
        return finalSize;
    }
}
