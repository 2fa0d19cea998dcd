/*
 * Holds the data types passed between the device protocols and the rest of the program: decoded
 * digital uploads, analog and temperature samples, traffic records, connection settings and
 * identified device capabilities. JsonUploadProtocol.TryParseDigital fills DigitalUploadSnapshot,
 * and SnParser fills DeviceCapabilities from serial-number registers. Get builds the AI and AO
 * channel-type definitions afresh on every call, and they compare equal by Type alone, so callers
 * may hold any instance. Raw register values become units by multiplying them by Scale. The
 * settings classes set their defaults in their constructors, so a new instance is usable without
 * further setup.
 */
using System;
using System.IO.Ports;

namespace DalbeLix.Core.Models
{
    /// <summary>
    /// Arrays and Protocol start empty rather than null, so consumers can read them without null
    /// checks.
    /// </summary>
    public sealed class DigitalUploadSnapshot : EventArgs
    {
        public DateTime Timestamp {get;set;}
        public DigitalUploadKind Kind {get;set;}
        public byte UnitId {get;set;}
        /// <summary>
        /// TryParseDigital puts one entry here for each character of the JSON data string, index 0
        /// first, with getdi bits already inverted. Its length therefore follows the device's
        /// string, not a channel count.
        /// </summary>
        public bool[] Values {get;set;}
        /// <summary>
        /// TryParseDigital stores a clone of the frame here, so later reuse of the caller's array
        /// does not change it.
        /// </summary>
        public byte[] RawFrame {get;set;}
        public string Protocol {get;set;}

        public DigitalUploadSnapshot()
        {
            Values=new bool[0];
            RawFrame=new byte[0];
            Protocol="";
        }
    }

    /// <summary>
    /// An engineering value is raw × Scale: for 4–20mA, raw 12000 × 0.001 gives 12 mA. For 0–100V,
    /// the 0.01 scale maps raw 10000 to 100 V.
    /// </summary>
    public sealed class AiChannelTypeDefinition
    {
        public AiChannelType Type {get;private set;}
        public string Text {get;private set;}
        public double Scale {get;private set;}
        public string Unit {get;private set;}
        /// <summary>
        /// In every Get entry, the Range limits equal the Raw limits times Scale, for example 4000
        /// × .001 = 4 mA and 10000 × .01 = 100 V.
        /// </summary>
        public int RawMinimum {get;private set;}
        public int RawMaximum {get;private set;}
        public double RangeMinimum {get;private set;}
        public double RangeMaximum {get;private set;}

        public AiChannelTypeDefinition(
            AiChannelType type,
            string text,
            double scale,
            string unit,
            int rawMinimum,
            int rawMaximum,
            double rangeMinimum,
            double rangeMaximum)
        {
            Type=type;
            Text=text;
            Scale=scale;
            Unit=unit;
            RawMinimum=rawMinimum;
            RawMaximum=rawMaximum;
            RangeMinimum=rangeMinimum;
            RangeMaximum=rangeMaximum;
        }

        /// <summary>
        /// Returning Text lets anything that formats the instance through ToString, such as a list
        /// control, show a label like 0–10V.
        /// </summary>
        public override string ToString()=>Text;
        /// <summary>
        /// Equality and hash use only Type, so the separate instances returned by each Get call
        /// compare equal, for example when restoring a list selection.
        /// </summary>
        public override bool Equals(object obj)
            =>obj is AiChannelTypeDefinition other &&
              other.Type==Type;
        /// <summary>
        /// The hash is the enum value, so it agrees with Equals, which also looks only at Type.
        /// </summary>
        public override int GetHashCode()=>(int)Type;

        /// <summary>
        /// Each call builds a new instance. Types not listed throw ArgumentOutOfRangeException.
        /// </summary>
        public static AiChannelTypeDefinition Get(AiChannelType type)
        {
            switch(type)
            {
                case AiChannelType.Current4To20mA:
                    return new AiChannelTypeDefinition(
                        type,"4–20mA",.001,"mA",4000,20000,4,20);
                case AiChannelType.Voltage0To5V:
                    return new AiChannelTypeDefinition(
                        type,"0–5V",.001,"V",0,5000,0,5);
                case AiChannelType.Voltage0To10V:
                    return new AiChannelTypeDefinition(
                        type,"0–10V",.001,"V",0,10000,0,10);
                case AiChannelType.Voltage0To30V:
                    return new AiChannelTypeDefinition(
                        type,"0–30V",.001,"V",0,30000,0,30);
                // This type shares the raw span 0–10000 with 0–10V, so only Scale tells them
                // apart: raw 5000 reads 50 V here but 5 V under 0–10V.
                case AiChannelType.Voltage0To100V:
                    return new AiChannelTypeDefinition(
                        type,"0–100V",.01,"V",0,10000,0,100);
            }
            // This line is reached for any value without a case, including enum values cast from
            // integers that have no named member.
            throw new ArgumentOutOfRangeException("type");
        }

