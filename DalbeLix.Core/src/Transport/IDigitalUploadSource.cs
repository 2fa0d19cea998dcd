/*
 * Exposes the times of the last valid traffic and digital uploads, an estimated upload interval,
 * and an event carrying upload snapshots. It also offers an awaitable transmit window with a
 * minimum gap in milliseconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Core.Models;

namespace DalbeLix.Core.Transport
{
    public interface IDigitalUploadSource
    {
        DateTime LastValidTrafficUtc { get; }
        DateTime LastDigitalUploadUtc { get; }
        int EstimatedDigitalUploadIntervalMs { get; }
        event EventHandler<DigitalUploadSnapshot> DigitalUploadReceived;
        DateTime GetLastDigitalUploadUtc(DigitalUploadKind kind);
        Task WaitForTransmitWindowAsync(int minimumGapMs, CancellationToken cancellationToken);
    }
}
