using System;

namespace DalbeLix.Core.Models
{
    /// <summary>
    /// One scene-event or input-event rule. A new rule holds the values that the editor treats as
    /// a free slot.
    /// </summary>
    public sealed class EventRule
    {
        public bool Enabled { get; set; }
        public int Mode { get; set; } = 1;
        public int Source { get; set; } = 1;
        public int Channel { get; set; } = 1;
        public int State { get; set; }
        public int Comparison { get; set; }
        public int Action { get; set; } = 1;
        public DateTime Start { get; set; } = DateTime.Today.AddHours(8);
        public DateTime End { get; set; } = DateTime.Today.AddHours(9);
        public ushort ValueA { get; set; }
        public ushort ValueB { get; set; }
        public ushort OpenSeconds { get; set; } = 1;
        public ushort CloseSeconds { get; set; } = 1;
        public ushort HoldTenths { get; set; }
        public ushort DebounceTenths { get; set; }
        public ushort ExitTenths { get; set; }
        public ushort ActionTenths { get; set; }
        public uint DoMask { get; set; }
        public EventRule Clone() { return (EventRule)MemberwiseClone(); }
    }

    /// <summary>
    /// Packs an event rule into 20 registers. Scene-event rules (20) take 9000-9399 and
    /// input-event rules (20) 9400-9799, slot i at the kind's base + 20 * i.
    /// <code>
    /// 0: enabled | mode    1: source | channel    2: state | comparison    3: action | 0
    /// 4-5: DoMask, high word first    6: value A    7: value B    8: open seconds
    /// 9: close seconds    10: hold tenths    11: debounce tenths    12: exit tenths
    /// 13: action tenths    14-16: start as year - 2000 | month, day | hour, minute | second
    /// 17-19: end, laid out as the start
    /// </code>
    /// </summary>
    public static class EventRuleCodec
    {
        const int RuleWidth = 20;

        public static int Count(EventRuleKind kind) { return 20; }
        public static int Width(EventRuleKind kind) { return RuleWidth; }

        public static ushort Address(EventRuleKind kind, int index)
        {
            if (index < 0 || index >= Count(kind)) throw new ArgumentOutOfRangeException("index");
            return (ushort)((kind == EventRuleKind.Scene ? 9000 : 9400) + index * RuleWidth);
        }

        static void Require(bool valid, string key)
        {
            if (!valid) throw new ArgumentException(key);
        }

        /// <summary>
        /// Ranges follow the editor's options: modes 1-3; scene rules link to a time (1), a DI/DO
        /// state (2) or an AI/AO value (3) and run actions 0-4; input rules trigger on DI (1), DO
        /// (2) or AI (3) and run actions 0-3 (none, open, close, toggle).
        /// </summary>
        public static void Validate(EventRuleKind kind, EventRule rule)
        {
            Require(rule != null && rule.Mode >= 1 && rule.Mode <= 3, "EventInvalidParameters");
            Require(rule.Source >= 1 && rule.Source <= 2 && rule.Channel >= 1 && rule.Channel <= 32, "EventInvalidParameters");
            Require(rule.State >= 0 && rule.State <= 1 && rule.Comparison >= 0 && rule.Comparison <= 3, "EventInvalidParameters");
            Require(rule.Action >= 0 && rule.Action <= (kind == EventRuleKind.Scene ? 4 : 3), "EventInvalidParameters");
            Require(Storable(rule.Start) && Storable(rule.End), "EventInvalidTime");
            if (!rule.Enabled) return;
            // A time link needs its end after its start; between and outside need A no greater than B.
            if (kind == EventRuleKind.Scene && rule.Mode == 1) Require(rule.End > rule.Start, "EventInvalidTime");
            if (rule.Mode == 3 && rule.Comparison >= 2) Require(rule.ValueA <= rule.ValueB, "EventInvalidParameters");
            Require(rule.Action == 0 || rule.DoMask != 0, "EventInvalidParameters");
        }

        static bool Storable(DateTime time) { return time.Year >= 2000 && time.Year <= 2255; }

        public static ushort[] Encode(EventRuleKind kind, EventRule rule)
        {
            Validate(kind, rule);
            var words = new ushort[RuleWidth];
            words[0] = Pack(rule.Enabled ? 1 : 0, rule.Mode);
            words[1] = Pack(rule.Source, rule.Channel);
            words[2] = Pack(rule.State, rule.Comparison);
            words[3] = Pack(rule.Action, 0);
            words[4] = (ushort)(rule.DoMask >> 16);
            words[5] = (ushort)rule.DoMask;
            words[6] = rule.ValueA; words[7] = rule.ValueB;
            words[8] = rule.OpenSeconds; words[9] = rule.CloseSeconds;
            words[10] = rule.HoldTenths; words[11] = rule.DebounceTenths;
            words[12] = rule.ExitTenths; words[13] = rule.ActionTenths;
            PutTime(words, 14, rule.Start);
            PutTime(words, 17, rule.End);
            return words;
        }

        /// <summary>An unset time (such as all-zero registers) reads as a new rule's time.</summary>
        public static EventRule Decode(EventRuleKind kind, ushort[] words)
        {
            Require(words != null && words.Length == RuleWidth && words[0] >> 8 <= 1, "EventInvalidFile");
            var rule = new EventRule
            {
                Enabled = words[0] >> 8 != 0, Mode = words[0] & 0xFF,
                Source = words[1] >> 8, Channel = words[1] & 0xFF,
                State = words[2] >> 8, Comparison = words[2] & 0xFF,
                Action = words[3] >> 8, DoMask = (uint)words[4] << 16 | words[5],
                ValueA = words[6], ValueB = words[7], OpenSeconds = words[8], CloseSeconds = words[9],
                HoldTenths = words[10], DebounceTenths = words[11], ExitTenths = words[12], ActionTenths = words[13]
            };
            rule.Start = GetTime(words, 14, rule.Start);
            rule.End = GetTime(words, 17, rule.End);
            // A cleared slot (all zero) reads as a free rule.
            if (Array.TrueForAll(words, w => w == 0)) rule = new EventRule();
            Validate(kind, rule);
            return rule;
        }

        static void PutTime(ushort[] words, int i, DateTime time)
        {
            words[i] = Pack(time.Year - 2000, time.Month);
            words[i + 1] = Pack(time.Day, time.Hour);
            words[i + 2] = Pack(time.Minute, time.Second);
        }

        static DateTime GetTime(ushort[] words, int i, DateTime fallback)
        {
            try { return new DateTime(2000 + (words[i] >> 8), words[i] & 0xFF, words[i + 1] >> 8, words[i + 1] & 0xFF, words[i + 2] >> 8, words[i + 2] & 0xFF); }
            catch (ArgumentOutOfRangeException) { return fallback; }
        }

        static ushort Pack(int high, int low) { return (ushort)((high & 0xFF) << 8 | (low & 0xFF)); }
    }
}
