/*
 * Decodes a device's identification serial number into a DeviceCapabilities holding channel
 * counts, model and interface. ParseLegacyRegisters handles the ten-register form: a padded ASCII
 * serial plus four explicit channel counts in its last two registers. ParseRegisters turns seven
 * registers into a 14-character string and hands it to Parse. Parse reads fixed positions of that
 * string, and the model character decides how the two quantity characters map onto DO, DI, AI, AO,
 * temperature or power-circuit counts. Unsupported models, bad characters and DO or DI counts
 * above 64 throw.
 */
using System;
using System.Text;
using DalbeLix.Core.Models;

namespace DalbeLix.Core.Protocol
{
    public static class SnParser
    {
        public static DeviceCapabilities ParseLegacyRegisters(ushort[] registers)
        {
            if(registers==null || registers.Length!=10)
                throw new FormatException("2110格式SN寄存器长度必须为10");
            // Registers 0–7 unpack into 16 bytes, high byte first, so 0x4142 becomes 'A','B'.
            var bytes=new byte[16];
            for(int index=0;index<8;index++)
            {
                bytes[index*2]=(byte)(registers[index]>>8);
                bytes[index*2+1]=(byte)(registers[index]&0xFF);
            }
            // Trailing 0x00, 0x20 or 0xFF bytes are trimmed; an all-padding serial throws.
            int length=bytes.Length;while(length>0 && IsLegacyPadding(bytes[length-1]))length--;
            if(length==0)throw new FormatException("2110格式SN为空");
            // Padding left in the trimmed text, including a leading or inner space, throws, as
            // does any byte outside printable ASCII 0x20–0x7E.
            for(int index=0;index<length;index++)
            {
                if(IsLegacyPadding(bytes[index]))throw new FormatException("2110格式SN中间包含填充字节");
                if(bytes[index]<0x20||bytes[index]>0x7E)throw new FormatException("2110格式SN包含非ASCII字符");
            }
            // Register 8 holds DO in its high byte and DI in its low byte, register 9 AI then AO;
            // 0x1008 means 16 DO and 8 DI. Only DO and DI are capped at 64.
            int doCount=registers[8]>>8,diCount=registers[8]&0xFF,aiCount=registers[9]>>8,aoCount=registers[9]&0xFF;
            if(doCount>64||diCount>64)throw new NotSupportedException("设备已通过2110格式识别，但DO或DI通道数超过64路");
            return new DeviceCapabilities
            {
                SerialNumber=Encoding.ASCII.GetString(bytes,0,length),
                IdentificationSource=SnIdentificationSource.Registers2110,
                ModelName="寄存器SN设备",
                InterfaceName="未在2110格式中定义",
                DoCount=doCount,
                DiCount=diCount,
                AiCount=aiCount,
                AoCount=aoCount
            };
        }
        /// <summary>
        /// The seven registers must give 14 printable ASCII bytes, high byte first. Nothing is
        /// trimmed, so a 0x00 or 0xFF byte throws and a space stays in the string.
        /// </summary>
        public static DeviceCapabilities ParseRegisters(ushort[] registers)
        {
            if(registers==null || registers.Length!=7)throw new FormatException("SN寄存器长度必须为7");
            var bytes=new byte[14];
            for(int index=0;index<registers.Length;index++)
            {
                bytes[index*2]=(byte)(registers[index]>>8);
                bytes[index*2+1]=(byte)(registers[index]&0xFF);
            }
            for(int index=0;index<bytes.Length;index++)
            {
                if(bytes[index]<0x20 || bytes[index]>0x7E)throw new FormatException("SN包含非ASCII字符");
            }
            return Parse(Encoding.ASCII.GetString(bytes));
        }

