/*
 * Edits one scene condition record for a WPF form. Apply unpacks a SceneCondition into bindable
 * strings, flags and a weekday list. ToModel packs those values back into a clone of the record
 * last applied, so fields the form never edits keep their values across a round trip. Type decides
 * which fields count, and the Is* and Has* flags are derived from it. Refresh raises a change for
 * every property so the form re-reads them, and RefreshOptions rebuilds the localized option
 * arrays and refreshes each weekday.
 */
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace DalbeLix.Wpf.Models
{
    public sealed class SceneConditionViewModel : ObservableObject
    {
        /// <summary>
        /// Clone of the record last passed to Apply. ToModel starts from it, so values it doesn't
        /// write, such as A and B for digital types 1 and 2, stay as they were applied.
        /// </summary>
        private SceneCondition _model = new SceneCondition();
        private int _type = 1;
        private int _comparison;
        private bool _requiresRange;

        /// <summary>
        /// The fields are filled from a type 1, channel 1 condition before any option array exists.
        /// RefreshOptions then builds the arrays and raises a single change for everything.
        /// </summary>
        public SceneConditionViewModel(int index)
        {
            Index = index;
            Scale = new SceneScaleViewModel();
            // Seven entries with indices 0–6, matching bits 0–6 of A for week conditions (type 7).
            Weekdays = new ObservableCollection<SceneWeekday>(Enumerable.Range(0, 7).Select(i => new SceneWeekday(i)));
            Apply(new SceneCondition { Type = 1, Channel = 1 }, null);
            RefreshOptions();
        }

        public int Index { get; private set; }
        public string Title => string.Format(LocalizationService.Text("SceneConditionNumber"), Index + 1);
        public ICommand RemoveCommand { get; set; }

        public override string ToString() { return Title; }

        public int Type
        {
            get { return _type; }
            // Changing the type resets the channel to 1. It picks comparison 4 for time (6) and
            // date (8) and puts the scale in AO mode only for type 4. The comparison backing field
            // is written directly, so the closing Refresh is what tells the form about Comparison
            // and every derived flag.
            set
            {
                if (_type == value) return;
                _type = value;
                Channel = 1;
                _comparison = value == 6 || value == 8 ? 4 : 0;
                Scale.SetAo(value == 4);
                Refresh();
            }
        }

        public int Channel { get; set; }

        public int Comparison
        {
            get { return _comparison; }
            // NeedsB is also raised here because it depends on comparisons 4 and 5.
            set { if (SetProperty(ref _comparison, value)) OnPropertyChanged(nameof(NeedsB)); }
        }

        public string ValueA { get; set; }
        public string ValueB { get; set; }
        public string StartHour { get; set; }
        public string StartMinute { get; set; }
        public string EndHour { get; set; }
        public string EndMinute { get; set; }
        public string StartMonth { get; set; }
        public string StartDay { get; set; }
        public string EndMonth { get; set; }
        public string EndDay { get; set; }
        public string PointDay { get; set; }
        public string PointHour { get; set; }
        public string PointMinute { get; set; }
        public string PointSecond { get; set; }
        public int SceneState { get; set; }
        public SceneScaleViewModel Scale { get; private set; }
        public ObservableCollection<SceneWeekday> Weekdays { get; private set; }
        public OptionItem<int>[] Types { get; private set; }
        public OptionItem<int>[] Comparisons { get; private set; }
        public OptionItem<int>[] DigitalStates { get; private set; }
        public OptionItem<int>[] SceneStates { get; private set; }
        /// <summary>
        /// Scene conditions (type 5) offer channels 1–40; every other type offers 1–32.
        /// </summary>
        public System.Collections.Generic.IEnumerable<int> Channels => Enumerable.Range(1, Type == 5 ? 40 : 32);
        public string ChannelLabel => LocalizationService.Text(Type >= 10 ? "SceneAiCount" : "EventChannel");
        /// <summary>
        /// A channel is used for types 1–5 and 10 and up; for any other type ToModel writes channel
        /// 0.
        /// </summary>
        public bool HasChannel => Type >= 1 && Type <= 5 || Type >= 10;
        public bool IsDigital => Type == 1 || Type == 2;
        public bool IsAnalog => Type == 3 || Type == 4 || Type >= 10;
        public bool IsScene => Type == 5;
        public bool IsTime => Type == 6;
        public bool IsWeek => Type == 7;
        public bool IsDate => Type == 8;
        public bool IsPoint => Type == 9;

        public bool RequiresRange
        {
            get { return _requiresRange; }
            set { if (SetProperty(ref _requiresRange, value)) OnPropertyChanged(nameof(NeedsB)); }
        }

        /// <summary>
        /// ToModel only converts ValueB into B when this is true.
        /// </summary>
        public bool NeedsB => RequiresRange || Comparison == 4 || Comparison == 5;

        public void RefreshOptions()
        {
            Types = SceneInput.Options("SceneDisabled", "EventDiTrigger", "EventDoTrigger",
                "EventAiTrigger", "EventAoSource", "SceneSceneState", "SceneTimeRange", "SceneWeekdays",
                "SceneDateRange", "ScenePointTime", "SceneAllAi", "SceneAnyAi");
            Comparisons = SceneInput.Options("SceneEqual", "SceneNotEqual", "EventAtLeastA", "EventAtMostA",
                "EventBetweenAB", "EventOutsideAB", "SceneBitNonzero", "SceneBitZero");
            DigitalStates = SceneInput.Options("EventStateOn", "EventStateOff");
            SceneStates = SceneInput.Options("SceneConditionMet", "SceneStepsFinished", "SceneConditionNotMet");
            foreach (var weekday in Weekdays) weekday.Refresh();
            Refresh();
        }

        /// <summary>
        /// An empty property name tells WPF bindings that every property on this object changed.
        /// </summary>
        public void Refresh() { OnPropertyChanged(string.Empty); }

        /// <summary>
        /// Backing fields are set without notifications, and one Refresh at the end updates the
        /// form. A and B each pack two bytes, high byte first. A time condition from 8:30 to 17:45
        /// has A = 8*256+30 = 2078 and B = 17*256+45 = 4397, which unpack to "8", "30", "17" and
        /// "45". Fields of the other types get defaults: 8:00–12:00, 1/1–12/31, and day 1 at
        /// 8:00:00.
        /// </summary>
        public void Apply(SceneCondition c, SceneScale scale)
        {
            _model = c.Clone();
            _type = c.Type;
            Channel = c.Channel;
            _comparison = c.Comparison;
            Scale.SetAo(c.Type == 4);
            Scale.Apply(scale);
            // Both values go through the scale for every type, so they hold scaled text even when
            // the condition isn't analog.
            ValueA = SceneInput.Text(Scale.ToModel().FromRaw(c.A));
            ValueB = SceneInput.Text(Scale.ToModel().FromRaw(c.B));
            // Only A values 0–2 count as a scene state; anything larger falls back to 0.
            SceneState = c.A <= 2 ? c.A : 0;
            StartHour = IsTime ? (c.A >> 8).ToString() : "8";
            StartMinute = IsTime ? (c.A & 0xFF).ToString() : "0";
            EndHour = IsTime ? (c.B >> 8).ToString() : "12";
            EndMinute = IsTime ? (c.B & 0xFF).ToString() : "0";
            StartMonth = IsDate ? (c.A >> 8).ToString() : "1";
            StartDay = IsDate ? (c.A & 0xFF).ToString() : "1";
            EndMonth = IsDate ? (c.B >> 8).ToString() : "12";
            EndDay = IsDate ? (c.B & 0xFF).ToString() : "31";
            PointDay = IsPoint ? (c.A >> 8).ToString() : "1";
            PointHour = IsPoint ? (c.A & 0xFF).ToString() : "8";
            PointMinute = IsPoint ? (c.B >> 8).ToString() : "0";
            PointSecond = IsPoint ? (c.B & 0xFF).ToString() : "0";
            // Bit i of A selects weekday entry i, so A = 5 selects entries 0 and 2.
            for (var i = 0; i < 7; i++) Weekdays[i].Selected = IsWeek && (c.A & (1 << i)) != 0;
            Refresh();
        }

        /// <summary>
        /// Checked casts throw OverflowException when Type, Channel or Comparison doesn't fit a
        /// byte, or SceneState doesn't fit a ushort.
        /// </summary>
        public SceneCondition ToModel()
        {
            var c = _model.Clone();
            c.Type = checked((byte)Type);
            c.Channel = HasChannel ? checked((byte)Channel) : (byte)0;
            c.Comparison = checked((byte)Comparison);
            if (IsAnalog)
            {
                var scale = Scale.ToModel();
                // Bit comparisons (6 and up) need raw values, so an enabled scale raises
                // ArgumentException with SceneBitNeedsRaw as its message.
                if (Comparison >= 6 && scale.Enabled) throw new System.ArgumentException("SceneBitNeedsRaw");
                c.A = scale.ToRaw(SceneInput.Number(ValueA), Type == 4);
                // When no second value is needed, B keeps the value from the applied record.
                c.B = NeedsB ? scale.ToRaw(SceneInput.Number(ValueB), Type == 4) : _model.B;
            }
            if (IsScene) c.A = checked((ushort)SceneState);
            // Time and date always store comparison 4, and point and week store 0, whatever the
            // form had selected.
            if (IsTime) { c.A = Pair(StartHour, StartMinute, 0, 23, 0, 59); c.B = Pair(EndHour, EndMinute, 0, 23, 0, 59); c.Comparison = 4; }
            if (IsDate) { c.A = Pair(StartMonth, StartDay, 1, 12, 1, 31); c.B = Pair(EndMonth, EndDay, 1, 12, 1, 31); c.Comparison = 4; }
            if (IsPoint) { c.A = Pair(PointDay, PointHour, 1, 31, 0, 23); c.B = Pair(PointMinute, PointSecond, 0, 59, 0, 59); c.Comparison = 0; }
            if (IsWeek)
            {
                c.A = 0;
                // Each selected weekday sets the bit at its Index.
                foreach (var weekday in Weekdays) if (weekday.Selected) c.A |= (ushort)(1 << weekday.Index);
                c.Comparison = 0;
            }
            return c;
        }

        /// <summary>
        /// Packs two bounded fields, high byte first: Pair("12", "31", 1, 12, 1, 31) gives
        /// 12*256+31 = 3103. The bounds go to SceneInput.Byte, which decides what happens with
        /// out-of-range text.
        /// </summary>
        private static ushort Pair(string high, string low, int hMin, int hMax, int lMin, int lMax)
        {
            return (ushort)((SceneInput.Byte(high, hMin, hMax) << 8) | SceneInput.Byte(low, lMin, lMax));
        }
    }
}
