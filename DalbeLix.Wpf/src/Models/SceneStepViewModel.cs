/*
 * Edits one step of a scene. Apply unpacks a SceneStep into bindable text, a 32-entry channel
 * selection and AO settings, and ToModel writes them back into a clone of the record last applied.
 * Type decides what the shared record fields mean: Value is a duration in tenths for types 1–4,
 * the close time for pattern types 6 and up, and is cleared for AO output (type 5). Only step
 * index 0 offers the pattern types, and only when allowPattern is true. Channel change handlers
 * and the select commands keep SelectedChannelsText current.
 */
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace DalbeLix.Wpf.Models
{
    public sealed class SceneStepViewModel : ObservableObject
    {
        /// <summary>
        /// Fields that ToModel doesn't set for the current type keep their values from this record.
        /// </summary>
        private SceneStep _model = new SceneStep();
        private int _type;
        private bool _enabled;
        private bool _channelPickerOpen;
        private int _aoMode;

        public SceneStepViewModel(int index, bool allowPattern = true)
        {
            Index = index;
            AllowPattern = allowPattern;
            Scale = new SceneScaleViewModel();
            // Step scales always stay in AO mode; the Type setter sets this again.
            Scale.SetAo(true);
            Channels = new ObservableCollection<AutomationDoChannelViewModel>(
                Enumerable.Range(1, 32).Select(i => new AutomationDoChannelViewModel(i)));
            foreach (var channel in Channels)
                channel.PropertyChanged += (_, __) => OnPropertyChanged(nameof(SelectedChannelsText));
            ToggleChannelsCommand = new RelayCommand(() => IsChannelPickerOpen = !IsChannelPickerOpen);
            SelectAllCommand = new RelayCommand(() => { foreach (var channel in Channels) channel.IsSelected = true; });
            SelectNoneCommand = new RelayCommand(() => { foreach (var channel in Channels) channel.IsSelected = false; });
            Apply(new SceneStep(), null);
            RefreshOptions();
        }

        public int Index { get; private set; }
        public int Number => Index + 1;
        public bool AllowPattern { get; private set; }
        public bool IsChannelPickerOpen { get { return _channelPickerOpen; } set { SetProperty(ref _channelPickerOpen, value); } }
        public string SelectedChannelsText
        {
            get
            {
                // Channels 1 and 12 on a DO step give "DO01, DO12"; an AO step (type 5) uses the
                // AO prefix instead.
                var selected = Channels.Where(c => c.IsSelected).Select(c => (IsAo ? "AO" : "DO") + c.Number.ToString("00")).ToArray();
                return selected.Length == 0 ? LocalizationService.Text("SceneNoChannels") : string.Join(", ", selected);
            }
        }
        public string Title => string.Format(LocalizationService.Text("SceneStepNumber"), Index + 1);
        public override string ToString() { return Title; }
        public bool Enabled { get { return _enabled; } set { SetProperty(ref _enabled, value); } }
        public int Type
        {
            get { return _type; }
            set
            {
                if (_type == value) return;
                _type = value;
                Scale.SetAo(true);
                // Notifies every property, because IsPattern, IsAo, HasMask, HasDuration,
                // IsProportional and ChannelLabel all derive from Type.
                OnPropertyChanged(string.Empty);
            }
        }
        public bool IsPattern => Type >= 6;
        public bool IsAo => Type == 5;
        public bool HasMask => Type >= 1 && Type <= 3;
        public int AoMode { get { return _aoMode; } set { if (SetProperty(ref _aoMode, value)) OnPropertyChanged(nameof(IsProportional)); } }
        public bool IsProportional => IsAo && AoMode == 1;
        public int AoChannel { get; set; }
        public int[] AoChannels => Enumerable.Range(1, 32).ToArray();
        public int When { get; set; }
        public OptionItem<int>[] WhenOptions { get; private set; }
        public string Value2 { get; set; }
        public bool HasDuration => Type >= 1 && Type <= 4;
        public string ChannelLabel => LocalizationService.Text(IsAo ? "SceneAoChannels" : "AutomationTargetChannels");

        public bool ShowNumber { get; set; }
        public string Value { get; set; }
        public string Duration { get; set; }
        public string FirstChannel { get; set; }
        public string LastChannel { get; set; }
        public string OpenSeconds { get; set; }
        public string CloseSeconds { get; set; }
        public SceneScaleViewModel Scale { get; private set; }
        public ObservableCollection<AutomationDoChannelViewModel> Channels { get; private set; }
        public OptionItem<int>[] Types { get; private set; }
        public ICommand RemoveCommand { get; set; }
        public ICommand SelectAllCommand { get; private set; }
        public ICommand SelectNoneCommand { get; private set; }
        public ICommand ToggleChannelsCommand { get; private set; }

        public void RefreshOptions()
        {
            Types = SceneInput.Options("SceneDisabled", "AutomationActionOpen", "AutomationActionClose",
                "AutomationActionToggle", "SceneWait", "SceneAoOutput", "EventIrrigation", "EventRunning",
                "EventFlowing").Take(Index == 0 && AllowPattern ? 9 : 6).ToArray();
            WhenOptions = new[]
            {
                new OptionItem<int>(LocalizationService.Text("SceneWhenMet"), 1),
                new OptionItem<int>(LocalizationService.Text("SceneWhenNotMet"), 2)
            };
            AoModes = SceneInput.Options("SceneAoFixed", "SceneAoProportional");
            OnPropertyChanged(string.Empty);
        }

        public OptionItem<int>[] AoModes { get; private set; }

        public void Refresh() { OnPropertyChanged(string.Empty); }

        public void Apply(SceneStep s, SceneScale scale)
        {
            _model = s.Clone();
            _enabled = s.Enabled;
            _type = s.Type;
            // Only Mode 2 maps to the second choice; anything else, including 0, shows as 1.
            When = s.Mode == 2 ? 2 : 1;
            Scale.Apply(scale);
            _channelPickerOpen = false;
            _aoMode = s.AoMode;
            AoChannel = s.AoChannel != 0 ? s.AoChannel : 1;
            Value = SceneInput.Text(Scale.ToModel().FromRaw(s.AoValue1));
            Value2 = SceneInput.Text(Scale.ToModel().FromRaw(s.AoValue2));
            // Value is read as tenths, so 25 becomes 2.5.
            Duration = SceneInput.Text(s.Value / 10.0);
            // Zero fields get defaults: first channel 1, last channel 2, open seconds 1 (AO
            // channel 1 above).
            var firstChannel = s.FirstChannel != 0 ? s.FirstChannel : 1;
            FirstChannel = firstChannel.ToString();
            var lastChannel = s.LastChannel != 0 ? s.LastChannel : 2;
            LastChannel = lastChannel.ToString();
            var openSeconds = s.OpenSeconds != 0 ? s.OpenSeconds : 1;
            OpenSeconds = openSeconds.ToString();
            // Pattern types keep the close time in Value as a plain number, not in tenths.
            CloseSeconds = s.Value.ToString();
            // Bit i of Mask selects channel i+1, so Mask = 5 selects channels 1 and 3.
            for (int i = 0; i < 32; i++) Channels[i].IsSelected = (s.Mask & (1u << i)) != 0;
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Mode holds both Enabled and When: a disabled step writes 0, an enabled one writes 1 or
        /// 2.
        /// </summary>
        public SceneStep ToModel()
        {
            var s = _model.Clone();
            s.Mode = Enabled ? checked((byte)When) : (byte)0;
            s.Type = checked((byte)Type);
            s.Mask = 0;
            // The mask is rebuilt from the checkboxes on every call, so it is written even for
            // types without HasMask.
            for (int i = 0; i < 32; i++) if (Channels[i].IsSelected) s.Mask |= 1u << i;
            if (IsPattern)
            {
                // First channel is bounded to 1–64 and last channel to 2–64 by SceneInput.Byte.
                s.FirstChannel = SceneInput.Byte(FirstChannel, 1, 64);
                s.LastChannel = SceneInput.Byte(LastChannel, 2, 64);
                s.OpenSeconds = SceneInput.Word(OpenSeconds);
                s.Value = SceneInput.Word(CloseSeconds);
            }
            else if (IsAo)
            {
                s.AoMode = checked((byte)AoMode);
                s.AoChannel = checked((byte)AoChannel);
                s.AoValue1 = Scale.ToModel().ToRaw(SceneInput.Number(Value), true);
                // Fixed mode leaves AoValue2 as it was in the applied record.
                if (IsProportional) s.AoValue2 = Scale.ToModel().ToRaw(SceneInput.Number(Value2), true);
                s.Mask = 0; s.Value = 0;
            }
            else if (HasDuration) s.Value = SceneInput.Tenths(Duration);
            return s;
        }
    }
}
