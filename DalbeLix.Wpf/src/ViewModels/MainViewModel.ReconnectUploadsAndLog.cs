/*
 * Keeps per-device AI and AO channel settings, keyed by SerialNumber, in a preference store, and
 * drives the connection lifecycle: a disconnect caused by failures, two reconnect loops that share
 * _reconnectCts, and teardown. It also handles unsolicited DO/DI uploads and uses interval counts
 * with hysteresis to decide when periodic polling must give way to uploads. Transport traffic
 * becomes log entries that can be paused, filtered and exported to CSV. Every user-facing result
 * goes through the single banner set by ShowError and ShowInfo.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;
using DalbeLix.Core.Transport;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Reads the four AO bounds stored for the device, defaulting to 0–10 for voltage and 4–20
        /// for current. These keys have no per-channel prefix, unlike the ones
        /// LoadAoChannelSettings reads.
        /// </summary>
        private void LoadAoRange() { AoVoltageMin = _preferenceStore.GetDouble(SerialNumber, "AoVoltageMin", 0.0); AoVoltageMax = _preferenceStore.GetDouble(SerialNumber, "AoVoltageMax", 10.0); AoCurrentMin = _preferenceStore.GetDouble(SerialNumber, "AoCurrentMin", 4.0); AoCurrentMax = _preferenceStore.GetDouble(SerialNumber, "AoCurrentMax", 20.0); }
        /// <summary>
        /// Checks run in order and stop at the first failure, which puts a banner error prefixed
        /// with the channel code. Equal bounds fail because the tests use &gt;=, and Decimals must
        /// lie in 0–4 inclusive.
        /// </summary>
        private bool ValidateAiRange(AiChannelViewModel channel)
        {
            if (channel.RawMin >= channel.RawMax) { ShowError(channel.Code + " 原始下限必须小于原始上限"); return false; }
            if (channel.RangeMin >= channel.RangeMax) { ShowError(channel.Code + " 量程下限必须小于量程上限"); return false; }
            if (channel.Decimals < 0 || channel.Decimals > 4) { ShowError(channel.Code + " 小数位必须为0–4"); return false; }
            if (string.IsNullOrWhiteSpace(channel.DisplayUnit)) { ShowError(channel.Code + " 显示单位不能为空"); return false; }
            return true;
        }
        /// <summary>
        /// Loads one AI channel from keys such as "AI03.Unit" for channel 3. The channel type is
        /// resolved first because its definition supplies the defaults for unit, raw bounds and
        /// range bounds. Integer settings are stored as doubles and truncated by the int casts.
        /// </summary>
        private void LoadAiRange(AiChannelViewModel channel)
        {
            string prefix = "AI" + channel.Number.ToString("00") + ".";
            // Stored types outside the Current4To20mA..Voltage0To100V span fall back to
            // Current4To20mA. This relies on the enum values being contiguous.
            int typeValue = (int)_preferenceStore.GetDouble(SerialNumber, prefix + "ChannelType", (double)AiChannelType.Current4To20mA);
            if (typeValue < (int)AiChannelType.Current4To20mA || typeValue > (int)AiChannelType.Voltage0To100V)
                typeValue = (int)AiChannelType.Current4To20mA;
            // Must be assigned before the reads below, because they take their defaults from
            // ChannelType.
            channel.ChannelType = AiChannelTypeDefinition.Get((AiChannelType)typeValue);
            channel.DisplayUnit = _preferenceStore.GetString(SerialNumber, prefix + "Unit", channel.ChannelType.Unit);
            channel.RawMin = (int)_preferenceStore.GetDouble(SerialNumber, prefix + "RawMin", channel.ChannelType.RawMinimum);
            channel.RawMax = (int)_preferenceStore.GetDouble(SerialNumber, prefix + "RawMax", channel.ChannelType.RawMaximum);
            channel.RangeMin = _preferenceStore.GetDouble(SerialNumber, prefix + "RangeMin", channel.ChannelType.RangeMinimum);
            channel.RangeMax = _preferenceStore.GetDouble(SerialNumber, prefix + "RangeMax", channel.ChannelType.RangeMaximum);
            channel.Decimals = (int)_preferenceStore.GetDouble(SerialNumber, prefix + "Decimals", 3.0);
            // The default colour cycles through AiColorOptions by index. For example, index 9 with
            // 8 options takes option 1.
            channel.CurveColor = _preferenceStore.GetString(SerialNumber, prefix + "CurveColor", AiColorOptions[channel.Index % AiColorOptions.Count].Value);
            // Stored as "1" or "0". Any other stored text reads as false.
            channel.ZeroCorrection = _preferenceStore.GetString(SerialNumber, prefix + "ZeroCorrection", "0") == "1";
        }
        /// <summary>
        /// Writes the same keys that LoadAiRange reads, so a save followed by a load gives the same
        /// values back. The channel type is written as its integer enum value.
        /// </summary>
        private void SaveAiChannelRange(AiChannelViewModel channel)
        {
            string prefix = "AI" + channel.Number.ToString("00") + ".";
            // A blank name falls back to the channel code, and any other name is trimmed. The
            // normalized value is written back to the channel before it is stored in _nameStore.
            channel.Name = string.IsNullOrWhiteSpace(channel.Name) ? channel.Code : channel.Name.Trim();
            _nameStore.Set(SerialNumber, "AI", channel.Number, channel.Name);
            _preferenceStore.SetString(SerialNumber, prefix + "Unit", channel.DisplayUnit);
            _preferenceStore.SetDouble(SerialNumber, prefix + "RawMin", channel.RawMin);
            _preferenceStore.SetDouble(SerialNumber, prefix + "RawMax", channel.RawMax);
            _preferenceStore.SetDouble(SerialNumber, prefix + "RangeMin", channel.RangeMin);
            _preferenceStore.SetDouble(SerialNumber, prefix + "RangeMax", channel.RangeMax);
            _preferenceStore.SetDouble(SerialNumber, prefix + "Decimals", channel.Decimals);
            _preferenceStore.SetString(SerialNumber, prefix + "CurveColor", channel.CurveColor);
            _preferenceStore.SetString(SerialNumber, prefix + "ZeroCorrection", channel.ZeroCorrection ? "1" : "0");
            _preferenceStore.SetDouble(SerialNumber, prefix + "ChannelType", (int)channel.ChannelType.Type);
        }
        /// <summary>
        /// The null ChannelType check comes first because SaveAoChannelSettings dereferences
        /// ChannelType.Type. AO channels have no raw bounds to check.
        /// </summary>
        private bool ValidateAoSettings(AoChannelViewModel channel)
        {
            if (channel.ChannelType == null) { ShowError(channel.Code + " 请选择输出类型"); return false; }
            if (channel.RangeMin >= channel.RangeMax) { ShowError(channel.Code + " 量程下限必须小于量程上限"); return false; }
            if (channel.Decimals < 0 || channel.Decimals > 4) { ShowError(channel.Code + " 小数位必须为0–4"); return false; }
            if (string.IsNullOrWhiteSpace(channel.DisplayUnit)) { ShowError(channel.Code + " 显示单位不能为空"); return false; }
            return true;
        }
        /// <summary>
        /// Uses the same "AO" + two-digit number + "." key scheme as the AI methods. The type is
        /// resolved first because the default range below depends on it.
        /// </summary>
        private void LoadAoChannelSettings(AoChannelViewModel channel)
        {
            string prefix = "AO" + channel.Number.ToString("00") + ".";
            int typeValue = (int)_preferenceStore.GetDouble(SerialNumber, prefix + "ChannelType", (double)AoChannelType.Current4To20mA);
            // Stored types outside Voltage0To10V..Current4To20mA fall back to Current4To20mA.
            if (typeValue < (int)AoChannelType.Voltage0To10V || typeValue > (int)AoChannelType.Current4To20mA)
                typeValue = (int)AoChannelType.Current4To20mA;
            channel.ChannelType = AoChannelTypeDefinition.Get((AoChannelType)typeValue);
            // Default ranges: Current4To20mA is 4–20, Voltage0To5V is 0–5, and every other type is 0–10.
            double min = channel.ChannelType.Type == AoChannelType.Current4To20mA ? 4.0 : 0.0;
            double max = channel.ChannelType.Type == AoChannelType.Voltage0To5V ? 5.0 : channel.ChannelType.Type == AoChannelType.Current4To20mA ? 20.0 : 10.0;
            channel.DisplayUnit = _preferenceStore.GetString(SerialNumber, prefix + "Unit", channel.ChannelType.Unit);
            channel.RangeMin = _preferenceStore.GetDouble(SerialNumber, prefix + "RangeMin", min);
            channel.RangeMax = _preferenceStore.GetDouble(SerialNumber, prefix + "RangeMax", max);
            channel.Decimals = (int)_preferenceStore.GetDouble(SerialNumber, prefix + "Decimals", 3.0);
        }
        /// <summary>
        /// Unlike the AI save, the name is stored as is, without trimming or a fallback.
        /// ChannelType must be non-null here.
        /// </summary>
        private void SaveAoChannelSettings(AoChannelViewModel channel)
        {
            string prefix = "AO" + channel.Number.ToString("00") + ".";
            _nameStore.Set(SerialNumber, "AO", channel.Number, channel.Name);
            _preferenceStore.SetString(SerialNumber, prefix + "Unit", channel.DisplayUnit);
            _preferenceStore.SetDouble(SerialNumber, prefix + "RangeMin", channel.RangeMin);
            _preferenceStore.SetDouble(SerialNumber, prefix + "RangeMax", channel.RangeMax);
            _preferenceStore.SetDouble(SerialNumber, prefix + "Decimals", channel.Decimals);
            _preferenceStore.SetDouble(SerialNumber, prefix + "ChannelType", (int)channel.ChannelType.Type);
        }
        /// <summary>
        /// Does nothing but show an error when no mode is selected. Any exception from the device
        /// write increments ErrorCount and is reported through FriendlyError.
        /// </summary>
        private async Task WriteRs485Async() 
        {
            if (Rs485Mode == null) { ShowError("请选择485工作模式"); return; }
            try
            {
                await _device.WriteRs485ModeAsync(Rs485Mode.Value, true, SessionToken);
                ShowInfo(LocalizationService.Text("Rs485ConfiguredKeepConnection"));
            }
            catch (Exception ex)
            {
                ErrorCount = ErrorCount + 1;
                ShowError("485模式配置失败：" + FriendlyError(ex));
            }
        }
        /// <summary>
        /// Maps each serial setting through Find against the matching option list, so the editor's
        /// selections refer to items in those lists.
        /// </summary>
        private void ApplyPort(PortEditorViewModel target, PortConfiguration source) { target.Baud = Find(BaudRates, source.BaudRate); target.Parity = Find(Parities, source.Parity); target.StopBits = Find(StopBitsOptions, source.StopBits); }
        /// <summary>
        /// Rebuilds PortNames from the OS. The default string sort is culture-aware and not
        /// numeric, so "COM10" comes before "COM2". A previously selected port that is no longer
        /// present is appended at the end, so the selection survives. With no previous selection,
        /// the first port is chosen, or null if there are none.
        /// </summary>
        private void RefreshPorts()
        {
            string previous = PortName;
            PortNames.Clear();
            string[] ports = SerialPort.GetPortNames();
            Array.Sort(ports);
            foreach (string name in ports) { PortNames.Add(name); }
            if (!string.IsNullOrWhiteSpace(previous) && !PortNames.Contains(previous)) { PortNames.Add(previous); }
            PortName = !string.IsNullOrWhiteSpace(previous) ? previous : (PortNames.Count > 0 ? PortNames[0] : null);
        }
        /// <summary>
        /// Does nothing until a serial number has been identified. Clipboard failures are caught
        /// and reported in the banner, not thrown.
        /// </summary>
        private void CopySerialNumber()
        {
            if (!HasIdentifiedSerialNumber) return;
            try { System.Windows.Clipboard.SetText(SerialNumber); ShowInfo(LocalizationService.Text("SerialNumberCopied")); }
            catch (Exception ex) { ShowError(string.Format(LocalizationService.Text("SerialNumberCopyFailedFormat"), FriendlyError(ex))); }
        }
        private void DisconnectBecauseOfFailure()
        {
            // Continuous DO in Marquee or Flow mode takes priority. Its intent survives the
            // cleanup and a dedicated reconnect loop restores it. Both flags are evaluated before
            // cleanup so they reflect the state at the moment of failure.
            bool doContinuous = _continuousDoIntent && _requestedDoMode.HasValue && (_requestedDoMode.Value == DoAutomationMode.Marquee || _requestedDoMode.Value == DoAutomationMode.Flow);
            // doContinuous always implies network, but that path returns before network is used.
            // Otherwise auto reconnect starts only for network connections with AutoReconnect on,
            // and a serial link stays disconnected.
            bool network = doContinuous || (_activeConnectionKind == ConnectionKind.Network && AutoReconnect);
            CleanupConnection(doContinuous);
            if (doContinuous)
            {
                DoModeDetailText = LocalizationService.Text("DoWaitingForDevice");
                BeginContinuousDoReconnect();
                return;
            }
            ShowError("连续3次通讯失败，连接已断开");
            if (network) BeginAutoReconnect();
        }
        /// <summary>
        /// Runs as a fire-and-forget loop that owns a new token source, after cancelling any
        /// earlier loop. Delays back off as 1, 2, 5, 10 and 30 seconds and then stay at 30: attempt
        /// 0 waits 1 s, attempts 4 and later wait 30 s. The loop ends on cancellation or once
        /// IsConnected is true.
        /// </summary>
        private async void BeginAutoReconnect()
        {
            CancelReconnect();
            var source = new CancellationTokenSource();
            _reconnectCts = source; var token = source.Token;
            SetConnectionState(ConnectionLifecycleState.Reconnecting);
            int[] delays = new[] { 1, 2, 5, 10, 30 };
            int attempt = 0;
            while (!token.IsCancellationRequested && !IsConnected)
            {
                int delay = delays[Math.Min(attempt, delays.Length - 1)];
                ShowInfo("网络将在 " + delay.ToString() + " 秒后自动重连");
                // Cancelling the token makes Task.Delay throw a cancellation exception, which ends
                // the loop at once.
                try { await Task.Delay(delay * 1000, token); }
                catch (OperationCanceledException) { break; }
                // Cancellation can arrive just as the delay completes, so it is checked again
                // before the next connect attempt.
                if (token.IsCancellationRequested) break;
                await ConnectCoreAsync(false, true);
                attempt++;
            }
            // Passes its own source so that a loop already replaced by a newer one leaves the
            // newer loop's state alone.
            FinishReconnect(source);
        }
        /// <summary>
        /// Returns without action when there is no continuous DO intent, or when a reconnect loop
        /// already exists and the state is Reconnecting. That second check prevents a second loop
        /// from replacing the running one. Retries every 1 s with no backoff, and stops as soon as
        /// _continuousDoIntent is cleared.
        /// </summary>
        private async void BeginContinuousDoReconnect()
        {
            if (!_continuousDoIntent || _requestedDoMode == null) return;
            if (_reconnectCts != null && _connectionState == ConnectionLifecycleState.Reconnecting) return;
            CancelReconnect();
            CleanupConnection(true);
            var source = new CancellationTokenSource();
            _reconnectCts = source; var token = source.Token;
            SetConnectionState(ConnectionLifecycleState.Reconnecting);
            while (!token.IsCancellationRequested && !IsConnected && _continuousDoIntent)
            {
                try { await Task.Delay(1000, token); }
                catch (OperationCanceledException) { break; }
                if (token.IsCancellationRequested || !_continuousDoIntent) break;
                await ConnectCoreAsync(false, true);
            }
            FinishReconnect(source);
        }
        /// <summary>
        /// The running loop still holds its own token, so it sees the cancellation. Its later
        /// FinishReconnect call then finds _reconnectCts no longer matches and returns without
        /// disposing the source again.
        /// </summary>
        private void CancelReconnect()
        {
            if (_reconnectCts == null) return;
            _reconnectCts.Cancel(); _reconnectCts.Dispose(); _reconnectCts = null;
            OnPropertyChanged("CanDisconnect"); RelayCommand.Refresh();
        }
        /// <summary>
        /// Only the loop that still owns _reconnectCts clears it and sets the final state from
        /// IsConnected.
        /// </summary>
        private void FinishReconnect(CancellationTokenSource source)
        {
            if (_reconnectCts != source) return;
            _reconnectCts = null; source.Dispose();
            SetConnectionState(IsConnected ? ConnectionLifecycleState.Connected : ConnectionLifecycleState.Disconnected);
        }
        /// <summary>
        /// Entering Disconnecting first keeps CleanupConnection from setting the state itself.
        /// Disconnected is then set explicitly once teardown is complete.
        /// </summary>
        private void Disconnect()
        {
            SetConnectionState(ConnectionLifecycleState.Disconnecting);
            CancelReconnect();
            if (_sessionCts != null) _sessionCts.Cancel();
            StopDoAutomation(false);
            CleanupConnection(false);
            SetConnectionState(ConnectionLifecycleState.Disconnected);
            ShowInfo("连接已断开");
        }
        /// <summary>
        /// With preserveDoIntent, the running DO task is cancelled but DoModeRunning stays true, so
        /// the intent outlives the connection. Teardown order is DO, then the acquisitions, then
        /// the session token. The upload event is unhooked and the transport unsubscribed before it
        /// is disposed. The state is set to Disconnected only when no caller owns the transition
        /// through Reconnecting or Disconnecting.
        /// </summary>
        private void CleanupConnection(bool preserveDoIntent)
        {
            if (preserveDoIntent)
            {
                // The fields are cleared before the old source is cancelled and disposed, so later
                // reads of _doModeCts never see a disposed source.
                CancellationTokenSource doCts = _doModeCts;
                _doModeCts = null;
                _doModeTask = null;
                if (doCts != null) { doCts.Cancel(); doCts.Dispose(); }
                DoModeRunning = true;
            }
            else StopDoAutomation(false);
            StopAiAcquisition(true);
            StopTemperatureAcquisition();
            StopPowerAcquisition();
            if (_sessionCts != null) { _sessionCts.Cancel(); _sessionCts.Dispose(); _sessionCts = null; }
            if (_digitalUploadSource != null) { _digitalUploadSource.DigitalUploadReceived -= DigitalUploadReceived; _digitalUploadSource = null; }
            if (_transport != null) { _transport.Traffic -= TransportTraffic; _transport.Dispose(); _transport = null; }
            // Resets the failure counter and upload flags and rebuilds power circuits with no
            // capabilities. This ensures a later connection starts from a clean state.
            _device = null; _capabilities = null; IsConnected = false; _failures = 0; _activeUploadFlags = 0; BuildPowerCircuits(null); OnPropertyChanged("HasPowerMonitoring"); OnPropertyChanged("PowerRecognitionText");
            // Takes the same lock that UpdateUploadScheduling uses, so the hysteresis counters are
            // never reset partway through an update.
            lock (_uploadStateSync) { _unsafeUploadCycles = 0; _safeUploadCycles = 0; }
            IsUploadDominant = false;
            MarkAllStale();
            if (_connectionState != ConnectionLifecycleState.Reconnecting && _connectionState != ConnectionLifecycleState.Disconnecting) SetConnectionState(ConnectionLifecycleState.Disconnected);
        }
        /// <summary>
        /// The updates run through _ui.Post because they touch UI-bound collections. DO and DI
        /// channels set IsStale directly, and the other channel kinds use MarkStale.
        /// </summary>
        private void MarkAllStale()
        {
            _ui.Post(delegate
            {
                foreach (ChannelViewModel channel in DoChannels) channel.IsStale = true;
                foreach (ChannelViewModel channel in DiChannels) channel.IsStale = true;
                foreach (AiChannelViewModel channel in AiChannels) channel.MarkStale();
                foreach (AoChannelViewModel channel in AoChannels) channel.MarkStale();
                foreach (TemperatureChannelViewModel channel in TemperatureChannels) channel.MarkStale();
                foreach (PowerCircuitViewModel circuit in PowerCircuits) circuit.MarkStale();
                RaiseDiCounts();
            }, null);
        }
        private void RaiseDiCounts() { OnPropertyChanged("DiOnCount"); OnPropertyChanged("DiOffCount"); OnPropertyChanged("DiErrorCount"); }
        /// <summary>
        /// Scheduling and the upload flags (0x01 for DO, 0x02 for any other kind) are updated
        /// before the capability check, so uploads are counted even before capabilities are known.
        /// The number of values must equal the channel count rounded up to whole bytes: 10 DI
        /// channels expect 16 values and 8 expect 8. A mismatch is logged as an error traffic entry
        /// and the values are discarded.
        /// </summary>
        private void DigitalUploadReceived(object sender, DigitalUploadSnapshot snapshot)
        {
            if (snapshot == null) return;
            DeviceCapabilities capabilities = _capabilities;
            UpdateUploadScheduling();
            if (snapshot.Kind == DigitalUploadKind.Do) _activeUploadFlags |= 0x01; else _activeUploadFlags |= 0x02;
            if (capabilities == null) return;
            int effective = snapshot.Kind == DigitalUploadKind.Do ? capabilities.DoCount : capabilities.DiCount;
            if (effective < 1) return;
            int expected = ((effective + 7) / 8) * 8;
            if (snapshot.Values == null || snapshot.Values.Length != expected)
            {
                TransportTraffic(sender, new TrafficEventArgs
                {
                    Timestamp = DateTime.Now, Direction = TrafficDirection.Error, Frame = snapshot.RawFrame,
                    Message = (snapshot.Kind == DigitalUploadKind.Do ? "DO" : "DI") + "主动上传字节数与SN识别通道数不一致",
                    Protocol = snapshot.Protocol, UnitId = snapshot.UnitId, FunctionCode = snapshot.Kind == DigitalUploadKind.Do ? (byte)0x01 : (byte)0x02, Success = false
                });
                return;
            }
            _ui.Post(delegate
            {
                var channels = snapshot.Kind == DigitalUploadKind.Do ? DoChannels : DiChannels;
                // Capping at the effective count ignores the padding bits. For example, 10
                // channels with 16 values update only the first 10.
                int n = Math.Min(effective, Math.Min(channels.Count, snapshot.Values.Length));
                for (int i = 0; i < n; i++) { channels[i].IsOn = snapshot.Values[i]; channels[i].IsStale = false; }
                if (snapshot.Kind == DigitalUploadKind.Di) RaiseDiCounts();
            }, null);
        }
        /// <summary>
        /// Tests whether the upload interval leaves room for polling every active module. The bound
        /// is modules × (max(20, ResponseMs) + CommandGapMs) + 20. With 3 modules, ResponseMs 100
        /// and CommandGapMs 30, that is 410, so a 200 ms interval is unsafe. Dominance switches on
        /// after 3 unsafe samples in a row and off after 5 safe ones.
        /// </summary>
        private void UpdateUploadScheduling()
        {
            IDigitalUploadSource source = _digitalUploadSource;
            if (source == null) return;
            int interval = GetEffectiveDigitalUploadInterval(source);
            int activeModules = 0;
            DeviceCapabilities capabilities = _capabilities;
            if (capabilities != null)
            {
                if (capabilities.DoCount > 0) activeModules++;
                if (capabilities.DiCount > 0) activeModules++;
                if (capabilities.AiCount > 0 && AiRunning) activeModules++;
            }
            activeModules = Math.Max(1, activeModules);
            int safeWindow = Math.Max(20, ResponseMs) + CommandGapMs;
            int lowerBound = activeModules * safeWindow + 20;
            bool unsafeInterval = interval < lowerBound;
            bool transition = false;
            bool dominant;
            lock (_uploadStateSync)
            {
                if (unsafeInterval)
                {
                    _unsafeUploadCycles++;
                    _safeUploadCycles = 0;
                    if (!_uploadDominant && _unsafeUploadCycles >= 3) { _uploadDominant = true; transition = true; }
                }
                else
                {
                    _safeUploadCycles++;
                    _unsafeUploadCycles = 0;
                    if (_uploadDominant && _safeUploadCycles >= 5) { _uploadDominant = false; transition = true; }
                }
                // Captured inside the lock, so the posted notification reports the state as it was
                // decided, and only on an actual transition.
                dominant = _uploadDominant;
            }
            if (transition)
            {
                _ui.Post(delegate
                {
                    OnPropertyChanged("IsUploadDominant");
                    ShowInfo(dominant ? "主动上传速度较高，周期查询已暂停，DO/DI状态由上传数据实时刷新" : "主动上传通讯窗口已恢复，周期查询继续执行");
                }, null);
            }
        }
        /// <summary>
        /// Uploads count as recent within max(TimeoutMs, 3 × interval + 500). With interval 200 and
        /// TimeoutMs 1000 the window is 1100 ms. DateTime.MinValue means no upload has been seen.
        /// </summary>
        private bool IsRecentDigitalUpload()
        {
            IDigitalUploadSource source = _digitalUploadSource;
            if (source == null || source.LastDigitalUploadUtc == DateTime.MinValue) return false;
            int interval = GetEffectiveDigitalUploadInterval(source);
            int freshness = Math.Max(TimeoutMs, (interval * 3) + 500);
            return (DateTime.UtcNow - source.LastDigitalUploadUtc).TotalMilliseconds <= freshness;
        }
        /// <summary>
        /// Requiring recent uploads means a dominant flag left over after uploads stop no longer
        /// pauses polling.
        /// </summary>
        private bool ShouldPausePeriodicQueries()
        {
            lock (_uploadStateSync) { return _uploadConfigurationBusy || (_uploadDominant && IsRecentDigitalUpload()); }
        }
        /// <summary>
        /// Allows a poll only at least CommandGapMs after an upload and with enough time before the
        /// next one. Example with interval 500, ResponseMs 100 and gap 30: the required window is
        /// 150, so an age of 100 leaves 400 and passes, while an age of 400 leaves 100 and fails.
        /// </summary>
        private bool CanSchedulePeriodicDigitalQuery()
        {
            IDigitalUploadSource source = _digitalUploadSource;
            if (source == null || !IsRecentDigitalUpload()) return true;
            if (ShouldPausePeriodicQueries()) return false;
            int interval = GetEffectiveDigitalUploadInterval(source);
            int age = (int)(DateTime.UtcNow - source.LastDigitalUploadUtc).TotalMilliseconds;
            if (age < CommandGapMs) return false;
            int untilNext = interval - age;
            int requiredWindow = Math.Max(50, Math.Max(20, ResponseMs) + CommandGapMs + 20);
            return untilNext >= requiredWindow;
        }
        /// <summary>
        /// Uses the same freshness window as IsRecentDigitalUpload, but measured from
        /// LastValidTrafficUtc.
        /// </summary>
        private bool HasRecentValidTraffic()
        {
            IDigitalUploadSource source = _digitalUploadSource;
            if (source == null || source.LastValidTrafficUtc == DateTime.MinValue) return false;
            int interval = GetEffectiveDigitalUploadInterval(source);
            int freshness = Math.Max(TimeoutMs, (interval * 3) + 500);
            return (DateTime.UtcNow - source.LastValidTrafficUtc).TotalMilliseconds <= freshness;
        }
        /// <summary>
        /// When uploads are active and UploadIntervalMs is at least 100, the smaller of the
        /// estimate and the configured value wins. An estimate of 180 with 250 configured gives
        /// 180, and no estimate gives 250. Without active uploads, a configured value of 50 and no
        /// estimate give 100.
        /// </summary>
        private int GetEffectiveDigitalUploadInterval(IDigitalUploadSource source)
        {
            int interval = source == null ? 0 : source.EstimatedDigitalUploadIntervalMs;
            bool explicitInterval = (_activeUploadFlags & (0x01 | 0x02)) != 0 && UploadIntervalMs >= 100;
            if (explicitInterval) interval = interval <= 0 ? UploadIntervalMs : Math.Min(interval, UploadIntervalMs);
            if (interval <= 0)
            {
                // A requested interval of 0 is "device event waiting", not a 100 ms guarantee.
                interval = ((_activeUploadFlags & (0x01 | 0x02)) != 0 && UploadIntervalMs == 0) ? Math.Max(5000, TimeoutMs) : Math.Max(100, UploadIntervalMs);
            }
            return interval;
        }
        /// <summary>
        /// RTU read frames with function codes 01–04 that are either unsolicited or have a message
        /// mentioning CRC count as upload-cycle samples and re-run scheduling. When the event has
        /// no protocol, the label falls back to the connection kind.
        /// </summary>
        private void TransportTraffic(object sender, TrafficEventArgs e)
        {
            if (_digitalUploadSource != null && e.FunctionCode >= 0x01 && e.FunctionCode <= 0x04 && e.Protocol != null && e.Protocol.IndexOf("RTU", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (e.IsUnsolicited || (e.Message != null && e.Message.IndexOf("CRC", StringComparison.OrdinalIgnoreCase) >= 0)))
                UpdateUploadScheduling();
            CommunicationLogEntry entry = new CommunicationLogEntry
            {
                Timestamp = e.Timestamp, Direction = e.Direction, DirectionText = DirectionText(e.Direction),
                Protocol = e.Protocol ?? (_activeConnectionKind == ConnectionKind.Serial ? "Modbus RTU" : "Modbus TCP"),
                UnitId = e.UnitId, FunctionCode = e.FunctionCode, FunctionText = FunctionText(e.FunctionCode),
                FrameHex = CommunicationLogEntry.FormatFrame(e.Protocol, e.Frame), Length = e.Frame == null ? 0 : e.Frame.Length,
                ElapsedMilliseconds = e.ElapsedMilliseconds, Success = e.Success, IsUnsolicited = e.IsUnsolicited,
                ResultText = e.Direction == TrafficDirection.Error || !e.Success ? "异常" : (e.IsUnsolicited ? (string.IsNullOrWhiteSpace(e.Message) ? "主动上传" : e.Message) : "成功"),
                Message = e.Message
            };
            // During AI polling faster than 100 ms, entries go to _acquisitionTraffic instead of
            // causing one UI post per frame. Otherwise Flush(true) is called on that buffer before
            // this entry is posted.
            if (AiRunning && AiPollingIntervalMs < 100 && _acquisitionTraffic != null) _acquisitionTraffic.Add(entry);
            else
            {
                if (_acquisitionTraffic != null) _acquisitionTraffic.Flush(true);
                _ui.Post(delegate
                {
                    // While the log is paused, entries queue up to 2000 and the oldest are dropped
                    // first.
                    if (IsLogPaused)
                    {
                        _pausedCommunicationLogs.Enqueue(entry);
                        while (_pausedCommunicationLogs.Count > 2000) _pausedCommunicationLogs.Dequeue();
                    }
                    else AddCommunicationLogEntry(entry, true);
                }, null);
            }
        }
        /// <summary>
        /// Pausing only sets the flag. Entries are buffered in TransportTraffic until the log is
        /// resumed here.
        /// </summary>
        private void ToggleLogPause()
        {
            if (!IsLogPaused) { IsLogPaused = true; return; }
            IsLogPaused = false;
            CommunicationLogEntry latest = null;
            // On resume, all buffered entries are appended and the list is trimmed back to 2000.
            // The newest entry is selected only when the log page is showing.
            while (_pausedCommunicationLogs.Count > 0) { latest = _pausedCommunicationLogs.Dequeue(); CommunicationLogs.Add(latest); }
            while (CommunicationLogs.Count > 2000) CommunicationLogs.RemoveAt(0);
            if (latest != null && IsLogPage) SelectedLog = latest;
            RelayCommand.Refresh();
        }
        /// <summary>
        /// Keeps at most 2000 entries by removing the oldest at index 0.
        /// </summary>
        private void AddCommunicationLogEntry(CommunicationLogEntry entry, bool selectLatest)
        {
            CommunicationLogs.Add(entry);
            while (CommunicationLogs.Count > 2000) CommunicationLogs.RemoveAt(0);
            if (selectLatest && IsLogPage) SelectedLog = entry;
            RelayCommand.Refresh();
        }
        /// <summary>
        /// Items that are not log entries are rejected. An empty direction filter or the
        /// all-directions label matches every entry, and any other value must equal DirectionText
        /// exactly. The search text is trimmed and matched against the frame hex with ordinal
        /// ignore-case comparison, and against the function text and message with current-culture
        /// ignore-case comparison.
        /// </summary>
        private bool FilterLog(object item)
        {
            CommunicationLogEntry entry = item as CommunicationLogEntry; if (entry == null) return false;
            if (!string.IsNullOrEmpty(LogDirectionFilter) && LogDirectionFilter != "全部方向" && entry.DirectionText != LogDirectionFilter) return false;
            if (string.IsNullOrWhiteSpace(LogSearchText)) return true;
            string text = LogSearchText.Trim();
            return (entry.FrameHex ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (entry.FunctionText ?? string.Empty).IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                (entry.Message ?? string.Empty).IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
        /// <summary>
        /// Exports every entry in CommunicationLogs whatever the active filter. The file is UTF-8
        /// with a byte order mark. Text fields are quoted through Csv, and numeric fields are
        /// written unquoted.
        /// </summary>
        private void ExportLog()
        {
            SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV文件|*.csv", FileName = "山河智控通讯日志_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                System.Text.StringBuilder csv = new System.Text.StringBuilder();
                csv.AppendLine("时间,方向,协议,Unit ID,功能码,长度,耗时,结果,报文,说明");
                foreach (CommunicationLogEntry entry in CommunicationLogs)
                    csv.Append(Csv(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"))).Append(',').Append(Csv(entry.DirectionText)).Append(',').Append(Csv(entry.Protocol)).Append(',').Append(entry.UnitId).Append(',').Append(entry.FunctionCodeText).Append(',').Append(entry.Length).Append(',').Append(entry.ElapsedMilliseconds).Append(',').Append(Csv(entry.ResultText)).Append(',').Append(Csv(entry.FrameHex)).Append(',').Append(Csv(entry.Message)).AppendLine();
                File.WriteAllText(dialog.FileName, csv.ToString(), new System.Text.UTF8Encoding(true));
                ShowInfo("通讯日志已导出：" + dialog.FileName);
            }
            catch (Exception ex) { ShowError("导出日志失败：" + ex.Message); }
        }
        /// <summary>
        /// ShowError and ShowInfo share one banner, so the last call wins.
        /// </summary>
        private void ShowError(string text) { BannerIsError = true; BannerText = text; }
        private void ShowInfo(string text) { BannerIsError = false; BannerText = text; }
        /// <summary>
        /// Passes through the messages of timeout, format, argument and not-supported exceptions.
        /// UnauthorizedAccessException, which serial ports raise when a port is in use, gets a
        /// fixed port-busy hint. Any other message containing "timeout" is replaced with a generic
        /// hint to check the communication settings.
        /// </summary>
        private static string FriendlyError(Exception ex) { if (ex is ModbusTimeoutException) return ex.Message; if (ex is UnauthorizedAccessException) return "串口被占用或没有访问权限"; if (ex is FormatException || ex is ArgumentException || ex is NotSupportedException) return ex.Message; return ex.Message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ? "连接超时，请检查通讯参数是否与硬件匹配" : ex.Message; }
        /// <summary>
        /// The range is inclusive. The ArgumentException it throws carries a readable message,
        /// which FriendlyError passes through unchanged.
        /// </summary>
        private static ushort ToUShort(int value, int min, int max, string name) { if (value < min || value > max) throw new ArgumentException(name + "必须为" + min.ToString() + "–" + max.ToString()); return (ushort)value; }
        /// <summary>
        /// These labels are also the values that FilterLog compares against LogDirectionFilter.
        /// </summary>
        private static string DirectionText(TrafficDirection direction) { switch (direction) { case TrafficDirection.Transmit: return "发送"; case TrafficDirection.Receive: return "接收"; case TrafficDirection.Unsolicited: return "主动上传"; case TrafficDirection.Error: return "异常"; default: return "信息"; } }
        /// <summary>
        /// Function code 0 is labelled as system information. Unlisted codes show as two-digit hex,
        /// so 0x2B becomes "2B" followed by the label.
        /// </summary>
        private static string FunctionText(byte function) { switch (function) { case 0x01: return "01 读线圈"; case 0x02: return "02 读离散输入"; case 0x03: return "03 读保持寄存器"; case 0x04: return "04 读输入寄存器"; case 0x05: return "05 写单线圈"; case 0x06: return "06 写单寄存器"; case 0x0F: return "0F 写多个线圈"; case 0x10: return "10 写多个寄存器"; default: return function == 0 ? "系统信息" : function.ToString("X2") + " 功能码"; } }
        /// <summary>
        /// Always wraps the value in quotes and doubles any embedded quotes, so a"b becomes "a""b".
        /// Null becomes "".
        /// </summary>
        private static string Csv(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Blank input becomes UNKNOWN, and each invalid file-name character becomes an underscore,
        /// so "A/B" becomes "A_B".
        /// </summary>
        private static string SafeFilePart(string value) { string result = string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value; foreach (char ch in Path.GetInvalidFileNameChars()) result = result.Replace(ch, '_'); return result; }
        /// <summary>
        /// Each option's label is the value's own decimal text.
        /// </summary>
        private static ObservableCollection<OptionItem<int>> Options(int[] values) { ObservableCollection<OptionItem<int>> result = new ObservableCollection<OptionItem<int>>(); foreach (int value in values) result.Add(new OptionItem<int>(value.ToString(), value)); return result; }
    }
}
