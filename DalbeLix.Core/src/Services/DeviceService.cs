/*
 * Wraps one IModbusMaster and a fixed unit id, and turns device features into register reads and
 * writes at fixed addresses. Those features are identity, DO/DI/AI/AO channels, temperature and
 * power readings, communication and upload settings, logic scenes, event and automation rules,
 * clock and location. Most writes are followed by a readback of the same registers and throw
 * ModbusFrameException on any difference, so a completed task means the device reported the
 * written value. Optional transport features are reached by casting the master to
 * IAcquisitionModbusMaster or IPowerClearMaster; without them the code either falls back to an
 * ordinary read or throws NotSupportedException. When digital uploads are being switched off, the
 * upload-flag path can use an IDigitalUploadSource to wait for a transmit window and confirm that
 * the uploads have stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;
using DalbeLix.Core.Transport;

namespace DalbeLix.Core.Services
{
    /// <summary>Register-level device operations over Modbus.</summary>
    public sealed class DeviceService
    {
        /// <summary>
        /// Identity is read from 2800 first and from 2110 only as a fallback; IdentifyAsync reads 7
        /// registers at the first and 10 at the second.
        /// </summary>
        public const ushort LegacySnRegister = 2110;
        public const ushort SnRegister = 2800;
        /// <summary>
        /// Registers 2000–2003 hold the offset and the three port settings and are read together by
        /// ReadCommunicationAsync; port n lives at Port1Register + n − 1.
        /// </summary>
        public const ushort OffsetRegister = 2000;
        public const ushort Port1Register = 2001;
        public const ushort DeviceAddressRegister = 2100;
        /// <summary>
        /// Temperatures and power readings share address 200 but use different functions:
        /// temperatures come from holding registers, power values from input registers.
        /// </summary>
        public const ushort TemperatureBaseRegister = 200;
        public const ushort PowerBaseRegister = 200;
        public const ushort TemperatureChannelTypeBaseRegister = 2300;
        /// <summary>
        /// Both correction constants are 5500; GetTemperatureCorrectionRegister adds the zero-based
        /// channel index to the compensation base.
        /// </summary>
        public const ushort TemperatureCompensationBaseRegister = 5500;
        public const ushort PtTemperatureCorrectionBaseRegister = 5500;
        /// <summary>
        /// Registers 2005–2017 are read in one block by ReadAllParametersAsync, so each register's
        /// offset from 2000 is its index there (2005 is index 5, 2017 is index 17).
        /// </summary>
        public const ushort AiRefreshRegister = 2005;
        public const ushort AiFilterRegister = 2006;
        public const ushort SensorRefreshRegister = 2007;
        public const ushort SensorFilterRegister = 2008;
        public const ushort AiZeroRegister = 2009;
        public const ushort UploadFlagsRegister = 2010;
        public const ushort UploadIntervalRegister = 2011;
        public const ushort RelayMemoryRegister = 2012;
        public const ushort RelayModeRegister = 2013;
        public const ushort RelayTimeRegister = 2014;
        public const ushort DiFilterRegister = 2015;
        public const ushort AoBaseRegister = 800;
        public const ushort AoMemoryRegister = 2016;
        public const ushort Rs485ModeRegister = 2017;
        public const ushort MomentaryBaseRegister = 1200;
        /// <summary>
        /// Each batch DO block is two mask registers, channels 1–16 in the first and 17–32 in the
        /// second. SetDoStatesAsync writes 1400–1403 in one frame, so the open and close masks
        /// arrive together.
        /// </summary>
        public const ushort BatchDoOpenRegister = 1400;
        public const ushort BatchDoCloseRegister = 1402;
        public const ushort BatchDoToggleRegister = 1404;
        public const ushort LongitudeRegister = 2020;
        public const ushort LatitudeRegister = 2022;
        public const ushort ClockRegister = 2200;
        /// <summary>
        /// Automation rule n occupies seven registers from 7000 + 7n, so the fifty rules span
        /// 7000–7349.
        /// </summary>
        public const ushort AutomationBaseRegister = 7000;
        public const int AutomationRuleCount = 50;
        public const int AutomationRegistersPerRule = 7;

        /// <summary>
        /// Every request goes to this master with the unit id fixed at construction.
        /// </summary>
        private readonly IModbusMaster _master;
        private readonly byte _unit;
        /// <summary>
        /// May be null; the upload-flag path then skips the transmit-window wait and treats digital
        /// uploads as stopped without waiting.
        /// </summary>
        private readonly IDigitalUploadSource _uploadSource;
        /// <summary>
        /// Both clamped values are used only on the upload-stop path: the timeout caps each
        /// confirmation attempt and the gap is passed to the transmit-window wait.
        /// </summary>
        private readonly int _responseTimeoutMs;
        private readonly int _minimumRequestGapMs;
        /// <summary>
        /// Supplies the 30–90 ms retry jitter; it is accessed under a lock because System.Random is
        /// not safe for concurrent use.
        /// </summary>
        private readonly Random _retryRandom = new Random();

        /// <summary>
        /// Uses a 3000 ms response timeout, a 20 ms request gap and no upload source.
        /// </summary>
        public DeviceService(IModbusMaster master, byte unit) : this(master, unit, null, 3000, 20) { }

        public DeviceService(IModbusMaster master, byte unit, IDigitalUploadSource uploadSource,
                             int responseTimeoutMs, int minimumRequestGapMs)
        {
            if (master == null) throw new ArgumentNullException("master");
            _master = master;
            _unit = unit;
            _uploadSource = uploadSource;
            // Clamps the timeout to 200–10000 ms and the gap to 0–1000 ms, e.g. 50000 becomes
            // 10000 and −5 becomes 0.
            _responseTimeoutMs = Math.Max(200, Math.Min(10000, responseTimeoutMs));
            _minimumRequestGapMs = Math.Max(0, Math.Min(1000, minimumRequestGapMs));
        }

        /// <summary>Reads V2.2.x current identity first; V2.2.0 is used only after current identity fails.</summary>
        public async Task<DeviceCapabilities> IdentifyAsync(bool retryOnce, CancellationToken token)
        {
            // Each cycle tries the current layout and then the legacy one, so retryOnce allows up
            // to four reads, with an 80 ms pause between cycles.
            int cycles = retryOnce ? 2 : 1;
            Exception currentError = null, legacyError = null;
            for (int cycle = 0; cycle < cycles; cycle++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Any failure here, including a parse error thrown by SnParser, is recorded
                    // and the legacy read is tried next; cancellation and NotSupportedException
                    // are rethrown at once so the fallback never hides them.
                    ushort[] current = await _master.ReadHoldingRegistersAsync(_unit, SnRegister, 7, token).ConfigureAwait(false);
                    return SnParser.ParseRegisters(current);
                }
                catch (OperationCanceledException) { throw; }
                catch (NotSupportedException) { throw; }
                catch (Exception ex) { currentError = ex; }

                token.ThrowIfCancellationRequested();
                try
                {
                    ushort[] legacy = await _master.ReadHoldingRegistersAsync(_unit, LegacySnRegister, 10, token).ConfigureAwait(false);
                    return SnParser.ParseLegacyRegisters(legacy);
                }
                catch (OperationCanceledException) { throw; }
                catch (NotSupportedException) { throw; }
                catch (Exception ex) { legacyError = ex; }
                // The pause runs only between cycles, never after the last one, and it stops early
                // on cancellation.
                if (cycle + 1 < cycles) await Task.Delay(80, token).ConfigureAwait(false);
            }
            // Preserve both exception chains.
            string legacyReason = legacyError == null ? "未知错误" : legacyError.Message;
            // Each error variable holds the latest cycle's failure, so with retryOnce the first
            // cycle's exceptions are overwritten; both messages go into the text and both
            // exceptions into the AggregateException.
            string currentReason = currentError == null ? "未知错误" : currentError.Message;
            Exception[] reasons = currentError == null
                ? (legacyError == null ? new Exception[0] : new[] { legacyError })
                : (legacyError == null ? new[] { currentError } : new[] { currentError, legacyError });
            throw new ModbusException("通讯失败：2800–2806和2110–2119均无法识别设备，请检查设备地址、波特率、校验方式、停止位、Unit ID及设备协议版本。 2800原因：" + currentReason + "；2110原因：" + legacyReason,
                new AggregateException(reasons));
        }

        /// <summary>Reads DO coils 00xxxx in bounded requests.</summary>
        public Task<bool[]> ReadDoAsync(int count, CancellationToken token)
        {
            // The method is not async, so a bad count throws at the call rather than when the task
            // is awaited; coils are read from address 0.
            ValidateChannels(count);
            return _master.ReadCoilsAsync(_unit, 0, (ushort)count, token);
        }

        /// <summary>Reads DI inputs 10xxxx in bounded requests.</summary>
        public Task<bool[]> ReadDiAsync(int count, CancellationToken token)
        {
            // As in ReadDoAsync, a count outside 1–64 throws synchronously; inputs are read from
            // address 0.
            ValidateChannels(count);
            return _master.ReadDiscreteInputsAsync(_unit, 0, (ushort)count, token);
        }

        /// <summary>Reads current AI holding registers AI0–AI31 as exact signed int16 values.</summary>
        public async Task<short[]> ReadAiRawAsync(int count, CancellationToken token)
        {
            // Delegates with highSpeed false, so this overload always uses an ordinary
            // holding-register read.
            return await ReadAiRawAsync(count, false, token).ConfigureAwait(false);
        }

        /// <summary>Reads AI holding registers through an optional exclusive high-speed transaction.</summary>
        public async Task<short[]> ReadAiRawAsync(int count, bool highSpeed, CancellationToken token)
        {
            if (count < 1 || count > 32) throw new ArgumentOutOfRangeException("count", "当前AI协议仅定义保持寄存器0–31");
            // If highSpeed is requested but the master does not implement
            // IAcquisitionModbusMaster, the ordinary read is used without error.
            var highSpeedMaster = _master as IAcquisitionModbusMaster;
            ushort[] raw = highSpeed && highSpeedMaster != null
                ? await highSpeedMaster.ReadAcquisitionRegistersAsync(_unit, 0, (ushort)count, token).ConfigureAwait(false)
                : await _master.ReadHoldingRegistersAsync(_unit, 0, (ushort)count, token).ConfigureAwait(false);
            short[] result = new short[raw.Length];
            // Reinterprets each register as two's complement, e.g. 0xFFFF becomes −1 and 0x8000
            // becomes −32768; the result length follows the response, not count.
            for (int i = 0; i < raw.Length; i++) result[i] = unchecked((short)raw[i]);
            return result;
        }

        /// <summary>Reads IEEE-754 temperatures from holding registers from 0xC8.</summary>
        public async Task<float[]> ReadTemperatureRawAsync(int count, CancellationToken token)
        {
            if (count < 1 || count > 99) throw new ArgumentOutOfRangeException("count");
            float[] values = new float[count];
            int channel = 0;
            while (channel < count)
            {
                // Each channel takes two registers and one request holds at most 62 channels (124
                // registers). For 99 channels that is one read of 124 registers at 200 and one of
                // 74 registers at 324.
                int channelsInRequest = Math.Min(62, count - channel);
                ushort address = (ushort)(TemperatureBaseRegister + channel * 2);
                ushort[] registers = await _master.ReadHoldingRegistersAsync(_unit, address, (ushort)(channelsInRequest * 2), token).ConfigureAwait(false);
                // A response of the wrong length throws rather than shifting later channels out of
                // place.
                if (registers.Length != channelsInRequest * 2) throw new ModbusFrameException("温度寄存器返回长度不正确");
                for (int i = 0; i < channelsInRequest; i++)
                {
                    // The lower-addressed register is the low word: registers 0x0000 and 0x41C8
                    // combine to 0x41C80000. GetBytes and ToSingle use the same byte order, so
                    // this reinterprets as 25.0.
                    uint combined = ((uint)registers[i * 2 + 1] << 16) | registers[i * 2];
                    values[channel + i] = BitConverter.ToSingle(BitConverter.GetBytes(combined), 0);
                }
                channel += channelsInRequest;
            }
            return values;
        }

        /// <summary>Reads one electrical-meter snapshot strictly from 0xC8 input registers.</summary>
        public async Task<PowerSample> ReadPowerSampleAsync(PowerMeterMode mode, int circuitCount, CancellationToken token)
        {
            bool threePhase = mode == PowerMeterMode.ThreePhase;
            // Accepted shapes are three-phase with 1 or 2 circuits and single-phase with 3 or 6
            // circuits; any other mode value is rejected.
            if (threePhase && circuitCount != 1 && circuitCount != 2) throw new ArgumentOutOfRangeException("circuitCount");
            if (!threePhase && mode != PowerMeterMode.SinglePhase) throw new ArgumentOutOfRangeException("mode");
            if (!threePhase && circuitCount != 3 && circuitCount != 6) throw new ArgumentOutOfRangeException("circuitCount");
            // Three-phase uses 28 registers (14 floats) per circuit; single-phase uses 32
            // registers for 3 circuits or 64 for 6.
            int registerCount = threePhase ? circuitCount * 28 : (circuitCount == 3 ? 32 : 64);
            ushort[] raw = await _master.ReadInputRegistersAsync(_unit, PowerBaseRegister, (ushort)registerCount, token).ConfigureAwait(false);
            if (raw.Length != registerCount) throw new ModbusFrameException("电参数寄存器返回长度不正确");
            int valueCount = registerCount / 2;
            double[] floats = new double[valueCount];
            for (int i = 0; i < valueCount; i++)
            {
                uint combined = ((uint)raw[i * 2 + 1] << 16) | raw[i * 2];
                float value = BitConverter.ToSingle(BitConverter.GetBytes(combined), 0);
                // One NaN or infinite value rejects the whole snapshot instead of returning a
                // partial reading.
                if (float.IsNaN(value) || float.IsInfinity(value)) throw new ModbusFrameException("电参数返回了无效浮点数");
                floats[i] = value;
            }
            PowerCircuitReading[] circuits = new PowerCircuitReading[circuitCount];
            if (threePhase)
            {
                // Three-phase layout is all voltages, then all currents, then eight extended
                // values per circuit. With two circuits the voltages are floats 0–5 and the
                // currents 6–11. Circuit 0's power factor through frequency are floats 12–19 and
                // circuit 1's are 20–27.
                int currentBase = circuitCount * 3;
                int extendedBase = circuitCount * 6;
                for (int i = 0; i < circuitCount; i++)
                {
                    PowerCircuitReading reading = new PowerCircuitReading(3);
                    for (int phase = 0; phase < 3; phase++)
                    {
                        reading.Voltages[phase] = floats[i * 3 + phase];
                        reading.Currents[phase] = floats[currentBase + i * 3 + phase];
                    }
                    int offset = extendedBase + i * 8;
                    reading.PowerFactor = floats[offset]; reading.ActivePower = floats[offset + 1]; reading.ReactivePower = floats[offset + 2];
                    reading.ApparentPower = floats[offset + 3]; reading.Energy = floats[offset + 4]; reading.ReactiveEnergy = floats[offset + 5];
                    reading.ApparentEnergy = floats[offset + 6]; reading.Frequency = floats[offset + 7];
                    circuits[i] = reading;
                }
            }
            else
            {
                // Single-phase layout holds one value per circuit in groups: voltages, currents,
                // power factors, active powers, energies, then frequencies. With 6 circuits these
                // are floats 0–5, 6–11, 12–17, 18–23, 24–29 and 30–31.
                int currentBase = circuitCount;
                int powerFactorBase = circuitCount * 2;
                int activeBase = circuitCount * 3;
                int energyBase = circuitCount * 4;
                for (int i = 0; i < circuitCount; i++)
                {
                    PowerCircuitReading reading = new PowerCircuitReading(1);
                    reading.Voltages[0] = floats[i];
                    reading.Currents[0] = floats[currentBase + i];
                    reading.PowerFactor = floats[powerFactorBase + i];
                    reading.ActivePower = floats[activeBase + i];
                    reading.Energy = floats[energyBase + i];
                    // Each frequency is shared by a group of three circuits. With 6 circuits,
                    // circuits 0–2 read float 30 and circuits 3–5 read float 31; with 3 circuits
                    // all read float 15.
                    reading.Frequency = floats[circuitCount * 5 + (i / 3)];
                    circuits[i] = reading;
                }
            }
            // Three-phase samples carry no separate frequency list because each circuit already
            // has its own; single-phase samples copy the one or two shared frequencies.
            double[] frequencies = new double[threePhase ? 0 : (circuitCount == 3 ? 1 : 2)];
            for (int i = 0; i < frequencies.Length; i++) frequencies[i] = floats[circuitCount * 5 + i];
            // The timestamp is local time, taken after the read completes.
            return new PowerSample { Timestamp = DateTime.Now, Mode = mode, Circuits = circuits, Frequencies = frequencies, IsValid = true };
        }

        /// <summary>
        /// Maps channel 0–98 to 5500–5598 for the three supported sensor families; any other family
        /// throws NotSupportedException even for a valid index.
        /// </summary>
        public static ushort GetTemperatureCorrectionRegister(int channelIndex, TemperatureSensorFamily family)
        {
            if (channelIndex < 0 || channelIndex >= 99) throw new ArgumentOutOfRangeException("channelIndex");
            if (family == TemperatureSensorFamily.Pt100OrPt1000 || family == TemperatureSensorFamily.Ntc ||
                family == TemperatureSensorFamily.Thermocouple)
                return checked((ushort)(TemperatureCompensationBaseRegister + channelIndex));
            throw new NotSupportedException("当前温度传感器类型不支持温度修正");
        }

        /// <summary>Encodes a requested temperature correction as a signed 0.1 °C register value.</summary>
        public static short EncodeTemperatureCorrection(TemperatureSensorFamily family, double currentValue, double targetValue)
        {
            if (double.IsNaN(targetValue) || double.IsInfinity(targetValue)) throw new ArgumentOutOfRangeException("targetValue");
            double scaled;
            if (family == TemperatureSensorFamily.Pt100OrPt1000 || family == TemperatureSensorFamily.Ntc)
            {
                // For these two families the target is stored directly in tenths, and currentValue
                // is ignored. For example, 1.25 becomes 12.5 and rounds away from zero to 13,
                // while −1.25 gives −13.
                scaled = targetValue * 10.0;
            }
            else if (family == TemperatureSensorFamily.Thermocouple)
            {
                if (double.IsNaN(currentValue) || double.IsInfinity(currentValue)) throw new ArgumentOutOfRangeException("currentValue");
                // Thermocouples store the difference in tenths: a current value of 24.3 and a
                // target of 25.0 give about 6.99999, which rounds to 7.
                scaled = (targetValue - currentValue) * 10.0;
            }
            else
            {
                throw new NotSupportedException("当前温度传感器类型不支持温度修正");
            }
            double rounded = Math.Round(scaled, MidpointRounding.AwayFromZero);
            // Results outside −32768..32767 are rejected rather than letting the cast wrap.
            if (rounded < short.MinValue || rounded > short.MaxValue)
                throw new ArgumentOutOfRangeException("targetValue", "温度修正值超出16位有符号整数范围");
            return (short)rounded;
        }

        /// <summary>Writes an encoded temperature correction and verifies readback.</summary>
        public async Task<short> WriteTemperatureCorrectionAsync(int channelIndex, TemperatureSensorFamily family,
            double currentValue, double targetValue, CancellationToken token)
        {
            // The register lookup and the encoding both run before any I/O, so an invalid channel,
            // family or value sends nothing to the device.
            ushort register = GetTemperatureCorrectionRegister(channelIndex, family);
            short encodedValue = EncodeTemperatureCorrection(family, currentValue, targetValue);
            ushort encoded = unchecked((ushort)encodedValue);
            await _master.WriteSingleRegisterAsync(_unit, register, encoded, token).ConfigureAwait(false);
            ushort[] readback = await _master.ReadHoldingRegistersAsync(_unit, register, 1, token).ConfigureAwait(false);
            // The readback must match the raw 16-bit pattern exactly, and the returned value is
            // that readback reinterpreted as signed.
            if (readback.Length != 1 || readback[0] != encoded)
                throw new ModbusFrameException("温度修正寄存器" + register + "写入后回读不一致");
            return unchecked((short)readback[0]);
        }


        public static short GetTemperatureCorrectionClearValue(TemperatureSensorFamily family)
        {
            // Each supported family has its own fixed clear value, returned as the signed
            // reinterpretation of the register bits; other families throw.
            if (family == TemperatureSensorFamily.Pt100OrPt1000 || family == TemperatureSensorFamily.Ntc) return unchecked((short)0xF448);
            if (family == TemperatureSensorFamily.Thermocouple) return 0;
            throw new NotSupportedException("The current temperature sensor family does not support correction clearing.");
        }

        /// <summary>
        /// Writes the family's clear value to the channel's correction register, requires an exact
        /// readback and returns that readback as a signed value.
        /// </summary>
        public async Task<short> ClearTemperatureCorrectionAsync(int channelIndex, TemperatureSensorFamily family, CancellationToken token)
        {
            ushort register = GetTemperatureCorrectionRegister(channelIndex, family);
            short clearValue = GetTemperatureCorrectionClearValue(family);
            ushort encoded = unchecked((ushort)clearValue);
            await _master.WriteSingleRegisterAsync(_unit, register, encoded, token).ConfigureAwait(false);
            ushort[] readback = await _master.ReadHoldingRegistersAsync(_unit, register, 1, token).ConfigureAwait(false);
            if (readback.Length != 1 || readback[0] != encoded) throw new ModbusFrameException("Temperature correction clear readback mismatch at register " + register + ".");
            return unchecked((short)readback[0]);
        }

        /// <summary>Returns the holding register storing a thermocouple/NTC channel type.</summary>
        public static ushort GetTemperatureChannelTypeRegister(int channelIndex)
        {
            if (channelIndex < 0 || channelIndex >= 99) throw new ArgumentOutOfRangeException("channelIndex");
            // Channel 0–98 maps to 2300–2398.
            return checked((ushort)(TemperatureChannelTypeBaseRegister + channelIndex));
        }

        /// <summary>Validates a thermocouple/NTC type and normalizes legacy value 1 to 0.</summary>
        public static ushort NormalizeTemperatureChannelType(TemperatureSensorFamily family, ushort value)
        {
            if (family == TemperatureSensorFamily.Thermocouple)
            {
                // Value 1 is folded into 0 for both families, so a device reporting 1 and one
                // reporting 0 compare equal. Thermocouples also accept 2–9 and NTC 2–5; anything
                // else throws FormatException.
                if (value == 0 || value == 1) return 0;
                if (value >= 2 && value <= 9) return value;
                throw new FormatException("设备返回了不支持的热电偶类型值：" + value);
            }
            if (family == TemperatureSensorFamily.Ntc)
            {
                if (value == 0 || value == 1) return 0;
                if (value >= 2 && value <= 5) return value;
                throw new FormatException("设备返回了不支持的NTC类型值：" + value);
            }
            throw new NotSupportedException("当前温度传感器类型不支持通道类型配置");
        }

        /// <summary>Reads one 2300-range channel type and normalizes legacy value 1.</summary>
        public async Task<ushort> ReadTemperatureChannelTypeAsync(int channelIndex, TemperatureSensorFamily family, CancellationToken token)
        {
            ushort register = GetTemperatureChannelTypeRegister(channelIndex);
            ushort[] values = await _master.ReadHoldingRegistersAsync(_unit, register, 1, token).ConfigureAwait(false);
            if (values.Length != 1) throw new ModbusFrameException("温度通道类型寄存器" + register + "返回长度不正确");
            // An out-of-range raw value from the device throws FormatException here, not
            // ModbusFrameException.
            return NormalizeTemperatureChannelType(family, values[0]);
        }

        /// <summary>Writes a channel type to 2300+channel and verifies the normalized readback.</summary>
        public async Task<ushort> WriteTemperatureChannelTypeAsync(int channelIndex, TemperatureSensorFamily family, ushort value, CancellationToken token)
        {
            // The normalized value is written, so a request for 1 writes 0; the readback is
            // normalized too, so a device that echoes 1 after 0 still passes.
            ushort normalized = NormalizeTemperatureChannelType(family, value);
            ushort register = GetTemperatureChannelTypeRegister(channelIndex);
            await _master.WriteSingleRegisterAsync(_unit, register, normalized, token).ConfigureAwait(false);
            ushort[] readback = await _master.ReadHoldingRegistersAsync(_unit, register, 1, token).ConfigureAwait(false);
            if (readback.Length != 1 || NormalizeTemperatureChannelType(family, readback[0]) != normalized)
                throw new ModbusFrameException("温度通道类型寄存器" + register + "写入后回读不一致");
            return NormalizeTemperatureChannelType(family, readback[0]);
        }

        /// <summary>Sequentially applies one validated type to every channel and verifies each readback.</summary>
        public async Task<ushort[]> WriteTemperatureChannelTypeToAllAsync(int channelCount, TemperatureSensorFamily family, ushort value, CancellationToken token)
        {
            // The value is validated once before the loop, and channels are then written in order
            // 0..channelCount−1. A failure stops the loop with earlier channels already changed.
            if (channelCount < 1 || channelCount > 99) throw new ArgumentOutOfRangeException("channelCount");
            ushort normalized = NormalizeTemperatureChannelType(family, value);
            ushort[] readbacks = new ushort[channelCount];
            for (int channelIndex = 0; channelIndex < channelCount; channelIndex++)
            {
                token.ThrowIfCancellationRequested();
                readbacks[channelIndex] = await WriteTemperatureChannelTypeAsync(channelIndex, family, normalized, token).ConfigureAwait(false);
            }
            return readbacks;
        }

        /// <summary>Reads AO outputs as signed values from AO00–AO63.</summary>
        public async Task<short[]> ReadAoRawAsync(int count, CancellationToken token)
        {
            if (count < 1 || count > 64) throw new ArgumentOutOfRangeException("count", "当前AO协议支持1–64路");
            // AO n is holding register 800 + n, so 64 channels span 800–863 and are read in one
            // request.
            ushort[] raw = await _master.ReadHoldingRegistersAsync(_unit, AoBaseRegister, (ushort)count, token).ConfigureAwait(false);
            short[] result = new short[raw.Length];
            for (int i = 0; i < raw.Length; i++) result[i] = unchecked((short)raw[i]);
            return result;
        }

        /// <summary>Writes one signed AO value and verifies its own readback.</summary>
        public async Task<short> WriteAoRawAsync(int index, short value, CancellationToken token)
        {
            if (index < 0 || index >= 64) throw new ArgumentOutOfRangeException("index");
            ushort register = (ushort)(AoBaseRegister + index);
            // Negative values travel as their two's-complement bits, e.g. −1 is written as 0xFFFF
            // and read back as −1.
            ushort encoded = unchecked((ushort)value);
            await _master.WriteSingleRegisterAsync(_unit, register, encoded, token).ConfigureAwait(false);
            ushort[] readback = await _master.ReadHoldingRegistersAsync(_unit, register, 1, token).ConfigureAwait(false);
            if (readback.Length != 1 || readback[0] != encoded) throw new ModbusFrameException("AO寄存器" + register + "写入后回读不一致");
            return unchecked((short)readback[0]);
        }

        /// <summary>Writes one coil and verifies its own readback. The caller supplies one desired DO state.</summary>
        public async Task SetDoAsync(int index, bool value, CancellationToken token)
        {
            if (index < 0 || index >= 64) throw new ArgumentOutOfRangeException("index");
            // The coil address equals the zero-based index, and the readback of that one coil must
            // equal the requested state.
            await _master.WriteSingleCoilAsync(_unit, (ushort)index, value, token).ConfigureAwait(false);
            bool[] readback = await _master.ReadCoilsAsync(_unit, (ushort)index, 1, token).ConfigureAwait(false);
            if (readback.Length != 1 || readback[0] != value) throw new ModbusFrameException("DO写入后回读状态不一致");
        }

        /// <summary>Switches DO channels 1–count with one batch register write and verifies the readback.</summary>
        public async Task SetAllDoAsync(int count, bool value, CancellationToken token)
        {
            ValidateBatchDoChannels(count);
            // The masks select channels 1–count, e.g. count 20 gives 0xFFFF and 0x000F; value
            // decides whether they go to the open block or the close block.
            ushort[] masks = BuildChannelMasks(count);
            await _master.WriteMultipleRegistersAsync(
                _unit,
                value ? BatchDoOpenRegister : BatchDoCloseRegister,
                masks,
                token).ConfigureAwait(false);
            // Verification reads coils 0..count−1 and expects every one of them to equal value.
            await VerifyDoStatesAsync(CreateStates(count, value), token).ConfigureAwait(false);
        }

        /// <summary>Switches selected zero-based DO channels as one execution batch.</summary>
        public async Task SetDoChannelsAsync(int[] channelIndexes, bool value, CancellationToken token)
        {
            if (channelIndexes == null) throw new ArgumentNullException("channelIndexes");
            // Duplicates are removed and the indexes sorted; VerifySelectedDoStatesAsync relies on
            // the last element being the largest.
            int[] indexes = channelIndexes.Distinct().OrderBy(item => item).ToArray();
            if (indexes.Length == 0) throw new ArgumentException("至少需要一个DO通道", "channelIndexes");
            if (indexes.Any(item => item < 0 || item >= 32)) throw new ArgumentOutOfRangeException("channelIndexes", "批量继电器协议仅定义DO1–DO32");
            ushort first = 0, second = 0;
            foreach (int index in indexes)
            {
                // Indexes 0–15 set bits in the first mask and 16–31 in the second, so {0, 3, 17}
                // gives 0x0009 and 0x0002.
                ushort bit = (ushort)(1 << (index % 16));
                if (index < 16) first |= bit;
                else second |= bit;
            }
            await _master.WriteMultipleRegistersAsync(_unit, value ? BatchDoOpenRegister : BatchDoCloseRegister,
                new[] { first, second }, token).ConfigureAwait(false);
            // Only the selected channels are checked; other channels in the read range may be in
            // any state.
            await VerifySelectedDoStatesAsync(indexes, value, token).ConfigureAwait(false);
        }


        /// <summary>
        /// Applies an output state to DO channels independently when the batch register write cannot be
        /// completed successfully. Unlike <see cref="SetDoChannelsAsync"/>, this returns successful and failed channel
        /// indexes instead of discarding a successfully energized channel after another channel fails.
        /// </summary>
        public async Task<DoChannelBatchResult> SetDoChannelsWithFallbackAsync(int[] channelIndexes, bool value, CancellationToken token)
        {
            if (channelIndexes == null) throw new ArgumentNullException("channelIndexes");
            int[] indexes = channelIndexes.Distinct().OrderBy(item => item).ToArray();
            if (indexes.Length == 0) throw new ArgumentException("至少需要一个DO通道", "channelIndexes");
            DoChannelBatchResult result = new DoChannelBatchResult();
            Exception batchError = null;
            try
            {
                // Any index of 32 or above makes this batch call throw
                // ArgumentOutOfRangeException, which is caught below. Those channels are then
                // driven through single-coil writes, which accept 0–63.
                await SetDoChannelsAsync(indexes, value, token).ConfigureAwait(false);
                result.BatchSucceeded = true;
                result.SucceededChannelIndexes = indexes;
                return result;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { batchError = ex; }

            List<int> succeeded = new List<int>();
            List<int> failed = new List<int>();
            // The batch failure message comes first; an empty message is filtered out when the
            // messages are joined.
            List<string> errors = new List<string> { batchError == null ? string.Empty : batchError.Message };
            foreach (int index in indexes)
            {
                Exception error = null;
                // Each channel is written and verified on its own, so one failure does not stop
                // the rest; only cancellation ends the loop early.
                try { await SetDoAsync(index, value, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { error = ex; }
                if (error == null) { succeeded.Add(index); continue; }
                failed.Add(index);
                errors.Add("DO" + (index + 1) + "：" + error.Message);
            }
            result.SucceededChannelIndexes = succeeded.ToArray();
            result.FailedChannelIndexes = failed.ToArray();
            // Example: if the batch fails, DO2 succeeds and DO5 fails, the result lists succeeded
            // {1} and failed {4}. The message is the batch error, then "DO5：" plus that channel's
            // error, joined by "；".
            result.ErrorMessage = string.Join("；", errors.Where(item => !string.IsNullOrWhiteSpace(item)).ToArray());
            return result;
        }

        /// <summary>Writes up to 32 DO states with one batch register write and verifies the readback.</summary>
        public async Task SetDoStatesAsync(bool[] states, CancellationToken token)
        {
            if (states == null) throw new ArgumentNullException("states");
            ValidateBatchDoChannels(states.Length);
            // Two open masks and two close masks are built, and every listed channel sets exactly
            // one of its two bits, so a single write drives every channel to an explicit state.
            ushort zeroBased = 0;
            ushort oneBased = 0;
            ushort invertedZeroBased = 0;
            ushort invertedOneBased = 0;
            for (int i = 0; i < states.Length; i++)
            {
                // States [true, false, true] give open mask 0x0005 and close mask 0x0002 for
                // channels 1–16; both masks for channels 17–32 stay 0.
                ushort bit = (ushort)(1 << (i % 16));
                if (i < 16)
                {
                    if (states[i]) zeroBased |= bit;
                    else invertedZeroBased |= bit;
                }
                else
                {
                    if (states[i]) oneBased |= bit;
                    else invertedOneBased |= bit;
                }
            }
            // Four registers starting at 1400 cover both the open block (1400–1401) and the close
            // block (1402–1403) in a single frame.
            await _master.WriteMultipleRegistersAsync(_unit, BatchDoOpenRegister, new[] { zeroBased, oneBased, invertedZeroBased, invertedOneBased }, token).ConfigureAwait(false);
            await VerifyDoStatesAsync(states, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the batch DO registers for up to 32 channels. For more channels, writes single coils
        /// only for channels whose current state differs from the requested state.
        /// </summary>
        public async Task SetDoStatesCompatibleAsync(bool[] states, bool[] currentStates, CancellationToken token)
        {
            if (states == null) throw new ArgumentNullException("states");
            if (states.Length < 1 || states.Length > 64) throw new ArgumentOutOfRangeException("states", "DO通道数量必须为1–64");
            // Up to 32 channels always use the batch frame, and currentStates is ignored.
            if (states.Length <= 32)
            {
                await SetDoStatesAsync(states, token).ConfigureAwait(false);
                return;
            }
            for (int i = 0; i < states.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                // If currentStates is null or a different length, every channel is written;
                // otherwise only the channels whose state differs. Writes run in order, so a
                // failure leaves earlier channels changed.
                if (currentStates == null || currentStates.Length != states.Length || currentStates[i] != states[i])
                    await SetDoAsync(i, states[i], token).ConfigureAwait(false);
            }
        }

        /// <summary>Reads offset, all three port registers and the device address in two Modbus transactions.</summary>
        public async Task<DeviceCommunicationConfiguration> ReadCommunicationAsync(CancellationToken token)
        {
            // One read covers 2000–2003 (the offset and ports 1–3). The device address at 2100 is
            // not next to them, so it needs a second read.
            ushort[] values = await _master.ReadHoldingRegistersAsync(_unit, OffsetRegister, 4, token).ConfigureAwait(false);
            ushort[] deviceAddress = await _master.ReadHoldingRegistersAsync(_unit, DeviceAddressRegister, 1, token).ConfigureAwait(false);
            return new DeviceCommunicationConfiguration
            {
                OffsetAddress = values[0],
                DeviceAddress = deviceAddress[0],
                Port1 = PortConfigurationCodec.Decode(values[1]),
                Port2 = PortConfigurationCodec.Decode(values[2]),
                Port3 = PortConfigurationCodec.Decode(values[3])
            };
        }

        /// <summary>
        /// Sends the 0F power-clear command and then reads the 24-coil snapshot
        /// through the standard 01 read.
        /// </summary>
        public async Task<bool[]> ClearPowerEnergyAsync(CancellationToken token)
        {
            // The clear command exists only on masters that implement IPowerClearMaster; otherwise
            // NotSupportedException is thrown inside the returned task.
            IPowerClearMaster clearMaster = _master as IPowerClearMaster;
            if (clearMaster == null) throw new NotSupportedException("0F");
            await clearMaster.ClearPowerCoilsAsync(_unit, token).ConfigureAwait(false);
            // After the clear, coils 0–23 are read with an ordinary coil read and returned as the
            // snapshot.
            return await _master.ReadCoilsAsync(_unit, 0, 24, token).ConfigureAwait(false);
        }

        public Task WriteOffsetAsync(ushort value, CancellationToken token)
        {
            // Offsets above 250 throw before any I/O; the throw happens at the call because this
            // method is not async.
            ValidateOffset(value);
            return WriteAndVerifyAsync(OffsetRegister, value, token);
        }

        /// <summary>
        /// Writes the validated offset register without reading it back.
        /// </summary>
        public Task WriteOffsetRawAsync(ushort value, CancellationToken token)
        {
            ValidateOffset(value);
            // There is no readback, so the task completes once the master reports the write done.
            return _master.WriteSingleRegisterAsync(_unit, OffsetRegister, value, token);
        }

        /// <summary>
        /// Discovers the device address through the current transport when it supports discovery.
        /// </summary>
        public Task<byte> DiscoverDeviceAddressAsync(CancellationToken token)
        {
            // Discovery is also reached through IPowerClearMaster. Without it,
            // NotSupportedException is thrown at the call, because the method returns the master's
            // task directly.
            var clearMaster = _master as IPowerClearMaster;
            if (clearMaster == null) throw new NotSupportedException("2100");
            return clearMaster.DiscoverDeviceAddressAsync(token);
        }

        public static void ValidateOffset(ushort offsetAddress)
        {
            if (offsetAddress > 250) throw new ArgumentOutOfRangeException("offsetAddress", "0–250");
        }

        public Task WritePortAsync(int port, PortConfiguration value, CancellationToken token)
        {
            if (port < 1 || port > 3) throw new ArgumentOutOfRangeException("port");
            // Port n maps to 2001 + n − 1, so port 3 is 2003; the configuration is encoded into
            // one register value and verified by readback.
            return WriteAndVerifyAsync((ushort)(Port1Register + port - 1), PortConfigurationCodec.Encode(value), token);
        }

        /// <summary>
        /// Writes one port register 2001–2003 without reading it back.
        /// </summary>
        public Task WritePortRawAsync(int port, PortConfiguration value, CancellationToken token)
        {
            if (port < 1 || port > 3) throw new ArgumentOutOfRangeException("port");
            return _master.WriteSingleRegisterAsync(_unit, (ushort)(Port1Register + port - 1),
                PortConfigurationCodec.Encode(value), token);
        }

        /// <summary>Reads registers 2000–2017 (offset, ports, sampling, upload and DI/DO settings) and the device address.</summary>
        public async Task<DeviceParameterConfiguration> ReadAllParametersAsync(CancellationToken token)
        {
            // Eighteen registers cover 2000–2017, so first[k] is register 2000 + k; upload
            // register 2010 lands at index 10.
            ushort[] first = await _master.ReadHoldingRegistersAsync(_unit, OffsetRegister, 18, token).ConfigureAwait(false);
            ushort[] deviceAddress = await _master.ReadHoldingRegistersAsync(_unit, DeviceAddressRegister, 1, token).ConfigureAwait(false);
            // Register 2010 holds the flags in its low bits (1 DO, 2 DI, 4 AI, 8 temperature) and
            // the format in its high byte. An unknown format, relay mode or 485 mode makes the
            // whole read throw FormatException.
            ushort bits = first[10];
            return new DeviceParameterConfiguration
            {
                OffsetAddress = first[0],
                DeviceAddress = deviceAddress[0],
                Port1 = PortConfigurationCodec.Decode(first[1]),
                Port2 = PortConfigurationCodec.Decode(first[2]),
                Port3 = PortConfigurationCodec.Decode(first[3]),
                AiRefreshCount = first[5],
                AiFilterCount = first[6],
                SensorRefreshCount = first[7],
                SensorFilterCount = first[8],
                AiZeroThreshold = first[9],
                UploadDo = (bits & 0x0001) != 0,
                UploadDi = (bits & 0x0002) != 0,
                UploadAi = (bits & 0x0004) != 0,
                UploadTemperature = (bits & 0x0008) != 0,
                UploadFormat = DecodeUploadFormat(bits),
                UploadIntervalTenths = first[11],
                RelayPowerLossMemory = first[12] != 0,
                RelayMode = DecodeRelayMode(first[13]),
                RelayWorkTimeTenths = first[14],
                DiFilterCount = first[15],
                AoPowerLossMemory = first[16] != 0,
                Rs485Mode = DecodeRs485Mode(first[17])
            };
        }

        /// <summary>
        /// Writes relay memory, mode and time to 2012–2014 in one frame and verifies the readback.
        /// </summary>
        public Task WriteDioOutputAsync(bool memory, RelayWorkMode mode, ushort timeTenths, CancellationToken token)
        {
            // Mode must be 0–3; memory is stored as 1 or 0, and the three values go to 2012, 2013
            // and 2014 in that order.
            if ((int)mode < 0 || (int)mode > 3) throw new ArgumentOutOfRangeException("mode");
            return WriteManyAndVerifyAsync(RelayMemoryRegister,
                new[] { memory ? (ushort)1 : (ushort)0, (ushort)mode, timeTenths }, token);
        }

        public Task WriteDiFilterAsync(ushort count, CancellationToken token)
        {
            // Filter counts of 0–100 are accepted.
            if (count > 100) throw new ArgumentOutOfRangeException("count", "DI滤波次数必须为0–100");
            return WriteAndVerifyAsync(DiFilterRegister, count, token);
        }

        /// <summary>
        /// Writes the upload flags in Modbus-RTU format and verifies the readback.
        /// </summary>
        public async Task WriteUploadFlagsAsync(bool uploadDo, bool uploadDi, bool uploadAi, bool uploadTemperature, CancellationToken token)
        {
            // Delegates with the Modbus-RTU format, which therefore goes into the high byte of
            // 2010.
            await WriteUploadFlagsAsync(uploadDo, uploadDi, uploadAi, uploadTemperature,
                ActiveUploadFormat.ModbusRtu, token).ConfigureAwait(false);
        }

        /// <summary>Writes register 2010 with the given format, retrying up to five times.</summary>
        public async Task WriteUploadFlagsAsync(bool uploadDo, bool uploadDi, bool uploadAi,
                                                bool uploadTemperature, ActiveUploadFormat format,
                                                CancellationToken token)
        {
            ushort value = BuildUploadRegisterValue(uploadDo, uploadDi, uploadAi, uploadTemperature, format);
            Exception last = null;
            // Each attempt writes 2010 and reads it back. Failures other than cancellation are
            // retried, up to five attempts 100 ms apart, and the last error becomes the inner
            // exception.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await WriteAndVerifyAsync(UploadFlagsRegister, value, token).ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { last = ex; }
                if (attempt < 5) await Task.Delay(100, token).ConfigureAwait(false);
            }
            throw new ModbusException("主动上传配置连续5次写入回读均未确认", last);
        }

        /// <summary>
        /// Writes the upload flags; when digital uploads are switched off, waits for a transmit window
        /// and retries until the device is confirmed to have stopped those uploads.
        /// </summary>
        public async Task WriteUploadFlagsAsync(bool uploadDo, bool uploadDi, bool uploadAi, bool uploadTemperature,
                                                ushort previousFlags, Action<int> reportAttempt, CancellationToken token)
        {
            await WriteUploadFlagsAsync(uploadDo, uploadDi, uploadAi, uploadTemperature,
                ActiveUploadFormat.ModbusRtu, previousFlags, reportAttempt, token).ConfigureAwait(false);
        }

        public async Task WriteUploadFlagsAsync(bool uploadDo, bool uploadDi, bool uploadAi, bool uploadTemperature,
                                                ActiveUploadFormat format, ushort previousFlags,
                                                Action<int> reportAttempt, CancellationToken token)
        {
            ushort flags = BuildUploadFlags(uploadDo, uploadDi, uploadAi, uploadTemperature);
            ushort value = BuildUploadRegisterValue(uploadDo, uploadDi, uploadAi, uploadTemperature, format);
            // Only DO (bit 1) and DI (bit 2) are considered. For example, previous 0x0003 with
            // only uploadDo requested gives flags 1 and cleared 2, meaning DI is being switched
            // off. The mask also drops any high-byte format bits in previousFlags.
            ushort clearedDigitalFlags = (ushort)(previousFlags & 3 & ~flags);
            // When no digital upload is being switched off, the bounded five-attempt path is used
            // instead.
            if (clearedDigitalFlags == 0)
            {
                await WriteUploadFlagsAsync(uploadDo, uploadDi, uploadAi, uploadTemperature, format, token).ConfigureAwait(false);
                return;
            }

            int attempt = 0;
            // This loop has no attempt limit; it ends only when the stop is confirmed or the
            // caller's token is cancelled.
            while (true)
            {
                token.ThrowIfCancellationRequested();
                attempt++;
                // reportAttempt receives 1, 2, 3 and so on before each try.
                if (reportAttempt != null) reportAttempt(attempt);
                try
                {
                    // When an upload source exists, each attempt first waits for its transmit
                    // window, passing the configured minimum request gap.
                    if (_uploadSource != null) await _uploadSource.WaitForTransmitWindowAsync(_minimumRequestGapMs, token).ConfigureAwait(false);
                    int intervalMs = _uploadSource == null ? 0 : _uploadSource.EstimatedDigitalUploadIntervalMs;
                    // The per-attempt timeout is three upload intervals, at least 300 ms, capped
                    // by the response timeout. An interval of 200 ms gives 600 ms; with no source
                    // the interval is 0 and the timeout is 300 ms, or less if the response timeout
                    // is lower.
                    int confirmationTimeoutMs = Math.Min(_responseTimeoutMs, Math.Max(300, 3 * Math.Max(1, intervalMs)));
                    // The linked source cancels only this attempt's write and readback when it
                    // times out and leaves the caller's token untouched.
                    using (var confirmation = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        confirmation.CancelAfter(confirmationTimeoutMs);
                        await _master.WriteSingleRegisterAsync(_unit, UploadFlagsRegister, value, confirmation.Token).ConfigureAwait(false);
                        ushort[] readback = await _master.ReadHoldingRegistersAsync(_unit, UploadFlagsRegister, 1, confirmation.Token).ConfigureAwait(false);
                        if (readback.Length != 1 || readback[0] != value)
                            throw new ModbusFrameException("寄存器2010写入后回读不一致");
                    }
                    // A matching readback is not enough; the attempt succeeds only when
                    // ConfirmDigitalUploadStoppedAsync finds no newer upload for each kind being
                    // cleared.
                    if (await ConfirmDigitalUploadStoppedAsync(clearedDigitalFlags, token).ConfigureAwait(false)) return;
                }
                catch (OperationCanceledException)
                {
                    // Rethrows only when the caller cancelled; a timeout of the linked source
                    // falls through to another attempt.
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception) { }
                int delayMs;
                // Random jitter of 30–90 ms spaces the retries; Next excludes its upper bound of
                // 91.
                lock (_retryRandom) delayMs = _retryRandom.Next(30, 91);
                await Task.Delay(delayMs, token).ConfigureAwait(false);
            }
        }

        public Task WriteUploadIntervalAsync(ushort tenths, CancellationToken token)
        {
            // The interval in tenths is written as given, with no range check, and then verified.
            return WriteAndVerifyAsync(UploadIntervalRegister, tenths, token);
        }

        public async Task WriteAiParametersAsync(ushort refresh, ushort filter, ushort zero, CancellationToken token)
        {
            // Refresh and filter go to 2005–2006 in one frame, and the zero threshold at 2009 is a
            // separate write. If the first write fails, the threshold is not written.
            await WriteManyAndVerifyAsync(AiRefreshRegister, new[] { refresh, filter }, token).ConfigureAwait(false);
            await WriteAndVerifyAsync(AiZeroRegister, zero, token).ConfigureAwait(false);
        }

        public Task WriteSensorParametersAsync(ushort refresh, ushort filter, CancellationToken token)
        {
            // Refresh and filter share one frame at 2007–2008.
            return WriteManyAndVerifyAsync(SensorRefreshRegister, new[] { refresh, filter }, token);
        }

        public Task WriteAoMemoryAsync(bool enabled, CancellationToken token)
        {
            // The flag is stored as 1 or 0 in 2016.
            return WriteAndVerifyAsync(AoMemoryRegister, enabled ? (ushort)1 : (ushort)0, token);
        }

        public Task WriteRs485ModeAsync(Rs485WorkMode mode, bool verify, CancellationToken token)
        {
            if ((int)mode < 0 || (int)mode > 1) throw new ArgumentOutOfRangeException("mode");
            // With verify false the mode is written without a readback.
            return verify ? WriteAndVerifyAsync(Rs485ModeRegister, (ushort)mode, token)
                          : _master.WriteSingleRegisterAsync(_unit, Rs485ModeRegister, (ushort)mode, token);
        }

        public Task WriteMomentaryAsync(int channelIndex, ushort mode, ushort timeTenths, CancellationToken token)
        {
            // Channel i uses the two registers from 1200 + 2i, mode first and then time, so
            // channel 31 writes 1262–1263. The mode must be 1 or 2, and there is no readback.
            if (channelIndex < 0 || channelIndex >= 32) throw new ArgumentOutOfRangeException("channelIndex", "当前协议仅定义1–32路点动寄存器");
            if (mode < 1 || mode > 2) throw new ArgumentOutOfRangeException("mode");
            return _master.WriteMultipleRegistersAsync(_unit, (ushort)(MomentaryBaseRegister + channelIndex * 2), new[] { mode, timeTenths }, token);
        }

        /// <summary>Writes a complete, documented and contiguous DO1–DO32 momentary configuration in one frame.</summary>
        public Task WriteMomentaryBatchAsync(int firstChannelIndex, MomentaryConfiguration[] configurations, CancellationToken token)
        {
            if (configurations == null) throw new ArgumentNullException("configurations");
            if (configurations.Length == 0) throw new ArgumentException("至少需要一个点动通道", "configurations");
            // The whole run must fit within channels 0–31, so a first index of 30 with three
            // configurations is rejected.
            if (firstChannelIndex < 0 || firstChannelIndex + configurations.Length > 32)
                throw new ArgumentOutOfRangeException("firstChannelIndex", "当前协议仅定义1–32路点动寄存器");
            // Every entry is checked before anything is sent, so one bad entry means no frame at
            // all. A first index of 5 with three entries writes six values to 1210–1215.
            ushort[] values = new ushort[configurations.Length * 2];
            for (int i = 0; i < configurations.Length; i++)
            {
                var configuration = configurations[i];
                if (configuration == null) throw new ArgumentException("点动配置不能为空", "configurations");
                if (configuration.Mode < 1 || configuration.Mode > 2) throw new ArgumentOutOfRangeException("configurations", "批量点动模式只能为1或2");
                values[i * 2] = configuration.Mode;
                values[i * 2 + 1] = configuration.TimeTenths;
            }
            return _master.WriteMultipleRegistersAsync(_unit, (ushort)(MomentaryBaseRegister + firstChannelIndex * 2), values, token);
        }

        public async Task<LogicScene[]> ReadLogicScenesAsync(CancellationToken token)
        {
            // Twenty requests cover the forty scenes; splitting each response in two assumes scene
            // first + 1 starts right after scene first.
            LogicScene[] result = new LogicScene[40];
            for (int first = 0; first < result.Length; first += 2)
            {
                token.ThrowIfCancellationRequested();
                // Read two adjacent 40-register scenes in one Modbus request.
                ushort[] raw = await _master.ReadHoldingRegistersAsync(_unit, LogicSceneCodec.Address(first), 80, token).ConfigureAwait(false);
                for (int pair = 0; pair < 2; pair++)
                {
                    // Copies the first or second 40-register half; a response shorter than 80
                    // registers makes Array.Copy throw.
                    ushort[] one = new ushort[40]; Array.Copy(raw, pair * one.Length, one, 0, one.Length);
                    result[first + pair] = LogicSceneCodec.Decode(one);
                }
            }
            return result;
        }

        public Task WriteLogicSceneAsync(int index, LogicScene scene, CancellationToken token)
        {
            // The slot is validated before any write, and the full encoded scene is verified by
            // readback.
            LogicSceneCodec.ValidateForSlot(index, scene);
            return WriteManyAndVerifyAsync(LogicSceneCodec.Address(index), LogicSceneCodec.Encode(scene), token);
        }

        /// <summary>Validates, writes and verifies all scene slots.</summary>
        public async Task WriteLogicScenesAsync(LogicScene[] scenes, CancellationToken token)
        {
            // The array must hold exactly one scene per slot.
            if (scenes == null || scenes.Length != 40) throw new ArgumentException("SceneInvalidFile");
            ushort[][] encoded = new ushort[scenes.Length][];
            // All scenes are validated and encoded first, so one invalid slot stops the import
            // before anything is written. The writes then go slot by slot, and a later I/O failure
            // leaves earlier slots updated.
            for (int i = 0; i < scenes.Length; i++)
            {
                LogicSceneCodec.ValidateForSlot(i, scenes[i]);
                encoded[i] = LogicSceneCodec.Encode(scenes[i]);
            }
            for (int i = 0; i < encoded.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                await WriteManyAndVerifyAsync(LogicSceneCodec.Address(i), encoded[i], token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads all rules of one event class in batched requests and decodes them.
        /// </summary>
        public async Task<EventRule[]> ReadEventRulesAsync(EventRuleKind kind, CancellationToken token)
        {
            int width = EventRuleCodec.Width(kind);
            EventRule[] result = new EventRule[EventRuleCodec.Count(kind)];
            // Read at most 112 registers per request.
            int perRequest = 112 / width;
            for (int first = 0; first < result.Length; first += perRequest)
            {
                token.ThrowIfCancellationRequested();
                // The last request takes the remainder, so 30 rules of width 8 are read as 14, 14
                // and 2.
                int count = Math.Min(perRequest, result.Length - first);
                ushort[] raw = await _master.ReadHoldingRegistersAsync(_unit, EventRuleCodec.Address(kind, first), (ushort)(count * width), token).ConfigureAwait(false);
                for (int entry = 0; entry < count; entry++)
                {
                    ushort[] one = new ushort[width];
                    Array.Copy(raw, entry * width, one, 0, width);
                    result[first + entry] = EventRuleCodec.Decode(kind, one);
                }
            }
            return result;
        }

        /// <summary>Encodes and writes all rules of one event class, including inactive rules, verifying each.</summary>
        public async Task WriteEventRulesAsync(EventRuleKind kind, EventRule[] rules, CancellationToken token)
        {
            // The array must hold exactly the class's rule count, inactive entries included.
            if (rules == null || rules.Length != EventRuleCodec.Count(kind)) throw new ArgumentException("EventInvalidFile");
            ushort[][] encoded = new ushort[rules.Length][];
            // Encoding every rule first means an encoding error aborts before any write; each rule
            // is then written and verified in its own frame.
            for (int i = 0; i < rules.Length; i++) encoded[i] = EventRuleCodec.Encode(kind, rules[i]);
            for (int first = 0; first < encoded.Length; first++)
            {
                token.ThrowIfCancellationRequested();
                await WriteManyAndVerifyAsync(EventRuleCodec.Address(kind, first), encoded[first], token).ConfigureAwait(false);
            }
        }

        /// <summary>Reads and decodes all 50 automation rules.</summary>
        public Task<AutomationRule[]> ReadAutomationRulesAsync(CancellationToken token)
        {
            // Passes no mode hints, so every slot goes through the plain decoder.
            return ReadAutomationRulesAsync(null, token);
        }

        /// <summary>
        /// Reads all 50 rules. When mode hints are supplied, slots whose first register has a zero
        /// high byte take the hinted trigger mode; an all-zero slot becomes a disabled rule.
        /// </summary>
        public async Task<AutomationRule[]> ReadAutomationRulesAsync(AutomationTriggerMode[] disabledModes,
                                                                     CancellationToken token)
        {
            if (disabledModes != null && disabledModes.Length != AutomationRuleCount)
                throw new ArgumentException("Exactly fifty mode hints are required.", "disabledModes");
            AutomationRule[] rules = new AutomationRule[AutomationRuleCount];
            // 10 full rules is 70 registers.
            const int rulesPerRequest = 10;
            for (int first = 0; first < rules.Length; first += rulesPerRequest)
            {
                token.ThrowIfCancellationRequested();
                // The five reads start at 7000, 7070, 7140, 7210 and 7280.
                int count = Math.Min(rulesPerRequest, rules.Length - first);
                ushort address = (ushort)(AutomationBaseRegister + first * AutomationRegistersPerRule);
                ushort[] raw = await _master.ReadHoldingRegistersAsync(_unit, address,
                    (ushort)(count * AutomationRegistersPerRule), token).ConfigureAwait(false);
                for (int i = 0; i < count; i++)
                {
                    ushort[] one = new ushort[AutomationRegistersPerRule];
                    Array.Copy(raw, i * AutomationRegistersPerRule, one, 0, one.Length);
                    // Hints apply only when the high byte of the slot's first register is zero;
                    // all other slots use the plain decoder.
                    if (disabledModes != null && (one[0] >> 8) == 0)
                    {
                        AutomationTriggerMode mode = disabledModes[first + i];
                        // A slot with any nonzero register is decoded with the hinted mode. An
                        // all-zero slot becomes a disabled rule with that mode and is not decoded.
                        rules[first + i] = Array.Exists(one, value => value != 0)
                            ? AutomationRuleCodec.Decode(one, mode)
                            : new AutomationRule { Enabled = false, TriggerMode = mode };
                    }
                    else
                    {
                        rules[first + i] = AutomationRuleCodec.Decode(one);
                    }
                }
            }
            return rules;
        }

        /// <summary>Writes all seven registers of one rule slot and verifies the readback.</summary>
        public async Task WriteAutomationRuleAsync(int index, AutomationRule rule, CancellationToken token)
        {
            if (index < 0 || index >= AutomationRuleCount) throw new ArgumentOutOfRangeException("index");
            // Index 49 maps to 7343, so the last slot covers 7343–7349.
            ushort address = (ushort)(AutomationBaseRegister + index * AutomationRegistersPerRule);
            await WriteManyAndVerifyAsync(address, AutomationRuleCodec.Encode(rule), token).ConfigureAwait(false);
        }

        /// <summary>Writes all fifty rule slots one by one, including inactive rows.</summary>
        public async Task WriteAutomationRulesAsync(AutomationRule[] rules, CancellationToken token)
        {
            if (rules == null) throw new ArgumentNullException("rules");
            if (rules.Length != AutomationRuleCount) throw new ArgumentException("Exactly fifty automation rules are required.", "rules");
            // Slots are written in order, each verified before the next; a failure leaves earlier
            // slots written.
            for (int index = 0; index < rules.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                await WriteAutomationRuleAsync(index, rules[index], token).ConfigureAwait(false);
            }
        }

        public async Task<DeviceClock> ReadDeviceClockAsync(CancellationToken token)
        {
            // Nine registers from 2200: the first six give the date and time, index 7 holds
            // sunrise and index 8 holds sunset.
            ushort[] values = await _master.ReadHoldingRegistersAsync(_unit, ClockRegister, 9, token).ConfigureAwait(false);
            DateTime time;
            try
            {
                // Invalid fields such as month 0 make the DateTime constructor throw, and that is
                // rethrown as a frame error.
                time = new DateTime(values[0], values[1], values[2], values[3], values[4], values[5]);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                throw new ModbusFrameException("设备返回的日期时间无效：" + ex.Message);
            }
            // Sunrise and sunset are stored as hour × 100 + minute, so 615 gives 6:15 and 1842
            // gives 18:42.
            return new DeviceClock
            {
                Time = time,
                SunriseHour = values[7] / 100,
                SunriseMinute = values[7] % 100,
                SunsetHour = values[8] / 100,
                SunsetMinute = values[8] % 100
            };
        }

        public async Task<DeviceClock> WriteDeviceClockAsync(DateTime value, CancellationToken token)
        {
            // The weekday runs 1–7 with Sunday as 7; DayOfWeek already numbers Monday to Saturday
            // as 1–6.
            int week = value.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)value.DayOfWeek;
            ushort[] values = new[] { (ushort)value.Year, (ushort)value.Month, (ushort)value.Day,
                (ushort)value.Hour, (ushort)value.Minute, (ushort)value.Second, (ushort)week };
            // Writes the seven registers 2200–2206, then rereads all nine so the returned clock
            // includes sunrise and sunset.
            await WriteManyAndVerifyAsync(ClockRegister, values, token).ConfigureAwait(false);
            return await ReadDeviceClockAsync(token).ConfigureAwait(false);
        }

        public async Task<DeviceLocation> ReadDeviceLocationAsync(CancellationToken token)
        {
            ushort[] values = await _master.ReadHoldingRegistersAsync(_unit, LongitudeRegister, 4, token).ConfigureAwait(false);
            // Each coordinate is a signed 32-bit count of millionths of a degree, high word first,
            // which is the opposite word order from the float readings. For example, 0x072E and
            // 0xAF20 decode to 120500000, which is 120.5.
            int longitudeUnits = unchecked((int)(((uint)values[0] << 16) | values[1]));
            int latitudeUnits = unchecked((int)(((uint)values[2] << 16) | values[3]));
            return new DeviceLocation
            {
                Longitude = longitudeUnits / 1000000.0,
                Latitude = latitudeUnits / 1000000.0
            };
        }

        /// <summary>Writes the exact coordinate precision accepted by the device and verifies the same four-register pair.</summary>
        public async Task<DeviceLocation> WriteDeviceLocationAsync(double longitude, double latitude, CancellationToken token)
        {
            if (longitude < -180 || longitude > 180) throw new ArgumentOutOfRangeException("longitude");
            if (latitude < -90 || latitude > 90) throw new ArgumentOutOfRangeException("latitude");
            // Rounds to millionths, away from zero on ties, and the range checks keep valid input
            // within int. Negative values go out as two's complement, so −1.0 is sent as 0xFFF0
            // and 0xBDC0.
            int longitudeUnits = checked((int)Math.Round(longitude * 1000000.0, MidpointRounding.AwayFromZero));
            int latitudeUnits = checked((int)Math.Round(latitude * 1000000.0, MidpointRounding.AwayFromZero));
            uint longitudeRaw = unchecked((uint)longitudeUnits);
            uint latitudeRaw = unchecked((uint)latitudeUnits);
            var values = new[]
            {
                unchecked((ushort)(longitudeRaw >> 16)), unchecked((ushort)longitudeRaw),
                unchecked((ushort)(latitudeRaw >> 16)), unchecked((ushort)latitudeRaw)
            };
            await WriteManyAndVerifyAsync(LongitudeRegister, values, token).ConfigureAwait(false);
            // Returns the location reread from the device after the verified write.
            return await ReadDeviceLocationAsync(token).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared single-register write-and-verify: any difference, including a response of the
        /// wrong length, throws ModbusFrameException naming the register.
        /// </summary>
        private async Task WriteAndVerifyAsync(ushort register, ushort value, CancellationToken token)
        {
            await _master.WriteSingleRegisterAsync(_unit, register, value, token).ConfigureAwait(false);
            ushort[] readback = await _master.ReadHoldingRegistersAsync(_unit, register, 1, token).ConfigureAwait(false);
            if (readback.Length != 1 || readback[0] != value)
                throw new ModbusFrameException("寄存器" + register + "写入后回读不一致");
        }

        /// <summary>
        /// The timestamps are taken before the wait, so only uploads arriving after this point
        /// count against the stop.
        /// </summary>
        private async Task<bool> ConfirmDigitalUploadStoppedAsync(ushort clearedDigitalFlags, CancellationToken token)
        {
            if (_uploadSource == null) return true;
            DateTime doBefore = _uploadSource.GetLastDigitalUploadUtc(DigitalUploadKind.Do);
            DateTime diBefore = _uploadSource.GetLastDigitalUploadUtc(DigitalUploadKind.Di);
            int intervalMs = _uploadSource.EstimatedDigitalUploadIntervalMs;
            // Waits three estimated upload intervals, at least 500 ms: an interval of 400 ms gives
            // 1200 ms, and an interval of 0 gives 500 ms.
            await Task.Delay(Math.Max(500, 3 * Math.Max(1, intervalMs)), token).ConfigureAwait(false);
            // Bit 1 checks DO and bit 2 checks DI; a kind that is not being cleared is ignored
            // even if it keeps uploading.
            if ((clearedDigitalFlags & 1) != 0 &&
                _uploadSource.GetLastDigitalUploadUtc(DigitalUploadKind.Do) > doBefore)
                return false;
            if ((clearedDigitalFlags & 2) != 0 &&
                _uploadSource.GetLastDigitalUploadUtc(DigitalUploadKind.Di) > diBefore)
                return false;
            return true;
        }

        /// <summary>
        /// DO, DI, AI and temperature map to bits 1, 2, 4 and 8, so DO plus AI gives 5.
        /// </summary>
        public static ushort BuildUploadFlags(bool uploadDo, bool uploadDi, bool uploadAi, bool uploadTemperature)
        {
            return (ushort)((uploadDo ? 1 : 0) |
                            (uploadDi ? 2 : 0) |
                            (uploadAi ? 4 : 0) |
                            (uploadTemperature ? 8 : 0));
        }

        /// <summary>
        /// The high byte holds the upload format; the low byte holds the upload type flags.
        /// </summary>
        public static ushort BuildUploadRegisterValue(bool uploadDo, bool uploadDi, bool uploadAi,
                                                     bool uploadTemperature, ActiveUploadFormat format)
        {
            // Only the three listed formats are accepted; the format's numeric value is placed in
            // the high byte, above the flag bits.
            switch (format)
            {
                case ActiveUploadFormat.ModbusRtu:
                case ActiveUploadFormat.ModbusTcp:
                case ActiveUploadFormat.Json:
                    return (ushort)(((ushort)format << 8) |
                                    BuildUploadFlags(uploadDo, uploadDi, uploadAi, uploadTemperature));
                default:
                    throw new ArgumentOutOfRangeException("format");
            }
        }

        public static ActiveUploadFormat DecodeUploadFormat(ushort registerValue)
        {
            // Only the high byte is inspected, so the flag byte never affects the result.
            var raw = (ActiveUploadFormat)(registerValue >> 8);
            switch (raw)
            {
                case ActiveUploadFormat.ModbusRtu:
                case ActiveUploadFormat.ModbusTcp:
                case ActiveUploadFormat.Json:
                    return raw;
                default:
                    throw new FormatException("未知主动上传格式：0x" + ((byte)(registerValue >> 8)).ToString("X2"));
            }
        }

        private async Task WriteManyAndVerifyAsync(ushort register, ushort[] values, CancellationToken token)
        {
            // Writes the block in one frame, then reads the same number of registers from the same
            // start. A mismatch names its absolute register, e.g. register + 2 for the third
            // value.
            await _master.WriteMultipleRegistersAsync(_unit, register, values, token).ConfigureAwait(false);
            ushort[] readback = await _master.ReadHoldingRegistersAsync(_unit, register, (ushort)values.Length, token).ConfigureAwait(false);
            if (readback.Length != values.Length) throw new ModbusFrameException("寄存器" + register + "写入后回读长度不一致");
            for (int i = 0; i < values.Length; i++)
            {
                if (readback[i] != values[i]) throw new ModbusFrameException("寄存器" + (register + i) + "写入后回读不一致");
            }
        }

        private static RelayWorkMode DecodeRelayMode(ushort value)
        {
            // Device values above 3 throw rather than yielding an undefined enum value.
            if (value > 3) throw new FormatException("未知继电器工作模式：" + value);
            return (RelayWorkMode)value;
        }

        private static Rs485WorkMode DecodeRs485Mode(ushort value)
        {
            // Only 0 and 1 are accepted.
            if (value > 1) throw new FormatException("未知485工作模式：" + value);
            return (Rs485WorkMode)value;
        }

        private async Task VerifyDoStatesAsync(bool[] expected, CancellationToken token)
        {
            // Always reads from coil 0, so expected[i] is compared with DO i+1.
            bool[] readback = await _master.ReadCoilsAsync(_unit, 0, (ushort)expected.Length, token).ConfigureAwait(false);
            if (readback.Length != expected.Length) throw new ModbusFrameException("DO批量写入后回读长度不一致");
            for (int i = 0; i < expected.Length; i++)
            {
                if (readback[i] != expected[i]) throw new ModbusFrameException("DO" + (i + 1) + "批量写入后回读状态不一致");
            }
        }

        private async Task VerifySelectedDoStatesAsync(int[] indexes, bool expected, CancellationToken token)
        {
            // Reads coils 0 through the highest selected index, so {0, 3, 17} reads 18 coils and
            // checks only 0, 3 and 17. The array must be sorted and non-empty.
            int count = indexes[indexes.Length - 1] + 1;
            bool[] readback = await _master.ReadCoilsAsync(_unit, 0, (ushort)count, token).ConfigureAwait(false);
            if (readback.Length != count) throw new ModbusFrameException("DO批量写入后回读长度不一致");
            foreach (int index in indexes)
                if (readback[index] != expected) throw new ModbusFrameException("DO" + (index + 1) + "批量写入后回读状态不一致");
        }

        private static ushort[] BuildChannelMasks(int count)
        {
            // Count 5 gives 0x001F and 0, count 16 gives 0xFFFF and 0, and count 32 gives 0xFFFF
            // for both.
            ushort lowMask = count >= 16 ? ushort.MaxValue : (ushort)((1 << count) - 1);
            int upperCount = Math.Max(0, count - 16);
            ushort upperMask = upperCount == 0 ? (ushort)0 : (upperCount >= 16 ? ushort.MaxValue : (ushort)((1 << upperCount) - 1));
            return new[] { lowMask, upperMask };
        }

        private static bool[] CreateStates(int count, bool value)
        {
            // A new bool array starts all false, so only the true case needs filling.
            bool[] result = new bool[count];
            if (value)
                for (int i = 0; i < result.Length; i++) result[i] = true;
            return result;
        }

        private static void ValidateBatchDoChannels(int count)
        {
            // The batch registers 1400–1405 address only channels 1–32.
            if (count < 1 || count > 32) throw new ArgumentOutOfRangeException("count", "批量继电器协议仅定义1–32路寄存器1400–1405");
        }

        private static void ValidateChannels(int count)
        {
            // Reads and single-channel operations allow 1–64 channels.
            if (count < 1 || count > 64) throw new ArgumentOutOfRangeException("count", "通道数必须为1–64");
        }
    }
}
