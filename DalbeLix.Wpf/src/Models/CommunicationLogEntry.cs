/*
 * Holds one logged frame of traffic as raw fields plus read-only text properties derived from them
 * for display. Only IsSelected raises change notification, so changes to the other properties
 * after the entry is shown are not reported. FormatFrame turns frame bytes into text, as UTF-8 for
 * JSON and as hex otherwise.
 */
using System;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.Models
{
    public sealed class CommunicationLogEntry : ObservableObject
    {
        /// <summary>
        /// Backing field for IsSelected, the only property here that goes through SetProperty.
        /// </summary>
        private bool _selected;

        public DateTime Timestamp { get; set; }

        public TrafficDirection Direction { get; set; }

        public string DirectionText { get; set; }

        public string Protocol { get; set; }

        public byte UnitId { get; set; }

        public byte FunctionCode { get; set; }

        public string FunctionText { get; set; }

        public string FrameHex { get; set; }

        public int Length { get; set; }

        public int ElapsedMilliseconds { get; set; }

        public bool Success { get; set; }

        public bool IsUnsolicited { get; set; }

        public string ResultText { get; set; }

        public string Message { get; set; }

        public bool IsSelected
        {
            get { return _selected; }
            set { SetProperty(ref _selected, value); }
        }

        /// <summary>
        /// Uses a 24-hour clock with milliseconds, e.g. "14:03:07.045".
        /// </summary>
        public string TimeText { get { return Timestamp.ToString("HH:mm:ss.fff"); } }
        /// <summary>
        /// Pads to at least two digits, e.g. unit 7 gives "07".
        /// </summary>
        public string UnitText { get { return UnitId.ToString("D2"); } }
        /// <summary>
        /// A zero code shows as a dash; otherwise two hex digits, e.g. 16 gives "10".
        /// </summary>
        public string FunctionCodeText { get { return FunctionCode != 0 ? FunctionCode.ToString("X2") : "—"; } }
        /// <summary>
        /// Zero or negative elapsed time shows a dash rather than "0 ms".
        /// </summary>
        public string ElapsedText { get { return ElapsedMilliseconds > 0 ? ElapsedMilliseconds.ToString() + " ms" : "—"; } }

        public static string FormatFrame(string protocol, byte[] frame)
        {
            if (frame == null || frame.Length == 0) return string.Empty;
            // The protocol match ignores case; JSON frames are decoded as UTF-8 text and trimmed,
            // and every other protocol goes through ModbusFrames.ToHex.
            if (string.Equals(protocol, "JSON", StringComparison.OrdinalIgnoreCase))
            {
                return System.Text.Encoding.UTF8.GetString(frame).Trim();
            }
            return ModbusFrames.ToHex(frame);
        }
    }
}
