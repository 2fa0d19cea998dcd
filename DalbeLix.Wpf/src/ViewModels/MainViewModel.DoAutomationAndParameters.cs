/*
 * Runs the software-timed DO modes (marquee, flow and irrigation) and handles the digital, analog,
 * port and upload settings of the connected device. A start validates the mode parameters, cancels
 * and awaits any earlier run, then links a new token source to the session token. That source and
 * its task are kept in _doModeCts and _doModeTask, and a run clears them only while they still
 * refer to its own source. Channel settings are stored per SerialNumber in _preferenceStore and
 * _nameStore, while the DO mode timing is stored under "GLOBAL". Device parameter reads and writes
 * catch their own failures, raise ErrorCount and show a message. _loadedParameters holds a clone
 * of the last read, which restore and the offset change depend on.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;
using DalbeLix.Core.Services;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Marquee and flow are started with a continuous intent; irrigation is not. On a start
        /// made during the await, the version check drops the older call.
        /// </summary>
        private async Task StartDoAutomationAsync(DoAutomationMode mode)
        {
            // Validation runs before any cancel, so bad parameters show an error and leave a run
            // that is already going untouched.
            if (!ValidateDoModeParameters()) return;
            // Awaiting the old run lets its catch and finally finish before the new source and
            // task are stored. The device state may have changed during that await, so
            // CanUseDoAutomation is checked again afterwards, and a start made during the await
            // supersedes this one.
            var start = ++_doModeStartVersion;
            var previousTask = CancelDoAutomation();
            if (previousTask != null) await previousTask.ConfigureAwait(true);
            if (start != _doModeStartVersion || !CanUseDoAutomation()) return;
            // This flag decides two things. On failure, a continuous mode waits for the device
            // instead of showing an error. In the finally block of RunDoAutomationAsync, it
            // decides whether the running display is reset.
            _continuousDoIntent = mode == DoAutomationMode.Marquee || mode == DoAutomationMode.Flow;
            _requestedDoMode = mode;
            StartDoAutomationWorker(mode);
        }

        /// <summary>
        /// Returns silently when there is no session, the session is being cancelled or there are
        /// no DO channels. In that case no token source or task is stored.
        /// </summary>
        private void StartDoAutomationWorker(DoAutomationMode mode)
        {
            if (_sessionCts == null || _sessionCts.IsCancellationRequested || DoChannels.Count == 0) return;
            // Linking to the session token means that ending the session also cancels the run,
            // without any call to CancelDoAutomation.
            var source = CancellationTokenSource.CreateLinkedTokenSource(_sessionCts.Token);
            _doModeCts = source;
            DoModeParametersOpen = false;
            DoModeRunning = true;
            CurrentDoModeText = mode == DoAutomationMode.Flow ? "流水模式" : mode == DoAutomationMode.Marquee ? "跑马模式" : "轮灌模式";
            DoModeDetailText = "软件定时下发指令";
            // The task is stored but not awaited here. CancelDoAutomation hands it back later so
            // the next start can await it.
            _doModeTask = RunDoAutomationAsync(mode, source);
        }

        private async Task RunDoAutomationAsync(DoAutomationMode mode, CancellationTokenSource source)
        {
            try
            {
                if (mode == DoAutomationMode.Marquee) await RunMarqueeAsync(source.Token);
                else if (mode == DoAutomationMode.Flow) await RunFlowAsync(source.Token);
                else await RunIrrigationAsync(source.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation is caught above and never counts as an error. Only real failures
                // reach this point.
                ErrorCount++;
                // A marquee or flow run that fails while its intent is still set is handed to the
                // reconnect logic. Irrigation failures, and failures after the intent was cleared,
                // are shown as an error instead.
                if (_continuousDoIntent && (mode == DoAutomationMode.Marquee || mode == DoAutomationMode.Flow))
                {
                    DoModeDetailText = LocalizationService.Text("DoWaitingForDevice");
                    BeginContinuousDoReconnect();
                }
                else ShowError(CurrentDoModeText + "执行失败：" + FriendlyError(ex));
            }
            finally
            {
                // CancelDoAutomation clears _doModeCts and disposes the source itself. A cancelled
                // run therefore fails this check, so it does not dispose the source twice and does
                // not wipe the fields of a newer run.
                if (ReferenceEquals(_doModeCts, source))
                {
                    source.Dispose();
                    _doModeCts = null;
                    _doModeTask = null;
                    // With continuous intent the running flag and mode text stay as they are even
                    // though the task has ended. Only a stop clears the intent.
                    if (!_continuousDoIntent)
                    {
                        DoModeRunning = false;
                        CurrentDoModeText = "正常控制";
                        DoModeDetailText = "软件定时模式已停止";
                    }
                }
            }
        }

        /// <summary>
        /// For more than 32 channels, the current local states are sent along as the previous
        /// pattern; for 32 or fewer, null is passed. The local channels are updated only after the
        /// device call returns, so a failed write leaves them unchanged. states must not be longer
        /// than DoChannels, because the loop indexes the channels by states.Length.
        /// </summary>
        private async Task ApplyDoPatternAsync(bool[] states, CancellationToken token)
        {
            bool[] previous = null;
            if (DoChannels.Count > 32)
            {
                previous = new bool[DoChannels.Count];
                for (int index = 0; index < previous.Length; index++) previous[index] = DoChannels[index].IsOn;
            }
            await _device.SetDoStatesCompatibleAsync(states, previous, token);
            for (int index = 0; index < states.Length; index++)
            {
                DoChannels[index].IsOn = states[index];
                DoChannels[index].IsStale = false;
            }
        }

        private static Task DelaySecondsAsync(double seconds, CancellationToken token)
        {
            // The value is rounded to milliseconds, negatives become 0 and the result is capped at
            // int.MaxValue. For example, 2.5 s gives 2500 ms and -1 s gives 0.
            return Task.Delay((int)Math.Min(int.MaxValue, Math.Max(0, Math.Round(seconds * 1000.0))), token);
        }

        private static Task DelayTenthsAsync(int tenths, CancellationToken token)
        {
            // checked makes an overflow throw instead of wrapping. The largest valid step, 36000
            // tenths, gives 3 600 000 ms, which is one hour.
            return Task.Delay(checked(tenths * 100), token);
        }

        private async Task RefreshDoStateForAutomationAsync(CancellationToken token)
        {
            // The loop stops at the shorter of the reply and the channel list, so a reply of a
            // different length does not index out of range.
            var states = await _device.ReadDoAsync(DoChannels.Count, token).ConfigureAwait(true);
            for (int index = 0; index < states.Length && index < DoChannels.Count; index++)
            {
                DoChannels[index].IsOn = states[index];
                DoChannels[index].IsStale = false;
            }
        }

        /// <summary>
        /// The fields are detached before Cancel, so the finally block of the cancelled run sees a
        /// different source and leaves the state alone. The display is reset at once.
        /// _continuousDoIntent is not changed here. The old task is returned so a caller can await
        /// its cleanup.
        /// </summary>
        private Task CancelDoAutomation()
        {
            var task = _doModeTask;
            var source = _doModeCts;
            _doModeCts = null;
            _doModeTask = null;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();
            }
            DoModeRunning = false;
            CurrentDoModeText = "正常控制";
            DoModeDetailText = "软件定时模式已停止";
            return task;
        }

        /// <summary>
        /// Clearing the intent and the requested mode first stops a continuous mode from being
        /// resumed. The task is not awaited. The outputs are not touched, so the channels keep
        /// their last pattern.
        /// </summary>
        private void StopDoAutomation(bool showMessage)
        {
            // This is captured before CancelDoAutomation sets DoModeRunning to false, so the
            // message appears only when a mode was actually running.
            bool wasRunning = DoModeRunning;
            _continuousDoIntent = false;
            _requestedDoMode = null;
            CancelDoAutomation();
            if (showMessage && wasRunning) ShowInfo("DO软件定时模式已停止，通道保持当前状态");
        }

        /// <summary>
        /// Allowed ranges: step 1–36000 tenths (0.1 s to 1 h), hold 0.1–1440 minutes, and overlap
        /// from 0 up to below the hold time in seconds. For example, a 5-minute hold allows an
        /// overlap under 300 s. The NaN checks matter because every comparison with NaN is false,
        /// so NaN would slip past the range tests.
        /// </summary>
        private bool ValidateDoModeParameters()
        {
            if (DoStepTenths < 1 || DoStepTenths > 36000)
            {
                ShowError(LocalizationService.Text("DoStepTenthsRange"));
                return false;
            }
            if (double.IsNaN(DoIrrigationMinutes) || double.IsInfinity(DoIrrigationMinutes) ||
                DoIrrigationMinutes < 0.1 || DoIrrigationMinutes > 1440)
            {
                ShowError("轮灌保持时间必须为0.1–1440分钟");
                return false;
            }
            if (double.IsNaN(DoIrrigationOverlapSeconds) || double.IsInfinity(DoIrrigationOverlapSeconds) ||
                DoIrrigationOverlapSeconds < 0 || DoIrrigationOverlapSeconds >= DoIrrigationMinutes * 60.0)
            {
                ShowError("轮灌重叠时间必须大于等于0，并小于轮灌保持时间");
                return false;
            }
            return true;
        }

        private void LoadDoModeParameters()
        {
            double tenths;
            // The global step in tenths is preferred. Failing that, the older per-device value in
            // seconds is converted, so 2.5 s becomes 25 tenths. The default is 20 tenths, which is
            // 2 s.
            if (_preferenceStore.TryGetDouble("GLOBAL", "DO.Mode.StepTenths", out tenths)) DoStepTenths = (int)Math.Round(tenths);
            else DoStepTenths = _preferenceStore.TryGetDouble(SerialNumber, "DO.Mode.StepSeconds", out var legacy) ? (int)Math.Round(legacy * 10.0) : 20;
            DoIrrigationMinutes = _preferenceStore.GetDouble("GLOBAL", "DO.Mode.IrrigationMinutes", 5.0);
            DoIrrigationOverlapSeconds = _preferenceStore.GetDouble("GLOBAL", "DO.Mode.IrrigationOverlapSeconds", 2.0);
            // If any loaded value fails validation, all three values go back to their defaults
            // together. ValidateDoModeParameters also shows its error message when this happens
            // during loading.
            if (!ValidateDoModeParameters())
            {
                DoStepTenths = 20;
                DoIrrigationMinutes = 5.0;
                DoIrrigationOverlapSeconds = 2.0;
            }
        }

        private void SaveDoModeParameters()
        {
            // Nothing is saved unless all three values are valid. They are stored under "GLOBAL",
            // so every device shares them.
            if (!ValidateDoModeParameters()) return;
            _preferenceStore.SetDouble("GLOBAL", "DO.Mode.StepTenths", DoStepTenths);
            _preferenceStore.SetDouble("GLOBAL", "DO.Mode.IrrigationMinutes", DoIrrigationMinutes);
            _preferenceStore.SetDouble("GLOBAL", "DO.Mode.IrrigationOverlapSeconds", DoIrrigationOverlapSeconds);
            DoModeParametersOpen = false;
            ShowInfo("DO软件定时模式参数已保存");
        }

        private async Task ToggleDoAsync(object parameter)
        {
            // The direct cast throws for a parameter of another type, and this happens before the
            // try block, so IsPending is never set in that case.
            var channel = (ChannelViewModel)parameter;
            channel.IsPending = true;
            try
            {
                // Uses the confirmed mode and seconds, not values still being edited in the
                // settings panel. Mode 0 is a plain on/off toggle that flips the local IsOn.
                var mode = channel.ConfirmedMomentaryModeValue;
                if (mode == 0)
                {
                    bool desired = !channel.IsOn;
                    await _device.SetDoAsync(channel.Index, desired, SessionToken).ConfigureAwait(true);
                    channel.IsOn = desired;
                    channel.IsStale = false;
                    ShowInfo(channel.Code + (desired ? " 已打开" : " 已关闭"));
                }
                else
                {
                    // Throwing here sends the request to the catch block, which marks the channel
                    // stale and shows the message.
                    if (!channel.SupportsMomentary) throw new InvalidOperationException("当前通道不支持点动模式");
                    ushort durationTenths = ToMomentaryTenths(channel.ConfirmedMomentarySeconds);
                    await _device.WriteMomentaryAsync(channel.Index, mode, durationTenths, SessionToken).ConfigureAwait(true);
                    // After the momentary command there is a short pause, and then all DO states
                    // are read back from the device instead of being assumed locally.
                    await Task.Delay(50, SessionToken).ConfigureAwait(true);
                    var states = await _device.ReadDoAsync(DoChannels.Count, SessionToken).ConfigureAwait(true);
                    for (int index = 0; index < states.Length && index < DoChannels.Count; index++)
                    {
                        DoChannels[index].IsOn = states[index];
                        DoChannels[index].IsStale = false;
                    }
                    ShowInfo(channel.Code + " " + channel.ModeDisplayText + "已执行");
                }
            }
            catch (Exception ex)
            {
                // A failed command marks the channel stale, because its local IsOn may no longer
                // match the device.
                channel.IsStale = true;
                ErrorCount++;
                ShowError(channel.Code + " 控制失败：" + FriendlyError(ex));
            }
            finally
            {
                channel.IsPending = false;
            }
        }

        private void ToggleModePopup(object parameter)
        {
            var channel = parameter as ChannelViewModel;
            if (channel == null) return;
            // Only one mode popup is open at a time. The popup still opens for a channel without
            // momentary support, alongside the error message.
            foreach (var item in DoChannels)
                if (!ReferenceEquals(item, channel)) item.IsModeOpen = false;
            channel.IsModeOpen = !channel.IsModeOpen;
            if (!channel.SupportsMomentary)
                ShowError("当前协议仅定义1–32路点动寄存器，" + channel.Code + " 暂不可配置");
        }

        private void LoadDoChannelSettings(ChannelViewModel channel)
        {
            // Channels without momentary support always load mode 0. A stored value outside 0–2
            // also falls back to 0, and a fraction such as 1.5 is cut to 1 by the cast.
            double rawMode = channel.SupportsMomentary
                ? _preferenceStore.GetDouble(SerialNumber, "DO.Channel." + channel.Number + ".MomentaryMode", 0)
                : 0;
            ushort mode = rawMode >= 0 && rawMode <= 2 ? (ushort)rawMode : (ushort)0;
            channel.MomentaryMode = Find(MomentaryModes, mode);
            double seconds = _preferenceStore.GetDouble(SerialNumber, "DO.Channel." + channel.Number + ".MomentarySeconds", 1.0);
            // Stored seconds outside 0–6553.5 fall back to 1.0. ConfirmMomentaryMode then makes
            // the loaded values the confirmed ones that ToggleDoAsync uses.
            channel.MomentarySeconds = seconds < 0 || seconds > 6553.5 ? 1.0 : seconds;
            channel.ConfirmMomentaryMode();
        }

        /// <summary>
        /// The 6553.5 s limit times 10 gives 65535, the largest ushort. Rounding is away from zero,
        /// so 1.25 s becomes 12.5 and then 13 tenths.
        /// </summary>
        private static ushort ToMomentaryTenths(double seconds)
        {
            if (seconds < 0 || seconds > 6553.5)
                throw new InvalidOperationException("点动时间必须为0–6553.5秒");
            return (ushort)Math.Round(seconds * 10, MidpointRounding.AwayFromZero);
        }

        private void SaveDoChannelSettings()
        {
            // The first pass only validates. If any channel is invalid, it returns before a single
            // name or setting is stored.
            foreach (var channel in DoChannels)
            {
                if (channel.SupportsMomentary && channel.MomentaryMode == null)
                {
                    ShowError(channel.Code + " 请选择通道工作模式");
                    return;
    }
                if (channel.SupportsMomentary)
                {
                    if (channel.MomentarySeconds < 0 || channel.MomentarySeconds > 6553.5)
                    {
                        ShowError(channel.Code + " 点动时间必须为0–6553.5秒");
                        return;
                    }
                }
            }

            // The second pass commits the names and confirms the edited modes before storing them,
            // so the stored values match what ToggleDoAsync will use.
            foreach (var channel in DoChannels)
            {
                channel.CommitNameEdit();
                _nameStore.Set(SerialNumber, channel.Kind, channel.Number, channel.Name);
                if (channel.SupportsMomentary)
                {
                    channel.ConfirmMomentaryMode();
                    _preferenceStore.SetDouble(SerialNumber,
                        "DO.Channel." + channel.Number + ".MomentaryMode", channel.ConfirmedMomentaryModeValue);
                    _preferenceStore.SetDouble(SerialNumber,
                        "DO.Channel." + channel.Number + ".MomentarySeconds", channel.ConfirmedMomentarySeconds);
                }
            }
            DoChannelSettingsOpen = false;
            ShowInfo(LocalizationService.Text("DigitalChannelSettingsSaved"));
        }

        private void EditChannelName(object parameter)
        {
            var channel = parameter as ChannelViewModel;
            if (channel == null) return;
            var name = MainWindow.EditChannelName(channel.Code, channel.Name);
            // A null result means the dialog was cancelled. A whitespace-only name is stored as
            // empty, and any other name is stored trimmed.
            if (name == null) return;
            channel.Name = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
            channel.BeginNameEdit();
            _nameStore.Set(SerialNumber, channel.Kind, channel.Number, channel.Name);
        }

        private void ToggleDoChannelSettings()
        {
            // Edit state is started only when the panel opens. Opening the DO panel closes the DI
            // panel, and the DI method does the reverse.
            if (!DoChannelSettingsOpen)
                foreach (var channel in DoChannels) channel.BeginDoSettingsEdit();
            DoChannelSettingsOpen = !DoChannelSettingsOpen;
            if (DoChannelSettingsOpen) DiChannelSettingsOpen = false;
        }

        private void ToggleDiChannelSettings()
        {
            if (!DiChannelSettingsOpen)
                foreach (var channel in DiChannels) channel.BeginNameEdit();
            DiChannelSettingsOpen = !DiChannelSettingsOpen;
            if (DiChannelSettingsOpen) DoChannelSettingsOpen = false;
        }

        private void SaveDigitalChannelNames(ObservableCollection<ChannelViewModel> channels, bool closeDoPanel)
        {
            foreach (var channel in channels)
            {
                channel.CommitNameEdit();
                _nameStore.Set(SerialNumber, channel.Kind, channel.Number, channel.Name);
            }
            // The flag picks which of the two panels closes, so one method serves both DO and DI
            // names.
            if (closeDoPanel) DoChannelSettingsOpen = false; else DiChannelSettingsOpen = false;
            ShowInfo(LocalizationService.Text("DigitalChannelNamesSaved"));
        }

        private void ToggleAiRangePopup(object parameter)
        {
            var channel = parameter as AiChannelViewModel;
            if (channel == null) return;
            foreach (var item in AiChannels) if (!ReferenceEquals(item, channel)) item.IsRangeOpen = false;
            channel.IsRangeOpen = !channel.IsRangeOpen;
        }

        private void SaveAiRange(object parameter)
        {
            var channel = parameter as AiChannelViewModel;
            if (channel == null) return;
            if (!ValidateAiRange(channel)) return;
            SaveAiChannelRange(channel);
            channel.IsRangeOpen = false;
            ShowInfo(channel.Code + " 量程转换设置已保存");
        }

        /// <summary>
        /// Validates the source range once, then copies it to every other AI channel and saves each
        /// one. The source is saved as well.
        /// </summary>
        private void CopyAiRange(object parameter)
        {
            var source = parameter as AiChannelViewModel;
            if (source == null) return;
            if (!ValidateAiRange(source)) return;
            foreach (var target in AiChannels)
            {
                if (ReferenceEquals(target, source)) continue;
                // The target's name is saved and put back around CopyRangeFrom, so only the range
                // settings are shared.
                string name = target.Name; target.CopyRangeFrom(source); target.Name = name;
                SaveAiChannelRange(target);
            }
            SaveAiChannelRange(source);
            ShowInfo(source.Code + " 量程转换设置已复制到其他AI通道");
        }

        private void ToggleAoSettings(object parameter)
        {
            var channel = parameter as AoChannelViewModel;
            if (channel == null) return;
            foreach (var item in AoChannels) if (!ReferenceEquals(item, channel)) item.IsSettingsOpen = false;
            channel.IsSettingsOpen = !channel.IsSettingsOpen;
        }

        private void SaveAoSettings(object parameter)
        {
            var channel = parameter as AoChannelViewModel;
            if (channel == null || !ValidateAoSettings(channel)) return;
            SaveAoChannelSettings(channel);
            channel.IsSettingsOpen = false;
            ShowInfo(channel.Code + " 量程转换设置已保存");
        }

        private void CopyAoSettings(object parameter)
        {
            var source = parameter as AoChannelViewModel;
            if (source == null || !ValidateAoSettings(source)) return;
            foreach (var target in AoChannels)
            {
                if (ReferenceEquals(target, source)) continue;
                target.CopySettingsFrom(source);
                SaveAoChannelSettings(target);
            }
            SaveAoChannelSettings(source);
            ShowInfo(source.Code + " 量程转换设置已复制到其他AO通道");
        }

        /// <summary>
        /// A second click while a write is pending is ignored. A target value that fails
        /// TryGetTargetRaw shows its error without contacting the device.
        /// </summary>
        private async Task WriteAoOutputAsync(object parameter)
        {
            var channel = parameter as AoChannelViewModel;
            if (channel == null || _device == null || channel.IsPending) return;
            short raw; string error;
            if (!channel.TryGetTargetRaw(out raw, out error)) { ShowError(channel.Code + "：" + error); return; }
            channel.IsPending = true;
            try
            {
                short readback;
                try
                {
                    // Because of ConfigureAwait(false), the code after this await may run off the
                    // UI thread. Every view-model change after it therefore goes through _ui.Post.
                    readback = await _device.WriteAoRawAsync(channel.Index, raw, SessionToken).ConfigureAwait(false);
                    _ui.Post(_ =>
                    {
                        // The display shows the raw value read back from the device, not the
                        // requested one. The register shown is 800 plus the index, so index 2
                        // shows register 802.
                        channel.ApplyRaw(readback);
                        ShowInfo(channel.Code + " 输出设置成功，寄存器" + (800 + channel.Index) + "=" + readback);
                    }, null);
                }
                catch (Exception ex) { _ui.Post(_ => { ErrorCount++; ShowError(channel.Code + " 输出失败：" + FriendlyError(ex)); }, null); }
            }
            finally { _ui.Post(_ => channel.IsPending = false, null); }
        }

        private async Task ReadParametersAsync()
        {
            try
            {
                var values = await _device.ReadAllParametersAsync(SessionToken).ConfigureAwait(true);
                // A clone is stored so the snapshot stays separate from the object passed to
                // ApplyParameters.
                _loadedParameters = Clone(values);
                ApplyParameters(values);
                ShowInfo("设备参数读取成功");
                RelayCommand.Refresh();
            }
            catch (Exception ex) { ErrorCount++; ShowError("读取参数失败：" + FriendlyError(ex)); }
        }

        private void RestoreParameters()
        {
            // Without a previous read there is nothing to restore. Cloning again keeps the
            // snapshot reusable for later restores.
            if (_loadedParameters == null) return;
            ApplyParameters(Clone(_loadedParameters));
            ShowInfo("已恢复最近一次读取值，未写入设备");
        }

        private void ApplyParameters(DeviceParameterConfiguration values)
        {
            OffsetAddress = values.OffsetAddress.ToString();
            DeviceAddressText = values.DeviceAddress.ToString();
            // DevicePorts must hold at least three editors. Indexes 0–2 receive ports 1–3.
            ApplyPort(DevicePorts[0], values.Port1);
            ApplyPort(DevicePorts[1], values.Port2);
            ApplyPort(DevicePorts[2], values.Port3);
            RelayMemory = values.RelayPowerLossMemory;
            RelayMode = Find(RelayModes, values.RelayMode);
            RelayTimeTenths = values.RelayWorkTimeTenths;
            DiFilterCount = values.DiFilterCount;
            UploadDo = values.UploadDo;
            UploadDi = values.UploadDi;
            UploadAi = values.UploadAi;
            UploadTemperature = values.UploadTemperature;
            SelectedUploadFormat = values.UploadFormat;
            // The current upload flags are taken from what the device reported.
            // WriteUploadFlagsAsync compares against this value to detect a shutdown.
            _activeUploadFlags = DeviceService.BuildUploadFlags(values.UploadDo, values.UploadDi, values.UploadAi, values.UploadTemperature);
            // The device gives the interval in tenths of a second, so a value of 5 is shown as 500
            // ms.
            UploadIntervalMs = values.UploadIntervalTenths * 100;
            AiRefresh = values.AiRefreshCount;
            AiFilter = values.AiFilterCount;
            AiZero = values.AiZeroThreshold;
            SensorRefresh = values.SensorRefreshCount;
            SensorFilter = values.SensorFilterCount;
            AoMemory = values.AoPowerLossMemory;
            Rs485Mode = Find(Rs485Modes, values.Rs485Mode);
        }

        private async Task WriteOffsetAsync()
        {
            // The offset must parse as 0–250. A parameter read must have been done first, and the
            // user must confirm the change.
            if (!ushort.TryParse(OffsetAddress, out ushort value) || value > 250)
            {
                ShowError(LocalizationService.Text("OffsetRangeError"));
                return;
            }
            if (_loadedParameters == null)
            {
                ShowError("请先读取参数再修改偏移地址");
                return;
            }
            if (MessageBox.Show(LocalizationService.Text("OffsetSingleDeviceConfirm"),
                LocalizationService.Text("PowerResetConfirmTitle"), MessageBoxButton.OKCancel,
                MessageBoxImage.Exclamation) != MessageBoxResult.OK)
                return;
            try
            {
                await _device.WriteOffsetRawAsync(value, SessionToken).ConfigureAwait(true);
                // After the write, the device is found again at its new address. That address
                // replaces SerialAddress or UnitId, depending on the connection kind, before the
                // reconnect.
                var newAddress = await _device.DiscoverDeviceAddressAsync(SessionToken).ConfigureAwait(true);
                if (_activeConnectionKind == ConnectionKind.Serial) SerialAddress = newAddress;
                else UnitId = newAddress;
                CleanupConnection(false);
                await ConnectCoreAsync(false, false).ConfigureAwait(true);
                if (!IsConnected)
                    throw new ModbusException("新地址已写入，但自动重连失败。请使用地址 " + newAddress + " 手动连接");
                await ReadParametersAsync().ConfigureAwait(true);
                ShowInfo("偏移地址配置成功，已使用新设备地址 " + newAddress + " 重新连接");
            }
            catch (Exception ex) { ErrorCount++; ShowError("偏移地址可能已生效：" + FriendlyError(ex)); }
        }

        private async Task WritePortAsync(object parameter)
        {
            var port = (PortEditorViewModel)parameter;
            try
            {
                // On a serial connection, port 1 is the link in use. The local baud, parity and
                // stop bits are changed to match before the forced reconnect.
                if (_activeConnectionKind == ConnectionKind.Serial && port.Number == 1)
                {
                    if (MessageBox.Show("修改当前通讯串口参数后将立即重新连接。", "确认通讯参数",
                        MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK)
                        return;
                    await _device.WritePortRawAsync(1, port.ToConfiguration(), SessionToken).ConfigureAwait(true);
                    SerialBaud = port.Baud;
                    SerialParity = port.Parity;
                    SerialStopBits = port.StopBits;
                    CleanupConnection(false);
                    await ConnectCoreAsync(false, false).ConfigureAwait(true);
                    if (!IsConnected)
                        throw new ModbusException("新串口参数已写入，但自动重连失败，请使用新参数手动连接");
                    ShowInfo("串口1参数配置成功并已重新连接");
                }
                else
                {
                    // Other ports, and port 1 over a network connection, are written through
                    // WritePortAsync without any reconnect.
                    await _device.WritePortAsync(port.Number, port.ToConfiguration(), SessionToken).ConfigureAwait(true);
                    ShowInfo("串口" + port.Number + "配置成功并已回读确认");
                }
            }
            catch (Exception ex) { ErrorCount++; ShowError("串口" + port.Number + "配置失败：" + FriendlyError(ex)); }
        }

        private async Task WriteDioOutputAsync()
        {
            try
            {
                // A RelayMode of null would throw at .Value inside the try, and it would be
                // reported like any other failure.
                var time = ToUShort(RelayTimeTenths, 0, 65535, "继电器工作时间");
                await _device.WriteDioOutputAsync(RelayMemory, RelayMode.Value, time, SessionToken).ConfigureAwait(true);
                ShowInfo("继电器工作参数配置成功");
            }
            catch (Exception ex) { ErrorCount++; ShowError("继电器工作参数配置失败：" + FriendlyError(ex)); }
        }

        private async Task WriteDiFilterAsync()
        {
            try { await _device.WriteDiFilterAsync(ToUShort(DiFilterCount, 0, 100, "DI滤波次数"), SessionToken).ConfigureAwait(true); ShowInfo("DI滤波参数配置成功"); }
            catch (Exception ex) { ErrorCount++; ShowError("DI滤波参数配置失败：" + FriendlyError(ex)); }
        }

        private async Task WriteUploadFlagsAsync()
        {
            bool closingDigitalUpload = false;
            try
            {
                var target = DeviceService.BuildUploadFlags(UploadDo, UploadDi, UploadAi, UploadTemperature);
                var current = _activeUploadFlags;
                // A shutdown is detected when a bit among the two low bits is set in current and
                // cleared in target. For example, current 0x03 and target 0x01 give 0x03 & ~0x01 =
                // 0x02, which is true.
                closingDigitalUpload = (current & 0x03 & ~target) != 0;
                _uploadConfigurationBusy = closingDigitalUpload;
                // The callback runs through _ui.Post to show each attempt while the upload is
                // being turned off.
                await _device.WriteUploadFlagsAsync(UploadDo, UploadDi, UploadAi, UploadTemperature,
                    SelectedUploadFormat, current, attempt => _ui.Post(_ => ShowInfo("正在关闭主动上传，第" + attempt + "次尝试"), null), SessionToken).ConfigureAwait(true);
                // The tracked flags and the snapshot change only after the write succeeds, so a
                // later restore shows what the device now holds.
                _activeUploadFlags = target;
                if (_loadedParameters != null)
                {
                    _loadedParameters.UploadDo = UploadDo;
                    _loadedParameters.UploadDi = UploadDi;
                    _loadedParameters.UploadAi = UploadAi;
                    _loadedParameters.UploadTemperature = UploadTemperature;
                    _loadedParameters.UploadFormat = SelectedUploadFormat;
                }
                ShowInfo("主动上传通道配置成功");
            }
            catch (Exception ex) { ErrorCount++; ShowError("主动上传配置失败：" + FriendlyError(ex)); }
            finally { if (closingDigitalUpload) _uploadConfigurationBusy = false; }
        }

        private async Task WriteUploadIntervalAsync()
        {
            try
            {
                // 0 is allowed; any other value must be 100–6553500 ms. The value is sent in
                // tenths, rounded away from zero, so 150 ms becomes 2 and 6553500 ms becomes
                // 65535.
                if (UploadIntervalMs < 0 || (UploadIntervalMs > 0 && (UploadIntervalMs < 100 || UploadIntervalMs > 6553500)))
                    throw new ArgumentException("上传间隔必须为0或100–6553500毫秒");
                var tenths = (ushort)Math.Round(UploadIntervalMs / 100.0, MidpointRounding.AwayFromZero);
                await _device.WriteUploadIntervalAsync(tenths, SessionToken).ConfigureAwait(true);
                ShowInfo("主动上传间隔配置成功");
            }
            catch (Exception ex) { ErrorCount++; ShowError("上传间隔配置失败：" + FriendlyError(ex)); }
        }

        private async Task WriteAiAsync()
        {
            // The three values are converted before the device call is made, in argument order.
            try { await _device.WriteAiParametersAsync(ToUShort(AiRefresh, 0, 65535, "AI刷新次数"), ToUShort(AiFilter, 0, 65535, "AI滤波次数"), ToUShort(AiZero, 0, 65535, "AI零点阈值"), SessionToken).ConfigureAwait(true); ShowInfo("模拟量输入采集参数配置成功"); }
            catch (Exception ex) { ErrorCount++; ShowError("模拟量输入参数配置失败：" + FriendlyError(ex)); }
        }

        private async Task WriteSensorAsync()
        {
            try { await _device.WriteSensorParametersAsync(ToUShort(SensorRefresh, 0, 65535, "传感器刷新次数"), ToUShort(SensorFilter, 0, 65535, "传感器滤波次数"), SessionToken).ConfigureAwait(true); ShowInfo("传感器采集参数配置成功"); }
            catch (Exception ex) { ErrorCount++; ShowError("传感器参数配置失败：" + FriendlyError(ex)); }
        }

        private async Task WriteAoMemoryAsync()
        {
            try { await _device.WriteAoMemoryAsync(AoMemory, SessionToken).ConfigureAwait(true); ShowInfo("模拟量输出掉电记忆配置成功"); }
            catch (Exception ex) { ErrorCount++; ShowError("AO掉电记忆配置失败：" + FriendlyError(ex)); }
        }

        /// <summary>
        /// The lower limit must be below the upper one for both voltage and current. The values are
        /// kept per SerialNumber in local preferences only, and nothing is sent to the device.
        /// </summary>
        private void SaveAoRange()
        {
            if (AoVoltageMin >= AoVoltageMax || AoCurrentMin >= AoCurrentMax)
            {
                ShowError("量程下限必须小于上限");
                return;
            }
            _preferenceStore.SetDouble(SerialNumber, "AoVoltageMin", AoVoltageMin);
            _preferenceStore.SetDouble(SerialNumber, "AoVoltageMax", AoVoltageMax);
            _preferenceStore.SetDouble(SerialNumber, "AoCurrentMin", AoCurrentMin);
            _preferenceStore.SetDouble(SerialNumber, "AoCurrentMax", AoCurrentMax);
            ShowInfo("AO量程已作为软件参数保存，不写入设备");
        }
    }
}
