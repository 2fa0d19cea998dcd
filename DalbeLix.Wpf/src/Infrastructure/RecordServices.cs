using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Models;
using MiniExcelLibs;

namespace DalbeLix.Wpf.Infrastructure
{
    /// <summary>
    /// A record segment could not be written; ResourceKey names the localized message.
    /// </summary>
    public sealed class RecordWriteException : IOException
    {
        public string ResourceKey { get; private set; }
        public RecordWriteException(string resourceKey, Exception inner) : base(resourceKey, inner) { ResourceKey = resourceKey; }
    }

    /// <summary>
    /// Writes samples to segment files as they come, one line each (ticks, then the values,
    /// tab-separated) and on disk once appended, so a record of days never sits in memory and a
    /// crash loses none of it. Beside the segments of a record "&lt;base&gt;.N.seg" lies
    /// "&lt;base&gt;.record": RECORDING while it runs, FINISHED once stopped, then the serial.
    /// Export reads the segments back into one workbook.
    /// </summary>
    public abstract class RecordService : IDisposable
    {
        const int SegmentRows = 100000;
        const int SheetRows = 1000000;
        /// <summary>Records being written by this process, which recovery must leave alone.</summary>
        static readonly HashSet<string> Active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly object _sync = new object();
        readonly string _prefix;
        readonly List<string> _segments = new List<string>();
        readonly Stopwatch _clock = new Stopwatch();
        StreamWriter _writer;
        string _base;
        int _rows;
        TimeSpan _duration;
        volatile bool _recording;

        protected RecordService(string kind, string prefix) { _prefix = prefix; DirectoryPath = Root(kind); }

        protected static string Root(string kind) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DalbeLix", kind); }

        public string DirectoryPath { get; set; }
        public string CurrentFile { get; private set; }
        public string[] Segments { get { lock (_sync) return _segments.ToArray(); } }
        public TimeSpan Elapsed { get { return _clock.Elapsed; } }
        public bool IsRecording { get { return _recording; } }
        public Exception Error { get; private set; }

        /// <summary>Starts a new record; TimeSpan.MaxValue records until stopped.</summary>
        protected void Begin(string serial, TimeSpan duration)
        {
            lock (_sync)
            {
                Close(null);
                _segments.Clear(); Error = null; _rows = 0; _duration = duration;
                Directory.CreateDirectory(DirectoryPath);
                _base = Path.Combine(DirectoryPath, _prefix + "_" + SafeName(serial) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture));
                CurrentFile = _base + ".1.seg";
                File.WriteAllLines(_base + ".record", new[] { "RECORDING", serial ?? "" }, new UTF8Encoding(false));
                lock (Active) Active.Add(_base);
                _recording = true;
                _clock.Restart();
            }
        }

