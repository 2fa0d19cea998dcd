/*
 * Enumerates digital upload kinds and the byte codes of active upload formats.
 */
namespace DalbeLix.Core.Models
{
    public enum DigitalUploadKind
    {
        Do = 1,
        Di = 2
    }

    public enum ActiveUploadFormat
    {
        ModbusRtu = 0x00,
        ModbusTcp = 0x0F,
        Json = 0x8F
    }
}