        /// <summary>
        /// This order is the display order; it is not enum order.
        /// </summary>
        public static AiChannelTypeDefinition[] All()=>new[]
        {
            Get(AiChannelType.Current4To20mA),
            Get(AiChannelType.Voltage0To5V),
            Get(AiChannelType.Voltage0To10V),
            Get(AiChannelType.Voltage0To30V),
            Get(AiChannelType.Voltage0To100V)
        };
    }

    /// <summary>
    /// Raw limits are short because the largest, 20000, fits in a signed 16-bit register. Values
    /// use the same raw × Scale rule, so raw 20000 gives 20 mA.
    /// </summary>
    public sealed class AoChannelTypeDefinition
    {
        public AoChannelType Type {get;private set;}
        public string Text {get;private set;}
        /// <summary>
        /// For 0–5V the limits are 0 and 5000, which at a scale of .001 give 0 to 5 V.
        /// </summary>
        public short RawMinimum {get;private set;}
        public short RawMaximum {get;private set;}
        public double Scale {get;private set;}
        public string Unit {get;private set;}

        public AoChannelTypeDefinition(
            AoChannelType type,
            string text,
            short rawMinimum,
            short rawMaximum,
            double scale,
            string unit)
        {
            Type=type;
            Text=text;
            RawMinimum=rawMinimum;
            RawMaximum=rawMaximum;
            Scale=scale;
            Unit=unit;
        }

        public override string ToString()=>Text;
        /// <summary>
        /// As with the AI definition, equality looks only at Type, so two instances from separate
        /// Get calls compare equal.
        /// </summary>
        public override bool Equals(object obj)
            =>obj is AoChannelTypeDefinition other &&
              other.Type==Type;
        public override int GetHashCode()=>(int)Type;

        /// <summary>
        /// Each call builds a new instance. Types not listed throw ArgumentOutOfRangeException.
        /// </summary>
        public static AoChannelTypeDefinition Get(AoChannelType type)
        {
            switch(type)
            {
                case AoChannelType.Voltage0To10V:
                    return new AoChannelTypeDefinition(
                        type,"0–10V",0,10000,.001,"V");
                case AoChannelType.Voltage0To5V:
                    return new AoChannelTypeDefinition(
                        type,"0–5V",0,5000,.001,"V");
                // The raw minimum here is 4000, not zero, because at .001 it is the 4 mA floor of
                // the range.
                case AoChannelType.Current4To20mA:
                    return new AoChannelTypeDefinition(
                        type,"4–20mA",4000,20000,.001,"mA");
            }
            throw new ArgumentOutOfRangeException("type");
        }

        /// <summary>
        /// Each call builds a new array of new instances, so changing the returned array has no
        /// effect on later calls.
        /// </summary>
        public static AoChannelTypeDefinition[] All()=>new[]
        {
            Get(AoChannelType.Voltage0To10V),
            Get(AoChannelType.Voltage0To5V),
            Get(AoChannelType.Current4To20mA)
        };
    }

    /// <summary>
    /// Holds one reading as parallel raw, electrical and engineering arrays. Nothing here keeps the
    /// three arrays the same length, so readers should not assume they match.
    /// </summary>
    public sealed class AiSample
    {
        public long Sequence {get;set;}
        public long MonotonicTimestamp {get;set;}
        public DateTime Timestamp {get;set;}
        public short[] RawValues {get;set;}
        public double[] ElectricalValues {get;set;}
        public double[] EngineeringValues {get;set;}
        public bool IsValid {get;set;}
        public string Status {get;set;}

        /// <summary>
        /// Arrays and Status start empty rather than null, and IsValid stays false until it is set,
        /// so a new sample can be read safely before it is filled.
        /// </summary>
        public AiSample()
        {
            RawValues=new short[0];
            ElectricalValues=new double[0];
            EngineeringValues=new double[0];
            Status="";
        }
    }

    public sealed class TemperatureSample
    {
        public long Sequence {get;set;}
        public long MonotonicTimestamp {get;set;}
        public DateTime Timestamp {get;set;}
        public float[] RawValues {get;set;}
        public double[] Values {get;set;}
        public bool IsValid {get;set;}
        public string Status {get;set;}