        /// <summary>Appends one row; a sample that comes after the duration ends the record instead.</summary>
        protected void Write(DateTime time, IEnumerable<double> values)
        {
            lock (_sync)
            {
                if (!_recording) return;
                if (_duration != TimeSpan.MaxValue && _clock.Elapsed >= _duration) { Close(null); return; }
                try
                {
                    if (_writer == null || _rows >= SegmentRows)
                    {
                        _writer?.Dispose();
                        CurrentFile = _base + "." + (_segments.Count + 1) + ".seg";
                        _writer = new StreamWriter(new FileStream(CurrentFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                        _segments.Add(CurrentFile); _rows = 0;
                    }
                    _writer.WriteLine(time.Ticks.ToString(CultureInfo.InvariantCulture) + "\t" + string.Join("\t", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
                    _rows++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    var error = new RecordWriteException("AcquisitionRecordFailed", ex);
                    Close(error);
                    throw error;
                }
            }
        }

        /// <summary>Ends the record and marks it finished; returns the failure text, or null.</summary>
        protected string Finish()
        {
            lock (_sync)
            {
                try { Close(Error); }
                catch (Exception ex) { Error = ex; }
                return Error == null ? null : Error.Message;
            }
        }

        void Close(Exception error)
        {
            if (error != null) Error = error;
            if (_base == null) return;
            var record = _base;
            _recording = false; _clock.Stop(); _base = null;
            lock (Active) Active.Remove(record);
            try { _writer?.Dispose(); } finally { _writer = null; MarkFinished(record); }
        }

        static void MarkFinished(string record)
        {
            var lines = File.ReadAllLines(record + ".record");
            lines[0] = "FINISHED";
            File.WriteAllLines(record + ".record", lines, new UTF8Encoding(false));
        }

        /// <summary>Writes the segments as one workbook: serial and model, the column titles, then a row per sample; past a sheet's rows it goes on in the next sheet.</summary>
        protected Task ExportSegmentsAsync(string target, string serial, string model, string[] titles, CancellationToken token)
        {
            string[] segments;
            lock (_sync) { _writer?.Flush(); segments = _segments.ToArray(); }
            return Export(target, segments, serial, model, titles, token);
        }

        static Task Export(string target, string[] segments, string serial, string model, string[] titles, CancellationToken token)
        {
            return Task.Run(async () =>
            {
                long count = Rows(segments, token).LongCount();
                var sheets = new Dictionary<string, object>();
                for (long sheet = 0; sheet == 0 || sheet * SheetRows < count; sheet++)
                {
                    long skip = sheet * SheetRows;
                    sheets.Add("Sheet" + (sheet + 1), Header(serial, model, titles).Concat(Rows(segments, token).Skip((int)skip).Take(SheetRows)));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                // A cancelled or failed export leaves no broken workbook behind.
                try { await MiniExcel.SaveAsAsync(target, sheets, printHeader: false, overwriteFile: true, cancellationToken: token).ConfigureAwait(false); }
                catch { try { File.Delete(target); } catch { } throw; }
            }, token);
        }

        static IEnumerable<Dictionary<string, object>> Header(string serial, string model, string[] titles)
        {
            var first = Row(titles.Length + 1); first["C0"] = "序列号"; first["C1"] = serial; first["C2"] = "型号"; first["C3"] = model;
            var second = Row(titles.Length + 1); second["C0"] = "时间";
            for (int i = 0; i < titles.Length; i++) second["C" + (i + 1)] = titles[i];
            return new[] { first, second };
        }

        static Dictionary<string, object> Row(int columns)
        {
            var row = new Dictionary<string, object>();
            for (int i = 0; i < Math.Max(4, columns); i++) row["C" + i] = null;
            return row;
        }

        static IEnumerable<Dictionary<string, object>> Rows(string[] segments, CancellationToken token)
        {
            foreach (var segment in segments)
                using (var stream = new FileStream(segment, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        token.ThrowIfCancellationRequested();
                        // A crash can cut the last line short: a line with no line end is left out.
                        if (reader.EndOfStream && stream.Seek(-1, SeekOrigin.Current) >= 0 && stream.ReadByte() != '\n') break;
                        var fields = line.Split('\t');
                        var row = new Dictionary<string, object>();
                        row["C0"] = new DateTime(long.Parse(fields[0], CultureInfo.InvariantCulture)).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        for (int i = 1; i < fields.Length; i++) row["C" + i] = Cell(double.Parse(fields[i], CultureInfo.InvariantCulture));
                        for (int i = fields.Length; i < 4; i++) row["C" + i] = null;
                        yield return row;
                    }
        }

        /// <summary>NaN and infinity (an open sensor) have no number in a workbook and stay empty.</summary>
        static object Cell(double value) { return double.IsNaN(value) || double.IsInfinity(value) ? null : (object)value; }

        /// <summary>Exports every unfinished record of serial under root to "&lt;base&gt;.xlsx" and marks it finished.</summary>
        protected static async Task<int> RecoverAsync(string root, string serial, string model, string[] titles, CancellationToken token)
        {
            if (!Directory.Exists(root)) return 0;
            int recovered = 0;
            foreach (var record in Directory.GetFiles(root, "*.record"))
            {
                var name = record.Substring(0, record.Length - ".record".Length);
                lock (Active) if (Active.Contains(name)) continue;
                var lines = File.ReadAllLines(record);
                if (lines.Length < 2 || lines[0] != "RECORDING" || lines[1] != (serial ?? "")) continue;
                var segments = Directory.GetFiles(root, Path.GetFileName(name) + ".*.seg").OrderBy(s => int.Parse(s.Substring(name.Length + 1, s.Length - name.Length - 5), CultureInfo.InvariantCulture)).ToArray();
                if (segments.Length > 0) { await Export(name + ".xlsx", segments, serial, model, titles, token).ConfigureAwait(false); recovered++; }
                MarkFinished(name);
            }
            return recovered;
        }

        static string SafeName(string text)
        {
            text = string.IsNullOrWhiteSpace(text) ? "UNKNOWN" : text;
            foreach (var c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
            return text;
        }

        /// <summary>Ends a running record; an export already started keeps reading its segments.</summary>
        public void Dispose()
        {
            lock (_sync) { try { Close(null); } catch (IOException) { } }
        }
    }

    public sealed class AiRecordService : RecordService
    {
        public static readonly string DefaultRootDirectory = Root("AI");
        public AiRecordService() : base("AI", "AI") { }

        public void Start(string serial, int channelCount, TimeSpan duration, IList<AiChannelViewModel> channels) { Begin(serial, duration); }

        /// <summary>Records values, or the sample's engineering values when values is null.</summary>
        public void Append(AiSample sample, double[] values) { Write(sample.Timestamp, values ?? sample.EngineeringValues); }

        public Task<string> StopAsync() { return Task.Run(() => Finish()); }

        public Task ExportAsync(string target, IList<AiChannelViewModel> channels, string serial, string model, CancellationToken token)
        {
            return ExportSegmentsAsync(target, serial, model, Titles(channels), token);
        }

        public static Task<int> RecoverIncompleteAsync(string serial, IList<AiChannelViewModel> channels, string model, CancellationToken token)
        {
            return RecoverAsync(DefaultRootDirectory, serial, model, Titles(channels), token);
        }

        static string[] Titles(IList<AiChannelViewModel> channels) { return channels.Select(c => c.DisplayTitle + " (" + c.DisplayUnit + ")").ToArray(); }
    }

    public sealed class TemperatureRecordService : RecordService
    {
        public static readonly string DefaultRootDirectory = Root("Temperature");
        public TemperatureRecordService() : base("Temperature", "温度") { }

        public void Start(string serial, TimeSpan duration, IList<TemperatureChannelViewModel> channels) { Begin(serial, duration); }

        /// <summary>Records values, or the sample's values when values is null.</summary>
        public void Append(TemperatureSample sample, double[] values) { Write(sample.Timestamp, values ?? sample.Values); }

        public Task<string> StopAsync() { return Task.Run(() => Finish()); }

        public Task ExportAsync(string target, IList<TemperatureChannelViewModel> channels, string serial, string model, CancellationToken token = default)
        {
            return ExportSegmentsAsync(target, serial, model, channels.Select(c => c.DisplayTitle + " (" + c.Unit + ")").ToArray(), token);
        }
    }

    public sealed class PowerRecordService : RecordService
    {
        public static readonly string DefaultRootDirectory = Root("Power");
        PowerMeterMode _mode;
        int _circuits;
        public PowerRecordService() : base("Power", "电参数") { }

        public void Start(string serial, TimeSpan duration, PowerMeterMode mode, int circuits) { _mode = mode; _circuits = circuits; Begin(serial, duration); }

        /// <summary>
        /// Three-phase circuits record Ua Ub Uc Ia Ib Ic PF P Q S E EQ ES F; single-phase circuits
        /// U I PF P E F, as DeviceService reads them.
        /// </summary>
        public void Append(PowerSample sample)
        {
            Write(sample.Timestamp, sample.Circuits.SelectMany(c => _mode == PowerMeterMode.ThreePhase
                ? c.Voltages.Concat(c.Currents).Concat(new[] { c.PowerFactor, c.ActivePower, c.ReactivePower, c.ApparentPower, c.Energy, c.ReactiveEnergy, c.ApparentEnergy, c.Frequency })
                : new[] { c.Voltages[0], c.Currents[0], c.PowerFactor, c.ActivePower, c.Energy, c.Frequency }));
        }

        public void Stop() { Finish(); }

        public Task ExportAsync(string target, string serial, string model, CancellationToken token)
        {
            var names = _mode == PowerMeterMode.ThreePhase
                ? new[] { "A相电压(V)", "B相电压(V)", "C相电压(V)", "A相电流(A)", "B相电流(A)", "C相电流(A)", "功率因数", "有功功率(W)", "无功功率(var)", "视在功率(VA)", "有功电能(kWh)", "无功电能(kvarh)", "视在电能(kVAh)", "频率(Hz)" }
                : new[] { "电压(V)", "电流(A)", "功率因数", "有功功率(W)", "电能(kWh)", "频率(Hz)" };
            var titles = Enumerable.Range(1, _circuits).SelectMany(i => names.Select(n => "回路" + i + " " + n)).ToArray();
            return ExportSegmentsAsync(target, serial, model, titles, token);
        }
    }
}
