/*
 * Decodes Modbus read-coils and read-discrete-inputs responses, in RTU or TCP framing, into a
 * DigitalUploadSnapshot holding one bool per bit. Each parser checks the framing and lengths
 * first, then unpacks the bits, and returns false without throwing on any mismatch.
 * JsonUploadMessage is a plain holder for an Id, a Command and a Data string.
 */
using System;
using DalbeLix.Core.Models;

namespace DalbeLix.Core.Protocol {
    public static class DigitalUploadProtocol {
        public static bool TryParse(byte[] frame,string protocol,out DigitalUploadSnapshot snapshot){
            snapshot=null;
            if(frame==null||frame.Length<6||!ModbusCrc.IsValid(frame))return false;
            byte function=frame[1];if(function!=ModbusFunctions.ReadCoils&&function!=ModbusFunctions.ReadDiscreteInputs)return false;
            // An RTU frame is unit, function, count, data and two CRC bytes, so its total length
            // must be byteCount+5; for example, a count of 2 gives 7 bytes.
            int byteCount=frame[2];if(byteCount<1||byteCount>250||frame.Length!=byteCount+5)return false;
            bool[] values=new bool[byteCount*8];
            // Bit i is read from data byte i/8 at bit i%8, starting with the least significant
            // bit, so index 9 is bit 1 of the second data byte. The array always holds byteCount*8
            // values, so any padding bits are included.
            for(int index=0;index<values.Length;index++)values[index]=(frame[3+index/8]&(1<<(index%8)))!=0;
            snapshot=new DigitalUploadSnapshot{Timestamp=DateTime.Now,Kind=function==ModbusFunctions.ReadCoils?DigitalUploadKind.Do:DigitalUploadKind.Di,UnitId=frame[0],Values=values,RawFrame=(byte[])frame.Clone(),Protocol=protocol??"Modbus RTU"};
            return true;
        }

        public static bool TryParseTcp(byte[] frame,out DigitalUploadSnapshot snapshot){
            snapshot=null;
            if(frame==null||frame.Length<10)return false;
            if(frame[2]!=0||frame[3]!=0)return false;
            int pduLength=ModbusFrames.UInt16(frame[4],frame[5]);
            // The MBAP length counts the unit byte plus the PDU, so the total is pduLength+6. The
            // minimum of 4 covers unit, function, count and one data byte.
            if(frame.Length!=pduLength+6||pduLength<4)return false;
            byte function=frame[7];if(function!=ModbusFunctions.ReadCoils&&function!=ModbusFunctions.ReadDiscreteInputs)return false;
            // The PDU here is unit, function, count and data, so pduLength must equal byteCount+3.
            int byteCount=frame[8];if(byteCount<1||byteCount>250||pduLength!=byteCount+3)return false;
            bool[] values=new bool[byteCount*8];
            for(int index=0;index<values.Length;index++)values[index]=(frame[9+index/8]&(1<<(index%8)))!=0;
            snapshot=new DigitalUploadSnapshot{Timestamp=DateTime.Now,Kind=function==ModbusFunctions.ReadCoils?DigitalUploadKind.Do:DigitalUploadKind.Di,UnitId=frame[6],Values=values,RawFrame=(byte[])frame.Clone(),Protocol="Modbus TCP"};
            return true;
        }
    }
    public sealed class JsonUploadMessage { public string Id{get;set;} public string Command{get;set;} public string Data{get;set;} }
}
