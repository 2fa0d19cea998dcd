/*
 * Plain settings and result objects for device serial ports, device parameters and power readings,
 * plus two helpers that hold logic. PortConfigurationCodec packs a baud rate, parity and stop bits
 * into one 16-bit register value and unpacks it again. RuleWriteSnapshot keeps its own copy of
 * captured register rows and reports which rows differ from it; Capture must run before Changed or
 * Confirm.
 */
using System;
using System.Linq;
using System.IO.Ports;

namespace DalbeLix.Core.Models
{
    public sealed class PortConfiguration
    {
        public int BaudRate {get;set;}
        public Parity Parity {get;set;}
        public StopBits StopBits {get;set;}
        /// <summary>
        /// Data bits are fixed at 8 and cannot be set; the codec below neither writes nor reads
        /// them.
        /// </summary>
        public int DataBits {get {return 8;}}
    }

    public sealed class DeviceCommunicationConfiguration
    {
        public ushort OffsetAddress {get;set;}
        public ushort DeviceAddress {get;set;}
        public PortConfiguration Port1 {get;set;}
        public PortConfiguration Port2 {get;set;}
        public PortConfiguration Port3 {get;set;}

        /// <summary>
        /// Each port is created here, so a new instance starts with no null ports, though the
        /// setters still accept null.
        /// </summary>
        public DeviceCommunicationConfiguration()
        {
            Port1=new PortConfiguration();
            Port2=new PortConfiguration();
            Port3=new PortConfiguration();
        }
    }

    public sealed class DeviceParameterConfiguration
    {
        public ushort OffsetAddress {get;set;}
        public ushort DeviceAddress {get;set;}
        public PortConfiguration Port1 {get;set;}
        public PortConfiguration Port2 {get;set;}
        public PortConfiguration Port3 {get;set;}
        public ushort AiRefreshCount {get;set;}
        public ushort AiFilterCount {get;set;}
        public ushort SensorRefreshCount {get;set;}
        public ushort SensorFilterCount {get;set;}
        public ushort AiZeroThreshold {get;set;}
        public bool UploadDo {get;set;}
        public bool UploadDi {get;set;}
        public bool UploadAi {get;set;}
        public bool UploadTemperature {get;set;}
        public ActiveUploadFormat UploadFormat {get;set;}
        public ushort UploadIntervalTenths {get;set;}
        public bool RelayPowerLossMemory {get;set;}
        public RelayWorkMode RelayMode {get;set;}
        public ushort RelayWorkTimeTenths {get;set;}
        public ushort DiFilterCount {get;set;}
        public bool AoPowerLossMemory {get;set;}
        public Rs485WorkMode Rs485Mode {get;set;}

        public DeviceParameterConfiguration()
        {
            Port1=new PortConfiguration();
            Port2=new PortConfiguration();
            Port3=new PortConfiguration();
        }
    }

    public sealed class MomentaryConfiguration
    {
        public ushort Mode {get;set;}
        public ushort TimeTenths {get;set;}
    }

    public sealed class DoChannelBatchResult
    {
        public bool BatchSucceeded {get;set;}
        public int[] SucceededChannelIndexes {get;set;}
        public int[] FailedChannelIndexes {get;set;}
        public string ErrorMessage {get;set;}

        /// <summary>
        /// A new result has BatchSucceeded false and non-null empty arrays and message.
        /// </summary>
        public DoChannelBatchResult()
        {
            SucceededChannelIndexes=new int[0];
            FailedChannelIndexes=new int[0];
            ErrorMessage="";
        }
    }

    public static class PortConfigurationCodec
    {
        /// <summary>
        /// A rate's position in this table is the code stored in the low byte. 9600 sits at index 0
        /// and again at 4: Encode's first-match search yields 0 for it, while Decode maps either
        /// index to 9600.
        /// </summary>
        private static readonly int[] BaudRates=new[]
        {
            9600,1200,2400,4800,9600,19200,38400,57600,115200
        };

