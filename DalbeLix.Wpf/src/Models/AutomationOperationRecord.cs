/*
 * Holds one logged automation operation with its result, and formats its timestamp as "yyyy-MM-dd
 * HH:mm:ss" text for display.
 */
using System;

namespace DalbeLix.Wpf.Models
{
    public sealed class AutomationOperationRecord
    {
        public DateTime Timestamp { get; set; }
        public string Operation { get; set; }
        public string Result { get; set; }
        public string TimeText { get { return Timestamp.ToString("yyyy-MM-dd HH:mm:ss"); } }
    }
}
