/*
 * Models one analog-output channel: it shows the value last read back and converts a typed target
 * into a raw register value for writing. The channel type fixes the raw span and scale. Selecting
 * a type resets the display range to that span times the scale and puts the target text at the
 * range minimum. ApplyRaw maps a read-back raw value onto the range and prefills the target.
 * TryGetTargetRaw goes the other way, validating the text and range before rounding. IsPending
 * switches the write button text.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.Models;

/// <summary>单个模拟输出通道的写入状态、量程设置与工程值换算。</summary>
public sealed class AoChannelViewModel : ObservableObject
{
    private string _name;
    /// <summary>
    /// The channel starts stale, so CurrentValueText shows "--" until the first read-back.
    /// </summary>
    private bool _isStale = true;
    private bool _isSettingsOpen;
    private bool _isPending;
    private AoChannelTypeDefinition _channelType = AoChannelTypeDefinition.Get(AoChannelType.Current4To20mA);
    private string _displayUnit = "mA";
    private double _rangeMin = 4;
    private double _rangeMax = 20;
    private int _decimals = 3;
    private short _rawValue;
    private double _engineeringValue;
    /// <summary>
    /// The initial target equals the default range minimum of 4, formatted with the default three
    /// decimals.
    /// </summary>
    private string _targetValueText = "4.000";

    public AoChannelViewModel(int index, string name)
    {
        Index = index;
        Name = name;
    }

    public int Index { get; private set; }
    public int Number => Index + 1;
    public string Code => "AO" + Number.ToString("00");

    public string Name
    {
        get { return _name; }
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ||
                string.Equals(value.Trim(), Code, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : value.Trim();
            if (SetProperty(ref _name, normalized))
            {
                OnPropertyChanged("DisplayTitle");
            }
        }
    }

    public string DisplayTitle => string.IsNullOrWhiteSpace(Name) ? Code : Name;
    public ObservableCollection<string> UnitOptions { get; set; }
    public ObservableCollection<int> DecimalOptions { get; set; }
    public ObservableCollection<AoChannelTypeDefinition> ChannelTypeOptions { get; set; }
    public ICommand SaveCommand { get; set; }
    public ICommand CopyCommand { get; set; }
    public ICommand WriteCommand { get; set; }

    public bool IsSettingsOpen
    {
        get { return _isSettingsOpen; }
        set { SetProperty(ref _isSettingsOpen, value); }
    }

    public bool IsStale
    {
        get { return _isStale; }
        private set { SetProperty(ref _isStale, value); }
    }

    public bool IsPending
    {
        get { return _isPending; }
        set
        {
            if (SetProperty(ref _isPending, value))
            {
                OnPropertyChanged("ActionText");
                // A change in pending state also triggers RelayCommand.Refresh, so bound commands
                // can react while a write is in flight.
                RelayCommand.Refresh();
            }
        }
    }

    public AoChannelTypeDefinition ChannelType
    {
        get { return _channelType; }
        set
        {
            if (value == null || !SetProperty(ref _channelType, value))
            {
                return;
            }
            OnPropertyChanged("RawMinimum");
            OnPropertyChanged("RawMaximum");
            OnPropertyChanged("InputScale");
            OnPropertyChanged("InputUnit");
            OnPropertyChanged("ConversionText");
            DisplayUnit = value.Unit;
            // The range is derived from the type. For example, a raw span of 4000–20000 with scale
            // 0.001 gives 4–20. Any earlier user range is replaced.
            RangeMin = value.RawMinimum * value.Scale;
            RangeMax = value.RawMaximum * value.Scale;
            TargetValueText = Format(RangeMin);
            Recalculate();
        }
    }

    public short RawMinimum => ChannelType.RawMinimum;
    public short RawMaximum => ChannelType.RawMaximum;
    public double InputScale => ChannelType.Scale;
    public string InputUnit => ChannelType.Unit;
    public string ConversionText => "系数 " + InputScale.ToString("0.000", CultureInfo.InvariantCulture) + "  单位 " + InputUnit;

    public string DisplayUnit
    {
        get { return _displayUnit; }
        set
        {
            // A null unit becomes empty, and surrounding whitespace is trimmed.
            if (SetProperty(ref _displayUnit, (value ?? string.Empty).Trim()))
            {
                OnPropertyChanged("CurrentValueText");
                OnPropertyChanged("RangeSummary");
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
            // The value is clamped to 0–4, the same bound that Format applies.
            var next = Math.Max(0, Math.Min(4, value));
            if (SetProperty(ref _decimals, next))
            {
                OnPropertyChanged("CurrentValueText");
                OnPropertyChanged("RangeSummary");
            }
        }
    }

    public short RawValue
    {
        get { return _rawValue; }
        private set { SetProperty(ref _rawValue, value); }
    }

    public double EngineeringValue
    {
        get { return _engineeringValue; }
        private set { SetProperty(ref _engineeringValue, value); }
    }

    public string CurrentValueText => IsStale ? "--" : Format(EngineeringValue) + " " + DisplayUnit;
    public string RangeSummary => Format(RangeMin) + "–" + Format(RangeMax) + " " + DisplayUnit;
    public string TargetValueText
    {
        get { return _targetValueText; }
        set { SetProperty(ref _targetValueText, value); }
    }

    public string ActionText => IsPending ? LocalizationService.Text("Executing") : LocalizationService.Text("AoWriteOutput");

    public void ApplyRaw(short raw)
    {
        RawValue = raw;
        IsStale = false;
        Recalculate();
        // Each read-back replaces whatever the user had typed in the target box with the current
        // value.
        TargetValueText = Format(EngineeringValue);
        OnPropertyChanged("CurrentValueText");
    }

    public void MarkStale()
    {
        IsStale = true;
        OnPropertyChanged("CurrentValueText");
    }

    public void UpdateText()
    {
        OnPropertyChanged("ActionText");
    }

    public bool TryGetTargetRaw(out short raw, out string error)
    {
        raw = 0;
        error = null;
        double target;
        // The current culture is tried first and invariant second, so a dot-decimal entry is still
        // accepted when the current culture rejects it.
        if (!double.TryParse(TargetValueText, NumberStyles.Float, CultureInfo.CurrentCulture, out target) &&
            !double.TryParse(TargetValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out target))
        {
            error = "请输入有效的AO输出值";
            return false;
        }
        // An inverted or zero-width range is rejected before the division below could use it.
        if (RangeMax <= RangeMin)
        {
            error = "量程下限必须小于量程上限";
            return false;
        }
        if (target < RangeMin || target > RangeMax)
        {
            error = "输出值必须在" + RangeSummary + "范围内";
            return false;
        }
        // Example: a target of 12 on range 4–20 with raw span 4000–20000 gives 4000 + 8 × 16000 /
        // 16 = 12000. Midpoints round away from zero, so 2.5 becomes 3. The result is checked
        // against both the type's span and the short limits before the cast.
        var rawValue = RawMinimum + ((target - RangeMin) * (RawMaximum - RawMinimum) / (RangeMax - RangeMin));
        var roundedRaw = (long)Math.Round(rawValue, MidpointRounding.AwayFromZero);
        if (roundedRaw < RawMinimum || roundedRaw > RawMaximum || roundedRaw < short.MinValue || roundedRaw > short.MaxValue)
        {
            error = "换算后的寄存器值超出当前通道类型范围";
            return false;
        }
        raw = (short)roundedRaw;
        return true;
    }

    public void CopySettingsFrom(AoChannelViewModel source)
    {
        if (source == null)
        {
            return;
        }
        // ChannelType is copied first because its setter resets the unit, range and target text.
        // The copies that follow restore the source's unit, range and decimals. The target text
        // itself is not copied.
        ChannelType = source.ChannelType;
        DisplayUnit = source.DisplayUnit;
        RangeMin = source.RangeMin;
        RangeMax = source.RangeMax;
        Decimals = source.Decimals;
    }

    private void Recalculate()
    {
        // A zero-width raw span shows RangeMin instead of dividing by zero.
        if (RawMaximum == RawMinimum)
        {
            EngineeringValue = RangeMin;
        }
        else
        {
            EngineeringValue = RangeMin + ((RawValue - RawMinimum) * (RangeMax - RangeMin) / (RawMaximum - RawMinimum));
        }
        // This is raised explicitly because the EngineeringValue setter notifies only itself.
        OnPropertyChanged("CurrentValueText");
    }

    private string Format(double value)
    {
        return value.ToString("F" + Math.Max(0, Math.Min(4, Decimals)), CultureInfo.CurrentCulture);
    }
}
