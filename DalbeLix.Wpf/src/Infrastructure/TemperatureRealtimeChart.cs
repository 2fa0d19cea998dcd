/*
 * Draws a live temperature chart for the selected channels over a sliding time window that ends at
 * the newest sample. Collection change events, mouse moves and resizes only set a dirty flag, and
 * a 100 ms dispatcher timer turns that flag into at most one redraw per tick. Each render lays out
 * a fixed-margin plot area, finds the first sample inside the window, fits the value range to the
 * visible data and draws one stroked polyline per selected channel. While the mouse is over the
 * plot, a cursor line and a value card for the nearest sample are drawn on top.
 */
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalbeLix.Wpf.Infrastructure;

/// <summary>
/// 高性能实时曲线。
/// 数据集合仍然由 ViewModel 中的 ObservableCollection 管理，本控件只做 WPF 几何级渲染。
/// </summary>
public sealed class TemperatureRealtimeChart : FrameworkElement
{
    /// <summary>
    /// Polls the dirty flag, so a burst of sample appends costs at most one InvalidateVisual per
    /// 100 ms instead of one per change.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Starts true so the first tick after loading draws the chart even if nothing has changed yet.
    /// </summary>
    private bool _dirty = true;
    private bool _hovering;
    /// <summary>
    /// Last mouse position in control coordinates; it is read by OnRender and DrawHover only while
    /// _hovering is set.
    /// </summary>
    private Point _mouse;

