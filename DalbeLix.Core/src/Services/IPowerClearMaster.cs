/*
 * Declares discovering a device's unit address and clearing the power coils of a given unit, both
 * asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalbeLix.Core.Services
{
    public interface IPowerClearMaster
    {
        Task<byte> DiscoverDeviceAddressAsync(CancellationToken token);

        Task ClearPowerCoilsAsync(byte unit, CancellationToken token);
    }
}
