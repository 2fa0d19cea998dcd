/*
 * Holds one analog-input channel's latest raw register reading and converts it twice: into an
 * electrical value (raw times the channel type's scale) and into an engineering value (a linear
 * map from the raw span onto the display range). Choosing a channel type resets the unit, raw span
 * and range from its definition, and any change to the raw span or range reruns the conversion.
 * ApplyRaw feeds in readings and clears the stale flag. MarkStale turns the three value texts into
 * "--" until the next reading, and CopyRangeFrom clones another channel's settings.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.Models;

/// <summary>单个AI通道的原始值、电气值与显示工程值模型。</summary>
public sealed class AiChannelViewModel : ObservableObject
{
    private string _name;
    private bool _isRangeOpen;
    private bool _isCurveSelected;
    /// <summary>
    /// The defaults describe a 4–20 mA channel: raw 4000–20000 maps to 4–20 mA and is shown with
    /// three decimals.
    /// </summary>
    private AiChannelTypeDefinition _channelType = AiChannelTypeDefinition.Get(AiChannelType.Current4To20mA);
    private string _displayUnit = "mA";
    private int _rawMin = 4000;
    private int _rawMax = 20000;
    private int _decimals = 3;
    private double _rangeMin = 4;
    private double _rangeMax = 20;
    private string _curveColor = "#0A6FF0";
    private bool _zeroCorrection;
    /// <summary>
    /// The channel starts stale, so every value text reads "--" until the first ApplyRaw.
    /// </summary>
    private bool _isStale = true;
    private short _rawValue;
    private double _electricalValue;
    private double _engineeringValue;

    public AiChannelViewModel(int index, string name)
    {
        Index = index;
        Name = name;
        IsCurveSelected = true;
    }

    public int Index { get; private set; }
    public int Number => Index + 1;
    public string Code => "AI" + Number.ToString("00");

    public string Name
    {
        get { return _name; }
        set
        {
            // A blank name, or one equal to this channel's code ignoring case, is stored as empty
            // so that DisplayTitle falls back to the code. For example, " ai03 " on index 2
            // becomes empty.
            var normalized = string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), Code, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : value.Trim();
            if (SetProperty(ref _name, normalized))
            {
                OnPropertyChanged("DisplayTitle");
                OnPropertyChanged("HasCustomName");
            }
        }
    }
    /// <summary>界面主标题，名称为空时使用 AI01/AI16 等编号。</summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Name) ? Code : Name;
    public bool HasCustomName => !string.IsNullOrWhiteSpace(Name);
    public ObservableCollection<string> UnitOptions { get; set; }
    public ObservableCollection<AiColorOption> ColorOptions { get; set; }
    public ObservableCollection<int> DecimalOptions { get; set; }
    public ObservableCollection<AiChannelTypeDefinition> ChannelTypeOptions { get; set; }
    public ICommand SaveCommand { get; set; }
    public ICommand CopyCommand { get; set; }

    public bool IsRangeOpen
    {
        get { return _isRangeOpen; }
        set { SetProperty(ref _isRangeOpen, value); }
    }

    public bool IsCurveSelected
    {
        get { return _isCurveSelected; }
        set { SetProperty(ref _isCurveSelected, value); }
    }

    public bool IsStale
    {
        get { return _isStale; }
        private set { SetProperty(ref _isStale, value); }
    }

    public AiChannelTypeDefinition ChannelType
    {
        get { return _channelType; }
        set
        {
            // A null type is ignored. Assigning the same definition again raises nothing and
            // leaves any user-edited ranges intact.
            if (value == null || !SetProperty(ref _channelType, value))
            {
                return;
            }
            OnPropertyChanged("InputScale");
            OnPropertyChanged("InputUnit");
            OnPropertyChanged("ElectricalText");
            // This overwrites the unit, raw span and range with the type's defaults. Each of the
            // four range setters recalculates only if its value actually changes.
            DisplayUnit = value.Unit;
            RawMin = value.RawMinimum;
            RawMax = value.RawMaximum;
            RangeMin = value.RangeMinimum;
            RangeMax = value.RangeMaximum;
        }
    }

    public double InputScale => ChannelType.Scale;
    public string InputUnit => ChannelType.Unit;

    public string DisplayUnit
    {
        get { return _displayUnit; }
        set
        {
            if (SetProperty(ref _displayUnit, value))
            {
                OnPropertyChanged("RangeSummary");
                OnPropertyChanged("DisplayValueText");
            }
        }
    }

    public int RawMin
    {
        get { return _rawMin; }
        set
        {
            if (SetProperty(ref _rawMin, value))
            {
                OnPropertyChanged("RawSummary");
                Recalculate();
            }
        }
    }

    public int RawMax
    {
        get { return _rawMax; }
        set
        {
            if (SetProperty(ref _rawMax, value))
            {
                OnPropertyChanged("RawSummary");
                Recalculate();
            }
        }
    }

    public double RangeMin
    {
        get { return _rangeMin; }
        set
        {
            if (SetProperty(ref _rangeMin, value))
            {
                OnPropertyChanged("RangeSummary");
                Recalculate();
            }
        }
    }

    public double RangeMax
    {
        get { return _rangeMax; }
        set
        {
            if (SetProperty(ref _rangeMax, value))
            {
                OnPropertyChanged("RangeSummary");
                Recalculate();
            }
        }
    }

    public int Decimals
    {
        get { return _decimals; }
        set
        {
            // The value is clamped to 0–4, so 7 is stored as 4 and -1 as 0.
            var next = Math.Max(0, Math.Min(4, value));
            if (SetProperty(ref _decimals, next))
            {
                OnPropertyChanged("RangeSummary");
                OnPropertyChanged("DisplayValueText");
                OnPropertyChanged("ElectricalText");
            }
        }
    }

    public string CurveColor
    {
        get { return _curveColor; }
        set { SetProperty(ref _curveColor, value); }
    }

    public bool ZeroCorrection
    {
        get { return _zeroCorrection; }
        set { SetProperty(ref _zeroCorrection, value); }
    }

    public short RawValue
    {
        get { return _rawValue; }
        private set
        {
            if (SetProperty(ref _rawValue, value))
            {
                OnPropertyChanged("RawValueText");
            }
        }
    }

    public double ElectricalValue
    {
        get { return _electricalValue; }
        private set
        {
            if (SetProperty(ref _electricalValue, value))
            {
                OnPropertyChanged("ElectricalText");
            }
        }
    }

    public double EngineeringValue
    {
        get { return _engineeringValue; }
        private set
        {
            if (SetProperty(ref _engineeringValue, value))
            {
                OnPropertyChanged("DisplayValueText");
            }
        }
    }

    /// <summary>
    /// Every value text checks IsStale first, which is why ApplyRaw and MarkStale raise all three
    /// texts themselves.
    /// </summary>
    public string RawValueText => IsStale ? "--" : RawValue.ToString(CultureInfo.CurrentCulture);
    public string ElectricalText => IsStale ? "--" : Format(ElectricalValue) + " " + InputUnit;
    public string DisplayValueText => IsStale ? "--" : Format(EngineeringValue) + " " + DisplayUnit;
    public string RawSummary => RawMin + "–" + RawMax;
    public string RangeSummary => Format(RangeMin) + "–" + Format(RangeMax) + " " + DisplayUnit;

    public void ApplyRaw(short raw)
    {
        RawValue = raw;
        // The stale flag must be cleared before the texts are raised. The explicit notifications
        // cover readings whose raw and computed values did not change, because the setters raise
        // nothing in that case.
        IsStale = false;
        Recalculate();
        OnPropertyChanged("RawValueText");
        OnPropertyChanged("ElectricalText");
        OnPropertyChanged("DisplayValueText");
    }

    public void MarkStale()
    {
        IsStale = true;
        OnPropertyChanged("RawValueText");
        OnPropertyChanged("ElectricalText");
        OnPropertyChanged("DisplayValueText");
    }

    public void CopyRangeFrom(AiChannelViewModel source)
    {
        if (source == null)
        {
            return;
        }
        // ChannelType must be copied first, because its setter overwrites the unit and ranges. The
        // following lines restore the source's own values. If both channels already share the same
        // type, the setter does nothing and the explicit copies still apply.
        ChannelType = source.ChannelType;
        DisplayUnit = source.DisplayUnit;
        RawMin = source.RawMin;
        RawMax = source.RawMax;
        RangeMin = source.RangeMin;
        RangeMax = source.RangeMax;
        Decimals = source.Decimals;
        CurveColor = source.CurveColor;
        ZeroCorrection = source.ZeroCorrection;
    }

    private void Recalculate()
    {
        // Example: with raw 12000, raw span 4000–20000 and range 4–20, the engineering value is 4
        // + 8000 × 16 / 16000 = 12. An equal raw minimum and maximum gives 0 instead of dividing
        // by zero.
        ElectricalValue = RawValue * InputScale;
        EngineeringValue = RawMax == RawMin
            ? 0
            : RangeMin + (RawValue - RawMin) * (RangeMax - RangeMin) / (RawMax - RawMin);
    }

    private string Format(double value)
    {
        // The clamp repeats the Decimals setter's 0–4 bound, so the "F" format never gets a
        // negative or oversized precision.
        var digits = Math.Max(0, Math.Min(4, Decimals));
        return value.ToString("F" + digits, CultureInfo.CurrentCulture);
    }
}
