/*
 * Runs a Modbus RTU master over a serial port and also listens for unsolicited device uploads,
 * both as RTU frames and as JSON frames. ConnectAsync opens the port and starts a background
 * ReceiveLoop that polls the port, buffers the bytes and splits them into frames. ExchangeAsync
 * lets one caller at a time register a single pending request under a lock, writes the request,
 * then waits until the loop completes that request's TaskCompletionSource or the response timeout
 * passes. Frames that match no request are sorted into digital uploads, stray exception replies or
 * unmatched traffic. DigitalUploadActivity records upload times and a smoothed upload interval, so
 * callers can wait for a quiet line before they transmit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;

namespace DalbeLix.Core.Transport
{
    /// <summary>
    /// Stream reads and writes bounded by a deadline.
    /// </summary>
    internal static class TransportUtility
    {
        /// <summary>
        /// Inclusive range: 200 and 10000 pass, while 199 or 10001 throws.
        /// </summary>
        public static void ValidateTimeout(int value)
        {
            if (value < 200 || value > 10000) throw new ArgumentOutOfRangeException("value", "响应超时必须在200–10000毫秒之间");
        }

        public static async Task<int> ReadWithDeadlineAsync(Stream stream, byte[] buffer, int offset, int count, int timeoutMs, CancellationToken token)
        {
            var readTask = stream.ReadAsync(buffer, offset, count, token);
            // The delay shares the caller's token, so cancellation ends the delay and lets WhenAny
            // return instead of waiting for the stream.
            var timeoutTask = Task.Delay(timeoutMs, token);
            if (await Task.WhenAny(readTask, timeoutTask).ConfigureAwait(false) != readTask)
            {
                // Checked before the timeout is thrown, so a cancelled caller gets
                // OperationCanceledException rather than ModbusTimeoutException.
                token.ThrowIfCancellationRequested();
                throw new ModbusTimeoutException("设备响应超时，请检查通讯参数、设备地址和连接线路");
            }
            // Awaiting the finished task rethrows any fault from the stream read itself.
            return await readTask.ConfigureAwait(false);
        }

        public static async Task WriteWithDeadlineAsync(Stream stream, byte[] buffer, int offset, int count, int timeoutMs, CancellationToken token)
        {
            var writeTask = stream.WriteAsync(buffer, offset, count, token);
            var timeoutTask = Task.Delay(timeoutMs, token);
            if (await Task.WhenAny(writeTask, timeoutTask).ConfigureAwait(false) != writeTask)
            {
                token.ThrowIfCancellationRequested();
                throw new ModbusTimeoutException("发送请求超时");
            }
            await writeTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Each chunk gets its own full timeoutMs, so the total wait can exceed it; for example, 8
        /// bytes arriving as 3, 3 and 2 can take up to three timeouts.
        /// </summary>
        public static async Task ReadExactAsync(Stream stream, byte[] buffer, int offset, int count, int timeoutMs, CancellationToken token)
        {
            var received = 0;
            while (received < count)
            {
                var chunk = await ReadWithDeadlineAsync(stream, buffer, offset + received, count - received, timeoutMs, token).ConfigureAwait(false);
                // A zero-byte read means the stream has ended, and no more data will fill the
                // buffer.
                if (chunk == 0) throw new ModbusException("连接已被远端关闭");
                received += chunk;
            }
        }
    }

    /// <summary>记录主动上传活动并计算发送前的静默窗口。</summary>
    internal sealed class DigitalUploadActivity
    {
        /// <summary>
        /// One lock guards every timestamp and the interval estimate, so readers never see a
        /// half-updated pair.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// DateTime.MinValue marks "never seen" for each of these timestamps.
        /// </summary>
        private DateTime _lastValidUtc = DateTime.MinValue;
        private DateTime _lastUploadUtc = DateTime.MinValue;
        private DateTime _lastDoUtc = DateTime.MinValue;
        private DateTime _lastDiUtc = DateTime.MinValue;
        /// <summary>
        /// Exponential moving average of the gap between uploads; zero or less means no estimate
        /// yet.
        /// </summary>
        private double _estimatedIntervalMs;

        public DateTime LastValidTrafficUtc { get { lock (_sync) return _lastValidUtc; } }

        public DateTime LastDigitalUploadUtc { get { lock (_sync) return _lastUploadUtc; } }

        public int EstimatedDigitalUploadIntervalMs
        {
            // Rounded to whole milliseconds, and reported as 0 until at least one interval has
            // been accepted.
            get { lock (_sync) return _estimatedIntervalMs <= 0 ? 0 : (int)Math.Round(_estimatedIntervalMs); }
        }

        public void RecordValidTraffic(DateTime timestamp)
        {
            lock (_sync) _lastValidUtc = timestamp.ToUniversalTime();
        }

        /// <summary>
        /// Feeds the shared interval estimate first, then stamps the per-kind time; any kind other
        /// than Do is stored as DI.
        /// </summary>
        public void RecordUpload(DigitalUploadSnapshot snapshot)
        {
            var timestamp = snapshot.Timestamp.ToUniversalTime();
            RecordObservedUpload(timestamp, true);
            lock (_sync)
            {
                if (snapshot.Kind == DigitalUploadKind.Do) _lastDoUtc = timestamp;
                else _lastDiUtc = timestamp;
            }
        }

        /// <summary>
        /// The first accepted interval is taken as is, and later ones blend 75% old with 25% new;
        /// for example, an estimate of 1000 and a new gap of 2000 gives 1250.
        /// </summary>
        public void RecordObservedUpload(DateTime timestamp, bool valid)
        {
            timestamp = timestamp.ToUniversalTime();
            lock (_sync)
            {
                if (_lastUploadUtc != DateTime.MinValue)
                {
                    var interval = (timestamp - _lastUploadUtc).TotalMilliseconds;
                    // Gaps under 1 ms or over 600000 ms leave the estimate unchanged, but the
                    // last-upload time below still moves forward.
                    if (interval >= 1 && interval <= 600000)
                        _estimatedIntervalMs = _estimatedIntervalMs <= 0 ? interval : _estimatedIntervalMs * 0.75 + interval * 0.25;
                }
                _lastUploadUtc = timestamp;
                // Uploads that fail the CRC still advance the upload time for spacing, but do not
                // count as valid traffic.
                if (valid) _lastValidUtc = timestamp;
            }
        }

        public DateTime GetLastUploadUtc(DigitalUploadKind kind)
        {
            lock (_sync) return kind == DigitalUploadKind.Do ? _lastDoUtc : _lastDiUtc;
        }

        /// <summary>
        /// Polls in steps of at most 50 ms until minimumGapMs has passed since the last upload; for
        /// example, with a gap of 120 and an upload 30 ms ago, it sleeps 50 and then 40.
        /// </summary>
        public async Task WaitForQuietWindowAsync(int minimumGapMs, CancellationToken token)
        {
            if (minimumGapMs <= 0) return;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Re-read on every pass, so an upload that arrives during the wait restarts the
                // countdown.
                var underlyingUploadUtc = LastDigitalUploadUtc;
                if (underlyingUploadUtc == DateTime.MinValue) return;
                var remaining = minimumGapMs - (int)(DateTime.UtcNow - underlyingUploadUtc).TotalMilliseconds;
                if (remaining <= 0) return;
                await Task.Delay(Math.Min(remaining, 50), token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Owns one SerialPort at a time, plus the receive task and cancellation source bound to it.
    /// </summary>
    public sealed class SerialRtuTransport : IModbusTransport, IDisposable, IDigitalUploadSource
    {
        /// <summary>
        /// State of the one outstanding request; the receive loop uses its fields to recognise the
        /// matching reply.
        /// </summary>
        private sealed class PendingRequest
        {
            public byte UnitId;
            public byte FunctionCode;
            public byte[] RequestData;
            public Stopwatch Stopwatch;
            public TaskCompletionSource<ModbusResponse> Completion;
        }

        /// <summary>
        /// _gate serializes ExchangeAsync callers, while _sync guards _port, _receiveCts and
        /// _pending, which the receive loop also reads.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly object _sync = new object();
        private readonly SerialConnectionSettings _settings;
        private readonly DigitalUploadActivity _activity = new DigitalUploadActivity();
        private SerialPort _port;
        private CancellationTokenSource _receiveCts;
        private Task _receiveTask;
        /// <summary>
        /// Set by ExchangeAsync before it writes, completed by the receive loop, and cleared in
        /// ExchangeAsync's finally block or by Disconnect.
        /// </summary>
        private PendingRequest _pending;
        private bool _disposed;

        public event EventHandler<TrafficEventArgs> Traffic;
        public event EventHandler<DigitalUploadSnapshot> DigitalUploadReceived;

        public bool IsConnected { get { lock (_sync) return _port != null && _port.IsOpen; } }

        public int MinimumFrameGapMs
        {
            // At 19200 baud or less, this is 3.5 character times at 11 bits per character, rounded
            // up; 9600 gives 38500/9600 ≈ 4.01, so 5 ms. Faster rates use a fixed 2 ms.
            get { return _settings.BaudRate <= 19200 ? (int)Math.Ceiling(3.5 * 11000.0 / _settings.BaudRate) : 2; }
        }

        public DateTime LastValidTrafficUtc { get { return _activity.LastValidTrafficUtc; } }

        public DateTime LastDigitalUploadUtc { get { return _activity.LastDigitalUploadUtc; } }

        public int EstimatedDigitalUploadIntervalMs { get { return _activity.EstimatedDigitalUploadIntervalMs; } }

        /// <summary>
        /// Only validates the settings; the port is not opened until ConnectAsync.
        /// </summary>
        public SerialRtuTransport(SerialConnectionSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            _settings = settings;
            TransportUtility.ValidateTimeout(settings.TimeoutMs);
            if (settings.DataBits != 8) throw new ArgumentOutOfRangeException("settings", "首版数据位固定为8");
        }

        public async Task ConnectAsync(CancellationToken token)
        {
            // Closes any earlier port and fails its pending request before the disposed check, so
            // a reconnect always starts clean.
            Disconnect();
            ThrowIfDisposed();
            // SerialPort.Open can block, so the port is built and opened on the thread pool.
            var opened = await Task.Run(delegate
            {
                token.ThrowIfCancellationRequested();
                var port = new SerialPort(_settings.PortName, _settings.BaudRate, _settings.Parity, 8, _settings.StopBits);
                port.Handshake = Handshake.None;
                // Kept short because the receive loop only calls Read after BytesToRead reports
                // data.
                port.ReadTimeout = 50;
                port.WriteTimeout = _settings.TimeoutMs;
                try
                {
                    port.Open();
                    // Drops bytes left in the driver buffers so they are not parsed as replies.
                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();
                    return port;
                }
                catch (UnauthorizedAccessException ex)
                {
                    port.Dispose();
                    throw new ModbusException("串口被占用或没有访问权限", ex);
                }
                catch (Exception ex)
                {
                    port.Dispose();
                    throw new ModbusException("无法打开串口，请检查端口和驱动", ex);
                }
            }, token).ConfigureAwait(false);
            var cts = new CancellationTokenSource();
            lock (_sync)
            {
                // Checked again under the lock because Dispose may have run while the port was
                // opening.
                ThrowIfDisposed();
                _port = opened;
                _receiveCts = cts;
            }
            // The loop gets this port and this token, not the fields, so a later reconnect cannot
            // redirect an older loop.
            _receiveTask = Task.Run(delegate { ReceiveLoop(opened, cts.Token); });
            await Task.Delay(200, token).ConfigureAwait(false);
            Raise(TrafficDirection.Information, null, "串口已打开：" + _settings.PortName, 0, 0, 0, false, true);
        }

        public async Task<ModbusResponse> ExchangeAsync(byte unitId, byte functionCode, byte[] data, CancellationToken token)
        {
            await _gate.WaitAsync(token).ConfigureAwait(false);
            // Declared outside the try so the finally block clears only the request this call
            // registered.
            PendingRequest pending = null;
            try
            {
                byte[] request;
                SerialPort port;
                lock (_sync)
                {
                    ThrowIfDisposed();
                    port = _port;
                    if (port == null || !port.IsOpen) throw new ModbusException("串口尚未连接");
                    // Guards _pending directly, on top of the gate.
                    if (_pending != null) throw new ModbusException("已有Modbus请求正在等待响应");
                    pending = new PendingRequest
                    {
                        UnitId = unitId,
                        FunctionCode = functionCode,
                        RequestData = data == null ? new byte[0] : (byte[])data.Clone(),
                        Stopwatch = Stopwatch.StartNew(),
                        Completion = new TaskCompletionSource<ModbusResponse>()
                    };
                    // Registered before the write so that a very fast reply, read by the loop,
                    // already finds its request.
                    _pending = pending;
                }
                request = ModbusFrames.BuildRtuRequest(unitId, functionCode, data);
                Raise(TrafficDirection.Transmit, request, null, unitId, functionCode, 0, false, true);
                // Write is blocking and bounded by the port's WriteTimeout, which is set to
                // TimeoutMs, so it runs on the thread pool.
                await Task.Run(delegate
                {
                    token.ThrowIfCancellationRequested();
                    port.Write(request, 0, request.Length);
                }, token).ConfigureAwait(false);
                var completion = pending.Completion.Task;
                // The response timeout starts only after the write finishes, while the Stopwatch
                // reported as elapsed time started before the frame was built.
                var timeoutTask = Task.Delay(_settings.TimeoutMs, token);
                if (await Task.WhenAny(completion, timeoutTask).ConfigureAwait(false) != completion)
                {
                    token.ThrowIfCancellationRequested();
                    throw new ModbusTimeoutException("设备响应超时，请检查波特率、校验、停止位和设备地址");
                }
                return await completion.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unchanged and raises no error traffic event.
                throw;
            }
            catch (ModbusException ex)
            {
                // Reports the failure, then rethrows the ModbusException unchanged, including
                // timeouts and faults set by the receive loop.
                Raise(TrafficDirection.Error, null, ex.Message, unitId, functionCode, 0, false, false);
                throw;
            }
            catch (Exception ex)
            {
                Raise(TrafficDirection.Error, null, ex.Message, unitId, functionCode, 0, false, false);
                // Other failures, such as I/O errors from Write, are reported and then wrapped in
                // ModbusException.
                throw new ModbusException("串口通讯失败：" + ex.Message, ex);
            }
            finally
            {
                if (pending != null)
                {
                    // Cleared only if the slot still holds this request, because Disconnect may
                    // already have swapped it out.
                    lock (_sync) { if (ReferenceEquals(_pending, pending)) _pending = null; }
                }
                // Released last, so the next caller finds _pending already cleared.
                _gate.Release();
            }
        }

        /// <summary>
        /// Runs until its token is cancelled or the port fails, and owns a private byte buffer that
        /// carries partial frames across reads.
        /// </summary>
        private void ReceiveLoop(SerialPort owner, CancellationToken token)
        {
            var buffer = new List<byte>(520);
            try
            {
                while (!token.IsCancellationRequested)
                {
                    if (!owner.IsOpen) throw new IOException("串口连接已断开");
                    var available = owner.BytesToRead;
                    // Waits on the token's handle, so cancellation wakes the loop at once instead
                    // of after the 2 ms sleep.
                    if (available <= 0) { token.WaitHandle.WaitOne(2); continue; }
                    var chunk = new byte[Math.Min(available, 260)];
                    var read = owner.Read(chunk, 0, chunk.Length);
                    for (int i = 0; i < read; i++) buffer.Add(chunk[i]);
                    while (true)
                    {
                        byte[] rawFrame;
                        // JSON framing is tried first; Complete and Invalid consume bytes and
                        // parse again, Incomplete stops parsing until more bytes arrive, and any
                        // other status falls through to RTU framing.
                        var jsonStatus = JsonUploadProtocol.TryTakeFrame(buffer, out rawFrame);
                        if (jsonStatus == JsonFrameReadStatus.Incomplete) break;
                        if (jsonStatus == JsonFrameReadStatus.Complete) { ProcessJsonFrame(rawFrame); continue; }
                        if (jsonStatus == JsonFrameReadStatus.Invalid)
                        {
                            Raise(TrafficDirection.Error, rawFrame, "JSON主动上传报文不完整或超长", _settings.DeviceAddress, 0, 0, true, false, "JSON");
                            continue;
                        }
                        byte[] invalid;
                        // False means the buffer holds no complete RTU candidate yet.
                        if (!TryTakeFrame(buffer, out rawFrame, out invalid)) break;
                        if (invalid != null)
                        {
                            // A CRC failure that looks like a read response from the configured
                            // device still counts as an observed upload, so upload spacing stays
                            // accurate.
                            if (invalid.Length > 1 && invalid[0] == _settings.DeviceAddress && invalid[1] >= 1 && invalid[1] <= 4)
                                _activity.RecordObservedUpload(DateTime.Now, false);
                            Raise(TrafficDirection.Error, invalid, "RTU帧CRC校验失败", invalid.Length != 0 ? invalid[0] : (byte)0, invalid.Length > 1 ? invalid[1] : (byte)0, 0, false, false);
                            continue;
                        }
                        ProcessRtuFrame(rawFrame);
                    }
                    // Caps the buffer by keeping only the newest 260 bytes once it exceeds 1024;
                    // for example, 1100 bytes drops the first 840.
                    if (buffer.Count > 1024) buffer.RemoveRange(0, buffer.Count - 260);
                }
            }
            catch (Exception ex)
            {
                // Errors raised after cancellation come from closing the port during shutdown and
                // are ignored; any other error ends the loop and fails the waiting request.
                if (!token.IsCancellationRequested)
                {
                    Raise(TrafficDirection.Error, null, "串口接收中断：" + ex.Message, 0, 0, 0, false, false);
                    FailPending(ex is ModbusException ? ex : new ModbusException("串口接收中断：" + ex.Message, ex));
                }
            }
        }

        /// <summary>
        /// Tried in order: a reply to the pending request, a digital upload, a stray exception
        /// reply, then anything else.
        /// </summary>
        private void ProcessRtuFrame(byte[] frame)
        {
            PendingRequest pending;
            lock (_sync) pending = _pending;
            if (pending != null && IsExpectedResponse(frame, pending.UnitId, pending.FunctionCode, pending.RequestData))
            {
                _activity.RecordValidTraffic(DateTime.Now);
                var elapsed = (int)pending.Stopwatch.ElapsedMilliseconds;
                // A Modbus exception reply echoes the function code with its high bit set.
                var error = frame[1] == (byte)(pending.FunctionCode | 0x80);
                Raise(TrafficDirection.Receive, frame, error ? "Modbus异常响应" : null, frame[0], frame[1], elapsed, false, !error);
                // Data drops the address, the function code and the 2-byte CRC; for example, a
                // 7-byte frame yields 3 bytes, and a 5-byte exception frame yields its one
                // exception code.
                var data = new byte[frame.Length - 4];
                Buffer.BlockCopy(frame, 2, data, 0, data.Length);
                try
                {
                    // A validation failure faults the completion, so the await in ExchangeAsync
                    // rethrows it.
                    ModbusFrames.ValidateResponseFunction(pending.FunctionCode, frame[1], data);
                    pending.Completion.TrySetResult(new ModbusResponse { UnitId = frame[0], FunctionCode = frame[1], Data = data });
                }
                catch (Exception ex)
                {
                    pending.Completion.TrySetException(ex);
                }
                return;
            }
            DigitalUploadSnapshot upload;
            if (DigitalUploadProtocol.TryParse(frame, "Modbus RTU", out upload))
            {
                // Uploads from other addresses are reported only; they are neither recorded nor
                // forwarded to subscribers.
                if (upload.UnitId != _settings.DeviceAddress)
                {
                    Raise(TrafficDirection.Unsolicited, frame, "收到其他设备地址的主动上传", upload.UnitId, frame[1], 0, true, false);
                    return;
                }
                _activity.RecordUpload(upload);
                var label = upload.Kind == DigitalUploadKind.Do ? "主动上传 DO" : "主动上传 DI";
                Raise(TrafficDirection.Unsolicited, frame, label, upload.UnitId, frame[1], 0, true, true);
                // Subscribers run synchronously on the receive-loop thread, and anything they
                // throw reaches the loop's catch block.
                var handler = DigitalUploadReceived;
                if (handler != null) handler(this, upload);
                return;
            }
            // A 5-byte frame with the high function bit set is an exception reply with no request
            // waiting for it.
            if (frame.Length == 5 && (frame[1] & 0x80) != 0)
            {
                Raise(TrafficDirection.Error, frame, "收到未匹配请求的标准Modbus异常响应", frame[0], frame[1], 0, false, false);
                return;
            }
            // Any other CRC-valid frame still counts toward upload timing and valid traffic.
            _activity.RecordObservedUpload(DateTime.Now, true);
            Raise(TrafficDirection.Unsolicited, frame, "收到未匹配的RTU报文", frame[0], frame[1], 0, true, true);
        }

        /// <summary>
        /// Checks for a digital upload first, then for the getao command; anything else is reported
        /// as an unrecognised JSON frame.
        /// </summary>
        private void ProcessJsonFrame(byte[] frame)
        {
            var digital = default(DigitalUploadSnapshot);
            if (JsonUploadProtocol.TryParseDigital(frame, _settings.DeviceAddress, out digital))
            {
                _activity.RecordUpload(digital);
                Raise(TrafficDirection.Unsolicited, frame, digital.Kind == DigitalUploadKind.Do ? "主动上传 DO" : "主动上传 DI",
                    digital.UnitId, digital.Kind == DigitalUploadKind.Do ? ModbusFunctions.ReadCoils : ModbusFunctions.ReadDiscreteInputs, 0, true, true, "JSON");
                var handler = DigitalUploadReceived;
                if (handler != null) handler(this, digital);
                return;
            }
            var json = default(JsonUploadMessage);
            if (JsonUploadProtocol.TryParse(frame, out json) && json.Command == "getao")
            {
                _activity.RecordValidTraffic(DateTime.Now);
                Raise(TrafficDirection.Unsolicited, frame, "主动上传 AI", _settings.DeviceAddress, ModbusFunctions.ReadHoldingRegisters, 0, true, true, "JSON");
                return;
            }
            Raise(TrafficDirection.Error, frame, "JSON主动上传报文格式或命令无法识别", _settings.DeviceAddress, 0, 0, true, false, "JSON");
        }

        /// <summary>
        /// Returns true with either a CRC-valid frame or an invalid candidate, always after
        /// removing bytes, so the caller's loop makes progress.
        /// </summary>
        private bool TryTakeFrame(List<byte> buffer, out byte[] frame, out byte[] invalid)
        {
            frame = null;
            invalid = null;
            // Five bytes is the shortest RTU frame, so fewer than five can never produce a
            // candidate.
            while (buffer.Count >= 5)
            {
                var expected = ExpectedLength(buffer);
                // An unknown function code or an oversized byte count means the buffer is out of
                // step, so one byte is dropped and the next offset is tried.
                if (expected < 0) { buffer.RemoveAt(0); continue; }
                if (buffer.Count < expected) return false;
                var candidate = buffer.GetRange(0, expected).ToArray();
                if (!ModbusCrc.IsValid(candidate))
                {
                    // A bad CRC on what looks like a read reply from the configured device drops
                    // the whole candidate; otherwise only one byte is dropped, so a real frame
                    // starting later is not lost.
                    if (candidate[0] == _settings.DeviceAddress && candidate[1] >= 1 && candidate[1] <= 4)
                        buffer.RemoveRange(0, expected);
                    else buffer.RemoveAt(0);
                    invalid = candidate;
                    return true;
                }
                buffer.RemoveRange(0, expected);
                frame = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exception replies are 5 bytes, read replies are 3 header bytes plus the data plus the
        /// CRC, and write replies are a fixed 8-byte echo; -1 means unknown, and 0 means not enough
        /// bytes yet.
        /// </summary>
        private static int ExpectedLength(List<byte> buffer)
        {
            if (buffer.Count < 2) return 0;
            var function = buffer[1];
            if ((function & 0x80) != 0) return 5;
            if (function == 1 || function == 2 || function == 3 || function == 4)
            {
                if (buffer.Count < 3) return 0;
                var byteCount = buffer[2];
                // For example, a byte count of 4 gives 9; counts above 250 are rejected.
                return byteCount <= 250 ? 5 + byteCount : -1;
            }
            if (function == 5 || function == 6 || function == 15 || function == 16) return 8;
            return -1;
        }

        private static bool IsExpectedResponse(byte[] frame, byte unitId, byte functionCode, byte[] requestData)
        {
            // The address must match, except for a unit-255 ReadHoldingRegisters request with data
            // 08 34 00 01, which accepts a reply from any address from 1 to 254.
            if (frame == null || frame.Length < 5 || (frame[0] != unitId && (unitId != 255
                || functionCode != ModbusFunctions.ReadHoldingRegisters || requestData == null || requestData.Length != 4 || requestData[0] != 0x08
                || requestData[1] != 0x34 || requestData[2] != 0 || requestData[3] != 0x01
                || frame[0] <= 0 || frame[0] >= 255))) return false;
            // An exception reply must be exactly 5 bytes to match.
            if (frame[1] == (byte)(functionCode | 0x80)) return frame.Length == 5;
            if (frame[1] != functionCode) return false;
            if (functionCode == 1 || functionCode == 2 || functionCode == 3 || functionCode == 4)
            {
                if (requestData == null || requestData.Length < 4) return false;
                var quantity = ModbusFrames.UInt16(requestData[2], requestData[3]);
                // Bit reads pack 8 per byte, and register reads take 2 bytes each; 10 coils give 2
                // bytes and a 7-byte frame, while 10 registers give 20 bytes and a 25-byte frame.
                var byteCount = (functionCode == 1 || functionCode == 2) ? (quantity + 7) / 8 : quantity * 2;
                return frame.Length == byteCount + 5 && frame[2] == byteCount;
            }
            if (functionCode == 5 || functionCode == 6 || functionCode == 15 || functionCode == 16)
            {
                if (frame.Length != 8 || requestData == null || requestData.Length < 4) return false;
                // Write replies must echo the first four request bytes.
                for (int i = 0; i < 4; i++) if (frame[2 + i] != requestData[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Faults the waiting request without clearing the slot; the finally block in ExchangeAsync
        /// clears it.
        /// </summary>
        private void FailPending(Exception error)
        {
            PendingRequest pending;
            lock (_sync) pending = _pending;
            if (pending != null) pending.Completion.TrySetException(error);
        }

        public DateTime GetLastDigitalUploadUtc(DigitalUploadKind kind)
        {
            return _activity.GetLastUploadUtc(kind);
        }

        /// <summary>
        /// Uses the larger of the caller's gap and the character-time gap.
        /// </summary>
        public Task WaitForTransmitWindowAsync(int minimumGapMs, CancellationToken cancellationToken)
        {
            return _activity.WaitForQuietWindowAsync(Math.Max(minimumGapMs, CalculateFrameGapMilliseconds()), cancellationToken);
        }

        private int CalculateFrameGapMilliseconds()
        {
            // 字符宽度按起始位、数据位、校验位和停止位计算；取4倍字符时间，限制在4–50毫秒。
            var bits = 1 + _settings.DataBits + ((_settings.Parity == Parity.None) ? 0 : 1)
                + (_settings.StopBits == StopBits.Two ? 2 : 1);
            // At 9600 baud with 8N1 framing, 10 bits give 40000/9600 ≈ 4.17, so 5 ms; at 115200
            // baud the result of 1 ms is raised to 4.
            var milliseconds = (int)Math.Ceiling(bits * 4.0 * 1000.0 / _settings.BaudRate);
            return Math.Max(4, Math.Min(50, milliseconds));
        }

        /// <summary>
        /// Swaps the fields out under the lock and tears them down outside it; a second call finds
        /// nulls and does nothing.
        /// </summary>
        public void Disconnect()
        {
            SerialPort owner;
            CancellationTokenSource cts;
            PendingRequest pending;
            lock (_sync)
            {
                owner = _port;
                cts = _receiveCts;
                pending = _pending;
                _port = null;
                _receiveCts = null;
                _pending = null;
            }
            if (cts != null)
            {
                // Cancels first, so the receive loop treats the error from closing the port as
                // shutdown and stays silent.
                try { cts.Cancel(); } catch { }
                cts.Dispose();
            }
            if (owner != null)
            {
                try { if (owner.IsOpen) owner.Close(); } catch { }
                owner.Dispose();
            }
            // The waiting caller sees a ModbusException instead of waiting for its timeout.
            if (pending != null) pending.Completion.TrySetException(new ModbusException("串口连接已断开"));
        }

        private void Raise(TrafficDirection direction, byte[] frame, string message, byte unit, byte function, int elapsed, bool unsolicited, bool success, string protocol = "Modbus RTU")
        {
            // Copied to a local before the null check; handlers run on the calling thread, either
            // the exchange caller or the receive loop.
            var handler = Traffic;
            if (handler == null) return;
            handler(this, new TrafficEventArgs
            {
                Timestamp = DateTime.Now,
                Direction = direction,
                Frame = frame,
                Message = message,
                Protocol = string.IsNullOrEmpty(protocol) ? "Modbus RTU" : protocol,
                UnitId = unit,
                FunctionCode = function,
                ElapsedMilliseconds = elapsed,
                IsUnsolicited = unsolicited,
                Success = success
            });
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("SerialRtuTransport");
        }

        /// <summary>
        /// Disconnects before the gate is disposed; later calls return immediately, and other
        /// members then throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            Disconnect();
            _gate.Dispose();
            _disposed = true;
        }
    }
}