        /// <summary>
        /// RawValues holds float readings and Values holds doubles. Both start empty, and IsValid
        /// starts false.
        /// </summary>
        public TemperatureSample()
        {
            RawValues=new float[0];
            Values=new double[0];
            Status="";
        }
    }

    /// <summary>
    /// There is no constructor, so Frame, Message and Protocol are null until they are set, unlike
    /// in the snapshot and sample classes.
    /// </summary>
    public sealed class TrafficEventArgs : EventArgs
    {
        public DateTime Timestamp {get;set;}
        public TrafficDirection Direction {get;set;}
        public byte[] Frame {get;set;}
        public string Message {get;set;}
        public string Protocol {get;set;}
        public byte UnitId {get;set;}
        public byte FunctionCode {get;set;}
        public int ElapsedMilliseconds {get;set;}
        public bool IsUnsolicited {get;set;}
        public bool Success {get;set;}
    }

    public sealed class SerialConnectionSettings
    {
        public string PortName {get;set;}
        public int BaudRate {get;set;}
        public Parity Parity {get;set;}
        public int DataBits {get;set;}
        public StopBits StopBits {get;set;}
        public byte DeviceAddress {get;set;}
        public int TimeoutMs {get;set;}
        public bool RetryIdentificationOnce {get;set;}
        public int MinimumRequestGapMs {get;set;}

        /// <summary>
        /// The defaults are 9600 baud, 8 data bits, no parity, one stop bit, device address 1 and a
        /// 3000 ms timeout.
        /// </summary>
        public SerialConnectionSettings()
        {
            PortName="COM1";
            BaudRate=9600;
            Parity=Parity.None;
            DataBits=8;
            StopBits=StopBits.One;
            DeviceAddress=1;
            TimeoutMs=3000;
            RetryIdentificationOnce=true;
            MinimumRequestGapMs=20;
        }
    }

    public sealed class NetworkConnectionSettings
    {
        public string Host {get;set;}
        public int Port {get;set;}
        public byte UnitId {get;set;}
        public int TimeoutMs {get;set;}
        public bool RetryIdentificationOnce {get;set;}
        public bool AutoReconnect {get;set;}
        public int MinimumRequestGapMs {get;set;}

        /// <summary>
        /// Uses the same 3000 ms timeout, identification retry and 20 ms gap as the serial
        /// defaults. AutoReconnect is not set, so it starts false.
        /// </summary>
        public NetworkConnectionSettings()
        {
            Host="192.168.1.254";
            Port=4196;
            UnitId=1;
            TimeoutMs=3000;
            RetryIdentificationOnce=true;
            MinimumRequestGapMs=20;
        }
    }

    /// <summary>
    /// SnParser.Parse fills most of these from a 14-character serial. ParseLegacyRegisters sets
    /// only the serial, source, names and the DO, DI, AI and AO counts, so the char fields stay
    /// '\0' and the code strings stay null.
    /// </summary>
    public sealed class DeviceCapabilities
    {
        public string SerialNumber {get;set;}
        public SnIdentificationSource IdentificationSource {get;set;}
        public char Position {get;set;}
        public char ModelCode {get;set;}
        /// <summary>
        /// Parse takes Position, ModelCode and InterfaceCode from characters 0, 1 and 4 of the
        /// serial.
        /// </summary>
        public char InterfaceCode {get;set;}
        public int DoCount {get;set;}
        public int DiCount {get;set;}
        public int AiCount {get;set;}
        public int AoCount {get;set;}
        public int TemperatureCount {get;set;}
        /// <summary>
        /// Parse sets this only for temperature-capable model codes; every other model keeps the
        /// enum default.
        /// </summary>
        public TemperatureSensorFamily TemperatureFamily {get;set;}
        public PowerMeterMode PowerMeterMode {get;set;}
        /// <summary>
        /// For model 'Q' in three-phase mode, a code of 3 or 6 becomes 1 or 2 circuits. In
        /// single-phase mode, 3 or 6 is kept as given.
        /// </summary>
        public int PowerCircuitCount {get;set;}
        /// <summary>
        /// Both a mode and a positive circuit count are needed; either alone does not count as
        /// monitoring.
        /// </summary>
        public bool HasPowerMonitoring
            => PowerMeterMode != PowerMeterMode.None &&
               PowerCircuitCount > 0;
        public string ProductionYearCode {get;set;}
        public string ProductionWeekCode {get;set;}
        /// <summary>
        /// The year and week codes are single characters, and Sequence is characters 7–9. All three
        /// are kept as text and never converted to numbers.
        /// </summary>
        public string Sequence {get;set;}
        public string ModelName {get;set;}
        public string InterfaceName {get;set;}
    }
}