        /// <summary>
        /// Layout is baud index in bits 0–7, parity in bits 8–9 (None 0, Even 1, Odd 2) and stop
        /// bits in bits 10–11 (One 0, Two 1, OnePointFive 2). Example: 19200, Even, Two gives 5 |
        /// 256 | 1024 = 1285 (0x0505). A rate not in the table, Mark or Space parity, or
        /// StopBits.None throws ArgumentOutOfRangeException.
        /// </summary>
        public static ushort Encode(PortConfiguration value)
        {
            if(value==null) throw new ArgumentNullException("value");

            int baudIndex=-1;
            for(int index=0;index<BaudRates.Length;index++)
            {
                if(BaudRates[index]==value.BaudRate){baudIndex=index;break;}
            }
            if(baudIndex<0)
                throw new ArgumentOutOfRangeException("value","不支持的波特率");

            int parity=value.Parity==Parity.None
                ? 0
                : value.Parity==Parity.Even
                    ? 1
                    : value.Parity==Parity.Odd ? 2 : -1;

            int stop=value.StopBits==StopBits.One
                ? 0
                : value.StopBits==StopBits.Two
                    ? 1
                    : value.StopBits==StopBits.OnePointFive
                        ? 2
                        : -1;

            if(parity<0 || stop<0)
                throw new ArgumentOutOfRangeException("value","不支持的校验或停止位");

            return (ushort)(baudIndex | (parity<<8) | (stop<<10));
        }

        /// <summary>
        /// Reverses Encode, so 0x0505 yields 19200, Even, Two. Bits 12–15 are masked off and
        /// ignored; a baud index of 9 or more, or a parity or stop field of 3, throws
        /// FormatException.
        /// </summary>
        public static PortConfiguration Decode(ushort raw)
        {
            int baudIndex=raw & 0xFF;
            int parity=(raw>>8) & 0x03;
            int stop=(raw>>10) & 0x03;

            if(baudIndex>=BaudRates.Length || parity>2 || stop>2)
                throw new FormatException("设备返回了未知的串口参数编码");

            return new PortConfiguration
            {
                BaudRate=BaudRates[baudIndex],
                Parity=parity==0?Parity.None:parity==1?Parity.Even:Parity.Odd,
                StopBits=stop==0?StopBits.One:stop==1?StopBits.Two:StopBits.OnePointFive
            };
        }
    }

    public sealed class PowerCircuitReading
    {
        public double[] Voltages {get;private set;}
        public double[] Currents {get;private set;}
        public double ActivePower {get;set;}
        public double ReactivePower {get;set;}
        public double ApparentPower {get;set;}
        public double PowerFactor {get;set;}
        public double Energy {get;set;}
        public double ReactiveEnergy {get;set;}
        public double ApparentEnergy {get;set;}
        public double Frequency {get;set;}

        /// <summary>
        /// Only 1 or 3 phases are accepted; Voltages and Currents get one slot per phase, and their
        /// private setters keep the arrays fixed while elements stay writable.
        /// </summary>
        public PowerCircuitReading(int phaseCount)
        {
            if(phaseCount!=1 && phaseCount!=3)
                throw new ArgumentOutOfRangeException("phaseCount");
            Voltages=new double[phaseCount];
            Currents=new double[phaseCount];
        }
    }

    public sealed class PowerSample
    {
        public DateTime Timestamp {get;set;}
        public PowerMeterMode Mode {get;set;}
        public PowerCircuitReading[] Circuits {get;set;}
        public double[] Frequencies {get;set;}
        public bool IsValid {get;set;}
        public string Status {get;set;}
    }
    /// <summary>
    /// Changed and Confirm both need a prior Capture; Confirm updates one stored row so a later
    /// Changed no longer lists it, and Clear drops the baseline.
    /// </summary>
    public sealed class RuleWriteSnapshot
    {
        private ushort[][] _rows;
        public bool IsKnown { get { return _rows != null; } }
        public void Clear() { _rows = null; }
        public void Capture(ushort[][] rows)
        {
            // Each row is cloned, so later edits to the caller's arrays leave the baseline
            // untouched.
            _rows = rows.Select(r => (ushort[])r.Clone()).ToArray();
        }
        public int[] Changed(ushort[][] rows)
        {
            // Throws if nothing was captured or the row count differs. A row of different length
            // counts as changed, since SequenceEqual compares lengths. Example: baseline
            // {[1,2],[3]} against {[1,2],[4]} returns [1].
            if (_rows == null || rows.Length != _rows.Length)
                throw new InvalidOperationException("RuleReadFirst");
            return Enumerable.Range(0, rows.Length).Where(i =>
                !_rows[i].SequenceEqual(rows[i])).ToArray();
        }
        public void Confirm(int index, ushort[] row)
        {
            // The index must lie within the captured row count.
            _rows[index] = (ushort[])row.Clone();
        }
    }
}
