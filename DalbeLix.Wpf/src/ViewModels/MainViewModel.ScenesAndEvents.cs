/*
 * Handles the scene and event-rule pages of the automation editor. It loads saved per-device scene
 * and event preferences from disk, reads scenes from the connected device and merges them with
 * locally saved scaling, writes back only the scenes that differ from the last known device state,
 * and imports or exports scene files. Every operation goes through SetEventBusy, whose counter
 * disables the editor and commands while work runs. Async paths capture the device, serial number
 * and session token before awaiting and check them again afterwards, so results from a replaced
 * connection are dropped. The class also declares the bindable option lists, channel collections
 * and commands.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;
using DalbeLix.Core.Services;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Builds a scene document from the editor rows and validates it, so invalid input throws here
    /// before any device write or file export starts.
    /// </summary>
    private LogicSceneDocument SnapshotScenes()
    {
        var doc = new LogicSceneDocument { Rules = SceneRules.Rules.Select(r => r.ToSaved()).ToArray() };
        LogicSceneStore.Validate(doc);
        return doc;
    }
    /// <summary>
    /// Used when the device has no saved scene file. ApplyScenes indexes SceneRules.Rules by the
    /// document's length, so these 40 entries must not exceed the editor's rule rows.
    /// </summary>
    private static LogicSceneDocument EmptyScenes()
    {
        return new LogicSceneDocument { Rules = Enumerable.Range(0, 40).Select(i => new SceneSavedRule()).ToArray() };
    }
    /// <summary>
    /// Validates first so a bad document throws before any row changes. Each saved rule is copied
    /// onto the editor row at the same index, then the view is refreshed so it shows the new
    /// values.
    /// </summary>
    private void ApplyScenes(LogicSceneDocument doc)
    {
        LogicSceneStore.Validate(doc);
        for (var i = 0; i < doc.Rules.Length; i++) SceneRules.Rules[i].Apply(doc.Rules[i], false);
        SceneRules.View.Refresh();
    }
    /// <summary>
    /// The version is bumped before the null check, so even an early return makes any older load
    /// still in flight discard its results. After each await, the captured version and serial are
    /// compared again; if another load started or the device serial changed, the remaining banks
    /// are skipped.
    /// </summary>
    private async void LoadEventPreferences()
    {
        var serial = SerialNumber;
        var version = ++_sceneLoadVersion;
        if (SceneRules is null) return;
        SetEventBusy(true);
        try
        {
            var path = LogicSceneStore.DevicePath(serial);
            // The file is read on the thread pool; a device with no file gets the 40 blank scenes.
            var doc = await Task.Run(() => File.Exists(path) ? LogicSceneStore.Read(path) : EmptyScenes());
            if (version == _sceneLoadVersion && serial == SerialNumber) ApplyScenes(doc);
            foreach (var bank in EventRuleBanks)
            {
                var eventPath = EventRuleStore.DevicePath(serial, bank.Kind);
                // A missing event file yields null, which resets every row of the bank to a
                // default EventRule with no name.
                var events = await Task.Run(() => File.Exists(eventPath) ? EventRuleStore.Read(eventPath, bank.Kind) : null);
                if (version != _sceneLoadVersion || serial != SerialNumber) return;
                // Rows are indexed into the stored Rules and Names arrays, so both must be at
                // least as long as the bank.
                for (var i = 0; i < bank.Rules.Count; i++) bank.Rules[i].Apply(events == null ? new EventRule() : events.Rules[i], events?.Names[i]);
                bank.View.Refresh();
            }
        }
        catch (Exception ex) { if (version == _sceneLoadVersion) EventRuleError(ex); }
        finally { SetEventBusy(false); }
    }
    /// <summary>
    /// Asks every scene and event row to rebuild its option lists, then refreshes each view. Does
    /// nothing before the scene editor exists.
    /// </summary>
    private void RefreshEventOptions()
    {
        if (SceneRules is null) return;
        foreach (var r in SceneRules.Rules) r.RefreshOptions();
        SceneRules.View.Refresh();
        foreach (var bank in EventRuleBanks) { foreach (var r in bank.Rules) r.RefreshOptions(); bank.View.Refresh(); }
    }
    /// <summary>
    /// ArgumentException messages that start with Scene, Event or Automation are used directly as
    /// localization keys. Any other argument error becomes the generic EventInvalidParameters text,
    /// and all other exceptions go through AutomationFriendlyError.
    /// </summary>
    private void EventRuleError(Exception ex)
    {
        var message = ex.Message;
        if (ex is ArgumentException)
            message = LocalizationService.Text(message.StartsWith("Scene", StringComparison.Ordinal) || message.StartsWith("Event", StringComparison.Ordinal) || message.StartsWith("Automation", StringComparison.Ordinal) ? message : "EventInvalidParameters");
        else message = AutomationFriendlyError(ex);
        ShowAutomationResult("AutomationModifyResult", "OperationFailed", message, false);
    }
    /// <summary>
    /// A counter rather than a flag, so overlapping operations keep the editor disabled until the
    /// last one ends. For example, two loads in flight give a count of 2, and it drops to 0 only
    /// after both finish. Math.Max stops an extra release from going negative.
    /// </summary>
    private void SetEventBusy(bool value)
    {
        _eventOperationCount = Math.Max(0, _eventOperationCount + (value ? 1 : -1));
        _eventOperationRunning = _eventOperationCount != 0;
        OnPropertyChanged(nameof(AutomationEditorEnabled));
        RelayCommand.Refresh();
        // TryAutoReadAutomation is called only when no operation remains running.
        if (!_eventOperationRunning) TryAutoReadAutomation();
    }
    /// <summary>
    /// Reads the active automation page: page 0 delegates to ReadAutomationRulesAsync, and page 1
    /// reads scenes from the device. Higher pages, a missing device or a running operation make it
    /// return at once. The page is marked as attempted before any reading starts.
    /// </summary>
    private async Task ReadCurrentAutomationAsync()
    {
        if (_device is null || _eventOperationRunning || AutomationPage > 1) return;
        EnsureRuleSession();
        _ruleReadAttempted[AutomationPage] = true;
        if (AutomationPage == 0) { SetEventBusy(true); try { await ReadAutomationRulesAsync(); } finally { SetEventBusy(false); } return; }
        if (AutomationPage != 1 || _device is null) return;
        var device = _device;
        var serial = SerialNumber;
        var token = SessionToken;
        SetEventBusy(true);
        try
        {
            var rules = await device.ReadLogicScenesAsync(token);
            token.ThrowIfCancellationRequested();
            // Stops if the connection or device serial changed while the read was in progress.
            if (!ReferenceEquals(device, _device) || serial != SerialNumber) return;
            var path = LogicSceneStore.DevicePath(serial);
            var doc = await Task.Run(() => File.Exists(path) ? LogicSceneStore.Read(path) : EmptyScenes());
            // Merges device rules into the saved document. Saved display scales survive only where
            // the condition type and channel, or the step type, mask and AO channel, are
            // unchanged; otherwise the scale resets. For example, if condition 0 moved from
            // channel 1 to channel 2, ConditionScales[0] becomes a new SceneScale.
            for (var i = 0; i < rules.Length; i++)
            {
                for (var c = 0; c < 3; c++) if (doc.Rules[i].Rule.Conditions[c].Type != rules[i].Conditions[c].Type || doc.Rules[i].Rule.Conditions[c].Channel != rules[i].Conditions[c].Channel) doc.Rules[i].ConditionScales[c] = new SceneScale();
                for (var s = 0; s < 6; s++) if (doc.Rules[i].Rule.Steps[s].Type != rules[i].Steps[s].Type || doc.Rules[i].Rule.Steps[s].Mask != rules[i].Steps[s].Mask || doc.Rules[i].Rule.Steps[s].AoChannel != rules[i].Steps[s].AoChannel) doc.Rules[i].StepScales[s] = new SceneScale();
                doc.Rules[i].Rule = rules[i];
                // ActionCount is one past the last step that is enabled or has a type, with a
                // minimum of 1. If steps 0 and 3 are used, FindLastIndex returns 3 and the count
                // is 4; if no step is used, -1 + 1 = 0 is raised to 1.
                doc.Rules[i].ActionCount = Math.Max(1, Array.FindLastIndex(rules[i].Steps, s => s.Enabled || s.Type != LogicSceneStepType.None) + 1);
            }
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(device, _device) || serial != SerialNumber) return;
            ApplyScenes(doc);
            // Records the encoded device rules as the baseline that WriteCurrentAutomationAsync
            // diffs against.
            _sceneSnapshot.Capture(rules.Select(LogicSceneCodec.Encode).ToArray());
            // The merged document is saved locally only after the UI has been updated.
            await Task.Run(() => LogicSceneStore.Write(path, doc));
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(device, _device)) return;
            ShowAutomationResult("AutomationReadResult", "OperationSuccess", LocalizationService.Text("SceneReadComplete"), true);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { ShowAutomationResult("AutomationReadResult", "OperationFailed", AutomationFriendlyError(ex), false); }
        finally { SetEventBusy(false); }
    }
    /// <summary>
    /// Writes only the scenes whose encoding differs from the snapshot. completed counts the slots
    /// written so far, and current holds the slot in progress, or -1 outside the write loop; both
    /// feed the failure message.
    /// </summary>
    private async Task WriteCurrentAutomationAsync()
    {
        if (_device is null || _eventOperationRunning || AutomationPage > 1) return;
        EnsureRuleSession();
        if (AutomationPage == 0) { SetEventBusy(true); try { await WriteAutomationRulesAsync(); } finally { SetEventBusy(false); } return; }
        if (AutomationPage != 1 || _device is null) return;
        var device = _device;
        var serial = SerialNumber;
        var token = SessionToken;
        var completed = 0;
        var current = -1;
        SetEventBusy(true);
        try
        {
            // Writing requires a prior read. This exact message is recognised by
            // ShowRuleWriteFailure.
            if (!_sceneSnapshot.IsKnown) throw new ArgumentException("RuleReadFirst");
            var doc = SnapshotScenes();
            var encoded = doc.Rules.Select(r => LogicSceneCodec.Encode(r.Rule)).ToArray();
            var changed = _sceneSnapshot.Changed(encoded);
            // Every changed slot is validated before the first write, so an invalid scene stops
            // the operation with nothing sent.
            foreach (var i in changed) LogicSceneCodec.ValidateForSlot(i, doc.Rules[i].Rule);
            foreach (var i in changed)
            {
                current = i;
                await device.WriteLogicSceneAsync(i, doc.Rules[i].Rule, token);
                token.ThrowIfCancellationRequested();
                if (!ReferenceEquals(device, _device)) return;
                // Each slot is confirmed in the snapshot as soon as its own write returns, before
                // the next slot is written.
                _sceneSnapshot.Confirm(i, encoded[i]);
                completed++;
            }
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(device, _device) || serial != SerialNumber) return;
            // Resetting to -1 makes a failure in the local save below report as a save failure
            // rather than a stopped write.
            current = -1;
            await Task.Run(() => LogicSceneStore.Write(LogicSceneStore.DevicePath(serial), doc));
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(device, _device)) return;
            ShowRuleWriteComplete(true, completed);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { ShowRuleWriteFailure(ex, completed, current); }
        finally { SetEventBusy(false); }
    }
    /// <summary>
    /// A count of zero shows RuleNoChanges. Otherwise the scene or timer template is formatted with
    /// the number of rules written.
    /// </summary>
    private void ShowRuleWriteComplete(bool scene, int count)
    {
        var message = count == 0 ? LocalizationService.Text("RuleNoChanges") : string.Format(LocalizationService.Text(scene ? "SceneWriteComplete" : "TimerWriteComplete"), count);
        ShowAutomationResult("AutomationWriteResult", "OperationSuccess", message, true);
    }
    /// <summary>
    /// With current below 0 and nothing written, for example a validation error, only the error is
    /// shown. With current below 0 after writes, the local-save message includes the count.
    /// Otherwise the stopped message gives the count and a 1-based slot: failing on index 4 after 2
    /// writes shows 2 and 5.
    /// </summary>
    private void ShowRuleWriteFailure(Exception ex, int completed, int current)
    {
        var error = ex is ArgumentException && ex.Message == "RuleReadFirst" ? LocalizationService.Text("RuleReadFirst") : AutomationFriendlyError(ex);
        var text = current < 0
            ? (completed == 0 ? error : string.Format(LocalizationService.Text("RuleLocalSaveFailed"), completed, error))
            : string.Format(LocalizationService.Text("RuleWriteStopped"), completed, current + 1, error);
        ShowAutomationResult("AutomationWriteResult", "OperationFailed", text, false);
    }
    /// <summary>
    /// Page 0 delegates to ImportAutomation. On page 1 the chosen file is read off the UI thread,
    /// checked with ValidateImport and applied to the editor only; nothing is sent to the device.
    /// </summary>
    private async Task ImportCurrentAutomationAsync()
    {
        if (AutomationPage == 0) { ImportAutomation(); return; }
        if (AutomationPage != 1) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = LocalizationService.Text("SceneFileFilter") };
        if (dialog.ShowDialog() != true) return;
        SetEventBusy(true);
        try
        {
            var doc = await Task.Run(() => LogicSceneStore.Read(dialog.FileName));
            LogicSceneStore.ValidateImport(doc);
            ApplyScenes(doc);
            ShowAutomationResult("AutomationImportConfiguration", "OperationSuccess", LocalizationService.Text("AutomationImportSuccess"), true);
        }
        catch (Exception ex) { EventRuleError(ex); }
        finally { SetEventBusy(false); }
    }
    /// <summary>
    /// Page 0 delegates to ExportAutomation. On page 1 the current editor contents are validated
    /// and saved to the chosen file, with a timestamped default name.
    /// </summary>
    private async Task ExportCurrentAutomationAsync()
    {
        if (AutomationPage == 0) { ExportAutomation(); return; }
        if (AutomationPage != 1) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = LocalizationService.Text("SceneFileFilter"), FileName = "Scenes_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".shscene" };
        if (dialog.ShowDialog() != true) return;
        SetEventBusy(true);
        try
        {
            var doc = SnapshotScenes();
            await Task.Run(() => LogicSceneStore.Write(dialog.FileName, doc));
            ShowAutomationResult("AutomationExportConfiguration", "OperationSuccess", LocalizationService.Text("AutomationExportSuccess"), true);
        }
        catch (Exception ex) { EventRuleError(ex); }
        finally { SetEventBusy(false); }
    }

    /// <summary>
    /// Option and channel collections for binding; the private setters mean only this class assigns
    /// them.
    /// </summary>
    public ObservableCollection<string> PortNames { get; private set; }
    public ObservableCollection<OptionItem<int>> BaudRates { get; private set; }
    public ObservableCollection<OptionItem<Parity>> Parities { get; private set; }
    public ObservableCollection<OptionItem<StopBits>> StopBitsOptions { get; private set; }
    public ObservableCollection<OptionItem<RelayWorkMode>> RelayModes { get; private set; }
    public ObservableCollection<OptionItem<Rs485WorkMode>> Rs485Modes { get; private set; }
    public ObservableCollection<OptionItem<ushort>> MomentaryModes { get; private set; }
    public ObservableCollection<string> AiUnitOptions { get; private set; }
    public ObservableCollection<AiColorOption> AiColorOptions { get; private set; }
    public ObservableCollection<int> AiDecimalOptions { get; private set; }
    public ObservableCollection<AiChannelTypeDefinition> AiChannelTypes { get; private set; }
    public ObservableCollection<AoChannelTypeDefinition> AoChannelTypes { get; private set; }
    public ObservableCollection<OptionItem<int>> AiRecordDurations { get; private set; }
    public ObservableCollection<OptionItem<int>> PollingIntervalUnits { get; private set; }
    public ObservableCollection<ChannelViewModel> DoChannels { get; private set; }
    public ObservableCollection<ChannelViewModel> DiChannels { get; private set; }
    public ObservableCollection<AiChannelViewModel> AiChannels { get; private set; }
    public ObservableCollection<AoChannelViewModel> AoChannels { get; private set; }
    public ObservableCollection<AiSample> AiSamples { get; private set; }
    public ObservableCollection<PortEditorViewModel> DevicePorts { get; private set; }
    public ObservableCollection<CommunicationLogEntry> CommunicationLogs { get; private set; }
    /// <summary>
    /// Forwards the localization service's own collection instead of keeping a copy.
    /// </summary>
    public ObservableCollection<OptionItem<string>> Languages => _localization.Languages;
    public ICollectionView LogView { get; private set; }

    /// <summary>
    /// Command instances bound by the views; the private setters mean only this class assigns them.
    /// </summary>
    public ICommand NavigateCommand { get; private set; }
    public ICommand RefreshPortsCommand { get; private set; }
    public ICommand ConnectCommand { get; private set; }
    public ICommand DisconnectCommand { get; private set; }
    public ICommand ConnectionActionCommand { get; private set; }
    public ICommand CopySerialNumberCommand { get; private set; }
    public ICommand RefreshDoCommand { get; private set; }
    public ICommand RefreshDiCommand { get; private set; }
    public ICommand ToggleDoCommand { get; private set; }
    public ICommand EditNameCommand { get; private set; }
    public ICommand ToggleModePopupCommand { get; private set; }
    public ICommand ToggleDoChannelSettingsCommand { get; private set; }
    public ICommand ToggleDiChannelSettingsCommand { get; private set; }
    public ICommand SaveDoChannelSettingsCommand { get; private set; }
    public ICommand SaveDiChannelNamesCommand { get; private set; }
    public ICommand AllDoOnCommand { get; private set; }
    public ICommand AllDoOffCommand { get; private set; }
    public ICommand SelectAllDoCommand { get; private set; }
    public ICommand ClearDoSelectionCommand { get; private set; }
    public ICommand BatchDoOnCommand { get; private set; }
    public ICommand BatchDoOffCommand { get; private set; }
    public ICommand BatchDoMomentaryCommand { get; private set; }
    public ICommand StopDoModeCommand { get; private set; }
    public ICommand StartDoMarqueeCommand { get; private set; }
    public ICommand StartDoFlowCommand { get; private set; }
    public ICommand StartDoIrrigationCommand { get; private set; }
    public ICommand ToggleDoModeParametersCommand { get; private set; }
    public ICommand SaveDoModeParametersCommand { get; private set; }
    public ICommand ToggleAiRangePopupCommand { get; private set; }
    public ICommand SaveAiRangeCommand { get; private set; }
    public ICommand CopyAiRangeCommand { get; private set; }
    public ICommand StartAiCommand { get; private set; }
    public ICommand PauseAiCommand { get; private set; }
    public ICommand ClearAiCommand { get; private set; }
    public ICommand ExportAiCommand { get; private set; }
    public ICommand OpenAiRecordDirectoryCommand { get; private set; }
    public ICommand AiZoomInCommand { get; private set; }
    public ICommand AiZoomOutCommand { get; private set; }
    public ICommand CaptureAiChartCommand { get; private set; }
    public ICommand SelectAllAiCurvesCommand { get; private set; }
    public ICommand ClearAiCurveSelectionCommand { get; private set; }
    public ICommand AiFullscreenCommand { get; private set; }
    public ICommand RefreshAoCommand { get; private set; }
    public ICommand ToggleAoSettingsCommand { get; private set; }
    public ICommand SaveAoSettingsCommand { get; private set; }
    public ICommand CopyAoSettingsCommand { get; private set; }
    public ICommand WriteAoOutputCommand { get; private set; }
    public ICommand ReadParametersCommand { get; private set; }
    public ICommand RestoreParametersCommand { get; private set; }
    public ICommand WriteOffsetCommand { get; private set; }
    public ICommand WritePortCommand { get; private set; }
    public ICommand WriteDioOutputCommand { get; private set; }
    public ICommand WriteDiFilterCommand { get; private set; }
    public ICommand WriteUploadFlagsCommand { get; private set; }
    public ICommand WriteUploadIntervalCommand { get; private set; }
    public ICommand WriteAiCommand { get; private set; }
    public ICommand WriteSensorCommand { get; private set; }
    public ICommand WriteAoMemoryCommand { get; private set; }
    public ICommand SaveAoRangeCommand { get; private set; }
    public ICommand WriteRs485Command { get; private set; }
    public ICommand ClearLogCommand { get; private set; }
    public ICommand ToggleLogPauseCommand { get; private set; }
    public ICommand ExportLogCommand { get; private set; }
}
