/*
 * Keeps one TCP connection to a device, sends one Modbus TCP request at a time, and matches each
 * reply to its request by transaction number. A background receive loop splits the incoming byte
 * stream, which may mix Modbus TCP, RTU-over-TCP and JSON frames. _gate serializes callers, and
 * _pending, the only request awaiting a reply, is shared with the receive loop under _sync. Frames
 * that match no request are treated as unsolicited uploads: they are recorded in _activity and
 * raised through DigitalUploadReceived. Every send, receive and error is also reported through
 * Traffic. ConnectAsync must succeed before ExchangeAsync, and Disconnect or Dispose fails any
 * pending request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;

namespace DalbeLix.Core.Transport {
    /// <summary>Modbus TCP上下文的事务请求顺序化客户端。</summary>
    public sealed class ModbusTcpTransport:IModbusTransport,IDisposable,IDigitalUploadSource {
        private readonly NetworkConnectionSettings _settings;
        /// <summary>
        /// Lets only one ExchangeAsync run at a time, across awaits; the _pending check under _sync
        /// is a second guard.
        /// </summary>
        private readonly SemaphoreSlim _gate=new SemaphoreSlim(1,1);
        /// <summary>
        /// Guards the connection fields and _pending, which both callers and the receive loop read
        /// and replace.
        /// </summary>
        private readonly object _sync=new object();
        private TcpClient _client;
        private NetworkStream _stream;
        private CancellationTokenSource _receiveCts;
        private Task _receiveTask;
        private PendingRequest _pending;
        private readonly List<byte> _receiveBuffer=new List<byte>(1024);
        private readonly DigitalUploadActivity _activity=new DigitalUploadActivity();
        /// <summary>
        /// Increased before each request, so the first transaction id is 1; the ushort cast wraps
        /// it back through 0 after 65535.
        /// </summary>
        private ushort _transaction;
        private bool _disposed;
        private enum IncomingFrameKind { Tcp, Rtu, Json, Invalid, InvalidJson }
        private sealed class PendingRequest {
            public ushort TransactionId;
            public byte UnitId;
            public byte FunctionCode;
            public bool AddressDiscovery;
            public Stopwatch Stopwatch;
            public TaskCompletionSource<ModbusResponse> Completion;
        }
        public event EventHandler<TrafficEventArgs> Traffic;
        public event EventHandler<DigitalUploadSnapshot> DigitalUploadReceived;
        public bool IsConnected{get{lock(_sync)return _client!=null&&_client.Connected;}}
        public DateTime LastValidTrafficUtc{get{return _activity.LastValidTrafficUtc;}}
        public DateTime LastDigitalUploadUtc{get{return _activity.LastDigitalUploadUtc;}}
        public int EstimatedDigitalUploadIntervalMs{get{return _activity.EstimatedDigitalUploadIntervalMs;}}
        public ModbusTcpTransport(NetworkConnectionSettings settings){
            if(settings==null)throw new ArgumentNullException("settings");
            _settings=settings;
            TransportUtility.ValidateTimeout(settings.TimeoutMs);
        }
        public async Task ConnectAsync(CancellationToken token){
            // Tears down any earlier connection first, which also fails its pending request.
            Disconnect();ThrowIfDisposed();
            var client=new TcpClient(); client.NoDelay=true;
            try{
                var connect=Task.Factory.FromAsync(client.BeginConnect,client.EndConnect,_settings.Host,_settings.Port,null);
                ObserveBackgroundFault(connect);
                // The connect races a delay of TimeoutMs. If the delay wins because the token was
                // cancelled, cancellation is thrown instead of the timeout.
                var completed=await Task.WhenAny(connect,Task.Delay(_settings.TimeoutMs,token)).ConfigureAwait(false);
                if(completed!=connect){token.ThrowIfCancellationRequested();client.Close();throw new ModbusTimeoutException("网络连接超时，请检查IP地址、端口和网络");}
                await connect.ConfigureAwait(false);
                var stream=client.GetStream();var receiveCts=new CancellationTokenSource();
                // The client, stream and token are published together, and the buffer is cleared
                // so leftover bytes from a previous connection are not parsed.
                lock(_sync){ThrowIfDisposed();_client=client;_stream=stream;_receiveCts=receiveCts;_receiveBuffer.Clear();}
                // The loop receives its own client, stream and token so that, when it ends, it
                // closes the client only if it is still the current one.
                _receiveTask=Task.Run(()=>ReceiveLoopAsync(client,stream,receiveCts.Token));
                Raise(TrafficDirection.Information,null,"已连接 "+_settings.Host+":"+_settings.Port.ToString(),0,0,0,false,true,"Modbus TCP");
            }catch(ModbusException){throw;}catch(SocketException ex){client.Close();throw new ModbusException("网络连接被拒绝或地址不可达："+ex.Message,ex);}
        }
        /// <summary>
        /// Reads the Exception of a task that faults, so a connect abandoned after a timeout does
        /// not leave an unobserved task exception.
        /// </summary>
        private static void ObserveBackgroundFault(Task task) {
            if (task==null) return;
            task.ContinueWith(completed=>{var ignored=completed.Exception;},
                CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
        }
        /// <summary>
        /// Registers a PendingRequest under _sync, writes the frame, then waits for ProcessTcpFrame
        /// or FailPending to complete it, or for the timeout. Modbus errors are reported through
        /// Traffic and rethrown, and other errors are wrapped in ModbusException. The finally
        /// clears _pending only if it still holds this request, because Disconnect may already have
        /// replaced it.
        /// </summary>
        public async Task<ModbusResponse> ExchangeAsync(byte unitId,byte functionCode,byte[] data,CancellationToken token){
            // A cancellation here happens before the try block, so the gate, which was never
            // taken, is not released.
            await _gate.WaitAsync(token).ConfigureAwait(false);
            PendingRequest pending=null;
            try{
                TcpClient client;NetworkStream stream;ushort transaction;byte[] frame;
                lock(_sync){
                    ThrowIfDisposed();client=_client;stream=_stream;
                    if(client==null||stream==null||!client.Connected)throw new ModbusException("网络尚未连接");
                    if(_pending!=null)throw new ModbusException("已有Modbus请求正在等待响应");
                    // Discovery applies only to unit 255, function read-holding-registers, and the
                    // exact data 08 34 00 01; for such a request, a reply from any unit 1 to 254
                    // is accepted.
                    transaction=++_transaction; bool discovery=unitId==255&&functionCode==ModbusFunctions.ReadHoldingRegisters&&data!=null&&data.Length==4&&data[0]==0x08&&data[1]==0x34&&data[2]==0&&data[3]==1;
                    pending=new PendingRequest{TransactionId=transaction,UnitId=unitId,FunctionCode=functionCode,AddressDiscovery=discovery,Stopwatch=Stopwatch.StartNew(),Completion=new TaskCompletionSource<ModbusResponse>()};
                    _pending=pending;
                }
                frame=ModbusFrames.BuildTcpRequest(transaction,unitId,functionCode,data);
                Raise(TrafficDirection.Transmit,frame,null,unitId,functionCode,0,false,true,"Modbus TCP");
                await TransportUtility.WriteWithDeadlineAsync(stream,frame,0,frame.Length,_settings.TimeoutMs,token).ConfigureAwait(false);
                // The reply timeout starts after the write has finished, which has its own
                // deadline, so one exchange can take up to about twice TimeoutMs.
                var timeout=Task.Delay(_settings.TimeoutMs,token);
                if(await Task.WhenAny(pending.Completion.Task,timeout).ConfigureAwait(false)!=pending.Completion.Task){token.ThrowIfCancellationRequested();throw new ModbusTimeoutException("设备响应超时，请检查IP地址、端口和Unit ID");}
                // Awaiting the completed task rethrows any device or frame exception set by the
                // receive loop.
                return await pending.Completion.Task.ConfigureAwait(false);
            }catch(OperationCanceledException){throw;}catch(ModbusException ex){Raise(TrafficDirection.Error,null,ex.Message,unitId,functionCode,0,false,false,"Modbus TCP");throw;}catch(Exception ex){Raise(TrafficDirection.Error,null,ex.Message,unitId,functionCode,0,false,false,"Modbus TCP");throw new ModbusException("网络通讯失败："+ex.Message,ex);}
            finally{if(pending!=null){lock(_sync){if(ReferenceEquals(_pending,pending))_pending=null;}}_gate.Release();}
        }
        private async Task ReceiveLoopAsync(TcpClient owner,NetworkStream stream,CancellationToken token){
            var chunk=new byte[1024];
            try{
                while(!token.IsCancellationRequested){
                    int read=await stream.ReadAsync(chunk,0,chunk.Length,token).ConfigureAwait(false);
                    // A zero-byte read means the remote side closed the connection. Throwing here
                    // lets the catch fail the pending request.
                    if(read==0)throw new ModbusException("连接已被远端关闭");
                    for(int i=0;i<read;i++)_receiveBuffer.Add(chunk[i]);
                    IncomingFrameKind kind;byte[] frame;
                    // Drains every complete frame from the buffer before reading again.
                    while(TryTakeIncomingFrame(out kind,out frame)){
                        // An Invalid frame whose first bytes look like a read (functions 1 to 4)
                        // from the configured unit still counts as observed upload activity before
                        // the CRC error is reported.
                        if(kind==IncomingFrameKind.Tcp)ProcessTcpFrame(frame);
                        else if(kind==IncomingFrameKind.Rtu)ProcessRtuFrame(frame);
                        else if(kind==IncomingFrameKind.Json)ProcessJsonFrame(frame);
                        else if(kind==IncomingFrameKind.InvalidJson)Raise(TrafficDirection.Error,frame,"JSON主动上传报文不完整或超长",_settings.UnitId,0,0,true,false,"JSON");
                        else{if(frame.Length>1&&frame[0]==_settings.UnitId&&frame[1]>=1&&frame[1]<=4)_activity.RecordObservedUpload(DateTime.Now,false);Raise(TrafficDirection.Error,frame,"混合数据流中的RTU帧CRC校验失败",frame.Length==0?(byte)0:frame[0],frame.Length>1?frame[1]:(byte)0,0,false,false,"Modbus RTU over TCP");}
                    }
                    // When more than 4096 bytes remain unparsed, only the newest 1024 are kept.
                    if(_receiveBuffer.Count>4096)_receiveBuffer.RemoveRange(0,_receiveBuffer.Count-1024);
                }
            }catch(OperationCanceledException){}catch(Exception ex){
                // Errors after cancellation come from Disconnect and are dropped; otherwise the
                // pending request fails with a ModbusException.
                if(!token.IsCancellationRequested){Raise(TrafficDirection.Error,null,"网络接收中断："+ex.Message,0,0,0,false,false,"Modbus TCP");FailPending(ex is ModbusException?ex:new ModbusException("网络接收中断："+ex.Message,ex));}
            }finally{lock(_sync){if(ReferenceEquals(_client,owner)){try{owner.Close();}catch{}}}}
        }
        /// <summary>
        /// TryTakeIncomingFrame only produces frames of at least 8 bytes, so the header indexes are
        /// in range, though the data may be empty.
        /// </summary>
        private void ProcessTcpFrame(byte[] frame){
            ushort transaction=ModbusFrames.UInt16(frame[0],frame[1]);
            byte unit=frame[6],function=frame[7];
            byte[] data=new byte[frame.Length-8];Buffer.BlockCopy(frame,8,data,0,data.Length);
            PendingRequest pending;lock(_sync)pending=_pending;
            // Any frame from the configured unit updates the last valid traffic time, even if it
            // matches no request.
            if(unit==_settings.UnitId)_activity.RecordValidTraffic(DateTime.Now);
            // Without a matching transaction, the frame is tried as a digital upload, and only
            // uploads from the configured unit are recorded and raised.
            if(pending==null||pending.TransactionId!=transaction){
                DigitalUploadSnapshot upload;
                if(DigitalUploadProtocol.TryParseTcp(frame,out upload)){
                    if(upload.UnitId!=_settings.UnitId){Raise(TrafficDirection.Unsolicited,frame,"收到其他设备地址的Modbus TCP主动上传",upload.UnitId,function,0,true,false,"Modbus TCP");return;}
                    _activity.RecordUpload(upload);Raise(TrafficDirection.Unsolicited,frame,upload.Kind==DigitalUploadKind.Do?"主动上传 DO":"主动上传 DI",upload.UnitId,function,0,true,true,"Modbus TCP");
                    if(DigitalUploadReceived!=null)DigitalUploadReceived(this,upload);
                }else Raise(TrafficDirection.Unsolicited,frame,"未匹配当前事务号的Modbus TCP报文",unit,function,0,true,true,"Modbus TCP");
                return;
            }
            int elapsed=(int)pending.Stopwatch.ElapsedMilliseconds;
            // The unit must match the request, unless this is a discovery request and the reply
            // comes from units 1 to 254.
            if(unit!=pending.UnitId&&!(pending.AddressDiscovery&&unit>0&&unit<255)){Raise(TrafficDirection.Unsolicited,frame,"忽略匹配事务号但Unit ID不一致的Modbus TCP报文",unit,function,elapsed,true,false,"Modbus TCP");return;}
            bool exception=function==(pending.FunctionCode|0x80);
            if(function!=pending.FunctionCode&&!exception){Raise(TrafficDirection.Unsolicited,frame,"忽略匹配事务号但功能码不一致的Modbus TCP报文",unit,function,elapsed,true,false,"Modbus TCP");return;}
            Raise(TrafficDirection.Receive,frame,exception?"Modbus异常响应":null,unit,function,elapsed,false,!exception,"Modbus TCP");
            // TrySetResult and TrySetException do nothing once the request is already completed,
            // so a duplicate reply cannot overwrite the first result.
            try{ModbusFrames.ValidateResponseFunction(pending.FunctionCode,function,data);pending.Completion.TrySetResult(new ModbusResponse{UnitId=unit,FunctionCode=function,Data=data});}catch(Exception ex){pending.Completion.TrySetException(ex);}
        }
        /// <summary>
        /// Reached only after the CRC check has passed in TryTakeIncomingFrame.
        /// </summary>
        private void ProcessRtuFrame(byte[] frame){DigitalUploadSnapshot upload;
            if(DigitalUploadProtocol.TryParse(frame,"Modbus RTU over TCP",out upload)){
                if(upload.UnitId!=_settings.UnitId){Raise(TrafficDirection.Unsolicited,frame,"收到其他设备地址的RTU主动上传",upload.UnitId,frame[1],0,true,false,"Modbus RTU over TCP");return;}
                _activity.RecordUpload(upload);
                string name=upload.Kind==DigitalUploadKind.Do?"主动上传 DO":"主动上传 DI";
                Raise(TrafficDirection.Unsolicited,frame,name,upload.UnitId,frame[1],0,true,true,"Modbus RTU over TCP");
                if(DigitalUploadReceived!=null)DigitalUploadReceived(this,upload);return;
            }
            // A 5-byte frame with the high function bit set is an exception reply; over this path
            // no request can match it, so it is reported as an error.
            if(frame.Length==5&&(frame[1]&0x80)!=0){Raise(TrafficDirection.Error,frame,"收到未匹配请求的标准Modbus异常响应",frame[0],frame[1],0,false,false,"Modbus RTU over TCP");return;}
            // Any other RTU frame with a valid CRC is counted as observed activity and passed
            // through as unsolicited.
            _activity.RecordObservedUpload(DateTime.Now,true);Raise(TrafficDirection.Unsolicited,frame,"收到未处理的RTU格式报文",frame[0],frame[1],0,true,true,"Modbus RTU over TCP");
        }
        private void ProcessJsonFrame(byte[] frame){DigitalUploadSnapshot upload;
            // A JSON digital upload is reported under the Modbus function for its kind, so it
            // looks like a coil or input read.
            if(JsonUploadProtocol.TryParseDigital(frame,_settings.UnitId,out upload)){_activity.RecordUpload(upload);Raise(TrafficDirection.Unsolicited,frame,upload.Kind==DigitalUploadKind.Do?"主动上传 DO":"主动上传 DI",upload.UnitId,upload.Kind==DigitalUploadKind.Do?ModbusFunctions.ReadCoils:ModbusFunctions.ReadDiscreteInputs,0,true,true,"JSON");if(DigitalUploadReceived!=null)DigitalUploadReceived(this,upload);return;}
            // A getao command only refreshes the traffic time and is logged; it produces no
            // snapshot.
            JsonUploadMessage message;if(JsonUploadProtocol.TryParse(frame,out message)&&message.Command=="getao"){_activity.RecordValidTraffic(DateTime.Now);Raise(TrafficDirection.Unsolicited,frame,"主动上传 AI",_settings.UnitId,ModbusFunctions.ReadHoldingRegisters,0,true,true,"JSON");return;}
            Raise(TrafficDirection.Error,frame,"JSON主动上传报文格式或命令无法识别",_settings.UnitId,0,0,true,false,"JSON");
        }
        /// <summary>
        /// Checks, in order: Modbus TCP, where bytes 2 and 3 are the zero protocol id, then JSON,
        /// then RTU. Unusable leading bytes are dropped one at a time to find the next frame
        /// boundary.
        /// </summary>
        private bool TryTakeIncomingFrame(out IncomingFrameKind kind,out byte[] frame){
            kind=IncomingFrameKind.Invalid;frame=null;
            while(_receiveBuffer.Count>=4){
                if(_receiveBuffer[2]==0&&_receiveBuffer[3]==0){
                    if(_receiveBuffer.Count<6)return false;
                    int tcpLength=(_receiveBuffer[4]<<8)|_receiveBuffer[5];
                    // A length of 2 to 254 takes 6+length bytes; for example, 6 takes 12. Any
                    // other length drops one byte and searches again.
                    if(tcpLength>=2&&tcpLength<=254){int total=6+tcpLength;if(_receiveBuffer.Count<total)return false;frame=_receiveBuffer.GetRange(0,total).ToArray();_receiveBuffer.RemoveRange(0,total);kind=IncomingFrameKind.Tcp;return true;}
                    _receiveBuffer.RemoveAt(0);continue;
                }
                JsonFrameReadStatus jsonStatus=JsonUploadProtocol.TryTakeFrame(_receiveBuffer,out frame);
                if(jsonStatus==JsonFrameReadStatus.Incomplete)return false;
                if(jsonStatus==JsonFrameReadStatus.Complete){kind=IncomingFrameKind.Json;return true;}
                if(jsonStatus==JsonFrameReadStatus.Invalid){kind=IncomingFrameKind.InvalidJson;return true;}
                // Reached for any JSON status other than Incomplete, Complete or Invalid, so the
                // bytes are then treated as RTU.
                int rtuLength=ExpectedRtuLength(_receiveBuffer);
                if(rtuLength==0)return false;
                if(rtuLength<0){_receiveBuffer.RemoveAt(0);continue;}
                if(_receiveBuffer.Count<rtuLength)return false;
                frame=_receiveBuffer.GetRange(0,rtuLength).ToArray();
                // On a CRC failure, a frame that looks like a read from the configured unit is
                // dropped whole; otherwise only one byte is dropped so a later boundary can still
                // be found.
                if(!ModbusCrc.IsValid(frame)){if(frame[0]==_settings.UnitId&&frame[1]>=1&&frame[1]<=4)_receiveBuffer.RemoveRange(0,rtuLength);else _receiveBuffer.RemoveAt(0);kind=IncomingFrameKind.Invalid;return true;}
                _receiveBuffer.RemoveRange(0,rtuLength);kind=IncomingFrameKind.Rtu;return true;
            }
            return false;
        }
        /// <summary>
        /// Returns 0 when more bytes are needed and -1 for an unknown function. An exception reply
        /// is 5 bytes; a read of functions 1 to 4 is 5+count, so a count of 4 gives 9; a write of
        /// 5, 6, 15 or 16 is 8 bytes.
        /// </summary>
        private static int ExpectedRtuLength(List<byte> buffer){
            if(buffer.Count<2)return 0;byte function=buffer[1];
            if((function&0x80)!=0)return 5;
            if(function==1||function==2||function==3||function==4){if(buffer.Count<3)return 0;int data=buffer[2];return data<=250?5+data:-1;}
            if(function==5||function==6||function==15||function==16)return 8;
            return -1;
        }
        /// <summary>
        /// Leaves _pending set; the finally in ExchangeAsync clears it.
        /// </summary>
        private void FailPending(Exception error){PendingRequest pending;lock(_sync)pending=_pending;if(pending!=null)pending.Completion.TrySetException(error);}

        public DateTime GetLastDigitalUploadUtc(DigitalUploadKind kind){return _activity.GetLastUploadUtc(kind);}
        public Task WaitForTransmitWindowAsync(int minimumGapMs,CancellationToken cancellationToken){return _activity.WaitForQuietWindowAsync(minimumGapMs,cancellationToken);}

        /// <summary>
        /// The fields are swapped out under _sync, and cancelling, closing and failing happen
        /// outside the lock.
        /// </summary>
        public void Disconnect(){
            TcpClient client;CancellationTokenSource cts;PendingRequest pending;
            lock(_sync){client=_client;cts=_receiveCts;pending=_pending;_client=null;_stream=null;_receiveCts=null;_pending=null;_receiveBuffer.Clear();}
            if(cts!=null){try{cts.Cancel();}catch{}cts.Dispose();}
            if(client!=null){try{client.Close();}catch{}}
            if(pending!=null)pending.Completion.TrySetException(new ModbusException("网络连接已断开"));
        }
        /// <summary>
        /// Copies the handler to a local first, so an unsubscribe between the null check and the
        /// call cannot cause a null call. Handlers run on the calling thread, which may be the
        /// receive loop.
        /// </summary>
        private void Raise(TrafficDirection direction,byte[] frame,string message,byte unit,byte function,int elapsed,bool unsolicited,bool success,string protocol){var handler=Traffic;if(handler!=null)handler(this,new TrafficEventArgs{Timestamp=DateTime.Now,Direction=direction,Frame=frame,Message=message,Protocol=protocol,UnitId=unit,FunctionCode=function,ElapsedMilliseconds=elapsed,IsUnsolicited=unsolicited,Success=success});}
        private void ThrowIfDisposed(){if(_disposed)throw new ObjectDisposedException("ModbusTcpTransport");}
        /// <summary>
        /// Repeated calls do nothing; _disposed is set only after Disconnect and the gate's
        /// disposal have run.
        /// </summary>
        public void Dispose(){if(_disposed)return;Disconnect();_gate.Dispose();_disposed=true;}
    }
}
