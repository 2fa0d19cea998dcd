/*
 * Keeps per-device automation rules in one text file of key=value lines. Each key is built from a
 * serial number and a rule index, and each value is a pipe-separated record of the rule's fields.
 * The constructor loads the whole file into an in-memory dictionary once. TryLoad decodes records
 * from that dictionary, while Save encodes a record, stores it and rewrites the whole file. Keys
 * and values are percent-escaped on disk, so the '|' and '=' inside them never clash with the
 * line's own separator, and all dictionary access goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DalbeLix.Core.Models;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class AutomationPreferenceStore
    {
        private readonly string _path;
        /// <summary>
        /// The default location is a DalbeLix folder under the user's roaming application data.
        /// </summary>
        public AutomationPreferenceStore() : this(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalbeLix", "automation-rules.txt")) { }
        /// <summary>
        /// Lines with no '=', or with '=' as the first character, are skipped. The split at the
        /// first '=' is sound because escaped text holds no raw '='. A repeated key keeps its last
        /// value, and any read error leaves the store empty instead of failing construction.
        /// </summary>
        internal AutomationPreferenceStore(string path)
        {
            _path = path;
            try
            {
                if (!File.Exists(_path)) return;
                string[] lines = File.ReadAllLines(_path, System.Text.Encoding.UTF8);
                foreach (string line in lines)
                {
                    int split = line.IndexOf('=');
                    if (split > 0) _values[Uri.UnescapeDataString(line.Substring(0, split))] = Uri.UnescapeDataString(line.Substring(split + 1));
                }
            }
            catch { }
        }
        /// <summary>
        /// Field initializers run before the constructor body, so this dictionary already exists
        /// when the constructor fills it.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly object _sync = new object();

        public bool TryLoad(string serialNumber, int index, out string name, out AutomationRule rule)
        {
            // Set before the lookup so a caller still gets the default name, the prefix plus the
            // one-based index (index 0 gives suffix 1), when nothing is stored.
            name = "规则" + (index + 1);
            rule = null;
            string encoded;
            lock (_sync) { if (!_values.TryGetValue(Key(serialNumber, index), out encoded)) return false; }
            try
            {
                string[] fields = encoded.Split('|');
                // Two layouts are accepted: 17 fields with no end time, and the 20 fields written
                // by Save, whose field 16 is a marker that is not read here. For 17 fields the end
                // time falls back to 18:00:00.
                if (fields.Length != 17 && fields.Length != 20) return false;
                name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(fields[0]));
                // Checked casts make an out-of-range number throw OverflowException, for example a
                // weekday mask of 300, and the catch turns that into a false result. Malformed
                // Base64 or numbers fail the same way. Enum fields are cast without any range
                // check.
                rule = new AutomationRule
                        {
                            Enabled = ParseBool(fields[1]), TriggerMode = (AutomationTriggerMode)ParseInt(fields[2]),
                            Year = ParseInt(fields[3]), Month = ParseInt(fields[4]), Day = ParseInt(fields[5]),
                            Hour = ParseInt(fields[6]), Minute = ParseInt(fields[7]), Second = ParseInt(fields[8]),
                            WeekdayMask = checked((byte)ParseInt(fields[9])), CycleCount = checked((ushort)ParseInt(fields[10])),
                            OpenSeconds = checked((ushort)ParseInt(fields[11])), CloseSeconds = checked((ushort)ParseInt(fields[12])),
                            Action = (AutomationAction)ParseInt(fields[13]), ActionDurationTenths = checked((ushort)ParseInt(fields[14])),
                            DoMask = uint.Parse(fields[15], System.Globalization.CultureInfo.InvariantCulture),
                            EndHour = fields.Length == 20 ? ParseInt(fields[17]) : 18,
                            EndMinute = fields.Length == 20 ? ParseInt(fields[18]) : 0,
                            EndSecond = fields.Length == 20 ? ParseInt(fields[19]) : 0
                        };
                if (string.IsNullOrWhiteSpace(name)) name = "规则" + (index+1);
                return true;
            }
            catch { rule = null; return false; }
        }
        /// <summary>
        /// Throws for a null rule before anything changes. The name is trimmed, replaced by the
        /// default when blank, and stored as Base64 of its UTF-8 bytes so it can never contain '|'.
        /// Numbers use the invariant culture to match ParseInt.
        /// </summary>
        public void Save(string serialNumber, int index, string name, AutomationRule rule)
        {
            if (rule == null) throw new ArgumentNullException("rule");
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.IsNullOrWhiteSpace(name) ? "规则" + (index+1) : name.Trim()));
            // Field order must match the indexes read in TryLoad; the literal "2" at index 16
            // makes every saved record use the 20-field layout.
            string value = string.Join("|", encoded, rule.Enabled ? "1" : "0", ((int)rule.TriggerMode).ToString(System.Globalization.CultureInfo.InvariantCulture), rule.Year.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.Month.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.Day.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.Hour.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.Minute.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.Second.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.WeekdayMask.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.CycleCount.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.OpenSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.CloseSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), ((int)rule.Action).ToString(System.Globalization.CultureInfo.InvariantCulture), rule.ActionDurationTenths.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.DoMask.ToString(System.Globalization.CultureInfo.InvariantCulture), "2", rule.EndHour.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.EndMinute.ToString(System.Globalization.CultureInfo.InvariantCulture), rule.EndSecond.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The file is rewritten inside the lock, so two concurrent saves cannot interleave
            // their writes.
            lock (_sync) { _values[Key(serialNumber, index)] = value; SaveFile(); }
        }
        /// <summary>
        /// Writes every entry, not just the changed one, as UTF-8 with a byte-order mark, which
        /// ReadAllLines with UTF8 accepts. Write failures are swallowed, so the in-memory value
        /// stays updated even when the disk is not.
        /// </summary>
        private void SaveFile()
        {
            try
            {
                string directory = System.IO.Path.GetDirectoryName(_path);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> item in _values)
                    sb.Append(Uri.EscapeDataString(item.Key)).Append('=').Append(Uri.EscapeDataString(item.Value)).AppendLine();
                File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(true));
            }
            catch { }
        }
        private static int ParseInt(string value) { return int.Parse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
        private static bool ParseBool(string value) { return value == "1"; }
        /// <summary>
        /// A null serial maps to "UNKNOWN", so all rules without a serial share keys; index 3 of
        /// serial ABC gives "ABC|3".
        /// </summary>
        private static string Key(string serialNumber, int index) { return (serialNumber ?? "UNKNOWN") + "|" + index.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }
}
