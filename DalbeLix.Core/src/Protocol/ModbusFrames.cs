/*
 * Builds Modbus RTU and TCP request frames, computes and checks the RTU CRC-16, and checks that a
 * response's function code matches its request. RTU frames end with the CRC, low byte first, while
 * TCP frames carry an MBAP header and no CRC.
 */
using System;

namespace DalbeLix.Core.Protocol {
    public sealed class ModbusResponse { public byte UnitId{get;set;} public byte FunctionCode{get;set;} public byte[] Data{get;set;} }
    public static class ModbusCrc {
        public static ushort Compute(byte[] data,int offset,int count){
            ushort crc=0xffff;
            for(int index=offset;index<offset+count;index++){
                crc ^= data[index];
                // This is the reflected CRC-16 with polynomial 0xA001, starting from 0xFFFF,
                // applied one bit at a time.
                for(int bit=0;bit<8;bit++) crc=(ushort)((crc&1)!=0?(crc>>1)^0xA001:crc>>1);
            }
            return crc;
        }
        /// <summary>
        /// The caller must leave two trailing bytes free, because they are overwritten with the CRC
        /// of everything before them.
        /// </summary>
        public static void Append(byte[] frame){ushort crc=Compute(frame,0,frame.Length-2);frame[frame.Length-2]=(byte)(crc&0xff);frame[frame.Length-1]=(byte)(crc>>8);}
        public static bool IsValid(byte[] frame){if(frame==null||frame.Length<4)return false;ushort crc=Compute(frame,0,frame.Length-2);return frame[frame.Length-2]==(byte)(crc&0xff)&&frame[frame.Length-1]==(byte)(crc>>8);}
    }
    public static class ModbusFrames {
        public static byte[] BuildRtuRequest(byte unitId,byte function,byte[] data){
            // The frame holds unit, function, data and two CRC slots, so it is data.Length+4
            // bytes; a null data array gives a 4-byte frame.
            data=data??new byte[0];var frame=new byte[data.Length+4];frame[0]=unitId;frame[1]=function;Buffer.BlockCopy(data,0,frame,2,data.Length);ModbusCrc.Append(frame);return frame;
        }
        public static byte[] BuildTcpRequest(ushort transaction,byte unitId,byte function,byte[] data){
            // The MBAP length counts the unit and function bytes plus the data; for example, 4
            // data bytes give a length of 6 and a 12-byte frame.
            data=data??new byte[0];ushort length=(ushort)(data.Length+2);var frame=new byte[data.Length+8];
            frame[0]=(byte)(transaction>>8);frame[1]=(byte)transaction;frame[2]=0;frame[3]=0;frame[4]=(byte)(length>>8);frame[5]=(byte)length;frame[6]=unitId;frame[7]=function;Buffer.BlockCopy(data,0,frame,8,data.Length);return frame;
        }
        public static byte[] AddressAndCount(ushort address,ushort count){return new[]{(byte)(address>>8),(byte)address,(byte)(count>>8),(byte)count};}
        public static ushort UInt16(byte high,byte low){return (ushort)((high<<8)|low);}
        public static void ValidateResponseFunction(byte requested,byte actual,byte[] data){
            // An exception reply has the requested function code with bit 0x80 set and exactly one
            // data byte, which is the exception code passed to ModbusDeviceException.
            if(actual==(byte)(requested|0x80)){if(data==null||data.Length!=1)throw new ModbusFrameException("Modbus异常响应长度错误");throw new ModbusDeviceException(data[0]);}
            if(actual!=requested)throw new ModbusFrameException("响应功能码与请求不一致");
        }
        public static string ToHex(byte[] data){return data==null?string.Empty:BitConverter.ToString(data).Replace("-"," ");}
    }
}
