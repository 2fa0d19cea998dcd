/*
 * Edits one automation rule in the UI and converts it to and from the AutomationRule model. Apply
 * loads a model into the editable fields, Reset restores defaults, and ToModel validates the
 * fields and builds a new model; CopyFrom chains another rule's ToModel into Apply. TriggerMode
 * decides which field groups are shown and which actions are offered, so changing it raises
 * notifications for every derived flag and picks the action again. Weekdays live in a 7-bit mask
 * exposed as per-day booleans, and the 32 output channels become a uint bitmask. Input errors
 * reported from outside through SetInputError make ToModel refuse to convert.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.Models
{
    public sealed class AutomationRuleViewModel : ObservableObject
    {
        private string _name;
        private bool _enabled;
        private AutomationTriggerMode _triggerMode;
        private DateTime _selectedDate;
        private int _hour;
        private int _minute;
        private int _second;
        private int _cycleCount;
        private int _openSeconds;
        private int _closeSeconds;
        private int _endHour;
        private int _endMinute;
        private int _endSecond;
        /// <summary>
        /// Error tokens reported through SetInputError; while any remain, ToModel throws. Because
        /// it is a set, reporting the same token twice needs only one removal.
        /// </summary>
        private readonly HashSet<object> _inputErrors = new HashSet<object>();
        /// <summary>
        /// Action list passed in by the caller; AvailableActions filters it and FindAction picks
        /// entries from it.
        /// </summary>
        private ObservableCollection<OptionItem<AutomationAction>> _actions;
        private bool _everyCalendarDay;
        private bool _everyHour;
        private bool _everyMinute;
        private bool _everySecond;
        /// <summary>
        /// Seconds with tenth precision; ToModel stores it as a ushort count of tenths.
        /// </summary>
        private double _actionDurationSeconds;
        /// <summary>
        /// Bit 0 is Monday through bit 6 Sunday, so 0x7F means all seven days and 0x1F means Monday
        /// to Friday.
        /// </summary>
        private byte _weekdayMask;
        private OptionItem<AutomationAction> _action;

        public int Index { get; private set; }
        /// <summary>
        /// One-based, two-digit label, e.g. Index 0 gives "01" and Index 11 gives "12".
        /// </summary>
        public string IndexText { get { return (Index + 1).ToString("00"); } }
        public string Name { get { return _name; } set { SetProperty(ref _name, value); } }
        public bool Enabled { get { return _enabled; } set { SetProperty(ref _enabled, value); } }
        /// <summary>
        /// Every mode and visibility flag is a computed getter with no backing field, so each is
        /// notified here when the mode actually changes; RefreshActions then replaces an action the
        /// new mode does not offer.
        /// </summary>
        public AutomationTriggerMode TriggerMode { get { return _triggerMode; } set { if (SetProperty(ref _triggerMode, value)) { OnPropertyChanged("IsPointMode"); OnPropertyChanged("IsWeeklyMode"); OnPropertyChanged("IsCycleMode"); OnPropertyChanged("IsSunriseMode"); OnPropertyChanged("IsSunsetMode"); OnPropertyChanged("ShowsDate"); OnPropertyChanged("ShowsWeekdays"); OnPropertyChanged("ShowsClockTime"); OnPropertyChanged("ShowsCycle"); OnPropertyChanged("ShowsAction"); OnPropertyChanged("IsTimeRangeMode"); OnPropertyChanged("ShowsStartTime"); OnPropertyChanged("ShowsActionDuration"); RefreshActions(); } } }
        public DateTime SelectedDate { get { return _selectedDate; } set { SetProperty(ref _selectedDate, value); } }
        /// <summary>
        /// Each Every* flag marks that field as a wildcard; its IsFixed*Enabled inverse is notified
        /// only when the value really changes.
        /// </summary>
        public bool EveryCalendarDay { get { return _everyCalendarDay; } set { if (!SetProperty(ref _everyCalendarDay, value)) return; OnPropertyChanged("IsFixedDateEnabled"); } }
        public bool EveryHour { get { return _everyHour; } set { if (!SetProperty(ref _everyHour, value)) return; OnPropertyChanged("IsFixedHourEnabled"); } }
        public bool EveryMinute { get { return _everyMinute; } set { if (!SetProperty(ref _everyMinute, value)) return; OnPropertyChanged("IsFixedMinuteEnabled"); } }
        public bool EverySecond { get { return _everySecond; } set { if (!SetProperty(ref _everySecond, value)) return; OnPropertyChanged("IsFixedSecondEnabled"); } }
        /// <summary>
        /// True only when all seven day bits are set. Setting true selects every day and setting
        /// false clears every day, so the earlier day selection is not kept.
        /// </summary>
        public bool EveryWeekday
        {
            get { return _weekdayMask == 0x7F; }
            set
            {
                byte next = value ? (byte)0x7F : (byte)0;
                if (next == _weekdayMask) return;
                _weekdayMask = next;
                RaiseWeekdays();
            }
        }
        public bool IsFixedDateEnabled { get { return !EveryCalendarDay; } }
        public bool IsFixedHourEnabled { get { return !EveryHour; } }
        public bool IsFixedMinuteEnabled { get { return !EveryMinute; } }
        public bool IsFixedSecondEnabled { get { return !EverySecond; } }
        public int Hour { get { return _hour; } set { SetProperty(ref _hour, value); } }
        public int Minute { get { return _minute; } set { SetProperty(ref _minute, value); } }
        public int Second { get { return _second; } set { SetProperty(ref _second, value); } }
        public int EndHour { get { return _endHour; } set { SetProperty(ref _endHour, value); } }
        public int EndMinute { get { return _endMinute; } set { SetProperty(ref _endMinute, value); } }
        public int EndSecond { get { return _endSecond; } set { SetProperty(ref _endSecond, value); } }
        public int CycleCount { get { return _cycleCount; } set { SetProperty(ref _cycleCount, value); } }
        public int OpenSeconds { get { return _openSeconds; } set { SetProperty(ref _openSeconds, value); } }
        public int CloseSeconds { get { return _closeSeconds; } set { SetProperty(ref _closeSeconds, value); } }
        public double ActionDurationSeconds { get { return _actionDurationSeconds; } set { SetProperty(ref _actionDurationSeconds, value); } }
        public OptionItem<AutomationAction> Action { get { return _action; } set { SetProperty(ref _action, value); } }
        public ObservableCollection<AutomationDoChannelViewModel> DoChannels { get; private set; }
        /// <summary>
        /// Each mode setter acts only on true, so an option being unchecked leaves the mode alone
        /// and only the newly checked option switches it.
        /// </summary>
        public bool IsPointMode { get { return TriggerMode == AutomationTriggerMode.Point; } set { if (value) TriggerMode = AutomationTriggerMode.Point; } }
        public bool IsWeeklyMode { get { return TriggerMode == AutomationTriggerMode.Weekly; } set { if (value) TriggerMode = AutomationTriggerMode.Weekly; } }
        public bool IsCycleMode { get { return TriggerMode == AutomationTriggerMode.Cycle; } set { if (value) TriggerMode = AutomationTriggerMode.Cycle; } }
        public bool IsSunriseMode { get { return TriggerMode == AutomationTriggerMode.Sunrise; } set { if (value) TriggerMode = AutomationTriggerMode.Sunrise; } }
        public bool IsSunsetMode { get { return TriggerMode == AutomationTriggerMode.Sunset; } set { if (value) TriggerMode = AutomationTriggerMode.Sunset; } }
        public bool IsTimeRangeMode { get { return TriggerMode == AutomationTriggerMode.TimeRange; } set { if (value) TriggerMode = AutomationTriggerMode.TimeRange; } }
        /// <summary>
        /// The start time is edited in cycle and time-range modes, and the action duration in every
        /// mode that shows an action except time range.
        /// </summary>
        public bool ShowsStartTime { get { return IsCycleMode || IsTimeRangeMode; } }
        public bool ShowsActionDuration { get { return ShowsAction && !IsTimeRangeMode; } }
        public IEnumerable<OptionItem<AutomationAction>> AvailableActions
        {
            get
            {
                // In time-range mode only Open and Close are offered; in other modes the whole
                // list is offered. A null list yields an empty sequence.
                return _actions == null ? Enumerable.Empty<OptionItem<AutomationAction>>() : _actions.Where(a => !IsTimeRangeMode || a.Value == AutomationAction.Open || a.Value == AutomationAction.Close);
            }
        }
        /// <summary>
        /// Keeps the current action when the list still holds it. With no action it starts from
        /// Open, and in time-range mode Toggle becomes Open. AvailableActions is notified before
        /// Action is set again.
        /// </summary>
        public void RefreshActions()
        {
            AutomationAction previous = Action == null ? AutomationAction.Open : Action.Value;
            if (IsTimeRangeMode && previous == AutomationAction.Toggle) previous = AutomationAction.Open;
            OnPropertyChanged("AvailableActions");
            Action = FindAction(_actions, previous);
        }
        /// <summary>
        /// Adds or removes an error token. It raises no notification and is only read by ToModel.
        /// </summary>
        public void SetInputError(object error, bool present)
        {
            if (present) _inputErrors.Add(error);
            else _inputErrors.Remove(error);
        }

        public bool ShowsDate { get { return IsPointMode; } }
        public bool ShowsWeekdays { get { return !IsPointMode; } }
        public bool ShowsClockTime { get { return IsPointMode || IsWeeklyMode; } }
        public bool ShowsCycle { get { return IsCycleMode; } }
        public bool ShowsAction { get { return !IsCycleMode; } }
        public bool Monday { get { return GetDay(0); } set { SetDay(0, value, "Monday"); } }
        public bool Tuesday { get { return GetDay(1); } set { SetDay(1, value, "Tuesday"); } }
        public bool Wednesday { get { return GetDay(2); } set { SetDay(2, value, "Wednesday"); } }
        public bool Thursday { get { return GetDay(3); } set { SetDay(3, value, "Thursday"); } }
        public bool Friday { get { return GetDay(4); } set { SetDay(4, value, "Friday"); } }
        public bool Saturday { get { return GetDay(5); } set { SetDay(5, value, "Saturday"); } }
        public bool Sunday { get { return GetDay(6); } set { SetDay(6, value, "Sunday"); } }

        /// <summary>
        /// Builds 32 channel entries numbered 1 to 32, then fills every field through Reset.
        /// </summary>
        public AutomationRuleViewModel(int index, ObservableCollection<OptionItem<AutomationAction>> actions)
        {
            Index = index;
            DoChannels = new ObservableCollection<AutomationDoChannelViewModel>();
            for (int channel = 1; channel <= 32; ++channel)
            {
                DoChannels.Add(new AutomationDoChannelViewModel(channel));
            }
            Reset(actions);
        }

        /// <summary>
        /// Defaults: name is the prefix plus the one-based index, rule disabled, point mode on
        /// today's date at 08:30:00, end time 18:00:00, Monday to Friday, one cycle of 1 s open and
        /// 1 s closed, and no action duration.
        /// </summary>
        public void Reset(ObservableCollection<OptionItem<AutomationAction>> actions)
        {
            _actions = actions;
            string prefix = "规则";
            Name = prefix + (Index + 1).ToString();
            Enabled = false;
            TriggerMode = AutomationTriggerMode.Point;
            SelectedDate = DateTime.Today;
            EveryCalendarDay = false;
            EveryHour = false;
            EveryMinute = false;
            EverySecond = false;
            Hour = 8;
            Minute = 30;
            Second = 0;
            EndHour = 18;
            EndMinute = 0;
            EndSecond = 0;
            CycleCount = 1;
            OpenSeconds = 1;
            CloseSeconds = 1;
            ActionDurationSeconds = 0;
            // The mask is written straight to the field, then RaiseWeekdays notifies all seven
            // days and EveryWeekday at once.
            _weekdayMask = 0x1F;
            RaiseWeekdays();
            // The first action is chosen before RefreshActions, so RefreshActions keeps it if it
            // is still offered.
            Action = actions == null || actions.Count == 0 ? null : actions[0];
            RefreshActions();
            foreach (AutomationDoChannelViewModel channel in DoChannels)
            {
                channel.IsSelected = false;
            }
        }

        /// <summary>
        /// A null rule changes nothing. A blank name is replaced by the default prefix plus the
        /// one-based index.
        /// </summary>
        public void Apply(AutomationRule rule, string name, ObservableCollection<OptionItem<AutomationAction>> actions)
        {
            if (rule == null) return;
            _actions = actions;
            Name = string.IsNullOrWhiteSpace(name) ? ("规则" + (Index + 1)) : name;
            Enabled = rule.Enabled;
            TriggerMode = rule.TriggerMode;
            // Out-of-range date parts fall back to safe values: a year outside 2000–2099 becomes
            // this year, a month outside 1–12 becomes this month, and a day past the end of that
            // month becomes 1. For example, Year 0, Month -1, Day -1 gives day 1 of the current
            // month.
            int year = rule.Year >= 2000 && rule.Year <= 2099 ? rule.Year : DateTime.Today.Year;
            int month = rule.Month >= 1 && rule.Month <= 12 ? rule.Month : DateTime.Today.Month;
            int day = rule.Day >= 1 && rule.Day <= DateTime.DaysInMonth(year, month) ? rule.Day : 1;
            SelectedDate = new DateTime(year, month, day);
            // Wildcard encoding: Year 0 with a negative month and day means every calendar day,
            // and a negative hour, minute or second means every one of them.
            EveryCalendarDay = rule.Year == 0 && rule.Month < 0 && rule.Day < 0;
            EveryHour = rule.Hour < 0;
            EveryMinute = rule.Minute < 0;
            EverySecond = rule.Second < 0;
            // Wildcard negatives are shown as 0, so the fixed field holds a valid value when the
            // wildcard is turned off.
            Hour = rule.Hour < 0 ? 0 : rule.Hour;
            Minute = rule.Minute < 0 ? 0 : rule.Minute;
            Second = rule.Second < 0 ? 0 : rule.Second;
            EndHour = rule.EndHour;
            EndMinute = rule.EndMinute;
            EndSecond = rule.EndSecond;
            CycleCount = rule.CycleCount;
            OpenSeconds = rule.OpenSeconds;
            CloseSeconds = rule.CloseSeconds;
            // The model stores tenths, e.g. 25 becomes 2.5 seconds.
            ActionDurationSeconds = rule.ActionDurationTenths / 10.0;
            _weekdayMask = rule.WeekdayMask;
            RaiseWeekdays();
            Action = FindAction(actions, rule.Action);
            RefreshActions();
            // Bit n of DoMask selects DoChannels[n], which is channel n+1.
            for (int bit = 0; bit < DoChannels.Count; ++bit)
            {
                DoChannels[bit].IsSelected = (rule.DoMask & (1u << bit)) != 0;
            }
        }

        /// <summary>
        /// Runs its checks in order and throws ArgumentException with a localized message at the
        /// first failure; otherwise it returns a new model.
        /// </summary>
        public AutomationRule ToModel()
        {
            if (_inputErrors.Count > 0) throw new ArgumentException(LocalizationService.Text("TimerInvalidNumber"));
            uint mask = 0;
            for (int bit = 0; bit < DoChannels.Count; ++bit)
            {
                if (DoChannels[bit].IsSelected) mask |= 1u << bit;
            }
            // Channels are required only for an enabled rule, so a disabled rule may be saved with
            // none.
            if (Enabled && mask == 0) throw new ArgumentException(LocalizationService.Text("TimerSelectChannel"));
            // Every mode except point shows weekdays, and each of those needs at least one day.
            if (ShowsWeekdays && _weekdayMask == 0) throw new ArgumentException(LocalizationService.Text("TimerSelectWeekday"));
            // Hour and minute are range-checked only in cycle and time-range modes; seconds and
            // the end time are checked only in time-range mode.
            if (ShowsStartTime && (Hour < 0 || Hour > 23 || Minute < 0 || Minute > 59 || (IsTimeRangeMode && (Second < 0 || Second > 59 || EndHour < 0 || EndHour > 23 || EndMinute < 0 || EndMinute > 59 || EndSecond < 0 || EndSecond > 59)))) throw new ArgumentException(LocalizationService.Text("TimerInvalidTime"));
            if (IsTimeRangeMode && Action != null && Action.Value != AutomationAction.Open && Action.Value != AutomationAction.Close) throw new ArgumentException(LocalizationService.Text("TimerRangeAction"));
            // The limit 6553.5 keeps the tenths within a ushort: 6553.5 × 10 = 65535.
            if (ShowsActionDuration && (double.IsNaN(ActionDurationSeconds) || ActionDurationSeconds < 0 || ActionDurationSeconds > 6553.5)) throw new ArgumentException(LocalizationService.Text("TimerInvalidDuration"));
            // Cycle values must be between 1 and 65535 so the ushort casts below keep them intact.
            if (IsCycleMode && (CycleCount < 1 || CycleCount > 65535 || OpenSeconds < 1 || OpenSeconds > 65535 || CloseSeconds < 1 || CloseSeconds > 65535)) throw new ArgumentException(LocalizationService.Text("TimerInvalidCycle"));
            // Wildcards are written only where the mode shows the field; for example, in weekly
            // mode the selected date is stored even if EveryCalendarDay is set. A duration is
            // rounded away from zero, e.g. 0.25 s gives 2.5 and then 3 tenths, and is stored as 0
            // when not shown.
            return new AutomationRule
            {
                Enabled = Enabled,
                TriggerMode = TriggerMode,
                Year = IsPointMode && EveryCalendarDay ? 0 : SelectedDate.Year,
                Month = IsPointMode && EveryCalendarDay ? -1 : SelectedDate.Month,
                Day = IsPointMode && EveryCalendarDay ? -1 : SelectedDate.Day,
                Hour = ShowsClockTime && EveryHour ? -1 : Hour,
                Minute = ShowsClockTime && EveryMinute ? -1 : Minute,
                Second = ShowsClockTime && EverySecond ? -1 : Second,
                EndHour = EndHour,
                EndMinute = EndMinute,
                EndSecond = EndSecond,
                WeekdayMask = _weekdayMask,
                CycleCount = (ushort)CycleCount,
                OpenSeconds = (ushort)OpenSeconds,
                CloseSeconds = (ushort)CloseSeconds,
                Action = Action == null ? AutomationAction.Open : Action.Value,
                ActionDurationTenths = ShowsActionDuration ? (ushort)Math.Round(ActionDurationSeconds * 10.0, MidpointRounding.AwayFromZero) : (ushort)0,
                DoMask = mask
            };
        }

        /// <summary>
        /// Throws whatever ToModel throws on an invalid source, and keeps this rule's own Name
        /// instead of the source's.
        /// </summary>
        public void CopyFrom(AutomationRuleViewModel source, ObservableCollection<OptionItem<AutomationAction>> actions)
        {
            if (source == null) return;
            Apply(source.ToModel(), Name, actions);
        }

        private bool GetDay(int bit)
        {
            // Tests the day's bit in the weekday mask.
            return (_weekdayMask & (1 << bit)) != 0;
        }

        /// <summary>
        /// Sets or clears one day bit and, only if the mask changed, notifies that day and
        /// EveryWeekday.
        /// </summary>
        private void SetDay(int bit, bool value, string property)
        {
            byte next = value
                ? (byte)(_weekdayMask | (1 << bit))
                : (byte)(_weekdayMask & ~(1 << bit));
            if (next == _weekdayMask) return;
            _weekdayMask = next;
            OnPropertyChanged(property);
            OnPropertyChanged("EveryWeekday");
        }

        private void RaiseWeekdays()
        {
            OnPropertyChanged("Monday");
            OnPropertyChanged("Tuesday");
            OnPropertyChanged("Wednesday");
            OnPropertyChanged("Thursday");
            OnPropertyChanged("Friday");
            OnPropertyChanged("Saturday");
            OnPropertyChanged("Sunday");
            OnPropertyChanged("EveryWeekday");
        }

        /// <summary>
        /// Returns the entry whose value matches, otherwise the first entry, or null when the list
        /// is null or empty.
        /// </summary>
        private static OptionItem<AutomationAction> FindAction(ObservableCollection<OptionItem<AutomationAction>> actions, AutomationAction value)
        {
            if (actions == null) return null;
            foreach (OptionItem<AutomationAction> item in actions)
            {
                if (item.Value == value) return item;
            }
            return actions.Count > 0 ? actions[0] : null;
        }
    }
}