        public static DeviceCapabilities Parse(string sn)
        {
            if(String.IsNullOrEmpty(sn) || sn.Length != 14)
                throw new FormatException("SN长度必须为14个字符");

            // Layout: 0 position, 1 model code, 2–3 quantity characters, 4 interface, 5 year, 6
            // week, 7–9 sequence; characters 10–13 are kept only in SerialNumber. The source is
            // Registers2800 even when a string is parsed directly.
            var result=new DeviceCapabilities
            {
                SerialNumber=sn,
                IdentificationSource=SnIdentificationSource.Registers2800,
                Position=sn[0],
                ModelCode=sn[1],
                InterfaceCode=sn[4],
                ProductionYearCode=sn[5].ToString(),
                ProductionWeekCode=sn[6].ToString(),
                Sequence=sn.Substring(7,3),
                InterfaceName=InterfaceName(sn[4])
            };

            // Temperature series read characters 2–3 as decimal digits, so Quantity is not used
            // for them ('7' and '9' are valid there).
            bool decimalCount=result.ModelCode=='P' || result.ModelCode=='N' || result.ModelCode=='T';
            // Both quantity characters are decoded up front, so a bad character at position 3
            // throws from Quantity even for models that ignore it or require '0'.
            int q1=decimalCount?0:Quantity(sn[2]);
            int q2=decimalCount?0:Quantity(sn[3]);

            // Case matters: digits and lower-case 'a'–'f' are separate models from upper-case 'A',
            // 'B', 'C', 'E', 'F', 'N', 'P', 'Q' and 'T'.
            switch(result.ModelCode)
            {
                case '0':
                    result.ModelName="通用DO/DI设备";
                    result.DoCount=q1;
                    result.DiCount=q2;
                    break;
                case '1':
                    result.ModelName="通用AI设备";
                    result.AiCount=q1;
                    // Only the first quantity is used; position 3 must be '0' or EnsureZero
                    // throws.
                    EnsureZero(sn[3]);
                    break;
                case '2':
                    result.ModelName="通用AO设备";
                    result.AoCount=q1;
                    EnsureZero(sn[3]);
                    break;
                case '3':
                    result.ModelName="通用AI/AO设备";
                    result.AiCount=q1;
                    result.AoCount=q2;
                    break;
                // One quantity fills two counts: quantities '8','4' give 8 DO, 4 DI and 4 AI.
                // Model '5' instead shares q1 between DO and DI and q2 between AI and AO.
                case '4':
                    result.ModelName="DO/DI/AI设备";
                    result.DoCount=q1;
                    result.DiCount=q2;
                    result.AiCount=q2;
                    break;
                case '5':
                    result.ModelName="DO/DI/AI/AO设备";
                    result.DoCount=q1;
                    result.DiCount=q1;
                    result.AiCount=q2;
                    result.AoCount=q2;
                    break;
                case 'a':
                    result.ModelName="DO/DI/AI设备";
                    result.DoCount=q1;
                    result.DiCount=q2;
                    result.AiCount=q2;
                    break;
                // Unlike '5', q1 gives DO and AI, and q2 gives DI and AO.
                case 'b':
                    result.ModelName="DO/DI/AI/AO设备";
                    result.DoCount=q1;
                    result.AiCount=q1;
                    result.DiCount=q2;
                    result.AoCount=q2;
                    break;
                case 'c':
                    result.ModelName="TC/DO/DI设备";
                    result.TemperatureCount=q1;
                    result.DoCount=q2;
                    result.DiCount=q2;
                    break;
                case 'd':
                    result.ModelName="PT/DO/DI设备";
                    result.TemperatureCount=q1;
                    result.DoCount=q2;
                    result.DiCount=q2;
                    break;
                case 'e':
                    result.ModelName="PT/DO/AO设备";
                    result.TemperatureCount=q1;
                    result.DoCount=q2;
                    result.AoCount=q2;
                    break;
                case 'f':
                    result.ModelName="TC/DO/AO设备";
                    result.TemperatureCount=q1;
                    result.DoCount=q2;
                    result.AoCount=q2;
                    break;
                case 'P':
                    result.ModelName="PT系列";
                    // Positions 2–3 read as a decimal number, so "12" gives 12 channels, from 00
                    // to 99.
                    result.TemperatureCount=DecimalQuantity(sn[2],sn[3]);
                    break;
                case 'N':
                    result.ModelName="NTC系列";
                    result.TemperatureCount=DecimalQuantity(sn[2],sn[3]);
                    break;
                case 'T':
                    result.ModelName="热电偶系列";
                    result.TemperatureCount=DecimalQuantity(sn[2],sn[3]);
                    break;
                case 'A':
                    result.ModelName="24位模拟量";
                    result.AiCount=q1;
                    break;
                case 'C':
                    result.ModelName="磁保持继电器";
                    result.DoCount=q1;
                    result.DiCount=q2;
                    break;
                case 'B':
                    result.ModelName="PT/DO设备";
                    result.TemperatureCount=q1;
                    result.DoCount=q2;
                    break;
                case 'E':
                    result.ModelName="PT/AI设备";
                    result.TemperatureCount=q1;
                    result.AiCount=q2;
                    break;
                case 'F':
                    result.ModelName="TC/AI设备";
                    result.TemperatureCount=q1;
                    result.AiCount=q2;
                    break;
                case 'Q':
                    result.ModelName="电参数采集设备";
                    // Position 2 picks wiring and position 3 the count. Three-phase ('0') accepts
                    // 1 or 2 as circuit counts, and 3 or 6 divided by 3, giving 1 or 2 circuits.
                    // Single-phase ('1') takes 3 or 6 as the circuit count. Example: "Q06" gives
                    // three-phase with 2 circuits.
                    if(sn[2]=='0' && (q2==1||q2==2||q2==3||q2==6))
                    {
                        result.PowerMeterMode=PowerMeterMode.ThreePhase;
                        result.PowerCircuitCount=q2<=2?q2:q2/3;
                    }
                    else if(sn[2]=='1' && (q2==3||q2==6))
                    {
                        result.PowerMeterMode=PowerMeterMode.SinglePhase;
                        result.PowerCircuitCount=q2;
                    }
                    else
                    {
                        throw new NotSupportedException("当前Q系列电参数设备组合暂不支持");
                    }
                    break;
                // Any other code, including digits '6'–'9', throws NotSupportedException.
                default:
                    throw new NotSupportedException("SN设备型号暂不支持：" + result.ModelCode);
            }

            // Checked after decoding, so 'L' (64) passes while 'M' (96) or higher throws for DO or
            // DI; other counts have no cap.
            if(result.DoCount>64 || result.DiCount>64)
                throw new NotSupportedException("SN声明的DO或DI通道数超过64");

            // Models not listed here keep TemperatureFamily at its default.
            if(result.ModelCode=='P' ||
               result.ModelCode=='B' ||
               result.ModelCode=='E' ||
               result.ModelCode=='d' ||
               result.ModelCode=='e')
            {
                result.TemperatureFamily=TemperatureSensorFamily.Pt100OrPt1000;
            }
            else if(result.ModelCode=='N')
            {
                result.TemperatureFamily=TemperatureSensorFamily.Ntc;
            }
            else if(result.ModelCode=='T' ||
                    result.ModelCode=='F' ||
                    result.ModelCode=='c' ||
                    result.ModelCode=='f')
            {
                result.TemperatureFamily=TemperatureSensorFamily.Thermocouple;
            }

            return result;
        }

