/*
 * Tracks one temperature channel's latest float reading, its displayed value and a draft target
 * for measurement correction. The sensor family, fixed at construction, sets the scale, limits and
 * default decimals, and it selects which texts and channel-type features apply. ApplyRaw
 * multiplies a finite reading by the scale and clears the stale flag. A NaN or infinite reading
 * marks the channel stale instead. PrepareCorrection seeds the correction box from the current
 * value, and RefreshLocalizedText re-raises the localized texts.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.Models;

/// <summary>温度通道状态模型，负责数据换算、显示文本和测量校正草稿。</summary>
public sealed class TemperatureChannelViewModel : ObservableObject
{
    private bool _isCurveSelected = true;
    private bool _isStale = true;
    private string _unit = "°C";
    private bool _isCorrectionOpen;
    private bool _isCorrectionPending;
    private bool _isTemperatureChannelTypePending;
    private float _rawValue;
    private double _value;
    private int _decimals;
    private string _curveColor;
    private string _correctionTargetText;
    private string _name;
    private OptionItem<ushort> _temperatureChannelType;

    public TemperatureChannelViewModel(int index,
        TemperatureSensorFamily family,
        string color,
        string name = null,
        int? decimals = null)
    {
        Index = index;
        Family = family;
        CurveColor = color;
        TemperatureChannelTypeOptions = new ObservableCollection<OptionItem<ushort>>();
        // The family sets the defaults: Pt is -200–850 with 2 decimals, NTC is -40–200 with 1, and
        // any other family is -200–1800 with 1. The scale is 1 in all three cases.
        if (family == TemperatureSensorFamily.Pt100OrPt1000)
        {
            Scale = 1;
            Minimum = -200;
            Maximum = 850;
            Decimals = 2;
        }
        else if (family == TemperatureSensorFamily.Ntc)
        {
            Scale = 1;
            Minimum = -40;
            Maximum = 200;
            Decimals = 1;
        }
        else
        {
            Scale = 1;
            Minimum = -200;
            Maximum = 1800;
            Decimals = 1;
        }
        // Name is set after Index because normalization compares the value against Code, which
        // depends on Index.
        Name = name;
        if (decimals.HasValue)
        {
            // An explicit decimals argument overrides the family default, and the setter still
            // clamps it to 0–4.
            Decimals = decimals.Value;
        }
        CorrectionTargetText = string.Empty;
    }

    public int Index { get; private set; }
    public int Number => Index + 1;
    public string Code => "T" + Number.ToString("00");
    public TemperatureSensorFamily Family { get; private set; }
    public bool IsThermocouple => Family == TemperatureSensorFamily.Thermocouple;
    /// <summary>
    /// Only thermocouple and NTC channels expose a selectable channel type.
    /// </summary>
    public bool SupportsTemperatureChannelType => Family == TemperatureSensorFamily.Thermocouple || Family == TemperatureSensorFamily.Ntc;
    public double Scale { get; private set; }
    public double Minimum { get; private set; }
    public double Maximum { get; private set; }

    public int Decimals
    {
        get { return _decimals; }
        set
        {
            var next = Math.Max(0, Math.Min(4, value));
            if (SetProperty(ref _decimals, next))
            {
                OnPropertyChanged("DisplayValueText");
            }
        }
    }

    public string Name
    {
        get { return _name; }
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ||
                string.Equals(value.Trim(), Code, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : value.Trim();
            // Names are capped at 8 characters after trimming, so "Boiler-Outlet" becomes
            // "Boiler-O".
            if (normalized.Length > 8)
            {
                normalized = normalized.Substring(0, 8);
            }
            if (SetProperty(ref _name, normalized))
            {
                OnPropertyChanged("DisplayTitle");
            }
        }
    }

    public string DisplayTitle => string.IsNullOrWhiteSpace(Name) ? Code : Name;
    public ObservableCollection<int> DecimalOptions { get; set; }
    public ObservableCollection<OptionItem<ushort>> TemperatureChannelTypeOptions { get; set; }

    public OptionItem<ushort> TemperatureChannelType
    {
        get { return _temperatureChannelType; }
        set
        {
            if (!SetProperty(ref _temperatureChannelType, value))
            {
                return;
            }
            // On a thermocouple, the option with value 9 switches the unit to mV. Null, any other
            // value, or any non-thermocouple family gives °C.
            Unit = IsThermocouple && value != null && value.Value == 9 ? "mV" : "°C";
        }
    }

    public string Unit
    {
        get { return _unit; }
        set
        {
            // A null unit becomes empty. The unit is trimmed and capped at 8 characters, like
            // Name.
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length > 8)
            {
                normalized = normalized.Substring(0, 8);
            }
            if (SetProperty(ref _unit, normalized))
            {
                OnPropertyChanged("DisplayValueText");
            }
        }
    }

    public string SensorTypeText
    {
        get
        {
            if (Family == TemperatureSensorFamily.Pt100OrPt1000)
            {
                return LocalizationService.Text("TemperaturePtType");
            }
            if (Family == TemperatureSensorFamily.Ntc)
            {
                return LocalizationService.Text("TemperatureNtcType");
            }
            return LocalizationService.Text("TemperatureThermocoupleType");
        }
    }

    public string CorrectionInstructionText
    {
        get
        {
            return Family == TemperatureSensorFamily.Thermocouple
                ? LocalizationService.Text("TemperatureCorrectionThermocoupleNote")
                : LocalizationService.Text("TemperatureCorrectionPtNtcNote");
        }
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
    public bool IsCorrectionOpen
    {
        get { return _isCorrectionOpen; }
        set { SetProperty(ref _isCorrectionOpen, value); }
    }
    public bool IsCorrectionPending
    {
        get { return _isCorrectionPending; }
        set { SetProperty(ref _isCorrectionPending, value); }
    }
    public bool IsTemperatureChannelTypePending
    {
        get { return _isTemperatureChannelTypePending; }
        set { SetProperty(ref _isTemperatureChannelTypePending, value); }
    }
    public string CorrectionTargetText
    {
        get { return _correctionTargetText; }
        set { SetProperty(ref _correctionTargetText, value); }
    }
    public float RawValue
    {
        get { return _rawValue; }
        private set { SetProperty(ref _rawValue, value); }
    }
    public double Value
    {
        get { return _value; }
        private set
        {
            if (SetProperty(ref _value, value))
            {
                OnPropertyChanged("DisplayValueText");
            }
        }
    }

    public string CurveColor
    {
        get { return _curveColor; }
        set { SetProperty(ref _curveColor, value); }
    }

    /// <summary>
    /// The Decimals setter keeps the precision within 0–4, so this format string is always valid.
    /// </summary>
    public string DisplayValueText => IsStale
        ? "--"
        : Value.ToString("F" + Decimals, CultureInfo.CurrentCulture) + " " + Unit;

    public void PrepareCorrection()
    {
        // The current Value is used even while stale, so the box may show the last good reading.
        CorrectionTargetText = Value.ToString("F" + Decimals, CultureInfo.CurrentCulture);
    }

    public void ApplyRaw(float raw)
    {
        RawValue = raw;
        // RawValue stores even a NaN or infinite reading, while Value keeps its previous number.
        if (float.IsNaN(raw) || float.IsInfinity(raw))
        {
            MarkStale();
            return;
        }
        Value = raw * Scale;
        IsStale = false;
        // This is raised explicitly because the IsStale setter does not notify DisplayValueText.
        OnPropertyChanged("DisplayValueText");
    }

    public void MarkStale()
    {
        IsStale = true;
        OnPropertyChanged("DisplayValueText");
    }

    public void RefreshLocalizedText()
    {
        OnPropertyChanged("SensorTypeText");
        OnPropertyChanged("CorrectionInstructionText");
    }
}
