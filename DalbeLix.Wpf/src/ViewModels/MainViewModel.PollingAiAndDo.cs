/*
 * Handles the connection settings, rebuilding the channel lists from what the device reports,
 * background polling of DO/DI, AI acquisition and recording, and batch DO commands.
 * ApplyCapabilities clears and refills the DO, DI, AI and AO collections, and that resets
 * everything the other methods read. PollLoopAsync, the AI loop and the record tasks can resume
 * off the UI thread, so they pass UI changes through _ui.Post. AI acquisition follows a set order:
 * StartAiAcquisition sets up a cancellation source and a session task, and StopAiAcquisition
 * cancels it and keeps the finishing task in _aiStopTask, which blocks a new start until it
 * completes. Each batch DO command first cancels DO automation. It then writes to the device and
 * marks channels stale when a write fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The guard skips both notifications and command refresh when the state is unchanged. Any
        /// real change re-raises the three status properties that depend on it and re-evaluates
        /// every command's CanExecute.
        /// </summary>
        private void SetConnectionState(ConnectionLifecycleState value)
        {
            if (_connectionState == value) return;
            _connectionState = value;
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(ConnectionActionText));
            OnPropertyChanged(nameof(CanDisconnect));
            RelayCommand.Refresh();
        }

        /// <summary>
        /// Both ranges are inclusive: 200 and 10000 ms pass and 199 throws; a gap of 0 passes and
        /// -1 or 1001 throws. Nothing is changed, and the ArgumentException carries the message
        /// meant for the user.
        /// </summary>
        private void ValidateConnectionSettings()
        {
            if (TimeoutMs < 200 || TimeoutMs > 10000) throw new ArgumentException("响应超时必须为200–10000毫秒");
            if (CommandGapMs < 0 || CommandGapMs > 1000) throw new ArgumentException("发送指令间隔必须为0–1000毫秒");
        }

        /// <summary>
        /// Loads into backing fields directly, bypassing the property setters, so no change
        /// notifications are raised here.
        /// </summary>
        private void LoadConnectionPreferences()
        {
            var value = _connectionPreferenceStore.Load();
            // Any stored tab other than 1 falls back to 0, so 2 or -1 both select tab 0.
            _connectionTab = value.ConnectionTab == 1 ? 1 : 0;
            _portName = value.PortName;
            _serialBaud = Find(BaudRates, value.BaudRate);
            _serialParity = Find(Parities, value.Parity);
            _serialStop = Find(StopBitsOptions, value.StopBits);
            _serialAddress = value.SerialAddress;
            _ipAddress = value.IpAddress;
            _tcpPort = value.TcpPort;
            _unitId = value.UnitId;
            _timeoutMs = value.TimeoutMs;
            _commandGapMs = value.CommandGapMs;
            _serialRetry = value.SerialRetry;
            _networkRetry = value.NetworkRetry;
            _autoReconnect = value.AutoReconnect;
        }

        private void SaveConnectionPreferences()
        {
            // Nothing is written until _connectionPreferencesReady is set. Any exception from the
            // store is swallowed, so a failed save never reaches the caller.
            if (!_connectionPreferencesReady) return;
            try
            {
                _connectionPreferenceStore.Save(new ConnectionPreferences
                {
                    ConnectionTab = ConnectionTab,
                    PortName = PortName,
                    BaudRate = SerialBaud == null ? 9600 : SerialBaud.Value,
                    Parity = SerialParity == null ? Parity.None : SerialParity.Value,
                    StopBits = SerialStopBits == null ? StopBits.One : SerialStopBits.Value,
                    SerialAddress = SerialAddress,
                    IpAddress = IpAddress,
                    TcpPort = TcpPort,
                    UnitId = UnitId,
                    TimeoutMs = TimeoutMs,
                    CommandGapMs = CommandGapMs,
                    SerialRetry = SerialRetry,
                    NetworkRetry = NetworkRetry,
                    AutoReconnect = AutoReconnect
                });
            }
            catch { }
        }

        private void ApplyCapabilities(DeviceCapabilities capabilities)
        {
            // Replaces every channel collection from the new capabilities. Handlers are detached
            // from the old channel objects first, so discarded channels no longer raise selection
            // or curve notifications.
            _capabilities=capabilities;
            SerialNumber = capabilities.SerialNumber;
            Model = capabilities.ModelName;
            foreach (var channel in AiChannels) channel.PropertyChanged -= AiChannelPropertyChanged;
            foreach (var item in DoChannels) item.PropertyChanged -= DoChannelPropertyChanged;
            DoChannels.Clear(); DiChannels.Clear(); AiChannels.Clear();AoChannels.Clear();
            // Each DO channel takes its stored name, keyed by serial number, "DO" and the 1-based
            // channel number. IsDense is set for every channel once the count passes 32, e.g. all
            // 48 channels of a 48-DO device. The handler is attached after LoadDoChannelSettings,
            // so loading does not trigger selection refreshes.
            for (int i=0;i<capabilities.DoCount;i++){var c=new ChannelViewModel(i,"DO",_nameStore.Get(capabilities.SerialNumber,"DO",i+1));c.IsDense=capabilities.DoCount>32;LoadDoChannelSettings(c);c.PropertyChanged+=DoChannelPropertyChanged;DoChannels.Add(c);}
            OnPropertyChanged(nameof(SelectedDoCount));
            RelayCommand.Refresh();
            for (int i=0;i<capabilities.DiCount;i++){var c=new ChannelViewModel(i,"DI",_nameStore.Get(capabilities.SerialNumber,"DI",i+1));c.IsDense=capabilities.DiCount>32;DiChannels.Add(c);}
            // The AI count is clamped to 0..32. A device reporting 40 gets 32 channels plus the
            // error on the next check, and a negative count builds none.
            int aiCount=Math.Min(32,Math.Max(0,capabilities.AiCount));
            for (int i=0;i<aiCount;i++)
            {
                var c=new AiChannelViewModel(i,_nameStore.Get(capabilities.SerialNumber,"AI",i+1));
                // All AI channels share the same option lists and the same save and copy command
                // instances.
                c.UnitOptions=AiUnitOptions;c.ColorOptions=AiColorOptions;c.DecimalOptions=AiDecimalOptions;c.ChannelTypeOptions=AiChannelTypes;c.SaveCommand=SaveAiRangeCommand;c.CopyCommand=CopyAiRangeCommand;
                LoadAiRange(c);c.PropertyChanged+=AiChannelPropertyChanged;AiChannels.Add(c);
            }
            if (capabilities.AiCount>32)ShowError("当前AI协议仅定义保持寄存器0–31，设备返回的AI通道数量超过32路");
            // The AO count is clamped to 0..64 in the same way, and anything above 64 is reported
            // but not built.
            int aoCount=Math.Min(64,Math.Max(0,capabilities.AoCount));
            for (int i=0;i<aoCount;i++)
            {
                var channel=new AoChannelViewModel(i,_nameStore.Get(capabilities.SerialNumber,"AO",i+1));
                channel.UnitOptions=AiUnitOptions;
                channel.DecimalOptions=AiDecimalOptions;
                channel.ChannelTypeOptions=AoChannelTypes;
                channel.SaveCommand=SaveAoSettingsCommand;
                channel.CopyCommand=CopyAoSettingsCommand;
                channel.WriteCommand=WriteAoOutputCommand;
                LoadAoChannelSettings(channel);
                AoChannels.Add(channel);
            }
            if (capabilities.AoCount>64)ShowError("当前AO协议仅支持寄存器800起的64路输出，设备返回的AO通道数量超过64路");
            BuildTemperatureChannels(capabilities);
            BuildPowerCircuits(capabilities);
            LoadDoModeParameters();
            LoadAoRange();
            LoadAutomationPreferences();
            // Raised after all collections are rebuilt, so bindings read counts and flags that
            // match the new channels.
            OnPropertyChanged(nameof(DoCount));OnPropertyChanged(nameof(DiCount));OnPropertyChanged(nameof(AiCount));OnPropertyChanged(nameof(AiDisplayCount));OnPropertyChanged(nameof(AiCurrentValuesPanelWidth));OnPropertyChanged(nameof(AoCount));OnPropertyChanged(nameof(AoDisplayCount));OnPropertyChanged(nameof(TemperatureCount));OnPropertyChanged(nameof(HasPowerMonitoring));OnPropertyChanged(nameof(HasAiParameters));OnPropertyChanged(nameof(HasSensorParameters));OnPropertyChanged(nameof(AiSelectedCurveCount));
            // Runs last because recovery receives the freshly built AiChannels.
            BeginAiRecovery();
        }

        private void BeginAiRecovery()
        {
            // Skipped when there are no AI channels or the serial number is blank or the
            // placeholder "—".
            if (AiChannels.Count == 0 || string.IsNullOrWhiteSpace(SerialNumber) || SerialNumber == "—") return;
            try
            {
                var recoveryTask=AiRecordService.RecoverIncompleteAsync(SerialNumber,AiChannels,Model,CancellationToken.None);
                _aiRecoveryTask=recoveryTask;
                // The continuation marshals back through _ui.Post. It shows a message only for a
                // positive recovered count or a fault; a cancelled task or a count of zero stays
                // silent.
                recoveryTask.ContinueWith(task=>_ui.Post(_=>
                {
                    if (task.Status==TaskStatus.RanToCompletion && task.Result>0)ShowInfo("已恢复生成 " + task.Result + " 个异常退出前的AI记录文件");
                    else if (task.IsFaulted)ShowError("AI未完成记录恢复失败：" + task.Exception.GetBaseException().Message);
                }, null));
            }
            catch (Exception ex)
            {
                // Catches only exceptions thrown synchronously while starting the recovery call;
                // later faults are handled in the continuation.
                ShowError("AI未完成记录检查失败：" + ex.Message);
            }
        }

        private void AiChannelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only curve-selection changes matter here, because they change AiSelectedCurveCount.
            if (e.PropertyName == nameof(AiChannelViewModel.IsCurveSelected))
            {
                OnPropertyChanged(nameof(AiSelectedCurveCount));
            }
        }

        private void SetAllAiCurveSelections(bool selected)
        {
            foreach (var channel in AiChannels)
            {
                channel.IsCurveSelected = selected;
            }
            // Raised once more after the loop, so the count is current even if no channel value
            // changed.
            OnPropertyChanged(nameof(AiSelectedCurveCount));
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            // The loop runs until the token is cancelled or three failures in a row force a
            // disconnect.
            while (!token.IsCancellationRequested)
            {
                bool waitAfterFailure = false;
                try
                {
                    // While periodic queries are paused, the loop only checks every 100 ms and
                    // keeps the failure count at zero.
                    if (ShouldPausePeriodicQueries())
                    {
                        _failures = 0;
                        await Task.Delay(100, token).ConfigureAwait(false);
                        continue;
                    }
                    int interval;
                    // The interval is taken even when auto polling is off, so the loop keeps
                    // ticking at the page's rate without sending queries.
                    if(SelectedPage==0){if(DoAutoPolling&&DoChannels.Count>0)await PollDoAsync(false,token);interval=DoPollingIntervalMs;}
                    else if(SelectedPage==1){if(DiAutoPolling&&DiChannels.Count>0)await PollDiAsync(false,token);interval=DiPollingIntervalMs;}
                    else
                    {
                        // Pages other than 0 and 1 poll both DO and DI once per second.
                        if(DoChannels.Count>0)await PollDoAsync(false,token);
                        if(DiChannels.Count>0)await PollDiAsync(false,token);
                        interval=1000;
                    }
                    // A successful pass resets the consecutive-failure count. The delay has a
                    // floor of 100 ms, so a 50 ms interval becomes 100.
                    _failures = 0;await Task.Delay(Math.Max(100,interval),token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    waitAfterFailure = true;
                    // A failure is not counted while queries are paused or valid traffic was seen
                    // recently, so one failed query among good ones does not lead to a disconnect.
                    if (ShouldPausePeriodicQueries() || HasRecentValidTraffic())
                    {
                        _failures = 0;
                    }
                    else
                    {
                        // Counts only consecutive failures. Each one marks every channel stale and
                        // posts an error; the third in a row posts a disconnect to the UI thread
                        // and ends the loop.
                        _failures++;
                        MarkAllStale();
                        _ui.Post(_ => { ErrorCount++; ShowError("轮询失败：" + FriendlyError(ex)); }, null);
                        if (_failures >= 3)
                        {
                            _ui.Post(_ => DisconnectBecauseOfFailure(), null);
                            break;
                        }
                    }
                }
                // After any failure the loop waits 200 ms before trying again, and cancellation
                // during that wait ends the loop.
                if (waitAfterFailure)
                {
                    try { await Task.Delay(200, token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        /// <summary>
        /// Refreshes only the current page once: DO on page 0, DI on page 1, AO on page 3, and
        /// nothing on other pages. Every exception is swallowed, so callers never see a failure.
        /// </summary>
        private async Task PollSelectedOnceAsync()
        {
            try
            {
                if (SelectedPage == 0 && DoChannels.Count > 0) await PollDoAsync(false, SessionToken);
                else if (SelectedPage == 1 && DiChannels.Count > 0) await PollDiAsync(false, SessionToken);
                else if (SelectedPage == 3 && AoChannels.Count > 0) await ReadAoAsync(false, SessionToken);
            }
            catch { }
        }

        private async Task PollDoAsync(bool report,CancellationToken token)
        {
            // A call with report false is a periodic poll and is skipped when
            // CanSchedulePeriodicDigitalQuery refuses. A call with report true bypasses that check
            // and confirms with a message.
            if(_device==null || DoChannels.Count==0) return;
            if(!report && !CanSchedulePeriodicDigitalQuery()) return;
            var watch=Stopwatch.StartNew();
            // Exceptions from the read are not caught here. They reach the caller, and
            // PollLoopAsync counts them as failures.
            var values=await _device.ReadDoAsync(DoChannels.Count,token);
            watch.Stop();
            _ui.Post(_=>
            {
                // Updates only the first min(values, channels) entries, so extra values are
                // ignored and channels past the returned length keep their old state and stale
                // flag.
                for (int i=0;i<values.Length&&i<DoChannels.Count;i++){DoChannels[i].IsOn=values[i];DoChannels[i].IsStale=false;}
                ResponseMs=(int)watch.ElapsedMilliseconds;if(report)ShowInfo("DO状态已更新");
            }, null);
        }

        private async Task PollDiAsync(bool report,CancellationToken token)
        {
            // Mirrors PollDoAsync for inputs and also refreshes the DI count properties after
            // applying values.
            if(_device==null || DiChannels.Count==0) return;
            if(!report && !CanSchedulePeriodicDigitalQuery()) return;
            var watch=Stopwatch.StartNew();
            var values=await _device.ReadDiAsync(DiChannels.Count,token);
            watch.Stop();
            _ui.Post(_=>
            {
                for(int i=0;i<values.Length&&i<DiChannels.Count;i++){DiChannels[i].IsOn=values[i];DiChannels[i].IsStale=false;}
                ResponseMs=(int)watch.ElapsedMilliseconds;RaiseDiCounts();
                if(report)ShowInfo("DI状态已更新");
            }, null);
        }

        private async Task ReadAoAsync(bool report,CancellationToken token)
        {
            // AO reads have no periodic-query gate; callers decide when to read.
            if(_device==null || AoChannels.Count==0) return;
            var watch=Stopwatch.StartNew();
            var values=await _device.ReadAoRawAsync(AoChannels.Count,token).ConfigureAwait(false);
            watch.Stop();
            _ui.Post(_=>
            {
                int count=Math.Min(values.Length,AoChannels.Count);
                for (int i=0;i<count;i++)AoChannels[i].ApplyRaw(values[i]);
                ResponseMs=(int)watch.ElapsedMilliseconds;
                if(report)ShowInfo("AO当前输出已读取");
            }, null);
        }

        private void StartAiAcquisition()
        {
            // Refuses to start while already running, with no AI channels, or while a previous
            // stop is still finishing.
            if(AiRunning || AiChannels.Count==0||(_aiStopTask!=null && !_aiStopTask.IsCompleted))return;
            // Each start increments _aiGeneration and hands the new number to the session and
            // acquisition loop.
            _aiGeneration++;AiAcquisitionStatus="—";AiRateWarning=string.Empty;AiSamples.Clear();
            // The channel list and serial number are copied now, so a later rebuild of AiChannels
            // does not change the running session.
            var channels=new List<AiChannelViewModel>(AiChannels);string serial=SerialNumber;var duration=SelectedRecordDuration(AiRecordDuration);
            _aiBuilder=CaptureAiBuilder();
            // Linked to the session's source when there is one, so ending the session also cancels
            // acquisition; otherwise the source stands alone.
            _aiCts=_sessionCts==null?new CancellationTokenSource():CancellationTokenSource.CreateLinkedTokenSource(_sessionCts.Token);
            AiRunning=true;var token=_aiCts.Token;_aiTask=StartAiSessionAsync(channels,serial,duration,token,_aiGeneration);
        }

        private async Task StartAiSessionAsync(IList<AiChannelViewModel> channels,string serial,TimeSpan duration,CancellationToken token,int generation)
        {
            try
            {
                // Opening the record runs on the thread pool; a token already cancelled aborts
                // before anything is created.
                await Task.Run(()=>{token.ThrowIfCancellationRequested();_aiRecord.Start(serial,channels.Count,duration,channels);});
                // Resumes on the captured context because the await has no ConfigureAwait(false),
                // so these properties are set on the calling context.
                AiRecordFile=Path.GetFileName(_aiRecord.CurrentFile);AiRecordDirectory=_aiRecord.DirectoryPath;AiRecordElapsed="00:00:00";AiExportProgress=LocalizationService.Text("AcquisitionRecording");
            }
            catch(OperationCanceledException)
            {
                return;
            }
            catch(Exception ex)
            {
                // Other record errors are reported, then execution falls through, so the
                // acquisition loop still starts unless the token is cancelled.
                ReportAcquisitionRecordError(true,ex);
            }
            if(token.IsCancellationRequested)return;
            // LongRunning gives the loop a dedicated thread. StartNew gets CancellationToken.None,
            // so only the loop itself observes cancellation.
            await Task.Factory.StartNew(()=>AiAcquisitionLoop(token,generation),CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
        }

        private void PauseAiAcquisition()
        {
            // Pausing is a stop with finalize set to true.
            StopAiAcquisition(true);
            ShowInfo("AI采集已暂停，曲线数据已保留");
        }

        private void StopAiAcquisition(bool finalize)
        {
            // Ignored while an earlier stop is still running, or when there is neither a source
            // nor a running flag.
            if(_aiStopTask!=null && !_aiStopTask.IsCompleted)return;
            if(_aiCts==null && !AiRunning)return;
            // _aiCts is cleared before Cancel, so a re-entrant call finds nothing to stop, and
            // AiRunning drops at once rather than after the loop exits.
            var token=_aiCts;_aiCts=null;if(token!=null)token.Cancel();AiRunning=false;
            // The finishing task is kept in _aiStopTask, which blocks StartAiAcquisition until it
            // completes.
            _aiStopTask=FinishAiAcquisitionAsync(_aiTask,token,finalize);
        }

        /// <summary>
        /// Async void, so every exception has to be caught here. It uses CancellationToken.None, so
        /// the export is not cancelled with the session.
        /// </summary>
        private async void FinalizeAiRecordAsync(string target)
        {
            try
            {
                AiExportProgress = "正在生成Excel";
                await _aiRecord.ExportAsync(target, AiChannels, SerialNumber, Model, CancellationToken.None);
                AiExportProgress = "已保存 " + Path.GetFileName(target);
                RelayCommand.Refresh();
            }
            catch(Exception ex)
            {
                AiExportProgress = "Excel生成失败";
                ShowError("AI自动保存Excel失败：" + ex.Message);
            }
        }

        private static string GetDiskFreeText(string path)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(path));
                // Converts bytes to GiB with one decimal, e.g. 53,687,091,200 bytes gives 50.0 GB.
                // Any failure, such as a path without a root, returns the unknown text instead.
                return "磁盘剩余 " + (drive.AvailableFreeSpace / 1024d / 1024d / 1024d).ToString("F1", CultureInfo.CurrentCulture) + " GB";
            }
            catch { return "磁盘空间未知"; }
        }

        private AiSample BuildAiSample(short[] raw,bool valid,string status)
        {
            // Both arrays match raw.Length, so entries with no matching channel stay 0.
            var electrical=new double[raw.Length];
            var engineering=new double[raw.Length];
            for (int i=0;i<raw.Length && i<AiChannels.Count;i++)
            {
                // Electrical value is the raw value times InputScale.
                var ch=AiChannels[i];electrical[i]=raw[i]*ch.InputScale;
                // Linear map from [RawMin, RawMax] to [RangeMin, RangeMax]. With raw 0..10000
                // mapped to 0..100, a raw 2500 gives 25. A zero raw span yields 0 instead of
                // dividing by zero.
                engineering[i]=ch.RawMax==ch.RawMin?0:ch.RangeMin+(raw[i]-ch.RawMin)*(ch.RangeMax-ch.RangeMin)/(ch.RawMax-ch.RawMin);
            }
            return new AiSample{Timestamp=DateTime.Now,RawValues=raw,ElectricalValues=electrical,
                EngineeringValues=engineering,IsValid=valid,Status=status};
        }

        private short[] GeneratePreviewAiRaw(double seconds)
        {
            var result=new short[AiChannels.Count];
            for (int i=0;i<result.Length;i++)
            {
                // A synthetic sine for previews: base 3000+500i, amplitude 700+12i, angular rate
                // 0.6+0.015i, phase 0.7i. At 0 s, channel 0 gives 3000, and channel 2 gives
                // 4000+sin(1.4)·724 ≈ 4713.
                double baseValue=3000+i*500;double wave=Math.Sin(seconds*(0.6+i*0.015)+i*0.7)*(700+i*12);
                // The value is clamped to the short range before the cast, so high channel indexes
                // saturate at 32767 instead of wrapping.
                result[i]=(short)Math.Max(short.MinValue,Math.Min(short.MaxValue,baseValue+wave));
            }
            return result;
        }

        private void AddAiSample(AiSample sample)
        {
            AiSamples.Add(sample);
            // The cap is one hour of points at the polling interval with a floor of 600: 500 ms
            // gives 7200, and 10 s gives 360, raised to 600.
            int maxPoints=Math.Max(600,3600000/Math.Max(100,AiPollingIntervalMs));
            // Trimming starts only once the count is more than 100 over the cap and then removes
            // at most 100 of the oldest. With a cap of 7200, 7301 samples trim to 7201, so
            // RemoveAt(0) does not run on every add.
            if(AiSamples.Count>maxPoints+100)for (int i=0;i<100 && AiSamples.Count>maxPoints;i++)AiSamples.RemoveAt(0);
        }

        private async Task ExportAiAsync()
        {
            // Falls back to the default root when the last record folder no longer exists, and
            // creates it so the dialog can open there.
            var folder=Directory.Exists(AiRecordDirectory)?AiRecordDirectory:AiRecordService.DefaultRootDirectory;
            Directory.CreateDirectory(folder);
            var dialog=new SaveFileDialog
            {
                Filter="Excel工作簿|*.xlsx",FileName="AI_"+SafeFilePart(SerialNumber)+"_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".xlsx",InitialDirectory=folder
            };
            if(dialog.ShowDialog()!=true)return;
            try
            {
                AiExportProgress="正在导出Excel";
                // Uses SessionToken, so ending the session cancels the export and shows the
                // cancelled status rather than an error.
                await _aiRecord.ExportAsync(dialog.FileName,AiChannels,SerialNumber,Model,SessionToken);
                AiExportProgress="导出完成";ShowInfo("AI数据已导出："+dialog.FileName);
            }
            catch(OperationCanceledException)
            {
                AiExportProgress="导出已取消";
            }
            catch(Exception ex)
            {
                AiExportProgress="导出失败";ShowError("AI数据导出失败："+ex.Message);
            }
        }

        private void OpenAiRecordDirectory(object parameter)
        {
            try
            {
                var folder=Directory.Exists(AiRecordDirectory)?AiRecordDirectory:AiRecordService.DefaultRootDirectory;
                Directory.CreateDirectory(folder);
                AiRecordDirectory=folder;
                // Opens the folder through the shell. The returned Process, if any, is disposed at
                // once because it is not needed.
                Process.Start(new ProcessStartInfo{FileName=folder,UseShellExecute=true})?.Dispose();
            }
            catch(Exception ex)
            {
                ShowError("无法打开AI保存目录："+ex.Message);
            }
        }

        private void SaveChartScreenshot(object parameter,string filePrefixKey)
        {
            var element=parameter as FrameworkElement;
            // A parameter that is not a FrameworkElement is ignored without a message.
            if (element==null)return;
            // A size under one pixel means the element has not been laid out, so there is nothing
            // to capture.
            if (element.ActualWidth<1 || element.ActualHeight<1)
            {
                ShowError(LocalizationService.Text("ChartNotReady"));
                return;
            }
            try
            {
                var path=ChartScreenshotService.SaveWithDialog(
                    element,
                    LocalizationService.Text(filePrefixKey),
                    LocalizationService.Text("ChartPngFilter"));
                // A null or empty returned path produces no message.
                if(!string.IsNullOrEmpty(path))
                    ShowInfo(string.Format(LocalizationService.Text("ChartScreenshotSavedFormat"),path));
            }
            catch(Exception ex)
            {
                ShowError(string.Format(LocalizationService.Text("ChartScreenshotFailedFormat"),ex.Message));
            }
        }

        /// <summary>
        /// Batch DO requires 1 to 32 channels.
        /// </summary>
        private bool CanUseBatchDo()=>CanRead && DoChannels.Count>0 && DoChannels.Count<=32;

        /// <summary>
        /// Requires a readable connection, no running DO mode, and at least one selected channel.
        /// </summary>
        private bool CanControlSelectedDo()=>CanRead && !DoModeRunning && SelectedDoCount>0;

        private bool CanExecuteSelectedMomentary()=>CanControlSelectedDo();

        private void DoChannelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only batch-selection changes update SelectedDoCount and command availability.
            if(e.PropertyName!=nameof(ChannelViewModel.IsBatchSelected))return;
            OnPropertyChanged(nameof(SelectedDoCount));
            RelayCommand.Refresh();
        }

        private void SetAllDoSelection()
        {
            foreach(var channel in DoChannels) channel.IsBatchSelected=true;
        }

        private void ClearDoSelection()
        {
            foreach(var channel in DoChannels) channel.IsBatchSelected=false;
        }

        private List<ChannelViewModel> SelectedDoChannels()
        {
            var result=new List<ChannelViewModel>();
            foreach(var channel in DoChannels) if(channel.IsBatchSelected)result.Add(channel);
            // Sorted by Index because ExecuteSelectedMomentaryAsync groups adjacent indexes into
            // runs and relies on ascending order.
            result.Sort((left,right)=>left.Index.CompareTo(right.Index));
            return result;
        }

        private async Task SetSelectedDoAsync(bool value)
        {
            var selected=SelectedDoChannels();
            if(selected.Count==0)return;
            // A manual batch command clears any continuous or requested DO mode. It waits for
            // automation to cancel before writing, so automation cannot overwrite the new state.
            _continuousDoIntent=false;_requestedDoMode=null;
            var cancel=CancelDoAutomation();
            if(cancel!=null)await cancel;
            foreach(var channel in selected)channel.IsPending=true;
            try
            {
                int[] indexes=selected.ConvertAll(channel=>channel.Index).ToArray();
                var result=await _device.SetDoChannelsWithFallbackAsync(indexes,value,SessionToken);
                foreach(var channel in selected)
                {
                    // Only indexes reported as succeeded take the new value; every other selected
                    // channel is marked stale.
                    if(Array.IndexOf(result.SucceededChannelIndexes,channel.Index)>=0)
                    {
                        channel.IsOn=value;channel.IsStale=false;
                    }
                    else channel.IsStale=true;
                }
                if(result.FailedChannelIndexes.Length==0)
                {
                    ShowInfo(string.Format(LocalizationService.Text(value?"DoBatchOpenSuccessFormat":"DoBatchCloseSuccessFormat"),selected.Count));
                }
                else
                {
                    // ErrorCount grows by the number of failed channels, not by one.
                    ErrorCount+=result.FailedChannelIndexes.Length;
                    ShowError(string.Format(LocalizationService.Text("DoBatchPartialFailureFormat"),
                        result.SucceededChannelIndexes.Length,result.FailedChannelIndexes.Length,result.ErrorMessage));
                }
            }
            catch(OperationCanceledException){}
            catch(Exception ex)
            {
                ErrorCount++;foreach(var channel in selected)channel.IsStale=true;
                ShowError(LocalizationService.Text(value?"DoBatchOpenFailed":"DoBatchCloseFailed")+"："+FriendlyError(ex));
            }
            finally
            {
                // Pending flags are cleared on every path, including cancellation.
                foreach(var channel in selected)channel.IsPending=false;
            }
        }

        private async Task ExecuteSelectedMomentaryAsync()
        {
            var selected=SelectedDoChannels();
            if(selected.Count==0)return;
            // Every selected channel is checked before any write, so one channel without momentary
            // support or with a confirmed mode of 0 aborts the whole batch.
            foreach(var channel in selected)
            {
                if(!channel.SupportsMomentary || channel.ConfirmedMomentaryModeValue==0)
                {
                    ShowError(string.Format(LocalizationService.Text("DoBatchMomentaryModeRequiredFormat"),channel.Code));
                    return;
                }
            }
            foreach(var channel in selected)channel.IsPending=true;
            try
            {
                int start=0;
                while(start<selected.Count)
                {
                    int end=start;
                    while(end+1<selected.Count && selected[end+1].Index==selected[end].Index+1)end++;
                    var configurations=new MomentaryConfiguration[end-start+1];
                    for(int i=start;i<=end;i++)
                    {
                        var channel=selected[i];
                        configurations[i-start]=new MomentaryConfiguration
                        {
                            Mode=channel.ConfirmedMomentaryModeValue,
                            TimeTenths=ToMomentaryTenths(channel.ConfirmedMomentarySeconds)
                        };
                    }
                    await _device.WriteMomentaryBatchAsync(selected[start].Index,configurations,SessionToken);
                    start=end+1;
                }
                // Waits 50 ms, then reads back all DO states, so the display shows the device's
                // own state after the momentary writes rather than an assumed one.
                await Task.Delay(50,SessionToken);
                var current=await _device.ReadDoAsync(DoChannels.Count,SessionToken);
                for(int i=0;i<current.Length && i<DoChannels.Count;i++)
                {
                    DoChannels[i].IsOn=current[i];DoChannels[i].IsStale=false;
                }
                ShowInfo(string.Format(LocalizationService.Text("DoBatchMomentarySuccessFormat"),selected.Count));
            }
            catch(OperationCanceledException){}
            catch(Exception ex)
            {
                ErrorCount++;foreach(var channel in selected)channel.IsStale=true;
                ShowError(LocalizationService.Text("DoBatchMomentaryFailed")+"："+FriendlyError(ex));
            }
            finally
            {
                foreach(var channel in selected)channel.IsPending=false;
            }
        }

        /// <summary>
        /// DO automation allows up to 64 channels, unlike the 32-channel limit of batch selection.
        /// </summary>
        private bool CanUseDoAutomation()=>CanRead && DoChannels.Count>0 && DoChannels.Count<=64;

        private async Task SetAllDoAsync(bool value)
        {
            // Works like the batch command but covers every channel. On failure every DO channel
            // is marked stale, and no pending flags are used.
            _continuousDoIntent=false;_requestedDoMode=null;
            var cancel=CancelDoAutomation();
            if(cancel!=null)await cancel;
            try
            {
                await _device.SetAllDoAsync(DoChannels.Count,value,SessionToken);
                for (int i=0;i<DoChannels.Count;i++){DoChannels[i].IsOn=value;DoChannels[i].IsStale=false;}
                ShowInfo(value?"全部DO通道已打开":"全部DO通道已关闭");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                ErrorCount++;
                foreach (var ch in DoChannels) ch.IsStale = true;
                ShowError((value ? "全部打开" : "全部关闭") + "失败：" + FriendlyError(ex));
            }
        }
    }
}