    /// <summary>
    /// Changing the bound collection moves the CollectionChanged subscription to the new collection
    /// through OnSamplesChanged; AffectsRender also triggers an immediate redraw.
    /// </summary>
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(ObservableCollection<TemperatureSample>), typeof(TemperatureRealtimeChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSamplesChanged));

    public static readonly DependencyProperty ChannelsProperty =
        DependencyProperty.Register(nameof(Channels), typeof(ObservableCollection<TemperatureChannelViewModel>), typeof(TemperatureRealtimeChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Defaults to 180 seconds; OnRender treats any value below 10 as 10.
    /// </summary>
    public static readonly DependencyProperty TimeWindowSecondsProperty =
        DependencyProperty.Register(nameof(TimeWindowSeconds), typeof(int), typeof(TemperatureRealtimeChart),
            new FrameworkPropertyMetadata(180, FrameworkPropertyMetadataOptions.AffectsRender));

    public TemperatureRealtimeChart()
    {
        Focusable = true;
        ClipToBounds = true;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Marks the chart dirty on every change but redraws only on the next tick.
        _timer.Tick += (_, _) => { if (_dirty) { _dirty = false; InvalidateVisual(); } };
        // The sample collection is hooked only while loaded, so a closed or discarded chart is
        // not kept alive by the view model's collection.
        Loaded += (_, _) => { if (Samples is INotifyCollectionChanged s) { s.CollectionChanged -= SamplesChanged; s.CollectionChanged += SamplesChanged; } _dirty = true; _timer.Start(); };
        // Unhooking here matches the hook in Loaded; stopping the timer means no redraws happen
        // while the control is out of the visual tree.
        Unloaded += (_, _) => { if (Samples is INotifyCollectionChanged s) s.CollectionChanged -= SamplesChanged; _timer.Stop(); };
        // Mouse input only records state; the hover overlay is drawn on the next timer tick.
        MouseMove += (sender, e) => { _mouse = e.GetPosition(this); _hovering = true; _dirty = true; };
        MouseLeave += (_, _) => { _hovering = false; _dirty = true; };
        SizeChanged += (_, _) => _dirty = true;
    }

    public ObservableCollection<TemperatureSample>? Samples
    {
        get => (ObservableCollection<TemperatureSample>?)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    public ObservableCollection<TemperatureChannelViewModel>? Channels
    {
        get => (ObservableCollection<TemperatureChannelViewModel>?)GetValue(ChannelsProperty);
        set => SetValue(ChannelsProperty, value);
    }

    public int TimeWindowSeconds
    {
        get => (int)GetValue(TimeWindowSecondsProperty);
        set => SetValue(TimeWindowSecondsProperty, value);
    }

    private static void OnSamplesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chart = (TemperatureRealtimeChart)d;
        // Unsubscribing from the old collection keeps a replaced collection from marking this
        // chart dirty.
        if (e.OldValue is INotifyCollectionChanged oldValue) oldValue.CollectionChanged -= chart.SamplesChanged;
        if (e.NewValue is INotifyCollectionChanged newValue) newValue.CollectionChanged += chart.SamplesChanged;
        chart._dirty = true;
    }

    private void SamplesChanged(object? sender, NotifyCollectionChangedEventArgs e) => _dirty = true;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var full = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(218, 228, 240)), 1), full);

        // Leaves 52 px on the left for value labels, 16 px at the top and right, and 32 px at the
        // bottom for time labels. Width and height are kept at least 1, so the scaling divisions
        // never divide by zero.
        var plot = new Rect(52, 16, Math.Max(1, ActualWidth - 68), Math.Max(1, ActualHeight - 48));
        DrawGrid(dc, plot);

        var samples = Samples;
        var channels = Channels;
        if (samples is null || channels is null || samples.Count == 0)
        {
            DrawText(dc, LocalizationService.Text("TemperatureWaitingData"), new Point(plot.Left + plot.Width / 2 - 65, plot.Top + plot.Height / 2), 13, Brushes.Gray, FontWeights.Normal);
            return;
        }

        var latest = samples[samples.Count - 1].Timestamp;
        // The window is anchored at the newest sample's timestamp, not the wall clock, so a paused
        // data stream still shows its last window.
        var start = latest.AddSeconds(-Math.Max(10, TimeWindowSeconds));
        // Samples are scanned as if timestamps ascend. The loop stops at the last index, so
        // `first` always points at an existing sample even if every sample is older than the
        // window start.
        var first = 0;
        while (first < samples.Count - 1 && samples[first].Timestamp < start) first++;
        var selected = SelectedChannels(channels);
        // Returning here, after the grid is drawn, leaves an empty grid when no curve is selected.
        if (selected.Count == 0) return;
        FindRange(samples, selected, first, out var min, out var max);
        // A flat signal would make max - min zero in ToPoint, so the range is widened to ±1 around
        // the value.
        if (Math.Abs(max - min) < 0.000001) { min -= 1; max += 1; }
        // 顶部和底部各留 8% 的余量，防止曲线贴边
        double pad = (max - min) * 0.08;
        min -= pad;
        max += pad;
        // Axis labels use the padded range, so the labels match where the curves are actually
        // drawn.
        DrawAxisLabels(dc, plot, start, latest, min, max);

        foreach (var channelIndex in selected)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // The figure is started lazily at the first drawable point, so invalid samples and
                // samples lacking this channel are skipped without drawing a line to a bogus
                // point.
                bool open = false;
                // ChartEnvelope gets the plot width in pixels and a value per index, with NaN for
                // unusable samples, and supplies the indices to draw for that width.
                foreach (var index in ChartEnvelope.Select(first, samples.Count, (int)plot.Width,
                    index =>
                    {
                        var item = samples[index];
                        return item.IsValid && channelIndex < item.Values.Length ? item.Values[channelIndex] : double.NaN;
                    }))
                {
                    var sample = samples[index];
                    if (!sample.IsValid || channelIndex >= sample.Values.Length) continue;
                    var p = ToPoint(sample.Timestamp, sample.Values[channelIndex], start, latest, min, max, plot);
                    // The figure is neither filled nor closed, and each segment is stroked.
                    if (!open) { ctx.BeginFigure(p, false, false); open = true; }
                    else ctx.LineTo(p, true, false);
                }
            }
            // Freezing makes the finished geometry read-only before it is handed to the drawing
            // context.
            geometry.Freeze();
            dc.DrawGeometry(null, new Pen(ToBrush(channels[channelIndex].CurveColor), 1.7), geometry);
        }
        // The hover overlay is drawn last so it sits above every curve.
        if (_hovering && plot.Contains(_mouse)) DrawHover(dc, plot, samples, channels, selected, first, start, latest, min, max);
    }

    private static void DrawGrid(DrawingContext dc, Rect plot)
    {
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(232, 238, 246)), 1);
        // Five horizontal bands and six vertical bands give the same 6 and 7 line positions that
        // DrawAxisLabels labels.
        for (int i = 0; i <= 5; i++) { double y = plot.Top + plot.Height * i / 5; dc.DrawLine(pen, new Point(plot.Left, y), new Point(plot.Right, y)); }
        for (int i = 0; i <= 6; i++) { double x = plot.Left + plot.Width * i / 6; dc.DrawLine(pen, new Point(x, plot.Top), new Point(x, plot.Bottom)); }
    }

    private static void DrawAxisLabels(DrawingContext dc, Rect plot, DateTime start, DateTime end, double min, double max)
    {
        for (int i = 0; i <= 5; i++)
        {
            // Labels run from max at the top down to min at the bottom. For example, with a padded
            // range of 19.2 to 30.8, the labels step by 2.32.
            var value = max - (max - min) * i / 5;
            DrawText(dc, value.ToString("0.##", CultureInfo.CurrentCulture), new Point(3, plot.Top + plot.Height * i / 5 - 8), 10, Brushes.SlateGray, FontWeights.Normal);
        }
        for (int i = 0; i <= 6; i++)
        {
            // Splits the window into six equal parts by ticks; the -25 offset roughly centres each
            // label under its grid line.
            var time = start.AddTicks((end - start).Ticks * i / 6);
            DrawText(dc, time.ToString("HH:mm:ss"), new Point(plot.Left + plot.Width * i / 6 - 25, plot.Bottom + 7), 9, Brushes.SlateGray, FontWeights.Normal);
        }
    }

    private void DrawHover(DrawingContext dc, Rect plot, IList<TemperatureSample> samples, IList<TemperatureChannelViewModel> channels,
        IList<int> selected, int first, DateTime start, DateTime end, double min, double max)
    {
        // The cursor X is clamped to 0..1 of the plot width and mapped linearly onto the time
        // window.
        var ratio = Math.Max(0, Math.Min(1, (_mouse.X - plot.Left) / plot.Width));
        var hoverTime = start.AddTicks((long)((end - start).Ticks * ratio));
        int index = first;
        long best = long.MaxValue;
        // Nearest-timestamp search that assumes ascending timestamps. Once a sample is past
        // hoverTime and no longer closer, later samples can only be farther away, so the loop
        // stops.
        for (int i = first; i < samples.Count; i++)
        {
            var delta = Math.Abs((samples[i].Timestamp - hoverTime).Ticks);
            if (delta < best) { best = delta; index = i; }
            else if (samples[i].Timestamp > hoverTime) break;
        }
        var sample = samples[index];
        // Only the X coordinate of this point is used, so any in-range value works for Y.
        var p = ToPoint(sample.Timestamp, min, start, end, min, max, plot);
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(180, 25, 96, 170)), 1), new Point(p.X, plot.Top), new Point(p.X, plot.Bottom));

        // More than 12 channels switches to two columns. For example, 15 channels give 2 columns
        // of 8 rows and a card height of 34 + 8 × 20 = 194.
        int columns = selected.Count > 12 ? 2 : 1;
        int rows = (selected.Count + columns - 1) / columns;
        double width = columns == 1 ? 235 : 460;
        double height = 34 + rows * 20;
        double x = p.X + 12;
        // The card flips to the left of the cursor line when it would run past the plot's right
        // edge. Y is clamped so the card stays inside the plot vertically.
        if (x + width > plot.Right) x = p.X - width - 12;
        double y = Math.Max(plot.Top + 4, Math.Min(_mouse.Y + 8, plot.Bottom - height - 4));
        var card = new Rect(x, y, width, height);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(245, 255, 255, 255)), new Pen(new SolidColorBrush(Color.FromRgb(184, 205, 230)), 1), card, 6, 6);
        DrawText(dc, sample.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"), new Point(x + 10, y + 8), 11, Brushes.Black, FontWeights.Bold);
        if (!sample.IsValid)
        {
            DrawText(dc, LocalizationService.Text("TemperatureInvalidData"), new Point(x + 10, y + 29), 11, Brushes.IndianRed, FontWeights.Normal);
            return;
        }
        for (int i = 0; i < selected.Count; i++)
        {
            int channel = selected[i];
            if (channel >= sample.Values.Length) continue;
            // Channels fill the card column by column: index i goes to column i / rows and row i %
            // rows.
            var cx = i / rows; var cy = i % rows;
            var item = channels[channel];
            DrawText(dc, item.DisplayTitle + "  " + sample.Values[channel].ToString("F" + item.Decimals.ToString(), CultureInfo.CurrentCulture) + " " + item.Unit,
                new Point(x + 10 + cx * 225, y + 30 + cy * 20), 9.5, ToBrush(item.CurveColor), FontWeights.Normal);
        }
    }

    private static Point ToPoint(DateTime timestamp, double value, DateTime start, DateTime end, double min, double max, Rect plot)
    {
        // A window of zero length puts every point at the right edge instead of dividing by zero.
        double x = end == start ? 1 : (timestamp - start).TotalMilliseconds / (end - start).TotalMilliseconds;
        // The fraction is inverted when it is applied, because WPF Y grows downward. With a range
        // of 19.2 to 30.8, a value of 25 lands at the vertical middle of the plot.
        double y = (value - min) / (max - min);
        return new Point(plot.Left + x * plot.Width, plot.Bottom - y * plot.Height);
    }

    private static void FindRange(IList<TemperatureSample> samples, IList<int> selected, int first, out double min, out double max)
    {
        // Starts from sentinels so the first visible value replaces both min and max.
        min = double.MaxValue; max = double.MinValue;
        for (int i = first; i < samples.Count; i++)
        {
            if (!samples[i].IsValid) continue;
            foreach (var c in selected)
            {
                if (c >= samples[i].Values.Length) continue;
                var v = samples[i].Values[c];
                if (v < min) min = v;
                if (v > max) max = v;
            }
        }
        // If min is still the sentinel, no visible sample had a usable value, so a default 0 to
        // 100 range is used.
        if (min == double.MaxValue) { min = 0; max = 100; }
    }

    private static List<int> SelectedChannels(IList<TemperatureChannelViewModel> channels)
    {
        var result = new List<int>();
        // Returns channel indices, not the view models, because the same indices are used to read
        // each sample's Values array.
        for (int i = 0; i < channels.Count; i++) if (channels[i].IsCurveSelected) result.Add(i);
        return result;
    }

    private static Brush ToBrush(string value)
    {
        // BrushConverter parses colour strings such as named colours or hex codes; anything it
        // cannot parse falls back to DodgerBlue instead of failing the render.
        try { return (Brush)new BrushConverter().ConvertFromString(value)!; }
        catch { return Brushes.DodgerBlue; }
    }

    private static void DrawText(DrawingContext dc, string text, Point point, double size, Brush brush, FontWeight weight)
    {
        // Null text is drawn as an empty string, and a pixels-per-dip value of 1 is passed.
        var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1);
        dc.DrawText(formatted, point);
    }
}
