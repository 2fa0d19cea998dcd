/*
 * Declares asynchronous, cancellable Modbus client operations against a unit. It covers reads of
 * coils, discrete inputs, holding and input registers by start address and count, plus single
 * coil, single register and multiple register writes. These match standard function codes 1 to 6
 * and 16.
 */
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;

namespace DalbeLix.Core.Services
{
    public interface IModbusMaster
    {
        Task<bool[]> ReadCoilsAsync(byte unit, ushort address, ushort count, CancellationToken token);
        Task<bool[]> ReadDiscreteInputsAsync(byte unit, ushort address, ushort count, CancellationToken token);
        Task<ushort[]> ReadHoldingRegistersAsync(byte unit, ushort address, ushort count, CancellationToken token);
        Task<ushort[]> ReadInputRegistersAsync(byte unit, ushort address, ushort count, CancellationToken token);
        Task WriteSingleCoilAsync(byte unit, ushort address, bool value, CancellationToken token);
        Task WriteSingleRegisterAsync(byte unit, ushort address, ushort value, CancellationToken token);
        Task WriteMultipleRegistersAsync(byte unit, ushort address, ushort[] values, CancellationToken token);
    }
}
