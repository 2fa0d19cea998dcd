/*
 * Tests the WPF program's classes that use no WPF type: preference and rule files, the UI batching
 * buffer, interval parsing, chart point thinning, and the AI, temperature and power recorders with
 * their Excel export and crash recovery. Each test gets its own temporary folder, created in the
 * constructor and deleted in Dispose. File tests save, read back through a fresh instance, then
 * damage the file and check it is refused or falls back to defaults. Recorder tests append
 * samples, stop, append once more, and read the exported workbook with MiniExcel to check its
 * headers, row count and cell values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;
using MiniExcelLibs;
using Xunit;

namespace DalbeLix.Tests
{
    /// <summary>Classes of the WPF program that touch no WPF type, run under Mono.</summary>
    public class WpfPartTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test writes into its own GUID-named
        /// folder and cannot see another test's files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dalbelix-" + Guid.NewGuid().ToString("N"));
        public WpfPartTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// Deletes recursively, so every file a test leaves in the folder, including workbooks and
        /// segment files, goes with it.
        /// </summary>
        public void Dispose() { Directory.Delete(_dir, true); }

        [Fact]
        public void ConnectionPreferencesSurviveSaveAndLoad()
        {
            var path = Path.Combine(_dir, "connection-preferences.txt");
            var store = new ConnectionPreferenceStore(path);
            // The file does not exist yet, so Load returns defaults, and the default baud rate is
            // 9600.
            Assert.Equal(9600, store.Load().BaudRate);
            // PortName contains '=', and the file is written as key=value lines, so the value must
            // come back whole and not be cut at the second '='.
            store.Save(new ConnectionPreferences { ConnectionTab = 1, PortName = "COM=7", Parity = Parity.Even, IpAddress = "127.0.0.1", TcpPort = 502, AutoReconnect = true });
            var loaded = new ConnectionPreferenceStore(path).Load();
            Assert.Equal(new object[] { 1, "COM=7", Parity.Even, "127.0.0.1", 502, true }, new object[] { loaded.ConnectionTab, loaded.PortName, loaded.Parity, loaded.IpAddress, loaded.TcpPort, loaded.AutoReconnect });
            // A TcpPort that does not parse falls back to 4196, while the valid BaudRate line in
            // the same file is still read, so one bad line does not discard the others.
            File.WriteAllText(path, "TcpPort=x\nBaudRate=19200\n");
            loaded = new ConnectionPreferenceStore(path).Load();
            Assert.Equal(4196, loaded.TcpPort);
            Assert.Equal(19200, loaded.BaudRate);
        }

        [Fact]
        public void SceneFilesReadBackEqualAndRejectDamage()
        {
            // Forty empty rules, with one filled at index 3, so the test shows that position in
            // the list survives the round trip.
            var doc = new LogicSceneDocument { Rules = Enumerable.Range(0, 40).Select(i => new SceneSavedRule()).ToArray() };
            doc.Rules[3].Name = "灌溉"; doc.Rules[3].Rule.Enabled = true; doc.Rules[3].Rule.Conditions[0] = new SceneCondition { Type = 1, Channel = 2 };
            var path = Path.Combine(_dir, "scenes.json");
            LogicSceneStore.Write(path, doc);
            var back = LogicSceneStore.Read(path);
            Assert.Equal("灌溉", back.Rules[3].Name);
            // Rules are compared through their encoded form instead of property by property.
            Assert.Equal(doc.Rules.Select(r => LogicSceneCodec.Encode(r.Rule)), back.Rules.Select(r => LogicSceneCodec.Encode(r.Rule)));
            // Raising the stored Version from 1 to 2 is enough to refuse the file; the exception
            // message is the resource key "SceneInvalidFile".
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"Version\":1", "\"Version\":2"));
            Assert.Equal("SceneInvalidFile", Assert.Throws<ArgumentException>(() => LogicSceneStore.Read(path)).Message);
        }

        [Fact]
        public void EventRuleFilesReadBackEqualAndRejectDamage()
        {
            // The rule array is sized to the slot count the codec gives for the Input kind.
            var rules = Enumerable.Range(0, EventRuleCodec.Count(EventRuleKind.Input)).Select(i => new EventRule()).ToArray();
            rules[5] = new EventRule { Enabled = true, Mode = 3, Comparison = 2, ValueA = 5, ValueB = 9, Action = 3, DoMask = 0x10, Start = new DateTime(2026, 1, 2, 3, 4, 5) };
            var doc = new EventRuleDocument { Format = "RALBELOR-EVENT-RULES", Version = 1, Kind = EventRuleKind.Input, Rules = rules, Names = new string[rules.Length] };
            doc.Names[5] = "水位";
            var path = Path.Combine(_dir, "events.json");
            EventRuleStore.Write(path, doc);
            var back = EventRuleStore.Read(path, EventRuleKind.Input);
            Assert.Equal("水位", back.Names[5]);
            Assert.Equal(rules[5].Start, back.Rules[5].Start);
            Assert.Equal(rules.Select(r => EventRuleCodec.Encode(EventRuleKind.Input, r)), back.Rules.Select(r => EventRuleCodec.Encode(EventRuleKind.Input, r)));
            // A file saved for the Input kind is refused when read as the Scene kind.
            Assert.Equal("EventInvalidFile", Assert.Throws<ArgumentException>(() => EventRuleStore.Read(path, EventRuleKind.Scene)).Message);
            // Mode 3 is accepted, but 7 is refused as "EventInvalidParameters", so each value is
            // range-checked on read and not only the file header.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"Mode\":3", "\"Mode\":7"));
            Assert.Equal("EventInvalidParameters", Assert.Throws<ArgumentException>(() => EventRuleStore.Read(path, EventRuleKind.Input)).Message);
        }

        [Fact]
        public void TimerFileReadsBackAndRejectsDamage()
        {
            var path = Path.Combine(_dir, "automation-rules.txt");
            // DoMask sets only the highest bit of the 32-bit mask, which a signed conversion in
            // the encoding would break.
            var rule = new AutomationRule { Enabled = true, TriggerMode = AutomationTriggerMode.TimeRange, WeekdayMask = 3, Hour = 6, EndHour = 7, EndMinute = 8, EndSecond = 9, Action = AutomationAction.Close, DoMask = 0x80000000 };
            new AutomationPreferenceStore(path).Save("SN|1", 4, "夜间", rule);
            Assert.True(new AutomationPreferenceStore(path).TryLoad("SN|1", 4, out var name, out var back));
            Assert.Equal("夜间", name);
            Assert.Equal(AutomationRuleCodec.Encode(rule), AutomationRuleCodec.Encode(back));
            // Dropping the field between two encoded separators breaks the stored entry.
            File.WriteAllText(path, File.ReadAllText(path).Replace("%7C2%7C", "%7C"));
            Assert.False(new AutomationPreferenceStore(path).TryLoad("SN|1", 4, out name, out back));
            // On failure TryLoad still returns a default name: index 4 plus one gives "规则5".
            Assert.Equal("规则5", name);
        }

        [Fact]
        public void ChannelNamesAndDevicePreferencesRoundTrip()
        {
            // These two stores take no path and share one location across runs, so a unique serial
            // keeps this test apart from other data.
            var serial = "TEST-" + Guid.NewGuid().ToString("N");
            new ChannelNameStore().Set(serial, "DO", 3, "水泵=1");
            var preferences = new DevicePreferenceStore();
            preferences.SetDouble(serial, "AI01.RangeMax", 1.5);
            preferences.SetString(serial, "AI01.Unit", "m³");
            // New instances read the values back, so Set and SetDouble/SetString persist beyond
            // the instance that wrote them.
            Assert.Equal("水泵=1", new ChannelNameStore().Get(serial, "DO", 3));
            var loaded = new DevicePreferenceStore();
            Assert.Equal(1.5, loaded.GetDouble(serial, "AI01.RangeMax", 0));
            Assert.Equal("m³", loaded.GetString(serial, "AI01.Unit", null));
        }

        /// <summary>
        /// Collects posted callbacks instead of running them, so the test decides when the UI work
        /// runs and in what order.
        /// </summary>
        sealed class QueueContext : SynchronizationContext
        {
            public readonly List<Action> Posted = new List<Action>();
            /// <summary>
            /// Posts can come from worker threads, so the list is locked.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { lock (Posted) Posted.Add(() => d(state)); }
        }

        [Fact]
        public void UiBufferDeliversInOrderBeforeTheNextPost()
        {
            var context = new QueueContext();
            var seen = new List<int>();
            var buffer = new AcquisitionUiBuffer<int>(context, batch => seen.AddRange(batch));
            // Four threads add 250 values each; t*1000+i records both the thread and the sequence,
            // so order can be checked for each thread.
            Parallel.For(0, 4, t => { for (int i = 0; i < 250; i++) lock (seen) buffer.Add(t * 1000 + i); });
            // Flush(true) must post every buffered value before returning, so the marker posted
            // next comes after all of them.
            buffer.Flush(true);
            context.Post(_ => seen.Add(-1), null);
            // Gives any late post from the buffer time to arrive before the queue is run.
            Thread.Sleep(100);
            foreach (var action in context.Posted.ToArray()) action();
            // 4 × 250 values plus the -1 marker makes 1001; the marker being last shows that no
            // batch was posted after Flush.
            Assert.Equal(1001, seen.Count);
            Assert.Equal(-1, seen.Last());
            // For each thread, its values arrive in the order that thread added them.
            Assert.All(Enumerable.Range(0, 4), t => Assert.Equal(Enumerable.Range(0, 250).Select(i => t * 1000 + i), seen.Where(v => v / 1000 == t && v >= 0)));
        }

        [Fact]
        public void PollingIntervalsParseInTheirUnitAndRefuseWhatIsOutOfRange()
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // "1.5" in the seconds unit gives 1.5 × 1000 = 1500 ms.
            Assert.True(MonitoringTimeOptions.TryParseMilliseconds("1.5", MonitoringTimeOptions.SecondMultiplier, invariant, out int ms));
            Assert.Equal(1500, ms);
            // 1e25 minutes is far beyond int range, so parsing is refused instead of overflowing.
            Assert.False(MonitoringTimeOptions.TryParseMilliseconds("1e25", MonitoringTimeOptions.MinuteMultiplier, invariant, out ms));
        }

        [Fact]
        public void ChartEnvelopeKeepsExtremesPerPixelColumn()
        {
            // Ten points across 100 pixel columns is sparse, so every index from 5 to 14 is
            // returned.
            Assert.Equal(Enumerable.Range(5, 10), ChartEnvelope.Select(5, 15, 100, i => i));
            // Even indexes are NaN and odd ones 0, except index 7 (the maximum, 100) and index 3
            // (the minimum, -100).
            var values = Enumerable.Range(0, 1000).Select(i => i == 7 ? 100.0 : i == 3 ? -100.0 : i % 2 == 0 ? double.NaN : 0).ToArray();
            var picked = ChartEnvelope.Select(0, 1000, 10, i => values[i]).ToArray();
            Assert.Equal(picked.OrderBy(i => i), picked);
            // In 0–99, index 1 is the first non-NaN point, 3 is the minimum, 7 is the maximum and
            // 99 is the last non-NaN point.
            Assert.Equal(new[] { 1, 3, 7, 99 }, picked.Take(4));
            Assert.DoesNotContain(picked, i => double.IsNaN(values[i]));
            // Ten columns with at most four points each gives the bound of 40.
            Assert.True(picked.Length <= 40);
        }

        /// <summary>
        /// Reads one sheet with no header row, so each row is a dictionary keyed by column letters
        /// A, B, C…
        /// </summary>
        static List<IDictionary<string, object>> Workbook(string path, int sheet = 0) =>
            MiniExcel.Query(path, sheetName: MiniExcel.GetSheetNames(path)[sheet]).Cast<IDictionary<string, object>>().ToList();

        [Fact]
        public async Task AiRecordExportsItsSamples()
        {
            // The second channel has no name, so its header falls back to "AI02", its one-based
            // two-digit number.
            var channels = new[] { new AiChannelViewModel(0, "压力"), new AiChannelViewModel(1, null) };
            var record = new AiRecordService { DirectoryPath = _dir };
            record.Start("SN1", 2, TimeSpan.MaxValue, channels);
            var t0 = new DateTime(2026, 12, 15, 8, 0, 0);
            // Three samples, one second apart: column B gets 0, 1.5 and 3, and column C gets 0, -1
            // and -2.
            for (int i = 0; i < 3; i++) record.Append(new AiSample { Timestamp = t0.AddSeconds(i), EngineeringValues = new[] { i * 1.5, -i } }, null);
            // StopAsync returns null when stopping raised no error.
            Assert.Null(await record.StopAsync());
            // This sample is appended after stopping and must not be written.
            record.Append(new AiSample { Timestamp = t0, EngineeringValues = new[] { 9.0, 9 } }, null);
            var target = Path.Combine(_dir, "ai.xlsx");
            await record.ExportAsync(target, channels, "SN1", "DO/DI/AI/AO设备", CancellationToken.None);
            var rows = Workbook(target);
            Assert.Equal(new object[] { "序列号", "SN1", "型号", "DO/DI/AI/AO设备" }, rows[0].Values.Take(4));
            Assert.Equal(new object[] { "时间", "压力 (mA)", "AI02 (mA)" }, rows[1].Values.Take(3));
            // Two header rows plus three samples make 5; the sample appended after stopping is
            // absent.
            Assert.Equal(5, rows.Count);
            // Row 4 is the third sample, t0 + 2 s, written with milliseconds.
            Assert.Equal("2026-12-15 08:00:02.000", rows[4]["A"]);
            Assert.Equal(3.0, Convert.ToDouble(rows[4]["B"]));
            Assert.Equal(-2.0, Convert.ToDouble(rows[4]["C"]));
        }

        [Fact]
        public async Task TemperatureRecordStopsAfterItsDuration()
        {
            var channels = new[] { new TemperatureChannelViewModel(0, TemperatureSensorFamily.Thermocouple, "#000000") };
            var record = new TemperatureRecordService { DirectoryPath = _dir };
            record.Start("SN2", TimeSpan.FromMilliseconds(200), channels);
            record.Append(new TemperatureSample { Timestamp = DateTime.Now, Values = new[] { 21.5 } }, null);
            record.Append(new TemperatureSample { Timestamp = DateTime.Now, Values = new[] { double.NaN } }, null);
            Thread.Sleep(300);
            // The 200 ms duration is over, so this Append ends the recording instead of storing
            // 99.
            record.Append(new TemperatureSample { Timestamp = DateTime.Now, Values = new[] { 99.0 } }, null);
            Assert.False(record.IsRecording);
            Assert.Single(record.Segments);
            var target = Path.Combine(_dir, "t.xlsx");
            await record.ExportAsync(target, channels, "SN2", "TC");
            var rows = Workbook(target);
            // Two header rows and the two samples taken in time.
            Assert.Equal(4, rows.Count);
            Assert.Equal("T01 (°C)", rows[1]["B"]);
            Assert.Equal(21.5, Convert.ToDouble(rows[2]["B"]));
            Assert.Null(rows[3]["B"]);
        }

        [Fact]
        public async Task PowerRecordWritesTheMeterLayout()
        {
            var record = new PowerRecordService { DirectoryPath = _dir };
            record.Start("SN3", TimeSpan.MaxValue, PowerMeterMode.SinglePhase, 3);
            // Circuit i gets voltage 220+i and active power 100+i, so the cells can be traced back
            // to their circuit.
            var circuits = Enumerable.Range(0, 3).Select(i => { var c = new PowerCircuitReading(1) { ActivePower = 100 + i, Frequency = 50 }; c.Voltages[0] = 220 + i; return c; }).ToArray();
            record.Append(new PowerSample { Timestamp = DateTime.Now, Mode = PowerMeterMode.SinglePhase, Circuits = circuits });
            record.Stop();
            record.Append(new PowerSample { Timestamp = DateTime.Now, Mode = PowerMeterMode.SinglePhase, Circuits = circuits });
            var target = Path.Combine(_dir, "p.xlsx");
            await record.ExportAsync(target, "SN3", "电参数采集设备", CancellationToken.None);
            var rows = Workbook(target);
            // Three rows, with the header on row 1 and one data row; the Append after Stop adds
            // nothing.
            Assert.Equal(3, rows.Count);
            // Nineteen columns are time plus 3 circuits × 6, so circuit 2 starts at H and circuit
            // 3 at N.
            Assert.Equal(19, rows[1].Count);
            Assert.Equal("回路2 电压(V)", rows[1]["H"]);
            Assert.Equal(221.0, Convert.ToDouble(rows[2]["H"]));
            // Q is the fourth column of circuit 3 (N+3) and holds its active power, 100+2.
            Assert.Equal(102.0, Convert.ToDouble(rows[2]["Q"]));
        }

        [Fact]
        public void UnwritableFolderGivesRecordWriteException()
        {
            var record = new AiRecordService { DirectoryPath = _dir };
            record.Start("SN4", 1, TimeSpan.MaxValue, new AiChannelViewModel[0]);
            // A directory is made at the path of the first segment file, named after the ".record"
            // marker, so opening that segment fails.
            Directory.CreateDirectory(Path.Combine(_dir, Path.GetFileName(Directory.GetFiles(_dir, "*.record").Single()).Replace(".record", ".1.seg")));
            var error = Assert.Throws<RecordWriteException>(() => record.Append(new AiSample { Timestamp = DateTime.Now, EngineeringValues = new[] { 1.0 } }, null));
            // The error carries a resource key, is kept in Error, and ends the recording.
            Assert.Equal("AcquisitionRecordFailed", error.ResourceKey);
            Assert.Same(error, record.Error);
            Assert.False(record.IsRecording);
        }

        [Fact]
        public async Task UnfinishedAiRecordsAreRecovered()
        {
            var serial = "RECOVER-" + Guid.NewGuid().ToString("N");
            var channels = new[] { new AiChannelViewModel(0, null) };
            // No DirectoryPath is set, so files go under DefaultRootDirectory, which the finally
            // block cleans by serial prefix.
            var record = new AiRecordService();
            record.Start(serial, 1, TimeSpan.MaxValue, channels);
            for (int i = 0; i < 5; i++) record.Append(new AiSample { Timestamp = DateTime.Now, EngineeringValues = new[] { i + 0.25 } }, null);
            // Leave the files as a crash leaves them: never stopped, the marker at RECORDING, the last line cut short.
            var crashed = record.CurrentFile.Replace(".1.seg", "") + "X";
            // FileShare.ReadWrite is needed because the live recorder still has the segment open
            // for writing.
            using (var live = new FileStream(record.CurrentFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var copy = File.Create(crashed + ".1.seg")) live.CopyTo(copy);
            // The appended line has no line ending, so recovery drops it and 5.2 is missing from
            // the export.
            File.AppendAllText(crashed + ".1.seg", DateTime.Now.Ticks + "\t5.2");
            File.WriteAllLines(crashed + ".record", new[] { "RECORDING", serial });
            try
            {
                // One record is recovered and exported next to its marker as ".xlsx"; Skip(2)
                // passes the two header rows.
                Assert.Equal(1, await AiRecordService.RecoverIncompleteAsync(serial, channels, "M", CancellationToken.None));
                Assert.Equal(new[] { 0.25, 1.25, 2.25, 3.25, 4.25 }, Workbook(crashed + ".xlsx").Skip(2).Select(r => Convert.ToDouble(r["B"])));
                Assert.Equal("FINISHED", File.ReadAllLines(crashed + ".record")[0]);
                // Its marker now reads FINISHED, so a second run recovers nothing.
                Assert.Equal(0, await AiRecordService.RecoverIncompleteAsync(serial, channels, "M", CancellationToken.None));
            }
            finally { record.Dispose(); foreach (var file in Directory.GetFiles(AiRecordService.DefaultRootDirectory, "AI_" + serial + "*")) File.Delete(file); }
        }
    }
}
