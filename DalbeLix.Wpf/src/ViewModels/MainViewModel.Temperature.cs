/*
 * Handles the temperature side of the main view model: per-channel sensor-type options, writing
 * and clearing calibration corrections on the device, acquisition sessions, a bounded in-memory
 * sample list and Excel export. StartTemperatureAcquisition snapshots the channels, serial number
 * and duration, bumps a generation counter, creates a cancellation source linked to the session's
 * source and launches StartTemperatureSessionAsync. That method opens the record on a pool thread
 * and then runs TemperatureAcquisitionLoop on a long-running task. Stopping cancels the source and
 * stores FinishTemperatureAcquisitionAsync in _temperatureStopTask, and a new start is refused
 * until that task completes. Correction commands use the channel's IsCorrectionPending flag so
 * that only one device write per channel is in flight.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels
{
    public sealed partial class MainViewModel
    {
        /// <summary>
        /// Rebuilds a channel's sensor-type list in the current language. The selected code (0 when
        /// none) and Unit are read before the list is cleared and put back afterwards, so a rebuild
        /// keeps the user's choice. Channels without type support are left alone.
        /// </summary>
        private static void RefreshTemperatureChannelTypeOptions(TemperatureChannelViewModel channel)
        {
            if (channel == null || !channel.SupportsTemperatureChannelType) return;
            string unit = channel.Unit;
            ushort selected = channel.TemperatureChannelType == null ? (ushort)0 : channel.TemperatureChannelType.Value;
            var options = channel.TemperatureChannelTypeOptions;
            options.Clear();

            void AddOption(string key, ushort value) => options.Add(new OptionItem<ushort>(LocalizationService.Text(key), value));

            // Thermocouple and NTC lists reuse the same numeric codes, so a code means something
            // only together with the channel's Family. Code 1 appears in neither list.
            if (channel.Family == TemperatureSensorFamily.Thermocouple)
            {
                AddOption("ThermocoupleTypeK", 0);
                AddOption("ThermocoupleTypeB", 2);
                AddOption("ThermocoupleTypeE", 3);
                AddOption("ThermocoupleTypeS", 4);
                AddOption("ThermocoupleTypeT", 5);
                AddOption("ThermocoupleTypeJ", 6);
                AddOption("ThermocoupleTypeN", 7);
                AddOption("ThermocoupleTypeR", 8);
                AddOption("ThermocoupleTypeMillivolt", 9);
            }
            else
            {
                AddOption("NtcType3950_10K", 0);
                AddOption("NtcType3435_10K", 2);
                AddOption("NtcType3976_10K", 3);
                AddOption("NtcType3470_5K", 4);
                AddOption("NtcType3435_5K", 5);
            }

            SelectTemperatureChannelType(channel, selected);
            channel.Unit = unit;
        }

        private async Task WriteTemperatureCorrectionAsync(object parameter)
        {
            // A parameter that is not a channel, or a channel with a write already in flight,
            // returns silently. Together with the flag set below, this prevents double submission.
            if (!(parameter is TemperatureChannelViewModel channel) || channel.IsCorrectionPending) return;
            // The device receives channel.Value as the current reading, so a stale channel is
            // rejected rather than corrected against old data.
            if (!IsConnected || _device == null || channel.IsStale)
            {
                ShowError(LocalizationService.Text("TemperatureCorrectionRequiresData"));
                return;
            }

            // The target text is parsed in the current culture first and then in the invariant
            // culture.
            if (!TryParseTemperatureValue(channel.CorrectionTargetText, out double target))
            {
                ShowError(LocalizationService.Text("TemperatureCorrectionInvalidTarget"));
                return;
            }
            // The bounds are inclusive; for example with a range of -50 to 200, a target of 200 is
            // accepted and 250 is rejected.
            if (target < channel.Minimum || target > channel.Maximum)
            {
                ShowError(string.Format(
                    LocalizationService.Text("TemperatureCorrectionRangeFormat"),
                    channel.Minimum.ToString(CultureInfo.CurrentCulture),
                    channel.Maximum.ToString(CultureInfo.CurrentCulture)));
                return;
            }

            // The pending flag is set before the first await and cleared in the finally block on
            // every path, including exceptions.
            channel.IsCorrectionPending = true;
            try
            {
                // The channel settings are saved before the device write, so they stay saved even
                // if the write then fails.
                SaveTemperatureChannelSettings(channel);
                await _device.WriteTemperatureCorrectionAsync(channel.Index, channel.Family, channel.Value, target, SessionToken);
                channel.IsCorrectionOpen = false;
                ShowInfo(string.Format(LocalizationService.Text("TemperatureCorrectionSuccessFormat"), channel.Code));
            }
            catch (OperationCanceledException)
            {
                // A cancellation is reported only while still connected; one caused by a
                // disconnect stays silent.
                if (IsConnected)
                    ShowError(LocalizationService.Text("TemperatureCorrectionCancelled"));
            }
            catch (Exception ex)
            {
                // ErrorCount counts real failures only, not cancellations.
                ErrorCount++;
                ShowError(string.Format(LocalizationService.Text("TemperatureCorrectionFailedFormat"), FriendlyError(ex)));
            }
            finally
            {
                channel.IsCorrectionPending = false;
                // Refresh lets the commands that read IsCorrectionPending re-evaluate once the
                // flag is cleared.
                RelayCommand.Refresh();
            }
        }

        /// <summary>
        /// Unlike the write, clearing needs only a connection and not fresh data, and it saves no
        /// channel settings.
        /// </summary>
        private async Task ClearTemperatureCorrectionAsync(object parameter)
        {
            if (!(parameter is TemperatureChannelViewModel channel) || channel.IsCorrectionPending) return;
            if (!IsConnected || _device == null)
            {
                ShowError(LocalizationService.Text("TemperatureCorrectionClearRequiresConnection"));
                return;
            }

            channel.IsCorrectionPending = true;
            try
            {
                await _device.ClearTemperatureCorrectionAsync(channel.Index, channel.Family, SessionToken);
                channel.IsCorrectionOpen = false;
                ShowInfo(string.Format(LocalizationService.Text("TemperatureCorrectionClearSuccessFormat"), channel.Code));
            }
            catch (OperationCanceledException)
            {
                if (IsConnected)
                    ShowError(LocalizationService.Text("TemperatureCorrectionClearCancelled"));
            }
            catch (Exception ex)
            {
                ErrorCount++;
                ShowError(string.Format(LocalizationService.Text("TemperatureCorrectionClearFailedFormat"), FriendlyError(ex)));
            }
            finally
            {
                channel.IsCorrectionPending = false;
                RelayCommand.Refresh();
            }
        }

        /// <summary>
        /// The current culture is tried first. Float styles exclude thousands separators, so under
        /// a comma-decimal culture "12.5" fails the first parse and the invariant parse reads it as
        /// 12.5.
        /// </summary>
        private static bool TryParseTemperatureValue(string value, out double result)
        {
            // Keep this tolerant of saved/other-culture decimal separators too.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result) ||
                   double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Raises every derived temperature property after the channel set changes, then refreshes
        /// the commands that depend on them.
        /// </summary>
        private void RaiseTemperatureProperties()
        {
            OnPropertyChanged(nameof(TemperatureCount));
            OnPropertyChanged(nameof(TemperatureDisplayCount));
            OnPropertyChanged(nameof(TemperatureCurrentValuesPanelWidth));
            OnPropertyChanged(nameof(TemperatureSelectedCurveCount));
            OnPropertyChanged(nameof(TemperatureRecognitionText));
            OnPropertyChanged(nameof(HasSensorParameters));
            RelayCommand.Refresh();
        }

        /// <summary>
        /// Each channel's own texts are refreshed before its type list is rebuilt, so the options
        /// pick up the new language.
        /// </summary>
        private void RefreshTemperatureLocalizedText()
        {
            foreach (var channel in TemperatureChannels)
            {
                channel.RefreshLocalizedText();
                RefreshTemperatureChannelTypeOptions(channel);
            }
            OnPropertyChanged(nameof(TemperatureRecognitionText));
        }
        private void StartTemperatureAcquisition()
        {
            // Start is refused while running, with no channels, while a previous stop is still
            // finishing, or without a connected device.
            if (TemperatureRunning || TemperatureChannels.Count == 0 || (_temperatureStopTask != null && !_temperatureStopTask.IsCompleted) || !IsConnected || _device == null) return;
            // The incremented generation is handed to this session's loop.
            _temperatureGeneration++;
            TemperatureAcquisitionStatus = "—";
            TemperatureRateWarning = "";
            // The chart samples are cleared on every start.
            TemperatureSamples.Clear();
            // The session works on a copy of the channel list, so later changes to
            // TemperatureChannels do not reach a running loop.
            var channels = new List<TemperatureChannelViewModel>(TemperatureChannels);
            string serial = SerialNumber;
            TimeSpan duration = SelectedRecordDuration(TemperatureRecordDuration);
            _temperatureBuilder = CaptureTemperatureBuilder();
            // Linking to the session source means that cancelling the session also stops
            // acquisition; without a session, a standalone source is used.
            _temperatureCts = _sessionCts == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(_sessionCts.Token);
            // Running is set before the task starts, so a second start hits the guard above.
            TemperatureRunning = true;
            var token = _temperatureCts.Token;
            _temperatureTask = StartTemperatureSessionAsync(channels, serial, duration, token, _temperatureGeneration);
        }
        private async Task StartTemperatureSessionAsync(IList<TemperatureChannelViewModel> channels, string serial, TimeSpan duration, CancellationToken token, int generation)
        {
            try
            {
                // The record is opened on a pool thread. CancellationToken.None makes sure the
                // lambda always runs and checks the token itself, and ConfigureAwait(true) resumes
                // on the calling context before the bound properties are set.
                await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    _temperatureRecord.Start(serial, duration, channels);
                }, CancellationToken.None).ConfigureAwait(true);
                TemperatureRecordFile = Path.GetFileName(_temperatureRecord.CurrentFile);
                TemperatureRecordDirectory = _temperatureRecord.DirectoryPath;
                TemperatureRecordElapsed = "00:00:00";
                TemperatureExportProgress = LocalizationService.Text("AcquisitionRecording");
            }
            catch (OperationCanceledException)
            {
                // A cancellation before the record opens ends the session without starting the
                // loop.
                return;
            }
            catch (Exception ex)
            {
                // Any other record error is reported, and execution falls through to the loop, so
                // acquisition continues without a record.
                ReportAcquisitionRecordError(false, ex);
            }
            // Checked again because Stop may have cancelled while the record was opening.
            if (token.IsCancellationRequested) return;
            // LongRunning asks the scheduler for a dedicated thread. The awaited task finishes
            // when the loop returns.
            await Task.Factory.StartNew(() => TemperatureAcquisitionLoop(token, generation), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void PauseTemperatureAcquisition()
        {
            // Pausing stops with finalization, exactly like Stop, and then shows the paused
            // message.
            StopTemperatureAcquisition();
            ShowInfo(LocalizationService.Text("TemperaturePaused"));
        }

        private void StopTemperatureAcquisition() => StopTemperatureAcquisition(true);

        private void StopTemperatureAcquisition(bool finalize)
        {
            // A stop already in progress is not restarted.
            if (_temperatureStopTask != null && !_temperatureStopTask.IsCompleted)
                return;
            // With no source and not running there is nothing to stop.
            if (_temperatureCts == null && !TemperatureRunning)
                return;
            var cts = _temperatureCts;
            // The field is cleared before Cancel, so a re-entrant call finds nothing to cancel.
            _temperatureCts = null;
            cts?.Cancel();
            TemperatureRunning = false;
            // Running turns false at once. The teardown of the old task and source happens in
            // FinishTemperatureAcquisitionAsync, whose task gates the next start.
            _temperatureStopTask = FinishTemperatureAcquisitionAsync(_temperatureTask, cts, finalize);
        }

        private TemperatureSample BuildTemperatureSample(float[] raw, bool valid, string status)
        {
            var values = new double[raw.Length];
            // Each value is the raw value times its channel's Scale. Raw entries beyond the
            // channel count stay 0; for example, 3 raw values with 2 channels leave Values[2] = 0.
            for (int i = 0; i < raw.Length && i < TemperatureChannels.Count; i++) values[i] = raw[i] * TemperatureChannels[i].Scale;
            return new TemperatureSample { Timestamp = DateTime.Now, RawValues = raw, Values = values, IsValid = valid, Status = status };
        }

        private void AddTemperatureSample(TemperatureSample sample)
        {
            TemperatureSamples.Add(sample);
            // Roughly one hour of samples is kept, with at least 600: a 1000 ms interval keeps
            // 3600 and a 10000 ms interval gives 360, raised to 600.
            int retainCount = Math.Max(600, 3600000 / Math.Max(100, TemperaturePollingIntervalMs));
            if (TemperatureSamples.Count > retainCount + 100)
            {
                // Trimming waits until the count exceeds the limit by 100 and then removes up to
                // 100 from the front. With a limit of 3600, the 3701st sample triggers removal
                // back to 3601.
                for (int i = 0; i < 100 && TemperatureSamples.Count > retainCount; i++) TemperatureSamples.RemoveAt(0);
            }
        }


        /// <summary>
        /// Exports the record to the given target and shows progress. Every exception is caught
        /// here, and commands are refreshed afterwards.
        /// </summary>
        private async void FinalizeTemperatureRecordAsync(string target)
        {
            try
            {
                TemperatureExportProgress = LocalizationService.Text("TemperatureGeneratingExcel");
                await _temperatureRecord.ExportAsync(target, TemperatureChannels, SerialNumber, Model).ConfigureAwait(true);
                TemperatureExportProgress = string.Format(LocalizationService.Text("TemperatureSavedFormat"), Path.GetFileName(target));
            }
            catch (Exception ex)
            {
                TemperatureExportProgress = LocalizationService.Text("TemperatureExcelFailed");
                ShowError(string.Format(LocalizationService.Text("TemperatureExportFailedFormat"), ex.Message));
            }
            finally
            {
                RelayCommand.Refresh();
            }
        }

        private async Task ExportTemperatureAsync()
        {
            // When the last record directory no longer exists, the dialog starts in the service's
            // default root, which is created if missing.
            string initial = Directory.Exists(TemperatureRecordDirectory) ? TemperatureRecordDirectory : TemperatureRecordService.DefaultRootDirectory;
            Directory.CreateDirectory(initial);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                InitialDirectory = initial,
                FileName = "温度_" + SafeFilePart(SerialNumber) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx"
            };
            // Closing the dialog without confirming returns before any export or progress change.
            if (dialog.ShowDialog() != true) return;
            try
            {
                TemperatureExportProgress = LocalizationService.Text("TemperatureExportingExcel");
                await _temperatureRecord.ExportAsync(dialog.FileName, TemperatureChannels, SerialNumber, Model).ConfigureAwait(true);
                TemperatureExportProgress = LocalizationService.Text("TemperatureExportCompleted");
                ShowInfo(string.Format(LocalizationService.Text("TemperatureDataExportedFormat"), dialog.FileName));
            }
            catch (OperationCanceledException)
            {
                TemperatureExportProgress = LocalizationService.Text("TemperatureExportCancelled");
            }
            catch (Exception ex)
            {
                TemperatureExportProgress = LocalizationService.Text("TemperatureExportFailed");
                ShowError(string.Format(LocalizationService.Text("TemperatureExportFailedFormat"), ex.Message));
            }
        }

        private void OpenTemperatureRecordDirectory(object parameter)
        {
            try
            {
                // The same fallback to the default root applies. The directory actually opened is
                // stored back in TemperatureRecordDirectory.
                string target = Directory.Exists(TemperatureRecordDirectory) ? TemperatureRecordDirectory : TemperatureRecordService.DefaultRootDirectory;
                Directory.CreateDirectory(target);
                TemperatureRecordDirectory = target;
                // The path is quoted so that spaces survive, and the returned process handle, if
                // any, is disposed at once.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + target + "\"")?.Dispose();
            }
            catch (Exception ex)
            {
                ShowError(string.Format(LocalizationService.Text("TemperatureDirectoryOpenFailedFormat"), ex.Message));
            }
        }

        private void DisposeTemperature()
        {
            // Releases the temperature record service.
            _temperatureRecord.Dispose();
        }
    }
}
