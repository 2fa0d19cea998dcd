/*
 * Loads every stored name once in the constructor and keeps them in a dictionary. Get answers from
 * memory, and Set updates memory and then rewrites the whole file from the dictionary. Keys join
 * the sn value, the channel kind and the number with '|'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DalbeLix.Wpf.Infrastructure
{
    /// <summary>
    /// Per-device channel names, one escaped key=value per line, in
    /// AppData/DalbeLix/channel-names.txt. Read and write failures are ignored, leaving an
    /// in-memory store.
    /// </summary>
    public sealed class ChannelNameStore
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ChannelNameStore()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalbeLix");
            _path = Path.Combine(folder, "channel-names.txt");
            try
            {
                if (!File.Exists(_path)) return;
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    int separator = line.IndexOf('=');
                    // The line is split at the first '='; saving runs keys and values through
                    // EscapeDataString, which encodes any '=', so the split is unambiguous. Lines
                    // with no '=' or starting with '=' are skipped, and a repeated key keeps its
                    // last value.
                    if (separator > 0) _values[Uri.UnescapeDataString(line.Substring(0, separator))] = Uri.UnescapeDataString(line.Substring(separator + 1));
                }
            }
            catch
            {
            }
        }

        public string Get(string sn, string kind, int number)
        {
            // An unnamed channel gets its kind plus the number padded to two digits: kind DO with
            // number 3 gives DO03, and 12 gives DO12.
            return _values.TryGetValue(Key(sn, kind, number), out string value) ? value : kind + number.ToString("00");
        }

        public void Set(string sn, string kind, int number, string value)
        {
            // A blank name stores the default name explicitly instead of removing the entry; any
            // other name is trimmed.
            _values[Key(sn, kind, number)] = string.IsNullOrWhiteSpace(value) ? kind + number.ToString("00") : value.Trim();
            try
            {
                string folder = Path.GetDirectoryName(_path);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                var builder = new StringBuilder();
                foreach (var pair in _values)
                {
                    builder.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value)).AppendLine();
                }
                // Passing true writes a UTF-8 byte order mark, which ReadAllLines with UTF8 skips
                // when loading.
                File.WriteAllText(_path, builder.ToString(), new UTF8Encoding(true));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null sn becomes UNKNOWN. The number is not padded here, so sn A1, kind DI and number 5
        /// give the key A1|DI|5.
        /// </summary>
        private static string Key(string sn, string kind, int number) => (sn ?? "UNKNOWN") + "|" + kind + "|" + number;
    }
}
