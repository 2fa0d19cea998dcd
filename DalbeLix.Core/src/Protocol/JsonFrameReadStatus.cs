/*
 * Lists the outcomes of reading a JSON frame: not JSON, incomplete, complete or invalid.
 */
using DalbeLix.Core.Models;

namespace DalbeLix.Core.Protocol
{
    public enum JsonFrameReadStatus
    {
        NotJson,
        Incomplete,
        Complete,
        Invalid
    }
}
