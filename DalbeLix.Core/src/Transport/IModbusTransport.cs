/*
 * Abstracts a disposable link that connects, disconnects and raises Traffic events. It exchanges
 * one unit, function code and data request for a ModbusResponse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;

namespace DalbeLix.Core.Transport
{
    public interface IModbusTransport : IDisposable
    {
        bool IsConnected { get; }
        event EventHandler<TrafficEventArgs> Traffic;

        Task ConnectAsync(CancellationToken cancellationToken);
        Task<ModbusResponse> ExchangeAsync(byte unitId, byte functionCode, byte[] data, CancellationToken cancellationToken);
        void Disconnect();
    }
}
