/*
 * Numbers request priorities from polling 0 up to control 2 and names the directions of traffic
 * records.
 */
namespace DalbeLix.Core.Models
{
    public enum RequestPriority
    {
        Polling = 0,
        Parameter = 1,
        Control = 2
    }

    public enum TrafficDirection
    {
        Information,
        Transmit,
        Receive,
        Unsolicited,
        Error
    }
}
