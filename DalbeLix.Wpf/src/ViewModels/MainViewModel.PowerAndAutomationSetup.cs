/*
 * Holds the power-monitoring and automation-setup parts of the main view model. BuildPowerCircuits
 * sizes the circuit and frequency rows from the device capabilities, then rebuilds the measurement
 * options and chart series. StartPowerAcquisition opens a recording and runs a polling loop on the
 * thread pool. That loop reads samples, appends them to the recorder and posts display updates to
 * the UI context. Stopping cancels the loop's token, stops the recorder and can export the
 * recording to a workbook in the background. InitializeAutomation creates 50 rule slots with a
 * filtered view, their commands and a one-second clock timer; localization refresh and preference
 * loading later update those same slots in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using DalbeLix.Core.Models;
using DalbeLix.Core.Services;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;

namespace DalbeLix.Wpf.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Builds the measurement list for the current meter mode. Single-phase mode drops
    /// reactive and apparent power and energy.
    /// </summary>
    private void RefreshPowerMeasurementOptions(PowerMeasurementKind selected)
    {
        // The list is rebuilt from scratch, so the selection has to be re-resolved against the new
        // option objects at the end.
        PowerMeasurements.Clear();
        PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text("PowerVoltage"), PowerMeasurementKind.Voltage));
        PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text("PowerCurrent"), PowerMeasurementKind.Current));
        PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text("PowerActivePower"), PowerMeasurementKind.ActivePower));
        // With null capabilities this comparison is true, so the full list is shown. Null or
        // three-phase gives 10 options; single-phase gives 6 (voltage, current, active power,
        // power factor, energy, frequency).
        if (_capabilities?.PowerMeterMode != PowerMeterMode.SinglePhase)
        {
            PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text("PowerReactivePower"), PowerMeasurementKind.ReactivePower));
            PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text("PowerApparentPower"), PowerMeasurementKind.ApparentPower));
        }
        PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text("PowerFactor"), PowerMeasurementKind.PowerFactor));
        bool microGrid = _capabilities?.PowerMeterMode == PowerMeterMode.SinglePhase;
        // Energy is labelled plain "energy" in single-phase mode and "active energy"
        // otherwise.
        PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text(microGrid ? "PowerEnergy" : "PowerActiveEnergy"), PowerMeasurementKind.Energy));
        if (_capabilities?.PowerMeterMode != PowerMeterMode.SinglePhase)
        {
            PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text("PowerReactiveEnergy"), PowerMeasurementKind.ReactiveEnergy));
            PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text("PowerApparentEnergy"), PowerMeasurementKind.ApparentEnergy));
        }
        PowerMeasurements.Add(new OptionItem<PowerMeasurementKind>(LocalizationService.Text("PowerFrequency"), PowerMeasurementKind.Frequency));
        // Falls back to the first option, Voltage, when the requested kind is not in the new list.
        // For example, ReactivePower selected before switching to a single-phase meter ends up as
        // Voltage.
        OptionItem<PowerMeasurementKind> choice = PowerMeasurements[0];
        foreach (OptionItem<PowerMeasurementKind> item in PowerMeasurements) if (item.Value == selected) { choice = item; break; }
        // Assigns the backing field and raises the notification itself rather than going through
        // the property setter.
        _selectedPowerMeasurement = choice;
        OnPropertyChanged(nameof(SelectedPowerMeasurement));
    }

    private void BuildPowerCircuits(DeviceCapabilities capabilities)
    {
        // Stops without finalizing, so rebuilding for a new device never exports the previous
        // recording.
        StopPowerAcquisition(false);
        PowerCircuits.Clear();
        PowerFrequencies.Clear();
        PowerSamples.Clear();
        bool has = capabilities?.HasPowerMonitoring ?? false;
        // A device without power monitoring is laid out like a three-phase one, and gets two
        // placeholder circuits from the next line.
        bool ordinary = !has || capabilities!.PowerMeterMode == PowerMeterMode.ThreePhase;
        int count = has ? capabilities!.PowerCircuitCount : 2;
        for (int i = 0; i < count; i++) PowerCircuits.Add(new PowerCircuitViewModel(i, ordinary));
        // Only non-three-phase meters get frequency rows: one row when there are three circuits,
        // otherwise two, numbered from 1.
        if (!ordinary)
            for (int i = 0; i < (count == 3 ? 1 : 2); i++) PowerFrequencies.Add(new PowerFrequencyViewModel(i + 1));
        // Must come before BuildPowerSeries, which reads SelectedPowerMeasurement to decide the
        // series layout.
        RefreshPowerMeasurementOptions(PowerMeasurementKind.Voltage);
        BuildPowerSeries();
        OnPropertyChanged(nameof(HasPowerMonitoring));
        OnPropertyChanged(nameof(PowerRecognitionText));
        RelayCommand.Refresh();
    }

    private void BuildPowerSeries()
    {
        // A missing selection falls back to Voltage, matching the default used when circuits are
        // rebuilt.
        PowerMeasurementKind measurement = SelectedPowerMeasurement?.Value ?? PowerMeasurementKind.Voltage;
        PowerSeries.Clear();
        string[] colors = ["#0A6FF0", "#0BB45B", "#F59E0B", "#EF4444", "#8B5CF6", "#14B8A6", "#64748B", "#2563EB"];
        bool multi = measurement is PowerMeasurementKind.Voltage or PowerMeasurementKind.Current;
        bool ordinary = _capabilities?.HasPowerMonitoring != true || _capabilities.PowerMeterMode == PowerMeterMode.ThreePhase;
        // Frequency on a non-three-phase meter gets one series per frequency row instead of one
        // per circuit.
        bool independent = !ordinary && measurement == PowerMeasurementKind.Frequency;
        int rows = independent ? PowerFrequencies.Count : PowerCircuits.Count;
        for (int c = 0; c < rows; c++)
        {
            // Voltage and current on a three-phase layout get one series per phase. Two circuits
            // give 6 series, and circuit 1 phase 2 takes colour index 1*3+2 = 5. On other layouts
            // voltage and current still get phase index 0, while every other measurement gets -1.
            int phases = multi && ordinary ? 3 : 1;
            for (int p = 0; p < phases; p++)
                PowerSeries.Add(new PowerSeriesViewModel(c, multi ? p : -1, measurement, colors[(c * 3 + p) % colors.Length]) { IsIndependentFrequency = independent });
        }
        // Handlers go onto the freshly created series objects, so any property change on a series
        // re-raises the selected-count notification.
        foreach (PowerSeriesViewModel item in PowerSeries) item.PropertyChanged += delegate { OnPropertyChanged(nameof(PowerSelectedSeriesCount)); };
        OnPropertyChanged(nameof(PowerSelectedSeriesCount));
    }

    private void SetAllPowerSeries(bool selected)
    {
        foreach (PowerSeriesViewModel item in PowerSeries) item.IsSelected = selected;
        OnPropertyChanged(nameof(PowerSelectedSeriesCount));
    }

    private void StartPowerAcquisition()
    {
        // Returns silently when disconnected, without a device, without power monitoring, or
        // already running, so a second loop is never started.
        if (!IsConnected || _device == null || !HasPowerMonitoring || PowerRunning) return;
        PowerSamples.Clear();
        // Only recorder setup is inside this try. If creating the file fails, the error is shown
        // but live acquisition still starts without recording.
        try
        {
            _powerRecord.Start(SerialNumber, SelectedRecordDuration(PowerRecordDuration), _capabilities!.PowerMeterMode, _capabilities.PowerCircuitCount);
            PowerRecordFile = Path.GetFileName(_powerRecord.CurrentFile);
            PowerRecordDirectory = _powerRecord.DirectoryPath;
            PowerRecordElapsed = "00:00:00";
            PowerExportProgress = LocalizationService.Text("PowerAutoRecording");
            PowerDiskSpace = GetDiskFreeText(_powerRecord.DirectoryPath);
        }
        catch (Exception ex) { PowerExportProgress = LocalizationService.Text("PowerRecordError"); ShowError(string.Format(LocalizationService.Text("PowerRecordCreateFailedFormat"), ex.Message)); }
        // Linking to the session token means ending the session also ends this loop; without a
        // session the source stands alone.
        _powerCts = _sessionCts is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(_sessionCts.Token);
        PowerRunning = true;
        // The token is captured here because StopPowerAcquisition disposes and clears _powerCts
        // while the loop may still be running.
        CancellationToken token = _powerCts.Token;
        _powerTask = Task.Run(() => PowerAcquisitionLoopAsync(token));
    }

    private void PausePowerAcquisition() { StopPowerAcquisition(true); ShowInfo(LocalizationService.Text("PowerPaused")); }
    private void StopPowerAcquisition() => StopPowerAcquisition(true);
    private void StopPowerAcquisition(bool finalize)
    {
        // Captured before PowerRunning is cleared so the finalize decision sees the state from
        // before this call.
        bool wasRecording = PowerRunning || _powerRecord.IsRecording;
        // Setting the field to null makes a repeated stop skip cancellation instead of touching a
        // disposed source.
        if (_powerCts is not null) { _powerCts.Cancel(); _powerCts.Dispose(); _powerCts = null; }
        PowerRunning = false;
        _powerRecord.Stop();
        PowerRecordElapsed = FormatRecordElapsed(_powerRecord.Elapsed);
        // Exports only when finalizing was requested, something was running or recording, and the
        // recorder holds at least one segment. The unfinalized stops used on rebuild and dispose
        // never write a workbook.
        if (finalize && wasRecording && _powerRecord.Segments.Length > 0)
        {
            string target = Path.Combine(_powerRecord.DirectoryPath, "电参数_" + SafeFilePart(SerialNumber) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            // The async void method returns at its first await, so this stop completes while the
            // export carries on and reports through PowerExportProgress.
            FinalizePowerRecordAsync(target);
        }
        RelayCommand.Refresh();
    }

    private async Task PowerAcquisitionLoopAsync(CancellationToken token)
    {
        // Counts consecutive read errors only; any successful read resets it to zero.
        int failures = 0;
        bool limitReached = false;
        while (!token.IsCancellationRequested)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                PowerSample sample = await _device!.ReadPowerSampleAsync(_capabilities!.PowerMeterMode, _capabilities.PowerCircuitCount, token).ConfigureAwait(false);
                // After the recorder stops, samples are still read and displayed but no longer
                // appended.
                if (_powerRecord.IsRecording) _powerRecord.Append(sample);
                // A recorder that has segments but is no longer recording is treated as having hit
                // its limit. The loop then posts this last sample and exits.
                if (_powerRecord.Segments.Length > 0 && !_powerRecord.IsRecording) limitReached = true;
                failures = 0;
                stopwatch.Stop();
                // Posts to the UI context because the loop runs on the thread pool. The closure
                // captures this sample and stopwatch, both local to the iteration.
                _ui.Post(_ =>
                {
                    // Bounded by both counts, so a sample with more or fewer entries than the
                    // display rows never indexes out of range.
                    for (int i = 0; i < PowerCircuits.Count && i < sample.Circuits.Length; i++) PowerCircuits[i].Apply(sample.Circuits[i]);
                    for (int i = 0; i < PowerFrequencies.Count && i < sample.Frequencies.Length; i++) PowerFrequencies[i].Apply(sample.Frequencies[i]);
                    AddPowerSample(sample);
                    ResponseMs = (int)stopwatch.ElapsedMilliseconds;
                    PowerRecordElapsed = FormatRecordElapsed(_powerRecord.Elapsed);
                    PowerRecordFile = string.IsNullOrEmpty(_powerRecord.CurrentFile) ? "—" : Path.GetFileName(_powerRecord.CurrentFile);
                    PowerDiskSpace = GetDiskFreeText(_powerRecord.DirectoryPath);
                }, null);
                // The break comes after the post so the final sample still reaches the display.
                if (limitReached) break;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // A failed read marks every displayed value stale, counts one error and shows the
                // message.
                failures++;
                _ui.Post(_ =>
                {
                    foreach (PowerCircuitViewModel item in PowerCircuits) item.MarkStale();
                    foreach (PowerFrequencyViewModel item in PowerFrequencies) item.MarkStale();
                    ErrorCount++;
                    ShowError(LocalizationService.Text("PowerReadFailed") + FriendlyError(ex));
                }, null);
                // The third consecutive failure disconnects and ends the loop. For example, fail,
                // fail, success, fail leaves the count at 1.
                if (failures >= 3) { _ui.Post(_ => DisconnectBecauseOfFailure(), null); break; }
            }
            // Waits at least 100 ms after both successes and failures; an interval setting of 50
            // becomes 100. Cancelling during the wait exits at once.
            try { await Task.Delay(Math.Max(100, PowerPollingIntervalMs), token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        // Runs once on the UI context after the loop exits for any reason.
        _ui.Post(_ =>
        {
            // When the recorder hit its limit, this finalizes and exports on the UI thread.
            // Whoever cancelled the loop has already handled stopping, and a newer session may
            // be running by now, so a cancelled loop changes nothing here.
            if (token.IsCancellationRequested) return;
            // Reaching the limit finalizes and exports. Other exits, such as three failures, only
            // clear the running flag and write no workbook.
            if (limitReached) { PowerExportProgress = LocalizationService.Text("PowerRecordCompleted"); StopPowerAcquisition(true); }
            else PowerRunning = false;
        }, null);
    }

    private void AddPowerSample(PowerSample sample)
    {
        PowerSamples.Add(sample);
        // Keeps roughly one hour of samples and never fewer than 600. A 1000 ms interval gives
        // 3600; a 10000 ms interval gives 360, raised to 600.
        int max = Math.Max(600, 3_600_000 / Math.Max(100, PowerPollingIntervalMs));
        // Trims in batches of up to 100 once the count passes max + 100. With max 3600, reaching
        // 3701 removes 100 and leaves 3601, so trimming does not run on every sample.
        if (PowerSamples.Count > max + 100)
            for (int i = 0; i < 100 && PowerSamples.Count > max; i++) PowerSamples.RemoveAt(0);
    }

    private async void FinalizePowerRecordAsync(string target)
    {
        // Exceptions are caught here because an async void method cannot report them to a caller.
        // A default cancellation token is passed, so this export cannot be cancelled.
        try { PowerExportProgress = LocalizationService.Text("PowerGeneratingExcel"); await _powerRecord.ExportAsync(target, SerialNumber, Model, default); PowerExportProgress = string.Format(LocalizationService.Text("PowerSavedFormat"), Path.GetFileName(target)); }
        catch (Exception ex) { PowerExportProgress = LocalizationService.Text("PowerExcelFailed"); ShowError(string.Format(LocalizationService.Text("PowerExportFailedFormat"), ex.Message)); }
        finally { RelayCommand.Refresh(); }
    }

    private async Task ExportPowerAsync()
    {
        // Falls back to the default root when no recording directory exists yet, and creates it so
        // the dialog can open there.
        string directory = Directory.Exists(PowerRecordDirectory) ? PowerRecordDirectory : PowerRecordService.DefaultRootDirectory;
        Directory.CreateDirectory(directory);
        var dialog = new SaveFileDialog
        {
            Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
            InitialDirectory = directory,
            FileName = "电参数_" + SafeFilePart(SerialNumber) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx"
        };
        // A cancelled dialog returns without touching the progress text.
        if (dialog.ShowDialog() != true) return;
        // Exports whatever the recorder currently holds to the chosen path, using the same
        // exporter as automatic finalization.
        try { PowerExportProgress = LocalizationService.Text("PowerExportingExcel"); await _powerRecord.ExportAsync(dialog.FileName, SerialNumber, Model, default); PowerExportProgress = LocalizationService.Text("PowerExportCompleted"); ShowInfo(string.Format(LocalizationService.Text("PowerDataExportedFormat"), dialog.FileName)); }
        catch (Exception ex) { PowerExportProgress = LocalizationService.Text("PowerExportFailed"); ShowError(string.Format(LocalizationService.Text("PowerExportFailedFormat"), ex.Message)); }
    }

    private void OpenPowerRecordDirectory(object? parameter)
    {
        try
        {
            // Same fallback as the export dialog. The chosen directory is stored back so later
            // exports start there.
            string directory = Directory.Exists(PowerRecordDirectory) ? PowerRecordDirectory : PowerRecordService.DefaultRootDirectory;
            Directory.CreateDirectory(directory);
            PowerRecordDirectory = directory;
            // The path is quoted so directories with spaces open correctly. Dispose only releases
            // the process handle.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { ShowError(string.Format(LocalizationService.Text("PowerDirectoryOpenFailedFormat"), ex.Message)); }
    }

    private void RefreshPowerLocalizedText()
    {
        // Keeps the user's measurement across a language change; RefreshPowerMeasurementOptions
        // falls back to the first option if it is gone.
        PowerMeasurementKind selected = SelectedPowerMeasurement?.Value ?? PowerMeasurementKind.Voltage;
        RefreshPowerMeasurementOptions(selected);
        foreach (PowerCircuitViewModel item in PowerCircuits) item.UpdateText();
        foreach (PowerFrequencyViewModel item in PowerFrequencies) item.UpdateText();
        // New series objects replace the old ones, so per-series state held on them is not carried
        // over.
        BuildPowerSeries();
        OnPropertyChanged(nameof(PowerRecognitionText));
    }

    private void DisposePower()
    {
        // Stops without exporting before the recorder is disposed.
        StopPowerAcquisition(false);
        _powerRecord.Dispose();
    }

    /// <summary>
    /// These members stay null until InitializeAutomation assigns them.
    /// </summary>
    public ObservableCollection<AutomationRuleViewModel> AutomationRules { get; private set; } = null!;
    public ObservableCollection<OptionItem<AutomationAction>> AutomationActions { get; private set; } = null!;
    public ObservableCollection<AutomationOperationRecord> AutomationOperations { get; private set; } = null!;
    public ICollectionView AutomationRuleView { get; private set; } = null!;
    public ICommand ReadAutomationRulesCommand { get; private set; } = null!;
    public ICommand ImportAutomationCommand { get; private set; } = null!;
    public ICommand ExportAutomationCommand { get; private set; } = null!;
    public ICommand WriteAutomationRulesCommand { get; private set; } = null!;
    public ICommand ValidateAutomationRuleCommand { get; private set; } = null!;
    public ICommand SaveAutomationRuleCommand { get; private set; } = null!;
    public ICommand NewAutomationRuleCommand { get; private set; } = null!;
    public ICommand CopyAutomationRuleCommand { get; private set; } = null!;
    public ICommand DeleteAutomationRuleCommand { get; private set; } = null!;
    public ICommand ReadDeviceClockCommand { get; private set; } = null!;
    public ICommand SyncComputerClockCommand { get; private set; } = null!;
    public ICommand WriteManualClockCommand { get; private set; } = null!;
    public ICommand ReadDeviceLocationCommand { get; private set; } = null!;
    public ICommand WriteDeviceLocationCommand { get; private set; } = null!;

    /// <summary>
    /// Several automation commands depend on AutomationPage &lt; 2, so a page change re-evaluates
    /// them and may trigger an automatic read.
    /// </summary>
    public int AutomationPage { get => _automationPage; set { if (SetProperty(ref _automationPage, value)) { RelayCommand.Refresh(); TryAutoReadAutomation(); } } }
    public AutomationRuleViewModel? SelectedAutomationRule { get => _selectedAutomationRule; set { if (SetProperty(ref _selectedAutomationRule, value)) RelayCommand.Refresh(); } }
    /// <summary>
    /// The null-conditional call allows the search text to change before the view exists; Refresh
    /// re-applies AutomationRuleFilter.
    /// </summary>
    public string AutomationSearchText { get => _automationSearchText; set { if (!SetProperty(ref _automationSearchText, value)) return; AutomationRuleView?.Refresh(); } }
    public string DeviceClockText { get => _deviceClockText; private set => SetProperty(ref _deviceClockText, value); }
    /// <summary>
    /// Computed on every read; the timer set up in InitializeAutomation raises its change each
    /// second.
    /// </summary>
    public string ComputerClockText => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    public string SunTimeText { get => _sunTimeText; private set => SetProperty(ref _sunTimeText, value); }
    public DateTime ManualAutomationDate { get => _manualAutomationDate; set => SetProperty(ref _manualAutomationDate, value); }
    public string ManualAutomationTimeText { get => _manualAutomationTimeText; set => SetProperty(ref _manualAutomationTimeText, value); }
    public string LongitudeText { get => _longitudeText; set => SetProperty(ref _longitudeText, value); }
    public string LatitudeText { get => _latitudeText; set => SetProperty(ref _latitudeText, value); }
    public string TimeCalibrationResult { get => _timeCalibrationResult; private set => SetProperty(ref _timeCalibrationResult, value); }

    private void InitializeAutomation()
    {
        // The action options are created before the rules because every rule is handed this same
        // shared collection.
        AutomationActions = new ObservableCollection<OptionItem<AutomationAction>>();
        RefreshAutomationLocalizedOptions();
        AutomationRules = new ObservableCollection<AutomationRuleViewModel>();
        // A fixed set of 50 slots with indexes 0 to 49. Later loads and resets update these
        // objects in place rather than replacing them.
        for (int i = 0; i < 50; i++) AutomationRules.Add(new AutomationRuleViewModel(i, AutomationActions));
        AutomationRuleView = CollectionViewSource.GetDefaultView(AutomationRules);
        AutomationRuleView.Filter = AutomationRuleFilter;
        SelectedAutomationRule = AutomationRules[0];
        AutomationOperations = new ObservableCollection<AutomationOperationRecord>();
        InitializeEventRules();
        // Reading, importing, exporting and writing apply only to pages 0 and 1, and are blocked
        // while an event operation runs.
        ReadAutomationRulesCommand = new AsyncRelayCommand(ReadCurrentAutomationAsync, () => CanRead && AutomationPage < 2 && !_eventOperationRunning);
        ImportAutomationCommand = new AsyncRelayCommand(ImportCurrentAutomationAsync, () => AutomationPage < 2 && !_eventOperationRunning);
        ExportAutomationCommand = new AsyncRelayCommand(ExportCurrentAutomationAsync, () => AutomationPage < 2 && !_eventOperationRunning);
        WriteAutomationRulesCommand = new AsyncRelayCommand(WriteCurrentAutomationAsync, () => CanRead && AutomationPage < 2 && !_eventOperationRunning);
        ValidateAutomationRuleCommand = new RelayCommand(ValidateSelectedAutomationRule, () => SelectedAutomationRule is not null);
        SaveAutomationRuleCommand = new RelayCommand(SaveSelectedAutomationRule, () => SelectedAutomationRule is not null);
        NewAutomationRuleCommand = new RelayCommand(NewAutomationRule);
        // Copying is disabled on the last slot, index 49.
        CopyAutomationRuleCommand = new RelayCommand(CopyAutomationRule, () => SelectedAutomationRule is not null && SelectedAutomationRule.Index < AutomationRules.Count - 1);
        DeleteAutomationRuleCommand = new RelayCommand(DeleteAutomationRule, () => SelectedAutomationRule is not null);
        ReadDeviceClockCommand = new AsyncRelayCommand(ReadDeviceClockAsync, () => CanRead);
        SyncComputerClockCommand = new AsyncRelayCommand(SyncComputerClockAsync, () => CanRead);
        WriteManualClockCommand = new AsyncRelayCommand(WriteManualClockAsync, () => CanRead);
        ReadDeviceLocationCommand = new AsyncRelayCommand(ReadDeviceLocationAsync, () => CanRead);
        WriteDeviceLocationCommand = new AsyncRelayCommand(WriteDeviceLocationAsync, () => CanRead);
        // A DispatcherTimer ticks on the UI thread, so raising the change here needs no
        // marshalling.
        _automationClockTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _automationClockTimer.Tick += delegate { OnPropertyChanged(nameof(ComputerClockText)); };
        _automationClockTimer.Start();
    }

    private void RefreshAutomationLocalizedOptions()
    {
        RefreshEventOptions();
        // Each rule's chosen action is saved by index before the options are cleared, because
        // rules point at option objects that are about to be replaced. Rules without an action
        // default to Open.
        var selectedValues = new Dictionary<int, AutomationAction>();
        if (AutomationRules is not null) foreach (AutomationRuleViewModel rule in AutomationRules) selectedValues[rule.Index] = rule.Action?.Value ?? AutomationAction.Open;
        // During InitializeAutomation the rules collection is still null, so only the option list
        // is built then.
        if (AutomationActions is null) AutomationActions = new ObservableCollection<OptionItem<AutomationAction>>();
        AutomationActions.Clear();
        AutomationActions.Add(new OptionItem<AutomationAction>(LocalizationService.Text("AutomationActionOpen"), AutomationAction.Open));
        AutomationActions.Add(new OptionItem<AutomationAction>(LocalizationService.Text("AutomationActionClose"), AutomationAction.Close));
        AutomationActions.Add(new OptionItem<AutomationAction>(LocalizationService.Text("AutomationActionToggle"), AutomationAction.Toggle));
        if (AutomationRules is not null)
            foreach (AutomationRuleViewModel rule in AutomationRules)
            {
                // Re-points each rule at the new option object with the same value, so its
                // displayed choice survives the language change.
                if (!selectedValues.TryGetValue(rule.Index, out AutomationAction value)) value = AutomationAction.Open;
                foreach (OptionItem<AutomationAction> action in AutomationActions)
                    if (action.Value == value) { rule.Action = action; break; }
                rule.RefreshActions();
            }
    }

    private bool AutomationRuleFilter(object item)
    {
        // Non-rule items always pass, and a blank search shows all 50 slots.
        if (item is not AutomationRuleViewModel rule || string.IsNullOrWhiteSpace(AutomationSearchText)) return true;
        // The trimmed search matches the name case-insensitively by culture or the index text
        // case-insensitively by ordinal. A search of " 12 " matches a rule whose IndexText
        // contains "12".
        return (rule.Name ?? string.Empty).IndexOf(AutomationSearchText.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0 ||
               rule.IndexText.IndexOf(AutomationSearchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void LoadAutomationPreferences()
    {
        LoadEventPreferences();
        // Event preferences load even before the rule slots exist.
        if (AutomationRules is null) return;
        for (int i = 0; i < AutomationRules.Count; ++i)
        {
            // Stored rules are keyed by serial number and slot index. Slots with no stored entry
            // are reset, so rules from a previously loaded serial do not linger.
            if (_automationStore.TryLoad(SerialNumber, i, out string name, out AutomationRule rule))
                AutomationRules[i].Apply(rule, name, AutomationActions);
            else
                AutomationRules[i].Reset(AutomationActions);
        }
        // Selection returns to the first slot and the view refreshes so the filter re-evaluates
        // against the newly loaded names.
        SelectedAutomationRule = AutomationRules[0];
        AutomationRuleView?.Refresh();
    }
}
