/*
 * Draws a live line chart of analog-input samples over a trailing time window, with a hover
 * readout of values. Samples and channels arrive as dependency properties, and position i in
 * Channels matches index i of each sample's EngineeringValues. Collection changes, mouse movement
 * and resizing only set a dirty flag, and a DispatcherTimer turns that flag into at most one
 * repaint per tick. OnRender lays out the plot, selects the window ending at the last sample,
 * computes a padded value range over the selected channels, then draws one polyline per channel
 * and the tooltip.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DalbeLix.Wpf.Models;
using DalbeLix.Core.Models;

namespace DalbeLix.Wpf.Infrastructure;

public sealed class AiRealtimeChart : FrameworkElement
{
    public static readonly DependencyProperty SamplesProperty=DependencyProperty.Register(nameof(Samples),typeof(ObservableCollection<AiSample>),typeof(AiRealtimeChart),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender,OnSamplesChanged));
    public static readonly DependencyProperty ChannelsProperty=DependencyProperty.Register(nameof(Channels),typeof(ObservableCollection<AiChannelViewModel>),typeof(AiRealtimeChart),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty TimeWindowSecondsProperty=DependencyProperty.Register(nameof(TimeWindowSeconds),typeof(int),typeof(AiRealtimeChart),new FrameworkPropertyMetadata(180,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RefreshIntervalProperty=DependencyProperty.Register(nameof(RefreshInterval),typeof(int),typeof(AiRealtimeChart),new FrameworkPropertyMetadata(100,OnRefreshIntervalChanged));
    private readonly DispatcherTimer _timer;
    private bool _hovering; private Point _mouse;
    public ObservableCollection<AiSample> Samples { get=>(ObservableCollection<AiSample>)GetValue(SamplesProperty); set=>SetValue(SamplesProperty,value); }
    public ObservableCollection<AiChannelViewModel> Channels { get=>(ObservableCollection<AiChannelViewModel>)GetValue(ChannelsProperty); set=>SetValue(ChannelsProperty,value); }
    public int TimeWindowSeconds { get=>(int)GetValue(TimeWindowSecondsProperty); set=>SetValue(TimeWindowSecondsProperty,value); }
    public int RefreshInterval { get=>(int)GetValue(RefreshIntervalProperty); set=>SetValue(RefreshIntervalProperty,value); }

    bool _dirty = true;
    public AiRealtimeChart()
    {
        Focusable = true;
        ClipToBounds = true;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Coalesces bursts of changes: however many samples arrive between ticks, only one
        // InvalidateVisual is issued, and nothing is redrawn while the flag stays clear.
        _timer.Tick += (_,__) => { if (_dirty) { _dirty = false; InvalidateVisual(); } };
        // The sample collection is hooked only while loaded, so a closed or discarded chart is
        // not kept alive by the view model's collection.
        Loaded += (_,__) => { if(Samples is INotifyCollectionChanged s){ s.CollectionChanged-=SamplesChanged; s.CollectionChanged+=SamplesChanged; } _dirty = true; _timer.Start(); };
        Unloaded += (_,__) => { if(Samples is INotifyCollectionChanged s) s.CollectionChanged-=SamplesChanged; _timer.Stop(); };
        MouseMove += (_,e)=>{_mouse=e.GetPosition(this);_hovering=true;_dirty=true;};
        MouseLeave += (_,__)=>{_hovering=false;_dirty=true;};
        SizeChanged += (_,__)=>_dirty=true;
    }
    static void OnSamplesChanged(DependencyObject d,DependencyPropertyChangedEventArgs e)
    {
        var c=(AiRealtimeChart)d;
        // Moves the handler from the old collection to the new one, so replacing Samples stops
        // updates from the discarded collection.
        if(e.OldValue is INotifyCollectionChanged o) o.CollectionChanged-=c.SamplesChanged;
        if(e.NewValue is INotifyCollectionChanged n) n.CollectionChanged+=c.SamplesChanged;
        c._dirty = true;
    }
    static void OnRefreshIntervalChanged(DependencyObject d,DependencyPropertyChangedEventArgs e)
    { var c=(AiRealtimeChart)d; c._timer.Interval=TimeSpan.FromMilliseconds(Math.Max(10,(int)e.NewValue)); }
    void SamplesChanged(object sender,NotifyCollectionChangedEventArgs e)
    {
        _dirty = true;
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var area=new Rect(0,0,ActualWidth,ActualHeight);
        dc.DrawRectangle(Brushes.White,new Pen(new SolidColorBrush(Color.FromRgb(218,228,240)),1),area);
        // Leaves margins of 48 px left, 16 top, 16 right and 32 bottom for the axis labels;
        // Math.Max keeps the size at least 1 when the control is tiny.
        var plot=new Rect(48,16,Math.Max(1,ActualWidth-64),Math.Max(1,ActualHeight-48));
        DrawGrid(dc,plot);
        var samples=Samples;var channels=Channels;
        // With no data or channels, only the grid and a centred placeholder message are drawn.
        if(samples is null||channels is null||samples.Count==0){DrawText(dc,"等待AI采集数据",new Point(plot.Left+plot.Width/2-55,plot.Top+plot.Height/2),13,Brushes.Gray,FontWeights.Normal);return;}
        var end=samples[samples.Count-1].Timestamp;
        // The window ends at the newest sample and spans at least 10 seconds, even if
        // TimeWindowSeconds is smaller.
        var start=end.AddSeconds(-Math.Max(10,TimeWindowSeconds));
        // Finds the first sample at or after start, assuming timestamps ascend; stopping at
        // Count-1 keeps at least one sample in view.
        int first=0;while(first<samples.Count-1&&samples[first].Timestamp<start)first++;
        var selected=SelectedChannels(channels);
        // With no channel selected, the grid stays empty and no axis labels are drawn.
        if(selected.Count==0) return;
        FindRange(samples,selected,first,out double min,out double max);
        // A flat series would divide by zero in ToPoint, so the range is widened; all values 5
        // gives 4..6.
        if(Math.Abs(max-min)<1e-6){ min-=1;max+=1; }
        // Adds 8% headroom on each side: 4..6 becomes 3.84..6.16, so lines do not touch the plot
        // edges.
        double pad=(max-min)*0.08;min-=pad;max+=pad;
        DrawAxisLabels(dc,plot,start,end,min,max);
        foreach(int channelIndex in selected)
        {
            var geometry=new StreamGeometry();
            using(var ctx=geometry.Open())
            {
                bool started=false;
                // ChartEnvelope.Select is given the visible range, the plot width in pixels and a
                // value selector that returns NaN for unusable samples, and yields the sample
                // indices to draw.
                foreach(int index in ChartEnvelope.Select(first,samples.Count,(int)plot.Width,index=>samples[index].IsValid&&channelIndex<samples[index].EngineeringValues.Length?samples[index].EngineeringValues[channelIndex]:double.NaN))
                {
                    var sample=samples[index];
                    // Invalid samples and channels past the sample's value array are skipped here
                    // as well, so a gap joins its neighbours rather than breaking the figure.
                    if(!sample.IsValid||channelIndex>=sample.EngineeringValues.Length)continue;
                    var point=ToPoint(sample.Timestamp,sample.EngineeringValues[channelIndex],start,end,min,max,plot);
                    if(!started){ctx.BeginFigure(point,false,false);started=true;}else ctx.LineTo(point,true,false);
                }
            }
            // Freezing the geometry after it is built lets WPF render it without tracking changes.
            geometry.Freeze();
            dc.DrawGeometry(null,new Pen(ToBrush(channels[channelIndex].CurveColor),1.7),geometry);
        }
        // The tooltip is drawn only while the pointer is inside the plot rectangle.
        if(_hovering&&plot.Contains(_mouse))DrawHover(dc,plot,samples,channels,selected,first,start,end,min,max);
    }
    static void DrawGrid(DrawingContext dc,Rect plot)
    {
        var pen=new Pen(new SolidColorBrush(Color.FromRgb(232,238,246)),1);
        for(int i=0;i<=5;i++){double y=plot.Top+plot.Height*i/5;dc.DrawLine(pen,new Point(plot.Left,y),new Point(plot.Right,y));}
        for(int i=0;i<=6;i++){double x=plot.Left+plot.Width*i/6;dc.DrawLine(pen,new Point(x,plot.Top),new Point(x,plot.Bottom));}
    }
    static void DrawAxisLabels(DrawingContext dc,Rect plot,DateTime start,DateTime end,double min,double max)
    {
        for(int i=0;i<=5;i++){double v=max-(max-min)*i/5;DrawText(dc,v.ToString("0.###",CultureInfo.CurrentCulture),new Point(3,plot.Top+plot.Height*i/5-8),10,Brushes.SlateGray,FontWeights.Normal);}
        for(int i=0;i<=6;i++){DateTime t=start.AddTicks((end-start).Ticks*i/6);DrawText(dc,t.ToString("HH:mm:ss"),new Point(plot.Left+plot.Width*i/6-25,plot.Bottom+7),9,Brushes.SlateGray,FontWeights.Normal);}
    }
    void DrawHover(DrawingContext dc,Rect plot,IList<AiSample> samples,IList<AiChannelViewModel> channels,IList<int> selected,int first,DateTime start,DateTime end,double min,double max)
    {
        double ratio=Math.Max(0,Math.Min(1,(_mouse.X-plot.Left)/plot.Width));
        DateTime hoverTarget=start.AddTicks((long)((end-start).Ticks*ratio));
        int nearest=first;long best=long.MaxValue;
        // Walks forward from first, keeping the closest timestamp; once distances stop shrinking
        // past the target it stops, which relies on ascending timestamps.
        for(int i=first;i<samples.Count;i++){var dt=Math.Abs((samples[i].Timestamp-hoverTarget).Ticks);if(dt<best){best=dt;nearest=i;}else if(samples[i].Timestamp>hoverTarget)break;}
        var sample=samples[nearest];
        // Only the X coordinate is needed, so min is passed as the value.
        double x=ToPoint(sample.Timestamp,min,start,end,min,max,plot).X;
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(180,25,96,170)),1),new Point(x,plot.Top),new Point(x,plot.Bottom));
        // More than 12 channels switch to two columns; 13 channels give 2 columns of 7 rows and a
        // height of 34+7*20=174.
        int columns=selected.Count>12?2:1;
        int rows=(selected.Count+columns-1)/columns;
        double width=columns==1?235:460,height=34+rows*20;
        // The tooltip flips to the left of the cursor line when it would extend past the plot's
        // right edge.
        double left=x+12;if(left+width>plot.Right)left=x-width-12;
        // Keeps the tooltip vertically inside the plot with a 4 px margin.
        double top=Math.Max(plot.Top+4,Math.Min(_mouse.Y+8,plot.Bottom-height-4));
        var rect=new Rect(left,top,width,height);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(245,255,255,255)),new Pen(new SolidColorBrush(Color.FromRgb(184,205,230)),1),rect,6,6);
        DrawText(dc,sample.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"),new Point(left+10,top+8),11,Brushes.Black,FontWeights.Bold);
        if(!sample.IsValid){DrawText(dc,"无有效数据",new Point(left+10,top+29),11,Brushes.IndianRed,FontWeights.Normal);return;}
        for(int i=0;i<selected.Count;i++)
        {
            // Fills column by column: with 7 rows, item 8 lands in column 1, row 0.
            int sourceIndex=selected[i];int column=i/rows,row=i%rows;
            if(sourceIndex>=sample.EngineeringValues.Length)continue;
            var channel=channels[sourceIndex];
            // Builds a fixed-point format from the channel's Decimals, so 2 gives "F2" and 3.14159
            // shows as 3.14.
            string format="F"+channel.Decimals;
            string text=channel.DisplayTitle+"  "+sample.EngineeringValues[sourceIndex].ToString(format,CultureInfo.CurrentCulture)+" "+channel.DisplayUnit;
            DrawText(dc,text,new Point(left+10+column*225,top+30+row*20),9.5,ToBrush(channel.CurveColor),FontWeights.Normal);
        }
    }
    static Point ToPoint(DateTime timestamp,double value,DateTime start,DateTime end,double min,double max,Rect plot)
    {
        // Maps time linearly across the plot width; a zero time span puts the point at the right
        // edge.
        double xr=end==start?1:(timestamp-start).TotalMilliseconds/(end-start).TotalMilliseconds;
        // Y is inverted because screen coordinates grow downward, so max sits at the top.
        double yr=(value-min)/(max-min);
        return new Point(plot.Left+xr*plot.Width,plot.Bottom-yr*plot.Height);
    }
    static void FindRange(IList<AiSample> samples,IList<int> selected,int first,out double min,out double max)
    {
        min=double.MaxValue;max=double.MinValue;
        for(int i=first;i<samples.Count;i++)
        if(samples[i].IsValid)foreach(int channel in selected)if(channel<samples[i].EngineeringValues.Length)
        { double v=samples[i].EngineeringValues[channel];if(v<min)min=v;if(v>max)max=v;}
        // If no selected channel has a valid value in the window, the range falls back to 0..100.
        if(min==double.MaxValue){min=0;max=100;}
    }
    static List<int> SelectedChannels(IList<AiChannelViewModel> channels)
    {
        var result=new List<int>();
        for(int i=0;i<channels.Count;i++)if(channels[i].IsCurveSelected)result.Add(i);
        return result;
    }
    static Brush ToBrush(string value)
    {try{return (Brush)new BrushConverter().ConvertFromString(value)!;}catch{return Brushes.DodgerBlue;}}
    static void DrawText(DrawingContext dc,string text,Point point,double size,Brush brush,FontWeight weight)
    {
        // Text uses a fixed font and a pixels-per-dip of 1; null text draws as empty.
        var formatted=new FormattedText(text??string.Empty,CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Microsoft YaHei UI"),FontStyles.Normal,weight,FontStretches.Normal),size,brush,1);
        dc.DrawText(formatted,point);
    }
}
