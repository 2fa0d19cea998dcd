/*
 * Lays out child elements in a grid of equal-width cells whose column count and row height adapt
 * to the available size and the number of children. MeasureOverride and ArrangeOverride each call
 * ResolveColumns and ResolveRows and apply matching row-height rules, so the measured grid and the
 * arranged grid agree only while those rules stay in step. Children fill the grid row by row, or
 * down each column when ColumnMajor is set. The column-major arithmetic sits in two public static
 * helpers, which can be called without a panel instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class AdaptiveChannelPanel : Panel
    {
        /// <summary>
        /// A value of zero or less switches to automatic mode, where ResolveColumns picks 1, 2 or 4
        /// columns and both layout passes use their own row-height rules.
        /// </summary>
        public int Columns { get; set; } = 8;
        public double NormalRowHeight { get; set; } = 72.0;
        public double DenseRowHeight { get; set; } = 58.0;
        public double AutoColumnThreshold { get; set; } = 650.0;
        public double NarrowRowHeight { get; set; } = 20.0;
        /// <summary>
        /// Read only in automatic mode; zero disables the single-column case.
        /// </summary>
        public int SingleColumnBelow { get; set; }
        public bool ColumnMajor { get; set; }
        /// <summary>
        /// Affects the row count only in column-major mode, where rows are rounded up to a whole
        /// number of groups.
        /// </summary>
        public int ColumnGroupSize { get; set; }
        /// <summary>
        /// With fixed Columns this caps the column count so cells are no narrower than this width;
        /// zero, negative or NaN leave Columns unchanged.
        /// </summary>
        public double MinimumColumnWidth { get; set; }

        public AdaptiveChannelPanel()
        {
            // With Top alignment the panel keeps the height it measured instead of stretching, so
            // arrange normally receives rows * rowHeight as its height.
            VerticalAlignment = VerticalAlignment.Top;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded width, such as inside a horizontal ScrollViewer, falls back to 1200 so
            // that column resolution and cell widths stay finite.
            double width = double.IsInfinity(availableSize.Width) ? 1200.0 : availableSize.Width;
            int columns = ResolveColumns(width);
            int rows = ResolveRows(columns);
            // More than 32 children switches to the dense height. With fixed columns and a bounded
            // height, that height is then shrunk to fit but kept at 40 or more. Example: 64
            // children in 8 columns make 8 rows, and an available height of 400 gives 50 per row.
            double rowHeight = InternalChildren.Count > 32 ? DenseRowHeight : NormalRowHeight;
            // In automatic mode, one or two columns use the narrow height; otherwise rows share
            // the available height, capped at NormalRowHeight and never below 20.
            if (Columns <= 0)
            {
                if (columns <= 2) rowHeight = NarrowRowHeight;
                else if (!double.IsInfinity(availableSize.Height)) rowHeight = Math.Max(20.0, Math.Min(NormalRowHeight, availableSize.Height / rows));
                else rowHeight = NormalRowHeight;
            }
            else if (!double.IsInfinity(availableSize.Height) && InternalChildren.Count > 32)
            {
                rowHeight = Math.Max(40.0, Math.Min(DenseRowHeight, availableSize.Height / rows));
            }
            var cellSize = new Size(Math.Max(1.0, width / columns), rowHeight);
            foreach (UIElement child in InternalChildren) child.Measure(cellSize);
            return new Size(width, rows * rowHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int columns = ResolveColumns(finalSize.Width);
            int rows = ResolveRows(columns);
            double cellWidth = finalSize.Width / columns;
            double rowHeight;
            // Mirrors the row-height rules of MeasureOverride but uses the final height, so any
            // change to one pass needs the same change in the other.
            if (Columns <= 0) rowHeight = columns <= 2 ? NarrowRowHeight : Math.Max(20.0, Math.Min(NormalRowHeight, finalSize.Height / rows));
            else rowHeight = InternalChildren.Count > 32 ? Math.Max(40.0, Math.Min(DenseRowHeight, finalSize.Height / rows)) : NormalRowHeight;
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                int row, column;
                // Column-major placement needs more than one column. rows acts as the row
                // capacity, so item i goes to row i % rows and column i / rows. Example: 10 items
                // in 4 columns with no group size give 3 rows, and item 9 lands at row 0, column
                // 3.
                if (ColumnMajor && columns > 1)
                {
                    CalculateColumnMajorPosition(i, rows, out row, out column);
                }
                else
                {
                    row = i / columns;
                    column = i % columns;
                }
                InternalChildren[i].Arrange(new Rect(column * cellWidth, row * rowHeight, cellWidth, rowHeight));
            }
            return finalSize;
        }

        private int ResolveRows(int columns)
        {
            if (ColumnMajor && columns > 1 && ColumnGroupSize > 0) return CalculateColumnMajorRows(InternalChildren.Count, columns, ColumnGroupSize);
            return Math.Max(1, (InternalChildren.Count + columns - 1) / columns);
        }

        public static int CalculateColumnMajorRows(int itemCount, int columns, int groupSize)
        {
            if (itemCount <= 0) return 1;
            if (columns <= 1 || groupSize <= 0) return itemCount;
            int itemsPerBand = columns * groupSize;
            // Example: 20 items, 4 columns and a group size of 4 give bands of 16 items; 2 bands
            // make 8 rows. The result is never less than one full group.
            return Math.Max(groupSize, (itemCount + itemsPerBand - 1) / itemsPerBand * groupSize);
        }

        public static void CalculateColumnMajorPosition(int index, int rowCapacity, out int row, out int column)
        {
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
            if (rowCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(rowCapacity));
            row = index % rowCapacity;
            column = index / rowCapacity;
        }

        private int ResolveColumns(double width)
        {
            if (Columns > 0)
            {
                if (!(MinimumColumnWidth > 0.0)) return Math.Max(1, Columns);
                // Example: Columns 8 with MinimumColumnWidth 100 at width 650 gives (int)6.5 = 6
                // columns; the outer Max keeps one column when the width is below the minimum.
                return Math.Max(1, Math.Min(Columns, (int)(width / MinimumColumnWidth)));
            }
            // In automatic mode, fewer children than SingleColumnBelow gives one column; otherwise
            // the width alone chooses 4 or 2.
            if (SingleColumnBelow > 0 && InternalChildren.Count < SingleColumnBelow) return 1;
            return width >= AutoColumnThreshold ? 4 : 2;
        }
    }
}
