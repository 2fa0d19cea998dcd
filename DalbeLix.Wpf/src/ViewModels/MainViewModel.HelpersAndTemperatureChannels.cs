/*
 * This part of the main view model rebuilds the localized polling-unit and record-duration option
 * lists and converts between stored millisecond intervals and the text the user types. It also
 * makes a copy of a device parameter configuration, sets the teardown order in Dispose, and runs
 * the temperature-channel side of the view model. That side covers the properties and commands
 * bound by the view, building channels from device capabilities, and async reads, writes and
 * copy-to-all of channel types through _device. TemperatureChannels, the
 * _temperatureChannelTypeCopying flag and each channel's pending flags are shared between the
 * commands' can-execute checks and the async handlers. InitializeTemperature must run before
 * anything reads TemperatureChannels or TemperatureSamples.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        private void RefreshMonitoringTimeOptions()
        {
            // Each current selection is captured as a plain int so that the newly created
            // localized items with the same value can be selected again. A null selection counts
            // as 1, which is milliseconds for units and one hour for durations.
            int selectedAiUnit = AiPollingIntervalUnit == null ? 1 : AiPollingIntervalUnit.Value;
            int selectedTemperatureUnit = TemperaturePollingIntervalUnit == null ? 1 : TemperaturePollingIntervalUnit.Value;
            int selectedPowerUnit = PowerPollingIntervalUnit == null ? 1 : PowerPollingIntervalUnit.Value;
            int selectedAiDuration = AiRecordDuration == null ? 1 : AiRecordDuration.Value;
            int selectedTemperatureDuration = TemperatureRecordDuration == null ? 1 : TemperatureRecordDuration.Value;
            int selectedPowerDuration = PowerRecordDuration == null ? 1 : PowerRecordDuration.Value;
            PollingIntervalUnits.Clear();
            // Each unit's Value is the multiplier passed to MonitoringTimeOptions: 1 for
            // milliseconds, 1000 for seconds and 60000 for minutes.
            PollingIntervalUnits.Add(new OptionItem<int>(LocalizationService.Text("IntervalUnitMilliseconds"), 1));
            PollingIntervalUnits.Add(new OptionItem<int>(LocalizationService.Text("IntervalUnitSeconds"), 1000));
            PollingIntervalUnits.Add(new OptionItem<int>(LocalizationService.Text("IntervalUnitMinutes"), 60000));
            AiPollingIntervalUnit = Find(PollingIntervalUnits, selectedAiUnit);
            TemperaturePollingIntervalUnit = Find(PollingIntervalUnits, selectedTemperatureUnit);
            PowerPollingIntervalUnit = Find(PollingIntervalUnits, selectedPowerUnit);

            // Durations are stored in hours, and 0 marks the continuous entry. The temperature and
            // power selections below are also resolved against this AI list, so all three pick
            // from the same collection.
            AiRecordDurations.Clear();
            AiRecordDurations.Add(new OptionItem<int>(LocalizationService.Text("RecordDuration1Hour"), 1));
            AiRecordDurations.Add(new OptionItem<int>(LocalizationService.Text("RecordDuration6Hours"), 6));
            AiRecordDurations.Add(new OptionItem<int>(LocalizationService.Text("RecordDuration12Hours"), 12));
            AiRecordDurations.Add(new OptionItem<int>(LocalizationService.Text("RecordDuration1Day"), 24));
            AiRecordDurations.Add(new OptionItem<int>(LocalizationService.Text("RecordDuration3Days"), 72));
            AiRecordDurations.Add(new OptionItem<int>(LocalizationService.Text("RecordDuration7Days"), 168));
            AiRecordDurations.Add(new OptionItem<int>(LocalizationService.Text("RecordDuration30Days"), 720));
            AiRecordDurations.Add(new OptionItem<int>(LocalizationService.Text("RecordDurationContinuous"), 0));
            // Find falls back to the first entry when a value is missing. For example, a captured
            // 48 matches nothing and resolves to the one-hour item.
            AiRecordDuration = Find(AiRecordDurations, selectedAiDuration);
            TemperatureRecordDuration = Find(AiRecordDurations, selectedTemperatureDuration);
            PowerRecordDuration = Find(AiRecordDurations, selectedPowerDuration);
        }

        private static bool TryParsePollingInterval(string value, OptionItem<int> unit, out int milliseconds)
        {
            // A null unit is treated as milliseconds (multiplier 1). Parsing uses the current
            // culture, so locale-specific number formats apply.
            int multiplier = unit == null ? 1 : unit.Value;
            return MonitoringTimeOptions.TryParseMilliseconds(value, multiplier, CultureInfo.CurrentCulture, out milliseconds);
        }

        private static string FormatPollingIntervalValue(int milliseconds, OptionItem<int> unit)
        {
            int multiplier = unit == null ? 1 : unit.Value;
            return MonitoringTimeOptions.FormatPollingValue(milliseconds, multiplier, CultureInfo.CurrentCulture);
        }

        private static string FormatPollingIntervalText(int milliseconds, OptionItem<int> unit)
        {
            // A null unit falls back to the localized milliseconds label, which matches the
            // multiplier of 1 used for formatting.
            return FormatPollingIntervalValue(milliseconds, unit) + " " + (unit == null ? LocalizationService.Text("IntervalUnitMilliseconds") : unit.Text);
        }

        private static TimeSpan SelectedRecordDuration(OptionItem<int> duration)
        {
            // A null selection is treated as one hour before it is converted to a TimeSpan.
            return MonitoringTimeOptions.RecordDurationFromHours(duration == null ? 1 : duration.Value);
        }

        private static string FormatRecordElapsed(TimeSpan elapsed)
        {
            return MonitoringTimeOptions.FormatElapsed(elapsed);
        }

        /// <summary>
        /// Linear search using static object.Equals, so null values compare without throwing. The
        /// first match wins when values repeat. With no match it returns the first item, and with
        /// an empty collection it returns null.
        /// </summary>
        private static OptionItem<T> Find<T>(ObservableCollection<OptionItem<T>> values, T target)
        {
            foreach (var value in values)
            {
                if (Equals(value.Value, target))
                {
                    return value;
                }
            }
            return values.Count == 0 ? null : values[0];
        }

        private static DeviceParameterConfiguration Clone(DeviceParameterConfiguration source)
        {
            // Each port gets a new PortConfiguration, so changing the copy's ports leaves the
            // source's port objects alone. Every other member is assigned directly. The source and
            // all three of its ports must be non-null, or this throws.
            return new DeviceParameterConfiguration
            {
                OffsetAddress = source.OffsetAddress,
                DeviceAddress = source.DeviceAddress,
                Port1 = new PortConfiguration { BaudRate = source.Port1.BaudRate, Parity = source.Port1.Parity, StopBits = source.Port1.StopBits },
                Port2 = new PortConfiguration { BaudRate = source.Port2.BaudRate, Parity = source.Port2.Parity, StopBits = source.Port2.StopBits },
                Port3 = new PortConfiguration { BaudRate = source.Port3.BaudRate, Parity = source.Port3.Parity, StopBits = source.Port3.StopBits },
                AiRefreshCount = source.AiRefreshCount,
                AiFilterCount = source.AiFilterCount,
                SensorRefreshCount = source.SensorRefreshCount,
                SensorFilterCount = source.SensorFilterCount,
                AiZeroThreshold = source.AiZeroThreshold,
                UploadDo = source.UploadDo,
                UploadDi = source.UploadDi,
                UploadAi = source.UploadAi,
                UploadTemperature = source.UploadTemperature,
                UploadFormat = source.UploadFormat,
                UploadIntervalTenths = source.UploadIntervalTenths,
                RelayPowerLossMemory = source.RelayPowerLossMemory,
                RelayMode = source.RelayMode,
                RelayWorkTimeTenths = source.RelayWorkTimeTenths,
                DiFilterCount = source.DiFilterCount,
                AoPowerLossMemory = source.AoPowerLossMemory,
                Rs485Mode = source.Rs485Mode
            };
        }

        public void Dispose()
        {
            // Connection preferences are saved first. Then automation, reconnect and DO automation
            // are stopped before the connection is cleaned up. The connect gate and the AI,
            // temperature and power recorders are released last.
            SaveConnectionPreferences();
            DisposeAutomation();
            CancelReconnect();
            StopDoAutomation(false);
            CleanupConnection(false);
            _connectGate.Dispose();
            _aiRecord.Dispose();
            DisposeTemperature();
            DisposePower();
        }

        public ObservableCollection<TemperatureChannelViewModel> TemperatureChannels { get; private set; }
        public ObservableCollection<TemperatureSample> TemperatureSamples { get; private set; }
        public ICommand StartTemperatureCommand { get; private set; }
        public ICommand PauseTemperatureCommand { get; private set; }
        public ICommand ClearTemperatureCommand { get; private set; }
        public ICommand SelectAllTemperatureCurvesCommand { get; private set; }
        public ICommand ClearTemperatureCurveSelectionCommand { get; private set; }
        public ICommand TemperatureZoomInCommand { get; private set; }
        public ICommand TemperatureZoomOutCommand { get; private set; }
        public ICommand CaptureTemperatureChartCommand { get; private set; }
        public ICommand TemperatureFullscreenCommand { get; private set; }
        public ICommand ExportTemperatureCommand { get; private set; }
        public ICommand OpenTemperatureRecordDirectoryCommand { get; private set; }
        public ICommand ToggleTemperatureCorrectionCommand { get; private set; }
        public ICommand SaveTemperatureChannelSettingsCommand { get; private set; }
        public ICommand WriteTemperatureChannelTypeCommand { get; private set; }
        public ICommand CopyTemperatureChannelTypeCommand { get; private set; }
        public ICommand WriteTemperatureCorrectionCommand { get; private set; }
        public ICommand ClearTemperatureCorrectionCommand { get; private set; }

        public bool TemperatureRunning
        {
            get { return _temperatureRunning; }
            // Commands are refreshed only when the value actually changes. The Start and Pause
            // can-execute checks read TemperatureRunning.
            private set { if (SetProperty(ref _temperatureRunning, value)) { RelayCommand.Refresh(); } }
        }

        public int TemperaturePollingIntervalMs
        {
            get { return _temperaturePollingIntervalMs; }
            set
            {
                // Only 100 to 86,400,000 ms (24 hours) are accepted. Values out of range are
                // dropped without an error, and the two text properties are notified only after a
                // real change.
                if (value >= 100 && value <= 86400000 && SetProperty(ref _temperaturePollingIntervalMs, value))
                {
                    OnPropertyChanged("TemperaturePollingIntervalValueText");
                    OnPropertyChanged("TemperatureRecordIntervalText");
                }
            }
        }

        public OptionItem<int> TemperaturePollingIntervalUnit
        {
            get { return _temperaturePollingIntervalUnit; }
            set
            {
                // A null assignment is ignored and the previous unit is kept. A real change
                // re-formats both interval texts in the new unit.
                if (value != null && SetProperty(ref _temperaturePollingIntervalUnit, value))
                {
                    OnPropertyChanged("TemperaturePollingIntervalValueText");
                    OnPropertyChanged("TemperatureRecordIntervalText");
                }
            }
        }

        public string TemperaturePollingIntervalValueText
        {
            // Converts the stored millisecond value into the selected unit for display.
            get { return FormatPollingIntervalValue(TemperaturePollingIntervalMs, TemperaturePollingIntervalUnit); }
            set
            {
                int milliseconds;
                // If parsing fails, or yields a value the range check in
                // TemperaturePollingIntervalMs rejects (for example 50 ms), the stored interval
                // stays unchanged.
                if (TryParsePollingInterval(value, TemperaturePollingIntervalUnit, out milliseconds))
                {
                    TemperaturePollingIntervalMs = milliseconds;
                }
                // This is raised even when the input was rejected, so the binding reads the getter
                // again and replaces the bad text with the stored value.
                OnPropertyChanged("TemperaturePollingIntervalValueText");
            }
        }

        public int TemperatureWindowSeconds
        {
            get { return _temperatureWindowSeconds; }
            // Clamped to 10 to 3600 seconds. For example, 5000 becomes 3600 and 4 becomes 10.
            set { SetProperty(ref _temperatureWindowSeconds, Math.Max(10, Math.Min(3600, value))); }
        }

        public int TemperatureDisplayCount
        {
            // Equals the channel count, which BuildTemperatureChannels caps at 99.
            get { return TemperatureChannels.Count; }
        }

        public double TemperatureCurrentValuesPanelWidth
        {
            // More than 16 channels widens the current-values panel. For example, 17 channels give
            // 584 and 16 give 300.
            get { return TemperatureDisplayCount > 16 ? 584 : 300; }
        }

        public OptionItem<int> TemperatureRecordDuration
        {
            get { return _temperatureRecordDuration; }
            // Not validated and may be null. SelectedRecordDuration treats null as one hour.
            set { SetProperty(ref _temperatureRecordDuration, value); }
        }

        public string TemperatureRecordFile
        {
            get { return _temperatureRecordFile; }
            private set { SetProperty(ref _temperatureRecordFile, value); }
        }

        public string TemperatureRecordDirectory
        {
            get { return _temperatureRecordDirectory; }
            private set { SetProperty(ref _temperatureRecordDirectory, value); }
        }

        public string TemperatureRecordElapsed
        {
            get { return _temperatureRecordElapsed; }
            private set { SetProperty(ref _temperatureRecordElapsed, value); }
        }

        public string TemperatureExportProgress
        {
            get { return _temperatureExportProgress; }
            private set { SetProperty(ref _temperatureExportProgress, value); }
        }

        public string TemperatureDiskSpace
        {
            get { return _temperatureDiskSpace; }
            private set { SetProperty(ref _temperatureDiskSpace, value); }
        }

        public string TemperatureRecordIntervalText
        {
            // The formatted value, a space, then the unit label, all taken from the current
            // interval and unit.
            get { return FormatPollingIntervalText(TemperaturePollingIntervalMs, TemperaturePollingIntervalUnit); }
        }

        public int TemperatureSelectedCurveCount
        {
            // Counted again on every read. Changes reach the view through
            // TemperatureChannelPropertyChanged and SetAllTemperatureCurveSelections, which raise
            // this property's name.
            get
            {
                int count = 0;
                foreach (var channel in TemperatureChannels)
                {
                    if (channel.IsCurveSelected) { count++; }
                }
                return count;
            }
        }

        public string TemperatureRecognitionText
        {
            get
            {
                string type = LocalizationService.Text("TemperatureUnknownType");
                // Without capabilities, or when the family is none of the three checked here
                // (None, for example), the unknown-type label is shown.
                if (_capabilities != null)
                {
                    if (_capabilities.TemperatureFamily == TemperatureSensorFamily.Pt100OrPt1000) { type = LocalizationService.Text("TemperaturePtType"); }
                    else if (_capabilities.TemperatureFamily == TemperatureSensorFamily.Ntc) { type = LocalizationService.Text("TemperatureNtcType"); }
                    else if (_capabilities.TemperatureFamily == TemperatureSensorFamily.Thermocouple) { type = LocalizationService.Text("TemperatureThermocoupleType"); }
                }
                return string.Format(LocalizationService.Text("TemperatureRecognitionFormat"), TemperatureDisplayCount, type);
            }
        }

        private void InitializeTemperature()
        {
            TemperatureChannels = new ObservableCollection<TemperatureChannelViewModel>();
            TemperatureSamples = new SampleCollection<TemperatureSample>();
            // Start needs a readable connection, at least one channel, no run in progress, and any
            // earlier stop task either absent or finished.
            StartTemperatureCommand = new RelayCommand(StartTemperatureAcquisition, () => CanRead && TemperatureChannels.Count > 0 && !TemperatureRunning && (_temperatureStopTask == null || _temperatureStopTask.IsCompleted));
            PauseTemperatureCommand = new RelayCommand(PauseTemperatureAcquisition, () => TemperatureRunning);
            // Clears only the in-memory curve samples and shows an info message.
            ClearTemperatureCommand = new RelayCommand(() => { TemperatureSamples.Clear(); ShowInfo(LocalizationService.Text("TemperatureCurveCleared")); });
            SelectAllTemperatureCurvesCommand = new RelayCommand(() => SetAllTemperatureCurveSelections(true));
            ClearTemperatureCurveSelectionCommand = new RelayCommand(() => SetAllTemperatureCurveSelections(false));
            // Halving stops at 10 seconds. For example, 60 goes to 30, then 15, then Max(10, 7) =
            // 10. Zooming out doubles up to 3600, so 2000 becomes 3600.
            TemperatureZoomInCommand = new RelayCommand(() => TemperatureWindowSeconds = Math.Max(10, TemperatureWindowSeconds / 2));
            TemperatureZoomOutCommand = new RelayCommand(() => TemperatureWindowSeconds = Math.Min(3600, TemperatureWindowSeconds * 2));
            CaptureTemperatureChartCommand = new RelayCommand(delegate(object parameter) { SaveChartScreenshot(parameter, "TemperatureChartFilePrefix"); });
            TemperatureFullscreenCommand = new RelayCommand(() => MainWindow.ShowTemperatureChartFullscreen(this));
            // Export is available only once the temperature record has at least one segment.
            ExportTemperatureCommand = new AsyncRelayCommand(ExportTemperatureAsync, () => _temperatureRecord.Segments.Length > 0);
            OpenTemperatureRecordDirectoryCommand = new RelayCommand(OpenTemperatureRecordDirectory);
            // The toggle and both channel-type commands are disabled during a copy-to-all and
            // while the channel's own type operation is pending. The Write and Copy commands
            // additionally need the channel to support channel types.
            ToggleTemperatureCorrectionCommand = new AsyncRelayCommand(ToggleTemperatureCorrectionAsync, parameter =>
            {
                var selected = parameter as TemperatureChannelViewModel;
                return selected != null && !_temperatureChannelTypeCopying && !selected.IsTemperatureChannelTypePending;
            }, true);
            SaveTemperatureChannelSettingsCommand = new RelayCommand(SaveTemperatureChannelSettings);
            WriteTemperatureChannelTypeCommand = new AsyncRelayCommand(WriteTemperatureChannelTypeAsync, parameter =>
            {
                var selected = parameter as TemperatureChannelViewModel;
                return selected != null && selected.SupportsTemperatureChannelType && !_temperatureChannelTypeCopying && !selected.IsTemperatureChannelTypePending;
            }, true);
            CopyTemperatureChannelTypeCommand = new AsyncRelayCommand(CopyTemperatureChannelTypeAsync, parameter =>
            {
                var selected = parameter as TemperatureChannelViewModel;
                // Copy also needs a selected type on the source channel, because that value is
                // what gets written to every channel.
                return selected != null && selected.SupportsTemperatureChannelType && selected.TemperatureChannelType != null && !_temperatureChannelTypeCopying && !selected.IsTemperatureChannelTypePending;
            }, true);
            WriteTemperatureCorrectionCommand = new AsyncRelayCommand(WriteTemperatureCorrectionAsync, parameter =>
            {
                var selected = parameter as TemperatureChannelViewModel;
                // The correction write and clear commands check only the channel's
                // IsCorrectionPending flag and ignore the copy flag.
                return selected != null && !selected.IsCorrectionPending;
            }, true);
            ClearTemperatureCorrectionCommand = new AsyncRelayCommand(ClearTemperatureCorrectionAsync, parameter =>
            {
                var selected = parameter as TemperatureChannelViewModel;
                return selected != null && !selected.IsCorrectionPending;
            }, true);
        }

        private void BuildTemperatureChannels(DeviceCapabilities capabilities)
        {
            // Handlers are removed from the old channels before the list is cleared, so discarded
            // channels no longer trigger selected-count notifications.
            foreach (var channel in TemperatureChannels)
            {
                channel.PropertyChanged -= TemperatureChannelPropertyChanged;
            }
            TemperatureChannels.Clear();
            TemperatureSamples.Clear();
            // With no capabilities, no channels or family None, the lists stay empty. Properties
            // are still raised so the bound counts and texts update.
            if (capabilities == null || capabilities.TemperatureCount <= 0 || capabilities.TemperatureFamily == TemperatureSensorFamily.None)
            {
                RaiseTemperatureProperties();
                return;
            }
            // At most 99 channels are created. A device reporting 120 gets 99.
            int count = Math.Min(99, capabilities.TemperatureCount);
            for (int index = 0; index < count; index++)
            {
                // Colors cycle by index modulo the palette size. With 8 colors, index 8 reuses the
                // first color. AiColorOptions must be non-empty.
                string color = AiColorOptions[index % AiColorOptions.Count].Value;
                int defaultDecimals = capabilities.TemperatureFamily == TemperatureSensorFamily.Pt100OrPt1000 ? 2 : 1;
                // Preferences are keyed by serial number and a 1-based channel number, so index 2
                // reads "Temperature.3.Decimals". The stored double is truncated by the cast. The
                // default is 2 decimals for the PT family and 1 otherwise.
                int decimals = (int)(_preferenceStore.GetDouble(capabilities.SerialNumber, "Temperature." + (index + 1) + ".Decimals", defaultDecimals));
                var item = new TemperatureChannelViewModel(index, capabilities.TemperatureFamily, color, _nameStore.Get(capabilities.SerialNumber, "T", index + 1), decimals);
                item.DecimalOptions = AiDecimalOptions;
                RefreshTemperatureChannelTypeOptions(item);
                // The stored unit overrides the channel's own unit, and the channel's unit is the
                // fallback when nothing is stored.
                item.Unit = _preferenceStore.GetString(capabilities.SerialNumber, "Temperature." + (index + 1) + ".Unit", item.Unit);
                // Subscribed here and removed at the top of the next rebuild.
                item.PropertyChanged += TemperatureChannelPropertyChanged;
                TemperatureChannels.Add(item);
            }
            RaiseTemperatureProperties();
        }

        private void TemperatureChannelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only curve-selection changes matter here. Other channel property changes are
            // ignored.
            if (e.PropertyName == "IsCurveSelected") { OnPropertyChanged("TemperatureSelectedCurveCount"); }
        }

        private void SetAllTemperatureCurveSelections(bool selected)
        {
            foreach (var channel in TemperatureChannels)
            {
                // Each channel raises its own change notification, and the count is raised once
                // more after the loop.
                channel.IsCurveSelected = selected;
            }
            OnPropertyChanged("TemperatureSelectedCurveCount");
        }

        private async Task ToggleTemperatureCorrectionAsync(object parameter)
        {
            var selected = parameter as TemperatureChannelViewModel;
            if (selected == null) { return; }
            // The correction panel needs a live connection, a device, and fresh data for this
            // channel.
            if (!IsConnected || _device == null || selected.IsStale)
            {
                ShowError(LocalizationService.Text("TemperatureCorrectionRequiresData"));
                return;
            }
            // Every other channel's panel is closed, so at most one correction panel is open at a
            // time.
            foreach (var channel in TemperatureChannels)
            {
                if (!ReferenceEquals(channel, selected)) { channel.IsCorrectionOpen = false; }
            }
            // PrepareCorrection runs only when the panel is about to open, before the flag flips.
            if (!selected.IsCorrectionOpen) { selected.PrepareCorrection(); }
            selected.IsCorrectionOpen = !selected.IsCorrectionOpen;
            // Closing the panel, or opening one on a channel without channel-type support, ends
            // here with no device read.
            if (!selected.IsCorrectionOpen || !selected.SupportsTemperatureChannelType) { return; }
            // The pending flag is one of the conditions the toggle and channel-type commands
            // check. It is set before the await and cleared in finally.
            selected.IsTemperatureChannelTypePending = true;
            try
            {
                // The channel type is read from the device each time the panel opens, and the
                // selection follows the device's value.
                ushort type = await _device.ReadTemperatureChannelTypeAsync(selected.Index, selected.Family, SessionToken);
                SelectTemperatureChannelType(selected, type);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation is ignored without a message. Every other failure increments
                // ErrorCount and shows a localized message.
                ErrorCount++;
                ShowError(string.Format(LocalizationService.Text("TemperatureChannelTypeReadFailedFormat"), FriendlyError(ex)));
            }
            finally
            {
                selected.IsTemperatureChannelTypePending = false;
                // The pending flag changed, so commands whose can-execute reads it are refreshed.
                RelayCommand.Refresh();
            }
        }

        private void SaveTemperatureChannelSettings(object parameter)
        {
            var channel = parameter as TemperatureChannelViewModel;
            if (channel == null) { return; }
            // Decimals must be between 0 and 4 and the unit must not be blank. Nothing is stored
            // when either check fails.
            if (channel.Decimals < 0 || channel.Decimals > 4)
            {
                ShowError(LocalizationService.Text("TemperatureDecimalsInvalid"));
                return;
            }
            if (string.IsNullOrWhiteSpace(channel.Unit))
            {
                ShowError(LocalizationService.Text("TemperatureDisplayUnitRequired"));
                return;
            }
            // Stored under the SerialNumber property with the "T" name prefix and the channel's
            // Number. BuildTemperatureChannels reads these values back on the next rebuild.
            _nameStore.Set(SerialNumber, "T", channel.Number, channel.Name);
            _preferenceStore.SetDouble(SerialNumber, "Temperature." + channel.Number + ".Decimals", channel.Decimals);
            _preferenceStore.SetString(SerialNumber, "Temperature." + channel.Number + ".Unit", channel.Unit);
            ShowInfo(string.Format(LocalizationService.Text("TemperatureDisplaySettingsSavedFormat"), channel.Code));
        }

        private async Task WriteTemperatureChannelTypeAsync(object parameter)
        {
            var channel = parameter as TemperatureChannelViewModel;
            // A pending operation on this channel returns quietly, and a missing connection or
            // missing type shows an error instead.
            if (channel == null || !channel.SupportsTemperatureChannelType || channel.IsTemperatureChannelTypePending) { return; }
            if (!IsConnected || _device == null)
            {
                ShowError(LocalizationService.Text("TemperatureCorrectionRequiresData"));
                return;
            }
            if (channel.TemperatureChannelType == null)
            {
                ShowError(LocalizationService.Text("TemperatureChannelTypeRequired"));
                return;
            }
            channel.IsTemperatureChannelTypePending = true;
            try
            {
                // The device returns the type actually in effect. That returned value, not the
                // requested one, decides the selection.
                ushort actual = await _device.WriteTemperatureChannelTypeAsync(channel.Index, channel.Family, channel.TemperatureChannelType.Value, SessionToken);
                SelectTemperatureChannelType(channel, actual);
                ShowInfo(string.Format(LocalizationService.Text("TemperatureChannelTypeSavedFormat"), channel.Code));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                ErrorCount++;
                ShowError(string.Format(LocalizationService.Text("TemperatureChannelTypeWriteFailedFormat"), FriendlyError(ex)));
            }
            finally
            {
                channel.IsTemperatureChannelTypePending = false;
                RelayCommand.Refresh();
            }
        }

        /// <summary>
        /// Writes the source channel's type to every channel in one device call.
        /// </summary>
        private async Task CopyTemperatureChannelTypeAsync(object parameter)
        {
            var source = parameter as TemperatureChannelViewModel;
            // Returns quietly when a copy is already running or the source has no type to copy.
            if (source == null || !source.SupportsTemperatureChannelType || source.TemperatureChannelType == null || _temperatureChannelTypeCopying) { return; }
            if (!IsConnected || _device == null)
            {
                ShowError(LocalizationService.Text("TemperatureCorrectionRequiresData"));
                return;
            }
            // The global flag and every channel's pending flag are set, then commands are
            // refreshed before the await. This disables the toggle and channel-type commands on
            // all channels during the copy.
            _temperatureChannelTypeCopying = true;
            foreach (var channel in TemperatureChannels) { channel.IsTemperatureChannelTypePending = true; }
            RelayCommand.Refresh();
            try
            {
                // The returned array is read by channel index, so it needs at least one entry per
                // channel.
                ushort[] actual = await _device.WriteTemperatureChannelTypeToAllAsync(TemperatureChannels.Count, source.Family, source.TemperatureChannelType.Value, SessionToken);
                for (int index = 0; index < TemperatureChannels.Count; index++)
                {
                    // Each channel's selection is set from the value the device reports for that
                    // channel, which may differ from the source type.
                    SelectTemperatureChannelType(TemperatureChannels[index], actual[index]);
                }
                ShowInfo(LocalizationService.Text("TemperatureChannelTypeCopied"));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                ErrorCount++;
                ShowError(string.Format(LocalizationService.Text("TemperatureChannelTypeCopyFailedFormat"), FriendlyError(ex)));
            }
            finally
            {
                // All pending flags and the copy flag are cleared whether the copy succeeded,
                // failed or was cancelled, and the commands are refreshed again.
                foreach (var channel in TemperatureChannels) { channel.IsTemperatureChannelTypePending = false; }
                _temperatureChannelTypeCopying = false;
                RelayCommand.Refresh();
            }
        }

        private static void SelectTemperatureChannelType(TemperatureChannelViewModel channel, ushort value)
        {
            // Matches the device value against this channel's options. With no match the selection
            // becomes null, which disables Copy and makes Write ask for a type.
            foreach (var item in channel.TemperatureChannelTypeOptions)
            {
                if (item.Value == value)
                {
                    channel.TemperatureChannelType = item;
                    return;
                }
            }
            channel.TemperatureChannelType = null;
        }
    }
}