        /// <summary>
        /// '0'–'6' and '8' are literal and '7' and '9' invalid; letters 'A'–'Q' (no 'O') step up to
        /// 512, so 'D' = 16 and 'L' = 64. Lower-case letters and anything else throw
        /// FormatException.
        /// </summary>
        public static int Quantity(char value)
        {
            if(value>='0' && value<='6')
                return value-'0';

            if(value=='8')
                return 8;

            switch(value)
            {
                case 'A': return 10;
                case 'B': return 12;
                case 'C': return 14;
                case 'D': return 16;
                case 'E': return 20;
                case 'F': return 24;
                case 'G': return 28;
                case 'H': return 32;
                case 'I': return 36;
                case 'J': return 40;
                case 'K': return 48;
                case 'L': return 64;
                case 'M': return 96;
                case 'N': return 128;
                case 'P': return 256;
                case 'Q': return 512;
            }

            throw new FormatException("未知的通道数量字符：" + value);
        }

        /// <summary>
        /// Combines tens and ones, so '0','8' gives 8; a non-digit in either throws.
        /// </summary>
        private static int DecimalQuantity(char tens,char ones)
        {
            if(!Char.IsDigit(tens) || !Char.IsDigit(ones))
                throw new FormatException("温度通道数量必须为两位数字");
            return (tens-'0')*10+(ones-'0');
        }

        private static void EnsureZero(char value)
        {
            if(value!='0')
                throw new FormatException("该型号的数量2必须为0");
        }
        private static bool IsLegacyPadding(byte value)
            => value == 0 || value == 0x20 || value == 0xFF;
        /// <summary>
        /// Codes '0'–'3' map to fixed names; any other code yields a label containing the code
        /// rather than throwing, so an unknown interface does not reject the serial.
        /// </summary>
        private static string InterfaceName(char code)
        {
            switch(code)
            {
                case '0': return "串口";
                case '1': return "网口";
                case '2': return "Wi-Fi";
                case '3': return "4G";
            }
            return "未知接口(" + code + ")";
        }
    }
}
