/*
 * Exposes the power-meter monitoring part of the main view model to the WPF view: the collections,
 * the settings bound to the UI, the derived display text and the commands. InitializePower builds
 * every collection, seeds two circuits, fills the measurement options, builds the series and wires
 * each command. The commands' can-execute lambdas read CanRead, HasPowerMonitoring, PowerRunning
 * and the record's segment count, and the PowerRunning setter calls RelayCommand.Refresh so the
 * buttons re-evaluate. The polling interval is stored in milliseconds, but it is shown and parsed
 * in the selected unit, so both the value and the unit setter raise change notifications for the
 * derived texts.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels
{
    public sealed partial class MainViewModel
    {
        /// <summary>
        /// These collections are assigned in InitializePower through auto-property setters that
        /// raise no PropertyChanged, so a binding that reads them before that call sees null.
        /// </summary>
        public ObservableCollection<PowerCircuitViewModel> PowerCircuits { get; private set; }
        public ObservableCollection<PowerFrequencyViewModel> PowerFrequencies { get; private set; }
        public ObservableCollection<PowerSample> PowerSamples { get; private set; }
        public ObservableCollection<PowerSeriesViewModel> PowerSeries { get; private set; }
        public ObservableCollection<OptionItem<PowerMeasurementKind>> PowerMeasurements { get; private set; }
        /// <summary>
        /// Each command is created in InitializePower, and most of them capture a can-execute
        /// lambda evaluated on RelayCommand.Refresh.
        /// </summary>
        public ICommand StartPowerCommand { get; private set; }
        public ICommand PausePowerCommand { get; private set; }
        public ICommand ClearPowerCommand { get; private set; }
        public ICommand ClearPowerEnergyCommand { get; private set; }
        public ICommand ExportPowerCommand { get; private set; }
        public ICommand OpenPowerRecordDirectoryCommand { get; private set; }
        public ICommand SelectAllPowerSeriesCommand { get; private set; }
        public ICommand ClearPowerSeriesSelectionCommand { get; private set; }
        public ICommand PowerZoomInCommand { get; private set; }
        public ICommand PowerZoomOutCommand { get; private set; }
        public ICommand CapturePowerChartCommand { get; private set; }
        public ICommand PowerFullscreenCommand { get; private set; }

        public bool PowerRunning
        {
            get { return _powerRunning; }
            // Refresh runs only when SetProperty returns true, so Start (needs !PowerRunning) and
            // Pause (needs PowerRunning) flip enablement together.
            private set { if (SetProperty(ref _powerRunning, value)) RelayCommand.Refresh(); }
        }
        public int PowerPollingIntervalMs
        {
            get { return _powerPollingIntervalMs; }
            set
            {
                // Values outside 100 ms to 86,400,000 ms (24 hours) are ignored and the old
                // interval stays; both texts are derived from this value, so both are re-raised.
                if (value >= 100 && value <= 86400000 && SetProperty(ref _powerPollingIntervalMs, value))
                {
                    OnPropertyChanged(nameof(PowerPollingIntervalValueText));
                    OnPropertyChanged(nameof(PowerRecordIntervalText));
                }
            }
        }
        public OptionItem<int> PowerPollingIntervalUnit
        {
            get { return _powerPollingIntervalUnit; }
            set
            {
                // A null unit is rejected. The same millisecond value reads differently per unit,
                // so the texts are re-raised.
                if (value != null && SetProperty(ref _powerPollingIntervalUnit, value))
                {
                    OnPropertyChanged(nameof(PowerPollingIntervalValueText));
                    OnPropertyChanged(nameof(PowerRecordIntervalText));
                }
            }
        }
        public string PowerPollingIntervalValueText
        {
            get { return FormatPollingIntervalValue(PowerPollingIntervalMs, PowerPollingIntervalUnit); }
            set
            {
                int parsed;
                // On a parse failure, or a parsed value the interval setter rejects as out of
                // range, the stored interval is unchanged, and raising the notification makes the
                // bound text box revert to the formatted current value.
                if (TryParsePollingInterval(value, PowerPollingIntervalUnit, out parsed)) PowerPollingIntervalMs = parsed;
                OnPropertyChanged(nameof(PowerPollingIntervalValueText));
            }
        }
        public int PowerWindowSeconds
        {
            get { return _powerWindowSeconds; }
            // Clamped to 10–3600 seconds; for example 5 is stored as 10 and 5000 as 3600.
            set { SetProperty(ref _powerWindowSeconds, Math.Max(10, Math.Min(3600, value))); }
        }
        public OptionItem<int> PowerRecordDuration
        {
            get { return _powerRecordDuration; }
            // Unlike the unit and measurement setters, this setter has no null check.
            set { SetProperty(ref _powerRecordDuration, value); }
        }
        public OptionItem<PowerMeasurementKind> SelectedPowerMeasurement
        {
            get { return _selectedPowerMeasurement; }
            // A new measurement kind rebuilds the series and updates the unit label.
            set { if (value != null && SetProperty(ref _selectedPowerMeasurement, value)) { BuildPowerSeries(); OnPropertyChanged(nameof(PowerMeasurementUnit)); } }
        }
        public int PowerSelectedSeriesCount
        {
            // Counted afresh on every read by scanning PowerSeries; nothing is cached.
            get { int count = 0; foreach (PowerSeriesViewModel series in PowerSeries) if (series.IsSelected) count++; return count; }
        }
        public string PowerRecognitionText
        {
            get
            {
                // No capabilities yet, or a device without power monitoring, gives the
                // not-recognized text.
                if (_capabilities == null || !_capabilities.HasPowerMonitoring) return LocalizationService.Text("PowerNotRecognized");
                string mode = _capabilities.PowerMeterMode == PowerMeterMode.ThreePhase ? LocalizationService.Text("PowerThreePhase") : LocalizationService.Text("PowerSinglePhase");
                // The circuit count fills format slot {0} and the phase-mode text fills slot {1}.
                return string.Format(LocalizationService.Text("PowerRecognitionFormat"), _capabilities.PowerCircuitCount, mode);
            }
        }
        public string PowerMeasurementUnit
        {
            get
            {
                // With no selection the unit falls back to that of Voltage, "V".
                switch (SelectedPowerMeasurement == null ? PowerMeasurementKind.Voltage : SelectedPowerMeasurement.Value)
                {
                    case PowerMeasurementKind.Voltage: return "V";
                    case PowerMeasurementKind.Current: return "A";
                    case PowerMeasurementKind.ActivePower: return "W";
                    case PowerMeasurementKind.ReactivePower: return "var";
                    case PowerMeasurementKind.ApparentPower: return "VA";
                    // Power factor is dimensionless, so it shows no unit.
                    case PowerMeasurementKind.PowerFactor: return string.Empty;
                    // All three energy kinds share the "kWh" label.
                    case PowerMeasurementKind.Energy:
                    case PowerMeasurementKind.ReactiveEnergy:
                    case PowerMeasurementKind.ApparentEnergy: return "kWh";
                    case PowerMeasurementKind.Frequency: return "Hz";
                    default: return string.Empty;
                }
            }
        }
        public string PowerRecordFile { get { return _powerRecordFile; } private set { SetProperty(ref _powerRecordFile, value); } }
        public string PowerRecordDirectory { get { return _powerRecordDirectory; } private set { SetProperty(ref _powerRecordDirectory, value); } }
        public string PowerRecordElapsed { get { return _powerRecordElapsed; } private set { SetProperty(ref _powerRecordElapsed, value); } }
        public string PowerExportProgress { get { return _powerExportProgress; } private set { SetProperty(ref _powerExportProgress, value); } }
        public string PowerDiskSpace { get { return _powerDiskSpace; } private set { SetProperty(ref _powerDiskSpace, value); } }
        /// <summary>
        /// Has no backing field; it is recomputed on each read and notified by the interval and
        /// unit setters.
        /// </summary>
        public string PowerRecordIntervalText { get { return FormatPollingIntervalText(PowerPollingIntervalMs, PowerPollingIntervalUnit); } }

        private void InitializePower()
        {
            PowerCircuits = new ObservableCollection<PowerCircuitViewModel>();
            PowerFrequencies = new ObservableCollection<PowerFrequencyViewModel>();
            PowerSamples = new ObservableCollection<PowerSample>();
            PowerSeries = new ObservableCollection<PowerSeriesViewModel>();
            PowerMeasurements = new ObservableCollection<OptionItem<PowerMeasurementKind>>();
            // Two circuit view models with indices 0 and 1 are created before any device
            // capabilities are read.
            for (int i = 0; i < 2; i++)
                PowerCircuits.Add(new PowerCircuitViewModel(i, true));
            // The measurement options are filled, with Voltage passed in, before the series are
            // built from the selection.
            RefreshPowerMeasurementOptions(PowerMeasurementKind.Voltage);
            BuildPowerSeries();
            // Start is enabled only when the device can be read, supports power monitoring and no
            // acquisition is running.
            StartPowerCommand = new RelayCommand(StartPowerAcquisition, () => CanRead && HasPowerMonitoring && !PowerRunning);
            ClearPowerEnergyCommand = new AsyncRelayCommand(async () =>
            {
                // The conditions are checked again inside the body, because the command can run
                // after the state has changed.
                if (!CanRead || !HasPowerMonitoring) return;
                // Any dialog result other than OK aborts before the device is contacted.
                if (MessageBox.Show(LocalizationService.Text("PowerResetConfirm"), LocalizationService.Text("PowerReset"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                try
                {
                    // The device answers with an array of flags. If any flag is true the pending
                    // message is shown, otherwise the done message, so an empty array also reports
                    // done.
                    bool[] results = await _device.ClearPowerEnergyAsync(SessionToken);
                    // A cancelled call is silent, while other failures append FriendlyError's text
                    // to the failure message.
                    ShowInfo(LocalizationService.Text(results.Any(x => x) ? "PowerResetPending" : "PowerResetDone"));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { ShowError(LocalizationService.Text("PowerResetFailed") + FriendlyError(ex)); }
            }, () => CanRead && HasPowerMonitoring);
            PausePowerCommand = new RelayCommand(PausePowerAcquisition, () => PowerRunning);
            // Only the in-memory chart samples are cleared; the recording and the series are left
            // untouched.
            ClearPowerCommand = new RelayCommand(() => { PowerSamples.Clear(); ShowInfo(LocalizationService.Text("PowerCurveCleared")); });
            // Export is enabled only once the power record holds at least one segment.
            ExportPowerCommand = new AsyncRelayCommand(ExportPowerAsync, () => _powerRecord.Segments.Length > 0);
            OpenPowerRecordDirectoryCommand = new RelayCommand(OpenPowerRecordDirectory);
            SelectAllPowerSeriesCommand = new RelayCommand(() => SetAllPowerSeries(true));
            ClearPowerSeriesSelectionCommand = new RelayCommand(() => SetAllPowerSeries(false));
            // Zoom in halves the window with a floor of 10 s, for example 15 → 7 → 10. Zoom out
            // doubles it with a cap of 3600 s, for example 2400 → 4800 → 3600. The setter clamps
            // to the same range.
            PowerZoomInCommand = new RelayCommand(() => PowerWindowSeconds = Math.Max(10, PowerWindowSeconds / 2));
            PowerZoomOutCommand = new RelayCommand(() => PowerWindowSeconds = Math.Min(3600, PowerWindowSeconds * 2));
            // The command parameter is passed straight to SaveChartScreenshot together with the
            // "PowerChartFilePrefix" key.
            CapturePowerChartCommand = new RelayCommand(p => SaveChartScreenshot(p, "PowerChartFilePrefix"));
            PowerFullscreenCommand = new RelayCommand(() => MainWindow.ShowPowerChartFullscreen(this));
        }
    }
}
