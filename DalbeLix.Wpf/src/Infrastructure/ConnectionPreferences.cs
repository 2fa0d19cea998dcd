/*
 * Holds connection settings as plain mutable properties with defaults: serial port name, baud
 * rate, parity, stop bits and address; network IP address, port and unit id; a timeout, a command
 * gap, per-link retry flags and an auto-reconnect switch. Nothing here validates or saves them.
 */
using System.IO.Ports;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class ConnectionPreferences
    {
        public int ConnectionTab { get; set; }
        public string PortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
        public int SerialAddress { get; set; } = 1;
        public string IpAddress { get; set; } = "192.168.1.254";
        public int TcpPort { get; set; } = 4196;
        public int UnitId { get; set; } = 1;
        public int TimeoutMs { get; set; } = 3000;
        public int CommandGapMs { get; set; } = 20;
        public bool SerialRetry { get; set; } = true;
        public bool NetworkRetry { get; set; } = true;
        public bool AutoReconnect { get; set; }
    }
}
