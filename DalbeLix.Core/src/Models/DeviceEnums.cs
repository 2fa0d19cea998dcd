/*
 * Groups device setting choices as enums with explicit numeric values: metering, relay and RS-485
 * modes, serial-number source, analog channel and sensor types, and automation actions and
 * triggers.
 */
namespace DalbeLix.Core.Models
{
    public enum PowerMeterMode
    {
        None = 0x0000,
        ThreePhase = 0x0001,
        SinglePhase = 0x0002
    }

    public enum RelayWorkMode
    {
        Normal = 0,
        LocalMomentary = 1,
        LocalSelfLock = 2,
        LocalInterlock = 3
    }

    public enum Rs485WorkMode
    {
        Slave = 0,
        Transparent = 1
    }

    public enum SnIdentificationSource
    {
        Registers2110 = 0,
        Registers2800 = 1
    }

    public enum AiChannelType
    {
        Current4To20mA = 0,
        Voltage0To5V = 1,
        Voltage0To10V = 2,
        Voltage0To30V = 3,
        Voltage0To100V = 4
    }

    public enum TemperatureSensorFamily
    {
        None = 0,
        Pt100OrPt1000 = 1,
        Ntc = 2,
        Thermocouple = 3
    }

    /// <summary>
    /// The numbering differs from AiChannelType. Here 0 is 0 to 10 V and 2 is 4 to 20 mA, while in
    /// AiChannelType 0 is 4 to 20 mA.
    /// </summary>
    public enum AoChannelType
    {
        Voltage0To10V = 0,
        Voltage0To5V = 1,
        Current4To20mA = 2
    }

    public enum AutomationAction
    {
        Disabled = 0,
        Open = 1,
        Close = 2,
        Toggle = 3
    }

    public enum AutomationTriggerMode
    {
        Disabled = 0,
        Point = 1,
        Weekly = 2,
        Cycle = 3,
        Sunrise = 4,
        Sunset = 5,
        TimeRange = 6
    }
}
