/*
 * Defines a Modbus exception family that separates timeouts, malformed frames and exception
 * replies from a device, all under ModbusException so callers can catch them together.
 * ModbusDeviceException keeps the raw exception code and chooses a fixed message for codes 1, 2,
 * 3, 4 and 6; any other code is shown in hex.
 */
using System;

namespace DalbeLix.Core.Protocol {
    public class ModbusException:Exception { public ModbusException(string message):base(message){} public ModbusException(string message,Exception inner):base(message,inner){} }
    public sealed class ModbusTimeoutException:ModbusException { public ModbusTimeoutException(string message):base(message){} }
    public sealed class ModbusFrameException:ModbusException { public ModbusFrameException(string message):base(message){} }
    public sealed class ModbusDeviceException:ModbusException {
        public byte ExceptionCode{get;private set;}
        public ModbusDeviceException(byte code):base(GetMessage(code)){ExceptionCode=code;}
        private static string GetMessage(byte code){
            switch(code){
                case 1:return "设备不支持该功能码";
                case 2:return "设备返回非法寄存器地址";
                case 3:return "设备返回非法数据值";
                case 4:return "设备执行失败";
                case 6:return "设备正忙";
                default:return "设备返回Modbus异常码 0x"+code.ToString("X2");
            }
        }
    }
}
