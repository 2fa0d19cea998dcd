/*
 * Runs the automation-rule editing commands, the device read and write of those rules, their file
 * import and export, and the device clock and location commands of the main view model. Each rule
 * row is turned into a model with ToModel and passed through AutomationRuleCodec.Encode, which
 * acts as the validation step, since any exception it throws ends up in the failure dialog. The
 * device rule methods capture _device, SerialNumber and SessionToken up front and, after each
 * await, stop quietly if the token was cancelled or the device or serial changed. _timerSnapshot
 * holds the encoded rules last known to match the device: a read fills it, and a write needs it,
 * sends only rules whose encoding differs, and confirms each one as it succeeds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using DalbeLix.Core.Models;
using DalbeLix.Core.Services;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;
using SystemIOPath = System.IO.Path;

namespace DalbeLix.Wpf.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Encoding runs before anything is stored, so a rule the codec rejects goes straight to the
    /// catch and nothing is saved. A blank name becomes the default prefix plus the one-based slot,
    /// so index 2 gets suffix 3. The name is written back to the row so the list shows it. Only the
    /// local store is updated, not the device.
    /// </summary>
    private void SaveSelectedAutomationRule()
    {
        if (SelectedAutomationRule == null) return;
        try
        {
            var rule = SelectedAutomationRule.ToModel();
            AutomationRuleCodec.Encode(rule);
            var name = string.IsNullOrWhiteSpace(SelectedAutomationRule.Name)
                ? "规则" + (SelectedAutomationRule.Index + 1)
                : SelectedAutomationRule.Name.Trim();
            SelectedAutomationRule.Name = name;
            _automationStore.Save(SerialNumber, SelectedAutomationRule.Index, name, rule);
            ShowAutomationResult("AutomationModifyResult","AutomationModifySuccess", string.Format(LocalizationService.Text("AutomationRuleSaved"), name), true);
            AddAutomationOperation(LocalizationService.Text("AutomationSaveModification"), LocalizationService.Text("OperationSuccess"));
            AutomationRuleView?.Refresh();
        }
        catch (Exception ex)
        {
            ShowAutomationResult("AutomationModifyResult", "OperationFailed", FriendlyError(ex), false);
        }
    }

    /// <summary>
    /// Runs the same encode check as saving but keeps no result, so the user learns whether the
    /// rule would be accepted without storing it.
    /// </summary>
    private void ValidateSelectedAutomationRule()
    {
        if (SelectedAutomationRule == null) return;
        try
        {
            AutomationRuleCodec.Encode(SelectedAutomationRule.ToModel());
            ShowAutomationResult("AutomationModifyResult", "OperationSuccess", LocalizationService.Text("AutomationValidationSuccess"), true);
        }
        catch (Exception ex)
        {
            ShowAutomationResult("AutomationModifyResult", "OperationFailed", FriendlyError(ex), false);
        }
    }

    /// <summary>
    /// Each row's current trigger mode goes to the device read along with the token.
    /// </summary>
    private async Task ReadAutomationRulesAsync()
    {
        var device = _device;
        var serial = SerialNumber;
        var token = SessionToken;
        try
        {
            var modes = new AutomationTriggerMode[AutomationRules.Count];
            for (var i = 0; i < modes.Length; i++) modes[i] = AutomationRules[i].TriggerMode;
            var rules = await device.ReadAutomationRulesAsync(modes, token);
            token.ThrowIfCancellationRequested();
            // Stale check: if another device or serial took over during the await, the results are
            // dropped instead of being applied to the wrong rows.
            if (!ReferenceEquals(device, _device) || serial != SerialNumber) return;
            for (var i = 0; i < rules.Length; i++)
            {
                var oldName = AutomationRules[i].Name;
                var previousMode = AutomationRules[i].TriggerMode;
                // For a disabled rule the device's trigger mode is replaced with the local one, so
                // reading an empty slot keeps the mode the user picked. The existing name is
                // passed to Apply, so the read replaces rule content but keeps the locally stored
                // name.
                if (!rules[i].Enabled) rules[i].TriggerMode = previousMode;
                AutomationRules[i].Apply(rules[i], oldName, AutomationActions);
            }
            // The baseline is re-encoded from the rows after Apply, so it matches exactly what a
            // later write would compare against.
            _timerSnapshot.Capture(AutomationRules.Select(r => AutomationRuleCodec.Encode(r.ToModel())).ToArray());
            await SaveTimerPreferencesAsync(serial);
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(device, _device) || serial != SerialNumber) return;
            ShowAutomationResult("AutomationReadResult","AutomationReadSuccess", LocalizationService.Text("AutomationReadSuccessMessage"), true);
            AddAutomationOperation(LocalizationService.Text("AutomationReadDevice"), LocalizationService.Text("OperationSuccess"));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            ShowAutomationResult("AutomationReadResult", "OperationFailed", AutomationFriendlyError(ex), false);
        }
    }

    /// <summary>
    /// completed and current feed the failure report: how many rules were written and which index
    /// was being written when it failed.
    /// </summary>
    private async Task WriteAutomationRulesAsync()
    {
        var device = _device;
        var serial = SerialNumber;
        var token = SessionToken;
        var completed = 0;
        var current = -1;
        try
        {
            // Writing is refused until a read has produced a baseline.
            if (!_timerSnapshot.IsKnown) throw new ArgumentException("RuleReadFirst");
            var rules = new AutomationRule[AutomationRules.Count];
            // Every rule is encoded before any device write, so one invalid rule aborts the whole
            // write with nothing sent.
            for (var i = 0; i < rules.Length; i++)
            {
                rules[i] = AutomationRules[i].ToModel();
                AutomationRuleCodec.Encode(rules[i]);
            }
            var encoded = rules.Select(AutomationRuleCodec.Encode).ToArray();
            // Only indices whose encoding differs from the baseline are written. If just rule 4
            // changed, one write happens and completed ends at 1.
            foreach (var i in _timerSnapshot.Changed(encoded))
            {
                current = i;
                await device.WriteAutomationRuleAsync(i, rules[i], token);
                token.ThrowIfCancellationRequested();
                // A session change mid-loop returns without confirming the rule or showing a
                // result.
                if (!ReferenceEquals(device, _device) || serial != SerialNumber) return;
                // Confirming after each write means a later failure still records the rules
                // already written, so a retry sends only the rest.
                _timerSnapshot.Confirm(i, encoded[i]);
                completed++;
            }
            // Reset so that a failure while saving preferences is not blamed on the last rule.
            current = -1;
            await SaveTimerPreferencesAsync(serial);
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(device, _device) || serial != SerialNumber) return;
            ShowRuleWriteComplete(false, completed);
            AddAutomationOperation(LocalizationService.Text("AutomationWriteDevice"), LocalizationService.Text("OperationSuccess"));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            ShowRuleWriteFailure(ex, completed, current);
        }
    }

    /// <summary>
    /// Names and models are copied on the calling thread before Task.Run, so the background loop
    /// never touches the bound collection. The serial comes from the caller so the save matches the
    /// session that did the device work.
    /// </summary>
    private Task SaveTimerPreferencesAsync(string serial)
    {
        var names = AutomationRules.Select(r => r.Name).ToArray();
        var rules = AutomationRules.Select(r => r.ToModel()).ToArray();
        return Task.Run(() =>
        {
            for (var i = 0; i < rules.Length; i++) _automationStore.Save(serial, i, names[i], rules[i]);
        });
    }

    /// <summary>
    /// A disabled rule counts as empty. The first one found is reset and selected. If every rule is
    /// enabled, a failure message is shown instead.
    /// </summary>
    private void NewAutomationRule()
    {
        foreach (var rule in AutomationRules)
        {
            if (rule.Enabled) continue;
            rule.Reset(AutomationActions);
            SelectedAutomationRule = rule;
            AutomationRuleView.MoveCurrentTo(rule);
            return;
        }
        ShowAutomationResult("AutomationModifyResult", "OperationFailed", LocalizationService.Text("AutomationNoEmptyRule"), false);
    }

    private void CopyAutomationRule()
    {
        // The last rule has no following slot, so copying it does nothing.
        if (SelectedAutomationRule == null || SelectedAutomationRule.Index >= AutomationRules.Count - 1) return;
        var target = AutomationRules[SelectedAutomationRule.Index + 1];
        var name = target.Name;
        // The selected rule overwrites the next slot's content while the target keeps its own
        // name. The copy is not stored or sent to the device.
        target.CopyFrom(SelectedAutomationRule, AutomationActions);
        target.Name = name;
        // The search text is cleared before the refresh so the filtered view can show and select
        // the target.
        AutomationSearchText = string.Empty;
        SelectedAutomationRule = target;
        AutomationRuleView.Refresh();
        AutomationRuleView.MoveCurrentTo(target);
    }

    /// <summary>
    /// Clearing a rule resets it and saves it to the local store straight away. The device is only
    /// changed by a later write.
    /// </summary>
    private void DeleteAutomationRule()
    {
        if (SelectedAutomationRule == null) return;
        SelectedAutomationRule.Reset(AutomationActions);
        _automationStore.Save(SerialNumber, SelectedAutomationRule.Index, SelectedAutomationRule.Name, SelectedAutomationRule.ToModel());
    }

    private void ExportAutomation()
    {
        // The default file name joins the cleaned serial and the local time stamp.
        var dialog = new SaveFileDialog { Filter = "山河智控自动化配置|*.shauto", FileName = "自动化_" + SafeSerialNumber() + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".shauto" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var builder = new StringBuilder();
            // Header line that ImportAutomation checks before reading any rule line.
            builder.AppendLine("RALBELOR-AUTOMATION|1");
            foreach (var rule in AutomationRules)
            {
                var model = rule.ToModel();
                var words = AutomationRuleCodec.Encode(model);
                // Each line holds the index, the name as Base64 of its UTF-8 bytes, a 1/0 enabled
                // flag and the trigger mode as an integer, separated by tabs. Base64 keeps tabs or
                // line breaks in a name from breaking the layout, and a null name is written as
                // empty.
                builder.Append(rule.Index).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(rule.Name ?? string.Empty))).Append('\t')
                    .Append(model.Enabled ? '1' : '0').Append('\t').Append((int)model.TriggerMode);
                // Each encoded word becomes four uppercase hex digits, so 26 is written as 001A.
                foreach (var word in words) builder.Append('\t').Append(word.ToString("X4"));
                builder.AppendLine();
            }
            File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            ShowAutomationResult("AutomationExportConfiguration", "OperationSuccess", LocalizationService.Text("AutomationExportSuccess"), true);
        }
        catch (Exception ex)
        {
            ShowAutomationResult("AutomationExportConfiguration", "OperationFailed", ex.Message, false);
        }
    }

    private void ImportAutomation()
    {
        var dialog = new OpenFileDialog { Filter = "山河智控自动化配置|*.shauto" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var lines = File.ReadAllLines(dialog.FileName, Encoding.UTF8);
            // The file needs the header, compared after trimming, plus at least one rule line.
            if (lines.Length < 2 || lines[0].Trim() != "RALBELOR-AUTOMATION|1") throw new FormatException(LocalizationService.Text("AutomationInvalidFile"));
            for (var lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                var fields = lines[lineIndex].Split('\t');
                // Eleven fields means index, name, enabled, mode and seven hex words. Lines are
                // applied and saved as they are read, so a bad line stops the import after the
                // earlier lines have already taken effect.
                if (fields.Length != 11) throw new FormatException(LocalizationService.Text("AutomationInvalidFile"));
                // Parse errors in the number, Base64 or hex fields also throw FormatException and
                // end in the failure dialog.
                var index = int.Parse(fields[0], CultureInfo.InvariantCulture);
                if (index < 0 || index >= AutomationRules.Count) throw new FormatException(LocalizationService.Text("AutomationInvalidFile"));
                var name = Encoding.UTF8.GetString(Convert.FromBase64String(fields[1]));
                var enabled = fields[2] == "1";
                var mode = (AutomationTriggerMode)int.Parse(fields[3], CultureInfo.InvariantCulture);
                var words = new ushort[7];
                for (var i = 0; i < words.Length; i++) words[i] = ushort.Parse(fields[4 + i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // After decoding, Enabled and TriggerMode are set from the file fields, overriding
                // what the decode produced. Unlike a device read, the name from the file replaces
                // the row's name.
                var rule = AutomationRuleCodec.Decode(words, mode);
                rule.Enabled = enabled;
                rule.TriggerMode = mode;
                AutomationRules[index].Apply(rule, name, AutomationActions);
                _automationStore.Save(SerialNumber, index, name, rule);
            }
            ShowAutomationResult("AutomationImportConfiguration", "OperationSuccess", LocalizationService.Text("AutomationImportSuccess"), true);
        }
        catch (Exception ex)
        {
            ShowAutomationResult("AutomationImportConfiguration", "OperationFailed", FriendlyError(ex), false);
        }
    }

    private async Task ReadDeviceClockAsync()
    {
        // Unlike the rule methods, the clock and location calls use _device directly and have no
        // stale check. Errors go both to TimeCalibrationResult and to ShowError.
        try { ApplyDeviceClock(await _device.ReadDeviceClockAsync(SessionToken)); TimeCalibrationResult = LocalizationService.Text("AutomationClockReadSuccess"); AddAutomationOperation(LocalizationService.Text("AutomationReadDeviceTime"), LocalizationService.Text("OperationSuccess")); }
        catch (Exception ex) { TimeCalibrationResult = AutomationFriendlyError(ex); ShowError(TimeCalibrationResult); }
    }

    private async Task SyncComputerClockAsync()
    {
        await WriteClockAsync(DateTime.Now, LocalizationService.Text("AutomationSyncComputerTime"));
    }

    private async Task WriteManualClockAsync()
    {
        // The current culture is tried first, then the invariant one. For example "08:30:00"
        // becomes 8 h 30 min added to midnight of the chosen date.
        if (!TimeSpan.TryParse(ManualAutomationTimeText, CultureInfo.CurrentCulture, out var time) && !TimeSpan.TryParse(ManualAutomationTimeText, CultureInfo.InvariantCulture, out time))
        {
            TimeCalibrationResult = LocalizationService.Text("AutomationInvalidTime"); ShowError(TimeCalibrationResult); return;
        }
        await WriteClockAsync(ManualAutomationDate.Date.Add(time), LocalizationService.Text("AutomationWriteManualTime"));
    }

    private async Task WriteClockAsync(DateTime value, string operation)
    {
        // The device returns its clock after the write, so the display shows what the device
        // reports, not the value sent.
        try { ApplyDeviceClock(await _device.WriteDeviceClockAsync(value, SessionToken)); TimeCalibrationResult = LocalizationService.Text("AutomationClockWriteSuccess"); AddAutomationOperation(operation, LocalizationService.Text("OperationSuccess")); }
        catch (Exception ex) { TimeCalibrationResult = AutomationFriendlyError(ex); ShowError(TimeCalibrationResult); }
    }

    private async Task ReadDeviceLocationAsync()
    {
        try { ApplyDeviceLocation(await _device.ReadDeviceLocationAsync(SessionToken)); TimeCalibrationResult = LocalizationService.Text("AutomationLocationReadSuccess"); AddAutomationOperation(LocalizationService.Text("AutomationReadLocation"), LocalizationService.Text("OperationSuccess")); }
        catch (Exception ex) { TimeCalibrationResult = AutomationFriendlyError(ex); ShowError(TimeCalibrationResult); }
    }

    private async Task WriteDeviceLocationAsync()
    {
        // Both coordinates must parse or nothing is sent. In a comma-decimal culture, "120.5"
        // fails the first parse and is read as 120.5 by the invariant fallback.
        if (!TryParseCoordinate(LongitudeText, out var longitude) || !TryParseCoordinate(LatitudeText, out var latitude))
        {
            TimeCalibrationResult = LocalizationService.Text("AutomationInvalidLocation"); ShowError(TimeCalibrationResult); return;
        }
        try { ApplyDeviceLocation(await _device.WriteDeviceLocationAsync(longitude, latitude, SessionToken)); TimeCalibrationResult = LocalizationService.Text("AutomationLocationWriteSuccess"); AddAutomationOperation(LocalizationService.Text("AutomationConfigureLocation"), LocalizationService.Text("OperationSuccess")); }
        catch (Exception ex) { TimeCalibrationResult = AutomationFriendlyError(ex); ShowError(TimeCalibrationResult); }
    }

    private void ApplyDeviceClock(DeviceClock clock)
    {
        DeviceClockText = clock.Time.ToString("yyyy-MM-dd HH:mm:ss");
        // Hours and minutes are padded to two digits, so sunrise 6:05 and sunset 18:42 show as
        // "06:05 / 18:42".
        SunTimeText = string.Format("{0:00}:{1:00} / {2:00}:{3:00}", clock.SunriseHour, clock.SunriseMinute, clock.SunsetHour, clock.SunsetMinute);
    }

    private void ApplyDeviceLocation(DeviceLocation location)
    {
        // Six decimals with the invariant culture always use a dot, which the invariant fallback
        // in TryParseCoordinate reads back.
        LongitudeText = location.Longitude.ToString("F6", CultureInfo.InvariantCulture);
        LatitudeText = location.Latitude.ToString("F6", CultureInfo.InvariantCulture);
    }

    private void AddAutomationOperation(string operation, string result)
    {
        // Newest entries go first, and the oldest are dropped once the list passes 20.
        AutomationOperations.Insert(0, new AutomationOperationRecord { Timestamp = DateTime.Now, Operation = operation, Result = result });
        while (AutomationOperations.Count > 20) AutomationOperations.RemoveAt(AutomationOperations.Count - 1);
    }

    private void ShowAutomationResult(string titleKey, string resultKey, string message, bool success) =>
        MainWindow.ShowOperationResult(LocalizationService.Text(titleKey), LocalizationService.Text(resultKey), message, success);

    private static string AutomationFriendlyError(Exception ex)
    {
        // An ArgumentException whose message starts with Scene, Event or Automation has its
        // message treated as a localization key.
        if (ex is ArgumentException && (ex.Message.StartsWith("Scene", StringComparison.Ordinal) || ex.Message.StartsWith("Event", StringComparison.Ordinal) || ex.Message.StartsWith("Automation", StringComparison.Ordinal))) return LocalizationService.Text(ex.Message);
        // Modbus exception codes 0x01 and 0x02 (illegal function and illegal data address)
        // anywhere in the inner-exception chain are reported as an unsupported device. Anything
        // else falls back to FriendlyError.
        for (var inner = ex; inner != null; inner = inner.InnerException)
        {
            if (inner is DalbeLix.Core.Protocol.ModbusDeviceException modbus && (modbus.ExceptionCode == 0x01 || modbus.ExceptionCode == 0x02)) return LocalizationService.Text("AutomationUnsupportedDevice");
        }
        return FriendlyError(ex);
    }

    private string SafeSerialNumber()
    {
        // A blank serial or the "—" value becomes UNKNOWN. Any character invalid in file names is
        // replaced with an underscore.
        var serial = string.IsNullOrWhiteSpace(SerialNumber) || SerialNumber == "—" ? "UNKNOWN" : SerialNumber;
        foreach (var c in SystemIOPath.GetInvalidFileNameChars()) serial = serial.Replace(c, '_');
        return serial;
    }

    private static bool TryParseCoordinate(string value, out double result) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result) ||
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);

    private void DisposeAutomation()
    {
        // The null check makes repeated calls do nothing once the timer has been stopped and
        // cleared.
        if (_automationClockTimer == null) return;
        _automationClockTimer.Stop();
        _automationClockTimer = null;
    }
}
