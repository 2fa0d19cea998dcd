/*
 * Draws a live line chart of power samples for the selected series, over a sliding time window
 * that ends at the newest sample, with a hover tooltip. It redraws when the sample or series
 * collection changes, when any series raises PropertyChanged (such as its selection or colour),
 * and when the mouse moves. Collection handlers are attached both on a bound property change and
 * on Loaded, and detached on Unloaded. Per-series handlers are tracked through the one observed
 * series collection, and rendering maps time and a shared value range linearly into a fixed plot
 * rectangle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class PowerRealtimeChart : FrameworkElement
    {
        /// <summary>
        /// Replacing the collection rebinds change handlers through SourceChanged, and
        /// AffectsRender also triggers a redraw.
        /// </summary>
        public static readonly DependencyProperty SamplesProperty = DependencyProperty.Register(
            "Samples",
            typeof(ObservableCollection<PowerSample>),
            typeof(PowerRealtimeChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, SourceChanged));

        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            "Series",
            typeof(ObservableCollection<PowerSeriesViewModel>),
            typeof(PowerRealtimeChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, SourceChanged));

        /// <summary>
        /// Width of the visible time span in seconds; OnRender enforces a minimum of 10.
        /// </summary>
        public static readonly DependencyProperty TimeWindowSecondsProperty = DependencyProperty.Register(
            "TimeWindowSeconds",
            typeof(int),
            typeof(PowerRealtimeChart),
            new FrameworkPropertyMetadata(180, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Last mouse position within the element, or null once the mouse leaves; it is read only
        /// to draw the hover marker.
        /// </summary>
        private Point? _mouse;
        /// <summary>
        /// The series collection whose items currently have SeriesPropertyChanged attached, kept so
        /// they can be detached when the collection is replaced or the chart unloads.
        /// </summary>
        private ObservableCollection<PowerSeriesViewModel> _observedSeries;

        public ObservableCollection<PowerSample> Samples
        {
            get { return (ObservableCollection<PowerSample>)GetValue(SamplesProperty); }
            set { SetValue(SamplesProperty, value); }
        }

        public ObservableCollection<PowerSeriesViewModel> Series
        {
            get { return (ObservableCollection<PowerSeriesViewModel>)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        public int TimeWindowSeconds
        {
            get { return (int)GetValue(TimeWindowSecondsProperty); }
            set { SetValue(TimeWindowSecondsProperty, value); }
        }

        public PowerRealtimeChart()
        {
            ClipToBounds = true;
            // Every move redraws so the hover line follows the cursor.
            MouseMove += delegate(object sender, MouseEventArgs e) { _mouse = e.GetPosition(this); InvalidateVisual(); };
            MouseLeave += delegate { _mouse = null; InvalidateVisual(); };
            // The collections and series are hooked only while loaded, so a closed or discarded
            // chart is not kept alive by the view model's collections.
            Loaded += delegate
            {
                // Removing before adding stops a handler already attached by SourceChanged from
                // being added a second time on load.
                if (Samples != null) { Samples.CollectionChanged -= CollectionChanged; Samples.CollectionChanged += CollectionChanged; }
                if (Series != null) { Series.CollectionChanged -= CollectionChanged; Series.CollectionChanged += CollectionChanged; }
                ObserveSeries(Series);
                InvalidateVisual();
            };
            Unloaded += delegate
            {
                if (Samples != null) Samples.CollectionChanged -= CollectionChanged;
                if (Series != null) Series.CollectionChanged -= CollectionChanged;
                ObserveSeries(null);
            };
        }

        /// <summary>
        /// Shared by both collection properties. It moves the CollectionChanged handler from the
        /// old collection to the new one, and for Series it also moves the per-item handlers.
        /// </summary>
        private static void SourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PowerRealtimeChart chart = (PowerRealtimeChart)d;
            INotifyCollectionChanged oldCollection = e.OldValue as INotifyCollectionChanged;
            INotifyCollectionChanged newCollection = e.NewValue as INotifyCollectionChanged;
            if (oldCollection != null) oldCollection.CollectionChanged -= chart.CollectionChanged;
            if (newCollection != null) newCollection.CollectionChanged += chart.CollectionChanged;
            if (e.Property == SeriesProperty) chart.ObserveSeries(e.NewValue as ObservableCollection<PowerSeriesViewModel>);
            chart.InvalidateVisual();
        }

        /// <summary>
        /// Handles changes to both collections, but only changes from the observed series
        /// collection update per-item subscriptions; every change triggers a redraw.
        /// </summary>
        private void CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (sender == _observedSeries)
            {
                if (e.OldItems != null)
                    foreach (object item in e.OldItems) ((PowerSeriesViewModel)item).PropertyChanged -= SeriesPropertyChanged;
                if (e.NewItems != null)
                    foreach (object item in e.NewItems) ((PowerSeriesViewModel)item).PropertyChanged += SeriesPropertyChanged;
                // A Reset does not list the removed items, so all current items are unhooked and
                // hooked again.
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset) ObserveSeries(_observedSeries);
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Detaches from every item of the previous collection before attaching to every item of
        /// the new one; passing null only detaches.
        /// </summary>
        private void ObserveSeries(ObservableCollection<PowerSeriesViewModel> series)
        {
            if (_observedSeries != null)
                foreach (PowerSeriesViewModel item in _observedSeries) item.PropertyChanged -= SeriesPropertyChanged;
            _observedSeries = series;
            if (_observedSeries != null)
                foreach (PowerSeriesViewModel item in _observedSeries) item.PropertyChanged += SeriesPropertyChanged;
        }

        private void SeriesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // The plot leaves 52 px on the left and 30 px below for labels, plus 12 px above and
            // 14 px on the right. Max(1, …) keeps the rectangle valid when the element is tiny.
            Rect plot = new Rect(52, 12, Math.Max(1, ActualWidth - 66), Math.Max(1, ActualHeight - 42));
            dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(221,231,243)), 1), plot);
            DrawGrid(dc, plot);
            // The frame and grid are drawn even when there is no data.
            if (Samples == null || Series == null || Samples.Count == 0) return;
            // The window ends at the last sample's timestamp, not the current time, so the chart
            // stops moving when samples stop arriving.
            DateTime end = Samples[Samples.Count - 1].Timestamp;
            DateTime start = end.AddSeconds(-Math.Max(10, TimeWindowSeconds));
            List<PowerSeriesViewModel> selected = new List<PowerSeriesViewModel>();
            foreach (PowerSeriesViewModel series in Series) if (series.IsSelected) selected.Add(series);
            if (selected.Count == 0) return;
            // The range is gathered over valid, in-window, non-NaN values of every selected
            // series, so all lines share one scale.
            double min = double.MaxValue, max = double.MinValue;
            foreach (PowerSample sample in Samples)
            {
                if (!sample.IsValid || sample.Timestamp < start) continue;
                foreach (PowerSeriesViewModel series in selected)
                {
                    double value = series.GetValue(sample);
                    if (double.IsNaN(value)) continue;
                    min = Math.Min(min, value); max = Math.Max(max, value);
                }
            }
            // With no usable value the range defaults to 0..1. A flat line, say all values 5, gets
            // 4..6, so ToPoint never divides by zero.
            if (min == double.MaxValue) { min = 0; max = 1; }
            if (Math.Abs(max - min) < 0.000001) { min -= 1; max += 1; }
            // Adds 8% headroom on each side, so a range of 10..20 becomes 9.2..20.8.
            double padding = (max - min) * 0.08; min -= padding; max += padding;
            DrawAxes(dc, plot, start, end, min, max);
            foreach (PowerSeriesViewModel series in selected)
            {
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    // Tracks whether the figure has begun: the first usable point starts it and
                    // later points are joined to it. Skipped NaN or invalid samples are therefore
                    // bridged by a straight segment instead of breaking the line.
                    bool first = false;
                    foreach (PowerSample sample in Samples)
                    {
                        if (!sample.IsValid || sample.Timestamp < start) continue;
                        double value = series.GetValue(sample);
                        if (double.IsNaN(value)) continue;
                        Point p = ToPoint(sample.Timestamp, value, start, end, min, max, plot);
                        if (!first) { ctx.BeginFigure(p, false, false); first = true; }
                        else ctx.LineTo(p, true, false);
                    }
                }
                geometry.Freeze();
                dc.DrawGeometry(null, new Pen(ToBrush(series.Color), 1.5), geometry);
            }
            // The tooltip is drawn only while the cursor lies inside the plot area.
            if (_mouse.HasValue && plot.Contains(_mouse.Value)) DrawHover(dc, plot, start, end, selected);
        }

        private static void DrawGrid(DrawingContext dc, Rect plot)
        {
            Pen pen = new Pen(new SolidColorBrush(Color.FromRgb(237,242,248)), 1);
            // Four interior lines each way split the plot into fifths.
            for (int i = 1; i < 5; i++)
            {
                double x = plot.Left + plot.Width * i / 5;
                double y = plot.Top + plot.Height * i / 5;
                dc.DrawLine(pen, new Point(x, plot.Top), new Point(x, plot.Bottom));
                dc.DrawLine(pen, new Point(plot.Left, y), new Point(plot.Right, y));
            }
        }

        /// <summary>
        /// Only the extremes are labelled: the padded max and min on the left, and the window start
        /// and end times below. The end label is shifted 48 px left so it stays inside.
        /// </summary>
        private static void DrawAxes(DrawingContext dc, Rect plot, DateTime start, DateTime end, double min, double max)
        {
            DrawText(dc, max.ToString("0.###"), new Point(3, plot.Top - 7), 10, Brushes.SlateGray, FontWeights.Normal);
            DrawText(dc, min.ToString("0.###"), new Point(3, plot.Bottom - 8), 10, Brushes.SlateGray, FontWeights.Normal);
            DrawText(dc, start.ToString("HH:mm:ss"), new Point(plot.Left, plot.Bottom + 8), 9, Brushes.SlateGray, FontWeights.Normal);
            DrawText(dc, end.ToString("HH:mm:ss"), new Point(Math.Max(plot.Left, plot.Right - 48), plot.Bottom + 8), 9, Brushes.SlateGray, FontWeights.Normal);
        }

        private void DrawHover(DrawingContext dc, Rect plot, DateTime start, DateTime end, IList<PowerSeriesViewModel> selected)
        {
            if (!_mouse.HasValue || Samples == null || Samples.Count == 0) return;
            // The cursor's horizontal fraction across the plot, clamped to 0..1, picks a time in
            // the window; a cursor at the middle of a 180 s window targets 90 s after start.
            double ratio = Math.Max(0, Math.Min(1, (_mouse.Value.X - plot.Left) / plot.Width));
            DateTime target = start.AddMilliseconds((end - start).TotalMilliseconds * ratio);
            PowerSample sample = null;
            double best = double.MaxValue;
            // The nearest sample by time is searched over all samples, including invalid ones and
            // those before the window.
            foreach (PowerSample item in Samples)
            {
                double distance = Math.Abs((item.Timestamp - target).TotalMilliseconds);
                if (distance < best) { best = distance; sample = item; }
            }
            if (sample == null) return;
            // Only the X coordinate is used, so a dummy 0..1 value range is passed.
            double x = ToPoint(sample.Timestamp, 0, start, end, 0, 1, plot).X;
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(96,126,164)), 1), new Point(x, plot.Top), new Point(x, plot.Bottom));
            // At most twelve series rows are listed, and the height grows 19 px per row, so three
            // series give 91 px.
            int count = Math.Min(selected.Count, 12);
            double width = 245, height = 34 + count * 19;
            // The tooltip sits 10 px right of the marker, clamped to stay 5 px inside the plot,
            // and is vertically centred on the cursor.
            double left = Math.Min(plot.Right - width - 5, Math.Max(plot.Left + 5, x + 10));
            double top = Math.Max(plot.Top + 5, Math.Min(plot.Bottom - height - 5, _mouse.Value.Y - height / 2));
            Rect tip = new Rect(left, top, width, height);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(247,255,255,255)), new Pen(new SolidColorBrush(Color.FromRgb(184,205,230)),1), tip, 6, 6);
            DrawText(dc, sample.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"), new Point(left + 10, top + 7), 10.5, Brushes.Black, FontWeights.Bold);
            for (int i = 0; i < count; i++)
            {
                double value = selected[i].GetValue(sample);
                // NaN values show as "--"; other values use three decimals in the current culture.
                string text = selected[i].Name + "  " + (double.IsNaN(value) ? "--" : value.ToString("F3", CultureInfo.CurrentCulture));
                DrawText(dc, text, new Point(left + 10, top + 28 + i * 19), 9.5, ToBrush(selected[i].Color), FontWeights.Normal);
            }
        }

        /// <summary>
        /// Maps time and value linearly to plot coordinates, with larger values drawn higher; for
        /// example, 15 in a 9.2..20.8 range sits at mid-height. A zero time span puts the point at
        /// the right edge.
        /// </summary>
        private static Point ToPoint(DateTime timestamp, double value, DateTime start, DateTime end, double min, double max, Rect plot)
        {
            double x = end == start ? 1 : (timestamp - start).TotalMilliseconds / (end - start).TotalMilliseconds;
            double y = (value - min) / (max - min);
            return new Point(plot.Left + x * plot.Width, plot.Bottom - y * plot.Height);
        }

        /// <summary>
        /// An unparsable colour string falls back to a fixed blue instead of throwing.
        /// </summary>
        private static Brush ToBrush(string value)
        {
            try { return (Brush)new BrushConverter().ConvertFromString(value); }
            catch { return Brushes.DodgerBlue; }
        }

        /// <summary>
        /// A null string is drawn as empty text, in a fixed font family with pixels-per-dip 1.
        /// </summary>
        private static void DrawText(DrawingContext dc, string text, Point point, double size, Brush brush, FontWeight weight)
        {
            FormattedText ft = new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1.0);
            dc.DrawText(ft, point);
        }
    }
}
