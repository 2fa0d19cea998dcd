/*
 * Declares one asynchronous, cancellable read of a count of registers from a unit for acquisition.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalbeLix.Core.Services
{
    public interface IAcquisitionModbusMaster
    {
        Task<ushort[]> ReadAcquisitionRegistersAsync(byte unit, ushort address, ushort count, CancellationToken token);
    }
}
