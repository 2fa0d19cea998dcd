using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace DalbeLix.Wpf.Infrastructure
{
    /// <summary>
    /// Keeps the last connection settings as escaped "Property=value" lines in
    /// connection-preferences.txt, beside the other preference files.
    /// </summary>
    public sealed class ConnectionPreferenceStore
    {
        private readonly string _path;

        public ConnectionPreferenceStore() : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalbeLix", "connection-preferences.txt")) { }

        internal ConnectionPreferenceStore(string path) { _path = path; }

        /// <summary>
        /// Never throws: a missing or unreadable file gives the defaults, and a line that does not
        /// parse keeps that property's default.
        /// </summary>
        public ConnectionPreferences Load()
        {
            var value = new ConnectionPreferences();
            try
            {
                if (!File.Exists(_path)) return value;
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    int separator = line.IndexOf('=');
                    PropertyInfo property = separator > 0 ? typeof(ConnectionPreferences).GetProperty(Uri.UnescapeDataString(line.Substring(0, separator))) : null;
                    if (property == null) continue;
                    string text = Uri.UnescapeDataString(line.Substring(separator + 1));
                    try { property.SetValue(value, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, text) : Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture)); }
                    catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) { }
                }
            }
            catch { }
            return value;
        }

        public void Save(ConnectionPreferences value)
        {
            var sb = new StringBuilder();
            foreach (PropertyInfo property in typeof(ConnectionPreferences).GetProperties())
                sb.Append(Uri.EscapeDataString(property.Name)).Append('=').Append(Uri.EscapeDataString(Convert.ToString(property.GetValue(value), CultureInfo.InvariantCulture) ?? string.Empty)).AppendLine();
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(true));
        }
    }
}
