/*
 * Keeps named per-device settings as strings in memory and mirrors them to device-preferences.txt
 * in the application data folder, using the same escaped key=value lines and first-'=' split as
 * the channel-name file. Each setter updates the dictionary and then calls Save, which rewrites
 * the whole file and ignores any failure, so values still hold for the running session. Numbers
 * are written and parsed with the invariant culture, so a file reads back the same under any user
 * locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class DevicePreferenceStore
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public DevicePreferenceStore()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalbeLix");
            _path = Path.Combine(folder, "device-preferences.txt");
            try
            {
                if (!File.Exists(_path)) return;
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    int separator = line.IndexOf('=');
                    // A missing or unreadable file leaves the store empty; a repeated key keeps
                    // the value from its last line.
                    if (separator > 0) _values[Uri.UnescapeDataString(line.Substring(0, separator))] = Uri.UnescapeDataString(line.Substring(separator + 1));
                }
            }
            catch
            {
            }
        }

        public double GetDouble(string sn, string name, double fallback)
        {
            // A missing key and unparsable text both return the fallback. NumberStyles.Float
            // accepts a sign, a decimal point and an exponent, but not thousands separators.
            if (_values.TryGetValue(Key(sn, name), out string text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return value;
            return fallback;
        }

        public bool TryGetDouble(string sn, string name, out double value)
        {
            value = 0.0;
            // Unlike GetDouble, this tells a missing or unparsable value apart from a stored one;
            // value is 0 whenever it returns false.
            return _values.TryGetValue(Key(sn, name), out string text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public string GetString(string sn, string name, string fallback)
        {
            return _values.TryGetValue(Key(sn, name), out string value) ? value : fallback;
        }

        public void SetDouble(string sn, string name, double value)
        {
            _values[Key(sn, name)] = value.ToString(CultureInfo.InvariantCulture);
            Save();
        }

        public void SetString(string sn, string name, string value)
        {
            // null is stored as an empty string, which GetString then returns instead of its
            // fallback.
            _values[Key(sn, name)] = value ?? string.Empty;
            Save();
        }

        private void Save()
        {
            try
            {
                string folder = Path.GetDirectoryName(_path);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                var builder = new StringBuilder();
                foreach (var pair in _values)
                {
                    builder.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value)).AppendLine();
                }
                File.WriteAllText(_path, builder.ToString(), new UTF8Encoding(true));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null sn maps to UNKNOWN, so every caller passing null shares one set of entries.
        /// </summary>
        private static string Key(string sn, string name) => (sn ?? "UNKNOWN") + "|" + name;
    }
}
