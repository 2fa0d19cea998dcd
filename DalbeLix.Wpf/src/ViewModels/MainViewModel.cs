/*
 * Runs analog-input and temperature acquisition, records and exports it, batches communication-log
 * traffic, and backs the automation rule editors. Each acquisition kind has a background loop that
 * polls on a clock and turns raw readings into samples through a builder delegate snapshotted from
 * the channel settings. The loop appends each sample to a recorder and feeds a buffer that applies
 * batches on the UI synchronization context. Each loop carries a generation number, and its
 * batches and status posts are dropped once that number is no longer current. A finish method
 * awaits the loop, stops its recorder and can export the recorded segments to a workbook. Scene
 * and event-rule banks get validate and save commands that write per-device files, and automation
 * reads are tried once per page for each device session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DalbeLix.Core.Models;
using DalbeLix.Core.Services;
using DalbeLix.Core.Transport;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Awaited by ShutdownAcquisitionAsync when non-null, so shutdown waits for the finishing work
    /// of each acquisition kind.
    /// </summary>
    Task _aiStopTask;
    Task _temperatureStopTask;
    AcquisitionUiBuffer<CommunicationLogEntry> _acquisitionTraffic;
    /// <summary>
    /// A loop keeps the generation it was started with; its batch callback and most of its posts
    /// compare it with this field and skip their UI work on a mismatch.
    /// </summary>
    int _aiGeneration;
    int _temperatureGeneration;
    /// <summary>
    /// Volatile because the UI thread swaps these delegates after every applied batch while the
    /// acquisition threads read them once per cycle.
    /// </summary>
    volatile Func<short[], AiSample> _aiBuilder;
    volatile Func<float[], TemperatureSample> _temperatureBuilder;
    bool _eventOperationRunning;
    int _eventOperationCount;
    int _sceneLoadVersion;
    int _doModeStartVersion;
    /// <summary>
    /// Holds the device object that the cached rule snapshots belong to; EnsureRuleSession compares
    /// it with _device by reference.
    /// </summary>
    object _ruleSession;
    /// <summary>
    /// Context the loops post to, so the property changes they trigger run on the UI thread.
    /// </summary>
    readonly SynchronizationContext _ui;
    IModbusTransport _transport;
    IDigitalUploadSource _digitalUploadSource;
    DeviceService _device;
    CancellationTokenSource _sessionCts;
    CancellationTokenSource _reconnectCts;
    CancellationTokenSource _aiCts;
    CancellationTokenSource _doModeCts;
    Task _pollTask;
    Task _aiTask;
    Task _aiRecoveryTask;
    Task _doModeTask;
    DeviceCapabilities _capabilities;
    DeviceParameterConfiguration _loadedParameters;
    ConnectionKind _activeConnectionKind;
    int _parameterPage;
    int _connectionTab;
    int _failures;
    int _errorCount;
    bool _connected;
    bool _busy;
    bool _bannerError;
    bool _autoReconnect;
    bool _aiRunning;
    bool _uploadDominant;
    volatile bool _uploadConfigurationBusy;
    int _unsafeUploadCycles;
    int _safeUploadCycles;
    ushort _activeUploadFlags;
    bool _doModeRunning;
    bool _doModeParametersOpen;
    bool _doChannelSettingsOpen;
    bool _diChannelSettingsOpen;
    bool _continuousDoIntent;
    DoAutomationMode? _requestedDoMode;
    ConnectionLifecycleState _connectionState;
    string _bannerText;
    string _portName;
    string _logSearchText;
    int _responseMs;
    OptionItem<int> _aiRecordDuration;
    OptionItem<int> _aiPollingIntervalUnit;
    OptionItem<int> _serialBaud;
    OptionItem<Parity> _serialParity;
    OptionItem<StopBits> _serialStop;
    OptionItem<string> _language;
    OptionItem<RelayWorkMode> _relayMode;
    OptionItem<Rs485WorkMode> _rs485Mode;
    ActiveUploadFormat _selectedUploadFormat;
    bool _relayMemory;
    bool _uploadDo;
    bool _uploadDi;
    bool _uploadAi;
    bool _uploadTemperature;
    bool _aoMemory;
    int _relayTimeTenths;
    int _diFilterCount;
    int _aiZero;
    double _aoVoltageMin;
    CommunicationLogEntry _selectedLog;
    bool _isLogPaused;
    bool _connectionPreferencesReady;
    CancellationTokenSource _temperatureCts;
    Task _temperatureTask;
    bool _temperatureRunning;
    OptionItem<int> _temperatureRecordDuration;
    OptionItem<int> _temperaturePollingIntervalUnit;
    bool _temperatureChannelTypeCopying;
    CancellationTokenSource _powerCts;
    Task _powerTask;
    bool _powerRunning;
    OptionItem<int> _powerRecordDuration;
    OptionItem<int> _powerPollingIntervalUnit;
    OptionItem<PowerMeasurementKind> _selectedPowerMeasurement;
    DispatcherTimer _automationClockTimer;
    AutomationRuleViewModel _selectedAutomationRule;
    int _automationPage;
    /// <summary>
    /// Creates the traffic buffer whose callback runs on the UI context with a list of entries
    /// gathered since the last flush.
    /// </summary>
    void InitializeAcquisitionTraffic()
    {
        _acquisitionTraffic = new AcquisitionUiBuffer<CommunicationLogEntry>(_ui, batch =>
        {
            foreach (var entry in batch)
            {
                // While the log is paused, entries wait in a queue instead of the visible log.
                if (IsLogPaused)
                {
                    _pausedCommunicationLogs.Enqueue(entry);
                    // Caps the paused queue at 2000 by dropping the oldest, so the 2001st entry
                    // pushes out the first one.
                    while (_pausedCommunicationLogs.Count > 2000)
                        _pausedCommunicationLogs.Dequeue();
                }
                else
                {
                    // The false argument is passed through unchanged for each live entry.
                    AddCommunicationLogEntry(entry, false);
                }
            }
            // Follows the newest entry only when the log is live and the log page is shown.
            if (!IsLogPaused && IsLogPage && batch.Count > 0)
                SelectedLog = batch[batch.Count - 1];
        });
    }
    /// <summary>
    /// Status and warning texts have private setters; the loops set them only through actions
    /// posted to the UI context.
    /// </summary>
    public string AiAcquisitionStatus { get => _aiAcquisitionStatus; private set => SetProperty(ref _aiAcquisitionStatus, value, nameof(AiAcquisitionStatus)); }
    public string TemperatureAcquisitionStatus { get => _temperatureAcquisitionStatus; private set => SetProperty(ref _temperatureAcquisitionStatus, value, nameof(TemperatureAcquisitionStatus)); }
    public string AiRateWarning { get => _aiRateWarning; private set => SetProperty(ref _aiRateWarning, value, nameof(AiRateWarning)); }
    public string TemperatureRateWarning { get => _temperatureRateWarning; private set => SetProperty(ref _temperatureRateWarning, value, nameof(TemperatureRateWarning)); }
    /// <summary>
    /// Copies each channel's scaling into plain arrays, so the returned delegate never touches the
    /// channel view models from the acquisition thread.
    /// </summary>
    Func<short[], AiSample> CaptureAiBuilder()
    {
        int count = AiChannels.Count;
        var input = new double[count]; var rawMin = new double[count]; var rawMax = new double[count]; var rangeMin = new double[count]; var rangeMax = new double[count];
        for (int i = 0; i < count; i++) { var c = AiChannels[i]; input[i] = c.InputScale; rawMin[i] = c.RawMin; rawMax[i] = c.RawMax; rangeMin[i] = c.RangeMin; rangeMax[i] = c.RangeMax; }
        return raw =>
        {
            var engineering = new double[raw.Length]; var electrical = new double[raw.Length];
            // Electrical value is raw times the input scale; the engineering value maps the raw
            // span onto the range linearly, e.g. raw 2500 with raw span 0–10000 and range 0–20
            // gives 0 + 2500·20/10000 = 5. Equal raw limits yield 0 instead of dividing by zero;
            // raw values beyond the captured channel count keep 0.
            for (int i = 0; i < raw.Length && i < count; i++) { electrical[i] = raw[i] * input[i]; engineering[i] = rawMax[i] == rawMin[i] ? 0 : rangeMin[i] + (raw[i] - rawMin[i]) * (rangeMax[i] - rangeMin[i]) / (rawMax[i] - rawMin[i]); }
            return new AiSample { RawValues = raw, ElectricalValues = electrical, EngineeringValues = engineering, IsValid = true, Status = "OK" };
        };
    }
    /// <summary>
    /// Same snapshot approach for temperature: each value is raw times the channel's Scale, and
    /// channels past the snapshot's length stay 0.
    /// </summary>
    Func<float[], TemperatureSample> CaptureTemperatureBuilder()
    {
        var scale = new double[TemperatureChannels.Count];
        for (int i=0;i<scale.Length;i++) scale[i]=TemperatureChannels[i].Scale;
        return raw => { var values=new double[raw.Length]; for(int i=0;i<raw.Length && i<scale.Length;i++) values[i]=raw[i]*scale[i]; return new TemperatureSample{RawValues=raw,Values=values,IsValid=true,Status="OK"}; };
    }
    void ReportAcquisitionRecordError(bool ai, Exception error)
    {
        // A RecordWriteException supplies its own resource key; any other error gets the generic
        // record-failed text.
        var detail = error is RecordWriteException record ? LocalizationService.Text(record.ResourceKey) : LocalizationService.Text("AcquisitionRecordFailed");
        if (ai) AiExportProgress = detail; else TemperatureExportProgress = detail;
        ShowError(detail);
    }
    /// <summary>
    /// Stops both kinds with finalize set, waits for any stop tasks present, then forces out the
    /// pending traffic batch.
    /// </summary>
    public async Task ShutdownAcquisitionAsync()
    {
        StopAiAcquisition(true); StopTemperatureAcquisition(true);
        if (_aiStopTask != null) await _aiStopTask;
        if (_temperatureStopTask != null) await _temperatureStopTask;
        _acquisitionTraffic?.Flush(true);
    }
    void AiAcquisitionLoop(CancellationToken token, int generation)
    {
        // Captures the device session once, so a reconnection during the run cannot switch the
        // loop to another session; a null session means preview data.
        var session = _device; int channels = AiChannels.Count; int bad = 0;
        int slowCycles = 0; bool recordFailed = false;
        var stats = new AcquisitionStatistics(); var report = Stopwatch.StartNew(); double mean = 0, actualHz = 0; bool limited = false;
        var ui = new AcquisitionUiBuffer<AiSample>(_ui, batch =>
        {
            // A batch from an older generation or an empty batch changes nothing in the UI.
            if (generation != _aiGeneration || batch.Count == 0) return;
            var latest = batch[batch.Count - 1];
            // Only the newest valid sample updates the live channel values; invalid samples still
            // go into the sample list.
            if (latest.IsValid) for (int i = 0; i < latest.RawValues.Length && i < AiChannels.Count; i++) AiChannels[i].ApplyRaw(latest.RawValues[i]);
            // The retained collection takes the whole batch in one call with a limit of 36000; any
            // other collection gets samples one at a time.
            if (AiSamples is SampleCollection<AiSample> retained) retained.AppendBatch(batch, 36000); else foreach (var sample in batch) AddAiSample(sample);
            // Rebuilding the builder here means channel-setting edits take effect from the next
            // cycle on the acquisition thread.
            _aiBuilder = CaptureAiBuilder();
            AiRecordElapsed = FormatRecordElapsed(_aiRecord.Elapsed); AiRecordFile = string.IsNullOrEmpty(_aiRecord.CurrentFile) ? "—" : Path.GetFileName(_aiRecord.CurrentFile); AiRecordDirectory = _aiRecord.DirectoryPath;
        });
        try
        {
        using var clock = new AcquisitionClock();
        while (!token.IsCancellationRequested)
        {
            // The clock paces each cycle to the polling interval and observes the token while
            // waiting.
            clock.WaitNext(AiPollingIntervalMs, token);
            // When periodic queries must pause, the loop waits 100 ms on the token's handle and
            // skips the read entirely.
            if (session != null && ShouldPausePeriodicQueries()) { token.WaitHandle.WaitOne(100); continue; }
            try
            {
                var stopwatch = Stopwatch.StartNew();
                // Without a session, preview values are generated from elapsed time estimated as
                // sample count times interval, e.g. 50 samples at 20 ms gives 1.0 s.
                short[] raw = session != null ? session.ReadAiRawAsync(channels, AiPollingIntervalMs < 100, token).GetAwaiter().GetResult() : GeneratePreviewAiRaw(stats.Count * AiPollingIntervalMs / 1000.0);
                var monotonic = Stopwatch.GetTimestamp();
                var now = DateTime.Now;
                // Timestamps are taken after the read returns, so they mark when the data arrived,
                // not when the cycle began.
                var sample = _aiBuilder(raw);
                // Sequence is the running sample count from the statistics.
                sample.Timestamp = now; sample.MonotonicTimestamp = monotonic; stats.Add(monotonic); sample.Sequence = stats.Count;
                bad = 0;
                // A write failure is reported only once per run; later failures are swallowed
                // while acquisition continues.
                try { if (_aiRecord.IsRecording) _aiRecord.Append(sample, null); } catch (RecordWriteException error) { if (!recordFailed) { recordFailed = true; _ui.Post(_ => ReportAcquisitionRecordError(true, error), null); } }
                // Also reports an error the recorder stored itself, under the same once-per-run
                // flag.
                if (!recordFailed && _aiRecord.Error != null) { recordFailed = true; _ui.Post(_ => ReportAcquisitionRecordError(true, _aiRecord.Error), null); }
                ui.Add(sample);
                // Rate statistics and the status text are refreshed at most once a second.
                if (report.ElapsedMilliseconds >= 1000)
                {
                    report.Restart(); stats.Refresh(); mean = stats.MeanMs; actualHz = stats.Hertz;
                    // A cycle counts as slow when the measured rate is under 95% of nominal, e.g.
                    // a 10 ms interval gives a threshold of 950/10 = 95 Hz against 100 Hz nominal.
                    // Three slow reports in a row set the warning, and one normal report clears
                    // it.
                    slowCycles = actualHz > 0 && actualHz < 950.0 / AiPollingIntervalMs ? slowCycles + 1 : 0;
                    limited = slowCycles >= 3;
                    // Values are copied into locals so the posted action shows this report's
                    // figures, not whatever the loop holds later.
                    var actualMean = mean; var actualFrequency = actualHz; var warning = limited; var response = (int)stopwatch.ElapsedMilliseconds;
                    _ui.Post(_ => { if (generation != _aiGeneration) return; AiAcquisitionStatus = string.Format(CultureInfo.CurrentCulture, LocalizationService.Text("AcquisitionActualFormat"), actualMean, actualFrequency); AiRateWarning = warning ? LocalizationService.Text("AcquisitionRateLimited") : ""; AiDiskSpace = GetDiskFreeText(_aiRecord.DirectoryPath); ResponseMs = response; }, null);
                }
                // Once a recording has produced segments and has stopped with no error,
                // acquisition ends as well.
                if (_aiRecord.Segments.Length != 0 && !_aiRecord.IsRecording && _aiRecord.Error == null) break;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception error)
            {
                // A failure is not counted while queries are paused or other traffic was recently
                // valid; otherwise it extends the run of consecutive failures.
                if (ShouldPausePeriodicQueries() || HasRecentValidTraffic()) bad = 0; else bad++;
                // An invalid sample still enters the UI buffer, so the failure appears in the
                // sample stream.
                var sample = new AiSample { Timestamp = DateTime.Now, IsValid = false, Status = error.Message };
                ui.Add(sample);
                _ui.Post(_ => {
                    if (generation != _aiGeneration) return;
                    foreach (var channel in AiChannels) channel.MarkStale(); ErrorCount++; ShowError(LocalizationService.Text("AcquisitionReadFailed") + FriendlyError(error));
                }, null);
                // Three counted failures in a row against a real device trigger a disconnect;
                // preview mode never disconnects this way.
                if (bad >= 3 && session != null)
                {
                    _ui.Post(_ => { if (generation == _aiGeneration) DisconnectBecauseOfFailure(); }, null);
                    break;
                }
            }
        }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Flushes whatever the buffer still holds, so the final samples reach the UI.
            ui.Flush(true);
            // Only a loop that ended by itself, not through cancellation, and is still current
            // asks the UI to stop and finalize, so the UI state follows the loop.
            _ui.Post(_ => { if (generation == _aiGeneration && !token.IsCancellationRequested) StopAiAcquisition(true); }, null);
        }
    }
    /// <summary>
    /// Awaits the loop, then stops the recorder, then exports when asked; this order keeps the
    /// recorder from being stopped while the loop may still append.
    /// </summary>
    async Task FinishAiAcquisitionAsync(Task acquisition, CancellationTokenSource source, bool finalize)
    {
        // Serial, model and channel list are captured before any await, so the export uses the
        // values current at stop time.
        var serial = SerialNumber;
        var model = Model;
        var channels = new List<AiChannelViewModel>(AiChannels);
        try
        {
            if (acquisition != null) await acquisition;
            var acquisitionFailure = await _aiRecord.StopAsync();
            // Export happens only when finalizing and at least one segment was recorded.
            if (finalize && _aiRecord.Segments.Length > 0)
            {
                // The workbook goes into the record directory, named with a prefix, a file-safe
                // serial and a local timestamp down to milliseconds.
                var target = Path.Combine(_aiRecord.DirectoryPath, "AI_" + SafeFilePart(serial) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ".xlsx");
                AiExportProgress = LocalizationService.Text("AcquisitionExporting");
                // Passes CancellationToken.None, so the export runs to completion once started.
                await _aiRecord.ExportAsync(target, channels, serial, model, CancellationToken.None);
                AiExportProgress = LocalizationService.Text("AcquisitionSaved") + Path.GetFileName(target);
            }
            else if (!string.IsNullOrEmpty(acquisitionFailure))
            {
                AiExportProgress = LocalizationService.Text("AcquisitionStopped");
            }
        }
        catch (Exception error)
        {
            ReportAcquisitionRecordError(true, error);
        }
        finally
        {
            // Disposes the token source only after the loop has finished with it, then
            // re-evaluates command states.
            source?.Dispose(); RelayCommand.Refresh();
        }
    }
    /// <summary>
    /// Mirrors AiAcquisitionLoop, but it always reads through the captured session and has no
    /// preview data or pause check.
    /// </summary>
    void TemperatureAcquisitionLoop(CancellationToken token, int generation)
    {
        var session = _device; int channels = TemperatureChannels.Count; int bad=0; int slowCycles=0; bool recordFailed=false;
        var stats = new AcquisitionStatistics(); var report=Stopwatch.StartNew(); double mean=0,actualHz=0; bool limited=false;
        var ui = new AcquisitionUiBuffer<TemperatureSample>(_ui, batch =>
        {
            if (generation != _temperatureGeneration || batch.Count == 0) return;
            var latest = batch[batch.Count - 1];
            if (latest.IsValid) for(int i=0;i<latest.RawValues.Length && i<TemperatureChannels.Count;i++) TemperatureChannels[i].ApplyRaw(latest.RawValues[i]);
            if (TemperatureSamples is SampleCollection<TemperatureSample> retained) retained.AppendBatch(batch, 36000); else foreach (var sample in batch) AddTemperatureSample(sample);
            _temperatureBuilder = CaptureTemperatureBuilder();
            TemperatureRecordElapsed = FormatRecordElapsed(_temperatureRecord.Elapsed); TemperatureRecordFile = string.IsNullOrEmpty(_temperatureRecord.CurrentFile) ? "—" : Path.GetFileName(_temperatureRecord.CurrentFile); TemperatureRecordDirectory = _temperatureRecord.DirectoryPath;
        });
        try
        {
        using var clock = new AcquisitionClock();
        while(!token.IsCancellationRequested)
        {
            clock.WaitNext(TemperaturePollingIntervalMs,token);
            try
            {
                var stopwatch=Stopwatch.StartNew();
                float[] raw=session.ReadTemperatureRawAsync(channels,token).GetAwaiter().GetResult();
                var monotonic=Stopwatch.GetTimestamp(); var now=DateTime.Now;
                var sample=_temperatureBuilder(raw); sample.Timestamp=now; sample.MonotonicTimestamp=monotonic; stats.Add(monotonic); sample.Sequence=stats.Count;
                bad=0;
                try { if(_temperatureRecord.IsRecording) _temperatureRecord.Append(sample,null); } catch(RecordWriteException error){ if(!recordFailed){recordFailed=true;_ui.Post(_=>ReportAcquisitionRecordError(false,error),null);} }
                if(!recordFailed && _temperatureRecord.Error != null){ recordFailed=true; _ui.Post(_=>ReportAcquisitionRecordError(false,_temperatureRecord.Error),null);} 
                ui.Add(sample);
                if(report.ElapsedMilliseconds>=1000)
                {
                    report.Restart(); stats.Refresh(); mean=stats.MeanMs; actualHz=stats.Hertz; slowCycles=actualHz>0&&actualHz<950.0/TemperaturePollingIntervalMs?slowCycles+1:0; limited=slowCycles>=3;
                    var actualMean=mean; var actualFrequency=actualHz; var warning=limited; var response=(int)stopwatch.ElapsedMilliseconds;
                    _ui.Post(_=>{ if(generation!=_temperatureGeneration)return; TemperatureAcquisitionStatus=string.Format(CultureInfo.CurrentCulture,LocalizationService.Text("AcquisitionActualFormat"),actualMean,actualFrequency); TemperatureRateWarning=warning?LocalizationService.Text("AcquisitionRateLimited"):""; TemperatureDiskSpace=GetDiskFreeText(_temperatureRecord.DirectoryPath); ResponseMs=response;},null);
                }
                if(_temperatureRecord.Segments.Length != 0 && !_temperatureRecord.IsRecording && _temperatureRecord.Error == null) break;
            }
            catch(OperationCanceledException){break;}
            catch(Exception error)
            {
                // Only recent valid traffic keeps a failure from counting here.
                if (HasRecentValidTraffic()) bad = 0; else bad++; var sample=new TemperatureSample{Timestamp=DateTime.Now,IsValid=false,Status=error.Message}; ui.Add(sample);
                _ui.Post(_=>{if(generation!=_temperatureGeneration)return;foreach(var channel in TemperatureChannels)channel.MarkStale();ErrorCount++;ShowError(LocalizationService.Text("AcquisitionReadFailed")+FriendlyError(error));},null);
                if(bad>=3 && session!=null){ _ui.Post(_=>{ if(generation==_temperatureGeneration)DisconnectBecauseOfFailure(); },null);break;}
            }
        }
        }
        catch(OperationCanceledException){}
        finally
        {
            ui.Flush(true);
            _ui.Post(_=>{ if(generation==_temperatureGeneration && !token.IsCancellationRequested) StopTemperatureAcquisition(true); },null);
        }
    }
    /// <summary>
    /// Same stop-and-export sequence as FinishAiAcquisitionAsync, using the temperature recorder,
    /// channels and workbook prefix.
    /// </summary>
    async Task FinishTemperatureAcquisitionAsync(Task acquisition, CancellationTokenSource source, bool finalize)
    {
        var serial = SerialNumber;
        var model = Model;
        var channels = new List<TemperatureChannelViewModel>(TemperatureChannels);
        try
        {
            if (acquisition != null) await acquisition;
            var acquisitionFailure = await _temperatureRecord.StopAsync();
            if (finalize && _temperatureRecord.Segments.Length > 0)
            {
                var target = Path.Combine(_temperatureRecord.DirectoryPath, "温度_" + SafeFilePart(serial) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ".xlsx");
                TemperatureExportProgress = LocalizationService.Text("AcquisitionExporting");
                await _temperatureRecord.ExportAsync(target, channels, serial, model, CancellationToken.None);
                TemperatureExportProgress = LocalizationService.Text("AcquisitionSaved") + Path.GetFileName(target);
            }
            else if (!string.IsNullOrEmpty(acquisitionFailure))
            {
                TemperatureExportProgress = LocalizationService.Text("AcquisitionStopped");
            }
        }
        catch (Exception error)
        {
            ReportAcquisitionRecordError(false, error);
        }
        finally
        {
            source?.Dispose(); RelayCommand.Refresh();
        }
    }
    public LogicSceneBankViewModel SceneRules { get; private set; }
    public EventRuleBankViewModel[] EventRuleBanks { get; private set; }
    /// <summary>
    /// When the connected device object changes, clears both rule snapshots and resets both
    /// read-attempt flags, so the new session gets fresh automatic reads.
    /// </summary>
    void EnsureRuleSession()
    {
        if (ReferenceEquals(_ruleSession, _device)) return;
        _ruleSession = _device;
        _timerSnapshot.Clear();
        _sceneSnapshot.Clear();
        _ruleReadAttempted[0] = _ruleReadAttempted[1] = false;
    }
    /// <summary>
    /// Reads automation data automatically only while connected, on automation page 0 or 1, with
    /// scenes initialized and no event operation running.
    /// </summary>
    async void TryAutoReadAutomation()
    {
        if (!IsConnected || _device == null || !IsAutomationPage || AutomationPage > 1 || SceneRules == null || _eventOperationRunning)
            return;
        EnsureRuleSession();
        // Each page is tried at most once per device session, whether that read succeeds or not.
        if (_ruleReadAttempted[AutomationPage])
            return;
        await ReadCurrentAutomationAsync();
    }
    /// <summary>
    /// Editors are locked for the whole span of an event operation.
    /// </summary>
    public bool AutomationEditorEnabled => !_eventOperationRunning;
    void InitializeEventRules()
    {
        SceneRules = new LogicSceneBankViewModel(EventRuleError);
        // Validation passes when the codec accepts the selected scene for its slot; any exception
        // is routed to EventRuleError.
        SceneRules.ValidateCommand = new RelayCommand(() =>
        {
            try { LogicSceneCodec.ValidateForSlot(SceneRules.Selected.Index, SceneRules.Selected.ToSaved().Rule); ShowAutomationResult("AutomationModifyResult", "OperationSuccess", LocalizationService.Text("AutomationValidationSuccess"), true); }
            catch (Exception ex) { EventRuleError(ex); }
        }, () => SceneRules.Selected != null && !_eventOperationRunning);
        SceneRules.SaveCommand = new AsyncRelayCommand(async () =>
        {
            // The busy state frames the save, so the commands are disabled while it runs, and
            // finally always clears it.
            SetEventBusy(true);
            try
            {
                // The document is snapshotted on the UI thread, and only the file write moves to a
                // worker thread.
                var document = SnapshotScenes(); var path = LogicSceneStore.DevicePath(SerialNumber);
                await Task.Run(() => LogicSceneStore.Write(path, document));
                SceneRules.View.Refresh(); ShowAutomationResult("AutomationModifyResult", "OperationSuccess", LocalizationService.Text("AutomationModifySuccess"), true);
            }
            catch (Exception ex) { EventRuleError(ex); }
            finally { SetEventBusy(false); }
        }, () => !_eventOperationRunning);
        // One bank per event-rule kind, joined like the scene bank: validate the selected rule,
        // save the bank to this device's file.
        EventRuleBanks = ((EventRuleKind[])Enum.GetValues(typeof(EventRuleKind))).Select(kind => new EventRuleBankViewModel(kind, EventRuleError)).ToArray();
        foreach (var bank in EventRuleBanks)
        {
            var current = bank;
            // Validating an event rule means converting it to its model; a throw from that
            // conversion is the failure signal.
            current.ValidateCommand = new RelayCommand(() =>
            {
                try { current.Selected.ToModel(); ShowAutomationResult("AutomationModifyResult", "OperationSuccess", LocalizationService.Text("AutomationValidationSuccess"), true); }
                catch (Exception ex) { EventRuleError(ex); }
            }, () => current.Selected != null && !_eventOperationRunning);
            current.SaveCommand = new AsyncRelayCommand(async () =>
            {
                SetEventBusy(true);
                try
                {
                    // Names and Rules come from the same list in the same order, so their indexes
                    // match. If any ToModel call throws, the document is never built and no file
                    // is written.
                    var document = new EventRuleDocument { Format = "RALBELOR-EVENT-RULES", Version = 1, Kind = current.Kind, Names = current.Rules.Select(r => r.PersistedName).ToArray(), Rules = current.Rules.Select(r => r.ToModel()).ToArray() };
                    // Each rule kind gets its own file for the device's serial number.
                    var path = EventRuleStore.DevicePath(SerialNumber, current.Kind);
                    await Task.Run(() => EventRuleStore.Write(path, document));
                    current.View.Refresh(); ShowAutomationResult("AutomationModifyResult", "OperationSuccess", LocalizationService.Text("AutomationModifySuccess"), true);
                }
                catch (Exception ex) { EventRuleError(ex); }
                finally { SetEventBusy(false); }
            }, () => !_eventOperationRunning);
        }
    }
}
