/*
 * Drives each DeviceService job end to end over a real loopback TCP connection. Each test starts a
 * DeviceStandIn configured by command-line style arguments and builds a ModbusTcpTransport,
 * ModbusMaster and DeviceService on top of it. Most checks then read the device back rather than
 * trusting the write call. Session carries the server's cancellation source and the current client
 * stack. Join swaps that stack when a test must address a different unit id.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;
using DalbeLix.Core.Services;
using DalbeLix.Core.Transport;
using DalbeLix.Stubs;
using Xunit;

namespace DalbeLix.Tests
{
    /// <summary>Each device job through ModbusTcpTransport, ModbusMaster and DeviceService, as MainViewModel joins them, against the stand-in.</summary>
    public class DeviceJobTests
    {
        /// <summary>
        /// Groups one test's server and client objects so a using block tears them down together;
        /// Transport, Master and Device are replaced as a set by Join.
        /// </summary>
        sealed class Session : IDisposable
        {
            /// <summary>
            /// Its token is handed to ServeTcp, so cancelling it in Dispose is what ends the server
            /// for this test.
            /// </summary>
            public CancellationTokenSource Stop = new CancellationTokenSource();
            /// <summary>
            /// The port ServeTcp returned for the requested port 0; kept so Join can reconnect to
            /// the same server later.
            /// </summary>
            public int Port;
            public IModbusTransport Transport;
            public ModbusMaster Master;
            public DeviceService Device;
            /// <summary>
            /// Disposes the client transport before cancelling the server; Transport is never null
            /// here because Connect always runs Join before returning.
            /// </summary>
            public void Dispose() { Transport.Dispose(); Stop.Cancel(); }
        }

        /// <summary>
        /// Passes the arguments straight to DeviceStandIn (for example --sn, --legacy, --set,
        /// --float), serves on loopback and joins unit 1.
        /// </summary>
        static async Task<Session> Connect(params string[] args)
        {
            var session = new Session();
            session.Port = new DeviceStandIn(args).ServeTcp("127.0.0.1", 0, session.Stop.Token);
            await Join(session, 1);
            return session;
        }

        static async Task Join(Session session, byte unit)
        {
            // The null check covers the first call from Connect, when no transport exists yet;
            // later calls close the previous connection before opening a new one.
            session.Transport?.Dispose();
            // A 2000 ms timeout and no gap between requests keep the tests quick.
            var transport = new ModbusTcpTransport(new NetworkConnectionSettings { Host = "127.0.0.1", Port = session.Port, UnitId = unit, TimeoutMs = 2000, MinimumRequestGapMs = 0 });
            await transport.ConnectAsync(CancellationToken.None);
            session.Transport = transport;
            session.Master = new ModbusMaster(transport, 0);
            // The service gets the same unit as the transport settings, so both agree after every
            // Join.
            session.Device = new DeviceService(session.Master, unit, transport, 2000, 0);
        }

        /// <summary>
        /// Shorthand so the many calls needing a token stay short.
        /// </summary>
        static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task IdentifiesCurrentAndLegacySerials()
        {
            using (var s = await Connect("--sn", "A5840A0001TEST"))
            {
                // With --sn the device reports that serial, and IdentifyAsync also yields the DO,
                // DI, AI and AO counts checked in that order.
                var found = await s.Device.IdentifyAsync(false, None);
                Assert.Equal("A5840A0001TEST", found.SerialNumber);
                Assert.Equal(new[] { 8, 8, 4, 4 }, new[] { found.DoCount, found.DiCount, found.AiCount, found.AoCount });
            }
            // With --legacy the identification must come through the source named Registers2110,
            // while the serial and DO count still match.
            using (var s = await Connect("--sn", "L5840A0001TEST", "--legacy"))
            {
                var found = await s.Device.IdentifyAsync(false, None);
                Assert.Equal(SnIdentificationSource.Registers2110, found.IdentificationSource);
                Assert.Equal("L5840A0001TEST", found.SerialNumber);
                Assert.Equal(8, found.DoCount);
            }
            // A temperature series reads its count as two decimal digits, 7 and 9 included.
            using (var s = await Connect("--sn", "AP170A0001TEST"))
                Assert.Equal(17, (await s.Device.IdentifyAsync(false, None)).TemperatureCount);
        }

        [Fact]
        public async Task ReadsDoAndDi()
        {
            // --set co:0=0,1,1 writes coils from address 0 and di:0=1,0,1 inputs from 0; reading
            // four returns a trailing false for the address left unset.
            using (var s = await Connect("--set", "co:0=0,1,1", "--set", "di:0=1,0,1"))
            {
                Assert.Equal(new[] { false, true, true, false }, await s.Device.ReadDoAsync(4, None));
                Assert.Equal(new[] { true, false, true, false }, await s.Device.ReadDiAsync(4, None));
            }
        }

        [Fact]
        public async Task SwitchesDoOneAllAndInBatches()
        {
            using (var s = await Connect())
            {
                // Channel indices are zero-based: setting 2 and reading three gives false, false,
                // true.
                await s.Device.SetDoAsync(2, true, None);
                Assert.Equal(new[] { false, false, true }, await s.Device.ReadDoAsync(3, None));
                // Twenty channels are switched on and then off, so the next step starts from an
                // all-off state.
                await s.Device.SetAllDoAsync(20, true, None);
                Assert.All(await s.Device.ReadDoAsync(20, None), Assert.True);
                await s.Device.SetAllDoAsync(20, false, None);
                Assert.All(await s.Device.ReadDoAsync(20, None), Assert.False);
                // The channels are given out of order; BatchSucceeded shows the batch path was
                // taken rather than the fallback.
                var result = await s.Device.SetDoChannelsWithFallbackAsync(new[] { 17, 1 }, true, None);
                Assert.True(result.BatchSucceeded);
                var states = await s.Device.ReadDoAsync(20, None);
                // Where yields indices in ascending order, so only channels 1 and 17 are on
                // whatever the input order was.
                Assert.Equal(new[] { 1, 17 }, Enumerable.Range(0, 20).Where(i => states[i]));
                // The null second argument is accepted; channel 1, left on above, now reads off.
                await s.Device.SetDoStatesCompatibleAsync(new[] { true, false, true }, null, None);
                Assert.Equal(new[] { true, false, true }, await s.Device.ReadDoAsync(3, None));
            }
        }

        [Fact]
        public async Task WritesMomentaryBatch()
        {
            using (var s = await Connect())
            {
                // Writes two configurations starting at 30.
                await s.Device.WriteMomentaryBatchAsync(30, new[] { new MomentaryConfiguration { Mode = 1, TimeTenths = 5 }, new MomentaryConfiguration { Mode = 2, TimeTenths = 7 } }, None);
                // Reading the registers directly through the master shows the pairs laid out as
                // Mode then TimeTenths: 1,5 then 2,7.
                Assert.Equal(new ushort[] { 1, 5, 2, 7 }, await s.Master.ReadHoldingRegistersAsync(1, 1260, 4, None));
                // Starting at 31 with two entries is rejected with ArgumentOutOfRangeException,
                // while 30 with two was accepted.
                await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => s.Device.WriteMomentaryBatchAsync(31, new[] { new MomentaryConfiguration { Mode = 1 }, new MomentaryConfiguration { Mode = 1 } }, None));
            }
        }

        [Fact]
        public async Task ReadsAiTemperatureAndPowerSamples()
        {
            // The raw value 65535 in the second holding register comes back as the short -1, its
            // two's-complement reading; the sixteen input-register floats feed the power sample.
            using (var s = await Connect("--set", "hr:0=4000,65535", "--float", "hr:200=25.5,-3.25", "--float", "ir:200=220,221,222,1,2,3,0.9,0.8,0.7,100,200,300,10,20,30,50"))
            {
                Assert.Equal(new short[] { 4000, -1 }, await s.Device.ReadAiRawAsync(2, None));
                // The overload with true returns the same raw values here.
                Assert.Equal(new short[] { 4000, -1 }, await s.Device.ReadAiRawAsync(2, true, None));
                Assert.Equal(new[] { 25.5f, -3.25f }, await s.Device.ReadTemperatureRawAsync(2, None));
                // Traced through the floats: voltages 220,221,222, currents 1,2,3, a third group
                // 0.9,0.8,0.7, active powers 100,200,300, a fifth group 10,20,30, then one
                // frequency, 50.
                var power = await s.Device.ReadPowerSampleAsync(PowerMeterMode.SinglePhase, 3, None);
                Assert.Equal(221, power.Circuits[1].Voltages[0], 3);
                Assert.Equal(3, power.Circuits[2].Currents[0], 3);
                Assert.Equal(200, power.Circuits[1].ActivePower, 3);
                Assert.Equal(new[] { 50.0 }, power.Frequencies);
            }
        }

        [Fact]
        public async Task ReadsAndWritesAo()
        {
            using (var s = await Connect())
            {
                // WriteAoRawAsync returns the value it wrote; the read of four channels shows only
                // zero-based channel 3 changed.
                Assert.Equal((short)-1234, await s.Device.WriteAoRawAsync(3, -1234, None));
                Assert.Equal(new short[] { 0, 0, 0, -1234 }, await s.Device.ReadAoRawAsync(4, None));
            }
        }

        [Fact]
        public async Task CorrectsTemperatureAndSetsChannelTypes()
        {
            using (var s = await Connect())
            {
                // The correction write returns 2 for a reading of 24.8 against a target of 25.0.
                Assert.Equal((short)2, await s.Device.WriteTemperatureCorrectionAsync(1, TemperatureSensorFamily.Thermocouple, 24.8, 25.0, None));
                // The cleared value is compared as an unchecked short because the literal is above
                // short.MaxValue.
                Assert.Equal(unchecked((short)0xF448), await s.Device.ClearTemperatureCorrectionAsync(1, TemperatureSensorFamily.Ntc, None));
                Assert.Equal((ushort)4, await s.Device.WriteTemperatureChannelTypeAsync(2, TemperatureSensorFamily.Thermocouple, 4, None));
                Assert.Equal((ushort)4, await s.Device.ReadTemperatureChannelTypeAsync(2, TemperatureSensorFamily.Thermocouple, None));
                // Writing one type to all three channels returns one value per channel.
                Assert.Equal(new ushort[] { 3, 3, 3 }, await s.Device.WriteTemperatureChannelTypeToAllAsync(3, TemperatureSensorFamily.Ntc, 3, None));
            }
        }

        [Fact]
        public async Task ClearsEnergyCoils()
        {
            // Only three coils start set, yet the clear returns 24 coils and every one reads true.
            using (var s = await Connect("--set", "co:0=1,1,1"))
            {
                var coils = await s.Device.ClearPowerEnergyAsync(None);
                Assert.Equal(24, coils.Length);
                Assert.All(coils, Assert.True);
            }
        }

        [Fact]
        public async Task WritesParametersAndReadsThemBack()
        {
            using (var s = await Connect())
            {
                // Each setting is written separately; ReadAllParametersAsync then reads them all
                // back in one object.
                await s.Device.WritePortAsync(2, new PortConfiguration { BaudRate = 19200, Parity = Parity.Even, StopBits = StopBits.One }, None);
                await s.Device.WriteDioOutputAsync(true, RelayWorkMode.LocalMomentary, 15, None);
                await s.Device.WriteDiFilterAsync(7, None);
                // The flags map to UploadDo true, UploadDi false and UploadAi true; the fourth
                // flag is not asserted.
                await s.Device.WriteUploadFlagsAsync(true, false, true, false, ActiveUploadFormat.Json, 0, null, None);
                await s.Device.WriteUploadIntervalAsync(30, None);
                await s.Device.WriteAiParametersAsync(4, 5, 6, None);
                await s.Device.WriteSensorParametersAsync(8, 9, None);
                await s.Device.WriteAoMemoryAsync(true, None);
                await s.Device.WriteRs485ModeAsync(Rs485WorkMode.Transparent, true, None);
                var p = await s.Device.ReadAllParametersAsync(None);
                Assert.Equal(19200, p.Port2.BaudRate);
                Assert.Equal(Parity.Even, p.Port2.Parity);
                Assert.True(p.RelayPowerLossMemory && p.UploadDo && !p.UploadDi && p.UploadAi && p.AoPowerLossMemory);
                Assert.Equal(RelayWorkMode.LocalMomentary, p.RelayMode);
                Assert.Equal(ActiveUploadFormat.Json, p.UploadFormat);
                // Values in order: relay time 15, DI filter 7, upload interval 30, AI refresh,
                // filter and zero threshold 4, 5, 6, sensor refresh and filter 8, 9.
                Assert.Equal(new[] { 15, 7, 30, 4, 5, 6, 8, 9 }, new int[] { p.RelayWorkTimeTenths, p.DiFilterCount, p.UploadIntervalTenths, p.AiRefreshCount, p.AiFilterCount, p.AiZeroThreshold, p.SensorRefreshCount, p.SensorFilterCount });
                Assert.Equal(Rs485WorkMode.Transparent, p.Rs485Mode);
            }
        }

        [Fact]
        public async Task WritesOffsetAndRediscoversTheAddress()
        {
            using (var s = await Connect())
            {
                await s.Device.WriteOffsetRawAsync(4, None);
                // The stack is rebuilt on unit 255 before asking the device which address it
                // answers at.
                await Join(s, 255);
                byte unit = await s.Device.DiscoverDeviceAddressAsync(None);
                // After an offset of 4 the device reports address 5, which the parameters confirm
                // as OffsetAddress 4 and DeviceAddress 5.
                Assert.Equal(5, unit);
                await Join(s, unit);
                var p = await s.Device.ReadAllParametersAsync(None);
                Assert.Equal(new[] { 4, 5 }, new int[] { p.OffsetAddress, p.DeviceAddress });
                // Identification still works on the new unit and returns this serial.
                Assert.Equal("A5880A0001TEST", (await s.Device.IdentifyAsync(false, None)).SerialNumber);
            }
        }

        [Fact]
        public async Task WritesAndReadsScenesTimersAndEventRules()
        {
            using (var s = await Connect())
            {
                // There are 40 scenes; one is changed at index 25, the whole array is written
                // back, and the two are compared by their encoding.
                var scenes = await s.Device.ReadLogicScenesAsync(None);
                Assert.Equal(40, scenes.Length);
                var scene = new LogicScene { Enabled = true, Logic = 0 };
                scene.Conditions[0] = new SceneCondition { Type = 1, Channel = 3 };
                scene.Steps[0] = new SceneStep { Mode = 2, Type = 1, Mask = 5, Value = 10 };
                scenes[25] = scene;
                await s.Device.WriteLogicScenesAsync(scenes, None);
                Assert.Equal(LogicSceneCodec.Encode(scene), LogicSceneCodec.Encode((await s.Device.ReadLogicScenesAsync(None))[25]));

                // Fifty Weekly hints come back with every rule read as Weekly.
                var modes = Enumerable.Repeat(AutomationTriggerMode.Weekly, 50).ToArray();
                var timers = await s.Device.ReadAutomationRulesAsync(modes, None);
                Assert.All(timers, t => Assert.Equal(AutomationTriggerMode.Weekly, t.TriggerMode));
                timers = Enumerable.Range(0, 50).Select(i => new AutomationRule { Year = 2026, Month = 1, Day = 1 }).ToArray();
                // Rule 48 is a disabled Weekly rule; rule 49 is an enabled Sunrise rule.
                timers[48] = new AutomationRule { TriggerMode = AutomationTriggerMode.Weekly, WeekdayMask = 0x41, Action = AutomationAction.Close, Hour = 12, DoMask = 1 };
                timers[49] = new AutomationRule { Enabled = true, TriggerMode = AutomationTriggerMode.Sunrise, WeekdayMask = 0x41, Action = AutomationAction.Close, DoMask = 8 };
                await s.Device.WriteAutomationRulesAsync(timers, None);
                // As a PC with no saved timer preferences reads them: every hint is Point.
                var read = await s.Device.ReadAutomationRulesAsync(Enumerable.Repeat(AutomationTriggerMode.Point, 50).ToArray(), None);
                // For rule 48 only Enabled and DoMask are compared, since it was read with Point
                // hints instead of its own Weekly mode.
                Assert.Equal(new object[] { false, 1u }, new object[] { read[48].Enabled, read[48].DoMask });
                // Rule 49 round-trips exactly even though its hint was Point.
                Assert.Equal(AutomationRuleCodec.Encode(timers[49]), AutomationRuleCodec.Encode(read[49]));

                // For every EventRuleKind the last rule is replaced, written, read back and
                // compared by encoding.
                foreach (EventRuleKind kind in Enum.GetValues(typeof(EventRuleKind)))
                {
                    var rules = await s.Device.ReadEventRulesAsync(kind, None);
                    rules[rules.Length - 1] = new EventRule { Enabled = true, Mode = 2, Channel = 9, State = 1, Action = 2, DoMask = 3 };
                    await s.Device.WriteEventRulesAsync(kind, rules, None);
                    var back = await s.Device.ReadEventRulesAsync(kind, None);
                    Assert.Equal(EventRuleCodec.Encode(kind, rules[rules.Length - 1]), EventRuleCodec.Encode(kind, back[back.Length - 1]));
                }
            }
        }

        [Fact]
        public async Task SetsTheClockAndLocation()
        {
            using (var s = await Connect())
            {
                var clock = await s.Device.WriteDeviceClockAsync(new DateTime(2030, 5, 6, 7, 8, 9), None);
                // The clock read back may run up to three seconds past the time written.
                Assert.InRange(clock.Time, new DateTime(2030, 5, 6, 7, 8, 9), new DateTime(2030, 5, 6, 7, 8, 12));
                // The returned clock reports sunrise at 6:00 and sunset at 18:00.
                Assert.Equal(new[] { 6, 0, 18, 0 }, new[] { clock.SunriseHour, clock.SunriseMinute, clock.SunsetHour, clock.SunsetMinute });
                // A negative latitude is written and, through a separate read, returns with its
                // sign intact to six decimal places.
                var location = await s.Device.WriteDeviceLocationAsync(116.4, -39.9, None);
                Assert.Equal(116.4, location.Longitude, 6);
                Assert.Equal(-39.9, (await s.Device.ReadDeviceLocationAsync(None)).Latitude, 6);
            }
        }
    }
}
