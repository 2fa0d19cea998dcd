/*
 * Issues Modbus requests over a single transport: typed reads and writes build request payloads,
 * pass them through one private exchange routine, then check the reply's byte count or echo before
 * decoding it. The exchange routine lets only one request run at a time. Writes go before reads:
 * reads wait while any write is waiting. It also enforces a minimum quiet gap, measured from the
 * previous completion, before each request. AcquisitionClock gives millisecond-level waits for
 * periodic polling and fast reads. AcquisitionStatistics turns polling timestamps into interval
 * figures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Protocol;
using DalbeLix.Core.Transport;

namespace DalbeLix.Core.Services
{
    public sealed class ModbusMaster : IModbusMaster, IAcquisitionModbusMaster,
        IPowerClearMaster
    {
        private readonly IModbusTransport _transport;
        private readonly IDigitalUploadSource _uploadSource;
        /// <summary>
        /// Count of write requests that have entered ExchangeAsync and not yet finished; reads poll
        /// it to yield to writes.
        /// </summary>
        private int _waitingWrites;
        private readonly int _minimumGapMs;
        /// <summary>
        /// Stopwatch timestamp of the last finished exchange, successful or not; zero means no
        /// exchange has run yet, so no gap is applied.
        /// </summary>
        private long _lastCompletion;
        /// <summary>
        /// True when the last exchange was a fast acquisition read; two fast reads in a row skip
        /// the configured gap.
        /// </summary>
        private bool _lastWasFast;
        public ModbusMaster(IModbusTransport transport) : this(transport, 0) { }
        /// <summary>
        /// Admits one exchange at a time, so the gap bookkeeping and transport calls never overlap.
        /// </summary>
        private readonly SemaphoreSlim _singleFlight = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The gap is limited to 0–1000 ms. When the transport also implements IDigitalUploadSource
        /// it is kept, so each exchange can wait for its transmit window.
        /// </summary>
        public ModbusMaster(IModbusTransport transport, int minimumGapMs)
        {
            if (transport == null) { throw new ArgumentNullException("transport"); }
            if (minimumGapMs < 0 || minimumGapMs > 1000)
            {
                throw new ArgumentOutOfRangeException("minimumGapMs");
            }
            _transport = transport;
            _uploadSource = transport as IDigitalUploadSource;
            _minimumGapMs = minimumGapMs;
        }
        public Task<bool[]> ReadCoilsAsync(byte unit, ushort address,
            ushort count, CancellationToken token)
        {
            return ReadBitsAsync(unit, ModbusFunctions.ReadCoils, address, count, token);
        }
        public Task<bool[]> ReadDiscreteInputsAsync(byte unit, ushort address,
            ushort count, CancellationToken token)
        {
            return ReadBitsAsync(unit, ModbusFunctions.ReadDiscreteInputs,
                address, count, token);
        }
        private async Task<bool[]> ReadBitsAsync(byte unit, byte function,
            ushort address, ushort count, CancellationToken token)
        {
            if (count < 1 || count > 2000) { throw new ArgumentOutOfRangeException("count"); }
            var response = await ExchangeAsync(false, unit, function,
                ModbusFrames.AddressAndCount(address, count), token, false)
                .ConfigureAwait(false);
            // Bits arrive packed eight per byte after a leading byte count; for count 10 this
            // gives 2 bytes, so Data must be 3 bytes long with Data[0] equal to 2.
            int byteCount = (count + 7) / 8;
            if (response.Data.Length != byteCount + 1 || response.Data[0] != byteCount)
            {
                throw new ModbusFrameException("位状态响应字节数错误");
            }
            var values = new bool[count];
            for (int i = 0; i < count; i++)
            {
                // Least significant bit first: bit 9 of a 10-bit read is Data[1 + 1] masked with 1
                // << 1.
                values[i] = (response.Data[1 + i / 8] & (1 << (i % 8))) != 0;
            }
            return values;
        }
        public async Task<ushort[]> ReadHoldingRegistersAsync(
            byte unit, ushort address, ushort count, CancellationToken token)
        {
            return await ReadRegistersAsync(unit, address, count, false, token)
                .ConfigureAwait(false);
        }
        /// <summary>
        /// Same read as ReadHoldingRegistersAsync, but marked fast, so back-to-back acquisition
        /// reads skip the configured gap and any remaining wait is spun precisely rather than
        /// rounded up to whole milliseconds.
        /// </summary>
        public Task<ushort[]> ReadAcquisitionRegistersAsync(byte unit,
            ushort address, ushort count, CancellationToken token)
        {
            return ReadRegistersAsync(unit, address, count, true, token);
        }
        private async Task<ushort[]> ReadRegistersAsync(byte unit, ushort address,
            ushort count, bool fast, CancellationToken token)
        {
            // 125 registers give a byte count of 250, the largest even value that fits in the
            // single byte-count field checked below.
            if (count < 1 || count > 125) { throw new ArgumentOutOfRangeException("count"); }
            var response = await ExchangeAsync(false, unit,
                ModbusFunctions.ReadHoldingRegisters,
                ModbusFrames.AddressAndCount(address, count), token, fast).ConfigureAwait(false);
            if (response.Data.Length != count * 2 + 1 || response.Data[0] != count * 2)
            {
                throw new ModbusFrameException("保持寄存器响应字节数错误");
            }
            var values = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = ModbusFrames.UInt16(
                    response.Data[1 + i * 2], response.Data[2 + i * 2]);
            }
            return values;
        }
        public async Task<ushort[]> ReadInputRegistersAsync(byte unit,
            ushort address, ushort count, CancellationToken token)
        {
            if (count < 1 || count > 125) { throw new ArgumentOutOfRangeException("count"); }
            var response = await ExchangeAsync(false, unit,
                ModbusFunctions.ReadInputRegisters,
                ModbusFrames.AddressAndCount(address, count), token, false).ConfigureAwait(false);
            if (response.Data.Length != count * 2 + 1 || response.Data[0] != count * 2)
            {
                throw new ModbusFrameException("输入寄存器响应字节数错误");
            }
            var values = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = ModbusFrames.UInt16(
                    response.Data[1 + i * 2], response.Data[2 + i * 2]);
            }
            return values;
        }
        public async Task<byte> DiscoverDeviceAddressAsync(CancellationToken token)
        {
            // Sends to unit 255 and reads one register at DeviceService.DeviceAddressRegister, so
            // a single device on the line can answer regardless of its configured address.
            var response = await ExchangeAsync(false, 255,
                ModbusFunctions.ReadHoldingRegisters,
                ModbusFrames.AddressAndCount(DeviceService.DeviceAddressRegister, 1), token, false).ConfigureAwait(false);
            if (response.Data.Length != 3 || response.Data[0] != 2)
            {
                throw new ModbusFrameException("2100");
            }
            ushort value = ModbusFrames.UInt16(response.Data[1], response.Data[2]);
            // The value must be a usable unit address of 1–254, and a reply from a specific unit
            // must come from the address it reports.
            if (value < 1 || value >= 255 || (response.UnitId != 255 && response.UnitId != value))
            {
                throw new ModbusFrameException("2100");
            }
            return (byte)value;
        }
        public async Task ClearPowerCoilsAsync(byte unit, CancellationToken token)
        {
            byte[] data = {
                0x00, 0x00, 0x00, 0x18, 0x03,
                0xFF, 0xFF, 0xFF
            };
            var response = await ExchangeAsync(true, unit,
                ModbusFunctions.WriteMultipleCoils, data, token, false).ConfigureAwait(false);
            // The reply must repeat exactly the first four bytes of the request payload.
            EnsureEcho(new byte[] { 0x00, 0x00, 0x00, 0x18 }, response.Data, "0F");
        }

        public async Task WriteSingleCoilAsync(byte unit, ushort address,
            bool value, CancellationToken token)
        {
            var data = new byte[] {
                (byte)(address >> 8), (byte)address, value ? (byte)0xFF : (byte)0, 0
            };
            var response = await ExchangeAsync(true, unit,
                ModbusFunctions.WriteSingleCoil,
                data, token, false).ConfigureAwait(false);
            // A single-coil write is only accepted when the device echoes all four request bytes
            // unchanged.
            EnsureEcho(data, response.Data, "单线圈写入");
        }

        public async Task WriteSingleRegisterAsync(byte unit, ushort address,
            ushort value, CancellationToken token)
        {
            var data = new byte[] {
                (byte)(address >> 8), (byte)address,
                (byte)(value >> 8), (byte)value
            };
            var response = await ExchangeAsync(true, unit,
                ModbusFunctions.WriteSingleRegister, data, token, false).ConfigureAwait(false);
            EnsureEcho(data, response.Data, "单寄存器写入");
        }

        public async Task WriteMultipleRegistersAsync(byte unit, ushort address,
            ushort[] values, CancellationToken token)
        {
            if (values == null) { throw new ArgumentNullException("values"); }
            // The limit of 123 keeps the byte count in data[4] at most 246, which fits in one
            // byte.
            if (values.Length < 1 || values.Length > 123)
            {
                throw new ArgumentOutOfRangeException("values");
            }
            var data = new byte[5 + values.Length * 2];
            data[0] = (byte)(address >> 8); data[1] = (byte)address;
            data[2] = (byte)(values.Length >> 8); data[3] = (byte)values.Length;
            data[4] = (byte)(values.Length * 2);
            for (int i = 0; i < values.Length; i++)
            {
                data[5 + i * 2] = (byte)(values[i] >> 8);
                data[6 + i * 2] = (byte)values[i];
            }
            var response = await ExchangeAsync(true, unit,
                ModbusFunctions.WriteMultipleRegisters, data, token, false).ConfigureAwait(false);
            // Only the address and quantity are echoed for this function, so just the first four
            // payload bytes are compared.
            EnsureEcho(new[] { data[0], data[1], data[2], data[3] },
                response.Data, "多寄存器写入");
        }
        /// <summary>
        /// Serialises every request: writes register themselves first so reads stand aside, the
        /// semaphore admits one caller, the inter-frame gap is waited out, and completion time is
        /// stamped even when the transport throws.
        /// </summary>
        private async Task<ModbusResponse> ExchangeAsync(bool write, byte unit,
            byte function, byte[] data, CancellationToken token, bool fast = false)
        {
            if (write) { Interlocked.Increment(ref _waitingWrites); }
            try
            {
                if (!write)
                {
                    // A read does not even try the semaphore while writes are waiting, polling
                    // every 2 ms.
                    while (Volatile.Read(ref _waitingWrites) > 0)
                    {
                        await Task.Delay(2, token).ConfigureAwait(false);
                    }
                }
                while (true)
                {
                    await _singleFlight.WaitAsync(token).ConfigureAwait(false);
                    // A write may have arrived while this read waited for the semaphore; the read
                    // releases it and retries so the write goes first.
                    if (write || Volatile.Read(ref _waitingWrites) == 0) { break; }
                    _singleFlight.Release();
                    await Task.Delay(2, token).ConfigureAwait(false);
                }
                try
                {
                    var serial = _transport as SerialRtuTransport;
                    // Example: minimum gap 5 ms, serial frame gap 2 ms, fast read after a normal
                    // read gives max(5, 2) = 5; a fast read after a fast read gives max(0, 2) = 2.
                    int gap = fast && _lastWasFast ? 0 : _minimumGapMs;
                    if (serial != null) { gap = Math.Max(gap, serial.MinimumFrameGapMs); }
                    if (_uploadSource != null)
                    {
                        await _uploadSource.WaitForTransmitWindowAsync(gap, token)
                            .ConfigureAwait(false);
                    }
                    if (gap > 0 && _lastCompletion != 0)
                    {
                        // Converts Stopwatch ticks since the last completion into milliseconds;
                        // with a 5 ms gap and 3.2 ms already elapsed, 1.8 ms remain.
                        double remaining = gap - (Stopwatch.GetTimestamp() - _lastCompletion)
                            * 1000.0 / Stopwatch.Frequency;
                        if (remaining > 0)
                        {
                            if (fast)
                            {
                                var wait = Stopwatch.StartNew();
                                // Fast reads wait on a thread-pool thread with
                                // AcquisitionClock.WaitUntil, which spins for the last fraction of
                                // a millisecond instead of rounding up.
                                await Task.Run(() =>
                                    AcquisitionClock.WaitUntil(wait, remaining, token),
                                    token).ConfigureAwait(false);
                            }
                            else
                            {
                                // Normal requests round up, so 1.8 ms remaining becomes a 2 ms
                                // delay.
                                await Task.Delay((int)Math.Ceiling(remaining),
                                    token).ConfigureAwait(false);
                            }
                        }
                    }
                    try
                    {
                        return await _transport.ExchangeAsync(unit, function, data, token)
                            .ConfigureAwait(false);
                    }
                    finally
                    {
                        _lastCompletion = Stopwatch.GetTimestamp();
                        _lastWasFast = fast;
                    }
                }
                finally
                {
                    _singleFlight.Release();
                }
            }
            finally
            {
                if (write) { Interlocked.Decrement(ref _waitingWrites); }
            }
        }
        /// <summary>
        /// The reply must have the same length as the expected echo and match it byte for byte,
        /// otherwise a ModbusFrameException names the operation.
        /// </summary>
        private static void EnsureEcho(byte[] request, byte[] response,
            string operation)
        {
            if (response == null || response.Length != request.Length)
            {
                throw new ModbusFrameException(operation + "响应长度错误");
            }
            for (int i = 0; i < request.Length; i++)
            {
                if (request[i] != response[i])
                {
                    throw new ModbusFrameException(operation + "响应回显不一致");
                }
            }
        }
    }
    /// <summary>
    /// Drives fixed-period polling against one Stopwatch. On Windows it asks for a 1 ms system
    /// timer resolution, and Dispose releases that request only if it was granted.
    /// </summary>
    public sealed class AcquisitionClock : IDisposable
    {
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint period);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint period);
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private double _next;
        private int _period;
        private bool _first = true;
        private readonly bool _periodBegun;
        public AcquisitionClock()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                _periodBegun = timeBeginPeriod(1) == 0;
            }
        }
        /// <summary>
        /// Moves a deadline forward by one period, skipping any whole periods already missed:
        /// previous 100, now 135, period 10 gives 110, which is late by 25, so three periods are
        /// added to reach 140.
        /// </summary>
        public static double NextDeadline(double previous, double now, int period)
        {
            double next = previous + period;
            if (next < now) { next += Math.Ceiling((now - next) / period) * period; }
            return next;
        }
        public void WaitNext(int periodMs, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (periodMs < 1) { throw new ArgumentOutOfRangeException("periodMs"); }
            // The first call returns at once and anchors the schedule to the current time. A
            // changed period restarts the schedule one new period from now, so no catch-up runs
            // for the old one.
            if (_first)
            {
                _first = false;
                _next = _watch.Elapsed.TotalMilliseconds;
            }
            else if (_period != periodMs)
            {
                _next = _watch.Elapsed.TotalMilliseconds + periodMs;
            }
            else
            {
                _next = NextDeadline(_next, _watch.Elapsed.TotalMilliseconds,
                    periodMs);
            }
            _period = periodMs;
            WaitUntil(_watch, _next, token);
        }
        /// <summary>
        /// Blocks until the Stopwatch reaches targetMs, checking cancellation on every pass. It
        /// sleeps on the token's wait handle in slices of at most 1000 ms and spins when under 1 ms
        /// remains.
        /// </summary>
        public static void WaitUntil(Stopwatch watch, double targetMs,
            CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                double remaining = targetMs - watch.Elapsed.TotalMilliseconds;
                if (remaining <= 0) { return; }
                if (remaining >= 1.0)
                {
                    token.WaitHandle.WaitOne(
                        (int)Math.Min(remaining, 1000.0));
                }
                else { Thread.SpinWait(32); }
            }
        }
        public void Dispose() { if (_periodBegun) { timeEndPeriod(1); } }
    }
    /// <summary>
    /// Keeps the most recent 1000 intervals between Add timestamps. Add stores raw intervals; the
    /// published figures change only when Refresh is called.
    /// </summary>
    public sealed class AcquisitionStatistics
    {
        private long _last;
        private readonly Queue<double> _intervals = new Queue<double>();
        public long Count { get; private set; }
        public double MeanMs { get; private set; }
        public double P95Ms { get; private set; }
        public double MaximumMs { get; private set; }
        public double Hertz { get { return MeanMs > 0 ? 1000.0 / MeanMs : 0; } }
        /// <summary>
        /// The timestamp is in Stopwatch ticks; the first call only sets the reference, so n calls
        /// yield n - 1 intervals until the cap is reached.
        /// </summary>
        public void Add(long timestamp)
        {
            if (Count > 0)
            {
                double interval = (timestamp - _last) * 1000.0
                    / Stopwatch.Frequency;
                _intervals.Enqueue(interval);
                if (_intervals.Count > 1000) { _intervals.Dequeue(); }
            }
            _last = timestamp; Count++;
        }
        public void Refresh()
        {
            // With no intervals yet, the previous figures are left unchanged.
            var values = _intervals.ToArray(); if (values.Length == 0) { return; }
            double sum = 0; foreach (double value in values) { sum += value; }
            Array.Sort(values); MeanMs = sum / values.Length;
            // Nearest-rank 95th percentile on the sorted copy: with 1000 intervals the index is
            // ceil(950) - 1 = 949; with one interval it is 0.
            P95Ms = values[Math.Max(0,
                (int)Math.Ceiling(values.Length * 0.95) - 1)];
            MaximumMs = values[values.Length - 1];
        }
    }
}
