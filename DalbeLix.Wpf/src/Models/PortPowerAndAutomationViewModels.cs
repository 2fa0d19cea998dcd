/*
 * View models and helpers for serial port settings, polling intervals and power monitoring.
 * PortEditorViewModel collects the option choices for one port and turns them into a
 * PortConfiguration. MonitoringTimeOptions parses and formats intervals entered in milliseconds,
 * seconds or minutes and converts recording durations. PowerCircuitViewModel and
 * PowerFrequencyViewModel turn readings into formatted text, with "--" when no current data is
 * held. The circuit view model raises change notification only for texts that actually changed.
 * PowerSeriesViewModel picks one number out of a PowerSample, and AutomationDoChannelViewModel is
 * a selectable numbered channel with a short code.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.Models
{
    public sealed class PortEditorViewModel : ObservableObject
    {
        /// <summary>
        /// These stay null until assigned, and ToConfiguration reads Value from each, so all three
        /// must be set before it is called.
        /// </summary>
        private OptionItem<int> _baud;
        private OptionItem<Parity> _parity;
        private OptionItem<StopBits> _stop;
        public int Number { get; private set; }

        /// <summary>
        /// Builds a key such as "SerialPort2" from Number.
        /// </summary>
        public string TitleKey { get { return "SerialPort" + Number.ToString(); } }

        public OptionItem<int> Baud
        {
            get { return _baud; }
            set { SetProperty(ref _baud, value); }
        }

        public OptionItem<Parity> Parity
        {
            get { return _parity; }
            set { SetProperty(ref _parity, value); }
        }

        public OptionItem<StopBits> StopBits
        {
            get { return _stop; }
            set { SetProperty(ref _stop, value); }
        }

        public PortEditorViewModel(int number)
        {
            Number = number;
        }

        public PortConfiguration ToConfiguration()
        {
            return new PortConfiguration
            {
                BaudRate = Baud.Value,
                Parity = Parity.Value,
                StopBits = StopBits.Value
            };
        }
    }

    /// <summary>
    /// The multipliers convert one unit to milliseconds; the other constants bound accepted polling
    /// intervals.
    /// </summary>
    public static class MonitoringTimeOptions
    {
        public const int MillisecondMultiplier = 1;
        public const int SecondMultiplier = 1000;
        public const int MinuteMultiplier = 60000;
        public const int MinimumPollingIntervalMs = 100;
        public const int MinimumAiPollingIntervalMs = 10;
        /// <summary>
        /// 86,400,000 ms, one day.
        /// </summary>
        public const int MaximumPollingIntervalMs = 24 * 60 * 60 * 1000;

        /// <summary>
        /// Uses MinimumPollingIntervalMs (100 ms) as the floor; the other overload takes the floor
        /// explicitly, e.g. MinimumAiPollingIntervalMs.
        /// </summary>
        public static bool TryParseMilliseconds(string text, int unitMultiplier, CultureInfo culture, out int milliseconds)
        {
            return TryParseMilliseconds(text, unitMultiplier, culture, out milliseconds,
                MinimumPollingIntervalMs);
        }

        public static bool TryParseMilliseconds(string text, int unitMultiplier, CultureInfo culture,
            out int milliseconds, int minimumMs)
        {
            // Zeroed first so the out value is defined on every false return.
            milliseconds = 0;
            // Only the three defined multipliers are accepted; any other unit fails.
            if (unitMultiplier != MillisecondMultiplier && unitMultiplier != SecondMultiplier &&
                unitMultiplier != MinuteMultiplier) return false;
            decimal value;
            CultureInfo primary = culture ?? CultureInfo.CurrentCulture;
            // Tries the given culture (or the current one) first, then invariant, so in a
            // comma-decimal culture both "1,5" and "1.5" parse as 1.5.
            if (!decimal.TryParse(text, NumberStyles.Float, primary, out value) &&
                !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
            // Any unit is at least 1 ms, so a value beyond the maximum is refused before the
            // multiplication, which could otherwise overflow the decimal.
            if (value > MaximumPollingIntervalMs || value < -MaximumPollingIntervalMs) return false;
            // Rounds half away from zero: 1.2345 s gives 1234.5, which becomes 1235 ms. Likewise
            // 0.05 s gives 50 ms, which fails the check below with the default 100 ms floor.
            decimal ms = decimal.Round(value * unitMultiplier, 0, MidpointRounding.AwayFromZero);
            // With a positive floor, negative input fails here too.
            if (ms < minimumMs || ms > MaximumPollingIntervalMs) return false;
            milliseconds = (int)ms;
            return true;
        }

        public static string FormatPollingValue(int milliseconds, int unitMultiplier, CultureInfo culture)
        {
            // A zero or negative unit falls back to milliseconds.
            if (unitMultiplier <= 0) unitMultiplier = MillisecondMultiplier;
            decimal value = (decimal)milliseconds / unitMultiplier;
            // Milliseconds show as whole numbers; seconds and minutes show up to six decimals with
            // trailing zeros dropped, so 1500 ms in seconds or 90000 ms in minutes both give
            // "1.5".
            return value.ToString(unitMultiplier == MillisecondMultiplier ? "0" : "0.######",
                culture ?? CultureInfo.CurrentCulture);
        }

        public static TimeSpan RecordDurationFromHours(int hours)
        {
            // Zero means no limit and maps to TimeSpan.MaxValue; 1 to 720 hours (30 days) is
            // accepted and anything else throws.
            if (hours == 0) return TimeSpan.MaxValue;
            if (hours < 1 || hours > 720) throw new ArgumentOutOfRangeException("hours");
            return TimeSpan.FromHours(hours);
        }

        public static string FormatElapsed(TimeSpan elapsed)
        {
            // Negative spans clamp to zero. At one day or more the whole day count is prefixed, so
            // 26.5 hours gives "1.02:30:00"; shorter spans give "hh:mm:ss".
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            if (elapsed.TotalDays >= 1.0)
                return ((int)elapsed.TotalDays).ToString(CultureInfo.InvariantCulture) + "." + elapsed.ToString(@"hh\:mm\:ss");
            return elapsed.ToString(@"hh\:mm\:ss");
        }
    }

    public sealed class PowerCircuitViewModel : ObservableObject
    {
        /// <summary>
        /// A null reading means no data; _isStale starts true, so every text shows "--" until Apply
        /// receives a non-null reading.
        /// </summary>
        private PowerCircuitReading _reading;
        private bool _isStale = true;

        public int Index { get; private set; }
        /// <summary>
        /// 1-based display number for the 0-based Index.
        /// </summary>
        public int Number { get { return Index + 1; } }
        public bool IsThreePhase { get; private set; }
        public string Title
        {
            get { return LocalizationService.Text("PowerCircuit") + Number.ToString(); }
        }

        public bool IsStale
        {
            get { return _isStale; }
            private set { SetProperty(ref _isStale, value); }
        }

        /// <summary>
        /// Phases missing from the reading read as 0, shown as "0.00 V" when not stale.
        /// </summary>
        public string VoltageAText { get { return Value(Voltage(0), "V"); } }
        public string VoltageBText { get { return Value(Voltage(1), "V"); } }
        public string VoltageCText { get { return Value(Voltage(2), "V"); } }
        public string CurrentAText { get { return Value(Current(0), "A"); } }
        public string CurrentBText { get { return Value(Current(1), "A"); } }
        public string CurrentCText { get { return Value(Current(2), "A"); } }
        public string ActivePowerText { get { return Value(_reading == null ? 0 : _reading.ActivePower, "W"); } }
        public string ReactivePowerText { get { return Value(_reading == null ? 0 : _reading.ReactivePower, "var"); } }
        public string ApparentPowerText { get { return Value(_reading == null ? 0 : _reading.ApparentPower, "VA"); } }
        public string PowerFactorText
        {
            get
            {
                // Power factor uses three decimals, and energy uses one decimal with "kWh", unlike
                // the two decimals used by Value.
                return IsStale ? "--" : (_reading == null ? 0.0 : _reading.PowerFactor).ToString("F3",
                    CultureInfo.CurrentCulture);
            }
        }
        public string EnergyText
        {
            get
            {
                return IsStale ? "--" : (_reading == null ? 0.0 : _reading.Energy).ToString("F1",
                    CultureInfo.CurrentCulture) + " kWh";
            }
        }
        public string FrequencyText { get { return Value(_reading == null ? 0 : _reading.Frequency, "Hz"); } }
        public string ReactiveEnergyText
        {
            get { return Value(_reading == null ? 0 : _reading.ReactiveEnergy, "kWh"); }
        }
        public string ApparentEnergyText
        {
            get { return Value(_reading == null ? 0 : _reading.ApparentEnergy, "kWh"); }
        }

        public PowerCircuitViewModel(int index, bool isThreePhase)
        {
            Index = index;
            IsThreePhase = isThreePhase;
        }

        public void Apply(PowerCircuitReading reading)
        {
            // The snapshot must be taken before the reading and IsStale change; otherwise
            // NotifyValues would see no difference and raise nothing.
            var before = DisplayValues();
            _reading = reading;
            IsStale = reading == null;
            NotifyValues(before);
        }

        public void MarkStale()
        {
            // Already stale is a no-op. Otherwise the reading is kept but every value text turns
            // to "--".
            if (IsStale) return;
            var before = DisplayValues();
            IsStale = true;
            NotifyValues(before);
        }

        /// <summary>
        /// Re-raises Title so bindings read the localized circuit title again.
        /// </summary>
        public void UpdateText() { OnPropertyChanged("Title"); }
        private double Voltage(int phase)
        {
            // Returns 0 when there is no reading, no array, or the phase is beyond the array.
            return _reading != null && _reading.Voltages != null && phase < _reading.Voltages.Length
                ? _reading.Voltages[phase] : 0;
        }

        private double Current(int phase)
        {
            return _reading != null && _reading.Currents != null && phase < _reading.Currents.Length
                ? _reading.Currents[phase] : 0;
        }

        private string Value(double value, string unit)
        {
            // An empty unit adds no trailing space; e.g. 230.456 with "V" gives "230.46 V".
            return IsStale ? "--" : value.ToString("F2", CultureInfo.CurrentCulture) + (unit.Length == 0 ? "" : " " + unit);
        }

        private string[] DisplayValues()
        {
            // Order must match the names array in NotifyValues index by index, since the two are
            // compared by position.
            return new[] { VoltageAText, VoltageBText, VoltageCText, CurrentAText, CurrentBText, CurrentCText,
                ActivePowerText, ReactivePowerText, ApparentPowerText, PowerFactorText, EnergyText, FrequencyText,
                ReactiveEnergyText, ApparentEnergyText };
        }

        private void NotifyValues(string[] before)
        {
            string[] names = { "VoltageAText", "VoltageBText", "VoltageCText", "CurrentAText", "CurrentBText",
                "CurrentCText", "ActivePowerText", "ReactivePowerText", "ApparentPowerText", "PowerFactorText", "EnergyText",
                "FrequencyText", "ReactiveEnergyText", "ApparentEnergyText" };
            var after = DisplayValues();
            // Texts that come out identical raise no notification.
            for (int index = 0; index < names.Length; index++)
                if (before[index] != after[index]) OnPropertyChanged(names[index]);
        }
    }

    public sealed class PowerFrequencyViewModel : ObservableObject
    {
        public int Number { get; private set; }
        public string Title { get { return GroupTitle(Number); } }

        public static string GroupTitle(int number)
        {
            // Passes the group number and its first and last circuit, three per group: number 2
            // gives circuits 4 to 6.
            return string.Format(LocalizationService.Text("PowerFrequencyGroup"),
                number, (number - 1) * 3 + 1, number * 3);
        }

        private string _valueText = "--";
        public string ValueText
        {
            get { return _valueText; }
            private set { SetProperty(ref _valueText, value); }
        }

        public PowerFrequencyViewModel(int number) { Number = number; }
        public void Apply(double value)
        {
            // Always two decimals with " Hz"; MarkStale resets to the same "--" as the initial
            // value.
            ValueText = value.ToString("F2", CultureInfo.CurrentCulture) + " Hz";
        }

        public void MarkStale() { ValueText = "--"; }

        public void UpdateText() { OnPropertyChanged("Title"); }
    }

    public sealed class PowerSeriesViewModel : ObservableObject
    {
        public int CircuitIndex { get; private set; }
        public int PhaseIndex { get; private set; }
        public PowerMeasurementKind Measurement { get; private set; }
        public string Color { get; private set; }
        public bool IsIndependentFrequency { get; set; }
        public string Name
        {
            get
            {
                // In this mode CircuitIndex is a frequency group index, so the name is the group
                // title for CircuitIndex + 1.
                if (IsIndependentFrequency)
                    return PowerFrequencyViewModel.GroupTitle(CircuitIndex + 1);
                string circuit = LocalizationService.Text("PowerCircuit") + (CircuitIndex + 1).ToString();
                // A phase letter is appended only for voltage and current with a non-negative
                // phase: circuit index 1, phase 2 gives the circuit text for 2 plus " C".
                return (Measurement == PowerMeasurementKind.Voltage || Measurement == PowerMeasurementKind.Current) &&
                    PhaseIndex >= 0 ? circuit + " " + ((char)('A' + PhaseIndex)).ToString() : circuit;
            }
        }

        private bool _isSelected = true;
        public bool IsSelected { get { return _isSelected; } set { SetProperty(ref _isSelected, value); } }
        public PowerSeriesViewModel(int circuitIndex, int phaseIndex, PowerMeasurementKind measurement, string color)
        {
            CircuitIndex = circuitIndex;
            PhaseIndex = phaseIndex;
            Measurement = measurement;
            Color = color;
        }

        public double GetValue(PowerSample sample)
        {
            // Every missing case gives NaN: a null or invalid sample, an index beyond the arrays,
            // or an unknown measurement.
            if (sample == null || !sample.IsValid) return double.NaN;
            if (IsIndependentFrequency)
            {
                // Here CircuitIndex indexes the Frequencies array rather than Circuits.
                return sample.Frequencies == null || CircuitIndex >= sample.Frequencies.Length
                    ? double.NaN : sample.Frequencies[CircuitIndex];
            }
            if (sample == null || sample.Circuits == null || CircuitIndex >= sample.Circuits.Length) return double.NaN;
            var c = sample.Circuits[CircuitIndex];
            // Only voltage and current use PhaseIndex; the other kinds read a single value from
            // the circuit.
            switch (Measurement)
            {
                case PowerMeasurementKind.Voltage: return c.Voltages == null || PhaseIndex >= c.Voltages.Length ? double.NaN : c.Voltages[PhaseIndex];
                case PowerMeasurementKind.Current: return c.Currents == null || PhaseIndex >= c.Currents.Length ? double.NaN : c.Currents[PhaseIndex];
                case PowerMeasurementKind.ActivePower: return c.ActivePower;
                case PowerMeasurementKind.ReactivePower: return c.ReactivePower;
                case PowerMeasurementKind.ApparentPower: return c.ApparentPower;
                case PowerMeasurementKind.PowerFactor: return c.PowerFactor;
                case PowerMeasurementKind.Energy: return c.Energy;
                case PowerMeasurementKind.ReactiveEnergy: return c.ReactiveEnergy;
                case PowerMeasurementKind.ApparentEnergy: return c.ApparentEnergy;
                case PowerMeasurementKind.Frequency: return c.Frequency;
                default: return double.NaN;
            }
        }
    }

    public sealed class AutomationDoChannelViewModel : ObservableObject
    {
        private bool _selected;
        public int Number { get; private set; }
        /// <summary>
        /// Pads to two digits, e.g. Number 3 gives "DO03".
        /// </summary>
        public string Code { get { return "DO" + Number.ToString("00"); } }
        public bool IsSelected
        {
            get { return _selected; }
            set { SetProperty(ref _selected, value); }
        }

        public AutomationDoChannelViewModel(int number) { Number = number; }
    }
}
